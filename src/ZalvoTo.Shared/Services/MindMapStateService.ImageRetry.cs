/*
 * Retries one image from a Task's mixed-image checkpoint, reruns the generated automation steps
 * downstream of it, and wraps image generation through the Codex SDK runner. The retry checks the
 * image against the checkpoint and its limits, then records the feedback and the extra authorized
 * request. It stores the checkpoint, marks the image step and every generated child reachable
 * through flow edges as queued, runs the graph in parallel and finalizes the root. The callback
 * handed to the runner adds the image node with undo and notifies listeners before dispatching it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Markdig;
using Newtonsoft.Json;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        private async Task<bool> RequestMixedImageAsync(
            Guid rootId, Guid stepId, string key, string feedback, bool uncertainAcknowledged, CancellationToken token)
        {
            var job = GetNodeClone(stepId) ?? throw new InvalidOperationException("Image job not found.");
            if (TaskRootFor(job) != rootId)
                throw new InvalidOperationException("That image belongs to another Task.");
            var ws = await RequireTaskFilesWorkspaceAsync(rootId, token);
            // The checkpoint file wins; the node's "TaskMixedImagesV1" metadata is used only when
            // the file payload is null.
            var payload = await ReadTaskCheckpointAsync(rootId, ws, $"images-{stepId:N}.json", token);
            var mixed = TaskProducedFiles.ReadImages(payload ?? job.Metadata.GetValueOrDefault("TaskMixedImagesV1"), rootId, stepId)
                ?? throw new InvalidOperationException("Image checkpoint not found.");
            var image = mixed.Items.SingleOrDefault(i => i.Spec.Key == key)
                ?? throw new InvalidOperationException("Image item not found.");
            // A "requesting" or "uncertain" image may already have been generated, so a retry
            // needs explicit acknowledgement of a possible duplicate.
            if ((image.Status is "requesting" or "uncertain") && !uncertainAcknowledged)
                throw new InvalidOperationException("The earlier request may have completed. Check it and explicitly confirm a possible duplicate before retrying.");
            // A ready image is only regenerated with feedback describing the change.
            if (image.Status == "ready" && string.IsNullOrWhiteSpace(feedback))
                throw new InvalidOperationException("Describe what should change in this image.");
            // Limits are 5 attempts per image and 20 authorized requests per checkpoint; with 19
            // requests the retry passes and raises the count to 20, so the next retry is refused.
            if (image.Attempts >= 5 || mixed.AuthorizedRequests >= 20)
                throw new InvalidOperationException("This image has reached its attempt limit.");
            image.Feedback = feedback.Trim(); image.Status = "pending"; image.Error = ""; mixed.AuthorizedRequests++;
            // The raised request count is checkpointed before any automation step runs.
            await CheckpointMixedImagesAsync(job, mixed, token);
            var reset = new HashSet<Guid> { stepId };
            List<BusinessAutomationEdge> flowEdges;
            // The edge list is copied under the lock so the closure loop below runs without
            // holding it.
            lock (_lock) flowEdges = GetBusinessAutomationEdgesLocked().Where(IsBusinessAutomationFlowEdge).ToList();
            var children = GetCanvasTaskGeneratedChildNodes(rootId).ToDictionary(n => n.Id);
            bool add;
            // Repeats until a full pass adds nothing, so chains such as image → B → C are reached
            // whatever order the edges come in. Only generated children of this root are added,
            // and edges with unparsable ids are skipped.
            do
            {
                add = false;
                foreach (var edge in flowEdges)
                {
                    if (Guid.TryParse(edge.SourceNodeId, out var s) && Guid.TryParse(edge.TargetNodeId, out var target)
                        && reset.Contains(s) && children.ContainsKey(target))
                        add |= reset.Add(target);
                }
            } while (add);
            foreach (var id in reset)
            {
                var node = GetNodeClone(id);
                // Clears the previous run result and any human-review answer so each reset node
                // runs again from scratch.
                node.Metadata["AutomationRunState"] = "queued"; node.Metadata["AutomationLastRunStatus"] = "not-run";
                node.Metadata["AutomationLastRunIsPartial"] = "false"; node.Metadata["AutomationLastRunError"] = "";
                node.Metadata["AutomationHumanReviewAnswer"] = ""; node.Metadata["AutomationHumanReviewAnsweredAtUtc"] = "";
                ReplaceNodeSnapshotWithoutUndo(node, true, false, true);
            }
            SetCanvasTaskRootStatus(rootId, "running");
            // Children are re-read after the resets so the run sees the queued snapshots.
            var gen = GetCanvasTaskGeneratedChildNodes(rootId);
            var run = await RunGeneratedBusinessAutomationGraphParallelAsync(rootId, gen, token);
            // The root result below is only written if this check returns normally.
            EnsureCanvasTaskRunCurrent(token);
            FinalizeCanvasTaskRootResult(rootId, ResolveCanvasTaskRootStatus(run), gen);
            return true;
        }

        /// <summary>
        /// Uses "edit" mode when references are supplied and "generate" otherwise; the workspace
        /// comes from the current run owner and may be null.
        /// </summary>
        private async Task<CodexImageGenerationResult> GenerateWithCodexAsync(
            string prompt, string size, ZalvoTo.Core.Models.NodeModel image, CancellationToken ct,
            IReadOnlyList<CodexImageReference>? references = null)
            => await CodexSdkImageRunner.RunAsync(
                prompt, _bridgeService, _canvasTaskRunOwner.Value?.ProductionWorkspace, ResolveCodexImageGenerationModel(), size,
                ResolveCodexImageQuality(), ct, references,
                (references?.Count ?? 0) > 0 ? "edit" : "generate",
                (q, t) =>
                {
                    AddNodesSyncWithUndo(new[] { image }, "Create Task image");
                    NotifyStateChanged(true);
                    return DispatchTaskCodexImageAsync(image, q, t);
                });
    }
}
