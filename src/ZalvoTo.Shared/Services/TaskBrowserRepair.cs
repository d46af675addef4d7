/*
 * Saves and checks a browser-repair checkpoint for one task root. The record holds the ids of the
 * steps involved, hashes of the goal, instructions and results, the failed report, the backed-up
 * files and the action list. Read deserializes it from JSON and rejects anything out of bounds
 * before it is used. ActionsStamp hashes the action list independently of property order,
 * BackupPath places each backed-up source file under the root's produced-files folder, and
 * HasConcreteFailure picks results that failed only through text or visibility checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

internal sealed record TaskBrowserRepairState(
    int Version,
    Guid RootId,
    Guid Id,
    Guid FailedId,
    Guid SourceId,
    Guid OutputId,
    Guid ReviseId,
    Guid RecheckId,
    string Project,
    string Directory,
    string GoalHash,
    TaskBrowserSavedReport Report,
    TaskBrowserFile[] Files,
    string Entry,
    string Actions,
    string OriginalResultHash,
    string OriginalInstructionHash,
    string ReviseInstructionHash,
    string SourceResultHash,
    Guid[] OutputAfter,
    string Status);

internal static class TaskBrowserRepair
{
    internal const string Key = "TaskBrowserRepairV1";
    internal const string StepKey = "TaskBrowserRepairStepV1";
    internal const string Checkpoint = "browser-repair.json";
    internal const string AttemptFile = "browser-repair-attempt.json";
    internal const string AttemptKey = "TaskBrowserRepairAttemptV1";

    /// <summary>
    /// Each step's properties are copied into an ordinal-sorted dictionary before re-serializing,
    /// so two action lists that differ only in property order give the same hash; Clone keeps each
    /// value usable after the parsed document is gone.
    /// </summary>
    internal static string ActionsStamp(string actions) => CanvasImageBatchPolicy.Hash(
        JsonSerializer.Serialize(TaskBrowserChecks.ParseSteps(actions).Select(step =>
            new SortedDictionary<string, JsonElement>(
                step.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone()),
                StringComparer.Ordinal)), ProductionSpacePolicy.Json));

    internal static TaskBrowserRepairState Read(string json, Guid root)
    {
        // Null or empty JSON means no saved repair and returns null rather than throwing.
        if (string.IsNullOrEmpty(json)) return null;
        if (json.Length > 40000)
            throw new IOException("The saved browser repair is too large.");
        var state = JsonSerializer.Deserialize<TaskBrowserRepairState>(json, ProductionSpacePolicy.Json);
        // Requires version 1, this root, five non-empty distinct step ids, status "requested" or
        // "applied", and a failed report for the failed step. It also requires 1 to 40 files of 1
        // byte to 4 MiB each and at most 16 MiB in total, and at most 24 distinct output ids that
        // include the recheck id.
        if (state == null || state.Version != 1 || state.RootId != root
            || state.Id == Guid.Empty || new[] { state.FailedId, state.SourceId,
                state.OutputId, state.ReviseId, state.RecheckId }.Any(id => id == Guid.Empty)
            || new[] { state.FailedId, state.SourceId, state.OutputId, state.ReviseId, state.RecheckId }
                .Distinct().Count() != 5 || state.Status is not ("requested" or "applied")
            || state.Report?.RootId != root || state.Report.StepId != state.FailedId
            || state.Report.Status != "failed" || !Guid.TryParseExact(state.Report.Id, "N", out _)
            || !TaskBrowserChecks.Hash(state.Report.ReportHash)
            || !TaskBrowserChecks.Hash(state.Report.SourceHash)
            || new[] { state.GoalHash, state.OriginalResultHash, state.OriginalInstructionHash,
                state.ReviseInstructionHash, state.SourceResultHash }.Any(hash => !TaskBrowserChecks.Hash(hash))
            || string.IsNullOrWhiteSpace(state.Project) || string.IsNullOrWhiteSpace(state.Directory)
            || state.Files is not { Length: >= 1 and <= 40 }
            || state.Files.Any(f => f == null || f.Bytes is < 1 or > 4194304 || !TaskBrowserChecks.Hash(f.Sha256))
            || state.Files.Sum(f => f.Bytes) > 16777216 || state.OutputAfter == null
            || state.OutputAfter.Length > 24
            || state.OutputAfter.Distinct().Count() != state.OutputAfter.Length
            || !state.OutputAfter.Contains(state.RecheckId))
            throw new IOException("The saved browser repair is invalid. No work was repeated.");
        // The results of these two calls are discarded, so here they matter only for any exception
        // they raise.
        TaskBrowserPlanPolicy.Files(state.Entry,
            state.Files.Select(f => f.Path).ToArray());
        ActionsStamp(state.Actions);
        return state;
    }
    /// <summary>
    /// The index is padded to two digits, so index 3 gives source-03.bin under the repair id
    /// written without hyphens.
    /// </summary>
    internal static string BackupPath(TaskBrowserRepairState s, int index)
        => TaskProducedFiles.RootFolder(s.RootId)
            + $"/browser-repairs/{s.Id:N}/source-{index:D2}.bin";
    /// <summary>
    /// A failure counts only when there are no errors and no blocked items, and at least one failed
    /// check is of kind text or visible.
    /// </summary>
    internal static bool HasConcreteFailure(TaskBrowserResult result)
        => result.Status == "failed" && result.Errors.Length == 0 && result.Blocked.Length == 0
            && result.Checks.Any(check => !check.Passed && check.Kind is "text" or "visible");
}
