/*
 * Runs the Program Run lifecycle for a business program. It starts a run from a frozen definition
 * and records the owner's inputs: Decision choices, human reviews, events, and whether a Repeat
 * continues. It also runs AI Decisions nested inside a Repeat occurrence and answers queries about
 * runs and timers. Each owner-input method first checks the block's waiting state through
 * ReadProgramRunContext. It then records an occurrence, marks the run block completed, and finally
 * hands control back to AdvanceTaskBusinessProgramRunAsync. Starting a run and the saved runtime
 * store are guarded by _taskBusinessProgramRuntimeGate, and the actual advancing happens after
 * that gate is released.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    /// <summary>
    /// Produces one completed decision occurrence inside a Repeat occurrence, working against the
    /// frozen program definition. It reserves the occurrence and then one request of the run
    /// budget. It asks either the Jev type-safe chooser or a Codex thread for a choice and writes
    /// the chosen option onto the occurrence. Any failure after the reservation marks the
    /// occurrence failed and rethrows. A budget reservation that succeeded is always settled, even
    /// on failure.
    /// </summary>
    private async Task<TaskBusinessProgramOccurrence> RunFrozenRepeatAiDecisionOccurrenceAsync(
        TaskBusinessProgram currentProgram,
        TaskBusinessProgram frozen,
        TaskBusinessProgramBlock block,
        Guid runId,
        Guid parentOccurrenceId,
        string input,
        CancellationToken ct)
    {
        // These guards throw before any occurrence or budget is reserved, so a missing setting,
        // manual mode or a disconnected bridge leaves no record behind.
        var decision = block.Decision ?? throw new InvalidOperationException("Repeat child Decision settings are missing.");
        if (decision.Mode != "ai")
            throw new InvalidOperationException("Repeat child Decision currently requires AI mode. Manual nested decisions need a resumable per-occurrence review state and are not executed yet.");
        if (_bridgeService is null)
            throw new InvalidOperationException("Repeat child AI Decision is unavailable because the local AI bridge is not connected.");
        var program = GetTaskBusinessProgramRuntime(currentProgram.RootId)
            ?? throw new InvalidOperationException("The Repeat execution history is unavailable.");
        // Evidence is built from the handoff's completed sources, with each result clipped to 900
        // characters. A null handoff makes the lifted comparison false, so both null and empty
        // fall back to the fixed placeholder line.
        var handoff = BuildProgramWorkHandoff(frozen, program, runId, block, parentOccurrenceId);
        var evidence = handoff?.Sources.Count > 0
            ? string.Join("\n", handoff.Sources.Select(source => "- " + source.Title + ": " + TaskBusinessProgramRuntimePolicy.Clip(source.Result, 900)))
            : "- No completed upstream evidence was recorded in this Repeat occurrence.";
        // The occurrence is keyed to the parent Repeat occurrence id, with the "repeat" trigger.
        // It is reserved before the try block, so the failure path always has an occurrence id to
        // mark failed.
        var occurrence = await ReserveFrozenProgramOccurrenceAsync(
            currentProgram, frozen, block, "decision", input, parentOccurrenceId,
            "repeat", parentOccurrenceId.ToString("D"), runId, ct);
        // The handoff is attached only when one was built; otherwise the reserved occurrence is
        // kept as returned.
        if (handoff is not null)
            occurrence = await UpdateTaskBusinessProgramOccurrenceAsync(currentProgram.RootId, occurrence.Id, item =>
            {
                item.Handoff = handoff;
                return item;
            }, ct);
        // Stays 0 unless the budget reservation returns a positive amount, so finally settles only
        // what was actually reserved.
        var reservation = 0;
        try
        {
            reservation = await ReserveProgramRunRequestBudgetAsync(currentProgram.RootId, runId, block.Id, ct, 1, 1);
            string choiceId;
            string trigger;
            string triggerId;
            string reason;
            // Only the exact provider value "jev" takes this branch; every other provider value
            // goes to the Codex branch below.
            if (decision.Provider == "jev")
            {
                BridgeTypeSafeChoiceResult? result;
                try
                {
                    // Criteria map each saved choice id to "label: description" with ordinal keys,
                    // so the returned Choice must match an id exactly, case included.
                    result = await _bridgeService.RunTypeSafeChoiceAsync(new BridgeTypeSafeChoiceRequest
                    {
                        State = $"BUSINESS GOAL:\n{frozen.Goal}\n\nREPEAT OCCURRENCE:\n{parentOccurrenceId:D}\n\nDECISION:\n{block.Title}\n\nPROGRAM RUN INPUT:\n{(string.IsNullOrWhiteSpace(input) ? "No extra occurrence input." : input)}\n\nCOMPLETED UPSTREAM EVIDENCE:\n{evidence}",
                        Model = "jev-latest",
                        Instructions = block.Title + ": " + decision.Question,
                        Criteria = decision.Choices.ToDictionary(item => item.Id, item => item.Label + ": " + item.Description, StringComparer.Ordinal)
                    }, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Cancellation is rethrown unwrapped, while any other bridge error becomes an
                    // InvalidOperationException with its message clipped to 500 characters. Both
                    // still reach the outer catch, which marks the occurrence failed.
                    throw new InvalidOperationException("Repeat child Jev Decision failed: " + TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 500), ex);
                }
                // A choice counts only when the result reports Success and its Choice equals a
                // saved id; a null result or an unknown id both end up as null here.
                var selected = result?.Success == true ? decision.Choices.FirstOrDefault(item => item.Id == result.Choice) : null;
                if (selected is null)
                    throw new InvalidOperationException("Repeat child Jev Decision did not return one of the saved choices.");
                // Compared after the choice is validated. With MinConfidence 0.70, a returned
                // confidence of 0.62 throws, while 0.70 passes.
                if (result!.Confidence < decision.MinConfidence)
                    throw new InvalidOperationException($"Repeat child Jev confidence {result.Confidence:0.00} is below the saved threshold {decision.MinConfidence:0.00}.");
                choiceId = selected.Id;
                reason = $"TypeSafe Jev selected {selected.Id} with confidence {result.Confidence:0.00}.";
                trigger = "jev-judgment";
                // Records the model and the confidence to three decimals. For example, model
                // "jev-latest" at 0.8341 gives "jev-latest:0.834".
                triggerId = $"{result.Model}:{result.Confidence:0.000}";
            }
            else
            {
                // The Codex path depends on the global AI settings rather than on the block, so it
                // throws whenever the current provider is not OpenAiCodex.
                if (CurrentAiSettings.Provider != AiProvider.OpenAiCodex)
                    throw new InvalidOperationException("Repeat child Codex Decision is unavailable on the current provider.");
                var snapshot = TaskAiRouting.Snapshot(CurrentAiSettings);
                // The model and reasoning effort come from the "worker" route of a settings
                // snapshot taken at this moment.
                var modelChoice = TaskAiRouting.Resolve(snapshot, "worker");
                var options = string.Join("\n", decision.Choices.Select(item => $"- {item.Id}: {item.Label} — {item.Description}"));
                // The Repeat title is read from the frozen block whose id equals this block's
                // ParentId. First throws if there is no such block, and that is caught below like
                // any other failure.
                var prompt = $"Make one small Decision inside one saved Repeat occurrence.\nDo not execute tools, browse, change permissions, spend money, contact anyone, or invent facts.\nIf the recorded upstream evidence is insufficient, return status \"uncertain\".\n\nBUSINESS GOAL:\n{frozen.Goal}\n\nREPEAT:\n{frozen.Blocks.First(item => item.Id == block.ParentId).Title}\n\nDECISION:\n{block.Title}\n\nQUESTION:\n{decision.Question}\n\nSAVED OPTIONS:\n{options}\n\nOCCURRENCE INPUT:\n{(string.IsNullOrWhiteSpace(input) ? "No extra occurrence input." : input)}\n\nCOMPLETED UPSTREAM EVIDENCE:\n{evidence}\n\nReturn only the required JSON object.";
                BridgeCodexRunResult? completion;
                try
                {
                    // The request runs read-only with no network, no web search and no approvals.
                    // The output schema forces an object with status "choose" or "uncertain", a
                    // choiceId and a reason.
                    completion = await _bridgeService.RunCodexThreadAsync(new BridgeCodexRunRequest
                    {
                        ProviderKind = "TypeScriptSdk",
                        Runtime = "TypeScriptSdk",
                        Prompt = prompt,
                        Model = modelChoice.Model,
                        ReasoningEffort = modelChoice.Effort,
                        Sandbox = "read_only",
                        Intent = "program-repeat-child-decision",
                        NodeKind = "program-repeat-child-decision",
                        TaskTextToolsRestricted = true,
                        ApprovalPolicy = "never",
                        NetworkAccessEnabled = false,
                        WebSearchMode = "disabled",
                        OutputSchemaJson = "{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"status\",\"choiceId\",\"reason\"],\"properties\":{\"status\":{\"type\":\"string\",\"enum\":[\"choose\",\"uncertain\"]},\"choiceId\":{\"type\":\"string\"},\"reason\":{\"type\":\"string\"}}}"
                    }, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Repeat child AI Decision failed: " + TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 500), ex);
                }
                // The occurrence is completed only when the completion succeeded, the status is
                // "choose" and choiceId matches a saved option. An "uncertain" answer gets its own
                // message asking for review of the Repeat.
                var judgment = ParseProgramDecisionJudgment(completion?.FinalResponse);
                var selected = judgment.Status == "choose" ? decision.Choices.FirstOrDefault(item => item.Id == judgment.ChoiceId) : null;
                if (completion?.Success != true || selected is null)
                    throw new InvalidOperationException(judgment.Status == "uncertain" ? "Repeat child AI Decision returned uncertain. Review the Repeat before another occurrence." : "Repeat child AI Decision did not return one of the saved choices.");
                choiceId = selected.Id;
                reason = judgment.Reason;
                trigger = "ai-judgment";
                triggerId = modelChoice.Model;
            }
            // Looks the choice up again from the saved list. Both branches only set choiceId from
            // a matched choice, so this lookup finds that entry.
            var chosen = decision.Choices.Single(item => item.Id == choiceId);
            return await UpdateTaskBusinessProgramOccurrenceAsync(
                currentProgram.RootId,
                occurrence.Id,
                item =>
                {
                    item.Status = "completed";
                    item.Trigger = trigger;
                    item.TriggerId = triggerId;
                    item.ChoiceId = chosen.Id;
                    // The stored result combines the option text and the decision evidence,
                    // clipped to 12,000 characters.
                    item.Result = TaskBusinessProgramRuntimePolicy.Clip(chosen.Label + ": " + chosen.Description + "\n\nDecision evidence: " + reason, 12000);
                    item.FinishedAt = DateTimeOffset.UtcNow;
                    return item;
                },
                ct);
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the failure be recorded even when ct was the reason for
            // the exception; the original exception is rethrown afterwards.
            await TryFinishTaskBusinessProgramOccurrenceAsync(
                currentProgram.RootId, occurrence.Id, "failed", "",
                "Repeat child Decision failed: " + TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 1000), CancellationToken.None);
            throw;
        }
        finally
        {
            // Settlement also uses CancellationToken.None, so a cancelled call still returns its
            // reserved request.
            if (reservation > 0)
                await SettleProgramRunRequestBudgetAsync(currentProgram.RootId, runId, block.Id, Guid.Empty, reservation, CancellationToken.None);
        }
    }

    /// <summary>
    /// Returns clones of the runs ordered newest StartedAt first. It returns an empty array when
    /// either the program or its runtime record is missing.
    /// </summary>
    public IReadOnlyList<TaskBusinessProgramRun> GetTaskBusinessProgramRuns(Guid programRootId)
    {
        var program = GetTaskBusinessProgram(programRootId);
        var runtime = program is null ? null : GetTaskBusinessProgramRuntime(programRootId);
        return runtime?.Runs.OrderByDescending(run => run.StartedAt).Select(run => CloneProgramRun(run)).ToArray() ?? [];
    }

    /// <summary>
    /// Finds the earliest due time among timer event-waits that are still waiting and belong to a
    /// run that is "running" or "waiting-event". It returns null when there is no runtime or no
    /// such occurrence.
    /// </summary>
    public DateTimeOffset? GetNextTaskBusinessProgramTimerDueAt(Guid programRootId)
    {
        var runtime = GetTaskBusinessProgramRuntime(programRootId);
        if (runtime is null) return null;
        var activeRuns = runtime.Runs
            .Where(run => run.Status is "running" or "waiting-event")
            .Select(run => run.Id)
            .ToHashSet();
        return runtime.Occurrences
            .Where(item => activeRuns.Contains(item.ProgramRunId)
                && item.Kind == "event-wait"
                && item.Status == "waiting-event"
                && item.EventSource == "timer"
                && item.EventDueAtUtc.HasValue)
            .Select(item => item.EventDueAtUtc!.Value)
            .OrderBy(value => value)
            .Select(value => (DateTimeOffset?)value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Validates and stores a new run under the runtime gate, then advances it after releasing the
    /// gate. Input is trimmed and rejected, never truncated, above 6,000 characters. maxRequests
    /// must be within 4 to 512 before LimitCanvasContinuationRunRequests is applied: 3 throws,
    /// while the default 96 passes through.
    /// </summary>
    public async Task<TaskBusinessProgramRun> StartTaskBusinessProgramRunAsync(Guid programRootId, int expectedProgramRevision, string? input = null, int maxRequests = 96, CancellationToken ct = default)
    {
        EnsureDesktopTaskAdmission();
        input = (input ?? "").Trim();
        if (input.Length > 6000)
            throw new InvalidOperationException("Program Run input must contain at most 6,000 characters; it was not truncated.");
        // The board owner is captured before waiting on the gate, so a Canvas change made while
        // waiting makes the later owner mutation fail.
        var startBoard = CaptureBoardMutationOwner();
        await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
        TaskBusinessProgramRun created;
        try
        {
            var program = GetTaskBusinessProgram(programRootId)
                ?? throw new InvalidOperationException("Create the business program before starting it.");
            // The caller's revision must match the stored revision exactly, so starting from a
            // stale view of the program throws.
            if (program.Revision != expectedProgramRevision)
                throw new InvalidOperationException("The business program changed. Reload it before starting a Program Run.");
            var runtime = ReadOrCreateTaskBusinessProgramRuntime(program);
            ValidateCanvasBusinessWorkStart(program);
            if (maxRequests is < 4 or > 512)
                throw new InvalidOperationException("Choose a Program Run request limit between 4 and 512.");
            if (runtime.Runs.Count >= 128)
                throw new InvalidOperationException("This business program reached its saved Program Run limit.");
            // Only one unfinished run per program is allowed. Any run that is running or waiting
            // on an event, decision or recovery blocks a new start, and a cap of 128 saved runs
            // applies as well.
            if (runtime.Runs.Any(run => run.Status is "running" or "waiting-event" or "waiting-decision" or "waiting-recovery"))
                throw new InvalidOperationException("This business program already has an unfinished Program Run.");
            maxRequests = LimitCanvasContinuationRunRequests(programRootId, maxRequests);
            // The run stores the serialized program as its definition, so later edits to the
            // program do not change what this run executes. Each block gets a fresh state entry.
            created = new TaskBusinessProgramRun
            {
                Id = Guid.NewGuid(),
                ProgramRevision = program.Revision,
                DefinitionJson = TaskBusinessProgramPolicy.Serialize(program),
                Input = input,
                Status = "running",
                MaxRequests = maxRequests,
                StartedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow,
                Blocks = program.Blocks.Select(block => new TaskBusinessProgramRunBlockState { BlockId = block.Id }).ToList()
            };
            // If the board owner mutation fails, nothing has been added or saved yet, and the
            // start is reported as cancelled.
            if (!TryExecuteBoardOwnerMutation(startBoard, () => MarkCanvasBusinessWorkStarted(program)))
                throw new OperationCanceledException("The Canvas changed before its business run started.");
            RegisterCanvasContinuationRun(programRootId);
            runtime.Runs.Add(created);
            TouchTaskBusinessProgramRuntime(runtime, program);
            await SaveTaskBusinessProgramRuntimeAsync(program, runtime, ct);
        }
        finally
        {
            _taskBusinessProgramRuntimeGate.Release();
        }
        // The run is saved before advancing, so it remains recorded even if advancing throws.
        return await AdvanceTaskBusinessProgramRunAsync(programRootId, created.Id, ct);
    }

    /// <summary>
    /// Applies the owner's choice to a Decision block that is waiting for one. A null or unknown
    /// choiceId throws before anything is recorded. The note becomes the occurrence input, the
    /// choice id becomes its trigger id, and the occurrence id is appended to the block before the
    /// run advances.
    /// </summary>
    public async Task<TaskBusinessProgramRun> ChooseTaskBusinessProgramRunDecisionAsync(Guid programRootId, Guid runId, Guid blockId, string? choiceId, string? note = null, CancellationToken ct = default)
    {
        var (program, run, frozenProgram, block, blockState) = ReadProgramRunContext(programRootId, runId, blockId);
        if (block.Kind != "decision" || blockState.Status != "waiting-decision")
            throw new InvalidOperationException("This Program Run block is not waiting for a decision.");
        var choice = block.Decision?.Choices.FirstOrDefault(item => item.Id == choiceId)
            ?? throw new InvalidOperationException("The selected Decision choice is not in this Program Run.");
        var occurrence = await ReserveFrozenProgramOccurrenceAsync(
            program, frozenProgram, block, "decision", note, Guid.Empty, "owner", choice.Id, run.Id, ct);
        occurrence = await UpdateTaskBusinessProgramOccurrenceAsync(programRootId, occurrence.Id, item =>
        {
            item.Status = "completed";
            item.ChoiceId = choice.Id;
            item.Result = TaskBusinessProgramRuntimePolicy.Clip($"{choice.Label}: {choice.Description}", 12000);
            item.FinishedAt = DateTimeOffset.UtcNow;
            return item;
        }, ct);
        await UpdateProgramRunBlockAsync(programRootId, runId, blockId, blockState =>
        {
            blockState.Status = "completed";
            blockState.ChoiceId = choice.Id;
            blockState.Result = occurrence.Result;
            blockState.OccurrenceIds.Add(occurrence.Id);
        }, ct);
        return await AdvanceTaskBusinessProgramRunAsync(programRootId, runId, ct);
    }

    /// <summary>
    /// Completes a waiting human-review block with the owner's note. The note is trimmed first, so
    /// a null, empty or whitespace-only note, or one over 6,000 characters, is rejected. The note,
    /// clipped to 12,000 characters, becomes both the occurrence result and the block result.
    /// </summary>
    public async Task<TaskBusinessProgramRun> ResolveTaskBusinessProgramRunHumanReviewAsync(Guid programRootId, Guid runId, Guid blockId, string note, CancellationToken ct = default)
    {
        note = (note ?? "").Trim();
        if (note.Length is < 1 or > 6000)
            throw new InvalidOperationException("Record the owner decision.");
        var (program, run, frozenProgram, block, blockState) = ReadProgramRunContext(programRootId, runId, blockId);
        if (block.Kind != "human-review" || blockState.Status != "waiting-decision")
            throw new InvalidOperationException("This Program Run block is not waiting for owner review.");
        var occurrence = await ReserveFrozenProgramOccurrenceAsync(
            program, frozenProgram, block, "human-review", note, Guid.Empty, "owner", "", run.Id, ct);
        occurrence = await UpdateTaskBusinessProgramOccurrenceAsync(programRootId, occurrence.Id, item =>
        {
            item.Status = "completed";
            item.Result = TaskBusinessProgramRuntimePolicy.Clip(note, 12000);
            item.FinishedAt = DateTimeOffset.UtcNow;
            return item;
        }, ct);
        await UpdateProgramRunBlockAsync(programRootId, runId, blockId, blockState =>
        {
            blockState.Status = "completed";
            blockState.Result = occurrence.Result;
            blockState.OccurrenceIds.Add(occurrence.Id);
        }, ct);
        return await AdvanceTaskBusinessProgramRunAsync(programRootId, runId, ct);
    }

    /// <summary>
    /// Delivers an event to a waiting event-wait block. It requires exactly one recorded occurrence
    /// on the block, which is the waiting occurrence, and records the event there. The block's
    /// result is copied from that occurrence, and no new occurrence id is appended.
    /// </summary>
    public async Task<TaskBusinessProgramRun> RecordTaskBusinessProgramRunEventAsync(Guid programRootId, Guid runId, Guid blockId, string? eventId, string? correlation, string? observation, CancellationToken ct = default)
    {
        var (_, _, _, block, blockState) = ReadProgramRunContext(programRootId, runId, blockId);
        if (block.Kind != "event-wait" || blockState.Status != "waiting-event" || blockState.OccurrenceIds.Count != 1)
            throw new InvalidOperationException("This Program Run block is not waiting for an event.");
        var occurrence = await RecordTaskBusinessProgramEventAsync(programRootId, blockState.OccurrenceIds[0], eventId, correlation, observation, ct);
        await UpdateProgramRunBlockAsync(programRootId, runId, blockId, blockState =>
        {
            blockState.Status = "completed";
            blockState.Result = occurrence.Result;
        }, ct);
        return await AdvanceTaskBusinessProgramRunAsync(programRootId, runId, ct);
    }

    /// <summary>
    /// Settles a Repeat waiting for owner review. Stopping completes the block, clears any error,
    /// and sets or appends a stop note to the existing result. Continuing runs more cycles with the
    /// run's original input. Either way the run is then advanced.
    /// </summary>
    public async Task<TaskBusinessProgramRun> ContinueTaskBusinessProgramRunRepeatAsync(Guid programRootId, Guid runId, Guid blockId, bool continueRepeat, CancellationToken ct = default)
    {
        var (program, run, frozenProgram, block, blockState) = ReadProgramRunContext(programRootId, runId, blockId);
        if (block.Kind != "repeat" || blockState.Status != "waiting-decision")
            throw new InvalidOperationException("This Program Run block is not waiting for a Repeat decision.");
        if (!continueRepeat)
        {
            await UpdateProgramRunBlockAsync(programRootId, runId, blockId, item =>
            {
                item.Status = "completed";
                item.Error = "";
                item.Result = string.IsNullOrWhiteSpace(item.Result)
                    ? "Repeat stopped after reviewed occurrences."
                    : item.Result + "\nRepeat stopped by owner review.";
            }, ct);
            return await AdvanceTaskBusinessProgramRunAsync(programRootId, runId, ct);
        }
        await RunProgramRunRepeatCyclesAsync(programRootId, program, frozenProgram, run.Id, block, run.Input, ct);
        return await AdvanceTaskBusinessProgramRunAsync(programRootId, runId, ct);
    }

}
