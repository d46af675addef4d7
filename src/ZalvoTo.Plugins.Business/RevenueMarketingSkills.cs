/*
 * Defines six sealed business skills: one for revenue, four for marketing and one for sales. Each
 * builds on BusinessExecutionSkillBase by passing its constructor a SkillManifest, a count and a
 * tag array. Each skill then overrides two builders. BuildNodeSpecs returns an ordered array of
 * board nodes, each pairing a four-language title with a label from LabelSets (aliased as G) and a
 * four-language instruction. BuildNextActions returns three four-language follow-up prompts. No
 * class holds fields, and every builder is expression-bodied, so each call creates a fresh array.
 */
using ZalvoTo.Core.Skills;
using G = ZalvoTo.Plugins.Business.LabelSets;

namespace ZalvoTo.Plugins.Business;

/// <summary>
/// Builds a seven-node pricing board that runs from splitting the offer, through package tiers and
/// a price test, to a closing decision gate that its next actions point back to.
/// </summary>
public sealed class RevenuePricingOfferExperimentSkill : BusinessExecutionSkillBase
{
    /// <summary>
    /// Priority 30 is the smallest of the six manifest priorities here, which rise by ten per class
    /// down to 80 for outreach, and BasePointCost is 55. The 7 passed after the manifest equals the
    /// number of entries BuildNodeSpecs returns. The tags file this skill under revenue and
    /// pricing.
    /// </summary>
    public RevenuePricingOfferExperimentSkill() : base(new SkillManifest
    {
        Id = "Revenue.PricingOfferExperiment", DisplayName = "Pricing Offer Experiment", Category = "Revenue", Version = "1.0.0",
        Description = "Turns a business note into a pricing board: offer map, buyer trigger, package tiers, price test, and a continue, change or stop decision.",
        Priority = 30, RequiredPlan = "Pro", InputSchemaJson = BusinessSkillSchemas.StandardBusinessInput,
        DefaultModelPolicy = "SmartManagedBalanced", BasePointCost = 55, RequiresApprovalForPublish = true
    }, 7, new[] { "skill", "revenue", "pricing" })
    {
    }

    /// <summary>
    /// Each entry passes a title tuple in English, Korean, Japanese and Chinese order, a label from
    /// G, and an instruction tuple in that same order. A change to one language therefore belongs
    /// in the same slot of both tuples. Revenue and Copy each appear twice here, so a label does
    /// not identify a single node on the board.
    /// </summary>
    protected override IReadOnlyList<NodeSpec> BuildNodeSpecs() => new[]
    {
        N(("Offer Map", "오퍼 지도", "オファーマップ", "报价地图"), G.Revenue, ("Split the offer into core outcome, deliverables, boundaries, and proof needed before asking for money.", "오퍼를 핵심 결과, 제공물, 범위, 결제 요청 전에 필요한 증거로 나누세요.", "オファーを成果、納品物、範囲、支払い前に必要な証拠に分けて整理してください。", "把报价拆成核心结果、交付物、边界，以及收款前需要证明的证据。")),
        N(("Buyer Trigger", "구매 트리거", "購入トリガー", "购买触发点"), G.Customer, ("Define the event or pressure that makes this buyer act now instead of someday.", "이 고객이 언젠가가 아니라 지금 행동하게 만드는 사건이나 압박을 정의하세요.", "この顧客がいつかではなく今動く理由になる出来事や圧力を定義してください。", "定义让客户现在行动而不是以后再说的事件或压力。")),
        N(("Package Tiers", "패키지 단계", "パッケージ階層", "套餐层级"), G.Revenue, ("Create three packages: small paid test, normal subscription or service, and premium shortcut.", "소액 유료 테스트, 일반 구독/서비스, 프리미엄 지름길의 3단계 패키지를 만드세요.", "小さな有料テスト、通常のサブスク/サービス、プレミアム短縮案の3段階を作ってください。", "设计三个套餐：小额付费测试、标准订阅/服务、高端快捷方案。")),
        N(("Price Test", "가격 테스트", "価格テスト", "价格测试"), G.Metrics, ("Choose price points, what each price must prove, and the minimum evidence needed to continue.", "가격대를 정하고 각 가격이 증명해야 할 것과 계속 진행할 최소 증거를 정하세요.", "価格候補、それぞれが証明すべきこと、継続に必要な最低証拠を決めてください。", "选择价格点、每个价格要证明什么，以及继续推进所需的最低证据。")),
        N(("Risk Reversal", "리스크 제거", "リスク反転", "风险反转"), G.Copy, ("Write guarantee, trial, refund, pilot, or concierge language that reduces buyer fear without destroying margin.", "마진을 망치지 않으면서 구매자의 두려움을 줄이는 보증, 체험, 환불, 파일럿, 컨시어지 문구를 작성하세요.", "利益を壊さず不安を下げる保証、トライアル、返金、パイロット、伴走文言を書いてください。", "写出保证、试用、退款、试点或陪跑措辞，降低购买恐惧但不破坏利润。")),
        N(("Buy Button Copy", "구매 버튼 문구", "購入ボタン文言", "购买按钮文案"), G.Copy, ("Draft short CTA and checkout copy that asks for a clear commitment.", "명확한 약속을 요청하는 짧은 CTA와 결제 문구를 작성하세요.", "明確なコミットを求める短いCTAと決済文言を作ってください。", "写出要求明确承诺的短 CTA 和结账文案。")),
        N(("Decision Gate", "결정 기준", "判断ゲート", "决策门槛"), G.Decision, ("Define continue, change, or stop thresholds using replies, calls, paid pilots, and revenue.", "답장, 통화, 유료 파일럿, 매출 기준으로 계속/수정/중단 임계값을 정하세요.", "返信、商談、有料パイロット、売上で継続/変更/停止の基準を決めてください。", "用回复、通话、付费试点和收入定义继续、调整或停止的门槛。"))
    };

