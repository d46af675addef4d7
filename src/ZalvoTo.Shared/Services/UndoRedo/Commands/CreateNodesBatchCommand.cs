/*
 * Wraps a batch of new nodes as one undoable step on MindMapStateService. The constructor clones
 * the nodes and may attach them to a parent. Execute adds clones of those snapshots inside one
 * batch update, and Undo removes them by id inside another. GetSyncScope reports the same ids as
 * added or removed depending on the direction.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.UndoRedo.Commands;

/// <summary>
/// 생성된 노드 묶음을 한 번에 추가한다. 실행 = 전부 추가, 취소 = 전부 제거.
/// attachToParent면 부모가 없는 노드를 부모 Task 아래에 두고, select면 실행 뒤 부모(없으면 첫 노드)를 선택한다.
/// </summary>
public sealed class CreateNodesBatchCommand : IUndoableCommand
{
    private readonly MindMapStateService _service;
    private readonly List<NodeModel> _snapshots;
    private readonly Guid? _parentNodeId;
    private readonly bool _select;

    public CreateNodesBatchCommand(
        MindMapStateService service,
        IEnumerable<NodeModel> nodes,
        string description,
        Guid? parentNodeId,
        bool attachToParent,
        bool select)
    {
        _service = service;
        _parentNodeId = parentNodeId;
        _select = select;
        Description = string.IsNullOrWhiteSpace(description) ? "Add nodes" : description;
        // Cloned here so later changes to the caller's nodes do not reach the command. A node is
        // attached only when attachToParent is set, the parent id is non-empty and the node has no
        // parent of its own.
        _snapshots = nodes.Select(node =>
        {
            var copy = node.Clone();
            if (attachToParent && parentNodeId is Guid parent && parent != Guid.Empty && copy.ParentId == null)
                copy.ParentId = parent;
            return copy;
        }).ToList();
    }

    public string Description { get; }
    public string? MergeKey => null;
    public long TimestampMs { get; set; } = Environment.TickCount64;
    /// <summary>
    /// This is a rough size: 128, plus 256 per node, plus two bytes per Response character. Two
    /// nodes, one with a 100-character response, give 128 + 456 + 256 = 840.
    /// </summary>
    public int EstimatedBytes => 128 + _snapshots.Sum(s => 256 + (s.Response?.Length ?? 0) * 2);

    public void Execute()
    {
        // The try/finally keeps every BeginBatchUpdate paired with EndBatchUpdate even when an add
        // throws.
        _service.BeginBatchUpdate();
        try
        {
            foreach (var snapshot in _snapshots)
            {
                // A fresh clone is added so the stored snapshot stays untouched for every redo.
                // Ids already in the map are skipped, so a repeated Execute adds nothing twice.
                if (_service.FindNodeInternal(snapshot.Id) == null)
                    _service.AddNodeInternal(snapshot.Clone());
            }
        }
        finally
        {
            _service.EndBatchUpdate();
        }

        if (_select)
        {
            // Selects the parent when it is in the map, otherwise the first node; an empty batch
            // gives Guid.Empty and selects nothing.
            var target = _parentNodeId is Guid parent && _service.FindNodeInternal(parent) != null
                ? parent
                : _snapshots.Select(s => s.Id).FirstOrDefault();
            if (target != Guid.Empty)
                _service.SelectNode(target, true);
        }
    }

    public void Undo()
    {
        _service.BeginBatchUpdate();
        try
        {
            foreach (var snapshot in _snapshots)
            {
                // Only ids still present are removed; ids already gone are skipped.
                if (_service.FindNodeInternal(snapshot.Id) != null)
                    _service.RemoveNodeInternal(snapshot.Id);
            }
        }
        finally
        {
            _service.EndBatchUpdate();
        }
    }

    public bool MergeWith(IUndoableCommand other) => false;

    public UndoRedoSyncScope GetSyncScope(UndoRedoReplayDirection direction)
    {
        var ids = _snapshots.Select(s => s.Id).ToArray();
        return direction == UndoRedoReplayDirection.Undo
            ? UndoRedoSyncScope.ForRemoved(ids)
            : UndoRedoSyncScope.ForAdded(ids);
    }
}
