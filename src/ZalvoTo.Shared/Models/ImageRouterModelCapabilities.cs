namespace ZalvoTo.Shared.Models;

/// <summary>What an ImageRouter model can generate and from which inputs.</summary>
public sealed class ImageRouterModelCapabilities
{
    public string ModelId { get; init; } = string.Empty;
    public bool SupportsTextToImage { get; init; }
    public bool SupportsImageToImage { get; init; }
    public bool SupportsMaskEdit { get; init; }
    public bool SupportsTextToVideo { get; init; }
    public bool SupportsImageToVideo { get; init; }
    public bool SupportsMultipleInputImages { get; init; }
    public bool SupportsTwoImageTransition { get; init; }
    public bool SupportsSizeSelection { get; init; }
    public bool SupportsDurationSelection { get; init; }
    public IReadOnlyList<string> SupportedSizes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> SupportedSeconds { get; init; } = Array.Empty<string>();
    /// <summary>Why the model cannot be used now, when the catalog says so.</summary>
    public string? DisabledReason { get; init; }
}

/// <summary>An aspect choice for a media model; the automatic one has no size.</summary>
public sealed class AspectPresetOption
{
    public string Id { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string? Note { get; init; }
    /// <summary>The model size ("1024x1536") the preset maps to.</summary>
    public string? ResolvedSize { get; init; }
    public bool IsAuto { get; init; }
}

/// <summary>The media operations a model allows for the current selection, and the one to use by default.</summary>
public sealed class MediaOperationResolution
{
    public MediaOperationKind DefaultOperation { get; init; }
    public IReadOnlyList<MediaOperationKind> AllowedOperations { get; init; } = Array.Empty<MediaOperationKind>();
    public string DisplayLabel { get; init; } = string.Empty;
    public string? Note { get; init; }
    public string? DisabledReason { get; init; }
    public MediaEndpointKind EndpointKind { get; init; }
    /// <summary>How many selected images are sent; int.MaxValue when no cap applies.</summary>
    public int MaxInputImages { get; init; } = int.MaxValue;
}

/// <summary>The images selected on the canvas for a media request, and whether a mask was drawn.</summary>
public sealed class SelectedMediaContext
{
    public static SelectedMediaContext Empty { get; } = new();

    public IReadOnlyList<SelectedMediaAsset> SelectedImages { get; init; } = Array.Empty<SelectedMediaAsset>();
    public bool HasMask { get; init; }

    public int SelectedImageCount => SelectedImages.Count;
    public bool HasImages => SelectedImages.Count > 0;
    public bool HasSingleImage => SelectedImages.Count == 1;
    public bool HasMultipleImages => SelectedImages.Count > 1;
}

/// <summary>A selected image node and where its bytes are read from.</summary>
public sealed class SelectedMediaAsset
{
    public Guid NodeId { get; init; }
    /// <summary>The path in the project storage; null when the image lives only at its URL.</summary>
    public string? StoragePath { get; init; }
    public string DisplayUrl { get; init; } = string.Empty;
    public string MimeType { get; init; } = "application/octet-stream";
    public string FileName => Path.GetFileName(StoragePath ?? string.Empty) is { Length: > 0 } name ? name : NodeId.ToString("N") + ".png";
}
