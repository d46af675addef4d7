/*
 * Builds the grouped tool directory for the Tools page. It reads marketing tool entries from the
 * injected product profile service, sorts them into three fixed groups by tool key, and hides any
 * group left empty. It also maps each tool key to a short label.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages;

public partial class Tools : ComponentBase
{
    [Inject]
    private AppProductProfileService ProductProfileService { get; set; } = default!;

    /// <summary>
    /// Groups follow a fixed order, and entries keep the order the service returned them in. An
    /// entry whose key is in none of the three key lists is left out of every group.
    /// </summary>
    private IReadOnlyList<ToolDirectoryGroup> GetGroupedEntries()
    {
        var entries = ProductProfileService.GetMarketingToolDirectoryEntries();

        var viewerEntries = entries
            .Where(entry => entry.ToolKey is "markdown-viewer" or "bulk-markdown-viewer" or "readme-previewer" or "markdown-to-html")
            .ToList();

        var cleanupEntries = entries
            .Where(entry => entry.ToolKey is "markdown-outline" or "markdown-table-formatter" or "markdown-link-checker")
            .ToList();

        var captureEntries = entries
            .Where(entry => entry.ToolKey is "browser-notepad" or "clipboard-board")
            .ToList();

        var groups = new List<ToolDirectoryGroup>
        {
            new(
                "Markdown viewers and previews",
                "Fast tools for opening, previewing, and converting markdown without sending files to a server.",
                viewerEntries),
            new(
                "Markdown cleanup and checks",
                "Lightweight tools for outline extraction, table cleanup, and link review before publishing docs.",
                cleanupEntries),
            new(
                "Quick capture tools",
                "Local-first note and clipboard tools for rough thoughts, snippets, and small planning work.",
                captureEntries)
        };

        // Empty groups are dropped, so if the service returns no matching entries the result is an
        // empty list rather than three headings with nothing under them.
        return groups.Where(group => group.Entries.Count > 0).ToList();
    }

    private static string GetToolLabel(string toolKey)
    {
        // Any key not listed here falls back to "Tool" instead of throwing.
        return toolKey switch
        {
            "markdown-viewer" => "Viewer",
            "bulk-markdown-viewer" => "Bulk",
            "readme-previewer" => "README",
            "markdown-to-html" => "HTML",
            "markdown-outline" => "Outline",
            "markdown-table-formatter" => "Formatter",
            "markdown-link-checker" => "Link Check",
            "browser-notepad" => "Notes",
            "clipboard-board" => "Clipboard",
            _ => "Tool"
        };
    }

    private sealed record ToolDirectoryGroup(
        string Title,
        string Description,
        IReadOnlyList<AppMarketingToolDirectoryEntry> Entries);
}
