/*
 * Turns task graph steps into short user-facing text for the graph panel. Excerpt flattens output
 * into one clipped paragraph, and Findings picks the most specific failure reason. Repairs groups
 * each failed step with the revise and recheck steps linked after it through After. For each group
 * it derives a phase, a finding and an attempt count, using Name and Findings.
 */
using static ZalvoTo.Shared.Services.ProductionSpacePolicy;

namespace ZalvoTo.Shared.Services;

/// <summary>Task-facing copy for the graph panel. Keeps the vivid node names that the
/// user chose while preventing check/report notices from becoming fake headings.</summary>
public static class TaskUserFacing
{
    /// <summary>
    /// Uses the title as presented with the 150 limit when that result is non-empty; otherwise the
    /// fallback is returned.
    /// </summary>
    public static string Name(string? title, string fallback) =>
        TaskCurrentWorkPresentation.Title(title, 150) is { Length: > 0 } shown ? shown : fallback;

    /// <summary>Converts durable markdown-like output into a readable single paragraph.</summary>
    public static string Excerpt(string? text, int maximum = 240)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Reads at most 16000 characters and trims each line. Blank lines, HTML comments, code
        // fences and check-report bookkeeping lines are dropped so that only prose remains.
        var lines = text[..Math.Min(text.Length, 16000)].Replace("\r", "").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("<!--", StringComparison.Ordinal) &&
                        !l.Contains("VelleLinGoalReview", StringComparison.Ordinal) &&
                        !l.StartsWith("Command", StringComparison.Ordinal) &&
                        !l.StartsWith("Observed exit:", StringComparison.Ordinal) &&
                        !l.StartsWith("Evidence type:", StringComparison.Ordinal) &&
                        !l.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) &&
                        !l.StartsWith("```", StringComparison.Ordinal));
        // Joins at most four kept lines with spaces. TrimStart strips heading marks only from the
        // start of the joined text, so "# Done\n**Built** ok" becomes "Done Built ok" before
        // clipping.
        return Clip(string.Join(" ", lines.Take(4)).Replace("**", "").TrimStart('#', ' '), maximum);
    }

    /// <summary>Names the exact evidence condition(s) that failed.</summary>
    public static string Findings(MindMapStateService.CanvasTaskPanelStep step, bool korean)
    {
        var lines = (step.Result ?? "").Replace("\r", "").Split('\n');
        // Explicit FAIL: lines win. The text after the five-character prefix is trimmed, empty
        // entries are skipped and at most three are kept, so "PASS: lint\nFAIL: build broke\nFAIL:
        // tests" gives "build broke · tests".
        var numbered = lines.Where(l => l.TrimStart().StartsWith("FAIL:", StringComparison.Ordinal))
            .Select(l => l.Trim()[5..].Trim()).Where(l => l.Length > 0).Take(3).ToArray();
        if (numbered.Length > 0) return Clip(string.Join(" · ", numbered), 320);
        // Otherwise the first non-blank line is used, unless it is a Validation header or a PASS:
        // line.
        var concrete = lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l) &&
            !l.StartsWith("Validation ", StringComparison.Ordinal) &&
            !l.StartsWith("PASS:", StringComparison.Ordinal));
        if (!string.IsNullOrWhiteSpace(concrete)) return Excerpt(concrete, 320);
        // The generic not-passed error names no condition, so it falls through to the localized
        // notice.
        if (!string.IsNullOrWhiteSpace(step.Error) && step.Error != "Required validation checks did not pass.")
            return Excerpt(step.Error, 320);
        return korean ? "구체적인 검사 사유가 기록되지 않았습니다. 검사 원문을 확인하세요."
                      : "No specific findings were recorded. Inspect the saved check report.";
    }

    /// <summary>Reconstructs repair islands.
    ///
    /// Revise references identify the attempts made to answer a validation;
    /// rechecks are validations that cite such an attempt. The latest linked
    /// unresolved recheck is the authority for the case.</summary>
    public static IReadOnlyList<RepairCase> Repairs(MindMapStateService.CanvasTaskPanelSnapshot task, bool korean)
    {
        var steps = task.Steps;
        var failed = steps.Where(s => s.Status is "validation-failed" or "failed" or "uncertain" or "partial").ToArray();
        var repaired = CanvasTaskOutcomePolicy.RepairedValidationIds(steps);
        // A recheck is a validate step placed after a revise step that itself follows one of the
        // failed steps.
        var rechecks = steps.Where(s => s.Kind == "validate" && s.After.Any(id =>
            steps.Any(r => r.Id == id && r.Kind == "revise" && r.After.Any(p => failed.Any(f => f.Id == p))))).Select(s => s.Id).ToHashSet();
        // Rechecks are removed so that each case starts at an original failure. If every failed
        // step is a recheck, all failed steps are used.
        var cases = failed.Where(s => !rechecks.Contains(s.Id)).ToArray();
        if (cases.Length == 0) cases = failed;
        var result = new List<RepairCase>(); var covered = new HashSet<Guid>();
        // Failed steps follow the cases, so a failure not reached from any case still gets its own
        // entry. The covered set stops a step already in an earlier case from opening another.
        foreach (var initial in cases.Concat(failed))
        {
            if (covered.Contains(initial.Id)) continue;
            var queue = new Queue<MindMapStateService.CanvasTaskPanelStep>(); queue.Enqueue(initial);
            var seen = new HashSet<Guid>(); var revisions = new List<MindMapStateService.CanvasTaskPanelStep>(); var linked = new List<MindMapStateService.CanvasTaskPanelStep>();
            // Breadth-first walk that records each step's revise successors and links their
            // validate successors. Only rechecks that failed validation are followed further, and
            // the seen count stops the walk after about 512 steps.
            while (queue.TryDequeue(out var current) && seen.Count <= 512)
            {
                if (!seen.Add(current.Id)) continue;
                covered.Add(current.Id);
                foreach (var revise in steps.Where(s => s.Kind == "revise" && s.After.Contains(current.Id)))
                {
                    if (revisions.All(r => r.Id != revise.Id)) revisions.Add(revise);
                    foreach (var check in steps.Where(s => s.Kind == "validate" && s.After.Contains(revise.Id)))
                    {
                        if (linked.All(c => c.Id != check.Id)) linked.Add(check);
                        if (check.Status == "validation-failed") queue.Enqueue(check);
                    }
                }
            }
            var latestRevision = revisions.LastOrDefault();
            var unresolvedCheck = linked.LastOrDefault(c => c.Status is "validation-failed" or "failed" or "partial" or "uncertain" && !repaired.Contains(c.Id));
            // The case is judged by its last unresolved linked check, then the last linked check,
            // then the latest revision, and finally the initial failure.
            var latestCheck = unresolvedCheck ?? linked.LastOrDefault() ?? latestRevision ?? initial;
            var attempts = revisions.Count(r => r.Status is not ("idle" or "queued" or "pending" or "not-run" or "planned"));
            var resolved = repaired.Contains(initial.Id) && unresolvedCheck == null;
            // The first matching condition wins, so a resolved case never reports running or
            // failed. Running states count only while the task is busy; a running step in an idle
            // task reads as interrupted.
            var state = resolved ? (korean ? "수정 후 재검사 통과" : "Correction passed its recheck")
                : latestCheck.Kind == "validate" && latestCheck.Status == "running" && task.Busy ? (korean ? "수정 결과를 재검사 중" : "Rechecking the correction")
                : latestRevision?.Status == "running" && task.Busy ? (korean ? "실패한 내용을 수정 중" : "Correcting the failed work")
                : linked.Count > 0 && latestCheck.Kind == "validate" && latestCheck.Status is "validation-failed" or "failed" ? (korean ? "수정 후 재검사도 미통과 · 미해결" : "Recheck also failed · unresolved")
                : latestRevision?.Status is "failed" or "partial" or "uncertain" ? (korean ? "수정을 끝내지 못함 · 확인 필요" : "Correction did not finish · review needed")
                : latestCheck.Status == "running" && !task.Busy ? (korean ? "수정·재검사 중단 · 해결 확인 안 됨" : "Correction/recheck interrupted · not resolved")
                : latestRevision != null ? (korean ? "수정·재검사 준비됨 · 아직 완료 전" : "Correction/recheck prepared · not yet completed")
                : (korean ? "수정·재시도 기록 없음" : "No correction attempt recorded");
            // A resolved case replaces findings with a note that the failure stays in history.
            // Otherwise findings come from the latest check when it is a validation, else from the
            // initial failure.
            result.Add(new RepairCase(initial.Id, latestCheck.Id, Name(initial.Title, korean ? "미완료 업무" : "Unfinished work"), state,
                resolved ? (korean ? "이전 실패 기록은 보존하며, 연결된 재검사가 통과했습니다." : "The earlier failure is kept in history; a connected recheck passed.") : Findings(latestCheck.Kind == "validate" ? latestCheck : initial, korean),
                attempts, resolved));
        }
        return result;
    }

    public sealed record RepairCase(Guid InitialId, Guid LatestId, string Title, string Phase, string Finding, int Attempts, bool Resolved);
}
