/*
 * Hosts the Canvas workspace's business panels and projects its controls into three named
 * sections: toolbar buttons, a revision area and a workflow-style control. Three flags decide
 * which panel shows: _open for the workspace editor, _preparedOpen for the prepared-work panel and
 * _layoutOpen for the layout panel. Each open method clears the other flags before raising its
 * own, and mints a new _opening Guid that serves as the render key, so the chosen panel starts as
 * a fresh instance. Map service events can open the prepared-work panel or refresh the toolbar.
 * Both handlers are removed on disposal, after which any callbacks already queued do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// The workflow-style icon is a separate canvas-body control
/// below this toolbar; both remain inside the Canvas workspace.
/// </summary>
public class CanvasWorkspaceTools : ComponentBase, IDisposable
{
    [Parameter]
    public IReadOnlyList<Guid> References { get; set; } = Array.Empty<Guid>();

    [Inject] private ZalvoTo.Shared.Services.AppLanguageService Language { get; set; } = default!;

    [Parameter]
    public EventCallback<Guid> OnTaskSelected { get; set; }

    /// <summary>
    /// Passed to the editor as InitialRequest. OpenContinuation resets it to empty, and the two
    /// public open methods set it.
    /// </summary>
    private string _initialRequest = "";
    private bool _open;
    private bool _layoutOpen;
    /// <summary>
    /// Copy of References given to the editor and the layout panel. Both editor open paths clear
    /// it, so only OpenLayout fills it.
    /// </summary>
    private IReadOnlyList<Guid> _references = Array.Empty<Guid>();
    [Inject] private ZalvoTo.Shared.Services.MindMapStateService Map { get; set; } = default!;
    private bool _preparedOpen;
    private bool _disposed;
    /// <summary>
    /// Selection handed to the prepared panel. It stays null until OpenBusinessControls accepts a
    /// selection, and OpenPrepared clears it.
    /// </summary>
    private CanvasBusinessControlsSelection? _businessSelection;
    /// <summary>
    /// Identity of the current opening. Each open replaces it, so it is both the render key of the
    /// visible panel and the token that ClosePrepared compares against.
    /// </summary>
    private Guid _opening;
    /// <summary>
    /// Closes the prepared panel only if the request comes from the opening still on screen. For
    /// example, if opening A's panel was replaced by opening B, a late close from A finds _opening
    /// equal to B and changes nothing.
    /// </summary>
    private void ClosePrepared(Guid opening)
    {
        if (!_disposed && _opening == opening)
            _preparedOpen = false;
    }

    private void OpenPrepared()
    {
        // Cleared first because OpenBusinessControls assigns the new selection right after this
        // returns, inside the same dispatcher callback.
        _businessSelection = null;
        _open = false;
        _layoutOpen = false;
        _opening = Guid.NewGuid();
        _preparedOpen = true;
    }

    /// <summary>
    /// Handler for the map service event, which may arrive outside the renderer's context, so the
    /// work is posted through InvokeAsync and not awaited. Disposal and view currency are checked
    /// again inside the callback because either can change before it runs. A selection that Map no
    /// longer reports as current is dropped without opening anything.
    /// </summary>
    private void OpenBusinessControls(CanvasBusinessControlsSelection selection)
    {
        if (_disposed) return;
        InvokeAsync(() =>
        {
            if (_disposed || !Map.IsCanvasOperationViewCurrent(selection)) return;
            OpenPrepared();
            _businessSelection = selection;
            StateHasChanged();
        });
    }

    /// <summary>
    /// One-argument adapter so the prepared panel's OnExpandBusiness callback can call the public
    /// method with its default request and autoPropose values.
    /// </summary>
    private Task OpenExpansion(Guid id) => OpenBusinessExpansionAsync(id);

    /// <summary>Opens the same guided business-start prose panel used from
    /// an idea canvas's Continue flow, without requiring a selected card.</summary>
    public Task OpenBusinessIdeaAsync(string request = "", bool autoPropose = false)
    {
        if (_disposed) return Task.CompletedTask;
        // Clearing both the continuation root and the references makes the editor's BusinessIdea
        // parameter true, so it starts without a selected card.
        _extendBusiness = false;
        _continuationRoot = Guid.Empty;
        _references = Array.Empty<Guid>();
        _initialRequest = request;
        _autoPropose = autoPropose;
        _preparedOpen = false;
        _layoutOpen = false;
        _opening = Guid.NewGuid();
        _open = true;
        // The render is requested through InvokeAsync so that callers outside the renderer's
        // context can use this method.
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>Opens the same bounded prose panel as the toolbar's business
    /// adder for a contextual selected-result expansion request.</summary>
    public Task OpenBusinessExpansionAsync(Guid id, string request = "", bool autoPropose = false)
    {
        if (_disposed) return Task.CompletedTask;
        // OpenContinuation resets the extend flag, the request and autoPropose, so those must be
        // assigned after it and not before.
        OpenContinuation(id);
        _extendBusiness = true;
        _initialRequest = request;
        _autoPropose = autoPropose;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Opens the editor to continue from the given root, with every option reset to its default.
    /// The prepared panel's OnContinueBusiness calls it directly, and OpenBusinessExpansionAsync
    /// builds on it.
    /// </summary>
    private void OpenContinuation(Guid id)
    {
        _extendBusiness = false;
        _autoPropose = false;
        _initialRequest = "";
        _preparedOpen = false;
        _layoutOpen = false;
        _references = Array.Empty<Guid>();
        _continuationRoot = id;
        _opening = Guid.NewGuid();
        _open = true;
    }

    private Guid _continuationRoot;
    private bool _extendBusiness;
    private bool _autoPropose;

    /// <summary>
    /// Returns Korean when the language code starts with ko in any letter case, as in ko-KR or KO;
    /// every other code returns English.
    /// </summary>
    private string T(string en, string ko) =>
        Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

    /// <summary>
    /// Each call site has a fixed sequence number, including those inside the section fragments, so
    /// Blazor can diff these regions across renders. The SectionContent blocks render nothing in
    /// place; they fill the SectionOutlet that shares their section name.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CanvasBusinessAreaLabels>(0);
        builder.CloseComponent();
        builder.AddMarkupContent(1, "\n");
        builder.OpenComponent<CanvasResultInbox>(2);
        builder.AddComponentParameter(3, "OnTaskSelected", EventCallback.Factory.Create<Guid>(this, OpenTask));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");

        builder.OpenComponent<SectionContent>(5);
        builder.AddComponentParameter(6, "SectionName", "vellelin-workspace-tool-buttons");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(tools =>
        {
            tools.OpenElement(8, "div");
            tools.AddAttribute(9, "class", "canvas-workspace-tools");
            tools.AddAttribute(10, "data-canvas-workspace-tools", "true");
            tools.OpenComponent<SectionOutlet>(11);
            tools.AddComponentParameter(12, "SectionName", "vellelin-ai-layer-controls");
            tools.CloseComponent();
            tools.AddMarkupContent(13, "\n    ");
            tools.OpenComponent<CanvasGrowthPresentation>(14);
            tools.CloseComponent();
            tools.AddMarkupContent(15, "\n    ");
            tools.OpenComponent<CanvasVisualPresentation>(16);
            tools.CloseComponent();
            tools.AddMarkupContent(17, "\n    ");
            tools.OpenElement(18, "button");
            tools.AddAttribute(19, "type", "button");
            tools.AddAttribute(20, "data-canvas-operation-view", "true");
            // aria-pressed is true while the map folds steps, that is, while
            // CanvasOperationShowAll is false.
            tools.AddAttribute(21, "aria-pressed", !Map.CanvasOperationShowAll);
            tools.AddAttribute(22, "title", T("Fold completed preparation or reveal its original steps. This never starts work.", "완료된 준비 과정을 접거나 펼칩니다. 업무를 실행하지 않습니다."));
            // The click only flips the map's flag. Because this component is the receiver of the
            // EventCallback, it re-renders after the click.
            tools.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Map.SetCanvasOperationShowAll(!Map.CanvasOperationShowAll)));
            // The label names the view a click switches to: with ShowAll true it reads Key steps.
            tools.AddContent(24, Map.CanvasOperationShowAll ? T("Key steps", "주요 과정") : T("All steps", "전체 과정"));
            tools.CloseElement();
            tools.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\n");

        builder.OpenComponent<SectionContent>(26);
        builder.AddComponentParameter(27, "SectionName", "vellelin-canvas-revision");
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(revision =>
        {
            // The editor and the prepared panel share this section. Each open method clears one
            // flag when it sets the other, so at most one of them normally appears.
            if (_open)
            {
                revision.OpenComponent<CanvasWorkspaceEditor>(29);
                revision.AddComponentParameter(30, "References", _references);
                // Both paths that set _open clear _references, so this is true exactly when no
                // continuation root was given, as in OpenBusinessIdeaAsync.
                revision.AddComponentParameter(31, "BusinessIdea", _references.Count == 0 && _continuationRoot == Guid.Empty);
                revision.AddComponentParameter(32, "ContinuationRootId", _continuationRoot);
                revision.AddComponentParameter(33, "ExtendExistingBusiness", _extendBusiness);
                revision.AddComponentParameter(34, "InitialRequest", _initialRequest);
                revision.AddComponentParameter(35, "AutoPropose", _autoPropose);
                // Closing only clears the flag; the request, root and options stay as they are
                // until the next open resets them.
                revision.AddComponentParameter(36, "OnClose", EventCallback.Factory.Create(this, () => _open = false));
                revision.AddComponentParameter(37, "OnTaskSelected", EventCallback.Factory.Create<Guid>(this, OpenTask));
                // Keyed by the opening, so each open replaces the editor instance and drops its
                // internal state, rather than passing new parameters to the old instance.
                revision.SetKey(_opening);
                revision.CloseComponent();
            }
            if (_preparedOpen)
            {
                // Copied to a local so the close callback keeps the opening this panel was
                // rendered for, not whatever value _opening holds later.
                var preparedOpening = _opening;
                revision.OpenComponent<CanvasPreparedWorkPanel>(38);
                revision.AddComponentParameter(39, "Selection", _businessSelection);
                // Continuing or expanding from this panel goes through OpenContinuation, which
                // clears _preparedOpen, so the editor replaces this panel.
                revision.AddComponentParameter(40, "OnContinueBusiness", EventCallback.Factory.Create<Guid>(this, new Action<Guid>(OpenContinuation)));
                revision.AddComponentParameter(41, "OnExpandBusiness", EventCallback.Factory.Create<Guid>(this, OpenExpansion));
                revision.AddComponentParameter(42, "OnClose", EventCallback.Factory.Create(this, () => ClosePrepared(preparedOpening)));
                revision.AddComponentParameter(43, "OnTaskSelected", EventCallback.Factory.Create<Guid>(this, OpenTask));
                revision.SetKey(_opening);
                revision.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(44, "\n\n");

        builder.OpenComponent<SectionContent>(45);
        builder.AddComponentParameter(46, "SectionName", "vellelin-workflow-style-control");
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(style =>
        {
            style.OpenElement(48, "div");
            style.AddAttribute(49, "class", "workflow-style-control");
            style.AddAttribute(50, "style", "position:relative;display:inline-flex;flex:0 0 auto;align-items:center;margin-left:4px;padding-left:4px;border-left:1px solid #dce3eb;");
            style.OpenElement(51, "button");
            style.AddAttribute(52, "type", "button");
            style.AddAttribute(53, "class", "workflow-style-icon");
            style.AddAttribute(54, "data-canvas-layout-open", "true");
            style.AddAttribute(55, "aria-expanded", _layoutOpen ? "true" : "false");
            style.AddAttribute(56, "aria-haspopup", "dialog");
            style.AddAttribute(57, "aria-label", T("Workflow Style", "워크플로우 스타일"));
            style.AddAttribute(58, "title", T("Workflow Style", "워크플로우 스타일"));
            // Works as a toggle: a second click closes the panel without minting a new opening.
            style.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(ToggleLayout)));
            style.AddMarkupContent(60, "<svg width=\"16\" height=\"16\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\" focusable=\"false\"><rect x=\"2.5\" y=\"9\" width=\"6\" height=\"6\" rx=\"1.5\"></rect>\n                <rect x=\"15.5\" y=\"3\" width=\"6\" height=\"6\" rx=\"1.5\"></rect>\n                <rect x=\"15.5\" y=\"15\" width=\"6\" height=\"6\" rx=\"1.5\"></rect>\n                <path d=\"M8.5 12h3.5M12 6v12M12 6h3.5M12 18h3.5\"></path></svg>");
            style.CloseElement();
            if (_layoutOpen)
            {
                style.OpenComponent<CanvasLayoutPanel>(61);
                style.AddComponentParameter(62, "References", _references);
                style.AddComponentParameter(63, "OnClose", EventCallback.Factory.Create(this, () => _layoutOpen = false));
                // Each OpenLayout mints a new key, so reopening the panel creates a fresh
                // instance.
                style.SetKey(_opening);
                style.CloseComponent();
            }
            style.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(64, "\n\n");
        // The order:99 and margin-left:auto rules push the tool group to the end of its flex row.
        builder.AddMarkupContent(65, "<style>\n.workflow-style-icon{display:inline-flex;align-items:center;justify-content:center;flex:0 0 32px;width:32px;height:32px;padding:0;border:0;border-radius:5px;background:transparent;color:#64748b;cursor:pointer;transition:background-color .12s,color .12s}.workflow-style-icon:hover,.workflow-style-icon[aria-expanded=true]{background:#e9eef4;color:#334155}.workflow-style-icon:focus-visible{outline:2px solid #719bc3;outline-offset:1px}.workflow-style-icon svg{display:block;pointer-events:none}\n.canvas-workspace-tools{order:99;margin-left:auto;display:flex;align-items:center;justify-content:flex-end;gap:8px 12px;flex:1 1 auto;min-width:0;max-width:100%;flex-wrap:wrap;pointer-events:auto;font:12px/1.4 system-ui;color:#334155}.canvas-workspace-tools label{display:flex;align-items:center;gap:5px;white-space:nowrap;cursor:pointer}.canvas-workspace-tools input{width:14px;height:14px;margin:0;accent-color:#383838}.canvas-workspace-tools button{border:1px solid #b8c4ce;border-radius:8px;background:#fff;color:#334155;padding:6px 9px;font:inherit;cursor:pointer}.canvas-workspace-tools :focus-visible{outline:2px solid #637f91;outline-offset:3px}\n</style>");
    }

    protected override void OnInitialized()
    {
        // Both handlers are removed in Dispose. The _disposed checks inside them cover events that
        // were already queued.
        Map.CanvasBusinessControlsOpened += OpenBusinessControls;
        Map.CanvasOperationViewChanged += RefreshPermission;
    }
    /// <summary>
    /// Re-renders when the operation view changes so that the toggle's label and aria-pressed
    /// follow CanvasOperationShowAll. The render is posted through InvokeAsync because the event
    /// can arrive outside the render context.
    /// </summary>
    private void RefreshPermission()
    {
        if (!_disposed)
            InvokeAsync(StateHasChanged);
    }

    private void ToggleLayout()
    {
        if (_layoutOpen)
        {
            _layoutOpen = false;
            return;
        }

        OpenLayout();
    }

    private void OpenLayout()
    {
        // Opening Layout, like Revision, gives the selected workflow a fresh
        // peek. References, when present, still guide its bounded revision.
        _preparedOpen = false;
        _open = false;
        // ToArray copies the list, so later parameter changes do not alter the references of a
        // panel that is already open.
        _references = References.ToArray();
        _opening = Guid.NewGuid();
        _layoutOpen = true;
    }

    /// <summary>Closes transient business panels without app navigation or
    /// reload.</summary>
    public Task DismissBusinessPanelsAsync()
    {
        if (_disposed) return Task.CompletedTask;
        // Leaves the selection, references and request untouched; each open method resets what it
        // needs.
        _preparedOpen = _open = _layoutOpen = false;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Closes every panel before forwarding, so the parent's handler receives the id with no
    /// business panel left open.
    /// </summary>
    private Task OpenTask(Guid id)
    {
        // One message owns the inspector. Opening a Result also hands off the
        // bounded change request instead of leaving a duplicate start panel.
        _preparedOpen = false;
        _open = false;
        _layoutOpen = false;
        return OnTaskSelected.InvokeAsync(id);
    }

    public void Dispose()
    {
        // Set before unsubscribing so that callbacks already posted through InvokeAsync see the
        // flag and return without rendering.
        _disposed = true;
        Map.CanvasBusinessControlsOpened -= OpenBusinessControls;
        Map.CanvasOperationViewChanged -= RefreshPermission;
    }
}
