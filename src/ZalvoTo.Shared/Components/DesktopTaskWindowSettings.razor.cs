/*
 * Loads the desktop task lifetime script module during initialization and caches the status it
 * reports. The toggle and exit handlers both call that module and share one busy flag, so only one
 * request runs at a time. If the import or status call throws a JSException, the field it would
 * have set stays null: the toggle then needs both the module and the status, while exit needs only
 * the module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// In-app control for the desktop close-to-tray setting and the
/// Stop-and-exit action, backed by the desktop task lifetime script.
/// </summary>
public partial class DesktopTaskWindowSettings : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Holds the object returned by getStatus and setEnabled, deserialized from the script's result
    /// into these three flags.
    /// </summary>
    public sealed class Status
    {
        public bool Supported { get; set; }
        public bool Enabled { get; set; }
        public bool Ready { get; set; }
    }

    [Inject] private AppLanguageService Language { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    private IJSObjectReference? _module;
    private Status? _status;
    private bool _busy;
    private string _error = "";
    private bool _disposed;

    /// <summary>
    /// Chooses Korean for any code starting with "ko" in any case, such as "ko-KR" or "KO"; every
    /// other code gets English.
    /// </summary>
    private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko",
        StringComparison.OrdinalIgnoreCase) ? ko : en;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/desktop-task-lifetime.js?v=20260923-window-v2");
            _status = await _module.InvokeAsync<Status>("getStatus");
        }
        catch (JSException) { }
    }

    private async Task ToggleAsync()
    {
        if (_busy || _module is null || _status is null) return;
        _busy = true; _error = "";
        // The status the script returns replaces the cached one, so the flag shown is the script's
        // answer rather than a local flip.
        try { _status = await _module.InvokeAsync<Status>("setEnabled", !_status.Enabled); }
        catch (JSException ex) { _error = ProductionSpacePolicy.Clip(ex.Message, 300); }
        finally { _busy = false; }
    }

    private async Task ExitAsync()
    {
        if (_busy || _module is null) return;
        _busy = true; _error = "";
        // An error is kept only while the component is still live, because exiting can dispose it
        // mid-call.
        try { await _module.InvokeVoidAsync("stopAndExit"); }
        catch (JSException ex) { if (!_disposed) _error = ProductionSpacePolicy.Clip(ex.Message, 300); }
        finally { _busy = false; }
    }

    public async ValueTask DisposeAsync()
    {
        // Set before the module is disposed, so the exit handler's catch ignores failures that
        // arrive during teardown.
        _disposed = true;
        if (_module is not null) try { await _module.DisposeAsync(); } catch (JSException) { }
    }
}
