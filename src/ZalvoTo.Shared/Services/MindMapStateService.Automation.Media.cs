/*
 * Defines the launch result record and the parallel graph runner that both task entry points call.
 * The runner claims a run owner for the root or returns a Reused result when none is granted,
 * resets last-run state and marks the root running. It may apply planning instructions, then
 * builds a dependency layout. A blocked layout, meaning blocked groups or no layers, produces a
 * blocked result; otherwise the DAG is run. After a claim, each path ends in
 * CompleteCanvasTaskOwner, except a non-cancellation exception, which releases the owner and keeps
 * the failed task. Runs with generation steps also update the image-batch public state and attach
 * an observer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService
    {
        /// <summary>
        /// Settable init-style properties let callers build variants with `with`; Cancelled and
        /// Blocked take precedence over the counts when ResolveCanvasTaskRootStatus turns a result
        /// into a root status.
        /// </summary>
        public sealed record CanvasTaskLaunchResult
        {
            public int NodesRun { get; set; }
            public int PassedNodes { get; set; }
            public int FailedNodes { get; set; }
            public bool Reused { get; set; }
            public string? Error { get; set; }
            public string? OutputText { get; set; }
            public bool Blocked { get; set; }
            public bool Cancelled { get; set; }
        }

        private async Task<CanvasTaskLaunchResult> RunGeneratedBusinessAutomationGraphParallelAsync(
            Guid rootId,
            IReadOnlyList<ZalvoTo.Core.Models.NodeModel>? pageState,
            CancellationToken launchCancellationToken = default)
        {
            // An empty page list returns a default result, which ResolveCanvasTaskRootStatus maps
            // to "done" because NodesRun is 0.
            var pages = pageState ?? GetCanvasTaskGeneratedChildNodes(rootId);
            if (pages.Count == 0) return new CanvasTaskLaunchResult();
            EnsureCanvasTaskRunCurrent(launchCancellationToken);
            // Reset, not its queue-producing wrapper, because Resume has already
            // durably recorded stopped-task evidence that must not be erased before
            // we diagnose why persisted cards still own their step identities.
            PrepareCanvasImageBatchForTaskLaunch(rootId);
            var imageRevision = CanvasImageBatchPolicy.ActiveRevision(GetNodeClone(rootId));
            // An active image revision claims the owner with observerStopOnTerminal false; any
            // other root claims it with true.
            var run = imageRevision is { } rev ? BeginCanvasTaskOwner(rootId, launchCancellationToken, false) : BeginCanvasTaskOwner(rootId, launchCancellationToken, true);
            // BeginCanvasTaskOwner returns null for a missing root or for any image-batch root, so
            // batches always take this branch and only get an observer attached.
            if (run is null)
            {
                if (CanvasImageBatchPolicy.IsBatch(GetNodeClone(rootId))) AttachCanvasImageBatchObserver(rootId, launchCancellationToken);
                return new CanvasTaskLaunchResult { Reused = true };
            }
            try
            {
                // Last-run state is cleared before the root is marked running, so stale per-card
                // results are not shown alongside the new run.
                ResetLastAutomationRunState(pages);
                SetCanvasTaskRootStatus(rootId, RootActivityPolicy.StatusRunning);
                var planResult = new CanvasTaskLaunchResult();
                var explicitPlanningTask = CanvasTaskWorkIntent.IsExplicitPlanningTask(GetNodeClone(rootId));
                SetTaskWorkStatus(rootId, explicitPlanningTask
                    ? TaskWorkIntent.PlannedConstraint.ToEnglish()
                    : TaskWorkIntent.DependencyPlan.ToEnglish());
                // Durable generation already exists on the root's planned child.  Resuming a
                // bounded automation must validate/finalize that graph, not re-time every merge
                // directive.  An explicit planning task is different: its instruction (e.g. do not
                // create a planning child) must be applied before validation begins.
                if (pages.Count == 0 || explicitPlanningTask)
                    planResult = ApplyTaskPlanningInstructions(rootId, pages, run.OwnerId);
                if (planResult.Blocked)
                {
                    OnStateChanged();
                    return CompleteCanvasTaskOwner(rootId, run.OwnerId, planResult);
                }
                var layout = TaskAutomationGraphPlanner.BuildLayout(pages);
                if (CanvasImageBatchPolicy.IsBatch(GetNodeClone(rootId)))
                    layout = new TaskAutomationGraphLayout(new[] { rootId }, new Dictionary<Guid, IReadOnlyList<Guid>>(), new Dictionary<Guid, double>());
                // Image generation is always a compact visible substage. Ordinary
                // execution/analysis stages remain a single generic launch.
                var hasMedia = HasGenerationSteps(pages);
                UpdateCanvasImageBatchPublicState(rootId, hasMedia, MediaGenerationStatusRunning);
                if (hasMedia) AttachCanvasImageBatchObserver(rootId, run.Observer);
                // No blocked groups and no layers selects the Validation stage, yet that case
                // still takes the blocked branch below with the zero-count message.
                var workRun = layout.BlockedGroups.Count == 0 && layout.Layers.Count == 0
                    ? TransitionCanvasTaskOwner(rootId, CanvasTaskStage.Validation) : TransitionCanvasTaskOwner(rootId, CanvasTaskStage.Code);
                // A null transition means the owner no longer holds the root; the result is marked
                // cancelled only if the launch token was cancelled.
                if (workRun is null)
                {
                    return CompleteCanvasTaskOwner(rootId, run.OwnerId, new CanvasTaskLaunchResult
                    {
                        Cancelled = launchCancellationToken.IsCancellationRequested,
                        Error = "Task owner changed before work started."
                    });
                }
                if (layout.BlockedGroups.Count > 0 || layout.Layers.Count == 0)
                {
                    // The blocked branch still runs the core runner once, so its counts and any
                    // plan error are carried into the blocked result.
                    var blockedRunResult = await RunGeneratedBusinessAutomationCoreAsync(rootId, run.WorkingDirectory, pages, run.Observer, run.Provider, run.Model, BridgeMetadataSnapshot(GetNodeClone(rootId) ?? throw new InvalidOperationException("Task root disappeared while blocking the task.")), false).ConfigureAwait(false);
                    // The message depends on the total number of cards across blocked groups; for
                    // example, groups of 2 and 1 give "at least 3 registered cards".
                    var layoutBlocked = layout.BlockedGroups.Sum(group => group.Count) switch
                    {
                        0 => "Task execution layout has no dependency and no runnable stage; workbench cycle, unplanned dependency, or unavailable requirement was detected. See each work-step card.",
                        1 => "Task execution layout is dependency-blocked; one registered card has no runnable automation stage. See that work-step card.",
                        var missingCards => $"Task execution layout is dependency-blocked; at least {missingCards} registered cards have no runnable automation stage. See each work-step card."
                    };
                    // A non-empty core error comes first, followed on the next line by the layout
                    // message; otherwise the layout message is the whole error.
                    var layoutBlockedResult = blockedRunResult with
                    {
                        Blocked = true,
                        Error = blockedRunResult.Error is { Length: > 0 } planError
                            ? $"{planError}\n{layoutBlocked}"
                            : layoutBlocked
                    };
                    return CompleteCanvasTaskOwner(rootId, run.OwnerId, layoutBlockedResult);
                }
                var runResult = await RunTaskDag(rootId, layout, run.OwnerId, run.WorkingDirectory, pages, run.Provider, run.Model, run.Observer).ConfigureAwait(false);
                // Cancelled and blocked DAG results are completed as they stand, with no media
                // success update and no plan counts added.
                if (runResult.Cancelled)
                    return CompleteCanvasTaskOwner(rootId, run.OwnerId, runResult);
                if (runResult.Blocked)
                    return CompleteCanvasTaskOwner(rootId, run.OwnerId, runResult);
                // The media state is marked succeeded only when the DAG reports no failed nodes.
                if (hasMedia && runResult.FailedNodes <= 0) UpdateCanvasImageBatchPublicState(rootId, true, MediaGenerationStatusSucceeded);
                // Plan counts are added only when planning ran nodes; for example, a plan with 1
                // run and 1 passed, plus a DAG with 4 run, 3 passed and 1 failed, gives 5 run, 4
                // passed and 1 failed.
                return CompleteCanvasTaskOwner(rootId, run.OwnerId, planResult.NodesRun > 0
                    ? runResult with
                    {
                        NodesRun = runResult.NodesRun + planResult.NodesRun,
                        PassedNodes = runResult.PassedNodes + planResult.PassedNodes,
                        FailedNodes = runResult.FailedNodes + planResult.FailedNodes
                    }
                    : runResult);
            }
            catch (OperationCanceledException exception)
            {
                // Cancellation records the error with the cancelled flag set and completes the
                // owner normally.
                ApplyCanvasTaskError(rootId, run.OwnerId, pages, exception, true);
                return CompleteCanvasTaskOwner(rootId, run.OwnerId, new CanvasTaskLaunchResult { Cancelled = true, Error = exception.Message });
            }
            catch (Exception exception)
            {
                ApplyCanvasTaskError(rootId, run.OwnerId, pages, exception, false);
                // Other failures release the owner with retainFailedTask instead of completing it,
                // and report at least one failed node with the message trimmed to a limit of 700.
                TryReleaseCanvasTaskOwner(rootId, run.OwnerId, cancelObserver: false, retainFailedTask: true);
                return new CanvasTaskLaunchResult { FailedNodes = Math.Max(1, pages.Count), Error = $"Task failed: {TrimBusinessAutomationText(exception.Message, 700)}" };
            }
        }
    }
}
