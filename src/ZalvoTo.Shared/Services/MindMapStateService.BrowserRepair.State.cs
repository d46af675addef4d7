using System.Text.Json;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Browser check repair: its state record, kept identical on the Task root and as
/// browser-repair.json in the Task's workspace, so neither side can change unnoticed.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Saves the repair record when both copies still hold previous (null: no record yet); the
    /// file is read back before the board copy is replaced.
    /// </summary>
    private async Task SaveBrowserRepairStateAsync(TaskBrowserRepairState state, string? previous, BoardMutationOwner board, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!IsBoardMutationOwnerCurrent(board)) throw new OperationCanceledException("The Canvas changed before the repair was saved.", ct);
        if (GetNodeClone(state.RootId)?.Metadata.GetValueOrDefault(TaskBrowserRepair.Key) != previous)
            throw new IOException("The browser repair record changed. Review the repair again.");
        var workspace = await RequireTaskFilesWorkspaceAsync(state.RootId, ct, state.Project);
        if (await ReadTaskCheckpointAsync(state.RootId, workspace, TaskBrowserRepair.Checkpoint, ct) != previous)
            throw new IOException("The saved browser repair differs from the Task. It was not overwritten.");
        var json = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
        var directory = workspace.TrimEnd('/', '\\') + $"/.vellelin/tasks/{state.RootId:N}";
        if (!await _bridgeService.CreateDirectoryAsync(directory, ct) ||
            !await _bridgeService.WriteFileAsync(directory + "/" + TaskBrowserRepair.Checkpoint, json, ct) ||
            await _bridgeService.ReadFileAsync(directory + "/" + TaskBrowserRepair.Checkpoint, ct) != json)
            throw new IOException("The browser repair record could not be verified. No repair step was added.");
        if (!TryExecuteBoardOwnerMutation(board, () =>
            {
                var root = GetNodeClone(state.RootId) ?? throw new OperationCanceledException(ct);
                if (root.Metadata.GetValueOrDefault(TaskBrowserRepair.Key) != previous) throw new IOException("The browser repair record changed while saving.");
                root.Metadata[TaskBrowserRepair.Key] = json;
                ReplaceNodeSnapshotWithoutUndo(root, false, true, true);
            }))
            throw new OperationCanceledException(ct);
    }

    /// <summary>The repair record of the Task when its workspace copy is identical; null when the Task has none.</summary>
    private async Task<TaskBrowserRepairState?> VerifiedBrowserRepairStateAsync(Guid rootId, CancellationToken ct)
    {
        var saved = GetNodeClone(rootId)?.Metadata.GetValueOrDefault(TaskBrowserRepair.Key);
        var state = TaskBrowserRepair.Read(saved ?? "", rootId);
        if (state is null) return null;
        var workspace = await RequireTaskFilesWorkspaceAsync(rootId, ct, state.Project);
        if (await ReadTaskCheckpointAsync(rootId, workspace, TaskBrowserRepair.Checkpoint, ct) != saved)
            throw new IOException("The browser repair record and its saved copy disagree. No repair request was sent.");
        return state;
    }

    /// <summary>Records a step's run state after the graph runner settled it outside the step itself (a fault or a blocked predecessor).</summary>
    private async Task ApplyBusinessAutomationRunStatePatchAsync(Guid nodeId, string runState, string lastStatus, string label, string error, CancellationToken ct)
    {
        EnsureCanvasTaskRunCurrent(ct);
        var node = GetNodeClone(nodeId);
        if (node is null) return;
        node.Metadata[BusinessAutomationNodeKeys.RunState] = runState;
        node.Metadata[BusinessAutomationNodeKeys.LastRunStatus] = lastStatus;
        node.Metadata[BusinessAutomationNodeKeys.LastRunStatusLabel] = label;
        node.Metadata[BusinessAutomationNodeKeys.LastRunError] = error ?? "";
        node.Metadata[BusinessAutomationNodeKeys.LastRunAtUtc] = DateTime.UtcNow.ToString("O", global::System.Globalization.CultureInfo.InvariantCulture);
        node.IsLoading = false;
        node.UpdatedAt = DateTime.UtcNow;
        ReplaceNodeSnapshotWithoutUndo(node, true, true);
        await CheckpointIndependentExecutionAsync(ct);
    }
}
