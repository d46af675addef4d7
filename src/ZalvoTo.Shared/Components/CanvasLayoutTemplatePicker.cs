/*
 * Renders one toggle button per workflow style, leaving out "workflow-playbook" unless
 * AllowPlaybook is set. The button whose id equals Value is marked pressed. Clicking a button only
 * raises ValueChanged with that style's id and never changes Value itself, so the parent keeps the
 * selection. CanvasLayoutPanel does this through TemplateChanged.
 */
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.Layout;
using Microsoft.AspNetCore.Components;

namespace ZalvoTo.Shared.Components;

public class CanvasLayoutTemplatePicker : ComponentBase
{
  /// <summary>
  /// Compared with each style id to set aria-pressed. If no style matches, no button appears
  /// pressed.
  /// </summary>
  [Parameter] public string Value { get; set; } = "workflow-company";
  [Parameter] public EventCallback<string> ValueChanged { get; set; }
  /// <summary>
  /// Applies to every button at once.
  /// </summary>
  [Parameter] public bool Disabled { get; set; }
  [Parameter] public bool AllowPlaybook { get; set; }
  protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
    __builder.OpenElement(0, "div"); __builder.AddAttribute(1, "class", "canvas-layout-picker"); __builder.AddAttribute(2, "data-canvas-layout-picker", "true"); __builder.AddAttribute(3, "role", "group"); __builder.AddAttribute(4, "aria-label", "Workflow Style");
// The filter keeps every style when AllowPlaybook is true. When it is false, only the style with
// id "workflow-playbook" is dropped.
foreach (var template in CanvasWorkflowStyles.All.Where(t => AllowPlaybook || t.Id != "workflow-playbook")) {
    // Ids other than "workflow-playbook" and "workflow-company" fall through to the Free symbol
    // and label. Each click lambda captures its own iteration's template, so every button reports
    // its own id. The title holds the English or Korean description, chosen by T.
    __builder.OpenElement(5, "button"); __builder.AddAttribute(6, "type", "button"); __builder.AddAttribute(7, "data-canvas-layout-template", template.Id); __builder.AddAttribute(8, "aria-pressed", Value == template.Id ? "true" : "false"); __builder.AddAttribute(9, "title", T(template.Description, template.KoreanDescription)); __builder.AddAttribute(10, "disabled", Disabled); __builder.AddAttribute(11, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ValueChanged.InvokeAsync(template.Id))); __builder.OpenElement(12, "span"); __builder.AddAttribute(13, "class", "workflow-style-symbol"); __builder.AddAttribute(14, "aria-hidden", "true"); __builder.AddContent(15, template.Id == "workflow-playbook" ? "▤ + ▤" : template.Id == "workflow-company" ? "☷ →" : "◇ ⤴"); __builder.CloseElement(); __builder.AddMarkupContent(16, "\n            "); __builder.OpenElement(17, "strong"); __builder.AddContent(18, template.Id == "workflow-playbook" ? "Playbook" : template.Id == "workflow-company" ? T("Team", "팀별") : T("Free", "자유형")); __builder.CloseElement(); __builder.CloseElement(); }
    __builder.CloseElement(); __builder.AddMarkupContent(19, "\n"); __builder.AddMarkupContent(20, "<style>\n.canvas-layout-picker{display:flex;gap:8px;margin:0}.canvas-layout-picker button{flex:1;display:flex!important;flex-direction:column;align-items:center;justify-content:center;gap:9px;padding:14px 9px!important;border:1px solid #d9e0e7!important;border-radius:11px!important;background:#fff!important;color:#617185!important;min-width:0;margin:0!important;text-align:center;cursor:pointer}.canvas-layout-picker button[aria-pressed=true]{border-color:#7797b7!important;background:#edf3f9!important;color:#284967!important;box-shadow:inset 0 0 0 1px #7797b733}.canvas-layout-picker .workflow-style-symbol{font:21px/1.2 system-ui;font-weight:300;letter-spacing:1px}.canvas-layout-picker strong{font:550 12px/1.4 system-ui}.canvas-layout-picker button:focus-visible{outline:2px solid #6b96bf;outline-offset:2px}.canvas-layout-picker button:disabled{opacity:.5}\n</style>");
  }
  /// <summary>
  /// Uses the same rule as the panel, where a language code starting with "ko", ignoring case,
  /// selects the Korean text.
  /// </summary>
  private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;
  [Inject] private AppLanguageService Language { get; set; } = null!;
}
