/*
 * Bundles several undoable commands into one history entry. Execute runs the children in list
 * order and Undo walks them backwards, so children A, B, C are undone as C, B, A. Replay
 * permission, sync scope and the memory estimate all come from the children, and nested compounds
 * are searched when an added node's snapshot is refreshed.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// 단일 사용자 동작이 여러 노드를 건드릴 때 쓰는 복합 명령이다.
/// 실행은 순서대로, 되돌리기는 역순이다.
/// 포함된 AddNodeCommand의 스냅샷을 최신 상태로 갱신할 수 있다.
/// </summary>
public sealed class CompoundCommand : IUndoableCommand, IUndoRedoReplayGuard
{
    private readonly List<IUndoableCommand> _cmds;

    public string Description { get; }
    public string MergeKey => null;
    /// <summary>
    /// The children's estimates plus 64, so an empty list yields 64.
    /// </summary>
    public int EstimatedBytes => _cmds.Sum(c => c.EstimatedBytes) + 64;
    public long TimestampMs { get; set; } = Environment.TickCount64;

    public CompoundCommand(string description, List<IUndoableCommand> commands)
    {
        Description = description;
        _cmds = commands;
    }

    public void Execute()
    {
        foreach (var c in _cmds)
            c.Execute();
    }

    public void Undo()
    {
        for (var i = _cmds.Count - 1; i >= 0; i--)
            _cmds[i].Undo();
    }

    /// <summary>
    /// Replay is allowed only if every child that is a replay guard allows it; an empty list, or
    /// children with no guards, allow replay.
    /// </summary>
    public bool CanReplay(UndoRedoReplayDirection direction) =>
        _cmds.All(cmd => cmd is not IUndoRedoReplayGuard guard || guard.CanReplay(direction));

    public bool MergeWith(IUndoableCommand other) => false;

    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction) =>
        UndoRedoSyncScope.Combine(_cmds.Select(cmd => cmd.GetSyncScope(direction)));

    /// <summary>
    /// 바뀐 스냅샷을 최상위·중첩 AddNodeCommand에 전파한다.
    /// </summary>
    public bool TryRefreshAddSnapshot(Guid nodeId, NodeModel snapshot)
    {
        // Depth-first: the first AddNodeCommand with a matching id ends the search with its own
        // result, even when that result is false, while a nested compound ends the search only
        // when it succeeds.
        foreach (var c in _cmds)
        {
            if (c is AddNodeCommand add && add.NodeId == nodeId)
                return add.TryRefreshSnapshot(snapshot);

            if (c is CompoundCommand compound && compound.TryRefreshAddSnapshot(nodeId, snapshot))
                return true;
        }

        return false;
    }
}
