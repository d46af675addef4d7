/*
 * Renders the landing page from the product profile service. It sends visitors on certain hosts to
 * the site root, and gives the markup the tool directory, a canonical URL and schema.org JSON-LD.
 * Each property is recomputed on every read.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages;

public partial class PlatformHome : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private AppProductProfileService ProductProfileService { get; set; } = null!;

    protected override void OnInitialized()
    {
        var host = new Uri(Navigation.Uri).Host;
        // Two hosts must match exactly, and any subdomain of the preview host also matches,
        // ignoring case; for example a.preview-host.example matches but preview-host.example.org
        // does not.
        if (host.Equals("legacy-host.example", StringComparison.OrdinalIgnoreCase)
            || host.Equals("preview-host.example", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".preview-host.example", StringComparison.OrdinalIgnoreCase))
        {
            // forceLoad makes a full server request and replace overwrites the current history
            // entry, so Back does not return here.
            Navigation.NavigateTo("/", forceLoad: true, replace: true);
        }
    }

    private IReadOnlyList<AppMarketingToolDirectoryEntry> ToolEntries => ProductProfileService.GetMarketingToolDirectoryEntries();
    /// <summary>
    /// AbsolutePath drops the query and fragment, so /tools?x=1 and /tools share one canonical URL.
    /// </summary>
    private string CanonicalUrl => ProductProfileService.GetCanonicalUrl(new Uri(Navigation.Uri).AbsolutePath);

    private string StructuredDataJson => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["@context"] = "https://schema.org",
        ["@type"] = "SoftwareApplication",
        ["name"] = ProductProfileService.BrandName,
        ["applicationCategory"] = "ProductivityApplication",
        ["operatingSystem"] = "Web",
        ["description"] = "AI execution canvas for markdown, notes, research, and technical planning.",
        ["url"] = CanonicalUrl,
        ["offers"] = new Dictionary<string, object?>
        {
            ["@type"] = "Offer",
            ["price"] = "9",
            ["priceCurrency"] = "USD"
        }
    });

    /// <summary>
    /// Keys not listed here get the generic chip Tool.
    /// </summary>
    private static string GetToolChip(string toolKey) => toolKey switch
    {
        "markdown-viewer" => "Markdown",
        "bulk-markdown-viewer" => "Bulk",
        "markdown-outline" => "Outline",
        "markdown-table-formatter" => "Tables",
        "markdown-link-checker" => "Links",
        "readme-previewer" => "README",
        "markdown-to-html" => "HTML",
        "browser-notepad" => "Notes",
        "clipboard-board" => "Clipboard",
        _ => "Tool"
    };
}
