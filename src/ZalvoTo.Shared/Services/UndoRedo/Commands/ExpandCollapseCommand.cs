/*
 * Records a node's expanded flag together with its original height and current height, before and
 * after a toggle, and writes the whole set back with one service call in each direction. The sync
 * scope covers both state and frame, because a toggle changes the node's height as well as its
 * flag.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// 접기/펼치기. 실행 = 후 Expanded/OriginalHeight/Height 주입,
/// 취소 = 전 스냅샷 주입.
///
/// SetNodeExpandStateInternal 한 번으로 Expanded/OriginalHeight/Height를 함께 처리한다.
/// </summary>
public sealed class ExpandCollapseCommand : IUndoableCommand
{
    private readonly MindMapStateService _service;
    private readonly Guid _nodeId;
    private readonly bool _beforeExpanded;
    private readonly int _beforeOriginalHeight;
    private readonly int _beforeHeight;
    private readonly bool _afterExpanded;
    private readonly int _afterOriginalHeight;
    private readonly int _afterHeight;

    /// <summary>
    /// The label follows the state after the toggle, so going from collapsed to expanded reads
    /// "Expand node".
    /// </summary>
    public string Description => _afterExpanded ? "Expand node" : "Collapse node";
    public string MergeKey => null;
    public long TimestampMs { get; set; } = Environment.TickCount64;
    /// <summary>
    /// A fixed estimate, since only scalar fields are stored.
    /// </summary>
    public int EstimatedBytes => 80;

    public ExpandCollapseCommand(
        MindMapStateService service,
        Guid nodeId,
        bool beforeExpanded,
        int beforeOriginalHeight,
        int beforeHeight,
        bool afterExpanded,
        int afterOriginalHeight,
        int afterHeight)
    {
        _service = service;
        _nodeId = nodeId;
        _beforeExpanded = beforeExpanded;
        _beforeOriginalHeight = beforeOriginalHeight;
        _beforeHeight = beforeHeight;
        _afterExpanded = afterExpanded;
        _afterOriginalHeight = afterOriginalHeight;
        _afterHeight = afterHeight;
    }

    public void Execute()
    {
        _service.SetNodeExpandStateInternal(
            _nodeId, _afterExpanded, _afterOriginalHeight, _afterHeight);
    }

    public void Undo()
    {
        _service.SetNodeExpandStateInternal(
            _nodeId, _beforeExpanded, _beforeOriginalHeight, _beforeHeight);
    }

    public bool MergeWith(IUndoableCommand other) => false;

    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction) =>
        UndoRedoSyncScope.ForStateAndFrame(_nodeId);

    /// <summary>
    /// Empty: the command holds only value fields, so there is nothing to release.
    /// </summary>
    public void Cleanup()
    {
    }
}
