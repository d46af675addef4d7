using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.UndoRedo.Commands;

namespace ZalvoTo.Shared.Services.UndoRedo;

/// <summary>
/// The undo and redo history of one canvas. Steps are recorded after they ran (or run through
/// <see cref="ExecuteCommand"/>); steps inside a <see cref="BeginGroup"/> scope become one
/// <see cref="CompoundCommand"/>. A step with a replay guard is replayed only while the guard allows it.
/// </summary>
public sealed class UndoRedoManager
{
    /// <summary>Steps with the same merge key within this time join into one.</summary>
    private const long MergeWindowMs = 1000;
    /// <summary>The history drops its oldest steps once it holds more than this.</summary>
    private const long MaxHistoryBytes = 64L * 1024 * 1024;

    private readonly object _gate = new();
    private readonly LinkedList<IUndoableCommand> _undo = new();
    private readonly Stack<IUndoableCommand> _redo = new();
    private List<IUndoableCommand>? _group;
    private string _groupDescription = string.Empty;
    private int _groupDepth;
    private long _historyBytes;

    /// <summary>Raised after any change of the history: a new step, an undo or a redo.</summary>
    public event Action? OnStateChanged;

    /// <summary>
    /// The nodes the last undo or redo changed, until the view has synced them and sets it
    /// back to null; while it is set a replay sync is in progress.
    /// </summary>
    public UndoRedoSyncScope? LastReplaySyncScope { get; set; }

    public void ExecuteCommand(IUndoableCommand command)
    {
        command.Execute();
        RecordCommand(command);
    }

    /// <summary>Adds a step that has already been applied.</summary>
    public void RecordCommand(IUndoableCommand command)
    {
        lock (_gate)
        {
            if (_group != null)
            {
                _group.Add(command);
                return;
            }
            PushLocked(command);
        }
        OnStateChanged?.Invoke();
    }

    /// <summary>
    /// Collects every step recorded until the returned scope is disposed into one undo step.
    /// Nested groups join the outermost one.
    /// </summary>
    public IDisposable BeginGroup(string description)
    {
        lock (_gate)
        {
            if (_groupDepth++ == 0)
            {
                _group = new List<IUndoableCommand>();
                _groupDescription = description;
            }
        }
        return new GroupScope(this);
    }

    /// <summary>Undoes the newest step; false when there is none or its guard refuses.</summary>
    public bool Undo()
    {
        IUndoableCommand command;
        lock (_gate)
        {
            if (_group != null || _undo.Last == null) return false;
            command = _undo.Last.Value;
            if (command is IUndoRedoReplayGuard guard && !guard.CanReplay(UndoRedoReplayDirection.Undo))
                return false;
            _undo.RemoveLast();
            _historyBytes -= command.EstimatedBytes;
        }
        command.Undo();
        lock (_gate)
        {
            _redo.Push(command);
            LastReplaySyncScope = command.GetSyncScope(UndoRedoReplayDirection.Undo);
        }
        OnStateChanged?.Invoke();
        return true;
    }

    /// <summary>Runs the newest undone step again; false when there is none or its guard refuses.</summary>
    public bool Redo()
    {
        IUndoableCommand command;
        lock (_gate)
        {
            if (_group != null || _redo.Count == 0) return false;
            command = _redo.Peek();
            if (command is IUndoRedoReplayGuard guard && !guard.CanReplay(UndoRedoReplayDirection.Redo))
                return false;
            _redo.Pop();
        }
        command.Execute();
        lock (_gate)
        {
            _undo.AddLast(command);
            _historyBytes += command.EstimatedBytes;
            TrimLocked();
            LastReplaySyncScope = command.GetSyncScope(UndoRedoReplayDirection.Redo);
        }
        OnStateChanged?.Invoke();
        return true;
    }

    /// <summary>
    /// Gives the newest recorded add of this node (also inside groups) a newer copy of the node,
    /// so a redo after an undo brings back the node as it ended up, not as it was first added.
    /// </summary>
    public bool TryRefreshAddSnapshot(Guid nodeId, NodeModel snapshot)
    {
        lock (_gate)
        {
            foreach (var command in _undo.Reverse().Concat(_redo).Concat(_group ?? Enumerable.Empty<IUndoableCommand>()))
            {
                if (command is AddNodeCommand add && add.NodeId == nodeId)
                    return add.TryRefreshSnapshot(snapshot);
                if (command is CompoundCommand compound && compound.TryRefreshAddSnapshot(nodeId, snapshot))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Forgets every undo and redo step, and the steps an open group has collected so far
    /// (the group itself stays open until its scope is disposed).
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            foreach (var command in _undo.Concat(_redo).Concat(_group ?? Enumerable.Empty<IUndoableCommand>()))
                Discard(command);
            _undo.Clear();
            _redo.Clear();
            _group?.Clear();
            _historyBytes = 0;
            LastReplaySyncScope = null;
        }
        OnStateChanged?.Invoke();
    }

    private void EndGroup()
    {
        bool recorded = false;
        lock (_gate)
        {
            if (_groupDepth == 0 || --_groupDepth > 0) return;
            var steps = _group!;
            _group = null;
            if (steps.Count > 0)
            {
                PushLocked(steps.Count == 1 && steps[0] is not IUndoRedoReplayGuard
                    ? steps[0]
                    : new CompoundCommand(_groupDescription, steps));
                recorded = true;
            }
        }
        if (recorded) OnStateChanged?.Invoke();
    }

    private void PushLocked(IUndoableCommand command)
    {
        while (_redo.Count > 0) Discard(_redo.Pop());

        var now = Environment.TickCount64;
        var last = _undo.Last?.Value;
        if (last != null && command.MergeKey != null && last.MergeKey == command.MergeKey &&
            now - last.TimestampMs <= MergeWindowMs)
        {
            var before = last.EstimatedBytes;
            if (last.MergeWith(command))
            {
                last.TimestampMs = now;
                _historyBytes += last.EstimatedBytes - before;
                Discard(command);
                TrimLocked();
                return;
            }
        }

        command.TimestampMs = now;
        _undo.AddLast(command);
        _historyBytes += command.EstimatedBytes;
        TrimLocked();
    }

    /// <summary>Drops the oldest steps past the budget, always keeping the newest one.</summary>
    private void TrimLocked()
    {
        while (_historyBytes > MaxHistoryBytes && _undo.Count > 1)
        {
            var oldest = _undo.First!.Value;
            _undo.RemoveFirst();
            _historyBytes -= oldest.EstimatedBytes;
            Discard(oldest);
        }
    }

    private static void Discard(IUndoableCommand command)
    {
        if (command is EditContentCommand edit) edit.Cleanup();
    }

    private sealed class GroupScope : IDisposable
    {
        private UndoRedoManager? _owner;
        public GroupScope(UndoRedoManager owner) => _owner = owner;
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.EndGroup();
    }
}
