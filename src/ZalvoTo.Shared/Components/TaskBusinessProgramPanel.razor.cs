/*
 * Renders and drives the editor for one root Task's business program: its goal, nested blocks,
 * connections, occurrence history and Program Runs. Every read and write goes through the injected
 * MindMapStateService, keyed by RootId. The panel itself keeps only a cached definition plus form
 * text not yet submitted. Edit handlers change a block and pass it to one of three wrappers (Run,
 * RunOccurrence, RunProgramAction). These share one busy flag, so only one action is pending at a
 * time, and each reloads state when it finishes. Run-time controls read each run's frozen
 * definition rather than the editor's copy. Service change events trigger re-renders, so
 * background progress shows up.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// The render tree is built by hand in C#, so every element carries a literal sequence number.
/// Blazor's diff relies on these staying unique and stable per source position, so give any new
/// element an unused number. IDisposable is implemented only to detach the service change handler.
/// </summary>
public class TaskBusinessProgramPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Key for every service call. When it changes, OnParametersSet reloads the definition, but the
    /// per-id text dictionaries below are left as they are.
    /// </summary>
    [Parameter] public Guid RootId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Raised after every attempted edit or run action, whether it succeeded or failed, because the
    /// definition is reloaded in both cases.
    /// </summary>
    [Parameter] public EventCallback OnProgramChanged { get; set; }
    [Inject] private MindMapStateService MapStateService { get; set; } = default!;

    /// <summary>
    /// Cached definition as last returned or reloaded from the service. Null means no program
    /// exists for RootId yet, which switches the render to the create prompt. Edit handlers change
    /// its blocks directly before saving. Each wrapper then replaces the cache with the service's
    /// version, so a failed save does not leave those local changes behind.
    /// </summary>
    private TaskBusinessProgram? _program;
    /// <summary>
    /// Single-flight flag shared by all three action wrappers. A call made while it is set returns
    /// at once without an error. It also disables the editor fieldset, so every button and input
    /// nested inside that fieldset is disabled while an action is pending.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Message of the last failed action, rendered as an alert. It is cleared when any wrapper
    /// starts and when parameters are set.
    /// </summary>
    private string _error = "";
    /// <summary>
    /// Raw select values for the connection being drawn: the from and to entries hold block ids as
    /// Guid text, and the case entry holds a choice id. They are parsed only when Connect is
    /// pressed; an empty or unparsable id makes AddEdgeAsync return without a service call.
    /// </summary>
    private string _edgeFrom = "";
    private string _edgeTo = "";
    private string _edgeCase = "";
    /// <summary>
    /// Short summary of the last occurrence action, shown in the meta bar. It reads "Running…"
    /// while a RunOccurrence call is pending.
    /// </summary>
    private string _lastOccurrence = "";
    private string _programRunInput = "";
    /// <summary>
    /// Request cap for the next run started from this panel. The start of 96 matches the option
    /// labelled as the default. ChangeProgramRunLimit only ever sets one of the four listed values.
    /// </summary>
    private int _programRunMaxRequests = 96;
    /// <summary>
    /// Owner-decision text not yet submitted, keyed by block id. A note typed before a re-render is
    /// bound back from here. It is removed only after the review is resolved successfully.
    /// </summary>
    private readonly Dictionary<Guid, string> _reviewNotes = new();
    /// <summary>
    /// Event-receipt fields not yet submitted, keyed by occurrence id, so each waiting occurrence
    /// keeps its own inputs. RecordEventAsync reads all three dictionaries when the button is
    /// clicked.
    /// </summary>
    private readonly Dictionary<Guid, string> _eventIds = new();
    private readonly Dictionary<Guid, string> _eventCorrelations = new();
    private readonly Dictionary<Guid, string> _eventObservations = new();

    /// <summary>
    /// Builds one section: a header with the close button, an optional error alert, then either the
    /// create prompt or the full editor. The editor sits inside a fieldset whose disabled attribute
    /// follows _busy. By HTML rules this disables everything nested in it, including the run
    /// control, event receipts and block editors.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "ps-program");
        builder.AddAttribute(2, "data-task-business-program", "true");
        builder.OpenElement(3, "header");
        builder.AddMarkupContent(4, "<div><strong>Business program</strong><small>Long-running workflow · reviewed execution</small></div>\n        ");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "aria-label", "Close business program");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddMarkupContent(9, "×");
        builder.CloseElement();
        builder.CloseElement();
        if (_error.Length > 0)
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "ps-program-error");
            builder.AddAttribute(12, "role", "alert");
            builder.AddContent(13, _error);
            builder.CloseElement();
        }
        // With no program loaded, only the create button is shown. Its handler goes through Run,
        // which fills _program when EnsureTaskBusinessProgramAsync succeeds and re-renders into
        // the editor branch.
        if (_program is null)
        {
            builder.AddMarkupContent(14, "<p>Turn this Task into a durable business definition. The current Task steps are copied as design blocks; no AI request or business action starts.</p>\n        ");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "data-program-create", "true");
            builder.AddAttribute(18, "disabled", _busy);
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
            builder.AddContent(20, _busy ? "Creating…" : "Create from current Task");
            builder.CloseElement();
        }
        else
        {
            // Non-null local for the rest of this branch. It is passed to RenderBlock and
            // RenderConnections, so the whole editor renders from the same instance this pass
            // started with.
            var program = _program;
            builder.OpenElement(21, "fieldset");
            builder.AddAttribute(22, "class", "ps-program-editor");
            builder.AddAttribute(23, "disabled", _busy);
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "ps-program-meta");
            builder.AddAttribute(26, "data-program-revision", program.Revision);
            builder.AddAttribute(27, "data-program-block-count", program.Blocks.Count);
            builder.AddAttribute(28, "data-program-edge-count", program.Edges.Count);
            // OccurrenceHistory asks the service on each call. These counts therefore reflect the
            // service's current list, not anything stored on the cached definition.
            builder.AddAttribute(29, "data-program-occurrence-count", OccurrenceHistory().Count);
            builder.OpenElement(30, "span");
            builder.AddContent(31, "revision ");
            builder.AddContent(32, program.Revision);
            builder.CloseElement();
            builder.OpenElement(33, "span");
            builder.AddContent(34, program.Blocks.Count);
            builder.AddContent(35, " blocks");
            builder.CloseElement();
            builder.OpenElement(36, "span");
            builder.AddContent(37, program.Edges.Count);
            builder.AddContent(38, " connections");
            builder.CloseElement();
            builder.OpenElement(39, "span");
            builder.AddContent(40, OccurrenceHistory().Count);
            builder.AddContent(41, " occurrences");
            builder.CloseElement();
            if (_lastOccurrence.Length > 0)
            {
                builder.OpenElement(42, "span");
                builder.AddAttribute(43, "class", "ps-program-last");
                builder.AddContent(44, _lastOccurrence);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n        ");
            builder.OpenElement(46, "label");
            builder.AddMarkupContent(47, "Business goal\n            ");
            builder.OpenElement(48, "textarea");
            builder.AddAttribute(49, "rows", "3");
            builder.AddAttribute(50, "maxlength", "12000");
            builder.AddAttribute(51, "value", program.Goal);
            // onchange fires when the textarea loses focus after an edit. Each goal change is
            // therefore one service update, sent with the cached revision through Run.
            builder.AddAttribute(52, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeGoalAsync));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n        ");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "ps-program-toolbar");
            builder.AddAttribute(56, "aria-label", "Add business program block");
            // Each add button maps to one kind string passed to AddAsync. RenderBlock's branches
            // and KindLabel test the same strings, so a new kind needs matching entries there.
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "data-program-add", "work");
            builder.AddAttribute(60, "disabled", _busy);
            builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddWork));
            builder.AddContent(62, "+ Work");
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n            ");
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "type", "button");
            builder.AddAttribute(66, "data-program-add", "group");
            builder.AddAttribute(67, "disabled", _busy);
            builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddGroup));
            builder.AddContent(69, "+ Group");
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n            ");
            builder.OpenElement(71, "button");
            builder.AddAttribute(72, "type", "button");
            builder.AddAttribute(73, "data-program-add", "decision");
            builder.AddAttribute(74, "disabled", _busy);
            builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDecision));
            builder.AddMarkupContent(76, "◇ Decision");
            builder.CloseElement();
            builder.AddMarkupContent(77, "\n            ");
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "type", "button");
            builder.AddAttribute(80, "data-program-add", "repeat");
            builder.AddAttribute(81, "disabled", _busy);
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRepeat));
            builder.AddMarkupContent(83, "↻ Repeat");
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n            ");
            builder.OpenElement(85, "button");
            builder.AddAttribute(86, "type", "button");
            builder.AddAttribute(87, "data-program-add", "event-wait");
            builder.AddAttribute(88, "disabled", _busy);
            builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddEventWait));
            builder.AddMarkupContent(90, "◷ Event wait");
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n            ");
            builder.OpenElement(92, "button");
            builder.AddAttribute(93, "type", "button");
            builder.AddAttribute(94, "data-program-add", "human-review");
            builder.AddAttribute(95, "disabled", _busy);
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddOwnerDecision));
            builder.AddContent(97, "? Owner decision");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(98, "\n\n        ");
            builder.AddMarkupContent(99, "<p class=\"ps-program-boundary\">\n            Repeat opens a new occurrence; it is not a reverse dependency. Event wait supports a recorded external event or a local run-once timer.\n            Program editing does not grant publish, payment, contact, account, or spending permission.\n        </p>\n\n        ");
            // Run control and occurrence history render above the blocks. Their helpers use
            // sequence ranges 100–252 and 253–314, below the 315 used for the blocks container
            // here.
            RenderRunControl(builder);
            RenderOccurrences(builder);
            builder.OpenElement(315, "div");
            builder.AddAttribute(316, "class", "ps-program-blocks");
            // OrderedBlocks lists each child right after its parent, and RenderBlock indents by
            // Depth. Together these produce the nested outline.
            foreach (var block in OrderedBlocks())
                RenderBlock(builder, program, block);
            builder.CloseElement();
            builder.AddMarkupContent(624, "\n\n        ");
            RenderConnections(builder, program);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the active Program Run with its pending control points or, when none is active, the
    /// form that starts a new run; recent run history follows in both cases. For an active run,
    /// titles, kinds and choices come from the run's frozen definition. Editor changes made after
    /// the run started therefore do not change what these buttons offer.
    /// </summary>
    private void RenderRunControl(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "section");
        builder.AddAttribute(101, "class", "ps-program-run-control");
        builder.AddAttribute(102, "data-program-runs", ProgramRuns().Count);
        var activeRun = ActiveProgramRun();
        if (activeRun is not null)
        {
            // Null when the run's saved definition cannot be parsed. In that case both loops below
            // find no frozen block, so no recovery or wait controls render for the run; only its
            // header and waiting reason remain.
            var frozen = FrozenProgram(activeRun);
            builder.OpenElement(103, "header");
            builder.AddAttribute(104, "data-program-run-budget", "true");
            builder.AddAttribute(105, "data-run-used", activeRun.RequestsUsed);
            builder.AddAttribute(106, "data-run-reserved", activeRun.RequestsReserved);
            builder.AddAttribute(107, "data-run-max", activeRun.MaxRequests);
            builder.OpenElement(108, "div");
            builder.AddMarkupContent(109, "<strong>Program Run</strong>");
            builder.OpenElement(110, "small");
            builder.AddContent(111, $"definition r{activeRun.ProgramRevision} · ");
            builder.AddContent(112, activeRun.Status);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(113, "\n                    ");
            builder.OpenElement(114, "span");
            // Counts completed block states against all block states in the run. For example,
            // three states with two completed render as "2 / 3 done".
            builder.AddContent(115, activeRun.Blocks.Count(item => item.Status == "completed"));
            builder.AddContent(116, " / ");
            builder.AddContent(117, activeRun.Blocks.Count);
            builder.AddMarkupContent(118, " done · AI ");
            builder.AddContent(119, activeRun.RequestsUsed);
            builder.AddContent(120, " / ");
            builder.AddContent(121, activeRun.MaxRequests);
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(activeRun.WaitingReason))
            {
                builder.OpenElement(122, "p");
                builder.AddContent(123, activeRun.WaitingReason);
                builder.CloseElement();
            }
            // Each block stuck in waiting-recovery gets its own row. A work block offers a work
            // retry, a repeat block offers a repeat retry, and a block of any other kind is
            // offered only the stop button. A block id missing from the frozen definition is
            // skipped.
            foreach (var state in activeRun.Blocks.Where(item => item.Status == "waiting-recovery"))
            {
                var frozenBlock = frozen?.Blocks.FirstOrDefault(block => block.Id == state.BlockId);
                if (frozenBlock is null) continue;
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "ps-program-run-wait");
                builder.AddAttribute(126, "data-run-wait", "recovery");
                builder.AddAttribute(127, "data-run-block", state.BlockId);
                builder.OpenElement(128, "strong");
                builder.AddContent(129, frozenBlock.Title);
                builder.CloseElement();
                builder.AddMarkupContent(130, "\n                            ");
                builder.OpenElement(131, "small");
                builder.AddContent(132, state.Error);
                builder.CloseElement();
                if (frozenBlock.Kind == "work")
                {
                    builder.OpenElement(133, "button");
                    builder.AddAttribute(134, "type", "button");
                    builder.AddAttribute(135, "data-run-recovery", "retry-work");
                    builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => RetryRunWorkAsync(activeRun, frozenBlock)));
                    builder.AddContent(137, "Retry work as a new occurrence");
                    builder.CloseElement();
                }
                else if (frozenBlock.Kind == "repeat")
                {
                    builder.OpenElement(138, "button");
                    builder.AddAttribute(139, "type", "button");
                    builder.AddAttribute(140, "data-run-recovery", "retry-repeat");
                    builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => RetryRunRepeatAsync(activeRun, frozenBlock)));
                    builder.AddContent(142, "Retry repeat as a new occurrence");
                    builder.CloseElement();
                }
                builder.OpenElement(143, "button");
                builder.AddAttribute(144, "type", "button");
                builder.AddAttribute(145, "data-run-recovery", "stop");
                builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => StopRunRecoveryAsync(activeRun)));
                builder.AddContent(147, "Stop this Program Run");
                builder.CloseElement();
                builder.CloseElement();
            }
            // Blocks in waiting-decision render controls by their frozen kind: choice buttons for
            // a decision, continue and stop for a repeat, or a note with a continue button for
            // human review. A decision without a Decision object, or any other kind, renders
            // nothing.
            foreach (var state in activeRun.Blocks.Where(item => item.Status == "waiting-decision"))
            {
                var frozenBlock = frozen?.Blocks.FirstOrDefault(block => block.Id == state.BlockId);
                if (frozenBlock?.Kind == "decision" && frozenBlock.Decision is not null)
                {
                    builder.OpenElement(148, "div");
                    builder.AddAttribute(149, "class", "ps-program-run-wait");
                    builder.AddAttribute(150, "data-run-wait", "decision");
                    builder.AddAttribute(151, "data-run-block", state.BlockId);
                    builder.OpenElement(152, "strong");
                    builder.AddContent(153, frozenBlock.Title);
                    builder.CloseElement();
                    foreach (var choice in frozenBlock.Decision.Choices)
                    {
                        builder.OpenElement(154, "button");
                        builder.AddAttribute(155, "type", "button");
                        builder.AddAttribute(156, "data-run-choice", choice.Id);
                        builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                            () => ChooseRunDecisionAsync(activeRun, frozenBlock, choice.Id)));
                        builder.AddContent(158, choice.Label);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else if (frozenBlock?.Kind == "repeat")
                {
                    builder.OpenElement(159, "div");
                    builder.AddAttribute(160, "class", "ps-program-run-wait");
                    builder.AddAttribute(161, "data-run-wait", "repeat");
                    builder.AddAttribute(162, "data-run-block", state.BlockId);
                    builder.OpenElement(163, "strong");
                    builder.AddContent(164, frozenBlock.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(165, "\n                            ");
                    builder.OpenElement(166, "button");
                    builder.AddAttribute(167, "type", "button");
                    builder.AddAttribute(168, "data-run-repeat", "continue");
                    builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => ContinueRunRepeatAsync(activeRun, frozenBlock, true)));
                    builder.AddContent(170, "Continue repeat");
                    builder.CloseElement();
                    builder.AddMarkupContent(171, "\n                            ");
                    builder.OpenElement(172, "button");
                    builder.AddAttribute(173, "type", "button");
                    builder.AddAttribute(174, "data-run-repeat", "stop");
                    builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => ContinueRunRepeatAsync(activeRun, frozenBlock, false)));
                    builder.AddContent(176, "Stop repeat");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (frozenBlock?.Kind == "human-review")
                {
                    builder.OpenElement(177, "div");
                    builder.AddAttribute(178, "class", "ps-program-run-wait");
                    builder.AddAttribute(179, "data-run-wait", "human-review");
                    builder.AddAttribute(180, "data-run-block", state.BlockId);
                    builder.OpenElement(181, "strong");
                    builder.AddContent(182, frozenBlock.Title);
                    builder.CloseElement();
                    builder.AddMarkupContent(183, "\n                            ");
                    builder.OpenElement(184, "textarea");
                    builder.AddAttribute(185, "rows", "2");
                    builder.AddAttribute(186, "maxlength", "6000");
                    builder.AddAttribute(187, "placeholder", "Record the owner decision");
                    // The note is bound from _reviewNotes rather than from the run. Text typed
                    // here survives re-renders until ResolveRunHumanReviewAsync submits it.
                    builder.AddAttribute(188, "value", ReviewNote(state.BlockId));
                    builder.AddAttribute(189, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        (ChangeEventArgs e) => SetReviewNote(state.BlockId, e)));
                    builder.CloseElement();
                    builder.AddMarkupContent(190, "\n                            ");
                    builder.OpenElement(191, "button");
                    builder.AddAttribute(192, "type", "button");
                    builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => ResolveRunHumanReviewAsync(activeRun, frozenBlock)));
                    builder.AddContent(194, "Continue with this decision");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
        }
        else
        {
            // With no active run, the panel offers an optional input, a request cap and the start
            // button. Both values stay local until Run Program is pressed.
            builder.AddMarkupContent(195, "<header><div><strong>Program Run</strong><small>Runs the ready business blocks and pauses only at reviewed control points.</small></div></header>\n                ");
            builder.OpenElement(196, "textarea");
            builder.AddAttribute(197, "rows", "2");
            builder.AddAttribute(198, "maxlength", "6000");
            builder.AddAttribute(199, "placeholder", "Optional input for this operating cycle");
            builder.AddAttribute(200, "value", _programRunInput);
            builder.AddAttribute(201, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => { _programRunInput = Value(e); }));
            builder.CloseElement();
            builder.AddMarkupContent(202, "\n                ");
            builder.OpenElement(203, "label");
            builder.AddMarkupContent(204, "Run-wide AI request limit\n                    ");
            builder.OpenElement(205, "select");
            builder.AddAttribute(206, "data-program-run-request-limit", "true");
            builder.AddAttribute(207, "value", _programRunMaxRequests);
            builder.AddAttribute(208, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeProgramRunLimit));
            builder.OpenElement(209, "option");
            builder.AddAttribute(210, "value", "24");
            builder.AddMarkupContent(211, "24 · small run");
            builder.CloseElement();
            builder.AddMarkupContent(212, "\n                        ");
            builder.OpenElement(213, "option");
            builder.AddAttribute(214, "value", "48");
            builder.AddContent(215, "48");
            builder.CloseElement();
            builder.AddMarkupContent(216, "\n                        ");
            builder.OpenElement(217, "option");
            builder.AddAttribute(218, "value", "96");
            builder.AddMarkupContent(219, "96 · default");
            builder.CloseElement();
            builder.AddMarkupContent(220, "\n                        ");
            builder.OpenElement(221, "option");
            builder.AddAttribute(222, "value", "192");
            builder.AddMarkupContent(223, "192 · long run");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(224, "\n                ");
            builder.AddMarkupContent(225, "<small>All Work blocks share this limit. Starting a child Task does not reset it.</small>\n                ");
            builder.OpenElement(226, "button");
            builder.AddAttribute(227, "type", "button");
            builder.AddAttribute(228, "data-program-run-all", "true");
            builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartProgramRunAsync));
            builder.AddMarkupContent(230, "▶ Run Program");
            builder.CloseElement();
        }
        // Lists at most the first eight runs, in the order the service returns them, including the
        // active one. Each row repeats the revision, the completed-block count and the request
        // usage.
        if (ProgramRuns().Count > 0)
        {
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "ps-program-run-history");
            foreach (var run in ProgramRuns().Take(8))
            {
                builder.OpenElement(233, "div");
                builder.AddAttribute(234, "data-program-run", run.Id);
                builder.AddAttribute(235, "data-status", run.Status);
                builder.AddAttribute(236, "data-run-used", run.RequestsUsed);
                builder.AddAttribute(237, "data-run-max", run.MaxRequests);
                builder.OpenElement(238, "span");
                // StartedAt is shown in local time. In a .NET custom format the colon is the
                // current culture's time separator.
                builder.AddContent(239, run.StartedAt.ToLocalTime().ToString("MM-dd HH:mm"));
                builder.CloseElement();
                builder.AddMarkupContent(240, "\n                            ");
                builder.OpenElement(241, "strong");
                builder.AddContent(242, run.Status);
                builder.CloseElement();
                builder.AddMarkupContent(243, "\n                            ");
                builder.OpenElement(244, "small");
                builder.AddContent(245, $"r{run.ProgramRevision} · ");
                builder.AddContent(246, run.Blocks.Count(item => item.Status == "completed"));
                builder.AddContent(247, "/");
                builder.AddContent(248, run.Blocks.Count);
                builder.AddMarkupContent(249, " · AI ");
                builder.AddContent(250, run.RequestsUsed);
                builder.AddContent(251, "/");
                builder.AddContent(252, run.MaxRequests);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders nothing when the history is empty; otherwise shows at most the first 24 occurrences.
    /// An occurrence waiting on an event shows either a read-only timer due time or a receipt form.
    /// That form's three fields are kept per occurrence id in the event dictionaries until Record
    /// is pressed.
    /// </summary>
    private void RenderOccurrences(RenderTreeBuilder builder)
    {
        if (OccurrenceHistory().Count == 0) return;
        builder.OpenElement(253, "section");
        builder.AddAttribute(254, "class", "ps-program-history");
        builder.AddAttribute(255, "data-program-history", "true");
        builder.OpenElement(256, "header");
        builder.AddMarkupContent(257, "<strong>Execution occurrences</strong>");
        builder.OpenElement(258, "small");
        builder.AddContent(259, OccurrenceHistory().Count);
        builder.AddContent(260, " saved");
        builder.CloseElement();
        builder.CloseElement();
        foreach (var occurrence in OccurrenceHistory().Take(24))
        {
            builder.OpenElement(261, "article");
            builder.AddAttribute(262, "class", "ps-program-occurrence");
            builder.AddAttribute(263, "data-program-occurrence", occurrence.Id);
            builder.AddAttribute(264, "data-occurrence-kind", occurrence.Kind);
            builder.AddAttribute(265, "data-status", occurrence.Status);
            builder.OpenElement(266, "div");
            builder.AddAttribute(267, "class", "ps-program-occurrence-head");
            builder.OpenElement(268, "strong");
            builder.AddContent(269, occurrence.Title);
            builder.CloseElement();
            builder.AddMarkupContent(270, "\n                            ");
            builder.OpenElement(271, "span");
            builder.AddContent(272, "#");
            builder.AddContent(273, occurrence.Sequence);
            builder.AddMarkupContent(274, " · ");
            builder.AddContent(275, occurrence.Status);
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(occurrence.Result))
            {
                builder.OpenElement(276, "p");
                // Result and error text are passed through the runtime policy's Clip with limits
                // of 600 and 500 before display.
                builder.AddContent(277, TaskBusinessProgramRuntimePolicy.Clip(occurrence.Result, 600));
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(occurrence.Error))
            {
                builder.OpenElement(278, "p");
                builder.AddAttribute(279, "class", "ps-program-error");
                builder.AddContent(280, TaskBusinessProgramRuntimePolicy.Clip(occurrence.Error, 500));
                builder.CloseElement();
            }
            if (occurrence.Status == "waiting-event")
            {
                // Timer waits get no receipt form. TimerDisplay shows "unscheduled" when the
                // occurrence has no due time.
                if (occurrence.EventSource == "timer")
                {
                    builder.OpenElement(281, "div");
                    builder.AddAttribute(282, "class", "ps-program-event-receipt");
                    builder.AddAttribute(283, "data-program-timer-wait", occurrence.Id);
                    builder.AddMarkupContent(284, "<strong>Timer wait</strong>\n                                    ");
                    builder.OpenElement(285, "small");
                    builder.AddContent(286, "Due ");
                    builder.AddContent(287, TimerDisplay(occurrence.EventDueAtUtc));
                    builder.AddContent(288, ". VelleLin will resume this Program while the app is open, or once when this Program is reopened after the due time.");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(289, "div");
                    builder.AddAttribute(290, "class", "ps-program-event-receipt");
                    builder.OpenElement(291, "input");
                    builder.AddAttribute(292, "aria-label", "Event ID");
                    builder.AddAttribute(293, "placeholder", "Unique event ID");
                    builder.AddAttribute(294, "value", EventValue(_eventIds, occurrence.Id));
                    builder.AddAttribute(295, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        (ChangeEventArgs e) => SetEventValue(_eventIds, occurrence.Id, e)));
                    builder.CloseElement();
                    builder.AddMarkupContent(296, "\n                                    ");
                    builder.OpenElement(297, "input");
                    builder.AddAttribute(298, "aria-label", "Event correlation");
                    builder.AddAttribute(299, "placeholder", "Exact saved correlation");
                    // Until the user types, the correlation input falls back to the value saved on
                    // the occurrence. An untouched form therefore submits that saved correlation.
                    builder.AddAttribute(300, "value", EventValue(_eventCorrelations, occurrence.Id, occurrence.EventCorrelation));
                    builder.AddAttribute(301, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        (ChangeEventArgs e) => SetEventValue(_eventCorrelations, occurrence.Id, e)));
                    builder.CloseElement();
                    builder.AddMarkupContent(302, "\n                                    ");
                    builder.OpenElement(303, "textarea");
                    builder.AddAttribute(304, "aria-label", "Event observation");
                    builder.AddAttribute(305, "rows", "2");
                    builder.AddAttribute(306, "placeholder", "What was actually observed");
                    builder.AddAttribute(307, "value", EventValue(_eventObservations, occurrence.Id));
                    builder.AddAttribute(308, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        (ChangeEventArgs e) => SetEventValue(_eventObservations, occurrence.Id, e)));
                    builder.CloseElement();
                    builder.AddMarkupContent(309, "\n                                    ");
                    builder.OpenElement(310, "button");
                    builder.AddAttribute(311, "type", "button");
                    builder.AddAttribute(312, "data-program-record-event", occurrence.Id);
                    builder.AddAttribute(313, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => RecordEventAsync(occurrence)));
                    builder.AddContent(314, "Record observed event");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one block's common fields (kind label, title, instruction, parent select) and then
    /// its kind-specific controls. Depth feeds a CSS custom property for indentation. The branch
    /// depends on both the kind and its settings object: for example, a decision block whose
    /// Decision is null shows no decision controls.
    /// </summary>
    private void RenderBlock(RenderTreeBuilder builder, TaskBusinessProgram program, TaskBusinessProgramBlock block)
    {
        var depth = Depth(block);
        builder.OpenElement(317, "article");
        builder.AddAttribute(318, "class", "ps-program-block");
        builder.AddAttribute(319, "data-program-block", block.Id);
        builder.AddAttribute(320, "data-program-kind", block.Kind);
        builder.AddAttribute(321, "style", $"--program-depth:{depth}");
        builder.OpenElement(322, "header");
        builder.OpenElement(323, "span");
        builder.AddAttribute(324, "class", "ps-program-kind");
        builder.AddContent(325, KindLabel(block.Kind));
        builder.CloseElement();
        builder.AddMarkupContent(326, "\n                        ");
        builder.OpenElement(327, "strong");
        builder.AddContent(328, block.Title);
        builder.CloseElement();
        builder.AddMarkupContent(329, "\n                        ");
        builder.OpenElement(330, "button");
        builder.AddAttribute(331, "type", "button");
        builder.AddAttribute(332, "title", "Remove this block and its nested design");
        // Removal is one service call with the block id and the cached revision. Nested blocks are
        // not collected here.
        builder.AddAttribute(333, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(block.Id)));
        builder.AddMarkupContent(334, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(335, "\n                    ");
        builder.OpenElement(336, "label");
        builder.AddMarkupContent(337, "Title\n                        ");
        builder.OpenElement(338, "input");
        builder.AddAttribute(339, "maxlength", "160");
        builder.AddAttribute(340, "value", block.Title);
        builder.AddAttribute(341, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeTitleAsync(block, e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(342, "\n                    ");
        builder.OpenElement(343, "label");
        builder.AddMarkupContent(344, "Instruction / definition\n                        ");
        builder.OpenElement(345, "textarea");
        builder.AddAttribute(346, "rows", "2");
        builder.AddAttribute(347, "maxlength", "6000");
        builder.AddAttribute(348, "value", block.Instruction);
        builder.AddAttribute(349, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeInstructionAsync(block, e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(350, "\n                    ");
        builder.OpenElement(351, "label");
        builder.AddMarkupContent(352, "Inside\n                        ");
        builder.OpenElement(353, "select");
        // The top-level option carries Guid.Empty. ChangeParentAsync maps that value, and any
        // unparsable value, back to Guid.Empty.
        builder.AddAttribute(354, "value", block.ParentId);
        builder.AddAttribute(355, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeParentAsync(block, e)));
        builder.OpenElement(356, "option");
        builder.AddAttribute(357, "value", Guid.Empty);
        builder.AddContent(358, "Top level");
        builder.CloseElement();
        // Only group and repeat blocks are offered as containers, and the block itself is left
        // out. Descendants are not filtered, so a cyclic parent chain can be chosen. Depth stops
        // at a repeated id and OrderedBlocks appends blocks unreachable from the top level, so
        // such a chain still renders.
        foreach (var parent in program.Blocks.Where(p => p.Id != block.Id && p.Kind is "group" or "repeat"))
        {
            builder.OpenElement(359, "option");
            builder.AddAttribute(360, "value", parent.Id);
            builder.AddContent(361, parent.Title);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        if (block.Kind == "work")
        {
            builder.OpenElement(362, "div");
            builder.AddAttribute(363, "class", "ps-program-runbar");
            builder.OpenElement(364, "button");
            builder.AddAttribute(365, "type", "button");
            builder.AddAttribute(366, "data-program-run-work", block.Id);
            // Runs this work block as a standalone occurrence, outside any Program Run, using the
            // revision cached when clicked.
            builder.AddAttribute(367, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunWorkAsync(block)));
            builder.AddMarkupContent(368, "▶ Run work");
            builder.CloseElement();
            builder.AddMarkupContent(369, "\n                            ");
            builder.AddMarkupContent(370, "<small>Creates a new immutable occurrence and runs it through the existing Task engine.</small>");
            builder.CloseElement();
        }
        if (block.Kind == "decision" && block.Decision is not null)
            RenderDecision(builder, block, block.Decision);
        else if (block.Kind == "repeat" && block.Repeat is { } repeat)
            RenderRepeat(builder, block, repeat);
        else if (block.Kind == "event-wait" && block.Event is { } programEvent)
            RenderEventWait(builder, block, programEvent);
        else if (block.Kind == "group")
        {
            // Sequence numbers 616–623 sit above the range the decision, repeat and event helpers
            // use (371–615), so they stay distinct inside this article.
            builder.OpenElement(616, "div");
            builder.AddAttribute(617, "class", "ps-program-control");
            builder.OpenElement(618, "button");
            builder.AddAttribute(619, "type", "button");
            builder.AddAttribute(620, "data-program-add-child", block.Id);
            builder.AddAttribute(621, "disabled", _busy);
            builder.AddAttribute(622, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddWorkInside(block.Id)));
            builder.AddContent(623, "+ work inside group");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Edits a decision's mode, provider, confidence, question and choices; provider and confidence
    /// appear only in AI mode. The choice list is kept between two and eight entries. Remove
    /// buttons are disabled at two or fewer and the add button at eight or more, matching the
    /// checks in RemoveChoiceAsync and AddChoiceAsync. The Record decision buttons record a choice
    /// as a standalone occurrence, outside any Program Run.
    /// </summary>
    private void RenderDecision(RenderTreeBuilder builder, TaskBusinessProgramBlock block, TaskBusinessProgramDecision decision)
    {
        builder.OpenElement(371, "div");
        builder.AddAttribute(372, "class", "ps-program-control");
        builder.OpenElement(373, "label");
        builder.AddMarkupContent(374, "Decision mode\n                                ");
        builder.OpenElement(375, "select");
        builder.AddAttribute(376, "data-program-decision-mode", block.Id);
        builder.AddAttribute(377, "value", decision.Mode);
        builder.AddAttribute(378, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeDecisionModeAsync(block, e)));
        builder.OpenElement(379, "option");
        builder.AddAttribute(380, "value", "manual");
        builder.AddContent(381, "Manual review");
        builder.CloseElement();
        builder.AddMarkupContent(382, "\n                                    ");
        builder.OpenElement(383, "option");
        builder.AddAttribute(384, "value", "ai");
        builder.AddMarkupContent(385, "AI judgment · one structured request");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        if (decision.Mode == "ai")
        {
            builder.OpenElement(386, "label");
            builder.AddMarkupContent(387, "Judgment provider\n                                    ");
            builder.OpenElement(388, "select");
            builder.AddAttribute(389, "data-program-decision-provider", block.Id);
            builder.AddAttribute(390, "value", decision.Provider);
            builder.AddAttribute(391, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => ChangeDecisionProviderAsync(block, e)));
            builder.OpenElement(392, "option");
            builder.AddAttribute(393, "value", "codex");
            builder.AddContent(394, "Codex worker");
            builder.CloseElement();
            builder.AddMarkupContent(395, "\n                                        ");
            builder.OpenElement(396, "option");
            builder.AddAttribute(397, "value", "jev");
            builder.AddContent(398, "TypeSafe Jev");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(399, "\n                                ");
            builder.OpenElement(400, "label");
            builder.AddMarkupContent(401, "Minimum confidence\n                                    ");
            builder.OpenElement(402, "input");
            builder.AddAttribute(403, "data-program-decision-confidence", block.Id);
            builder.AddAttribute(404, "type", "number");
            builder.AddAttribute(405, "min", "0.50");
            builder.AddAttribute(406, "max", "0.99");
            builder.AddAttribute(407, "step", "0.01");
            builder.AddAttribute(408, "value",
                decision.MinConfidence.ToString("0.00", global::System.Globalization.CultureInfo.InvariantCulture));
            builder.AddAttribute(409, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => ChangeDecisionConfidenceAsync(block, e)));
            builder.CloseElement();
            builder.CloseElement();
            if (decision.Provider == "jev")
                builder.AddMarkupContent(410, "<small>Jev runs through LocalBridge. Configure TYPESAFE_API_KEY locally. Missing/low-confidence Jev never silently falls back to Codex; this Decision returns to manual review.</small>");
        }
        builder.OpenElement(411, "label");
        builder.AddMarkupContent(412, "Decision question\n                                ");
        builder.OpenElement(413, "textarea");
        builder.AddAttribute(414, "rows", "2");
        builder.AddAttribute(415, "maxlength", "2000");
        builder.AddAttribute(416, "value", decision.Question);
        builder.AddAttribute(417, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeDecisionQuestionAsync(block, e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(418, "\n                            ");
        builder.AddMarkupContent(419, "<strong>Decision paths</strong>");
        // Builds the rows from a copy of the choice list. The label, description and remove
        // handlers later look entries up in the live list by id.
        foreach (var choice in decision.Choices.ToArray())
        {
            builder.OpenElement(420, "div");
            builder.AddAttribute(421, "class", "ps-program-choice");
            builder.OpenElement(422, "code");
            builder.AddContent(423, choice.Id);
            builder.CloseElement();
            builder.AddMarkupContent(424, "\n                                    ");
            builder.OpenElement(425, "input");
            builder.AddAttribute(426, "maxlength", "80");
            builder.AddAttribute(427, "value", choice.Label);
            builder.AddAttribute(428, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => SetChoiceLabelAsync(block, choice, e)));
            builder.CloseElement();
            builder.AddMarkupContent(429, "\n                                    ");
            builder.OpenElement(430, "input");
            builder.AddAttribute(431, "maxlength", "500");
            builder.AddAttribute(432, "value", choice.Description);
            builder.AddAttribute(433, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => SetChoiceDescriptionAsync(block, choice, e)));
            builder.CloseElement();
            builder.AddMarkupContent(434, "\n                                    ");
            builder.OpenElement(435, "button");
            builder.AddAttribute(436, "type", "button");
            builder.AddAttribute(437, "disabled", decision.Choices.Count <= 2);
            builder.AddAttribute(438, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => RemoveChoiceAsync(block, choice.Id)));
            builder.AddMarkupContent(439, "−");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(440, "button");
        builder.AddAttribute(441, "type", "button");
        builder.AddAttribute(442, "disabled", decision.Choices.Count >= 8);
        builder.AddAttribute(443, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddChoiceAsync(block)));
        builder.AddContent(444, "+ choice");
        builder.CloseElement();
        builder.AddMarkupContent(445, "\n                            ");
        builder.OpenElement(446, "div");
        builder.AddAttribute(447, "class", "ps-program-decision-run");
        builder.AddMarkupContent(448, "<strong>Record decision</strong>");
        // These buttons go through RunOccurrence, not the definition save path. Clicking one
        // records an occurrence but does not change the choices.
        foreach (var choice in decision.Choices)
        {
            builder.OpenElement(449, "button");
            builder.AddAttribute(450, "type", "button");
            builder.AddAttribute(451, "data-program-decide", choice.Id);
            builder.AddAttribute(452, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => ChooseDecisionAsync(block, choice.Id)));
            builder.AddContent(453, choice.Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Edits a repeat block's mode, provider, occurrence limit, conditions and next input, and
    /// offers buttons to run the next occurrence or add children. The provider select appears only
    /// in AI mode, and the confidence field only when the provider is "jev". The run button passes
    /// the NextInput value cached on this block.
    /// </summary>
    private void RenderRepeat(RenderTreeBuilder builder, TaskBusinessProgramBlock block, TaskBusinessProgramRepeat repeat)
    {
        builder.OpenElement(454, "div");
        builder.AddAttribute(455, "class", "ps-program-control");
        builder.OpenElement(456, "label");
        builder.AddMarkupContent(457, "Repeat mode\n                                ");
        builder.OpenElement(458, "select");
        builder.AddAttribute(459, "data-program-repeat-mode", block.Id);
        builder.AddAttribute(460, "value", repeat.Mode);
        builder.AddAttribute(461, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeRepeatModeAsync(block, e)));
        builder.OpenElement(462, "option");
        builder.AddAttribute(463, "value", "manual");
        builder.AddContent(464, "Manual review after each occurrence");
        builder.CloseElement();
        builder.AddMarkupContent(465, "\n                                    ");
        builder.OpenElement(466, "option");
        builder.AddAttribute(467, "value", "ai");
        builder.AddContent(468, "Automatic condition judgment");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        if (repeat.Mode == "ai")
        {
            builder.OpenElement(469, "label");
            builder.AddMarkupContent(470, "Judgment provider\n                                    ");
            builder.OpenElement(471, "select");
            builder.AddAttribute(472, "data-program-repeat-provider", block.Id);
            builder.AddAttribute(473, "value", repeat.Provider);
            builder.AddAttribute(474, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => ChangeRepeatProviderAsync(block, e)));
            builder.OpenElement(475, "option");
            builder.AddAttribute(476, "value", "codex");
            builder.AddContent(477, "Codex worker");
            builder.CloseElement();
            builder.AddMarkupContent(478, "\n                                        ");
            builder.OpenElement(479, "option");
            builder.AddAttribute(480, "value", "jev");
            builder.AddContent(481, "TypeSafe Jev");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (repeat.Provider == "jev")
            {
                builder.OpenElement(482, "label");
                builder.AddMarkupContent(483, "Minimum confidence\n                                        ");
                builder.OpenElement(484, "input");
                builder.AddAttribute(485, "data-program-repeat-confidence", block.Id);
                builder.AddAttribute(486, "type", "number");
                builder.AddAttribute(487, "min", "0.50");
                builder.AddAttribute(488, "max", "0.99");
                builder.AddAttribute(489, "step", "0.01");
                builder.AddAttribute(490, "value",
                    repeat.MinConfidence.ToString("0.00", global::System.Globalization.CultureInfo.InvariantCulture));
                builder.AddAttribute(491, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => ChangeRepeatConfidenceAsync(block, e)));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.AddMarkupContent(492, "<small>Each automatic continue/stop judgment consumes one Program Run AI request. Uncertain or unavailable judgment pauses for manual review.</small>");
        }
        builder.OpenElement(493, "label");
        builder.AddMarkupContent(494, "Maximum occurrences\n                                ");
        builder.OpenElement(495, "input");
        builder.AddAttribute(496, "type", "number");
        builder.AddAttribute(497, "min", "1");
        builder.AddAttribute(498, "max", "1000");
        // Bound as an int. A non-numeric entry is stored as 0 by ChangeRepeatCountAsync, whatever
        // the input's min and max hints say.
        builder.AddAttribute(499, "value", repeat.MaxOccurrences);
        builder.AddAttribute(500, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeRepeatCountAsync(block, e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(501, "\n                            ");
        builder.OpenElement(502, "label");
        builder.AddMarkupContent(503, "Continue when\n                                ");
        builder.OpenElement(504, "textarea");
        builder.AddAttribute(505, "data-program-repeat-continue", block.Id);
        builder.AddAttribute(506, "rows", "2");
        builder.AddAttribute(507, "maxlength", "2000");
        builder.AddAttribute(508, "value", repeat.ContinueCondition);
        builder.AddAttribute(509, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeRepeatContinueAsync(block, e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(510, "\n                            ");
        builder.OpenElement(511, "label");
        builder.AddMarkupContent(512, "Stop when\n                                ");
        builder.OpenElement(513, "textarea");
        builder.AddAttribute(514, "data-program-repeat-stop", block.Id);
        builder.AddAttribute(515, "rows", "2");
        builder.AddAttribute(516, "maxlength", "2000");
        builder.AddAttribute(517, "value", repeat.StopCondition);
        builder.AddAttribute(518, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeRepeatStopAsync(block, e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(519, "\n                            ");
        builder.OpenElement(520, "label");
        builder.AddMarkupContent(521, "Next occurrence input\n                                ");
        builder.OpenElement(522, "textarea");
        builder.AddAttribute(523, "data-program-repeat-input", block.Id);
        builder.AddAttribute(524, "rows", "2");
        builder.AddAttribute(525, "maxlength", "2000");
        builder.AddAttribute(526, "value", repeat.NextInput);
        builder.AddAttribute(527, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeRepeatInputAsync(block, e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(528, "\n                            ");
        builder.OpenElement(529, "div");
        builder.AddAttribute(530, "class", "ps-program-runbar");
        builder.OpenElement(531, "button");
        builder.AddAttribute(532, "type", "button");
        builder.AddAttribute(533, "data-program-run-repeat", block.Id);
        builder.AddAttribute(534, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunRepeatAsync(block)));
        builder.AddMarkupContent(535, "▶ Run next occurrence");
        builder.CloseElement();
        builder.AddMarkupContent(536, "\n                                ");
        builder.AddMarkupContent(537, "<small>Each run keeps its own parent and child occurrence history.</small>");
        builder.CloseElement();
        builder.AddMarkupContent(538, "\n                            ");
        builder.OpenElement(539, "div");
        builder.AddAttribute(540, "class", "ps-program-runbar");
        builder.OpenElement(541, "button");
        builder.AddAttribute(542, "type", "button");
        builder.AddAttribute(543, "data-program-add-child", block.Id);
        builder.AddAttribute(544, "disabled", _busy);
        builder.AddAttribute(545, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddWorkInside(block.Id)));
        builder.AddContent(546, "+ work inside repeat");
        builder.CloseElement();
        builder.AddMarkupContent(547, "\n                                ");
        builder.OpenElement(548, "button");
        builder.AddAttribute(549, "type", "button");
        builder.AddAttribute(550, "data-program-add-decision-child", block.Id);
        builder.AddAttribute(551, "disabled", _busy);
        // Adds a decision inside this repeat and then switches it to AI mode through a second
        // service call.
        builder.AddAttribute(552, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddDecisionInside(block.Id)));
        builder.AddContent(553, "+ AI decision inside repeat");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(554, "\n                            ");
        builder.AddMarkupContent(555, "<small>Repeat currently executes Work and AI-mode Decision children. Manual nested decisions and nested event waits are not executed yet.</small>");
        builder.CloseElement();
    }

    /// <summary>
    /// Edits a wait block's source, condition and expiry. A timer source adds a local due-time
    /// input; an observed-event source adds a correlation text. Both sources share
    /// ExpiresAfterHours, and only its label changes.
    /// </summary>
    private void RenderEventWait(RenderTreeBuilder builder, TaskBusinessProgramBlock block, TaskBusinessProgramEvent programEvent)
    {
        builder.OpenElement(556, "div");
        builder.AddAttribute(557, "class", "ps-program-control");
        builder.OpenElement(558, "label");
        builder.AddMarkupContent(559, "Wake source\n                                ");
        builder.OpenElement(560, "select");
        builder.AddAttribute(561, "data-program-event-source", block.Id);
        builder.AddAttribute(562, "value", programEvent.Source);
        builder.AddAttribute(563, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeEventSourceAsync(block, e)));
        builder.OpenElement(564, "option");
        builder.AddAttribute(565, "value", "user-reported");
        builder.AddContent(566, "Observed external event");
        builder.CloseElement();
        builder.AddMarkupContent(567, "\n                                    ");
        builder.OpenElement(568, "option");
        builder.AddAttribute(569, "value", "timer");
        builder.AddContent(570, "Timer");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(571, "\n                            ");
        builder.OpenElement(572, "label");
        builder.AddMarkupContent(573, "Event condition\n                                ");
        builder.OpenElement(574, "textarea");
        builder.AddAttribute(575, "rows", "2");
        builder.AddAttribute(576, "maxlength", "2000");
        builder.AddAttribute(577, "value", programEvent.Condition);
        builder.AddAttribute(578, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeEventConditionAsync(block, e)));
        builder.CloseElement();
        builder.CloseElement();
        if (programEvent.Source == "timer")
        {
            builder.OpenElement(579, "label");
            builder.AddMarkupContent(580, "Run at · local time\n                                    ");
            builder.OpenElement(581, "input");
            builder.AddAttribute(582, "data-program-timer-due", block.Id);
            builder.AddAttribute(583, "type", "datetime-local");
            builder.AddAttribute(584, "step", "1");
            // TimerInputValue renders the stored UTC instant as local time with seconds, matching
            // the input's one-second step. A null due time gives an empty input.
            builder.AddAttribute(585, "value", TimerInputValue(programEvent.DueAtUtc));
            builder.AddAttribute(586, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => ChangeEventDueAsync(block, e)));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(587, "\n                                ");
            builder.AddMarkupContent(588, "<small>Runs once when VelleLin observes that this time has passed. Closing the app does not run work in the background; reopening the Program catches up once within the expiry window.</small>");
        }
        else
        {
            builder.OpenElement(589, "label");
            builder.AddMarkupContent(590, "Correlation\n                                    ");
            builder.OpenElement(591, "textarea");
            builder.AddAttribute(592, "rows", "2");
            builder.AddAttribute(593, "maxlength", "1000");
            builder.AddAttribute(594, "value", programEvent.Correlation);
            builder.AddAttribute(595, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => ChangeEventCorrelationAsync(block, e)));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(596, "label");
        builder.AddContent(597, programEvent.Source == "timer" ? "Catch-up window after due · hours" : "Expire after hours");
        builder.AddMarkupContent(598, "\n                                ");
        builder.OpenElement(599, "input");
        builder.AddAttribute(600, "type", "number");
        builder.AddAttribute(601, "min", "1");
        builder.AddAttribute(602, "max", "8760");
        builder.AddAttribute(603, "value", programEvent.ExpiresAfterHours);
        builder.AddAttribute(604, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            (ChangeEventArgs e) => ChangeEventExpiryAsync(block, e)));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(605, "\n                            ");
        builder.OpenElement(606, "div");
        builder.AddAttribute(607, "class", "ps-program-runbar");
        builder.OpenElement(608, "button");
        builder.AddAttribute(609, "type", "button");
        builder.AddAttribute(610, "data-program-start-wait", block.Id);
        // Starts a standalone wait occurrence for this block. The new occurrence then appears in
        // the history with its own receipt form.
        builder.AddAttribute(611, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartEventWaitAsync(block)));
        builder.AddMarkupContent(612, "◷ Start wait");
        builder.CloseElement();
        builder.AddMarkupContent(613, "\n                                ");
        builder.OpenElement(614, "small");
        builder.AddContent(615, programEvent.Source == "timer"
            ? "No AI request runs while waiting for the local timer."
            : "No AI request runs while waiting. Record the exact observed event in the occurrence history.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows a from, to and optional choice picker, followed by the saved edges. The choice select
    /// appears only when the selected source block carries a Decision. Selections live in the edge
    /// fields; the service is called only when Connect is pressed.
    /// </summary>
    private void RenderConnections(RenderTreeBuilder builder, TaskBusinessProgram program)
    {
        builder.OpenElement(625, "section");
        builder.AddAttribute(626, "class", "ps-program-connections");
        builder.AddMarkupContent(627, "<h3>Connections</h3>\n            ");
        builder.AddMarkupContent(628, "<p>Connections are within one group. Decisions use a named choice. Repetition is owned by the Repeat block, not by drawing a backward line.</p>\n            ");
        builder.OpenElement(629, "div");
        builder.AddAttribute(630, "class", "ps-program-edge-create");
        builder.OpenElement(631, "select");
        builder.AddAttribute(632, "disabled", _busy);
        builder.AddAttribute(633, "aria-label", "Connection from");
        builder.AddAttribute(634, "value", _edgeFrom);
        builder.AddAttribute(635, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeEdgeFrom));
        builder.OpenElement(636, "option");
        // A name-only attribute is a boolean true, so this placeholder option's value is empty.
        // Choosing it leaves a field that AddEdgeAsync cannot parse as a Guid.
        builder.AddAttribute(637, "value");
        builder.AddMarkupContent(638, "From…");
        builder.CloseElement();
        foreach (var block in program.Blocks)
        {
            builder.OpenElement(639, "option");
            builder.AddAttribute(640, "value", block.Id);
            builder.AddContent(641, block.Title);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(642, "\n                ");
        builder.AddMarkupContent(643, "<span>→</span>\n                ");
        builder.OpenElement(644, "select");
        builder.AddAttribute(645, "disabled", _busy);
        builder.AddAttribute(646, "aria-label", "Connection to");
        builder.AddAttribute(647, "value", _edgeTo);
        builder.AddAttribute(648, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeEdgeTo));
        builder.OpenElement(649, "option");
        builder.AddAttribute(650, "value");
        builder.AddMarkupContent(651, "To…");
        builder.CloseElement();
        foreach (var block in program.Blocks)
        {
            builder.OpenElement(652, "option");
            builder.AddAttribute(653, "value", block.Id);
            builder.AddContent(654, block.Title);
            builder.CloseElement();
        }
        builder.CloseElement();
        var decision = EdgeFromBlock()?.Decision;
        if (decision is not null)
        {
            builder.OpenElement(655, "select");
            builder.AddAttribute(656, "disabled", _busy);
            builder.AddAttribute(657, "aria-label", "Decision choice");
            builder.AddAttribute(658, "value", _edgeCase);
            builder.AddAttribute(659, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeEdgeCase));
            builder.OpenElement(660, "option");
            builder.AddAttribute(661, "value");
            builder.AddMarkupContent(662, "Choice…");
            builder.CloseElement();
            foreach (var choice in decision.Choices)
            {
                builder.OpenElement(663, "option");
                builder.AddAttribute(664, "value", choice.Id);
                builder.AddContent(665, choice.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.OpenElement(666, "button");
        builder.AddAttribute(667, "type", "button");
        builder.AddAttribute(668, "data-program-connect", "true");
        builder.AddAttribute(669, "disabled", _busy);
        builder.AddAttribute(670, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddEdgeAsync));
        builder.AddContent(671, "Connect");
        builder.CloseElement();
        builder.CloseElement();
        foreach (var edge in program.Edges)
        {
            builder.OpenElement(672, "div");
            builder.AddAttribute(673, "class", "ps-program-edge");
            builder.OpenElement(674, "span");
            builder.AddContent(675, BlockTitle(edge.FromId));
            builder.CloseElement();
            builder.OpenElement(676, "span");
            builder.AddMarkupContent(677, "→ ");
            // Choice edges show their case id in brackets before the target title, for example "→
            // [option2] Review". Flow edges show only the target.
            builder.AddContent(678, edge.Kind == "choice" ? "[" + edge.CaseId + "] " : "");
            builder.AddContent(679, BlockTitle(edge.ToId));
            builder.CloseElement();
            builder.AddMarkupContent(680, "\n                    ");
            builder.OpenElement(681, "button");
            builder.AddAttribute(682, "type", "button");
            // Removal sends the edge's full key (from, to, kind and case id), so two edges between
            // the same blocks with different cases are removed separately.
            builder.AddAttribute(683, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveEdgeAsync(edge)));
            builder.AddMarkupContent(684, "×");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Reloads the cached definition on every parameter set and clears any old error. Edge
    /// selections and text dictionaries are kept, since they are keyed by block or occurrence id.
    /// </summary>
    protected override void OnParametersSet()
    {
        _program = MapStateService.GetTaskBusinessProgram(RootId);
        _error = "";
    }

    /// <summary>
    /// Runs also change in the background (a timer wake, a stopped Task), so the panel renders again
    /// on the service's changes; events may arrive off the render context.
    /// </summary>
    protected override void OnInitialized() => MapStateService.OnChange += Changed;
    /// <summary>
    /// The task from InvokeAsync is discarded. The handler returns at once and the re-render runs
    /// on the component's dispatcher.
    /// </summary>
    private void Changed() => _ = InvokeAsync(StateHasChanged);
    /// <summary>
    /// Detaches the handler added in OnInitialized, so a disposed panel stops receiving render
    /// requests from the service.
    /// </summary>
    public void Dispose() => MapStateService.OnChange -= Changed;

    /// <summary>
    /// Wrapper for definition edits: the action returns the new program, which replaces the cache.
    /// On any exception the message is shown and the cache is reloaded from the service. That
    /// reload drops block changes made in place before the failed save. OnProgramChanged is raised
    /// in both paths, and the busy flag is cleared in finally.
    /// </summary>
    private async Task Run(Func<Task<TaskBusinessProgram>> action)
    {
        if (_busy) return;
        _busy = true;
        _error = "";
        try
        {
            _program = await action();
            await OnProgramChanged.InvokeAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            _program = MapStateService.GetTaskBusinessProgram(RootId);
            await OnProgramChanged.InvokeAsync();
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Wrapper for standalone occurrence actions. It sets a running label and renders it before the
    /// action, then summarises the returned occurrence. The definition is reloaded in finally
    /// whether the action succeeded or threw.
    /// </summary>
    private async Task RunOccurrence(Func<Task<TaskBusinessProgramOccurrence>> action)
    {
        if (_busy) return;
        _busy = true; _error = ""; _lastOccurrence = "Running…";
        StateHasChanged();
        // Let the disabled/running state render before the local runner may await an AI request.
        await Task.Yield();
        try
        {
            var occurrence = await action();
            // For an occurrence titled "Draft" with sequence 3 and status completed, the summary
            // reads "Draft #3: completed".
            _lastOccurrence = $"{occurrence.Title} #{occurrence.Sequence}: {occurrence.Status}";
        }
        catch (Exception ex) { _error = ex.Message; }
        finally
        {
            _program = MapStateService.GetTaskBusinessProgram(RootId);
            _busy = false;
            await OnProgramChanged.InvokeAsync();
        }
    }

    private IReadOnlyList<TaskBusinessProgramOccurrence> OccurrenceHistory() =>
        MapStateService.GetTaskBusinessProgramOccurrences(RootId);
    private IReadOnlyList<TaskBusinessProgramRun> ProgramRuns() =>
        MapStateService.GetTaskBusinessProgramRuns(RootId);
    /// <summary>
    /// First run, in service order, whose status is running, waiting-event, waiting-decision or
    /// waiting-recovery. Runs with other statuses appear only in history. If several runs qualify,
    /// only the first gets controls.
    /// </summary>
    private TaskBusinessProgramRun? ActiveProgramRun() =>
        ProgramRuns().FirstOrDefault(run => run.Status is "running" or "waiting-event" or "waiting-decision"
            or "waiting-recovery");
    /// <summary>
    /// Parses the definition snapshot saved with the run, checked against RootId. Any exception
    /// becomes null, which the run control treats as "no frozen blocks".
    /// </summary>
    private TaskBusinessProgram? FrozenProgram(TaskBusinessProgramRun run)
    {
        try { return TaskBusinessProgramPolicy.Read(run.DefinitionJson, RootId); }
        catch { return null; }
    }
    private string ReviewNote(Guid blockId) => _reviewNotes.GetValueOrDefault(blockId) ?? "";
    private void SetReviewNote(Guid blockId, ChangeEventArgs e) => _reviewNotes[blockId] = Value(e);

    /// <summary>
    /// Wrapper for run-level actions. The returned run is ignored because runs are read from the
    /// service on every render. The definition is still reloaded in finally, so changes the action
    /// made to it are picked up.
    /// </summary>
    private async Task RunProgramAction(Func<Task<TaskBusinessProgramRun>> action)
    {
        if (_busy) return;
        _busy = true; _error = "";
        try { await action(); }
        catch (Exception ex) { _error = ex.Message; }
        finally
        {
            _program = MapStateService.GetTaskBusinessProgram(RootId);
            _busy = false;
            await OnProgramChanged.InvokeAsync();
        }
    }


    /// <summary>
    /// Accepts only the four offered values. For example, "50" or a non-number leaves the previous
    /// cap in place.
    /// </summary>
    private void ChangeProgramRunLimit(ChangeEventArgs e)
    {
        if (int.TryParse(Value(e), out var value)
            && value is 24 or 48 or 96 or 192)
            _programRunMaxRequests = value;
    }

    /// <summary>
    /// Reads the revision, input and cap before the call, then clears the input field before the
    /// action runs. With no program loaded, revision 0 is sent.
    /// </summary>
    private Task StartProgramRunAsync()
    {
        var revision = _program?.Revision ?? 0;
        var input = _programRunInput;
        var maxRequests = _programRunMaxRequests;
        _programRunInput = "";
        return RunProgramAction(() => MapStateService.StartTaskBusinessProgramRunAsync(RootId, revision, input, maxRequests));
    }

    /// <summary>
    /// Each run-level handler here forwards the run id and the frozen block id shown when it
    /// rendered. These blocks come from the run's snapshot, not from the editor.
    /// </summary>
    private Task RetryRunWorkAsync(TaskBusinessProgramRun run, TaskBusinessProgramBlock block) =>
        RunProgramAction(() => MapStateService.RetryTaskBusinessProgramRunWorkAsync(RootId, run.Id, block.Id));

    private Task RetryRunRepeatAsync(TaskBusinessProgramRun run, TaskBusinessProgramBlock block) =>
        RunProgramAction(() => MapStateService.RetryTaskBusinessProgramRunRepeatAsync(RootId, run.Id, block.Id));

    private Task StopRunRecoveryAsync(TaskBusinessProgramRun run) =>
        RunProgramAction(() => MapStateService.StopTaskBusinessProgramRunAsync(RootId, run.Id,
            "Stopped after reviewing an interrupted Program Run."));

    private Task ChooseRunDecisionAsync(TaskBusinessProgramRun run, TaskBusinessProgramBlock block, string choiceId) =>
        RunProgramAction(() => MapStateService.ChooseTaskBusinessProgramRunDecisionAsync(
            RootId, run.Id, block.Id, choiceId));

    private Task ContinueRunRepeatAsync(TaskBusinessProgramRun run, TaskBusinessProgramBlock block, bool keepGoing) =>
        RunProgramAction(() => MapStateService.ContinueTaskBusinessProgramRunRepeatAsync(
            RootId, run.Id, block.Id, keepGoing));

    /// <summary>
    /// The note is read before the call, but it is removed from _reviewNotes only after the service
    /// returns. A failed resolve therefore keeps the typed note for another attempt.
    /// </summary>
    private Task ResolveRunHumanReviewAsync(TaskBusinessProgramRun run, TaskBusinessProgramBlock block)
    {
        var note = ReviewNote(block.Id);
        return RunProgramAction(async () =>
        {
            var result = await MapStateService.ResolveTaskBusinessProgramRunHumanReviewAsync(
                RootId, run.Id, block.Id, note);
            _reviewNotes.Remove(block.Id);
            return result;
        });
    }

    /// <summary>
    /// The revision is read when the button is clicked; with no program loaded it is 0.
    /// </summary>
    private Task RunWorkAsync(TaskBusinessProgramBlock block)
    {
        var revision = _program?.Revision ?? 0;
        return RunOccurrence(() => MapStateService.RunTaskBusinessProgramWorkOccurrenceAsync(RootId, revision, block.Id));
    }

    private Task RunRepeatAsync(TaskBusinessProgramBlock block)
    {
        var revision = _program?.Revision ?? 0;
        return RunOccurrence(() => MapStateService.RunTaskBusinessProgramRepeatOccurrenceAsync(
            RootId, revision, block.Id, block.Repeat?.NextInput));
    }

    private Task ChooseDecisionAsync(TaskBusinessProgramBlock block, string choiceId)
    {
        var revision = _program?.Revision ?? 0;
        return RunOccurrence(() => MapStateService.RecordTaskBusinessProgramDecisionAsync(
            RootId, revision, block.Id, choiceId));
    }

    /// <summary>
    /// The started occurrence is captured through the closure. If the call threw, started stays
    /// null and nothing is seeded. On success, the correlation entry is set to the value saved on
    /// the new occurrence.
    /// </summary>
    private async Task StartEventWaitAsync(TaskBusinessProgramBlock block)
    {
        var revision = _program?.Revision ?? 0;
        var blockId = block.Id;
        TaskBusinessProgramOccurrence? started = null;
        await RunOccurrence(async () =>
        {
            started = await MapStateService.BeginTaskBusinessProgramEventWaitAsync(RootId, revision, blockId);
            return started;
        });
        if (started is not null) { _eventCorrelations[started.Id] = started.EventCorrelation; StateHasChanged(); }
    }

    /// <summary>
    /// Reads the three receipt fields when clicked. An occurrence with a ProgramRunId is recorded
    /// through the run, by run and block id. Otherwise it is recorded as a standalone occurrence by
    /// its own id.
    /// </summary>
    private Task RecordEventAsync(TaskBusinessProgramOccurrence occurrence)
    {
        var eventId = EventValue(_eventIds, occurrence.Id);
        var correlation = EventValue(_eventCorrelations, occurrence.Id, occurrence.EventCorrelation);
        var observation = EventValue(_eventObservations, occurrence.Id);
        if (occurrence.ProgramRunId != Guid.Empty)
            return RunProgramAction(() => MapStateService.RecordTaskBusinessProgramRunEventAsync(
                RootId, occurrence.ProgramRunId, occurrence.BlockId, eventId, correlation, observation));
        return RunOccurrence(() => MapStateService.RecordTaskBusinessProgramEventAsync(
            RootId, occurrence.Id, eventId, correlation, observation));
    }

    /// <summary>
    /// Returns the typed value when one exists, otherwise the fallback. An id with no entry gets an
    /// empty string unless a fallback is given.
    /// </summary>
    private static string EventValue(Dictionary<Guid, string> values, Guid id, string fallback = "") =>
        values.TryGetValue(id, out var value) ? value : fallback;

    private static void SetEventValue(Dictionary<Guid, string> values, Guid id, ChangeEventArgs e) =>
        values[id] = Value(e);

    private Task CreateAsync() => Run(() => MapStateService.EnsureTaskBusinessProgramAsync(RootId, default));

    /// <summary>
    /// Does nothing with no program loaded. The parent defaults to Guid.Empty, the same value the
    /// parent select uses for top level.
    /// </summary>
    private Task AddAsync(string kind, Guid parent = default)
    {
        if (_program is null)
            return Task.CompletedTask;
        return Run(() => MapStateService.AddTaskBusinessProgramBlockAsync(RootId, _program.Revision, kind,
            null, parent));
    }

    private Task AddWork() => AddAsync("work");
    private Task AddGroup() => AddAsync("group");
    private Task AddDecision() => AddAsync("decision");
    private Task AddRepeat() => AddAsync("repeat");
    private Task AddEventWait() => AddAsync("event-wait");
    private Task AddOwnerDecision() => AddAsync("human-review");
    private Task AddWorkInside(Guid parentId) => AddAsync("work", parentId);
    /// <summary>A Repeat runs AI-mode decisions only, so the added decision is set to AI mode.</summary>
    private Task AddDecisionInside(Guid parentId) => _program is null ? Task.CompletedTask : Run(async () =>
    {
        // Two service calls: add, then update. The new block is taken as the last entry of the
        // returned list, and the update uses the revision returned by the add rather than the
        // cached one. If the update throws, Run reloads whatever the service then holds.
        var added = await MapStateService.AddTaskBusinessProgramBlockAsync(RootId, _program.Revision, "decision", null, parentId);
        var decision = added.Blocks[^1];
        decision.Decision.Mode = "ai";
        return await MapStateService.UpdateTaskBusinessProgramBlockAsync(RootId, added.Revision, decision);
    });

    /// <summary>
    /// Sends the whole block, already changed by the caller, together with the revision cached when
    /// this handler runs.
    /// </summary>
    private Task SaveBlockAsync(TaskBusinessProgramBlock block)
    {
        if (_program is null)
            return Task.CompletedTask;
        return Run(() => MapStateService.UpdateTaskBusinessProgramBlockAsync(RootId, _program.Revision, block));
    }

    private Task RemoveAsync(Guid id)
    {
        if (_program is null)
            return Task.CompletedTask;
        return Run(() => MapStateService.RemoveTaskBusinessProgramBlockAsync(RootId, _program.Revision, id));
    }

    private Task ChangeGoalAsync(ChangeEventArgs e)
    {
        if (_program is not null)
            return Run(() => MapStateService.UpdateTaskBusinessProgramGoalAsync(RootId, _program.Revision, Value(e)));
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null change value becomes an empty string, so every handler below works with non-null
    /// text.
    /// </summary>
    private static string Value(ChangeEventArgs e) => e.Value?.ToString() ?? "";
    private Task ChangeTitleAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        block.Title = Value(e);
        return SaveBlockAsync(block);
    }

    private Task ChangeInstructionAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        block.Instruction = Value(e);
        return SaveBlockAsync(block);
    }

    /// <summary>
    /// Any text that is not a Guid moves the block to top level.
    /// </summary>
    private Task ChangeParentAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        block.ParentId = Guid.TryParse(Value(e), out var parent) ? parent : Guid.Empty;
        return SaveBlockAsync(block);
    }

    /// <summary>
    /// Repeat settings are replaced with a copy from a with expression rather than changed in
    /// place. Any mode other than "ai" is stored as manual.
    /// </summary>
    private Task ChangeRepeatModeAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Repeat is null) return Task.CompletedTask;
        block.Repeat = block.Repeat with { Mode = Value(e) == "ai" ? "ai" : "manual" };
        return SaveBlockAsync(block);
    }

    private Task ChangeRepeatProviderAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Repeat is null) return Task.CompletedTask;
        block.Repeat = block.Repeat with { Provider = Value(e) == "jev" ? "jev" : "codex" };
        return SaveBlockAsync(block);
    }

    /// <summary>
    /// Text that cannot be parsed with the invariant culture is stored as 0. The input's 0.50–0.99
    /// hints are not applied in this method.
    /// </summary>
    private Task ChangeRepeatConfidenceAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Repeat is null) return Task.CompletedTask;
        if (!double.TryParse(Value(e), global::System.Globalization.NumberStyles.Float,
            global::System.Globalization.CultureInfo.InvariantCulture, out var confidence)) confidence = 0;
        block.Repeat = block.Repeat with { MinConfidence = confidence };
        return SaveBlockAsync(block);
    }

    /// <summary>
    /// Non-numeric text stores 0 as the maximum.
    /// </summary>
    private Task ChangeRepeatCountAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Repeat is null) return Task.CompletedTask;
        block.Repeat = block.Repeat with { MaxOccurrences = int.TryParse(Value(e), out var max) ? max : 0 };
        return SaveBlockAsync(block);
    }

    private Task ChangeRepeatContinueAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Repeat is null) return Task.CompletedTask;
        block.Repeat = block.Repeat with { ContinueCondition = Value(e) };
        return SaveBlockAsync(block);
    }

    private Task ChangeRepeatStopAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Repeat is null) return Task.CompletedTask;
        block.Repeat = block.Repeat with { StopCondition = Value(e) };
        return SaveBlockAsync(block);
    }

    private Task ChangeRepeatInputAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Repeat is null) return Task.CompletedTask;
        block.Repeat = block.Repeat with { NextInput = Value(e) };
        return SaveBlockAsync(block);
    }

    /// <summary>
    /// Switching to timer clears the correlation, keeps any existing due time or defaults to one
    /// hour from now, and sets the run-once missed policy. Switching back clears the due time, but
    /// the cleared correlation is not restored. Any source other than "timer" becomes
    /// user-reported.
    /// </summary>
    private Task ChangeEventSourceAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Event is null) return Task.CompletedTask;
        var source = Value(e) == "timer" ? "timer" : "user-reported";
        block.Event = source == "timer"
            ? block.Event with
            {
                Source = "timer",
                Correlation = "",
                DueAtUtc = block.Event.DueAtUtc ?? DateTimeOffset.UtcNow.AddHours(1),
                MissedPolicy = "run-once",
            }
            : block.Event with
            {
                Source = "user-reported",
                DueAtUtc = null,
            };
        return SaveBlockAsync(block);
    }

    private Task ChangeEventDueAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        // Only timer-sourced events accept a due time; other blocks ignore the change.
        if (block.Event is not { Source: "timer" })
            return Task.CompletedTask;
        if (!DateTime.TryParse(Value(e), global::System.Globalization.CultureInfo.InvariantCulture,
            global::System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var local))
        {
            // An empty or unparsable input clears the due time. The wait then displays as
            // unscheduled.
            block.Event = block.Event with { DueAtUtc = null };
            return SaveBlockAsync(block);
        }
        // The datetime-local value is local wall-clock time; store the exact instant.
        local = DateTime.SpecifyKind(local, DateTimeKind.Local);
        block.Event = block.Event with
        {
            DueAtUtc = new DateTimeOffset(local).ToUniversalTime(),
            MissedPolicy = "run-once",
        };
        return SaveBlockAsync(block);
    }

    private Task ChangeEventConditionAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Event is null) return Task.CompletedTask;
        block.Event = block.Event with { Condition = Value(e) };
        return SaveBlockAsync(block);
    }

    private Task ChangeEventCorrelationAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Event is null) return Task.CompletedTask;
        block.Event = block.Event with { Correlation = Value(e) };
        return SaveBlockAsync(block);
    }

    /// <summary>
    /// Non-numeric text stores 0 hours, whatever the input's 1–8760 hints say.
    /// </summary>
    private Task ChangeEventExpiryAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Event is null) return Task.CompletedTask;
        block.Event = block.Event with { ExpiresAfterHours = int.TryParse(Value(e), out var hours) ? hours : 0 };
        return SaveBlockAsync(block);
    }

    /// <summary>
    /// Unlike Repeat and Event, Decision is changed in place on the cached block. A failed save is
    /// undone only by Run's reload.
    /// </summary>
    private Task ChangeDecisionModeAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Decision is null) return Task.CompletedTask;
        block.Decision.Mode = Value(e) == "ai" ? "ai" : "manual";
        return SaveBlockAsync(block);
    }

    private Task ChangeDecisionProviderAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Decision is null) return Task.CompletedTask;
        block.Decision.Provider = Value(e) == "jev" ? "jev" : "codex";
        return SaveBlockAsync(block);
    }

    private Task ChangeDecisionConfidenceAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Decision is null) return Task.CompletedTask;
        if (!double.TryParse(Value(e), global::System.Globalization.NumberStyles.Float,
            global::System.Globalization.CultureInfo.InvariantCulture, out var confidence)) confidence = 0;
        block.Decision.MinConfidence = confidence;
        return SaveBlockAsync(block);
    }

    private Task ChangeDecisionQuestionAsync(TaskBusinessProgramBlock block, ChangeEventArgs e)
    {
        if (block.Decision is null) return Task.CompletedTask;
        block.Decision.Question = Value(e);
        return SaveBlockAsync(block);
    }

    private Task SetChoiceLabelAsync(TaskBusinessProgramBlock block, TaskBusinessProgramChoice choice, ChangeEventArgs e)
    {
        ReplaceChoice(block, choice, label: Value(e), description: null);
        return SaveBlockAsync(block);
    }

    private Task SetChoiceDescriptionAsync(TaskBusinessProgramBlock block, TaskBusinessProgramChoice choice, ChangeEventArgs e)
    {
        ReplaceChoice(block, choice, label: null, description: Value(e));
        return SaveBlockAsync(block);
    }

    /// <summary>
    /// Choice records are replaced at their list index, found by id. A null label or description
    /// keeps that field from the captured choice. If the id is no longer present, nothing changes.
    /// </summary>
    private static void ReplaceChoice(TaskBusinessProgramBlock block, TaskBusinessProgramChoice choice, string? label, string? description)
    {
        if (block.Decision is null) return;
        var index = block.Decision.Choices.FindIndex(item => item.Id == choice.Id);
        if (index >= 0)
            block.Decision.Choices[index] = choice with { Label = label ?? choice.Label, Description = description ?? choice.Description };
    }

    /// <summary>
    /// Picks the first free id of the form option plus a number, and labels the new choice with
    /// that same number. With option1 and option2 present, the loop tries 1 and 2, settles on
    /// option3 with index left at 4, and the label becomes "Option 3".
    /// </summary>
    private Task AddChoiceAsync(TaskBusinessProgramBlock block)
    {
        if (block.Decision is null || block.Decision.Choices.Count >= 8) return Task.CompletedTask;
        int index = 1;
        string id;
        do id = "option" + index++;
        while (block.Decision.Choices.Any(choice => choice.Id == id));
        block.Decision.Choices.Add(new TaskBusinessProgramChoice(id, "Option " + (index - 1), "Describe when this path should be chosen."));
        return SaveBlockAsync(block);
    }

    private Task RemoveChoiceAsync(TaskBusinessProgramBlock block, string id)
    {
        // Returns without saving when two or fewer choices remain, the same floor at which the
        // remove buttons are disabled.
        if (block.Decision?.Choices.Count <= 2) return Task.CompletedTask;
        block.Decision!.Choices.RemoveAll(choice => choice.Id == id);
        return SaveBlockAsync(block);
    }

    /// <summary>
    /// Changing the source clears the chosen case, because choice ids belong to the previous
    /// source's decision.
    /// </summary>
    private void ChangeEdgeFrom(ChangeEventArgs e) { _edgeFrom = Value(e); _edgeCase = ""; }
    private void ChangeEdgeTo(ChangeEventArgs e) { _edgeTo = Value(e); }
    private void ChangeEdgeCase(ChangeEventArgs e) { _edgeCase = Value(e); }

    /// <summary>
    /// The edge kind comes from the source block: a decision source gives a choice edge carrying
    /// the selected case id, and any other source gives a flow edge with an empty case.
    /// </summary>
    private Task AddEdgeAsync()
    {
        if (_program is null || !Guid.TryParse(_edgeFrom, out var from) || !Guid.TryParse(_edgeTo, out var to))
            return Task.CompletedTask;
        var source = _program.Blocks.FirstOrDefault(block => block.Id == from);
        var kind = source?.Kind == "decision" ? "choice" : "flow";
        var caseId = kind == "choice" ? _edgeCase : "";
        return Run(async () =>
        {
            var result = await MapStateService.AddTaskBusinessProgramEdgeAsync(
                RootId, _program.Revision, from, to, kind, caseId);
            // Selections are cleared only after the service call returns. If it throws, they stay
            // set for another attempt.
            _edgeFrom = _edgeTo = _edgeCase = "";
            return result;
        });
    }

    private Task RemoveEdgeAsync(TaskBusinessProgramEdge edge)
    {
        if (_program is null)
            return Task.CompletedTask;
        return Run(() => MapStateService.RemoveTaskBusinessProgramEdgeAsync(RootId, _program.Revision,
            edge.FromId, edge.ToId, edge.Kind, edge.CaseId));
    }

    /// <summary>
    /// Looks up the selected source block in the cached definition. It returns null when no program
    /// is loaded or the selection is not a Guid, which hides the choice select.
    /// </summary>
    private TaskBusinessProgramBlock? EdgeFromBlock() =>
        _program is not null && Guid.TryParse(_edgeFrom, out var id)
            ? _program.Blocks.FirstOrDefault(block => block.Id == id) : null;
    /// <summary>
    /// Edges whose endpoint is not in the cached definition show "missing block" instead of a
    /// title.
    /// </summary>
    private string BlockTitle(Guid id) =>
        _program?.Blocks.FirstOrDefault(block => block.Id == id)?.Title ?? "missing block";

    /// <summary>
    /// Counts the ancestors by walking parent ids. It stops at top level, at a depth of 8, at an id
    /// seen before, or at an unknown parent. A block inside a top-level group gets 1, and a block
    /// inside a repeat inside that group gets 2.
    /// </summary>
    private int Depth(TaskBusinessProgramBlock block)
    {
        if (_program is null) return 0;
        var byId = _program.Blocks.ToDictionary(item => item.Id);
        var depth = 0; var cursor = block.ParentId; var seen = new HashSet<Guid>();
        while (cursor != Guid.Empty && depth < 8 && seen.Add(cursor) && byId.TryGetValue(cursor, out var parent))
        { depth++; cursor = parent.ParentId; }
        return depth;
    }

    /// <summary>
    /// Depth-first preorder from the top level: each block is followed by its children in stored
    /// order. Blocks never reached, because their parent is missing or part of a cycle, are
    /// appended afterwards in stored order. Every block therefore renders exactly once.
    /// </summary>
    private IEnumerable<TaskBusinessProgramBlock> OrderedBlocks()
    {
        if (_program is null) return Array.Empty<TaskBusinessProgramBlock>();
        var order = new List<TaskBusinessProgramBlock>();
        void add(Guid parent)
        {
            foreach (var block in _program.Blocks.Where(item => item.ParentId == parent))
            {
                order.Add(block);
                add(block.Id);
            }
        }
        add(Guid.Empty);
        foreach (var block in _program.Blocks.Where(block => !order.Contains(block))) order.Add(block);
        return order;
    }
    /// <summary>
    /// Formatted in the datetime-local input's own shape with the invariant culture.
    /// ChangeEventDueAsync can parse the value back unchanged.
    /// </summary>
    private static string TimerInputValue(DateTimeOffset? due) =>
        due?.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:ss", global::System.Globalization.CultureInfo.InvariantCulture) ?? "";
    private static string TimerDisplay(DateTimeOffset? due) =>
        due?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", global::System.Globalization.CultureInfo.InvariantCulture)
            ?? "unscheduled";
    /// <summary>
    /// Any unlisted kind, including "work", is labelled WORK.
    /// </summary>
    private static string KindLabel(string kind) => kind switch
    {
        "group" => "GROUP",
        "decision" => "DECISION",
        "repeat" => "REPEAT",
        "event-wait" => "EVENT",
        "human-review" => "OWNER",
        _ => "WORK",
    };

    /// <summary>
    /// Flushes the program through the service before telling the parent to close. If the flush
    /// throws, OnClose is not invoked. With no program loaded, the flush is skipped.
    /// </summary>
    private async Task Close()
    {
        if (_program is not null) await MapStateService.FlushTaskBusinessProgramAsync(RootId);
        await OnClose.InvokeAsync();
    }
}
