/*
 * Renders a task's production space: a header, a navigation bar, a host element for a
 * script-driven 3D workflow scene, a side panel that shows one pane at a time, and a footer with
 * progress and actions. Refresh pulls a ProductionSnapshot from MapStateService, and swaps in the
 * business-program snapshot while the Program pane is open; BuildRenderTree draws from that
 * snapshot. After each render, OnAfterRenderAsync imports the script module, mounts the scene
 * once, then sends only deltas built by ProductionSceneDeltaPolicy. Service change events are
 * coalesced by Changed into delayed refresh passes. JSInvokable methods let the script call back
 * into the component. Most user actions are ignored while the Ai service holds a prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components
{
    /// <summary>
    /// The component implements IAsyncDisposable so DisposeAsync can close the script module and
    /// unsubscribe from service events when the component is removed.
    /// </summary>
    public class CanvasProductionSpace : ComponentBase, IAsyncDisposable
    {
        [Inject] private AppLanguageService Language { get; set; } = null!;
        [Inject] private ProductionPaneSession PaneSession { get; set; } = null!;
        /// <summary>
        /// The Ai service's Prompt decides HasCostPrompt, and its Changed event feeds the same
        /// coalesced refresh as the map-state events.
        /// </summary>
        [Inject] private CalsaVexService Ai { get; set; } = null!;
        [Inject] private MindMapStateService MapStateService { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;
        /// <summary>
        /// Every parameter pass re-acquires the pane session for this RootId; a RootId different
        /// from _current resets all pane and selection state in OnParametersSet.
        /// </summary>
        [Parameter] public Guid RootId { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }
        [Parameter] public EventCallback<Guid> OnTaskSelected { get; set; }
        /// <summary>
        /// Both focus ids must be non-empty before OnAfterRenderAsync asks the scene to inspect the
        /// object; either one empty means no canvas focus is applied.
        /// </summary>
        [Parameter] public string FocusSourceId { get; set; } = "";
        [Parameter] public string FocusObjectId { get; set; } = "";
        /// <summary>
        /// Holds the last applied focus key, in the form "root/source/object", so inspectOriginal
        /// runs once per distinct focus request rather than on every render.
        /// </summary>
        private string _appliedCanvasFocus = "";
        /// <summary>
        /// While this is true, SetPane, OpenArtifact, the program toggle, the overview and the
        /// retry action all return early, the side panel receives Suspended, and the selects and
        /// retry button are disabled.
        /// </summary>
        private bool HasCostPrompt => Ai.Prompt != null;
        /// <summary>
        /// Cancelled in DisposeAsync; this ends the 120 ms wait in Changed and is passed to the
        /// business-program ensure and refresh calls.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        private string _selectedStep = "";
        /// <summary>
        /// The joined ids of steps already seen in "waiting-user" state, so the Details pane is
        /// brought forward only when that set changes.
        /// </summary>
        private string _reviewSeen = "";
        /// <summary>
        /// Any non-empty value stops all further scene work, because both the mount path and the
        /// update path require it to be empty; it also adds the fallback class and shows the alert
        /// banner.
        /// </summary>
        private string _renderError = "";
        /// <summary>
        /// A single current pane is kept here, and every boolean pane property below reads from it
        /// and writes to it.
        /// </summary>
        private readonly ProductionPaneState _panes = new();
        /// <summary>
        /// A per-instance id passed to PaneSession.Acquire on each parameter pass and to Release on
        /// disposal.
        /// </summary>
        private readonly Guid _paneOwner = Guid.NewGuid();
        private ProductionArtifact? _selectedArtifact;
        /// <summary>
        /// Set only after mount succeeds and the component is still alive; the orientation and
        /// detail selects, the theme calls and every module call except close wait for it.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// True while the first mount is awaited, so an overlapping after-render pass returns
        /// instead of mounting a second time.
        /// </summary>
        private bool _initializing;
        private bool _disposed;
        /// <summary>
        /// _queued marks a coalescing refresh loop in progress; _refreshAgain records that another
        /// change arrived after the current pass began.
        /// </summary>
        private bool _queued;
        private bool _refreshAgain;
        private bool _showArtifacts;
        private string? _theme;
        /// <summary>
        /// The orientation was read for this root and scene mode; if either differs from the
        /// rendered snapshot, OnAfterRenderAsync asks the module again.
        /// </summary>
        private Guid _orientationRoot;
        private bool _orientationBusy;
        /// <summary>
        /// Plays the same role for the detail-mode select as _orientationRoot and
        /// _orientationSceneMode play for orientation.
        /// </summary>
        private Guid _detailModeRoot;
        private bool _detailModeBusy;
        /// <summary>
        /// The RootId whose pane state was last reset; it starts as Guid.Empty, so the first
        /// parameter pass also runs the reset block.
        /// </summary>
        private Guid _current;
        /// <summary>
        /// The snapshot the scene last received, used as the base for the next delta; comparing its
        /// reference with _snapshot shows whether a newer snapshot still needs sending.
        /// </summary>
        private ProductionSnapshot? _lastTransferred;
        /// <summary>
        /// The artifact id while the Artifact pane is current, the selected step id while Details
        /// is current, and empty for every other pane; it is passed to the side panel as
        /// ContentKey.
        /// </summary>
        private string PaneContentKey => _panes.Current == ProductionPane.Artifact ? _selectedArtifact?.Id ?? "" : _panes.Current == ProductionPane.Details ? _selectedStep : "";
        /// <summary>
        /// Refresh runs only when the Program pane's open state flips, because that flip decides
        /// whether _snapshot is the program snapshot or the task snapshot. Requests made while a
        /// cost prompt is shown are dropped entirely.
        /// </summary>
        private void SetPane(ProductionPane pane, bool value)
        {
            if (HasCostPrompt) return;
            var wasProgram = _panes.Is(ProductionPane.Program);
            _panes.Set(pane, value);
            if (wasProgram != _panes.Is(ProductionPane.Program)) Refresh();
        }
        /// <summary>
        /// Each assignment to these properties goes through SetPane, so it is subject to the
        /// cost-prompt gate and to the program-flip refresh.
        /// </summary>
        private bool _details { get => _panes.Is(ProductionPane.Details); set => SetPane(ProductionPane.Details, value); }
        private bool _program { get => _panes.Is(ProductionPane.Program); set => SetPane(ProductionPane.Program, value); }
        private bool _guides { get => _panes.Is(ProductionPane.Guides); set => SetPane(ProductionPane.Guides, value); }
        private bool _project { get => _panes.Is(ProductionPane.Project); set => SetPane(ProductionPane.Project, value); }
        private bool _outputs { get => _panes.Is(ProductionPane.Outputs); set => SetPane(ProductionPane.Outputs, value); }
        private bool _sitePreview { get => _panes.Is(ProductionPane.Website); set => SetPane(ProductionPane.Website, value); }
        private bool _artifactOpen { get => _panes.Is(ProductionPane.Artifact); set => SetPane(ProductionPane.Artifact, value); }
        private bool _themeOpen { get => _panes.Is(ProductionPane.Theme); set => SetPane(ProductionPane.Theme, value); }
        private bool _completion { get => _panes.Is(ProductionPane.Checks); set => SetPane(ProductionPane.Checks, value); }
        private bool _usage { get => _panes.Is(ProductionPane.Usage); set => SetPane(ProductionPane.Usage, value); }
        /// <summary>
        /// Automatic prompts open a pane only when no pane or the Details pane is showing, so a
        /// pane the user chose, such as Outputs or Theme, is never replaced by one.
        /// </summary>
        private void Attention(ProductionPane pane)
        {
            if (_panes.Current is ProductionPane.None or ProductionPane.Details) SetPane(pane, true);
        }
        /// <summary>
        /// The last image-batch review status that triggered attention, so each status draws
        /// attention only once.
        /// </summary>
        private string _imageReviewSeen = "";
        /// <summary>
        /// The last usage pause reason that opened the Usage pane; it is updated only while the
        /// task is idle.
        /// </summary>
        private string _usagePauseSeen = "";
        /// <summary>
        /// Holds "vertical" or "horizontal" as returned by the module; "vertical" is shown until
        /// getOrientation first answers.
        /// </summary>
        private string _orientation = "vertical";
        private string _orientationSceneMode = "";
        /// <summary>
        /// Holds "important" or "all" as returned by the module's setDetailMode or getDetailMode.
        /// </summary>
        private string _detailMode = "all";
        private string _detailModeSceneMode = "";
        /// <summary>
        /// The owner of the current revision highlight and its scene ids; a non-empty id list adds
        /// the ps-change-review class to the root element.
        /// </summary>
        private string _impactOwner = "";
        private IReadOnlyList<string> _impactNodes = Array.Empty<string>();
        /// <summary>
        /// The joined ids of unresolved failures already acted on; like the usage pause, it is
        /// updated only while the task is idle.
        /// </summary>
        private string _failureSeen = "";
        /// <summary>
        /// Public: true while the website pane is open and the site editor last reported that it is
        /// active.
        /// </summary>
        public bool KeepForSiteEditing => _sitePreview && _siteEditing;
        public bool KeepForProgramEditing => _program;
        private bool _siteEditing;
        /// <summary>
        /// The owner of the last active editing report; an inactive report from any other owner is
        /// ignored in SiteEditingChanged.
        /// </summary>
        private Guid _siteEditorOwner = Guid.Empty;
        private ElementReference _host;
        /// <summary>
        /// _module is the imported script module; _self is the .NET reference the module uses to
        /// call the JSInvokable methods. Both are created during mount and released in
        /// DisposeAsync.
        /// </summary>
        private IJSObjectReference? _module;
        private DotNetObjectReference<CanvasProductionSpace>? _self;
        /// <summary>
        /// Nothing is rendered until Refresh has produced a snapshot. Sequence numbers are fixed
        /// per source position; numbers 144 to 262 belong to RenderPane's fragments, which is why
        /// the footer continues at 263.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var task = _snapshot;
            if (task == null) return;
            builder.OpenElement(0, "section");
            // The class string always contains both optional parts, even when empty; for example,
            // with no highlight and no error it reads "ps-root" followed by two spaces.
            builder.AddAttribute(1, "class", "ps-root " + (_impactNodes.Count > 0 ? "ps-change-review" : "") + " " + (_renderError.Length > 0 ? "ps-render-fallback" : ""));
            builder.AddAttribute(2, "data-production-space", "true");
            builder.AddAttribute(3, "data-task-id", RootId);
            builder.AddAttribute(4, "data-scene-mode", task.SceneMode);
            builder.AddAttribute(5, "data-disable-mindcanvas-hotkeys", "true");
            builder.AddAttribute(6, "aria-label", "Task production space");
            // Pointer, mouse, wheel and key events are stopped here so they do not bubble to
            // elements outside the production space; the hotkey data attribute is set alongside
            // them.
            builder.AddEventStopPropagationAttribute(7, "onpointerdown", true);
            builder.AddEventStopPropagationAttribute(8, "onmousedown", true);
            builder.AddEventStopPropagationAttribute(9, "onwheel", true);
            builder.AddEventStopPropagationAttribute(10, "onkeydown", true);
            // _host is captured during render and is the first argument of every module call made
            // later in OnAfterRenderAsync and in the handlers.
            builder.AddElementReferenceCapture(11, value => _host = value);
            builder.AddMarkupContent(12, "<div class=\"ps-backdrop\" aria-hidden=\"true\"></div><div class=\"ps-shade\" aria-hidden=\"true\"></div>\n        <div class=\"ps-memory\" aria-hidden=\"true\"></div>\n        ");

            builder.OpenElement(13, "header");
            builder.AddAttribute(14, "class", "ps-header");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "ps-brand");
            builder.AddMarkupContent(17, "<span class=\"ps-brand-mark\">✦</span>");
            builder.OpenElement(18, "div");
            builder.AddMarkupContent(19, "<small>VELLELIN / PRODUCTION</small>");
            builder.OpenElement(20, "strong");
            builder.AddContent(21, task.Title);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n            ");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "ps-header-actions");
            builder.OpenElement(25, "select");
            builder.AddAttribute(26, "aria-label", "Active Task");
            builder.AddAttribute(27, "disabled", HasCostPrompt);
            builder.AddAttribute(28, "value", RootId);
            // ChooseTask saves the current layout before raising OnTaskSelected; the select's
            // value is RootId, so the current task stays selected until the parent changes that
            // parameter.
            builder.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChooseTask));
            foreach (var choice in task.Tasks)
            {
                builder.OpenElement(30, "option");
                builder.AddAttribute(31, "value", choice.Id);
                // A busy task is prefixed with a dot, so "● Draft" marks a task that is running.
                builder.AddContent(32, choice.Busy ? "● " : "");
                builder.AddContent(33, choice.Title);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n                ");
            builder.OpenElement(35, "select");
            builder.AddAttribute(36, "aria-label", "Main workflow direction");
            builder.AddAttribute(37, "data-production-orientation", "true");
            builder.AddAttribute(38, "title", "Main workflow direction");
            // Disabled until the scene is mounted, while a cost prompt is shown, and while a
            // previous orientation change is still awaited.
            builder.AddAttribute(39, "disabled", !_ready || HasCostPrompt || _orientationBusy);
            builder.AddAttribute(40, "value", _orientation);
            builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeOrientationAsync));
            builder.OpenElement(42, "option");
            builder.AddAttribute(43, "value", "vertical");
            builder.AddMarkupContent(44, "↓ Vertical");
            builder.CloseElement();
            builder.OpenElement(45, "option");
            builder.AddAttribute(46, "value", "horizontal");
            builder.AddMarkupContent(47, "→ Horizontal");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                ");
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "type", "button");
            builder.AddAttribute(51, "class", "ps-theme-toggle");
            builder.AddAttribute(52, "data-production-theme-toggle", "true");
            builder.AddAttribute(53, "aria-expanded", _themeOpen);
            // Goes through SetPane, so the click does nothing while a cost prompt is shown.
            builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _themeOpen = !_themeOpen; }));
            builder.AddMarkupContent(55, "<i></i> Theme");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(56, "\n        ");
            builder.OpenElement(57, "nav");
            builder.AddAttribute(58, "class", "ps-navigation");
            builder.AddAttribute(59, "aria-label", "Production views");
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            // OverviewAsync closes every pane and asks the scene for its overview.
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OverviewAsync));
            builder.AddMarkupContent(63, "<span>◇</span> Workflow");
            builder.CloseElement();
            builder.AddMarkupContent(64, "\n            ");
            builder.OpenElement(65, "label");
            builder.AddAttribute(66, "class", "ps-detail-mode");
            builder.AddAttribute(67, "title", "Completed details can be grouped. Active work, problems, waits and outputs remain visible.");
            builder.OpenElement(68, "select");
            builder.AddAttribute(69, "aria-label", "Workflow detail level");
            builder.AddAttribute(70, "data-production-detail-mode", "true");
            builder.AddAttribute(71, "disabled", !_ready || HasCostPrompt || _detailModeBusy);
            builder.AddAttribute(72, "value", _detailMode);
            builder.AddAttribute(73, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeDetailModeAsync));
            builder.OpenElement(74, "option");
            builder.AddAttribute(75, "value", "important");
            // Labels switch to Korean only when the language code is exactly "ko"; every other
            // code gets English.
            builder.AddContent(76, Language.CurrentCode == "ko" ? "중요한 것만" : "Important only");
            builder.CloseElement();
            builder.AddMarkupContent(77, "\n                    ");
            builder.OpenElement(78, "option");
            builder.AddAttribute(79, "value", "all");
            builder.AddContent(80, Language.CurrentCode == "ko" ? "모든 과정" : "All steps");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n                <small data-production-detail-count=\"true\" title=\"Visible / recorded detail steps. Grouping never deletes history.\"></small>");
            builder.CloseElement();
            // A Task root without a program offers it too: opening creates it (ToggleProgramAsync);
            // an execution occurrence gets none.
            if (_program || MapStateService.GetTaskBusinessProgram(RootId) != null
                || !MindMapStateService.IsCanvasTaskPanelOnlyNode(MapStateService.GetNodeClone(RootId)))
            {
                // The button reflects the Program pane's state through aria-pressed;
                // ToggleProgramAsync does the opening and closing.
                builder.OpenElement(82, "button");
                builder.AddAttribute(83, "type", "button");
                builder.AddAttribute(84, "data-business-program-toggle", "true");
                builder.AddAttribute(85, "aria-pressed", _program ? "true" : "false");
                builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleProgramAsync));
                builder.AddMarkupContent(87, "<span>⌘</span> ");
                builder.AddContent(88, Language.CurrentCode == "ko" ? "사업 프로그램" : "Program");
                builder.CloseElement();
            }
            builder.OpenElement(89, "button");
            builder.AddAttribute(90, "type", "button");
            builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOutputsAsync));
            builder.AddMarkupContent(92, "<span>▧</span> Outputs ");
            builder.OpenElement(93, "small");
            // The count comes from the displayed snapshot, so in program mode it counts the
            // program snapshot's artifacts.
            builder.AddContent(94, task.Artifacts.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(95, "\n            ");
            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "type", "button");
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _details = !_details; }));
            builder.AddMarkupContent(99, "<span>≡</span> Details");
            builder.CloseElement();
            // The Checks toggle appears only when MapStateService reports a completion record for
            // this task.
            if (MapStateService.GetTaskCompletion(RootId) != null)
            {
                builder.OpenElement(100, "button");
                builder.AddAttribute(101, "type", "button");
                builder.AddAttribute(102, "data-completion-toggle", "true");
                builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _completion = !_completion; }));
                builder.AddMarkupContent(104, "<span>✓</span> Checks");
                builder.CloseElement();
            }
            builder.OpenElement(105, "button");
            builder.AddAttribute(106, "type", "button");
            builder.AddAttribute(107, "data-project-readiness-toggle", "true");
            // Project and Guides each clear the other's flag after toggling their own.
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _project = !_project; _guides = false; }));
            builder.AddMarkupContent(109, "<span>▣</span> Project");
            builder.CloseElement();
            builder.AddMarkupContent(110, "\n            ");
            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "type", "button");
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _guides = !_guides; _project = false; }));
            builder.AddMarkupContent(114, "<span>↗</span> Guides");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(115, "\n        ");
            builder.AddMarkupContent(116, "<div class=\"ps-world\" aria-label=\"Three-dimensional workflow\" title=\"Wheel to zoom · Hold the middle mouse button to pan\"><div class=\"ps-labels\"></div></div>");
            // The caption is computed in Refresh: in program mode it comes from the program
            // snapshot, otherwise from MapStateService.GetTaskCurrentWorkCaption.
            var caption = _currentWork;
            if (caption != null)
            {
                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "ps-overview-caption");
                builder.AddAttribute(119, "data-task-current-work", caption.State);
                builder.AddAttribute(120, "data-current-work-step", caption.StepId);
                builder.AddAttribute(121, "role", "status");
                builder.AddAttribute(122, "aria-live", "polite");
                builder.AddAttribute(123, "aria-atomic", "true");
                builder.OpenElement(124, "small");
                builder.AddContent(125, caption.Label);
                builder.CloseElement();
                builder.OpenElement(126, "h2");
                builder.AddContent(127, caption.Title);
                builder.CloseElement();
                builder.OpenElement(128, "p");
                builder.AddContent(129, caption.Detail);
                builder.CloseElement();
                builder.CloseElement();
            }
            // The banner's button opens Details, which is how the user reaches the task controls
            // when the 3D view has failed.
            if (!string.IsNullOrEmpty(_renderError))
            {
                builder.OpenElement(130, "div");
                builder.AddAttribute(131, "class", "ps-render-error");
                builder.AddAttribute(132, "role", "alert");
                builder.AddContent(133, _renderError);
                builder.AddContent(134, " ");
                builder.OpenElement(135, "button");
                builder.AddAttribute(136, "type", "button");
                builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _details = true; }));
                builder.AddContent(138, "Open task controls");
                builder.CloseElement();
                builder.CloseElement();
            }
            // Keyed by RootId, so switching tasks creates a fresh side panel; the pane body is
            // supplied as a fragment that calls RenderPane with the current snapshot.
            builder.OpenComponent<ProductionSidePanel>(139);
            builder.AddComponentParameter(140, "Pane", _panes.Current);
            builder.AddComponentParameter(141, "Suspended", HasCostPrompt);
            builder.AddComponentParameter(142, "ContentKey", PaneContentKey);
            builder.AddAttribute(143, "ChildContent", (RenderFragment<ProductionPane>)(pane => RenderPane(task, pane)));
            builder.SetKey(RootId);
            builder.CloseComponent();

            builder.AddMarkupContent(263, "\n        ");
            builder.OpenElement(264, "footer");
            builder.AddAttribute(265, "class", "ps-footer");
            builder.OpenElement(266, "button");
            builder.AddAttribute(267, "type", "button");
            builder.AddAttribute(268, "class", "ps-return");
            builder.AddAttribute(269, "data-production-back", "true");
            builder.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseProduction));
            builder.AddMarkupContent(271, "<span>←</span> Back to canvas ");
            builder.AddMarkupContent(272, "<kbd>Esc</kbd>");
            builder.CloseElement();
            builder.AddMarkupContent(273, "\n            ");
            builder.OpenElement(274, "div");
            builder.AddAttribute(275, "class", "ps-progress-summary");
            builder.OpenElement(276, "span");
            // The live dot gains "is-live" only while the displayed snapshot reports that the task
            // is busy.
            builder.AddAttribute(277, "class", "ps-live-dot " + (task.Busy ? "is-live" : ""));
            builder.CloseElement();
            builder.OpenElement(278, "strong");
            // Progress reads as finished steps over all objects; for example, "3 / 7" in program
            // mode means three of seven program blocks are completed.
            builder.AddContent(279, _finishedStepCount);
            builder.AddContent(280, " / ");
            builder.AddContent(281, task.Objects.Count);
            builder.CloseElement();
            builder.AddContent(282, " ");
            builder.AddContent(283, _program ? "blocks completed" : task.Status == "completed" ? "steps finished" : "steps complete");
            builder.AddMarkupContent(284, "<span class=\"ps-foot-separator\">·</span>");
            // In program mode this counts active program occurrences; otherwise it counts busy
            // tasks in the task selector list.
            builder.AddContent(285, _program ? MapStateService.GetActiveTaskBusinessProgramOccurrenceCount(RootId) : task.Tasks.Count(t => t.Busy));
            builder.AddContent(286, " task(s) running");
            builder.CloseElement();
            builder.AddMarkupContent(287, "\n            ");
            builder.OpenElement(288, "div");
            builder.AddAttribute(289, "class", "ps-footer-actions");
            // The retry button appears only when MapStateService offers a retry action; its Label
            // and Message come from that action.
            var retry = MapStateService.GetTaskRetryAction(RootId);
            if (retry != null)
            {
                builder.OpenElement(290, "button");
                builder.AddAttribute(291, "type", "button");
                builder.AddAttribute(292, "class", "ps-retry-task");
                builder.AddAttribute(293, "data-task-attention", "true");
                builder.AddAttribute(294, "data-task-retry", "true");
                builder.AddAttribute(295, "disabled", HasCostPrompt);
                builder.AddAttribute(296, "title", retry.Message);
                builder.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTaskRetry));
                builder.AddMarkupContent(298, "↻ ");
                builder.AddContent(299, retry.Label);
                builder.CloseElement();
            }
            // StopCurrentWork stops program occurrences in program mode and the whole canvas task
            // otherwise.
            if (task.Busy)
            {
                builder.OpenElement(300, "button");
                builder.AddAttribute(301, "type", "button");
                builder.AddAttribute(302, "class", "ps-stop");
                builder.AddAttribute(303, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopCurrentWork));
                builder.AddContent(304, _program ? "Stop program work" : "Stop this Task");
                builder.CloseElement();
            }
            if (MapStateService.HasTaskSite(RootId))
            {
                builder.OpenElement(305, "button");
                builder.AddAttribute(306, "type", "button");
                builder.AddAttribute(307, "data-preview-site", "true");
                // Website preview is offered only when the task has a site, and is disabled while
                // the task is busy.
                builder.AddAttribute(308, "disabled", task.Busy);
                builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _sitePreview = true; }));
                builder.AddContent(310, "Preview website");
                builder.CloseElement();
            }
            if (MapStateService.HasTaskRequestAllowance(RootId))
            {
                builder.OpenElement(311, "button");
                builder.AddAttribute(312, "type", "button");
                builder.AddAttribute(313, "data-task-usage-toggle", "true");
                builder.AddAttribute(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _usage = !_usage; }));
                builder.AddContent(315, "Request usage");
                builder.CloseElement();
            }
            builder.OpenElement(316, "button");
            builder.AddAttribute(317, "type", "button");
            // Disabled while a save is in flight, matching the re-entry guard in SaveOutputsAsync.
            builder.AddAttribute(318, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveOutputsAsync));
            builder.AddAttribute(319, "disabled", _saving);
            builder.AddContent(320, _saving ? "Saving…" : "Save project files");
            builder.CloseElement();
            builder.AddMarkupContent(321, "\n                ");
            builder.OpenElement(322, "select");
            builder.AddAttribute(323, "aria-label", "Select workflow step");
            builder.AddAttribute(324, "value", _selectedStep);
            // The first option has an empty value; choosing it passes "" to ChooseStep, which
            // selects no step.
            builder.AddAttribute(325, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChooseStep));
            builder.OpenElement(326, "option");
            builder.AddAttribute(327, "value");
            builder.AddMarkupContent(328, "Go to step…");
            builder.CloseElement();
            foreach (var step in task.Objects)
            {
                builder.OpenElement(329, "option");
                builder.AddAttribute(330, "value", step.Id);
                builder.AddContent(331, step.Title);
                builder.AddMarkupContent(332, " — ");
                builder.AddContent(333, step.Status);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // A save notice takes precedence over the output folder path; the line is omitted when
            // both are empty.
            if (task.OutputFolder.Length > 0 || task.SaveNotice.Length > 0)
            {
                builder.OpenElement(334, "div");
                builder.AddAttribute(335, "class", "ps-output-path");
                builder.AddContent(336, task.SaveNotice.Length > 0 ? task.SaveNotice : "Project files · " + task.OutputFolder);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        /// <summary>
        /// Returns the body of one pane, and each branch ends its own output. For
        /// ProductionPane.None or any pane not listed, the fragment renders nothing.
        /// </summary>
        private RenderFragment RenderPane(ProductionSnapshot task, ProductionPane pane) => builder =>
        {
            if (pane == ProductionPane.Details)
            {
                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "class", "ps-detail-host");
                // Image-batch tasks get the image batch panel and all other tasks get the generic
                // panel; both receive the selected step and close through CloseDetails.
                if (task.ImageBatch)
                {
                    builder.OpenComponent<CanvasImageBatchPanel>(146);
                    builder.AddComponentParameter(147, "TaskRootId", RootId);
                    builder.AddComponentParameter(148, "SelectedStepId", _selectedStep);
                    builder.AddComponentParameter(149, "OnClose", EventCallback.Factory.Create(this, CloseDetails));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<CanvasGenericTaskPanel>(150);
                    builder.AddComponentParameter(151, "RootId", RootId);
                    builder.AddComponentParameter(152, "SelectedStepId", _selectedStep);
                    builder.AddComponentParameter(153, "ProductionView", true);
                    builder.AddComponentParameter(154, "OnClose", EventCallback.Factory.Create(this, CloseDetails));
                    builder.CloseComponent();
                }
                builder.CloseElement();
                return;
            }
            if (pane == ProductionPane.Program)
            {
                // Keyed by RootId; edits reported through ProgramChangedAsync refresh the program
                // snapshot only while the Program pane is still open.
                builder.OpenComponent<TaskBusinessProgramPanel>(155);
                builder.AddComponentParameter(156, "RootId", RootId);
                builder.AddComponentParameter(157, "OnClose", EventCallback.Factory.Create(this, CloseProgramAsync));
                builder.AddComponentParameter(158, "OnProgramChanged", EventCallback.Factory.Create(this, ProgramChangedAsync));
                builder.SetKey(RootId);
                builder.CloseComponent();
                return;
            }
            if (pane == ProductionPane.Retry)
            {
                builder.OpenElement(159, "section");
                builder.AddAttribute(160, "class", "ps-guides");
                builder.AddAttribute(161, "data-retry-inspector", "true");
                builder.OpenElement(162, "header");
                builder.AddMarkupContent(163, "<strong>Continue unfinished work</strong>");
                builder.OpenElement(164, "button");
                builder.AddAttribute(165, "type", "button");
                builder.AddAttribute(166, "aria-label", "Close retry");
                // The close button calls SetPane directly, since Retry has no boolean property of
                // its own.
                builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SetPane(ProductionPane.Retry, false); }));
                builder.AddMarkupContent(168, "×");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenComponent<TaskRecoveryPanel>(169);
                builder.AddComponentParameter(170, "RootId", RootId);
                builder.AddComponentParameter(171, "AutoReview", true);
                // The key includes the _retryOpen counter, so each OpenTaskRetry that increments
                // it, for example from 1 to 2, mounts a new recovery panel that runs its automatic
                // review again.
                builder.SetKey(RootId.ToString() + _retryOpen.ToString());
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }
            if (pane == ProductionPane.Outputs)
            {
                builder.OpenElement(172, "section");
                builder.AddAttribute(173, "class", "ps-output-browser");
                builder.AddAttribute(174, "aria-label", "All Task outputs");
                builder.OpenElement(175, "header");
                builder.AddMarkupContent(176, "<strong>Task outputs</strong>");
                builder.OpenElement(177, "button");
                builder.AddAttribute(178, "type", "button");
                builder.AddAttribute(179, "aria-label", "Close outputs");
                builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _outputs = false; }));
                builder.AddMarkupContent(181, "×");
                builder.CloseElement();
                builder.CloseElement();
                foreach (var item in task.Artifacts)
                {
                    builder.OpenElement(182, "button");
                    builder.AddAttribute(183, "type", "button");
                    // Each loop iteration captures its own item, so each button opens the artifact
                    // it was rendered for.
                    builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenArtifact(item); }));
                    // Videos get a play glyph, images a picture glyph, and every other kind a text
                    // glyph.
                    builder.AddContent(185, item.Kind == "video" ? "▷" : item.Kind == "image" ? "▧" : "≡");
                    builder.AddContent(186, " ");
                    builder.AddContent(187, item.Title);
                    builder.CloseElement();
                }
                builder.CloseElement();
                return;
            }
            if (pane == ProductionPane.Artifact)
            {
                var artifact = _selectedArtifact;
                // If the selected artifact disappeared from the latest snapshot, Refresh has set
                // it to null and this pane renders nothing.
                if (artifact == null) return;
                builder.OpenElement(188, "section");
                builder.AddAttribute(189, "class", "ps-artifact-detail");
                builder.AddAttribute(190, "role", "dialog");
                builder.AddAttribute(191, "aria-label", "Output preview");
                builder.OpenElement(192, "header");
                builder.OpenElement(193, "strong");
                builder.AddContent(194, artifact.Title);
                builder.CloseElement();
                builder.OpenElement(195, "button");
                builder.AddAttribute(196, "type", "button");
                builder.AddAttribute(197, "aria-label", "Close output preview");
                builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseArtifact));
                builder.AddMarkupContent(199, "×");
                builder.CloseElement();
                builder.CloseElement();
                // A video is played only when its SourceId parses as a step Guid; otherwise a
                // non-empty Preview is shown as an image.
                if (artifact.Kind == "video" && Guid.TryParse(artifact.SourceId, out var videoStep))
                {
                    builder.OpenComponent<TaskVideoPlayer>(200);
                    builder.AddComponentParameter(201, "RootId", RootId);
                    builder.AddComponentParameter(202, "StepId", videoStep);
                    builder.SetKey(artifact.Id);
                    builder.CloseComponent();
                }
                else if (artifact.Preview.Length > 0)
                {
                    builder.OpenElement(203, "img");
                    builder.AddAttribute(204, "src", artifact.Preview);
                    builder.AddAttribute(205, "alt", artifact.Title);
                    builder.CloseElement();
                }
                // Text and path are shown independently of the media above, so one artifact can
                // show a player, its text and its path together.
                if (artifact.Text.Length > 0)
                {
                    builder.OpenElement(206, "pre");
                    builder.AddContent(207, artifact.Text);
                    builder.CloseElement();
                }
                if (artifact.Path.Length > 0)
                {
                    builder.OpenElement(208, "code");
                    builder.AddContent(209, artifact.Path);
                    builder.CloseElement();
                }
                builder.OpenElement(210, "p");
                builder.AddContent(211, artifact.Verified ? "File checked" : "Review the content before use");
                builder.AddContent(212, " ");
                builder.AddContent(213, artifact.Reviewed ? "· Approved by you" : "");
                builder.CloseElement();
                // Documents get a revision panel whose impact reports drive the scene highlight
                // through HighlightChangeAsync.
                if (artifact.Kind == "document")
                {
                    builder.OpenComponent<TaskOutputRevisionPanel>(214);
                    builder.AddComponentParameter(215, "RootId", RootId);
                    builder.AddComponentParameter(216, "ArtifactId", artifact.Id);
                    builder.AddComponentParameter(217, "OnImpactChanged", EventCallback.Factory.Create<TaskRevisionHighlight>(this, HighlightChangeAsync));
                    builder.SetKey(RootId.ToString() + artifact.Id);
                    builder.CloseComponent();
                }
                else if (artifact.Kind == "image" && Guid.TryParse(artifact.SourceId, out var imageStep))
                {
                    // For images, the job is looked up by the step id and the item whose file
                    // NodeId matches the artifact; if none matches, no image editor is shown.
                    var job = MapStateService.GetMixedTaskImages(RootId, imageStep);
                    var image = job?.Items.FirstOrDefault(i => i.File?.NodeId == artifact.NodeId);
                    if (image != null)
                    {
                        builder.OpenComponent<MixedTaskImages>(218);
                        builder.AddComponentParameter(219, "RootId", RootId);
                        builder.AddComponentParameter(220, "StepId", imageStep);
                        builder.AddComponentParameter(221, "FocusKey", image.Spec.Key);
                        builder.SetKey(RootId.ToString() + artifact.Id);
                        builder.CloseComponent();
                    }
                }
                builder.CloseElement();
                return;
            }
            if (pane == ProductionPane.Website)
            {
                builder.OpenComponent<LaunchSitePreview>(222);
                builder.AddComponentParameter(223, "RootId", RootId);
                // Closing the website preview also clears the editing flag, so KeepForSiteEditing
                // becomes false.
                builder.AddComponentParameter(224, "OnClose", EventCallback.Factory.Create(this, () => { _sitePreview = false; _siteEditing = false; }));
                builder.AddComponentParameter(225, "OnEditingChanged", EventCallback.Factory.Create<TaskSiteEditorView>(this, SiteEditingChanged));
                builder.CloseComponent();
                return;
            }
            if (pane == ProductionPane.Guides)
            {
                builder.OpenComponent<ProductionLaunchGuides>(226);
                builder.AddComponentParameter(227, "OnClose", EventCallback.Factory.Create(this, () => { _guides = false; }));
                builder.CloseComponent();
                return;
            }
            if (pane == ProductionPane.Project)
            {
                builder.OpenComponent<ProjectLaunchDesk>(228);
                builder.AddComponentParameter(229, "RootId", RootId);
                builder.AddComponentParameter(230, "OnClose", EventCallback.Factory.Create(this, () => { _project = false; }));
                builder.CloseComponent();
                return;
            }
            if (pane == ProductionPane.Checks)
            {
                builder.OpenComponent<TaskCompletionPanel>(231);
                builder.AddComponentParameter(232, "RootId", RootId);
                builder.AddComponentParameter(233, "OnClose", EventCallback.Factory.Create(this, () => { _completion = false; }));
                builder.CloseComponent();
                return;
            }
            if (pane == ProductionPane.Usage)
            {
                builder.OpenComponent<TaskRequestUsagePanel>(234);
                builder.AddComponentParameter(235, "RootId", RootId);
                builder.AddComponentParameter(236, "OnClose", EventCallback.Factory.Create(this, () => { _usage = false; }));
                builder.CloseComponent();
                return;
            }
            if (pane == ProductionPane.Theme)
            {
                builder.OpenElement(237, "section");
                builder.AddAttribute(238, "class", "ps-theme-picker");
                builder.AddAttribute(239, "data-production-theme-picker", "true");
                builder.AddAttribute(240, "aria-label", "Task theme");
                builder.OpenElement(241, "header");
                builder.AddMarkupContent(242, "<strong>Task atmosphere</strong>");
                builder.OpenElement(243, "button");
                builder.AddAttribute(244, "type", "button");
                builder.AddAttribute(245, "aria-label", "Close Task theme");
                builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _themeOpen = false; }));
                builder.AddMarkupContent(247, "×");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(248, "<p>Choose a color. Your Canvas and files stay unchanged.</p>");
                // GroupBy keeps groups in the order their keys first appear in ThemeChoices, so
                // the headings read Classic, Warm & light, Neutral.
                foreach (var group in ThemeChoices.GroupBy(c => c.Group))
                {
                    builder.OpenElement(249, "h3");
                    builder.AddAttribute(250, "class", "ps-theme-group");
                    builder.AddContent(251, group.Key);
                    builder.CloseElement();
                    builder.AddMarkupContent(252, "\n                            ");
                    builder.OpenElement(253, "div");
                    builder.AddAttribute(254, "class", "ps-theme-grid");
                    foreach (var choice in group)
                    {
                        builder.OpenElement(255, "button");
                        builder.AddAttribute(256, "type", "button");
                        builder.AddAttribute(257, "data-task-theme", choice.Id);
                        // _theme is the id last returned by the module, so the pressed button
                        // follows what the scene actually applied.
                        builder.AddAttribute(258, "aria-pressed", _theme == choice.Id);
                        builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeThemeAsync(choice.Id)));
                        builder.OpenElement(260, "i");
                        builder.AddAttribute(261, "style", "background:" + choice.Accent);
                        builder.CloseElement();
                        builder.AddContent(262, choice.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        };
        /// <summary>
        /// Reports for other roots are ignored, and so is an inactive report from any owner other
        /// than the current one; this stops one editor closing from clearing editing started by
        /// another. An active report takes over ownership.
        /// </summary>
        private Task SiteEditingChanged(TaskSiteEditorView state)
        {
            if (state.RootId != RootId || (!state.Active && state.Owner != _siteEditorOwner)) return Task.CompletedTask;
            _siteEditorOwner = state.Owner;
            _siteEditing = state.Active;
            return Task.CompletedTask;
        }
        /// <summary>
        /// All three events feed the same coalescing Changed handler; DisposeAsync removes the same
        /// handlers.
        /// </summary>
        protected override void OnInitialized()
        {
            MapStateService.OnChange += Changed;
            MapStateService.CanvasTaskRunsChanged += Changed;
            Ai.Changed += Changed;
        }
        /// <summary>
        /// Re-acquires the pane session on every parameter pass, resets per-task state only when
        /// RootId changes, and then refreshes the snapshot in both cases.
        /// </summary>
        protected override void OnParametersSet()
        {
            PaneSession.Acquire(_paneOwner, RootId);
            if (_current != RootId)
            {
                // Show bypasses SetPane, so panes close even during a cost prompt; the boolean
                // resets that follow go through SetPane and are skipped while a prompt is shown.
                _panes.Show(ProductionPane.None);
                _imageReviewSeen = "";
                _showArtifacts = false;
                _impactOwner = "";
                _impactNodes = Array.Empty<string>();
                _current = RootId;
                _usage = false;
                _usagePauseSeen = "";
                _completion = false;
                _details = false;
                _guides = false;
                _project = false;
                _outputs = false;
                _sitePreview = false;
                _siteEditing = false;
                _siteEditorOwner = Guid.Empty;
                _themeOpen = false;
                _artifactOpen = false;
                _failureSeen = "";
                _selectedArtifact = null;
                _selectedStep = "";
                _reviewSeen = "";
            }
            Refresh();
        }
        /// <summary>
        /// _snapshot is the displayed snapshot, which may be the program snapshot; _taskSnapshot is
        /// always the task's own snapshot and supplies the board id for layout saves.
        /// </summary>
        private ProductionSnapshot? _snapshot;
        /// <summary>
        /// Increments on each recovery open; it is used only in the recovery panel's key.
        /// </summary>
        private long _retryOpen;
        private int _finishedStepCount;
        private ProductionSnapshot? _taskSnapshot;
        private TaskCurrentWorkCaption? _currentWork;
        /// <summary>
        /// Rebuilds the displayed snapshot and the caption, and in task mode decides which pane to
        /// bring forward. Each trigger uses a seen-key so it fires only on change. Attention may
        /// decline to open a pane, but the selected step is still updated.
        /// </summary>
        private void Refresh()
        {
            _taskSnapshot = MapStateService.GetProductionSpaceSnapshot(RootId);
            // A missing task snapshot clears everything, so BuildRenderTree renders nothing.
            if (_taskSnapshot == null) { _snapshot = null; _currentWork = null; return; }
            var taskSnapshot = _taskSnapshot;
            // If no program snapshot can be built, the task snapshot is shown even while the
            // Program pane is open.
            _snapshot = _program
                ? MapStateService.GetTaskBusinessProgramProductionSnapshot(RootId, taskSnapshot) ?? taskSnapshot
                : taskSnapshot;
            // Re-resolves the selected artifact by id in the new snapshot; an artifact that has
            // gone becomes null.
            if (_selectedArtifact != null)
                _selectedArtifact = taskSnapshot.Artifacts.FirstOrDefault(artifact => artifact.Id == _selectedArtifact.Id);
            // Program mode counts completed blocks and builds a fixed caption from the program's
            // status, title and save notice; the attention rules below apply only to tasks.
            if (_program)
            {
                _finishedStepCount = _snapshot.Objects.Count(item => item.Status == "completed");
                _currentWork = new TaskCurrentWorkCaption(
                    _snapshot.Status,
                    Language.CurrentCode == "ko" ? "사업 프로그램" : "Business program",
                    _snapshot.Title,
                    _snapshot.SaveNotice,
                    "",
                    0);
                return;
            }
            // For example, waiting steps "a" and "b" give "a|b"; when this differs from
            // _reviewSeen, Details is brought forward and step "a", the first waiting step, is
            // selected.
            var review = string.Join('|', taskSnapshot.Objects.Where(o => o.Status == "waiting-user").Select(o => o.Id));
            if (review.Length > 0 && review != _reviewSeen) { Attention(ProductionPane.Details); _selectedStep = taskSnapshot.Objects.First(o => o.Status == "waiting-user").Id; }
            _reviewSeen = review;
            // The panel snapshot is fetched only when some step failed validation, and is passed
            // as null otherwise.
            var retryView = taskSnapshot.Objects.Any(o => o.Status == "validation-failed")
                ? MapStateService.GetCanvasTaskPanelSnapshot(RootId)
                : null;
            _finishedStepCount = TaskProductionProgress.Finished(taskSnapshot, retryView);
            var unresolvedFailures = TaskFailureFocusPolicy.CurrentFailures(taskSnapshot, retryView);
            var failures = string.Join('|', unresolvedFailures.Select(o => o.Id));
            // Failures are acted on only while the task is idle, and _failureSeen is updated only
            // while idle. So a step "s1" that fails during a run is selected once the run stops,
            // and not again while the set stays "s1".
            if (!taskSnapshot.Busy && unresolvedFailures.Count > 0 && failures != _failureSeen) { Attention(ProductionPane.Details); _selectedStep = unresolvedFailures[0].Id; }
            if (!taskSnapshot.Busy) _failureSeen = failures;
            // No seen-key is kept for the planning retry, so while the task is idle with at most
            // one object it is re-applied on every refresh.
            if (!taskSnapshot.Busy && taskSnapshot.Objects.Count <= 1 && MapStateService.CanRetryTaskPlanning(RootId)) Attention(ProductionPane.Details);
            var usageState = MapStateService.GetTaskRequestUsage(RootId);
            var pauseReason = usageState?.PauseReason ?? "";
            _currentWork = MapStateService.GetTaskCurrentWorkCaption(taskSnapshot, retryView, pauseReason);
            // A new pause reason opens the Usage pane once the task is idle; an empty reason never
            // does.
            if (!taskSnapshot.Busy && pauseReason.Length > 0 && pauseReason != _usagePauseSeen) Attention(ProductionPane.Usage);
            if (!taskSnapshot.Busy) _usagePauseSeen = pauseReason;
            // The status becomes a review id only for idle image batches in one of the three
            // review or plan states; Details is brought forward when that status differs from the
            // last one seen.
            var imageReviewId = taskSnapshot.ImageBatch &&
                                !taskSnapshot.Busy &&
                                taskSnapshot.Status is "flow-review" or "plan-review" or "plan-failed"
                ? taskSnapshot.Status
                : "";
            if (imageReviewId.Length > 0)
            {
                if (_imageReviewSeen != taskSnapshot.Status) Attention(ProductionPane.Details);
                _imageReviewSeen = taskSnapshot.Status;
            }
        }
        /// <summary>
        /// Coalesces bursts of service events. Each event sets _refreshAgain, and only one loop
        /// runs at a time. Each pass clears the flag, waits 120 ms, refreshes and renders, and
        /// repeats if a new event arrived meanwhile. For example, three events within 120 ms of the
        /// first give one or two passes, not three.
        /// </summary>
        private void Changed()
        {
            if (_disposed) return;
            _refreshAgain = true;
            _ = InvokeAsync(async () =>
            {
                // Runs on the renderer's context, so the _queued check and set cannot interleave
                // with another loop's start.
                if (_queued || _disposed) return;
                _queued = true;
                try
                {
                    do
                    {
                        _refreshAgain = false;
                        // Cancelling _lifetime on disposal ends this wait with
                        // OperationCanceledException, which is swallowed below.
                        await Task.Delay(120, _lifetime.Token);
                        if (_disposed) return;
                        Refresh();
                        StateHasChanged();
                    } while (_refreshAgain && !_disposed);
                }
                catch (OperationCanceledException) { }
                finally { _queued = false; }
            });
        }
        /// <summary>
        /// Mounts the scene once, then on each render sends any snapshot delta, applies pending
        /// canvas focus and re-reads orientation and detail mode when the root or scene mode
        /// changed. _publishingScene makes overlapping after-render calls return, and the finally
        /// block catches up any snapshot that arrived in the meantime.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (_disposed || _snapshot == null || _initializing || _publishingScene) return;
            _publishingScene = true;
            try
            {
                if (!_ready && _renderError.Length == 0)
                {
                    _initializing = true;
                    // The module is imported once per component; mount receives the host element,
                    // the .NET reference for callbacks and the initial snapshot.
                    var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/production-space.mjs?v=20260926-work-history-v1");
                    _module = module;
                    _self = DotNetObjectReference.Create(this);
                    ProductionSnapshot mountedSnapshot = _snapshot;
                    await _module.InvokeVoidAsync("mount", _host, _self, mountedSnapshot);
                    _lastTransferred = mountedSnapshot;
                    // If the component was disposed while mount was awaited, the scene is closed
                    // right away and _ready stays false.
                    if (_disposed) { await _module.InvokeVoidAsync("close", _host); return; }
                    _ready = true;
                    _theme = await _module.InvokeAsync<string>("getTheme", _host);
                    // Re-renders so the controls that depend on _ready become enabled and the
                    // theme picker shows the current theme.
                    StateHasChanged();
                }
                if (_ready && _renderError.Length == 0)
                {
                    ProductionSnapshot mountedSnapshot = _snapshot;
                    // A null delta means nothing changed since the last transfer. The sequence
                    // number advances only after the module confirms the update, and a false reply
                    // becomes an exception that switches to the fallback view.
                    var delta = ProductionSceneDeltaPolicy.Create(
                        _lastTransferred,
                        mountedSnapshot,
                        _sceneChannel,
                        _sceneSequence + 1,
                        false);
                    if (delta != null)
                    {
                        var applied = await _module!.InvokeAsync<bool>("updateChanges", _host, delta);
                        if (!applied) throw new InvalidOperationException("The display update no longer belongs to this scene.");
                        _sceneSequence = delta.Sequence;
                    }
                    _lastTransferred = mountedSnapshot;
                    var focusKey = RootId.ToString("D") + "/" + FocusSourceId + "/" + FocusObjectId;
                    if (FocusSourceId.Length > 0 && FocusObjectId.Length > 0 &&
                        focusKey != _appliedCanvasFocus && !HasCostPrompt)
                    {
                        // The root is captured before each await; if RootId changes while waiting,
                        // the reply belongs to the old task and is dropped.
                        var owner = RootId;
                        _appliedCanvasFocus = focusKey;
                        var target = await _module!.InvokeAsync<string>(
                            "inspectOriginal", _host, owner.ToString("D"), FocusSourceId, FocusObjectId);
                        if (!_disposed && owner == RootId && !string.IsNullOrEmpty(target))
                            await SelectProductionStep(target);
                    }
                    var renderedSceneMode = _snapshot.SceneMode;
                    if (_orientationRoot != RootId || _orientationSceneMode != renderedSceneMode)
                    {
                        var owner = RootId;
                        var orientation = await _module!.InvokeAsync<string>("getOrientation", _host);
                        // The reply is accepted only if the root and the snapshot's scene mode
                        // still match what was asked, so a mode switch mid-await triggers another
                        // read on the next render.
                        if (!_disposed && owner == RootId && _snapshot?.SceneMode == renderedSceneMode)
                        {
                            _orientationRoot = owner;
                            _orientationSceneMode = renderedSceneMode;
                            _orientation = orientation;
                            StateHasChanged();
                        }
                    }
                    if (_detailModeRoot != RootId || _detailModeSceneMode != renderedSceneMode)
                    {
                        var owner = RootId;
                        var mode = await _module!.InvokeAsync<string>("getDetailMode", _host);
                        if (!_disposed && owner == RootId && _snapshot?.SceneMode == renderedSceneMode)
                        {
                            _detailModeRoot = owner;
                            _detailModeSceneMode = renderedSceneMode;
                            _detailMode = mode;
                            StateHasChanged();
                        }
                    }
                }
            }
            catch (Exception)
            {
                if (!_disposed)
                {
                    _renderError = "3D view is unavailable. Your Task and saved work are safe.";
                    if (!_panes.Is(ProductionPane.Program)) _details = true;
                    StateHasChanged();
                }
            }
            finally { _initializing = false; _publishingScene = false; if (!_disposed && _renderError.Length == 0 && _snapshot != null && !ReferenceEquals(_lastTransferred, _snapshot)) StateHasChanged(); }
        }
        /// <summary>
        /// Reads the scene layout and saves it as a program or task layout according to the scene
        /// mode captured before the await. The save is dropped if RootId changed meanwhile, and any
        /// failure is swallowed so navigation is never blocked.
        /// </summary>
        private async Task FlushViewAsync(bool waitForBoardSave = false)
        {
            if (!_ready || _module == null || _snapshot == null) return;
            var owner = RootId;
            var board = _snapshot.BoardId;
            var sceneMode = _snapshot.SceneMode;
            try
            {
                var layout = await _module.InvokeAsync<string>("getLayout", _host);
                if (layout == null || owner != RootId) return;
                if (sceneMode == "program")
                    await MapStateService.SaveTaskBusinessProgramLayoutAsync(owner, board, layout, waitForBoardSave);
                else
                    await MapStateService.SaveProductionLayoutAsync(owner, board, layout, waitForBoardSave);
            }
            catch { }
        }
        /// <summary>
        /// Public: saves the layout and then starts the scene's exit, skipping the exit if the
        /// component was disposed or switched tasks while saving.
        /// </summary>
        public async Task LeaveAsync()
        {
            var owner = RootId;
            await FlushViewAsync();
            if (!_disposed && _ready && _module != null && owner == RootId)
            {
                try { await _module.InvokeVoidAsync("beginExit", _host); }
                catch { }
            }
        }
        private void StopCurrentWork()
        {
            if (_program) MapStateService.StopTaskBusinessProgramOccurrences(RootId);
            else MapStateService.StopCanvasTask(RootId);
        }
        /// <summary>
        /// Routes the retry by destination: usage goes to the Usage pane, website to the preview,
        /// an existing recovery remounts the recovery panel, and anything else selects the retry
        /// step in Details.
        /// </summary>
        private void OpenTaskRetry()
        {
            var retry = MapStateService.GetTaskRetryAction(RootId);
            if (retry == null || HasCostPrompt) return;
            if (retry.Destination == "usage") { _usage = true; return; }
            if (retry.Destination == "website") { _sitePreview = true; return; }
            if (MapStateService.HasTaskRecovery(RootId))
            {
                _retryOpen++;
                SetPane(ProductionPane.Retry, true);
                StateHasChanged();
                return;
            }
            _selectedStep = retry.StepId;
            _details = true;
        }
        /// <summary>
        /// When the task has a business program, it is flushed before the parent's OnClose runs.
        /// </summary>
        [JSInvokable]
        public async Task CloseProduction()
        {
            if (MapStateService.GetTaskBusinessProgram(RootId) != null)
                await MapStateService.FlushTaskBusinessProgramAsync(RootId);
            await OnClose.InvokeAsync();
        }
        /// <summary>
        /// Called from the script and from ChooseStep, and marshalled onto the renderer context. A
        /// step's DetailId, when set, is selected instead of its own id; in program mode only the
        /// selection changes and no pane opens.
        /// </summary>
        [JSInvokable]
        public Task SelectProductionStep(string id) => InvokeAsync(() =>
        {
            var step = _snapshot?.Objects.FirstOrDefault(o => o.Id == id);
            if (step != null)
            {
                _selectedStep = string.IsNullOrEmpty(step.DetailId) ? step.Id : step.DetailId;
                if (!_program) { _artifactOpen = false; _details = true; }
                StateHasChanged();
            }
        });
        /// <summary>
        /// An unknown id resolves to null, which clears the selection and closes the Artifact pane.
        /// </summary>
        [JSInvokable]
        public Task SelectProductionArtifact(string id) => InvokeAsync(() => { OpenArtifact(_snapshot?.Artifacts.FirstOrDefault(a => a.Id == id)); StateHasChanged(); });
        /// <summary>
        /// Layouts for other roots are ignored. The board prefers the task snapshot's id over the
        /// displayed one, and scene modes other than "program" and "task" save nothing.
        /// </summary>
        [JSInvokable]
        public async Task SaveProductionLayout(string root, string sceneMode, string json)
        {
            if (_disposed || !Guid.TryParse(root, out var id) || id != RootId || _snapshot == null) return;
            var board = _taskSnapshot?.BoardId ?? _snapshot.BoardId;
            if (sceneMode == "program")
                await MapStateService.SaveTaskBusinessProgramLayoutAsync(id, board, json, false);
            else if (sceneMode == "task")
                await MapStateService.SaveProductionLayoutAsync(id, board, json, false);
        }
        /// <summary>
        /// The script reports a stopped view here; the effect matches the catch in
        /// OnAfterRenderAsync.
        /// </summary>
        [JSInvokable]
        public Task OnProductionRenderError() => InvokeAsync(() =>
        {
            _renderError = "The graphics view stopped. Use task controls or return to the canvas.";
            if (!_panes.Is(ProductionPane.Program)) _details = true;
            StateHasChanged();
        });
        /// <summary>
        /// A random channel per instance with the sequence of the last applied delta; both are
        /// passed to ProductionSceneDeltaPolicy, and the first delta uses sequence 1.
        /// </summary>
        private readonly string _sceneChannel = Guid.NewGuid().ToString("N");
        private long _sceneSequence;
        private bool _publishingScene;
        /// <summary>
        /// Highlights with more than 128 ids, or for another root, are ignored. An empty list
        /// clears the highlight only when it comes from the current owner, so one panel clearing
        /// does not erase another panel's highlight.
        /// </summary>
        private async Task HighlightChangeAsync(TaskRevisionHighlight change)
        {
            if (_disposed || change.RootId != RootId || change.SceneIds.Count > 128) return;
            if (change.SceneIds.Count == 0 && _impactOwner != change.Owner) return;
            _impactOwner = change.SceneIds.Count > 0 ? change.Owner : "";
            _impactNodes = change.SceneIds;
            if (_ready && _module != null) await _module.InvokeVoidAsync("highlightRevision", _host, change.Owner, change.SceneIds);
            if (!_disposed) StateHasChanged();
        }
        /// <summary>
        /// A null artifact closes the Artifact pane and a non-null one opens it.
        /// </summary>
        private void OpenArtifact(ProductionArtifact? artifact)
        {
            if (HasCostPrompt) return;
            _selectedArtifact = artifact;
            _artifactOpen = artifact != null;
        }
        private void CloseArtifact()
        {
            // Closing a preview returns to the Outputs list rather than to no pane.
            if (_artifactOpen && !HasCostPrompt) _panes.Show(ProductionPane.Outputs);
        }
        private async Task ChangeThemeAsync(string id)
        {
            // The module returns the theme it actually applied, which may differ from the id
            // requested.
            if (_ready) _theme = await _module!.InvokeAsync<string>("changeTheme", _host, id);
        }
        /// <summary>
        /// Each entry gives the id sent to the module, the button label, the swatch background and
        /// the group heading.
        /// </summary>
        private static readonly (string Id, string Name, string Accent, string Group)[] ThemeChoices =
        {
            ("graphite", "Graphite", "#cad8ee", "Classic"), ("midnight", "Midnight", "#aacdf8", "Classic"),
            ("violet", "Amethyst", "#d7bcf0", "Classic"), ("forest", "Forest", "#b3d7c6", "Classic"),
            ("copper", "Copper", "#e3c5a0", "Classic"), ("rose", "Rose", "#edbfd1", "Classic"),
            ("gold", "Gold", "#e7c67d", "Warm & light"), ("ivory", "Ivory gold", "#f4efe5", "Warm & light"),
            ("sky", "Sky", "#eaf0f7", "Warm & light"), ("sage", "Sage", "#eaf0e9", "Warm & light"),
            ("white", "White", "#fafbfc", "Neutral"), ("silver", "Light gray", "#e4e7eb", "Neutral"),
            ("gray", "Gray", "#4a5059", "Neutral"), ("charcoal", "Dark gray", "#2c2f34", "Neutral")
        };
        /// <summary>
        /// Accepts only the two known values. _orientationBusy disables the select until the module
        /// answers and the layout has been saved, with the save waiting for the board save to
        /// finish.
        /// </summary>
        private async Task ChangeOrientationAsync(ChangeEventArgs e)
        {
            if (!_ready || _module == null || _disposed || HasCostPrompt || _orientationBusy ||
                e.Value?.ToString() is not ("vertical" or "horizontal")) return;
            var owner = RootId;
            _orientationBusy = true;
            try
            {
                var applied = await _module.InvokeAsync<string>(
                    "setOrientation", _host, e.Value!.ToString(), owner.ToString("D"));
                if (_disposed || owner != RootId) return;
                _orientation = applied;
                await FlushViewAsync(true);
            }
            finally { _orientationBusy = false; }
        }
        private Task CloseDetails()
        {
            _details = false;
            return Task.CompletedTask;
        }
        /// <summary>
        /// Edits reported after the Program pane has closed are ignored, because the task snapshot
        /// is shown then.
        /// </summary>
        private Task ProgramChangedAsync()
        {
            if (_disposed || !_program) return Task.CompletedTask;
            Refresh();
            StateHasChanged();
            return Task.CompletedTask;
        }
        /// <summary>
        /// Saves the current layout first. When opening, it creates the program if none exists and
        /// refreshes its runs before switching, so the first program snapshot includes them.
        /// </summary>
        private async Task ToggleProgramAsync()
        {
            if (HasCostPrompt) return;
            await FlushViewAsync();
            var opening = !_program;
            if (opening)
            {
                if (MapStateService.GetTaskBusinessProgram(RootId) == null)
                    await MapStateService.EnsureTaskBusinessProgramAsync(RootId, _lifetime.Token);
                await MapStateService.RefreshTaskBusinessProgramRunsAsync(RootId, _lifetime.Token);
            }
            _program = opening;
            // Refresh runs after the flag change even when SetPane declined it, for example
            // because a cost prompt appeared during the awaits.
            Refresh();
        }
        private async Task CloseProgramAsync()
        {
            await FlushViewAsync();
            _program = false;
        }
        /// <summary>
        /// Values that do not parse as a Guid are ignored; otherwise the layout is saved before the
        /// parent is told to switch tasks.
        /// </summary>
        private async Task ChooseTask(ChangeEventArgs e)
        {
            if (Guid.TryParse(e.Value?.ToString(), out var id))
            {
                await FlushViewAsync();
                await OnTaskSelected.InvokeAsync(id);
            }
        }
        private async Task ChooseStep(ChangeEventArgs e)
        {
            var id = e.Value?.ToString() ?? "";
            // The scene is asked to focus the chosen id after selection, including the empty id
            // from the first option.
            await SelectProductionStep(id);
            if (_ready) await _module!.InvokeVoidAsync("focus", _host, id);
        }
        /// <summary>
        /// Mirrors ChangeOrientationAsync: only "important" and "all" are accepted, and the layout
        /// is saved after the module applies the mode.
        /// </summary>
        private async Task ChangeDetailModeAsync(ChangeEventArgs e)
        {
            if (!_ready || _module == null || _disposed || HasCostPrompt || _detailModeBusy ||
                e.Value?.ToString() is not ("important" or "all")) return;
            var owner = RootId;
            _detailModeBusy = true;
            try
            {
                var applied = await _module.InvokeAsync<string>(
                    "setDetailMode", _host, e.Value!.ToString(), owner.ToString("D"));
                if (_disposed || owner != RootId) return;
                _detailMode = applied;
                await FlushViewAsync(true);
            }
            finally { _detailModeBusy = false; }
        }
        private async Task OverviewAsync()
        {
            if (HasCostPrompt) return;
            await FlushViewAsync();
            var leaveProgram = _program;
            // Show bypasses SetPane, so leaving the Program pane this way does not refresh on its
            // own; the explicit Refresh below swaps back to the task snapshot.
            _panes.Show(ProductionPane.None);
            if (leaveProgram) Refresh();
            _showArtifacts = false;
            if (_ready)
            {
                await _module!.InvokeVoidAsync("setArtifacts", _host, false);
                await _module.InvokeVoidAsync("overview", _host);
            }
        }
        /// <summary>
        /// Keeps the scene's artifact display in step with the Outputs pane, shown exactly while
        /// that pane is open.
        /// </summary>
        private async Task ToggleOutputsAsync()
        {
            if (HasCostPrompt) return;
            _outputs = !_outputs;
            _showArtifacts = _outputs;
            if (_ready) await _module!.InvokeVoidAsync("setArtifacts", _host, _showArtifacts);
        }
        private bool _saving;
        /// <summary>
        /// A second click during a save is ignored; the Refresh after saving picks up the new save
        /// notice and output folder.
        /// </summary>
        private async Task SaveOutputsAsync()
        {
            if (_saving) return;
            _saving = true;
            try { await MapStateService.SaveTaskProductionOutputsAsync(RootId); Refresh(); }
            finally { _saving = false; }
        }
        /// <summary>
        /// Idempotent. _disposed is set first so in-flight awaits stop before touching state, then
        /// the refresh loop is cancelled, events are unhooked, the pane session is released and the
        /// scene is closed before the module and references are disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_disposed) return;
            _disposed = true;
            _lifetime.Cancel();
            MapStateService.OnChange -= Changed;
            MapStateService.CanvasTaskRunsChanged -= Changed;
            Ai.Changed -= Changed;
            PaneSession.Release(_paneOwner);
            if (_module != null)
            {
                try { await _module.InvokeVoidAsync("close", _host); await _module.DisposeAsync(); }
                catch { }
            }
            _self?.Dispose();
            _lifetime.Dispose();
        }
    }
}
