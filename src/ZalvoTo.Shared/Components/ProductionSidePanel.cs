/*
 * Shows one task-inspector pane inside an aside and plays its open and close presentation through
 * a JavaScript module. OnParametersSet records each change of Pane, ContentKey or Suspended,
 * increments _version and marks work as pending. OnAfterRenderAsync then loads the module once and
 * calls present on the host element. A close keeps the previous pane rendered until present
 * finishes, then clears it and re-renders, so the closing presentation still has content.
 * DisposeAsync increments _version so in-flight work is discarded, then calls release and disposes
 * the module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public class ProductionSidePanel : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Parameter] public ProductionPane Pane { get; set; }
    [Parameter] public bool Suspended { get; set; }
    [Parameter] public RenderFragment<ProductionPane> ChildContent { get; set; } = default!;
    [Parameter] public string ContentKey { get; set; } = "";
    private string _content = "";

    private ElementReference _host;
    private IJSObjectReference? _module;
    /// <summary>
    /// The pane actually rendered; it stays on the last non-None pane while a close is being
    /// presented.
    /// </summary>
    private ProductionPane _shown = ProductionPane.None;
    private ProductionPane _wanted = ProductionPane.None;
    private bool _pending;
    private bool _wasSuspended;
    private bool _disposed;
    /// <summary>
    /// Increments on every relevant parameter change and on disposal; async code captures it and
    /// stops if it has moved.
    /// </summary>
    private long _version;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Nothing is rendered, so _host is not captured.
        if (_shown == ProductionPane.None) return;
        __builder.OpenElement(0, "aside");
        __builder.AddAttribute(1, "class", "ps-right-dock");
        __builder.AddAttribute(2, "data-task-dock", _shown.ToString().ToLowerInvariant());
        __builder.AddAttribute(3, "data-dock-suspended", Suspended.ToString().ToLowerInvariant());
        __builder.AddAttribute(4, "aria-label", "Task inspector");
        __builder.AddAttribute(5, "tabindex", "-1");
        __builder.AddAttribute(6, "aria-hidden", Suspended ? "true" : "false");
        __builder.AddAttribute(7, "inert", Suspended);
        __builder.AddElementReferenceCapture(8, value => _host = value);
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "ps-right-body");
        // Keying by pane makes a pane switch replace the body instead of reusing its elements and
        // components.
        __builder.SetKey(_shown);
        __builder.AddContent(11, ChildContent?.Invoke(_shown));
        __builder.CloseElement();
        __builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Re-renders with unchanged values do not trigger another presentation.
        if (_wanted == Pane && _content == ContentKey && _wasSuspended == Suspended) return;
        _wanted = Pane;
        _content = ContentKey;
        _wasSuspended = Suspended;
        _version++;
        _pending = true;
        // None leaves _shown alone; OnAfterRenderAsync clears it after the close is presented.
        if (Pane != ProductionPane.None) _shown = Pane;
    }

    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (_disposed || !_pending || _shown == ProductionPane.None) return;
        long version = _version;
        bool opening = _wanted != ProductionPane.None;
        _pending = false;
        try
        {
            // If the import throws, _module stays null and the next pending render tries again.
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/production-side-panel.mjs?v=20260922-one-pane-v1");
            // Example: version 3 is captured, a parameter change raises it to 4 during the import,
            // so this pass returns and the render for version 4, pending again, presents instead.
            if (_disposed || version != _version) return;
            await _module.InvokeVoidAsync("present", _host, opening, Suspended);
        }
        catch { }
        // Only a close that is still the latest request removes the pane; a failed present above
        // still reaches this step.
        if (!_disposed && version == _version && !opening)
        {
            _shown = ProductionPane.None;
            StateHasChanged();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Makes any OnAfterRenderAsync still awaiting see a stale version and skip presenting or
        // clearing.
        _version++;
        if (_module != null)
        {
            try
            {
                await _module.InvokeVoidAsync("release", _host);
                await _module.DisposeAsync();
            }
            catch { }
        }
    }
}