    /// <summary>
    /// Three prompts, each with one string per language in the same order as the node tuples. The
    /// third names the Decision Gate node, so renaming that node in BuildNodeSpecs would leave this
    /// wording out of step.
    /// </summary>
    protected override IReadOnlyList<TextSet> BuildNextActions() => new[]
    {
        T("Choose one package to sell first.", "먼저 팔 패키지 하나를 고르세요.", "最初に売るパッケージを1つ選んでください。", "先选择一个要卖的套餐。"),
        T("Ask five likely buyers which price feels serious but fair.", "잠재 고객 5명에게 어떤 가격이 진지하지만 공정하게 느껴지는지 물어보세요.", "見込み客5人に、真剣だが妥当だと感じる価格を聞いてください。", "问 5 个潜在客户哪个价格显得认真但公平。"),
        T("Run the decision gate before adding features.", "기능을 더 만들기 전에 결정 기준을 먼저 실행하세요.", "機能追加の前に判断ゲートを実行してください。", "在继续加功能前先执行决策门槛。")
    };
}

/// <summary>
/// Builds a research board whose seven nodes move from mapping the market and its buyers to listing
/// the evidence and unknowns that still need checking.
/// </summary>
public sealed class MarketingMarketContextSkill : BusinessExecutionSkillBase
{
    /// <summary>
    /// Priority 40 and BasePointCost 50, the lowest point cost of the six skills in this file. The
    /// 7 again equals the count of node specs below, and the tags place it under marketing and
    /// research.
    /// </summary>
    public MarketingMarketContextSkill() : base(new SkillManifest
    {
        Id = "Marketing.MarketContext", DisplayName = "Market Context Pack", Category = "Marketing", Version = "1.0.0",
        Description = "Turns a business note into a market context pack: competitors, pricing context, channel reality, evidence needed, and unknowns to validate.",
        Priority = 40, RequiredPlan = "Pro", InputSchemaJson = BusinessSkillSchemas.StandardBusinessInput,
        DefaultModelPolicy = "SmartManagedBalanced", BasePointCost = 50, RequiresApprovalForPublish = true
    }, 7, new[] { "skill", "marketing", "research" })
    {
    }

