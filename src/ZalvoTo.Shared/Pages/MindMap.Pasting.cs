/*
 * Turns clipboard content from the browser into new canvas nodes. Copied nodes arrive as DTOs and
 * are rebuilt as fresh NodeModels. Text is first offered to the registered URL embed factories and
 * otherwise becomes a note at the cursor. Each path records the new id in renderedNodeIds, commits
 * to StateService under one undo label, and then calls mindMap.addNodes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Pages;

public partial class MindMap
{
    /// <summary>
    /// Rebuilds pasted nodes from their DTOs and returns the new ids in input order. Null or empty
    /// input returns an empty list without touching state. A null Prompt or Response becomes an
    /// empty string, and positions are taken from the DTO as sent.
    /// </summary>
    [JSInvokable]
    public async Task<List<string>> PasteNodesFromJs(List<PasteNodeDto> nodesToPaste)
    {
        Console.WriteLine($"[MindMap.PasteNodesFromJs] Pasting {nodesToPaste?.Count ?? 0} nodes");

        if (nodesToPaste == null || !nodesToPaste.Any())
            return new List<string>();

        var newNodeIds = new List<string>();
        var newNodes = new List<NodeModel>();

        // Create NodeModel objects with new IDs from the transferred data
        foreach (var dto in nodesToPaste)
        {
            // The id read from newNode below comes from the NodeModel itself; nothing in the DTO
            // sets it.
            var newNode = new NodeModel
            {
                ContentType = dto.ContentType,
                Prompt = dto.Prompt ?? "",
                Response = dto.Response ?? "",
                Width = dto.Width,
                Height = dto.Height,
                PositionX = dto.PositionX,
                PositionY = dto.PositionY,
                PositionZ = dto.PositionZ,
                IsAiEnabled = dto.IsAiEnabled,
                IsWordWrap = dto.IsWordWrap,
                IsChunkedText = dto.IsChunkedText,
                TotalLineCount = dto.TotalLineCount,
                SourceFilePath = dto.SourceFilePath,
                ScrollOffset = dto.ScrollOffset,
                MaxScroll = dto.MaxScroll,
                IsExpanded = dto.IsExpanded,
                OriginalHeight = dto.OriginalHeight,
                IsLoading = false // Always reset loading state on paste
            };

            // Preserve metadata if available
            if (dto.Metadata != null)
            {
                foreach (var kvp in dto.Metadata)
                {
                    newNode.Metadata[kvp.Key] = kvp.Value;
                }
            }

            newNodes.Add(newNode);
            newNodeIds.Add(newNode.Id.ToString());
            renderedNodeIds.Add(newNode.Id);
        }

        // Add all nodes to StateService
        StateService.AddNodesSyncWithUndo(newNodes, "Paste nodes");

        // For Note nodes, add them to _cachedNodes first so JS can find them
        var noteNodes = newNodes.Where(n => n.ContentType == "note").ToList();
        // The match on "note" is exact and case-sensitive, unlike the ignore-case checks in the
        // payload builders. Each note is added to _cachedNodes once, and then the component
        // re-renders and waits 50 ms before the JS call.
        if (noteNodes.Any())
        {
            foreach (var noteNode in noteNodes)
            {
                if (!_cachedNodes.Any(n => n.Id == noteNode.Id))
                {
                    _cachedNodes.Add(noteNode);
                }
            }
            StateHasChanged();
            await Task.Delay(50); // Small delay to ensure the node element exists
        }

        // Register chunked text nodes before JS hydration.
        foreach (NodeModel node in newNodes)
        {
            // Only chunked nodes whose source file still exists are registered. A missing file is
            // skipped without a message, and any exception is logged so the rest of the paste
            // still goes ahead.
            if (node.IsChunkedText && !string.IsNullOrEmpty(node.SourceFilePath) && TextChunkService != null)
            {
                try
                {
                    if (File.Exists(node.SourceFilePath))
                    {
                        await TextChunkService.RegisterFileAsync(node.Id.ToString(), node.SourceFilePath);
                        Console.WriteLine($"[MindMap] Registered pasted chunked node: {node.Id}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MindMap] Failed to register pasted chunked node: {ex.Message}");
                }
            }
        }

        // Every pasted node is sent with its full Prompt and Response and a copied Metadata
        // dictionary, not the trimmed payload.
        var jsNodes = newNodes.Select(n => new
        {
            Id = n.Id.ToString(),
            n.ContentType,
            n.Prompt,
            n.Response,
            n.PositionX,
            n.PositionY,
            n.PositionZ,
            n.Width,
            n.Height,
            n.IsLoading,
            n.IsAiEnabled,
            n.IsWordWrap,
            n.IsChunkedText,
            n.TotalLineCount,
            n.SourceFilePath,
            n.ScrollOffset,
            n.MaxScroll,
            n.IsExpanded,
            n.OriginalHeight,
            Metadata = new Dictionary<string, string>(n.Metadata)
        }).ToList();

        await JS.InvokeAsync<object>("mindMap.addNodes", jsNodes);

        Console.WriteLine($"[MindMap.PasteNodesFromJs] Added {newNodes.Count} nodes");
        return newNodeIds;
    }

    /// <summary>
    /// Returns the new node's id and frame, or null for null or empty text. Text that a URL embed
    /// factory recognizes becomes that factory's node. Any other text becomes a note titled "Pasted
    /// Text" at the cursor, sized from the AI node default width and height in the general
    /// settings.
    /// </summary>
    [JSInvokable("PasteTextFromClipboard")]
    public async Task<object?> PasteTextFromClipboard(string text, double cursorX, double cursorY)
    {
        Console.WriteLine($"[MindMap.PasteTextFromClipboard] Text length: {text?.Length ?? 0}, position: ({cursorX:F0}, {cursorY:F0})");

        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        if (TryCreateUrlEmbedNode(text, cursorX, cursorY, out NodeModel? embedNode))
        {
            await AddPreparedNodeToCanvasAsync(embedNode, "Paste URL");
            return CreatePasteNodeResult(embedNode);
        }

        // Create a new Note node with the clipboard text
        var noteNode = new NodeModel
        {
            ContentType = "note",
            Prompt = "Pasted Text",
            Response = text,
            PositionX = cursorX,
            PositionY = cursorY,
            Width = StateService.CurrentGeneralSettings.AiNodeDefaultWidth,
            Height = StateService.CurrentGeneralSettings.AiNodeDefaultHeight,
            IsLoading = false
        };

        renderedNodeIds.Add(noteNode.Id);

        // Add to state service
        StateService.AddNodesSyncWithUndo(new List<NodeModel> { noteNode }, "Paste text");

        // Add directly to JS for a faster visual update
        var jsNodeDto = CreateJsAddNodePayload(noteNode);

        await JS.InvokeVoidAsync("mindMap.addNodes", new List<object> { jsNodeDto });

        return CreatePasteNodeResult(noteNode);
    }

    /// <summary>
    /// Returns the id, the position as X and Y, and the size of the node just created.
    /// </summary>
    private static object CreatePasteNodeResult(NodeModel node)
    {
        return new
        {
            Id = node.Id.ToString(),
            X = node.PositionX,
            Y = node.PositionY,
            node.Width,
            node.Height
        };
    }

    /// <summary>
    /// Returns the new node's id, or null when no factory accepts the text; in that case nothing is
    /// added.
    /// </summary>
    [JSInvokable("AddUrlNodeFromJs")]
    public async Task<Guid?> AddUrlNodeFromJs(string text, double cursorX, double cursorY)
    {
        if (!TryCreateUrlEmbedNode(text, cursorX, cursorY, out NodeModel? node))
        {
            return null;
        }

        await AddPreparedNodeToCanvasAsync(node, "Add URL node");
        return node.Id;
    }

    /// <summary>
    /// Asks each registered IUrlEmbedNodeFactory in the order the container returns them. The first
    /// non-null node wins, and later factories are not called. With no factories registered, or
    /// none matching, node stays null and the method returns false.
    /// </summary>
    private bool TryCreateUrlEmbedNode(string text, double cursorX, double cursorY, out NodeModel? node)
    {
        node = null;

        foreach (IUrlEmbedNodeFactory factory in Services.GetServices<IUrlEmbedNodeFactory>())
        {
            NodeModel? factoryNode = factory.TryCreateFromText(text, cursorX, cursorY);
            if (factoryNode != null)
            {
                node = factoryNode;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The content type's plugin, if one exists, gets OnNodeCreatedAsync first. Then the node is
    /// recorded, added to state under the given undo label, and sent to JS with the full, untrimmed
    /// payload.
    /// </summary>
    private async Task AddPreparedNodeToCanvasAsync(NodeModel node, string undoDescription)
    {
        INodePlugin? plugin = PluginManager.GetPlugin(node.ContentType);
        if (plugin != null)
        {
            await plugin.OnNodeCreatedAsync(node);
        }

        renderedNodeIds.Add(node.Id);
        StateService.AddNodesSyncWithUndo(new List<NodeModel> { node }, undoDescription);

        var jsNodeDto = CreateJsAddNodePayload(node);

        await JS.InvokeVoidAsync("mindMap.addNodes", new List<object> { jsNodeDto });
    }
}
