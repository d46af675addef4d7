using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Business operation cycles: the reviewed cycle waiting to start, the folded operations view and
/// each work card's lifecycle rule (once, each cycle, or when requested).
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>A reviewed operating cycle: what the user saw, on which board, and the program stamp it was reviewed against.</summary>
    private sealed record CanvasOperationTicket(
        CanvasOperationReview Review,
        BoardMutationOwner Board,
        string Input,
        Guid[] Requested,
        string Stamp);

    /// <summary>The one cycle review that may start; taking it consumes it.</summary>
    private CanvasOperationTicket? _canvasOperationTicket;

    /// <summary>False folds preparation cards away and shows the operating view; true shows every step.</summary>
    public bool CanvasOperationShowAll { get; private set; }

    public void SetCanvasOperationShowAll(bool showAll)
    {
        if (CanvasOperationShowAll == showAll) return;
        CanvasOperationShowAll = showAll;
        NotifyStateChanged();
    }

    /// <summary>The lifecycle rule of a work card; a card without one runs once.</summary>
    public CanvasWorkLifecycle ReadCanvasWorkLifecycle(Guid workId) =>
        CanvasBusinessOperationsPolicy.Read(GetNodeClone(workId));

    /// <summary>
    /// Changes a work card's rule. Each change raises its revision, so a cycle reviewed under the
    /// old rule no longer matches. Refused while the card's Task is running.
    /// </summary>
    public void SetCanvasWorkLifecycle(Guid workId, string kind, bool needsReview)
    {
        var node = GetNodeClone(workId) ?? throw new InvalidOperationException("The work card was removed.");
        var root = TaskRootFor(node);
        if (IsCanvasTaskBusy(root == Guid.Empty ? workId : root))
            throw new InvalidOperationException("Wait for the running work to finish before changing its rule.");
        var current = CanvasBusinessOperationsPolicy.Read(node);
        var normalized = (kind ?? "").Trim().ToLowerInvariant();
        if (current.Kind == normalized && current.NeedsReview == needsReview) return;
        var next = current with { Kind = normalized, NeedsReview = needsReview, Revision = current.Revision + 1 };
        node.Metadata[CanvasBusinessOperationsPolicy.LifecycleKey] = CanvasBusinessOperationsPolicy.Write(next);
        node.UpdatedAt = DateTime.UtcNow;
        // Any reviewed cycle was made under the old rule.
        _canvasOperationTicket = null;
        ReplaceNodeSnapshotWithoutUndo(node, true, true);
    }
}
