/*
 * Runs a task's generated jobs as a dependency graph, starting every job whose predecessors allow
 * it and letting several run at once. It first applies any pending validation-correction or
 * local-repair marker, checks the plan's shape and reconciles external-action journals. It then
 * builds each job's parent set from the flow edges between the jobs. The loop reads job states
 * from the node clones, parks human-review and external kinds, and waits for a job to finish or
 * for a schedule signal. After the loop it marks leftover jobs blocked, may start a recursive
 * rerun through a repair, correction or appended work, and otherwise returns the tallied outcome
 * counts.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZalvoTo.Shared.Models;
namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : Core.Interfaces.IMindMapService
    {
        private async Task<CanvasTaskLaunchResult> RunGeneratedBusinessAutomationGraphParallelAsync(Guid rootNodeId, IReadOnlyList<NodeModel> generatedNodes, CancellationToken ct = default)
        {
            // Single-shot recovery first.
            if (GetNodeClone(rootNodeId)?.Metadata.ContainsKey(TaskValidationCorrectionKey) ?? false)
            {
                // Recovery can change the task's children, so the job list is read again instead
                // of reusing the caller's list.
                await RecoverTaskValidationCorrectionAsync(rootNodeId, ct);
                generatedNodes = GetCanvasTaskGeneratedChildNodes(rootNodeId);
            }
            if (GetNodeClone(rootNodeId)?.Metadata.ContainsKey("TaskLocalRepairV1") ?? false)
            {
                await RecoverLocalRepairGraphAsync(rootNodeId, ct);
                generatedNodes = GetCanvasTaskGeneratedChildNodes(rootNodeId);
            }
            // Shape check after recovery and before any job can mutate.
            ValidateIndependentTaskPlan(generatedNodes);
            // Null nodes and empty ids are dropped, and for duplicate ids DistinctBy keeps the
            // first node.
            NodeModel[] executableNodes = generatedNodes.Where(n => n != null && n.Id != Guid.Empty).DistinctBy(n => n.Id).ToArray();
            await ReconcileExternalActionJournalsAsync(rootNodeId, executableNodes, ct);
            HashSet<Guid> ids = executableNodes.Select(n => n.Id).ToHashSet();
            List<BusinessAutomationEdge> edges;
            // Edges are read under _lock, and only flow edges with both ends inside this job set
            // are kept. Guid.Parse throws on a malformed edge id.
            lock (_lock) edges = GetBusinessAutomationEdgesLocked().Where(IsBusinessAutomationFlowEdge).Where(e => ids.Contains(Guid.Parse(e.SourceNodeId)) && ids.Contains(Guid.Parse(e.TargetNodeId))).ToList();
            Dictionary<Guid, HashSet<Guid>> parents = ids.ToDictionary(id => id, _ => new HashSet<Guid>());
            // Maps each job to its direct predecessors. A job with no incoming edge keeps an empty
            // set.
            foreach (BusinessAutomationEdge edge in edges) parents[Guid.Parse(edge.TargetNodeId)].Add(Guid.Parse(edge.SourceNodeId));
            // The inferred kind wins, and the declared node kind is used only when no inferred
            // kind is set.
            Dictionary<Guid, string> kinds = executableNodes.ToDictionary(n => n.Id, n => NormalizeBusinessAutomationKind(TryGetNodeMetadata(n, "AutomationInferredKind") ?? TryGetNodeMetadata(n, "AutomationNodeKind")));
            // The limit is checked before scheduling starts, so 25 jobs throw before any job runs.
            if (executableNodes.Length > 24) throw new InvalidOperationException("The Task has too many top-level jobs.");
            // The position in the job list breaks ties between ready jobs of equal depth.
            Dictionary<Guid, int> order = executableNodes.Select((n, i) => (n.Id, i)).ToDictionary(p => p.Id, p => p.i);
            Dictionary<Guid, string> states = ids.ToDictionary(id => id, id => CanvasTaskOutcomePolicy.State(GetNodeClone(id)));
            // Jobs already terminal for the scheduler are never put back into waiting, so they are
            // not run again.
            HashSet<Guid> waiting = ids.Where(id => !CanvasTaskOutcomePolicy.TerminalForIndependentScheduler(states[id])).ToHashSet();
            Dictionary<Guid, Task<bool>> active = new();
            using CancellationTokenSource runScope = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var running = runScope.Token;
            try
            {
                while (waiting.Count > 0 || active.Count > 0)
                {
                    EnsureCanvasTaskRunCurrent(running);
                    // The signal is taken at the start of each pass so that WhenAny below can also
                    // wake on a schedule change, not only on a job finishing.
                    Task scheduleChanged = TaskScheduleSignal(rootNodeId);
                    // Only jobs that are neither waiting nor running are re-read, so changes made
                    // elsewhere to parked or finished jobs reach the readiness check.
                    foreach (Guid id in ids.Where(id => !waiting.Contains(id) && !active.ContainsKey(id))) states[id] = CanvasTaskOutcomePolicy.State(GetNodeClone(id));
                    IReadOnlyDictionary<Guid, int> depth = TaskReadyScheduling.RemainingDepth(parents, states);
                    // The lambda decides, from a parent's state, whether that parent lets its
                    // dependents run. Jobs with a longer remaining chain start first: a job at
                    // depth 3 and index 5 goes ahead of one at depth 1 and index 0.
                    Guid[] ready = CanvasTaskDependencies.Ready(waiting, parents, (p, _) => CanvasTaskOutcomePolicy.AllowsBusinessAutomationDependent(states[p]))
                        .OrderByDescending(id => depth[id]).ThenBy(id => order[id]).ToArray();
                    foreach (Guid candidate in ready)
                    {
                        EnsureCanvasTaskRunCurrent(running);
                        // Human-review, external-action and wait-external jobs are never started
                        // here. They are marked waiting, given a local state and taken out of
                        // waiting without becoming active.
                        if (kinds[candidate] == "human-review")
                        {
                            await MarkCanvasTaskHumanReviewWaitingAsync(candidate, running);
                            states[candidate] = "waiting-user";
                            waiting.Remove(candidate);
                            continue;
                        }
                        if (kinds[candidate] == "external-action")
                        {
                            await MarkCanvasTaskExternalActionWaitingAsync(candidate, running);
                            states[candidate] = "waiting-action";
                            waiting.Remove(candidate);
                            continue;
                        }
                        if (kinds[candidate] == "wait-external")
                        {
                            await MarkCanvasTaskExternalWaitWaitingAsync(candidate, running);
                            states[candidate] = "waiting-external";
                            waiting.Remove(candidate);
                            continue;
                        }
                        waiting.Remove(candidate);
                        // The job is started without awaiting it, so every ready job in this pass
                        // runs concurrently.
                        active.Add(candidate, RunBoundedTaskJobAsync(candidate, running));
                    }
                    // If nothing is running, no later pass could change readiness, so any jobs
                    // still in waiting are left to be marked blocked below.
                    if (active.Count == 0) break;
                    await Task.WhenAny(active.Values.Cast<Task>().Append(scheduleChanged));
                    // ToArray snapshots the finished jobs so they can be removed from active while
                    // iterating.
                    foreach (KeyValuePair<Guid, Task<bool>> finished in active.Where(p => p.Value.IsCompleted).ToArray())
                    {
                        active.Remove(finished.Key);
                        // Cancellation of the run is rethrown. Any other fault marks only this job failed,
                        // and jobs already completed keep their results.
                        try { await finished.Value; }
                        catch (OperationCanceledException) when (running.IsCancellationRequested) { throw; }
                        catch (Exception ex)
                        {
                            // The failure detail and the failed patch apply to this job only. Its
                            // dependents then wait on its failed state.
                            RememberTaskFailureDetail(finished.Key, ex.Message);
                            await ApplyBusinessAutomationRunStatePatchAsync(
                                finished.Key, MediaGenerationStatusFailed, MediaGenerationStatusFailed, "Failed",
                                "This step could not finish. Already completed work is kept.", running);
                            await LogToConsole($"[CanvasTask] Job failed: {finished.Key:D}: {ex.Message}");
                        }
                        // The state is re-read from the node, not assumed from how the task ended.
                        states[finished.Key] = CanvasTaskOutcomePolicy.State(GetNodeClone(finished.Key));
                        await CheckpointIndependentExecutionAsync(running);
                    }
                }
                EnsureCanvasTaskRunCurrent(running);
                // A final re-read makes the tallies reflect any change made while jobs were
                // settling.
                foreach (Guid id in ids) states[id] = CanvasTaskOutcomePolicy.State(GetNodeClone(id));
                foreach (Guid id in waiting) await ApplyBusinessAutomationRunStatePatchAsync(id, "blocked", "blocked", "Blocked", "A required preceding job has not succeeded.", running);
                // The three follow-ups run in this order, and the first one that reports work
                // restarts the run with reloaded children and the same token.
                if (await ResumeAutomaticLocalRepairAsync(rootNodeId, running))
                {
                    return await RunGeneratedBusinessAutomationGraphParallelAsync(rootNodeId, GetCanvasTaskGeneratedChildNodes(rootNodeId), running);
                }
                if (await TryCreateValidationCorrectionAsync(rootNodeId, running))
                {
                    return await RunGeneratedBusinessAutomationGraphParallelAsync(rootNodeId, GetCanvasTaskGeneratedChildNodes(rootNodeId), running);
                }
                if (await TryAppendMissingTaskWorkAsync(rootNodeId, running))
                {
                    return await RunGeneratedBusinessAutomationGraphParallelAsync(rootNodeId, GetCanvasTaskGeneratedChildNodes(rootNodeId), running);
                }
                // A failed or validation-failed optional job counts as skipped. For example, 3
                // completed, 1 failed optional and 1 failed required job give completed=4 and
                // failed=1.
                int skipped = states.Count(p => (p.Value == MediaGenerationStatusFailed || p.Value == "validation-failed") && kinds[p.Key] == "optional");
                int completed = states.Count(p => p.Value == MediaGenerationStatusCompleted) + skipped;
                int waitingUser = states.Count(p => p.Value == "waiting-user");
                int uncertain = states.Count(p => p.Value == "uncertain");
                await LogToConsole($"[CanvasTask] Task execution settled. completed={completed}, waitingUser={waitingUser}, waitingAction={states.Count(p=>p.Value=="waiting-action")}, waitingExternal={states.Count(p=>p.Value=="waiting-external")}, uncertain={uncertain}, blocked={waiting.Count}.");
                return new(rootNodeId, ids.Count, completed, waitingUser, waiting.Count,
                    states.Count(p => p.Value == MediaGenerationStatusFailed || p.Value == "validation-failed") - skipped, states.Count(p => p.Value == "partial"), states.Count(p => p.Value == "cancelled"),
                    states.Count(p => p.Value == "waiting-external"), states.Count(p => p.Value == "waiting-action"), uncertain);
            }
            finally
            {
                // Exceptions propagate only after every child has settled.
                runScope.Cancel();
                // Jobs cancelled by runScope are awaited so none outlives the run, and their
                // exceptions are discarded.
                try { await Task.WhenAll(active.Values); } catch { }
                // The schedule signal for this root is removed under _lock however the run ends.
                lock (_lock) _taskScheduleSignals.Remove(rootNodeId);
            }
        }
    }
}
