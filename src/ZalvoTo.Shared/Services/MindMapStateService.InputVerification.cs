/*
 * Re-checks saved Task state against its checkpoint files before automated work continues, and
 * throws IOException when a record, checkpoint, hash or referenced node no longer matches.
 * ReadValidationCorrectionInputsAsync builds prompt text for a correction revise or recheck step.
 * VerifyBusinessProductionHandoffAsync and ReadLocalRepairAsync check the production run held by
 * _canvasTaskRunOwner. VerifyCarriedInputsAsync checks files carried in from earlier work. Most
 * checks compare a metadata string with the text of a checkpoint file read through
 * ReadTaskCheckpointAsync, then compare stored hashes with hashes of the current content.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// The node must be the correction's ReviseId when kind is "revise", and its RecheckId for any
    /// other kind, and the status must be "applied". Revise returns two strings, the draft and the
    /// feedback, whose combined length may not exceed 22000; for example 15000 + 8000 = 23000
    /// throws. Recheck returns one string holding the corrected draft, which must be 1 to 22000
    /// characters long.
    /// </summary>
    private async Task<IReadOnlyList<string>> ReadValidationCorrectionInputsAsync(NodeModel node, string kind, CancellationToken ct)
    {
        Guid root = TaskRootFor(node);
        string? saved = GetNodeClone(root)?.Metadata.GetValueOrDefault(TaskValidationCorrectionKey);
        TaskValidationCorrectionState? correction = ReadTaskValidationCorrection(saved, root);
        if (correction?.Status != "applied" || node.Id != (kind == "revise" ? correction.ReviseId : correction.RecheckId))
            throw new IOException("The saved text correction was not applied to this Task step.");
        string workspace = await RequireTaskFilesWorkspaceAsync(root, ct, null);
        // The checkpoint must equal the saved metadata string exactly, so a change on either side
        // stops the step.
        if (await ReadTaskCheckpointAsync(root, workspace, TaskValidationCorrectionFile, ct) != saved)
            throw new IOException("The saved text correction differs from its Task record.");
        NodeModel source = GetNodeClone(correction.SourceId) ?? throw new IOException("The original draft disappeared.");
        NodeModel failed = GetNodeClone(correction.FailedCheckId) ?? throw new IOException("The original failed review disappeared.");
        string draft = await ReadVerifiedCorrectionDraftAsync(root, source, ct);
        string feedback = failed.Metadata.GetValueOrDefault("AutomationLastOutput") ?? "";
        // The source must still be completed and the failed check must still be
        // "validation-failed". Both hashes must equal those recorded when the correction was
        // applied, so the step only works on the same draft and the same findings.
        if (CanvasTaskOutcomePolicy.State(source) != MediaGenerationStatusCompleted
            || CanvasTaskOutcomePolicy.State(failed) != "validation-failed"
            || CanvasImageBatchPolicy.Hash(draft) != correction.SourceHash
            || CanvasImageBatchPolicy.Hash(feedback) != correction.FeedbackHash)
            throw new IOException("The original draft or failed review changed. No correction was repeated.");
        if (kind == "revise")
        {
            if (draft.Length + feedback.Length > 22000)
                throw new IOException("The original draft and failure details exceed the bounded correction input.");
            return ["Original saved draft to preserve and correct:\n" + draft, "Exact failed validation findings to correct:\n" + feedback];
        }
        NodeModel revised = GetNodeClone(correction.ReviseId) ?? throw new IOException("The corrected draft disappeared.");
        string corrected = await ReadVerifiedCorrectionDraftAsync(root, revised, ct);
        if (CanvasTaskOutcomePolicy.State(revised) != MediaGenerationStatusCompleted || corrected.Length is < 1 or > 22000)
            throw new IOException("The corrected draft is unavailable or too long to recheck in full.");
        // Writes to the passed node, not to a clone, and records the hash of the exact text handed
        // to the recheck.
        node.Metadata[TaskValidationCorrectionReviewedHashKey] = CanvasImageBatchPolicy.Hash(corrected);
        return ["Complete corrected draft to recheck against the original criteria:\n" + corrected];
    }

    /// <summary>
    /// Returns without checking anything when the current run owner has no business production run.
    /// Otherwise the checkpoint must equal the serialized run. The approval must exist, name the
    /// same root and hash the same prompt, and match the directory and project through
    /// WorkspaceToken, not raw strings. The continuation checkpoint is checked last.
    /// </summary>
    private async Task VerifyBusinessProductionHandoffAsync(CancellationToken ct)
    {
        CanvasBusinessProductionRun? run = _canvasTaskRunOwner.Value?.BusinessProduction;
        if (run == null)
            return;
        string workspace = await RequireTaskFilesWorkspaceAsync(run.RootId, ct, run.Project);
        if (await ReadTaskCheckpointAsync(run.RootId, workspace, "business-production.json", ct) != CanvasBusinessPolicy.Serialize(run))
            throw new IOException("The saved production handoff changed or disappeared. No new request was sent; inspect the original Task.");
        TaskWorkspaceApproval? approval = TaskRecovery.ReadApproval(GetNodeClone(run.RootId)?.Metadata.GetValueOrDefault("TaskApprovedWorkspaceV1"));
        if (approval == null
            || approval.RootId != run.RootId
            || approval.RequestHash != CanvasBusinessPolicy.Hash(run.Prompt)
            || ProjectLaunchPolicy.WorkspaceToken(approval.Directory) != ProjectLaunchPolicy.WorkspaceToken(run.Directory)
            || ProjectLaunchPolicy.WorkspaceToken(approval.Project) != ProjectLaunchPolicy.WorkspaceToken(run.Project))
            throw new IOException("The prototype work folder no longer matches its reviewed handoff.");
        await VerifyPrototypeContinuationCheckpointAsync(run, ct);
    }

    private async Task VerifyCarriedInputsAsync(Guid root, CancellationToken ct)
    {
        TaskCarryState? carried = ReadCarriedInputs(root);
        if (carried == null)
            return;
        // Only one carried-input check runs at a time, and the finally block releases the gate
        // even when a check throws.
        await _carryoverReadGate.WaitAsync(ct);
        try
        {
            BoardMutationOwner owner = CaptureBoardMutationOwner();
            string workspace = await RequireLaunchWorkspaceAsync(root, owner, carried.WorkspaceToken, ct);
            string? previous = GetNodeClone(root).Metadata.GetValueOrDefault("TaskPreviousFilesV1");
            if (await ReadTaskCheckpointAsync(root, workspace, "previous-files.json", ct) != previous)
                throw new IOException("Previous-file checkpoint changed or is missing. No new work started.");
            foreach (TaskCarriedFile file in carried.Files)
                await VerifyTaskFileAsync(file.Copy, workspace, ct);
            // The workspace and the metadata are read again after the file checks, because the
            // awaits above give the selection time to change. The second comparison catches a
            // change made during verification.
            await RequireLaunchWorkspaceAsync(root, owner, carried.WorkspaceToken, ct);
            if (GetNodeClone(root)?.Metadata.GetValueOrDefault("TaskPreviousFilesV1") != previous)
                throw new IOException("The carried input selection changed.");
        }
        finally
        {
            _carryoverReadGate.Release();
        }
    }

    /// <summary>
    /// Returns null when no repair is recorded. A recorded repair with no production run throws
    /// rather than being dropped. The journal is read from run.Project rather than from a resolved
    /// workspace.
    /// </summary>
    private async Task<LocalRepairState?> ReadLocalRepairAsync(Guid rootId, CancellationToken ct)
    {
        string? saved = GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskLocalRepairV1");
        LocalRepairState? state = TaskLocalRepair.Read(saved, rootId);
        CanvasBusinessProductionRun? run = _canvasTaskRunOwner.Value?.BusinessProduction;
        if (run == null)
        {
            if (state != null)
                throw new IOException("Repair lost its original production owner.");
            return null;
        }
        if (await ReadTaskCheckpointAsync(rootId, run.Project, "local-repair.json", ct) != saved)
            throw new IOException("The repair journal and original Task disagree. No request was replayed.");
        if (state == null)
            return null;
        // The number of rounds may not exceed MaxRepairRounds; for example 3 rounds with a maximum
        // of 2 throws. PacketHash must still match the CanvasBusinessProductionV1 metadata of the
        // root.
        if (state.Rounds.Length > run.MaxRepairRounds || state.PacketHash != CanvasImageBatchPolicy.Hash(GetNodeClone(rootId).Metadata["CanvasBusinessProductionV1"]))
            throw new IOException("The original repair approval changed.");
        foreach (LocalRepairRound round in state.Rounds)
        {
            NodeModel failed = GetNodeClone(round.FailedId) ?? throw new IOException("A preserved failed check disappeared.");
            // Each preserved failure must still sit under this root, keep its failed state and
            // keep output that hashes to the recorded feedback.
            if (TaskRootFor(failed) != rootId
                || CanvasTaskOutcomePolicy.State(failed) != "validation-failed"
                || CanvasImageBatchPolicy.Hash(failed.Metadata.GetValueOrDefault("AutomationLastOutput") ?? "") != round.FeedbackHash)
                throw new IOException("A preserved failure was modified. No new request was sent.");
            // Every backup of every round is checked in the project folder before the state is
            // returned.
            foreach (TaskProducedFile backup in round.Backups)
                await VerifyTaskFileAsync(backup, run.Project, ct);
        }
        return state;
    }

    /// <summary>
    /// The values are numbered explicitly from zero, so None is what an unset field of this type
    /// holds.
    /// </summary>
    private enum BoardPersistOutcome
    {
        None = 0,
        Immediate = 1,
        Scheduled = 2,
        Deferred = 3,
    }

    private enum BoardPersistTrigger
    {
        AutoSave = 0,
        TabSwitch = 1,
        CloseTab = 2,
    }

    private enum DirtyChangeKind
    {
        Content = 0,
        Layout = 1,
    }
}
