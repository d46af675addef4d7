/*
 * Moves nodes by writing stored X and Y positions through the state service one node at a time,
 * without a batch. Redo applies the after positions and undo applies the before positions; merging
 * keeps the first before map and adopts the latest after map.
 */
namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// 노드 이동 이력. 실행 = after 좌표 주입, 취소 = before 좌표 주입.
/// MergeWith로 연속 이동이 한 건이 된다.
/// </summary>
public sealed class MoveNodesCommand : IUndoableCommand
{
    private readonly MindMapStateService _service;
    private readonly Dictionary<Guid, (double X, double Y)> _before;
    private Dictionary<Guid, (double X, double Y)> _after;

    /// <summary>
    /// Counted from the before map, which merging never replaces.
    /// </summary>
    public string Description =>
        _before.Count == 1 ? "Move node" : $"Move {_before.Count} nodes";

    public string MergeKey { get; }
    public long TimestampMs { get; set; } = Environment.TickCount64;
    public int EstimatedBytes => 64 + _before.Count * 48;

    public MoveNodesCommand(
        MindMapStateService service,
        Dictionary<Guid, (double X, double Y)> before,
        Dictionary<Guid, (double X, double Y)> after,
        string mergeKey = null)
    {
        _service = service;
        _before = before;
        _after = after;
        // Null unless the caller passes a key.
        MergeKey = mergeKey;
    }

    public void Execute()
    {
        foreach (var (id, pos) in _after)
            _service.SetNodePositionInternal(id, pos.X, pos.Y);
    }

    public void Undo()
    {
        foreach (var (id, pos) in _before)
            _service.SetNodePositionInternal(id, pos.X, pos.Y);
    }

    public bool MergeWith(IUndoableCommand other)
    {
        if (other is MoveNodesCommand o)
        {
            // A drag from (0,0) to (10,0) followed by one from (10,0) to (25,0) becomes a single
            // entry that moves the node from (0,0) to (25,0).
            _after = o._after;
            return true;
        }

        return false;
    }

    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction) =>
        UndoRedoSyncScope.ForFrame(_before.Keys.Concat(_after.Keys).ToArray());
}
