/*
 * Contract for plugins that handle one node content type. A toolbar item is required, and the
 * sidebar item defaults to null.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Core.Interfaces;

public interface INodePlugin
{
    string SupportedContentType { get; }
    Task InitializeAsync();
    Task OnNodeCreatedAsync(NodeModel node);
    Task OnNodeDoubleClickedAsync(NodeModel node);
    PluginToolbarItem GetToolbarItem();
    public PluginSidebarItem? GetSidebarItem() => null;
}
