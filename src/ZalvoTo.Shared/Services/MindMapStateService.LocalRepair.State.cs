using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>Prototype local repair: the repair journal as the board holds it and the notice the Task shows about repairs.</summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>The repair journal saved on the Task root, read without checking its workspace copy; null when there is none.</summary>
    private LocalRepairState? LocalRepairStateFor(Guid rootId) =>
        TaskLocalRepair.Read(GetNodeClone(rootId)?.Metadata.GetValueOrDefault(TaskLocalRepair.Key), rootId);

    /// <summary>Shows why a repair was or was not added on the Task root (the production view lists it).</summary>
    private void SetLocalRepairNotice(Guid rootId, string notice)
    {
        var root = GetNodeClone(rootId);
        if (root is null) return;
        var text = ProductionSpacePolicy.Clip((notice ?? "").Trim(), 600);
        if (root.Metadata.GetValueOrDefault(TaskLocalRepair.NoticeKey) == text) return;
        root.Metadata[TaskLocalRepair.NoticeKey] = text;
        root.UpdatedAt = DateTime.UtcNow;
        ReplaceNodeSnapshotWithoutUndo(root, true, true);
    }

    /// <summary>
    /// Saves the next repair journal on the Task root and as local-repair.json in the Task's
    /// workspace; both copies must still hold the previous journal, and the file is read back.
    /// </summary>
    private async Task SaveLocalRepairAsync(LocalRepairState next, string? previous, CancellationToken ct)
    {
        EnsureCanvasTaskRunCurrent(ct);
        var owner = _canvasTaskRunOwner.Value ?? throw new InvalidOperationException("A local repair needs its Task run.");
        var run = owner.BusinessProduction ?? throw new IOException("Repair lost its original production owner.");
        if (GetNodeClone(next.RootId)?.Metadata.GetValueOrDefault(TaskLocalRepair.Key) != previous)
            throw new IOException("The repair journal changed. No repair was added.");
        var workspace = await RequireTaskFilesWorkspaceAsync(next.RootId, ct, run.Project);
        if (await ReadTaskCheckpointAsync(next.RootId, workspace, TaskLocalRepair.File, ct) != previous)
            throw new IOException("The saved repair journal differs from the Task. Inspect it before another repair.");
        var directory = workspace.TrimEnd('/', '\\') + $"/.vellelin/tasks/{next.RootId:N}";
        var json = TaskLocalRepair.Json(next);
        if (!await _bridgeService.CreateDirectoryAsync(directory, ct) ||
            !await _bridgeService.WriteFileAsync(directory + "/" + TaskLocalRepair.File, json, ct) ||
            await _bridgeService.ReadFileAsync(directory + "/" + TaskLocalRepair.File, ct) != json)
            throw new IOException("The repair journal could not be verified. No repair was added.");
        EnsureCanvasTaskRunCurrent(ct);
        if (!TryExecuteBoardOwnerMutation(owner.Board, () =>
            {
                var root = GetNodeClone(next.RootId) ?? throw new OperationCanceledException(ct);
                if (root.Metadata.GetValueOrDefault(TaskLocalRepair.Key) != previous) throw new IOException("The repair journal changed while saving.");
                root.Metadata[TaskLocalRepair.Key] = json;
                ReplaceNodeSnapshotWithoutUndo(root, false, true, true);
            }))
            throw new OperationCanceledException(ct);
    }

    /// <summary>
    /// Puts every journaled repair round on the board that is not there yet: a repair step after
    /// the failed check and an independent recheck before the output, with the journal's ids.
    /// </summary>
    private async Task RecoverLocalRepairGraphAsync(Guid rootId, CancellationToken ct)
    {
        var state = await ReadLocalRepairAsync(rootId, ct);
        if (state is null) return;
        foreach (var round in state.Rounds)
        {
            ct.ThrowIfCancellationRequested();
            if (GetNodeClone(round.ReviseId) is not null && GetNodeClone(round.RecheckId) is not null) continue;
            var failed = GetNodeClone(round.FailedId) ?? throw new IOException("A preserved failed check disappeared.");
            var plan = new BusinessAutomationGraphPlan(
            [
                new("revise", "Repair the failed local check",
                    round.Instruction + "\nFix only the observed failure below. Keep the tests and acceptance criteria.\n" + round.Feedback),
                new("validate", "Recheck the repaired work",
                    "Run the original checks again, exactly:\n" + string.Join("\n", round.RequiredCommands)),
            ], []);
            var (added, _) = CreateBusinessAutomationGraphPlanNodes(plan, round.Instruction, round.Instruction,
                NumberOrZero(failed.PositionX), NumberOrZero(failed.PositionY) + Math.Max(1, failed.Height) + 140, DateTime.UtcNow, rootId);
            added[0].Id = round.ReviseId;
            added[1].Id = round.RecheckId;
            foreach (var node in added) node.Metadata[TaskLocalRepair.StepKey] = round.Id.ToString("D");
            using var group = _undoRedo.BeginGroup("Add local repair");
            AddNodesSyncWithUndo(added, "Add local repair");
            foreach (var (source, target) in new[] { (round.FailedId, round.ReviseId), (round.ReviseId, round.RecheckId), (round.RecheckId, round.OutputId) })
                if (CreateBusinessAutomationEdge(source, "result", target, "input", out var error) is null)
                    throw new IOException("Repair connection failed: " + error);
        }
    }
}
