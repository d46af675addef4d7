/*
 * Runs the Work side of a frozen Program run. It parses decision judgments, executes Work blocks
 * as Canvas Tasks, and decides which blocks are ready, waiting or skipped.
 * ExecuteProgramRunWorkBlockAsync marks a block running, hands it to
 * RunFrozenProgramWorkOccurrenceAsync, and copies that occurrence's status, result and error onto
 * the run block state. NormalizeProgramRunGroupsAndSkipsAsync uses ProgramRunDependencyState and
 * ProgramRunSkippedByUnselectedChoice to work out skips and group outcomes, then writes them all
 * after its scan. Cancellation and failure records are written with CancellationToken.None, so
 * they still land when the run's own token is already cancelled.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services;
public partial class MindMapStateService : ZalvoTo.Core.Interfaces.IMindMapService
{
    /// <summary>
    /// Parses a strict Program decision judgment. Anything malformed is
    /// reported as invalid.
    /// </summary>
    private static (string Status, string ChoiceId, string Reason) ParseProgramDecisionJudgment(string text)
    {
        // Any exception from parsing or reading properties, such as GetString on a non-string
        // value, becomes the invalid result instead of propagating.
        try
        {
            // The span from the first '{' to the last '}' is parsed, so prose around the JSON is
            // tolerated; "Answer: {\"status\":\"choose\"} ok" parses only the braces.
            var trimmed = (text ?? "").Trim();
            var start = trimmed.IndexOf('{');
            var end = trimmed.LastIndexOf('}');
            // A text with no '}' gives end = -1, which is below start and so is invalid.
            if (start < 0 || end < start) return ("invalid", "", "");
            using var document = JsonDocument.Parse(trimmed[start..(end + 1)]);
            var root = document.RootElement;
            // Status is trimmed and lowercased, so "Choose" is accepted; a missing property yields
            // "".
            var status = root.TryGetProperty("status", out var statusElement)
                ? statusElement.GetString()?.Trim().ToLowerInvariant() ?? ""
                : "";
            // choiceId is not checked here, so a "choose" result can carry an empty choice id.
            var choice = root.TryGetProperty("choiceId", out var choiceElement)
                ? choiceElement.GetString()?.Trim() ?? ""
                : "";
            var reason = root.TryGetProperty("reason", out var reasonElement)
                ? reasonElement.GetString()?.Trim() ?? ""
                : "";
            // Only two statuses pass, and the trimmed reason must be 1 to 2,000 characters; a
            // whitespace-only reason trims to "" and is invalid.
            if ((status != "choose" && status != "uncertain") ||
                reason.Length is < 1 or > 2_000)
            {
                return ("invalid", "", "");
            }

            return (status, choice, reason);
        }
        catch
        {
            return ("invalid", "", "");
        }
    }
    /// <summary>
    /// Executes one blocking frozen Work block and records the outcome of its
    /// occurrence on the run block state.
    /// </summary>
    private async Task ExecuteProgramRunWorkBlockAsync(
        Guid programRootId,
        TaskBusinessProgram currentProgram,
        TaskBusinessProgram frozen,
        Guid runId,
        TaskBusinessProgramBlock block,
        string input,
        CancellationToken ct)
    {
        // The block shows as running before its occurrence is reserved or launched.
        await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, state =>
        {
            state.Status = "running";
        }, ct);
        try
        {
            // Guid.Empty marks a top-level occurrence with no parent, triggered by the run itself
            // with the run id as trigger id.
            var occurrence = await RunFrozenProgramWorkOccurrenceAsync(
                currentProgram, frozen, block, runId, input, Guid.Empty,
                "program-run", runId.ToString("D"), ct);
            await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, state =>
            {
                state.Status = occurrence.Status;
                state.Result = occurrence.Result;
                state.Error = occurrence.Error;
                // OccurrenceIds accumulates across executions, while Status, Result and Error keep
                // only the latest occurrence.
                state.OccurrenceIds.Add(occurrence.Id);
            }, ct);
        }
        catch (OperationCanceledException)
        {
            // Written with CancellationToken.None so the cancelled state is stored even though ct
            // may already be cancelled.
            await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, state =>
            {
                state.Status = "cancelled";
            }, CancellationToken.None);
            // The run's own cancellation is rethrown so the run loop stops; a stop of this block's
            // Task alone ("Stop program work") leaves the block cancelled and the run settles.
            if (ct.IsCancellationRequested) throw;
        }
        catch (Exception ex)
        {
            // Other failures are recorded and swallowed, so the run loop continues; the message is
            // clipped to 2,000 characters.
            await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, state =>
            {
                state.Status = MediaGenerationStatusFailed;
                state.Error = TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 2_000);
            }, CancellationToken.None);
        }
    }
    /// <summary>
    /// Evaluates group aggregate semantics and local skip propagation in one pass
    /// and reports whether any block state changed.
    /// </summary>
    private async Task<bool> NormalizeProgramRunGroupsAndSkipsAsync(
        Guid programRootId,
        TaskBusinessProgramRun run,
        TaskBusinessProgram frozen,
        CancellationToken ct)
    {
        // Decisions for the whole pass are made before any update is written, then applied in one
        // loop.
        var changes = new List<(Guid BlockId, string Status, string Error)>();
        foreach (var block in frozen.Blocks)
        {
            var state = RunBlock(run, block.Id);
            // Only pending blocks can become skipped.
            if (state.Status == "pending" &&
                ProgramRunDependencyState(block, frozen, run) == "skip")
            {
                changes.Add((block.Id, "skipped", "This frozen branch was not selected or its dependency did not complete."));
            }
            // Group aggregation applies only to running groups; a pending group just marked
            // skipped is not evaluated further.
            if (block.Kind != "group" || state.Status != "running") continue;
            var children = frozen.Blocks.Where(child => child.ParentId == block.Id).ToArray();
            // A running group with no children completes at once.
            if (children.Length == 0)
            {
                changes.Add((block.Id, MediaGenerationStatusCompleted, ""));
                continue;
            }
            var childStates = children.Select(child => RunBlock(run, child.Id).Status).ToArray();
            // For example, children [completed, skipped] complete the group.
            if (childStates.All(value => value == MediaGenerationStatusCompleted || value == "skipped"))
            {
                changes.Add((block.Id, MediaGenerationStatusCompleted, ""));
            }
            else if (childStates.All(value => value == MediaGenerationStatusCompleted || value == "skipped" ||
                                              value == MediaGenerationStatusFailed || value == "partial" || value == "cancelled"))
            {
                if (childStates.Any(value => value == MediaGenerationStatusFailed || value == "partial" || value == "cancelled"))
                {
                    changes.Add((
                        block.Id,
                        childStates.Any(value => value == MediaGenerationStatusCompleted) ? "partial" : MediaGenerationStatusFailed,
                        "One or more grouped blocks did not complete."));
                }
            }
        }
        // Changes are written in the order they were found, using the caller's token.
        foreach (var change in changes)
        {
            await UpdateProgramRunBlockAsync(programRootId, run.Id, change.BlockId, state =>
            {
                state.Status = change.Status;
                state.Error = change.Error;
            }, ct);
        }
        // One pass's skips or completions can make more blocks decidable; the result reports
        // whether anything was written.
        return changes.Count > 0;
    }
    /// <summary>
    /// A child block receives work only while its group container is running.
    /// Children of repeat containers are never active here.
    /// </summary>
    private static bool IsProgramRunScopeActive(
        TaskBusinessProgramBlock block,
        TaskBusinessProgram frozen,
        TaskBusinessProgramRun run)
    {
        // Top-level blocks are always in scope.
        if (block.ParentId == Guid.Empty) return true;
        var parent = frozen.Blocks.FirstOrDefault(item => item.Id == block.ParentId);
        // A parent id with no matching frozen block leaves the child inactive.
        if (parent == null) return false;
        if (parent.Kind == "repeat") return false;
        // A pending, skipped or finished group keeps its children inactive.
        return parent.Kind == "group" && RunBlock(run, parent.Id).Status == "running";
    }
    /// <summary>
    /// Distinguishes inert choice branches from local failure fan-in. The visiting
    /// set avoids an infinite skip cycle.
    /// </summary>
    private static bool ProgramRunSkippedByUnselectedChoice(
        Guid blockId,
        TaskBusinessProgram frozen,
        TaskBusinessProgramRun run,
        HashSet<Guid> visiting = null)
    {
        // Only a skipped block can be an inert, unselected branch.
        if (RunBlock(run, blockId).Status != "skipped") return false;
        // The set is copied per call, so cycle tracking follows one path; a block seen again on
        // the same path returns false.
        visiting = visiting == null ? new HashSet<Guid>() : new HashSet<Guid>(visiting);
        if (!visiting.Add(blockId)) return false;
        var unselected = false;
        // Every incoming edge must be explained by a completed source, an unselected choice case,
        // or an inert skipped source; anything else means the skip came from a failure.
        foreach (var edge in frozen.Edges.Where(edge => edge.ToId == blockId))
        {
            var incoming = RunBlock(run, edge.FromId);
            if (edge.Kind == "choice")
            {
                if (incoming.Status == MediaGenerationStatusCompleted)
                {
                    // The source picked this edge's case, so the branch was selected and the skip
                    // has another cause.
                    if (incoming.ChoiceId == edge.CaseId) return false;
                    unselected = true;
                    continue;
                }
                // A skipped choice source that was itself inert passes its inertness on.
                if (incoming.Status == "skipped" && ProgramRunSkippedByUnselectedChoice(edge.FromId, frozen, run, visiting))
                {
                    unselected = true;
                    continue;
                }
                // Any other choice source status, such as failed or pending, means the skip is not
                // inert.
                return false;
            }
            // A completed flow source neither proves nor disproves inertness.
            if (incoming.Status == MediaGenerationStatusCompleted) continue;
            if (incoming.Status == "skipped" && ProgramRunSkippedByUnselectedChoice(edge.FromId, frozen, run, visiting))
            {
                unselected = true;
                continue;
            }
            // A failed, partial, cancelled or non-inert skipped flow source marks failure fan-in.
            return false;
        }
        // First throws if the id is not among the frozen blocks.
        var block = frozen.Blocks.First(item => item.Id == blockId);
        // Without edge evidence, for example with no incoming edges, a child is inert when its
        // skipped group parent was itself skipped inertly.
        if (!unselected && block.ParentId != Guid.Empty)
        {
            var parent = frozen.Blocks.FirstOrDefault(item => item.Id == block.ParentId);
            if (parent?.Kind == "group" && RunBlock(run, parent.Id).Status == "skipped" &&
                ProgramRunSkippedByUnselectedChoice(parent.Id, frozen, run, visiting))
            {
                unselected = true;
            }
        }
        // Example: one choice edge with case "x" from D; if D completed with ChoiceId "y" this
        // returns true, and if D chose "x" it returns false.
        return unselected;
    }
    /// <summary>
    /// Returns "ready", "wait" or "skip" from the block's group parent and its incoming flow and
    /// choice edges.
    /// </summary>
    private static string ProgramRunDependencyState(
        TaskBusinessProgramBlock block,
        TaskBusinessProgram frozen,
        TaskBusinessProgramRun run)
    {
        // Inside a group, the group gates the child: skipped, failed, partial or cancelled skips
        // it, and any other non-running status, completed included, returns "wait".
        if (block.ParentId != Guid.Empty &&
            frozen.Blocks.FirstOrDefault(item => item.Id == block.ParentId) is { Kind: "group" } group)
        {
            var groupStatus = RunBlock(run, group.Id).Status;
            if (groupStatus == "skipped") return "skip";
            if (groupStatus is MediaGenerationStatusFailed or "partial" or "cancelled") return "skip";
            if (groupStatus != "running") return "wait";
        }
        var incoming = frozen.Edges.Where(edge => edge.ToId == block.Id).ToArray();
        // With no incoming edges (and an open group, if any) the block is ready.
        if (incoming.Length == 0) return "ready";
        var flows = incoming.Where(edge => edge.Kind == "flow").ToArray();
        var completedFlows = 0;
        var unselectedFlows = 0;
        // The loop stops at the first flow source that is neither completed nor inert, so edge
        // order matters: a pending first source gives "wait" even if a later one failed.
        foreach (var edge in flows)
        {
            var status = RunBlock(run, edge.FromId).Status;
            if (status == MediaGenerationStatusCompleted)
            {
                completedFlows++;
                continue;
            }
            if (status == "skipped" && ProgramRunSkippedByUnselectedChoice(edge.FromId, frozen, run))
            {
                unselectedFlows++;
                continue;
            }
            if (status is MediaGenerationStatusFailed or "partial" or "cancelled" or "skipped") return "skip";
            return "wait";
        }
        // Flows that are all inert with none completed skip the block; one completed flow among
        // inert ones lets it go on to the choice check.
        if (flows.Length > 0 && completedFlows == 0 && unselectedFlows == flows.Length) return "skip";
        var choices = incoming.Where(edge => edge.Kind == "choice").ToArray();
        if (choices.Length == 0) return "ready";
        // Any choice source that completed with this edge's case makes the block ready, even while
        // other choice sources still run.
        if (choices.Any(edge =>
            {
                var source = RunBlock(run, edge.FromId);
                return source.Status == MediaGenerationStatusCompleted && source.ChoiceId == edge.CaseId;
            })) return "ready";
        // When no choice source is still pending, running or waiting for a decision, none can
        // select this block, so it is skipped.
        if (!choices.Any(edge =>
            {
                var status = RunBlock(run, edge.FromId).Status;
                return status is "pending" or "running" or "waiting-decision";
            })) return "skip";
        return "wait";
    }
    /// <summary>
    /// Reserves one occurrence, creates its Canvas Task owner, runs it, and
    /// records the outcome. The request budget reservation is always settled.
    /// </summary>
    private async Task<TaskBusinessProgramOccurrence> RunFrozenProgramWorkOccurrenceAsync(
        TaskBusinessProgram currentProgram,
        TaskBusinessProgram frozen,
        TaskBusinessProgramBlock block,
        Guid runId,
        string input,
        Guid parentOccurrenceId,
        string trigger,
        string triggerId,
        CancellationToken ct)
    {
        var programRootId = currentProgram.RootId;
        var programId = currentProgram.ProgramId;
        // The board owner is captured once; the later node write is accepted only for this owner.
        var board = CaptureBoardMutationOwner();
        bool canvasBusinessWork = IsCanvasBusinessWorkProgram(programRootId);
        // Zero means nothing was reserved; finally settles only a positive reservation.
        int requestReservation = 0;
        TaskBusinessProgramOccurrence occurrence = null;
        Guid occurrenceRootId = Guid.Empty;
        try
        {
            // The occurrence is reserved first, so every later failure can be recorded on it by
            // the catch blocks.
            occurrence = await ReserveFrozenProgramOccurrenceAsync(
                currentProgram, frozen, block, "work", input, parentOccurrenceId,
                trigger, triggerId, runId, ct);
            requestReservation = await ReserveProgramRunRequestBudgetAsync(
                programRootId, runId, block.Id, ct);
            // The operating cycle applies only to Canvas business work whose run carries a
            // CanvasOperation.
            bool operatingCycle = canvasBusinessWork &&
                GetRequiredProgramRun(programRootId, runId).CanvasOperation != null;
            // Three paths: the operating cycle creates a Canvas automation Task, plain Canvas
            // business work prepares a dispatch, and otherwise dispatch is null and a fresh
            // "ai-task" node is added.
            var dispatch = operatingCycle
                ? await CreateCanvasBusinessAutomationTaskAsync(frozen, occurrence, block, board)
                : canvasBusinessWork
                    ? PrepareCanvasBusinessTaskDispatch(frozen, block, occurrence, board)
                    : null;
            occurrenceRootId = dispatch?.Root.Id ?? await AddBusinessAutomationNodeWithIdAsync("ai-task");
            // Guid.Empty from node creation is treated as a failure to create the Task.
            if (occurrenceRootId == Guid.Empty)
            {
                throw new InvalidOperationException("The Program Run work Task could not be created.");
            }
            var root = dispatch?.Root ?? GetNodeClone(occurrenceRootId) ??
                throw new InvalidOperationException("The Program Run work Task disappeared.");
            // Only the non-dispatch path writes its own prompt and objective; title "Draft" with
            // sequence 3 gives the prompt "Draft · #3".
            if (dispatch is null)
            {
                root.Prompt = $"{block.Title} · #{occurrence.Sequence}";
                root.Response = BuildTaskBusinessProgramWorkObjective(frozen, occurrence);
            }
            var objective = dispatch?.Objective ?? root.Response;
            root.IsLoading = false;
            root.UpdatedAt = DateTime.UtcNow;
            root.Metadata ??= new(StringComparer.OrdinalIgnoreCase);
            // The V1 marker goes on non-dispatch and operating-cycle roots, not on a prepared
            // Canvas dispatch.
            if (dispatch is null || operatingCycle) root.Metadata["TaskBusinessProgramOccurrenceV1"] = "true";
            root.Metadata["TaskBusinessProgramOccurrenceProgramRoot"] = programRootId.ToString("D");
            root.Metadata["TaskBusinessProgramOccurrenceProgramId"] = programId.ToString("D");
            root.Metadata["TaskBusinessProgramOccurrenceId"] = occurrence.Id.ToString("D");
            root.Metadata["TaskBusinessProgramOccurrenceBlockId"] = block.Id.ToString("D");
            root.Metadata["TaskBusinessProgramOccurrenceSequence"] = occurrence.Sequence.ToString(CultureInfo.InvariantCulture);
            // Without a dispatch, the instruction, user request and description all mirror the
            // objective.
            if (dispatch is null)
            {
                root.Metadata["AutomationInstruction"] = root.Response;
                root.Metadata["CanvasTaskUserRequest"] = root.Response;
                root.Metadata["AutomationNodeDescription"] = root.Response;
            }
            root.Metadata["AutomationNodeRole"] = "root";
            // The node is added or replaced under the captured board owner; a refusal is raised as
            // cancellation, so the occurrence is finished as cancelled.
            if (!TryExecuteBoardOwnerMutation(board, () =>
            {
                if (GetNodeLocked(root.Id) is null) AddNodeLocked(root); else ReplaceNodeLocked(root);
            }))
            {
                    throw new OperationCanceledException(
                        "The Canvas changed before the business assignment started.");
            }
            if (dispatch is null) SelectNode(currentProgram.RootId, centerOnNode: false);
            // The Task root is recorded on the occurrence and flushed before the Task launches.
            occurrence = await UpdateTaskBusinessProgramOccurrenceAsync(programRootId, occurrence.Id, current =>
            {
                current.TaskRootId = occurrenceRootId;
                return current;
            }, ct);
            await FlushTaskBusinessProgramAsync(programRootId, ct);
            // While it runs, the Task is recorded under its Program's root, where the Program's
            // stop and running count find it.
            lock (_lock) _canvasTaskRunSerializationOwner[occurrenceRootId] = programRootId;
            var launch = await RunOwnedCanvasTaskAsync(occurrenceRootId, ct, async cancellationToken =>
            {
                // A Canvas business assignment runs with the sources of its reviewed seed.
                if (dispatch is not null) ValidateCanvasBusinessDispatchInputs(dispatch);
                // A run stopped before this Task's launch starts no further Task.
                RequireProgramRunWorkAdmission(programRootId, runId);
                // The Task gets the reserved request budget as its limit, plus the dispatch seed's
                // source ids, or an empty array without a dispatch.
                return await ConfigureAndRunCanvasTaskAsync(occurrenceRootId, objective,
                    dispatch?.Seed?.Sources.Select(source => source.Id).ToArray() ?? [], cancellationToken, false, false, false,
                    new TaskRequestLimits(requestReservation, PrototypeAutoRepairMinutes));
            }, null);
            var snapshot = GetCanvasTaskPanelSnapshot(occurrenceRootId);
            // Known snapshot statuses pass through; anything else, a missing snapshot included, is
            // failed when the launch reported failed nodes and partial otherwise.
            var status = snapshot?.Status switch
            {
                "completed" => "completed",
                "partial" => "partial",
                "cancelled" => "cancelled",
                _ => launch?.FailedNodeCount > 0 ? MediaGenerationStatusFailed : "partial"
            };
            var after = GetNodeClone(occurrenceRootId);
            occurrence = await UpdateTaskBusinessProgramOccurrenceAsync(programRootId, occurrence.Id, current =>
            {
                current.TaskRootId = occurrenceRootId;
                // The result is clipped to 12,000 characters; its hash is stored only for a
                // completed snapshot.
                current.Result = TaskBusinessProgramRuntimePolicy.Clip(snapshot?.Result, 12000);
                current.ResultSha256 = snapshot?.Status == MediaGenerationStatusCompleted ? CanvasImageBatchPolicy.Hash(snapshot.Result ?? "") : null;
                // The error prefers the node's last run error, then the snapshot result, then the
                // node response when its outcome is failed, else "".
                current.Error = after?.Metadata.GetValueOrDefault("AutomationLastRunError") is { Length: > 0 } failure
                    ? failure
                    : snapshot?.Result is { Length: > 0 } summary
                        ? summary
                        : after is not null && CanvasTaskOutcomePolicy.State(after) == MediaGenerationStatusFailed
                            ? after.Response
                            : "";
                current.Status = status;
                return current;
            }, CancellationToken.None);
            if (operatingCycle)
            {
                CompleteCanvasOperationRefresh(programRootId, runId, block.Id, occurrence, board);
            }
            return occurrence;
        }
        catch (OperationCanceledException)
        {
            // A null occurrence means the reservation itself failed, so there is nothing to
            // finish.
            if (occurrence != null)
            {
                await TryFinishTaskBusinessProgramOccurrenceAsync(
                    programRootId, occurrence.Id, "cancelled",
                    result: "", error: "The business occurrence was stopped before completion.",
                    ct: CancellationToken.None);
            }
            // Rethrown so ExecuteProgramRunWorkBlockAsync can mark the block cancelled and decide
            // whether the run stops.
            throw;
        }
        catch
        {
            if (occurrence != null)
            {
                await TryFinishTaskBusinessProgramOccurrenceAsync(
                    programRootId, occurrence.Id, MediaGenerationStatusFailed,
                    result: "", error: "The Program Run work occurrence did not complete.",
                    ct: CancellationToken.None);
            }
            throw;
        }
        finally
        {
            // The ownership entry is removed on every exit; when creation failed earlier,
            // occurrenceRootId is still Guid.Empty.
            lock (_lock) _canvasTaskRunSerializationOwner.Remove(occurrenceRootId);
            if (requestReservation > 0)
            {
                // The budget is settled with the Task root id, which is Guid.Empty if no Task was
                // created.
                await SettleProgramRunRequestBudgetAsync(
                    programRootId, runId, block.Id, occurrenceRootId, requestReservation,
                    CancellationToken.None);
            }
        }
    }
}
