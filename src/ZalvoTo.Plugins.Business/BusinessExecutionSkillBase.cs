/*
 * Builds localized draft canvas nodes for business-planning skills. A derived skill supplies node
 * specs and next actions as four-language text sets. RunAsync picks and normalizes a locale,
 * builds one profile from input fields with localized fallbacks, and turns each spec into a
 * markdown draft whose body ends with a shared context block listing that profile. Both the
 * estimate and the run result report the manifest's base point cost. Every locale lookup goes
 * through NormalizeLocale, so anything not starting with ko, ja or zh is treated as English.
 */
using System.Globalization;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Skills;

namespace ZalvoTo.Plugins.Business;

/// <summary>
/// Subclasses supply only the node specs and next actions. Estimating, drafting, localization and
/// result metadata all happen here.
/// </summary>
public abstract class BusinessExecutionSkillBase : ISkillPlugin
{
    /// <summary>
    /// Only reported in the estimate. It is not compared with the number of specs BuildNodeSpecs
    /// returns.
    /// </summary>
    private readonly int _estimatedNodeCount;
    /// <summary>
    /// Added to every draft node this skill produces.
    /// </summary>
    private readonly IReadOnlyList<string> _tags;

    protected BusinessExecutionSkillBase(
        SkillManifest manifest,
        int estimatedNodeCount,
        IReadOnlyList<string> tags)
    {
        Manifest = manifest;
        _estimatedNodeCount = estimatedNodeCount;
        _tags = tags;
    }

    public SkillManifest Manifest { get; }

    /// <summary>
    /// Needs no setup, so it returns an already completed task.
    /// </summary>
    public Task InitializeAsync()
    {
        return Task.CompletedTask;
    }

    public Task<SkillEstimate> EstimateAsync(
        SkillInput input,
        SkillContext context,
        CancellationToken cancellationToken = default)
    {
        // RequiresApproval stays false even when the manifest's RequiresApprovalForPublish is set.
        // That flag only changes the externalPublish metadata value in RunAsync.
        var estimate = new SkillEstimate
        {
            EstimatedPoints = Manifest.BasePointCost,
            EstimatedNodeCount = _estimatedNodeCount,
            RequiresApproval = false
        };

        estimate.Notes.Add("Creates execution drafts on the canvas only.");
        estimate.Notes.Add("Publishing, emailing, ad spend, and external actions require a separate approval gate.");

        return Task.FromResult(estimate);
    }

    public Task<SkillRunResult> RunAsync(
        SkillInput input,
        SkillContext context,
        CancellationToken cancellationToken = default)
    {
        // Candidates are tried in order: input locale, then context locale, then "en". The choice
        // is then normalized, so "ko-KR" becomes "ko".
        var locale = BusinessSkillText.NormalizeLocale(SkillText.FirstNonEmpty(
            input.Locale,
            context.Locale,
            "en"));
        // Built once per run and shared by every node, so all drafts carry the same context block.
        var profile = BusinessSkillProfile.Create(input, locale);
        var nodes = new List<SkillCanvasNodeDraft>();

        // Drafts keep the order in which BuildNodeSpecs returns the specs.
        foreach (var spec in BuildNodeSpecs())
        {
            nodes.Add(Draft(locale, profile, spec));
        }

        // The point values are formatted with the invariant culture, so the metadata strings do
        // not change with the server's culture settings.
        return Task.FromResult(new SkillRunResult
        {
            Success = true,
            Message = BusinessSkillText.Prepared(locale, Manifest.DisplayName, profile.ProductName),
            PointsSpent = Manifest.BasePointCost,
            CanvasNodes = nodes,
            NextActions = BuildNextActions().SelectText(locale),
            Metadata =
            {
                ["skillId"] = Manifest.Id,
                ["category"] = Manifest.Category,
                ["modelPolicy"] = Manifest.DefaultModelPolicy,
                ["basePointCost"] = Manifest.BasePointCost.ToString(CultureInfo.InvariantCulture),
                ["pointsSpent"] = Manifest.BasePointCost.ToString(CultureInfo.InvariantCulture),
                ["locale"] = locale,
                ["externalPublish"] = Manifest.RequiresApprovalForPublish ? "approval-required" : "draft-only"
            }
        });
    }

    /// <summary>
    /// Each returned spec becomes exactly one canvas node draft.
    /// </summary>
    protected abstract IReadOnlyList<NodeSpec> BuildNodeSpecs();

    protected abstract IReadOnlyList<TextSet> BuildNextActions();

    /// <summary>
    /// The tuples must be given in En, Ko, Ja, Zh order, because each is copied field by field into
    /// a TextSet.
    /// </summary>
    protected static NodeSpec N((string En, string Ko, string Ja, string Zh) title, TextSet group, (string En, string Ko, string Ja, string Zh) body)
    {
        return new NodeSpec(
            new TextSet(title.En, title.Ko, title.Ja, title.Zh),
            group,
            new TextSet(body.En, body.Ko, body.Ja, body.Zh));
    }

