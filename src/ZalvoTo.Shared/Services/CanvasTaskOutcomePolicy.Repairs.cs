namespace ZalvoTo.Shared.Services;

internal static partial class CanvasTaskOutcomePolicy
{
    /// <summary>
    /// The failed validations of a Task that a completed revision and a passing recheck have
    /// answered (ValidationWasRepaired), so they no longer count as open problems.
    /// </summary>
    public static HashSet<Guid> RepairedValidationIds(IEnumerable<MindMapStateService.CanvasTaskPanelStep> steps)
    {
        var list = steps.ToArray();
        var states = list.GroupBy(step => step.Id).ToDictionary(group => group.Key, group => group.First().Status ?? "");
        var kinds = list.GroupBy(step => step.Id).ToDictionary(group => group.Key, group => group.First().Kind ?? "");
        var predecessors = list.GroupBy(step => step.Id).ToDictionary(group => group.Key, group => group.First().After.ToHashSet());
        return list
            .Where(step => step.Status == "validation-failed" && ValidationWasRepaired(step.Id, states, kinds, predecessors))
            .Select(step => step.Id)
            .ToHashSet();
    }
}
