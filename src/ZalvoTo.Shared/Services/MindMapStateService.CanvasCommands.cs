/*
 * Nested types for Canvas planning. Two are undoable commands: one moves and resizes a set of
 * layout nodes between recorded before and after frames, and one swaps a node's serialized
 * business definition. The rest hold state for draft sessions, tickets and follow-up seeds. Both
 * commands refuse replay once the board owner captured with them is no longer current. They write
 * changes through TryExecuteBoardOwnerMutation as node snapshots that add no new undo entries, and
 * they first check that the live node still matches what the command expects to replace.
 */
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.UndoRedo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : ZalvoTo.Core.Interfaces.IMindMapService
{
    /// <summary>
    /// Frame of one node: position, size and the placement metadata value, where a null Placement
    /// means the metadata key is absent.
    /// </summary>
    private sealed record TemplateFrameState(
        double X,
        double Y,
        int Width,
        int Height,
        string? Placement);

    private sealed partial class CanvasTemplateFrameCommand : IUndoableCommand, IUndoRedoReplayGuard
    {
        private MindMapStateService _owner = null!;
        private BoardMutationOwner _board;
        private Dictionary<Guid, TemplateFrameState> _before = null!;
        private Dictionary<Guid, TemplateFrameState> _after = null!;
        public string Description { get; } = "Reframe Canvas planning workspaces";
        public string? MergeKey => null;
        public long TimestampMs { get; set; }
        /// <summary>
        /// The estimate grows linearly with the number of recorded nodes.
        /// </summary>
        public int EstimatedBytes => 256 + _before.Count * ProjectThumbnailWidth;
        public bool MergeWith(IUndoableCommand other) => false;
        public bool CanReplay(UndoRedoReplayDirection direction)
        {
            // Replay is blocked during a drag or after the board owner has changed.
            if (!_owner.IsBoardMutationOwnerCurrent(_board) || _owner.IsDragging)
                return false;
            // Undo expects the after frames to be on the canvas now, and redo expects the before
            // frames. Positions may differ by under 0.1, so a stored X of 100 still matches a live
            // 100.05, while size and placement must match exactly.
            var target = direction == UndoRedoReplayDirection.Undo ? _after : _before;
            lock (_owner._lock)
            {
                return target.All(pair =>
                {
                    var node = _owner.GetNodeLocked(pair.Key);
                    return node != null &&
                           Math.Abs(node.PositionX - pair.Value.X) < 0.1 &&
                           Math.Abs(node.PositionY - pair.Value.Y) < 0.1 &&
                           node.Width == pair.Value.Width &&
                           node.Height == pair.Value.Height &&
                           node.Metadata.GetValueOrDefault(
                               "CanvasTemplatePlacementV1") == pair.Value.Placement;
                });
            }
        }
        public void Execute() => Apply(_after);
        public void Undo() => Apply(_before);
        /// <summary>
        /// Both directions sync the same set of node ids, taken from the before frames.
        /// </summary>
        public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction)
            => UndoRedoSyncScope.ForStateAndFrame(_before.Keys.ToArray());

        private void Apply(Dictionary<Guid, TemplateFrameState> target)
        {
            // The whole reapply runs as one owner mutation, and a refused mutation surfaces as an
            // exception.
            if (!_owner.TryExecuteBoardOwnerMutation(_board, () =>
            {
                // The finally block closes the batch even when a missing node throws partway
                // through the loop.
                _owner.BeginBatchUpdate();
                try
                {
                    foreach (var (id, state) in target)
                    {
                        // The work is done on a clone, which is then swapped in whole, and a node
                        // missing from the map aborts the replay.
                        var node = _owner.GetNodeLocked(id)?.Clone() ??
                            throw new InvalidOperationException("A layout record disappeared.");
                        node.PositionX = state.X;
                        node.PositionY = state.Y;
                        node.Width = state.Width;
                        node.Height = state.Height;
                        // Removing the key for null keeps this consistent with CanReplay, which
                        // reads a missing key as null.
                        if (state.Placement == null)
                            node.Metadata.Remove("CanvasTemplatePlacementV1");
                        else
                            node.Metadata["CanvasTemplatePlacementV1"] =
                                state.Placement;
                        _owner.ReplaceNodeSnapshotWithoutUndo(node, false, false, true);
                    }
                    _owner.NotifyStateChanged(true, null,
                        DirtyChangeKind.Content);
                }
                finally { _owner.EndBatchUpdate(); }
                // The frame sync is queued for the touched ids only after the batch has ended.
                _owner.QueueCanvasTemplateFrameSync(_board, target.Keys);
            })) throw new InvalidOperationException("The Canvas changed before layout replay.");
        }
    }

    /// <summary>
    /// Mutable holder for one draft request. The constructor fixes its identity, board, permission,
    /// sources and cancellation and starts the clock, while the caller updates the counters, flags
    /// and item arrays.
    /// </summary>
    private sealed class CanvasDraftSession
    {
        public string RequestId = "";
        public long Revision;
        public long TransportRevision;
        public long DispatchOffset;
        public long? FirstOutputMs;
        public long? FirstItemMs;
        public int Updates;
        public bool Supported;
        public bool HasSeed;
        public bool Staged;
        public int CompletedPasses;
        public long? SeedReadyMs;
        public CanvasPlanningDraftItem[] Items = Array.Empty<CanvasPlanningDraftItem>();
        public CanvasPlanningDraftItem[] SeedItems = Array.Empty<CanvasPlanningDraftItem>();
        public CanvasDraftSession(Guid id, BoardMutationOwner board, long permission,
            CanvasWorkspaceSource[] sources, CancellationToken cancellation)
        {
            RootId = id; Board = board; Permission = permission;
            Sources = sources; Cancellation = cancellation;
            Clock = Stopwatch.StartNew();
        }
        public Guid RootId { get; }
        public BoardMutationOwner Board { get; }
        public long Permission { get; }
        public CanvasWorkspaceSource[] Sources { get; }
        public CancellationToken Cancellation { get; }
        public Stopwatch Clock { get; }
    }

    private sealed record CanvasProgramTicket(
        string PreviewJson,
        BoardMutationOwner Board,
        long Permission,
 	 string Settings);

    /// <summary>
    /// Undoable swap between two serialized definitions stored in the node's TaskBusinessProgramV1
    /// metadata.
    /// </summary>
    private sealed class CanvasProgramDefinitionEdit : IUndoableCommand, IUndoRedoReplayGuard
    {
        private MindMapStateService _owner = null!;
        private BoardMutationOwner _board;
        private Guid _nodeId;
        private string _before = "", _after = "";
        /// <summary>
        /// Serialized definition this command last wrote, which the live metadata must match,
        /// ignoring revision and timestamp, before any replay.
        /// </summary>
        private string _expected = "";
        /// <summary>
        /// Records which side is currently applied, so a repeated Execute or Undo does nothing.
        /// </summary>
        private bool _isAfter;

        public string Description => "Revise business definition without rewinding execution";
        public string? MergeKey => null;
        public long TimestampMs { get; set; }
        public int EstimatedBytes => 256 + (_before.Length + _after.Length +
            _expected.Length) * 2;
        public bool MergeWith(IUndoableCommand other) => false;
        public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction)
            => UndoRedoSyncScope.ForState(_nodeId);

        public bool CanReplay(UndoRedoReplayDirection direction)
        {
            if (!_owner.IsBoardMutationOwnerCurrent(_board)) return false;
            var raw = _owner.GetNodeClone(_nodeId)?.Metadata.GetValueOrDefault(
                "TaskBusinessProgramV1");
            if (raw == null) return false;
            var current = TaskBusinessProgramPolicy.Read(raw, _nodeId);
            // Apply adds one to the revision, so a revision already at int.MaxValue blocks replay.
            return current.Revision < int.MaxValue &&
                ContentStamp(current) == ContentStamp(
                    TaskBusinessProgramPolicy.Read(_expected, _nodeId));
        }

        /// <summary>
        /// Mutates its argument, setting Revision to 1 and UpdatedAt to CreatedAt. This way,
        /// definitions that differ only by revision 4 versus 7 or by edit time produce the same
        /// stamp.
        /// </summary>
        private static string ContentStamp(TaskBusinessProgram value)
        {
            value.Revision = 1;
            value.UpdatedAt = value.CreatedAt;
            return TaskBusinessProgramPolicy.Serialize(value);
        }

        public void Execute() { if (!_isAfter) Apply(_after, true); }
        public void Undo() { if (_isAfter) Apply(_before, false); }

        private void Apply(string template, bool isAfter)
        {
            if (!_owner.TryExecuteBoardOwnerMutation(_board, () =>
            {
                // The check runs again inside the mutation, because the node may have changed
                // since the caller's check.
                if (!CanReplay(isAfter ? UndoRedoReplayDirection.Redo :
                    UndoRedoReplayDirection.Undo))
                    throw new InvalidOperationException("The business definition changed. Undo would overwrite a newer edit.");
                var next = _owner.GetNodeClone(_nodeId)!;
                var current = TaskBusinessProgramPolicy.Read(
                    next.Metadata["TaskBusinessProgramV1"], _nodeId);
                var program = TaskBusinessProgramPolicy.Read(template, _nodeId);
                // The revision always moves forward, even on undo: a current revision of 5 makes
                // undo write 6.
                program.Revision = current.Revision + 1;
                // When the edit is first executed and the expected text still equals the before
                // text, the template's timestamp is kept. Otherwise UpdatedAt becomes the later of
                // now and the stored time, so it never goes backwards.
                if (_expected != _before || _isAfter)
                    program.UpdatedAt = DateTimeOffset.UtcNow > current.UpdatedAt
                        ? DateTimeOffset.UtcNow : current.UpdatedAt;
                var raw = TaskBusinessProgramPolicy.Serialize(program);
                next.Metadata["TaskBusinessProgramV1"] = raw;
                _owner.ReplaceNodeSnapshotWithoutUndo(next, true, true, true);
                // The text just written becomes the expected content for the next replay check.
                _expected = raw;
                _isAfter = isAfter;
            }))
                throw new OperationCanceledException("The Canvas changed before definition replay.");
        }
    }

    private sealed record CanvasFollowUpSeed(Guid ProposalId, string Request,
        CanvasWorkspaceSource[] Sources)
    {
        /// <summary>
        /// Optional code project binding that can be set at creation, separately from the
        /// positional values.
        /// </summary>
        public CanvasCodeProjectBinding? CodeProject { get; init; }
    }

    private sealed partial record CanvasRevisionTicket(string PreviewJson,
        BoardMutationOwner Board, long PermissionGeneration,
        string Settings, string VisualContext);
}