    /// <summary>
    /// Market labels both the map and the competitor grid. Evidence is used once, for the facts to
    /// check before more spending. Decision marks the closing node that separates known facts from
    /// assumptions and bets.
    /// </summary>
    protected override IReadOnlyList<NodeSpec> BuildNodeSpecs() => new[]
    {
        N(("Market Map", "시장 지도", "市場マップ", "市场地图"), G.Market, ("Summarize the category, adjacent categories, substitute behaviors, and where budget already exists.", "카테고리, 인접 카테고리, 대체 행동, 이미 예산이 있는 위치를 정리하세요.", "カテゴリ、隣接カテゴリ、代替行動、既に予算がある場所を整理してください。", "整理品类、相邻品类、替代行为，以及预算已经存在的位置。")),
        N(("Customer Segments", "고객 세그먼트", "顧客セグメント", "客户细分"), G.Customer, ("List early adopters, economic buyers, influencers, and non-buyers to avoid.", "초기 수용자, 경제적 구매자, 영향자, 피해야 할 비구매자를 나열하세요.", "初期採用者、経済的購入者、影響者、避ける非購入者を列挙してください。", "列出早期采用者、经济买家、影响者，以及应避免的非买家。")),
        N(("Competitor Grid", "경쟁자 그리드", "競合グリッド", "竞品网格"), G.Market, ("Compare direct tools, spreadsheets/manual work, agencies, and doing nothing.", "직접 경쟁 도구, 스프레드시트/수작업, 에이전시, 아무것도 안 함을 비교하세요.", "直接競合、スプレッドシート/手作業、代理店、何もしない選択肢を比較してください。", "比较直接工具、表格/人工流程、代理服务和不做任何事。")),
        N(("Pricing Context", "가격 맥락", "価格文脈", "价格语境"), G.Revenue, ("Record known prices, buyer budget language, switching cost, and the likely value metric.", "알려진 가격, 고객의 예산 표현, 전환 비용, 유력한 가치 기준을 기록하세요.", "既知の価格、顧客の予算表現、乗り換えコスト、有力な価値指標を記録してください。", "记录已知价格、买家的预算表达、迁移成本和可能的价值指标。")),
        N(("Channel Reality", "채널 현실", "チャネル現実", "渠道现实"), G.Acquisition, ("Rank channels by reachable audience, trust, proof format, speed, and cost.", "도달 가능한 고객, 신뢰, 증거 형식, 속도, 비용 기준으로 채널을 순위화하세요.", "到達可能な顧客、信頼、証拠形式、速度、費用でチャネルを順位付けしてください。", "按可触达受众、信任、证据形式、速度和成本给渠道排序。")),
        N(("Evidence Needed", "필요한 증거", "必要な証拠", "所需证据"), G.Evidence, ("Name the facts that must be checked before spending more time or money.", "시간이나 돈을 더 쓰기 전에 확인해야 할 사실을 적으세요.", "時間や費用を増やす前に確認すべき事実を挙げてください。", "列出继续投入时间或资金前必须验证的事实。")),
        N(("Unknowns and Bets", "미지수와 베팅", "未知と賭け", "未知与下注"), G.Decision, ("Separate known facts, assumptions, risky bets, and the next cheapest validation step.", "알려진 사실, 가정, 위험한 베팅, 다음의 가장 싼 검증 행동을 분리하세요.", "既知事実、仮説、危険な賭け、次の最安検証行動を分けてください。", "区分已知事实、假设、高风险下注和下一步最低成本验证。"))
    };

    /// <summary>
    /// The second prompt turns evidence gaps into tasks or research nodes, tying it to the Evidence
    /// Needed node. The third places this pack ahead of ad or landing copy, which the landing page
    /// and ad creative skills in this file produce.
    /// </summary>
    protected override IReadOnlyList<TextSet> BuildNextActions() => new[]
    {
        T("Verify the riskiest market assumption first.", "가장 위험한 시장 가정을 먼저 검증하세요.", "最も危険な市場仮説から検証してください。", "先验证风险最大的市场假设。"),
        T("Turn evidence gaps into tasks or research nodes.", "증거 공백을 태스크나 리서치 노드로 바꾸세요.", "証拠の空白をタスクや調査ノードに変えてください。", "把证据缺口转成任务或研究节点。"),
        T("Use the context pack before writing ads or landing copy.", "광고나 랜딩 카피 전에 이 맥락 팩을 사용하세요.", "広告やLPコピーを書く前にこの文脈パックを使ってください。", "在写广告或落地页前先使用这个语境包。")
    };
}

/// <summary>
/// Builds a landing page board ordered from strategy to publishing, with copy and proof nodes in
/// between and a pre-publish checklist last.
/// </summary>
public sealed class MarketingLandingPageSkill : BusinessExecutionSkillBase
{
    /// <summary>
    /// Priority 50 and BasePointCost 60, tied with the ad creative matrix for the highest cost
    /// here. The 7 matches the seven node specs returned below.
    /// </summary>
    public MarketingLandingPageSkill() : base(new SkillManifest
    {
        Id = "Marketing.LandingPage", DisplayName = "Landing Page", Category = "Marketing", Version = "1.0.0",
        Description = "Turns a business note into a landing page board: page strategy, hero, problem and promise, proof, objections, CTA path, and a publish checklist.",
        Priority = 50, RequiredPlan = "Pro", InputSchemaJson = BusinessSkillSchemas.StandardBusinessInput,
        DefaultModelPolicy = "SmartManagedBalanced", BasePointCost = 60, RequiresApprovalForPublish = true
    }, 7, new[] { "skill", "marketing", "landing" })
    {
    }

