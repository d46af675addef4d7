/*
 * Turns a business note into ten localized canvas drafts for a first-revenue validation sprint, at
 * a fixed point cost and with no external calls. RunAsync resolves a locale and fills each input
 * field from the caller or from a localized fallback. It then builds one shared context block and
 * appends it under each of ten instruction texts to form markdown nodes. All user-visible run text
 * comes from the static LocalizedText table through Text, which maps the locale with
 * NormalizeLocale and falls back to English, then to the raw key. EstimateAsync and RunAsync both
 * read the cost from Manifest, so the estimate and the charged points agree.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Skills;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Plugins.Business;

/// <summary>
/// Holds no mutable state beyond the Manifest built at construction, so one instance can serve
/// repeated runs.
/// </summary>
public sealed class RevenueFirstDollarSprintSkill : ISkillPlugin
{
    /// <summary>
    /// Used as Manifest.Id, which RunAsync also writes into result metadata as skillId, so changing
    /// it changes the identifier every run reports.
    /// </summary>
    private const string SkillId = "Revenue.FirstDollarSprint";
    /// <summary>
    /// Maps each locale code ("en", "ko", "ja", "zh") to strings that share one key set, prefixed
    /// by purpose. context.* labels the lines of the shared context block, group.* and node.* name
    /// canvas groups and node titles, and body.* holds each node's instruction. fallback.* fills
    /// missing inputs, message.prepared is a format string, and next.* are the follow-up actions. A
    /// key added to only one non-English map works for that locale, but other locales fall back to
    /// English and then to the key itself.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LocalizedText =
        new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string>
            {
                ["context.goal"] = "Goal",
                ["context.note"] = "Source note",
                ["context.buyer"] = "Likely buyer",
                ["context.pain"] = "Pain",
                ["context.price"] = "Price",
                ["context.channels"] = "Channels",
                ["context.style"] = "Style",
                ["group.strategy"] = "Strategy",
                ["group.customer"] = "Customer",
                ["group.evidence"] = "Evidence",
                ["group.revenue"] = "Revenue",
                ["group.acquisition"] = "Acquisition",
                ["group.copy"] = "Copy",
                ["group.execution"] = "Execution",
                ["group.metrics"] = "Metrics",
                ["group.decision"] = "Decision",
                ["node.revenueHypothesis"] = "Revenue Hypothesis",
                ["node.buyerSegment"] = "Buyer Segment",
                ["node.painProof"] = "Pain Proof",
                ["node.offerTest"] = "Offer Test",
                ["node.pricingTest"] = "Pricing Test",
                ["node.channelSprint"] = "Channel Sprint",
                ["node.outreachCopy"] = "Outreach Copy",
                ["node.fortyEightHourPlan"] = "48-Hour Experiment",
                ["node.metricGate"] = "Metric Gate",
                ["node.risksAndDecision"] = "Risks and Decision",
                ["body.revenueHypothesis"] = "State the clearest first-dollar hypothesis: who pays, for what result, and why now.",
                ["body.buyerSegment"] = "Define the narrowest buyer segment and why they would care this week.",
                ["body.painProof"] = "List evidence to collect before building more: search terms, communities, complaints, alternatives, and willingness-to-pay signals.",
                ["body.offerTest"] = "Draft one paid offer, one risk reversal, one deliverable boundary, and one reason to buy now.",
                ["body.pricingTest"] = "Choose 2-3 price points and the signal that proves each one is viable.",
                ["body.channelSprint"] = "Pick one primary channel and outline how to reach 20 qualified prospects without ads.",
                ["body.outreachCopy"] = "Write short founder-led outreach copy that asks for a problem conversation or paid pilot, not vague feedback.",
                ["body.fortyEightHourPlan"] = "Create a two-day action plan with exact outreach, landing, follow-up, and recording tasks.",
                ["body.metricGate"] = "Define pass/fail metrics: replies, calls, waitlist, paid pilots, revenue, and stop conditions.",
                ["body.risksAndDecision"] = "List assumptions, risks, and the continue/pivot/stop decision rule after the sprint.",
                ["fallback.goal"] = "First revenue goal",
                ["fallback.note"] = "Clarify the business idea and turn it into a first-dollar validation sprint.",
                ["fallback.buyer"] = "Likely buyer segment",
                ["fallback.pain"] = "Pain worth paying to solve",
                ["fallback.price"] = "Price to test",
                ["fallback.channels"] = "Founder-led outreach, community, landing page",
                ["fallback.style"] = "Practical, direct, fast validation",
                ["message.prepared"] = "Prepared First-Dollar Validation Sprint skill output for {0}.",
                ["next.review"] = "Review the buyer and offer assumptions.",
                ["next.channel"] = "Pick one acquisition channel and run the 48-hour test.",
                ["next.metric"] = "Update the metric gate before deciding continue, pivot, or stop."
            },
            ["ko"] = new Dictionary<string, string>
            {
                ["context.goal"] = "목표",
                ["context.note"] = "원본 노트",
                ["context.buyer"] = "가능성 높은 구매자",
                ["context.pain"] = "문제",
                ["context.price"] = "가격",
                ["context.channels"] = "채널",
                ["context.style"] = "실행 방식",
                ["group.strategy"] = "전략",
                ["group.customer"] = "고객",
                ["group.evidence"] = "근거",
                ["group.revenue"] = "수익",
                ["group.acquisition"] = "획득",
                ["group.copy"] = "카피",
                ["group.execution"] = "실행",
                ["group.metrics"] = "지표",
                ["group.decision"] = "결정",
                ["node.revenueHypothesis"] = "첫 매출 가설",
                ["node.buyerSegment"] = "구매자 세그먼트",
                ["node.painProof"] = "문제 근거",
                ["node.offerTest"] = "오퍼 테스트",
                ["node.pricingTest"] = "가격 테스트",
                ["node.channelSprint"] = "채널 스프린트",
                ["node.outreachCopy"] = "아웃리치 카피",
                ["node.fortyEightHourPlan"] = "48시간 실험",
                ["node.metricGate"] = "지표 게이트",
                ["node.risksAndDecision"] = "리스크와 결정",
                ["body.revenueHypothesis"] = "누가, 어떤 결과에, 왜 지금 돈을 낼지 가장 명확한 첫 매출 가설을 적으세요.",
                ["body.buyerSegment"] = "가장 좁은 구매자 세그먼트와 이번 주에 관심을 가질 이유를 정의하세요.",
                ["body.painProof"] = "더 만들기 전에 모을 근거를 적으세요: 검색어, 커뮤니티, 불만, 대안, 지불 의사 신호.",
                ["body.offerTest"] = "유료 오퍼 하나, 리스크 제거 장치 하나, 제공 범위 하나, 지금 사야 하는 이유 하나를 만드세요.",
                ["body.pricingTest"] = "2-3개의 가격 후보와 각 가격이 유효하다는 신호를 정의하세요.",
                ["body.channelSprint"] = "광고 없이 적합한 잠재고객 20명에게 닿을 1차 채널과 접근 방법을 정하세요.",
                ["body.outreachCopy"] = "막연한 피드백이 아니라 문제 대화나 유료 파일럿을 요청하는 짧은 창업자 직접 카피를 쓰세요.",
                ["body.fortyEightHourPlan"] = "아웃리치, 랜딩, 후속 연락, 기록 작업을 포함한 이틀 실행 계획을 만드세요.",
                ["body.metricGate"] = "응답, 통화, 대기자, 유료 파일럿, 매출, 중단 조건을 통과/실패 지표로 정의하세요.",
                ["body.risksAndDecision"] = "가정, 리스크, 그리고 스프린트 후 계속/전환/중단 결정 기준을 적으세요.",
                ["fallback.goal"] = "첫 매출 목표",
                ["fallback.note"] = "사업 아이디어를 정리하고 첫 매출 검증 스프린트로 바꾸세요.",
                ["fallback.buyer"] = "가능성 높은 구매자 세그먼트",
                ["fallback.pain"] = "돈을 내고 해결할 만한 문제",
                ["fallback.price"] = "테스트할 가격",
                ["fallback.channels"] = "창업자 직접 아웃리치, 커뮤니티, 랜딩페이지",
                ["fallback.style"] = "실용적이고 직접적인 빠른 검증",
                ["message.prepared"] = "{0}에 대한 첫 매출 검증 스프린트 결과를 준비했습니다.",
                ["next.review"] = "구매자와 오퍼 가정을 검토하세요.",
                ["next.channel"] = "획득 채널 하나를 고르고 48시간 테스트를 실행하세요.",
                ["next.metric"] = "계속, 전환, 중단을 결정하기 전에 지표 게이트를 업데이트하세요."
            },
            ["ja"] = new Dictionary<string, string>
            {
                ["context.goal"] = "目標",
                ["context.note"] = "元のノート",
                ["context.buyer"] = "有望な購入者",
                ["context.pain"] = "課題",
                ["context.price"] = "価格",
                ["context.channels"] = "チャネル",
                ["context.style"] = "実行スタイル",
                ["group.strategy"] = "戦略",
                ["group.customer"] = "顧客",
                ["group.evidence"] = "根拠",
                ["group.revenue"] = "収益",
                ["group.acquisition"] = "獲得",
                ["group.copy"] = "コピー",
                ["group.execution"] = "実行",
                ["group.metrics"] = "指標",
                ["group.decision"] = "判断",
                ["node.revenueHypothesis"] = "初売上仮説",
                ["node.buyerSegment"] = "購入者セグメント",
                ["node.painProof"] = "課題の根拠",
                ["node.offerTest"] = "オファーテスト",
                ["node.pricingTest"] = "価格テスト",
                ["node.channelSprint"] = "チャネルスプリント",
                ["node.outreachCopy"] = "アウトリーチ文",
                ["node.fortyEightHourPlan"] = "48時間実験",
                ["node.metricGate"] = "指標ゲート",
                ["node.risksAndDecision"] = "リスクと判断",
                ["body.revenueHypothesis"] = "誰が、どんな成果に、なぜ今お金を払うのかを最も明確な初売上仮説として書いてください。",
                ["body.buyerSegment"] = "最も狭い購入者セグメントと、今週その人が気にする理由を定義してください。",
                ["body.painProof"] = "さらに作る前に集める根拠を書いてください: 検索語、コミュニティ、不満、代替案、支払い意欲のサイン。",
                ["body.offerTest"] = "有料オファー、リスク反転、提供範囲、今買う理由をそれぞれ1つ作成してください。",
                ["body.pricingTest"] = "2-3個の価格候補と、それぞれが成立することを示すシグナルを定義してください。",
                ["body.channelSprint"] = "広告なしで20人の有望見込み客に届く主要チャネルとアプローチを決めてください。",
                ["body.outreachCopy"] = "曖昧なフィードバックではなく、課題ヒアリングまたは有料パイロットを依頼する短い創業者発信文を書いてください。",
                ["body.fortyEightHourPlan"] = "アウトリーチ、LP、フォローアップ、記録作業を含む2日間の実行計画を作成してください。",
                ["body.metricGate"] = "返信、通話、待機リスト、有料パイロット、収益、停止条件を合否指標として定義してください。",
                ["body.risksAndDecision"] = "仮説、リスク、スプリント後の継続/転換/停止の判断基準を書いてください。",
                ["fallback.goal"] = "初売上目標",
                ["fallback.note"] = "事業アイデアを整理し、初売上検証スプリントに変えてください。",
                ["fallback.buyer"] = "有望な購入者セグメント",
                ["fallback.pain"] = "お金を払ってでも解決したい課題",
                ["fallback.price"] = "テストする価格",
                ["fallback.channels"] = "創業者アウトリーチ、コミュニティ、LP",
                ["fallback.style"] = "実用的で直接的な高速検証",
                ["message.prepared"] = "{0} の初売上検証スプリント出力を準備しました。",
                ["next.review"] = "購入者とオファーの仮説を確認してください。",
                ["next.channel"] = "獲得チャネルを1つ選び、48時間テストを実行してください。",
                ["next.metric"] = "継続、転換、停止を判断する前に指標ゲートを更新してください。"
            },
            ["zh"] = new Dictionary<string, string>
            {
                ["context.goal"] = "目标",
                ["context.note"] = "来源笔记",
                ["context.buyer"] = "可能购买者",
                ["context.pain"] = "痛点",
                ["context.price"] = "价格",
                ["context.channels"] = "渠道",
                ["context.style"] = "执行方式",
                ["group.strategy"] = "策略",
                ["group.customer"] = "客户",
                ["group.evidence"] = "证据",
                ["group.revenue"] = "收入",
                ["group.acquisition"] = "获客",
                ["group.copy"] = "文案",
                ["group.execution"] = "执行",
                ["group.metrics"] = "指标",
                ["group.decision"] = "决策",
                ["node.revenueHypothesis"] = "首单收入假设",
                ["node.buyerSegment"] = "买家细分",
                ["node.painProof"] = "痛点证据",
                ["node.offerTest"] = "报价测试",
                ["node.pricingTest"] = "价格测试",
                ["node.channelSprint"] = "渠道冲刺",
                ["node.outreachCopy"] = "触达文案",
                ["node.fortyEightHourPlan"] = "48小时实验",
                ["node.metricGate"] = "指标关口",
                ["node.risksAndDecision"] = "风险与决策",
                ["body.revenueHypothesis"] = "写清楚首单收入假设: 谁会付钱、为了什么结果、为什么现在付钱。",
                ["body.buyerSegment"] = "定义最窄的买家细分，以及他们本周会在意的原因。",
                ["body.painProof"] = "列出继续开发前要收集的证据: 搜索词、社区、抱怨、替代方案、付费意愿信号。",
                ["body.offerTest"] = "起草一个付费报价、一个风险反转、一个交付边界和一个现在购买的理由。",
                ["body.pricingTest"] = "选择2-3个价格点，并定义证明每个价格可行的信号。",
                ["body.channelSprint"] = "选择一个主要渠道，说明如何在不投广告的情况下触达20个合格潜在客户。",
                ["body.outreachCopy"] = "写一段创始人亲自触达的短文案，目标是获得问题访谈或付费试点，而不是泛泛反馈。",
                ["body.fortyEightHourPlan"] = "制定两天行动计划，包含触达、落地页、跟进和记录任务。",
                ["body.metricGate"] = "定义通过/失败指标: 回复、通话、等待名单、付费试点、收入和停止条件。",
                ["body.risksAndDecision"] = "列出假设、风险，以及冲刺后继续/转向/停止的决策规则。",
                ["fallback.goal"] = "首单收入目标",
                ["fallback.note"] = "梳理商业想法，并转成首单收入验证冲刺。",
                ["fallback.buyer"] = "可能购买者细分",
                ["fallback.pain"] = "值得付费解决的痛点",
                ["fallback.price"] = "要测试的价格",
                ["fallback.channels"] = "创始人触达、社区、落地页",
                ["fallback.style"] = "务实、直接、快速验证",
                ["message.prepared"] = "已为 {0} 准备首单收入验证冲刺输出。",
                ["next.review"] = "检查买家和报价假设。",
                ["next.channel"] = "选择一个获客渠道并运行48小时测试。",
                ["next.metric"] = "在决定继续、转向或停止前更新指标关口。"
            }
        };

    /// <summary>
    /// Created once per instance as a get-only property. RequiredTools and Permissions use
    /// collection-initializer syntax, which adds to collections the SkillManifest object already
    /// holds rather than replacing them. BasePointCost (65) supplies the estimate, the points spent
    /// and two metadata entries. RequiresApprovalForPublish matches the externalPublish flag
    /// RunAsync emits. The schema has the same field names and required pair as
    /// BusinessSkillSchemas.StandardBusinessInput, with titles worded for this skill.
    /// </summary>
    public SkillManifest Manifest { get; } = new()
    {
        Id = SkillId,
        DisplayName = "First-Dollar Validation Sprint",
        Category = "Revenue",
        Version = "1.0.0",
        Description = "Turns a business note into a focused first-revenue validation board: buyer, pain, offer, price, channel, outreach, metrics, risks, and next decision.",
        Priority = 10,
        RequiredPlan = "Pro",
        RequiredTools = { "Canvas.CreateNode", "Revenue.DefineBuyer", "Revenue.CreateOffer", "Revenue.DesignExperiment", "Revenue.DefineMetrics" },
        Permissions = { "ReadCanvas", "WriteCanvas", "UseSmartManagedAiProvider", "GenerateRevenueDrafts" },
        InputSchemaJson = """
{
  "type": "object",
  "required": ["productName", "productDescription"],
  "properties": {
    "productName": { "type": "string", "title": "Goal or product" },
    "productDescription": { "type": "string", "title": "Business note" },
    "targetCustomer": { "type": "string", "title": "Likely buyer" },
    "mainPain": { "type": "string", "title": "Pain to validate" },
    "price": { "type": "string", "title": "Price hypothesis" },
    "channels": { "type": "string", "title": "Acquisition channels" },
    "tone": { "type": "string", "title": "Execution style" }
  }
}
""",
        PromptPackPath = "skills/revenue/first-dollar-sprint/prompts",
        CanvasTemplatePath = "skills/revenue/first-dollar-sprint/canvas",
        DefaultModelPolicy = "SmartManagedHighCapability",
        BasePointCost = 65,
        RequiresApprovalForPublish = true
    };

    /// <summary>
    /// Nothing to prepare because the text table is static, so the returned task is already
    /// complete.
    /// </summary>
    public Task InitializeAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Quotes without inspecting the input: points equal Manifest.BasePointCost (65), and the node
    /// count of 10 matches the ten drafts RunAsync builds, so the two must change together.
    /// </summary>
    public Task<SkillEstimate> EstimateAsync(SkillInput input, SkillContext context, CancellationToken cancellationToken = default)
    {
        var estimate = new SkillEstimate
        {
            EstimatedPoints = Manifest.BasePointCost,
            EstimatedNodeCount = 10,
            RequiresApproval = false
        };
        // These notes are fixed English strings and do not follow the caller's locale, unlike
        // RunAsync's output.
        estimate.Notes.Add("Creates first-revenue validation drafts on the canvas only.");
        estimate.Notes.Add("Outreach, posting, ads, and paid spend require a separate approval gate.");
        return Task.FromResult(estimate);
    }

    public Task<SkillRunResult> RunAsync(SkillInput input, SkillContext context, CancellationToken cancellationToken = default)
    {
        // Locale candidates are the input's, then the context's, then "en". The result is reduced
        // to one of the four table keys, e.g. "ja-JP" becomes "ja" and "fr-FR" becomes "en".
        var locale = NormalizeLocale(SkillText.FirstNonEmpty(input.Locale, context.Locale, "en"));
        // Each field lists candidates in order of preference and ends with a localized fallback,
        // so an absent field still yields readable text. productName also accepts a goal field,
        // and productDescription tries the run's SourceText before the default note.
        var productName = SkillText.FirstNonEmpty(input.GetString("productName", ""), input.GetString("goal", ""), Text(locale, "fallback.goal"));
        var productDescription = SkillText.FirstNonEmpty(input.GetString("productDescription", ""), input.SourceText, Text(locale, "fallback.note"));
        var buyer = SkillText.FirstNonEmpty(input.GetString("targetCustomer", ""), Text(locale, "fallback.buyer"));
        var pain = SkillText.FirstNonEmpty(input.GetString("mainPain", ""), Text(locale, "fallback.pain"));
        var price = SkillText.FirstNonEmpty(input.GetString("price", ""), Text(locale, "fallback.price"));
        var channels = SkillText.FirstNonEmpty(input.GetString("channels", ""), Text(locale, "fallback.channels"));
        var tone = SkillText.FirstNonEmpty(input.GetString("tone", ""), Text(locale, "fallback.style"));
        // Builds the seven-line context block shared by every node, one "label: value" pair per
        // line in a fixed order. For example, with locale "en" and productName "Invoice bot" the
        // first line is "Goal: Invoice bot". Labels are localized; values are inserted as
        // SkillText.FirstNonEmpty returned them.
        var context0 = $"{Text(locale, "context.goal")}: {productName}\n{Text(locale, "context.note")}: {productDescription}\n{Text(locale, "context.buyer")}: {buyer}\n{Text(locale, "context.pain")}: {pain}\n{Text(locale, "context.price")}: {price}\n{Text(locale, "context.channels")}: {channels}\n{Text(locale, "context.style")}: {tone}";

        // Builds ten nodes in a fixed order; each body is its instruction, a blank line, then the
        // shared context block. Offer Test and Pricing Test share the revenue group, so ten nodes
        // span nine groups. The count must stay in step with EstimatedNodeCount in EstimateAsync.
        var nodes = new List<SkillCanvasNodeDraft>
        {
            Draft(Text(locale, "node.revenueHypothesis"), Text(locale, "group.strategy"), Text(locale, "body.revenueHypothesis") + "\n\n" + context0),
            Draft(Text(locale, "node.buyerSegment"), Text(locale, "group.customer"), Text(locale, "body.buyerSegment") + "\n\n" + context0),
            Draft(Text(locale, "node.painProof"), Text(locale, "group.evidence"), Text(locale, "body.painProof") + "\n\n" + context0),
            Draft(Text(locale, "node.offerTest"), Text(locale, "group.revenue"), Text(locale, "body.offerTest") + "\n\n" + context0),
            Draft(Text(locale, "node.pricingTest"), Text(locale, "group.revenue"), Text(locale, "body.pricingTest") + "\n\n" + context0),
            Draft(Text(locale, "node.channelSprint"), Text(locale, "group.acquisition"), Text(locale, "body.channelSprint") + "\n\n" + context0),
            Draft(Text(locale, "node.outreachCopy"), Text(locale, "group.copy"), Text(locale, "body.outreachCopy") + "\n\n" + context0),
            Draft(Text(locale, "node.fortyEightHourPlan"), Text(locale, "group.execution"), Text(locale, "body.fortyEightHourPlan") + "\n\n" + context0),
            Draft(Text(locale, "node.metricGate"), Text(locale, "group.metrics"), Text(locale, "body.metricGate") + "\n\n" + context0),
            Draft(Text(locale, "node.risksAndDecision"), Text(locale, "group.decision"), Text(locale, "body.risksAndDecision") + "\n\n" + context0)
        };

        // Success is set unconditionally, since no step here reports failure other than by
        // throwing. PointsSpent equals the base cost with no per-input adjustment.
        var result = new SkillRunResult
        {
            Success = true,
            Message = string.Format(CultureInfo.InvariantCulture, Text(locale, "message.prepared"), productName),
            PointsSpent = Manifest.BasePointCost,
            CanvasNodes = nodes
        };
        // Adds three follow-up actions in this order, localized like the node text.
        result.NextActions.Add(Text(locale, "next.review"));
        result.NextActions.Add(Text(locale, "next.channel"));
        result.NextActions.Add(Text(locale, "next.metric"));
        // All metadata values are strings. Numbers use the invariant culture, so the cost reads
        // "65" in every locale, and locale records the normalized code such as "ko" rather than
        // the raw request value.
        result.Metadata["skillId"] = Manifest.Id;
        result.Metadata["category"] = Manifest.Category;
        result.Metadata["modelPolicy"] = Manifest.DefaultModelPolicy;
        result.Metadata["basePointCost"] = Manifest.BasePointCost.ToString(CultureInfo.InvariantCulture);
        result.Metadata["pointsSpent"] = Manifest.BasePointCost.ToString(CultureInfo.InvariantCulture);
        result.Metadata["locale"] = locale;
        // Mirrors Manifest.RequiresApprovalForPublish, so consumers of the result can see that
        // publishing needs approval without reading the manifest.
        result.Metadata["externalPublish"] = "approval-required";
        return Task.FromResult(result);
    }

    /// <summary>
    /// Wraps one title, group and body into a markdown draft node. Every node from this skill gets
    /// the same three tags, skill, revenue and validation, in that order.
    /// </summary>
    private static SkillCanvasNodeDraft Draft(string title, string group, string body)
    {
        var node = new SkillCanvasNodeDraft
        {
            Title = title,
            Group = group,
            Body = body,
            ContentType = "markdown"
        };
        node.Tags.Add("skill");
        node.Tags.Add("revenue");
        node.Tags.Add("validation");
        return node;
    }

    /// <summary>
    /// Maps any locale string onto one of the four table keys by its trimmed, lowercased prefix.
    /// Null or blank gives "en", " KO-kr " gives "ko", "zh-Hant" gives "zh", and anything unmatched
    /// gives "en", so lookups in LocalizedText always use a key that exists.
    /// </summary>
    private static string NormalizeLocale(string locale)
    {
        var value = (locale ?? string.Empty).Trim().ToLowerInvariant();
        if (value.StartsWith("ko")) return "ko";
        if (value.StartsWith("ja")) return "ja";
        if (value.StartsWith("zh")) return "zh";
        return "en";
    }

    private static string Text(string locale, string key)
    {
        // Normalizes again so the method also accepts raw locale values; a value already
        // normalized by RunAsync comes back unchanged.
        var normalized = NormalizeLocale(locale);
        // Looks up the locale's map, then the English map, then returns the key itself, so a
        // missing string never throws. For example, Text("en", "group.copy") gives "Copy", while
        // an unknown key such as "node.extra" comes back as "node.extra".
        return LocalizedText.TryGetValue(normalized, out var localized) && localized.TryGetValue(key, out var value)
            ? value
            : LocalizedText["en"].TryGetValue(key, out var fallback) ? fallback : key;
    }
}
