/*
 * Renders a side panel for one saved independent Task, chosen by RootId, as a hand-built Blazor
 * render tree. OnInitializedAsync resumes the session from MindMapStateService. It then starts a
 * one-second loop that re-renders, so the computed Snapshot is read again and progress shows
 * without other events. Each render shows these sections in order: open questions, in-progress
 * images, action buttons, the result, the step history, and the request context. Answers typed by
 * the user are held in _answers until AnswerAsync submits them. The _life token ties the resume
 * call and the refresh loop to the component's lifetime, and Dispose cancels it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;
namespace ZalvoTo.Shared.Components;
/// <summary>
/// Panel component; it also implements IDisposable so the periodic refresh and a pending resume are
/// cancelled when the panel is removed.
/// </summary>
public class IndependentTaskView : ComponentBase, IDisposable
{
    /// <summary>
    /// One token shared by the resume call and the refresh loop; Dispose cancels it and then
    /// disposes it.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Null until ResumeIndependentTaskAsync returns a session; while null, the body shows only the
    /// loading or failure message.
    /// </summary>
    private MindMapStateService.IndependentTaskSession? _session;
    /// <summary>
    /// Empty means no error; any non-empty text is rendered as an alert below the body.
    /// </summary>
    private string _error = "";
    /// <summary>
    /// Draft answers keyed by step id, so a textarea keeps its text across the once-per-second
    /// re-renders.
    /// </summary>
    private readonly Dictionary<Guid, string> _answers = [];
    /// <summary>
    /// _usage and _recovery pick which extra panel is open and are kept mutually exclusive by their
    /// buttons; _answering blocks a second submit while one is in flight.
    /// </summary>
    private bool _disposed, _usage, _recovery, _answering;

    [Parameter] public Guid RootId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<Guid> OnTaskSelected { get; set; }
    [Inject] private MindMapStateService Source { get; set; } = default!;
    [Inject] private AppLanguageService Language { get; set; } = default!;
    /// <summary>
    /// Recomputed on every access from the session's runtime, so each render sees the latest step
    /// list; it is null until the session is loaded.
    /// </summary>
    private MindMapStateService.CanvasTaskPanelSnapshot? Snapshot =>
        _session?.Runtime.GetCanvasTaskPanelSnapshot(RootId);
    /// <summary>
    /// Ordinal prefix test: "ko-KR" selects Korean text, while "KO" or "en-US" select English.
    /// </summary>
    private bool Korean => Language.CurrentCode.StartsWith("ko", StringComparison.Ordinal);
    private string Text(string en, string ko) => Korean ? ko : en;
    /// <summary>
    /// Decides whether an image step goes above the actions instead of into the history. It applies
    /// only to production Tasks and image-generate steps. A step with status "completed", "idle",
    /// "queued" or "blocked" returns false; any other status returns true.
    /// </summary>
    private bool ShowMediaUpFront(MindMapStateService.CanvasTaskPanelStep step) =>
        _session?.Record.Production is not null &&
        step.Kind == "image-generate" &&
        step.Status is not ("completed" or "idle" or "queued" or "blocked");

    /// <summary>
    /// A human-review step waiting on the user; these render with an answer box at the top and are
    /// left out of the history list.
    /// </summary>
    private static bool IsOpenQuestion(MindMapStateService.CanvasTaskPanelStep step) =>
        step.Kind == "human-review" && step.Status == "waiting-user";

    /// <summary>
    /// Only a value that parses as a Guid raises OnTaskSelected; a null or malformed option value
    /// does nothing.
    /// </summary>
    private Task SelectTaskAsync(ChangeEventArgs e) =>
        Guid.TryParse(e.Value?.ToString(), out var root) ? OnTaskSelected.InvokeAsync(root) : Task.CompletedTask;

    /// <summary>
    /// Sequence numbers 0–25 and 184–189 belong here, and the helpers use the ranges between them.
    /// Each source location therefore keeps a unique, constant number for Blazor's diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "independent-task-view");
        builder.AddAttribute(2, "data-independent-task-view", "true");
        builder.AddAttribute(3, "data-task-id", RootId);
        builder.AddAttribute(4, "data-status", Snapshot?.Status);
        builder.AddAttribute(5, "data-task-essentials", "true");
        builder.AddAttribute(6, "data-disable-mindcanvas-hotkeys", "true");
        // Stopping propagation keeps wheel scrolls and pointer presses inside the panel from
        // reaching handlers on enclosing elements.
        builder.AddEventStopPropagationAttribute(7, "onwheel", true);
        builder.AddEventStopPropagationAttribute(8, "onpointerdown", true);

        builder.OpenElement(9, "header");
        builder.OpenElement(10, "div");
        builder.OpenElement(11, "small");
        builder.AddContent(12, Text("Independent Task", "독립 실행 Task"));
        builder.CloseElement();
        builder.OpenElement(13, "strong");
        // The header shows the goal through Clip with a limit of 110, falling back to a localized
        // "Task" before the session exists; the full goal appears later in the context section.
        builder.AddContent(14, ProductionSpacePolicy.Clip(_session?.Record.Goal ?? Text("Task", "작업"), 110));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "data-independent-close", "true");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(19, Text("Back to canvas", "캔버스로"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n    ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "independent-task-body");
        // With no session, an empty _error means loading is still under way, while any error text
        // means the resume failed.
        if (_session is null)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "role", "status");
            builder.AddContent(25, _error.Length == 0
                ? Text("Reading the saved goal and work…", "저장된 목표와 작업 기록을 읽는 중입니다…")
                : Text("The saved Task could not be opened. No work was started.", "저장된 Task를 열지 못했습니다. 작업은 시작하지 않았습니다."));
            builder.CloseElement();
        }
        else
        {
            RenderSession(builder, _session);
        }
        // Also shown when a session exists, for example after a failed answer submission.
        if (_error.Length > 0)
        {
            builder.OpenElement(184, "p");
            builder.AddAttribute(185, "class", "independent-task-error");
            builder.AddAttribute(186, "role", "alert");
            builder.AddContent(187, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(188, "\n\n");
        // The style block is emitted as raw markup on every render, next to the panel section.
        builder.AddMarkupContent(189, Styles);
    }

    /// <summary>
    /// Builds the body in a fixed order: task picker, summary and schedule controls, notice, open
    /// questions, in-progress images, action buttons, an optional usage or recovery panel, then
    /// output and context.
    /// </summary>
    private void RenderSession(RenderTreeBuilder builder, MindMapStateService.IndependentTaskSession session)
    {
        var runtime = session.Runtime;
        // Read once into a local so the question, media and history sections all render from the
        // same snapshot object.
        var snapshot = Snapshot;
        var schedule = session.Record.Schedule;

        // The picker appears only when more than one independent Task exists and lists at most the
        // first 32.
        if (Source.IndependentTasks.Count > 1)
        {
            builder.OpenElement(26, "label");
            builder.AddAttribute(27, "class", "independent-task-picker");
            builder.AddContent(28, Text("Other Tasks", "다른 Task"));
            builder.AddMarkupContent(29, "\n            ");
            builder.OpenElement(30, "select");
            builder.AddAttribute(31, "aria-label", "Select independent Task");
            builder.AddAttribute(32, "value", RootId);
            builder.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SelectTaskAsync));
            foreach (var other in Source.IndependentTasks.Take(32))
            {
                builder.OpenElement(34, "option");
                builder.AddAttribute(35, "value", other.Record.RootId);
                builder.AddContent(36, ProductionSpacePolicy.Clip(other.Record.Goal, 80));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The summary is hidden for a scheduled Task that has no request allowance; unscheduled
        // Tasks always get it.
        if (schedule is null || runtime.HasTaskRequestAllowance(RootId))
        {
            builder.OpenComponent<TaskEssentialSummary>(37);
            builder.AddComponentParameter(38, "Snapshot", snapshot);
            builder.CloseComponent();
        }
        if (schedule is not null)
        {
            builder.OpenComponent<ScheduledTaskControls>(39);
            builder.AddComponentParameter(40, "RootId", RootId);
            builder.CloseComponent();
        }
        if (!string.IsNullOrWhiteSpace(session.Notice))
        {
            builder.OpenElement(41, "p");
            builder.AddAttribute(42, "class", "independent-task-notice");
            builder.AddAttribute(43, "role", "status");
            builder.AddContent(44, session.Notice);
            builder.CloseElement();
        }

        if (snapshot is not null)
        {
            // Each waiting question gets its own keyed article, so a draft textarea stays attached
            // to its step when questions appear or resolve.
            foreach (var step in snapshot.Steps.Where(IsOpenQuestion))
            {
                builder.OpenElement(45, "article");
                builder.AddAttribute(46, "class", "independent-task-step independent-task-question");
                builder.AddAttribute(47, "data-independent-step", step.Id);
                builder.AddAttribute(48, "data-step-status", step.Status);
                builder.AddAttribute(49, "data-essential-question", "true");
                builder.SetKey(step.Id);
                builder.OpenElement(50, "small");
                builder.AddContent(51, Text("Your decision", "답변할 내용"));
                builder.CloseElement();
                builder.OpenElement(52, "strong");
                builder.AddContent(53, step.Title);
                builder.CloseElement();
                builder.OpenElement(54, "p");
                builder.AddContent(55, step.Instruction);
                builder.CloseElement();
                builder.AddMarkupContent(56, "\n                    ");
                builder.OpenElement(57, "textarea");
                builder.AddAttribute(58, "aria-label", "Independent Task answer");
                builder.AddAttribute(59, "maxlength", "3000");
                builder.AddAttribute(60, "value", _answers.GetValueOrDefault(step.Id, string.Empty));
                // Storing on every input makes the component re-render, which re-evaluates the
                // button's disabled state as the user types.
                builder.AddAttribute(61, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
                {
                    _answers[step.Id] = e.Value?.ToString() ?? string.Empty;
                }));
                builder.AddAttribute(62, "placeholder", Text("Your answer", "답변을 입력하세요"));
                builder.CloseElement();
                builder.AddMarkupContent(63, "\n                    ");
                builder.OpenElement(64, "button");
                builder.AddAttribute(65, "type", "button");
                builder.AddAttribute(66, "data-independent-answer", "true");
                // Uses the same blank and in-flight tests that AnswerAsync repeats, so a stale
                // click is still ignored.
                builder.AddAttribute(67, "disabled", _answering || string.IsNullOrWhiteSpace(_answers.GetValueOrDefault(step.Id)));
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AnswerAsync(step.Id)));
                builder.AddContent(69, Text("Answer and continue", "답변하고 계속"));
                builder.CloseElement();
                builder.CloseElement();
            }

            // Image steps passing ShowMediaUpFront render here; RenderOutput shows the remaining
            // image steps inside the history, so each image step appears once.
            foreach (var media in snapshot.Steps.Where(ShowMediaUpFront))
            {
                builder.OpenElement(70, "article");
                builder.AddAttribute(71, "class", "independent-task-step");
                builder.AddAttribute(72, "data-essential-media", "true");
                builder.SetKey(media.Id);
                builder.OpenElement(73, "strong");
                builder.AddContent(74, media.Title);
                builder.CloseElement();
                builder.OpenComponent<MixedTaskImages>(75);
                builder.AddComponentParameter(76, "RootId", RootId);
                builder.AddComponentParameter(77, "StepId", media.Id);
                builder.AddComponentParameter(78, "Runtime", runtime);
                builder.AddComponentParameter(79, "FileOnly", true);
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "independent-task-actions");
        // The stop button exists only while the runtime reports this Task busy.
        if (runtime.IsCanvasTaskBusy(RootId))
        {
            builder.OpenElement(82, "button");
            builder.AddAttribute(83, "type", "button");
            builder.AddAttribute(84, "data-independent-stop", "true");
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                Source.StopIndependentTask(RootId);
            }));
            builder.AddContent(86, Text("Stop this Task", "이 Task 중지"));
            builder.CloseElement();
        }
        // Because && binds tighter than ||, the condition reads: the Task is not busy, has
        // recovery, and is either unscheduled or both claimed and within its request allowance.
        if (!runtime.IsCanvasTaskBusy(RootId) && runtime.HasTaskRecovery(RootId) &&
            (schedule is null || schedule.State == "claimed" && runtime.HasTaskRequestAllowance(RootId)))
        {
            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "type", "button");
            builder.AddAttribute(89, "class", "independent-task-primary");
            builder.AddAttribute(90, "data-independent-retry", "true");
            builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // Toggling recovery always closes usage, so at most one of the two panels is open.
                _recovery = !_recovery;
                _usage = false;
            }));
            builder.AddContent(92, Text("Review unfinished work", "미완료 작업 검토"));
            builder.CloseElement();
        }
        builder.OpenElement(93, "button");
        builder.AddAttribute(94, "type", "button");
        builder.AddAttribute(95, "data-independent-usage", "true");
        builder.AddAttribute(96, "aria-expanded", _usage.ToString().ToLowerInvariant());
        builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // Mirror of the recovery toggle: opening or closing usage always clears recovery.
            _usage = !_usage;
            _recovery = false;
        }));
        builder.AddContent(98, Text("Usage", "사용량"));
        builder.CloseElement();
        builder.CloseElement();

        if (_usage)
        {
            builder.OpenComponent<TaskRequestUsagePanel>(99);
            builder.AddComponentParameter(100, "RootId", RootId);
            builder.AddComponentParameter(101, "Runtime", runtime);
            // Lets the usage panel close itself by clearing the flag in this component.
            builder.AddComponentParameter(102, "OnClose", EventCallback.Factory.Create(this, () =>
            {
                _usage = false;
            }));
            // Keying by RootId makes Blazor build a fresh panel when the selected Task changes
            // instead of reusing one holding the previous Task's state.
            builder.SetKey(RootId);
            builder.CloseComponent();
        }
        else if (_recovery)
        {
            // Rendered only when usage is closed; AutoReview is passed as true each time.
            builder.OpenComponent<TaskRecoveryPanel>(103);
            builder.AddComponentParameter(104, "RootId", RootId);
            builder.AddComponentParameter(105, "Runtime", runtime);
            builder.AddComponentParameter(106, "AutoReview", true);
            builder.SetKey(RootId);
            builder.CloseComponent();
        }

        if (snapshot is not null)
            RenderOutput(builder, session, runtime, snapshot);

        // Context renders even without a snapshot, since it depends only on the session record and
        // runtime.
        RenderContext(builder, session, runtime);
    }

    /// <summary>
    /// Shows the final result when it is non-blank, the production files for production Tasks, and
    /// a collapsible history of every step except open questions.
    /// </summary>
    private void RenderOutput(RenderTreeBuilder builder, MindMapStateService.IndependentTaskSession session,
        MindMapStateService runtime, MindMapStateService.CanvasTaskPanelSnapshot snapshot)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.Result))
        {
            builder.OpenElement(107, "section");
            builder.AddAttribute(108, "class", "independent-task-output");
            builder.AddAttribute(109, "data-essential-output", "true");
            builder.OpenElement(110, "h3");
            builder.AddContent(111, Text("Result", "결과물"));
            builder.CloseElement();
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "data-independent-result", "true");
            builder.OpenComponent<TaskMarkdownView>(114);
            builder.AddComponentParameter(115, "Text", snapshot.Result);
            builder.SetKey(RootId);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        if (session.Record.Production is not null)
        {
            builder.OpenComponent<IndependentProductionFiles>(116);
            builder.AddComponentParameter(117, "Runtime", runtime);
            builder.AddComponentParameter(118, "RootId", RootId);
            builder.SetKey(RootId);
            builder.CloseComponent();
        }

        builder.OpenElement(119, "details");
        builder.AddAttribute(120, "class", "independent-task-disclosure");
        builder.AddAttribute(121, "data-independent-history", "true");
        builder.OpenElement(122, "summary");
        // The count in the summary includes open questions, although they are listed above rather
        // than in this disclosure.
        builder.AddContent(123, Text("All steps & saved results", "전체 진행 내역·단계별 결과"));
        builder.AddContent(124, " ");
        builder.OpenElement(125, "span");
        builder.AddContent(126, snapshot.Steps.Count);
        builder.CloseElement();
        builder.CloseElement();
        if (snapshot.Steps.Count == 0)
        {
            builder.OpenElement(127, "p");
            builder.AddContent(128, Text("No step results have been saved yet.", "아직 저장된 단계별 결과가 없습니다."));
            builder.CloseElement();
        }
        // Open questions are filtered out to avoid showing the same step twice; the note after the
        // loop points the user to them.
        foreach (var step in snapshot.Steps.Where(s => !IsOpenQuestion(s)))
        {
            builder.OpenElement(129, "article");
            builder.AddAttribute(130, "class", "independent-task-step");
            builder.AddAttribute(131, "data-independent-step", step.Id);
            builder.AddAttribute(132, "data-step-status", step.Status);
            builder.SetKey(step.Id);
            builder.OpenElement(133, "div");
            builder.OpenElement(134, "strong");
            builder.AddContent(135, step.Title);
            builder.CloseElement();
            builder.OpenElement(136, "small");
            builder.AddContent(137, TaskPanelPresentation.Status(step.Status, Korean));
            builder.CloseElement();
            builder.CloseElement();
            // Production image steps whose status is completed, idle, queued or blocked show their
            // images here, inside the history entry.
            if (session.Record.Production is not null && step.Kind == "image-generate" && !ShowMediaUpFront(step))
            {
                builder.OpenComponent<MixedTaskImages>(138);
                builder.AddComponentParameter(139, "RootId", RootId);
                builder.AddComponentParameter(140, "StepId", step.Id);
                builder.AddComponentParameter(141, "Runtime", runtime);
                builder.AddComponentParameter(142, "FileOnly", true);
                builder.SetKey(step.Id);
                builder.CloseComponent();
            }
            // Per-step errors display inline and do not touch the panel-level _error.
            if (!string.IsNullOrWhiteSpace(step.Error))
            {
                builder.OpenElement(143, "p");
                builder.AddAttribute(144, "class", "independent-task-error");
                builder.AddContent(145, step.Error);
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(step.Result))
            {
                builder.OpenElement(146, "details");
                builder.OpenElement(147, "summary");
                builder.AddContent(148, Text("Read result", "결과 읽기"));
                builder.CloseElement();
                builder.OpenComponent<TaskMarkdownView>(149);
                builder.AddComponentParameter(150, "Text", step.Result);
                builder.SetKey(step.Id);
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (snapshot.Steps.Any(IsOpenQuestion))
        {
            builder.OpenElement(151, "p");
            builder.AddContent(152, Text("Questions needing your answer are shown above.", "답변이 필요한 질문은 위에 표시됩니다."));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the full unclipped goal, the project memory, a scope notice that depends on whether
    /// the Task is a production Task, and the output folder when the runtime reports one.
    /// </summary>
    private void RenderContext(RenderTreeBuilder builder, MindMapStateService.IndependentTaskSession session,
        MindMapStateService runtime)
    {
        builder.OpenElement(153, "details");
        builder.AddAttribute(154, "class", "independent-task-disclosure");
        builder.AddAttribute(155, "data-independent-context", "true");
        builder.OpenElement(156, "summary");
        builder.AddContent(157, Text("Request, memory & work limits", "요청 원문·기억·작업 범위"));
        builder.CloseElement();
        builder.AddMarkupContent(158, "\n            ");
        builder.OpenElement(159, "p");
        builder.AddAttribute(160, "class", "independent-task-goal");
        builder.AddAttribute(161, "data-independent-goal", "true");
        builder.AddContent(162, session.Record.Goal);
        builder.CloseElement();
        builder.AddMarkupContent(163, "\n            ");
        builder.OpenComponent<TaskProjectMemoryView>(164);
        builder.AddComponentParameter(165, "RootId", RootId);
        builder.AddComponentParameter(166, "Runtime", runtime);
        builder.CloseComponent();

        if (session.Record.Production is { } production)
        {
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "independent-task-scope");
            builder.AddAttribute(169, "data-independent-production-scope", "true");
            // Production Tasks also show their image request limit next to the scope text.
            builder.AddContent(170, Text("Local page and PNG production · only this Task output/site folder. No deployment or account changes. Keep the app and original project open.", "로컬 페이지·PNG 제작 · 이 Task의 output/site 폴더만 사용합니다. 배포·계정 변경은 하지 않습니다. 앱과 원래 프로젝트를 열어두세요."));
            builder.AddMarkupContent(171, "<br>PNG: ");
            builder.AddContent(172, production.MaxImageRequests);
            builder.AddContent(173, " ");
            builder.AddContent(174, Text("maximum requests, including retries. Extending the general request allowance does not extend this image limit.", "최대 요청(재시도 포함). 일반 요청 한도를 늘려도 이미지 한도는 늘어나지 않습니다."));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "independent-task-scope");
            builder.AddContent(177, Text("Supplied-text analysis, writing and review only. No web browsing, source edits, media generation or external actions. Closing this app stops execution; reopening never silently repeats work.", "제공한 글의 분석·문서 작성·검토용입니다. 웹 검색·소스 수정·미디어 생성·외부 변경은 하지 않습니다. 앱을 완전히 닫으면 실행은 멈추며, 다시 열어도 작업을 몰래 반복하지 않습니다."));
            builder.CloseElement();
        }

        var space = runtime.GetProductionSpaceSnapshot(RootId);
        // The folder line is skipped when no space snapshot exists or its folder is empty.
        if (space is not null && !string.IsNullOrEmpty(space.OutputFolder))
        {
            builder.OpenElement(178, "p");
            builder.AddAttribute(179, "class", "independent-task-folder");
            builder.AddContent(180, Text("Actual output folder", "실제 결과 폴더"));
            builder.AddContent(181, ": ");
            builder.OpenElement(182, "code");
            builder.AddContent(183, space.OutputFolder);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// A cancellation while resuming is swallowed, which leaves both the session and the error
    /// empty. Any other failure stores the message, clipped to 1200, for the alert.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            _session = await Source.ResumeIndependentTaskAsync(RootId, _life.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            _error = ProductionSpacePolicy.Clip(exception.Message, 1200);
        }
        // Started without awaiting, so initialization finishes right away; it also runs after a
        // failed resume, and the _disposed check skips it if the component was already removed.
        if (!_disposed) _ = RefreshAsync();
    }

    /// <summary>
    /// Ticks once per second and re-renders through InvokeAsync on the renderer's context.
    /// Cancelling _life ends the wait with OperationCanceledException, which ends the loop quietly.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(_life.Token))
                await InvokeAsync(() => { if (!_disposed) StateHasChanged(); });
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Submits one step's draft answer; the draft is kept on failure so the user can retry without
    /// retyping.
    /// </summary>
    private async Task AnswerAsync(Guid step)
    {
        var answer = _answers.GetValueOrDefault(step, "");
        // Repeats the button's guard, since a click queued before the re-render could still
        // arrive.
        if (_answering || string.IsNullOrWhiteSpace(answer))
            return;
        _answering = true;
        _error = "";
        try
        {
            await Source.AnswerIndependentTaskAsync(RootId, step, answer);
            // The draft is removed only if it still equals the submitted text. If the user typed
            // more during the await, the newer text is kept.
            if (_answers.GetValueOrDefault(step) == answer) _answers.Remove(step);
        }
        catch (Exception exception)
        {
            // The error is not written once the component is disposed.
            if (!_disposed) _error = ProductionSpacePolicy.Clip(exception.Message, 1200);
        }
        finally { _answering = false; }
    }

    public void Dispose()
    {
        // Set before cancelling so any tick or callback already in progress skips its
        // StateHasChanged.
        _disposed = true;
        _life.Cancel();
        _life.Dispose();
    }

    /// <summary>
    /// Rules are scoped under the independent-task class names; below 680px the panel spans the
    /// width with 12px side margins.
    /// </summary>
    private const string Styles = "<style>\n.independent-task-view{position:fixed;top:65px;right:22px;bottom:136px;width:min(520px,calc(100vw - 90px));z-index:1100;background:#f8fafc;color:#263449;border:1px solid #cbd5e1;border-radius:14px;box-shadow:0 18px 65px #0f172a25;display:flex;flex-direction:column;overflow:hidden;font-size:14px;line-height:1.65;pointer-events:auto;box-sizing:border-box}.independent-task-view>header{display:flex;align-items:flex-start;justify-content:space-between;gap:14px;padding:16px 18px;border-bottom:1px solid #dce3eb;background:#fff}.independent-task-view header>div{min-width:0}.independent-task-view header strong{display:-webkit-box;-webkit-line-clamp:2;-webkit-box-orient:vertical;overflow:hidden;overflow-wrap:anywhere;font-size:16px;font-weight:650}.independent-task-view header small{margin-bottom:3px}.independent-task-view header button{flex-shrink:0;font-size:12px}.independent-task-body{min-height:0;overflow:auto;padding:16px 18px;scrollbar-width:thin;overscroll-behavior:contain}.independent-task-view small{display:block;color:#627189;font-size:12px}.independent-task-view button{padding:7px 11px;border:1px solid #bdc9d8;border-radius:7px;background:white;color:#263449;font:inherit;font-size:13px;cursor:pointer}.independent-task-view button:disabled{opacity:.55;cursor:default}.independent-task-view button:focus-visible,.independent-task-view select:focus-visible,.independent-task-view summary:focus-visible{outline:2px solid #42648d;outline-offset:3px}.independent-task-view h3{font-size:14px;margin:14px 0 7px}.independent-task-picker{display:block;margin:0 0 14px;color:#627189;font-size:12px}.independent-task-picker select{display:block;box-sizing:border-box;width:100%;padding:7px;margin-top:4px;border:1px solid #cbd5e1;border-radius:7px;background:white;font:13px system-ui;color:#263449}.independent-task-scope{font-size:12px;color:#627189;line-height:1.65}.independent-task-goal{white-space:pre-wrap;overflow-wrap:anywhere;margin:10px 0;font-size:13px}.independent-task-actions{display:flex;gap:8px;align-items:center;flex-wrap:wrap;margin:12px 0}.independent-task-primary,[data-independent-answer]{background:#2c4059!important;border-color:#2c4059!important;color:#fff!important}.independent-task-step{background:white;border:1px solid #d6dfe9;border-radius:9px;padding:12px;margin:8px 0;overflow-wrap:anywhere}.independent-task-step>div{display:flex;justify-content:space-between;gap:10px}.independent-task-step strong{font-size:14px}.independent-task-question{border-color:#d9c9a3;background:#fffaf0;margin-bottom:14px}.independent-task-question>strong{display:block;font-size:15px}.independent-task-question p{margin:6px 0 10px}.independent-task-view pre{font:14px/1.75 system-ui;white-space:pre-wrap;overflow-wrap:anywhere;background:white;padding:12px;border:1px solid #e0e6ed;border-radius:8px;max-height:360px;overflow:auto;scrollbar-width:thin}.independent-task-view textarea{box-sizing:border-box;width:100%;min-height:82px;border:1px solid #bdc9d8;border-radius:7px;padding:10px;margin-bottom:8px;font:14px/1.6 system-ui;resize:vertical}.independent-task-notice{background:#fff8df;padding:10px;border-radius:7px;font-size:12px;overflow-wrap:anywhere}.independent-task-error{color:#9d302a;overflow-wrap:anywhere;font-size:13px}.independent-task-folder{font-size:12px;overflow-wrap:anywhere}.independent-task-disclosure{margin-top:13px;border-top:1px solid #dce3eb;padding-top:11px}.independent-task-disclosure>summary{font-size:13px;font-weight:600}.independent-task-disclosure>summary span{margin-left:6px;color:#627189;font-weight:400}.independent-task-view .ps-guides{position:static!important;width:100%!important;max-height:none!important;box-sizing:border-box}.independent-task-view summary{cursor:pointer;margin:4px 0}.independent-task-view [data-task-memory-copy]{font-size:12px}@media(max-width:680px){.independent-task-view{left:12px;right:12px;width:auto;top:54px;bottom:128px}.independent-task-body{padding:13px}.independent-task-view>header{padding:13px}}\n</style>";
}
