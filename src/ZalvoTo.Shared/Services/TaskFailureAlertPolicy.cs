/*
 * Decides which Task statuses warrant a failure notice, shortens and masks diagnostic text for
 * display, and turns a diagnostic string into a bilingual cause and next step. Explain matches
 * substrings in a fixed priority order, and the first category that matches wins.
 * TaskFailureAlertQueue holds notices for one board in arrival order and exposes only the head as
 * Current. Add ignores notices from other boards and ids it has already seen. Dismiss removes the
 * head only when it is given the head's id. KeepBoard prunes the queue when the board or the
 * relevance of a notice changes.
 */
namespace ZalvoTo.Shared.Services;

/// <summary>A user-facing diagnosis for a failed or partial Task. The text is designed to be shown
/// directly: the popup does not need to open the Task detail to answer "what happened?".</summary>
public sealed record TaskFailureExplanation(string Cause, string NextStep);

/// <summary>Pure presentation rules for an important Task failure notice. They help a new user
/// distinguish a safe, identifiable Task outcome from generic output and avoid exposing credentials
/// or large raw diagnostics in an alert.</summary>
public static class TaskFailureAlertPolicy
{
    /// <summary>Statuses that need the user's attention. User cancellation is deliberately absent:
    /// explicitly stopping your own request is not a surprising failure notification.</summary>
    public static bool NeedsAttention(string status) =>
        status is "failed" or "validation-failed" or "partial" or "uncertain" or "blocked";

