/*
 * Persists two kinds of Task records, a text validation correction and a video preparation state,
 * and rebuilds the correction's canvas steps on recovery. Each save is a compare-and-swap against
 * a previous JSON string: the node metadata and the workspace checkpoint file must both still
 * equal that string. The new JSON is then parsed back, written under the workspace's
 * .vellelin/tasks/{root} folder and read back to confirm it. Only then is it stored in node
 * metadata inside a board-owner mutation, which checks the previous value once more. Correction
 * recovery recreates the revise and recheck nodes with their saved IDs, confirms pin compatibility
 * and rewires edges, and VideoSourceStamp hashes the inputs a saved video is bound to.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Supabase.Realtime.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// The workspace file is written and confirmed before the canvas record changes, and both
        /// copies must hold `previous` beforehand, so a concurrent writer that changed either copy
        /// makes this save throw instead of overwriting.
        /// </summary>
        private async Task SaveTaskValidationCorrectionAsync(TaskValidationCorrectionState state, string previous, CanvasTaskRunOwner run, CancellationToken ct)
        {
            EnsureCanvasTaskRunCurrent(ct);
            // A run with no production workspace throws an IOException; there is no fallback
            // folder.
            string folder = run.ProductionWorkspace ?? throw new global::System.IO.IOException("The original Task workspace is unavailable.");
            await RequireTaskFilesWorkspaceAsync(state.RootId, ct, folder);
            // A root node that has disappeared is reported as cancellation rather than as an I/O
            // failure.
            NodeModel root = GetNodeClone(state.RootId) ?? throw new OperationCanceledException(ct);
            // Two guards apply: the canvas record must match `previous` exactly (ordinal), and the
            // hash of the current goal instruction must equal the hash saved in the state, so
            // rewording the Task between read and save aborts.
            if (!string.Equals(root.Metadata.GetValueOrDefault(TaskValidationCorrectionKey), previous, StringComparison.Ordinal) ||
                CanvasImageBatchPolicy.Hash(ResolveBusinessAutomationInstruction(root)) != state.GoalHash)
                throw new global::System.IO.IOException("The Task goal or correction record changed.");
            // The workspace checkpoint must also equal `previous`, which completes the comparison
            // across both copies of the record.
            if (await ReadTaskCheckpointAsync(state.RootId, folder, TaskValidationCorrectionFile, ct) != previous)
                throw new global::System.IO.IOException("The saved correction record differs from this Task. No correction was repeated.");
            string json = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
            // The result is discarded; the call only runs the reader's checks on the exact JSON
            // about to be saved, so a record that would not read back is never written.
            ReadTaskValidationCorrection(json, state.RootId);
            // Trailing separators are trimmed, and the N format has no hyphens, so a folder
            // "C:\ws\" yields "C:\ws/.vellelin/tasks/" followed by 32 hex digits.
            string directory = folder.TrimEnd('/', '\\') + $"/.vellelin/tasks/{state.RootId:N}";
            // The write counts as done only when reading the file back returns the identical
            // string; a failure to create, write or match stops before the canvas is touched.
            if (!await _bridgeService.CreateDirectoryAsync(directory, ct) ||
                !await _bridgeService.WriteFileAsync(directory + "/validation-correction.json", json, ct) ||
                await _bridgeService.ReadFileAsync(directory + "/validation-correction.json", ct) != json)
                throw new global::System.IO.IOException("Could not verify the saved Task correction. No new work was started.");
            // The metadata is checked again inside the mutation because it may have changed during
            // the awaits since the first check; a false return from the mutation becomes
            // cancellation.
            if (!TryExecuteBoardOwnerMutation(run.Board, () =>
            {
                NodeModel n = GetNodeClone(state.RootId) ?? throw new OperationCanceledException(ct);
                if (!string.Equals(n.Metadata.GetValueOrDefault(TaskValidationCorrectionKey), previous, StringComparison.Ordinal))
                    throw new global::System.IO.IOException("The Task correction changed before its canvas record was saved.");
                n.Metadata[TaskValidationCorrectionKey] = json;
                ReplaceNodeSnapshotWithoutUndo(n, false, true, true);
            })) throw new OperationCanceledException(ct);
            // The execution checkpoint runs only after the canvas record holds the new JSON.
            await CheckpointIndependentExecutionAsync(ct);
        }
        /// <summary>
        /// This is best effort: a missing node is skipped silently, the mutation result is ignored,
        /// and the reason overwrites AutomationLastRunError.
        /// </summary>
        private void MarkTaskValidationCorrectionReviewNeeded(Guid rootId, CanvasTaskRunOwner run, string reason)
        {
            TryExecuteBoardOwnerMutation(run.Board, () => { NodeModel n = GetNodeClone(rootId); if (n == null) return; n.Metadata["AutomationLastRunError"] = reason; ReplaceNodeSnapshotWithoutUndo(n, true, true, true); });
        }
        /// <summary>
        /// The draft is returned only if the step produced exactly one file, that file is a
        /// document under the Task's handoff folder of 1 to 100000 bytes, it passes file
        /// verification, it decodes as strict UTF-8, and it equals the step's recorded last output.
        /// </summary>
        private async Task<string> ReadVerifiedCorrectionDraftAsync(Guid rootId, NodeModel source, CancellationToken ct)
        {
            IReadOnlyList<TaskProducedFile> files = TaskProducedFiles.Read(source.Metadata.GetValueOrDefault("TaskProducedFilesV1"), rootId, source.Id);
            // Taking two is enough to tell exactly one match from several.
            TaskProducedFile[] documents = files.Where(file => file.Kind == "document" && file.NodeId == source.Id && file.Path.StartsWith(TaskProducedFiles.RootFolder(rootId) + "/handoff/", StringComparison.Ordinal)).Take(2).ToArray();
            // A step with two produced files fails even when only one is a handoff document,
            // because the total count must be 1; sizes 0 and 100001 are both rejected.
            if (files.Count != 1 || documents.Length != 1 || documents[0].Bytes is < 1 or > 100000)
                throw new global::System.IO.IOException("The failed validation has no single bounded saved source draft to correct.");
            string folder = await RequireTaskFilesWorkspaceAsync(rootId, ct);
            byte[] bytes = await VerifyTaskFileAsync(documents[0], folder, ct);
            // The second argument makes invalid UTF-8 bytes throw instead of being replaced, so a
            // corrupted draft cannot silently match.
            string text = new UTF8Encoding(false, true).GetString(bytes);
            if (!string.Equals(text, source.Metadata.GetValueOrDefault("AutomationLastOutput"), StringComparison.Ordinal)) throw new global::System.IO.IOException("The saved source draft differs from the completed Task step.");
            return text;
        }
        /// <summary>
        /// Builds a two-step plan, revise and then validate, with no edges; callers add the links.
        /// The validate step reuses the failed check's own instruction, so the corrected text is
        /// judged by the same criteria.
        /// </summary>
        private List<NodeModel> CreateTextValidationCorrectionNodes(Guid rootId, string request, NodeModel failed, NodeModel output, Guid reviseId = default, Guid recheckId = default)
        {
            var plan = new BusinessAutomationGraphPlan(new List<BusinessAutomationGraphNodePlan>
            {
                new BusinessAutomationGraphNodePlan("revise", "Correct the failed text draft",
                    "Revise the supplied original draft only where the failed validation identifies a concrete unmet condition. Preserve the original goal, confirmed human answer, supported facts, all other sections and evidence mapping. Return the complete corrected artifact, not a summary. Use supplied text only; no commands, browsing, files or external actions.", null, null, null),
                new BusinessAutomationGraphNodePlan("validate", "Recheck the corrected text",
                    ResolveBusinessAutomationInstruction(failed) + "\nCheck the complete corrected artifact against the SAME original criteria. Report remaining failures explicitly; do not approve a draft you cannot inspect.", null, null, null)
            }, new List<BusinessAutomationGraphEdgePlan>(), null);
            // The new steps go 140 units below the lowest bottom edge among the generated
            // children, with height at least 1: nodes at Y 100 height 80 and Y 300 height 0 give
            // max(180, 301) + 140 = 441.
            double y = GetCanvasTaskGeneratedChildNodes(rootId).Max(node => NumberOrZero(node.PositionY) + Math.Max(1, node.Height)) + 140;
            List<NodeModel> nodes = CreateBusinessAutomationGraphPlanNodes(plan, request, request, NumberOrZero(output.PositionX), y, DateTime.UtcNow, rootId).Nodes;
            // Saved IDs are applied only when both are set, so recovery recreates the same node
            // IDs. This relies on the returned list keeping the plan order of revise then
            // validate.
            if (reviseId != Guid.Empty && recheckId != Guid.Empty) { nodes[0].Id = reviseId; nodes[1].Id = recheckId; }
            // Every new node is marked text-only; the first is tagged "revise" and the other
            // "validate".
            foreach (NodeModel node in nodes) { node.Metadata[TaskPlanAdditionalTextOnlyKey] = "true"; node.Metadata[TaskValidationCorrectionStepKey] = node.Id == nodes[0].Id ? "revise" : "validate"; }
            return nodes;
        }
        /// <summary>
        /// Recovers a correction whose record was saved but whose steps never reached the canvas.
        /// Every precondition is checked before any mutation, and the graph stamp taken beforehand
        /// is compared inside the mutation so that any change in between aborts.
        /// </summary>
        private async Task RestoreUnaddedTaskValidationCorrectionGraphAsync(TaskValidationCorrectionState state, NodeModel source, NodeModel failed, NodeModel output, CanvasTaskRunOwner run, CancellationToken ct)
        {
            EnsureCanvasTaskRunCurrent(ct);
            CanvasTaskPanelSnapshot task = GetCanvasTaskPanelSnapshot(state.RootId) ?? throw new global::System.IO.IOException("The original Task is unavailable for correction recovery.");
            // The graph counts as untouched when it has at most 22 steps, exactly one create, one
            // validate and one output step, no revise, recheck, stop or review step, and the
            // failed check follows only the source step.
            bool untouched = task.Steps.Count <= 22 && task.Steps.Count(step => step.Kind == "create") == 1 && task.Steps.Count(step => step.Kind == "validate") == 1 && task.Steps.Count(step => step.Kind == "output") == 1 && !task.Steps.Any(step => step.Kind is "revise" or "recheck" or "stop" or "review") && task.Steps.Single(step => step.Id == state.FailedCheckId).After is { Count: 1 } after && after[0] == state.SourceId;
            string? status = untouched ? task.Steps.Single(step => step.Id == state.OutputId).Status : null;
            // The output must still be blocked or queued, the failed step's last run must be a
            // content validation, and the Task completion must require goal review.
            if (!untouched || (status != "blocked" && status != MediaGenerationStatusQueued) || failed.Metadata.GetValueOrDefault("AutomationLastRunSourceMode") != "content-validation" || GetTaskCompletion(state.RootId)?.GoalReviewRequired != true)
                throw new global::System.IO.IOException("The untouched Task graph cannot be safely rebuilt from its saved correction IDs.");
            // Where an allowance exists, the run must not be denied at the current clock, and
            // three more attempts must fit the latest grant: with a limit of 10, 7 attempts pass
            // (10) and 8 fail (11).
            if (HasTaskRequestAllowance(state.RootId))
            {
                TaskRequestUsageState tripleState = (await ReadRequestUsageAsync(state.RootId, run.Board, ct)).State;
                if (TaskRequestUsagePolicy.Denial(tripleState, _requestUsageClock.GetUtcNow(), run.RunId) != null || tripleState.Attempts.Count + 3 > tripleState.Grants[tripleState.Grants.Count - 1].RequestLimit) throw new global::System.IO.IOException("Three remaining text requests are needed to resume the saved correction.");
            }
            List<BusinessAutomationEdge> edges;
            // Edges are snapshotted under the lock, so the checks below work on a stable copy.
            lock (_lock) edges = GetBusinessAutomationEdgesLocked().Where(IsBusinessAutomationFlowEdge).ToList();
            string reviseId = state.ReviseId.ToString("D"), recheckId = state.RecheckId.ToString("D");
            // Either correction node already existing, or a recheck-to-output edge, means a
            // previous attempt added part of the graph.
            if (GetNodeClone(state.ReviseId) != null || GetNodeClone(state.RecheckId) != null || edges.Any(edge => edge.SourceNodeId == state.RecheckId.ToString("D") && edge.TargetNodeId == state.OutputId.ToString("D")))
                throw new global::System.IO.IOException("The saved correction graph was partly added. Review it before continuing.");
            string sourceKey = state.SourceId.ToString("D"), failedKey = state.FailedCheckId.ToString("D"), outputKey = state.OutputId.ToString("D");
            // Taking two detects duplicates: exactly one source-to-check edge is required, while
            // the check-to-output edge may be absent or single.
            BusinessAutomationEdge[] oldCheckEdge = edges.Where(edge => string.Equals(edge.SourceNodeId, sourceKey, StringComparison.Ordinal) && string.Equals(edge.TargetNodeId, failedKey, StringComparison.Ordinal)).Take(2).ToArray();
            BusinessAutomationEdge[] oldDraftEdge = edges.Where(edge => string.Equals(edge.SourceNodeId, failedKey, StringComparison.Ordinal) && string.Equals(edge.TargetNodeId, outputKey, StringComparison.Ordinal)).Take(2).ToArray();
            HashSet<string> taskIds = task.Steps.Select(step => step.Id.ToString("D")).ToHashSet(StringComparer.Ordinal);
            // Flow edges with neither end among the Task steps, plus the three new ones, must not
            // exceed 96; for example, 94 existing edges give 97 and fail.
            if (oldCheckEdge.Length != 1 || oldDraftEdge.Length > 1 || edges.Count(edge => IsBusinessAutomationFlowEdge(edge) && !taskIds.Contains(edge.SourceNodeId) && !taskIds.Contains(edge.TargetNodeId)) + 3 > 96)
                throw new global::System.IO.IOException("The original Task connections changed or cannot fit a correction.");
            List<NodeModel> added = CreateTextValidationCorrectionNodes(state.RootId, task.Request, failed, output, state.ReviseId, state.RecheckId);
            // Looks up the newly created nodes first and falls back to canvas clones for the
            // existing source, check and output.
            NodeModel? CorrectionNode(Guid id) => added.FirstOrDefault(node => node.Id == id) ?? GetNodeClone(id);
            // All four planned links must join a compatible result pin to an input pin before
            // anything changes.
            foreach ((Guid from, Guid to) in new[] { (source.Id, state.ReviseId), (failed.Id, state.ReviseId), (state.ReviseId, state.RecheckId), (state.RecheckId, output.Id) })
            {
                BusinessAutomationPin? result = GetBusinessAutomationPin(CorrectionNode(from), "result", "AutomationOutputPins");
                BusinessAutomationPin? input = GetBusinessAutomationPin(CorrectionNode(to), "input", "AutomationInputPins");
                if (result == null || input == null || !BusinessAutomationPinTypesCompatible(result.Type, input.Type)) throw new global::System.IO.IOException("The saved Task correction no longer has compatible result pins.");
            }
            string stamp = OutputRevisionGraphStamp(state.RootId);
            if (!TryExecuteBoardOwnerMutation(run.Board, () =>
            {
                EnsureCanvasTaskRunCurrent(ct);
                if (OutputRevisionGraphStamp(state.RootId) != stamp || GetNodeClone(state.SourceId) == null || GetNodeClone(state.FailedCheckId) == null || GetNodeClone(state.OutputId) == null || GetNodeClone(state.ReviseId) != null || GetNodeClone(state.RecheckId) != null || GetBusinessAutomationEdgesLocked().Any(edge => edge.SourceNodeId == recheckId && edge.TargetNodeId == outputKey))
                    throw new global::System.IO.IOException("The selected Task graph changed before its correction could be added.");
                // Throws if any planned link already exists as a flow edge whose two ends are both
                // outside the Task step IDs.
                foreach (var (from, to) in new[] { (sourceKey, reviseId), (failedKey, reviseId), (reviseId, recheckId), (recheckId, outputKey) })
                    if (GetBusinessAutomationEdgesLocked().Any(edge => IsBusinessAutomationFlowEdge(edge) && !taskIds.Contains(edge.SourceNodeId) && !taskIds.Contains(edge.TargetNodeId) && string.Equals(edge.SourceNodeId, from, StringComparison.Ordinal) && string.Equals(edge.TargetNodeId, to, StringComparison.Ordinal)))
                        throw new global::System.IO.IOException("A completed correction edge appeared outside the recorded pair.");
                // When a check-to-output edge exists, it is deleted and a copy re-sourced from the
                // recheck's result pin is stored on the recheck node, so the loop below skips
                // recheck-to-output. Without that edge, the loop creates the link directly.
                BusinessAutomationEdge? oldDraftOutput = oldDraftEdge.Length == 1 ? oldDraftEdge[0] : null;
                if (oldDraftOutput != null && !DeleteBusinessAutomationEdge(oldDraftOutput.Id, out _, out var deleteError))
                    throw new global::System.IO.IOException(deleteError);
                NodeModel recheck = added.Single(node => node.Id == state.RecheckId);
                if (oldDraftOutput != null) recheck.Metadata[BusinessAutomationNodeKeys.OutgoingEdgesJson] = BusinessAutomationNodeCatalog.SerializeEdges(new[] { oldDraftOutput with { SourceNodeId = recheckId, SourcePinId = "result" } });
                // The nodes are added before the edges that refer to their IDs.
                _allNodes.AddRange(added);
                // The revise step gets the source and the failed check as inputs, and the recheck
                // step takes the revised text; every link joins the pins checked above.
                foreach (var (from, to) in new[] { (sourceKey, reviseId), (failedKey, reviseId), (reviseId, recheckId) }.Concat(oldDraftOutput == null ? new[] { (recheckId, outputKey) } : Array.Empty<(string, string)>()))
                    if (CreateBusinessAutomationEdge(Guid.Parse(from), "result", Guid.Parse(to), "input", out var edgeError) is null)
                        throw new global::System.IO.IOException(edgeError);
            })) throw new OperationCanceledException(ct);
            // Both checkpoints run only after the mutation has committed the nodes and edges.
            await CheckpointProductionSpaceAsync(ct); await CheckpointIndependentExecutionAsync(ct);
        }
        /// <summary>
        /// Hashes everything a saved video depends on. Steps are ordered by Id and input files by
        /// Path, so reordering alone does not change the stamp. The callers shown pass false, which
        /// keeps the step's own response out of the hash. A missing step or Task throws; a missing
        /// root node just contributes a null instruction.
        /// </summary>
        private string VideoSourceStamp(Guid root, Guid step, bool includeResponse = true)
        {
            NodeModel node = GetNodeClone(step) ?? throw new InvalidOperationException("Video step no longer exists.");
            CanvasTaskPanelSnapshot panel = GetCanvasTaskPanelSnapshot(root) ?? throw new InvalidOperationException("The Task no longer exists.");
            NodeModel? rootNode = GetNodeClone(root);
            return CanvasImageBatchPolicy.Hash(JsonSerializer.Serialize(new
            {
                rootId = root,
                stepId = step,
                panel.Request,
                instruction = node.Metadata.GetValueOrDefault("AutomationInstruction"),
                prompt = node.Prompt,
                response = includeResponse ? node.Response : null,
                // Rewording the Task or changing one upstream output must prevent the saved video from binding to stale inputs.
                rootInstruction = rootNode?.Metadata.GetValueOrDefault("AutomationInstruction"),
                sourceRevision = OutputRevisionReferenceStamp(root),
                steps = panel.Steps.Select(s => new { s.Id, s.Kind, s.After }).OrderBy(s => s.Id),
                inputs = InputTaskFiles(node).OrderBy(f => f.Path).ToArray()
            }, ProductionSpacePolicy.Json));
        }
        /// <summary>
        /// Returns null instead of throwing when the step is missing, belongs to another root, has
        /// no record, or its record fails to read.
        /// </summary>
        public TaskVideoState? GetTaskVideo(Guid root, Guid step)
        {
            NodeModel? n = GetNodeClone(step);
            if (n == null || TaskRootFor(n) != root || !n.Metadata.TryGetValue("TaskVideoProductionV1", out string? json)) return null;
            try { return TaskVideo.Read(json, root, step); } catch { return null; }
        }
        /// <summary>
        /// The state is accepted only if it has the same root, the same workspace token, the same
        /// input stamp (response excluded) and a checkpoint file identical to the metadata, and
        /// every referenced file verifies. The returned JSON serves as `previous` for the next
        /// save.
        /// </summary>
        private async Task<(TaskVideoState state, string json)> ReadVideoStateAsync(Guid root, Guid step, string workspace, CancellationToken ct)
        {
            NodeModel n = GetNodeClone(step) ?? throw new InvalidOperationException("Video step not found.");
            if (TaskRootFor(n) != root) throw new InvalidOperationException("Video belongs to a different Task.");
            string json = n.Metadata.GetValueOrDefault("TaskVideoProductionV1") ?? throw new global::System.IO.IOException("The video preparation record is missing.");
            TaskVideoState state = TaskVideo.Read(json, root, step);
            if (state.WorkspaceToken != ProjectLaunchPolicy.WorkspaceToken(workspace)) throw new global::System.IO.IOException("The original video workspace changed.");
            if (state.InputHash != VideoSourceStamp(root, step, false)) throw new global::System.IO.IOException("The original video instructions or linked inputs changed. No new request was sent.");
            if (await ReadTaskCheckpointAsync(root, workspace, TaskVideo.Checkpoint(step), ct) != json) throw new global::System.IO.IOException("The video record differs from its saved checkpoint. No request was repeated.");
            foreach (TaskVideoReference reference in state.References) await VerifyTaskFileAsync(reference.File, workspace, ct);
            return (state, json);
        }
        /// <summary>
        /// Uses the same compare-and-swap as the correction save, but bumps Revision and repeats
        /// the ownership and checkpoint checks after creating the folder, immediately before the
        /// write.
        /// </summary>
        private async Task SaveVideoStateAsync(TaskVideoState state, string previous, string workspace, BoardMutationOwner board, CancellationToken ct)
        {
            await RequireLaunchWorkspaceAsync(state.RootId, board, state.WorkspaceToken, ct);
            NodeModel n = GetNodeClone(state.StepId) ?? throw new OperationCanceledException(ct);
            if (TaskRootFor(n) != state.RootId || n.Metadata.GetValueOrDefault("TaskVideoProductionV1") != previous || state.InputHash != VideoSourceStamp(state.RootId, state.StepId, false)) throw new global::System.IO.IOException("Video state changed before saving.");
            if (await ReadTaskCheckpointAsync(state.RootId, workspace, TaskVideo.Checkpoint(state.StepId), ct) != previous) throw new global::System.IO.IOException("Video checkpoint changed externally.");
            // Each save raises the revision by one, for example 4 to 5, and the new value is part
            // of the written JSON.
            state.Revision++;
            string json = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
            // Parsed back only to run the reader's checks; the result is discarded.
            TaskVideo.Read(json, state.RootId, state.StepId);
            string directory = workspace + $"/.vellelin/tasks/{state.RootId:N}";
            if (!await _bridgeService.CreateDirectoryAsync(directory, ct)) throw new global::System.IO.IOException("Video checkpoint folder is unavailable.");
            // Repeated after the folder await, so a change of workspace owner, checkpoint or
            // inputs during that await still stops the write.
            await RequireLaunchWorkspaceAsync(state.RootId, board, state.WorkspaceToken, ct);
            if (await ReadTaskCheckpointAsync(state.RootId, workspace, TaskVideo.Checkpoint(state.StepId), ct) != previous || state.InputHash != VideoSourceStamp(state.RootId, state.StepId, false)) throw new global::System.IO.IOException("The video owner or checkpoint changed before write.");
            if (!await _bridgeService.WriteFileAsync(directory + "/" + TaskVideo.Checkpoint(state.StepId), json, ct) ||
                await _bridgeService.ReadFileAsync(directory + "/" + TaskVideo.Checkpoint(state.StepId), ct) != json) throw new global::System.IO.IOException("Video checkpoint could not be verified.");
            if (!TryExecuteBoardOwnerMutation(board, () =>
            {
                NodeModel n = GetNodeClone(state.StepId) ?? throw new OperationCanceledException(ct);
                // This is the last check of both the record and the input stamp, done under the
                // board mutation just before the record is replaced.
                if (n.Metadata.GetValueOrDefault("TaskVideoProductionV1") != previous || state.InputHash != VideoSourceStamp(state.RootId, state.StepId, false)) throw new global::System.IO.IOException("Video changed during save.");
                n.Metadata["TaskVideoProductionV1"] = json;
                // Keep this owned record together with the node state that references it.
                if (state.Status == MediaGenerationStatusCompleted && state.File != null) n.Metadata["TaskProducedFilesV1"] = JsonSerializer.Serialize(new[] { state.File }, ProductionSpacePolicy.Json);
                ReplaceNodeSnapshotWithoutUndo(n, false, true, true);
            })) throw new OperationCanceledException(ct);
        }
    }
}
