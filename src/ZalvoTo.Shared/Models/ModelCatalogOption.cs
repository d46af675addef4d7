namespace ZalvoTo.Shared.Models;

/// <summary>One model a provider offers for a mode ("text", "image" or "video").</summary>
public sealed class ModelCatalogOption
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>"codex", "openrouter", "ollama", "gemini-cli", "imagerouter" or "vellelin".</summary>
    public string Provider { get; set; } = string.Empty;
    public string Mode { get; set; } = "text";
    public bool SupportsReasoning { get; set; }
    /// <summary>True for entries of a built-in list used when the live catalog was not read.</summary>
    public bool IsFallback { get; set; }
    public IReadOnlyList<string> SupportedSizes { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> SupportedSeconds { get; set; } = Array.Empty<string>();
    public ImageRouterModelCapabilities? Capabilities { get; set; }
    public VendorPricingSnapshot? VendorPricing { get; set; }
}

/// <summary>The vendor's price for a model as the catalog reported it; null where not given.</summary>
public sealed class VendorPricingSnapshot
{
    public decimal? PromptUsdPerToken { get; set; }
    public decimal? CompletionUsdPerToken { get; set; }
    public decimal? RequestUsd { get; set; }
    public decimal? MinUsd { get; set; }
    public decimal? AverageUsd { get; set; }
    public decimal? MaxUsd { get; set; }
    public string Source { get; set; } = string.Empty;
    public DateTimeOffset? FetchedAt { get; set; }
}

/// <summary>The points a run of a model is quoted at, and how the figure was reached.</summary>
public sealed class ModelPointInfo
{
    public BillingKind BillingKind { get; set; }
    public int DisplayPoints { get; set; }
    public string DisplayLabel { get; set; } = string.Empty;
    public string BasisLabel { get; set; } = string.Empty;
    public bool IsEstimatedFromCatalog { get; set; }
    public decimal? VendorCostUsdSnapshot { get; set; }
    public string? VendorPricingSource { get; set; }
    public int? EstimatedInputTokens { get; set; }
    public int? ReservedOutputTokens { get; set; }
    public DateTimeOffset CalculatedAt { get; set; }
}