    /// <summary>Keep a short, readable diagnostic and mask common credentials seen in local logs.</summary>
    public static string SafeDetail(string value)
    {
        // A null input is treated as empty, so the result is an empty string rather than an
        // exception.
        var text = value ?? "";
        text = text.Trim();
        // The input is cut to 16000 characters before any regex runs, which bounds the regex work.
        // For example, a 20000-character log keeps its first 16000 characters.
        text = text[..Math.Min(text.Length, 16000)];
        // With (?im), ^ and $ match at each line, so any line with a credential-like keyword
        // followed by ':' or '=' is replaced whole. For example, "Cookie: a=b" becomes the
        // placeholder. Each regex is non-backtracking with a 100 ms limit; if the limit is
        // exceeded, RegexMatchTimeoutException propagates out of SafeDetail.
        text = global::System.Text.RegularExpressions.Regex.Replace(
            text,
            @"(?im)^.*(?:authorization|api[-_ ]?key|access[-_ ]?token|refresh[-_ ]?token|bridge[-_ ]?token|cookie|secret|password)\s*[:=].*$",
            "[private value removed]",
            global::System.Text.RegularExpressions.RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));
        // This step catches inline tokens on lines the first pass kept. It matches "sk-" or
        // "sk-proj-" followed by at least 12 token characters, and "bearer" followed by whitespace
        // and a token with optional trailing '='.
        text = global::System.Text.RegularExpressions.Regex.Replace(
            text, @"(?i)\b(?:sk-(?:proj-)?[a-z0-9_-]{12,}|bearer\s+[a-z0-9._~+/-]+=*)",
            "[private value removed]",
            global::System.Text.RegularExpressions.RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));
        // A URL ends at whitespace, an angle bracket or a quote, and it is replaced even when no
        // credential is visible in it.
        text = global::System.Text.RegularExpressions.Regex.Replace(
            text, @"https?://[^\s<>""']+", "[URL omitted]",
            global::System.Text.RegularExpressions.RegexOptions.IgnoreCase | global::System.Text.RegularExpressions.RegexOptions.NonBacktracking, TimeSpan.FromMilliseconds(100));
        // The length is capped after the replacements because placeholders change the length. A
        // 5000-character result becomes 3999 characters plus "…", which is 4000 in total.
        return text.Length <= 4000 ? text : text[..3999] + "…";
    }

    /// <summary>Classify a failure from stable, user-safe categories rather than trusting raw
    /// internal logs to be understandable. The diagnostic below remains available for support.</summary>
    public static TaskFailureExplanation Explain(string detail, bool korean, bool hasTask = true)
    {
        // Every check below is a case-insensitive substring test on the raw detail.
        bool Has(string value) => detail.Contains(value, StringComparison.OrdinalIgnoreCase);

        // The environment review takes precedence over every other category, and its own message
        // becomes the next step.
        if (CanvasExecutionEnvironmentReview.TryMessage(detail, korean, out var environmentReason))
        {
            return new TaskFailureExplanation(
                korean
                    ? "코드 작업을 시작하기 전에 실행 환경 확인이 필요합니다."
                    : "The execution environment needs review before code work can start.",
                environmentReason);
        }
        // The project-read marker comes before the connection checks, so a detail that also
        // mentions a timeout still gets this explanation.
        if (Has("VELLELIN_PROJECT_READ_REVIEW:"))
        {
            var cause = korean
                ? "프로젝트를 읽을 Codex 실행환경이 준비되지 않았습니다."
                : "The Codex environment is not ready to read this project.";
            // The tags are tested in order. If "[sandbox-runtime-busy]" is present alongside other
            // tags, it wins; a marker with none of these tags falls through to the general sandbox
            // advice.
            var nextStep = Has("[sandbox-runtime-busy]")
                ? (korean
                    ? "다른 Codex 작업이 실행 파일을 사용 중입니다. 그 작업을 정상적으로 마친 뒤 다시 확인하세요."
                    : "Another Codex task is using a runtime file. Let that work finish normally, then check again.")
                : Has("[sandbox-mxc-unavailable]") || Has("[sandbox-read-root-required]")
                    ? (korean
                        ? "Windows 업데이트와 프로젝트 전용 읽기(MXC) 지원을 확인하세요. 읽기 범위를 자동으로 넓히지 않았습니다."
                        : "Check Windows updates and project-only reading (MXC) support. Read access was not widened automatically.")
                    : Has("[sandbox-config-mismatch]")
                        ? (korean
                            ? "실제 실행 권한이 선택한 읽기 범위와 다릅니다. Codex 권한 설정을 확인하세요."
                            : "The effective permissions differ from the selected read scope. Review the Codex permission settings.")
                        : (korean
                            ? "Windows용 Codex의 실행환경 설정을 확인한 뒤 다시 시도하세요. 모델이나 업무 요청문을 바꿀 문제는 아닙니다."
                            : "Check the Windows Codex sandbox setup before retrying. Changing the model or rewriting the assignment does not resolve this environment check.");
            // The same closing sentence is appended to every next step in this branch.
            return new TaskFailureExplanation(cause,
                nextStep + (korean ? " 이번 단계의 분석 AI 요청은 보내지 않았으며, 자동 재시도하지 않습니다." : " No analysis model request was sent for this step, and no automatic retry will start."));
        }
        // Without a Task, the same categories are checked, but the advice points to the request
        // view instead of the Task.
        if (!hasTask)
        {
            // Model errors are checked before authentication and timeouts. A detail containing
            // both "unsupported model" and "timed out" is reported as a model problem.
            if (Has("not in the connected Codex model list") || Has("model is not supported") || Has("unsupported model"))
                return new TaskFailureExplanation(
                    korean ? "선택한 AI 모델을 현재 연결에서 사용할 수 없습니다." : "The selected AI model is not available through this connection.",
                    korean
                        ? "앱과 AI 연결 설정의 모델 목록을 확인한 뒤 요청 화면에서 다시 시도하세요. 다른 모델로 바꾸거나 자동 재시도하지 않았습니다."
                        : "Check the app and the available models in your AI connection, then retry from the request view. No model was substituted and no automatic retry was started.");
            if (Has("unauthorized") || Has("authentication") || Has("log in") || Has("login required"))
                return new TaskFailureExplanation(
                    korean ? "AI 연결의 로그인을 확인해야 합니다." : "The AI connection needs an authentication check.",
                    korean ? "사용 중인 AI 연결에서 로그인을 확인한 뒤 요청 화면에서 다시 시도하세요." : "Check the sign-in for your AI connection, then retry from the request view.");
            if (Has("timed out") || Has("timeout") || Has("connection refused") || Has("not connected"))
                return new TaskFailureExplanation(
                    korean ? "AI 연결이 끊겼거나 응답을 제때 받지 못했습니다." : "The AI connection failed or did not respond in time.",
                    korean
                        ? "인터넷과 AI 연결 상태를 확인한 뒤 요청 화면에서 다시 시도하세요. 작성 중인 초안을 완료된 업무로 처리하지 않았습니다."
                        : "Check the network and AI connection, then retry from the request view. An unfinished draft has not been treated as completed work.");
            // This is the fallback when no phrase matches, and it covers an empty detail.
            return new TaskFailureExplanation(
                korean ? "오류가 발생해 요청을 처리하지 못했습니다." : "An error prevented this request from finishing.",
                korean
                    ? "아래 오류 내용을 확인한 뒤 요청 화면에서 다시 시도하세요. 이 팝업은 새 업무를 만들거나 다른 작업을 중단하지 않습니다."
                    : "Inspect the error below, then retry from the request view. This popup does not create a Task or stop other work.");
        }
        // These are Task variants of the three categories above, in the same priority order, with
        // next steps that refer to reviewing the Task.
        if (Has("not in the connected Codex model list") || Has("model is not supported") || Has("unsupported model"))
            return new TaskFailureExplanation(
                korean ? "선택한 AI 모델을 현재 연결에서 사용할 수 없습니다." : "The selected AI model is not available through this connection.",
                korean ? "앱을 업데이트하고 설정 → Task에서 사용 가능한 모델을 확인하세요. 모델을 자동으로 바꾸거나 작업을 다시 실행하지 않았습니다." : "Update the app and check the available model in Settings → Task. No model was substituted and no retry was started.");
        if (Has("unauthorized") || Has("authentication") || Has("log in") || Has("login required"))
            return new TaskFailureExplanation(
                korean ? "AI 연결의 로그인을 확인해야 합니다." : "The AI connection needs an authentication check.",
                korean ? "사용 중인 AI 연결에서 다시 로그인한 뒤, Task에서 재시도할 내용을 확인하세요." : "Check the sign-in for your AI connection, then review the Task before retrying.");
        if (Has("timed out") || Has("timeout") || Has("connection refused") || Has("not connected"))
            return new TaskFailureExplanation(
                korean ? "AI 연결이 끊겼거나 응답을 제때 받지 못했습니다." : "The AI connection failed or did not respond in time.",
                korean ? "인터넷과 AI 연결 상태를 확인하세요. 이미 실행된 부분이 있는지 Task에서 확인한 뒤 재시도하세요." : "Check the network and AI connection. Review what already ran in the Task before retrying.");
        // This is the generic outcome for a Task when nothing above matched.
        return new TaskFailureExplanation(
            korean ? "오류가 발생해 이 작업을 완료하지 못했습니다." : "An error prevented this Task from finishing.",
            korean ? "아래 오류 내용과 Task의 중단된 단계를 확인하세요. 이 팝업은 작업을 다시 실행하거나 다른 작업을 중단하지 않습니다." : "Inspect the error below and the affected step in the Task. This popup does not rerun work or stop other tasks.");
    }
}

