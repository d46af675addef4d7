namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// An undo step that changes nothing and only guards its group: while the check answers false
/// the group it stands in can be neither undone nor redone.
/// </summary>
public sealed class ReplayGuardCommand : IUndoableCommand, IUndoRedoReplayGuard
{
    private readonly Func<bool> _canReplay;

    public ReplayGuardCommand(string description, Func<bool> canReplay)
    {
        Description = description;
        _canReplay = canReplay;
    }

    public string Description { get; }
    public string? MergeKey => null;
    public long TimestampMs { get; set; } = Environment.TickCount64;
    public int EstimatedBytes => 64;

    public bool CanReplay(UndoRedoReplayDirection direction) => _canReplay();
    public void Execute() { }
    public void Undo() { }
    public bool MergeWith(IUndoableCommand other) => false;
    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction) => UndoRedoSyncScope.ForState();
}
