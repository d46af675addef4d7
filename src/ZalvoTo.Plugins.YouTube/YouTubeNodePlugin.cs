/*
 * Handles mind-map nodes of content type "youtube.video". A new node with metadata gets a "source"
 * entry. Double-clicking a node builds a link from its metadata and opens it in the browser
 * through JavaScript interop. Setup does nothing, and the plugin adds a sidebar entry but no
 * toolbar item.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Microsoft.JSInterop;

namespace ZalvoTo.Plugins.YouTube;

public class YouTubeNodePlugin : INodePlugin
{
    private readonly IJSRuntime _js;

    public string SupportedContentType => "youtube.video";

    public YouTubeNodePlugin(IJSRuntime js)
    {
        _js = js;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public Task OnNodeCreatedAsync(NodeModel node)
    {
        // An existing "source" value is kept, and a node with null metadata is left unchanged.
        if (node.Metadata is not null && !node.Metadata.ContainsKey("source"))
        {
            node.Metadata["source"] = "youtube";
        }
        return Task.CompletedTask;
    }

    public async Task OnNodeDoubleClickedAsync(NodeModel node)
    {
        if (node.Metadata is null) return;
        var url = string.Empty;
        // A non-blank "url" takes priority over "videoId". For example, videoId "abc" with no url
        // gives the YouTube watch address ending in v=abc.
        if (node.Metadata.TryGetValue("url", out var directUrl) && !string.IsNullOrWhiteSpace(directUrl))
        {
            url = directUrl;
        }
        else if (node.Metadata.TryGetValue("videoId", out var id) && !string.IsNullOrWhiteSpace(id))
        {
            url = $"https://www.youtube.com/watch?v={id}";
        }
        if (string.IsNullOrWhiteSpace(url)) return;
        // Prefer the authenticated opener; fall back to a plain window open if it fails
        try
        {
            await _js.InvokeVoidAsync("mindMap.openUrlWithAuth", url);
        }
        catch
        {
            // If the fallback also fails, its error is ignored, so a double-click never throws.
            try { await _js.InvokeVoidAsync("open", url, "_blank", "noopener"); } catch { }
        }
    }

    public PluginToolbarItem? GetToolbarItem() => null;
    public PluginSidebarItem? GetSidebarItem() => new("/youtube", "fa-brands fa-youtube", "YouTube Search", 200);
}
