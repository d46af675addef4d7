/*
 * A component that renders nothing and runs once, after its first render, to finish a Supabase
 * sign-in redirect. On the legacy relay host with auth parameters in the URL, it force-loads the
 * same query and fragment at the local loopback path and stops there. Otherwise it initializes the
 * client, through the session coordinator when one is registered. If the URL carries auth
 * parameters, it then captures the session from the URL, strips those parameters and replaces the
 * address without a reload. A successful login that lands on the site root is sent to /mindcanvas
 * instead, and any exception is only written to the console.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Supabase;
using ZalvoTo.Web.Services;

namespace ZalvoTo.Web;

public class SupabaseAuthBootstrap : ComponentBase
{
    private const string LegacyHostedAuthRelayHost = "legacy-hosted-app.example";
    private const string LocalMindCanvasAuthRelayBase = "http://localhost:5147/mindcanvas";

    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Set once and never cleared, so BootstrapAsync runs at most once per component instance.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Emits no markup; the component exists only for its after-render hook.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder) { }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _initialized)
        {
            return;
        }

        _initialized = true;
        await BootstrapAsync();
    }

    private async Task BootstrapAsync()
    {
        // GetService rather than GetRequiredService, so a host without a registered Supabase
        // Client skips the whole bootstrap.
        var client = Services.GetService<Client>();
        if (client is null)
        {
            return;
        }

        try
        {
            var currentUri = new Uri(Navigation.Uri);

            // Checked before any client initialization, so no session is captured on the legacy
            // host. forceLoad makes the browser load the loopback URL as a new page, and replace
            // keeps the legacy address out of history.
            if (ShouldRelayLegacyHostedAuthToLoopback(currentUri))
            {
                Navigation.NavigateTo(
                    BuildLocalMindCanvasAuthRelayUri(currentUri),
                    forceLoad: true,
                    replace: true);
                return;
            }

            var sessionCoordinator = Services.GetService<SupabaseSessionCoordinator>();
            if (sessionCoordinator is not null)
            {
                await sessionCoordinator.EnsureInitializedAsync();
            }
            else
            {
                await client.InitializeAsync();
            }

            // Without auth parameters only initialization happens and the address is left as it
            // is.
            if (!HasAuthPayload(currentUri))
            {
                return;
            }

            if (sessionCoordinator is not null)
            {
                await sessionCoordinator.CaptureSessionFromUrlAsync(currentUri, true);
            }
            else
            {
                await client.Auth.GetSessionFromUrl(currentUri, true);
            }

            var cleanedUri = BuildCleanUri(currentUri);
            if (ShouldRouteSuccessfulRootLoginToMindCanvas(currentUri, cleanedUri))
            {
                cleanedUri = BuildMindCanvasUri(cleanedUri);
            }

            // Navigates only when cleaning or rerouting changed the absolute URL; forceLoad false
            // keeps the running app and its state.
            if (!string.Equals(cleanedUri, currentUri.AbsoluteUri, StringComparison.Ordinal))
            {
                // Perform the cleanup AFTER the SDK has already persisted the session.
                Navigation.NavigateTo(cleanedUri, forceLoad: false, replace: true);
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[SupabaseAuthBootstrap] Failed to bootstrap auth session: {ex.Message}");
        }
    }

    private static bool ShouldRelayLegacyHostedAuthToLoopback(Uri uri)
    {
        return uri.Host.Equals(LegacyHostedAuthRelayHost, StringComparison.OrdinalIgnoreCase) &&
               HasAuthPayload(uri);
    }

    private static string BuildLocalMindCanvasAuthRelayUri(Uri sourceUri)
    {
        var builder = new UriBuilder(LocalMindCanvasAuthRelayBase)
        {
            Query = sourceUri.Query.TrimStart('?'),
            Fragment = sourceUri.Fragment.TrimStart('#'),
        };

        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Plain substring tests on the raw query and fragment, not parsed names, so a parameter such
    /// as barcode=1 also matches "code=".
    /// </summary>
    private static bool HasAuthPayload(Uri uri)
    {
        return ContainsAuthParameter(uri.Query) || ContainsAuthParameter(uri.Fragment);
    }

    private static bool ContainsAuthParameter(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value.Contains("access_token=", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("refresh_token=", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("provider_token=", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("provider_refresh_token=", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("expires_in=", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("token_type=", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("type=recovery", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("type=invite", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("error=", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("error_description=", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("code=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps non-auth parameters in their original order; an empty result leaves no '?' or '#' on
    /// the URL.
    /// </summary>
    private static string BuildCleanUri(Uri uri)
    {
        var builder = new UriBuilder(uri)
        {
            Query = StripAuthParameters(uri.Query),
            Fragment = StripAuthParameters(uri.Fragment)
        };

        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Only a root path qualifies, since "/" trims to empty. Query and fragment are joined so one
    /// search covers both. Error, recovery and invite callbacks are excluded before a code or token
    /// is required.
    /// </summary>
    private static bool ShouldRouteSuccessfulRootLoginToMindCanvas(Uri originalUri, string cleanedUri)
    {
        if (!Uri.TryCreate(cleanedUri, UriKind.Absolute, out var cleanedAbsoluteUri))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(cleanedAbsoluteUri.AbsolutePath.Trim('/')))
        {
            return false;
        }

        var source = originalUri.Query + "&" + originalUri.Fragment;
        if (source.Contains("error=", StringComparison.OrdinalIgnoreCase) ||
            source.Contains("type=recovery", StringComparison.OrdinalIgnoreCase) ||
            source.Contains("type=invite", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return source.Contains("code=", StringComparison.OrdinalIgnoreCase) ||
               source.Contains("access_token=", StringComparison.OrdinalIgnoreCase) ||
               source.Contains("refresh_token=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps scheme, host, port and the cleaned query, replaces the path and drops the fragment.
    /// </summary>
    private static string BuildMindCanvasUri(string cleanedUri)
    {
        var builder = new UriBuilder(cleanedUri)
        {
            Path = "/mindcanvas",
            Fragment = string.Empty,
        };

        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// Example: "#access_token=a&amp;state=x&amp;&amp;" trims to
    /// "access_token=a&amp;state=x&amp;&amp;", empty segments are discarded, and "state=x" is
    /// returned.
    /// </summary>
    private static string StripAuthParameters(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var trimmed = raw.TrimStart('?', '#');
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        var parts = trimmed
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(segment => !IsAuthSegment(segment))
            .ToArray();

        return parts.Length == 0 ? string.Empty : string.Join("&", parts);
    }

    /// <summary>
    /// Compares only the name before the first '='; a segment with no '=' is compared whole.
    /// expires_at and error_code are removed here but are not detected by ContainsAuthParameter, so
    /// on their own they never start cleanup. Any parameter named type is removed as well.
    /// </summary>
    private static bool IsAuthSegment(string segment)
    {
        var label = segment.Split('=', 2, StringSplitOptions.None)[0];
        return label.Equals("access_token", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("refresh_token", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("provider_token", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("provider_refresh_token", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("expires_in", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("expires_at", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("token_type", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("type", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("error", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("error_code", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("error_description", StringComparison.OrdinalIgnoreCase) ||
               label.Equals("code", StringComparison.OrdinalIgnoreCase);
    }
}
