using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Models;

/// <summary>
/// The AI connection the user chose: the provider, each provider's text model and reasoning level,
/// the ImageRouter media choices and the Task role settings. Stored as JSON in local storage and in
/// AiSettings.json beside the other settings files.
/// </summary>
public class AiSettings
{
    public const string DefaultCodexTextModel = "gpt-5.6-sol";
    private const string CodexImagePrefix = "codex-image:";

    public AiProvider Provider { get; set; } = AiProvider.OpenAiCodex;

    public string OllamaEndpoint { get; set; } = "http://localhost:11434";
    public string OllamaModel { get; set; } = "llama3";

    /// <summary>The OpenRouter key used by BYOK, and by Managed Cloud when no gateway session exists.</summary>
    public string? UserApiKey { get; set; }

    public string ManagedCloudTextModel { get; set; } = "openai/gpt-3.5-turbo";
    public string ManagedCloudReasoningEffort { get; set; } = "medium";
    public string ByokTextModel { get; set; } = "openai/gpt-4o-mini";
    public string ByokReasoningEffort { get; set; } = "medium";
    public string CodexTextModel { get; set; } = DefaultCodexTextModel;
    public string CodexReasoningEffort { get; set; } = "medium";
    public string GeminiTextModel { get; set; } = "gemini-3-flash-preview";

    public TaskAiSettings? TaskAi { get; set; }

    public string? ImageRouterApiKey { get; set; }
    public string? ImageRouterImageModel { get; set; }
    public string? ImageRouterVideoModel { get; set; }
    public string? ImageRouterImageAspectPresetId { get; set; }
    public string? ImageRouterVideoAspectPresetId { get; set; }

    public bool CodeMasterInsightBundlesEnabled { get; set; } = true;
    /// <summary>Zero or below means unset; the reader applies its own default.</summary>
    public int CodeMasterInsightBundleTimeoutMs { get; set; }
    public int CodeMasterInsightBundleRetryCount { get; set; }
    public int CodeMasterInsightBundleRetryCountDeep { get; set; }

    /// <summary>Path of the provider configuration a run used, when one applies; recorded with Task routing.</summary>
    public string? ConfigPath { get; set; }

    /// <summary>The BYOK text model under the name the code workspace reads.</summary>
    [JsonIgnore]
    public string ByokModel => ByokTextModel;

    /// <summary>The text model of the selected provider.</summary>
    [JsonIgnore]
    public string Model => Provider switch
    {
        AiProvider.LocalOllama => OllamaModel,
        AiProvider.BYOK => ByokTextModel,
        AiProvider.OpenAiCodex => ResolveCodexExecTextModel(CodexTextModel),
        AiProvider.GoogleGeminiCli => GeminiTextModel,
        _ => ManagedCloudTextModel
    };

    /// <summary>
    /// Trims the model id; a blank id gives the fallback. OpenRouter-style ids are kept here so
    /// callers can detect them with IsManagedOpenRouterTextModel.
    /// </summary>
    public static string NormalizeCodexTextModel(string? model, string fallback = DefaultCodexTextModel)
    {
        var trimmed = model?.Trim();
        return string.IsNullOrEmpty(trimmed) ? fallback : trimmed;
    }

    /// <summary>
    /// The model handed to a Codex run: blank ids, OpenRouter ids and image models cannot run there
    /// and give the fallback.
    /// </summary>
    public static string ResolveCodexExecTextModel(string? model, string fallback = DefaultCodexTextModel)
    {
        var normalized = NormalizeCodexTextModel(model, fallback);
        return IsManagedOpenRouterTextModel(normalized) || IsCodexImageModel(normalized) ? fallback : normalized;
    }

    /// <summary>OpenRouter ids name their vendor ("openai/gpt-4o-mini", "openrouter/auto"); Codex ids do not.</summary>
    public static bool IsManagedOpenRouterTextModel(string? model) => model?.Contains('/') == true;

    /// <summary>Defaults of earlier releases, replaced by the current default when the catalog offers it.</summary>
    public static bool IsLegacyDefaultCodexTextModel(string? model) =>
        model?.Trim().ToLowerInvariant() is "gpt-5.5" or "gpt-5.4" or "gpt-5.3-codex-spark";

    /// <summary>
    /// An image model run through Codex, as BuildCodexImageModelId writes it, or a bare gpt-image
    /// model id.
    /// </summary>
    public static bool IsCodexImageModel(string? model) =>
        model is not null
        && (model.StartsWith(CodexImagePrefix, StringComparison.OrdinalIgnoreCase)
            || model.StartsWith("gpt-image", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "codex-image:{model}:{quality}", or "codex-image:{model}" without a quality; a blank model
    /// gives an empty string.
    /// </summary>
    public static string BuildCodexImageModelId(string? imageModel, string? quality)
    {
        var model = imageModel?.Trim();
        if (string.IsNullOrEmpty(model)) return string.Empty;
        var level = quality?.Trim();
        return string.IsNullOrEmpty(level) ? CodexImagePrefix + model : CodexImagePrefix + model + ":" + level;
    }
}
