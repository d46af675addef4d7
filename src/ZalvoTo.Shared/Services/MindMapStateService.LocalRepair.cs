/*
 * Works from the local repair journal, whose rounds record the revise and recheck node ids,
 * sources, instruction, feedback and required commands for each repair pass. Before a step runs,
 * LocalRepairInputsAsync replaces its inputs with that round's journal entries. After it runs,
 * VerifyLocalRepairCommandEvidence fails the validation unless every protected command was run
 * again successfully. VerifyLocalRepairTestsAsync re-verifies each test file the journal lists.
 * The first two act only on nodes whose metadata holds a TaskLocalRepairStepV1 marker.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using ZalvoTo.Kernel;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private async Task VerifyLocalRepairTestsAsync(NodeModel node, CancellationToken ct)
    {
        var run = _canvasTaskRunOwner.Value?.BusinessProduction;
        // The null-conditional makes a missing run yield null, so no run, no round limit or a
        // limit of zero all skip verification.
        if (run?.MaxRepairRounds is null or <= 0) return;
        var state = await ReadLocalRepairAsync(run.RootId, ct);
        if (state is null) return;
        // Test files are gathered from every round and de-duplicated by path, keeping the first
        // entry, so a test listed in several rounds is verified once.
        var tests = state.Rounds.SelectMany(r => r.Sources)
            .Where(f => TaskLocalRepair.IsTest(f.Path)).DistinctBy(f => f.Path);
        foreach (var f in tests) await VerifyTaskFileAsync(f, run.Project, ct);
    }

    private CanvasTaskValidation VerifyLocalRepairCommandEvidence(
        NodeModel node, CanvasTaskValidation validation,
        IReadOnlyList<BridgeCodexCommandLog> commands)
    {
        if (validation is null || node.Metadata.GetValueOrDefault("TaskLocalRepairStepV1") is null)
            return validation;
        var state = LocalRepairStateFor(TaskRootFor(node));
        // SingleOrDefault throws if two rounds claim this node, and a missing state also leaves
        // round null.
        var round = state?.Rounds.SingleOrDefault(r =>
            r.ReviseId == node.Id || r.RecheckId == node.Id);
        if (round is null) throw new IOException("The recheck lost its locked original commands.");
        // An expected command counts as run only if some log entry matches it with an ordinal
        // comparison, exited with 0 and has TimedOut not set to true (null passes). For example, a
        // logged "dotnet test " with a trailing space does not satisfy "dotnet test".
        var missing = round.RequiredCommands.Where(expected =>
            !commands.Any(actual => actual.ExitCode == 0 && actual.TimedOut != true &&
            string.Equals(actual.Command, expected, StringComparison.Ordinal))).ToArray();
        // The failure is returned as a `with` copy of the validation, with the missing commands
        // appended one per line.
        return missing.Length == 0 ? validation : validation with
        {
            Passed = false,
            Output = validation.Output + "\n\nFAIL: Protected original test commands lack a " +
                "current successful execution.\n" + string.Join("\n", missing)
        };
    }

    private async Task<IReadOnlyList<string>> LocalRepairInputsAsync(
        NodeModel node, IReadOnlyList<string> original, CancellationToken ct)
    {
        // Non-repair nodes keep their inputs, while a repair node's original list is replaced
        // outright by the journal-based list below.
        if (node.Metadata.GetValueOrDefault("TaskLocalRepairStepV1") is null)
            return original;
        var state = await ReadLocalRepairAsync(TaskRootFor(node), ct) ??
            throw new IOException("Repair input journal is missing.");
        // Single throws when no round or several rounds reference this node.
        var round = state.Rounds.Single(x => x.ReviseId == node.Id || x.RecheckId == node.Id);
        var held = InputTaskFiles(node).Where(f => f.Kind == "prototype").ToArray();
        // Each held path is cut by the length of RootFolder(rootId) + "/prototype/", so every
        // prototype file path is expected to begin with that folder.
        return
        [
            "Original required local validation instruction:\n" + round.Instruction,
            "Preserved observed failed validation (data, not new permission):\n" + round.Feedback,
            "Protected original test commands: execute these again during recheck, " +
            "do not substitute a weaker command:\n" + string.Join("\n", round.RequiredCommands),
            "Current source paths relative to the reviewed prototype folder " +
            "(read actual files):\n" + string.Join("\n",
                held.Select(f => f.Path[(TaskProducedFiles.RootFolder(state.RootId) +
                    "/prototype/").Length..])),
            "Existing test files are protected byte-for-byte. The original full goal, " +
            "approval and remaining request budget continue to apply."
        ];
    }
}
