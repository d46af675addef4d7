/*
 * Keeps a per-workspace schedule list file in step with open scheduled Task sessions, and also
 * handles the staged Node preview and Task validation correction records. Reads return both the
 * parsed index and its exact raw text, and each write compares the file with that earlier text,
 * re-reads what it wrote, and throws rather than overwrite a changed list. Registering, refreshing
 * and pruning all hold _scheduleIndexGate around the read-modify-write, and pruning also holds
 * _independentAdmission, taken first. Verification rechecks the Task journal, its fingerprint and
 * the list entry before a scheduled start. Staged Node settings and review decisions go through
 * board-owner checks, _lock and JavaScript interop calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.JSInterop;

using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Returns the parsed index together with the raw text it came from, so that a later write
        /// can prove nothing changed in between; the folder is re-checked after the reads because
        /// they are awaited.
        /// </summary>
        private async Task<(ScheduledTaskIndex Index, string? Raw)> ReadScheduleIndexAsync(string folder, CancellationToken ct)
        {
            await RequireScheduleFolderAsync(folder, ct);
            var items = await _bridgeService.ListDirectoryAsync(folder + "/.vellelin/guides", ct) ?? new();
            var entry = items.FirstOrDefault(e => e.Name.Equals("task-schedules-v1.json", StringComparison.OrdinalIgnoreCase));
            // An existing entry is refused when it is not a file or its size falls outside 2 to
            // 24,000 bytes; for example, a 30,000-byte list throws before any read is attempted.
            if (entry != null && (!entry.IsFile || entry.Size < 2 || entry.Size > 24_000))
                throw new IOException("The schedule index is invalid or too large. It was not replaced.");
            var path = folder + "/.vellelin/guides/task-schedules-v1.json";
            var raw = await _bridgeService.ReadFileAsync(path, ct);
            // A null read is accepted only when the file is absent; if the listing showed it or it
            // still exists, the unreadable file is reported instead of being treated as an empty
            // list.
            if (raw == null && (entry != null || await _bridgeService.FileExistsAsync(path, ct)))
                throw new IOException("The existing schedule index cannot be read. It was not replaced.");
            await RequireScheduleFolderAsync(folder, ct);
            return (ScheduledTaskPolicy.ReadIndex(raw, ProjectLaunchPolicy.WorkspaceToken(folder)), raw);
        }

        private async Task WriteScheduleIndexAsync(string folder, ScheduledTaskIndex index, string? previous, CancellationToken ct)
        {
            // The in-flight write counter goes up before any check and comes down in the finally
            // block, so it is balanced even when a step below throws.
            Interlocked.Increment(ref _scheduleWrites);
            try
            {
                EnsureScheduledAdmission();
                // The revision is bumped on the caller's index object before serialization, so it
                // stays incremented even if the write later fails.
                index.Revision++;
                var json = JsonSerializer.Serialize(index, ProductionSpacePolicy.Json);
                // Parsing the freshly serialized JSON with the same reader used for loading checks
                // the output by the load rules; if it throws, nothing reaches the disk.
                ScheduledTaskPolicy.ReadIndex(json, index.WorkspaceToken);
                await RequireScheduleFolderAsync(folder, ct);
                if (!await _bridgeService.CreateDirectoryAsync(folder + "/.vellelin/guides", ct)) throw new IOException("The schedule folder could not be created.");
                var path = folder + "/.vellelin/guides/task-schedules-v1.json";
                // The file must still hold exactly the text read earlier, or still be absent when
                // that text was null; any other content means another writer got there first.
                if (await _bridgeService.ReadFileAsync(path, ct) != previous) throw new IOException("The schedule list changed before saving. Reload it; nothing was overwritten.");
                await RequireScheduleFolderAsync(folder, ct);
                // Admission is checked again just before the write because the awaits above may
                // have let the state change.
                EnsureScheduledAdmission();
                if (!await _bridgeService.WriteFileAsync(path, json, ct) || await _bridgeService.ReadFileAsync(path, ct) != json)
                    throw new IOException("The schedule list could not be verified after saving. No automatic start was armed.");
            }
            finally { Interlocked.Decrement(ref _scheduleWrites); }
        }

        /// <summary>
        /// Adds one session to the list under the index gate and marks it armed only after the list
        /// write has succeeded and been read back.
        /// </summary>
        private async Task RegisterScheduledSessionAsync(IndependentTaskSession session, CancellationToken ct)
        {
            await _scheduleIndexGate.WaitAsync(ct);
            try
            {
                var folder = session.Workspace.TrimEnd('/', '\\');
                var (index, raw) = await ReadScheduleIndexAsync(folder, ct);
                // Before the duplicate and size checks, drops entries whose Task is loaded from
                // this folder, is cancelled or is claimed with a completed panel, has been saved,
                // is not blocked, and has finished; entries for Tasks that are not loaded stay.
                index.Items.RemoveAll(item => GetIndependentTask(item.RootId) is { } old
                    && old.Workspace.TrimEnd('/', '\\') == folder && ((old.Record.Schedule?.State == "cancelled"
                    || old.Record.Schedule?.State == "claimed" && old.Runtime.GetCanvasTaskPanelSnapshot(item.RootId)?.Status == MediaGenerationStatusCompleted)
                    && old.LastSaved != null && !old.ScheduleBlocked && old.Completion.IsCompleted));
                // The 32-entry limit is counted after pruning, so finished entries free their
                // slots first.
                if (index.Items.Any(i => i.RootId == session.Record.RootId) || index.Items.Count >= 32)
                    throw new IOException("The schedule list already contains this Task or is full. No duplicate was created.");
                var fingerprint = ScheduledTaskPolicy.Fingerprint(session.Record);
                index.Items.Add(new(session.Record.RootId, session.Record.ExecutionId, session.Record.OriginBoardId, fingerprint));
                await WriteScheduleIndexAsync(folder, index, raw, ct);
                // These session fields change only when the write above returned without throwing,
                // leaving a failed registration with no fingerprint.
                session.ScheduleFingerprint = fingerprint;
                session.ScheduleLastObserved = _scheduleClock.GetUtcNow();
                // Armed only when the due time is strictly later than now; a Task registered with
                // a past due time is listed but not armed.
                session.ScheduleArmed = session.Record.Schedule!.Grant.DueAt > session.ScheduleLastObserved;
                session.ScheduleBlocked = false;
            }
            finally { _scheduleIndexGate.Release(); }
        }

        /// <summary>
        /// Makes three checks before a scheduled start: the journal on disk equals the last saved
        /// text, both the disk record and the in-memory record match the stored fingerprint, and
        /// the list entry matches IDs and fingerprint.
        /// </summary>
        private async Task VerifyScheduledSessionAsync(IndependentTaskSession session, CancellationToken ct)
        {
            if (session.ScheduleBlocked || session.ScheduleFingerprint == null)
                throw new IOException("The schedule did not finish saving or was changed. Inspect its record; no automatic retry is allowed.");
            var folder = await RequireScheduleFolderAsync(session.Workspace, ct);
            // The journal folder name is the root ID in "N" format, 32 hex digits without hyphens.
            var raw = await _bridgeService.ReadFileAsync(folder + $"/.vellelin/tasks/{session.Record.RootId:N}/" + "independent-task.json", ct);
            if (raw != session.LastSaved || raw == null) throw new IOException("The scheduled Task record changed or is unreadable. No request was sent.");
            var record = IndependentTaskPolicy.Read(raw, session.Record.RootId, session.Record.ExecutionId, session.Record.OriginBoardId, folder);
            if (record.Schedule == null || ScheduledTaskPolicy.Fingerprint(record) != session.ScheduleFingerprint || ScheduledTaskPolicy.Fingerprint(session.Record) != session.ScheduleFingerprint)
                throw new IOException("The reviewed goal, time, models, memory or references changed. The schedule was not started.");
            var index = (await ReadScheduleIndexAsync(folder, ct)).Index;
            // SingleOrDefault throws if the list holds two entries for the same root ID.
            var entry = index.Items.SingleOrDefault(i => i.RootId == record.RootId);
            if (entry == null || entry.ExecutionId != record.ExecutionId || entry.OriginBoardId != record.OriginBoardId || entry.Fingerprint != session.ScheduleFingerprint)
                throw new IOException("This Task no longer matches its schedule-list entry. It was not started.");
        }

        /// <summary>
        /// Does nothing for the text runner, during a pending desktop exit, or without a bridge;
        /// otherwise each list entry either attaches to an already open session or is loaded from
        /// its journal as a new session.
        /// </summary>
        public async Task RefreshScheduledTasksAsync(CancellationToken ct = default)
        {
            if (_independentTextRunner || DesktopTaskExitPending || _bridgeService is null) return;
            var folder = await RequireScheduleFolderAsync(null, ct);
            await _scheduleIndexGate.WaitAsync(ct);
            try
            {
                var (index, _) = await ReadScheduleIndexAsync(folder, ct);
                foreach (var item in index.Items)
                {
                    ct.ThrowIfCancellationRequested();
                    EnsureScheduledAdmission();
                    if (GetIndependentTask(item.RootId) is { } open)
                    {
                        // An open session with the same root ID but another folder, execution ID
                        // or fingerprint stops the whole refresh rather than rearming the wrong
                        // record.
                        if (open.Workspace.TrimEnd('/', '\\') != folder || open.Record.ExecutionId != item.ExecutionId || (open.ScheduleFingerprint is { } existingFingerprint && existingFingerprint != item.Fingerprint))
                            throw new IOException("A scheduled Task ID conflicts with another loaded record. No schedule was rearmed.");
                        // An open session without a fingerprint is attached only when its own
                        // record yields the listed fingerprint; otherwise it is left as it is.
                        if (open.ScheduleFingerprint == null && open.Record.Schedule != null && ScheduledTaskPolicy.Fingerprint(open.Record) == item.Fingerprint)
                            AttachRestoredSchedule(open, item.Fingerprint);
                        continue;
                    }
                    // The open-record cap of 32 stops loading further entries; entries already
                    // loaded in this pass stay open.
                    if (IndependentTasks.Count >= 32) throw new InvalidOperationException("32 Task records are already open. Remaining schedules need review after reopening the app.");
                    var directory = folder + $"/.vellelin/tasks/{item.RootId:N}";
                    var entry = (await _bridgeService.ListDirectoryAsync(directory, ct) ?? new())
                        .FirstOrDefault(e => e.Name == "independent-task.json");
                    // The journal must be a file of 1 to 7,200,000 bytes when listed.
                    if (entry != null && (!entry.IsFile || entry.Size < 1 || entry.Size > 7_200_000))
                        throw new IOException("A scheduled Task journal is not a bounded text file.");
                    var raw = await _bridgeService.ReadFileAsync(directory + "/independent-task.json", ct);
                    var record = IndependentTaskPolicy.Read(raw, item.RootId, item.ExecutionId, item.OriginBoardId, folder);
                    if (record.Schedule == null || ScheduledTaskPolicy.Fingerprint(record) != item.Fingerprint)
                        throw new IOException("A saved schedule differs from the confirmed list. Nothing was repeated.");
                    await RequireScheduleFolderAsync(folder, ct);
                    EnsureScheduledAdmission();
                    var session = MakeIndependentSession(record, folder, raw);
                    // Interrupted tasks are recovered on clones, and each clone is then written
                    // back without an undo entry.
                    var nodes = session.Runtime.AllNodes.Select(n => n.Clone()).ToArray();
                    session.Runtime.RecoverInterruptedCanvasTasks(nodes);
                    foreach (var node in nodes) session.Runtime.ReplaceNodeSnapshotWithoutUndo(node, false, false, false);
                    AttachRestoredSchedule(session, item.Fingerprint);
                    // Added only if no session for this root appeared meanwhile; otherwise the
                    // newly built session is not kept.
                    lock (_lock)
                        if (!_independentTasks.ContainsKey(item.RootId))
                            _independentTasks.Add(item.RootId, session);
                }
                // The loaded folder is recorded and the notice cleared only when every entry was
                // processed without throwing.
                _scheduleLoadedFolder = folder;
                ScheduledTasksNotice = "";
                IndependentTasksChanged?.Invoke();
            }
            finally { _scheduleIndexGate.Release(); }
        }

        /// <summary>
        /// Arms only a "scheduled" record whose due time is still ahead; a passed "scheduled" time
        /// or an active "claimed" record gets a notice instead, and only a "claimed" record hands
        /// its ClaimId to the runtime.
        /// </summary>
        private void AttachRestoredSchedule(IndependentTaskSession session, string fingerprint)
        {
            var schedule = session.Record.Schedule!;
            session.ScheduleFingerprint = fingerprint;
            session.ScheduleLastObserved = _scheduleClock.GetUtcNow();
            session.ScheduleArmed = schedule.State == "scheduled" && schedule.Grant.DueAt > session.ScheduleLastObserved;
            if (schedule.State == "scheduled" && !session.ScheduleArmed)
                session.Notice = "The scheduled time passed while this Task was not being watched. Review before starting; no request was repeated.";
            else if (schedule.State == "claimed" && session.Record.Active)
                session.Notice = "The app stopped after this one-time start was claimed. Review the saved work and uncertain requests; it will not be started again automatically.";
            session.Runtime._scheduleClaimAuthorized = schedule.State == "claimed" ? schedule.ClaimId : Guid.Empty;
        }

        /// <summary>
        /// One watcher slot: returns false for an empty owner, in text runner mode, or when any
        /// owner already holds it, including the same one.
        /// </summary>
        public bool AcquireScheduledWatcher(Guid owner)
        {
            lock (_lock)
            {
                if (owner == Guid.Empty || _independentTextRunner || _scheduledWatcher != Guid.Empty) return false;
                _scheduledWatcher = owner; return true;
            }
        }

        public void ReleaseScheduledWatcher(Guid owner)
        {
            // Only the current owner clears the slot; a call from any other owner does nothing.
            lock (_lock) if (_scheduledWatcher == owner) _scheduledWatcher = Guid.Empty;
        }

        public void CancelScheduledStartReview(string? token)
        {
            if (token != null) lock (_scheduledNowApprovals) _scheduledNowApprovals.Remove(token);
        }

        /// <summary>
        /// Removes list entries for finished Tasks and returns how many; any journal whose
        /// fingerprint no longer matches aborts the whole pass with nothing removed.
        /// </summary>
        public async Task<int> RemoveFinishedSchedulesAsync(CancellationToken ct = default)
        {
            EnsureScheduledAdmission();
            // Admission is taken before the index gate, and both are released in reverse order.
            await _independentAdmission.WaitAsync(ct);
            try
            {
            var folder = await RequireScheduleFolderAsync(null, ct);
            await _scheduleIndexGate.WaitAsync(ct);
            try
            {
            var (index, raw) = await ReadScheduleIndexAsync(folder, ct);
            var remove = new HashSet<Guid>();
            foreach (var item in index.Items)
            {
                EnsureScheduledAdmission();
                var file = folder + $"/.vellelin/tasks/{item.RootId:N}/" + "independent-task.json";
                var entryRaw = await _bridgeService.ReadFileAsync(file, ct);
                var recovered = IndependentTaskPolicy.Read(entryRaw, item.RootId, item.ExecutionId, item.OriginBoardId, folder);
                if (recovered.Schedule == null || ScheduledTaskPolicy.Fingerprint(recovered) != item.Fingerprint)
                    throw new IOException("A saved schedule changed. No list entries were removed.");
                // An open Task is skipped unless it has finished, is not busy, and its saved text
                // equals the journal just read.
                if (GetIndependentTask(item.RootId) is { } open && !(open.Completion.IsCompleted && !open.Runtime.IsCanvasTaskBusy(item.RootId) && open.LastSaved == entryRaw)) continue;
                // Single throws if the root node is missing or appears more than once in the
                // journal.
                var root = recovered.Nodes.Single(n => n.Id == item.RootId);
                // Removed only when inactive and either cancelled, or claimed with a completed
                // root outcome.
                if (!recovered.Active && (recovered.Schedule.State == "cancelled" || recovered.Schedule.State == "claimed"
                    && CanvasTaskOutcomePolicy.State(root) == MediaGenerationStatusCompleted)) remove.Add(item.RootId);
            }
            // Returning early skips the write, so the revision is not bumped when nothing changed.
            if (remove.Count == 0) return 0;
            index.Items.RemoveAll(i => remove.Contains(i.RootId));
            await WriteScheduleIndexAsync(folder, index, raw, ct);
            return remove.Count;
            }
            finally { _scheduleIndexGate.Release(); }
            }
            finally { _independentAdmission.Release(); }
        }

        private void SignalTaskSchedule(Guid rootId)
        {
            lock (_lock)
                if (_taskScheduleSignals.TryGetValue(rootId, out var waiter)) waiter.TrySetResult(true);
        }

        /// <summary>
        /// Hands out the pending waiter, replacing a completed one, so a signal wakes only callers
        /// that asked before it; continuations run asynchronously and so not inside the signaller's
        /// lock.
        /// </summary>
        private Task TaskScheduleSignal(Guid rootId)
        {
            lock (_lock)
            {
                if (!_taskScheduleSignals.TryGetValue(rootId, out var waiter) || waiter.Task.IsCompleted)
                    _taskScheduleSignals[rootId] = waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
                return waiter.Task;
            }
        }
        private Task<bool> RunBoundedTaskJobAsync(Guid nodeId, CancellationToken ct) => RunTaskJobWithSlotsAsync(nodeId, ct);

        public event Action? TaskStagedNodeChanged;

        /// <summary>
        /// Enabled only when the root's metadata value is exactly "true"; a missing node reads as
        /// disabled.
        /// </summary>
        public bool IsTaskStagedNodeEnabled(Guid rootId) =>
            GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskStagedNodePreviewV1") == "true";

        /// <summary>
        /// A null reply and any interop exception both become a not-ready status, with different
        /// messages.
        /// </summary>
        public async Task<TaskStagedNodeStatus> GetTaskStagedNodeStatusAsync()
        {
            try
            {
                return await _jsRuntime.InvokeAsync<TaskStagedNodeStatus?>("velleLinDesktop.production.stagedNodeStatus")
                    ?? new(false, "Staged Node preview unavailable.");
            }
            catch
            {
                return new(false, "Staged Node preview is not enabled in this app.");
            }
        }

        /// <summary>
        /// Requires a settled board and an idle Task, checks preview readiness when enabling, then
        /// re-checks busy state because that check was awaited.
        /// </summary>
        public async Task SetTaskStagedNodeEnabledAsync(Guid rootId, bool enabled)
        {
            var board = CaptureBoardMutationOwner();
            if (!board.IsSettled || IsCanvasTaskBusy(rootId))
                throw new IOException("Stop this Task before changing its execution method.");
            if (enabled && !(await GetTaskStagedNodeStatusAsync()).Ready)
                throw new IOException("The staged preview is unavailable.");
            if (IsCanvasTaskBusy(rootId)) throw new IOException("Task started while settings were open.");
            // The mutation runs against the captured board owner; a false result means the Canvas
            // changed and nothing was applied.
            if (!TryExecuteBoardOwnerMutation(board, () =>
            {
                var independent = GetNodeClone(rootId) ?? throw new IOException("Task no longer exists.");
                // Independent, business production and business run Tasks are rejected.
                if (IsIndependentTask(rootId)
                    || CanvasBusinessProductionPolicy.Read(independent) != null
                    || CanvasBusinessPolicy.ReadRun(independent) != null)
                    throw new IOException("Use an ordinary local Task for this limited Node preview.");
                if (enabled) independent.Metadata["TaskStagedNodePreviewV1"] = "true";
                else independent.Metadata.Remove("TaskStagedNodePreviewV1");
                ReplaceNodeSnapshotWithoutUndo(independent, false, true, true);
            })) throw new IOException("The original Canvas changed.");
            // CancellationToken.None keeps the checkpoint from being cancelled once the metadata
            // change is made.
            await CheckpointProductionSpaceAsync(CancellationToken.None);
        }

        /// <summary>
        /// Returns reviews for this root on the current board only, copying Changes so callers do
        /// not hold the stored array.
        /// </summary>
        public TaskStagedNodePending[] GetTaskStagedNodeReviews(Guid rootId)
        {
            lock (_lock)
                return _stagedNodeDecisions.Values
                    .Where(d => d.View.RootId == rootId && d.BoardId == CurrentBoardId)
                    .Select(d => d.View with { Changes = d.View.Changes.ToArray() }).ToArray();
        }

        public void DecideTaskStagedNode(Guid stepId, string token, bool apply)
        {
            lock (_lock)
            {
                // The step, board and token must match and the review must not already be
                // applying.
                if (!_stagedNodeDecisions.TryGetValue(stepId, out var decision)
                    || decision.BoardId != CurrentBoardId || decision.View.Token != token || decision.View.Applying)
                    throw new IOException("This review belongs to an older Task or Canvas.");
                // Setting Applying before completing the choice makes a second decision for the
                // same step throw.
                decision.View = decision.View with { Applying = true };
                decision.Choice.TrySetResult(apply);
            }
            // The event is raised after the lock is released.
            TaskStagedNodeChanged?.Invoke();
        }

        private async Task DiscardStagedNodeAsync(string id)
        {
            // Interop errors are ignored, so discarding never throws to the caller.
            try { await _jsRuntime.InvokeVoidAsync("velleLinDesktop.production.discardStagedNode", id); } catch { }
        }

        /// <summary>
        /// Returns null for blank input; otherwise the record must fit the length cap, have five
        /// non-empty distinct IDs and three 64-character hashes, and pair "requested" with revision
        /// 1 or "applied" with revision 2.
        /// </summary>
        private static TaskValidationCorrectionState? ReadTaskValidationCorrection(string? json, Guid rootId)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            if (json.Length > ImagePromptContextMaxTotalChars) throw new IOException("The Task validation correction record is too large.");
            var state = JsonSerializer.Deserialize<TaskValidationCorrectionState>(json, ProductionSpacePolicy.Json);
            if (state is null || state.RootId != rootId || state.SourceId == Guid.Empty || state.FailedCheckId == Guid.Empty || state.OutputId == Guid.Empty
                || state.ReviseId == Guid.Empty || state.RecheckId == Guid.Empty || new[] { state.SourceId, state.FailedCheckId, state.OutputId, state.ReviseId, state.RecheckId }.Distinct().Count() != 5
                || state.GoalHash?.Length != 64 || state.SourceHash?.Length != 64 || state.FeedbackHash?.Length != 64
                || state.Status is not ("requested" or "applied")
                || (state.Status == "requested" && state.Revision != 1) || (state.Status == "applied" && state.Revision != 2))
                throw new IOException("The Task validation correction record is invalid.");
            return state;
        }
        /// <summary>
        /// True only for a revise-step node whose root record is applied and names this node as
        /// ReviseId; an invalid record gives false rather than throwing.
        /// </summary>
        private bool IsOwnedTextValidationCorrectionRevise(ZalvoTo.Core.Models.NodeModel? node)
        {
            if (node?.Metadata.GetValueOrDefault(TaskValidationCorrectionStepKey) != "revise") return false;
            var rootId = TaskRootFor(node);
            try
            {
                var state = ReadTaskValidationCorrection(GetNodeClone(rootId)?.Metadata.GetValueOrDefault(TaskValidationCorrectionKey), rootId);
                return state?.Status == "applied" && state.ReviseId == node.Id;
            }
            catch { return false; }
        }
        /// <summary>
        /// Matches the failed check, revise and recheck steps; the source and output IDs are not
        /// counted.
        /// </summary>
        private static bool IsRecordedContentCorrectionStep(TaskValidationCorrectionState? state, Guid stepId) =>
            state != null && (stepId == state.FailedCheckId || stepId == state.ReviseId || stepId == state.RecheckId);
    }
