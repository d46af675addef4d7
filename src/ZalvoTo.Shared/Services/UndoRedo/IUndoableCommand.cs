namespace ZalvoTo.Shared.Services.UndoRedo;

/// <summary>
/// One step of undo history. The undo manager runs <see cref="Execute"/> on redo and
/// <see cref="Undo"/> on undo, merges steps that share a <see cref="MergeKey"/>, and keeps the
/// history under a memory budget by <see cref="EstimatedBytes"/>.
/// </summary>
public interface IUndoableCommand
{
    string Description { get; }
    /// <summary>Null means the step never merges with the one after it.</summary>
    string? MergeKey { get; }
    int EstimatedBytes { get; }
    long TimestampMs { get; set; }
    void Execute();
    void Undo();
    /// <summary>Takes the newer step into this one; true when merged.</summary>
    bool MergeWith(IUndoableCommand other);
    /// <summary>The nodes a replay in the given direction changed, for syncing the view.</summary>
    UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction);
}
