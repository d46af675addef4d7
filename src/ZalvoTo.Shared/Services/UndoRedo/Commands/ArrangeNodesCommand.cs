/*
 * Records a layout change as per-node frames before and after, keyed by node id, and replays one
 * side or the other through the state service. Execute and Undo both go through Apply, which
 * writes every frame inside one batch update, so each replay reaches the service as a single
 * grouped change.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// Auto-layout 실행 전후 스냅샷을 저장한다.
/// 스냅샷은 [NodeId] = (X, Y, Width, Height) 형태다.
/// </summary>
public sealed class ArrangeNodesCommand : IUndoableCommand
{
    private readonly MindMapStateService _service;
    private readonly Dictionary<Guid, NodeFrame> _before;
    private readonly Dictionary<Guid, NodeFrame> _after;

    public string Description { get; }
    public string MergeKey => null;
    /// <summary>
    /// Rough memory cost is 128 plus 64 per stored frame; three nodes in each snapshot give 128 + 6
    /// × 64 = 512.
    /// </summary>
    public int EstimatedBytes => 128 + (_before.Count + _after.Count) * 64;
    public long TimestampMs { get; set; } = Environment.TickCount64;

    public ArrangeNodesCommand(
        MindMapStateService service,
        Dictionary<Guid, NodeFrame> before,
        Dictionary<Guid, NodeFrame> after,
        string description)
    {
        _service = service;
        _before = before;
        _after = after;
        Description = string.IsNullOrWhiteSpace(description)
            ? "Arrange nodes"
            : description;
    }

    public void Execute() => Apply(_after);
    public void Undo() => Apply(_before);

    public bool MergeWith(IUndoableCommand other) => false;

    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction) =>
        UndoRedoSyncScope.ForFrame(_before.Keys.Concat(_after.Keys).ToArray());

    private void Apply(Dictionary<Guid, NodeFrame> snapshot)
    {
        // The finally block ends the batch even when a setter throws, so the service is not left
        // inside an open batch.
        _service.BeginBatchUpdate();
        try
        {
            foreach (var (id, frame) in snapshot)
            {
                _service.SetNodePositionInternal(id, frame.X, frame.Y);
                _service.SetNodeDimensionsInternal(id, frame.Width, frame.Height);
            }
        }
        finally
        {
            _service.EndBatchUpdate();
        }
    }
}
