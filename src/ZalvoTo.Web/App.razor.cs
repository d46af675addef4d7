/*
 * Root component that picks one of two trees before its first render. OnInitialized sets
 * _desktopAuthReturn from the current address, and BuildRenderTree reads it to render either
 * DesktopSignInCallback alone or the full app. The full app nests an error boundary, cascading
 * auth state, the Supabase auth bootstrap and a router. The router's OnNavigateAsync hook loads
 * plugin DLLs for /admin and /youtube paths, and GetAdditionalAssemblies hands them back to the
 * router so it can find their pages. Unhandled errors show the message, any stack trace and a
 * reload button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebAssembly.Services;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Components;
using ZalvoTo.Shared.Layout;
using ZalvoTo.Shared.Pages;
using Microsoft.AspNetCore.Components.Authorization;
using ZalvoTo.Web.Services;

namespace ZalvoTo.Web;

public class App : ComponentBase
{
    /// <summary>
    /// Set once in OnInitialized; while true this instance never builds the router, auth state or
    /// layout.
    /// </summary>
    private bool _desktopAuthReturn;
    /// <summary>
    /// Plugin assemblies loaded so far, at most one per FullName. It only grows, so a plugin's
    /// routes stay known after navigating away from it.
    /// </summary>
    private readonly List<Assembly> _lazyRouteAssemblies = new();

    /// <summary>
    /// Route prefix to the DLL files to load for it. Keys compare case-insensitively, so "/Admin"
    /// finds the same entry as "/admin"; GetAssembliesForPath does the matching.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> LazyRouteAssemblies =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["/admin"] = new[] { "ZalvoTo.Plugins.Admin.dll" },
            ["/youtube"] = new[] { "ZalvoTo.Plugins.YouTube.dll" }
        };

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Desktop's bridged Supabase OAuth lands here at /mindcanvas?code=...
        // Hand off to the native app instead of mounting the
        // full app on a throwaway static URL.
        if (_desktopAuthReturn)
        {
            __builder.OpenComponent<DesktopSignInCallback>(0);
            __builder.CloseComponent();
            return;
        }

        // The boundary wraps everything below, so an exception in auth, routing or a page falls
        // through to the ErrorContent fragment further down.
        __builder.OpenComponent<LoggingErrorBoundary>(1);
        __builder.AddAttribute(2, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<CascadingAuthenticationState>(3);
            __builder2.AddAttribute(4, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<SupabaseAuthBootstrap>(5);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(6, "\n            ");
                __builder3.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(7);
                __builder3.AddComponentParameter(8, "AppAssembly", typeof(App).Assembly);
                // Evaluated on each render, so assemblies added by HandleRouteNavigationAsync
                // reach the router the next time its parameters are set.
                __builder3.AddComponentParameter(9, "AdditionalAssemblies", GetAdditionalAssemblies());
                // The router awaits this callback before resolving the route, which lets a
                // plugin's DLL load before its page type is looked up.
                __builder3.AddComponentParameter(10, "OnNavigateAsync", EventCallback.Factory.Create<NavigationContext>(this, HandleRouteNavigationAsync));
                __builder3.AddAttribute(11, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder4) =>
                {
                    // Applies the route's authorization attributes and wraps pages in MainLayout
                    // unless they set their own layout.
                    __builder4.OpenComponent<AuthorizeRouteView>(12);
                    __builder4.AddComponentParameter(13, "RouteData", routeData);
                    __builder4.AddComponentParameter(14, "DefaultLayout", typeof(MainLayout));
                    __builder4.AddAttribute(15, "NotAuthorized", (RenderFragment<AuthenticationState>)((authContext) => (__builder5) =>
                    {
                        // For authenticated but non-authorized users, you can customize the content here
                        if (authContext?.User?.Identity?.IsAuthenticated != true)
                        {
                            __builder5.OpenComponent<Login>(16);
                            __builder5.CloseComponent();
                        }
                        else
                        {
                            __builder5.AddMarkupContent(17, "<p>You are not authorized to access this resource.</p>");
                        }
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(18, "\n                    ");
                    // After each navigation, moves focus to the page's first h1 element.
                    __builder4.OpenComponent<FocusOnNavigate>(19);
                    __builder4.AddComponentParameter(20, "RouteData", routeData);
                    __builder4.AddComponentParameter(21, "Selector", "h1");
                    __builder4.CloseComponent();
                }));
                // Shown when no route in the app, shared or loaded plugin assemblies matches the
                // path.
                __builder3.AddAttribute(22, "NotFound", (RenderFragment)(__builder4 =>
                {
                    __builder4.OpenComponent<PageTitle>(23);
                    __builder4.AddAttribute(24, "ChildContent", (RenderFragment)(__builder5 =>
                    {
                        __builder5.AddContent(25, "Not Found");
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(26, "\n                    ");
                    __builder4.OpenComponent<LayoutView>(27);
                    __builder4.AddComponentParameter(28, "Layout", typeof(MainLayout));
                    __builder4.AddAttribute(29, "ChildContent", (RenderFragment)(__builder5 =>
                    {
                        __builder5.AddMarkupContent(30, "<h3>Not Found</h3>\n                        ");
                        __builder5.AddMarkupContent(31, "<p>Sorry, the content you are looking for does not exist.</p>");
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        // Receives the exception the boundary caught and replaces the whole app with this panel.
        __builder.AddAttribute(32, "ErrorContent", (RenderFragment<Exception>)((err) => (__builder2) =>
        {
            __builder2.OpenElement(33, "div");
            __builder2.AddAttribute(34, "class", "max-w-3xl mx-auto p-6 m-6 border border-red-300 rounded-lg bg-red-50 text-sm text-red-700 space-y-3");

            __builder2.AddMarkupContent(35, "<div class=\"font-semibold\">Unhandled error</div>\n            ");
            __builder2.OpenElement(36, "div");
            __builder2.AddContent(37, err.Message);
            __builder2.CloseElement();

            // The stack trace block appears only when the trace has non-blank text.
            if (!string.IsNullOrWhiteSpace(err.StackTrace))
            {
                __builder2.OpenElement(38, "details");
                __builder2.AddAttribute(39, "class", "mt-2");
                __builder2.AddMarkupContent(40, "<summary class=\"cursor-pointer underline\">Stack trace</summary>\n                    ");
                __builder2.OpenElement(41, "pre");
                __builder2.AddAttribute(42, "class", "whitespace-pre-wrap text-xs mt-2");
                __builder2.AddContent(43, err.StackTrace);
                __builder2.CloseElement();
                __builder2.CloseElement();
            }

            __builder2.OpenElement(44, "button");
            __builder2.AddAttribute(45, "class", "mt-4 px-4 py-2 rounded bg-primary text-white text-xs");
            // Reload reloads the whole page through JS, so the app starts over from OnInitialized
            // instead of resetting the boundary.
            __builder2.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
            __builder2.AddContent(47, "Reload");
            __builder2.CloseElement();

            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Runs before the first BuildRenderTree, so the flag is in place when the tree is chosen.
    /// </summary>
    protected override void OnInitialized()
    {
        // Recognise the desktop bridge callback shape: the local /mindcanvas
        // address carrying an OAuth code or error in its query.
        var uri = new Uri(Navigation.Uri);
        _desktopAuthReturn = uri.Scheme == "http"
            && uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath == "/mindcanvas"
            && (uri.Query.Contains("code=", StringComparison.OrdinalIgnoreCase) ||
                uri.Query.Contains("error=", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Calls the browser's location.reload, dropping all in-memory app state.
    /// </summary>
    private async Task Reload() => await JS.InvokeVoidAsync("location.reload");

    private IEnumerable<Assembly> GetAdditionalAssemblies()
    {
        // The shared assembly holding MainLayout always comes first, followed by whatever plugins
        // have been loaded.
        return new[] { typeof(ZalvoTo.Shared.Layout.MainLayout).Assembly }.Concat(_lazyRouteAssemblies);
    }

    private async Task HandleRouteNavigationAsync(NavigationContext context)
    {
        var dlls = GetAssembliesForPath(context.Path);
        // Paths outside the plugin prefixes return at once without touching the loader.
        if (dlls.Length == 0) return;
        // The loader is called on every navigation into a plugin path; the FullName check below
        // keeps repeat results out of the list.
        var assemblies = await AssemblyLoader.LoadAssembliesAsync(dlls);
        foreach (var assembly in assemblies)
        {
            if (!_lazyRouteAssemblies.Any(existing =>
                    string.Equals(existing.FullName, assembly.FullName, StringComparison.Ordinal)))
            {
                _lazyRouteAssemblies.Add(assembly);
            }
        }
    }

    private static string[] GetAssembliesForPath(string? rawPath)
    {
        // Trims whitespace, then slashes at both ends, then prepends a single slash. For example "
        // admin/users/ " becomes "/admin/users", and null or "" becomes "/".
        var path = "/" + (rawPath ?? string.Empty).Trim().Trim('/');
        // A path matches when it equals the prefix or continues with "/", so "/admin/users"
        // matches "/admin" but "/administrator" does not. The first matching entry is returned.
        foreach (var (pluginRoute, assemblies) in LazyRouteAssemblies)
            if (path.Equals(pluginRoute, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(pluginRoute + "/", StringComparison.OrdinalIgnoreCase))
                return assemblies;
        // An empty array tells the caller there is nothing to load.
        return [];
    }

    [Inject] private LazyAssemblyLoader AssemblyLoader { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
}