    /// <summary>
    /// Copy labels three nodes: hero, problem and promise, and objection FAQ. Execution labels the
    /// last two, CTA Path and Publish Checklist. Strategy appears only on the first node, which
    /// fixes the single conversion goal that the later nodes build on.
    /// </summary>
    protected override IReadOnlyList<NodeSpec> BuildNodeSpecs() => new[]
    {
        N(("Page Strategy", "페이지 전략", "ページ戦略", "页面策略"), G.Strategy, ("Define the one conversion goal, primary visitor, and promise the page must prove.", "하나의 전환 목표, 핵심 방문자, 페이지가 증명해야 할 약속을 정하세요.", "1つのコンバージョン目標、主な訪問者、ページが証明すべき約束を決めてください。", "定义唯一转化目标、主要访客和页面必须证明的承诺。")),
        N(("Hero Section", "히어로 섹션", "ヒーローセクション", "首屏区块"), G.Copy, ("Write headline, subheadline, CTA, and small proof text for a fast first screen.", "첫 화면용 헤드라인, 서브헤드라인, CTA, 짧은 증거 문구를 작성하세요.", "最初の画面向けに見出し、サブ見出し、CTA、小さな証拠文を書いてください。", "写出首屏标题、副标题、CTA 和简短证明文案。")),
        N(("Problem and Promise", "문제와 약속", "課題と約束", "问题与承诺"), G.Copy, ("Explain the painful current workflow and the concrete better state after using the product.", "현재의 고통스러운 흐름과 제품 사용 후의 구체적으로 나아진 상태를 설명하세요.", "現在のつらい流れと、利用後の具体的に良い状態を説明してください。", "说明当前痛苦流程，以及使用产品后的具体更好状态。")),
        N(("Proof Blocks", "증거 블록", "証拠ブロック", "证明区块"), G.Evidence, ("List proof assets to show: screenshots, demo, numbers, testimonials, founder credibility, or pilot results.", "스크린샷, 데모, 수치, 추천사, 창업자 신뢰, 파일럿 결과 등 보여줄 증거 자산을 나열하세요.", "スクリーンショット、デモ、数値、推薦、創業者の信頼、パイロット結果などの証拠資産を列挙してください。", "列出要展示的证明资产：截图、演示、数据、证言、创始人可信度或试点结果。")),
        N(("Objection FAQ", "반론 FAQ", "反論FAQ", "异议 FAQ"), G.Copy, ("Answer the objections that block signup or purchase: time, money, trust, switching, and outcome risk.", "가입이나 구매를 막는 시간, 비용, 신뢰, 전환, 결과 리스크 반론에 답하세요.", "登録や購入を止める時間、費用、信頼、移行、成果リスクの反論に答えてください。", "回答阻止注册或购买的异议：时间、价格、信任、迁移和结果风险。")),
        N(("CTA Path", "CTA 경로", "CTA導線", "CTA 路径"), G.Execution, ("Define every CTA on the page and what happens after each click.", "페이지의 모든 CTA와 클릭 후 일어나는 일을 정하세요.", "ページ上の全CTAとクリック後に起きることを定義してください。", "定义页面上每个 CTA 以及点击后的后续动作。")),
        N(("Publish Checklist", "게시 체크리스트", "公開チェックリスト", "发布清单"), G.Execution, ("Create the pre-publish checklist: analytics, form, payment, email, consent, mobile, speed, and backup CTA.", "분석, 폼, 결제, 이메일, 동의, 모바일, 속도, 대체 CTA 게시 전 체크리스트를 만드세요.", "分析、フォーム、決済、メール、同意、モバイル、速度、代替CTAの公開前チェックリストを作ってください。", "创建发布前清单：分析、表单、支付、邮件、同意、移动端、速度和备用 CTA。"))
    };

