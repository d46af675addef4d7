/*
 * Renders a floating side panel for one canvas image batch and its step flow by building the
 * Blazor render tree by hand, and sends the user's choices back through MindMapStateService.
 * OnParametersSet resets per-root UI state when RootId changes, and it lays the flow's steps out
 * in dependency columns only when the plan key changes. RenderChart then draws those cached
 * positions as step buttons joined by SVG curves. Run, replan, step retry, review, regenerate and
 * keep-previous buttons all go through Act, which allows one action at a time and turns failures
 * into an error line. Text typed into review and revision boxes stays in _itemFeedback until an
 * action sends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Markup is written with literal sequence numbers, and each helper uses its own range: header
/// 12–32, summary 35–64, stop 65–69, run/replan 70–107, chart 108–153, detail 154–172, reviews
/// 173–205, export 206–211, items 212–274 and style 275. The diff therefore matches frames by
/// source position across renders, and a new element needs a number not already used elsewhere.
/// </summary>
public class CanvasTaskFlowPanel : ComponentBase
{
    /// <summary>
    /// Supplies the batch actions, the batch lookup used for error text, image previews, canvas
    /// node selection and task stopping.
    /// </summary>
    [Inject]
    private MindMapStateService MapStateService { get; set; } = default!;

    /// <summary>
    /// Batch being shown. When its Flow is null, only the style block renders, and OnParametersSet
    /// computes no layout.
    /// </summary>
    [Parameter, EditorRequired]
    public CanvasImageBatch State { get; set; } = default!;

    /// <summary>
    /// Passed to every service call. A change resets per-root UI state in OnParametersSet, and the
    /// value also forms the id of the SVG arrow marker.
    /// </summary>
    [Parameter]
    public Guid RootId { get; set; }

    /// <summary>
    /// When true, a Stop button replaces Run and replan, step retry and item revision controls are
    /// hidden, review approval is disabled, and Act returns at once.
    /// </summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <summary>
    /// When non-empty, this overwrites the local selection on every parameter set, so a
    /// parent-supplied id replaces an earlier click each time parameters arrive again.
    /// </summary>
    [Parameter]
    public string SelectedStepId { get; set; } = "";

    /// <summary>
    /// Wired straight to the × button. The panel never hides itself, and the parent decides what
    /// closing means.
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// When true, only the header renders. Root changes reset it to expanded.
    /// </summary>
    private bool _collapsed;
    /// <summary>
    /// Replan request text, committed on the textarea's change event and sent with "flow-replan".
    /// It is cleared only when RootId changes.
    /// </summary>
    private string _feedback = "";
    /// <summary>
    /// Step id whose detail section is shown. An empty string or an unknown id shows no detail.
    /// </summary>
    private string _selectedStep = "";
    /// <summary>
    /// True for the whole of Act, including its awaited service call. It disables action buttons
    /// and makes overlapping Act calls return without doing anything.
    /// </summary>
    private bool _acting;
    /// <summary>
    /// Local error shown in preference to State.Error. Act clears it when it starts, and a root
    /// change clears it too.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Last RootId seen. It starts as Guid.Empty, so the first parameter set with a non-empty root
    /// runs the reset branch.
    /// </summary>
    private Guid _owner;
    /// <summary>
    /// PlanKey value that _positions was last computed for. Layout is redone only when the key
    /// differs.
    /// </summary>
    private string _layoutKey = "";
    /// <summary>
    /// Pixel size of the chart area, derived from the deepest level and the fullest column in
    /// OnParametersSet.
    /// </summary>
    private int _graphWidth;
    private int _graphHeight;

    /// <summary>
    /// Draft text keyed by item key for revision boxes and by step id for review boxes, both in
    /// this one dictionary.
    /// </summary>
    private readonly Dictionary<string, string> _itemFeedback = new();
    /// <summary>
    /// Top-left pixel corner of each step box, keyed by step id and filled in dependency order by
    /// OnParametersSet.
    /// </summary>
    private readonly Dictionary<string, (int X, int Y)> _positions = new();

    /// <summary>
    /// Disables Run. It counts items that are failed, uncertain or still generating, and steps that
    /// are failed or uncertain. It dereferences Flow with the null-forgiving operator, so it is
    /// only evaluated from RenderRunAndReplan, which runs with a non-null flow.
    /// </summary>
    private bool HasUnresolved => State.Items.Any(i => i.Status is "failed" or "uncertain" or "generating")
        || State.Flow!.Steps.Any(s => s.Status is "failed" or "uncertain");

    /// <summary>
    /// Returns an empty string for keys that have no draft yet, so textareas never receive null.
    /// </summary>
    private string Feedback(string key) => _itemFeedback.GetValueOrDefault(key) ?? "";

    /// <summary>
    /// Cubic curve from the right edge of the source box to the left edge of the target box, both
    /// at vertical mid-height. The offsets match the 160×64 step size in PanelStyle. Example: from
    /// (16,16) to (210,16) gives "M 176 48 C 193 48, 193 48, 210 48".
    /// </summary>
    private static string Line((int X, int Y) from, (int X, int Y) to) =>
        $"M {from.X + 160} {from.Y + 32} C {from.X + 177} {from.Y + 32}, {to.X - 17} {to.Y + 32}, {to.X} {to.Y + 32}";

    protected override void OnParametersSet()
    {
        // A different root means another batch, so error, drafts, selection and collapse state
        // from the previous one are dropped.
        if (_owner != RootId)
        {
            _owner = RootId;
            _error = null;
            _feedback = "";
            _itemFeedback.Clear();
            _selectedStep = "";
            _collapsed = false;
        }
        // Applied after the reset, so a parent-supplied selection survives the root change.
        if (!string.IsNullOrEmpty(SelectedStepId)) _selectedStep = SelectedStepId;
        var flow = State.Flow;
        // Returns when there is no flow or it has no steps. Positions and sizes then keep their
        // previous values, and RenderChart is not called for an empty flow anyway.
        if (flow is not { Steps.Count: > 0 }) return;
        var key = CanvasTaskFlowPolicy.PlanKey(State);
        // Skips the layout work when the plan key is unchanged, so updates that leave PlanKey the
        // same keep the existing positions.
        if (_layoutKey == key) return;
        _layoutKey = key;
        _positions.Clear();
        var dependencies = CanvasTaskFlowPolicy.Dependencies(flow);
        var levels = new Dictionary<string, int>();
        var columns = new Dictionary<int, int>();
        // The levels[p] lookup below requires Order to yield every prerequisite before the steps
        // that depend on it, or the dictionary indexer throws.
        foreach (var id in CanvasTaskDependencies.Order(dependencies))
        {
            // A step with no prerequisites is level 0; otherwise it sits one level past its
            // deepest prerequisite. Example: if A is level 0 and B (after A) is level 1, then C
            // after A and B is level 2.
            var level = dependencies[id].Count == 0 ? 0 : dependencies[id].Max(p => levels[p]) + 1;
            levels[id] = level;
            // Row is the number of steps already placed at this level, so steps stack top to
            // bottom in the order Order yields them.
            var row = columns.GetValueOrDefault(level);
            columns[level] = row + 1;
            // Horizontal pitch is 194 (160 box plus 34 gap) and vertical pitch is 84 (64 box plus
            // 20 gap), with a 16 px margin.
            _positions[id] = (16 + level * 194, 16 + row * 84);
        }
        // Example: two roots and one step after both give levels 0, 0 and 1 with row counts {0:2,
        // 1:1}. Width is 32 + 2×194 = 420 and height is 32 + 2×84 = 200.
        _graphWidth = 32 + (levels.Values.Max() + 1) * 194;
        _graphHeight = 32 + columns.Values.Max() * 84;
    }

    /// <summary>
    /// Sends one batch action to the service. action names the operation, key names a step or item
    /// where needed, and feedback carries the user's text.
    /// </summary>
    private async Task Act(string action, string key = "", string feedback = "")
    {
        // Guards against a second click while a call is in flight, or while the batch is running,
        // even if a button was rendered enabled.
        if (_acting || Busy) return;
        // Root and revision are read before the await. The revision sent is the one the user was
        // looking at, and results are applied only if the panel still shows that root afterwards.
        var owner = RootId;
        var revision = State.Revision;
        _acting = true;
        _error = null;
        try
        {
            var ok = await MapStateService.RunCanvasImageBatchActionAsync(
                owner, revision, action, key, feedback);
            // A false result sets an error only when RootId is unchanged. It prefers the batch's
            // own error text and falls back to a generic message when that is null.
            if (!ok && owner == RootId)
                _error = MapStateService.GetCanvasImageBatch(owner)?.Error
                    ?? "The flow changed; review its current state.";
        }
        catch (OperationCanceledException)
        {
            // This catch must precede the general Exception catch. A cancelled call shows a stop
            // message rather than the exception text.
            if (owner == RootId) _error = "Stopped. Finished results remain saved.";
        }
        catch (Exception ex)
        {
            // Other failures show their message, again only if the panel still shows the same
            // root.
            if (owner == RootId) _error = ex.Message;
        }
        finally
        {
            // Runs on success, failure and cancellation, so buttons are always re-enabled. The
            // event callback re-renders the component after the task completes.
            _acting = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var flow = State.Flow;
        // Without a flow, nothing but the style block renders.
        if (flow != null)
        {
            builder.OpenElement(0, "aside");
            builder.AddAttribute(1, "class", "task-flow-panel");
            builder.AddAttribute(2, "data-task-flow-panel", "true");
            builder.AddAttribute(3, "data-task-id", RootId);
            builder.AddAttribute(4, "data-stage", State.Stage);
            builder.AddAttribute(5, "aria-label", "AI Task workflow");
            // These six events stop propagating at the panel, so pointer, click, wheel and key
            // input inside it does not reach ancestor elements.
            builder.AddEventStopPropagationAttribute(6, "onpointerdown", true);
            builder.AddEventStopPropagationAttribute(7, "onmousedown", true);
            builder.AddEventStopPropagationAttribute(8, "onmouseup", true);
            builder.AddEventStopPropagationAttribute(9, "onclick", true);
            builder.AddEventStopPropagationAttribute(10, "onwheel", true);
            builder.AddEventStopPropagationAttribute(11, "onkeydown", true);
            RenderHeader(builder);
            if (!_collapsed)
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "class", "task-flow-scroll");
                RenderSummary(builder, flow);
                // While Busy, only Stop is offered. It calls StopCanvasTask directly instead of
                // going through Act, so _acting does not block it.
                if (Busy)
                {
                    builder.OpenElement(65, "button");
                    builder.AddAttribute(66, "type", "button");
                    builder.AddAttribute(67, "class", "task-flow-stop");
                    builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MapStateService.StopCanvasTask(RootId); }));
                    builder.AddContent(69, "Stop Task");
                    builder.CloseElement();
                }
                else
                {
                    RenderRunAndReplan(builder, flow);
                }
                // The chart is drawn only when steps exist, because positions are computed only in
                // that case.
                if (flow.Steps.Count > 0) RenderChart(builder, flow);
                RenderSelectedStep(builder, flow);
                RenderReviews(builder, flow);
                // Export notice appears once the batch has a non-empty export path.
                if (State.ExportPath.Length > 0)
                {
                    builder.OpenElement(206, "div");
                    builder.AddAttribute(207, "class", "task-flow-export");
                    builder.AddMarkupContent(208, "<strong>Ready for your development AI</strong>");
                    builder.OpenElement(209, "code");
                    builder.AddContent(210, State.ExportPath);
                    builder.CloseElement();
                    builder.AddMarkupContent(211, "<p>README.md and manifest.json describe the complete pack, including which images received visual approval.</p>");
                    builder.CloseElement();
                }
                RenderItems(builder);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Emitted on every render, outside the aside and even without a flow, so the classes are
        // always styled.
        builder.AddMarkupContent(275, PanelStyle);
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(12, "header");
        builder.OpenElement(13, "div");
        builder.AddMarkupContent(14, "<small>TASK · LIVE WORKFLOW</small>");
        builder.OpenElement(15, "strong");
        builder.AddContent(16, State.Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n            ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "task-flow-header-actions");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "aria-label", "Collapse Task workflow");
        builder.AddAttribute(23, "title", "Collapse");
        // Toggles collapse. The event callback re-renders, and the symbol changes between "+" and
        // "−".
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _collapsed = !_collapsed; }));
        builder.AddContent(25, _collapsed ? "+" : "−");
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n                ");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "aria-label", "Close Task panel");
        builder.AddAttribute(30, "title", "Close Task panel");
        // Forwards the click to the parent's OnClose callback.
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddMarkupContent(32, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderSummary(RenderTreeBuilder builder, CanvasTaskFlow flow)
    {
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "task-flow-progress");
        builder.AddAttribute(37, "role", "status");
        // Hyphens become spaces for display, e.g. stage "plan-failed" shows as "plan failed",
        // followed by completed/total steps and ready/total images.
        builder.AddContent(38, State.Stage.Replace('-', ' '));
        builder.AddMarkupContent(39, " · ");
        builder.AddContent(40, flow.Steps.Count(s => s.Status == "completed"));
        builder.AddContent(41, "/");
        builder.AddContent(42, flow.Steps.Count);
        builder.AddMarkupContent(43, " steps · ");
        builder.AddContent(44, State.Items.Count(i => i.Status == "ready"));
        builder.AddContent(45, "/");
        builder.AddContent(46, State.Items.Count);
        builder.AddContent(47, " images");
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n                ");
        builder.OpenElement(49, "p");
        builder.AddAttribute(50, "class", "task-flow-muted");
        builder.AddMarkupContent(51, "Codex · ");
        builder.AddContent(52, State.Quality);
        builder.AddMarkupContent(53, " · ");
        builder.AddContent(54, State.UsedRequests);
        builder.AddMarkupContent(55, " image attempt(s) · ");
        builder.AddContent(56, flow.TextRequests);
        builder.AddContent(57, " analysis request(s). No automatic paid-provider switch.");
        builder.CloseElement();
        // An alert is shown when either error is non-blank. The text prefers _error whenever it is
        // non-null.
        if (!string.IsNullOrWhiteSpace(_error) || !string.IsNullOrWhiteSpace(State.Error))
        {
            builder.OpenElement(58, "p");
            builder.AddAttribute(59, "role", "alert");
            builder.AddAttribute(60, "class", "task-flow-error");
            builder.AddContent(61, _error ?? State.Error);
            builder.CloseElement();
        }
        // Shown only when the flow carries a non-empty change summary.
        if (!string.IsNullOrEmpty(flow.ChangeSummary))
        {
            builder.OpenElement(62, "p");
            builder.AddAttribute(63, "class", "task-flow-notice");
            builder.AddContent(64, flow.ChangeSummary);
            builder.CloseElement();
        }
    }

    private void RenderRunAndReplan(RenderTreeBuilder builder, CanvasTaskFlow flow)
    {
        // Run is hidden for an empty flow and once the stage is "flow-completed". Replan controls
        // below render in both cases.
        if (flow.Steps.Count > 0 && State.Stage != "flow-completed")
        {
            builder.OpenElement(70, "button");
            builder.AddAttribute(71, "type", "button");
            builder.AddAttribute(72, "class", "task-flow-primary");
            builder.AddAttribute(73, "data-flow-run", "true");
            // Blazor omits a boolean attribute when its value is false, so the button is enabled
            // unless an action is in flight or work is unresolved.
            builder.AddAttribute(74, "disabled", _acting || HasUnresolved);
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Act("flow-run", "", "")));
            builder.AddMarkupContent(76, "Run this flow · ");
            builder.AddContent(77, CanvasTaskFlowPolicy.PendingImages(State));
            builder.AddContent(78, " image request(s)");
            builder.CloseElement();
            builder.AddMarkupContent(79, "\n                        ");
            builder.OpenElement(80, "p");
            builder.AddAttribute(81, "class", "task-flow-muted");
            builder.AddContent(82, "This permits only the displayed workflow and pending image count, plus ");
            // Counts only analyze steps still pending, which is the number of analysis requests a
            // run would add.
            builder.AddContent(83, flow.Steps.Count(s => s.Kind == "analyze" && s.Status == "pending"));
            builder.AddContent(84, " analysis step(s). ");
            // Any export step not yet completed selects the warning that a new asset folder may be
            // created.
            var exports = flow.Steps.Any(s => s.Kind == "export" && s.Status != "completed");
            builder.AddContent(85, exports
                ? "It may create a NEW asset folder inside this project. Existing files are never overwritten."
                : "Results remain on the canvas; this flow does not write an exported asset pack.");
            builder.CloseElement();
            if (HasUnresolved)
            {
                // Shown when unresolved work disables Run, pointing the user to the per-step and
                // per-item controls.
                builder.AddMarkupContent(86, "<p class=\"task-flow-muted\">Review or retry failed/interrupted work below. Run does not repeat those requests silently.</p>");
            }
        }
        var planFailed = State.Stage == "plan-failed";
        builder.OpenElement(87, "details");
        builder.AddAttribute(88, "class", "task-flow-replan");
        // Opens the replan section automatically when planning failed, so the retry box is visible
        // without a click.
        builder.AddAttribute(89, "open", planFailed);
        builder.OpenElement(90, "summary");
        builder.AddContent(91, planFailed ? "Retry workflow planning" : "Change the workflow with AI");
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n                        ");
        builder.OpenElement(93, "textarea");
        builder.AddAttribute(94, "aria-label", "Workflow change request");
        builder.AddAttribute(95, "maxlength", "3000");
        builder.AddAttribute(96, "placeholder", "For example: skip samples; make the two groups independently; keep finished images; change only the shield...");
        builder.AddAttribute(97, "value", BindConverter.FormatValue(_feedback));
        // FormatValue plus CreateBinder is what @bind produces. _feedback updates only when the
        // textarea fires change, not on every keystroke.
        builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _feedback = value, _feedback));
        // Tells the renderer that the onchange handler updates "value", so the browser's textarea
        // value and the component field stay in step.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n                        ");
        builder.OpenElement(100, "button");
        builder.AddAttribute(101, "type", "button");
        builder.AddAttribute(102, "data-flow-replan", "true");
        // Replan is blocked only during an action or while any item or step is "uncertain". Failed
        // work does not block it, unlike Run.
        var replanBlocked = _acting
            || State.Items.Any(i => i.Status == "uncertain")
            || flow.Steps.Any(s => s.Status == "uncertain");
        builder.AddAttribute(103, "disabled", replanBlocked);
        // Sends the replan text as stored at click time.
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Act("flow-replan", "", _feedback)));
        builder.AddContent(105, "Update flow only");
        builder.CloseElement();
        builder.AddMarkupContent(106, "\n                        ");
        builder.AddMarkupContent(107, "<p class=\"task-flow-muted\">AI proposes a new flow. Identical finished work is reused; changed work waits for Run. No images are generated just by editing the plan.</p>");
        builder.CloseElement();
    }

    private void RenderChart(RenderTreeBuilder builder, CanvasTaskFlow flow)
    {
        builder.OpenElement(108, "details");
        builder.AddAttribute(109, "class", "task-flow-chart-details");
        // Name-only attribute renders "open" present, so the chart section starts expanded.
        builder.AddAttribute(110, "open");
        builder.AddMarkupContent(111, "<summary>AI-created workflow · click a step</summary>\n                        ");
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "task-flow-chart-scroll");
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "task-flow-chart");
        builder.AddAttribute(116, "data-flow-chart", "true");
        // Step buttons are absolutely positioned (see PanelStyle), so the chart div needs this
        // explicit size for the scroll container to scroll.
        builder.AddAttribute(117, "style", $"width:{_graphWidth}px;height:{_graphHeight}px");
        builder.OpenElement(118, "svg");
        builder.AddAttribute(119, "width", _graphWidth);
        builder.AddAttribute(120, "height", _graphHeight);
        builder.AddAttribute(121, "aria-hidden", "true");
        builder.OpenElement(122, "defs");
        builder.OpenElement(123, "marker");
        // The id includes RootId in "N" format. The marker-end reference below uses the same
        // format, so several panels on one page keep distinct markers.
        builder.AddAttribute(124, "id", "flow-arrow-" + RootId.ToString("N"));
        builder.AddAttribute(125, "viewBox", "0 0 10 10");
        builder.AddAttribute(126, "refX", "8");
        builder.AddAttribute(127, "refY", "5");
        builder.AddAttribute(128, "markerWidth", "5");
        builder.AddAttribute(129, "markerHeight", "5");
        builder.AddAttribute(130, "orient", "auto-start-reverse");
        builder.AddMarkupContent(131, "<path d=\"M 0 0 L 10 5 L 0 10 z\" fill=\"#777\"></path>");
        builder.CloseElement();
        builder.CloseElement();
        // One curve is drawn per prerequisite listed in a step's After, from that prerequisite to
        // the step.
        foreach (var target in flow.Steps)
        {
            foreach (var source in target.After)
            {
                // An edge is skipped when either end has no computed position.
                if (!_positions.TryGetValue(source, out var from) || !_positions.TryGetValue(target.Id, out var to)) continue;
                builder.OpenElement(132, "path");
                // Edge colour follows the dependent step's status. PanelStyle animates "running"
                // edges with a moving dash.
                builder.AddAttribute(133, "class", "task-flow-edge state-" + target.Status);
                builder.AddAttribute(134, "data-flow-edge", source + ":" + target.Id);
                builder.AddAttribute(135, "d", Line(from, to));
                builder.AddAttribute(136, "fill", "none");
                builder.AddAttribute(137, "marker-end", $"url(#flow-arrow-{RootId:N})");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        foreach (var step in flow.Steps)
        {
            // A step missing from _positions gets (0,0), which places it at the chart's top-left
            // corner.
            var position = _positions.GetValueOrDefault(step.Id);
            builder.OpenElement(138, "button");
            builder.AddAttribute(139, "type", "button");
            builder.AddAttribute(140, "class", $"task-flow-step state-{step.Status} {(_selectedStep == step.Id ? "chosen" : "")}");
            builder.AddAttribute(141, "data-flow-step", step.Id);
            builder.AddAttribute(142, "data-kind", step.Kind);
            builder.AddAttribute(143, "data-status", step.Status);
            builder.AddAttribute(144, "style", $"left:{position.X}px;top:{position.Y}px");
            builder.AddAttribute(145, "title", step.Instruction);
            // Click sets the local selection, and RenderSelectedStep shows its detail on the
            // re-render.
            builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedStep = step.Id; }));
            // Keying by step id keeps each button matched to its step when the list changes order.
            builder.SetKey(step.Id);
            builder.AddMarkupContent(147, "<span class=\"task-flow-step-dot\" aria-hidden=\"true\"></span>");
            builder.OpenElement(148, "strong");
            builder.AddContent(149, step.Title);
            builder.CloseElement();
            builder.OpenElement(150, "small");
            builder.AddContent(151, step.Status.Replace('-', ' '));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(152, "\n                        ");
        builder.AddMarkupContent(153, "<p class=\"task-flow-muted\">Lines are real prerequisites. Independent branches can proceed past another branch's review. Image requests currently run one at a time.</p>");
        builder.CloseElement();
    }

    private void RenderSelectedStep(RenderTreeBuilder builder, CanvasTaskFlow flow)
    {
        // Returns null for an empty or unknown selection, and throws if two steps share the
        // selected id.
        var selected = flow.Steps.SingleOrDefault(s => s.Id == _selectedStep);
        if (selected == null) return;
        builder.OpenElement(154, "section");
        builder.AddAttribute(155, "class", "task-flow-step-detail");
        builder.OpenElement(156, "strong");
        builder.AddContent(157, selected.Title);
        builder.CloseElement();
        builder.OpenElement(158, "p");
        builder.AddContent(159, selected.Instruction);
        builder.CloseElement();
        if (selected.ReferenceItems.Count > 0)
        {
            builder.OpenElement(160, "p");
            builder.AddContent(161, "Uses earlier images: ");
            builder.AddContent(162, string.Join(", ", selected.ReferenceItems));
            builder.CloseElement();
        }
        if (selected.Result.Length > 0)
        {
            builder.OpenElement(163, "pre");
            builder.AddContent(164, selected.Result);
            builder.CloseElement();
        }
        if (selected.Error.Length > 0)
        {
            builder.OpenElement(165, "p");
            builder.AddAttribute(166, "class", "task-flow-error");
            builder.AddContent(167, selected.Error);
            builder.CloseElement();
        }
        // Retry is offered only when not busy, for failed or uncertain steps, and never for
        // image-generate or human-review steps, which are handled through item regeneration and
        // the review sections.
        var retryable = !Busy
            && selected.Status is "failed" or "uncertain"
            && selected.Kind is not ("image-generate" or "human-review");
        if (retryable)
        {
            builder.OpenElement(168, "button");
            builder.AddAttribute(169, "type", "button");
            builder.AddAttribute(170, "disabled", _acting);
            builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Act("flow-retry-step", selected.Id, "")));
            builder.AddContent(172, "Allow this step to be retried");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderReviews(RenderTreeBuilder builder, CanvasTaskFlow flow)
    {
        // Renders one approval section for each human-review step that is waiting for the user.
        foreach (var step in flow.Steps.Where(s => s.Kind == "human-review" && s.Status == "waiting-user"))
        {
            builder.OpenElement(173, "section");
            builder.AddAttribute(174, "class", "task-flow-review");
            builder.AddAttribute(175, "data-flow-review", step.Id);
            builder.SetKey(step.Id);
            builder.OpenElement(176, "strong");
            builder.AddContent(177, step.Title);
            builder.CloseElement();
            builder.OpenElement(178, "p");
            builder.AddContent(179, step.Instruction);
            builder.CloseElement();
            builder.AddMarkupContent(180, "\n                        ");
            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "task-flow-review-images");
            foreach (var key in step.Items)
            {
                // Single throws when no item, or more than one, has this key, so each review item
                // key must match exactly one batch item.
                var item = State.Items.Single(i => i.Key == key);
                builder.OpenElement(183, "button");
                builder.AddAttribute(184, "type", "button");
                builder.AddAttribute(185, "title", item.Name);
                // Selects the item's output node on the canvas. The boolean argument is passed as
                // true for every selection made from this panel.
                builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MapStateService.SelectNode(item.OutputNodeId, true); }));
                builder.OpenElement(187, "img");
                builder.AddAttribute(188, "src", MapStateService.GetCanvasImageBatchPreview(item.OutputNodeId));
                builder.AddAttribute(189, "alt", item.Name);
                builder.CloseElement();
                builder.OpenElement(190, "small");
                builder.AddContent(191, item.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(192, "\n                        ");
            builder.OpenElement(193, "textarea");
            builder.AddAttribute(194, "aria-label", "Answer " + step.Id);
            builder.AddAttribute(195, "value", Feedback(step.Id));
            // Stores the draft on every keystroke under the step id. The value attribute reads it
            // back, so re-renders keep the text.
            builder.AddAttribute(196, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _itemFeedback[step.Id] = e.Value?.ToString() ?? string.Empty; }));
            builder.AddAttribute(197, "maxlength", "3000");
            builder.AddAttribute(198, "placeholder", "Add your choice or guidance for the following steps...");
            builder.CloseElement();
            builder.AddMarkupContent(199, "\n                        ");
            builder.OpenElement(200, "button");
            builder.AddAttribute(201, "type", "button");
            builder.AddAttribute(202, "class", "task-flow-primary");
            // Disabled during an action and while the batch runs, which matches the two
            // early-return checks in Act.
            builder.AddAttribute(203, "disabled", _acting || Busy);
            // Sends the review text held at click time with the step id.
            builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Act("flow-review", step.Id, Feedback(step.Id))));
            builder.AddContent(205, "Approve this step & continue");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderItems(RenderTreeBuilder builder)
    {
        builder.OpenElement(212, "details");
        // The items list opens automatically when any item failed or is uncertain.
        builder.AddAttribute(213, "open", State.Items.Any(i => i.Status is "failed" or "uncertain"));
        builder.OpenElement(214, "summary");
        builder.AddContent(215, "Source brief & output items (");
        builder.AddContent(216, State.Items.Count);
        builder.AddContent(217, ")");
        builder.CloseElement();
        builder.AddMarkupContent(218, "\n                    ");
        builder.OpenElement(219, "p");
        builder.AddContent(220, State.Style);
        builder.CloseElement();
        builder.OpenElement(221, "p");
        builder.AddAttribute(222, "class", "task-flow-muted");
        builder.AddContent(223, State.References.Count);
        builder.AddContent(224, " original image reference(s). The selected text is frozen. Static PNG only; no video or source-code changes in this flow.");
        builder.CloseElement();
        foreach (var item in State.Items)
        {
            // A troubled item opens its own instruction section and is the only kind eligible for
            // keep-previous.
            var troubled = item.Status is "failed" or "uncertain";
            builder.OpenElement(225, "article");
            builder.AddAttribute(226, "class", "task-flow-item");
            builder.AddAttribute(227, "data-flow-item", item.Key);
            builder.AddAttribute(228, "data-status", item.Status);
            // Keying by item key keeps each article and its textarea matched to the same item
            // across renders.
            builder.SetKey(item.Key);
            builder.OpenElement(229, "div");
            builder.AddAttribute(230, "class", "task-flow-item-head");
            // A preview appears only for items with an output node. Guid.Empty means no image
            // exists yet.
            if (item.OutputNodeId != Guid.Empty)
            {
                builder.OpenElement(231, "button");
                builder.AddAttribute(232, "type", "button");
                builder.AddAttribute(233, "class", "task-flow-preview");
                builder.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MapStateService.SelectNode(item.OutputNodeId, true); }));
                builder.OpenElement(235, "img");
                builder.AddAttribute(236, "src", MapStateService.GetCanvasImageBatchPreview(item.OutputNodeId));
                builder.AddAttribute(237, "alt", item.Name);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(238, "div");
            builder.OpenElement(239, "strong");
            builder.AddContent(240, item.Name);
            builder.CloseElement();
            builder.OpenElement(241, "small");
            // Shows the file name as key plus ".png", the pixel size and the raw status.
            builder.AddContent(242, item.Key + ".png");
            builder.AddMarkupContent(243, " · ");
            builder.AddContent(244, item.Width);
            builder.AddMarkupContent(245, " × ");
            builder.AddContent(246, item.Height);
            builder.AddMarkupContent(247, " · ");
            builder.AddContent(248, item.Status);
            builder.CloseElement();
            builder.OpenElement(249, "small");
            builder.AddContent(250, item.Approved ? "Visually approved" : "No separate visual approval");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (item.Error.Length > 0)
            {
                builder.OpenElement(251, "p");
                builder.AddAttribute(252, "class", "task-flow-error");
                builder.AddContent(253, item.Error);
                builder.CloseElement();
            }
            builder.OpenElement(254, "details");
            builder.AddAttribute(255, "open", troubled);
            builder.AddMarkupContent(256, "<summary>Instruction &amp; revision</summary>");
            builder.OpenElement(257, "p");
            builder.AddContent(258, item.Prompt);
            builder.CloseElement();
            // Revision controls are hidden while the batch runs and for items still pending or
            // generating.
            if (!Busy && item.Status is not ("pending" or "generating"))
            {
                builder.OpenElement(259, "textarea");
                builder.AddAttribute(260, "aria-label", "Revise flow item " + item.Key);
                builder.AddAttribute(261, "maxlength", "3000");
                builder.AddAttribute(262, "value", Feedback(item.Key));
                builder.AddAttribute(263, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _itemFeedback[item.Key] = e.Value?.ToString() ?? string.Empty; }));
                builder.CloseElement();
                builder.AddMarkupContent(264, "\n                                    ");
                builder.OpenElement(265, "button");
                builder.AddAttribute(266, "type", "button");
                // Regenerate is allowed while fewer than five attempts were made. Example:
                // Attempts 4 is enabled and Attempts 5 is disabled.
                builder.AddAttribute(267, "disabled", _acting || !(item.Attempts < 5));
                builder.AddAttribute(268, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Act("flow-retry-item", item.Key, Feedback(item.Key))));
                builder.AddMarkupContent(269, "Regenerate this image · 1 request");
                builder.CloseElement();
                // Keep-previous needs a troubled item that has been validated and already has an
                // output node. It sends no feedback text.
                if (troubled && item.Validated && item.OutputNodeId != Guid.Empty)
                {
                    builder.OpenElement(270, "button");
                    builder.AddAttribute(271, "type", "button");
                    builder.AddAttribute(272, "disabled", _acting);
                    builder.AddAttribute(273, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Act("flow-keep-previous", item.Key, "")));
                    builder.AddMarkupContent(274, "Keep previous image · no request");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Step boxes are 160×64 here, matching Line's +160 and +32 offsets and the 194/84 layout pitch
    /// in OnParametersSet. State classes such as state-running and state-failed colour both steps
    /// and edges, and a dark-scheme media query restyles the panel.
    /// </summary>
    private const string PanelStyle = "<style>\n.task-flow-panel{position:fixed;right:18px;top:76px;width:560px;max-width:calc(100vw - 90px);max-height:calc(100vh - 190px);z-index:10020;background:linear-gradient(180deg,rgba(255,255,255,.985),rgba(248,250,252,.97));color:#20242a;border:1px solid rgba(148,163,184,.38);border-radius:18px;box-shadow:0 24px 64px rgba(15,23,42,.18),0 8px 24px rgba(15,23,42,.08),inset 0 1px 0 rgba(255,255,255,.9);backdrop-filter:blur(18px);pointer-events:auto;display:flex;flex-direction:column;font-size:12px;line-height:1.5;overflow:hidden;animation:taskFlowPanelIn .18s ease-out}\n.task-flow-panel header{padding:14px 15px;display:flex;align-items:center;justify-content:space-between;gap:12px;border-bottom:1px solid rgba(203,213,225,.7);background:linear-gradient(135deg,rgba(15,23,42,.96),rgba(51,65,85,.94));color:#fff}.task-flow-panel header strong{display:block;font-size:15px;letter-spacing:-.01em}.task-flow-panel header small{font-size:9px;color:#cbd5e1;letter-spacing:.14em;font-weight:800}.task-flow-header-actions{display:flex;align-items:center;gap:6px}.task-flow-panel .task-flow-header-actions button{width:30px;height:30px;padding:0;border:1px solid rgba(255,255,255,.18);background:rgba(255,255,255,.08);color:#fff}.task-flow-panel .task-flow-header-actions button:hover{background:rgba(255,255,255,.16)}.task-flow-scroll{overflow-y:auto;padding:14px;min-height:0;scrollbar-width:thin}.task-flow-panel button{border:1px solid #d5d5d5;border-radius:8px;padding:7px 10px;background:#f6f6f6;color:#282828;cursor:pointer;max-width:100%;font-weight:600}.task-flow-panel button:disabled{opacity:.45;cursor:default}.task-flow-panel .task-flow-primary{background:#303030;color:white;width:100%;margin-top:7px}.task-flow-muted{font-size:11px;color:#727272;margin:6px 0 12px}.task-flow-error{font-size:11px;color:#a82e24;overflow-wrap:anywhere}.task-flow-notice,.task-flow-export{background:#f3f7f1;border:1px solid #d4dfcd;border-radius:9px;padding:10px}.task-flow-panel details{margin-top:10px}.task-flow-panel summary{cursor:pointer;font-weight:600}.task-flow-panel textarea{display:block;width:100%;min-height:58px;resize:vertical;border:1px solid #ccc;border-radius:7px;padding:8px;margin:8px 0;box-sizing:border-box;background:#fff;color:#252525}.task-flow-progress{font-weight:800;color:#334155}.task-flow-chart-scroll{overflow:auto;max-height:330px;margin-top:10px;border:1px solid rgba(203,213,225,.7);border-radius:14px;background:radial-gradient(circle at 1px 1px,rgba(148,163,184,.18) 1px,transparent 1px) 0 0/18px 18px,#f8fafc}.task-flow-chart{position:relative}.task-flow-chart svg{position:absolute;inset:0;pointer-events:none;overflow:visible}.task-flow-edge{stroke:#94a3b8;stroke-width:1.7;opacity:.78}.task-flow-edge.state-running{stroke:#475569;stroke-width:2.2;stroke-dasharray:6 5;animation:taskFlowDash .7s linear infinite}.task-flow-edge.state-completed{stroke:#7c9b82}.task-flow-edge.state-waiting-user{stroke:#b88a42}.task-flow-edge.state-failed,.task-flow-edge.state-uncertain{stroke:#b8615a}.task-flow-panel .task-flow-step{position:absolute;width:160px;height:64px;text-align:left;white-space:normal;background:rgba(255,255,255,.96);padding:8px 9px 7px 22px;overflow:hidden;border:1px solid #d6dde6;box-shadow:0 8px 18px rgba(15,23,42,.08);transition:transform .15s ease,border-color .15s ease,box-shadow .15s ease}.task-flow-panel .task-flow-step:hover{transform:translateY(-1px);box-shadow:0 11px 22px rgba(15,23,42,.12)}.task-flow-step strong{font-size:11px;display:-webkit-box;-webkit-line-clamp:2;-webkit-box-orient:vertical;overflow:hidden}.task-flow-step small{font-size:9px;color:#777}.task-flow-step-dot{position:absolute;left:9px;top:12px;width:7px;height:7px;border-radius:999px;background:#94a3b8;box-shadow:0 0 0 3px rgba(148,163,184,.12)}.task-flow-panel .task-flow-step.state-running{border:2px solid #475569;box-shadow:0 0 0 4px rgba(71,85,105,.08),0 10px 24px rgba(15,23,42,.13)}.task-flow-step.state-running .task-flow-step-dot{background:#475569;animation:taskFlowPulse 1s ease-in-out infinite}.task-flow-panel .task-flow-step.state-completed{background:#eef6ef;border-color:#9fb5a3}.task-flow-step.state-completed .task-flow-step-dot{background:#4f7d5b}.task-flow-panel .task-flow-step.state-waiting-user{background:#fff8e9;border-color:#d3b06d}.task-flow-step.state-waiting-user .task-flow-step-dot{background:#b7791f}.task-flow-panel .task-flow-step.state-failed,.task-flow-panel .task-flow-step.state-uncertain{border-color:#c7746d;background:#fff6f5}.task-flow-step.state-failed .task-flow-step-dot,.task-flow-step.state-uncertain .task-flow-step-dot{background:#b94f47}.task-flow-panel .task-flow-step.chosen{outline:2px solid #383838;outline-offset:1px}.task-flow-step-detail,.task-flow-review{background:#fafafa;border:1px solid #ddd;border-radius:9px;padding:10px;margin-top:12px}.task-flow-step-detail pre{white-space:pre-wrap;max-height:160px;overflow:auto;font-family:inherit;font-size:11px}.task-flow-review{background:#fffaf0}.task-flow-review-images{display:flex;gap:8px;flex-wrap:wrap}.task-flow-review-images button{width:88px;padding:4px}.task-flow-review-images img{display:block;width:76px;height:76px;object-fit:contain}.task-flow-review-images small{font-size:9px}.task-flow-item{border:1px solid #e4e4e4;border-radius:9px;padding:10px;margin-top:8px}.task-flow-item-head{display:flex;gap:10px;align-items:center}.task-flow-item-head small{display:block;font-size:10px;color:#737373}.task-flow-panel .task-flow-preview{width:60px;height:60px;flex:0 0 60px;padding:0;background:repeating-conic-gradient(#eee 0% 25%,white 0% 50%) 50% / 12px 12px}.task-flow-preview img{width:100%;height:100%;object-fit:contain}.task-flow-export{margin:12px 0}.task-flow-export code{display:block;overflow-wrap:anywhere;font-size:10px}@keyframes taskFlowDash{to{stroke-dashoffset:-11}}@keyframes taskFlowPulse{0%,100%{box-shadow:0 0 0 3px rgba(71,85,105,.12)}50%{box-shadow:0 0 0 7px rgba(71,85,105,.05)}}@keyframes taskFlowPanelIn{from{opacity:0;transform:translateX(12px)}to{opacity:1;transform:translateX(0)}}@media(prefers-color-scheme:dark){.task-flow-panel{background:linear-gradient(180deg,rgba(30,41,59,.98),rgba(15,23,42,.96));color:#e5e7eb;border-color:rgba(100,116,139,.5)}.task-flow-scroll{color:#e5e7eb}.task-flow-muted{color:#a7b0bd}.task-flow-progress{color:#e2e8f0}.task-flow-chart-scroll{background:radial-gradient(circle at 1px 1px,rgba(148,163,184,.13) 1px,transparent 1px) 0 0/18px 18px,#111827;border-color:#334155}.task-flow-panel .task-flow-step{background:#1f2937;color:#e5e7eb;border-color:#475569}.task-flow-step small{color:#a7b0bd}.task-flow-step-detail,.task-flow-review,.task-flow-item{background:#172033;border-color:#3b4759}.task-flow-panel textarea{background:#111827;color:#e5e7eb;border-color:#475569}}\n</style>";
}