/// <summary>Coordinates what users are told if several background Tasks fail close together. It
/// intentionally shows one at a time: a bounded queue avoids overlapping modal surprises and lets
/// each failure be dismissed deliberately.</summary>
public sealed class TaskFailureAlertQueue
{
    /// <summary>
    /// This is a FIFO of the notices waiting to be shown, and only its head is visible to callers.
    /// </summary>
    readonly Queue<TaskFailureAlert> _pending = new();
    /// <summary>
    /// Records alert ids that have already been accepted, so repeated reports of the same failure
    /// are ignored.
    /// </summary>
    readonly HashSet<Guid> _seen = [];
    /// <summary>
    /// Keeps the order in which ids were accepted, so the oldest entry in _seen can be evicted
    /// first.
    /// </summary>
    readonly Queue<Guid> _seenOrder = new();

    /// <summary>
    /// Returns null when the queue is empty.
    /// </summary>
    public TaskFailureAlert? Current => _pending.TryPeek(out var item) ? item : null;
    public int Count => _pending.Count;

    public bool Add(TaskFailureAlert item, Guid? currentBoard)
    {
        // A board mismatch short-circuits before the id is recorded, so the same alert can still
        // be accepted later while its board is current.
        if (item.BoardId != currentBoard || !_seen.Add(item.Id)) return false;
        // _seen is bounded at 128 ids. Once an id is evicted, the same alert can be accepted
        // again.
        _seenOrder.Enqueue(item.Id);
        while (_seenOrder.Count > 128) _seen.Remove(_seenOrder.Dequeue());
        // The id is recorded as seen before the cap is checked, so a notice dropped because 16 are
        // already pending is also refused on later Adds while its id stays in _seen.
        if (_pending.Count >= 16) return false;
        _pending.Enqueue(item);
        return true;
    }

    public bool Dismiss(Guid id)
    {
        // Only the head can be dismissed. A stale or non-head id returns false and leaves the
        // order unchanged.
        if (Current?.Id != id) return false;
        _pending.Dequeue();
        return true;
    }

    /// <summary>
    /// Filters the pending notices to one board and an optional predicate, keeping their order.
    /// _seen is not cleared, so removed ids are not accepted again while still remembered.
    /// </summary>
    public void KeepBoard(Guid? board, Func<TaskFailureAlert, bool>? isCurrent = null)
    {
        // ToArray materializes the filter before Clear; a lazy query over _pending would see the
        // cleared queue.
        var kept = _pending.Where(n => n.BoardId == board
            && (isCurrent is null || isCurrent(n))).ToArray();
        _pending.Clear();
        foreach (var item in kept) _pending.Enqueue(item);
    }
}
