/*
 * Renders no markup of its own and instead pushes the current board's business-area labels into a
 * JavaScript module whenever the mind-map state changes. The module is imported after the first
 * render, and changes that arrive before then are ignored. Bursts of changes are merged into one
 * delayed refresh, and disposal removes the labels from the page.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public class CanvasBusinessAreaLabels : ComponentBase, IAsyncDisposable
{
    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] AppLanguageService Language { get; set; } = default!;
    [Inject] MindMapStateService Map { get; set; } = default!;
    readonly CancellationTokenSource _life = new();
    IJSObjectReference? _module;
    /// <summary>
    /// _pending lets only one Refresh be queued at a time; further change events are dropped until
    /// the finally block resets it.
    /// </summary>
    bool _pending, _disposed;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) { }
    protected override void OnInitialized() => Map.OnChange += Changed;
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (!first) return;
        _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/business-spatial-view.mjs");
        Changed();
    }
    void Changed()
    {
        if (_disposed || _pending || _module is null) return;
        _pending = true;
        _ = InvokeAsync(Refresh);
    }
    async Task Refresh()
    {
        try
        {
            // The 160 ms wait merges a burst of changes into one JS call, and disposal cancels it
            // through _life.
            await Task.Delay(160, _life.Token);
            // While dragging, the refresh is skipped and nothing is retried until the next change
            // event.
            if (_disposed || Map.IsDragging) return;
            string board = Map.CurrentBoardId?.ToString("D") ?? "";
            var labels = Map.GetCanvasBusinessAreaLabels(Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase));
            if (!_disposed) await _module!.InvokeVoidAsync("setLabels", board, labels);
        }
        catch (OperationCanceledException) { }
        catch (JSDisconnectedException) { }
        catch (JSException) { }
        finally { _pending = false; }
    }
    public async ValueTask DisposeAsync()
    {
        // The handler is removed and the delay cancelled before the module is cleared, so no late
        // Refresh can set labels after clearLabels runs.
        _disposed = true; Map.OnChange -= Changed; _life.Cancel(); _life.Dispose();
        if (_module is not null) { try { await _module.InvokeVoidAsync("clearLabels"); await _module.DisposeAsync(); } catch (JSException) { } }
    }
}
