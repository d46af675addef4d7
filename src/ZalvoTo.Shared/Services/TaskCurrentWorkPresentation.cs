/*
 * Builds the one-line status caption shown under a Task from a production snapshot. Read tests
 * states in a fixed priority order and returns at the first match: stopped, busy with running
 * steps, steps awaiting an external action, a user decision or an external result, an uncertain
 * outcome, an allowance pause, snapshot-level waits, failures, completion, busy preparing or
 * finishing, and finally idle. Every piece of free text it shows passes through Title, while
 * ProgressDetail, PhaseLabel and KindName supply fixed English or Korean wording. All status
 * checks are exact, case-sensitive string comparisons.
 */
namespace ZalvoTo.Shared.Services;

/// <summary>
/// Stable process caption under a Task title. The headline changes only between
/// meaningful execution states; individual trace updates live in Work progress.
/// </summary>
public sealed record TaskCurrentWorkCaption(
    string State,
    string Label,
    string Title,
    string Detail,
    string StepId = "",
    int ActiveCount = 0);

public static class TaskCurrentWorkPresentation
{
    /// <summary>
    /// Bounds every regex call in Title to 50 ms; Title catches the timeout and returns an empty
    /// string, so callers fall back to generic wording.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// These status sets are exact, case-sensitive matches. A status in none of them, such as
    /// "completed", counts toward no group in Read.
    /// </summary>
    private static bool Active(string status) => status is "running" or "delegating" or "requesting" or "generating";
    private static bool Waiting(string status) => status is "waiting-user" or "needs-review" or "waiting-approval";
    private static bool WaitingAction(string status) => status == "waiting-action";
    private static bool WaitingExternal(string status) => status == "waiting-external";
    private static bool Pending(string status) => status is "queued" or "pending" or "idle" or "not-run" or "planned";
    private static bool Uncertain(string status) => status is "uncertain" or "unconfirmed" or "timed-out";

