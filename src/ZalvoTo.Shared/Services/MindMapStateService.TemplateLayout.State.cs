using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>Template layout: the undo step that moves Canvas areas between two frame sets.</summary>
public partial class MindMapStateService : IMindMapService
{
    private sealed partial class CanvasTemplateFrameCommand
    {
        /// <summary>before and after hold the same node ids: the frames as they were and as they become.</summary>
        public CanvasTemplateFrameCommand(MindMapStateService owner, BoardMutationOwner board,
            Dictionary<Guid, TemplateFrameState> before, Dictionary<Guid, TemplateFrameState> after, string description)
        {
            _owner = owner;
            _board = board;
            _before = before;
            _after = after;
            if (!string.IsNullOrWhiteSpace(description)) Description = description;
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
    }

    /// <summary>
    /// One pass that re-synchronizes template frames with the canvas renderer. It stays current
    /// while its board is open and no newer pass was started.
    /// </summary>
    private sealed class CanvasTemplateLayoutRepairScope
    {
        public MindMapStateService Service = null!;
        public BoardMutationOwner Owner;
        public long Sequence;

        public bool IsCurrent() =>
            Service.IsBoardMutationOwnerCurrent(Owner) && Interlocked.Read(ref Service._canvasTemplateFrameSequence) == Sequence;

        /// <summary>True when the pending frame is a node of this pass's board (call under the service lock).</summary>
        public bool BelongsToBoard(Guid frameId) => Service.GetNodeLocked(frameId) is not null;
    }

    /// <summary>The current position and size of each node that still exists, for the renderer.</summary>
    private List<NodeLayoutUpdateDto> GetNodeFrames(IEnumerable<Guid> nodeIds)
    {
        lock (_lock)
            return nodeIds.Select(GetNodeLocked).OfType<NodeModel>()
                .Select(node => new NodeLayoutUpdateDto(node.Id, node.PositionX, node.PositionY, node.Width, node.Height))
                .ToList();
    }
}
