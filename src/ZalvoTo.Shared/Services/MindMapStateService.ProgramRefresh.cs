/*
 * Reads saved batch asset bytes and verified final Task text, and reconciles a Program's saved
 * running and waiting Runs with their event occurrences, receipts and live Task state. The refresh
 * does its reads and changes while holding _taskBusinessProgramRuntimeGate and saves the runtime
 * once, only if something changed. It collects the Runs that are ready to continue and advances
 * them one by one after the gate is released. It then returns the Program's current Runs.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;

using NodeModel = ZalvoTo.Core.Models.NodeModel;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// The saved path must pass IsSimpleBatchAssetPath, and the active workspace must still be the
    /// one frozen in the batch. For example, a frozen workspace "C:\p\" becomes "C:/p", the assets
    /// folder "C:/p/assets" passes, and "assets/a.png" is read from "C:/p/assets/a.png".
    /// </summary>
    private async Task<byte[]> ReadVisualBatchSourceAsync(string storagePath, CanvasImageBatch state, CancellationToken ct)
    {
        if (!IsSimpleBatchAssetPath(storagePath)) throw new InvalidOperationException("Invalid saved production asset path.");
        var workspace = await _bridgeService.GetWorkspaceAsync(ct);
        // A null workspace leaves root null and assets empty, so the check below fails and throws
        // instead of reading from a wrong folder.
        var root = workspace?.RootPath.Replace('\\', '/').TrimEnd('/'); var assets = workspace?.AssetsPath.Replace('\\', '/').TrimEnd('/') ?? "";
        var expectedRoot = state.Workspace.Replace('\\', '/').TrimEnd('/');
        // The "/" appended to expectedRoot stops a sibling such as "C:/p2/assets" from matching
        // the root "C:/p".
        if (root != expectedRoot || !assets.StartsWith(expectedRoot + "/", StringComparison.Ordinal)) throw new InvalidOperationException("The active project asset folder changed.");
        // The slice drops the leading "assets/" and keeps the rest relative to the current assets
        // folder.
        return await _bridgeService.ReadFileBytesAsync(assets + "/" + storagePath["assets/".Length..], ct);
    }
    /// <summary>
    /// Returns null when the Task root has no saved correction. Otherwise the text is returned only
    /// when the correction is "applied" to this output, both the revise and recheck nodes exist and
    /// completed, and the recheck's reviewed hash matches the draft read now. Any mismatch throws
    /// IOException.
    /// </summary>
    private async Task<string?> ReadVerifiedTaskFinalOutputTextAsync(NodeModel output, CancellationToken ct)
    {
        var root = TaskRootFor(output);
        var rootNode = GetNodeClone(root);
        var state = ReadTaskValidationCorrection(rootNode?.Metadata.GetValueOrDefault(TaskValidationCorrectionKey), root);
        if (state == null) return null;
        if (state.Status != "applied" || state.OutputId != output.Id) throw new IOException("The saved correction does not own this final Task output.");
        var revise = GetNodeClone(state.ReviseId) ?? throw new IOException("The corrected Task draft is missing.");
        var verify = GetNodeClone(state.RecheckId) ?? throw new IOException("The corrected Task recheck is missing.");
        // The draft is read before the status checks because its hash is what the recheck must
        // have reviewed.
        var source = await ReadVerifiedCorrectionDraftAsync(root, revise, ct);
        if (CanvasTaskOutcomePolicy.State(revise) != MediaGenerationStatusCompleted || CanvasTaskOutcomePolicy.State(verify) != MediaGenerationStatusCompleted || verify.Metadata.GetValueOrDefault(TaskValidationCorrectionReviewedHashKey) != CanvasImageBatchPolicy.Hash(source))
            throw new IOException("The final Task text differs from the draft accepted by its recheck.");
        return source;
    }

    // Observes the saved running and waiting Runs of a Program and continues those that are ready, without running
    // the Mind Map graph again:
    // - a completed event occurrence without its durable receipt is held for review;
    // - an event occurrence that already has its receipt is observed and may continue;
    // - a running Block without a live execution owner has an unknown outcome and is never settled as completed.
    public async Task<IReadOnlyList<TaskBusinessProgramRun>> RefreshTaskBusinessProgramRunsAsync(Guid programRootId, CancellationToken ct)
    {
        // Admission is checked before the gate is taken.
        EnsureDesktopTaskAdmission();
        // These Runs are advanced only after the gate is released.
        var advanceIds = new List<Guid>();
        await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
        try
        {
            var program = GetTaskBusinessProgram(programRootId);
            // An unknown Program yields an empty list and nothing is saved.
            if (program == null) return Array.Empty<TaskBusinessProgramRun>();
            var state = ReadOrCreateTaskBusinessProgramRuntime(program);
            var changed = false;
            // The snapshot lets the loop change Run statuses safely. Only "running" and
            // "waiting-event" Runs are looked at.
            foreach (var run in state.Runs.Where(item => item.Status is "running" or "waiting-event").ToArray())
            {
                TaskBusinessProgram frozen;
                // A Run whose frozen definition cannot be read is parked in waiting-recovery, and
                // its blocks are not inspected.
                try { frozen = TaskBusinessProgramPolicy.Read(run.DefinitionJson, programRootId); }
                catch { run.Status = "waiting-recovery"; run.WaitingReason = "The frozen Program Run definition could not be verified."; run.UpdatedAt = DateTimeOffset.UtcNow; changed = true; continue; }
                // activeMissing forces the Run into recovery. activeCompleted lets it advance even
                // if it was waiting. activeHasNoOwner is set when a Work block's Task is still
                // busy, and it stops the advance.
                bool activeMissing = false, activeHasNoOwner = false, activeCompleted = false;
                foreach (var stateItem in run.Blocks.Where(item => item.Status is "pending" or "waiting-event").ToArray())
                {
                    var block = frozen.Blocks.FirstOrDefault(item => item.Id == stateItem.BlockId);
                    // This pass handles only event-wait blocks. Other pending blocks are left
                    // alone.
                    if (block?.Kind != "event-wait") continue;
                    var occurrences = state.Occurrences.Where(item => item.ProgramRunId == run.Id && item.BlockId == block.Id && item.Kind == "event-wait")
                        .OrderByDescending(item => item.StartedAt).ToArray();
                    // The choice is the first saved occurrence id that matches an event-wait
                    // occurrence of this Run and block. With no saved ids, the newest occurrence
                    // by StartedAt is adopted. Saved ids that match nothing leave the block
                    // skipped.
                    var occurrence = stateItem.OccurrenceIds.Select(id => occurrences.FirstOrDefault(item => item.Id == id)).FirstOrDefault(item => item != null) ?? (stateItem.OccurrenceIds.Count == 0 ? occurrences.FirstOrDefault() : null);
                    if (occurrence == null) continue;
                    // Recording the adopted id makes later refreshes pick the same occurrence.
                    if (!stateItem.OccurrenceIds.Contains(occurrence.Id)) { stateItem.OccurrenceIds.Add(occurrence.Id); changed = true; }
                    // SingleOrDefault throws if two receipts share this occurrence and block.
                    var receipt = state.Events.SingleOrDefault(item => item.OccurrenceId == occurrence.Id && item.BlockId == block.Id);
                    // A completed occurrence settles the block only when a durable receipt exists.
                    // Without one, the block and the Run wait for review.
                    if (occurrence.Status == MediaGenerationStatusCompleted)
                    {
                        if (receipt == null)
                        {
                            stateItem.Status = "waiting-recovery";
                            stateItem.Error = "The saved event occurrence is complete but its durable event receipt is missing. Review before continuing.";
                            run.Status = "waiting-recovery"; run.WaitingReason = "A completed event wait has no matching durable receipt. Review before continuing."; run.UpdatedAt = DateTimeOffset.UtcNow; activeMissing = true; changed = true;
                        }
                        else
                        {
                            stateItem.Status = MediaGenerationStatusCompleted; stateItem.Result = occurrence.Result; stateItem.Error = "";
                            run.Status = "running"; run.WaitingReason = ""; run.UpdatedAt = DateTimeOffset.UtcNow;
                            activeCompleted = changed = true;
                        }
                        continue;
                    }

                    // Only a timer can be observed here. External events must already have a
                    // receipt.
                    if (occurrence.Status == "waiting-event" && occurrence.EventSource == "timer")
                    {
                        var now = DateTimeOffset.UtcNow;
                        // Throwing here releases the gate through finally and saves none of this
                        // refresh's changes.
                        if (occurrence.EventDueAtUtc is not { } due) throw new InvalidOperationException("A timer occurrence lost its frozen due time.");
                        if (now >= due)
                        {
                            // With a due time of 10:00 and EventExpiresAfterHours 2, an
                            // observation at exactly 12:00 still counts, while 12:01 fails the
                            // block. A failed block still sets activeCompleted, so the Run
                            // advances past it.
                            if (now > due.AddHours(occurrence.EventExpiresAfterHours))
                            {
                                occurrence.Status = MediaGenerationStatusFailed; occurrence.Error = "The timer wait expired before VelleLin could observe it."; occurrence.FinishedAt = now;
                                stateItem.Status = MediaGenerationStatusFailed; stateItem.Error = occurrence.Error;
                                run.Status = "running"; run.WaitingReason = ""; run.UpdatedAt = now; activeCompleted = changed = true;
                                continue;
                            }
                            // The id is built from the Run, the occurrence and the due time in
                            // milliseconds. If a receipt with that id already exists, no second
                            // one is added, and the block takes the occurrence's existing result.
                            var eventId = $"timer:{run.Id:N}:{occurrence.Id:N}:{due.ToUnixTimeMilliseconds()}";
                            if (!state.Events.Any(item => item.EventId == eventId))
                            {
                                var observation = $"Timer due at {due:O} was observed by VelleLin at {now:O}.";
                                state.Events.Add(new TaskBusinessProgramEventReceipt
                                {
                                    EventId = eventId, BlockId = block.Id, OccurrenceId = occurrence.Id,
                                    Correlation = occurrence.EventCorrelation, Observation = observation, ObservedAt = now
                                });
                                occurrence.Status = MediaGenerationStatusCompleted; occurrence.Result = observation; occurrence.FinishedAt = now;
                            }
                            stateItem.Status = MediaGenerationStatusCompleted; stateItem.Result = occurrence.Result; stateItem.Error = "";
                            run.Status = "running"; run.WaitingReason = ""; run.UpdatedAt = now;
                            activeCompleted = changed = true;
                            continue;
                        }
                    }
                    if (occurrence.Status == "waiting-event")
                    {
                        // A timer that is not yet due reaches this branch and shows its due time.
                        var reason = occurrence.EventSource == "timer"
                            ? $"Waiting for timer {occurrence.EventDueAtUtc:O}."
                            : "Waiting for a recorded external event.";
                        // The fields are rewritten only when they differ, so a Run that is still
                        // waiting does not trigger a save on every refresh.
                        if (stateItem.Status != "waiting-event" || stateItem.Error.Length != 0 || run.Status != "waiting-event" || run.WaitingReason != reason)
                        {
                            stateItem.Status = "waiting-event"; stateItem.Error = "";
                            run.Status = "waiting-event"; run.WaitingReason = reason; run.UpdatedAt = DateTimeOffset.UtcNow;
                            changed = true;
                        }
                    }
                }
                // The second pass reconciles blocks that were marked running when the runtime was
                // saved.
                foreach (var stateItem in run.Blocks.Where(item => item.Status == "running").ToArray())
                {
                    var block = frozen.Blocks.FirstOrDefault(item => item.Id == stateItem.BlockId);
                    if (block == null)
                    {
                        stateItem.Status = "waiting-recovery"; stateItem.Error = "The frozen block definition is missing."; activeMissing = changed = true; continue;
                    }
                    // Group blocks are not settled here.
                    if (block.Kind == "group") continue;
                    // The newest "starting" or "running" occurrence of this block in this Run is
                    // taken as its current execution.
                    var occurrence = state.Occurrences.Where(item => item.ProgramRunId == run.Id && item.BlockId == block.Id && item.Status is "starting" or "running")
                        .OrderByDescending(item => item.StartedAt).FirstOrDefault();
                    // A Work block whose Task is still busy stays running, and the Run is not
                    // advanced.
                    if (block.Kind == "work" && occurrence != null && occurrence.TaskRootId != Guid.Empty && IsCanvasTaskBusy(occurrence.TaskRootId))
                    {
                        activeHasNoOwner = true;
                        continue;
                    }

                    // A Task panel in a terminal state settles the block with that status. The
                    // result is clipped to 12000 characters. The error comes from
                    // AutomationLastRunError, clipped to 2000, only when the status is not
                    // completed. An existing FinishedAt is kept.
                    if (block.Kind == "work" && occurrence != null && occurrence.TaskRootId != Guid.Empty && GetCanvasTaskPanelSnapshot(occurrence.TaskRootId) is { Status: MediaGenerationStatusCompleted or "partial" or MediaGenerationStatusFailed or "cancelled" } terminal)
                    {
                        SettleRecoveredProgramRunReservation(run, stateItem, occurrence.TaskRootId, false);
                        stateItem.Status = terminal.Status;
                        stateItem.Result = TaskBusinessProgramRuntimePolicy.Clip(terminal.Result, 12000);
                        stateItem.Error = terminal.Status == MediaGenerationStatusCompleted ? "" : TaskBusinessProgramRuntimePolicy.Clip(GetNodeClone(occurrence.TaskRootId)?.Metadata.GetValueOrDefault("AutomationLastRunError"), 2000);
                        occurrence.Status = terminal.Status; occurrence.Result = stateItem.Result; occurrence.Error = stateItem.Error; occurrence.FinishedAt ??= DateTimeOffset.UtcNow;
                        changed = true;
                        continue;
                    }

                    // Any other running block has an unknown outcome. Guid.Empty is passed when it
                    // has no occurrence, and the occurrence, if present, becomes "partial" rather
                    // than completed.
                    SettleRecoveredProgramRunReservation(run, stateItem, occurrence?.TaskRootId ?? Guid.Empty, true);
                    stateItem.Status = "waiting-recovery";
                    stateItem.Error = block.Kind == "repeat" ? "The Repeat was interrupted. Its previous occurrence is preserved; retrying may repeat external effects." : "This Work lost its live execution owner. Its outcome is not confirmed; review before retrying.";
                    if (occurrence != null) { occurrence.Status = "partial"; occurrence.Error = stateItem.Error; occurrence.FinishedAt ??= DateTimeOffset.UtcNow; }
                    activeMissing = changed = true;
                }
                // Recovery takes priority over any completion found in this Run, so the Run is not
                // advanced.
                if (activeMissing)
                {
                    run.Status = "waiting-recovery"; run.WaitingReason = "One or more previously running blocks have no live execution owner. Review before retrying or stopping this Program Run."; run.UpdatedAt = DateTimeOffset.UtcNow; continue;
                }
                if (!activeCompleted)
                {
                    // Without a newly settled event, a Run advances only if it is running, no Work
                    // Task is busy, and no block is still running.
                    if (run.Status != "running" || activeHasNoOwner || !run.Blocks.All(item => item.Status != "running")) continue;
                }
                advanceIds.Add(run.Id);
            }
            // The runtime is saved once per refresh, after all Runs are reconciled.
            if (changed)
            {
                TouchTaskBusinessProgramRuntime(state, program);
                await SaveTaskBusinessProgramRuntimeAsync(program, state, ct);
            }
        }
        finally { _taskBusinessProgramRuntimeGate.Release(); }

        // Runs are advanced one after another, outside the gate.
        foreach (var runId in advanceIds.Distinct())
            await AdvanceTaskBusinessProgramRunAsync(programRootId, runId, ct);
        // The returned list reflects the advances just made.
        return GetTaskBusinessProgramRuns(programRootId);
    }
}
