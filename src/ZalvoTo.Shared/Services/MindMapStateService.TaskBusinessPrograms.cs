/*
 * Runs the three kinds of business program occurrence (Work, Repeat and event wait) and keeps
 * their history in a runtime record stored on the program's root Task node. Every change to that
 * record goes through _taskBusinessProgramRuntimeGate: the runtime is read with
 * ReadOrCreateTaskBusinessProgramRuntime, changed, touched, saved and only then released, and
 * FlushTaskBusinessProgramAsync is called after the gate is released.
 * ReserveTaskBusinessProgramOccurrenceAsync is the single entry for new occurrences, and
 * UpdateTaskBusinessProgramOccurrenceAsync or TryFinishTaskBusinessProgramOccurrenceAsync later
 * write the outcome. A Work occurrence becomes a new Canvas Task that is run and summarized. A
 * Repeat runs its Work children in dependency waves through the Work path.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    /// <summary>Runs one saved Work block by instantiating its frozen contract as an ordinary owned Canvas Task.</summary>
    public async Task<TaskBusinessProgramOccurrence> RunTaskBusinessProgramWorkOccurrenceAsync(
        Guid programRootId, int expectedProgramRevision, Guid blockId, string? input = null,
        Guid parentOccurrenceId = default, string trigger = "manual", string triggerId = "", CancellationToken ct = default)
    {
        // The admission check runs before anything is reserved, so a rejection here leaves no
        // occurrence in the history.
        EnsureDesktopTaskAdmission();
        // The captured owner is checked again inside the try, after the awaits that follow. If the
        // Canvas changed in the meantime, the occurrence ends as cancelled through the
        // OperationCanceledException handler.
        var board = CaptureBoardMutationOwner();
        // This check comes before reservation, so a linked Canvas business program is turned away
        // without adding an occurrence record.
        if (IsCanvasBusinessWorkProgram(programRootId))
        {
            throw new InvalidOperationException(
                "Start the linked Canvas business run so its dependencies and original Task ownership are preserved.");
        }
        // Reservation checks the revision, requires a "work" block, checks any parent and the
        // history limits, then saves the new occurrence. It sits outside the try, so if it throws
        // there is nothing to mark as finished.
        var (program, block, occurrence) = await ReserveTaskBusinessProgramOccurrenceAsync(
            programRootId, expectedProgramRevision, blockId, "work",
            input, parentOccurrenceId, trigger, triggerId, ct);
        await FlushTaskBusinessProgramAsync(programRootId, ct);
        // Stays Guid.Empty until node creation succeeds; the error text later embeds the created
        // id.
        Guid occurrenceRootId = Guid.Empty;
        try
        {
            // A cancellation raised here is caught below, and the reserved occurrence is stored as
            // cancelled before the exception is rethrown.
            ct.ThrowIfCancellationRequested();
            if (!IsBoardMutationOwnerCurrent(board))
                throw new OperationCanceledException("The Canvas changed before the business occurrence could start.", ct);
            // An empty id counts as a failed creation. It reaches the general catch, which stores
            // the occurrence as failed.
            occurrenceRootId = await AddBusinessAutomationNodeWithIdAsync("ai-task");
            if (occurrenceRootId == Guid.Empty)
                throw new InvalidOperationException("The business occurrence Task could not be created.");
            var occurrenceRoot = GetNodeClone(occurrenceRootId)
                ?? throw new InvalidOperationException("The business occurrence Task disappeared before execution.");
            // The prompt joins block title and sequence, e.g. title "Invoice" with sequence 3
            // gives "Invoice · #3".
            occurrenceRoot.Prompt = $"{block.Title} · #{occurrence.Sequence}";
            occurrenceRoot.Response = BuildTaskBusinessProgramWorkObjective(program, occurrence);
            occurrenceRoot.IsLoading = false;
            occurrenceRoot.UpdatedAt = DateTime.UtcNow;
            // Metadata is created with case-insensitive keys if it was null, so the writes below
            // cannot fail on a missing dictionary.
            occurrenceRoot.Metadata ??= new(StringComparer.OrdinalIgnoreCase);
            // These keys link the Task back to its program root, program, occurrence, block and
            // sequence. Guids use the hyphenated "D" form and the sequence uses invariant culture,
            // so the text does not depend on locale.
            occurrenceRoot.Metadata["TaskBusinessProgramOccurrenceV1"] = "true";
            occurrenceRoot.Metadata["TaskBusinessProgramOccurrenceProgramRoot"] = programRootId.ToString("D");
            occurrenceRoot.Metadata["TaskBusinessProgramOccurrenceProgramId"] = program.ProgramId.ToString("D");
            occurrenceRoot.Metadata["TaskBusinessProgramOccurrenceId"] = occurrence.Id.ToString("D");
            occurrenceRoot.Metadata["TaskBusinessProgramOccurrenceBlockId"] = block.Id.ToString("D");
            occurrenceRoot.Metadata["TaskBusinessProgramOccurrenceSequence"] = occurrence.Sequence.ToString(CultureInfo.InvariantCulture);
            // The same objective text is written under three keys read by the Canvas automation
            // side.
            occurrenceRoot.Metadata["AutomationInstruction"] = occurrenceRoot.Response;
            occurrenceRoot.Metadata["CanvasTaskUserRequest"] = occurrenceRoot.Response;
            occurrenceRoot.Metadata["AutomationNodeDescription"] = occurrenceRoot.Response;
            occurrenceRoot.Metadata["AutomationNodeRole"] = "root";
            // The edited fields take effect only once this snapshot replacement writes the node
            // back.
            ReplaceNodeSnapshotWithoutUndo(occurrenceRoot, true, true);
            SelectNode(programRootId, false);
            // TaskRootId is saved before the Task runs, so even a run that is cancelled or fails
            // leaves the occurrence pointing at its Canvas Task.
            occurrence = await UpdateTaskBusinessProgramOccurrenceAsync(programRootId, occurrence.Id, current =>
            {
                current.TaskRootId = occurrenceRootId;
                return current;
            }, ct);
            // The objective is copied to a local so the run delegate does not read occurrenceRoot
            // later.
            var objective = occurrenceRoot.Response;
            // The run is wrapped in RunOwnedCanvasTaskAsync, which passes its own runtimeCt to the
            // configure-and-run call. The call gets no extra node ids (an empty Guid array).
            var launch = await RunOwnedCanvasTaskAsync<CanvasTaskLaunchResult>(
                occurrenceRootId,
                ct,
                runtimeCt => ConfigureAndRunCanvasTaskAsync(occurrenceRootId, objective, Array.Empty<Guid>(), runtimeCt, false, false, false));
            var snapshot = GetCanvasTaskPanelSnapshot(occurrenceRootId);
            // Panel statuses "completed", "partial" and "cancelled" pass through unchanged. Any
            // other status, or a null snapshot, becomes "failed" only when the launch reports at
            // least one failed node; otherwise it becomes "partial". For example, "running" with
            // zero failed nodes gives "partial".
            var finalStatus = snapshot?.Status switch
            {
                "completed" => "completed",
                "partial" => "partial",
                "cancelled" => "cancelled",
                _ => launch?.FailedNodeCount > 0
                    ? "failed"
                    : "partial"
            };
            var rootAfter = GetNodeClone(occurrenceRootId);
            // If the node is gone, rootError is null and the error text falls back to the panel
            // label or the fixed message.
            var rootError = rootAfter?.Metadata.GetValueOrDefault("AutomationLastRunError");
            // The outcome is written with CancellationToken.None, so it is stored even if ct is
            // cancelled after the run has returned.
            occurrence = await UpdateTaskBusinessProgramOccurrenceAsync(programRootId, occurrence.Id, current =>
            {
                current.Status = finalStatus;
                // Example: 3 completed, 5 generated and 1 failed gives "3 of 5 steps completed. 1
                // node failed." The root error is clipped to 2000 characters before the whole text
                // is clipped to 12000.
                current.Result = TaskBusinessProgramRuntimePolicy.Clip(
                    $"{launch?.CompletedNodeCount ?? 0} of {launch?.GeneratedNodeCount ?? 0} steps completed."
                    + (launch?.CancelledNodeCount > 0 ? $" {launch.CancelledNodeCount} step(s) stopped before completion." : "")
                    + (launch?.FailedNodeCount > 0 ? $" {launch.FailedNodeCount} node failed." : "")
                    + (rootError is { Length: > 0 } ? $" Root failure: {TaskBusinessProgramRuntimePolicy.Clip(rootError, 2000)}" : ""), 12000);
                // The error is empty only for a completed run. Otherwise it uses the panel label,
                // then the root error, then the fixed message, followed by the Task id, clipped to
                // 2000.
                current.Error = (snapshot?.Status == "completed" || finalStatus == "completed")
                    ? ""
                    : TaskBusinessProgramRuntimePolicy.Clip($"{snapshot?.StatusLabel ?? rootError ?? "The linked Canvas Task did not complete successfully."} "
                      + $"Canvas Task {occurrenceRootId:D}", 2000);
                current.FinishedAt = DateTimeOffset.UtcNow;
                return current;
            }, CancellationToken.None);
            await FlushTaskBusinessProgramAsync(programRootId, CancellationToken.None);
            return occurrence;
        }
        catch (OperationCanceledException)
        {
            // TryFinish swallows its own failures, so the rethrow below always carries the
            // original cancellation.
            await TryFinishTaskBusinessProgramOccurrenceAsync(programRootId, occurrence.Id,
                "cancelled", "",
                "The business occurrence was stopped before completion.", CancellationToken.None);
            throw;
        }
        catch (Exception exception)
        {
            // The exception message, clipped to 2000 characters, becomes the stored error before
            // the exception is rethrown unchanged.
            await TryFinishTaskBusinessProgramOccurrenceAsync(programRootId, occurrence.Id,
                "failed", "",
                TaskBusinessProgramRuntimePolicy.Clip(exception.Message, 2000), CancellationToken.None);
            throw;
        }
    }

    /// <summary>Executes a Repeat as one owned parent occurrence with real child Work occurrences.</summary>
    public async Task<TaskBusinessProgramOccurrence> RunTaskBusinessProgramRepeatOccurrenceAsync(
        Guid programRootId, int expectedProgramRevision, Guid repeatBlockId,
        string? input = null, CancellationToken ct = default)
    {
        // The parent occurrence is reserved with no parent of its own and trigger "repeat". The
        // saved MaxOccurrences limit is enforced during this reservation.
        var (program, repeatBlock, parent) = await ReserveTaskBusinessProgramOccurrenceAsync(
            programRootId, expectedProgramRevision, repeatBlockId,
            "repeat", input, Guid.Empty, "repeat", "", ct);
        await FlushTaskBusinessProgramAsync(programRootId, ct);
        // Only direct children of the Repeat block are run; deeper descendants are not included.
        var children = program.Blocks.Where(block => block.ParentId == repeatBlock.Id).ToArray();
        // The parent is already saved, so it is marked failed before throwing and the history
        // records why nothing ran.
        if (children.Length == 0)
        {
            await TryFinishTaskBusinessProgramOccurrenceAsync(programRootId, parent.Id,
                "failed", "",
                "The repeat block has no work inside it.", CancellationToken.None);
            throw new InvalidOperationException("Add at least one Work block inside this Repeat.");
        }
        // A single non-work child rejects the whole Repeat before any child starts.
        if (children.Any(block => block.Kind != "work"))
        {
            await TryFinishTaskBusinessProgramOccurrenceAsync(programRootId, parent.Id,
                "failed", "",
                "This repeat contains a control block that needs the Program state machine.", CancellationToken.None);
            throw new InvalidOperationException("Automatic Repeat currently runs Work children only. Decision and Event wait remain explicit Program controls.");
        }
        // Predecessor sets come only from "flow" edges with both ends inside this Repeat. For
        // example, edges A→B and B→C give parents[B]={A} and parents[C]={B}, while A has none.
        var childIds = children.Select(block => block.Id).ToHashSet();
        var parents = childIds.ToDictionary(id => id, _ => new HashSet<Guid>());
        foreach (var edge in program.Edges.Where(edge => edge.Kind == "flow" && childIds.Contains(edge.FromId) && childIds.Contains(edge.ToId)))
            parents[edge.ToId].Add(edge.FromId);
        // status tracks each child's last outcome, and pending holds children not yet started.
        var status = childIds.ToDictionary(id => id, _ => "pending");
        var pending = childIds.ToHashSet();
        var errors = new List<string>();
        try
        {
            // Each pass starts every child whose predecessors have all completed and runs them
            // concurrently. With A→B and an independent C, the first wave runs A and C, and B runs
            // next only if A completed. A "partial" A leaves B pending until the loop stops.
            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var ready = pending.Where(id => parents[id].All(parentId => status[parentId] == "completed")).ToArray();
                if (ready.Length == 0) break; // remaining children depend on failed/skipped predecessors
                // Ready children leave pending before they start, so a later pass cannot pick them
                // again.
                foreach (var childId in ready) pending.Remove(childId);
                await Task.WhenAll(ready.Select(async childId =>
                {
                    try
                    {
                        // Every child is reserved against the revision read when the parent was
                        // reserved, so a program edit during the Repeat makes later child
                        // reservations throw, and those children are counted as failed. Each child
                        // records the parent id as both its parent and its trigger id.
                        var childOccurrence = await RunTaskBusinessProgramWorkOccurrenceAsync(
                            programRootId, program.Revision, childId, input, parent.Id, "repeat", parent.Id.ToString("D"), ct);
                        status[childId] = childOccurrence.Status;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is not counted as a child failure. It escapes Task.WhenAll
                        // to the outer handler, which marks the parent cancelled.
                        throw;
                    }
                    catch (Exception exception)
                    {
                        // A child that throws is counted as failed; its message, clipped to 500
                        // characters, is collected under a lock because children run concurrently.
                        status[childId] = "failed";
                        lock (errors)
                            errors.Add(TaskBusinessProgramRuntimePolicy.Clip(exception.Message, 500));
                    }
                }));
            }
            // Child occurrences are found again in the saved history by ParentOccurrenceId and
            // sorted by start time to build the parent's child list.
            var runtime = GetTaskBusinessProgramRuntime(programRootId)
                ?? throw new InvalidOperationException("The repeat occurrence history disappeared.");
            var childOccurrences = runtime.Occurrences
                .Where(item => item.ParentOccurrenceId == parent.Id)
                .OrderBy(item => item.StartedAt)
                .ToArray();
            var completedCount = status.Count(pair => pair.Value == "completed");
            // All children completed gives "completed", at least one gives "partial", none gives
            // "failed". For example, 2 of 3 completed gives "partial".
            var finalStatus = completedCount == children.Length
                ? "completed"
                : completedCount > 0
                    ? "partial"
                    : "failed";
            var skippedCount = pending.Count + status.Count(pair => pair.Value is not
                ("completed" or "failed"));
            // Identical error messages appear once, each on its own line after the summary.
            var result = $"Repeat occurrence #{parent.Sequence}: {completedCount}/{children.Length} work blocks completed."
                + (skippedCount > 0 ? $" {skippedCount} dependent block(s) did not start." : "")
                + (errors.Count > 0 ? "\n" + string.Join("\n", errors.Distinct()) : "");
            var completed = await UpdateTaskBusinessProgramOccurrenceAsync(programRootId, parent.Id, current =>
            {
                current.Status = finalStatus;
                current.Result = TaskBusinessProgramRuntimePolicy.Clip(result, 12000);
                // Only a completed parent has an empty error; otherwise the distinct child errors
                // are joined and clipped to 2000.
                current.Error = finalStatus == "completed"
                    ? ""
                    : TaskBusinessProgramRuntimePolicy.Clip(string.Join("\n", errors.Distinct()), 2000);
                // Child ids are de-duplicated before they are stored on the parent.
                current.ChildOccurrenceIds = childOccurrences.Select(item => item.Id).Distinct().ToList();
                current.FinishedAt = DateTimeOffset.UtcNow;
                return current;
            }, CancellationToken.None);
            await FlushTaskBusinessProgramAsync(programRootId, CancellationToken.None);
            return completed;
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is handled here; the parent is stored as cancelled with
            // CancellationToken.None, then the exception is rethrown.
            await TryFinishTaskBusinessProgramOccurrenceAsync(programRootId, parent.Id,
                "cancelled", "",
                "The repeat occurrence was stopped before completion.", CancellationToken.None);
            throw;
        }
    }

    /// <summary>Reserves a new event-wait occurrence for a saved event block.</summary>
    public async Task<TaskBusinessProgramOccurrence> BeginTaskBusinessProgramEventWaitAsync(
        Guid programRootId, int expectedProgramRevision, Guid blockId,
        Guid parentOccurrenceId = default, CancellationToken ct = default)
    {
        // Only reservation happens here, with kind "event-wait", trigger "event" and empty input.
        // The wait is completed later by RecordTaskBusinessProgramEventAsync.
        var (_, _, occurrence) = await ReserveTaskBusinessProgramOccurrenceAsync(
            programRootId, expectedProgramRevision, blockId, "event-wait",
            input: "", parentOccurrenceId, "event", "", ct);
        await FlushTaskBusinessProgramAsync(programRootId, ct);
        return occurrence;
    }

    /// <summary>Records an observed external event for a waiting occurrence and completes that occurrence.</summary>
    public async Task<TaskBusinessProgramOccurrence> RecordTaskBusinessProgramEventAsync(
        Guid programRootId,
        Guid occurrenceId,
        string? eventId,
        string? correlation,
        string? observation,
        CancellationToken ct = default)
    {
        EnsureDesktopTaskAdmission();
        // Inputs are trimmed before the length checks, so whitespace-only text counts as empty.
        // The event id needs 1–160 characters, the observation 1–6000, and the correlation may be
        // empty but is capped at 1000.
        eventId = (eventId ?? "").Trim();
        correlation = (correlation ?? "").Trim();
        observation = (observation ?? "").Trim();
        if (eventId.Length is < 1 or > 160)
            throw new InvalidOperationException("Event ID must contain 1–160 characters.");
        if (observation.Length is < 1 or > 6000)
            throw new InvalidOperationException("Record the observed event result.");
        if (correlation.Length > 1000)
            throw new InvalidOperationException("Event correlation is too long.");
        // The duplicate check, the receipt insert and the save all happen under the gate, so two
        // calls with the same event id cannot both pass the check.
        await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
        TaskBusinessProgramOccurrence completed;
        try
        {
            var program = GetTaskBusinessProgram(programRootId)
                ?? throw new InvalidOperationException("The business program no longer exists.");
            var runtime = ReadOrCreateTaskBusinessProgramRuntime(program);
            // Event ids must be unique across the whole program runtime, not per occurrence,
            // compared with ordinal, case-sensitive string equality.
            if (runtime.Events.Any(item => item.EventId == eventId))
                throw new InvalidOperationException("This event ID was already recorded. No duplicate business work was started.");
            var occurrence = runtime.Occurrences.SingleOrDefault(item => item.Id == occurrenceId)
                ?? throw new InvalidOperationException("The waiting business occurrence no longer exists.");
            // Only an event-wait occurrence still in "waiting-event" status can take an event, so
            // a completed wait cannot be recorded twice.
            if (occurrence.Kind != "event-wait" || occurrence.Status != "waiting-event")
                throw new InvalidOperationException("This occurrence is not waiting for an event.");
            if (occurrence.EventSource == "timer")
            {
                throw new InvalidOperationException(
                    "Timer events are observed by the Program runtime when their frozen due time is reached; do not record them manually.");
            }
            // Frozen expiry must lie between 1 and 8760 hours, which is 365 days.
            if (occurrence.EventExpiresAfterHours is < 1 or > 8760)
                throw new InvalidOperationException("The frozen event wait settings are invalid.");
            // Example: a wait started at 10:00 with 24 hours accepts events up to exactly 10:00
            // the next day; the comparison is strict.
            if (DateTimeOffset.UtcNow > occurrence.StartedAt.AddHours(occurrence.EventExpiresAfterHours))
                throw new InvalidOperationException("This event wait expired. Start a new reviewed wait occurrence.");
            // The correlation must match only when the wait froze a non-blank one, and case is
            // ignored.
            if (!string.IsNullOrWhiteSpace(occurrence.EventCorrelation)
                && !string.Equals(occurrence.EventCorrelation, correlation, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The observed event does not match this wait's frozen correlation.");
            }
            // The receipt and the completed occurrence are stored together by the one save below.
            runtime.Events.Add(new TaskBusinessProgramEventReceipt
            {
                EventId = eventId,
                BlockId = occurrence.BlockId,
                OccurrenceId = occurrence.Id,
                Correlation = correlation,
                Observation = observation,
                ObservedAt = DateTimeOffset.UtcNow
            });
            // The occurrence is changed directly in the runtime read under the gate, so the save
            // includes the new status.
            occurrence.Status = "completed";
            occurrence.Result = TaskBusinessProgramRuntimePolicy.Clip(observation, 12000);
            occurrence.FinishedAt = DateTimeOffset.UtcNow;
            TouchTaskBusinessProgramRuntime(runtime, program);
            await SaveTaskBusinessProgramRuntimeAsync(program, runtime, ct);
            // A Clone is returned rather than the instance held in the runtime.
            completed = TaskBusinessProgramRuntimePolicy.Clone(occurrence);
        }
        finally
        {
            _taskBusinessProgramRuntimeGate.Release();
        }
        // Flush runs after the gate is released, the same order used by the other entry points.
        await FlushTaskBusinessProgramAsync(programRootId, ct);
        return completed;
    }

    /// <summary>
    /// Shared by all three entry points. Under the gate it checks, in order: the program exists,
    /// the revision matches, the block exists with the required kind, the Repeat cap, the
    /// 512-occurrence history cap and the parent. It then appends the occurrence, saves, and
    /// returns the program, the block and a clone of the occurrence.
    /// </summary>
    private async Task<(TaskBusinessProgram, TaskBusinessProgramBlock, TaskBusinessProgramOccurrence)> ReserveTaskBusinessProgramOccurrenceAsync(
        Guid programRootId, int expectedProgramRevision, Guid blockId, string requiredKind,
        string? input, Guid parentOccurrenceId, string trigger, string triggerId, CancellationToken ct)
    {
        EnsureDesktopTaskAdmission();
        await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
        try
        {
            var program = GetTaskBusinessProgram(programRootId)
                ?? throw new InvalidOperationException("Create the business program before running it.");
            // The caller must pass the revision it last loaded; any mismatch rejects the start,
            // even if the block itself is unchanged.
            if (program.Revision != expectedProgramRevision)
            {
                throw new InvalidOperationException(
                    "The business program changed. Reload the latest definition before starting a new occurrence.");
            }
            var block = program.Blocks.SingleOrDefault(item => item.Id == blockId)
                ?? throw new InvalidOperationException("That business program block no longer exists.");
            if (block.Kind != requiredKind)
                throw new InvalidOperationException($"This action requires a {requiredKind} block.");
            var runtime = ReadOrCreateTaskBusinessProgramRuntime(program);
            // The cap counts every earlier Repeat occurrence of this block, whatever its status.
            // With MaxOccurrences 3 and three earlier runs, the fourth is rejected. No cap applies
            // when Repeat settings are null.
            if (block.Kind == "repeat"
                && block.Repeat is { } repeat
                && runtime.Occurrences.Count(item => item.BlockId == block.Id
                                                     && item.Kind == "repeat")
                   >= repeat.MaxOccurrences)
            {
                throw new InvalidOperationException(
                    "This Repeat reached its saved maximum occurrence count.");
            }
            // The limit covers occurrences of every kind in this program; at exactly 512 entries
            // the next start is refused.
            if (runtime.Occurrences.Count >= 512)
            {
                throw new InvalidOperationException(
                    "This business program reached its in-board occurrence history limit. Archive older occurrences before starting more work.");
            }
            // Guid.Empty means no parent; any other id must already be in the history.
            if (parentOccurrenceId != Guid.Empty && runtime.Occurrences.All(item => item.Id != parentOccurrenceId))
                throw new InvalidOperationException("The parent business occurrence no longer exists.");
            var occurrence = TaskBusinessProgramRuntimePolicy.NewOccurrence(
                program, block, trigger, triggerId, input ?? "", parentOccurrenceId);
            // The sequence is assigned per block, so different blocks number their occurrences
            // independently.
            occurrence.Sequence = TaskBusinessProgramRuntimePolicy.NextSequence(runtime, block.Id);
            runtime.Occurrences.Add(occurrence);
            TouchTaskBusinessProgramRuntime(runtime, program);
            await SaveTaskBusinessProgramRuntimeAsync(program, runtime, ct);
            return (program, block, TaskBusinessProgramRuntimePolicy.Clone(occurrence));
        }
        finally
        {
            _taskBusinessProgramRuntimeGate.Release();
        }
    }

    /// <summary>
    /// Read-modify-write under the gate. The delegate gets a clone, so if it throws nothing is
    /// stored; a null return is rejected, and the caller gets a clone of what was saved.
    /// </summary>
    private async Task<TaskBusinessProgramOccurrence> UpdateTaskBusinessProgramOccurrenceAsync(
        Guid programRootId, Guid occurrenceId,
        Func<TaskBusinessProgramOccurrence, TaskBusinessProgramOccurrence> update, CancellationToken ct)
    {
        await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
        try
        {
            var program = GetTaskBusinessProgram(programRootId)
                ?? throw new InvalidOperationException("The business program no longer exists.");
            var runtime = ReadOrCreateTaskBusinessProgramRuntime(program);
            var current = runtime.Occurrences.SingleOrDefault(item => item.Id == occurrenceId)
                ?? throw new InvalidOperationException("The business occurrence no longer exists.");
            var updated = update(TaskBusinessProgramRuntimePolicy.Clone(current))
                ?? throw new InvalidOperationException("The business occurrence update was empty.");
            // The updated occurrence replaces the old one at the same index, keeping history
            // order.
            var index = runtime.Occurrences.FindIndex(item => item.Id == occurrenceId);
            runtime.Occurrences[index] = updated;
            TouchTaskBusinessProgramRuntime(runtime, program);
            await SaveTaskBusinessProgramRuntimeAsync(program, runtime, ct);
            return TaskBusinessProgramRuntimePolicy.Clone(updated);
        }
        finally
        {
            _taskBusinessProgramRuntimeGate.Release();
        }
    }

    /// <summary>
    /// Best-effort terminal write used from failure paths. Any error, including one from the update
    /// or the flush, is swallowed so the caller can rethrow its own exception.
    /// </summary>
    private async Task TryFinishTaskBusinessProgramOccurrenceAsync(
        Guid programRootId, Guid occurrenceId, string status, string result, string error, CancellationToken ct)
    {
        try
        {
            await UpdateTaskBusinessProgramOccurrenceAsync(programRootId, occurrenceId, current =>
            {
                current.Status = status;
                current.Result = TaskBusinessProgramRuntimePolicy.Clip(result, 12000);
                current.Error = TaskBusinessProgramRuntimePolicy.Clip(error, 2000);
                current.FinishedAt = DateTimeOffset.UtcNow;
                return current;
            }, ct);
            await FlushTaskBusinessProgramAsync(programRootId, ct);
        }
        catch
        {
            // Preserve the original business exception.
        }
    }

    /// <summary>
    /// The runtime is stored as text under "TaskBusinessProgramRuntimeV1" in the program root's
    /// metadata. When the key is missing or Read returns null, a fresh runtime is created for the
    /// program.
    /// </summary>
    private TaskBusinessProgramRuntime ReadOrCreateTaskBusinessProgramRuntime(TaskBusinessProgram program)
    {
        var root = GetNodeClone(program.RootId)
            ?? throw new InvalidOperationException("The business program Task no longer exists.");
        root.Metadata.TryGetValue("TaskBusinessProgramRuntimeV1", out var raw);
        return TaskBusinessProgramRuntimePolicy.Read(raw, program) ?? TaskBusinessProgramRuntimePolicy.Create(program);
    }
}
