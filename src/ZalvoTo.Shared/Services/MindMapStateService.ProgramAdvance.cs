/*
 * Drives one Program Run forward in repeated scheduling turns until it reaches an end or waiting
 * status, or runs out of turns. Each turn rereads the run and its frozen program, normalizes
 * groups and skips, then picks pending, supported, in-scope blocks whose dependencies are ready.
 * Work blocks start as background tasks, tracked in a local map keyed by block id. Group,
 * decision, human-review, event-wait and repeat blocks are committed inline. After inline progress
 * the loop replans at once; otherwise it waits for a worker, and when nothing is runnable it
 * settles on a waiting, completed, partial or failed outcome.
 */
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private async Task<TaskBusinessProgramRun> AdvanceProgramRunCoreAsync(Guid programRootId, Guid runId, CancellationToken ct)
    {
        // Maps a block id to its in-flight worker task. The map belongs to this call alone, and
        // the finally block waits on anything still in it, so no worker outlives the method.
        var live = new Dictionary<Guid, Task>();
        try
        {
            // The loop is capped at 1152 turns; reaching the cap ends the run as partial below.
            for (var turn = 0; turn < 1152; turn++)
            {
                ct.ThrowIfCancellationRequested();
                var (program, run, frozen) = ReadProgramRun(programRootId, runId);
                // These statuses end the call at once and return the run as read; waiting statuses
                // are not among them, so a later call can resume such a run.
                if (run.Status == MediaGenerationStatusCompleted
                    || run.Status == "partial"
                    || run.Status == MediaGenerationStatusFailed
                    || run.Status == "cancelled")
                {
                    return run;
                }

                // Normalization can change block states, so the run is reread right after it. Its
                // result matters later: on an idle turn a true value makes the loop replan instead
                // of judging the outcome.
                var normalized = await NormalizeProgramRunGroupsAndSkipsAsync(programRootId, run, frozen, ct);
                (_, run, frozen) = ReadProgramRun(programRootId, runId);

                // A block that is already running or waiting is no longer "pending", so it drops
                // out of this list.
                var workBlocks = frozen.Blocks
                    .Where(block => SupportsProgramRunBlock(frozen, block) && IsProgramRunScopeActive(block, frozen, run) && RunBlock(run, block.Id).Status == "pending" && ProgramRunDependencyState(block, frozen, run) == "ready")
                    .ToArray();
                foreach (var block in workBlocks.Where(block => block.Kind == "work"))
                {
                    // A work block started in an earlier turn can still read as pending while its
                    // worker runs, so this check keeps it from being started twice.
                    if (live.ContainsKey(block.Id)) continue;
                    // Not awaited here; the task is collected in a later step once it has settled.
                    live[block.Id] = ExecuteProgramRunWorkBlockAsync(programRootId, program, frozen, runId, block, run.Input, ct);
                }

                var progressedSynchronously = false;
                foreach (var block in workBlocks.Where(block => block.Kind != "work"))
                {
                    // Any ready non-work block counts as progress, including one the default
                    // branch marks failed.
                    progressedSynchronously = true;
                    switch (block.Kind)
                    {
                        case "group":
                            await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, state => state.Status = "running", ct);
                            break;
                        case "decision":
                            // Only mode "ai" decides automatically; any other mode, or a null
                            // Decision, parks the block for review.
                            if (block.Decision?.Mode is "ai")
                            {
                                await ExecuteProgramRunAiDecisionAsync(programRootId, program, frozen, run, block, ct);
                            }
                            else
                            {
                                await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, state => state.Status = "waiting-decision", ct);
                            }

                            break;
                        case "human-review":
                            await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, state => state.Status = "waiting-decision", ct);
                            break;
                        case "event-wait":
                            // The occurrence is reserved and the program flushed before the block
                            // records the occurrence id and moves to waiting-event.
                            var occurrence = await ReserveFrozenProgramOccurrenceAsync(program, frozen, block, "event-wait", "", Guid.Empty, "program-run", runId.ToString("D"), runId, ct);
                            await FlushTaskBusinessProgramAsync(programRootId, ct);
                            await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, state =>
                            {
                                state.OccurrenceIds.Add(occurrence.Id);
                                state.Status = "waiting-event";
                            }, ct);
                            break;
                        case "repeat":
                            // The repeat cycles run inline, so this turn does not move on until
                            // they finish or throw.
                            try { await RunProgramRunRepeatCyclesAsync(programRootId, program, frozen, runId, block, run.Input, ct); }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                // A Repeat that cannot run fails with its message, and so does its run; the
                                // message still reaches the caller.
                                await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, state =>
                                {
                                    state.Status = MediaGenerationStatusFailed;
                                    state.Error = TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 4000);
                                }, CancellationToken.None);
                                await SetProgramRunStatusAsync(programRootId, runId, MediaGenerationStatusFailed, ex.Message, CancellationToken.None, finish: true);
                                throw;
                            }
                            break;
                        default:
                            await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, state =>
                            {
                                state.Status = MediaGenerationStatusFailed;
                                state.Error = "This block kind is not executable in Program Run.";
                            }, ct);
                            break;
                    }
                }

                // Snapshotted with ToArray because entries are removed from live inside the loop.
                // Awaiting a settled task rethrows its exception, so a failed worker ends this
                // method once finally has waited on the rest.
                var completedLive = live.Where(pair => pair.Value.IsCompleted).ToArray();
                foreach (var pair in completedLive)
                {
                    live.Remove(pair.Key);
                    // Observe every settled worker before the next scheduling turn.
                    await pair.Value;
                }

                // A decision/human/event/repeat commit is progress for this process, so replan
                // immediately instead of waiting for a live worker.
                if (progressedSynchronously) continue;

                if (live.Count > 0)
                {
                    // Waits for any one worker to settle; the next turn rereads the run and
                    // collects it.
                    await Task.WhenAny(live.Values);
                    continue;
                }

                // Nothing is ready and no worker is live, so this turn must decide the run's
                // outcome.
                if (workBlocks.Length == 0)
                {
                    (_, run, frozen) = ReadProgramRun(programRootId, runId);
                    var waitingEvent = run.Blocks.Any(item => item.Status == "waiting-event");
                    var waitingDecision = run.Blocks.Any(item => item.Status == "waiting-decision");
                    var waitingRecovery = run.Blocks.Any(item => item.Status == "waiting-recovery");
                    if (waitingEvent || waitingDecision || waitingRecovery)
                    {
                        // Recovery outranks event, and event outranks decision: with one block
                        // waiting-recovery and another waiting-event, the run becomes
                        // waiting-recovery.
                        var waitingStatus = waitingRecovery ? "waiting-recovery" : waitingEvent ? "waiting-event" : "waiting-decision";
                        var waitingReason = waitingRecovery
                            ? "A previously running Work has no live execution owner. Review it before retrying or stopping this Program Run."
                            : waitingEvent
                                ? "Waiting for a recorded external event."
                                : "Waiting for a reviewed business decision.";
                        await SetProgramRunStatusAsync(programRootId, runId, waitingStatus, waitingReason, ct);
                        return GetRequiredProgramRun(programRootId, runId);
                    }

                    // A turn whose normalization changed something tries another schedule before
                    // ending the run.
                    if (normalized) continue;
                    // Completed only when every supported block has a completed state or lies on a
                    // choice's unselected branch. Blocks the run engine does not support are ignored
                    // by this check.
                    if (frozen.Blocks.Where(block => SupportsProgramRunBlock(frozen, block)).ToArray().All(block => run.Blocks.Any(state => state.BlockId == block.Id && state.Status == MediaGenerationStatusCompleted) || ProgramRunSkippedByUnselectedChoice(block.Id, frozen, run)))
                    {
                        await SetProgramRunStatusAsync(programRootId, runId, MediaGenerationStatusCompleted, "", ct, finish: true);
                        return GetRequiredProgramRun(programRootId, runId);
                    }

                    // Example: with three supported blocks, one completed and two blocked by a
                    // failed dependency, the run ends partial; with none completed it ends failed.
                    var anyCompleted = run.Blocks.Any(item => item.Status == MediaGenerationStatusCompleted);
                    await SetProgramRunStatusAsync(programRootId, runId, anyCompleted ? "partial" : MediaGenerationStatusFailed, ProgramRunDependencyFailureReason, ct, finish: true);
                    return GetRequiredProgramRun(programRootId, runId);
                }
            }
        }
        finally
        {
            // Runs on every exit, including exceptions; worker errors are swallowed here because
            // each block stores its own.
            if (live.Count > 0)
            {
                try { await Task.WhenAll(live.Values); } catch { /* persisted per-block errors already captured */ }
            }
        }

        // Reached only after all 1152 turns pass without a return.
        await SetProgramRunStatusAsync(programRootId, runId, "partial", "The Program Run reached its bounded scheduling turn limit.", ct, finish: true);
        return GetRequiredProgramRun(programRootId, runId);
    }
}