    /// <summary>
    /// The last prompt makes a passing Publish Checklist node a precondition for publishing. This
    /// sits alongside the manifest's RequiresApprovalForPublish flag, which is true here as in
    /// every manifest in this file.
    /// </summary>
    protected override IReadOnlyList<TextSet> BuildNextActions() => new[]
    {
        T("Choose one landing page goal.", "랜딩 페이지 목표를 하나만 고르세요.", "LPの目標を1つだけ選んでください。", "只选择一个落地页目标。"),
        T("Build the hero and CTA path before adding decoration.", "장식보다 히어로와 CTA 경로를 먼저 만드세요.", "装飾より先にヒーローとCTA導線を作ってください。", "先做首屏和 CTA 路径，再加装饰。"),
        T("Publish only after the checklist is green.", "체크리스트가 통과된 뒤에만 게시하세요.", "チェックリストが通ってから公開してください。", "只有清单通过后再发布。")
    };
}

/// <summary>
/// Builds an ad creative board whose six nodes run from hooks and audience variants, through image
/// and video material, to a test grid and an approval checklist.
/// </summary>
public sealed class MarketingAdCreativeMatrixSkill : BusinessExecutionSkillBase
{
    /// <summary>
    /// This is the only constructor in this file that passes 6 rather than 7, and its
    /// BuildNodeSpecs returns six entries, one fewer than each other skill. Priority is 60 and
    /// BasePointCost is 60.
    /// </summary>
    public MarketingAdCreativeMatrixSkill() : base(new SkillManifest
    {
        Id = "Marketing.AdCreativeMatrix", DisplayName = "Ad Creative Matrix", Category = "Marketing", Version = "1.0.0",
        Description = "Turns a business note into an ad creative board: hook matrix, audience variants, image prompts, video scripts, a test grid, and an approval checklist.",
        Priority = 60, RequiredPlan = "Pro", InputSchemaJson = BusinessSkillSchemas.StandardBusinessInput,
        DefaultModelPolicy = "SmartManagedBalanced", BasePointCost = 60, RequiresApprovalForPublish = true
    }, 6, new[] { "skill", "marketing", "ads" })
    {
    }

    /// <summary>
    /// Static image prompts and short video scripts both carry the Acquisition label. The final
    /// node, labelled Decision, asks for checks on claims, visuals, target, budget cap and tracking
    /// before anything is published or spent.
    /// </summary>
    protected override IReadOnlyList<NodeSpec> BuildNodeSpecs() => new[]
    {
        N(("Hook Matrix", "후킹 매트릭스", "フック行列", "钩子矩阵"), G.Copy, ("Create hooks across pain, outcome, contrast, proof, fear, curiosity, and speed angles.", "문제, 결과, 대비, 증거, 두려움, 호기심, 속도 관점의 후킹을 만드세요.", "痛み、成果、対比、証拠、不安、好奇心、速度の角度でフックを作ってください。", "围绕痛点、结果、对比、证明、恐惧、好奇和速度制作钩子。")),
        N(("Audience Variants", "고객군 변형", "顧客別バリエーション", "受众变体"), G.Customer, ("Adapt the same offer for three different buyer segments without changing the product.", "제품은 바꾸지 않고 같은 오퍼를 세 고객군에 맞게 바꾸세요.", "製品は変えず、同じオファーを3つの顧客層向けに変えてください。", "不改变产品，把同一报价改写给三个不同买家群体。")),
        N(("Static Image Prompts", "정적 이미지 프롬프트", "静止画プロンプト", "静态图提示词"), G.Acquisition, ("Write image prompts that show product state, before/after, proof, and customer emotion.", "제품 상태, 전후 비교, 증거, 고객 감정을 보여주는 이미지 프롬프트를 작성하세요.", "製品状態、ビフォー/アフター、証拠、顧客感情を見せる画像プロンプトを書いてください。", "写出展示产品状态、前后对比、证明和客户情绪的图片提示词。")),
        N(("Short Video Scripts", "짧은 영상 스크립트", "短尺動画台本", "短视频脚本"), G.Acquisition, ("Draft short scripts with hook, problem, product moment, proof, and CTA.", "후킹, 문제, 제품 순간, 증거, CTA가 있는 짧은 스크립트를 작성하세요.", "フック、課題、製品の瞬間、証拠、CTAを含む短い台本を書いてください。", "写短脚本：钩子、问题、产品瞬间、证明和 CTA。")),
        N(("Creative Test Grid", "크리에이티브 테스트 표", "クリエイティブテスト表", "创意测试表"), G.Metrics, ("Define what to test, audience, channel, daily budget, success threshold, and stop rule.", "테스트 항목, 고객군, 채널, 일 예산, 성공 기준, 중단 기준을 정하세요.", "テスト項目、顧客層、チャネル、日予算、成功基準、停止基準を決めてください。", "定义测试项、受众、渠道、每日预算、成功阈值和停止规则。")),
        N(("Approval Checklist", "승인 체크리스트", "承認チェックリスト", "审批清单"), G.Decision, ("Before publishing or spending, check claims, visuals, target, budget cap, and tracking.", "게시나 지출 전에 주장, 이미지, 대상, 예산 상한, 추적을 확인하세요.", "公開や支出の前に、主張、画像、対象、予算上限、計測を確認してください。", "发布或花钱前检查声明、视觉、目标、预算上限和追踪。"))
    };

