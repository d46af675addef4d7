/*
 * Declares helper types nested in the state service. The main one is an undoable command that
 * writes the "CanvasBusinessAreaV1" metadata value on a set of nodes, switching between a before
 * map and an after map. Every write goes through the board-owner mutation check. Director context
 * records carry board snapshots, and a slot and lease pair holds a one-holder gate with a release
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.UndoRedo;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private sealed partial record BusinessProductionTicket(CanvasBusinessProductionPreview View, BoardMutationOwner Owner, DateTime Expires);
    private sealed record CanvasBusinessTaskDispatch(NodeModel Root, string Objective, CanvasFollowUpSeed? Seed, BoardMutationOwner Board);

    private sealed class CanvasCompanyAssignmentCommand : IUndoableCommand, IUndoRedoReplayGuard
    {
        private MindMapStateService owner = null!;
        private BoardMutationOwner boardOwner = default;
        private Dictionary<Guid, string?> before = null!, after = null!;
        public string Description => "Review business team responsibilities";
        public string? MergeKey => null;
        public long TimestampMs { get; set; }
        /// <summary>
        /// The size estimate grows with the number of nodes touched; for example, 3 entries give
        /// 256 + 3 × 128 = 640 bytes.
        /// </summary>
        public int EstimatedBytes => 256 + (before.Count * 128);
        public bool MergeWith(IUndoableCommand other) => false;
        /// <summary>
        /// Undo checks the nodes against the after values and redo against the before values.
        /// Replay is allowed only if each node still holds that value, neither the node nor its
        /// resolved operation task is busy, and the board owner is still current.
        /// </summary>
        public bool CanReplay(UndoRedoReplayDirection direction) =>
            owner.IsBoardMutationOwnerCurrent(boardOwner) &&
            (direction == UndoRedoReplayDirection.Undo ? after : before).All(entry =>
                !owner.IsCanvasTaskBusy(entry.Key) &&
                !owner.IsCanvasTaskBusy(owner.ResolveCanvasOperationTask(entry.Key)) &&
                owner.GetNodeClone(entry.Key)?.Metadata.GetValueOrDefault("CanvasBusinessAreaV1") == entry.Value);
        public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction) => UndoRedoSyncScope.ForStateAndFrame(before.Keys.ToArray());
        public void Execute() => Apply(after);
        public void Undo() => Apply(before);
        /// <summary>
        /// A null value removes the metadata key rather than storing null. A node that no longer
        /// exists throws inside the mutation. If the board-owner mutation is refused, an
        /// OperationCanceledException is raised.
        /// </summary>
        private void Apply(Dictionary<Guid, string?> values)
        {
            if (!owner.TryExecuteBoardOwnerMutation(boardOwner, () =>
            {
                foreach (var entry in values)
                {
                    var node = owner.GetNodeClone(entry.Key) ?? throw new InvalidOperationException("A team member was removed.");
                    if (entry.Value is null) node.Metadata.Remove("CanvasBusinessAreaV1"); else node.Metadata["CanvasBusinessAreaV1"] = entry.Value;
                    owner.ReplaceNodeSnapshotWithoutUndo(node, true, true, true);
                }
            })) throw new OperationCanceledException("The original business changed.");
        }
    }

    public sealed record CanvasDirectorContextNode(
        string NodeId,
        string Title,
        string ContentType,
        string Excerpt,
        bool Truncated);

    public sealed record CanvasDirectorContextSnapshot(
        string BoardId,
        string SelectedNodeId,
        string GoalTitle,
        string GoalContent,
        IReadOnlyList<CanvasDirectorContextNode> ContextNodes,
        IReadOnlyList<CanvasDirectorContextNode> WorkerNodes,
        string BaseRevision);

    private sealed partial record CanvasDirectorOwnerToken(
        Guid BoardId,
        BoardMutationOwner BoardOwner,
        Guid SourceNodeId,
        string RunId,
        string OperationId,
        string BaseRevision,
        DateTime StartedAtUtc,
        IReadOnlyDictionary<Guid, string> ObservedNodeRevisions,
        IReadOnlySet<Guid> ContextAndWorkerNodeIds,
        IReadOnlySet<Guid> GeneratedChildNodeIds);

    private sealed class CodeProjectSlot
    {
        /// <summary>
        /// Starts with one free slot, so only one caller holds the gate at a time.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public int Users;
    }

    private sealed class CodeProjectLease : IDisposable
    {
        private Action? _release;
        public CodeProjectLease(Action release) => _release = release;
        /// <summary>
        /// Interlocked.Exchange clears the callback as it reads it, so repeated or concurrent
        /// Dispose calls run the release only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
