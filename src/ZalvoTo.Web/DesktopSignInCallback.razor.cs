/*
 * Finishes a desktop sign-in once the callback page has rendered: it turns the OAuth data in the
 * address into a session, either through SupabaseSessionCoordinator or directly through the
 * Supabase client. It then swaps the address for /mindcanvas?signin=complete or ?signin=retry and
 * re-renders, with _done and _failed holding the outcome.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZalvoTo.Web.Services;

namespace ZalvoTo.Web;

public partial class DesktopSignInCallback : ComponentBase
{
    /// <summary>
    /// Stays true after the first run, so later renders never repeat the session exchange.
    /// </summary>
    private bool _started;
    private bool _done;
    private bool _failed;

    [Inject] private IServiceProvider Services { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Works after the first render, once JS interop is available for the history call below.
        if (!firstRender || _started) return;
        _started = true;

        try
        {
            var coordinator = Services.GetService<SupabaseSessionCoordinator>();
            var client = Services.GetService<Supabase.Client>();
            // Without a coordinator (a plain-HTTP backend) the client takes the session from the
            // address itself, as SupabaseAuthBootstrap does. No client, a false result or an
            // exception all end as failed.
            _done = coordinator != null
                ? await coordinator.CaptureSessionFromUrlAsync(new Uri(Navigation.Uri), true)
                : client != null && await client.Auth.GetSessionFromUrl(new Uri(Navigation.Uri), true) != null;
            _failed = !_done;
        }
        catch
        {
            _failed = true;
        }

        // The address is replaced whether the exchange succeeded or failed. A JSException here is
        // ignored, so the re-render still happens.
        try
        {
            await JS.InvokeVoidAsync("history.replaceState", null, "",
                _done ? "/mindcanvas?signin=complete" : "/mindcanvas?signin=retry");
        }
        catch (JSException)
        {
        }

        await InvokeAsync(StateHasChanged);
    }
}
