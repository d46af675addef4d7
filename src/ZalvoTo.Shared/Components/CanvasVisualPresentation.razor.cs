/*
 * Keeps a JavaScript canvas view in step with the mind-map state. After the first render it
 * imports the module and mounts a view. Each map or task-run change then schedules a delayed
 * refresh, which captures a generation from the view, reads a language-specific snapshot from the
 * map and publishes both with a rising sequence number. _dirty and _refreshing fold bursts of
 * changes into one running loop. Disposal unsubscribes, cancels any pending delay and unmounts the
 * view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public partial class CanvasVisualPresentation : IAsyncDisposable
{
    private IJSObjectReference? _module;
    private readonly CancellationTokenSource _life = new();
    private string _id = "";
    private long _sequence;
    private bool _visible = true;
    private int _unavailable;
    private bool _disposed, _refreshing, _dirty;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppLanguageService Language { get; set; } = default!;
    [Inject] private MindMapStateService Map { get; set; } = default!;
    private string T(string en, string ko) =>
        Language.CurrentCode.StartsWith("ko", StringComparison.Ordinal) ? ko : en;
    protected override void OnInitialized() { Map.OnChange += Changed; Map.CanvasTaskRunsChanged += Changed; }
    protected override async Task OnAfterRenderAsync(bool first)
    {
        // Only the first render loads the module; later renders do nothing here.
        if (!first || _disposed) return;
        try
        {
            var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/canvas-visual-view.mjs");
            _module = module;
            // If disposal happened while the import was awaited, the module is released instead of
            // mounted.
            if (_disposed) { await _module.DisposeAsync(); return; }
            _id = await _module.InvokeAsync<string>("mount");
            Changed();
        }
        catch (JSException) { }
    }
    private void Changed()
    {
        // Changes that arrive before the view is mounted are dropped; the Changed call after
        // mounting publishes the current state.
        if (_disposed || _module is null || _id.Length == 0) return;
        _dirty = true;
        // Only one refresh loop runs at a time. A change during a refresh sets _dirty, so the loop
        // runs one more pass.
        if (!_refreshing) { _refreshing = true; _ = InvokeAsync(Refresh); }
    }
    private async Task Refresh()
    {
        try
        {
            while (!_disposed && _dirty)
            {
                _dirty = false;
                // The 160 ms wait lets quick successive changes share one publish. Disposal
                // cancels the token and ends the wait.
                await Task.Delay(160, _life.Token);
                if (_disposed) return;
                var generation = await _module!.InvokeAsync<double>("capture", _id);
                // A generation of zero or less skips publishing for this pass.
                if (_disposed || generation <= 0) continue;
                var korean = Language.CurrentCode.StartsWith("ko", StringComparison.Ordinal);
                var snapshot = Map.ReadCanvasVisualLanguage(korean);
                if (_disposed) return;
                await _module.InvokeVoidAsync("publish", _id, generation, ++_sequence, snapshot);
                // The component re-renders only when the unavailable count changes.
                if (_unavailable != snapshot.Unavailable) { _unavailable = snapshot.Unavailable; StateHasChanged(); }
            }
        }
        catch (OperationCanceledException) { }
        catch (JSException) { }
        finally { _refreshing = false; }
    }
    private async Task Toggle(ChangeEventArgs e)
    {
        _visible = e.Value is true;
        if (_module is not null && !_disposed) await _module.InvokeVoidAsync("setVisible", _id, _visible);
    }
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        Map.OnChange -= Changed; Map.CanvasTaskRunsChanged -= Changed;
        _life.Cancel(); _life.Dispose();
        if (_module is not null)
        {
            try { if (_id.Length > 0) await _module.InvokeVoidAsync("unmount", _id); await _module.DisposeAsync(); }
            catch (JSException) { }
        }
    }
}
