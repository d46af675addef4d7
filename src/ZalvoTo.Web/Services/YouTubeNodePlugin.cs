/*
 * Turns pasted YouTube video addresses into youtube.video nodes and opens them again on
 * double-click. TryCreateFromText stores the address under "url" and the 11-character id under
 * "videoId". OnNodeDoubleClickedAsync reads those keys back, preferring "url", and hands the
 * address to JavaScript interop.
 */
using System.Text.RegularExpressions;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Web.Services;

public sealed class YouTubeNodePlugin : INodePlugin, IUrlEmbedNodeFactory
{
    // watch?v=ID, /shorts/ID, /embed/ID and /live/ID on youtube.com (www., m., music.), and youtu.be/ID.
    private static readonly Regex VideoUrl = new(
        @"^https?://(?:(?:www\.|m\.|music\.)?youtube\.com/(?:watch\?(?:\S*&)?v=|shorts/|embed/|live/)|youtu\.be/)([A-Za-z0-9_-]{11})(?![A-Za-z0-9_-])\S*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly IJSRuntime _js;

    public string SupportedContentType => "youtube.video";

    public YouTubeNodePlugin(IJSRuntime js)
    {
        _js = js;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public Task OnNodeCreatedAsync(NodeModel node)
    {
        // Null metadata is left alone and an existing "source" value is kept; only a missing key
        // gets "youtube".
        if (node.Metadata is not null && !node.Metadata.ContainsKey("source"))
            node.Metadata["source"] = "youtube";

        return Task.CompletedTask;
    }

    public async Task OnNodeDoubleClickedAsync(NodeModel node)
    {
        if (node.Metadata is null) return;

        var url = string.Empty;
        // Blank or whitespace values count as missing, and with neither key usable nothing is
        // opened.
        if (node.Metadata.TryGetValue("url", out var pinned) && !string.IsNullOrWhiteSpace(pinned))
            url = pinned;
        else if (node.Metadata.TryGetValue("videoId", out var id) && !string.IsNullOrWhiteSpace(id))
            url = $"https://www.youtube.com/watch?v={id}";

        if (string.IsNullOrWhiteSpace(url)) return;

        // Open the URL through the authenticated JS helper. Fall back to
        // window.open only if the JS bridge isn't available yet.
        try
        {
            await _js.InvokeVoidAsync("mindMap.openUrlWithAuth", url);
        }
        catch
        {
            // If the fallback also fails, the error is swallowed, so a double-click never throws
            // to the caller.
            try { await _js.InvokeVoidAsync("open", url, "_blank", "noopener"); }
            catch { }
        }
    }

    /// <summary>A YouTube video address becomes a youtube.video node; any other text is left to the note path.</summary>
    public NodeModel? TryCreateFromText(string text, double x, double y)
    {
        // Null text counts as empty. The regex anchors require the trimmed text to be one URL
        // without inner whitespace, and the lookahead rejects longer ids: "youtu.be/" plus 11 id
        // characters plus "?t=5" matches, but 12 id characters do not.
        var url = (text ?? string.Empty).Trim();
        var match = VideoUrl.Match(url);
        if (!match.Success) return null;

        return new NodeModel
        {
            ContentType = SupportedContentType,
            Prompt = "YouTube video",
            Response = url,
            PositionX = x,
            PositionY = y,
            Width = 320,
            Height = 200,
            Metadata = new Dictionary<string, string> { ["url"] = url, ["videoId"] = match.Groups[1].Value }
        };
    }

    public PluginToolbarItem? GetToolbarItem() => null;

    public PluginSidebarItem? GetSidebarItem() =>
        new("/youtube", "fa-brands fa-youtube", "YouTube Search", 200);
}
