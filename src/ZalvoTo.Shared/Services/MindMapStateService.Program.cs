/*
 * Runs the AI-driven steps of a business Program Run: repeating a Repeat block and choosing an
 * outcome for a Decision block. RunProgramRunRepeatCyclesAsync runs one occurrence after another.
 * After each completed occurrence it asks EvaluateProgramRunRepeatAsync whether to continue, and
 * it pauses when two occurrences record the same evidence. Both the Repeat evaluator and
 * ExecuteProgramRunAiDecisionAsync ask either the TypeSafe Jev choice service or a read-only Codex
 * thread. Each reserves request budget before that call and settles it in a finally block. Every
 * outcome is written back through UpdateProgramRunBlockAsync as a block status of running,
 * completed, failed or waiting-decision, which hands the block to manual review.
 */
using System.Text;
using System.Text.Json;
using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;
using Newtonsoft.Json;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    /// <summary>
    /// Repeats one block until the saved maximum, a stop judgment, a pause or a failure ends it.
    /// Each pass sets the block to running, runs one occurrence, records it, and then either
    /// returns or loops again. The loop repeats only when the AI answers "continue" and the
    /// evidence changed.
    /// </summary>
    private async Task RunProgramRunRepeatCyclesAsync(
        Guid programRootId, TaskBusinessProgram currentProgram,
        TaskBusinessProgram frozen, Guid runId, TaskBusinessProgramBlock block,
        string input, CancellationToken ct)
    {
        // A Repeat block without settings is a caller error, so this throws rather than writing a
        // status.
        var repeat = block.Repeat ?? throw new InvalidOperationException("Repeat settings are missing.");
        var automaticRound = 0;
        // automaticRound grows only after a "continue" judgment, so this bound caps back-to-back
        // automatic cycles; manual or stopping paths return well before it.
        while (automaticRound < TaskFinalHandoffMaxInputs)
        {
            await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, item =>
            { item.Status = "running"; item.Error = ""; }, ct);
            var occurrence = await RunFrozenProgramRepeatOccurrenceAsync(
                currentProgram, frozen, block, runId, input, ct);
            await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, item =>
            {
                // The occurrence is added to the block before the checks below, so the maximum
                // test counts it as well.
                item.OccurrenceIds.Add(occurrence.Id);
                item.Result = occurrence.Result;
                item.Error = occurrence.Error;
                item.Status = occurrence.Status;
            }, ct);
            // A failed or unfinished occurrence ends the cycle, and the block keeps that
            // occurrence's status and error.
            if (occurrence.Status != MediaGenerationStatusCompleted) return;
            // The run is read again because the update above changed it. The count then covers
            // every occurrence this block holds in the run, including ones from earlier calls.
            var run = ReadProgramRun(programRootId, runId).Item2;
            var state = RunBlock(run, block.Id);
            // With MaxOccurrences 3, the third recorded occurrence gives a count of 3, so the
            // block completes here without asking for a judgment.
            if (state.OccurrenceIds.Count >= repeat.MaxOccurrences)
            {
                await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, item =>
                {
                    item.Status = MediaGenerationStatusCompleted;
                    item.Error = "";
                    item.Result = occurrence.Result + $"\nRepeat reached the saved maximum of {repeat.MaxOccurrences} occurrence(s).";
                }, ct);
                return;
            }
            // Any mode other than "ai" stops after each completed occurrence and waits for a
            // person to choose the next step.
            if (repeat.Mode != "ai")
            {
                await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, item =>
                    item.Status = "waiting-decision", ct);
                return;
            }

            (string Status, string Reason) judgment;
            try
            {
                // The evaluator turns most bridge errors into "uncertain"; only an
                // InvalidOperationException, such as missing settings or history, reaches the
                // catch below.
                judgment = await EvaluateProgramRunRepeatAsync(programRootId, currentProgram,
                    frozen, runId, block, occurrence, ct);
            }
            catch (InvalidOperationException ex)
            {
                // CancellationToken.None lets the pause be recorded even when the caller's token
                // was cancelled while the judgment was pending.
                await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, item =>
                {
                    item.Status = "waiting-decision";
                    item.Error = "Automatic Repeat paused: "
                        + TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 500);
                }, CancellationToken.None);
                return;
            }
            // The no-progress check runs only when the judgment is "continue", because a stop or
            // uncertain answer pauses or ends the block anyway.
            var noProgress = judgment.Status == "continue"
                && ProgramRunRepeatEvidenceDidNotChange(programRootId, runId, block.Id, occurrence);
            var noProgressReason = noProgress
                ? "Automatic Repeat paused: the latest two completed occurrences produced the same recorded child results. Review before spending another cycle."
                : "";
            var judgmentText = $"Repeat judgment: {judgment.Status}. {judgment.Reason}"
                + (noProgress ? "\n" + noProgressReason : "");
            // The judgment text is added to the occurrence's own result, clipped to 12000
            // characters, so the reason stays with that occurrence.
            occurrence = await UpdateTaskBusinessProgramOccurrenceAsync(programRootId, occurrence.Id, item =>
            { item.Result = TaskBusinessProgramRuntimePolicy.Clip(item.Result + "\n" + judgmentText, 12000); return item; }, ct);
            await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, item =>
            {
                item.Result = occurrence.Result;
                // An uncertain judgment shows its reason as the block error; "stop" and a valid
                // "continue" clear the error.
                item.Error = noProgress ? noProgressReason
                    : judgment.Status == "uncertain" ? judgment.Reason : "";
                // "continue" keeps the block running for the next pass, "stop" completes it, and
                // anything else, or a detected lack of progress, waits for review.
                item.Status = noProgress ? "waiting-decision" : judgment.Status switch
                {
                    "continue" => "running",
                    "stop" => MediaGenerationStatusCompleted,
                    _ => "waiting-decision"
                };
            }, ct);
            if (judgment.Status != "continue" || noProgress) return;
            automaticRound++;
        }
        // Reached only when the automatic round limit runs out on a run of consecutive "continue"
        // judgments.
        await UpdateProgramRunBlockAsync(programRootId, runId, block.Id, item =>
        {
            item.Status = "waiting-decision";
            item.Error = "Automatic Repeat paused after 32 consecutive occurrences. Review before continuing.";
        }, ct);
    }

    /// <summary>
    /// Reports whether the latest completed Repeat occurrence and the one before it recorded the
    /// same child results. It compares a hash of each occurrence's child occurrences; when either
    /// side has no children it returns false.
    /// </summary>
    private bool ProgramRunRepeatEvidenceDidNotChange(Guid programRootId, Guid runId,
        Guid repeatBlockId, TaskBusinessProgramOccurrence current)
    {
        // With no runtime history there is nothing to compare, so progress is assumed.
        var runtime = GetTaskBusinessProgramRuntime(programRootId);
        if (runtime == null) return false;
        // The previous occurrence is the completed repeat occurrence of this run and block with
        // the highest Sequence below the current one. Failed occurrences in between are skipped.
        var previous = runtime.Occurrences
            .Where(item => item.ProgramRunId == runId && item.BlockId == repeatBlockId
                && item.Kind == "repeat" && item.Status == MediaGenerationStatusCompleted
                && item.Sequence < current.Sequence)
            .OrderByDescending(item => item.Sequence)
            .FirstOrDefault();
        if (previous == null) return false;

        // Builds a fingerprint for each child: block id, status and result hash, using the stored
        // SHA-256 when there is one. Sequence is used only for ordering and is left out of the
        // fingerprint, so two rounds whose children give the same blocks, statuses and results
        // hash equal.
        string Signature(TaskBusinessProgramRuntime runtime, Guid parentId)
        {
            var fingerprints = runtime.Occurrences
                .Where(item => item.ParentOccurrenceId == parentId)
                .OrderBy(item => item.BlockId)
                .ThenBy(item => item.Sequence)
                .Select(item => string.Join("|", item.BlockId.ToString("D"), item.Status,
                    item.ResultSha256 ?? CanvasImageBatchPolicy.Hash(item.Result ?? "")))
                .ToArray();
            // No children gives an empty signature, which the final check treats as not
            // comparable.
            return fingerprints.Length == 0 ? "" : CanvasImageBatchPolicy.Hash(string.Join("\n", fingerprints));
        }
        var previousSignature = Signature(runtime, previous.Id);
        var currentSignature = Signature(runtime, current.Id);
        // Example: if both occurrences have children A completed with hash h1 and B completed with
        // hash h2, the joined strings match, the hashes match and this returns true.
        return previousSignature.Length > 0
               && string.Equals(previousSignature, currentSignature, StringComparison.Ordinal);
    }

    /// <summary>
    /// Asks for a continue, stop or uncertain verdict on a completed Repeat occurrence. Failures of
    /// the AI call come back as "uncertain" with a reason, not as exceptions; cancellation is still
    /// rethrown.
    /// </summary>
    private async Task<(string Status, string Reason)> EvaluateProgramRunRepeatAsync(
        Guid programRootId, TaskBusinessProgram currentProgram, TaskBusinessProgram frozen,
        Guid runId, TaskBusinessProgramBlock block, TaskBusinessProgramOccurrence occurrence,
        CancellationToken ct)
    {
        var repeat = block.Repeat ?? throw new InvalidOperationException("Repeat settings are missing.");
        // The bridge check comes before the budget reservation, so a missing bridge costs no
        // budget.
        if (_bridgeService == null)
            return ("uncertain", "AI judgment is unavailable. Review this Repeat manually.");
        // The reservation is settled in the finally block on every path after this line, including
        // the early returns.
        var reservation = await ReserveProgramRunRequestBudgetAsync(programRootId, runId, block.Id, ct);
        try
        {
            var runtime = GetTaskBusinessProgramRuntime(programRootId)
                ?? throw new InvalidOperationException("The Repeat execution history is unavailable.");
            // The evidence is the occurrence's child results in start order, each clipped to 1000
            // characters. When there are no children the occurrence's own result is used.
            var children = runtime.Occurrences
                .Where(item => item.ParentOccurrenceId == occurrence.Id)
                .OrderBy(item => item.StartedAt).ToArray();
            var evidence = children.Length == 0 ? occurrence.Result
                : string.Join("\n", children.Select(item => "- " + item.Title + ": "
                    + TaskBusinessProgramRuntimePolicy.Clip(item.Result, 1000)));
            if (string.IsNullOrWhiteSpace(evidence)) evidence = "- No completed Repeat evidence was recorded.";
            // Jev chooses between the two saved conditions keyed "continue" and "stop", so any
            // other choice is treated as invalid below.
            if (repeat.Provider == "jev")
            {
                BridgeTypeSafeChoiceResult? jevResult;
                try
                {
                    jevResult = await _bridgeService.RunTypeSafeChoiceAsync(new BridgeTypeSafeChoiceRequest
                    {
                        State = $"BUSINESS GOAL:\n{frozen.Goal}\n\nREPEAT:\n{block.Title}\n\nPROGRAM RUN INPUT:\n{(string.IsNullOrWhiteSpace(ReadProgramRun(programRootId, runId).Item2.Input) ? "No extra run input." : ReadProgramRun(programRootId, runId).Item2.Input)}\n\nLATEST OCCURRENCE EVIDENCE:\n{evidence}",
                        Model = "jev-latest",
                        Instructions = "Choose whether this reviewed Repeat should continue or stop from the saved conditions and evidence.",
                        Criteria = new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["continue"] = repeat.ContinueCondition,
                            ["stop"] = repeat.StopCondition
                        }
                    }, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    return ("uncertain", "Jev Repeat judgment failed: "
                        + TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 500));
                }
                // A failed call, a missing result or a choice other than continue or stop all
                // become "uncertain".
                if (jevResult?.Success != true
                    || jevResult.Choice is not ("continue" or "stop"))
                    return ("uncertain", "Jev did not return a valid Repeat choice. Review manually.");
                // Example: confidence 0.62 against a saved threshold of 0.75 yields "uncertain"
                // with both values in the reason.
                if (jevResult.Confidence < repeat.MinConfidence)
                    return ("uncertain", $"Jev confidence {jevResult.Confidence:0.00} is below the saved threshold {repeat.MinConfidence:0.00}. Review manually.");
                return (jevResult.Choice, $"TypeSafe Jev selected {jevResult.Choice} with confidence {jevResult.Confidence:0.00}.");
            }
            // The Codex path needs the OpenAI Codex provider; any other provider is answered with
            // "uncertain" and no call is made.
            if (CurrentAiSettings.Provider != AiProvider.OpenAiCodex)
                return ("uncertain", "Codex Repeat judgment is unavailable on the current provider. Review manually.");
            var snapshot = TaskAiRouting.Snapshot(CurrentAiSettings);
            // The model and reasoning effort come from the "worker" route of a snapshot of the
            // current AI settings.
            var modelChoice = TaskAiRouting.Resolve(snapshot, "worker");
            var prompt = $$"""
Decide whether one bounded business Repeat should continue from the recorded evidence.
Do not execute tools, browse, change permissions, spend money, contact anyone, or invent facts.
Return uncertain when the saved conditions cannot be decided from the evidence.

BUSINESS GOAL:
{{frozen.Goal}}

REPEAT:
{{block.Title}}

CONTINUE WHEN:
{{repeat.ContinueCondition}}

STOP WHEN:
{{repeat.StopCondition}}

NEXT OCCURRENCE INPUT RULE:
{{repeat.NextInput}}

LATEST OCCURRENCE EVIDENCE:
{{evidence}}

Return only the required JSON object.
""";
            BridgeCodexRunResult? result;
            try
            {
                // The thread runs read-only, with no network, web search or approvals. Its output
                // schema limits status to continue, stop or uncertain.
                result = await _bridgeService.RunCodexThreadAsync(new()
                {
                    ProviderKind = "TypeScriptSdk", Runtime = "TypeScriptSdk",
                    Prompt = prompt, Model = modelChoice.Model,
                    ReasoningEffort = modelChoice.Effort,
                    Sandbox = "read_only", Intent = "program-repeat-decision",
                    NodeKind = "program-repeat-decision",
                    TaskTextToolsRestricted = true,
                    ApprovalPolicy = "never",
                    NetworkAccessEnabled = false,
                    WebSearchMode = "disabled",
                    OutputSchemaJson = "{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"status\",\"reason\"],\"properties\":{\"status\":{\"type\":\"string\",\"enum\":[\"continue\",\"stop\",\"uncertain\"]},\"reason\":{\"type\":\"string\"}}}"
                }, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return ("uncertain", "AI Repeat judgment failed: "
                    + TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 500));
            }
            // A failed run or an unparsable response both become "uncertain", so callers only ever
            // see continue, stop or uncertain.
            var judgment = ParseProgramRepeatJudgment(result?.FinalResponse);
            if (result?.Success != true || judgment.Status == "invalid")
                return ("uncertain", "AI Repeat judgment did not return a valid result. Review manually.");
            return judgment.Status == "uncertain"
                ? ("uncertain", judgment.Reason)
                : (judgment.Status, judgment.Reason);
        }
        finally
        {
            // Settling uses CancellationToken.None so the reservation is released even after
            // cancellation. Guid.Empty is passed because no occurrence is tied to this request.
            await SettleProgramRunRequestBudgetAsync(programRootId, runId, block.Id, Guid.Empty, reservation, CancellationToken.None);
        }
    }

    /// <summary>
    /// Takes the text from the first '{' to the last '}' and parses that as JSON, so prose around
    /// the object is allowed. Any parse error, or a property that is not a string, gives
    /// ("invalid", "").
    /// </summary>
    private static (string Status, string Reason) ParseProgramRepeatJudgment(string? text)
    {
        try
        {
            var raw = (text ?? "").Trim();
            var start = raw.IndexOf('{'); var end = raw.LastIndexOf('}');
            // Text with no braces, or with the last '}' before the first '{', cannot hold an
            // object.
            if (start < 0 || end < start) return ("invalid", "");
            using var document = JsonDocument.Parse(raw[start..(end + 1)]);
            var root = document.RootElement;
            // Status is trimmed and lowercased, so "STOP" is accepted. Example: "Done:
            // {\"status\":\"STOP\",\"reason\":\" goal met \"}" gives ("stop", "goal met").
            var status = root.TryGetProperty("status", out var s)
                ? s.GetString()?.Trim().ToLowerInvariant() ?? "" : "";
            var reason = root.TryGetProperty("reason", out var r)
                ? r.GetString()?.Trim() ?? "" : "";
            // An empty reason, or one longer than 2000 characters, makes the whole result invalid
            // even when the status is valid.
            return status is "continue" or "stop" or "uncertain"
                   && reason.Length is >= 1 and <= 2000
                ? (status, reason) : ("invalid", "");
        }
        catch { return ("invalid", ""); }
    }

    /// <summary>
    /// Advances the run until it ends, pauses, fails or is cancelled; the Program Run scheduler
    /// starts every block whose dependencies allow it.
    /// </summary>
    private Task<TaskBusinessProgramRun> AdvanceTaskBusinessProgramRunCoreAsync(
        Guid programRootId, Guid runId, CancellationToken ct = default) =>
        AdvanceProgramRunCoreAsync(programRootId, runId, ct);

    /// <summary>
    /// Picks one saved choice for a Decision block from the goal, the run input and the results of
    /// completed blocks. It then records the choice as a completed "decision" occurrence and
    /// completes the block. Bad configuration and Jev errors fail the block; doubtful answers leave
    /// it waiting for a manual decision.
    /// </summary>
    private async Task ExecuteProgramRunAiDecisionAsync(Guid programRootId,
        TaskBusinessProgram currentProgram, TaskBusinessProgram frozen,
        TaskBusinessProgramRun run, TaskBusinessProgramBlock block, CancellationToken ct)
    {
        // Missing choices fail the block instead of pausing it, since neither the AI nor a
        // reviewer has options to choose from.
        if (block.Decision == null)
        {
            await UpdateProgramRunBlockAsync(programRootId, run.Id, block.Id, item =>
            {
                item.Status = "failed";
                item.Error = "Decision choices are missing. Save this decision and run again.";
            }, ct);
            return;
        }
        // Without a bridge the evidence is left for manual review and no budget is reserved.
        if (_bridgeService == null)
        {
            await UpdateProgramRunBlockAsync(programRootId, run.Id, block.Id, item =>
            {
                item.Status = "waiting-decision";
                item.Error = "Submitted work and your saved criteria are ready, but autonomous judgment is unavailable. Review the evidence and choose the next step.";
            }, ct);
            return;
        }
        var reservation = await ReserveProgramRunRequestBudgetAsync(programRootId, run.Id, block.Id, ct);
        try
        {
            // The evidence is up to the first 24 completed blocks with non-empty results, each
            // clipped to 500 characters. Single requires every run block to match exactly one
            // block in the frozen program, and throws otherwise.
            var evidence = string.Join("\n", run.Blocks
                .Where(item => item.Status == MediaGenerationStatusCompleted && !string.IsNullOrWhiteSpace(item.Result))
                .Select(item => "- " + frozen.Blocks.Single(b => b.Id == item.BlockId).Title + ": "
                    + TaskBusinessProgramRuntimePolicy.Clip(item.Result, 500)).Take(24));
            if (string.IsNullOrWhiteSpace(evidence)) evidence = "- No completed upstream evidence was recorded.";
            // Both provider branches below must set these four values before they reach the shared
            // recording code after them.
            string choiceId;
            string reason;
            string kind;
            string model;
            if (block.Decision.Provider == "jev")
            {
                BridgeTypeSafeChoiceResult? jevResult;
                try
                {
                    // The saved choices become the Jev criteria, keyed by choice id, so a valid
                    // answer is one of those ids.
                    jevResult = await _bridgeService.RunTypeSafeChoiceAsync(new BridgeTypeSafeChoiceRequest
                    {
                        State = $"BUSINESS GOAL:\n{frozen.Goal}\n\nPROGRAM RUN INPUT:\n{(string.IsNullOrWhiteSpace(run.Input) ? "No extra run input." : run.Input)}\n\nCOMPLETED EVIDENCE:\n{evidence}",
                        Model = "jev-latest",
                        Instructions = block.Title + ": " + block.Decision.Question,
                        Criteria = block.Decision.Choices.ToDictionary(item => item.Id, item => item.Description, StringComparer.Ordinal)
                    }, ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Bridge errors fail the block; only cancellation propagates to the caller.
                    await UpdateProgramRunBlockAsync(programRootId, run.Id, block.Id, item =>
                    { item.Status = "failed"; item.Error = TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 4000); }, CancellationToken.None);
                    return;
                }
                // An unsuccessful result, or a choice id that is not saved, leaves jevChoice null.
                // For Jev this fails the block, while the Codex path below only pauses it.
                var jevChoice = jevResult?.Success == true
                    ? block.Decision.Choices.FirstOrDefault(item => item.Id == jevResult.Choice) : null;
                if (jevChoice == null)
                {
                    await UpdateProgramRunBlockAsync(programRootId, run.Id, block.Id, item =>
                    {
                        item.Status = "failed";
                        item.Error = "Jev judgment failed to return one of the saved choices.";
                    }, CancellationToken.None);
                    return;
                }
                // Even a valid choice below the saved minimum confidence waits for review; the
                // message keeps the choice and its score.
                if (jevResult!.Confidence < block.Decision.MinConfidence)
                {
                    await UpdateProgramRunBlockAsync(programRootId, run.Id, block.Id, item =>
                    {
                        item.Status = "waiting-decision";
                        item.Error = $"Jev selected {jevResult.Choice} with confidence {jevResult.Confidence:0.00}, below the saved threshold {block.Decision.MinConfidence:0.00}. Review before continuing.";
                    }, CancellationToken.None);
                    return;
                }
                choiceId = jevChoice.Id;
                reason = $"TypeSafe Jev selected {choiceId} with confidence {jevResult.Confidence:0.00}.";
                kind = "jev-judgment";
                // The recorded model keeps the confidence to three decimals, for example a model
                // name followed by ":0.870".
                model = $"{jevResult.Model}:{jevResult.Confidence:0.000}";
            }
            else
            {
                // Like the Repeat judgment, this path needs the Codex provider, but here the block
                // pauses for a manual choice instead of failing.
                if (CurrentAiSettings.Provider != AiProvider.OpenAiCodex)
                {
                    await UpdateProgramRunBlockAsync(programRootId, run.Id, block.Id, item =>
                    {
                        item.Status = "waiting-decision";
                        item.Error = "AI judgment requires the OpenAI login or Codex API-key mode. Review the evidence and choose manually.";
                    }, ct);
                    return;
                }
                var snapshot = TaskAiRouting.Snapshot(CurrentAiSettings);
                var modelChoice = TaskAiRouting.Resolve(snapshot, "worker");
                // Each option is listed as its id, label and description, so the model can answer
                // with an id that matches a saved choice.
                var options = string.Join("\n", block.Decision.Choices.Select(item => $"- {item.Id}: {item.Label} — {item.Description}"));
                var prompt = $$"""
You are making one small business workflow decision from recorded evidence.
Do not execute tools, browse, change permissions, spend money, contact anyone, or invent facts.
If the evidence is insufficient or more than one option remains reasonably plausible, return status "uncertain".

BUSINESS GOAL:
{{frozen.Goal}}

DECISION:
{{block.Title}}

QUESTION:
{{block.Decision.Question}}

SAVED OPTIONS:
{{options}}

PROGRAM RUN INPUT:
{{(string.IsNullOrWhiteSpace(run.Input) ? "No extra run input." : run.Input)}}

COMPLETED EVIDENCE:
{{evidence}}

Return only the required JSON object.
""";
                BridgeCodexRunResult? result;
                try
                {
                    // The output schema has status "choose" or "uncertain" plus a choiceId, which
                    // is checked against the saved choices below.
                    result = await _bridgeService.RunCodexThreadAsync(new()
                    {
                        ProviderKind = "TypeScriptSdk", Runtime = "TypeScriptSdk", Prompt = prompt,
                        Model = modelChoice.Model, ReasoningEffort = modelChoice.Effort,
                        Sandbox = "read_only", Intent = "program-decision", NodeKind = "program-decision",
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
                    await UpdateProgramRunBlockAsync(programRootId, run.Id, block.Id, item =>
                    { item.Status = "failed"; item.Error = TaskBusinessProgramRuntimePolicy.Clip(ex.Message, 4000); }, CancellationToken.None);
                    return;
                }
                var judgment = ParseProgramDecisionJudgment(result?.FinalResponse);
                var picked = judgment.Status == "choose"
                    ? block.Decision.Choices.FirstOrDefault(item => item.Id == judgment.ChoiceId) : null;
                // An uncertain answer, an unknown choice id or an unsuccessful run all pause the
                // block for a manual choice.
                if (result?.Success != true || picked == null)
                {
                    await UpdateProgramRunBlockAsync(programRootId, run.Id, block.Id, item =>
                    {
                        item.Status = "waiting-decision";
                        item.Error = "AI could not make a safe decision from this evidence. Review the recorded work and choose manually.";
                    }, CancellationToken.None);
                    return;
                }
                choiceId = picked.Id;
                reason = judgment.Reason;
                kind = "ai-judgment";
                model = modelChoice.Model;
            }
            // choiceId was taken from a saved choice in both branches, so this lookup finds it
            // unless two saved choices share the id.
            var chosen = block.Decision.Choices.Single(item => item.Id == choiceId);
            // The occurrence is reserved first and then marked completed with the reason, so a
            // recorded occurrence exists before the block points to it.
            var occurrence = await ReserveFrozenProgramOccurrenceAsync(currentProgram, frozen,
                block, "decision", reason, Guid.Empty, kind, model, run.Id, ct);
            occurrence = await UpdateTaskBusinessProgramOccurrenceAsync(programRootId, occurrence.Id, item =>
            { item.Status = MediaGenerationStatusCompleted; item.Result = reason; return item; }, ct);
            // The block takes the occurrence id, the choice and the reason last, after the
            // occurrence is stored.
            await UpdateProgramRunBlockAsync(programRootId, run.Id, block.Id, item =>
            {
                item.OccurrenceIds.Add(occurrence.Id);
                item.ChoiceId = choiceId;
                item.Result = reason;
                item.Status = MediaGenerationStatusCompleted;
            }, ct);
        }
        finally
        {
            // Releases the reservation on every path that follows it, including the failure and
            // pause returns, even after cancellation.
            await SettleProgramRunRequestBudgetAsync(programRootId, run.Id, block.Id, Guid.Empty, reservation, CancellationToken.None);
        }
    }
}
