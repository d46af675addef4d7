/*
 * Runs and tracks Canvas Tasks: it reads a Task's generated steps into a panel snapshot, starts,
 * resumes and stops runs, applies job results to the board, and stores each Task's completion
 * checklist. RunOwnedCanvasTaskAsync registers at most one run per root in _canvasTaskRuns under
 * _lock and sets _canvasTaskRunOwner for the length of the work. It prepares the checklist and the
 * production checkpoint, runs the supplied work, and always unregisters and settles the run
 * afterwards. While that work runs, EnsureCanvasTaskRunCurrent compares the registered owner with
 * the live board and root, and cancels the run when they differ. StopCanvasTask and
 * StopAllCanvasTasks cancel through the same registry.
 */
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
    /// <summary>
    /// Returns null unless the root is a business-automation root Task. Each generated child
    /// becomes a step, and its dependencies come from the flow edges between children.
    /// </summary>
    public CanvasTaskPanelSnapshot? GetCanvasTaskPanelSnapshot(Guid rootId)
    {
        var root = GetNodeClone(rootId);
        if (!IsBusinessAutomationRootAiTaskNode(root)) return null;
        // Objective fallback order: the stored user request, then the instruction, then the root's
        // Response, then its Prompt. The first non-empty value wins.
        var objective = FirstNonEmpty(TryGetNodeMetadata(root, "CanvasTaskUserRequest"), TryGetNodeMetadata(root, "AutomationInstruction"), root!.Response, root.Prompt);
        var rootOutput = FirstNonEmpty(TryGetNodeMetadata(root, "AutomationLastOutput"), TryGetNodeMetadata(root, "AutomationLastRunSummary"));
        var rootState = CanvasTaskOutcomePolicy.State(root);
        var rootStatus = FirstNonEmpty(TryGetNodeMetadata(root, "AutomationLastRunStatusLabel"), rootState);
        var descendants = GetCanvasTaskGeneratedChildNodes(rootId);
        var childIds = descendants.Select(node => node.Id).ToHashSet();
        List<BusinessAutomationEdge> edges;
        // Edges are read under _lock. Only flow edges whose two ends are both generated children
        // of this root are kept, so links to nodes outside the Task never appear as dependencies.
        lock (_lock)
        {
            edges = GetBusinessAutomationEdgesLocked().Where(IsBusinessAutomationFlowEdge)
                .Where(edge => Guid.TryParse(edge.SourceNodeId, out var source)
                    && Guid.TryParse(edge.TargetNodeId, out var target)
                    && childIds.Contains(source) && childIds.Contains(target)).ToList();
        }
        // Maps each child to the children that come before it. For an edge A→B, A is added to B's
        // list. Edges A→B and C→B give B the dependencies [A, C].
        var after = childIds.ToDictionary(id => id, _ => new List<Guid>());
        foreach (var edge in edges) if (Guid.TryParse(edge.SourceNodeId, out var source) && Guid.TryParse(edge.TargetNodeId, out var target) && after.TryGetValue(target, out var list)) list.Add(source);
        var steps = descendants.Select(node =>
        {
            var nodeId = node.Id;
            // The "Task step" fallback applies only when Prompt is null. An empty or blank prompt
            // becomes an empty title after Trim.
            var title = node.Prompt?.Trim() ?? "Task step";
            var kind = NormalizeBusinessAutomationKind(TryGetNodeMetadata(node, "AutomationInferredKind") ?? TryGetNodeMetadata(node, "AutomationNodeKind"));
            var state = CanvasTaskOutcomePolicy.State(node);
            var instruction = TryGetNodeMetadata(node, "AutomationInstruction") ?? string.Empty;
            var output = FirstNonEmpty(TryGetNodeMetadata(node, "AutomationLastOutput"), TryGetNodeMetadata(node, "AutomationLastRunSummary"));
            var error = TryGetNodeMetadata(node, "AutomationLastRunError") ?? string.Empty;
            // Distinct collapses duplicate edges between the same pair of nodes, so a dependency
            // is listed once.
            var deps = after.GetValueOrDefault(node.Id)?.Distinct().ToArray() ?? [];
            return new CanvasTaskPanelStep(nodeId, title, kind, state, instruction, output, error, deps);
        }).ToArray();
        // The busy flag comes from IsCanvasTaskBusy and is separate from the root's stored outcome
        // state.
        return new CanvasTaskPanelSnapshot(rootId, root.Prompt?.Trim() ?? "Task", objective, rootState, rootStatus, rootOutput, IsCanvasTaskBusy(rootId), steps);
    }

    /// <summary>
    /// The admission check runs before the answer is handed to the human-review resume path. No
    /// edit payload is passed.
    /// </summary>
    public Task AnswerCanvasTaskPanelReviewAsync(Guid nodeId, string answer)
    {
        EnsureDesktopTaskAdmission();
        return TryResumeCanvasTaskFromHumanReviewEditAsync(nodeId, answer, null);
    }

    /// <summary>
    /// Reads the registered run under _lock and cancels it outside the lock. Nothing happens when
    /// no run is registered for the root.
    /// </summary>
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

    /// <summary>
    /// Chat replies are stopped too. The runs are copied to an array under the lock, so each cancel
    /// happens without holding _lock.
    /// </summary>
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
    /// Cancel can throw ObjectDisposedException after RunOwnedCanvasTaskAsync has disposed the
    /// run's source. The exception is ignored when the run is no longer the one registered for its
    /// root, meaning it has already finished. It is rethrown only if that run is still registered.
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

    /// <summary>
    /// If the selection is a step, this resolves to its parent Task. It returns the root only when
    /// that root's outcome state is exactly "cancelled", and null otherwise.
    /// </summary>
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

    /// <summary>
    /// The work goes through RunOwnedCanvasTaskAsync with null as the duplicate result. The caller
    /// gets null instead of a launch result when another run already owns the root or the board
    /// cannot be captured.
    /// </summary>
    public Task<CanvasTaskLaunchResult> ResumeCanvasTaskAsync(Guid rootId, CancellationToken ct = default)
    {
        return RunOwnedCanvasTaskAsync<CanvasTaskLaunchResult>(rootId, ct, async token =>
        {
        ZalvoTo.Core.Models.NodeModel? root = GetNodeClone(rootId);
        if (!IsBusinessAutomationRootAiTaskNode(root))
            throw new InvalidOperationException("That note is not a Canvas Task.");
        // Without generated steps there is nothing to resume.
        var generated = GetCanvasTaskGeneratedChildNodes(rootId);
        if (generated.Count == 0)
            throw new InvalidOperationException("This Task has no production steps to resume.");
        // Interrupted steps are recovered first, so preserved jobs do not run again.
        var subtree = CollectSubtreeOrdered(rootId);
        if (RecoverInterruptedCanvasTasks(subtree))
            foreach (var node in subtree) ReplaceNodeSnapshotWithoutUndo(node, true, true);
        SetCanvasTaskRootStatus(rootId, "running");
        // The steps are read again after recovery, so the graph starts from the recovered metadata
        // and not the earlier snapshot.
        generated = GetCanvasTaskGeneratedChildNodes(rootId);
        var launch = await RunGeneratedBusinessAutomationGraphParallelAsync(rootId, generated, token);
        // After the graph finishes, this throws OperationCanceledException if the run is no longer
        // current. A stale run therefore never writes the root's final result.
        EnsureCanvasTaskRunCurrent(token);
        FinalizeCanvasTaskRootResult(rootId, ResolveCanvasTaskRootStatus(launch), generated);
        return launch;
        }, null!, true);
    }

    /// <summary>
    /// True for a root Task that is either an image batch or already has generated children.
    /// </summary>
    private bool HasOwnedCanvasTaskGraph(ZalvoTo.Core.Models.NodeModel node) =>
        IsBusinessAutomationRootAiTaskNode(node) &&
        (CanvasImageBatchPolicy.IsBatch(node) || GetCanvasTaskGeneratedChildNodes(node.Id).Count > 0);

    /// <summary>
    /// Resumes the graph, then returns the generated children followed by the root. Null entries,
    /// such as a root removed during the run, are dropped.
    /// </summary>
    private async Task<IReadOnlyList<ZalvoTo.Core.Models.NodeModel>> RunExistingCanvasTaskGraphAsync(Guid rootId, CancellationToken ct)
    {
        await ResumeCanvasTaskAsync(rootId, ct);
        return GetCanvasTaskGeneratedChildNodes(rootId).Concat([GetNodeClone(rootId)])
            .Where(node => node is not null)
            .Cast<ZalvoTo.Core.Models.NodeModel>()
            .ToArray();
    }

    /// <summary>
    /// Roots in "running" or "planning" that lack the IndependentTaskExecutionV1 key count as
    /// interrupted. Those roots and their direct steps are marked cancelled. Returns true if batch
    /// recovery, proxy recovery or any marking changed a node.
    /// </summary>
    private bool RecoverInterruptedCanvasTasks(IReadOnlyList<ZalvoTo.Core.Models.NodeModel> nodes)
    {
        var interruptedRoots = nodes.Where(node => IsBusinessAutomationRootAiTaskNode(node) && !node.Metadata.ContainsKey("IndependentTaskExecutionV1") && CanvasTaskOutcomePolicy.State(node) is "running" or "planning").Select(node => node.Id).ToHashSet();
        var recovered = false;
        recovered |= RecoverCanvasImageBatchNodes(nodes);
        recovered |= RecoverIndependentProxyNodes(nodes);
        foreach (var node in nodes)
        {
            var ownedByInterruptedRoot = interruptedRoots.Contains(node.Id)
                || (Guid.TryParse(TryGetNodeMetadata(node, "AutomationParentTaskNodeId"), out var owner) && interruptedRoots.Contains(owner));
            // Nodes left as they are: terminal nodes, nodes waiting on human review, an external
            // action or an external wait, and nodes in the "uncertain" state. Their state stays
            // valid after an interruption.
            if (!ownedByInterruptedRoot || CanvasTaskOutcomePolicy.IsTerminal(CanvasTaskOutcomePolicy.State(node))
                || IsCanvasTaskHumanReviewWaiting(node) || IsCanvasTaskExternalActionWaiting(node) || IsCanvasTaskExternalWaitWaiting(node)
                || CanvasTaskOutcomePolicy.State(node) == "uncertain")
                continue;
            node.Metadata["AutomationRunState"] = "cancelled";
            node.Metadata["AutomationLastRunStatus"] = "cancelled";
            node.Metadata["AutomationLastRunStatusLabel"] = "Interrupted — resume when ready";
            node.Metadata["AutomationLastRunError"] = "This task was interrupted. Already completed jobs are preserved.";
            // Only the interrupted roots themselves also get their director status cancelled.
            if (interruptedRoots.Contains(node.Id)) node.Metadata["CanvasDirectorStatus"] = "cancelled";
            recovered = true;
        }
        return recovered;
    }

    /// <summary>
    /// Returns duplicateResult without running when: the root is already registered; board capture
    /// throws ArgumentException; resolving the production space is cancelled; or resolving it
    /// throws InvalidOperationException while checkpointBeforeExecute is false. When
    /// checkpointBeforeExecute is true, that resolution failure marks the root "error" and is
    /// rethrown.
    /// </summary>
    private async Task<T> RunOwnedCanvasTaskAsync<T>(
        Guid rootId,
        CancellationToken ct,
        Func<CancellationToken, Task<T>> execute,
        T duplicateResult = default!,
        bool checkpointBeforeExecute = true)
    {
        CancellationTokenSource cts;
        lock (_lock)
        {
            // Early exit only. The registration check that decides is repeated under the lock
            // after the awaits.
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
        try { productionWorkspace = await ResolveAndRequireProductionSpaceAsync(rootId, ct); }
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
        // This throw happens before the run is registered. None of the state updates in the later
        // catch blocks apply to it.
        var initial = GetNodeClone(rootId)
            ?? throw new OperationCanceledException("The Task was removed before it could start.", ct);
        // The business run and the objective are captured now. EnsureCanvasTaskRunCurrent later
        // compares them with the live root to detect edits made during the run.
        var businessRun = initial.Metadata.ContainsKey(CanvasBusinessPolicy.RunKey) ? CanvasBusinessPolicy.ReadRun(initial) : null;
        // A linked source, so the caller's token and StopCanvasTask can each cancel the run.
        cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var settled = false;
        using (cts)
        {
            var run = new CanvasTaskRunOwner(rootId, Guid.NewGuid(), board, cts)
            {
                ProductionWorkspace = productionWorkspace!, Objective = ResolveBusinessAutomationInstruction(initial), BusinessRun = businessRun,
                // The run keeps the provider and role models chosen when it started.
                Provider = CurrentAiSettings.Provider, TextModels = ZalvoTo.Shared.Models.TaskAiRouting.Snapshot(CurrentAiSettings)
            };
            lock (_lock)
            {
                // Re-check after async suspension; concurrent resume/stop requests
                // must keep one authorized worker.
                if (_canvasTaskRuns.ContainsKey(rootId))
                {
                    // The using block disposes the source again. CancellationTokenSource.Dispose
                    // tolerates repeated calls.
                    cts.Dispose();
                    return duplicateResult;
                }

                _canvasTaskRuns[rootId] = run;
            }

            try
            {
                // Published so EnsureCanvasTaskRunCurrent and SaveTaskCompletionAsync can find the
                // owning run, its board and its workspace.
                _canvasTaskRunOwner.Value = run;
                // The root's saved project memory (an independent Task's seed) is the baseline its
                // requests compare against.
                LoadTaskProjectMemoryForRun(run);
                NotifyStateChanged();
                // The completion checklist is prepared, with repairs allowed, before any
                // production checkpoint or step runs.
                await InitializeTaskCompletionAsync(rootId, CollectSubtreeOrdered(rootId),
                    true, cts.Token);
                if (checkpointBeforeExecute)
                    await CheckpointProductionSpaceAsync(cts.Token);

                var result = await execute(cts.Token);
                // Set only when the work returns normally. Cancelled and failed runs settle with
                // false.
                settled = true;
                return result;
            }
            catch (OperationCanceledException)
            {
                UpdateCanvasTaskState(rootId, "cancelled", "Stopped");
                throw;
            }
            catch (Exception ex)
            {
                UpdateCanvasTaskState(rootId, "error", ex.Message);
                // The settled run's notice stands for this error, so it is not announced again.
                run.NotificationFailure = ex;
                throw;
            }
            finally
            {
                // Unregistering comes first so a new run for this root can start. Once
                // unregistered, RequestCanvasTaskStop ignores a disposed source. The owner is
                // cleared, listeners are notified, any failure is published, and the run is then
                // settled.
                lock (_lock)
                {
                    _canvasTaskRuns.Remove(rootId);
                }

                _canvasTaskRunOwner.Value = null;
                NotifyStateChanged();
                CanvasTaskRunsChanged?.Invoke();
                PublishTaskRunFailure(run);
                // Waiters on the run (a missed review wake) learn whether it ended normally.
                run.Settled.TrySetResult(settled);
            }
        }
    }

    /// <summary>
    /// Cancellation is checked first. Outside a run, when no owner is set, only that check applies.
    /// </summary>
    private void EnsureCanvasTaskRunCurrent(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var owner = _canvasTaskRunOwner.Value;
        if (owner is null) return;
        var reason = "";
        // The checks run in order and the first reason found wins: board changed, owner replaced,
        // root removed, goal changed, business scope changed, production handoff changed.
        if (!IsBoardMutationOwnerCurrent(owner.Board)) reason = "the active Canvas changed";
        lock (_lock)
        {
            // A RunId mismatch means this run was removed or replaced by a newer registration for
            // the same root.
            if (reason.Length == 0 && _canvasTaskRuns.GetValueOrDefault(owner.RootId)?.RunId != owner.RunId)
                reason = "the execution owner changed";
            var current = GetNodeLocked(owner.RootId);
            if (reason.Length == 0 && current is null) reason = "the Task root was removed";
            if (reason.Length == 0 && current is not null && ResolveBusinessAutomationInstruction(current) != owner.Objective)
                reason = "the Task goal changed";
            // The business snapshots are compared as serialized strings against the stored
            // metadata. Any textual difference counts as a change. Each check is skipped when the
            // run captured no snapshot.
            if (reason.Length == 0 && current is not null && owner.BusinessRun is not null && current.Metadata.GetValueOrDefault("CanvasBusinessRunV1") != CanvasBusinessPolicy.Serialize(owner.BusinessRun))
                reason = "the reviewed business scope changed";
            if (reason.Length == 0 && current is not null && owner.BusinessProduction is not null && current.Metadata.GetValueOrDefault("CanvasBusinessProductionV1") != CanvasBusinessPolicy.Serialize(owner.BusinessProduction))
                reason = "the reviewed production handoff changed";
        }
        if (reason.Length == 0) return;
        // The run's own source is cancelled before throwing, so parallel work on the same run also
        // stops.
        owner.Cancellation.Cancel();
        throw new OperationCanceledException($"Task owner changed: {reason}.", owner.Cancellation.Token);
    }

    /// <summary>
    /// A job may write to a node only while the captured board is still current and the node keeps
    /// the Prompt, Response and AutomationInstruction it had when the job started.
    /// </summary>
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
    /// Returns false when the board mutation did not run or the node no longer matches the job's
    /// starting snapshot.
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
            // The fresh node takes the run-status keys (AutomationLast… and AutomationRunState)
            // from the job's starting snapshot. It keeps its own values for all other keys.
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
            // The target is the node itself when it is a workspace follow-up, otherwise its parent
            // Task, otherwise Guid.Empty. The grouped path is used only when that target exists
            // and carries CanvasWorkspaceFollowUpV1.
            var approvalDelivery = freshOriginal.Metadata.ContainsKey("CanvasWorkspaceFollowUpV1") ? freshOriginal.Id
                : Guid.TryParse(freshOriginal.Metadata.GetValueOrDefault("AutomationParentTaskNodeId"), out var approvalRoot) ? approvalRoot
                : Guid.Empty;
            if (GetNodeLocked(approvalDelivery)?.Metadata.ContainsKey("CanvasWorkspaceFollowUpV1") == true)
            {
                // Inside one undo group, a ReplayGuardCommand built with a predicate that always
                // returns false is recorded before the snapshot update.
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

    /// <summary>
    /// Any exception from reading, including unreadable stored JSON, is returned as null. A missing
    /// root passes a null record to Read.
    /// </summary>
    public TaskCompletionState? GetTaskCompletion(Guid root) { try { return TaskCompletion.Read(GetNodeClone(root)?.Metadata.GetValueOrDefault("TaskCompletionChecksV1"), root); } catch { return null; } }
    private async Task InitializeTaskCompletionAsync(Guid root, IReadOnlyList<ZalvoTo.Core.Models.NodeModel> nodes, bool allowRepairs, CancellationToken ct)
    {
        // An existing readable record is never rebuilt; otherwise the checklist is built from the
        // Task's validation steps and saved for the owning run, once planning has created steps.
        if (GetTaskCompletion(root) is not null || GetCanvasTaskPanelSnapshot(root) is not { Steps.Count: > 0 }) return;
        await MarkTaskCompleteAsync(root, allowRepairs, ct);
    }

    /// <summary>
    /// Saves with a revision check. Without a stored record the state must have revision 0. With
    /// one, the revision, authorized run and goal must all match. The stored revision 3 and state
    /// revision 3 are saved as 4. A stored 4 against state 3 throws IOException.
    /// </summary>
    private async Task SaveTaskCompletionAsync(TaskCompletionState state, CancellationToken ct)
    {
        EnsureCanvasTaskRunCurrent(ct);
        var owner = _canvasTaskRunOwner.Value;
        var boardOwner = owner?.Board ?? CaptureBoardMutationOwner();
        ZalvoTo.Core.Models.NodeModel? original = GetNodeClone(state.RootId);
        if (original is null || !IsBoardMutationOwnerCurrent(boardOwner)) throw new OperationCanceledException(ct);
        var previousJson = original.Metadata.GetValueOrDefault("TaskCompletionChecksV1");
        var previous = TaskCompletion.Read(previousJson, state.RootId);
        if (previous is null && state.Revision != 0 || previous is not null && (previous.Revision != state.Revision || previous.AuthorizedRun != state.AuthorizedRun || previous.Goal != state.Goal)) throw new IOException("The completion record changed. No additional repair request was authorized.");
        // The revision is incremented on the passed state itself, before any write.
        state.Revision++;
        var json = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
        // The serialized record is read back immediately, so a record Read cannot accept is never
        // written.
        TaskCompletion.Read(json, state.RootId); // canonical/bounded round-trip
        var folder = owner?.ProductionWorkspace;
        if (!string.IsNullOrWhiteSpace(folder) && _bridgeService is not null)
        {
            await RequireTaskFilesWorkspaceAsync(state.RootId, ct, folder);
            // The :N format writes the root id as 32 hex digits with no hyphens. Each Task
            // therefore gets its own folder under the workspace.
            var dir = folder.TrimEnd('/', '\\') + $"/.vellelin/tasks/{state.RootId:N}";
            if (!await _bridgeService.CreateDirectoryAsync(dir, ct)) throw new IOException("Could not record completion checks.");
            EnsureCanvasTaskRunCurrent(ct);
            var currentCheckpoint = await ReadTaskCheckpointAsync(state.RootId, folder, "completion-checks.json", ct);
            // The file on disk must equal the record stored in metadata before this save.
            // Otherwise nothing is written.
            if (currentCheckpoint != previousJson) throw new IOException("The completion checkpoint was changed or removed outside this operation. No extra request was sent.");
            // The write is checked by reading the file back and comparing it exactly with the JSON
            // just written.
            var failed = !await _bridgeService.WriteFileAsync(dir + "/completion-checks.json", json, ct);
            if (!failed)
                failed = await _bridgeService.ReadFileAsync(dir + "/completion-checks.json", ct) != json;
            if (failed) throw new IOException("Completion checkpoint could not be verified; no next request was sent.");
            await RequireTaskFilesWorkspaceAsync(state.RootId, ct, folder);
        }
        // Metadata is committed only if the stored record is still the one read at the start. A
        // board mutation that does not run becomes a cancellation.
        if (!TryExecuteBoardOwnerMutation(boardOwner, () =>
        {
            var current = GetNodeClone(state.RootId) ?? throw new OperationCanceledException(ct);
            if (current.Metadata.GetValueOrDefault("TaskCompletionChecksV1") != previousJson) throw new InvalidOperationException("The completion owner changed before commit.");
            current.Metadata["TaskCompletionChecksV1"] = json;
            ReplaceNodeSnapshotWithoutUndo(current, false, true, true);
        })) throw new OperationCanceledException(ct);
    }

    /// <summary>
    /// Metadata is tried first. Otherwise the checkpoint is read from the run's workspace, up to
    /// two attempts. IOException, and cancellations not caused by ct, are retried. After both
    /// attempts fail the result is null.
    /// </summary>
    private async Task<TaskCompletionState?> LoadTaskCompletionAsync(Guid root, CancellationToken ct)
    {
        var direct = GetTaskCompletion(root); if (direct is not null) return direct;
        var folder = _canvasTaskRunOwner.Value?.ProductionWorkspace;
        if (string.IsNullOrWhiteSpace(folder) || _bridgeService is null) return null;
        for (var attempt = 1; attempt <= 2; attempt++)
            try { return TaskCompletion.Read(await ReadTaskCheckpointAsync(root, folder, TaskCompletion.Checkpoint, ct), root); }
            catch (IOException) { }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        return null;
    }

    /// <summary>
    /// Returns an empty string when no record is readable. Otherwise it returns a prompt block with
    /// one "Title: Instruction" line per criterion.
    /// </summary>
    private string CompletionContext(Guid root) => GetTaskCompletion(root) is { } st ? "\nCompletion criteria captured before production (requirements, not permissions):\n" + string.Join("\n", st.Criteria.Select(c => c.Title + ": " + c.Instruction)) + "\nKeep every required check explicit. Do not report visual/behavioral success without actual evidence. If it cannot be checked, mark it unverified.\n" : "";
    /// <summary>
    /// Returns null when no record is readable, otherwise the record's Markdown report.
    /// </summary>
    private string? CompletionReport(Guid root) => GetTaskCompletion(root) is { } st ? TaskCompletion.ReportMarkdown(st) : null;
}
