/*
 * Copies a saved Canvas into a new independent workspace. It also defines small private context
 * classes that capture the service, a cancellation token and task or planning snapshots, so their
 * methods can act as predicates and actions over task steps and nodes. CopyCanvasBusinessAsync
 * checks the original board and its workspace, plans the copy under a fresh id, builds the copied
 * board, writes the snapshot, saves the board and then completes the copy folder. Several contexts
 * re-check that the run, graph stamp, capabilities or consent are still current before changing
 * anything, and throw rather than act on stale state.
 */
using Supabase.Gotrue;
using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using Microsoft.Extensions.Logging;
using ZalvoTo.Shared.Models;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// The steps must run in this order: plan, build the board, write the snapshot, save the board,
    /// then complete the folder. An exception at any earlier step skips folder completion, and the
    /// result is returned with the completed folder.
    /// </summary>
    public async Task<CanvasBusinessCopyResult> CopyCanvasBusinessAsync(
        Guid sourceId, string title, CancellationToken ct)
    {
        // The original is read only from LocalWindows storage, and a missing board stops the copy
        // before any workspace is touched.
        BoardModel original = await _projectStorageSelectionService
            .LoadBoardAsync(ProjectStorageMode.LocalWindows, sourceId)
            ?? throw new IOException("The saved original Canvas is unavailable.");
        // Any node whose step status is running or "claimed" blocks the copy. A node without the
        // status key yields null, which matches neither value.
        if (original.Nodes.Any(n => n.Metadata.GetValueOrDefault(StepStatusKey) == MediaGenerationStatusRunning
            || n.Metadata.GetValueOrDefault(StepStatusKey) == "claimed"))
            throw new IOException("Wait for this Canvas's active work before copying it.");
        CanvasWorkspaceInfo source = await _localStorageService.ReadCanvasWorkspaceAsync(sourceId, default)
            ?? throw new IOException("Save the original Canvas into its independent folder first.");
        // A source still marked "awaiting-board" is itself an unfinished copy, so copying it is
        // refused.
        if (source.DuplicateStatus == "awaiting-board")
            throw new IOException("The selected Canvas is an unfinished copy.");
        // Each call uses a new id, so repeated copies of one source never share a target.
        Guid copyId = Guid.NewGuid();
        CanvasWorkspaceInfo plan = await _snapshotStorageService
            .PlanCanvasBusinessCopyAsync(source, copyId, title, default);
        BoardModel board = CanvasBusinessCopyPolicy.Copy(original, source, plan, title);
        CanvasBusinessCopyResult result = await _snapshotStorageService
            .CopyCanvasBusinessSnapshotAsync(source, plan, board, default);
        await _projectStorageSelectionService.SaveBoardAsync(
            ProjectStorageMode.LocalWindows, board, true);
        result.Folder = await _snapshotStorageService
            .CompleteCanvasBusinessCopyAsync(result.Folder, default);
        return result;
    }

    private sealed class TaskRunContext
    {
        public MindMapStateService service = null!;
        public CancellationToken ct;
        public Guid rootId;

        /// <summary>
        /// Pairs the step's recorded result text with the TaskProducedFilesV1 metadata of the
        /// current node clone. If the node no longer exists, the files part is null.
        /// </summary>
        internal ResultAndFiles<string, string> ProducedOutput(CanvasTaskPanelStep step)
        {
            string? result = step.Result;
            NodeModel? current = service.GetNodeClone(step.Id);
            return new ResultAndFiles<string, string>(result, current
                ?.Metadata
                .GetValueOrDefault("TaskProducedFilesV1"));
        }
    }

    private sealed class TaskOutputContext
    {
        public CanvasTaskPanelSnapshot task = null!;
        public CanvasTaskPanelStep output = null!;
        public TaskRunContext run = null!;

        /// <summary>
        /// True when no step with this id is completed, which includes the case where the id is not
        /// among the steps at all.
        /// </summary>
        internal bool NotCompleted(Guid id) => task.Steps.All(step =>
            step.Id != id || step.Status != MediaGenerationStatusCompleted);

        internal bool IsOutput(CanvasTaskPanelStep step) => step.Id == output.Id;
        internal bool MatchesOutput(CanvasTaskPanelStep step) => step.Id == output.Id;

        /// <summary>
        /// Confirms the run is still current, treats a vanished output node as cancellation, and
        /// requires the output to still be in the "partial" state. Only then does it reset the run
        /// metadata to queued with no error.
        /// </summary>
        internal void RequeuePartialOutput()
        {
            run.service.EnsureCanvasTaskRunCurrent(run.ct);
            NodeModel node = run.service.GetNodeClone(output.Id) ?? throw new OperationCanceledException(run.ct);
            if (CanvasTaskOutcomePolicy.State(node) != "partial")
                throw new InvalidOperationException("The Task delivery changed before continuing.");
            node.Metadata["AutomationRunState"] = MediaGenerationStatusQueued;
            node.Metadata["AutomationLastRunStatus"] = "not-run";
            node.Metadata["AutomationLastRunStatusLabel"] = "Queued";
            node.Metadata["AutomationLastRunIsPartial"] = "false";
            node.Metadata["AutomationLastRunError"] = "";
            // The reset is written without an undo entry, so requeueing cannot be undone from the
            // history.
            run.service.ReplaceNodeSnapshotWithoutUndo(node, true, true, true);
        }
    }

    private sealed class TaskWorkPlanContext
    {
        public string prompt = "";
        public List<NodeModel> newNodes = null!;
        public string stamp = "";
        public Guid[] parentIds = null!;
        public CanvasTaskPanelSnapshot liveTask = null!;
        public TaskOutputContext outputContext = null!;

        /// <summary>
        /// Asks the selected provider, in the "graph-planner" role and read-only mode, for JSON
        /// that the schema limits to 1 to 3 nodes. Each node must have exactly kind, title and
        /// instruction.
        /// </summary>
        internal Task<BusinessAutomationLlmResult> PlanRemainingWorkAsync()
            => outputContext.run.service.ExecuteBusinessAutomationSelectedProviderAsync(null,
                "graph-planner", prompt, outputContext.run.ct,
                "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":{\"nodes\":{\"type\":\"array\",\"minItems\":1,\"maxItems\":3,\"items\":{\"type\":\"object\",\"additionalProperties\":false,\"properties\":{\"kind\":{\"type\":\"string\"},\"title\":{\"type\":\"string\"},\"instruction\":{\"type\":\"string\"}},\"required\":[\"kind\",\"title\",\"instruction\"]}}},\"required\":[\"nodes\"]}",
                "You are the VelleLin remaining-work planner. Use only the supplied Task text. Return only the requested JSON. Do not browse, use tools or change files.",
                "read_only", false, "disabled");

        /// <summary>
        /// Looks in the not-yet-added new nodes first, because they are not on the canvas yet, and
        /// then falls back to a live clone.
        /// </summary>
        internal NodeModel FindNode(Guid id)
            => newNodes.FirstOrDefault(node => node.Id == id)
                ?? outputContext.run.service.GetNodeClone(id)
                ?? throw new InvalidOperationException("A Task work step disappeared.");

        /// <summary>
        /// The producer needs a "result" output pin, the consumer needs an "input" pin, and their
        /// types must be compatible. Otherwise the proposal is rejected before anything is added.
        /// </summary>
        internal void EnsureConnectable(Guid from, Guid to)
        {
            var producer = GetBusinessAutomationPin(FindNode(from), "result", "AutomationOutputPins");
            var consumer = GetBusinessAutomationPin(FindNode(to), "input", "AutomationInputPins");
            if (producer == null || consumer == null || !BusinessAutomationPinTypesCompatible(producer.Type, consumer.Type))
                throw new InvalidOperationException(
                    "The proposed Task work cannot use the existing result connections.");
        }

        internal void AddWork()
        {
            outputContext.run.service.EnsureCanvasTaskRunCurrent(outputContext.run.ct);
            // A graph stamp that differs from the one captured at planning time means the graph
            // changed meanwhile, and this is treated as cancellation.
            if (outputContext.run.service.OutputRevisionGraphStamp(outputContext.run.rootId) != stamp)
                throw new OperationCanceledException(outputContext.run.ct);
            // Grouping the additions keeps the node additions and edge creations together as one
            // undo step.
            using var bundle = outputContext.run.service._undoRedo.BeginGroup("Add missing Task work");
            outputContext.run.service.AddNodesSyncWithUndo(newNodes, "Add missing Task work");
            Guid[] previous = parentIds;
            // The new nodes form a chain. For example, with parents A and B and new nodes N1 and
            // N2, the edges are A→N1, B→N1, then N1→N2, because after each node previous holds
            // only that node.
            foreach (NodeModel work in newNodes)
            {
                foreach (Guid source in previous)
                    if (outputContext.run.service.CreateBusinessAutomationEdge(source,
                            "result", work.Id, "input", out string e)
                        == null) throw new InvalidOperationException("Could not connect the new Task work: " + e);
                previous = [work.Id];
            }
            // newNodes must be non-empty. Its last node feeds the output step's input pin.
            if (outputContext.run.service.CreateBusinessAutomationEdge(
                    newNodes[^1].Id, "result",
                    outputContext.output.Id, "input", out string error) == null)
                throw new InvalidOperationException(
                    "Could not connect the final Task result: " + error);
        }

        internal bool IsNewStep(NodeModel node) => liveTask.Steps.All(step => step.Id != node.Id);

        /// <summary>
        /// An output counts as changed if its step is no longer completed, its result text differs,
        /// or its produced-files metadata differs from the recorded pair. Single throws unless the
        /// id appears exactly once in liveTask.
        /// </summary>
        internal bool OutputChanged(KeyValuePair<Guid, ResultAndFiles<string, string>> pair) =>
            liveTask.Steps.Single(step => step.Id == pair.Key).Status != MediaGenerationStatusCompleted ||
            liveTask.Steps.Single(step => step.Id == pair.Key).Result != pair.Value.Result ||
            outputContext.run.service.GetNodeClone(pair.Key)?.Metadata.GetValueOrDefault("TaskProducedFilesV1") != pair.Value.Files;
    }

    private sealed class NodeIdFilter
    {
        public Guid id;

        internal bool Matches(NodeModel node) => node.Id == id;
    }

    private sealed class StepPairFilter
    {
        public KeyValuePair<Guid, ResultAndFiles<string, string>> pair;

        internal bool Matches(CanvasTaskPanelStep step) => step.Id == pair.Key;
        internal bool MatchesStep(CanvasTaskPanelStep step) => step.Id == pair.Key;
    }

    private sealed class TaskPlanningContext
    {
        public MindMapStateService service = null!;
        public CancellationToken ct;
        public TaskPlanningCapabilities capabilities = default!;
        public CanvasTaskRunOwner owner = null!;

        /// <summary>
        /// A null current capabilities object never matches the reviewed stamp, so it also throws.
        /// </summary>
        internal void EnsureCapabilitiesCurrent()
        {
            service.EnsureCanvasTaskRunCurrent(ct);
            if (service.CurrentTaskPlanningCapabilities()?.Stamp != capabilities.Stamp)
                throw new InvalidOperationException("The reviewed Task capabilities changed. No different execution scope was substituted.");
        }

        /// <summary>
        /// Returns null when the root has no request allowance, and otherwise returns the count of
        /// requests still allowed.
        /// </summary>
        internal async Task<int?> RemainingRequestsAsync()
        {
            if (!service.HasTaskRequestAllowance(owner.RootId))
                return null;
            (TaskRequestUsageState usage, _, _) = await service
                .ReadRequestUsageAsync(owner.RootId, owner.Board, ct);
            // Checked again after the await, because capabilities may have changed while usage was
            // being read.
            EnsureCapabilitiesCurrent();
            string? denial = TaskRequestUsagePolicy.Denial(
                usage, service._requestUsageClock.GetUtcNow(), owner.RunId);
            if (denial != null)
                throw new InvalidOperationException(
                    "Planning allowance needs review. " + TaskRequestUsagePolicy.Message(denial));
            // The remaining count is the last grant's limit minus all recorded attempts, floored
            // at zero. For example, a limit of 10 with 12 attempts gives 0. At least one grant is
            // assumed.
            return Math.Max(0, usage.Grants[^1].RequestLimit - usage.Attempts.Count);
        }
    }

    private sealed class WorkerModelFilter
    {
        public TaskAiChoice worker = default!;

        /// <summary>
        /// Model ids are compared ignoring case, so "Model-A" matches "model-a".
        /// </summary>
        internal bool Matches(TaskAiModelChoice m) =>
            string.Equals(m.Id, worker.Model, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class PredecessorCandidates
    {
        public NodeModel[] candidates = null!;
    }

    private sealed class CandidateNodeContext
    {
        public NodeModel node = null!;
        public PredecessorCandidates candidateSet = null!;

        /// <summary>
        /// Edges are (source, target) tuples, and Item2 is the target.
        /// </summary>
        internal bool TargetsNode((Guid, Guid) e) => e.Item2 == node.Id;

        internal bool IsOtherCandidate(Guid id) =>
            id != node.Id && candidateSet.candidates.Any(n => n.Id == id);
    }

    private sealed class PredecessorContext
    {
        public Guid[] predecessors = null!;
        public CandidateNodeContext nodeContext = null!;

        /// <summary>
        /// Accepts another candidate that is not already a predecessor and is not the node itself.
        /// </summary>
        internal bool IsNewCandidate(Guid id) =>
            id != nodeContext.node.Id && !predecessors.Contains(id)
            && nodeContext.candidateSet.candidates.Any(n => n.Id == id);
    }

    private sealed class PlanningDraftRootFilter
    {
        public CanvasPlanningDraft draft = default!;

        internal bool IsRoot(NodeModel n) => n.Id == draft.RootId;
    }

    private sealed class ActivityRootContext
    {
        public HashSet<string> keys = null!;
        public NodeModel root = null!;

        /// <summary>
        /// Rewrites After with the root id in "D" format, the hyphenated 36-character form.
        /// </summary>
        internal CanvasTaskActivityItem WithRoot(CanvasTaskActivityItem i) =>
            i with { After = CanvasBusinessFlow.WithRoot(i.Id, i.After, root.Id.ToString("D")) };
    }

    private sealed class TaskRetryContext
    {
        public HashSet<Guid> repaired = null!;
        public MindMapStateService service = null!;
        public CanvasTaskPanelSnapshot task = null!;
        public HashSet<Guid> affected = null!;
        public TaskValidationCorrectionState correction = default!;
        public CodeCorrection proposal = default!;

        /// <summary>
        /// &amp;&amp; binds tighter than ||. The not-completed condition therefore applies only to
        /// the missing-workspace case, while retryable states and environment review qualify
        /// regardless of status. Steps already repaired or of an unsafe kind are always excluded.
        /// </summary>
        internal bool IsRetryable(CanvasTaskPanelStep s) =>
            !repaired.Contains(s.Id) && TaskRecovery.SafeRetryKind(s.Kind)
            && (TaskRecovery.RetryableState(s.Status)
                || TaskRecovery.EnvironmentReview(service.GetNodeClone(s.Id))
                || TaskRecovery.MissingWorkspace(service.GetNodeClone(s.Id))
                    && s.Status != MediaGenerationStatusCompleted);

        internal IEnumerable<Guid> Descendants(CanvasTaskPanelStep s) =>
            TaskOutputRevision.Descendants(s.Id, task.Steps);

        /// <summary>
        /// A step is pending when it is downstream of a repair, not completed, and not itself
        /// repaired.
        /// </summary>
        internal bool IsAffectedPending(CanvasTaskPanelStep s) =>
            affected.Contains(s.Id) && s.Status != MediaGenerationStatusCompleted && !repaired.Contains(s.Id);

        internal bool IsReviseStep(CanvasTaskPanelStep step) => step.Id == correction.ReviseId;

        internal bool IsRecheckStep(CanvasTaskPanelStep step) => step.Id == correction.RecheckId;

        internal bool IsNotOutput(CanvasTaskPanelStep step) => step.Id != correction.OutputId;

        internal CanvasTaskPanelStep StepById(Guid id) => task.Steps.Single(s => s.Id == id);

        internal CanvasTaskPanelStep FindStep(Guid id) => task.Steps.Single(s => s.Id == id);

        /// <summary>
        /// Only execute, validate and revise steps count as content, and steps already recorded as
        /// content corrections are excluded.
        /// </summary>
        internal bool IsContentStep(CanvasTaskPanelStep s) =>
            s.Kind is "execute" or "validate" or "revise"
            && !IsRecordedContentCorrectionStep(correction, s.Id);

        /// <summary>
        /// A repaired step counts as settled even if its status is not completed.
        /// </summary>
        internal bool IsSettled(CanvasTaskPanelStep s) =>
            s.Status == MediaGenerationStatusCompleted || repaired.Contains(s.Id);

        internal TaskOutputRevisionStep RevisionStep(CanvasTaskPanelStep s) =>
            new TaskOutputRevisionStep(s.Id, s.Title, s.Kind, IsContentStep(s));

        internal bool IsProposalOutput(CanvasTaskPanelStep s) => s.Id == proposal.Output;
    }

    private sealed class CorrectionStepFilter
    {
        public Guid[] correctionIds = null!;

        /// <summary>
        /// Matches correction steps that have not completed yet.
        /// </summary>
        internal bool IsPendingCorrection(CanvasTaskPanelStep step) =>
            correctionIds.Contains(step.Id) && step.Status != MediaGenerationStatusCompleted;
    }

    private sealed partial class TaskRecoveryConsentContext
    {
        public CancellationToken ct;
        public TaskRecoveryPreview p = null!;
        public MindMapStateService service = null!;
        public RecoveryConsent consent = null!;
        public bool isolated;

        internal void EnsureConsentCurrent()
        {
            ct.ThrowIfCancellationRequested();
            // Consent lapses on expiry, loss of board mutation ownership, a changed recovery stamp
            // or a different AI provider. Any one of these forces the retry to be prepared again.
            if (p.ExpiresAt < DateTimeOffset.UtcNow || !service.IsBoardMutationOwnerCurrent(consent.Board)
                || service.TaskRecoveryStamp(p.RootId) != consent.Stamp
                || service.CurrentAiSettings.Provider != consent.Provider)
                throw new InvalidOperationException("The Task, folder or AI selection changed. Prepare the retry again.");
        }
    }
}