    /// <summary>
    /// The second prompt keeps paid spend blocked until approval, the same gate the Approval
    /// Checklist node describes. The third asks to record the winning angle, linking back to the
    /// angles in the Hook Matrix node.
    /// </summary>
    protected override IReadOnlyList<TextSet> BuildNextActions() => new[]
    {
        T("Pick three hooks and one channel for the first test.", "첫 테스트용 후킹 3개와 채널 1개를 고르세요.", "最初のテスト用にフック3つとチャネル1つを選んでください。", "为第一次测试选择三个钩子和一个渠道。"),
        T("Keep paid spend blocked until approval.", "승인 전까지 유료 지출은 막아두세요.", "承認まで有料支出は止めてください。", "批准前保持付费支出锁定。"),
        T("Record winning angle, not just winning image.", "이긴 이미지만이 아니라 이긴 관점도 기록하세요.", "勝った画像だけでなく勝った角度も記録してください。", "记录胜出的角度，而不只是胜出的图片。")
    };
}

/// <summary>
/// Builds a content plan board that fixes a brand position and pillars, schedules and reuses
/// content, and ends with metrics that run from saves through to revenue.
/// </summary>
public sealed class MarketingContentEngineSkill : BusinessExecutionSkillBase
{
    /// <summary>
    /// Priority 70, BasePointCost 55 and a count of 7 that matches the node specs below. The tags
    /// place it under marketing and content.
    /// </summary>
    public MarketingContentEngineSkill() : base(new SkillManifest
    {
        Id = "Marketing.ContentEngine", DisplayName = "Content Engine", Category = "Marketing", Version = "1.0.0",
        Description = "Turns a business note into a content plan: position, pillars, SEO/AEO topics, weekly cadence, repurposing, distribution, and metrics.",
        Priority = 70, RequiredPlan = "Pro", InputSchemaJson = BusinessSkillSchemas.StandardBusinessInput,
        DefaultModelPolicy = "SmartManagedBalanced", BasePointCost = 55, RequiresApprovalForPublish = true
    }, 7, new[] { "skill", "marketing", "content" })
    {
    }

