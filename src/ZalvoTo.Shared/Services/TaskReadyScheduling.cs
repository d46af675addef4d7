/*
 * Gives the Task planner fixed guidance on parallel branches and gate steps, and ranks top-level
 * jobs by how much unfinished work still depends on them. RemainingDepth orders the dependency
 * graph, inverts it into child lists and walks it from the last jobs back to the first.
 */
namespace ZalvoTo.Shared.Services;

internal static class TaskReadyScheduling
{
    public const string PlannerGuidance = "Minimize real completion time, not the number of displayed steps. Array order and scene position are not dependencies.\n"
        + "Add a flow edge only when the next job truly needs that output or the user's decision. Never remove a real approval/data/file dependency for speed.\n"
        + "Independent later-use work should start on its own branch as soon as its actual inputs exist: draft help/marketing copy, prepare resource lists, or scaffold local code before final media arrives, then integrate and check the actual completed outputs.\n"
        + "Do not wait for a whole phase when only one finished prerequisite is needed. Merge branches only at the point their outputs are consumed.\n"
        + "No speculative paid generation, unused duplicate drafts or external setup under the label of prework. Keep useful preparation inside the original requested scope and current spend/file permissions. Reuse valid completed work.\n"
        + "Use external-action when the objective requires a real send/post/publish/deploy/purchase/payment/account change that no verified Task tool is executing. It is a zero-AI gate, NOT the action itself: freeze exact target/action/payload/amount/evidence and require a real receipt before descendants continue. If its outcome may have happened but is not confirmed, mark it uncertain and never repeat it automatically. Use wait-external only after an action is already pending or when the user objective genuinely depends on a future external approval, reply, processing result, or other observation. wait-external performs no external action and sends no AI request while sleeping. Never use either gate as a timer or to pretend an action happened. A user judgment/credential/missing choice still uses human-review.\n"
        + "Example topology: scope -> copy and images and code-scaffold in parallel; copy + images + scaffold -> integration -> validation -> final delivery. Use only the branches this request actually needs.";
    /// <summary>
    /// For each job, finds the longest chain of unfinished jobs from it to the end of the graph,
    /// counting the job itself. A completed job scores 0 even when jobs after it are unfinished.
    /// </summary>
    public static IReadOnlyDictionary<Guid, int> RemainingDepth(IReadOnlyDictionary<Guid, HashSet<Guid>> parents, IReadOnlyDictionary<Guid, string> states)
    {
        if (parents.Count > 24) throw new InvalidOperationException("Too many top-level Task jobs.");
        // Ids are converted to strings for the shared ordering helper and parsed back to Guids
        // below.
        var order = CanvasTaskDependencies.Order(parents.ToDictionary(p => p.Key.ToString("D"), p => p.Value.Select(id => id.ToString("D")).ToHashSet()));
        var children = parents.Keys.ToDictionary(id => id, _ => new List<Guid>());
        // Every dependency must itself be a key in parents, or the children lookup throws.
        foreach (var (child, deps) in parents) foreach (var dep in deps) children[dep].Add(child);
        var depth = new Dictionary<Guid, int>();
        // Reversing the order must put each child before its parents, since depth[next] is read
        // and has to exist already. Example: for A→B→C with none completed, C=1, B=2 and A=3; if B
        // is completed, B=0 and A=1.
        foreach (var id in order.Reverse().Select(Guid.Parse))
            depth[id] = states.GetValueOrDefault(id) == "completed" ? 0 : 1 + children[id].Select(next => depth[next]).DefaultIfEmpty(0).Max();
        return depth;
    }
}
