/*
 * Runs and records business Program Runs against a frozen copy of the program definition: it
 * executes one cycle of a Repeat block's children, records AI Decision choices, reserves
 * occurrences, reconciles waiting runs, retries or stops runs, and reserves and settles a per-run
 * AI request budget. The shared state is the program runtime, which holds Runs with per-block
 * states and a flat Occurrences history. It is read with ReadOrCreateTaskBusinessProgramRuntime
 * and written with SaveTaskBusinessProgramRuntimeAsync; every method here that saves it holds
 * _taskBusinessProgramRuntimeGate while it reads, changes and saves. Request budget is reserved
 * before a block's work and settled after it, so the reservation becomes counted use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ZalvoTo.Core.Agents;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Models;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Microsoft.ML.OnnxRuntime;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
namespace ZalvoTo.Shared.Services
{
    /// <summary>
    /// Shared state service for MindMap — same business logic across all platforms.
    /// Platform layers subscribe to events and update their UI accordingly.
    /// Also implements IMindMapService so agents can read/write the canvas.
    /// </summary>
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Runs a single cycle of a Repeat. It reserves a parent "repeat" occurrence, then runs the
        /// direct children in dependency layers until none can start. Each pass first skips the
        /// children that are blocked, then starts together every child whose incoming links are all
        /// satisfied. Once no more can run, it derives the parent's final status from the child
        /// statuses and writes it to the parent occurrence.
        /// </summary>
        private async Task<TaskBusinessProgramOccurrence> RunFrozenProgramRepeatOccurrenceAsync(
            TaskBusinessProgram currentProgram,
            TaskBusinessProgram frozen,
            TaskBusinessProgramBlock repeatBlock,
            Guid runId,
            string input,
            CancellationToken ct)
        {
            // Only direct children, found by ParentId, take part; deeper descendants are not
            // looked at here.
            var children = frozen.Blocks.Where(block => block.ParentId == repeatBlock.Id).ToArray();
            if (children.Length == 0) throw new InvalidOperationException("Program Run Repeat requires one or more child blocks.");
            // The kind check happens before anything is reserved, so an unsupported child leaves
            // no parent occurrence behind.
            if (children.Any(block => block.Kind is not ("work" or "decision")))
            {
                throw new InvalidOperationException("Repeat currently executes Work and AI Decision children. Nested manual review, Event wait, Group, and Repeat need resumable per-occurrence control state and are not executed yet.");
            }
            // The parent has no parent occurrence (Guid.Empty) and uses the run id as its trigger
            // id. The reservation also enforces the Repeat's frozen MaxOccurrences limit for this
            // run.
            var parent = await ReserveFrozenProgramOccurrenceAsync(
                currentProgram, frozen, repeatBlock, "repeat", input, Guid.Empty, "program-run", runId.ToString("D"), runId, ct);
            var childIds = children.Select(block => block.Id).ToHashSet();
            // Every child starts as "pending"; an empty choice means that no decision case has
            // been recorded for that child.
            var statuses = childIds.ToDictionary(id => id, _ => "pending");
            var choices = childIds.ToDictionary(id => id, _ => "");
            var pending = childIds.ToHashSet();
            var errors = new List<string>();
            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                // A pending child is skipped when any incoming link comes from a source that ended
                // in a state other than completed, pending or running (for example failed, partial
                // or skipped), or from a decision whose recorded choice disqualifies the link.
                // Skips cascade: a skipped child makes its own dependents skip on the next pass.
                foreach (var id in pending.Where(id => frozen.Edges.Any(link => link.ToId == id && (statuses[link.FromId] is not ("completed" or "pending" or "running") || IsChildDecisionDisqualified(frozen, link, choices)))).ToArray())
                {
                    statuses[id] = "skipped";
                    pending.Remove(id);
                }
                // A child is ready when every incoming link comes from a completed child, and each
                // decision connector matches the source's recorded choice (CaseId). A child with
                // no incoming links passes All on an empty set, so it runs in the first layer.
                var ready = pending.Where(id => frozen.Edges.Where(link => link.ToId == id)
                    .All(link => statuses[link.FromId] == "completed" && (!IsChildDecisionConnector(frozen, link) || choices[link.FromId] == link.CaseId))).ToArray();
                // When nothing is ready, the loop ends, and any child still pending is failed
                // after the loop.
                if (ready.Length == 0) break;
                // Children are marked running and removed from pending before the await, so the
                // next pass neither picks them again nor counts them as blocked.
                foreach (var id in ready) { statuses[id] = "running"; pending.Remove(id); }
                // Multiple incoming decision links are evaluated as one Enter/Join gate; a partially satisfied next layer remains pending.
                await Task.WhenAll(ready.Select(async id =>
                {
                    var child = children.Single(item => item.Id == id);
                    try
                    {
                        // A Work child gets an invocation key made of parent id, child id and a
                        // four-digit sequence; for example sequence 7 is rendered as "0007".
                        var result = child.Kind switch
                        {
                            "work" => await RunFrozenProgramWorkOccurrenceAsync(currentProgram, frozen, child, runId, input, parent.Id, "repeat", $"{parent.Id:D}:{child.Id:D}:{NextProgramRunOccurrenceSequence(currentProgram.RootId, runId, child.Id):0000}", ct),
                            "decision" => await RunFrozenRepeatAiDecisionOccurrenceAsync(currentProgram, frozen, child, runId, parent.Id, input, ct),
                            _ => throw new InvalidOperationException("That Repeat child kind is not executable."),
                        };
                        // The recorded choice decides, on later passes, which decision connectors
                        // let their targets run.
                        statuses[id] = result.Status;
                        choices[id] = result.ChoiceId;
                        // A completed or partial result adds no error text. A skipped result stays
                        // skipped without an error. Any other status records Error, or Result when
                        // Error is blank.
                        if (result.Status is not ("completed" or "partial"))
                        {
                            if (result.Status == "skipped")
                            {
                                statuses[id] = "skipped";
                            }
                            else
                            {
                                errors.Add(child.Title + ": " + (string.IsNullOrWhiteSpace(result.Error) ? result.Result : result.Error));
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        statuses[id] = "cancelled";
                        throw;
                    }
                    catch (TimeoutException time)
                    {
                        statuses[id] = "partial";
                        errors.Add(child.Title + ": " + time.Message);
                    }
                    catch (HttpRequestException remote)
                    {
                        statuses[id] = "partial";
                        errors.Add(child.Title + ": " + remote.Message);
                    }
                    catch (Exception ex)
                    {
                        statuses[id] = MediaGenerationStatusFailed;
                        errors.Add(child.Title + ": " + ex.Message);
                    }
                }));
            }
            // Children left pending could never satisfy their links, for example because a source
            // decision chose a case that leads nowhere among them, so they fail here.
            foreach (var id in pending) { statuses[id] = MediaGenerationStatusFailed; errors.Add(children.Single(item => item.Id == id).Title + ": its Repeat dependencies could not be resolved."); }
            var runtime = GetTaskBusinessProgramRuntime(currentProgram.RootId);
            // Gathers every occurrence of this run for these child blocks, including occurrences
            // from earlier cycles or retries, in start order.
            var childOccurrences = runtime.Occurrences
                .Where(item => item.ProgramRunId == runId && childIds.Contains(item.BlockId))
                .OrderBy(item => item.StartedAt).ToArray();
            var completed = statuses.Count(item => item.Value == MediaGenerationStatusCompleted);
            var skippedCount = statuses.Count(item => item.Value == "skipped");
            var activeFailures = statuses.Count(item => item.Value is MediaGenerationStatusFailed or "partial" or "cancelled");
            // The parent is completed only if no child failed, was partial or was cancelled, every
            // child completed or was skipped, and at least one child completed. With three
            // children: 2 completed and 1 skipped gives completed; 2 completed and 1 failed gives
            // partial; 0 completed gives failed.
            var status = activeFailures == 0 && completed + skippedCount == children.Length && completed > 0
                ? MediaGenerationStatusCompleted
                : completed > 0 ? "partial" : MediaGenerationStatusFailed;
            // CancellationToken.None lets the final record be saved even if the caller's token was
            // cancelled after the children finished.
            return await UpdateTaskBusinessProgramOccurrenceAsync(currentProgram.RootId, parent.Id, item =>
            {
                item.Status = status;
                // Distinct guards the id list against an occurrence that appears more than once.
                item.ChildOccurrenceIds = childOccurrences.Select(child => child.Id).Distinct().ToList();
                // Only the first four errors are included, and the text is clipped to 16000
                // characters; the error field is clipped to 4000.
                item.Result = TaskBusinessProgramRuntimePolicy.Clip(
                    $"Cycle 1/1 completed · {completed}/{children.Length} child block(s) completed · {skippedCount} declared choice skipped" +
                    (errors.Count == 0 ? "" : " · " + string.Join(" | ", errors.Take(4))),
                    16000);
                item.Error = status == MediaGenerationStatusCompleted ? "" : TaskBusinessProgramRuntimePolicy.Clip(string.Join(" | ", errors.Take(4)), 4000);
                item.FinishedAt = DateTimeOffset.UtcNow;
                return item;
            }, CancellationToken.None);
        }

        /// <summary>
        /// Persist a completed AI Decision under the Program Run identity without traversing its mutable
        /// Board choice connectors.
        /// </summary>
        private async Task<TaskBusinessProgramOccurrence> RecordFrozenProgramRunDecisionOccurrenceAsync(
            TaskBusinessProgram currentProgram,
            TaskBusinessProgram frozen,
            TaskBusinessProgramBlock block,
            Guid runId,
            TaskBusinessProgramChoice choice,
            string note,
            CancellationToken ct)
        {
            // The reservation requires the block to be of kind "decision" and applies the same run
            // and history limits as every other occurrence.
            var occurrence = await ReserveFrozenProgramOccurrenceAsync(
                currentProgram, frozen, block, "decision", note, Guid.Empty, "program-run", runId.ToString("D"), runId, ct);
            return await UpdateTaskBusinessProgramOccurrenceAsync(currentProgram.RootId, occurrence.Id, item =>
            {
                item.Status = MediaGenerationStatusCompleted;
                item.ChoiceId = choice.Id;
                // The result reads "Label: Description", followed by the trimmed note after a
                // blank line when a note was given, clipped to 12000 characters.
                item.Result = TaskBusinessProgramRuntimePolicy.Clip(choice.Label + ": " + choice.Description +
                    (string.IsNullOrWhiteSpace(note) ? "" : "\n\n" + note.Trim()), 12000);
                item.FinishedAt = DateTimeOffset.UtcNow;
                return item;
            }, ct);
        }

        /// <summary>
        /// Creates and saves a new occurrence for a block of a frozen run, and returns a copy of
        /// it. The checks against the current program run before the gate is taken; the run and
        /// history limits are checked inside the gate.
        /// </summary>
        private async Task<TaskBusinessProgramOccurrence> ReserveFrozenProgramOccurrenceAsync(
            TaskBusinessProgram currentProgram,
            TaskBusinessProgram frozen,
            TaskBusinessProgramBlock block,
            string requiredKind,
            string input,
            Guid parentOccurrenceId,
            string trigger,
            string triggerId,
            Guid runId,
            CancellationToken ct)
        {
            // The frozen snapshot must come from the same program and root, and must not be of a
            // newer revision than the current program. The block must also be of the kind the
            // caller expects.
            if (currentProgram.ProgramId != frozen.ProgramId || currentProgram.RootId != frozen.RootId || frozen.Revision > currentProgram.Revision || block.Kind != requiredKind)
            {
                throw new InvalidOperationException("The frozen Program Run definition is no longer valid for this business program.");
            }
            // The gate serialises the read, change and save of the runtime, so concurrent
            // reservations cannot both pass the limits below.
            await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
            try
            {
                var runtime = ReadOrCreateTaskBusinessProgramRuntime(currentProgram);
                var activeRun = runtime.Runs.SingleOrDefault(item => item.Id == runId) ?? throw new InvalidOperationException("The Program Run no longer exists.");
                // A finished run raises OperationCanceledException rather than
                // InvalidOperationException, so callers handle it as cancellation.
                if (IsFinishedProgramRun(activeRun.Status)) throw new OperationCanceledException("This business run has ended. No additional occurrence was created.");
                // The 512 limit counts occurrences across every run in this program's runtime, not
                // only this run.
                if (runtime.Occurrences.Count >= 512)
                    throw new InvalidOperationException("This business program reached its in-board occurrence history limit.");
                if (block.Kind == "repeat")
                {
                    var repeat = block.Repeat;
                    // Only this Repeat block's occurrences in this run are counted. With
                    // MaxOccurrences 3 and three recorded, the fourth reservation throws; a Repeat
                    // with no config has no cap here.
                    if (repeat is not null && runtime.Occurrences.Count(item => item.BlockId == block.Id && item.Kind == "repeat" && item.ProgramRunId == runId) >= repeat.MaxOccurrences)
                        throw new InvalidOperationException("This Repeat reached its frozen maximum occurrence count.");
                }
                var occurrence = TaskBusinessProgramRuntimePolicy.NewOccurrence(frozen, block, trigger, triggerId, input ?? "", parentOccurrenceId, runId);
                // The sequence is numbered per block from the runtime's existing occurrences.
                occurrence.Sequence = TaskBusinessProgramRuntimePolicy.NextSequence(runtime, block.Id);
                // The handoff is built from the runtime before the new occurrence is added, so the
                // new occurrence does not see itself.
                if (block.Kind == "work")
                    occurrence.Handoff = BuildProgramWorkHandoff(frozen, runtime, runId, block, parentOccurrenceId);
                // Refuse an over-limit frozen snapshot before a Run history carrying its partial projection is saved.
                if (BuildTaskBusinessProgramWorkObjective(frozen, occurrence).Length > 48000)
                    throw new InvalidOperationException("The complete Program work input exceeds the Task limit. Split the work; no source was silently cut.");
                // The occurrence is saved before the caller does any work, so it counts toward the
                // limits even if that work later fails.
                runtime.Occurrences.Add(occurrence);
                TouchTaskBusinessProgramRuntime(runtime, currentProgram);
                await SaveTaskBusinessProgramRuntimeAsync(currentProgram, runtime, ct);
                // A clone is returned so callers cannot change the stored runtime object outside
                // the gate; the handoff, which the JSON copy drops, goes with it.
                var reserved = TaskBusinessProgramRuntimePolicy.Clone(occurrence);
                reserved.Handoff = occurrence.Handoff;
                return reserved;
            }
            finally { _taskBusinessProgramRuntimeGate.Release(); }
        }

        /// <summary>
        /// Advance durable local waiting state before the trigger surface asks about Active Runs. Event and time
        /// conditions use persisted, project-scoped history; missing Event or missing persistence remains waiting.
        /// </summary>
        public async Task<IReadOnlyList<TaskBusinessProgramRun>> ReconcileTaskBusinessProgramRunsAsync(
            Guid programRootId, CancellationToken ct = default)
        {
            // Takes a snapshot of active runs that have a block waiting for an event or a time.
            // For each block it keeps id, status, result, error and occurrence count, which are
            // compared after advancing.
            var before = GetTaskBusinessProgramRuns(programRootId)
                .Where(run => run.Status == "active" && run.Blocks.Any(block => block.Status == "waiting-event" || block.Status == "waiting-time"))
                .ToDictionary(run => run.Id, run => run.Blocks.Select(block => (block.BlockId, block.Status, block.Result, block.Error, block.OccurrenceIds.Count)).ToArray());
            foreach (var run in before)
            {
                ct.ThrowIfCancellationRequested();
                // Only the snapshotted runs are advanced; other runs are left untouched.
                await AdvanceTaskBusinessProgramRunAsync(programRootId, run.Key, ct);
            }
            // Report every state transition, including run finish/partial, so commands reliably refresh.
            var changed = false;
            // A run counts as changed if it was not in the snapshot, if it is no longer active, or
            // if any block tuple differs. The first match stops the scan.
            foreach (var run in GetTaskBusinessProgramRuns(programRootId))
            {
                if (!before.TryGetValue(run.Id, out var blocks)
                    || run.Status != "active"
                    || !blocks.SequenceEqual(run.Blocks.Select(block =>
                        (block.BlockId, block.Status, block.Result, block.Error, block.OccurrenceIds.Count))))
                {
                    changed = true;
                    break;
                }
            }
            // An empty list tells the caller that nothing changed; otherwise the full current list
            // is returned.
            return changed ? GetTaskBusinessProgramRuns(programRootId) : [];
        }

        public async Task<TaskBusinessProgramRun> RetryTaskBusinessProgramRunWorkAsync(
            Guid programRootId, Guid runId, Guid blockId, CancellationToken ct = default)
        {
            // The context holds a copy of the stored run and the frozen definition parsed from it,
            // so edits made to the board since the run started do not apply.
            var (currentProgram, run, frozen, block, blockState) = ReadProgramRunContext(programRootId, runId, blockId);
            if (block.Kind != "work" || blockState.Status != "waiting-recovery")
                throw new InvalidOperationException("This Program Run Work is not waiting for recovery.");
            // The block is marked running before the work starts. UpdateProgramRunBlockAsync also
            // sets an unfinished run to running and clears its waiting reason.
            await UpdateProgramRunBlockAsync(programRootId, runId, blockId, item =>
            {
                item.Status = "running";
                item.Error = "";
            }, ct);
            // The retry runs as a top-level occurrence with trigger "recovery-retry", and its id
            // is appended to the block's occurrence history. A retry that throws puts the block
            // and the run back to waiting for recovery, so the Work can be retried or stopped again.
            TaskBusinessProgramOccurrence result;
            try
            {
                result = await RunFrozenProgramWorkOccurrenceAsync(
                    currentProgram, frozen, block, runId, run.Input, Guid.Empty, "recovery-retry", runId.ToString("D"), ct);
            }
            catch (Exception ex)
            {
                await ReturnProgramRunBlockToRecoveryAsync(programRootId, run, blockId, ex);
                throw;
            }
            // The block takes over the retry's status, result and error, and the new occurrence id
            // is appended to its history.
            await UpdateProgramRunBlockAsync(programRootId, runId, blockId, item =>
            {
                item.Status = result.Status;
                item.Result = result.Result;
                item.Error = result.Error;
                item.OccurrenceIds.Add(result.Id);
            }, ct);
            // Advancing continues the run from the retried block's new state and returns the
            // updated run.
            return await AdvanceTaskBusinessProgramRunAsync(programRootId, runId, ct);
        }

        /// <summary>Retry only unfinished children for the recorded cycle. Completed children keep their invocation identity.</summary>
        public async Task<TaskBusinessProgramRun> RetryTaskBusinessProgramRunRepeatAsync(
            Guid programRootId, Guid runId, Guid blockId, CancellationToken ct = default)
        {
            var (currentProgram, run, frozen, block, blockState) = ReadProgramRunContext(programRootId, runId, blockId);
            if (block.Kind != "repeat" || blockState.Status != "waiting-recovery")
                throw new InvalidOperationException("This Program Run Repeat is not waiting for recovery.");
            // As with a Work retry, a Repeat retry that throws is put back to waiting for recovery.
            try
            {
                // The Repeat cycles are run again through RunProgramRunRepeatCyclesAsync with the
                // run's original input.
                await RunProgramRunRepeatCyclesAsync(programRootId, currentProgram, frozen, runId, block, run.Input, ct);
            }
            catch (Exception ex)
            {
                await ReturnProgramRunBlockToRecoveryAsync(programRootId, run, blockId, ex);
                throw;
            }
            return await AdvanceTaskBusinessProgramRunAsync(programRootId, runId, ct);
        }

        // A retry that threw leaves the block waiting for recovery with its error, and the run with
        // the status and waiting reason it had before the retry.
        private async Task ReturnProgramRunBlockToRecoveryAsync(
            Guid programRootId, TaskBusinessProgramRun run, Guid blockId, Exception ex)
        {
            // CancellationToken.None makes the restore happen even when the retry failed because
            // of cancellation. The message is clipped to 2000 characters.
            await UpdateProgramRunBlockAsync(programRootId, run.Id, blockId, item =>
            {
                item.Status = "waiting-recovery";
                item.Error = TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 2_000);
            }, CancellationToken.None);
            // run is the copy read before the retry, so this restores the status and waiting
            // reason that the retry's "running" update had replaced.
            await SetProgramRunStatusAsync(programRootId, run.Id, run.Status, run.WaitingReason, CancellationToken.None);
        }

        /// <summary>Durably stop an interrupted business run and mark unfinished work/blocks partial. Completed state is kept.</summary>
        public async Task<TaskBusinessProgramRun> StopTaskBusinessProgramRunAsync(
            Guid programRootId, Guid runId, string reason = null, CancellationToken ct = default)
        {
            // The board owner is captured before waiting on the gate. If the Canvas changed while
            // the request waited, the stop is cancelled instead of applied.
            var board = CaptureBoardMutationOwner();
            await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
            TaskBusinessProgramRun result;
            try
            {
                var current = GetTaskBusinessProgram(programRootId) ?? throw new InvalidOperationException("The business program no longer exists.");
                var runtime = ReadOrCreateTaskBusinessProgramRuntime(current);
                var run = runtime.Runs.SingleOrDefault(item => item.Id == runId) ?? throw new InvalidOperationException("The Program Run no longer exists.");
                if (!IsBoardMutationOwnerCurrent(board))
                    throw new OperationCanceledException("The Canvas changed before the business stop request.");
                // A run that has already ended is returned unchanged as a copy.
                if (run.Status is MediaGenerationStatusCompleted or "partial" or MediaGenerationStatusFailed or "cancelled")
                {
                    result = CloneProgramRun(run);
                }
                else
                {
                    foreach (var block in run.Blocks)
                    {
                        // Any request reservation still outstanding is counted as used, capped at
                        // MaxRequests. For example, MaxRequests 40, used 30 and a reservation of
                        // 12 give used 40 (the minimum of 40 and 42), and the run's reserved total
                        // drops by 12.
                        if (block.RequestReservation > 0)
                        {
                            run.RequestsReserved = Math.Max(0, run.RequestsReserved - block.RequestReservation);
                            run.RequestsUsed = Math.Min(run.MaxRequests, run.RequestsUsed + block.RequestReservation);
                            block.RequestReservation = 0;
                        }
                        // Pending blocks become skipped, and running or waiting blocks in the
                        // listed states become partial. Completed blocks and any other status are
                        // kept.
                        if (block.Status == "pending") block.Status = "skipped";
                        else if (block.Status is "running" or "waiting-recovery" or "waiting-event" or "waiting-decision")
                            block.Status = "partial";
                    }
                    run.Status = "partial";
                    run.WaitingReason = TaskBusinessProgramRuntimePolicy.Clip(string.IsNullOrWhiteSpace(reason) ? "Program Run stopped during recovery review." : reason, 1000);
                    run.UpdatedAt = DateTimeOffset.UtcNow;
                    run.FinishedAt = DateTimeOffset.UtcNow;
                    TouchTaskBusinessProgramRuntime(runtime, current);
                    await SaveTaskBusinessProgramRuntimeAsync(current, runtime, ct);
                    result = CloneProgramRun(run);
                }
            }
            finally { _taskBusinessProgramRuntimeGate.Release(); }
            // Owned tasks are stopped and the timer wake is refreshed only after the gate is
            // released and the stop is saved.
            StopProgramRunOwnedTasks(programRootId, runId, board);
            RefreshTaskBusinessProgramTimerWake(programRootId);
            return result;
        }

        /// <summary>
        /// Turns a block's outstanding reservation into counted use on the run and block objects
        /// passed in. It does not take the gate or save, so the caller has to do both.
        /// </summary>
        private void SettleRecoveredProgramRunReservation(
            TaskBusinessProgramRun run,
            TaskBusinessProgramRunBlockState block,
            Guid childTaskRootId,
            bool countFullReservation = false)
        {
            var reserved = block.RequestReservation;
            if (reserved <= 0) return;
            var counted = reserved;
            // Unless full counting is requested, a known child task's recorded attempts cap the
            // count. For example, a reservation of 12 with 2 recorded attempts adds 2 to used,
            // while still releasing all 12 reserved.
            if (!countFullReservation && childTaskRootId != Guid.Empty)
            {
                // The child task owns its durable request ledger and has flushed before its retryable failure.
                // Never add the full launch reservation a second time when that authority already recorded a
                // subset (for example one attempt of a dual connector), and never invent partial provider use.
                try
                {
                    counted = Math.Min(reserved, GetTaskRequestUsage(childTaskRootId)?.Attempts.Count ?? reserved);
                }
                catch
                {
                    // If the usage lookup throws, or when usage is null, the whole reservation is
                    // counted.
                    counted = reserved;
                }
            }
            run.RequestsReserved = Math.Max(0, run.RequestsReserved - reserved);
            // Used is clamped to MaxRequests, and reserved never drops below zero.
            run.RequestsUsed = Math.Min(run.MaxRequests, run.RequestsUsed + Math.Min(reserved, Math.Max(0, counted)));
            block.RequestReservation = 0;
        }

        /// <summary>
        /// Reserves between minRequired and maxGrant AI requests for one block and returns the
        /// grant. Available is MaxRequests minus used minus reserved, further capped by the canvas
        /// execution pool when one exists. For example, max 40, used 20 and reserved 12 give 8
        /// available, so 8 are granted. If fewer than minRequired are free but some reservation is
        /// outstanding, it waits and tries again.
        /// </summary>
        private async Task<int> ReserveProgramRunRequestBudgetAsync(
            Guid programRootId,
            Guid runId,
            Guid blockId,
            CancellationToken ct,
            int maxGrant = 12,
            int minRequired = 4)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var waitAndRetry = false;
                await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
                try
                {
                    var current = GetTaskBusinessProgram(programRootId) ?? throw new InvalidOperationException("The business program no longer exists.");
                    var runtime = ReadOrCreateTaskBusinessProgramRuntime(current);
                    var run = runtime.Runs.Single(item => item.Id == runId);
                    var block = run.Blocks.Single(item => item.BlockId == blockId);
                    if (IsFinishedProgramRun(run.Status)) throw new OperationCanceledException("This business run has ended. No additional AI requests were reserved.");
                    // A block may hold only one reservation at a time; it must be settled before a
                    // new one is taken.
                    if (block.RequestReservation != 0) throw new InvalidOperationException("This Program Run block already holds a request reservation.");
                    var available = run.MaxRequests - run.RequestsUsed - run.RequestsReserved;
                    var runComputerPool = ReadCanvasBusinessExecutionBudget(programRootId);
                    if (runComputerPool != null)
                        available = Math.Min(available, runComputerPool.Remaining);
                    if (available >= minRequired)
                    {
                        var grant = Math.Min(maxGrant, available);
                        run.RequestsReserved += grant;
                        block.RequestReservation = grant;
                        run.UpdatedAt = DateTimeOffset.UtcNow;
                        TouchTaskBusinessProgramRuntime(runtime, current);
                        await SaveTaskBusinessProgramRuntimeAsync(current, runtime, ct);
                        return grant;
                    }
                    // Outstanding reservations on the run or in the pool may be settled later and
                    // free capacity, so this waits. With none outstanding, the allowance is
                    // treated as exhausted.
                    if (run.RequestsReserved > 0 || runComputerPool?.Reserved > 0)
                    {
                        waitAndRetry = true;
                    }
                    else throw new InvalidOperationException(BusinessAllowanceExhausted);
                }
                finally { _taskBusinessProgramRuntimeGate.Release(); }
                // The delay happens after the gate is released, so other blocks can settle their
                // reservations in the meantime.
                if (waitAndRetry) await Task.Delay(100, ct);
            }
        }

        /// <summary>
        /// Releases a block's reservation and counts the child task's recorded attempts as used, at
        /// most the amount reserved. When no usage is found, the full reservation is counted. For
        /// example, reserved 12 with 5 attempts releases 12 and adds 5.
        /// </summary>
        private async Task SettleProgramRunRequestBudgetAsync(
            Guid programRootId,
            Guid runId,
            Guid blockId,
            Guid childTaskRootId,
            int reserved,
            CancellationToken ct)
        {
            if (reserved <= 0) return;
            // Usage is read before the gate is taken.
            var childUsage = GetTaskRequestUsage(childTaskRootId);
            var used = Math.Min(reserved, Math.Max(0, childUsage?.Attempts.Count ?? reserved));
            await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
            try
            {
                var current = GetTaskBusinessProgram(programRootId) ?? throw new InvalidOperationException("The business program no longer exists.");
                var runtime = ReadOrCreateTaskBusinessProgramRuntime(current);
                var run = runtime.Runs.Single(item => item.Id == runId);
                var block = run.Blocks.Single(item => item.BlockId == blockId);
                run.RequestsReserved = Math.Max(0, run.RequestsReserved - reserved);
                run.RequestsUsed = Math.Min(run.MaxRequests, run.RequestsUsed + used);
                block.RequestReservation = 0;
                run.UpdatedAt = DateTimeOffset.UtcNow;
                TouchTaskBusinessProgramRuntime(runtime, current);
                await SaveTaskBusinessProgramRuntimeAsync(current, runtime, ct);
            }
            finally { _taskBusinessProgramRuntimeGate.Release(); }
        }

        /// <summary>
        /// Returns the current program, a copy of the stored run and the definition frozen into
        /// that run. Changes made to the returned run are not saved.
        /// </summary>
        private (TaskBusinessProgram CurrentProgram, TaskBusinessProgramRun Run, TaskBusinessProgram FrozenProgram)
            ReadProgramRun(Guid programRootId, Guid runId)
        {
            var currentProgram = GetTaskBusinessProgram(programRootId) ?? throw new InvalidOperationException("The business program no longer exists.");
            var run = (GetTaskBusinessProgramRuntime(programRootId) ?? throw new InvalidOperationException("The Program Run history no longer exists."))
                .Runs.SingleOrDefault(item => item.Id == runId)
                ?? throw new InvalidOperationException("The Program Run no longer exists.");
            var storedRun = CloneProgramRun(run);
            var frozen = TaskBusinessProgramPolicy.Read(storedRun.DefinitionJson, programRootId);
            return (currentProgram, storedRun, frozen);
        }

        /// <summary>
        /// The block must exist in the frozen definition, and the run must hold exactly one state
        /// for it, because RunBlock uses Single.
        /// </summary>
        private (TaskBusinessProgram CurrentProgram, TaskBusinessProgramRun Run, TaskBusinessProgram FrozenProgram,
            TaskBusinessProgramBlock Block, TaskBusinessProgramRunBlockState Recovery)
            ReadProgramRunContext(Guid programRootId, Guid runId, Guid blockId)
        {
            var (currentProgram, run, frozenProgram) = ReadProgramRun(programRootId, runId);
            var block = frozenProgram.Blocks.SingleOrDefault(item => item.Id == blockId)
                ?? throw new InvalidOperationException("That block does not exist in the frozen Program Run.");
            return (currentProgram, run, frozenProgram, block, RunBlock(run, blockId));
        }

        private TaskBusinessProgramRun GetRequiredProgramRun(Guid programRootId, Guid runId)
            => ReadProgramRun(programRootId, runId).Run;

        private static TaskBusinessProgramRunBlockState RunBlock(TaskBusinessProgramRun run, Guid blockId)
            => run.Blocks.Single(item => item.BlockId == blockId);

        /// <summary>
        /// Applies an update to one block state under the gate and saves it. When the run is still
        /// unfinished, it also marks the run running and clears its waiting reason, even if the
        /// update puts the block into a waiting state.
        /// </summary>
        private async Task UpdateProgramRunBlockAsync(
            Guid programRootId, Guid runId, Guid blockId,
            Action<TaskBusinessProgramRunBlockState> update, CancellationToken ct)
        {
            await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
            try
            {
                var current = GetTaskBusinessProgram(programRootId) ?? throw new InvalidOperationException("The business program no longer exists.");
                var runtime = ReadOrCreateTaskBusinessProgramRuntime(current);
                var run = runtime.Runs.Single(item => item.Id == runId);
                var block = run.Blocks.Single(item => item.BlockId == blockId);
                // Whether the run was finished is read before the update, so the update cannot
                // change which branch is taken.
                var wasFinished = IsFinishedProgramRun(run.Status);
                update(block);
                // Never let a bounded run/timeout update resurrect an explicitly finished or stopped Program Run.
                if (wasFinished && !IsFinishedProgramRun(block.Status) && block.Status != "skipped") return;
                run.UpdatedAt = DateTimeOffset.UtcNow;
                if (!wasFinished)
                {
                    run.Status = "running";
                    run.WaitingReason = "";
                }
                TouchTaskBusinessProgramRuntime(runtime, current);
                await SaveTaskBusinessProgramRuntimeAsync(current, runtime, ct);
            }
            finally { _taskBusinessProgramRuntimeGate.Release(); }
        }
    }
}