    /// <summary>
    /// The Pillar Map instruction fixes the number of pillars at four in every language.
    /// Acquisition appears twice, for SEO/AEO topics and distribution, and Execution twice, for
    /// weekly cadence and repurposing.
    /// </summary>
    protected override IReadOnlyList<NodeSpec> BuildNodeSpecs() => new[]
    {
        N(("Content Position", "콘텐츠 포지션", "コンテンツ立ち位置", "内容定位"), G.Strategy, ("Define what this brand should repeatedly be known for and what it should avoid.", "이 브랜드가 반복해서 알려져야 할 것과 피해야 할 것을 정하세요.", "このブランドが繰り返し認知されるべきことと避けるべきことを決めてください。", "定义品牌应反复被认知的内容，以及应该避免的内容。")),
        N(("Pillar Map", "기둥 주제 지도", "柱テーママップ", "支柱主题图"), G.Copy, ("Create 4 content pillars tied to buyer pain, proof, education, and product moments.", "고객 문제, 증거, 교육, 제품 순간과 연결된 4개의 콘텐츠 기둥을 만드세요.", "顧客の痛み、証拠、教育、製品の瞬間に紐づく4つの柱を作ってください。", "创建 4 个内容支柱，连接买家痛点、证明、教育和产品瞬间。")),
        N(("SEO/AEO Topics", "SEO/AEO 주제", "SEO/AEOトピック", "SEO/AEO 主题"), G.Acquisition, ("List search and answer-engine topics that show purchase intent or urgent pain.", "구매 의도나 긴급한 문제를 보여주는 검색/답변엔진 주제를 나열하세요.", "購入意図や緊急の痛みを示す検索/回答エンジントピックを列挙してください。", "列出显示购买意图或紧迫痛点的搜索和问答引擎主题。")),
        N(("Weekly Cadence", "주간 발행 리듬", "週間発信リズム", "每周节奏"), G.Execution, ("Plan a repeatable week: long post, short posts, demo clip, proof snippet, and outreach reuse.", "롱폼, 짧은 글, 데모 클립, 증거 조각, 아웃리치 재사용으로 반복 가능한 한 주를 계획하세요.", "長文、短文、デモ動画、証拠スニペット、営業再利用で反復可能な1週間を計画してください。", "规划可重复的一周：长文、短帖、演示片段、证明片段和外联复用。")),
        N(("Repurpose System", "재활용 시스템", "再利用システム", "复用系统"), G.Execution, ("Define how one idea becomes article, email, social post, ad angle, and landing page proof.", "하나의 아이디어가 글, 이메일, SNS, 광고 관점, 랜딩 증거로 바뀌는 방식을 정하세요.", "1つのアイデアを記事、メール、SNS、広告角度、LP証拠に変える方法を定義してください。", "定义一个想法如何变成文章、邮件、社交帖、广告角度和落地页证明。")),
        N(("Distribution Loop", "배포 루프", "配信ループ", "分发循环"), G.Acquisition, ("Choose where each content type goes and what conversation or conversion it should create.", "각 콘텐츠가 어디에 배포되고 어떤 대화나 전환을 만들어야 하는지 정하세요.", "各コンテンツの配信先と生むべき会話/転換を決めてください。", "选择每类内容发布在哪里，以及应带来什么对话或转化。")),
        N(("Content Metrics", "콘텐츠 지표", "コンテンツ指標", "内容指标"), G.Metrics, ("Track leading indicators: saves, replies, clicks, waitlist, calls, paid pilots, and revenue.", "저장, 답장, 클릭, 대기자, 통화, 유료 파일럿, 매출 같은 선행 지표를 추적하세요.", "保存、返信、クリック、待機登録、商談、有料パイロット、売上の先行指標を追跡してください。", "追踪领先指标：收藏、回复、点击、候补名单、通话、付费试点和收入。"))
    };

    /// <summary>
    /// The second prompt asks for at least three assets from each good answer, in line with the
    /// Repurpose System node. The third ranks replies and calls ahead of impressions, matching the
    /// leading indicators listed in Content Metrics.
    /// </summary>
    protected override IReadOnlyList<TextSet> BuildNextActions() => new[]
    {
        T("Publish one proof-driven piece this week.", "이번 주에는 증거 중심 콘텐츠 하나를 게시하세요.", "今週は証拠中心のコンテンツを1つ公開してください。", "本周发布一篇以证明为核心的内容。"),
        T("Repurpose every good answer into at least three assets.", "좋은 답변 하나는 최소 세 개의 자산으로 재활용하세요.", "良い回答は最低3つの資産に再利用してください。", "把每个好答案至少复用成三个资产。"),
        T("Measure replies and calls before chasing impressions.", "노출보다 답장과 통화를 먼저 측정하세요.", "表示回数より返信と商談を先に測ってください。", "先衡量回复和通话，再追求曝光。")
    };
}

/// <summary>
/// Builds an outreach board that defines and sources leads, drafts the opening and follow-up
/// emails, prepares reply handling, and ends with a compliance gate and a tracker.
/// </summary>
public sealed class SalesEmailOutreachSequenceSkill : BusinessExecutionSkillBase
{
    /// <summary>
    /// Priority 80 is the highest value in this file, and BasePointCost is 55. It is the only
    /// manifest here with the Sales category, and its tags are sales and outreach.
    /// </summary>
    public SalesEmailOutreachSequenceSkill() : base(new SkillManifest
    {
        Id = "Sales.EmailOutreachSequence", DisplayName = "Email Outreach Sequence", Category = "Sales", Version = "1.0.0",
        Description = "Turns a business note into an outreach board: lead criteria, sources, opening email, follow-ups, reply handling, a compliance gate, and a tracker.",
        Priority = 80, RequiredPlan = "Pro", InputSchemaJson = BusinessSkillSchemas.StandardBusinessInput,
        DefaultModelPolicy = "SmartManagedBalanced", BasePointCost = 55, RequiresApprovalForPublish = true
    }, 7, new[] { "skill", "sales", "outreach" })
    {
    }

