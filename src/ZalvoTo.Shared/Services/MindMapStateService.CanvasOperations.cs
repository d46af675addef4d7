/*
 * Starts a reviewed Canvas operating cycle from a one-shot review ticket. It rechecks board
 * ownership, expiry and a state stamp before and after checking reused files over the bridge. It
 * then records a new program run in which reused results become cloned completed occurrences,
 * saves it with a rollback on failure, and advances the run after the runtime gate is released.
 * The remaining members validate view and history selections against the captured board id and
 * epoch, read completed non-reused occurrences, and clear a frozen review flag once a refreshed
 * item completes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Consumes the pending ticket whose review token matches. Every check, mutation and save runs
    /// while holding _taskBusinessProgramRuntimeGate. Only the final advance happens after the gate
    /// is released.
    /// </summary>
    public async Task<TaskBusinessProgramRun> StartCanvasBusinessOperationAsync(Guid token, CancellationToken ct = default)
    {
        EnsureDesktopTaskAdmission();
        await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
        CanvasOperationTicket ticket;
        TaskBusinessProgramRun created;
        try
        {
            // The field is read once, so every later check compares against the same ticket even
            // if the field is replaced meanwhile.
            CanvasOperationTicket? reviewed = _canvasOperationTicket;
            if (reviewed is null || reviewed.Review.Token != token)
                throw new InvalidOperationException("Review this operating cycle again.");
            ticket = reviewed;
            // The ticket is cleared as soon as the token matches, before the expiry and ownership
            // checks. It is one-shot: any failure after this point needs a fresh review.
            _canvasOperationTicket = null;
            if (ticket.Review.ExpiresAt < DateTimeOffset.UtcNow || !IsBoardMutationOwnerCurrent(ticket.Board))
                throw new InvalidOperationException("The Canvas or cycle review changed.");
            var (program, state, previous, current) = ReadCanvasOperationState(ticket.Review.ProposalId);
            // The previous run id and a stamp computed from program and state must both equal what
            // the review captured. Any intervening change to work or results rejects the start.
            if (previous.Id != ticket.Review.PreviousRunId || CanvasOperationStamp(program, state) != ticket.Stamp)
                throw new InvalidOperationException("Work or results changed after review. Review the cycle again.");
            // File verification awaits bridge I/O while the gate is held. Because ownership,
            // expiry or state can change during that await, the same checks are repeated and the
            // state is re-read afterwards.
            await VerifyCanvasOperationReuseFilesAsync(program, state, previous,
                ticket.Review.Items.Where(i => i.Reused).Select(i => i.Id),
                ticket.Board, ct);
            ct.ThrowIfCancellationRequested();
            if (!IsBoardMutationOwnerCurrent(ticket.Board) || ticket.Review.ExpiresAt < DateTimeOffset.UtcNow)
                throw new InvalidOperationException("The Canvas or review changed while checking reusable files.");
            (program, state, previous, current) = ReadCanvasOperationState(ticket.Review.ProposalId);
            if (previous.Id != ticket.Review.PreviousRunId || CanvasOperationStamp(program, state) != ticket.Stamp)
                throw new InvalidOperationException("The business changed while checking reusable files.");
            // Serialized before any mutation, so the catch block below can restore the runtime
            // exactly as it was.
            var before = TaskBusinessProgramRuntimePolicy.Serialize(state, program);
            // The lifecycle rules of items that will be refreshed are frozen into the run.
            // CompleteCanvasOperationRefresh later compares each node's current rule against its
            // frozen copy.
            var lifecycles = ticket.Review.Items.Where(i => !i.Reused)
                .Select(i => new CanvasOperationRuleSnapshot(i.Id, ReadCanvasWorkLifecycle(i.Id))).ToArray();
            created = new TaskBusinessProgramRun
            {
                Id = Guid.NewGuid(),
                ProgramRevision = program.Revision,
                DefinitionJson = TaskBusinessProgramPolicy.Serialize(program),
                Input = ticket.Input,
                MaxRequests = Math.Min(ticket.Review.RequestLimit, current.Remaining),
                StartedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow,
                CanvasOperation = new CanvasOperationRun(previous.Id,
                    ticket.Review.Items.Where(i => !i.Reused).Select(i => i.Id).ToArray())
                { Rules = lifecycles },
                Blocks = program.Blocks.Select(b => new TaskBusinessProgramRunBlockState { BlockId = b.Id }).ToList()
            };
            // Each reused item gets a clone of its old occurrence with a new id, the next sequence
            // and the "reused-result" trigger pointing at the old id. Its block is marked
            // completed with the old result. Single throws if a reused id has no block in the
            // program.
            foreach (var row in ticket.Review.Items.Where(i => i.Reused))
            {
                var old = RequireCanvasOperationResult(program, state, previous, row.Id);
                var execution = TaskBusinessProgramRuntimePolicy.Clone(old);
                execution.Id = Guid.NewGuid();
                execution.ProgramRunId = created.Id;
                execution.Sequence = TaskBusinessProgramRuntimePolicy.NextSequence(state, row.Id);
                execution.Trigger = "reused-result";
                execution.TriggerId = old.Id.ToString("D");
                execution.Handoff = null;
                execution.Input = "Reused unchanged preparation; no tools or AI were run.";
                execution.StartedAt = created.StartedAt;
                execution.FinishedAt = created.StartedAt;
                state.Occurrences.Add(execution);
                var blockState = created.Blocks.Single(b => b.BlockId == row.Id);
                blockState.Status = MediaGenerationStatusCompleted;
                blockState.Result = execution.Result;
                blockState.OccurrenceIds.Add(execution.Id);
            }
            state.Runs.Add(created);
            TouchTaskBusinessProgramRuntime(state, program);
            // This is the last ownership check before anything is written. Once state is
            // persisted, the catch block below handles failures.
            if (!IsBoardMutationOwnerCurrent(ticket.Board))
                throw new OperationCanceledException("The Canvas changed.");
            try
            {
                await SaveTaskBusinessProgramRuntimeAsync(program, state, ct);
                await PersistTaskBusinessProgramAsync(program.RootId, ticket.Board, ct);
            }
            catch
            {
                // The rollback runs only if the board is still owned. It uses
                // CancellationToken.None so that a cancelled ct cannot abandon the restore, and
                // the original exception is rethrown either way.
                if (IsBoardMutationOwnerCurrent(ticket.Board))
                    await SaveTaskBusinessProgramRuntimeAsync(program,
                        TaskBusinessProgramRuntimePolicy.Read(before, program), CancellationToken.None);
                throw;
            }
        }
        finally { _taskBusinessProgramRuntimeGate.Release(); }
        // Ownership is checked again because the gate is no longer held when the run is advanced.
        if (!IsBoardMutationOwnerCurrent(ticket.Board))
            throw new OperationCanceledException("The Canvas changed before cycle execution.");
        return await AdvanceTaskBusinessProgramRunAsync(ticket.Review.ProposalId, created.Id, ct);
    }

    /// <summary>
    /// Confirms that every file produced by the reused results still matches its recorded size and
    /// SHA-256 in the bridge workspace. It also confirms that each bound code project folder can
    /// still be listed. Files are de-duplicated by root and path before checking.
    /// </summary>
    private async Task VerifyCanvasOperationReuseFilesAsync(
        TaskBusinessProgram program, TaskBusinessProgramRuntime state, TaskBusinessProgramRun previous,
        IEnumerable<Guid> reusedIds, BoardMutationOwner owner, CancellationToken ct)
    {
        var ids = reusedIds.ToArray();
        var files = ids.SelectMany(id => GetTaskProducedFiles(RequireCanvasOperationResult(program, state, previous, id).TaskRootId))
            .DistinctBy(f => (f.RootId, f.Path)).ToArray();
        var projects = ids.Select(GetCanvasTaskCodeProject).OfType<CanvasCodeProjectBinding>().DistinctBy(p => p.Id).ToArray();
        if (files.Length == 0 && projects.Length == 0) return;
        // Limits: at most DeltaSaveMaxChangedNodes files, each between 0 and 20,000,000 bytes, and
        // 40,000,000 bytes in total. For example, three 15,000,000-byte files pass the per-file
        // limit, but their 45,000,000-byte total throws.
        if (files.Length > DeltaSaveMaxChangedNodes || files.Any(f => f.Bytes is < 0 or > 20_000_000)
            || files.Sum(f => f.Bytes) > 40_000_000)
            throw new InvalidOperationException("The reusable file set is too large for one bounded check. Review or narrow the preparation first.");
        // Without a bridge, reuse fails with an IOException instead of skipping the check.
        var bridge = _bridgeService ?? throw new IOException("The original files cannot be verified without their file connection.");
        // Trailing separators are trimmed so that joining with "/" yields a single separator.
        var workspace = (await bridge.GetWorkspaceAsync(ct))?.RootPath.TrimEnd('/', '\\');
        if (string.IsNullOrWhiteSpace(workspace)) throw new IOException("The original file workspace is unavailable.");
        // Listing a directory proves the connection and folder but not the
        // unchanging code contents stored under the cycle's project line.
        // Reuse is a local, non-mutating optimization: an unavailable or
        // moved project folder must refresh with evidence, never borrow a
        // previous completed marker.
        foreach (var project in projects)
        {
            // Ownership is checked before each bridge call, so a board change stops the loop
            // between awaits.
            if (!IsBoardMutationOwnerCurrent(owner)) throw new OperationCanceledException("The Canvas changed.");
            if (await bridge.ListDirectoryAsync($"{workspace}/{project.RelativePath}", ct) is null)
                throw new IOException("The prepared code folder is unavailable. Review it before reuse.");
        }
        foreach (var file in files)
        {
            if (!IsBoardMutationOwnerCurrent(owner)) throw new OperationCanceledException("The Canvas changed.");
            if (!TaskProducedFiles.SafePath(file.Path, file.RootId)) throw new IOException("Unsafe reusable file reference.");
            var directory = file.Path[..file.Path.LastIndexOf('/')];
            var name = file.Path[(file.Path.LastIndexOf('/') + 1)..];
            var listed = await bridge.ListDirectoryAsync($"{workspace}/{directory}", ct);
            // A missing file leaves measuredSize null, which never equals the recorded size. The
            // listed size is compared before reading any bytes, so a file with the wrong size is
            // rejected without downloading it.
            var measuredSize = listed?.SingleOrDefault(e => e.Name == name && e.IsFile)?.Size;
            if (measuredSize != file.Bytes) throw new IOException($"A reusable file was removed or changed: {name}");
            var bytes = await bridge.ReadFileBytesAsync($"{workspace}/{file.Path}", ct);
            // Even when the size matches, the content must hash to the recorded Sha256.
            if (bytes is null || bytes.Length != file.Bytes || CanvasImageBatchPolicy.Hash(bytes) != file.Sha256)
                throw new IOException($"A reusable file differs from its recorded version: {name}");
        }
        // Ownership is checked once more because the final read was awaited.
        if (!IsBoardMutationOwnerCurrent(owner)) throw new OperationCanceledException("The Canvas changed.");
    }

    /// <summary>
    /// Returns the board id, epoch and proposal only when the board is settled and the proposal is
    /// a Canvas business work program. Otherwise it returns null.
    /// </summary>
    public CanvasBusinessControlsSelection? CaptureCanvasOperationView(Guid proposalId)
    {
        var board = CaptureBoardMutationOwner();
        return board.IsSettled && IsCanvasBusinessWorkProgram(proposalId)
            ? new(board.BoardId!.Value.ToString("D"), board.Epoch, proposalId) : null;
    }

    /// <summary>
    /// A captured view stays current only while the board is settled, has the same id and epoch, is
    /// still owned, and the plan is still a work program.
    /// </summary>
    public bool IsCanvasOperationViewCurrent(CanvasBusinessControlsSelection selection)
    {
        if (selection is null) return false;
        var board = CaptureBoardMutationOwner();
        return board.IsSettled && board.BoardId?.ToString("D") == selection.BoardId
            && board.Epoch == selection.Epoch && IsCanvasBusinessWorkProgram(selection.PlanId)
            && IsBoardMutationOwnerCurrent(board);
    }

    /// <summary>
    /// The review is cleared only on a matching token, so cancelling an old review never drops a
    /// newer one.
    /// </summary>
    public void CancelCanvasBusinessOperationReview(Guid token)
    {
        if (_canvasOperationTicket?.Review.Token == token) _canvasOperationTicket = null;
    }
    /// <summary>
    /// Applies the same token, expiry, ownership, previous-run and stamp checks as the start, but
    /// returns false instead of throwing.
    /// </summary>
    public bool IsCanvasBusinessOperationReviewCurrent(Guid token)
    {
        var ticket = _canvasOperationTicket;
        if (ticket?.Review.Token != token || ticket.Review.ExpiresAt < DateTimeOffset.UtcNow
            || !IsBoardMutationOwnerCurrent(ticket.Board)) return false;
        // The tuple items are the program, the runtime state and the previous run, in that order.
        try { var f = ReadCanvasOperationState(ticket.Review.ProposalId); return f.Item3.Id == ticket.Review.PreviousRunId && CanvasOperationStamp(f.Item1, f.Item2) == ticket.Stamp; }
        catch (Exception e) when (e is InvalidOperationException or JsonException) { return false; }
    }
    /// <summary>
    /// A node with no requested alias counts as executed. With an alias, the resolved task must
    /// equal the alias task, both ids must be non-empty, and the task node's occurrence metadata
    /// must equal the receipt id.
    /// </summary>
    public bool HasCanvasOperationExecution(Guid id)
    {
        if (GetNodeClone(id) is null) return false;
        try
        {
            var (_, requested) = ReadCanvasOperationAlias(id);
            return requested is null || (ResolveCanvasOperationTask(id) == requested.TaskId
                && requested.TaskId != Guid.Empty && requested.ReceiptId != Guid.Empty
                && GetNodeClone(requested.TaskId)?.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceId")
                    == requested.ReceiptId.ToString("D"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException) { return false; }
    }
    /// <summary>
    /// Without an alias, the work id is its own only execution. With one, every executed node must
    /// still carry this program root and block id in its metadata. Otherwise the method throws.
    /// </summary>
    public Guid[] ReadCanvasOperationExecutionIds(Guid workId)
    {
        var (program, requested) = ReadCanvasOperationAlias(workId);
        if (requested is null) return [workId];
        // The nodes are read under _lock, so all executed ids are checked against one consistent
        // set of nodes.
        lock (_lock)
        {
            // A requested alias is durable proof only while its exact
            // result still refers back to that original cycle item.
            foreach (var id in requested.ExecutedIds)
            {
                var node = GetNodeLocked(id);
                if (node?.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceProgramRoot") != program.ToString("D")
                    || node.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceBlockId") != workId.ToString("D"))
                    throw new InvalidOperationException("An operating-cycle usage record lost its original work identity.");
            }
        }
        // Returns a new array, so callers cannot modify the alias's list.
        return requested.ExecutedIds.ToArray();
    }
    /// <summary>
    /// Returns an empty array if the board is unsettled, or if ownership changed while reading.
    /// Throws if workId is not a block of this business. Only completed "work" occurrences with a
    /// result hash and a task root, and not triggered by "reused-result", are listed, newest
    /// sequence first.
    /// </summary>
    public CanvasOperationHistoryEntry[] ReadCanvasOperationHistory(Guid proposalId, Guid workId)
    {
        var board = CaptureBoardMutationOwner();
        if (!board.IsSettled) return [];
        var (program, _) = ReadCanvasBusinessResultGroup(proposalId);
        if (program.Blocks.All(b => b.Id != workId)) throw new InvalidOperationException("Choose a work item in this business.");
        var result = GetTaskBusinessProgramRuntime(proposalId)?.Occurrences
            .Where(o => o.BlockId == workId && o.Kind == "work" && o.Trigger != "reused-result"
                && o.Status == MediaGenerationStatusCompleted && o.ResultSha256 != null && o.TaskRootId != Guid.Empty)
            .OrderByDescending(o => o.Sequence).Select(o => new CanvasOperationHistoryEntry(
                o.Id, o.Sequence, o.Status, o.Trigger == CanvasBusinessOperationsPolicy.ReuseTrigger, o.TaskRootId, o.FinishedAt ?? o.StartedAt)).ToArray() ?? [];
        return IsBoardMutationOwnerCurrent(board) ? result : [];
    }
    /// <summary>
    /// Maps a result node back to its block. The occurrence named in the node's metadata must be a
    /// completed non-reused work occurrence for this node, in a known run and block. The node's
    /// program root, program id and block metadata must match. The hash of AutomationLastOutput, or
    /// of an empty string if absent, must equal ResultSha256.
    /// </summary>
    private Guid RequireCanvasResultWorkId(ZalvoTo.Core.Models.NodeModel node, TaskBusinessProgram program)
    {
        var occurrenceId = node.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceId");
        var state = GetTaskBusinessProgramRuntime(program.RootId);
        var occurrence = state?.Occurrences.SingleOrDefault(o =>
            o.Id.ToString("D") == occurrenceId && o.TaskRootId == node.Id
            && o.Kind == "work" && o.Trigger != "reused-result");
        if (occurrence?.Status != MediaGenerationStatusCompleted || occurrence.ResultSha256 is null
            || occurrence.ProgramRunId == Guid.Empty || state!.Runs.All(r => r.Id != occurrence.ProgramRunId)
            || program.Blocks.All(b => b.Id != occurrence.BlockId)
            || node.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceProgramRoot") != program.RootId.ToString("D")
            || node.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceProgramId") != program.ProgramId.ToString("D")
            || node.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceBlockId") != occurrence.BlockId.ToString("D")
            || occurrence.ResultSha256 != CanvasImageBatchPolicy.Hash(node.Metadata.GetValueOrDefault("AutomationLastOutput") ?? ""))
            throw new InvalidOperationException("The result does not match its original completed business occurrence.");
        return occurrence.BlockId;
    }
    public event Action? CanvasOperationViewChanged;
    /// <summary>
    /// Raised by OpenCanvasOperationHistory with a selection that has just been validated.
    /// </summary>
    public event Action<CanvasOperationHistorySelection>? CanvasOperationHistoryOpened;
    /// <summary>
    /// A selection is current only if its view is current, its execution id is non-empty, and the
    /// present history still lists that occurrence with the same execution id.
    /// </summary>
    public bool IsCanvasOperationHistoryCurrent(CanvasOperationHistorySelection selection)
    {
        if (!IsCanvasOperationViewCurrent(selection.View) || selection.ExecutionId == Guid.Empty) return false;
        try { return ReadCanvasOperationHistory(selection.View.PlanId, selection.WorkId).Any(o => o.Id == selection.OccurrenceId && o.ExecutionId == selection.ExecutionId); }
        catch (Exception e) when (e is InvalidOperationException or JsonException) { return false; }
    }
    /// <summary>
    /// Finds the entry, builds the selection and validates it again before raising the event. Any
    /// failed step returns false without raising it.
    /// </summary>
    public bool OpenCanvasOperationHistory(CanvasBusinessControlsSelection view, Guid workId, Guid occurrenceId)
    {
        if (!IsCanvasOperationViewCurrent(view)) return false;
        var entry = ReadCanvasOperationHistory(view.PlanId, workId).SingleOrDefault(o => o.Id == occurrenceId);
        if (entry is null || entry.ExecutionId == Guid.Empty) return false;
        var selection = new CanvasOperationHistorySelection(view, workId, occurrenceId, entry.ExecutionId);
        if (!IsCanvasOperationHistoryCurrent(selection)) return false;
        CanvasOperationHistoryOpened?.Invoke(selection);
        return true;
    }

    /// <summary>
    /// After a refreshed item's occurrence completes in this run, clears NeedsReview on the node's
    /// lifecycle rule and increments its revision, for example from 3 to 4. This happens only if
    /// the rule frozen at start needed review.
    /// </summary>
    private void CompleteCanvasOperationRefresh(Guid proposalId, Guid runId, Guid blockId,
        TaskBusinessProgramOccurrence occurrence, BoardMutationOwner board)
    {
        if (occurrence.Status != MediaGenerationStatusCompleted || occurrence.ResultSha256 is null
            || occurrence.ProgramRunId != runId || occurrence.BlockId != blockId || occurrence.TaskRootId == Guid.Empty
            || !IsBoardMutationOwnerCurrent(board)) return;
        var frozen = GetRequiredProgramRun(proposalId, runId).CanvasOperation?.Rules?
            .SingleOrDefault(r => r.WorkId == blockId);
        if (frozen?.Rule.NeedsReview != true) return;
        TryExecuteBoardOwnerMutation(board, () =>
        {
            var current = GetNodeClone(blockId);
            // The node's current rule must still equal the frozen one, so edits made during the
            // run are not overwritten.
            if (current is null || CanvasBusinessOperationsPolicy.Read(current) != frozen.Rule) return;
            current.Metadata["CanvasWorkLifecycleV1"] = CanvasBusinessOperationsPolicy.Write(frozen.Rule with
            { Revision = checked(frozen.Rule.Revision + 1), NeedsReview = false });
            ReplaceNodeSnapshotWithoutUndo(current, false, true, true);
        });
    }
}
