/*
 * Deletes a set of nodes and restores them from stored snapshots on undo. Both directions first
 * ask the service whether each id exists, so replaying over a map where some nodes are already
 * gone, or already back, skips those ids instead of removing or adding them twice.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// 노드 삭제. 실행 = 제거, 복원 = 스냅샷을 다시 추가.
/// 서비스 래퍼(RemoveNodeInternal/AddNodeInternal)를 경유한다.
/// </summary>
public sealed class DeleteNodesCommand : IUndoableCommand
{
    private readonly MindMapStateService _service;
    private readonly List<NodeModel> _snapshots;

    public string Description =>
        _snapshots.Count == 1 ? "Delete node" : $"Delete {_snapshots.Count} nodes";

    public string MergeKey => null;
    public long TimestampMs { get; set; } = Environment.TickCount64;

    public int EstimatedBytes
    {
        get
        {
            var total = 128;
            foreach (var s in _snapshots)
                total += 256 + (s.Response?.Length ?? 0) * 2;
            return total;
        }
    }

    public DeleteNodesCommand(MindMapStateService service, List<NodeModel> snapshots)
    {
        _service = service;
        _snapshots = snapshots;
    }

    public void Execute()
    {
        foreach (var s in _snapshots)
        {
            if (_service.FindNodeInternal(s.Id) != null)
                _service.RemoveNodeInternal(s.Id);
        }
    }

    public void Undo()
    {
        foreach (var s in _snapshots)
        {
            if (_service.FindNodeInternal(s.Id) != null)
                continue;
            // Passes a Clone result to the service rather than the stored snapshot itself.
            _service.AddNodeInternal(s.Clone());
        }
    }

    public bool MergeWith(IUndoableCommand other) => false;

    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction)
    {
        var ids = _snapshots.Select(s => s.Id).ToArray();
        // Undo re-adds the nodes and redo removes them, so the scope flips with the direction.
        return direction == UndoRedoReplayDirection.Undo
            ? UndoRedoSyncScope.ForAdded(ids)
            : UndoRedoSyncScope.ForRemoved(ids);
    }
}
