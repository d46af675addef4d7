/*
 * Restores one node's width, height and position from a pair of snapshots. Execute writes the
 * after values and Undo writes the before values, and each sets the dimensions first and the
 * position second.
 */
namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// 리사이즈 이력. 실행 = after 크기/좌표 주입, 취소 = before 주입.
/// </summary>
public sealed class ResizeNodeCommand : IUndoableCommand
{
    private readonly MindMapStateService _service;
    private readonly Guid _nodeId;
    private readonly int _beforeW, _beforeH;
    private readonly double _beforeX, _beforeY;
    private readonly int _afterW, _afterH;
    private readonly double _afterX, _afterY;

    public string Description => "Resize node";
    public string MergeKey => null;
    public long TimestampMs { get; set; } = Environment.TickCount64;
    /// <summary>
    /// A fixed estimate, since only scalar fields are stored.
    /// </summary>
    public int EstimatedBytes => 96;

    public ResizeNodeCommand(
        MindMapStateService service,
        Guid nodeId,
        int beforeW, int beforeH, double beforeX, double beforeY,
        int afterW, int afterH, double afterX, double afterY)
    {
        _service = service;
        _nodeId = nodeId;
        _beforeW = beforeW; _beforeH = beforeH; _beforeX = beforeX; _beforeY = beforeY;
        _afterW = afterW; _afterH = afterH; _afterX = afterX; _afterY = afterY;
    }

    public void Execute()
    {
        // Size is written before position here and in Undo alike.
        _service.SetNodeDimensionsInternal(_nodeId, _afterW, _afterH);
        _service.SetNodePositionInternal(_nodeId, _afterX, _afterY);
    }

    public void Undo()
    {
        _service.SetNodeDimensionsInternal(_nodeId, _beforeW, _beforeH);
        _service.SetNodePositionInternal(_nodeId, _beforeX, _beforeY);
    }

    public bool MergeWith(IUndoableCommand other) => false;

    /// <summary>
    /// Only the frame is reported, since a resize touches size and position but no other node
    /// state.
    /// </summary>
    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction) =>
        UndoRedoSyncScope.ForFrame(_nodeId);
}
