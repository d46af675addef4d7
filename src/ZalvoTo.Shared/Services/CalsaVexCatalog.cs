using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>The VelleLin AI models, one per mode, run by the service and paid with points.</summary>
public static class CalsaVexCatalog
{
    private static readonly string[] ImageSizes = ["1024x1024", "1024x1536", "1536x1024"];
    private static readonly string[] VideoSizes = ["auto"];
    private static readonly string[] VideoSeconds = ["5", "8"];

    /// <summary>The model for "text", "image" or "video"; empty for any other mode.</summary>
    public static IReadOnlyList<ModelCatalogOption> For(string mode) => mode switch
    {
        "text" => [Option("vellelin/text", "text", [], [], supportsReasoning: true)],
        "image" => [Option("vellelin/image", "image", ImageSizes, [])],
        "video" => [Option("vellelin/video", "video", VideoSizes, VideoSeconds)],
        _ => []
    };

    private static ModelCatalogOption Option(string id, string mode, string[] sizes, string[] seconds, bool supportsReasoning = false) => new()
    {
        Id = id,
        Label = "VelleLin AI",
        DisplayName = "VelleLin AI",
        Provider = "vellelin",
        Mode = mode,
        SupportsReasoning = supportsReasoning,
        SupportedSizes = sizes,
        SupportedSeconds = seconds,
        Capabilities = mode == "text" ? null : ImageRouterModelCapabilityResolver.Resolve(id, mode, true, false, sizes, seconds)
    };
}
