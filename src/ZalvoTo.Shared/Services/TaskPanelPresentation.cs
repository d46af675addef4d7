/*
 * Turns a canvas task panel snapshot into a headline in English and Korean plus step counts, and
 * maps raw step status strings to short labels. Read sorts the snapshot's steps by kind and
 * status. It asks CanvasTaskOutcomePolicy which step ids count as repaired, then picks one
 * headline by a fixed priority. Status stands alone and needs only a status string and a language
 * flag.
 */
namespace ZalvoTo.Shared.Services;

/// <summary>
/// Presents an isolated canvas runtime as work the user can follow. This
/// layer owns language and detail disclosure; it never moves work from one
/// instance to another.
/// </summary>
public static class TaskPanelPresentation
{
    public static Overview Read(MindMapStateService.CanvasTaskPanelSnapshot task)
    {
        var steps = task.Steps;
        // Repaired ids count as finished and are kept out of problems, even when the step's own
        // status is a failure.
        var repaired = CanvasTaskOutcomePolicy.RepairedValidationIds(steps);
        var running = steps.Where(s => s.Status == "running").ToArray();
        var questions = steps.Where(s => s.Kind == "human-review" && s.Status == "waiting-user").ToArray();
        var externalActions = steps.Where(s => s.Kind == "external-action" && s.Status == "waiting-action").ToArray();
        var externalWaits = steps.Where(s => s.Kind == "wait-external" && s.Status == "waiting-external").ToArray();
        // A step is a problem only when its status is one of these four values and its id is not
        // in the repaired set.
        var problems = steps.Where(s => s.Status is "failed" or "validation-failed" or "uncertain" or "partial" && !repaired.Contains(s.Id)).ToArray();
        // The first matching case wins, so a waiting external action hides a failed step. For
        // example, one waiting-action step plus one running step gives "External action required ·
        // other work continues".
        var headline = externalActions.Length > 0
            ? (running.Length > 0
                ? ("External action required · other work continues", "외부 행동 필요 · 다른 작업은 진행 중")
                : ("External action required", "외부 행동이 필요합니다"))
            : questions.Length > 0
            ? (running.Length > 0
                ? ("Your answer is needed · other work continues", "답변 필요 · 다른 작업은 진행 중")
                : ("Your answer is needed", "답변이 필요합니다"))
            : externalWaits.Length > 0
                ? (running.Length > 0
                    ? ("Waiting for external result · other work continues", "외부 결과 대기 · 다른 작업은 진행 중")
                    : ("Waiting for external result", "외부 결과를 기다립니다"))
            : problems.Length > 0 || task.Status is "failed" or "partial" or "blocked"
                ? (task.Busy ? ("Some work needs attention", "확인이 필요한 작업이 있습니다") : ("Needs attention", "확인이 필요합니다"))
            : task.Busy
                ? (steps.Count == 0 ? ("Preparing the work", "작업을 준비하고 있습니다") : ("Working", "작업 중입니다"))
            : task.Status == "completed"
                ? ("Execution finished", "실행이 끝났습니다")
            : task.Status is "cancelled" or "interrupted"
                ? ("Stopped · saved work is kept", "중지됨 · 기존 결과는 보관 중")
                : ("Saved work", "저장된 작업");

        // External actions and external waits only shape the headline and are not passed on.
        // Finished counts each step once, whether it is completed, repaired or both.
        return new Overview(
            headline.Item1,
            headline.Item2,
            steps.Count(s => s.Status == "completed" || repaired.Contains(s.Id)),
            steps.Count,
            running,
            questions,
            problems,
            steps.Count(s => s.Status == "blocked"));
    }

    /// <summary>
    /// An unknown status is shown as-is in both languages, with hyphens turned into spaces, so
    /// "on-hold" becomes "on hold".
    /// </summary>
    public static string Status(string status, bool korean)
        => status switch
        {
            "running" => korean ? "진행 중" : "Working",
            "completed" => korean ? "실행 완료" : "Finished",
            "waiting-user" => korean ? "답변 대기" : "Waiting for you",
            "waiting-action" => korean ? "외부 행동 필요" : "External action required",
            "waiting-external" => korean ? "외부 결과 대기" : "Waiting for external result",
            "failed" => korean ? "중단됨" : "Failed",
            "validation-failed" => korean ? "검사 미통과" : "Check failed",
            "blocked" => korean ? "선행 작업 대기" : "Waiting on earlier work",
            "uncertain" => korean ? "처리 여부 확인 필요" : "Outcome needs checking",
            "partial" => korean ? "일부 미완료" : "Partly finished",
            "cancelled" or "interrupted" => korean ? "중지됨" : "Stopped",
            "pending" or "not-run" or "queued" or "idle" => korean ? "대기 중" : "Waiting",
            _ => status.Replace('-', ' ')
        };

    /// <summary>
    /// Running, Questions and Problems hold the filtered step arrays built in Read.
    /// </summary>
    public sealed record Overview(
        string LabelEn,
        string LabelKo,
        int Finished,
        int Total,
        IReadOnlyList<MindMapStateService.CanvasTaskPanelStep> Running,
        IReadOnlyList<MindMapStateService.CanvasTaskPanelStep> Questions,
        IReadOnlyList<MindMapStateService.CanvasTaskPanelStep> Problems,
        int Blocked);
}