    /// <summary>
    /// Shorthand for building a TextSet. Arguments follow the same En, Ko, Ja, Zh order.
    /// </summary>
    protected static TextSet T(string en, string ko, string ja, string zh)
    {
        return new TextSet(en, ko, ja, zh);
    }

    /// <summary>
    /// The body is the spec's localized text, a blank line, then the profile context block.
    /// ContentType is markdown, so the blank line separates paragraphs.
    /// </summary>
    private SkillCanvasNodeDraft Draft(string locale, BusinessSkillProfile profile, NodeSpec spec)
    {
        var draft = new SkillCanvasNodeDraft
        {
            Title = spec.Title.Get(locale),
            Group = spec.Group.Get(locale),
            Body = spec.Body.Get(locale) + "\n\n" + BusinessSkillText.ContextBlock(locale, profile),
            ContentType = "markdown"
        };

        // Tags are copied one by one onto the draft's own Tags collection.
        foreach (var tag in _tags)
        {
            draft.Tags.Add(tag);
        }

        return draft;
    }
}

/// <summary>
/// Get normalizes the locale itself, so callers may pass raw values such as "ja-JP". An
/// unrecognized locale returns the English text.
/// </summary>
public readonly record struct TextSet(string En, string Ko, string Ja, string Zh)
{
    public string Get(string locale)
    {
        return BusinessSkillText.NormalizeLocale(locale) switch
        {
            "ko" => Ko,
            "ja" => Ja,
            "zh" => Zh,
            _ => En
        };
    }
}

public readonly record struct NodeSpec(TextSet Title, TextSet Group, TextSet Body);

/// <summary>
/// Shared group labels that subclasses can pass as the group argument of N.
/// </summary>
internal static class LabelSets
{
    public static readonly TextSet Strategy = new("Strategy", "전략", "戦略", "策略");
    public static readonly TextSet Market = new("Market", "시장", "市場", "市场");
    public static readonly TextSet Customer = new("Customer", "고객", "顧客", "客户");
    public static readonly TextSet Revenue = new("Revenue", "수익", "収益", "收入");
    public static readonly TextSet Acquisition = new("Acquisition", "획득", "獲得", "获客");
    public static readonly TextSet Copy = new("Copy", "카피", "コピー", "文案");
    public static readonly TextSet Evidence = new("Evidence", "증거", "証拠", "证据");
    public static readonly TextSet Execution = new("Execution", "실행", "実行", "执行");
    public static readonly TextSet Metrics = new("Metrics", "지표", "指標", "指标");
    public static readonly TextSet Decision = new("Decision", "결정", "判断", "决策");
}

/// <summary>
/// Holds the product details that appear in every node's context block. Its values are set only
/// through Create.
/// </summary>
internal sealed class BusinessSkillProfile
{
    /// <summary>
    /// Each field takes an explicit input key first and a localized fallback last. Product name
    /// also accepts "product" as a second key, and description also accepts the input's source
    /// text.
    /// </summary>
    public static BusinessSkillProfile Create(SkillInput input, string locale)
    {
        return new BusinessSkillProfile
        {
            ProductName = SkillText.FirstNonEmpty(input.GetString("productName"), input.GetString("product"), BusinessSkillText.Fallback(locale, "product")),
            Description = SkillText.FirstNonEmpty(input.GetString("productDescription"), input.SourceText, BusinessSkillText.Fallback(locale, "description")),
            TargetCustomer = SkillText.FirstNonEmpty(input.GetString("targetCustomer"), BusinessSkillText.Fallback(locale, "customer")),
            MainPain = SkillText.FirstNonEmpty(input.GetString("mainPain"), BusinessSkillText.Fallback(locale, "pain")),
            Price = SkillText.FirstNonEmpty(input.GetString("price"), BusinessSkillText.Fallback(locale, "price")),
            Channels = SkillText.FirstNonEmpty(input.GetString("channels"), BusinessSkillText.Fallback(locale, "channels")),
            Tone = SkillText.FirstNonEmpty(input.GetString("tone"), BusinessSkillText.Fallback(locale, "tone"))
        };
    }

    public string ProductName { get; private init; } = string.Empty;
    public string Description { get; private init; } = string.Empty;
    public string TargetCustomer { get; private init; } = string.Empty;
    public string MainPain { get; private init; } = string.Empty;
    public string Price { get; private init; } = string.Empty;
    public string Channels { get; private init; } = string.Empty;
    public string Tone { get; private init; } = string.Empty;
}

