namespace ZalvoTo.Shared.Services.UndoRedo;

/// <summary>
/// Which nodes an undo or redo step touched and how: content/state, frame (position and size),
/// added back or removed. The view syncs only these nodes after a replay.
/// </summary>
public sealed class UndoRedoSyncScope
{
    private static readonly Guid[] None = Array.Empty<Guid>();

    private UndoRedoSyncScope(
        IEnumerable<Guid> stateIds,
        IEnumerable<Guid> frameIds,
        IEnumerable<Guid> addedIds,
        IEnumerable<Guid> removedIds)
    {
        StateIds = stateIds.ToHashSet();
        FrameIds = frameIds.ToHashSet();
        AddedIds = addedIds.ToHashSet();
        RemovedIds = removedIds.ToHashSet();
    }

    public IReadOnlySet<Guid> StateIds { get; }
    public IReadOnlySet<Guid> FrameIds { get; }
    public IReadOnlySet<Guid> AddedIds { get; }
    public IReadOnlySet<Guid> RemovedIds { get; }

    public static UndoRedoSyncScope ForState(params Guid[] ids) => new(ids, None, None, None);
    public static UndoRedoSyncScope ForFrame(params Guid[] ids) => new(None, ids, None, None);
    public static UndoRedoSyncScope ForStateAndFrame(params Guid[] ids) => new(ids, ids, None, None);
    public static UndoRedoSyncScope ForAdded(params Guid[] ids) => new(None, None, ids, None);
    public static UndoRedoSyncScope ForRemoved(params Guid[] ids) => new(None, None, None, ids);

    public static UndoRedoSyncScope Combine(params UndoRedoSyncScope[] scopes) =>
        Combine((IEnumerable<UndoRedoSyncScope>)scopes);

    /// <summary>
    /// Joins the scopes in order. A node added by one step and removed by a later one ends up
    /// removed, and the other way round, so the last step decides.
    /// </summary>
    public static UndoRedoSyncScope Combine(IEnumerable<UndoRedoSyncScope> scopes)
    {
        var state = new HashSet<Guid>();
        var frame = new HashSet<Guid>();
        var added = new HashSet<Guid>();
        var removed = new HashSet<Guid>();
        foreach (var scope in scopes)
        {
            if (scope == null) continue;
            state.UnionWith(scope.StateIds);
            frame.UnionWith(scope.FrameIds);
            foreach (var id in scope.AddedIds) { removed.Remove(id); added.Add(id); }
            foreach (var id in scope.RemovedIds) { added.Remove(id); removed.Add(id); }
        }
        return new UndoRedoSyncScope(state, frame, added, removed);
    }
}
