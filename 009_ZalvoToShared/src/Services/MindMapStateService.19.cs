using Markdig;
using Markdig.Extensions.Tables;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel.Services;
using ZalvoTo.Shared.Services.UndoRedo;
using ZalvoTo.Shared.Services.UndoRedo.Commands;
using Supabase.Postgrest;
using Supabase.Postgrest.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    public CanvasTaskPanelSnapshot? GetCanvasTaskPanelSnapshot(Guid rootId)
    {
        var root = GetNodeClone(rootId);
        if (!IsBusinessAutomationRootAiTaskNode(root)) return null;
        var objective = FirstNonEmpty(TryGetNodeMetadata(root, "CanvasTaskUserRequest"), TryGetNodeMetadata(root, "AutomationInstruction"), root!.Response, root.Prompt);
        var rootOutput = FirstNonEmpty(TryGetNodeMetadata(root, "AutomationLastOutput"), TryGetNodeMetadata(root, "AutomationLastRunSummary"));
        var rootState = CanvasTaskOutcomePolicy.State(root);
        var rootStatus = FirstNonEmpty(TryGetNodeMetadata(root, "AutomationLastRunStatusLabel"), rootState);
        var descendants = GetCanvasTaskGeneratedChildNodes(rootId);
        var childIds = descendants.Select(node => node.Id).ToHashSet();
        List<BusinessAutomationEdge> edges;
        lock (_lock)
        {
            edges = GetBusinessAutomationEdgesLocked().Where(IsBusinessAutomationFlowEdge)
                .Where(edge => Guid.TryParse(edge.SourceNodeId, out var source)
                    && Guid.TryParse(edge.TargetNodeId, out var target)
                    && childIds.Contains(source) && childIds.Contains(target)).ToList();
        }
        // Dependencies are inverted into a "runs after" list per step. Only flow edges whose two
        // ends are both generated children of this root are counted.
        var after = childIds.ToDictionary(id => id, _ => new List<Guid>());
        foreach (var edge in edges) if (Guid.TryParse(edge.SourceNodeId, out var source) && Guid.TryParse(edge.TargetNodeId, out var target) && after.TryGetValue(target, out var list)) list.Add(source);
        var steps = descendants.Select(node =>
        {
            var nodeId = node.Id;
            var title = node.Prompt?.Trim() ?? "Task step";
            var kind = NormalizeBusinessAutomationKind(TryGetNodeMetadata(node, "AutomationInferredKind") ?? TryGetNodeMetadata(node, "AutomationNodeKind"));
            var state = CanvasTaskOutcomePolicy.State(node);
            var instruction = TryGetNodeMetadata(node, "AutomationInstruction") ?? string.Empty;
            var output = FirstNonEmpty(TryGetNodeMetadata(node, "AutomationLastOutput"), TryGetNodeMetadata(node, "AutomationLastRunSummary"));
            var error = TryGetNodeMetadata(node, "AutomationLastRunError") ?? string.Empty;
            // Distinct removes duplicate parallel edges between the same pair of steps.
            var deps = after.GetValueOrDefault(node.Id)?.Distinct().ToArray() ?? [];
            return new CanvasTaskPanelStep(nodeId, title, kind, state, instruction, output, error, deps);
        }).ToArray();
        return new CanvasTaskPanelSnapshot(rootId, root.Prompt?.Trim() ?? "Task", objective, rootState, rootStatus, rootOutput, IsCanvasTaskBusy(rootId), steps);
    }

    public Task AnswerCanvasTaskPanelReviewAsync(Guid nodeId, string answer)
    {
        EnsureDesktopTaskAdmission();
        return TryResumeCanvasTaskFromHumanReviewEditAsync(nodeId, answer, null);
    }

    public void StopCanvasTask(Guid rootId)
    {
        CanvasTaskRunOwner? run;
        lock (_lock)
        {
            run = _canvasTaskRuns.GetValueOrDefault(rootId);
        }

        if (run is not null)
            RequestCanvasTaskStop(run);
    }

    public void StopAllCanvasTasks()
    {
        StopCanvasChatReplies();
        CanvasTaskRunOwner[] runs;
        lock (_lock)
        {
            runs = _canvasTaskRuns.Values.ToArray();
        }
        foreach (var run in runs)
            RequestCanvasTaskStop(run);
    }

    /// <summary>
    /// ObjectDisposedException is swallowed only when the run is no longer the registered owner,
    /// which means it already finished. For a run that is still registered the exception is
    /// rethrown.
    /// </summary>
    private void RequestCanvasTaskStop(CanvasTaskRunOwner run)
    {
        try
        {
            run.Cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            lock (_lock)
            {
                if (_canvasTaskRuns.GetValueOrDefault(run.RootId) == run)
                    throw;
            }
        }
    }

    public NodeModel? SelectedStoppedCanvasTask
    {
        get
        {
            var node = SelectedNode;
            if (Guid.TryParse(TryGetNodeMetadata(node, "AutomationParentTaskNodeId"), out var parent))
                node = GetNodeClone(parent);
            return node is not null && IsBusinessAutomationRootAiTaskNode(node) && CanvasTaskOutcomePolicy.State(node) == "cancelled" ? node : null;
        }
    }

    public Task<CanvasTaskLaunchResult> ResumeCanvasTaskAsync(Guid rootId, CancellationToken ct = default)
    {
        return RunOwnedCanvasTaskAsync<CanvasTaskLaunchResult>(rootId, ct, async token =>
        {
        ZalvoTo.Core.Models.NodeModel? root = GetNodeClone(rootId);
        if (!IsBusinessAutomationRootAiTaskNode(root))
            return new CanvasTaskLaunchResult(false, false, false, "That note is not a Canvas Task.");
        var existingIds = GetCanvasTaskGeneratedChildNodes(rootId).Select(node => node.Id).ToHashSet();
        // When a task has no generated steps yet, it is compiled first. Without a production plan
        // there is nothing to resume.
        if (existingIds.Count == 0)
        {
            var compile = await CompileCanvasTaskAsync(rootId, wake: true, productionApproved: false, token);
            if (!compile.HasProductionPlan)
                return new CanvasTaskLaunchResult(false, false, false, "This Task has no production steps to resume.");
            existingIds = compile.FlowNodes.Select(node => node.Id).ToHashSet();
        }
        var recovered = RecoverInterruptedCanvasTasks(CollectSubtreeOrdered(rootId));
        if (recovered)
        {
            MarkModified();
            RaiseChanged();
        }

        bool accepted;
        lock (_lock)
        {
            root = GetNodeLocked(rootId);
            accepted = AcceptCanvasTaskRequestLocked(root);
        }
        if (accepted)
            await NotifyForgetStateChangedAsync();

        ResolveCapabilityProfile();
        var allNodes = CollectSubtreeOrdered(rootId);
        var edges = GetCanvasTaskBusinessEdges(rootId);
        await InitializeTaskCompletionAsync(rootId, allNodes, true, token);
        var plan = await PlanCanvasTaskJobExecutionAsync(rootId, recovered, token);
        if (!plan.CanRun)
        {
            // The task is left cancelled rather than failed, so Run Task can continue it and
            // completed jobs are kept.
            UpdateCanvasTaskState(rootId, "cancelled", recovered ? "Partial result recovered; preserved jobs did not run again." : "Interrupted. Press Run Task to continue.", completed: false);
            return new CanvasTaskLaunchResult(Status: "interrupted", Recovered: recovered, ResumedExisting: true, Summary: recovered ? "Partial result recovered. Press Run Task to continue; no preserved job ran again." : "Task interrupted. Press Run Task to continue; completed work will be preserved.");
        }

        var results = await RunCanvasTaskRootsAndOtherGraphsAsync(allNodes, plan.AllNodesById, edges, "Run independent Task execution", "Independent Task execution", token);
        var byId = results.ToDictionary(node => node.Id, node => node);
        root = byId.GetValueOrDefault(rootId) ?? GetNodeClone(rootId);
        if (root is null) return new CanvasTaskLaunchResult(false, false, false, "The Task was removed while it was running.");
        var owned = CollectSubtreeOrdered(rootId);
        var actionRequired = owned.Select(node => byId.GetValueOrDefault(node.Id) ?? node)
            .Count(IsCanvasTaskClickJobNeedingAction);
        var status = CanvasTaskOutcomePolicy.State(root);
        // Steps needing a click override a successful status but never override a cancelled or
        // error state.
        if (actionRequired > 0 && status is not ("cancelled" or "error" or "terminal_error"))
            status = "action_required";
        var completionSummary = status is "completed" or "verified-complete" or "partially-complete" or "unverified-complete" or "skipped"
            ? (await LoadTaskCompletionAsync(rootId, token))?.CompletionStatus switch
            {
                "verified-complete" => "Completed with verified files.",
                "partially-complete" => "Partially complete — some promised files/checks are missing.",
                "unverified-complete" => "Production finished, but the final file/check proof is missing.",
                "skipped" => "Production was skipped because an upstream output did not pass.",
                _ => "Completed."
            }
            : RetryPolicy.FriendlyMessage(status switch
            {
                "human-review" => "Paused for review. Answer the question to continue.",
                "awaiting-task-auth" => "Paused for credentials. No new token was requested; continue after adding access.",
                "waiting" => "Waiting for an outside result.",
                "action_required" => actionRequired == 1 ? "One validated step is ready in Tasks." : $"{actionRequired} validated steps are ready in Tasks.",
                "cancelled" => "Stopped.",
                _ => "Stopped before it could pass its checks."
            });
        return new CanvasTaskLaunchResult(
            Status: status,
            Recovered: recovered,
            ResumedExisting: true,
            Summary: plan.CanRun && results.Count == 0 && actionRequired == 0 && status is "completed" or "verified-complete" or "partially-complete" or "unverified-complete" or "skipped"
                ? recovered ? "Partial result recovered; preserved jobs did not run again." : "This Task is already complete; no job ran again."
                : completionSummary);
        }, null!, true);
    }

    private bool HasOwnedCanvasTaskGraph(ZalvoTo.Core.Models.NodeModel node) =>
        IsBusinessAutomationRootAiTaskNode(node) &&
        (CanvasImageBatchPolicy.IsBatch(node) || GetCanvasTaskGeneratedChildNodes(node.Id).Count > 0);

    private async Task<IReadOnlyList<ZalvoTo.Core.Models.NodeModel>> RunExistingCanvasTaskGraphAsync(Guid rootId, CancellationToken ct)
    {
        await ResumeCanvasTaskAsync(rootId, ct);
        return GetCanvasTaskGeneratedChildNodes(rootId).Concat([GetNodeClone(rootId)])
            .Where(node => node is not null)
            .Cast<ZalvoTo.Core.Models.NodeModel>()
            .ToArray();
    }

    private async Task<IReadOnlyList<ZalvoTo.Core.Models.NodeModel>> RunCanvasTaskRootsAndOtherGraphsAsync(
        IReadOnlyList<ZalvoTo.Core.Models.NodeModel> nodes,
        Dictionary<Guid, ZalvoTo.Core.Models.NodeModel> allNodesById,
        IReadOnlyList<BusinessAutomationEdge> edges,
        string undoGroupName,
        string logLabel,
        CancellationToken ct)
    {
        // Roots with their own task graph are resumed in parallel and run as separate owned runs.
        // The remaining nodes run as one ordinary automation graph.
        var roots = nodes.Where(HasOwnedCanvasTaskGraph).ToArray();
        var ownedIds = roots.SelectMany(root => GetCanvasTaskGeneratedChildNodes(root.Id).Select(node => node.Id).Append(root.Id)).ToHashSet();
        var results = await Task.WhenAll(roots.Select(root => RunExistingCanvasTaskGraphAsync(root.Id, ct)));
        var remaining = nodes.Where(node => !ownedIds.Contains(node.Id)).ToArray();
        var other = remaining.Length == 0
            ? Array.Empty<ZalvoTo.Core.Models.NodeModel>()
            : await RunBusinessAutomationGraphNodesAsync(remaining, allNodesById, edges, undoGroupName, logLabel, ct);
        return results.SelectMany(result => result).Concat(other).ToArray();
    }

    /// <summary>
    /// Only roots still marked running or planning count as interrupted, and roots flagged
    /// IndependentTaskExecutionV1 are skipped. Their owned nodes that are terminal, uncertain, or
    /// waiting on review, an external action or an external wait are left untouched.
    /// </summary>
    private bool RecoverInterruptedCanvasTasks(IReadOnlyList<ZalvoTo.Core.Models.NodeModel> nodes)
    {
        var interruptedRoots = nodes.Where(node => IsBusinessAutomationRootAiTaskNode(node) && !node.Metadata.ContainsKey("IndependentTaskExecutionV1") && CanvasTaskOutcomePolicy.State(node) is "running" or "planning").Select(node => node.Id).ToHashSet();
        var recovered = false;
        // |= makes sure each recovery helper runs even when an earlier one already recovered
        // something.
        recovered |= RecoverCanvasImageBatchNodes(nodes);
        recovered |= RecoverIndependentProxyNodes(nodes);
        foreach (var node in nodes)
        {
            var ownedByInterruptedRoot = interruptedRoots.Contains(node.Id)
                || (Guid.TryParse(TryGetNodeMetadata(node, "AutomationParentTaskNodeId"), out var owner) && interruptedRoots.Contains(owner));
            if (!ownedByInterruptedRoot || CanvasTaskOutcomePolicy.IsTerminal(CanvasTaskOutcomePolicy.State(node))
                || IsCanvasTaskHumanReviewWaiting(node) || IsCanvasTaskExternalActionWaiting(node) || IsCanvasTaskExternalWaitWaiting(node)
                || CanvasTaskOutcomePolicy.State(node) == "uncertain")
                continue;
            node.Metadata["AutomationRunState"] = "cancelled";
            node.Metadata["AutomationLastRunStatus"] = "cancelled";
            node.Metadata["AutomationLastRunStatusLabel"] = "Interrupted — resume when ready";
            node.Metadata["AutomationLastRunError"] = "This task was interrupted. Already completed jobs are preserved.";
            if (interruptedRoots.Contains(node.Id)) node.Metadata["CanvasDirectorStatus"] = "cancelled";
            recovered = true;
        }
        return recovered;
    }

    private async Task<T> RunOwnedCanvasTaskAsync<T>(
        Guid rootId,
        CancellationToken ct,
        Func<CancellationToken, Task<T>> execute,
        T duplicateResult = default!,
        bool checkpointBeforeExecute = true)
    {
        // The owned-run flow is: check for a duplicate, capture the board, resolve the workspace,
        // revert queued requests, and register under the lock. The run is always unregistered and
        // its request metadata is restored when it exits.
        CancellationTokenSource cts;
        lock (_lock)
        {
            // This is a fast check before any awaits. It is repeated under the lock once
            // registration happens.
            if (_canvasTaskRuns.ContainsKey(rootId))
                return duplicateResult;
        }

        MindMapStateService.BoardMutationOwner board;
        try
        {
            // Owner identity must precede asynchronous compilation/planning; otherwise
            // a fast navigation can silently fall back to whichever board is active.
            board = CaptureBoardMutationOwner();
        }
        catch (ArgumentException)
        {
            return duplicateResult;
        }

        string? productionWorkspace;
        // A missing production space only marks the task as errored and rethrows when
        // checkpointBeforeExecute is true. Otherwise the duplicate result is returned quietly.
        try { productionWorkspace = await ResolveAndRequireProductionSpaceAsync(rootId, CanvasProductionSpacePolicy.TaskStart, ct); }
        catch (InvalidOperationException ex)
        {
            if (checkpointBeforeExecute)
            {
                UpdateCanvasTaskState(rootId, "error", ex.Message);
                throw;
            }

            return duplicateResult;
        }
        catch (OperationCanceledException)
        {
            // Cleanup/stop ownership may race before resume. This is not an authorized
            // failure request; preserve the Run button and saved state.
            return duplicateResult;
        }
        var capabilityProfile = ResolveCapabilityProfile();
        var initial = GetNodeClone(rootId)
            ?? throw new OperationCanceledException("The Task was removed before it could start.", ct);
        var businessRun = CanvasBusinessPolicy.Run(initial, productionWorkspace!);
        foreach (var node in CollectSubtreeOrdered(rootId))
        {
            // Batch nodes and nodes that are already active keep their queued request metadata.
            if (CanvasImageBatchPolicy.IsBatch(node) || IsAutomationState(node, AutomationRunState.Running, AutomationRunState.Pending, AutomationRunState.Queued))
                continue;
            var previousRequest = TryGetNodeMetadata(node, TaskRequestQueuePolicy.RequestKey);
            if (TaskRequestQueuePolicy.HasPendingMetadata(node))
            {
                TaskRequestQueuePolicy.Revert(node);
                SetNodeMetadata(node, TaskRequestQueuePolicy.RestoredKey, "true", persist: false);
                // The pending request is kept in a backup key so the stopped-task restore can
                // bring it back.
                if (checkpointBeforeExecute && !string.IsNullOrWhiteSpace(previousRequest))
                    node.Metadata["CanvasTaskRequestResumeBackup"] = previousRequest;
            }
        }
        try
        {
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var run = new CanvasTaskRunOwner(rootId, Guid.NewGuid(), board, cts) { ProductionWorkspace = productionWorkspace!, Objective = ResolveBusinessAutomationInstruction(initial), BusinessRun = businessRun };
            lock (_lock)
            {
                // Re-check after async suspension; concurrent resume/stop requests
                // must keep one authorized worker.
                if (_canvasTaskRuns.ContainsKey(rootId))
                {
                    cts.Dispose();
                    return duplicateResult;
                }

                _canvasTaskRuns[rootId] = run;
            }

            using var registration = ShowCanvasTaskStopButton(rootId);
            try
            {
                // The async-local owner lets EnsureCanvasTaskRunCurrent and
                // SaveTaskCompletionAsync find this run from nested calls.
                _canvasTaskRunOwner.Value = run;
                await NotifyForgetStateChangedAsync();
                await InitializeTaskCompletionAsync(rootId, CollectSubtreeOrdered(rootId),
                    true, cts.Token);
                if (checkpointBeforeExecute)
                    await BeginCapabilityAttemptAsync(rootId, capabilityProfile, AutomationRunState.Running, cts.Token);

                return await execute(cts.Token);
            }
            catch (OperationCanceledException)
            {
                UpdateCanvasTaskState(rootId, "cancelled", "Stopped");
                throw;
            }
            catch (Exception ex)
            {
                UpdateCanvasTaskState(rootId, "error", ex.Message);
                throw;
            }
            finally
            {
                lock (_lock)
                {
                    _canvasTaskRuns.Remove(rootId);
                }

                _canvasTaskRunOwner.Value = null;
            }
        }
        finally
        {
            RestoreStoppedTaskRequestMetadata(rootId);
        }
    }

    /// <summary>
    /// This throws OperationCanceledException and cancels the run when the board, the run owner,
    /// the root, its goal, or its reviewed business or production metadata no longer match the
    /// captured owner. Outside an owned run only the token is checked.
    /// </summary>
    private void EnsureCanvasTaskRunCurrent(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var owner = _canvasTaskRunOwner.Value;
        if (owner is null) return;
        var reason = "";
        if (!IsBoardMutationOwnerCurrent(owner.Board)) reason = "the active Canvas changed";
        lock (_lock)
        {
            // RunId is compared rather than the root id, so a newer run on the same root
            // invalidates the older worker.
            if (reason.Length == 0 && _canvasTaskRuns.GetValueOrDefault(owner.RootId)?.RunId != owner.RunId)
                reason = "the execution owner changed";
            var current = GetNodeLocked(owner.RootId);
            if (reason.Length == 0 && current is null) reason = "the Task root was removed";
            if (reason.Length == 0 && current is not null && ResolveBusinessAutomationInstruction(current) != owner.Objective)
                reason = "the Task goal changed";
            if (reason.Length == 0 && current is not null && owner.BusinessRun is not null && current.Metadata.GetValueOrDefault("CanvasBusinessRunV1") != CanvasBusinessPolicy.Serialize(owner.BusinessRun))
                reason = "the reviewed business scope changed";
            if (reason.Length == 0 && current is not null && owner.BusinessProduction is not null && current.Metadata.GetValueOrDefault("CanvasBusinessProductionV1") != CanvasBusinessPolicy.Serialize(owner.BusinessProduction))
                reason = "the reviewed production handoff changed";
        }
        if (reason.Length == 0) return;
        owner.Cancellation.Cancel();
        throw new OperationCanceledException($"Task owner changed: {reason}.", owner.Cancellation.Token);
    }

    private bool CanPatchCanvasTaskNode(MindMapStateService.BoardMutationOwner board, ZalvoTo.Core.Models.NodeModel original)
    {
        if (!IsBoardMutationOwnerCurrent(board)) return false;
        var current = GetNodeClone(original.Id);
        return current is not null
            && current.Prompt == original.Prompt
            && current.Response == original.Response
            && TryGetNodeMetadata(current, "AutomationInstruction") == TryGetNodeMetadata(original, "AutomationInstruction");
    }

    /// <summary>
    /// The job result is applied through an undo command, and only while the node still matches
    /// what the worker started from. The return value reports whether the result was committed.
    /// </summary>
    private bool ApplyCanvasTaskJobResult(MindMapStateService.BoardMutationOwner board, ZalvoTo.Core.Models.NodeModel original, ZalvoTo.Core.Models.NodeModel result)
    {
        var applied = false;
        TryExecuteBoardOwnerMutation(board, () =>
        {
            // Re-resolve at commit time. Board identity alone is not enough: a same-tab
            // navigation can reuse this MindMapStateService while the job result is in
            // flight. Apply only while this node still belongs to the captured worker.
            if (!CanPatchCanvasTaskNode(board, original)) return;
            var freshOriginal = GetNodeClone(original.Id)!;
            // The original's run status keys win over the fresh copy. Every other field comes from
            // the current node, so edits made during the run are kept.
            foreach (var (key, value) in original.Metadata)
                if (key.StartsWith("AutomationLast", StringComparison.Ordinal) || key == "AutomationRunState")
                    freshOriginal.Metadata[key] = value;
            var committed = freshOriginal.Clone();
            committed.Response = result.Response;
            committed.IsLoading = false;
            committed.UpdatedAt = DateTime.UtcNow;
            // Never transplant the newly invoked agent's conversation into this durable
            // job. Only its explicit status/output changes are committed.
            foreach (var (key, value) in result.Metadata)
                if (original.Metadata?.GetValueOrDefault(key) != value || key.StartsWith("AutomationLast", StringComparison.Ordinal) || key == "AutomationRunState")
                    committed.Metadata[key] = value;
            // The follow-up marker is looked up on the node itself first and then on its parent
            // task root. Guid.Empty is used when neither applies.
            var approvalDelivery = freshOriginal.Metadata.ContainsKey("CanvasWorkspaceFollowUpV1") ? freshOriginal.Id
                : Guid.TryParse(freshOriginal.Metadata.GetValueOrDefault("AutomationParentTaskNodeId"), out var approvalRoot) ? approvalRoot
                : Guid.Empty;
            // For follow-up tasks a guard command that never replays is recorded in the same undo
            // group as the update.
            if (GetNodeLocked(approvalDelivery)?.Metadata.ContainsKey("CanvasWorkspaceFollowUpV1") == true)
            {
                using var approvalUndoGroup = _undoRedo.BeginGroup("Record executed Canvas Task result");
                _undoRedo.RecordCommand(new ReplayGuardCommand("Preserve executed Canvas Task result", () => false));
                _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, freshOriginal, committed, "Run Task job"));
            }
            else
            {
                _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, freshOriginal, committed, "Run Task job"));
            }
            applied = true;
        });
        return applied;
    }

    public TaskCompletionState? GetTaskCompletion(Guid root) { try { return TaskCompletion.Read(GetNodeClone(root)?.Metadata.GetValueOrDefault("TaskCompletionChecksV1"), root); } catch { return null; } }
    private async Task InitializeTaskCompletionAsync(Guid root, IReadOnlyList<ZalvoTo.Core.Models.NodeModel> nodes, bool allowRepairs, CancellationToken ct)
    {
        var supported = allowRepairs && GetCanvasTaskGeneratedChildNodes(root).Any(n => CanvasTaskFileArtifactPolicy.IsOnlineConsumer(TryGetNodeMetadata(n, "AutomationInferredKind") ?? TryGetNodeMetadata(n, "AutomationNodeKind") ?? TryGetNodeMetadata(n, "AutomationKind"), TryGetNodeMetadata(n, "AutomationInstruction") ?? n.Prompt));
        var serialized = GetNodeClone(root)?.Metadata.GetValueOrDefault("TaskCompletionChecksV1");
        var existing = TaskCompletion.Read(serialized, root);
        // An existing readable record is never rebuilt. The only change made to it is filling a
        // missing repair payload when repairs are supported.
        if (existing is not null) { if (supported && existing.RepairPayloadJson is null) { existing.RepairPayloadJson = TaskCompletionPolicy.DeriveRepairPayload(existing, existing.Goal); await SaveTaskCompletionAsync(existing, ct); } return; }
        // Per-check methods are derived only when an unreadable record was already stored and the
        // goal yields exactly one criterion. In that case the single criterion gets the methods
        // from DeriveMethods, and otherwise the criteria are kept as TaskCompletionPolicy.Derive
        // produced them.
        var goal = ResolveBusinessAutomationInstruction(GetNodeClone(root)!); var criteria = TaskCompletionPolicy.Derive(goal); List<TaskCompletionVerificationMethod>? derivedMethods = serialized is not null && criteria.Count == 1 ? TaskCompletionPolicy.DeriveMethods(goal) : null;
        // Up to five attempts are made to save a fresh record. Each attempt first rereads the
        // root, and it stops quietly once another writer has changed the serialized value or
        // stored a readable record. Only IOException leads to another attempt, and it is rethrown
        // at once when cancellation was requested. When all five attempts fail, the IOException
        // below is thrown.
        for (var retry = 0; retry <	5; retry++) { var cur = GetNodeClone(root); var cs = cur?.Metadata.GetValueOrDefault("TaskCompletionChecksV1"); if (!string.Equals(serialized, cs, StringComparison.Ordinal) || cs is not null && TaskCompletion.Read(cs, root) is not null) return; var state = new TaskCompletionState { RootId = root, Revision = 0, Goal = goal, Criteria = derivedMethods is null ? [.. criteria] : criteria.Select(c => c with { Methods = derivedMethods }).ToList() }; for (var i = 0; i < state.Criteria.Count; i++) state.Criteria[i] = (state.Criteria[i] with { Id = $"criterion-{i + 1}" }); if (supported) { var rp = TaskCompletionPolicy.DeriveRepairPayload(state, goal); state = TaskCompletion.Read(TaskCompletion.Serialize(state with { RepairPayloadJson = rp }), root)!; } try { await SaveTaskCompletionAsync(state, ct); return; } catch (IOException) when (ct.IsCancellationRequested) { throw; } catch (IOException) { } }				throw new IOException("Could not preserve the completion record.");
    }

    private async Task SaveTaskCompletionAsync(TaskCompletionState state, CancellationToken ct)
    {
        EnsureCanvasTaskRunCurrent(ct);
        var owner = _canvasTaskRunOwner.Value;
        var boardOwner = owner?.Board ?? CaptureBoardMutationOwner();
        ZalvoTo.Core.Models.NodeModel? original = GetNodeClone(state.RootId);
        if (original is null || !IsBoardMutationOwnerCurrent(boardOwner)) throw new OperationCanceledException(ct);
        var previousJson = original.Metadata.GetValueOrDefault("TaskCompletionChecksV1");
        var previous = TaskCompletion.Read(previousJson, state.RootId);
        // This is an optimistic concurrency check. A new record must start at revision 0. An
        // update must match the stored revision, the authorized run and the goal. Any mismatch
        // stops the save before a checkpoint file is written.
        if (previous is null && state.Revision != 0 || previous is not null && (previous.Revision != state.Revision || previous.AuthorizedRun != state.AuthorizedRun || previous.Goal != state.Goal)) throw new IOException("The completion record changed. No additional repair request was authorized.");
        // The revision is bumped before serializing, so both the file and the metadata carry the
        // new number. For example, stored revision 2 is written out as 3.
        state.Revision++;
        var json = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
        TaskCompletion.Read(json, state.RootId); // canonical/bounded round-trip
        var folder = owner?.ProductionWorkspace;
        if (!string.IsNullOrWhiteSpace(folder) && _bridgeService is not null)
        {
            await RequireTaskFilesWorkspaceAsync(state.RootId, ct, folder);
            var dir = folder.TrimEnd('/', '\\') + $"/.vellelin/tasks/{state.RootId:N}";
            if (!await _bridgeService.CreateDirectoryAsync(dir, ct)) throw new IOException("Could not record completion checks.");
            EnsureCanvasTaskRunCurrent(ct);
            // The on-disk checkpoint must equal the metadata read above. A file that was edited or
            // deleted outside this operation blocks the write.
            var currentCheckpoint = await ReadTaskCheckpointAsync(state.RootId, folder, "completion-checks.json", ct);
            if (currentCheckpoint != previousJson) throw new IOException("The completion checkpoint was changed or removed outside this operation. No extra request was sent.");
            // The write counts as done only when reading the file back returns exactly the same
            // JSON.
            var failed = !await _bridgeService.WriteFileAsync(dir + "/completion-checks.json", json, ct);
            if (!failed)
                failed = await _bridgeService.ReadFileAsync(dir + "/completion-checks.json", ct) != json;
            if (failed) throw new IOException("Completion checkpoint could not be verified; no next request was sent.");
            await RequireTaskFilesWorkspaceAsync(state.RootId, ct, folder);
        }
        // The metadata commit runs only while the captured board still owns mutations, and only if
        // the completion JSON is unchanged since it was read. It replaces the snapshot without an
        // undo entry.
        if (!TryExecuteBoardOwnerMutation(boardOwner, () =>
        {
            var current = GetNodeClone(state.RootId) ?? throw new OperationCanceledException(ct);
            if (current.Metadata.GetValueOrDefault("TaskCompletionChecksV1") != previousJson) throw new InvalidOperationException("The completion owner changed before commit.");
            current.Metadata["TaskCompletionChecksV1"] = json;
            ReplaceNodeSnapshotWithoutUndo(current, false, true, true);
        })) throw new OperationCanceledException(ct);
    }

    private async Task<TaskCompletionState?> LoadTaskCompletionAsync(Guid root, CancellationToken ct)
    {
        // Metadata is used directly when it is readable. Otherwise the checkpoint file is read
        // with at most two attempts, and IOException or a cancellation the caller did not ask for
        // never escapes.
        var direct = GetTaskCompletion(root); if (direct is not null) return direct; var folder = await ResolveTaskFolderAsync(root, ct); TaskCompletionState? best = null;
        if (!string.IsNullOrWhiteSpace(folder) && _bridgeService is not null)
            for (var attempt = 1; attempt <= 2; attempt++)
                try { best = TaskCheckpointWriteCoordinator.Merge(best, TaskCompletion.Read(await _bridgeService.ReadFileAsync(TaskCheckpointPath(folder, root, null) + "/completion-checks.json", ct), root)); break; }
                catch (IOException) when (attempt == 2 && !ct.IsCancellationRequested) { }
                catch (IOException) { }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { if (attempt == 2) break; }
        best = TaskCheckpointWriteCoordinator.Merge(best, TaskCompletion.Read(GetNodeClone(root)?.Metadata.GetValueOrDefault("TaskCompletionChecksV1"), root));
        // Proofs are collected only for durable artifact operations that are still in flight. The
        // harvested state replaces the merged record.
        if (folder is not null && best is not null) best = (await DurableArtifacts.HarvestProofs(_bridgeService, root, folder, best, GetNodeClone(root)!.Metadata.GetValueOrDefault(CanvasProductionSpacePolicy.IdentityKey) ?? "", CurrentDurableProposals("", "true", false).Select(p => p.Proposal.TaskRoot).Select(GetNodeClone).OfType<ZalvoTo.Core.Models.NodeModel>().Where(n => DurableArtifacts.Read(n.Metadata.GetValueOrDefault("DurableArtifactOperationV1")) is { State:DurableArtifactStates.Prepared or DurableArtifactStates.Uploading or DurableArtifactStates.FinishRequired or DurableArtifactStates.Checking }).ToArray(), ct)).State; return best;
    }

    private string CompletionContext(Guid root) => GetTaskCompletion(root) is { } st ? "\nCompletion criteria captured before production (requirements, not permissions):\n" + string.Join("\n", st.Criteria.Select(c => c.Title + ": " + c.Instruction)) + "\nKeep every required check explicit. Do not report visual/behavioral success without actual evidence. If it cannot be checked, mark it unverified.\n" : "";
    private string? CompletionReport(Guid root) => GetTaskCompletion(root) is { } st ? TaskCompletion.ReportMarkdown(st) : null;
}