internal static class BusinessSkillText
{
    /// <summary>
    /// Fallback text for each supported locale. The English entry is also the last resort when a
    /// key is missing for another locale.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Fallbacks = new Dictionary<string, IReadOnlyDictionary<string, string>>
    {
        ["en"] = new Dictionary<string, string>
        {
            ["product"] = "Untitled business",
            ["description"] = "Clarify the product, customer, offer, and execution goal.",
            ["customer"] = "Early adopters",
            ["pain"] = "Pain to validate",
            ["price"] = "Price to test",
            ["channels"] = "Landing page, social, community, email",
            ["tone"] = "Clear, practical, founder-led"
        },
        ["ko"] = new Dictionary<string, string>
        {
            ["product"] = "정리할 사업",
            ["description"] = "제품, 고객, 오퍼, 실행 목표를 명확히 정리합니다.",
            ["customer"] = "초기 고객",
            ["pain"] = "검증할 문제",
            ["price"] = "테스트할 가격",
            ["channels"] = "랜딩 페이지, 소셜, 커뮤니티, 이메일",
            ["tone"] = "명확하고 실용적인 창업자 톤"
        },
        ["ja"] = new Dictionary<string, string>
        {
            ["product"] = "未設定の事業",
            ["description"] = "製品、顧客、オファー、実行目標を明確にします。",
            ["customer"] = "初期顧客",
            ["pain"] = "検証する課題",
            ["price"] = "テストする価格",
            ["channels"] = "ランディングページ、SNS、コミュニティ、メール",
            ["tone"] = "明確で実用的な創業者トーン"
        },
        ["zh"] = new Dictionary<string, string>
        {
            ["product"] = "未命名业务",
            ["description"] = "明确产品、客户、报价和执行目标。",
            ["customer"] = "早期客户",
            ["pain"] = "要验证的痛点",
            ["price"] = "要测试的价格",
            ["channels"] = "落地页、社交、社区、邮件",
            ["tone"] = "清晰、实用、创始人主导"
        }
    };

    /// <summary>
    /// Null becomes empty, and the value is trimmed and lowercased before prefix matching. For
    /// example, " JA-jp " gives "ja", while "fr" or an empty string gives "en".
    /// </summary>
    public static string NormalizeLocale(string locale)
    {
        var value = (locale ?? string.Empty).Trim().ToLowerInvariant();
        if (value.StartsWith("ko")) { return "ko"; }
        if (value.StartsWith("ja")) { return "ja"; }
        if (value.StartsWith("zh")) { return "zh"; }
        return "en";
    }

    /// <summary>
    /// Looks up the key for the normalized locale, then in English. If the key is missing
    /// everywhere, it returns the key itself, so "budget" yields "budget".
    /// </summary>
    public static string Fallback(string locale, string key)
    {
        var normalized = NormalizeLocale(locale);
        return Fallbacks.TryGetValue(normalized, out var values) && values.TryGetValue(key, out var value)
            ? value
            : Fallbacks["en"].GetValueOrDefault(key, key);
    }

    public static string ContextBlock(string locale, BusinessSkillProfile profile)
    {
        var normalized = NormalizeLocale(locale);
        string[] labels;
        // Each label array follows the same order as the profile fields in the interpolated string
        // below. Reordering one without the other would mislabel the lines.
        switch (normalized)
        {
            case "ko":
                labels = new[] { "제품", "설명", "고객", "문제", "가격", "채널", "톤" };
                break;
            case "ja":
                labels = new[] { "製品", "説明", "顧客", "課題", "価格", "チャネル", "トーン" };
                break;
            case "zh":
                labels = new[] { "产品", "说明", "客户", "痛点", "价格", "渠道", "语气" };
                break;
            default:
                labels = new[] { "Product", "Description", "Customer", "Pain", "Price", "Channels", "Tone" };
                break;
        }

        // Produces seven "Label: value" lines separated by newlines, with no trailing newline.
        return $"{labels[0]}: {profile.ProductName}\n{labels[1]}: {profile.Description}\n{labels[2]}: {profile.TargetCustomer}\n{labels[3]}: {profile.MainPain}\n{labels[4]}: {profile.Price}\n{labels[5]}: {profile.Channels}\n{labels[6]}: {profile.Tone}";
    }

    /// <summary>
    /// Word order differs by language. Korean and Japanese put the product name first, and Chinese
    /// and English wrap the names in a sentence.
    /// </summary>
    public static string Prepared(string locale, string skillName, string productName)
    {
        return NormalizeLocale(locale) switch
        {
            "ko" => productName + "에 대한 " + skillName + " 실행 노드를 준비했습니다.",
            "ja" => productName + "の" + skillName + "実行ノードを準備しました。",
            "zh" => $"已为 {productName} 准备 {skillName} 执行节点。",
            _ => $"Prepared {skillName} execution nodes for {productName}."
        };
    }

    /// <summary>
    /// Extension used on BuildNextActions. It keeps the order and count of the input and localizes
    /// each entry through TextSet.Get.
    /// </summary>
    public static List<string> SelectText(this IReadOnlyList<TextSet> values, string locale)
    {
        var result = new List<string>(values.Count);
        foreach (var value in values)
        {
            result.Add(value.Get(locale));
        }

        return result;
    }
}
