using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// 노드 추가. 실행 = 스냅샷을 다시 추가, 취소 = 제거.
/// 노드가 추가된 뒤 내용이 채워지면 TryRefreshSnapshot으로 스냅샷을 갱신한다.
/// </summary>
public sealed class AddNodeCommand : IUndoableCommand
{
    private readonly MindMapStateService _service;
    private NodeModel _snapshot;

    public AddNodeCommand(MindMapStateService service, NodeModel node)
    {
        _service = service;
        _snapshot = node.Clone();
    }

    public Guid NodeId => _snapshot.Id;
    public string Description => "Add node";
    public string? MergeKey => null;
    public long TimestampMs { get; set; } = Environment.TickCount64;
    public int EstimatedBytes => 256 + (_snapshot.Response?.Length ?? 0) * 2;

    public void Execute()
    {
        // A node that is already present is left alone instead of being added twice.
        if (_service.FindNodeInternal(NodeId) == null)
            _service.AddNodeInternal(_snapshot.Clone());
    }

    public void Undo()
    {
        if (_service.FindNodeInternal(NodeId) != null)
            _service.RemoveNodeInternal(NodeId);
    }

    /// <summary>Takes a newer copy of the same node as the state a redo puts back.</summary>
    public bool TryRefreshSnapshot(NodeModel snapshot)
    {
        if (snapshot == null || snapshot.Id != NodeId) return false;
        _snapshot = snapshot.Clone();
        return true;
    }

    public bool MergeWith(IUndoableCommand other) => false;

    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction) =>
        direction == UndoRedoReplayDirection.Undo
            ? UndoRedoSyncScope.ForRemoved(NodeId)
            : UndoRedoSyncScope.ForAdded(NodeId);
}
