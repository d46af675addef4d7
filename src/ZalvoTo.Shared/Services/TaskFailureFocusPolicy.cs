
namespace ZalvoTo.Shared.Services;

/// <summary>Chooses problem objects that are still true in the current Task model. Visual review
/// keeps historical failed objects as review context, so displaying every saved failure could
/// recreate an error the user already replaced with a valid object.</summary>
public static class TaskFailureFocusPolicy
{
    public static IReadOnlyList<ProductionObject> CurrentFailures(
        ProductionSnapshot production, MindMapStateService.CanvasTaskPanelSnapshot? task)
    {
        // Cancelled or otherwise finished objects are never counted as failures here.
        var failures = production.Objects.Where(item => item.Status is
            "failed" or "partial" or "validation-failed").ToArray();
        // Without a task snapshot, or with no validation failures, the saved failures are returned
        // unchanged.
        if (task is null || failures.All(item => item.Status != "validation-failed")) return failures;
        var allChecks = task.Steps.Where(step => step.Status == "validation-failed")
            .Select(step => step.Id.ToString("D")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unresolved = TaskPanelPresentation.Read(task).Problems
            .Where(step => step.Status == "validation-failed")
            .Select(step => step.Id.ToString("D")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A validation failure tied to a failed step is kept only while that step is still listed
        // among the unresolved problems. Failures with no matching step are kept.
        return failures.Where(item => item.Status != "validation-failed"
            || !allChecks.Contains(item.Id) || unresolved.Contains(item.Id)).ToArray();
    }
}
