/*
 * Merges image stacks into one primary node as a single undoable step. Redo writes the primary's
 * after snapshot and removes each donor node; undo writes the before snapshot back and re-adds the
 * donors. Both directions run inside one batch update that is closed in a finally block. The sync
 * scope marks the primary as changed in state and frame, and marks the donors as removed or added
 * depending on the direction.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// 이미지 스택 합치기. 대상 노드의 전/후 스냅샷을 담아 두고,
/// 실행 = 대상 갱신 + 원본 삭제, 취소 = 대상 되돌림 + 원본 복원.
///
/// 대상의 스냅샷 갱신은 ReplaceNodeInternal 로 공용 경로를 쓰고,
/// 원본 제거/복원은 RemoveNodeInternal/AddNodeInternal 로 감싼다.
/// </summary>
public sealed class MergeImageStacksCommand : IUndoableCommand
{
    private readonly MindMapStateService _service;
    private readonly NodeModel _primaryBefore;
    private readonly NodeModel _primaryAfter;
    private readonly List<NodeModel> _donorSnapshots;

    public string Description { get; }
    public string MergeKey => null;
    public long TimestampMs { get; set; } = Environment.TickCount64;

    /// <summary>
    /// A base of 256 plus two bytes per response character for each primary snapshot, plus 256 and
    /// the same per-character cost for each donor; primaries of 10 and 30 characters with one empty
    /// donor give 256 + 20 + 60 + 256 = 592.
    /// </summary>
    public int EstimatedBytes =>
        256
        + (_primaryBefore.Response?.Length ?? 0) * 2
        + (_primaryAfter.Response?.Length ?? 0) * 2
        + _donorSnapshots.Sum(s => 256 + (s.Response?.Length ?? 0) * 2);

    public MergeImageStacksCommand(
        MindMapStateService service,
        NodeModel primaryBefore,
        NodeModel primaryAfter,
        IReadOnlyList<NodeModel> donorSnapshots,
        string description = "Merge image stack")
    {
        _service = service;
        // Stores Clone results of the inputs, and each replay passes a further Clone to the
        // service rather than the stored objects.
        _primaryBefore = primaryBefore.Clone();
        _primaryAfter = primaryAfter.Clone();
        _donorSnapshots = donorSnapshots.Select(d => d.Clone()).ToList();
        Description = string.IsNullOrWhiteSpace(description)
            ? "Merge image stack"
            : description;
    }

    public void Execute()
    {
        _service.BeginBatchUpdate();
        try
        {
            _service.ReplaceNodeInternal(_primaryAfter.Clone());
            foreach (var donor in _donorSnapshots)
                _service.RemoveNodeInternal(donor.Id);
        }
        finally
        {
            _service.EndBatchUpdate();
        }
    }

    public void Undo()
    {
        _service.BeginBatchUpdate();
        try
        {
            _service.ReplaceNodeInternal(_primaryBefore.Clone());
            foreach (var donor in _donorSnapshots)
                _service.AddNodeInternal(donor.Clone());
        }
        finally
        {
            _service.EndBatchUpdate();
        }
    }

    public bool MergeWith(IUndoableCommand other) => false;

    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction)
    {
        var removedIds = _donorSnapshots.Select(d => d.Id).ToArray();
        var stateScope = UndoRedoSyncScope.ForStateAndFrame(_primaryBefore.Id, _primaryAfter.Id);
        var donorScope = direction == UndoRedoReplayDirection.Undo
            ? UndoRedoSyncScope.ForAdded(removedIds)
            : UndoRedoSyncScope.ForRemoved(removedIds);

        return UndoRedoSyncScope.Combine(stateScope, donorScope);
    }
}
