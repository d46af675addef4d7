using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.Layout;
using ZalvoTo.Shared.Services.UndoRedo.Commands;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The node edits the canvas page asks for: deletes, text and media updates, toggles, layout
/// moves and image stacks. Edits the user can take back go through the undo history.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>What the canvas script redraws for one node.</summary>
    public sealed record NodeSyncState(
        string Id,
        string ContentType,
        string Prompt,
        string Response,
        double X,
        double Y,
        int Width,
        int Height,
        bool IsLoading,
        bool IsExpanded,
        bool IsWordWrap,
        bool IsAiEnabled,
        Dictionary<string, string> Metadata);

    /// <summary>The drawn state of the nodes that still exist, in the order asked.</summary>
    public List<NodeSyncState> GetNodeSyncStates(IEnumerable<Guid> nodeIds)
    {
        lock (_lock)
        {
            return nodeIds.Distinct()
                .Select(GetNodeLocked)
                .OfType<NodeModel>()
                .Select(n => new NodeSyncState(n.Id.ToString(), n.ContentType, n.Prompt, n.Response ?? "",
                    n.PositionX, n.PositionY, n.Width, n.Height, n.IsLoading, n.IsExpanded, n.IsWordWrap,
                    n.IsAiEnabled, new Dictionary<string, string>(n.Metadata)))
                .ToList();
        }
    }

    /// <summary>Deletes the node as one undo step; a generation still running for it is stopped.</summary>
    public void DeleteNode(Guid nodeId) => DeleteNodes(new[] { nodeId });

    /// <summary>Deletes the nodes as one undo step.</summary>
    public void DeleteNodes(IEnumerable<Guid> nodeIds)
    {
        var ids = nodeIds.Distinct().ToList();
        List<NodeModel> snapshots;
        lock (_lock)
            snapshots = ids.Select(GetNodeLocked).OfType<NodeModel>().Select(n => n.Clone()).ToList();
        if (snapshots.Count == 0) return;
        foreach (var node in snapshots)
        {
            // The stop finds no node to settle once it is gone, so its undo copy is settled as a stop
            // on the canvas leaves a chat answer: idle, with the text it had.
            if (IsCanvasChatReplyRunning(node.Id)) (node.IsLoading, node.Metadata["ChatResponseStatus"]) = (false, "cancelled");
            CancelAiGenerationForNode(node.Id);
        }
        _undoRedo.ExecuteCommand(new DeleteNodesCommand(this, snapshots));
    }

    /// <summary>Points the node at a saved file (its response is the reference) without an undo step.</summary>
    public void UpdateNodeResponseReference(Guid nodeId, string reference) =>
        MutateNodeInternal(nodeId, DirtyChangeKind.Content, node =>
        {
            node.Response = reference;
            node.IsLoading = false;
        });

    /// <summary>
    /// Shows the stored image in the node: the response becomes its URL and the node keeps its
    /// width while its height follows the image's proportions.
    /// </summary>
    public Task UpdateNodeImageDetails(Guid nodeId, string imageUrl, int width, int height)
    {
        MutateNodeInternal(nodeId, DirtyChangeKind.Content, node =>
        {
            node.Response = imageUrl;
            node.IsLoading = false;
            if (width > 0 && height > 0)
            {
                if (node.Width <= 0) node.Width = Math.Min(width, 400);
                node.Height = Math.Max(1, (int)Math.Round(node.Width * (double)height / width));
                node.OriginalHeight = node.Height;
            }
        });
        return Task.CompletedTask;
    }

    /// <summary>Writes the texts of several nodes as one undo step.</summary>
    public Task UpdateMultipleTextNodeContents(List<(Guid NodeId, string Content)> updates)
    {
        var edits = new List<EditContentCommand>();
        lock (_lock)
        {
            foreach (var (nodeId, content) in updates)
            {
                var node = GetNodeLocked(nodeId);
                if (node == null || node.Response == content) continue;
                edits.Add(new EditContentCommand(this, nodeId, node.Response, content));
            }
        }
        if (edits.Count == 0) return Task.CompletedTask;
        BeginBatchUpdate();
        try
        {
            using (_undoRedo.BeginGroup("Update node contents"))
                foreach (var edit in edits)
                    _undoRedo.ExecuteCommand(edit);
        }
        finally { EndBatchUpdate(); }
        return Task.CompletedTask;
    }

    /// <summary>Flips word wrap of the node; false when there is no such node.</summary>
    public bool ToggleNodeWordWrap(Guid nodeId)
    {
        var found = false;
        MutateNodeInternal(nodeId, DirtyChangeKind.Layout, node =>
        {
            node.IsWordWrap = !node.IsWordWrap;
            found = true;
        });
        return found;
    }

    /// <summary>Flips whether AI answers for the node (id as the canvas script sends it).</summary>
    public void ToggleNodeAi(string nodeId)
    {
        if (Guid.TryParse(nodeId, out var id))
            MutateNodeInternal(id, DirtyChangeKind.Content, node => node.IsAiEnabled = !node.IsAiEnabled);
    }

    /// <summary>Changes the node's content type as one undo step; false when nothing changed.</summary>
    public bool ConvertNodeContentType(Guid nodeId, string contentType)
    {
        var before = GetNodeClone(nodeId);
        if (before == null || string.IsNullOrWhiteSpace(contentType) || before.ContentType == contentType)
            return false;
        var after = before.Clone();
        after.ContentType = contentType;
        after.UpdatedAt = DateTime.UtcNow;
        _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, before, after, "Convert node type"));
        return true;
    }

    /// <summary>Moves and resizes the nodes as one undo step; unknown ids are skipped.</summary>
    public void ApplyNodeLayoutUpdates(IReadOnlyList<NodeLayoutUpdateDto> updates, string description)
    {
        var before = new Dictionary<Guid, NodeFrame>();
        var after = new Dictionary<Guid, NodeFrame>();
        lock (_lock)
        {
            foreach (var update in updates)
            {
                var node = GetNodeLocked(update.NodeId);
                if (node == null) continue;
                before[node.Id] = new NodeFrame(node.PositionX, node.PositionY, node.Width, node.Height);
                after[node.Id] = new NodeFrame(
                    NumberOrZero(update.X),
                    NumberOrZero(update.Y),
                    update.Width > 0 ? (int)Math.Round(update.Width) : node.Width,
                    update.Height > 0 ? (int)Math.Round(update.Height) : node.Height);
            }
        }
        if (after.Count == 0 || after.All(p => before[p.Key] == p.Value)) return;
        _undoRedo.ExecuteCommand(new ArrangeNodesCommand(this, before, after, description));
    }

    /// <summary>
    /// Arranges the selected nodes with the tidy layout (Y-up: a node's Y is its top edge) as one
    /// undo step and answers their new frames.
    /// </summary>
    public List<NodeLayoutUpdateDto> ApplyTidyLayout(IReadOnlyList<Guid> nodeIds, TidyLayoutOptions? options)
    {
        List<TidyNodeLayoutItem> items;
        lock (_lock)
        {
            items = nodeIds.Distinct()
                .Select(GetNodeLocked)
                .OfType<NodeModel>()
                .Select((n, index) => new TidyNodeLayoutItem
                {
                    NodeId = n.Id,
                    X = n.PositionX,
                    Y = n.PositionY,
                    Width = Math.Max(1, n.Width),
                    Height = Math.Max(1, n.Height),
                    SelectionIndex = index
                })
                .ToList();
        }
        if (items.Count == 0) return new List<NodeLayoutUpdateDto>();
        var bounds = new TidyBounds(
            items.Min(i => i.X),
            items.Min(i => i.Y - i.Height),
            items.Max(i => i.X + i.Width),
            items.Max(i => i.Y));
        var opts = options ?? new TidyLayoutOptions();
        TidyBounds? viewport = opts.ViewportMinX is double minX && opts.ViewportMinY is double minY &&
                               opts.ViewportMaxX is double maxX && opts.ViewportMaxY is double maxY
            ? new TidyBounds(minX, minY, maxX, maxY)
            : null;
        var result = new TidyLayoutService().ComputeLayout(items, opts, bounds, viewport);
        var updates = result.After
            .Select(p => new NodeLayoutUpdateDto(p.Key, p.Value.X, p.Value.Y, p.Value.Width, p.Value.Height))
            .ToList();
        ApplyNodeLayoutUpdates(updates, "Tidy layout");
        return updates;
    }

    /// <summary>
    /// Folds the other image nodes into the first one's image stack as one undo step. Null when
    /// fewer than two image nodes are given.
    /// </summary>
    public MergeImageStackResult? MergeImageNodesIntoStack(IReadOnlyList<Guid> nodeIds)
    {
        List<NodeModel> images;
        lock (_lock)
        {
            images = nodeIds.Distinct()
                .Select(GetNodeLocked)
                .OfType<NodeModel>()
                .Where(n => n.ContentType == "image")
                .Select(n => n.Clone())
                .ToList();
        }
        if (images.Count < 2) return null;

        var primaryBefore = images[0];
        var donors = images.Skip(1).ToList();
        var primaryAfter = primaryBefore.Clone();
        var variants = ImageVariantsOf(primaryAfter);
        var added = 0;
        foreach (var variant in donors.SelectMany(ImageVariantsOf))
        {
            if (variants.Any(v => v.AssetId == variant.AssetId)) continue;
            variants.Add(variant);
            added++;
        }
        primaryAfter.ImageStack = new NodeImageStack { Variants = variants };
        primaryAfter.UpdatedAt = DateTime.UtcNow;
        _undoRedo.ExecuteCommand(new MergeImageStacksCommand(this, primaryBefore, primaryAfter, donors));
        return new MergeImageStackResult(primaryBefore.Id, donors.Select(d => d.Id).ToList(), added);
    }

    /// <summary>The node's stacked images, or its single image as one variant.</summary>
    private static List<NodeImageVariant> ImageVariantsOf(NodeModel node) =>
        node.ImageStack?.Variants is { Count: > 0 } stacked
            ? stacked.Select(v => v.Clone()).ToList()
            : new List<NodeImageVariant>
            {
                new() { AssetId = node.Metadata.GetValueOrDefault("OriginalPath") ?? node.Response }
            };
}
