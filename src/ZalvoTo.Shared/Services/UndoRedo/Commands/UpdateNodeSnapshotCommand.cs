/*
 * Undoes any node change by replacing the whole node with a stored snapshot. Execute writes the
 * after snapshot and Undo writes the before snapshot, each inside its own batch update. The sync
 * scope lists both snapshot ids for state and frame.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// 노드 변경을 전후 스냅샷 통째로 되돌리는 공용 커맨드.
/// 실제 작업은 ReplaceNodeInternal 경유로 한다.
/// </summary>
public sealed class UpdateNodeSnapshotCommand : IUndoableCommand
{
    private readonly MindMapStateService _service;
    private readonly NodeModel _before;
    private readonly NodeModel _after;

    public string Description { get; }
    public string MergeKey => null;
    public long TimestampMs { get; set; } = Environment.TickCount64;

    /// <summary>
    /// A base of 512 plus two bytes per response character in each snapshot; responses of 100 and
    /// 150 characters give 512 + 200 + 300 = 1012.
    /// </summary>
    public int EstimatedBytes =>
        512 + (_before.Response?.Length ?? 0) * 2 + (_after.Response?.Length ?? 0) * 2;

    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction) =>
        UndoRedoSyncScope.ForStateAndFrame(_before.Id, _after.Id);

    public UpdateNodeSnapshotCommand(
        MindMapStateService service,
        NodeModel before,
        NodeModel after,
        string description)
    {
        _service = service;
        // Stores Clone results, and each replay hands the service another Clone rather than the
        // stored snapshot.
        _before = before.Clone();
        _after = after.Clone();
        Description = string.IsNullOrWhiteSpace(description) ? "Update node" : description;
    }

    public void Execute()
    {
        _service.BeginBatchUpdate();
        try { _service.ReplaceNodeInternal(_after.Clone()); }
        finally { _service.EndBatchUpdate(); }
    }

    public void Undo()
    {
        _service.BeginBatchUpdate();
        try { _service.ReplaceNodeInternal(_before.Clone()); }
        finally { _service.EndBatchUpdate(); }
    }

    public bool MergeWith(IUndoableCommand other) => false;
}
