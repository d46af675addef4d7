using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Picks which stored reference of an image, PDF or video node to show, and turns a stored path
/// ("assets/…") into a URL through the storage service. Direct URLs are used as they are.
/// </summary>
public static class NodeAssetReferenceHelper
{
    /// <summary>http(s), data and blob URLs need no storage lookup.</summary>
    public static bool LooksLikeDirectUrl(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        return text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("blob:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The node's stored asset path (OriginalPath), or empty when it has none.</summary>
    public static string GetStableAssetPath(NodeModel node)
    {
        var path = node.Metadata?.GetValueOrDefault("OriginalPath")?.Trim() ?? string.Empty;
        return path.Length > 0 && !LooksLikeDirectUrl(path) ? path : string.Empty;
    }

    /// <summary>The full asset: stored path first, then the original URL, then the response.</summary>
    public static string GetPreferredDisplayReference(NodeModel node)
    {
        var stable = GetStableAssetPath(node);
        if (stable.Length > 0) return stable;
        var original = ReadMetadata(node, "OriginalUrl", "originalUrl");
        return original.Length > 0 ? original : node.Response?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// What the canvas draws: an image's thumbnail when it has one, otherwise the full asset.
    /// Nodes that are not images, PDFs or videos keep their response text.
    /// </summary>
    public static string GetPreferredRenderResponse(NodeModel node)
    {
        if (!IsAssetBacked(node.ContentType)) return node.Response ?? string.Empty;
        // A blob URL is the asset this page loaded from browser storage, drawn as it is: its stored
        // path is no URL there.
        if (node.Response?.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) == true) return node.Response;
        if (string.Equals(node.ContentType, "image", StringComparison.OrdinalIgnoreCase))
        {
            var thumbnail = ReadMetadata(node, "ThumbnailUrl", "thumbnailUrl");
            if (thumbnail.Length > 0) return thumbnail;
        }
        return GetPreferredDisplayReference(node);
    }

    /// <summary>An image node whose stored or original asset is a GIF, which may be animated.</summary>
    public static bool IsAnimatedGifImageNode(NodeModel? node) =>
        node != null &&
        string.Equals(node.ContentType, "image", StringComparison.OrdinalIgnoreCase) &&
        GetPreferredDisplayReference(node).Split('?', '#')[0].EndsWith(".gif", StringComparison.OrdinalIgnoreCase);

    public static Task<string> ResolveDisplayUrlAsync(NodeModel node, IStorageService? storage) =>
        Task.FromResult(Resolve(GetPreferredDisplayReference(node), storage));

    public static Task<string> ResolveRenderUrlAsync(NodeModel node, IStorageService? storage) =>
        Task.FromResult(Resolve(GetPreferredRenderResponse(node), storage));

    private static string Resolve(string reference, IStorageService? storage)
    {
        if (reference.Length == 0 || LooksLikeDirectUrl(reference)) return reference;
        return storage?.GetFileUrl(reference) ?? reference;
    }

    private static bool IsAssetBacked(string? contentType) =>
        contentType?.ToLowerInvariant() is "image" or "pdf" or "video";

    private static string ReadMetadata(NodeModel node, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (node.Metadata != null && node.Metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return string.Empty;
    }
}
