/*
 * Runs the blocks of a frozen business program snapshot against a persisted run: decisions, canvas
 * work launches, repeat iterations over a child block graph, and event waits. It also restores,
 * adjusts and describes runs kept in persistence. Each runner builds an occurrence and saves it
 * through SaveProgramOccurrenceAsync before it updates the block state through
 * SaveProgramRunBlockAsync, so the block can record the saved occurrence ID. A decision that
 * cannot be settled leaves its block in "waiting-decision" with an error instead of throwing,
 * while cancellation is always rethrown. The code-correction helpers guard node metadata with a
 * compare-before-write check and rewire automation edges, undoing their own changes when a step
 * fails.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Keeps the completed "repeat" occurrences of the same run and block whose Sequence is lower
    /// than the parent's. Every kept item has the parent's block ID, so the sort key is the same
    /// for all of them, and the stable OrderBy keeps their input order.
    /// </summary>
    private static TaskBusinessProgramOccurrence[] PreviousCompletedRepeatOccurrences(TaskBusinessProgram frozen, Guid runId,
        TaskBusinessProgramOccurrence parent, IEnumerable<TaskBusinessProgramOccurrence> occurrences)
        => occurrences.Where(item => item.ProgramRunId == runId
                && item.BlockId == parent.BlockId && item.Kind == "repeat"
                && item.Status == MediaGenerationStatusCompleted && item.Sequence < parent.Sequence)
            .OrderBy(item => frozen.Blocks.FindIndex(block => block.Id == item.BlockId)).ToArray();

    /// <summary>
    /// A null choiceId is treated as empty and the ID is trimmed before the lookup, so " yes "
    /// matches a saved choice "yes". The occurrence is saved first and the returned instance is
    /// used afterwards, so the block state records the persisted ID and result.
    /// </summary>
    private async Task<TaskBusinessProgramOccurrence> CompleteProgramDecisionAsync(TaskBusinessProgram frozen, Guid runId,
        Guid blockId, string? choiceId, TaskBusinessProgramOccurrence occurrence)
    {
        var choice = frozen.Choices.FirstOrDefault(item => item.Id == (choiceId ?? "").Trim())
            ?? throw new InvalidOperationException("The selected case is not one of the saved choices.");
        occurrence.Status = MediaGenerationStatusCompleted; occurrence.ChoiceId = choice.Id; occurrence.FinishedAt = DateTimeOffset.UtcNow;
        occurrence = await SaveProgramOccurrenceAsync(runId, occurrence);
        await SaveProgramRunBlockAsync(runId, blockId, blockState =>
        {
            blockState.Status = MediaGenerationStatusCompleted;
            blockState.ChoiceId = choice.Id;
            blockState.Result = occurrence.Result;
            blockState.OccurrenceIds.Add(occurrence.Id);
        });
        return occurrence;
    }

    /// <summary>
    /// Ready blocks are pending, inside an active scope and have all dependencies ready. If no
    /// blocks pass the settled filter, All returns true and the run counts as settled.
    /// </summary>
    private static (TaskBusinessProgramBlock[] Ready, bool Settled) ProgramRunFrontier(TaskBusinessProgram frozen, TaskBusinessProgramRun run)
    {
        var ready = frozen.Blocks.Where(block => IsProgramRunScopeActive(block, frozen, run)
            && RunBlock(run, block.Id).Status == "pending"
            && ProgramRunDependencyState(block, frozen, run) == "ready").ToArray();
        // Only top-level blocks and blocks inside a group decide whether the run is settled.
        var settled = frozen.Blocks.Where(block => block.ParentId == Guid.Empty
                || frozen.Blocks.FirstOrDefault(parent => parent.Id == block.ParentId)?.Kind == "group")
            .All(block => RunBlock(run, block.Id).Status == MediaGenerationStatusCompleted || RunBlock(run, block.Id).Status == "skipped");
        return (ready, settled);
    }

    /// <summary>
    /// Creates an "event-wait" occurrence under the runnable node and parks the block in
    /// "waiting-event". The occurrence stays open here; RestoreProgramRunAsync completes it once a
    /// matching event receipt is stored.
    /// </summary>
    private async Task<TaskBusinessProgramOccurrence> RunFrozenProgramEventWaitAsync(TaskBusinessProgramBlock block, Guid runId)
    {
        var occurrence = new TaskBusinessProgramOccurrence { ProgramRunId = runId, BlockId = block.Id, Kind = "event-wait", TaskRootId = RequireRunnableNode().Id };
        occurrence = await SaveProgramOccurrenceAsync(runId, occurrence);
        await SaveProgramRunBlockAsync(runId, block.Id, state =>
        {
            state.Status = "waiting-event";
            state.OccurrenceIds.Add(occurrence.Id);
        });
        return occurrence;
    }

    /// <summary>
    /// Asks the decision service to pick one of the frozen choices, using the block's decision
    /// description, or its title, as the question. Only a valid, confident answer saves the
    /// occurrence and completes the block. Otherwise the unsaved occurrence is returned and the
    /// block waits for a manual decision.
    /// </summary>
    private async Task<TaskBusinessProgramOccurrence> RunFrozenProgramBlockOccurrenceAsync(TaskBusinessProgram frozen,
        TaskBusinessProgramBlock block, Guid runId, string input, CancellationToken ct)
    {
        // The in-memory run is reused when it is the current one, so evidence reflects block
        // states not yet reloaded from storage.
        var run = CurrentRun?.Id == runId ? CurrentRun : await _persistence.LoadTaskBusinessProgramRunAsync(runId);
        // Evidence has one line per completed block, such as "- Draft: <result clipped to 700
        // chars>". The block's GUID stands in when the frozen program has no block with that ID.
        // With no run, evidence is empty and only the input is sent.
        var evidence = run is null ? "" : string.Join("\n", run.Blocks
            .Where(state => state.Status == MediaGenerationStatusCompleted)
            .Select(state => "- " + (frozen.Blocks.FirstOrDefault(item => item.Id == state.BlockId)?.Title ?? state.BlockId.ToString("D"))
                + ": " + TaskBusinessProgramRuntimePolicy.Clip(state.Result, 700)));
        var occurrence = new TaskBusinessProgramOccurrence { ProgramRunId = runId, BlockId = block.Id, Kind = TaskBusinessProgramOccurrenceKind.Decision, SourceInputHash = CanvasImageBatchPolicy.Hash(input) };
        string choiceId, reason;
        try
        {
            var jevResult = await _decisionService.ChooseAsync(block.Decision?.Description ?? block.Title, frozen.Choices,
                string.IsNullOrWhiteSpace(evidence) ? input : input + "\n\n" + evidence, ct);
            // The service's answer is checked against the saved choices before use, so the First
            // lookup further down always finds a match.
            if (!frozen.Choices.Any(item => item.Id == jevResult.Choice))
                throw new InvalidOperationException("The returned case is not one of the saved choices.");
            // Example: confidence 0.62 against a saved MinConfidence of 0.75 stores "Jev
            // confidence 0.62 is below the saved threshold 0.75." and leaves the block waiting.
            if (jevResult.Confidence < block.Decision!.MinConfidence)
            {
                await SaveProgramRunBlockAsync(runId, block.Id, state =>
                {
                    state.Status = "waiting-decision";
                    state.Error = $"Jev confidence {jevResult.Confidence:0.00} is below the saved threshold {block.Decision.MinConfidence:0.00}. Review this decision manually.";
                });
                return occurrence;
            }
            choiceId = jevResult.Choice;
            reason = jevResult.Reason;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any other failure, including the service throwing, only parks the block, with the
            // message clipped to 500 characters.
            await SaveProgramRunBlockAsync(runId, block.Id, state =>
            {
                state.Status = "waiting-decision";
                state.Error = "Jev judgment failed: " + TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 500);
            });
            return occurrence;
        }
        var chosen = frozen.Choices.First(item => item.Id == choiceId);
        occurrence = await SaveProgramOccurrenceAsync(runId, occurrence, item =>
        {
            item.Status = MediaGenerationStatusCompleted;
            item.ChoiceId = chosen.Id;
            // The result joins the chosen label and description with the service's reason and is
            // clipped to 12000 characters.
            item.Result = TaskBusinessProgramRuntimePolicy.Clip($"{chosen.Label}: {chosen.Description}\n\nDecision evidence: {reason}", 12000);
            item.FinishedAt = DateTimeOffset.UtcNow;
            return item;
        });
        await SaveProgramRunBlockAsync(runId, block.Id, state =>
        {
            state.Status = MediaGenerationStatusCompleted;
            state.ChoiceId = chosen.Id;
            state.Result = occurrence.Result;
            // Clears any error left by an earlier waiting-decision pass on this block.
            state.Error = "";
            state.OccurrenceIds.Add(occurrence.Id);
        });
        return occurrence;
    }

    /// <summary>
    /// Decision path built on AskForProgramDecisionAsync, which returns a conclusion, a choice ID
    /// and a confidence. The occurrence ID is passed to that call before the occurrence has been
    /// saved.
    /// </summary>
    private async Task<TaskBusinessProgramOccurrence> RunFrozenProgramDecisionAsync(TaskBusinessProgram frozen,
        TaskBusinessProgramBlock block, Guid runId, string input, CancellationToken ct)
    {
        var occurrence = new TaskBusinessProgramOccurrence { ProgramRunId = runId, BlockId = block.Id, Kind = TaskBusinessProgramOccurrenceKind.Decision, SourceInputHash = CanvasImageBatchPolicy.Hash(input) };
        (string Conclusion, string ChoiceId, string Confidence) judgment;
        try
        {
            judgment = await AskForProgramDecisionAsync(block, runId, occurrence.Id, input, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            await SaveProgramRunBlockAsync(runId, block.Id, state =>
            {
                state.Status = "waiting-decision";
                state.Error = "AI judgment failed: " + TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 500);
            });
            return occurrence;
        }
        // An "uncertain" conclusion or a choice outside the frozen list parks the block for manual
        // review. The saved error text says which of the two cases applied.
        if (judgment.Conclusion == "uncertain" || !frozen.Choices.Any(item => item.Id == judgment.ChoiceId))
        {
            await SaveProgramRunBlockAsync(runId, block.Id, state =>
            {
                state.Status = "waiting-decision";
                state.Error = judgment.Conclusion == "uncertain"
                    ? "AI judgment returned uncertain. Review this decision manually."
                    : "AI judgment did not return one of the saved choices. Review this decision manually.";
            });
            return occurrence;
        }
        occurrence.Result = TaskBusinessProgramRuntimePolicy.Clip(judgment.Conclusion, 12000);
        occurrence.Confidence = judgment.Confidence;
        // CompleteProgramDecisionAsync looks the choice up again after trimming it, then saves the
        // occurrence and completes the block.
        return await CompleteProgramDecisionAsync(frozen, runId, block.Id, judgment.ChoiceId, occurrence);
    }

    /// <summary>
    /// Launches one canvas task for a work block and records the outcome on an occurrence. A
    /// resumed occurrence is reused when TryConsumeResumedProgramOccurrence supplies one; otherwise
    /// a new occurrence is created and linked to its repeat parent, if any.
    /// </summary>
    private async Task<TaskBusinessProgramOccurrence> RunFrozenProgramWorkOccurrenceAsync(TaskBusinessProgram currentProgram,
        TaskBusinessProgram frozen, TaskBusinessProgramBlock block, Guid runId, string input,
        Guid? parentOccurrenceId, string repeatKind, string repeatIdentity, CancellationToken ct)
    {
        var occurrenceRootId = block.Work!.TargetNodeId;
        TryConsumeResumedProgramOccurrence(runId, block, out var occurrence);
        occurrence ??= new TaskBusinessProgramOccurrence { ProgramRunId = runId, BlockId = block.Id, Kind = "work",
            SourceInputHash = CanvasImageBatchPolicy.Hash(input), ParentOccurrenceId = parentOccurrenceId,
            RepeatKind = repeatKind, RepeatIdentity = repeatIdentity };
        // The occurrence is saved as "running" before the launch. RestoreProgramRunAsync resets a
        // block with such an occurrence to "pending" after an interrupted session.
        occurrence = await SaveProgramOccurrenceAsync(runId, occurrence, item =>
        {
            item.TaskRootId = occurrenceRootId;
            item.Status = "running";
            return item;
        });
        // The request reservation is released in the finally block whether the launch succeeds,
        // fails or is cancelled.
        var requestReservation = TryReserveProgramWorkRequestCapacity(currentProgram.RootId, runId);
        try
        {
            // The target node is cloned before the launch so a failed or cancelled attempt can put
            // it back.
            var root = GetNodeClone(occurrenceRootId);
            var dispatch = block.Work.Dispatch;
            var objective = string.IsNullOrWhiteSpace(input) ? block.Title : input;
            CanvasTaskLaunchResult launch;
            try
            {
                // Validation, admission and the cancellation check sit inside the inner try, so a
                // failure in any of them also restores the captured root.
                if (dispatch is not null) ValidateCanvasBusinessDispatchInputs(dispatch);
                RequireProgramRunWorkAdmission(currentProgram.RootId, runId);
                ct.ThrowIfCancellationRequested();
                launch = await ConfigureAndRunCanvasTaskAsync(occurrenceRootId, objective,
                    dispatch?.Seed.Sources.Select(source => source.Id).ToArray() ?? [], ct, false, false, false,
                    new TaskRequestLimits(requestReservation, PrototypeAutoRepairMinutes), null);
            }
            catch (Exception)
            {
                // A launch that did not complete restores the captured task root.
                if (root is not null) ReplaceNodeSnapshotWithoutUndo(root, true, true, true);
                throw;
            }
            var snapshot = launch.Snapshot;
            // Status falls back from the launch's local status to the snapshot status, then to
            // failed when neither is present.
            var status = launch.LocalStatus ?? snapshot?.Status ?? MediaGenerationStatusFailed;
            var after = GetNodeClone(occurrenceRootId);
            return await SaveProgramOccurrenceAsync(runId, occurrence, item =>
            {
                item.Status = status;
                item.Result = TaskBusinessProgramRuntimePolicy.Clip(snapshot?.Result, 12000);
                // A result hash is stored only when the snapshot reports completed; the error
                // comes from the node's "AutomationLastRunError" metadata read after the run.
                item.ResultSha256 = snapshot?.Status == MediaGenerationStatusCompleted ? CanvasImageBatchPolicy.Hash(snapshot.Result ?? "") : null;
                item.Error = TaskBusinessProgramRuntimePolicy.Clip(after?.Metadata.GetValueOrDefault("AutomationLastRunError"), 2000);
                item.FinishedAt = DateTimeOffset.UtcNow;
                return item;
            });
        }
        finally { ReleaseScopedProgramRequestCapacity(requestReservation); }
    }

    /// <summary>
    /// Runs one iteration of a repeat block: its children are scheduled in waves over the edges
    /// between them, then the parent occurrence is saved with a summary. Children that are neither
    /// ready nor skippable are left pending when the loop stops.
    /// </summary>
    private async Task<TaskBusinessProgramOccurrence> RunFrozenRepeatIterationAsync(
        TaskBusinessProgram currentProgram, TaskBusinessProgram frozen, TaskBusinessProgramBlock repeatBlock,
        Guid runId, string input, TaskBusinessProgramOccurrence parent, CancellationToken ct)
    {
        // A frozen repeat marks every child block with its parent ID.
        var children = frozen.Blocks.Where(block => block.ParentId == repeatBlock.Id).ToArray();
        var childStatuses = children.ToDictionary(block => block.Id, block => "pending");
        var childChoices = children.ToDictionary(block => block.Id, _ => "");
        var childIds = children.Select(block => block.Id).ToHashSet();
        var errors = new List<string>();
        int completed = 0, skippedCount = 0;

        // Returns true when a skipped child was skipped only because an upstream choice chose a
        // different case. Example: decision D has case A wired to X, D completes with case B, so X
        // is skipped and this returns true for X. A flow child of X is then treated the same way,
        // because the check recurses through skipped sources.
        bool HasSelectedBranch(Guid id, HashSet<Guid>? visiting = null)
        {
            if (childStatuses[id] != "skipped") return false;
            visiting ??= [];
            // Defensive cycle protection: malformed durable data must not turn
            // into infinite recursion.
            if (!visiting.Add(id)) return false;
            bool selected = false;
            foreach (var edge in frozen.Edges.Where(edge => edge.ToId == id && childIds.Contains(edge.FromId)))
            {
                var status = childStatuses[edge.FromId];
                if (edge.Kind == "choice")
                {
                    if (status == MediaGenerationStatusCompleted)
                    {
                        // The upstream decision picked this edge's case, so the skip had another
                        // cause and the branch does not count as unselected.
                        if (childChoices[edge.FromId] == edge.CaseId) return false;
                        selected = true;
                        continue;
                    }
                    if (status == "skipped" && HasSelectedBranch(edge.FromId, visiting))
                    {
                        selected = true;
                        continue;
                    }
                    return false;
                }
                if (status != MediaGenerationStatusCompleted)
                {
                    if (status == "skipped" && HasSelectedBranch(edge.FromId, visiting)) selected = true;
                    else return false;
                }
            }
            return selected;
        }
        // Answers "ready", "wait" or "skip" for a child, looking only at edges whose source is
        // another child of this repeat. Edges from outside the repeat are ignored, so a child with
        // none inside it is ready at once.
        string DependencyState(Guid id)
        {
            var dependencies = frozen.Edges.Where(edge => edge.ToId == id && childIds.Contains(edge.FromId)).ToArray();
            if (dependencies.Length == 0) return "ready";
            // Durable wire semantics. Any flow failure/skip preempts any still
            // running choice; absent a flow block, a valid choice case is ready.
            var flows = dependencies.Where(edge => edge.Kind == "flow").ToArray();
            int completedFlows = 0, selectedFlows = 0;
            foreach (var edge in flows)
            {
                var status = childStatuses[edge.FromId];
                // Flow sources that are completed or sit on an unselected branch are counted. A
                // failed, partial, cancelled or otherwise skipped source skips the child, and any
                // other status, such as running, makes it wait.
                if (status == MediaGenerationStatusCompleted) completedFlows++;
                else if (status == "skipped" && HasSelectedBranch(edge.FromId)) selectedFlows++;
                else if (status is MediaGenerationStatusFailed or "partial" or "cancelled" or "skipped") return "skip";
                else return "wait";
            }
            // When every flow source is on an unselected branch and none completed, the skip
            // spreads downstream. A merge with at least one completed flow goes on to the choice
            // edges.
            if (flows.Length > 0 && completedFlows == 0 && selectedFlows == flows.Length) return "skip";
            var choices = dependencies.Where(edge => edge.Kind == "choice").ToArray();
            if (choices.Length == 0) return "ready";
            // Example: with choice edges from D for case A and from E for case B, D completed with
            // A makes the child ready. If neither matches and D is still pending, it waits;
            // otherwise it is skipped.
            return choices.Any(edge => childStatuses[edge.FromId] == MediaGenerationStatusCompleted
                && childChoices[edge.FromId] == edge.CaseId) ? "ready"
                : choices.Any(edge => childStatuses[edge.FromId] is "pending" or "running") ? "wait" : "skip";
        }
        bool Blocked(Guid id) => DependencyState(id) == "skip";
        bool Ready(Guid id) => DependencyState(id) == "ready";

        async Task RunChildAsync(Guid id)
        {
            var block = children.Single(item => item.Id == id);
            try
            {
                // Work children launch canvas tasks tagged with this repeat occurrence as their
                // parent; other child kinds go through the repeat decision runner.
                var child = block.Kind == "work"
                    ? await RunFrozenProgramWorkOccurrenceAsync(currentProgram, frozen, block, runId, input,
                        parent.Id, "repeat", parent.Id.ToString("D"), ct)
                    : await RunFrozenRepeatAiDecisionOccurrenceAsync(currentProgram, frozen, block, runId, parent.Id, input, ct);
                // Shared dictionaries are written from children running in parallel under
                // Task.WhenAll, so their writes are locked as well as the errors list.
                lock (childStatuses) { childStatuses[id] = child.Status; childChoices[id] = child.ChoiceId; }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { lock (childStatuses) childStatuses[id] = MediaGenerationStatusFailed; lock (errors) errors.Add(TaskBusinessProgramRuntimePolicy.Clip($"{block.Title}: {ex.Message}", 700)); }
        }

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var pending = new List<Guid>();
            // The status dictionary is read here without a lock because no child task is running
            // between waves.
            foreach (var id in childIds)
                if (childStatuses[id] == "pending") pending.Add(id);
            // Skips are wire semantics rather than failures. They propagate
            // through the child DAG until no already-ready block remains.
            var blocked = pending.Where(Blocked).ToArray();
            // Skips are marked before readiness is checked, so children downstream of a new skip
            // can be resolved in the same pass.
            foreach (var id in blocked) { childStatuses[id] = "skipped"; skippedCount++; }
            var ready = pending.Where(Ready).ToArray();
            // The loop stops when a pass neither skips nor starts anything, which also covers
            // children stuck behind a waiting decision.
            if (blocked.Length == 0 && ready.Length == 0) break;
            // Every child whose selected dependency is already present runs as a wavefront.
            await Task.WhenAll(ready.Select(RunChildAsync));
        }
        foreach (var block in children)
            if (childStatuses[block.Id] == MediaGenerationStatusCompleted) completed++;
        // Example: 5 children with 3 completed, 2 skipped and no errors give completed. Any error
        // or leftover child gives partial, or failed when none completed. With no children, 0 + 0
        // equals 0 and the result is completed.
        var status = errors.Count == 0 && completed + skippedCount == children.Length ? MediaGenerationStatusCompleted
            : completed == 0 ? MediaGenerationStatusFailed : "partial";
        // Child occurrence IDs are read back from persistence by ParentOccurrenceId, because the
        // runners return only statuses and choices.
        var childOccurrences = (await _persistence.LoadTaskBusinessProgramOccurrencesAsync(runId, currentProgram.RootId))
            .Where(item => item.ParentOccurrenceId == parent.Id).ToArray();
        return await SaveProgramOccurrenceAsync(runId, parent, item =>
        {
            item.Status = status;
            item.Result = TaskBusinessProgramRuntimePolicy.Clip(string.Concat($"Repeat occurrence #{parent.Sequence}: {completed}/{children.Length} blocks completed",
                skippedCount > 0 ? $"; {skippedCount} unselected branch block(s) skipped." : "."), 12000);
            item.Error = status == MediaGenerationStatusCompleted ? "" : TaskBusinessProgramRuntimePolicy.Clip(string.Join("\n", errors.Distinct()), 2000);
            item.ChildOccurrenceIds = childOccurrences.Select(child => child.Id).Distinct().ToList();
            item.FinishedAt = DateTimeOffset.UtcNow;
            return item;
        });
    }

    /// <summary>
    /// Repairs a run when it is reopened. It first completes event waits that already have a
    /// receipt, then reschedules blocks whose work was left starting or running, and saves the run
    /// once.
    /// </summary>
    private async Task RestoreProgramRunAsync(TaskBusinessProgram frozen, TaskBusinessProgramRun run)
    {
        var occurrences = await _persistence.LoadTaskBusinessProgramOccurrencesAsync(run.Id, RequireRunnableNode().Id);
        var receipts = await _persistence.LoadTaskBusinessProgramEventReceiptsAsync(run.Id, RequireRunnableNode().Id);
        foreach (var state in run.Blocks.Where(item => item.Status == "waiting-event"))
        {
            var block = frozen.Blocks.FirstOrDefault(item => item.Id == state.BlockId);
            if (block is null) continue;
            var eventOccurrences = occurrences.Where(item => item.ProgramRunId == run.Id && item.BlockId == block.Id && item.Kind == "event-wait").ToArray();
            // The latest ID in the block's list that belongs to one of its event-wait occurrences
            // is the one checked for receipts.
            var occurrence = state.OccurrenceIds.Select(id => eventOccurrences.FirstOrDefault(item => item.Id == id)).LastOrDefault(item => item is not null);
            if (occurrence is null) continue;
            // Only the first receipt found for that occurrence is applied, because the loop breaks
            // after completing the block.
            foreach (var eventId in receipts.Where(item => item.OccurrenceId == occurrence.Id && item.BlockId == block.Id).Select(item => item.EventId).Distinct())
            {
                var receipt = receipts.First(item => item.EventId == eventId && item.OccurrenceId == occurrence.Id && item.BlockId == block.Id);
                occurrence.Status = MediaGenerationStatusCompleted;
                occurrence.Result = TaskBusinessProgramRuntimePolicy.Clip(receipt.Confirmation, 12000);
                await SaveProgramOccurrenceAsync(run.Id, occurrence);
                state.Status = MediaGenerationStatusCompleted; state.Result = occurrence.Result; state.Error = "";
                break;
            }
        }
        foreach (var state in run.Blocks)
        {
            var block = frozen.Blocks.FirstOrDefault(item => item.Id == state.BlockId);
            if (block is null) continue;
            // Work that was starting or running when the session ended is scheduled again.
            if (occurrences.Any(item => item.ProgramRunId == run.Id && item.BlockId == block.Id && item.Status is "starting" or "running"))
                state.Status = "pending";
        }
        _ = await _persistence.SaveTaskBusinessProgramRunAsync(run);
    }

    /// <summary>
    /// Clears the event token and due time of a block still waiting for an event, so its timeout no
    /// longer applies. Returns false without saving when the run or block state is missing or the
    /// block is no longer waiting.
    /// </summary>
    private async Task<bool> ResetProgramEventTimeoutAsync(Guid runId, Guid blockId, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var run = (await _persistence.LoadTaskBusinessProgramRunsAsync(RequireRunnableNode().Id)).FirstOrDefault(item => item.Id == runId);
        var state = run?.Blocks.FirstOrDefault(item => item.BlockId == blockId);
        if (run is null || state is null || state.Status != "waiting-event") return false;
        state.EventToken = null; state.EventDueAt = null;
        _ = await _persistence.SaveTaskBusinessProgramRunAsync(run);
        return true;
    }

    /// <summary>
    /// Produces a JSON array of {Title, Status, Supplied} for every block. Status comes from the
    /// latest run, or "not-run" when there is no run or no state for the block.
    /// </summary>
    private string DescribeProgramProposalBlocks(TaskBusinessProgram program, Guid proposalId,
        IEnumerable<CanvasBusinessResultChoice> results, TaskBusinessProgramRun? latest)
    {
        // Every result node in the proposal group must exist and carry a parseable block ID in
        // that metadata key, otherwise the lookup or Guid.Parse throws.
        var suppliedWork = results.Where(r => r.GroupId == proposalId).Select(r => r.NodeId)
            .Select(id => Guid.Parse(GetNodeClone(id).Metadata["TaskBusinessProgramOccurrenceBlockId"])).ToHashSet();
        return JsonSerializer.Serialize(program.Blocks.Select(b => new
        {
            b.Title,
            Status = latest?.Blocks.FirstOrDefault(s => s.BlockId == b.Id)?.Status ?? "not-run",
            Supplied = suppliedWork.Contains(b.Id),
        }).ToArray());
    }

    /// <summary>
    /// True when each ID is either empty or the given root; an empty sequence also returns true.
    /// </summary>
    private static bool IsProgramRootScoped(IEnumerable<Guid> ids, Guid rootId)
        => ids.All(id => id == Guid.Empty || id == rootId);

    /// <summary>
    /// Writes the correction state only if the node's metadata still holds the value the caller
    /// read earlier. A null previous value matches a node without the key.
    /// </summary>
    private async Task WriteCodeCorrectionStateAsync(CodeCorrection state, string? previous, CancellationToken ct)
    {
        // The state is serialized before the mutation, so the JSON written reflects the object as
        // passed in.
        var json = JsonSerializer.Serialize(state);
        await RunCanvasMutationAsync(() =>
        {
            // A deleted target node is reported as cancellation rather than as a write failure.
            var target = GetNodeClone(state.Root) ?? throw new OperationCanceledException(ct);
            if (target.Metadata.GetValueOrDefault(CodeCorrectionKey) != previous)
                throw new IOException("Correction ownership changed.");
            target.Metadata[CodeCorrectionKey] = json;
            ReplaceNodeSnapshotWithoutUndo(target, false, true, true);
        }, ct);
    }

    /// <summary>
    /// Rewires the graph so the failed node's output runs through the harness: Source→Failed,
    /// Failed→Harness, Model→Harness and Harness→Output. The direct Failed→Output edge is removed
    /// first. Links that already have a completed-output edge are skipped, so a repeated call adds
    /// nothing new.
    /// </summary>
    private async Task EnsureCodeCorrectionGraphAsync(CodeCorrection s, CancellationToken ct)
    {
        var added = new List<NodeModel>();
        var replaced = (await _nodeService.GetOutgoingAutomationEdgesAsync(s.Failed))
            .FirstOrDefault(e => e.SourceNodeId == s.Failed.ToString("D") && e.TargetNodeId == s.Output.ToString("D"));
        // The existing Source→Output edge only provides the strategy copied onto new links;
        // without it the original-output strategy is used.
        var sourceEdge = (await _nodeService.GetOutgoingAutomationEdgesAsync(s.Source))
            .FirstOrDefault(e => e.SourceNodeId == s.Source.ToString("D") && e.TargetNodeId == s.Output.ToString("D"));
        var links = new[] { (s.Source, s.Failed), (s.Failed, s.Harness), (s.Model, s.Harness), (s.Harness, s.Output) };
        // Nodes in the added list take precedence over a fresh clone when both exist.
        NodeModel? Node(Guid id) => added.FirstOrDefault(n => n.Id == id) ?? GetNodeClone(id);
        var removed = false;
        var addedLinks = new List<(Guid, Guid)>();
        try
        {
            ct.ThrowIfCancellationRequested();
            if (replaced is not null) { await _nodeService.RemoveAutomationEdgeAsync(replaced); removed = true; }
            foreach (var item in links)
            {
                if ((await _nodeService.GetOutgoingAutomationEdgesAsync(item.Item1)).Any(edge => edge.ConditionGroup == BusinessAutomationEdge.CompletedOutputLink && edge.TargetNodeId == item.Item2.ToString("D"))) continue;
                var source = Node(item.Item1) ?? throw new OperationCanceledException(ct);
                var target = Node(item.Item2) ?? throw new OperationCanceledException(ct);
                await _nodeService.AddAutomationEdgeAsync(new(source.RootId, source, target, strategy: sourceEdge?.Strategy ?? AutomationParameterPolicy.OriginalOutputStrategy));
                addedLinks.Add(item);
            }
        }
        catch (Exception)
        {
            // On failure the edges added here are removed, the removed edge is restored, and any
            // nodes recorded as added are deleted if they still exist, before the exception is rethrown.
            foreach (var link in addedLinks)
                foreach (var newEdge in (await _nodeService.GetOutgoingAutomationEdgesAsync(link.Item1)).Where(e => e.ConditionGroup == BusinessAutomationEdge.CompletedOutputLink && e.TargetNodeId == link.Item2.ToString("D")).ToList())
                    await _nodeService.RemoveAutomationEdgeAsync(newEdge);
            // The removed edge is put back only if its removal actually happened before the
            // failure.
            if (removed && replaced is not null) await _nodeService.AddAutomationEdgeAsync(replaced);
            // A node recorded as added is deleted only if it can still be found, so nodes removed
            // elsewhere do not cause a second failure.
            foreach (var node in added) if ((await GetNodeByIdAsync(node.Id)) is not null) await DeleteNodeWithHistoryAsync(node.Id);
            throw;
        }
    }
}
