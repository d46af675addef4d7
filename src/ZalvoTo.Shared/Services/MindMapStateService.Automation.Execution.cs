/*
 * Starts or resumes a canvas task rooted at a node. Both entry points generate an automation graph
 * only when the root has no generated child nodes, then run that graph in parallel and write the
 * root's final status from the launch result. Automation raises a run error as an exception, while
 * Resume returns it inside the result. Resume first refuses a root with a pending site text edit,
 * hands image-batch roots to a separate review path, and puts cancelled or blocked children back
 * in the queue before running again.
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
using Microsoft.AspNetCore.Components;
using ZalvoTo.Core;
using ZalvoTo.Kernel;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService
    {
        public async Task<CanvasTaskLaunchResult> AutomateCommittedSubtreeAsync(Guid rootNodeId, CancellationToken cancellationToken = default)
        {
            // A valid committed recovery plan is resumable durable state. Only a
            // request with an empty graph creates one from prose or the browser plan.
            if (GetCanvasTaskGeneratedChildNodes(rootNodeId).Count == 0)
            {
                await GenerateBusinessAutomationGraphFromNodeAsync(rootNodeId, cancellationToken)
                    .ConfigureAwait(false);
            }
            // The currency check sits after each awaited step and before any further launch or
            // status write.
            EnsureCanvasTaskRunCurrent(cancellationToken);
            var run = await RunGeneratedBusinessAutomationGraphParallelAsync(rootNodeId, null, cancellationToken)
                .ConfigureAwait(false);
            EnsureCanvasTaskRunCurrent(cancellationToken);
            // Children are fetched again here rather than reused, so the final status is written
            // against the nodes as they stand after the run.
            FinalizeCanvasTaskRootResult(rootNodeId, ResolveCanvasTaskRootStatus(run),
                GetCanvasTaskGeneratedChildNodes(rootNodeId));
            // The root status is already written at this point, so a failed run still leaves its
            // outcome on the node before callers get the InvalidOperationException.
            if (!string.IsNullOrWhiteSpace(run.Error))
            {
                throw new InvalidOperationException(run.Error);
            }
            return run;
        }
        public async Task<CanvasTaskLaunchResult> ResumeCanvasTaskAsync(Guid rootNodeId, CancellationToken cancellationToken = default)
        {
            // A missing root gives null here and falls through; any non-blank pending edit blocks
            // Resume entirely.
            var pendingSite = GetNodeClone(rootNodeId)?.Metadata.GetValueOrDefault("TaskSiteTextPendingV1");
            if (!string.IsNullOrWhiteSpace(pendingSite))
            {
                throw new InvalidOperationException("Open Preview website → Review saved edit. A pending text change cannot be replayed by generic Resume.");
            }
            // Image batches return the review result directly, with no graph run and no final
            // status write.
            if (CanvasImageBatchPolicy.IsBatch(GetNodeClone(rootNodeId)))
                return ReviewCanvasImageBatchOnResume(rootNodeId);
            var pageState = GetCanvasTaskGeneratedChildNodes(rootNodeId);
            if (pageState.Count == 0)
            {
                // A queued root has no graph yet; only generation may create one.
                pageState = await GenerateBusinessAutomationGraphFromNodeAsync(rootNodeId, cancellationToken)
                    .ConfigureAwait(false);
            }
            EnsureCanvasTaskRunCurrent(cancellationToken);
            // Only cancelled and blocked children are requeued; for example, with children done,
            // cancelled and failed, only the cancelled one is reset to queued and not-run with its
            // error cleared.
            foreach (var node in pageState)
            {
                var state = CanvasTaskOutcomePolicy.State(node);
                if (state == "cancelled" || state == "blocked")
                {
                    node.Metadata["AutomationRunState"] = MediaGenerationStatusQueued;
                    node.Metadata["AutomationLastRunStatus"] = "not-run";
                    node.Metadata["AutomationLastRunError"] = "";
                    ReplaceNodeSnapshotWithoutUndo(node, true, false, true);
                }
            }
            SetCanvasTaskRootStatus(rootNodeId, "running");
            // The same page list is passed on, so the run works on these requeued nodes instead of
            // fetching the children again.
            var run = await RunGeneratedBusinessAutomationGraphParallelAsync(rootNodeId, pageState, cancellationToken)
                .ConfigureAwait(false);
            EnsureCanvasTaskRunCurrent(cancellationToken);
            FinalizeCanvasTaskRootResult(rootNodeId, ResolveCanvasTaskRootStatus(run), pageState);
            // Unlike automation, a non-empty run.Error is returned to the caller and not thrown.
            return run;
        }
    }
}
