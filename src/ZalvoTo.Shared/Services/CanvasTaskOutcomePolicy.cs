/*
 * Maps raw run status strings and node metadata onto a small set of lowercase outcome states, and
 * answers questions about those states. State reads a node's metadata and sends failure-like or
 * partial last-run statuses through ResultState. It falls back to the recorded run state
 * otherwise. ValidationWasRepaired walks predecessor sets to decide whether a failed validation
 * was later fixed by a revise-then-validate chain.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

internal static partial class CanvasTaskOutcomePolicy
{
    public static string ResultState(string? status, bool partial)
    {
        // Trimming and lowercasing let " Timed-Out " match "timed-out" and return "failed". A
        // null, empty or unknown status falls through to "completed" unless partial is set.
        string lower = status?.Trim().ToLowerInvariant() ?? "";
        if (lower is "failed" or "error-recovered" or "error" or "timed-out") return "failed";
        if (lower is "cancelled" or "validation-failed") return lower;
        if (lower is "needs-review" or "waiting-user") return "waiting-user";
        if (lower is "waiting-action" or "waiting-external" or "uncertain") return lower;
        return partial || lower is "partial" or "fallback" ? "partial" : "completed";
    }

    public static string State(NodeModel? node)
    {
        // Read is only called after the null check below, so the null-forgiving access is never
        // reached with a null node.
        string Read(string key) => node!.Metadata?.GetValueOrDefault(key)?.Trim().ToLowerInvariant() ?? "";
        if (node is null) return "failed";
        string lastStatus = Read("AutomationLastRunStatus"), runState = Read("AutomationRunState");
        if (lastStatus is "failed" or "error-recovered" or "error" or "timed-out" or "cancelled" or
            "validation-failed" or "partial" or "fallback") return ResultState(lastStatus, false);
        if (runState == "completed" && Read("AutomationLastRunIsPartial") == "true") return "partial";
        // This may return an empty string when AutomationRunState is missing.
        return runState;
    }

    public static bool IsTerminal(string state) => state is "completed" or "failed" or "cancelled" or
        "partial" or "validation-failed";

    public static bool CanSupply(string state, string targetKind) =>
        state == "completed" || (state == "validation-failed" && targetKind == "revise");

    public static bool ValidationWasRepaired(Guid failedId, IReadOnlyDictionary<Guid, string> states,
        IReadOnlyDictionary<Guid, string> kinds, IReadOnlyDictionary<Guid, HashSet<Guid>> predecessors)
    {
        var visiting = new HashSet<Guid>();
        // Succeeds when some completed "revise" node lists the failed node as a predecessor, and
        // some "validate" node lists that revise node and either completed or is itself repaired.
        // For example, V1 failed, then R1 completed, then V2 completed gives true.
        bool Repaired(Guid failed)
        {
            // The visiting set stops cycles in the predecessor graph. Removing the node in finally
            // lets it be revisited along a different path.
            if (!visiting.Add(failed)) return false;
            try
            {
                return predecessors
                    .Where(pair => pair.Value.Contains(failed) && kinds.GetValueOrDefault(pair.Key) == "revise" &&
                        states.GetValueOrDefault(pair.Key) == "completed")
                    .Any(revision => predecessors.Any(pair => pair.Value.Contains(revision.Key) &&
                        kinds.GetValueOrDefault(pair.Key) == "validate" &&
                        (states.GetValueOrDefault(pair.Key) == "completed" ||
                         (states.GetValueOrDefault(pair.Key) == "validation-failed" && Repaired(pair.Key)))));
            }
            finally
            {
                visiting.Remove(failed);
            }
        }
        return Repaired(failedId);
    }
}
