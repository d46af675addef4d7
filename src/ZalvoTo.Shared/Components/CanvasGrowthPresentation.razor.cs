/*
 * Renders a follow-camera checkbox for the Canvas and links it to a JavaScript module that moves
 * the view toward newly created work. After the first render it imports the module, mounts it with
 * a .NET reference, and sends map-state change events into a coalesced refresh loop. Each pass of
 * the loop waits briefly, asks JS for the canvas width, reads a growth snapshot and publishes it
 * with a rising sequence number. JS reports follow-state changes back through a JS-invokable
 * callback, and disposal unsubscribes, cancels any pending wait and unmounts.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>Optional Browser camera governance.</summary>
public class CanvasGrowthPresentation : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Cancelled on disposal so a pending delay in Refresh ends at once instead of publishing after
    /// unmount.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private IJSObjectReference? _module;
    private DotNetObjectReference<CanvasGrowthPresentation>? _self;
    /// <summary>
    /// Stays empty until mount returns; Changed and DisposeAsync treat an empty id as not mounted.
    /// </summary>
    private string _id = "";
    private string _reason = "ready";
    private long _sequence;
    /// <summary>
    /// _refreshing marks a running loop, and _dirty records that another change arrived while it
    /// was running.
    /// </summary>
    private bool _disposed, _refreshing, _dirty, _follow = true;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppLanguageService Language { get; set; } = default!;
    [Inject] private MindMapStateService Map { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "data-canvas-growth-control", "true");
        builder.AddAttribute(2, "class", "canvas-growth-follow");
        builder.AddAttribute(3, "title", T("Follow newly created work with a smooth camera. Moving the Canvas yourself pauses following; check again to resume. Work never waits for animation.", "새로 생기는 업무를 부드러운 카메라로 따라봅니다. 직접 화면을 움직이면 멈추며 다시 켤 수 있습니다. 연출 때문에 실제 업무를 기다리게 하지 않습니다."));
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "checkbox");
        builder.AddAttribute(6, "data-canvas-growth-follow", "true");
        builder.AddAttribute(7, "checked", _follow);
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Toggle));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");
        builder.AddContent(10, T("Follow new work", "생성 따라보기"));
        builder.CloseElement();
        // The pause note shows only while following is off and the reason from JS is anything
        // other than "off".
        if (!_follow && _reason != "off")
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "canvas-growth-pause");
            builder.AddAttribute(13, "data-canvas-growth-paused", "true");
            builder.AddContent(14, T("Camera paused", "자동 카메라 멈춤"));
            builder.CloseElement();
        }
        builder.AddMarkupContent(15, "<style>\n.canvas-growth-follow{display:inline-flex;align-items:center;gap:5px;font:12px/1.4 system-ui;white-space:nowrap;cursor:pointer}.canvas-growth-follow input{width:14px;height:14px}.canvas-growth-pause{font:11px/1.4 system-ui;color:#64748b}\n</style>");
    }

    /// <summary>
    /// A code such as "ko-KR" matches in any letter case and selects Korean; every other code
    /// selects English.
    /// </summary>
    private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;
    protected override void OnInitialized() { Map.OnChange += Changed; Map.CanvasTaskRunsChanged += Changed; }
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (!first || _disposed) return;
        try
        {
            _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/canvas-growth-view.mjs");
            // If disposal ran during the import, it saw _module as null, so the module is released
            // here instead.
            if (_disposed) { await _module.DisposeAsync(); return; }
            _self = DotNetObjectReference.Create(this);
            _id = await _module.InvokeAsync<string>("mount", _self);
            // Pushes a first snapshot now that the id exists, because events that arrived earlier
            // were ignored.
            Changed();
        }
        catch (JSException) { }
    }
    private void Changed()
    {
        if (_disposed || _module is null || _id.Length == 0) return;
        _dirty = true; // coalesce both event sources; one reader serializes Canvas and JS sequence
        // A loop that is already running sees _dirty and does one more pass, so bursts of events
        // merge into few publishes.
        if (_refreshing) return;
        _refreshing = true;
        // Refresh runs through the renderer's dispatcher, so the flags are only touched on that
        // context.
        _ = InvokeAsync(Refresh);
    }
    private async Task Refresh()
    {
        try
        {
            while (!_disposed && _dirty)
            {
                _dirty = false;
                // Changes that arrive during this wait set _dirty again and cause one further
                // pass.
                await Task.Delay(160, _life.Token);
                if (_disposed) return;
                double width = await _module!.InvokeAsync<double>("capture", _id);
                // A non-positive width skips publishing; the loop then ends unless _dirty was set
                // again.
                if (_disposed || width <= 0) continue;
                CanvasGrowthSnapshot snapshot = Map.ReadCanvasGrowthPresentation();
                if (_disposed) continue;
                // The sequence is incremented before sending, so each publish carries a larger
                // number than the last.
                await _module.InvokeVoidAsync("publish", _id, width, ++_sequence, snapshot);
            }
        }
        catch (OperationCanceledException) { }
        catch (JSException) { }
        finally { _refreshing = false; }
    }
    /// <summary>
    /// Any value that is not the boolean true is treated as unchecked.
    /// </summary>
    private async Task Toggle(ChangeEventArgs e) { _follow = e.Value is true; if (_module is not null && !_disposed) await _module.InvokeVoidAsync("setFollow", _id, _follow); }
    /// <summary>
    /// Called from JS; after disposal it does nothing, and otherwise it updates the state on the
    /// dispatcher and re-renders.
    /// </summary>
    [JSInvokable] public Task OnCanvasGrowthFollowChanged(bool enabled, string reason) => _disposed ? Task.CompletedTask : InvokeAsync(() => { _follow = enabled; _reason = reason; StateHasChanged(); });
    public async ValueTask DisposeAsync()
    {
        // _disposed is set first so a running loop and late callbacks stop.
        _disposed = true; Map.OnChange -= Changed; Map.CanvasTaskRunsChanged -= Changed;
        _life.Cancel(); _life.Dispose();
        // Unmount is sent only if mount returned an id; JS errors during teardown are ignored.
        if (_module is not null) try { if (_id.Length > 0) await _module.InvokeVoidAsync("unmount", _id); await _module.DisposeAsync(); } catch (JSException) { }
        // The .NET reference is released last, after JS has been asked to unmount.
        _self?.Dispose();
    }
}