    /// <summary>
    /// Returns an empty string for null, blank or over-4096-character input, for blocked content,
    /// and on a regex timeout. Every caller treats empty as "no usable title" and substitutes
    /// fallback text, so empty is the safe failure value.
    /// </summary>
    internal static string Title(string value, int limit = 150)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 4096) return "";
        try
        {
        // Only the first line survives, and leading heading, bullet and emphasis marks are
        // stripped. For example, "- **Fix login**\nmore" becomes "Fix login**" here, and the
        // trailing "**" is removed below.
        var firstLine = value.Trim().Split(['\n', '\r'])[0].Trim().TrimStart('#', '*', ' ', '-', '•');
        // Control and format characters are removed before the filter check, so hidden characters
        // cannot split a blocked fragment while being checked and then rejoin once removed.
        firstLine = global::System.Text.RegularExpressions.Regex.Replace(firstLine, @"[\p{Cc}\p{Cf}]", "", global::System.Text.RegularExpressions.RegexOptions.CultureInvariant, MatchTimeout);
        // Latest actionable assignment title is secondary UI. Do not expose
        // protocol, prompt, contract, identifier, path or credential fragments.
        if (global::System.Text.RegularExpressions.Regex.IsMatch(firstLine,
            @"VELLELIN_|VelleLinGoalReview|CanvasBusiness\w*V\d|Task\w*(?:V\d|Key)|```|<!--|[{}<>]|https?://|[A-Za-z]:[/\\]|\\\\|(?:^|\s)/\w+[/\\]|\b(?:sk-|Bearer\s|api[_-]?key\s*[:=])|\b[a-f0-9]{32,}\b|\b[a-f0-9]{8}-(?:[a-f0-9]{4}-){3}[a-f0-9]{12}\b",
            global::System.Text.RegularExpressions.RegexOptions.IgnoreCase | global::System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            MatchTimeout)) return "";
        // Strips control and format characters again, then removes markdown bold markers and
        // backticks left inside the line.
        firstLine = global::System.Text.RegularExpressions.Regex.Replace(firstLine, @"[\p{Cc}\p{Cf}]", "", global::System.Text.RegularExpressions.RegexOptions.CultureInvariant, MatchTimeout)
            .Replace("**", "").Replace("`", "");
        // Collapses every whitespace run to one space, so tabs or repeated spaces cannot widen the
        // caption.
        firstLine = global::System.Text.RegularExpressions.Regex.Replace(firstLine, @"\s+", " ", global::System.Text.RegularExpressions.RegexOptions.CultureInvariant, MatchTimeout).Trim();
        // Trailing spaces are trimmed from the cut before the ellipsis is added, so the result is
        // at most limit + 1 characters. With the default limit of 150, a 200-character line
        // becomes its first 150 characters plus "…".
        return firstLine.Length <= limit ? firstLine : firstLine[..limit].TrimEnd() + "…";
        }
        catch (global::System.Text.RegularExpressions.RegexMatchTimeoutException) { return ""; }
    }

    /// <summary>
    /// The optional task is used only for failure lookup. The korean flag picks the wording of
    /// every fixed string, and allowancePauseReason drives the uncertain and allowance branches.
    /// </summary>
    public static TaskCurrentWorkCaption Read(
        ProductionSnapshot snapshot,
        MindMapStateService.CanvasTaskPanelSnapshot? task = null,
        bool korean = false,
        string allowancePauseReason = "")
    {
        string Text(string en, string ko) => korean ? ko : en;
        // Falls back to a generic phrase for the step kind when the step's sanitized title comes
        // out empty.
        string JobTitle(ProductionObject job) => Title(job.Title) is { Length: > 0 } title ? title : KindName(job.Kind, korean);

        // A task panel from a different root is dropped, so its failures never colour this
        // snapshot's caption.
        if (task is not null && task.RootId != snapshot.RootId) task = null;
        var objects = snapshot.Objects;
        var taskTitle = Title(snapshot.Title);
        // A stopped, cancelled or interrupted Task wins over everything else, even if some of its
        // steps still report an active status.
        if (snapshot.Status is "cancelled" or "interrupted" or "stopped")
            return new("stopped", Text("Stopped", "작업 중지"),
                taskTitle.Length > 0 ? taskTitle : Text("Work is stopped", "작업을 중지했습니다"),
                Text("Completed work is kept. Review the remaining work before continuing.", "완료된 결과는 보관했습니다. 남은 작업을 확인한 뒤 이어갈 수 있습니다."));
        var running = objects.Where(o => Active(o.Status)).ToArray();
        // Keeps the first object for each duplicate Id, so ToDictionary cannot throw on repeated
        // ids.
        var byId = objects.GroupBy(o => o.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Walks each running step's ParentId chain upward to see whether it reaches the given
        // parent. The walk ends on an empty ParentId or an unknown id, and the seen set stops
        // looping ParentId chains. With A → B → C and both A and C running, A has a running
        // descendant.
        bool HasRunningDescendant(ProductionObject parent) => running.Any(child =>
        {
            var parentId = child.ParentId;
            var seen = new HashSet<string>(StringComparer.Ordinal) { child.Id };
            while (parentId.Length > 0 && seen.Add(parentId))
            {
                if (parentId == parent.Id) return true;
                if (!byId.TryGetValue(parentId, out var owner)) break;
                parentId = owner.ParentId;
            }
            return false;
        });
        // Keeps only the innermost running steps; in the example above only C remains.
        var mainRunning = running.Where(o => !HasRunningDescendant(o)).ToArray();
        // All running steps are kept when every one has a running descendant. This can happen when
        // two running steps name each other as parent.
        if (mainRunning.Length == 0) mainRunning = running;
        var waiting = objects.Where(o => Waiting(o.Status)).ToArray();
        var waitingAction = objects.Where(o => WaitingAction(o.Status)).ToArray();
        var waitingExternal = objects.Where(o => WaitingExternal(o.Status)).ToArray();
        // Failures come from the shared focus policy, so this caption and the failure view agree
        // on which problems are current.
        var currentProblems = TaskFailureFocusPolicy.CurrentFailures(snapshot, task);
        var uncertain = objects.FirstOrDefault(o => Uncertain(o.Status));
        // The headline names the first innermost step, and the detail appends counts. With four
        // innermost steps running, the detail ends "· Also working on: <second title> and 2 more".
        if (snapshot.Busy && mainRunning.Length > 0)
        {
            var current = mainRunning[0];
            var detail = ProgressDetail(current, korean);
            if (mainRunning.Length > 1)
            {
                detail += Text(" · Also working on: ", " · 함께 진행: ") + JobTitle(mainRunning[1]);
                if (mainRunning.Length > 2) detail += Text($" and {mainRunning.Length - 2} more", $" 외 {mainRunning.Length - 2}개");
            }
            if (waitingAction.Length > 0)
                detail += Text($" · {waitingAction.Length} external action(s) awaiting a receipt",
                    $" · 외부 행동 영수증 대기 {waitingAction.Length}개");
            if (waiting.Length > 0)
                detail += Text($" · {waiting.Length} step(s) awaiting your decision", $" · 사용자 확인 대기 {waiting.Length}개");
            if (waitingExternal.Length > 0)
                detail += Text($" · {waitingExternal.Length} external result(s) still pending", $" · 외부 결과 대기 {waitingExternal.Length}개");
            else if (waiting.Length == 0 && currentProblems.Any(o => !running.Any(r => r.Id == o.Id)))
                detail += Text(" · Earlier findings are kept for review", " · 이전 검사 내용은 보관 중");
            // A single step gets a phase label, and the step id "planning" always gets the planner
            // label whatever its kind. Only this caption reports a non-zero ActiveCount.
            return new("working",
                mainRunning.Length > 1
                    ? Text($"Working on {mainRunning.Length} steps", $"{mainRunning.Length}개 작업 진행 중")
                    : PhaseLabel(current.Id == "planning" ? "graph-planner" : current.Kind, korean),
                JobTitle(current), detail, current.Id, mainRunning.Length);
        }
        // Reached when the Task is not busy or nothing is running. Waiting steps are checked in
        // this order: external action, then user decision, then external result.
        if (waitingAction.Length > 0)
        {
            var first = waitingAction[0];
            return new("waiting-action",
                Text("External action required", "외부 행동 필요"), JobTitle(first),
                Text("VelleLin has not performed it. Review the exact target, payload and amount; record a receipt only after it actually occurs.",
                     "VelleLin가 이 행동을 수행한 상태가 아닙니다. 정확한 대상·내용·금액을 확인하고 실제 수행 후 영수증을 기록하세요."),
                first.Id, 0);
        }
        if (waiting.Length > 0)
        {
            var first = waiting.FirstOrDefault();
            return new("waiting-user", Text("Waiting for you", "사용자 확인 대기"),
                first is null ? Text("Review the next step", "다음 작업을 확인해 주세요") : JobTitle(first),
                Text("Your answer or approval is needed. Completed work is kept.", "답변이나 승인이 필요합니다. 완료된 작업은 그대로 유지됩니다."),
                first?.Id ?? "", 0);
        }
        if (waitingExternal.Length > 0)
        {
            var first = waitingExternal[0];
            return new("waiting-external", Text("Waiting for an external result", "외부 결과 대기"), JobTitle(first),
                Text("No AI request is running. Record the observed result when it actually arrives.",
                     "현재 AI 요청은 없습니다. 실제 결과가 도착하면 관찰 내용을 기록해 이어갑니다."),
                first.Id, 0);
        }
        // The outcome is uncertain when the snapshot or any step has an uncertain status, or when
        // the Task is idle while steps still claim to be active. It is also uncertain when the
        // allowance pause reason is "unconfirmed_request" while idle. The title prefers the
        // uncertain step, then the first running step, then the task title.
        if (Uncertain(snapshot.Status) || uncertain is not null || (!snapshot.Busy && (running.Length > 0 || allowancePauseReason == "unconfirmed_request")))
            return new("uncertain", Text("Outcome needs checking", "진행 상태 확인 필요"),
                uncertain is not null ? JobTitle(uncertain) : running.Length > 0 ? JobTitle(running[0]) : taskTitle,
                Text("The final state is not confirmed. Check the existing run before starting it again.", "최종 상태가 확인되지 않았습니다. 같은 일을 다시 시작하기 전에 기존 실행을 확인해 주세요."),
                uncertain?.Id ?? running.FirstOrDefault()?.Id ?? "", 0);
        // Any other non-empty pause reason while idle shows the allowance caption; an idle
        // "unconfirmed_request" has already been taken by the branch above.
        if (allowancePauseReason.Length > 0 && !snapshot.Busy)
            return new("allowance", Text("Request limit needs review", "실행 한도 확인 필요"),
                Text("Review the remaining request allowance", "남은 요청 한도를 확인해 주세요"),
                Text("Work is paused. No extra requests are sent until the allowance is reviewed.", "작업을 멈췄습니다. 한도를 확인하기 전에는 추가 요청을 보내지 않습니다."));
        // Snapshot-level waits apply only when no individual step carried a matching waiting
        // status. These captions carry no StepId.
        if (snapshot.Status == "waiting-action")
            return new("waiting-action", Text("External action required", "외부 행동 필요"), taskTitle,
                Text("VelleLin has not performed it. Record a receipt only after the exact action actually occurs.",
                     "VelleLin가 이 행동을 수행한 상태가 아닙니다. 정확한 행동이 실제 수행된 뒤 영수증을 기록하세요."));
        if (snapshot.Status is "waiting-user" or "needs-review" or "flow-review" or "plan-review")
            return new("waiting-user", Text("Waiting for you", "사용자 확인 대기"),
                Text("Review the next step", "다음 작업을 확인해 주세요"),
                Text("Review the saved plan or decision to continue.", "저장된 계획이나 필요한 결정을 확인하면 이어갈 수 있습니다."));
        if (snapshot.Status == "waiting-external")
            return new("waiting-external", Text("Waiting for an external result", "외부 결과 대기"), taskTitle,
                Text("No AI request is running. Record the observed result when it actually arrives.", "현재 AI 요청은 없습니다. 실제 결과가 도착하면 관찰 내용을 기록해 이어갑니다."));
        // Failures are shown only while idle, so a busy Task with earlier problems still reads as
        // working or preparing.
        if (!snapshot.Busy && (currentProblems.Count > 0 || snapshot.Status is "failed" or "partial" or "blocked" or "plan-failed"))
        {
            var problem = currentProblems.FirstOrDefault();
            return new("needs-attention", Text("Needs attention", "작업 확인 필요"),
                problem is null ? Text("Review the unfinished work", "미완료 작업을 확인해 주세요") : JobTitle(problem),
                Text("This work has not passed its checks or finished. Open its details before continuing.", "검사를 통과하지 못했거나 끝내지 못한 작업입니다. 상세 내용을 확인한 뒤 이어가세요."),
                problem?.Id ?? "", 0);
        }
        // Completion needs both the "completed" status and not busy; a busy "completed" snapshot
        // falls through to the branch below.
        if (snapshot.Status == "completed" && !snapshot.Busy)
            return new("completed", Text("Work finished", "작업 완료"),
                taskTitle.Length > 0 ? taskTitle : Text("Results are ready", "결과가 준비됐습니다"),
                Text("Results are saved. Review them in Outputs; execution alone does not prove business success.", "결과를 저장했습니다. 결과물에서 확인하세요. 작업 완료와 실제 사업 성과는 구분됩니다."));
        // Busy but with no innermost running step. "Finishing" needs at least one step, all of
        // them completed or validation-failed; otherwise the caption shows the first pending step.
        // With no objects at all it reads "Preparing the work plan".
        if (snapshot.Busy)
        {
            var pending = objects.FirstOrDefault(o => Pending(o.Status));
            var finishing = objects.Count > 0 && objects.All(o => o.Status is "completed" or "validation-failed");
            return new(finishing ? "finishing" : "preparing", finishing ? Text("Finishing up", "작업 마무리 중") : Text("Preparing work", "작업 준비 중"),
                finishing ? Text("Waiting for the final Task state", "마지막 완료 상태를 확인하고 있습니다")
                    : pending is null ? Text("Preparing the work plan", "필요한 작업 순서를 준비하고 있습니다") : JobTitle(pending),
                finishing ? Text("Step results have arrived. The Task has not reported completion yet.", "단계별 결과가 도착했습니다. 전체 Task의 완료 처리를 기다립니다.")
                    : Text("Waiting for a worker or the next progress update.", "실행 차례나 다음 진행 기록을 기다리고 있습니다."),
                pending?.Id ?? "", 0);
        }
        // Fallback when nothing else applies: the first pending step names the caption, else the
        // task title, else a generic label.
        var next = objects.FirstOrDefault(o => Pending(o.Status));
        return new("waiting", Text("Not running", "실행 대기"), next is not null ? JobTitle(next) : taskTitle.Length > 0 ? taskTitle : Text("Saved workflow", "저장된 작업 흐름"),
            Text("No work is currently running in this Task.", "이 Task에서 현재 실행 중인 작업은 없습니다."), next?.Id ?? "", 0);
    }

    /// <summary>
    /// Reads only trace entries whose status is "running". It checks, in order: a save or result
    /// event, the newest titled plan entry, the planning job, a prepare phase with no request
    /// entries, and finally a wording chosen by the step's kind.
    /// </summary>
    private static string ProgressDetail(ProductionObject job, bool ko)
    {
        var liveTrace = (job.WorkTrace ?? []).Where(t => t.Status == "running").ToArray();
        // The last matching entry in list order wins, and "/save" and "/result" ids map to two
        // different messages.
        var completedOutput = liveTrace.LastOrDefault(t => t.Kind == "event"
            && (t.Id.EndsWith("/save", StringComparison.Ordinal) || t.Id.EndsWith("/result", StringComparison.Ordinal)));
        if (completedOutput is not null)
            return completedOutput.Id.EndsWith("/save", StringComparison.Ordinal)
                ? (ko ? "이 작업의 결과를 저장하고 있습니다." : "Saving this step's result.")
                : (ko ? "도착한 작업 결과를 확인하고 있습니다." : "Checking the returned result.");
        // Events remain internal; current is the most recent user-safe step.
        var current = liveTrace
            .Where(t => t.Kind == "plan" && Title(t.Title) is { Length: > 0 })
            .OrderByDescending(t => t.UpdatedAtUtc, StringComparer.Ordinal)
            .ThenBy(t => t.Id, StringComparer.Ordinal)
            .FirstOrDefault();
        // The chosen plan entry has the greatest UpdatedAtUtc compared as ordinal strings, with
        // ties broken by ascending Id. Only plan entries whose sanitized title is non-empty
        // qualify.
        if (current is not null) return (ko ? "진행 내용: " : "Current action: ") + Title(current.Title);
        if (job.Id == "planning") return ko ? "요청에 맞는 작업 순서를 구성하고 있습니다." : "Organizing the work needed for your request.";
        // Shows the preparing wording only while a prepare entry is live and no entry id contains
        // "/request-".
        if (liveTrace.Any(t => t.Id.EndsWith("/prepare", StringComparison.Ordinal))
            && liveTrace.All(t => !t.Id.Contains("/request-", StringComparison.Ordinal)))
            return ko ? "필요한 자료와 앞 단계의 결과를 준비하고 있습니다." : "Preparing inputs and earlier results.";
        // Kinds without their own wording get a generic message that says the next progress update
        // is awaited.
        return job.Kind switch
        {
            "execute" => ko ? "맡긴 기능을 구현하고 있습니다." : "Implementing the requested functionality.",
            "revise" => ko ? "검사에서 발견한 문제를 수정하고 있습니다." : "Correcting the issues found during checking.",
            "validate" => ko ? "원래 조건에 맞는지 검사하고 있습니다." : "Checking the work against the original requirements.",
            "output" or "export" => ko ? "확인된 결과와 남은 일을 정리하고 있습니다." : "Preparing the results and remaining limitations.",
            "image-generate" => ko ? "요청한 이미지를 만들고 있습니다." : "Creating the requested images.",
            "video-generate" => ko ? "요청한 영상을 만들고 있습니다." : "Creating the requested video.",
            "analyze" or "research" or "web-search" => ko ? "맡긴 주제의 자료를 조사·분석하고 있습니다." : "Examining the information for this assignment.",
            _ => ko ? "담당 작업을 진행하고 있습니다. 다음 진행 기록을 기다립니다." : "Working on this step. Waiting for the next progress update.",
        };
    }

    /// <summary>
    /// "graph-planner" is also reached through Read's mapping of the "planning" step id. Unknown
    /// kinds get a plain "Working now" label.
    /// </summary>
    private static string PhaseLabel(string kind, bool ko) => kind switch
    {
        "graph-planner" => ko ? "현재 작업 · 계획 준비" : "Now · Planning the work",
        "execute" => ko ? "현재 작업 · 제작 중" : "Now · Building",
        "revise" => ko ? "현재 작업 · 수정 중" : "Now · Fixing issues",
        "validate" => ko ? "현재 작업 · 검사 중" : "Now · Checking",
        "output" or "export" => ko ? "현재 작업 · 결과 정리" : "Now · Preparing results",
        "image-generate" or "video-generate" => ko ? "현재 작업 · 미디어 제작" : "Now · Creating media",
        "analyze" or "research" or "web-search" => ko ? "현재 작업 · 조사·분석" : "Now · Research and analysis",
        _ => ko ? "현재 작업" : "Working now",
    };

    /// <summary>
    /// Used only when a step's sanitized title is empty. It also covers "human-review" and
    /// "external-action", which have no phase label.
    /// </summary>
    private static string KindName(string kind, bool ko) => kind switch
    {
        "execute" => ko ? "요청한 기능 제작" : "Build the requested functionality",
        "revise" => ko ? "발견된 문제 수정" : "Fix the observed issues",
        "validate" => ko ? "작업 결과 검사" : "Check the work",
        "output" or "export" => ko ? "최종 결과 정리" : "Prepare the final results",
        "human-review" => ko ? "다음 작업 확인" : "Review the next step",
        "external-action" => ko ? "외부 행동 수행 및 영수증 기록" : "Perform the external action and record its receipt",
        _ => ko ? "맡긴 작업 진행" : "Work on the assignment",
    };
}
