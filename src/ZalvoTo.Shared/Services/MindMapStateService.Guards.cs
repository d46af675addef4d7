using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Board ownership: which board is open, which board a load is bringing in, and the epoch that
/// moves on every change of either. Work that started on one board captures an owner stamp and
/// may change the canvas only while that stamp is still current.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>Moves on every open, switch, load start and load end.</summary>
    private long _boardOwnershipEpoch;
    /// <summary>The board a load is bringing in; null while no load is in flight.</summary>
    private Guid? _boardLoadTargetId;
    /// <summary>False until a board has been loaded or created.</summary>
    private bool _hasActiveBoard;

    private Guid? CurrentBoardIdLocked() => _hasActiveBoard ? _mindBoard.Id : null;

    private BoardMutationOwner CaptureBoardMutationOwnerLocked() =>
        new(CurrentBoardIdLocked(), _boardLoadTargetId, _boardOwnershipEpoch, _boardLoadTargetId == null);

    /// <summary>A stamp of the current board, load target and epoch.</summary>
    private BoardMutationOwner CaptureBoardMutationOwner()
    {
        lock (_lock)
            return CaptureBoardMutationOwnerLocked();
    }

    private bool IsBoardMutationOwnerCurrentLocked(BoardMutationOwner? owner) =>
        owner is { } o && o == CaptureBoardMutationOwnerLocked();

    /// <summary>True while nothing about the board changed since the stamp was taken.</summary>
    private bool IsBoardMutationOwnerCurrent(BoardMutationOwner? owner)
    {
        lock (_lock)
            return IsBoardMutationOwnerCurrentLocked(owner);
    }

    /// <summary>Throws when the stamp is stale; the caller holds <see cref="_lock"/>.</summary>
    private void EnsureBoardMutationOwnerCurrentLocked(BoardMutationOwner? owner)
    {
        if (!IsBoardMutationOwnerCurrentLocked(owner))
            throw new OperationCanceledException("The Canvas changed.");
    }

    /// <summary>A settled stamp of the given board, or an OperationCanceledException.</summary>
    private BoardMutationOwner RequireBoardMutationOwner(Guid boardId, string operation)
    {
        var owner = CaptureBoardMutationOwner();
        if (!owner.IsSettled || owner.BoardId != boardId)
            throw new OperationCanceledException($"{operation} stopped because the Canvas changed.");
        return owner;
    }

    /// <summary>
    /// Runs the mutation under the lock when the stamp is still current and counts it as a board
    /// change. A stale stamp runs nothing and answers false.
    /// </summary>
    private bool TryExecuteBoardOwnerMutation(BoardMutationOwner owner, Action mutation)
    {
        lock (_lock)
        {
            if (!IsBoardMutationOwnerCurrentLocked(owner))
                return false;
            mutation();
            MarkBoardMutatedLocked();
        }
        return true;
    }

    /// <summary>A new epoch: every stamp taken before it becomes stale.</summary>
    private void AdvanceBoardOwnershipLocked() => _boardOwnershipEpoch++;

    /// <summary>A change to the open board: a newer version that a save has not covered yet.</summary>
    private void MarkBoardMutatedLocked(DirtyChangeKind kind = DirtyChangeKind.Content)
    {
        _mindBoard.MutationVersion++;
        if (kind == DirtyChangeKind.Layout) _hasLayoutChanges = true;
        else _hasContentChanges = true;
    }
}
