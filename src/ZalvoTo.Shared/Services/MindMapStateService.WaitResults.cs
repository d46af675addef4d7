/*
 * Records a result that the user reports for a paused Canvas Task: either an observation that ends
 * an external wait, or a choice at a durable decision block. The external-wait path checks the
 * board owner, the reviewed condition hash and the step's instruction. It then writes the
 * observation and completion fields into the step's metadata under _lock. After the lock is
 * released it syncs, notifies and persists the board, and only then wakes or replays the Task's
 * generated graph. The decision path matches a saved choice, reserves a program occurrence, marks
 * it completed and flushes the program.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Returns false when the same normalized observation and outcome were already recorded, with
    /// nothing written. Returns true once a new result is saved, even if the resume that follows
    /// fails or is cancelled. A stale hash, a changed instruction or a different earlier result
    /// throws instead.
    /// </summary>
    public async Task<bool> SubmitCanvasTaskExternalWaitResultAsync(
        Guid stepId,
        string observation,
        string expectedConditionHash,
        string? businessOutcomeKind = null,
        string? businessOutcomeValue = null,
        CancellationToken ct = default)
    {
        EnsureDesktopTaskAdmission();
        if (string.IsNullOrWhiteSpace(expectedConditionHash))
        {
            throw new InvalidOperationException(
                "Review the current external waiting condition before recording a result.");
        }
        // Captured before any await, so the check after persisting can tell whether the active
        // Canvas was switched during the save.
        var submittedOwner = CaptureBoardMutationOwner();
        if (!IsBoardMutationOwnerCurrent(submittedOwner))
        {
            throw new InvalidOperationException(
                "The active Canvas changed. Reopen this Task before recording the external result.");
        }
        // Inputs are normalized before hashing, so the repeat check below compares normalized
        // values with normalized values.
        var normalizedObservation = TaskExternalWaitPolicy.Observation(observation);
        var normalizedOutcomeKind =
            TaskBusinessOutcomePolicy.UserKind(businessOutcomeKind);
        var normalizedOutcomeValue = TaskBusinessOutcomePolicy.UserValue(
            normalizedOutcomeKind,
            businessOutcomeValue);
        // Declared outside the lock because rootId and handoff are still needed after it is
        // released.
        var rootId = Guid.Empty;
        var condition = "";
        var handoff = "";
        var observationHash = TaskExternalWaitPolicy.ObservationHash(normalizedObservation);
        lock (_lock)
        {
            var step = GetNodeLocked(stepId) ??
                throw new InvalidOperationException("The external wait step no longer exists.");
            var state = CanvasTaskOutcomePolicy.State(step);
            var savedCondition = TryGetNodeMetadata(
                step,
                "AutomationExternalWaitCondition") ?? "";
            var savedConditionHash = TryGetNodeMetadata(
                step,
                "AutomationExternalWaitConditionHash") ?? "";
            // A missing or unparsable parent id throws, and so does Guid.Empty.
            if (!Guid.TryParse(TryGetNodeMetadata(step, "AutomationParentTaskNodeId"), out rootId) ||
                rootId == Guid.Empty)
            {
                throw new InvalidOperationException("The external wait has no owning Task.");
            }
            // The caller must send the hash it was shown; an ordinal mismatch means the condition
            // changed after the user reviewed it.
            if (!string.Equals(expectedConditionHash,
                    savedConditionHash,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The external waiting condition changed. Review the current Task before recording a result.");
            }
            // The live instruction comes from AutomationInstruction metadata or the prompt and is
            // normalized like the condition. Any edit since the wait was saved rejects the result.
            var currentInstruction = TaskExternalWaitPolicy.Condition(FirstNonEmpty(
                TryGetNodeMetadata(step, "AutomationInstruction"),
                step.Prompt));
            if (!string.Equals(currentInstruction, savedCondition, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The external waiting instruction changed. Review the current Task before recording a result.");
            }
            // A step that is already completed takes no new result. An identical resubmission
            // returns false, and any other result throws.
            if (state == MediaGenerationStatusCompleted)
            {
                var savedObservationHash = TryGetNodeMetadata(
                    step,
                    "AutomationExternalWaitObservationHash") ?? "";
                var savedOutcomeKind = TryGetNodeMetadata(
                    step,
                    "AutomationBusinessOutcomeKind") ?? "";
                var savedOutcomeValue = TryGetNodeMetadata(
                    step,
                    "AutomationBusinessOutcomeValue") ?? "";
                // The Length check stops a missing saved hash from counting as a match.
                if (savedObservationHash == observationHash &&
                    savedObservationHash.Length > 0 &&
                    savedOutcomeKind == normalizedOutcomeKind &&
                    savedOutcomeValue == normalizedOutcomeValue)
                {
                    return false;
                }
                throw new InvalidOperationException(
                    "This external wait already has a recorded result. Existing downstream work was not replayed.");
            }
            // Only a step that is still waiting accepts a result; other non-completed states
            // throw.
            if (!IsCanvasTaskExternalWaitWaiting(step))
            {
                throw new InvalidOperationException(
                    "This Task is not currently waiting for that external result.");
            }
            condition = TaskExternalWaitPolicy.Condition(savedCondition);
            // The hash is recomputed from root, step and condition. A saved hash that does not
            // reproduce this way does not belong to this step's condition.
            var actualConditionHash = TaskExternalWaitPolicy.ConditionHash(
                rootId,
                stepId,
                condition);
            if (!string.Equals(actualConditionHash, savedConditionHash, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The saved external waiting condition needs review.");
            }
            var now = DateTime.UtcNow;
            handoff = TaskExternalWaitPolicy.Handoff(
                condition,
                normalizedObservation,
                "user-reported");
            // The observation, its hash, its source and an ISO-8601 round-trip timestamp are kept
            // so that a later submission can be compared with them.
            step.Metadata["AutomationExternalWaitObservation"] = normalizedObservation;
            step.Metadata["AutomationExternalWaitObservationHash"] = observationHash;
            step.Metadata["AutomationExternalWaitObservationSource"] = "user-reported";
            step.Metadata["AutomationExternalWaitObservedAtUtc"] = now.ToString(
                "O",
                CultureInfo.InvariantCulture);
            step.Metadata["AutomationBusinessOutcomeKind"] = normalizedOutcomeKind;
            step.Metadata["AutomationBusinessOutcomeValue"] = normalizedOutcomeValue;
            // The step is written as a finished run: the handoff text becomes both the summary and
            // the last output, and the last error is cleared.
            step.Metadata["AutomationRunState"] = MediaGenerationStatusCompleted;
            step.Metadata["AutomationLastRunStatus"] = "observed";
            step.Metadata["AutomationLastRunStatusLabel"] = "External result recorded";
            step.Metadata["AutomationLastRunError"] = "";
            step.Metadata["AutomationLastRunSummary"] = handoff;
            step.Metadata["AutomationLastOutput"] = handoff;
            step.Metadata["AutomationLastRunAtUtc"] = now.ToString(
                "O",
                CultureInfo.InvariantCulture);
            step.Response = TaskExternalWaitPolicy.ObservedBody(
                condition,
                normalizedObservation,
                "user-reported");
            step.IsLoading = false;
            step.UpdatedAt = now;
            // Still inside the lock, the search index is marked dirty and the changed step is
            // queued for the search worker.
            MarkNodeSearchIndexDirtyLocked();
            QueueSearchWorkerUpsertLocked(step);
        }
        // Sync, notification and the root status change happen outside the lock, before the board
        // is persisted.
        RequestNodeStatesSync(new[] { stepId });
        NotifyStateChanged(true, null, DirtyChangeKind.Content);
        SetCanvasTaskRootStatus(rootId, "running");
        await PersistProductionBoardOnSettleAsync(rootId, submittedOwner);
        // If the Canvas changed during the save, the call stops here without waking any work.
        if (!IsBoardMutationOwnerCurrent(submittedOwner))
        {
            throw new OperationCanceledException(
                "The Canvas changed while saving the observed external result.",
                ct);
        }
        // A non-empty ProductionSaveNotice on the root means the checkpoint did not land. The root
        // is set to cancelled, and the result stays only in memory.
        var saveNotice = GetNodeClone(rootId)?.Metadata.GetValueOrDefault(
            "ProductionSaveNotice");
        if (!string.IsNullOrEmpty(saveNotice))
        {
            SetCanvasTaskRootStatus(rootId, "cancelled");
            throw new IOException(
                saveNotice + " The observed result is kept in memory; save the Canvas, then Resume Task.");
        }
        await LogToConsole(
            $"[CanvasTask] External result recorded and checkpointed for {stepId:D}; waking dependent work without replaying the wait.");
        // If the Task is already busy, its running work continues from the gate, so no second run
        // is started.
        WakeTaskAfterGate(rootId);
        if (IsCanvasTaskBusy(rootId))
        {
            return true;
        }
        // An empty generated graph cannot be resumed, so the root is marked failed; the recorded
        // result still stands.
        var generated = GetCanvasTaskGeneratedChildNodes(rootId);
        if (generated.Count == 0)
        {
            SetCanvasTaskRootFailure(
                rootId,
                "Task resume could not find its generated child graph.");
            return true;
        }
        try
        {
            // The resume uses CancellationToken.None, so the caller's token does not stop it. A
            // cancelled run is swallowed because the result is already saved.
            await RunOwnedCanvasTaskAsync(
                rootId,
                CancellationToken.None,
                async runCt =>
                {
                    var replay = await RunGeneratedBusinessAutomationGraphParallelAsync(rootId, generated, runCt);
                    // Checked after the replay and before the root result is finalized, so a run
                    // that is no longer current does not write the root status.
                    EnsureCanvasTaskRunCurrent(runCt);
                    FinalizeCanvasTaskRootResult(rootId, ResolveCanvasTaskRootStatus(replay), generated);
                    return true;
                },
                false,
                true);
        }
        catch (OperationCanceledException)
        {
        }
        return true;
    }

    /// <summary>
    /// The choice is matched case-insensitively, but the saved choice's own Id is the one stored. A
    /// null note leaves the occurrence's existing Result unchanged. The block and choice are
    /// checked against the program at the expected revision before an occurrence is reserved. The
    /// program is flushed before the completed occurrence is returned.
    /// </summary>
    public async Task<TaskBusinessProgramOccurrence> SubmitDurableTaskDecisionResultAsync(
        Guid blockId,
        string choiceId,
        string? note,
        Guid programRootId,
        int expectedProgramRevision,
        Guid parentOccurrenceId,
        CancellationToken ct = default)
    {
        var block = RequireTaskBusinessProgram(programRootId, expectedProgramRevision).Blocks
            .SingleOrDefault(item => item.Id == blockId) ??
            throw new InvalidOperationException("That decision block no longer exists.");
        var reviewedChoice = block.Decision?.Choices.SingleOrDefault(item =>
            string.Equals(item.Id, choiceId, StringComparison.OrdinalIgnoreCase)) ??
            throw new InvalidOperationException("Choose one of the saved decision paths.");
        var (program, _, occurrence) = await ReserveTaskBusinessProgramOccurrenceAsync(
            programRootId,
            expectedProgramRevision,
            blockId,
            "decision",
            note,
            parentOccurrenceId,
            "decision",
            reviewedChoice.Id,
            ct);
        var updated = await UpdateTaskBusinessProgramOccurrenceAsync(
            program.RootId,
            occurrence.Id,
            current =>
            {
                current.Status = MediaGenerationStatusCompleted;
                current.ChoiceId = reviewedChoice.Id;
                current.Result = note ?? current.Result;
                return current;
            },
            ct);
        await FlushTaskBusinessProgramAsync(programRootId, ct);
        return updated;
    }
}
