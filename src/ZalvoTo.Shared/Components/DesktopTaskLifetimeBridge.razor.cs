using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>Registers this component instance's C# task queries with the desktop close script and shows close errors reported by the native host.</summary>
public class DesktopTaskLifetimeBridge : ComponentBase, IAsyncDisposable
{
    [Inject] private MindMapStateService Map { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    private IJSObjectReference? _module;
    private DotNetObjectReference<DesktopTaskLifetimeBridge>? _ref;
    private string _error = "";
    private bool _disposed;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The alert renders only while a native close error is held; an empty string hides it
        // entirely.
        if (_error.Length > 0) { __builder.OpenElement(0, "aside"); __builder.AddAttribute(1, "data-desktop-task-exit-error", "true"); __builder.AddAttribute(2, "role", "alert"); __builder.AddAttribute(3, "style", "position:fixed;top:72px;left:50%;transform:translateX(-50%);z-index:2000;max-width:620px;padding:12px 18px;border:1px solid #b38449;border-radius:8px;background:#fff8e8;color:#573e20;font:13px/1.6 system-ui;"); __builder.AddContent(4, _error); __builder.CloseElement(); }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The import and attach happen once, after the first render, because JS interop is not
        // available during prerendering.
        if (!firstRender) return;
        try
        {
            // A JSException leaves the module or reference unset, so the bridge stays silent and
            // DisposeAsync skips the detach.
            _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/desktop-task-lifetime.js?v=20260923-window-v2");
            _ref = DotNetObjectReference.Create(this);
            await _module.InvokeAsync<bool>("attach", _ref);
        }
        catch (JSException) { }
    }

    /// <summary>Reports the current desktop task counts to the close script.</summary>
    [JSInvokable]
    public DesktopTaskCounts TaskCounts() => Map.GetDesktopTaskCounts();

    /// <summary>Stops running tasks before the desktop app exits.</summary>
    [JSInvokable]
    public Task<bool> StopDesktopTasks() => Map.StopTasksForDesktopExitAsync();

    /// <summary>Cancels a pending desktop exit.</summary>
    [JSInvokable]
    public void CancelDesktopExit() => Map.CancelDesktopTaskExit();

    /// <summary>Shows a native host error; a verification failure is replaced by the recorded exit reason when one exists.</summary>
    [JSInvokable]
    public Task NativeError(string error) => InvokeAsync(() =>
    {
        // The native host can report after disposal, so the late call is dropped rather than
        // rendering a disposed component.
        if (_disposed) return;
        // Only an error starting with this exact ordinal prefix is swapped for the recorded exit
        // reason, and only when that reason is not blank; every other message is shown as sent.
        string message = !string.IsNullOrEmpty(error)
            && error.StartsWith("Tasks or saved records could not be verified", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(Map.DesktopTaskExitReason)
            ? Map.DesktopTaskExitReason
            : error;
        // Capped at 500 characters so a long host message cannot stretch the fixed banner.
        _error = ProductionSpacePolicy.Clip(message, 500);
        StateHasChanged();
    });

    public async ValueTask DisposeAsync()
    {
        // Set first so a NativeError call arriving while detach is awaited returns early.
        _disposed = true;
        if (_module is not null)
        {
            try
            {
                // Detach runs before the module is disposed so the script stops calling into this
                // instance; the object reference is released last, after both.
                await _module.InvokeVoidAsync("detach");
                await _module.DisposeAsync();
            }
            catch (JSException) { }
        }
        _ref?.Dispose();
    }
}
