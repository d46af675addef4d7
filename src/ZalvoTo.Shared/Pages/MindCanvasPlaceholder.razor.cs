/*
 * Serves the root, /mindmap and /mindcanvas routes. On render it shows the marketing home when the
 * profile service says so, or PlatformHome when both the path and the configured home route are
 * "/", and otherwise renders nothing. After rendering, a root path with a non-root home route is
 * redirected there. Location changes set a flag so that the next render repeats that check. The
 * LocationChanged subscription made in OnInitialized is removed in Dispose.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages;

[Route("/")]
[Route("/mindmap")]
[Route("/mindcanvas")]
public class MindCanvasPlaceholder : ComponentBase, IDisposable
{
    /// <summary>
    /// Set by OnLocationChanged so that a later, non-first render still runs the redirect check. It
    /// is cleared before the check runs.
    /// </summary>
    private bool _checkRedirect;
    [Inject]
    private AppProductProfileService ProductProfileService { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    protected override void OnInitialized()
    {
        Navigation.LocationChanged += OnLocationChanged;
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        _checkRedirect = true;
        // The event may arrive outside the renderer's context, so the re-render is marshalled
        // through InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        Navigation.LocationChanged -= OnLocationChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var absolutePath = new Uri(Navigation.Uri).AbsolutePath;
        var homeRoute = ProductProfileService.GetHomeRoute();

        if (ProductProfileService.ShouldRenderMarketingHome(absolutePath))
        {
            builder.OpenComponent<MarketingToolHome>(0);
            builder.CloseComponent();
            return;
        }

        // For example, path "/" with home route "/" renders PlatformHome, while "/mindmap"
        // matching neither branch renders an empty page.
        if (string.Equals(absolutePath, "/", StringComparison.OrdinalIgnoreCase) && string.Equals(homeRoute, "/", StringComparison.OrdinalIgnoreCase))
        {
            builder.OpenComponent<PlatformHome>(1);
            builder.CloseComponent();
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Only the first render or a render after navigation continues.
        if (!firstRender && !_checkRedirect)
        {
            return;
        }

        _checkRedirect = false;

        // Redirect waits until after render and uses replace so Back does not return to the
        // empty root.
        var absolutePath = new Uri(Navigation.Uri).AbsolutePath;
        var homeRoute = ProductProfileService.GetHomeRoute();

        // This mirrors the PlatformHome test, so root is redirected only when PlatformHome was not
        // chosen.
        if (string.Equals(absolutePath, "/", StringComparison.OrdinalIgnoreCase) && !string.Equals(homeRoute, "/", StringComparison.OrdinalIgnoreCase))
        {
            Navigation.NavigateTo(homeRoute, forceLoad: false, replace: true);
        }
    }
}