    /// <summary>
    /// Lead criteria and sources come before any email copy. The Compliance Gate, labelled
    /// Decision, sits ahead of the tracker, so consent, identity and opt-out checks are placed
    /// before the step that counts sends, replies and revenue.
    /// </summary>
    protected override IReadOnlyList<NodeSpec> BuildNodeSpecs() => new[]
    {
        N(("Lead Criteria", "리드 기준", "リード条件", "线索标准"), G.Customer, ("Define who belongs on the first lead list and who must be excluded.", "첫 리드 리스트에 들어갈 사람과 제외할 사람을 정의하세요.", "最初のリードリストに入れる人と除外する人を定義してください。", "定义谁应进入第一批线索名单，以及谁必须排除。")),
        N(("Lead Sources", "리드 출처", "リード元", "线索来源"), G.Acquisition, ("List ethical sources: communities, directories, review sites, public launches, and referrals.", "커뮤니티, 디렉토리, 리뷰 사이트, 공개 런칭, 추천 같은 윤리적 출처를 나열하세요.", "コミュニティ、ディレクトリ、レビューサイト、公開ローンチ、紹介など倫理的な入手元を列挙してください。", "列出合规来源：社区、目录、评价网站、公开发布和推荐。")),
        N(("Opening Email", "첫 이메일", "初回メール", "首封邮件"), G.Copy, ("Write a short first email with reason, pain, one concrete offer, and one low-friction question.", "이유, 문제, 구체적 제안 하나, 부담 낮은 질문 하나가 담긴 짧은 첫 이메일을 쓰세요.", "理由、痛み、具体的な提案1つ、負担の低い質問1つを含む短い初回メールを書いてください。", "写一封简短首封邮件：原因、痛点、一个具体提议和一个低摩擦问题。")),
        N(("Follow-Up Sequence", "후속 메일 시퀀스", "フォローアップ列", "跟进序列"), G.Copy, ("Draft three follow-ups: proof, useful asset, and polite close.", "증거, 유용한 자료, 정중한 종료의 세 후속 메일을 작성하세요.", "証拠、有用な資料、丁寧な締めの3つのフォローアップを書いてください。", "写三封跟进：证明、有用资料、礼貌收尾。")),
        N(("Reply Handling", "답장 처리", "返信対応", "回复处理"), G.Execution, ("Prepare responses for interested, not now, objection, wrong person, and unsubscribe replies.", "관심 있음, 나중에, 반론, 담당자 아님, 수신거부 답장에 대한 응답을 준비하세요.", "興味あり、今ではない、反論、担当違い、配信停止への返信対応を準備してください。", "准备对感兴趣、暂不、异议、找错人和退订回复的处理。")),
        N(("Compliance Gate", "컴플라이언스 기준", "コンプライアンスゲート", "合规门槛"), G.Decision, ("Check consent, identity, opt-out, claims, and whether the message should be sent manually first.", "동의, 발신자 정체성, 수신거부, 주장, 먼저 수동 발송해야 하는지를 확인하세요.", "同意、送信者情報、配信停止、主張、まず手動送信すべきかを確認してください。", "检查同意、身份、退订、声明，以及是否应先手动发送。")),
        N(("Outreach Tracker", "아웃리치 추적표", "営業トラッカー", "外联追踪表"), G.Metrics, ("Track sent, delivered, replies, calls booked, pilots, revenue, and disqualification reasons.", "발송, 도달, 답장, 예약된 통화, 파일럿, 매출, 제외 사유를 추적하세요.", "送信、到達、返信、商談予約、パイロット、売上、除外理由を追跡してください。", "追踪发送、送达、回复、预约通话、试点、收入和淘汰原因。"))
    };

    /// <summary>
    /// All three prompts hold back automation and external sending: build a small lead list first,
    /// send manually until replies prove the angle, and send nothing externally without approval.
    /// </summary>
    protected override IReadOnlyList<TextSet> BuildNextActions() => new[]
    {
        T("Build a tiny lead list before automation.", "자동화 전에 작은 리드 리스트부터 만드세요.", "自動化の前に小さなリードリストを作ってください。", "自动化前先做一个很小的线索名单。"),
        T("Send manually until replies prove the angle.", "답장이 관점을 증명할 때까지 수동 발송하세요.", "返信で角度が証明されるまで手動送信してください。", "在回复证明角度前先手动发送。"),
        T("Do not send externally without approval.", "승인 없이 외부로 발송하지 마세요.", "承認なしで外部送信しないでください。", "未经批准不要对外发送。")
    };
}
