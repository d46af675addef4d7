namespace ZalvoTo.Core.Interfaces;

/// <summary>
/// A button a node plugin adds to the canvas toolbar. Items are shown in ascending Order;
/// Priority is the same number under the name the plugin manager sorts by.
/// </summary>
public sealed record PluginToolbarItem(string Icon, string Label, Func<Task> OnClicked, int Order)
{
    public int Priority => Order;
}

/// <summary>A link a node plugin adds to the sidebar, shown in ascending Priority.</summary>
public sealed record PluginSidebarItem(string Href, string Icon, string Label, int Priority);
