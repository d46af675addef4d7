/*
 * Builds a fixed board of thirteen Markdown draft nodes for a SaaS launch campaign from a handful
 * of text inputs, in one of four languages. The constructor fills the manifest once, and
 * EstimateAsync and RunAsync both take their point cost from it, so the two always report the same
 * figure. RunAsync first settles the locale, then takes each input or its localized default. It
 * assembles a shared brief and appends it to every node's instruction text. All user-facing
 * strings go through Text, which reads the static LocalizedText tables and falls back to English,
 * then to the raw key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Skills;

namespace ZalvoTo.Plugins.Business;

/// <summary>
/// A stateless plugin: nothing is stored beyond Manifest, so one instance can serve any number of
/// runs, and the methods make no external calls before returning completed tasks.
/// </summary>
public sealed class MarketingSaaSLaunchCampaignSkill : ISkillPlugin
{
    /// <summary>
    /// Serves as both the manifest Id and the "skillId" metadata value that RunAsync writes, so
    /// changing it changes what callers see in results too.
    /// </summary>
    private const string SkillId = "Marketing.SaaSLaunchCampaign";

    /// <summary>
    /// Get-only and set once in the constructor; RunAsync reads Id, Category, DefaultModelPolicy
    /// and BasePointCost from it, so edits here flow into run metadata and point totals.
    /// </summary>
    public SkillManifest Manifest { get; }

    public MarketingSaaSLaunchCampaignSkill()
    {
        // RequiredTools and Permissions use collection-initializer syntax without "new", which
        // calls Add on the collections SkillManifest already holds rather than replacing them.
        // InputSchemaJson is a raw string literal, so the indentation up to the closing quotes is
        // stripped. The schema requires only productName and productDescription, yet RunAsync
        // still supplies defaults when either is missing. It also reads a "product" key that the
        // schema does not list.
        Manifest = new SkillManifest
        {
            Id = SkillId,
            DisplayName = "SaaS Launch Campaign",
            Category = "Marketing",
            Version = "1.0.0",
            Description = "Turns a SaaS idea into a launch campaign board: ICP, positioning, landing copy, ads, social posts, launch copy, and a two-week experiment plan.",
            Priority = 20,
            RequiredPlan = "Pro",
            RequiredTools =
            {
                "Canvas.CreateNode",
                "Marketing.CreateICP",
                "Marketing.CreateLandingCopy",
                "Marketing.CreateAdVariants",
                "Marketing.CreateExperimentPlan"
            },
            Permissions =
            {
                "ReadCanvas",
                "WriteCanvas",
                "UseSmartManagedAiProvider",
                "GenerateMarketingDrafts"
            },
            InputSchemaJson = """
            {
              "type": "object",
              "required": ["productName", "productDescription"],
              "properties": {
                "productName": { "type": "string", "title": "Product name" },
                "productDescription": { "type": "string", "title": "Product description" },
                "targetCustomer": { "type": "string", "title": "Target customer" },
                "mainPain": { "type": "string", "title": "Main customer pain" },
                "price": { "type": "string", "title": "Expected price" },
                "channels": { "type": "string", "title": "Launch channels" },
                "tone": { "type": "string", "title": "Brand tone" }
              }
            }
            """,
            PromptPackPath = "skills/marketing/saas-launch-campaign/prompts",
            CanvasTemplatePath = "skills/marketing/saas-launch-campaign/canvas",
            DefaultModelPolicy = "SmartManagedBalanced",
            BasePointCost = 85,
            RequiresApprovalForPublish = true
        };
    }

    /// <summary>
    /// No setup is needed because all text lives in the static LocalizedText tables.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Returns the same figures whatever the input, because nothing in the input changes how many
    /// nodes RunAsync builds or what it charges.
    /// </summary>
    public Task<SkillEstimate> EstimateAsync(
        SkillInput input,
        SkillContext context,
        CancellationToken cancellationToken = default)
    {
        // EstimatedNodeCount of 13 matches the thirteen Draft calls in RunAsync; adding or
        // removing a node there means updating this number by hand. EstimatedPoints is 85 from the
        // manifest, the same value RunAsync reports as PointsSpent.
        var estimate = new SkillEstimate
        {
            EstimatedPoints = Manifest.BasePointCost,
            EstimatedNodeCount = 13,
            RequiresApproval = false
        };

        // Notes is filled with Add after construction, so SkillEstimate must already create that
        // list; these two notes stay in English whatever the locale.
        estimate.Notes.Add("Creates campaign drafts on the canvas only.");
        estimate.Notes.Add("External publishing and paid spend require a separate approval gate.");

        return Task.FromResult(estimate);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. The output is deterministic: the same input
    /// and locale always give the same thirteen nodes, message, next actions and metadata.
    /// </summary>
    public Task<SkillRunResult> RunAsync(
        SkillInput input,
        SkillContext context,
        CancellationToken cancellationToken = default)
    {
        // The locale candidates run from the input's own locale to the context's to "en", and the
        // result is normalized to one of four codes before any Text call. For example, a context
        // locale of "ja-JP" with no input locale becomes "ja".
        var locale = NormalizeLocale(SkillText.FirstNonEmpty(input.Locale, context.Locale, "en"));
        // The candidates are ordered from the schema key to the alias "product" to the localized
        // default. The last one is never empty, because Text returns at least the key itself.
        var product = SkillText.FirstNonEmpty(
            input.GetString("productName"),
            input.GetString("product"),
            Text(locale, "fallback.product"));

        // The description falls back to the input's SourceText before the localized placeholder,
        // so free text sent with the run can stand in for the form field.
        var productDescription = SkillText.FirstNonEmpty(
            input.GetString("productDescription"),
            input.SourceText,
            Text(locale, "fallback.description"));

        // Each optional field has exactly two candidates: the schema key, then the localized
        // default. With no targetCustomer in English the brief line reads "Target customer: Early
        // adopters".
        var customer = SkillText.FirstNonEmpty(input.GetString("targetCustomer"), Text(locale, "fallback.customer"));
        var pain = SkillText.FirstNonEmpty(input.GetString("mainPain"), Text(locale, "fallback.pain"));
        var price = SkillText.FirstNonEmpty(input.GetString("price"), Text(locale, "fallback.price"));
        var channels = SkillText.FirstNonEmpty(input.GetString("channels"), Text(locale, "fallback.channels"));
        var tone = SkillText.FirstNonEmpty(input.GetString("tone"), Text(locale, "fallback.tone"));

        // Seven "label: value" lines joined by newlines, with no trailing newline. The labels are
        // localized and the values are copied as given, so a Korean run with an English product
        // name mixes the two.
        var brief =
            $"{Text(locale, "context.product")}: {product}\n" +
            $"{Text(locale, "context.description")}: {productDescription}\n" +
            $"{Text(locale, "context.targetCustomer")}: {customer}\n" +
            $"{Text(locale, "context.mainPain")}: {pain}\n" +
            $"{Text(locale, "context.price")}: {price}\n" +
            $"{Text(locale, "context.channels")}: {channels}\n" +
            $"{Text(locale, "context.tone")}: {tone}";

        // Order here is the order of nodes on the board. The first node's body is the brief alone;
        // each of the other twelve is its localized instruction, a blank line, then the brief. The
        // "ICP" title is a literal and stays the same in every language, while its group and body
        // are localized.
        var nodes = new List<SkillCanvasNodeDraft>
        {
            Draft(
                Text(locale, "node.productSummary"),
                Text(locale, "group.strategy"),
                brief),
            Draft(
                "ICP",
                Text(locale, "group.customer"),
                Text(locale, "body.icp") + "\n\n" + brief),
            Draft(
                Text(locale, "node.positioning"),
                Text(locale, "group.strategy"),
                Text(locale, "body.positioning") + "\n\n" + brief),
            Draft(
                Text(locale, "node.offer"),
                Text(locale, "group.revenue"),
                Text(locale, "body.offer") + "\n\n" + brief),
            Draft(
                Text(locale, "node.landingPage"),
                Text(locale, "group.copy"),
                Text(locale, "body.landingPage") + "\n\n" + brief),
            Draft(
                Text(locale, "node.heroCopy"),
                Text(locale, "group.copy"),
                Text(locale, "body.heroCopy") + "\n\n" + brief),
            Draft(
                Text(locale, "node.adCreativePrompts"),
                Text(locale, "group.acquisition"),
                Text(locale, "body.adCreativePrompts") + "\n\n" + brief),
            Draft(
                Text(locale, "node.shortVideoScripts"),
                Text(locale, "group.acquisition"),
                Text(locale, "body.shortVideoScripts") + "\n\n" + brief),
            Draft(
                Text(locale, "node.socialPosts"),
                Text(locale, "group.acquisition"),
                Text(locale, "body.socialPosts") + "\n\n" + brief),
            Draft(
                Text(locale, "node.productHuntLaunchCopy"),
                Text(locale, "group.launch"),
                Text(locale, "body.productHuntLaunchCopy") + "\n\n" + brief),
            Draft(
                Text(locale, "node.redditAndHnDrafts"),
                Text(locale, "group.launch"),
                Text(locale, "body.redditAndHnDrafts") + "\n\n" + brief),
            Draft(
                Text(locale, "node.twoWeekExperimentPlan"),
                Text(locale, "group.execution"),
                Text(locale, "body.twoWeekExperimentPlan") + "\n\n" + brief),
            Draft(
                Text(locale, "node.metricTracker"),
                Text(locale, "group.execution"),
                Text(locale, "body.metricTracker") + "\n\n" + brief)
        };

        // The message is formatted with InvariantCulture and the product as argument {0}. An
        // English run for a product named "Notes App" reads "Prepared SaaS Launch Campaign skill
        // output for Notes App." Braces inside the product name are not parsed, because it is
        // passed as an argument rather than as part of the format string.
        var result = new SkillRunResult
        {
            Success = true,
            Message = string.Format(
                CultureInfo.InvariantCulture,
                Text(locale, "message.prepared"),
                product),
            PointsSpent = Manifest.BasePointCost,
            CanvasNodes = nodes
        };

        // Three next actions are added in a fixed order (review, approve, run), all localized
        // through the same locale as the nodes.
        result.NextActions.Add(Text(locale, "next.review"));
        result.NextActions.Add(Text(locale, "next.approve"));
        result.NextActions.Add(Text(locale, "next.run"));

        // The Metadata values are all strings: the manifest fields, the normalized locale, and a
        // fixed approval marker.
        result.Metadata["skillId"] = Manifest.Id;
        result.Metadata["category"] = Manifest.Category;
        result.Metadata["modelPolicy"] = Manifest.DefaultModelPolicy;
        // Both cost entries come from BasePointCost, so both read "85". InvariantCulture keeps
        // them as plain digits whatever the thread culture is.
        result.Metadata["basePointCost"] = Manifest.BasePointCost.ToString(CultureInfo.InvariantCulture);
        result.Metadata["pointsSpent"] = Manifest.BasePointCost.ToString(CultureInfo.InvariantCulture);
        result.Metadata["locale"] = locale;
        // A fixed marker that travels with every result, matching the manifest's
        // RequiresApprovalForPublish setting, which is independent of the estimate's
        // RequiresApproval value.
        result.Metadata["externalPublish"] = "approval-required";

        return Task.FromResult(result);
    }

    /// <summary>
    /// Every node gets the same content type and the same three tags; only title, group and body
    /// vary, so filtering by tag cannot tell this skill's nodes apart from one another.
    /// </summary>
    private static SkillCanvasNodeDraft Draft(string title, string group, string body)
    {
        var draft = new SkillCanvasNodeDraft
        {
            Title = title,
            Group = group,
            Body = body,
            ContentType = "markdown"
        };

        // Tags are added to a collection SkillCanvasNodeDraft is expected to create, in a fixed
        // order.
        draft.Tags.Add("skill");
        draft.Tags.Add("marketing");
        draft.Tags.Add("launch");

        return draft;
    }

    /// <summary>
    /// Reduces any locale string to one of the four keys in LocalizedText by prefix. For example,
    /// "KO-kr" becomes "ko" and "zh-Hant-TW" becomes "zh". "fr-FR", an empty string, whitespace or
    /// null all become "en". This keeps every later dictionary lookup on a key that exists.
    /// </summary>
    private static string NormalizeLocale(string locale)
    {
        // Null is mapped to empty before Trim and lowering, so no input can throw here. Leading
        // spaces are removed, so " ja" still matches.
        var normalized = (locale ?? string.Empty).Trim().ToLowerInvariant();

        // Only prefixes are checked, so any string starting with these letters maps to that
        // language, whatever follows.
        if (normalized.StartsWith("ko"))
        {
            return "ko";
        }

        if (normalized.StartsWith("ja"))
        {
            return "ja";
        }

        if (normalized.StartsWith("zh"))
        {
            return "zh";
        }

        // English is the catch-all, so Text always starts its lookup from a table that exists.
        return "en";
    }

    /// <summary>
    /// Resolves a key in three steps: the locale's table, then the English table, then the key
    /// string itself. Text("ja", "group.copy") returns the Japanese entry. An unknown key such as
    /// "node.missing" comes back unchanged, so a typo shows up on the board instead of throwing.
    /// </summary>
    private static string Text(string locale, string key)
    {
        // Normalizing again makes the method safe for raw locale strings. In RunAsync the locale
        // is already normalized, and a second pass leaves it unchanged.
        var normalized = NormalizeLocale(locale);

        // Both lookups must succeed to use the localized string. If the locale table lacks a key,
        // execution falls through to the English table.
        if (LocalizedText.TryGetValue(normalized, out var values) &&
            values.TryGetValue(key, out var text))
        {
            return text;
        }

        // The indexer on "en" is safe because that entry is always present in LocalizedText.
        return LocalizedText["en"].TryGetValue(key, out var fallback)
            ? fallback
            : key;
    }

    /// <summary>
    /// Four tables keyed by the normalized codes "en", "ko", "ja" and "zh", each mapping dotted
    /// keys grouped as context, group, node, body, fallback, message and next to display text.
    /// Adding a language means adding a table here and a prefix check in NormalizeLocale; without
    /// the check, its table would never be selected. The "message.prepared" entries must keep their
    /// {0} placeholder, or the product name drops out of the result message. Being static and
    /// readonly, the tables are built once per process and shared by all instances.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> LocalizedText =
        new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string>
            {
                ["context.product"] = "Product",
                ["context.description"] = "Description",
                ["context.targetCustomer"] = "Target customer",
                ["context.mainPain"] = "Main pain",
                ["context.price"] = "Price",
                ["context.channels"] = "Channels",
                ["context.tone"] = "Tone",

                ["group.strategy"] = "Strategy",
                ["group.customer"] = "Customer",
                ["group.revenue"] = "Revenue",
                ["group.copy"] = "Copy",
                ["group.acquisition"] = "Acquisition",
                ["group.launch"] = "Launch",
                ["group.execution"] = "Execution",

                ["node.productSummary"] = "Product Summary",
                ["node.positioning"] = "Positioning",
                ["node.offer"] = "Offer",
                ["node.landingPage"] = "Landing Page",
                ["node.heroCopy"] = "Hero Copy",
                ["node.adCreativePrompts"] = "Ad Creative Prompts",
                ["node.shortVideoScripts"] = "Short Video Scripts",
                ["node.socialPosts"] = "Social Posts",
                ["node.productHuntLaunchCopy"] = "Product Hunt Launch Copy",
                ["node.redditAndHnDrafts"] = "Reddit and HN Drafts",
                ["node.twoWeekExperimentPlan"] = "Two-Week Experiment Plan",
                ["node.metricTracker"] = "Metric Tracker",

                ["body.icp"] = "Define the ideal customer profile.",
                ["body.positioning"] = "Create positioning, category, alternatives, and why-now angle.",
                ["body.offer"] = "Create one primary offer, guarantee/risk reversal, and pricing test.",
                ["body.landingPage"] = "Draft landing page structure: hero, pain, promise, proof, features, CTA, FAQ.",
                ["body.heroCopy"] = "Generate 5 hero headline/subheadline/CTA variants.",
                ["body.adCreativePrompts"] = "Create 8 ad creative prompts across problem, outcome, proof, and contrast angles.",
                ["body.shortVideoScripts"] = "Write 5 short video scripts with hook, story, product moment, CTA.",
                ["body.socialPosts"] = "Create 10 social launch posts for founder-led marketing.",
                ["body.productHuntLaunchCopy"] = "Prepare Product Hunt tagline, description, maker comment, and first reply templates.",
                ["body.redditAndHnDrafts"] = "Draft respectful community posts that avoid spam and invite feedback.",
                ["body.twoWeekExperimentPlan"] = "Create a 14-day launch experiment plan with daily actions and metrics.",
                ["body.metricTracker"] = "Define metrics, thresholds, and decision rules for continue/pivot/stop.",

                ["fallback.product"] = "Untitled SaaS",
                ["fallback.description"] = "Describe the product, customer, promise, and launch constraints.",
                ["fallback.customer"] = "Early adopters",
                ["fallback.pain"] = "Pain to validate",
                ["fallback.price"] = "To be tested",
                ["fallback.channels"] = "Landing page, social, community, email",
                ["fallback.tone"] = "Clear, practical, founder-led",

                ["message.prepared"] = "Prepared SaaS Launch Campaign skill output for {0}.",
                ["next.review"] = "Review the campaign draft nodes.",
                ["next.approve"] = "Approve or edit any external publishing copy before it leaves VelleLin.",
                ["next.run"] = "Run the two-week experiment plan and update the metric tracker."
            },

            ["ko"] = new Dictionary<string, string>
            {
                ["context.product"] = "제품",
                ["context.description"] = "설명",
                ["context.targetCustomer"] = "대상 고객",
                ["context.mainPain"] = "핵심 문제",
                ["context.price"] = "가격",
                ["context.channels"] = "채널",
                ["context.tone"] = "톤",

                ["group.strategy"] = "전략",
                ["group.customer"] = "고객",
                ["group.revenue"] = "수익",
                ["group.copy"] = "카피",
                ["group.acquisition"] = "획득",
                ["group.launch"] = "런칭",
                ["group.execution"] = "실행",

                ["node.productSummary"] = "제품 요약",
                ["node.positioning"] = "포지셔닝",
                ["node.offer"] = "오퍼",
                ["node.landingPage"] = "랜딩 페이지",
                ["node.heroCopy"] = "히어로 카피",
                ["node.adCreativePrompts"] = "광고 크리에이티브 프롬프트",
                ["node.shortVideoScripts"] = "숏폼 영상 스크립트",
                ["node.socialPosts"] = "소셜 게시글",
                ["node.productHuntLaunchCopy"] = "Product Hunt 런칭 카피",
                ["node.redditAndHnDrafts"] = "Reddit/HN 초안",
                ["node.twoWeekExperimentPlan"] = "2주 실험 계획",
                ["node.metricTracker"] = "지표 트래커",

                ["body.icp"] = "이상적인 고객 프로필을 정의하세요.",
                ["body.positioning"] = "포지셔닝, 카테고리, 대안, 지금이어야 하는 이유를 정리하세요.",
                ["body.offer"] = "핵심 오퍼, 보증/리스크 제거, 가격 테스트를 만드세요.",
                ["body.landingPage"] = "히어로, 문제, 약속, 근거, 기능, CTA, FAQ 구조의 랜딩 페이지 초안을 작성하세요.",
                ["body.heroCopy"] = "히어로 헤드라인/서브헤드라인/CTA 조합 5개를 생성하세요.",
                ["body.adCreativePrompts"] = "문제, 결과, 근거, 대비 관점의 광고 프롬프트 8개를 만드세요.",
                ["body.shortVideoScripts"] = "훅, 스토리, 제품 순간, CTA가 있는 숏폼 스크립트 5개를 작성하세요.",
                ["body.socialPosts"] = "창업자 주도 마케팅용 소셜 런칭 게시글 10개를 만드세요.",
                ["body.productHuntLaunchCopy"] = "Product Hunt 태그라인, 설명, 메이커 댓글, 첫 댓글 템플릿을 준비하세요.",
                ["body.redditAndHnDrafts"] = "스팸처럼 보이지 않고 피드백을 유도하는 커뮤니티 글 초안을 작성하세요.",
                ["body.twoWeekExperimentPlan"] = "일별 행동과 지표가 포함된 14일 런칭 실험 계획을 만드세요.",
                ["body.metricTracker"] = "계속/전환/중단 판단 기준과 핵심 지표를 정의하세요.",

                ["fallback.product"] = "이름 없는 SaaS",
                ["fallback.description"] = "제품, 고객, 약속, 런칭 제약을 설명하세요.",
                ["fallback.customer"] = "초기 수용자",
                ["fallback.pain"] = "검증할 문제",
                ["fallback.price"] = "테스트 예정",
                ["fallback.channels"] = "랜딩페이지, 소셜, 커뮤니티, 이메일",
                ["fallback.tone"] = "명확하고 실용적인 창업자 톤",

                ["message.prepared"] = "{0}에 대한 SaaS 런칭 캠페인 결과를 준비했습니다.",
                ["next.review"] = "캠페인 초안 노드를 검토하세요.",
                ["next.approve"] = "VelleLin 밖으로 나가기 전에 외부 게시 카피를 승인하거나 수정하세요.",
                ["next.run"] = "2주 실험 계획을 실행하고 지표 트래커를 업데이트하세요."
            },

            ["ja"] = new Dictionary<string, string>
            {
                ["context.product"] = "製品",
                ["context.description"] = "説明",
                ["context.targetCustomer"] = "対象顧客",
                ["context.mainPain"] = "主な課題",
                ["context.price"] = "価格",
                ["context.channels"] = "チャネル",
                ["context.tone"] = "トーン",

                ["group.strategy"] = "戦略",
                ["group.customer"] = "顧客",
                ["group.revenue"] = "収益",
                ["group.copy"] = "コピー",
                ["group.acquisition"] = "獲得",
                ["group.launch"] = "ローンチ",
                ["group.execution"] = "実行",

                ["node.productSummary"] = "製品概要",
                ["node.positioning"] = "ポジショニング",
                ["node.offer"] = "オファー",
                ["node.landingPage"] = "ランディングページ",
                ["node.heroCopy"] = "ヒーローコピー",
                ["node.adCreativePrompts"] = "広告クリエイティブプロンプト",
                ["node.shortVideoScripts"] = "短尺動画スクリプト",
                ["node.socialPosts"] = "SNS投稿",
                ["node.productHuntLaunchCopy"] = "Product Huntローンチ文",
                ["node.redditAndHnDrafts"] = "Reddit/HN下書き",
                ["node.twoWeekExperimentPlan"] = "2週間の実験計画",
                ["node.metricTracker"] = "指標トラッカー",

                ["body.icp"] = "理想的な顧客プロファイルを定義してください。",
                ["body.positioning"] = "ポジショニング、カテゴリ、代替案、なぜ今なのかを整理してください。",
                ["body.offer"] = "主要オファー、保証/リスク反転、価格テストを作成してください。",
                ["body.landingPage"] = "ヒーロー、課題、約束、根拠、機能、CTA、FAQのLP構成を作成してください。",
                ["body.heroCopy"] = "ヒーロー見出し、サブ見出し、CTAの組み合わせを5案生成してください。",
                ["body.adCreativePrompts"] = "課題、成果、根拠、対比の角度で広告クリエイティブプロンプトを8案作成してください。",
                ["body.shortVideoScripts"] = "フック、ストーリー、製品場面、CTAを含む短尺動画スクリプトを5本書いてください。",
                ["body.socialPosts"] = "創業者主導マーケティング用のSNSローンチ投稿を10件作成してください。",
                ["body.productHuntLaunchCopy"] = "Product Huntのタグライン、説明、メーカーコメント、最初の返信テンプレートを準備してください。",
                ["body.redditAndHnDrafts"] = "スパムに見えず、フィードバックを誘う丁寧なコミュニティ投稿の下書きを作成してください。",
                ["body.twoWeekExperimentPlan"] = "毎日の行動と指標を含む14日間のローンチ実験計画を作成してください。",
                ["body.metricTracker"] = "継続/転換/停止の判断に使う指標、しきい値、ルールを定義してください。",

                ["fallback.product"] = "無題のSaaS",
                ["fallback.description"] = "製品、顧客、約束、ローンチ制約を説明してください。",
                ["fallback.customer"] = "初期採用者",
                ["fallback.pain"] = "検証する課題",
                ["fallback.price"] = "テスト予定",
                ["fallback.channels"] = "LP、SNS、コミュニティ、メール",
                ["fallback.tone"] = "明確で実用的な創業者トーン",

                ["message.prepared"] = "{0} のSaaSローンチキャンペーン出力を準備しました。",
                ["next.review"] = "キャンペーン下書きノードを確認してください。",
                ["next.approve"] = "VelleLinの外へ出る公開コピーは事前に承認または編集してください。",
                ["next.run"] = "2週間の実験計画を実行し、指標トラッカーを更新してください。"
            },

            ["zh"] = new Dictionary<string, string>
            {
                ["context.product"] = "产品",
                ["context.description"] = "说明",
                ["context.targetCustomer"] = "目标客户",
                ["context.mainPain"] = "核心痛点",
                ["context.price"] = "价格",
                ["context.channels"] = "渠道",
                ["context.tone"] = "语气",

                ["group.strategy"] = "策略",
                ["group.customer"] = "客户",
                ["group.revenue"] = "收入",
                ["group.copy"] = "文案",
                ["group.acquisition"] = "获客",
                ["group.launch"] = "发布",
                ["group.execution"] = "执行",

                ["node.productSummary"] = "产品摘要",
                ["node.positioning"] = "定位",
                ["node.offer"] = "报价方案",
                ["node.landingPage"] = "落地页",
                ["node.heroCopy"] = "首屏文案",
                ["node.adCreativePrompts"] = "广告创意提示",
                ["node.shortVideoScripts"] = "短视频脚本",
                ["node.socialPosts"] = "社交帖子",
                ["node.productHuntLaunchCopy"] = "Product Hunt 发布文案",
                ["node.redditAndHnDrafts"] = "Reddit/HN 草稿",
                ["node.twoWeekExperimentPlan"] = "两周实验计划",
                ["node.metricTracker"] = "指标追踪器",

                ["body.icp"] = "定义理想客户画像。",
                ["body.positioning"] = "创建定位、品类、替代方案和为什么现在需要它的角度。",
                ["body.offer"] = "创建一个核心报价、保证/风险反转和价格测试。",
                ["body.landingPage"] = "起草落地页结构: 首屏、痛点、承诺、证据、功能、CTA、FAQ。",
                ["body.heroCopy"] = "生成5组首屏标题、副标题和CTA方案。",
                ["body.adCreativePrompts"] = "从痛点、结果、证据和对比角度创建8个广告创意提示。",
                ["body.shortVideoScripts"] = "写5个短视频脚本，包含钩子、故事、产品时刻和CTA。",
                ["body.socialPosts"] = "创建10条创始人视角的社交发布帖子。",
                ["body.productHuntLaunchCopy"] = "准备Product Hunt标语、说明、Maker评论和首条回复模板。",
                ["body.redditAndHnDrafts"] = "起草尊重社区、不像垃圾广告、能邀请反馈的帖子。",
                ["body.twoWeekExperimentPlan"] = "创建14天发布实验计划，包含每日行动和指标。",
                ["body.metricTracker"] = "定义继续/转向/停止所需的指标、阈值和决策规则。",

                ["fallback.product"] = "未命名SaaS",
                ["fallback.description"] = "说明产品、客户、承诺和发布约束。",
                ["fallback.customer"] = "早期采用者",
                ["fallback.pain"] = "要验证的痛点",
                ["fallback.price"] = "待测试",
                ["fallback.channels"] = "落地页、社交、社区、邮件",
                ["fallback.tone"] = "清晰、实用、创始人视角",

                ["message.prepared"] = "已为 {0} 准备SaaS发布活动输出。",
                ["next.review"] = "检查活动草稿节点。",
                ["next.approve"] = "任何对外发布文案离开VelleLin前都要先批准或编辑。",
                ["next.run"] = "执行两周实验计划并更新指标追踪器。"
            }
        };
}
