/*
 * A dialog component that lets the user pick a workflow style for the canvas businesses named by
 * References, preview the proposed arrangement as an image, and apply it through
 * MindMapStateService. OnInitialized resolves the business root and the node selection once. A
 * failure there becomes a scope error that replaces every control. Picking a non-playbook style
 * previews at once, and Apply consumes that preview's token, waits for sync and reports how many
 * items were used. After the first render a JS module is attached to the host element with a .NET
 * reference, and DisposeAsync unsubscribes from service events and detaches it.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Components;

public class CanvasLayoutPanel : ComponentBase, IAsyncDisposable
{
  [Inject] private AppLanguageService Language { get; set; } = null!;
  [Inject] private MindMapStateService Map { get; set; } = null!;
  [Inject] private IJSRuntime JS { get; set; } = null!;
  [Parameter] public EventCallback OnClose { get; set; }
  /// <summary>
  /// Canvas ids handed to the service for resolution. They are read only in OnInitialized, so a
  /// later change to this parameter does not re-resolve the business or the selection.
  /// </summary>
  [Parameter] public IReadOnlyList<Guid> References { get; set; } = [];
  /// <summary>
  /// Default style, replaced in OnInitialized when a selected node already carries a stored
  /// placement.
  /// </summary>
  private string _template = "workflow-company";
  /// <summary>
  /// Each message is shown only while non-empty, so an empty string means there is nothing to show.
  /// </summary>
  private string _error = "", _result = "", _scopeError = "";
  private Guid _businessRoot;
  /// <summary>
  /// Node ids to rearrange. When it is empty, the Preview button is disabled and a hint is rendered
  /// instead.
  /// </summary>
  private Guid[] _selection = [];
  /// <summary>
  /// Prepared layout whose Token Apply consumes. It is cleared on a style change, a permission
  /// change, an apply or an error, so the image and the Rebuild button appear only while a current
  /// preview exists.
  /// </summary>
  private CanvasTemplateLayoutPreview? _preview;
  /// <summary>
  /// Checked by async continuations and service callbacks that can arrive after DisposeAsync has
  /// started.
  /// </summary>
  private bool _disposed;
  private ElementReference _host;
  private IJSObjectReference? _module;
  private DotNetObjectReference<CanvasLayoutPanel>? _self;
  protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
    // Keydown, wheel and click are stopped from propagating so the canvas underneath does not
    // react to input inside the dialog. Escape is still handled here by Key.
    __builder.OpenElement(0, "section"); __builder.AddAttribute(1, "class", "canvas-layout-panel"); __builder.AddAttribute(2, "data-canvas-layout-panel", "true"); __builder.AddAttribute(3, "role", "dialog"); __builder.AddAttribute(4, "aria-label", "Workflow Style"); __builder.AddAttribute(5, "data-disable-mindcanvas-hotkeys", "true"); __builder.AddAttribute(6, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, Key)); Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 7, "onkeydown", true); Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 8, "onwheel", true); Microsoft.AspNetCore.Components.Web.WebRenderTreeBuilderExtensions.AddEventStopPropagationAttribute(__builder, 9, "onclick", true); __builder.AddElementReferenceCapture(10, __value => { _host = __value; });
    __builder.OpenElement(11, "header"); __builder.AddMarkupContent(12, "<h2>Workflow Style</h2>"); __builder.OpenElement(13, "span"); __builder.AddAttribute(14, "tabindex", "0"); __builder.AddAttribute(15, "class", "workflow-info"); __builder.AddAttribute(16, "title", T("Free and Team change display only. Playbook uses selected case methods to propose new work; review, save and start remain separate.", "자유형·팀별은 배치만 바꿉니다. Playbook은 선택한 사례의 사업 방식으로 새 업무를 제안하며 검토·저장·실행은 각각 확인합니다.")); __builder.AddMarkupContent(17, "ⓘ"); __builder.CloseElement(); __builder.OpenElement(18, "button"); __builder.AddAttribute(19, "type", "button"); __builder.AddAttribute(20, "aria-label", "Close Workflow Style"); __builder.AddAttribute(21, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnClose)); __builder.AddMarkupContent(22, $"×"); __builder.CloseElement(); __builder.CloseElement();
    __builder.AddMarkupContent(23, "\n    "); __builder.OpenElement(24, "div"); __builder.AddAttribute(25, "class", "canvas-layout-scroll"); __builder.OpenComponent<CanvasLayoutTemplatePicker>(26);
    __builder.AddAttribute(27, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_template));
    __builder.AddAttribute(28, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<string>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, TemplateChanged)));
    __builder.AddAttribute(29, "AllowPlaybook", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
    // The scope error, when present, replaces all controls. For the playbook style, a
    // KnowledgePlanPanel appears once any selected knowledge card is in the "playbook" section,
    // and otherwise a chooser button appears. Every other style shows the selection count,
    // Preview, and the image with Rebuild when a preview exists. Result and error messages render
    // in every branch.
    __builder.CloseComponent(); if (_scopeError.Length > 0) { __builder.OpenElement(30, "p"); __builder.AddAttribute(31, "class", "error"); __builder.AddAttribute(32, "data-workflow-scope-error", "true"); __builder.AddAttribute(33, "role", "alert"); __builder.AddContent(34, _scopeError); __builder.CloseElement(); } else if (_template == "workflow-playbook") { if (Map.ReadKnowledgeSelection().Any(i => i.Card.Section == "playbook")) { __builder.OpenElement(35, "div"); __builder.AddAttribute(36, "class", "workflow-playbook-plan"); __builder.OpenComponent<ZalvoTo.Shared.Components.KnowledgePlanPanel>(37); __builder.AddAttribute(38, "Playbook", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true)); __builder.AddAttribute(39, "ExistingBusinessId", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Guid>(_businessRoot)); __builder.CloseComponent(); __builder.CloseElement(); } else { __builder.OpenElement(40, "button"); __builder.AddAttribute(41, "type", "button"); __builder.AddAttribute(42, "class", "workflow-primary"); __builder.AddAttribute(43, "data-workflow-select-playbook", "true"); __builder.AddAttribute(44, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ChooseCases)); __builder.AddContent(45, T("Choose playbooks", "플레이북 선택")); __builder.AddMarkupContent(46, $" →"); __builder.CloseElement(); if (Map.ReadKnowledgeSelection().Length > 0) { __builder.OpenElement(47, "small"); __builder.AddContent(48, Map.ReadKnowledgeSelection().Length); __builder.AddContent(49, " "); __builder.AddContent(50, T("cases selected", "개 사례 선택됨")); __builder.CloseElement(); } } } else { __builder.OpenElement(51, "div"); __builder.AddAttribute(52, "class", "workflow-selection"); __builder.OpenElement(53, "small"); __builder.AddContent(54, _selection.Length); __builder.AddContent(55, " "); __builder.AddContent(56, T("work items", "개 업무")); __builder.CloseElement(); __builder.AddMarkupContent(57, "\n                "); __builder.OpenElement(58, "span"); __builder.AddAttribute(59, "tabindex", "0"); __builder.AddAttribute(60, "title", T("Unselected, locked, running and manually placed records remain fixed. Undo restores the previous arrangement. Original Task IDs, results, files and permissions are preserved.", "미선택·잠금·실행 중·직접 배치한 기록은 보호합니다. 실행 취소로 이전 배치를 복원할 수 있으며 Task·결과·파일·권한은 유지됩니다.")); __builder.AddMarkupContent(61, $"⌑"); __builder.CloseElement(); __builder.CloseElement(); if (_selection.Length == 0) { __builder.OpenElement(62, "small"); __builder.AddContent(63, T("Select a business on the Canvas.", "Canvas에서 배치할 사업을 선택해주세요.")); __builder.CloseElement(); } __builder.OpenElement(64, "button"); __builder.AddAttribute(65, "type", "button"); __builder.AddAttribute(66, "class", "workflow-primary"); __builder.AddAttribute(67, "data-canvas-layout-preview", "true"); __builder.AddAttribute(68, "disabled", _selection.Length == 0); __builder.AddAttribute(69, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Preview)); __builder.AddContent(70, T("Preview", "미리보기")); __builder.CloseElement(); var p = _preview; if (p is not null) { __builder.OpenElement(71, "figure"); __builder.OpenElement(72, "img"); __builder.AddAttribute(73, "data-canvas-layout-result-image", "true"); __builder.AddAttribute(74, "src", PreviewImage(p)); __builder.AddAttribute(75, "alt", (T("Proposed positions; dashed cards remain fixed", "배치 미리보기 · 점선 카드는 고정"))); __builder.AddAttribute(76, "width", "640"); __builder.AddAttribute(77, "height", "360"); __builder.AddAttribute(78, "draggable", "false"); __builder.CloseElement(); __builder.CloseElement(); __builder.AddMarkupContent(79, "\n                "); __builder.OpenElement(80, "button"); __builder.AddAttribute(81, "type", "button"); __builder.AddAttribute(82, "class", "workflow-primary"); __builder.AddAttribute(83, "data-canvas-layout-apply", "true"); __builder.AddAttribute(84, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Apply)); __builder.AddContent(85, T("Rebuild workflow", "워크플로우 재구성")); __builder.CloseElement(); } } if (_result.Length > 0) { __builder.OpenElement(86, "p"); __builder.AddAttribute(87, "data-canvas-layout-applied", "true"); __builder.AddAttribute(88, "role", "status"); __builder.AddContent(89, _result); __builder.CloseElement(); } if (_error.Length > 0) { __builder.OpenElement(90, "p"); __builder.AddAttribute(91, "class", "error"); __builder.AddAttribute(92, "role", "alert"); __builder.AddContent(93, _error); __builder.CloseElement(); }
    __builder.CloseElement(); __builder.CloseElement(); __builder.AddMarkupContent(94, "\n"); __builder.AddMarkupContent(95, "<style>\n.canvas-layout-panel{position:absolute;left:0;bottom:calc(100% + 12px);width:min(384px,calc(100vw - 92px));max-height:calc(100dvh - 220px);z-index:2200;display:flex;flex-direction:column;border:1px solid #d6dee6;border-radius:15px;background:#f9fbfd;color:#26364a;box-shadow:0 15px 50px #20334924;pointer-events:auto;font:13px/1.6 system-ui;overflow:hidden}.canvas-layout-panel header{display:flex;align-items:center;gap:8px;padding:15px 16px 9px}.canvas-layout-panel h2{font:600 14px/1.5 system-ui;letter-spacing:-.1px;margin:0}.canvas-layout-panel header>button{margin-left:auto;width:26px;height:26px;border:0;background:transparent;color:#788a9f;font:21px/1 system-ui;cursor:pointer}.workflow-info{color:#9ba7b5;font:12px system-ui;cursor:help}.canvas-layout-scroll{overflow:auto;min-height:0;padding:4px 16px 16px;overscroll-behavior:contain;scrollbar-width:thin}.canvas-layout-panel small{font:11px/1.5 system-ui;color:#8593a4}.workflow-selection{display:flex;align-items:center;justify-content:space-between;margin:12px 0 8px;color:#8292a6}.workflow-selection>span{cursor:help}.canvas-layout-panel .workflow-primary{width:100%;border:0;border-radius:9px;background:#2d4462;color:#fff;padding:9px 12px;font:550 12px/1.5 system-ui;cursor:pointer}.canvas-layout-panel [data-workflow-select-playbook]{margin-top:16px}.canvas-layout-panel button:disabled{opacity:.45;cursor:default}.canvas-layout-panel figure{margin:12px 0}.canvas-layout-panel figure img{width:100%;height:auto;border-radius:9px}.canvas-layout-panel p{font:12px/1.6 system-ui;margin:8px 0 0}.canvas-layout-panel .error{color:#995441}.canvas-layout-panel :focus-visible{outline:2px solid #6d94bd;outline-offset:2px}.workflow-playbook-plan{padding-top:14px}\n</style>");
  }
  /// <summary>
  /// Runs only on the first render, because the element reference in _host is set only after
  /// rendering.
  /// </summary>
  protected override async Task OnAfterRenderAsync(bool first) {
    if (!first || _disposed) return;
    var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/workflow-style-popover.mjs");
    // _disposed is checked again because disposal may happen while the import is pending. In that
    // case DisposeAsync has already run without seeing this module, so it is disposed here.
    _module = module; if (_disposed) { await module.DisposeAsync(); return; }
    _self = DotNetObjectReference.Create(this); await module.InvokeVoidAsync("attach", _host, _self);
  }
  /// <summary>
  /// Called from script. It becomes a no-op once the component is disposed.
  /// </summary>
  [JSInvokable] public Task CloseWorkflowPopover() => _disposed ? Task.CompletedTask : OnClose.InvokeAsync();
  /// <summary>
  /// Picks Korean when the language code starts with "ko", ignoring case. For example, "ko-KR"
  /// gives Korean and "en-US" gives English.
  /// </summary>
  private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;
  protected override void OnInitialized() {
    // On an InvalidOperationException the message becomes the scope error. _selection then stays
    // empty, and if the business call threw, the selection call never ran.
    try { _businessRoot = Map.ResolveCanvasWorkflowBusiness(References); _selection = Map.ResolveCanvasWorkflowRebuildSelection(References); }
    catch (InvalidOperationException ex) { _scopeError = ex.Message; }
    // Each selected id is cloned, non-NodeModel results are dropped, and the first non-null
    // placement wins. If none is found, the default style stays.
    var p = _selection.Select(Map.GetNodeClone).OfType<NodeModel>()
      .Select(CanvasLayoutTemplates.ReadPlacement).FirstOrDefault(p => p is not null);
    if (p is not null) _template = CanvasWorkflowStyles.FromLegacy(p.TemplateId);
    // Both subscriptions are removed in DisposeAsync.
    Map.CanvasEditPermissionChanged += PermissionChanged;
    Map.KnowledgeSelectionChanged += SelectionChanged;
  }
  private void TemplateChanged(string id) {
    // Clicking the active style again returns here, so the current preview is kept.
    if (_template == id) return;
    _template = id; _preview = null; _error = _result = "";
    // The playbook style has no layout preview. Other styles preview immediately, but only when
    // there is something selected.
    if (id != "workflow-playbook" && _selection.Length > 0) Preview();
  }
  private void Preview() {
    // State is cleared before the attempt so a failed preview leaves no stale image. Only the two
    // listed exception types are shown to the user, and any other exception propagates.
    _preview = null; _error = _result = "";
    try { _preview = Map.PrepareCanvasTemplateLayout(_template, _selection, "open"); }
    catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { _error = ex.Message; }
  }
  private async Task Apply() {
    try {
      // The null-forgiving operator relies on the Rebuild button being rendered only while
      // _preview is set. The preview is cleared before the await, so the re-render Blazor performs
      // when the handler first yields already hides the image and the button.
      var count = Map.ApplyCanvasTemplateLayout(_preview!.Token); _preview = null;
      await Map.WaitForCanvasTemplateLayoutSyncAsync();
      _result = T($"Rebuilt using {count} existing items. Completed work is kept.", $"기존 업무 {count}개로 재구성했습니다. 완료한 작업은 유지됩니다.");
    }
    catch (Exception ex) when (ex is InvalidOperationException or ArgumentException) { _error = ex.Message; _preview = null; }
  }
  /// <summary>
  /// The panel is closed before the knowledge browser opens on the "playbook" section.
  /// </summary>
  private async Task ChooseCases() { await OnClose.InvokeAsync(); Map.OpenKnowledgeBrowser("playbook"); }
  private Task Key(KeyboardEventArgs e) => e.Key == "Escape" ? OnClose.InvokeAsync() : Task.CompletedTask;
  /// <summary>
  /// With no areas the plain canvas diagram is drawn. Otherwise the business spatial diagram also
  /// receives the areas. In both cases the protected ids are passed as a set.
  /// </summary>
  private static string PreviewImage(CanvasTemplateLayoutPreview p)
    => p.Areas.Length == 0 ? CanvasLayoutDiagram.Image(p.After, p.Links, p.Titles, p.ProtectedIds.ToHashSet())
      : BusinessSpatialDiagram.Image(p.After, p.Areas, p.Links, p.Titles, p.ProtectedIds.ToHashSet());
  /// <summary>
  /// Service events may fire outside the renderer's context, so InvokeAsync marshals the update. A
  /// permission change discards the preview and messages, which forces a fresh preview.
  /// </summary>
  private void PermissionChanged() { if (!_disposed) InvokeAsync(() => { _preview = null; _error = _result = ""; StateHasChanged(); }); }
  /// <summary>
  /// Only re-renders, so the playbook branch and the selected-case count reflect the new knowledge
  /// selection.
  /// </summary>
  private void SelectionChanged() { if (!_disposed) InvokeAsync(StateHasChanged); }
  public async ValueTask DisposeAsync() {
    // The flag is set first so callbacks already in flight stop touching state.
    _disposed = true; Map.CanvasEditPermissionChanged -= PermissionChanged; Map.KnowledgeSelectionChanged -= SelectionChanged;
    if (_module is not null) {
      // A JSException during detach or module disposal is swallowed so disposal still reaches
      // _self.
      try { await _module.InvokeVoidAsync("detach", _host); await _module.DisposeAsync(); }
      catch (JSException) { }
    }
    _self?.Dispose();
  }
}
