/*
 * Draws an overlay of saved AI business-flow cards on the canvas, grouped by root, with team
 * headings, card-size buttons and one modal dialog that shows a team, a sizing choice or a record.
 * Map service events call Changed, which starts at most one Refresh loop at a time. Each pass
 * waits 160 ms, asks the JS module for a render epoch, reads a new snapshot and drops any dialog
 * state that no longer matches its board and epoch, then re-renders. After each render,
 * OnAfterRenderAsync publishes a new snapshot once and tells the module whether the dialog should
 * be open. The module is imported and mounted on the first render, and the id that mount returns
 * is passed to every later module call.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Blazor component written directly as a render tree. It implements IAsyncDisposable so it can
/// unsubscribe from map events and unmount the JS module when it is removed.
/// </summary>
public class CanvasAiLayer : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AppLanguageService Language { get; set; } = default!;
    /// <summary>
    /// Supplies snapshots, record details, team headings and change events, and performs resizing
    /// and navigation.
    /// </summary>
    [Inject] private MindMapStateService Map { get; set; } = default!;

    /// <summary>
    /// Captured from the host div and passed to the module's mount call.
    /// </summary>
    private ElementReference _host;
    /// <summary>
    /// The dialog element, passed to the module's dialog and disposeDialog calls, which open and
    /// close it natively.
    /// </summary>
    private ElementReference _dialog;
    /// <summary>
    /// Stays null until the first render has imported the module. Changed, Inspect, ZoomTeam and
    /// the toggles do no JS work while it is null.
    /// </summary>
    private IJSObjectReference? _module;
    /// <summary>
    /// Handed to JS with mount and dialog so the module can call OnCanvasPresentationReady and
    /// CloseResultInbox. It is disposed last in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<CanvasAiLayer>? _self;
    /// <summary>
    /// Keyed by item id. BuildRenderTree puts a heading button above any card whose id has an
    /// entry. The map is replaced on every Refresh pass.
    /// </summary>
    private Dictionary<string, CanvasCompanyTeamView> _teamHeadings = new();
    /// <summary>
    /// Stays null until the first Refresh pass. While null, the render tree draws no groups.
    /// </summary>
    private CanvasTaskActivitySnapshot? _snapshot;
    /// <summary>
    /// Record shown in the dialog body. It is set only by Inspect and cleared whenever the board,
    /// epoch or settled state changes.
    /// </summary>
    private CanvasAiLayerDetail? _detail;
    /// <summary>
    /// Team shown in the dialog. Each Refresh re-matches it by anchor and key, so it always refers
    /// to the current heading object.
    /// </summary>
    private CanvasCompanyTeamView? _team;
    /// <summary>
    /// Card whose size is being chosen. _sizeEpoch and _sizeBoard hold the snapshot it came from.
    /// </summary>
    private CanvasTaskActivityItem? _sizing;
    /// <summary>
    /// The board and epoch are captured when sizing opens. ApplySize resizes against those values,
    /// and Refresh closes sizing when the live snapshot no longer matches them.
    /// </summary>
    private long _sizeEpoch;
    private string _sizeBoard = "";
    /// <summary>
    /// Sanitized message from a failed resize, shown in the sizing dialog. An empty string means no
    /// error.
    /// </summary>
    private string _sizeError = "";
    private bool _showReferences;
    /// <summary>
    /// Controls whether the overlay is shown. It resets to false whenever a settled snapshot
    /// arrives for a different board.
    /// </summary>
    private bool _showPreviousBusinessFlow;
    /// <summary>
    /// Board id for which visibility was last reset. It is compared case-insensitively.
    /// </summary>
    private string _visibilityBoardId = "";
    /// <summary>
    /// Incremented before each publish call, so every published snapshot carries a higher number
    /// than the one before.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Cancelled on dispose. This ends a pending Task.Delay in Refresh with
    /// OperationCanceledException, which Refresh catches.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Handle returned by mount. It stays empty until mounting finishes, and
    /// TogglePreviousBusinessFlow skips setVisible while it is empty.
    /// </summary>
    private string _id = "";
    /// <summary>
    /// Value returned by capture in the latest Refresh pass. It is sent with the next publish call.
    /// </summary>
    private double _renderEpoch;
    private bool _disposed;
    /// <summary>
    /// Set by Changed and cleared at the start of each Refresh pass. An event that arrives during a
    /// pass causes one more pass.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// True while a Refresh loop is running, so Changed never starts a second loop.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set when Refresh stores a new snapshot and cleared when OnAfterRenderAsync publishes it, so
    /// each snapshot is sent once.
    /// </summary>
    private bool _publish;

    /// <summary>
    /// Emitted as raw markup at the end of every render. It only places cards, ports, headings and
    /// the dialog on the canvas; card visuals come from the shared ps-object classes. Both the host
    /// and each node also start with an inline visibility:hidden.
    /// </summary>
    private const string LayerStyle =
        "<style data-canvas-ai-layer-style=\"true\">\n"
        + ".canvas-ai-layer{position:absolute;inset:0;z-index:2;pointer-events:none;overflow:clip;overflow-anchor:none;contain:layout style}\n"
        + ".canvas-ai-layer[hidden]{display:none!important}\n"
        + ".ai-layer-group{position:absolute;left:0;top:0;transform-origin:0 0;pointer-events:none}\n"
        + ".ai-layer-node{position:absolute;box-sizing:border-box;pointer-events:none}\n"
        + ".ai-layer-detail-notice{position:absolute;left:68px;top:12px;max-width:620px;padding:8px 12px;background:#fff8e8;color:#765924;border:1px solid #e4d4a5;border-radius:8px;font:12px/1.6 system-ui;pointer-events:auto}\n"
        + ".canvas-ai-layer [data-task-detail] .ps-object[data-workflow-label]{padding:14px 16px 14px 38px}\n"
        + ".canvas-ai-layer [data-task-detail] .ps-object[data-workflow-label]>strong{font-size:15px;line-height:20.25px;font-weight:450}\n"
        + ".canvas-ai-layer [data-task-detail] .ps-object[data-workflow-label]>small{font-size:10px;line-height:15px;margin-top:9px}\n"
        + ".canvas-ai-layer [data-task-detail] .ps-object-activity,.canvas-ai-layer [data-task-detail] .ps-work-clock{display:none}\n"
        + ".ai-layer-flow-controls{position:absolute;left:12px;bottom:12px;max-width:calc(100% - 24px);padding:8px 12px;border:1px solid #889ca6;border-radius:7px;background:#f7fafb;color:#263e47;font:14px/20px system-ui;pointer-events:auto;cursor:pointer;text-align:left;overflow-wrap:anywhere}\n"
        + ".ai-layer-flow-controls:focus-visible{outline:2px solid #365c6b;outline-offset:3px}\n"
        + ".ai-layer-node[data-canvas-flow-root] .ps-object[data-workflow-label]{padding-bottom:60px}\n"
        + "/* Geometry, typography, colors and motion now come from the actual Task renderer.\n"
        + "   Only Canvas positioning, its Flow port and the managed hit target live here. */\n"
        + ".ai-layer-node{left:0;top:0;transform-origin:0 0;visibility:hidden}\n"
        + ".canvas-ai-layer .ps-object{pointer-events:auto;border:0;border-radius:0;background:transparent;cursor:pointer;transform:none;color:var(--ps-text)}\n"
        + ".canvas-ai-layer .ps-object:disabled{opacity:1;cursor:default}\n"
        + ".canvas-ai-layer .ps-object:focus-visible{outline:2px solid var(--ps-accent);outline-offset:3px}\n"
        + ".canvas-ai-layer .ps-object:hover .ps-object-icon{color:var(--ps-accent);filter:none}\n"
        + ".canvas-ai-layer .ps-object[data-workflow-label]{padding:14px 16px 14px 38px}\n"
        + ".canvas-ai-layer .ps-object>.ps-object-icon{left:13px;top:15px}\n"
        + ".canvas-ai-layer .ps-object[data-workflow-label]>strong{font-size:18px;font-weight:500;line-height:24px}\n"
        + ".canvas-ai-layer .ps-object[data-workflow-label]>small{margin-top:5px;font-size:11px;line-height:16px;visibility:visible!important}\n"
        + ".canvas-ai-layer .ps-object[data-workflow-label]>.ps-object-activity{margin-top:6px;font-size:14px;line-height:21px;letter-spacing:0;color:var(--ps-text)}\n"
        + ".canvas-ai-layer .ps-object[data-density=overview]>.ps-object-activity{visibility:visible}\n"
        + ".canvas-ai-layer .ps-object[data-has-task=true]>small{color:var(--ps-accent);font-weight:600}\n"
        + ".ai-layer-card-size{position:absolute;right:3px;bottom:3px;z-index:3;border:1px solid var(--ps-line);border-radius:3px;background:var(--ps-node);color:var(--ps-text);font:12px/16px system-ui;pointer-events:auto;cursor:nwse-resize;opacity:0;padding:1px 4px}\n"
        + ".ai-layer-node:hover>.ai-layer-card-size,.ai-layer-node:focus-within>.ai-layer-card-size,.ai-layer-card-size:focus-visible{opacity:1}\n"
        + ".ai-layer-team-heading{position:absolute;left:0;bottom:calc(100% + 12px);display:flex;flex-direction:column;gap:4px;text-align:left;min-width:300px;max-width:600px;background:transparent;border:0;color:var(--ps-text);pointer-events:auto;cursor:pointer;padding:0}.ai-layer-team-heading strong{font:600 18px/24px system-ui}.ai-layer-team-heading small{font:11px/16px system-ui;white-space:nowrap}.ai-layer-team-heading:focus-visible{outline:2px solid var(--ps-accent)}\n"
        + ".ai-layer-flow-port{position:absolute;right:0;top:50%;transform:translateY(-50%);padding:3px 6px;color:var(--ps-text);background:var(--ps-node);font:600 9px/13px system-ui;pointer-events:none}\n"
        + ".ai-layer-flow-port i{position:absolute;right:-3px;top:50%;width:6px;height:6px;transform:translateY(-50%);border-radius:50%;background:var(--ps-accent)}\n"
        + "@media(prefers-reduced-motion:reduce){.canvas-ai-layer *{animation:none!important;transition:none!important}}\n"
        + ".ai-layer-control{display:flex;align-items:center;gap:6px;font:12px system-ui}.ai-layer-control>span{opacity:.65}.ai-layer-control label{display:flex;gap:5px;align-items:center}\n"
        + ".ai-layer-dialog{width:min(860px,90vw);max-height:82vh;border:1px solid #526173;border-radius:16px;background:#f7fbff;color:#273342;padding:22px;box-shadow:0 24px 80px #0008}.ai-layer-dialog::backdrop{background:#0007}\n"
        + ".ai-layer-dialog header,.ai-layer-dialog footer{display:flex;justify-content:space-between;align-items:center;gap:12px}.ai-layer-dialog h2{font:600 21px system-ui}.ai-layer-dialog button{padding:8px 14px;border:1px solid #64748b;border-radius:7px;background:#dfe8f2;color:#273342;cursor:pointer}\n"
        + ".ai-layer-detail{overflow:auto;max-height:58vh;padding:12px 0;font:15px/1.7 system-ui;white-space:normal;overflow-wrap:anywhere}\n"
        + "</style>";

    /// <summary>
    /// True only for a settled snapshot with at least one non-empty group. It gates both the
    /// show-previous checkbox and its change handler.
    /// </summary>
    private bool HasPreviousBusinessFlow =>
        _snapshot?.Settled == true
        && _snapshot.Groups.Any(g => g.Items.Length != 0);

    /// <summary>
    /// Uses an ordinal prefix test on the current language code. For example, "ko-KR" returns the
    /// Korean text, and "en-US" or any other code returns the English text.
    /// </summary>
    private string T(string en, string ko)
    {
        return Language.CurrentCode.StartsWith("ko", StringComparison.Ordinal) ? ko : en;
    }

    /// <summary>
    /// Maps status codes to localized labels. "draft" maps to an empty string, "waiting-user" and
    /// "waiting-decision" share a label, and any unknown code is shown as it is (for example,
    /// "custom" → "custom").
    /// </summary>
    private string Label(string s)
    {
        return s switch
        {
            "draft" => "",
            "recorded" => T("Reference", "참고자료"),
            "completed" => T("Completed", "완료"),
            "planning" => T("Designing business", "사업 설계 중"),
            "running" => T("Working", "진행 중"),
            "not-run" or "planned" or "queued" => T("Ready", "실행 준비"),
            "failed" => T("Failed · inspect", "실패 · 확인 필요"),
            "partial" => T("Partly completed", "일부 완료"),
            "waiting-recovery" => T("Recovery review", "복구 확인 필요"),
            "stopping" => T("Stopping", "중지 처리 중"),
            "waiting-decision" => T("Your decision", "판단 필요"),
            "waiting-event" => T("Waiting for an event", "결과 도착 대기"),
            "timed-out" => T("Request timed out", "응답 시간 초과"),
            "cancelled" => T("Stopped", "중단됨"),
            "paused" => T("Paused", "중단"),
            "waiting-user" => T("Your decision", "판단 필요"),
            _ => s
        };
    }

    /// <summary>
    /// Builds inline positioning from the item's geometry. Y is negated, so an item at Y=40 renders
    /// at top:-40px. Invariant formatting keeps '.' as the decimal point, so X=12.5 gives
    /// left:12.5px under every culture.
    /// </summary>
    private static string Style(CanvasTaskActivityItem i)
    {
        return FormattableString.Invariant($"left:{i.X}px;top:{-i.Y}px;width:{i.Width}px;height:{i.Height}px;");
    }

    /// <summary>
    /// Builds the host layer with its groups and cards, the section content for the controls, the
    /// dialog and the style block, in that order. Sequence numbers are fixed per source position so
    /// the diff can match frames. 58–88 are used inside RenderControls.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "data-canvas-ai-layer-host", "true");
        builder.AddAttribute(2, "class", "canvas-ai-layer");
        builder.AddAttribute(3, "style", "visibility:hidden");
        // Blazor omits a boolean attribute whose value is false. The layer therefore carries
        // hidden until the user turns the previous flow on.
        builder.AddAttribute(4, "hidden", !_showPreviousBusinessFlow);
        // Captures the host reference used by mount on the first render.
        builder.AddElementReferenceCapture(5, reference => _host = reference);
        builder.AddMarkupContent(
            6,
            "<div data-ai-task-detail-host=\"true\"></div>\n    <span data-ai-task-detail-notice=\"true\" role=\"status\" hidden class=\"ai-layer-detail-notice\"></span>"
        );
        // When no snapshot exists yet, the loop runs over an empty array, so only the host, the
        // controls, the dialog and the style are rendered.
        foreach (var group in _snapshot?.Groups ?? Array.Empty<CanvasTaskActivityGroup>())
        {
            builder.OpenElement(7, "section");
            builder.AddAttribute(8, "data-ai-group", group.RootId);
            builder.AddAttribute(9, "class", "ai-layer-group");
            // Keys sections by root id so a refresh reuses each group's DOM by identity rather
            // than by position. Root ids must be unique among the sections.
            builder.SetKey(group.RootId);
            foreach (var item in group.Items)
            {
                // Only ids that parse as a Guid can be marked as information nodes. Any other id
                // renders without the flag.
                var information = Guid.TryParse(item.Id, out var nodeId) && Map.IsCanvasInformationNode(nodeId);
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "data-ai-node", item.Id);
                // A null value drops the attribute, so only flow-root nodes carry
                // data-canvas-flow-root.
                builder.AddAttribute(12, "data-canvas-flow-root", item.Kind == "flow-root" ? item.Id : null);
                builder.AddAttribute(13, "data-information-node", information ? "true" : null);
                builder.AddAttribute(14, "data-status", item.Status);
                builder.AddAttribute(15, "class", "ai-layer-node");
                builder.AddAttribute(16, "style", "visibility:hidden");
                // Keys nodes by item id within their section. Ids must be unique inside one group.
                builder.SetKey(item.Id);
                // The team heading is emitted inside the node, before the card button. The
                // stylesheet lifts it above the card with bottom:calc(100% + 12px).
                if (_teamHeadings.TryGetValue(item.Id, out var team))
                {
                    builder.OpenElement(17, "button");
                    builder.AddAttribute(18, "type", "button");
                    builder.AddAttribute(19, "class", "ai-layer-team-heading");
                    builder.AddAttribute(20, "data-company-team", team.Key);
                    // The lambda captures this iteration's team. Stopping propagation keeps the
                    // click from reaching elements beneath the heading.
                    builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InspectTeam(team)));
                    builder.AddEventStopPropagationAttribute(22, "onclick", true);
                    builder.OpenElement(23, "strong");
                    builder.AddContent(24, TeamTitle(team));
                    builder.CloseElement();
                    builder.OpenElement(25, "small");
                    builder.AddContent(26, TeamStatus(team));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "type", "button");
                builder.AddAttribute(29, "class", "ps-object");
                builder.AddAttribute(30, "data-workflow-label", "true");
                // Joins the title with the status label. For a draft item the label is empty, so
                // the name ends in a bare dash.
                builder.AddAttribute(31, "aria-label", item.Title + " — " + Label(item.Status));
                // Cards in draft groups are disabled, so Inspect is never reached for them.
                builder.AddAttribute(32, "disabled", group.Draft);
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Inspect(item.Id)));
                builder.CloseElement();
                // Draft groups get no size button. SizeCard also rejects items marked Draft.
                if (!group.Draft)
                {
                    builder.OpenElement(34, "button");
                    builder.AddAttribute(35, "type", "button");
                    builder.AddAttribute(36, "class", "ai-layer-card-size");
                    builder.AddAttribute(37, "data-ai-card-size", item.Id);
                    builder.AddAttribute(38, "title", T("Card size", "노드 크기"));
                    builder.AddAttribute(39, "aria-label", T("Card size: ", "노드 크기: ") + item.Title);
                    builder.AddEventStopPropagationAttribute(40, "onclick", true);
                    builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SizeCard(item)));
                    builder.AddMarkupContent(42, "↔");
                    builder.CloseElement();
                }
                // Flow-root cards also get an output port badge and a run/results button. That
                // button goes through Inspect, which sends non-draft flow roots to the business
                // controls instead of the dialog.
                if (item.Kind == "flow-root")
                {
                    builder.AddMarkupContent(
                        43,
                        "<span class=\"ai-layer-flow-port\" data-flow-output=\"result\" aria-label=\"Flow to Canvas work\">Flow<i aria-hidden=\"true\"></i></span>\n                        "
                    );
                    builder.OpenElement(44, "button");
                    builder.AddAttribute(45, "type", "button");
                    builder.AddAttribute(46, "class", "ai-layer-flow-controls");
                    builder.AddAttribute(47, "data-canvas-flow-controls", item.Id);
                    builder.AddAttribute(48, "disabled", group.Draft);
                    builder.AddEventStopPropagationAttribute(49, "onclick", true);
                    builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Inspect(item.Id)));
                    builder.AddContent(51, T("Run / results", "실행·결과"));
                    builder.AddMarkupContent(52, " · ");
                    builder.AddContent(53, Label(item.Status));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n");
        // Projects RenderControls into the outlet with this section name elsewhere on the page, so
        // the checkboxes live outside the overlay.
        builder.OpenComponent<SectionContent>(55);
        builder.AddComponentParameter(56, "SectionName", "vellelin-ai-layer-controls");
        builder.AddComponentParameter(57, "ChildContent", (RenderFragment)RenderControls);
        builder.CloseComponent();
        builder.AddMarkupContent(89, "\n");
        // One dialog serves team, sizing and detail views. Its native open/close state is set by
        // the module's dialog call after each render, not by this markup.
        builder.OpenElement(90, "dialog");
        builder.AddAttribute(91, "class", "ai-layer-dialog");
        builder.AddAttribute(92, "data-ai-layer-dialog", "true");
        builder.AddAttribute(93, "data-disable-mindcanvas-hotkeys", "true");
        // Keyboard, wheel and click events inside the dialog stop here, so canvas handlers beneath
        // it never see them.
        builder.AddEventStopPropagationAttribute(94, "onkeydown", true);
        builder.AddEventStopPropagationAttribute(95, "onwheel", true);
        builder.AddEventStopPropagationAttribute(96, "onclick", true);
        // Both the native close event and Escape (cancel) clear the dialog state, so the next
        // render reports it closed.
        builder.AddAttribute(97, "onclose", EventCallback.Factory.Create<EventArgs>(this, Close));
        builder.AddAttribute(98, "oncancel", EventCallback.Factory.Create<EventArgs>(this, Close));
        builder.AddElementReferenceCapture(99, reference => _dialog = reference);
        builder.OpenElement(100, "header");
        builder.OpenElement(101, "h2");
        // The title comes from the team first, then the sizing card, then the record.
        builder.AddContent(102, _team?.Title ?? _sizing?.Title ?? _detail?.Title);
        builder.CloseElement();
        builder.OpenElement(103, "button");
        builder.AddAttribute(104, "type", "button");
        builder.AddAttribute(105, "data-result-dialog-close", "true");
        builder.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(107, "×");
        builder.CloseElement();
        builder.CloseElement();
        // Local copy so every lambda and loop below sees the same team.
        var openTeam = _team;
        if (openTeam is not null)
        {
            builder.OpenElement(108, "p");
            builder.AddAttribute(109, "data-company-purpose", "true");
            builder.AddContent(110, openTeam.Purpose);
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n        ");
            builder.OpenElement(112, "p");
            builder.AddContent(113, TeamStatus(openTeam));
            builder.CloseElement();
            builder.AddMarkupContent(114, "\n        ");
            builder.OpenElement(115, "button");
            builder.AddAttribute(116, "type", "button");
            builder.AddAttribute(117, "data-company-zoom", "true");
            builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ZoomTeam));
            builder.AddContent(119, T("Zoom into this team", "이 팀 확대해서 보기"));
            builder.CloseElement();
            builder.AddMarkupContent(120, "\n        ");
            builder.OpenElement(121, "p");
            builder.AddContent(122, T("Original tasks, results and project references remain with this team.", "이 팀의 원래 업무·결과·프로젝트 참조를 이어서 사용합니다."));
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n        ");
            builder.OpenElement(124, "ul");
            foreach (var taskId in openTeam.Tasks)
            {
                builder.OpenElement(125, "li");
                builder.OpenElement(126, "button");
                builder.AddAttribute(127, "type", "button");
                builder.AddAttribute(128, "data-company-open-task", taskId);
                builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTeamTask(taskId)));
                // Shows the node's prompt. If the node no longer exists, AddContent receives null
                // and renders nothing.
                builder.AddContent(130, Map.GetNodeClone(taskId)?.Prompt);
                builder.AddMarkupContent(131, " · ");
                // A task id listed in CompletedResults is labelled as a result. Any other id is
                // labelled as a task.
                builder.AddContent(132, openTeam.CompletedResults.Contains(taskId) ? T("Result", "완료 결과") : T("Task", "업무"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(133, "\n        ");
            builder.OpenElement(134, "small");
            builder.AddContent(135, T("Code projects", "코드 프로젝트"));
            builder.AddMarkupContent(136, " · ");
            builder.AddContent(137, openTeam.CodeProjects.Length);
            builder.CloseElement();
        }
        // Sizing view. Each option calls ApplySize with its mode string, and the dialog stays open
        // only if the resize throws InvalidOperationException.
        if (_sizing is not null)
        {
            builder.OpenElement(138, "p");
            builder.AddContent(139, T("Change this original card's display size. Its content, work and dependencies stay intact.", "이 노드의 표시 크기만 조절합니다. 내용·업무·선행 관계는 그대로 유지됩니다."));
            builder.CloseElement();
            builder.AddMarkupContent(140, "\n        ");
            builder.OpenElement(141, "footer");
            builder.AddAttribute(142, "data-ai-card-size-options", "true");
            builder.OpenElement(143, "button");
            builder.AddAttribute(144, "type", "button");
            builder.AddAttribute(145, "data-card-size-option", "compact");
            builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplySize("compact")));
            builder.AddContent(147, T("Compact", "작게"));
            builder.CloseElement();
            builder.AddMarkupContent(148, "\n            ");
            builder.OpenElement(149, "button");
            builder.AddAttribute(150, "type", "button");
            builder.AddAttribute(151, "data-card-size-option", "fit");
            builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplySize("fit")));
            builder.AddContent(153, T("Fit content", "내용에 맞춤"));
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n            ");
            builder.OpenElement(155, "button");
            builder.AddAttribute(156, "type", "button");
            builder.AddAttribute(157, "data-card-size-option", "large");
            builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplySize("large")));
            builder.AddContent(159, T("Larger", "넓게"));
            builder.CloseElement();
            builder.CloseElement();
            if (_sizeError.Length > 0)
            {
                builder.OpenElement(160, "p");
                builder.AddAttribute(161, "role", "alert");
                builder.AddContent(162, _sizeError);
                builder.CloseElement();
            }
        }
        // Detail view. The record text goes through TaskMarkdownView, with a notice when the map
        // service marked it truncated.
        if (_detail is not null)
        {
            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "class", "ai-layer-detail");
            builder.OpenComponent<TaskMarkdownView>(165);
            builder.AddComponentParameter(166, "Text", _detail.Text);
            builder.CloseComponent();
            builder.CloseElement();
            if (_detail.Truncated)
            {
                builder.OpenElement(167, "p");
                builder.AddContent(168, T("Long record: showing a preview", "긴 기록의 일부를 표시합니다"));
                builder.CloseElement();
            }
            builder.OpenElement(169, "footer");
            if (_detail.Task)
            {
                builder.OpenElement(170, "button");
                builder.AddAttribute(171, "type", "button");
                builder.AddAttribute(172, "data-ai-open-task", "true");
                builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTask));
                builder.AddContent(174, T("Open Task", "업무 열기"));
                builder.CloseElement();
            }
            builder.OpenElement(175, "button");
            builder.AddAttribute(176, "type", "button");
            builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddContent(178, T("Back to business", "사업 화면으로"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(179, "\n\n");
        // Style markup is re-emitted with each render, after the dialog.
        builder.AddMarkupContent(180, LayerStyle);
    }

    /// <summary>
    /// Renders into the section outlet. The previous-flow checkbox appears only when a settled,
    /// non-empty flow exists, while the References checkbox is always present.
    /// </summary>
    private void RenderControls(RenderTreeBuilder builder)
    {
        if (HasPreviousBusinessFlow)
        {
            builder.OpenElement(58, "span");
            builder.AddAttribute(59, "class", "ai-layer-control");
            builder.OpenElement(60, "label");
            builder.AddAttribute(61, "title", T("Show or hide the saved AI business flow. Original records and results stay saved, and running Tasks continue.", "저장된 AI 사업 흐름을 화면에서 켜고 끕니다. 기록과 결과물은 보존되고 진행 중인 작업은 계속됩니다."));
            builder.OpenElement(62, "input");
            builder.AddAttribute(63, "type", "checkbox");
            builder.AddAttribute(64, "data-canvas-previous-business-flow", "true");
            builder.AddAttribute(65, "checked", _showPreviousBusinessFlow);
            builder.AddAttribute(66, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, TogglePreviousBusinessFlow));
            builder.CloseElement();
            builder.AddContent(67, T("Show previous business flow", "이전 사업 흐름 표시"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(68, "span");
        builder.AddAttribute(69, "class", "ai-layer-control");
        builder.OpenElement(70, "label");
        builder.AddAttribute(71, "title", T("Dashed source references are shown for the hovered/focused card, or all with this option. They do not order work.", "참고자료 연결은 노드에 마우스를 올리거나 선택하면 점선으로 표시됩니다. 체크하면 모두 표시합니다. 업무 순서는 바뀌지 않습니다."));
        builder.OpenElement(72, "input");
        builder.AddAttribute(73, "type", "checkbox");
        builder.AddAttribute(74, "data-canvas-reference-links", "true");
        builder.AddAttribute(75, "checked", _showReferences);
        builder.AddAttribute(76, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleReferences));
        builder.CloseElement();
        builder.AddContent(77, T("References", "참고 연결"));
        builder.CloseElement();
        builder.CloseElement();
        // Shows a status line only while the overlay is visible.
        if (_showPreviousBusinessFlow)
        {
            // LastOrDefault picks the last matching flow root in snapshot order across all groups.
            // For example, with a "failed" root in group 1 and a "planning" root in group 2, the
            // planning one is shown.
            var flow = _snapshot?.Groups
                .SelectMany(g => g.Items)
                .LastOrDefault(i =>
                    i.Kind == "flow-root"
                    && i.Status is "planning" or "failed" or "waiting-recovery" or "timed-out" or "cancelled");
            if (flow is not null)
            {
                builder.OpenElement(78, "span");
                builder.AddAttribute(79, "role", "status");
                builder.AddAttribute(80, "aria-live", "polite");
                builder.AddAttribute(81, "data-canvas-flow-status", flow.Status);
                builder.AddAttribute(82, "data-canvas-flow-status-root", flow.Id);
                builder.AddAttribute(83, "title", flow.Title + "\n" + flow.Text);
                builder.AddAttribute(84, "style", "display:block;max-width:min(520px,85vw);overflow:hidden;text-overflow:ellipsis;white-space:nowrap;font:12px/20px system-ui;");
                builder.OpenElement(85, "strong");
                builder.AddContent(86, Label(flow.Status));
                builder.CloseElement();
                builder.AddMarkupContent(87, " · ");
                // A planning flow shows its title, and every other status shows its text. The
                // tooltip always holds both.
                builder.AddContent(88, flow.Status == "planning" ? flow.Title : flow.Text);
                builder.CloseElement();
            }
        }
    }

    /// <summary>
    /// Changed returns early until the module is mounted, so events raised before the first render
    /// are ignored. Mounting then calls Changed once directly.
    /// </summary>
    protected override void OnInitialized()
    {
        Map.OnChange += Changed;
        Map.CanvasPlanningDraftChanged += Changed;
        Map.CanvasTaskRunsChanged += Changed;
    }

    /// <summary>
    /// Runs after every render: it mounts on the first one, publishes a pending snapshot, and then
    /// syncs the dialog's open state.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (_disposed)
            return;
        try
        {
            if (first)
            {
                _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/canvas-ai-layer.mjs");
                // Disposal can happen while the import is awaited. In that case the freshly
                // imported module is released and mounting is skipped.
                if (_disposed)
                {
                    await _module.DisposeAsync();
                    return;
                }
                _self = DotNetObjectReference.Create(this);
                // The returned id identifies this layer in every later module call. Changed is
                // then invoked so the first snapshot is read.
                _id = await _module.InvokeAsync<string>("mount", _host, _self);
                Changed();
            }
            // Clears the flag before awaiting, so a render that happens during the call does not
            // publish the same snapshot twice.
            if (_publish && _module is not null && _snapshot is not null)
            {
                _publish = false;
                await _module.InvokeVoidAsync("publish", _id, _renderEpoch, ++_sequence, _snapshot, _showPreviousBusinessFlow);
            }
            // The dialog counts as open if any of detail, sizing or team is set. Close clears all
            // three, so this call closes it on the next render.
            if (_module is not null)
                await _module.InvokeVoidAsync(
                    "dialog", _dialog, _self, _detail is not null || _sizing is not null || _team is not null
                );
        }
        catch (JSException) { }
    }

    /// <summary>
    /// Called by the module. The refresh is queued only when the epoch is finite and positive, the
    /// board id matches the current board in "D" format, and that board has finished loading. For
    /// example, an epoch of NaN or 0 is ignored.
    /// </summary>
    [JSInvokable]
    public Task OnCanvasPresentationReady(
        string boardId,
        double renderEpoch
    )
    {
        if (_disposed || !double.IsFinite(renderEpoch) || renderEpoch <= 0)
            return Task.CompletedTask;
        if (!string.Equals(Map.CurrentBoardId?.ToString("D"), boardId)
            || Map.CurrentBoardLoadTargetId != Map.CurrentBoardId)
            return Task.CompletedTask;
        // InvokeAsync moves the call onto the component's dispatcher, because the call arrives
        // from JS.
        return InvokeAsync(Changed);
    }

    /// <summary>
    /// Coalesces bursts of events. If three events arrive together, the first starts Refresh and
    /// the other two only set _dirty, so the loop runs one more pass.
    /// </summary>
    private void Changed()
    {
        if (_disposed || _module is null)
            return;
        _dirty = true;
        if (_refreshing)
            return;
        _refreshing = true;
        // Fire-and-forget on the dispatcher. Refresh's finally block resets _refreshing.
        _ = InvokeAsync(Refresh);
    }

    /// <summary>
    /// Each pass rebuilds the view from the map service. The loop ends when no new event arrived
    /// during the pass or the component was disposed.
    /// </summary>
    private async Task Refresh()
    {
        try
        {
            while (!_disposed && _dirty)
            {
                _dirty = false;
                // The 160 ms delay acts as a debounce. Cancellation on dispose throws, which ends
                // the loop through the catch below.
                await Task.Delay(160, _life.Token);
                // The capture result becomes _renderEpoch, which is sent with the next publish.
                double render = await _module!.InvokeAsync<double>("capture", _id);
                _renderEpoch = render;
                if (_disposed)
                    return;
                // The flag requests Korean text whenever the current language code starts with
                // "ko".
                var s = Map.ReadCanvasAiLayer(
                    Language.CurrentCode.StartsWith("ko", StringComparison.Ordinal)
                );
                // The overlay is hidden once per new settled board. Switching from board A to
                // board B hides it, and switching back to A hides it again, because only the last
                // board id is remembered.
                if (
                    s.Settled
                    && s.BoardId.Length > 0
                    && !string.Equals(_visibilityBoardId, s.BoardId, StringComparison.OrdinalIgnoreCase)
                )
                {
                    _visibilityBoardId = s.BoardId;
                    _showPreviousBusinessFlow = false;
                }
                // The record is dropped when the board or epoch changed, the snapshot is not
                // settled, or the map service can no longer read it.
                if (
                    _detail is not null
                    && (
                        _detail.BoardId != s.BoardId
                        || _detail.Epoch != s.Epoch
                        || !s.Settled
                        || Map.ReadCanvasAiLayerDetail(_detail.BoardId, _detail.Epoch, _detail.NodeId)
                            is null
                    )
                )
                    _detail = null;
                // Close clears all dialog state, so a change in board or epoch, an unsettled
                // snapshot, or a vanished card ends the sizing view.
                if (_sizing is not null
                    && (_sizeBoard != s.BoardId
                        || _sizeEpoch != s.Epoch
                        || !s.Settled
                        || !s.Groups.Any(g => g.Items.Any(i => i.Id == _sizing.Id))))
                    Close();
                // This compares against the previous snapshot, before it is replaced below, so any
                // board or epoch change closes the team view.
                if (_snapshot?.BoardId != s.BoardId || _snapshot?.Epoch != s.Epoch || !s.Settled)
                    _team = null;
                _teamHeadings = Map.ReadCanvasCompanyHeadings();
                // Re-matches the open team by anchor and key in the fresh headings. If it no
                // longer exists, the result is null and the team view closes.
                if (_team is not null)
                    _team = _teamHeadings.Values.FirstOrDefault(t =>
                        t.AnchorId == _team.AnchorId && t.Key == _team.Key);
                _snapshot = s;
                // Marks the new snapshot for OnAfterRenderAsync, which StateHasChanged triggers.
                _publish = true;
                StateHasChanged();
            }
        }
        catch (OperationCanceledException) { }
        catch (JSException) { }
        finally
        {
            // Reset even after an exception, so a later Changed can start a new loop.
            _refreshing = false;
        }
    }

    /// <summary>
    /// Routes a card click. Non-draft flow roots open business controls, and information nodes open
    /// the information view. Task records open through the module, and other records appear in this
    /// dialog. Ids that do not parse as a Guid are ignored.
    /// </summary>
    private async Task Inspect(string id)
    {
        if (
            !_showPreviousBusinessFlow
            || _snapshot is null
            || !Guid.TryParse(id, out var n)
            || _module is null
        )
            return;
        if (
            _snapshot.Groups.Any(g =>
                !g.Draft && g.Items.Any(i => i.Id == id && i.Kind == "flow-root")
            )
        )
        {
            Map.OpenCanvasBusinessControls(_snapshot.BoardId, _snapshot.Epoch, n);
            return;
        }
        // An information node also needs a readable detail, because this null check runs before
        // the information check.
        var d = Map.ReadCanvasAiLayerDetail(_snapshot.BoardId, _snapshot.Epoch, n);
        if (d is null)
            return;
        if (Map.IsCanvasInformationNode(n))
        {
            Map.OpenCanvasInformation(n);
            return;
        }
        if (d.Task)
        {
            // The record must still be readable for the board and epoch it came from before the
            // module is asked to open the task.
            if (
                Map.ReadCanvasAiLayerDetail(d.BoardId, d.Epoch, n) is not null
            )
                await _module.InvokeVoidAsync("openTask", _id, id);
            return;
        }
        if (
            Map.ReadCanvasAiLayerDetail(d.BoardId, d.Epoch, n)
            is not null
        )
            _detail = d;
    }

    /// <summary>
    /// Ignored unless the overlay is visible and settled. Detail and sizing are cleared so the
    /// dialog shows only the team.
    /// </summary>
    private void InspectTeam(CanvasCompanyTeamView team)
    {
        if (!_showPreviousBusinessFlow || _snapshot?.Settled != true)
            return;
        _detail = null;
        _sizing = null;
        _team = team;
    }

    /// <summary>
    /// The team is captured before Close clears it. The dialog is closed through the module right
    /// away, instead of waiting for the next render, and then every task id followed by every
    /// record id is sent to overview as a "D"-format string.
    /// </summary>
    private async Task ZoomTeam()
    {
        var team = _team;
        Close();
        if (team is null || _module is null)
            return;
        await _module.InvokeVoidAsync("dialog", _dialog, _self, false);
        await _module.InvokeAsync<bool>(
            "overview", _id,
            team.Tasks.Concat(team.Records).Select(id => id.ToString("D")).ToArray()
        );
    }

    /// <summary>
    /// Clears the team view and closes the dialog first, so Inspect can route the task as if its
    /// card had been clicked. Inspect still requires the overlay to be visible.
    /// </summary>
    private async Task OpenTeamTask(Guid id)
    {
        Close();
        if (_module is not null)
            await _module.InvokeVoidAsync("dialog", _dialog, _self, false);
        await Inspect(id.ToString("D"));
    }

    /// <summary>
    /// A team with an error gets a review title. A title that still equals its catalog area's
    /// English title is localized. Any other title is shown as it is.
    /// </summary>
    private string TeamTitle(CanvasCompanyTeamView team)
    {
        if (team.Error.Length > 0)
            return T("Team records need review", "팀 기록 확인 필요");
        var area = BusinessSpatialCatalog.Areas.FirstOrDefault(a => a.Id == team.Key);
        return area is not null && team.Title == area.Title
            ? T(area.Title, area.KoreanTitle)
            : team.Title;
    }

    /// <summary>
    /// Example: 2 agents, 1 running, 0 failed and cost 1.5 give "Active AI 2 · Running 1 · Failed 0
    /// · Cost $1.5". "0.####" drops trailing zeros and keeps at most four decimals, so 0.123456
    /// shows as $0.1235. A null cost shows "Not reported".
    /// </summary>
    private string TeamStatus(CanvasCompanyTeamView team)
    {
        return team.Error.Length == 0
            ? T($"Active AI {team.ActiveAgents} · Running {team.Running} · Failed {team.Failed} · Cost ",
                $"활동 AI {team.ActiveAgents} · 진행 {team.Running} · 실패 {team.Failed} · 비용 ")
                + (team.CostUsd is decimal cost
                    ? "$" + cost.ToString("0.####", CultureInfo.InvariantCulture)
                    : T("Not reported", "미확인"))
            : T("Open to inspect the saved record", "열어서 저장 기록 확인");
    }

    /// <summary>
    /// Ignored when there is nothing to show. Hiding the overlay closes any dialog, and the module
    /// is told the new visibility once mounting has returned an id.
    /// </summary>
    private async Task TogglePreviousBusinessFlow(ChangeEventArgs e)
    {
        if (_disposed || !HasPreviousBusinessFlow)
            return;
        // A checkbox change carries a bool, so only true turns the overlay on.
        _showPreviousBusinessFlow = e.Value is true;
        if (!_showPreviousBusinessFlow)
            Close();
        if (_module is not null && _id.Length > 0)
            await _module.InvokeVoidAsync("setVisible", _id, _showPreviousBusinessFlow);
    }

    /// <summary>
    /// Stores the checkbox state and forwards it to the module, which draws the reference links.
    /// </summary>
    private async Task ToggleReferences(ChangeEventArgs e)
    {
        _showReferences = e.Value is true;
        if (_module is not null)
            await _module.InvokeVoidAsync("setReferences", _id, _showReferences);
    }

    /// <summary>
    /// Allowed only while the overlay is visible and settled. It records the snapshot's board and
    /// epoch so a later board change can close this view.
    /// </summary>
    private void SizeCard(CanvasTaskActivityItem item)
    {
        if (!_showPreviousBusinessFlow || _snapshot?.Settled != true || item.Draft)
            return;
        _team = null;
        _detail = null;
        _sizing = item;
        _sizeBoard = _snapshot.BoardId;
        _sizeEpoch = _snapshot.Epoch;
        _sizeError = "";
    }

    /// <summary>
    /// Mode is "compact", "fit" or "large" from the sizing buttons. On success or cancellation the
    /// dialog closes. An InvalidOperationException keeps it open with a sanitized message, and any
    /// other exception propagates.
    /// </summary>
    private void ApplySize(string mode)
    {
        if (_sizing is null || !Guid.TryParse(_sizing.Id, out var id))
            return;
        try
        {
            Map.ResizeCanvasBusinessCard(_sizeBoard, _sizeEpoch, id, mode);
            Close();
        }
        catch (OperationCanceledException)
        {
            Close();
        }
        catch (InvalidOperationException exception)
        {
            _sizeError = TaskFailureAlertPolicy.SafeDetail(exception.Message);
        }
    }

    /// <summary>
    /// Clears only component state. The dialog element closes when the next render reports it
    /// closed, or earlier when a caller closes it through the module.
    /// </summary>
    private void Close()
    {
        _team = null;
        _detail = null;
        _sizing = null;
        _sizeError = "";
    }

    /// <summary>
    /// Called by the module to dismiss the dialog. It runs on the dispatcher and re-renders so the
    /// closed state reaches the module.
    /// </summary>
    [JSInvokable]
    public Task CloseResultInbox()
    {
        return _disposed ? Task.CompletedTask : InvokeAsync(() =>
        {
            Close();
            StateHasChanged();
        });
    }

    /// <summary>
    /// The record is cleared before the checks, so the dialog closes even if the task cannot be
    /// opened. The module closes the dialog before the task opens.
    /// </summary>
    private async Task OpenTask()
    {
        var d = _detail;
        _detail = null;
        if (
            d is null
            || !d.Task
            || _module is null
            || Map.ReadCanvasAiLayerDetail(d.BoardId, d.Epoch, d.NodeId) is null
        )
            return;
        await _module.InvokeVoidAsync("dialog", _dialog, _self, false);
        await _module.InvokeVoidAsync("openTask", _id, d.NodeId.ToString("D"));
    }

    /// <summary>
    /// Sets the flag first so pending refresh passes and callbacks stop. It then unsubscribes and
    /// cancels the refresh delay, and asks the module to close and dispose the dialog and unmount
    /// before releasing the module. JS errors here are swallowed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        Map.OnChange -= Changed;
        Map.CanvasPlanningDraftChanged -= Changed;
        Map.CanvasTaskRunsChanged -= Changed;
        _life.Cancel();
        _life.Dispose();
        if (_module is not null)
            try
            {
                await _module.InvokeVoidAsync("dialog", _dialog, _self, false);
                await _module.InvokeVoidAsync("disposeDialog", _dialog);
                await _module.InvokeVoidAsync("unmount", _id);
                await _module.DisposeAsync();
            }
            catch (JSException) { }
        // Released after the JS cleanup calls, which still receive it in the dialog call.
        _self?.Dispose();
    }
}
