using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.UndoRedo.Commands;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Nodes of the open board: reads (clones, so callers never hold live models), edits with and
/// without undo, the steps the undo commands replay, selection, and the IMindMapService surface.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    private Guid? _selectedNodeId;
    /// <summary>The selected node as it was when selected or last refreshed.</summary>
    private NodeModel? _selectedNodeSnapshot;

    /// <summary>A list of the open board's nodes at the time of the call.</summary>
    public IReadOnlyList<NodeModel> AllNodes
    {
        get { lock (_lock) return _allNodes.ToList(); }
    }

    /// <summary>The selected node, or null.</summary>
    public NodeModel? SelectedNode
    {
        get
        {
            lock (_lock)
            {
                if (_selectedNodeId is not Guid id) return null;
                if (_selectedNodeSnapshot?.Id != id)
                    _selectedNodeSnapshot = GetNodeLocked(id)?.Clone();
                return _selectedNodeSnapshot?.Clone();
            }
        }
    }

    /// <summary>A copy of the node, or null when the open board has no such node.</summary>
    public NodeModel? GetNodeClone(Guid id)
    {
        lock (_lock)
            return GetNodeLocked(id)?.Clone();
    }

    /// <summary>The live node; the caller holds <see cref="_lock"/>.</summary>
    private NodeModel? GetNodeLocked(Guid id) => _allNodes.Find(n => n.Id == id);

    /// <summary>Adds the node itself as a board change; the caller holds <see cref="_lock"/>.</summary>
    private void AddNodeLocked(NodeModel node)
    {
        if (GetNodeLocked(node.Id) != null) return;
        _allNodes.Add(node);
        MarkBoardMutatedLocked();
    }

    /// <summary>Puts the node in place of the one with its id; the caller holds <see cref="_lock"/>.</summary>
    private void ReplaceNodeLocked(NodeModel node)
    {
        var index = _allNodes.FindIndex(n => n.Id == node.Id);
        if (index < 0) return;
        _allNodes[index] = node;
        if (_selectedNodeSnapshot?.Id == node.Id) _selectedNodeSnapshot = null;
        MarkBoardMutatedLocked();
    }

    /// <summary>The node's metadata value under the key, or null.</summary>
    private static string? TryGetNodeMetadata(NodeModel? node, string key) =>
        node?.Metadata?.GetValueOrDefault(key);

    /// <summary>
    /// Puts a copy of the snapshot in place of the node with its id, without an undo step. A node
    /// that is gone stays gone. clearSelection refreshes the selected-node copy when it is this node.
    /// </summary>
    public void ReplaceNodeSnapshotWithoutUndo(NodeModel node, bool raiseChangeEvent = true, bool markBoardDirty = true, bool clearSelection = false)
    {
        lock (_lock)
        {
            var index = _allNodes.FindIndex(n => n.Id == node.Id);
            if (index < 0) return;
            _allNodes[index] = node.Clone();
            if (markBoardDirty) MarkBoardMutatedLocked();
            if (clearSelection && _selectedNodeSnapshot?.Id == node.Id) _selectedNodeSnapshot = null;
        }
        if (raiseChangeEvent)
            NotifyStateChanged(markBoardDirty, new[] { node.Id });
        else if (markBoardDirty)
            ScheduleAutoSave();
    }

    /// <summary>Adds a copy of the node as one undo step and selects it.</summary>
    public Task AddNodeAsync(NodeModel node)
    {
        ArgumentNullException.ThrowIfNull(node);
        _undoRedo.ExecuteCommand(new AddNodeCommand(this, node));
        SelectNode(node.Id);
        return Task.CompletedTask;
    }

    /// <summary>Adds copies of the nodes without an undo step (a board load or a worker copy).</summary>
    private void AddNodesSync(IEnumerable<NodeModel> nodes)
    {
        var added = new List<Guid>();
        lock (_lock)
        {
            foreach (var node in nodes)
            {
                if (GetNodeLocked(node.Id) != null) continue;
                _allNodes.Add(node.Clone());
                added.Add(node.Id);
            }
            if (added.Count > 0) MarkBoardMutatedLocked();
        }
        if (added.Count > 0)
            NotifyStateChanged(true, added);
    }

    /// <summary>Adds copies of the nodes as one undo step.</summary>
    public void AddNodesSyncWithUndo(IEnumerable<NodeModel> nodes, string description)
    {
        var list = nodes.Where(n => n != null).ToList();
        if (list.Count == 0) return;
        _undoRedo.ExecuteCommand(new CreateNodesBatchCommand(this, list, description, null, false, false));
    }

    public Task DeleteNodeAsync(Guid nodeId)
    {
        var node = GetNodeClone(nodeId);
        if (node != null)
            _undoRedo.ExecuteCommand(new DeleteNodesCommand(this, new List<NodeModel> { node }));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Selects the node (null or a missing node clears the selection); centerOnNode also centres the
    /// view on it. clearAiPreview also stops a chat reply still painting into the node that loses
    /// the selection.
    /// </summary>
    public void SelectNode(Guid? nodeId, bool centerOnNode = false, bool clearAiPreview = false)
    {
        Guid? previous;
        lock (_lock)
        {
            previous = _selectedNodeId;
            var node = nodeId is Guid id ? GetNodeLocked(id) : null;
            _selectedNodeId = node?.Id;
            _selectedNodeSnapshot = node?.Clone();
        }
        if (clearAiPreview && previous is Guid old && old != nodeId)
            StopCanvasChatReply(old);
        var changed = new List<Guid>();
        if (previous is Guid p) changed.Add(p);
        if (nodeId is Guid n && n != previous) changed.Add(n);
        if (centerOnNode && changed.Count > 0)
            OnNodeStatesImmediateSyncRequested?.Invoke(changed);
        if (centerOnNode && nodeId is Guid target)
            _ = _jsRuntime.InvokeVoidAsync("mindMap.canvas.focus", new List<string> { target.ToString() });
        NotifyStateChanged(false, centerOnNode ? null : changed);
    }

    public Task SelectNodeAsync(Guid? nodeId)
    {
        SelectNode(nodeId);
        return Task.CompletedTask;
    }

    /// <summary>A drag step: moves the node, one undo step per drag (steps of one node merge).</summary>
    public void UpdateNodePosition(Guid nodeId, double x, double y)
    {
        (double X, double Y) before;
        lock (_lock)
        {
            var node = GetNodeLocked(nodeId);
            if (node == null) return;
            before = (node.PositionX, node.PositionY);
        }
        if (before == (x, y)) return;
        _undoRedo.ExecuteCommand(new MoveNodesCommand(
            this,
            new Dictionary<Guid, (double X, double Y)> { [nodeId] = before },
            new Dictionary<Guid, (double X, double Y)> { [nodeId] = (x, y) },
            $"move:{nodeId:N}"));
    }

    /// <summary>Stops a chat reply or a Canvas Task still running for the node.</summary>
    public void CancelAiGenerationForNode(Guid nodeId)
    {
        StopCanvasChatReply(nodeId);
        StopCanvasTask(nodeId);
    }

    /// <summary>Sets one metadata value of the node as a board change without an undo step.</summary>
    public void SetNodeMetadata(Guid nodeId, string key, string value)
    {
        lock (_lock)
        {
            var node = GetNodeLocked(nodeId);
            if (node == null || node.Metadata.GetValueOrDefault(key) == value) return;
            node.Metadata[key] = value;
            node.UpdatedAt = DateTime.UtcNow;
            MarkBoardMutatedLocked();
        }
        NotifyStateChanged(true, new[] { nodeId });
    }

    /// <summary>Undoes the newest step; false when there is nothing to undo.</summary>
    public bool Undo() => _undoRedo.Undo();

    /// <summary>Redoes the newest undone step; false when there is nothing to redo.</summary>
    public bool Redo() => _undoRedo.Redo();

    // ---- Steps the undo commands replay. Each is one board change, announced to the views. ----

    internal NodeModel? FindNodeInternal(Guid nodeId)
    {
        lock (_lock)
            return GetNodeLocked(nodeId);
    }

    internal void AddNodeInternal(NodeModel node)
    {
        lock (_lock)
        {
            if (GetNodeLocked(node.Id) != null) return;
            _allNodes.Add(node);
            MarkBoardMutatedLocked();
        }
        NotifyStateChanged(true, new[] { node.Id });
    }

    internal void RemoveNodeInternal(Guid nodeId)
    {
        lock (_lock)
        {
            if (_allNodes.RemoveAll(n => n.Id == nodeId) == 0) return;
            if (_selectedNodeId == nodeId)
            {
                _selectedNodeId = null;
                _selectedNodeSnapshot = null;
            }
            MarkBoardMutatedLocked();
        }
        NotifyStateChanged(true, new[] { nodeId });
    }

    internal void ReplaceNodeInternal(NodeModel node)
    {
        lock (_lock)
        {
            var index = _allNodes.FindIndex(n => n.Id == node.Id);
            if (index < 0) return;
            _allNodes[index] = node;
            if (_selectedNodeSnapshot?.Id == node.Id) _selectedNodeSnapshot = null;
            MarkBoardMutatedLocked();
        }
        NotifyStateChanged(true, new[] { node.Id });
    }

    internal void SetNodePositionInternal(Guid nodeId, double x, double y) =>
        MutateNodeInternal(nodeId, DirtyChangeKind.Layout, node =>
        {
            node.PositionX = x;
            node.PositionY = y;
        });

    internal void SetNodeDimensionsInternal(Guid nodeId, int width, int height) =>
        MutateNodeInternal(nodeId, DirtyChangeKind.Layout, node =>
        {
            node.Width = width;
            node.Height = height;
        });

    /// <summary>Sets the node's text; null is kept as null.</summary>
    internal void SetNodeContentInternal(Guid nodeId, string? content) =>
        MutateNodeInternal(nodeId, DirtyChangeKind.Content, node =>
        {
            node.Response = content!;
            node.IsLoading = false;
        });

    internal void SetNodeExpandStateInternal(Guid nodeId, bool isExpanded, int originalHeight, int height) =>
        MutateNodeInternal(nodeId, DirtyChangeKind.Layout, node =>
        {
            node.IsExpanded = isExpanded;
            node.OriginalHeight = originalHeight;
            node.Height = height;
        });

    private void MutateNodeInternal(Guid nodeId, DirtyChangeKind kind, Action<NodeModel> change)
    {
        lock (_lock)
        {
            var node = GetNodeLocked(nodeId);
            if (node == null) return;
            change(node);
            node.UpdatedAt = DateTime.UtcNow;
            if (_selectedNodeSnapshot?.Id == nodeId) _selectedNodeSnapshot = null;
            MarkBoardMutatedLocked(kind);
        }
        NotifyStateChanged(true, new[] { nodeId }, kind);
    }

    /// <summary>
    /// Adds a prompt node answered under a generator plug-in's system prompt, with its knowledge
    /// base after it (SaaSBlueprintPlugin finds this method by name). Once answered, the note keeps
    /// the user's prompt as its own, so the answer is not left below pages of instructions.
    /// </summary>
    public async Task<CanvasChatSubmission> AddNodeWithGeneratorAsync(string prompt, string data, string systemPrompt)
    {
        var sent = await AddPromptNodeAsync($"{systemPrompt}\n{data}\n\n{prompt}");
        MutateNodeInternal(sent.NodeId, DirtyChangeKind.Content, node => node.Prompt = prompt);
        return sent;
    }
}
