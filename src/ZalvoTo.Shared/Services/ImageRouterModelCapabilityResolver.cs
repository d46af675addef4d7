/*
 * Derives a model's capability flags from its catalog output type, its input-support flags and its
 * size and duration lists. The output type is trimmed and lowercased, so "Image" or " video "
 * still match; any other value leaves every generation flag false. Image and mask input only count
 * toward the operations of the matching output kind. Multi-image and two-image transition support
 * come only from the override sets, looked up by model id, and a blank id gets neither.
 */
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public static class ImageRouterModelCapabilityResolver
{
    public static ImageRouterModelCapabilities Resolve(
        string modelId,
        string? outputType,
        bool supportsImageInput,
        bool supportsMaskInput,
        IReadOnlyList<string>? supportedSizes,
        IReadOnlyList<string>? supportedSeconds,
        ImageRouterCapabilityOverrides? overrides = null)
    {
        var normalizedOutput = (outputType ?? string.Empty).Trim().ToLowerInvariant();
        var sizes = supportedSizes ?? Array.Empty<string>();
        var seconds = supportedSeconds ?? Array.Empty<string>();
        overrides ??= ImageRouterCapabilityOverrides.Default;

        var isImage = string.Equals(normalizedOutput, "image", StringComparison.Ordinal);
        var isVideo = string.Equals(normalizedOutput, "video", StringComparison.Ordinal);

        return new ImageRouterModelCapabilities
        {
            ModelId = modelId?.Trim() ?? string.Empty,
            SupportsTextToImage = isImage,
            SupportsImageToImage = isImage && supportsImageInput,
            SupportsMaskEdit = isImage && supportsMaskInput,
            SupportsTextToVideo = isVideo,
            SupportsImageToVideo = isVideo && supportsImageInput,
            SupportsSizeSelection = sizes.Count > 0,
            SupportsDurationSelection = seconds.Count > 0,
            SupportedSizes = sizes,
            SupportedSeconds = seconds,
            SupportsMultipleInputImages = !string.IsNullOrWhiteSpace(modelId) && overrides.SupportsMultipleInputImages.Contains(modelId),
            SupportsTwoImageTransition = !string.IsNullOrWhiteSpace(modelId) && overrides.SupportsTwoImageTransition.Contains(modelId)
        };
    }
}
