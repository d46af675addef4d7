/*
 * Serves the JavaScript side of the mind-map board. Each [JSInvokable] method takes string node
 * ids from the browser, parses or looks them up, and hands the work to StateService or
 * CompanyNodeBinding. Where the browser must draw something, the method returns or pushes an
 * anonymous payload object. The renderedNodeIds set tracks nodes this component put on the canvas:
 * the creating paths add to it and the image-stack merge removes from it. The static payload
 * builders decide how much of a node crosses into JavaScript: the full node, a trimmed copy, its
 * state without position, or only its geometry.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.CompanyCore;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Pages;

public partial class MindMap : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Ids of nodes this component has sent to the canvas. The duplicate and paste paths add an id
    /// before their JS call, and a stack merge removes the ids of nodes folded into the primary
    /// one.
    /// </summary>
    private readonly HashSet<Guid> renderedNodeIds = new();
    /// <summary>
    /// Pasted note nodes are appended here, each only once, and re-rendered before mindMap.addNodes
    /// is called for them.
    /// </summary>
    private List<NodeModel> _cachedNodes = new(); // Cache for JS interop compatibility

    /// <summary>
    /// Copies the node the browser names and shows the copy at once. A malformed id, or a node the
    /// state no longer holds, ends the call silently. The copy is placed at X+50, Y−50, so (200,
    /// 300) becomes (250, 250), and it never starts loading. ImageStack goes through its own Clone,
    /// or stays null.
    /// </summary>
    [JSInvokable]
    public async Task DuplicateNodeFromJs(string nodeId)
    {
        if (!Guid.TryParse(nodeId, out Guid guidId)) return;

        var originalNode = StateService.GetNodeClone(guidId);
        if (originalNode == null) return;

        // Create a copy with a new ID
        var duplicateNode = new NodeModel
        {
            ContentType = originalNode.ContentType,
            Prompt = originalNode.Prompt,
            Response = originalNode.Response,
            Width = originalNode.Width,
            Height = originalNode.Height,
            // Slight offset so it's visible
            PositionX = originalNode.PositionX + 50,
            PositionY = originalNode.PositionY - 50,
            PositionZ = originalNode.PositionZ,
            IsLoading = false,
            IsAiEnabled = originalNode.IsAiEnabled,
            IsWordWrap = originalNode.IsWordWrap,
            IsChunkedText = originalNode.IsChunkedText,
            TotalLineCount = originalNode.TotalLineCount,
            SourceFilePath = originalNode.SourceFilePath,
            ScrollOffset = originalNode.ScrollOffset,
            MaxScroll = originalNode.MaxScroll,
            IsExpanded = originalNode.IsExpanded,
            OriginalHeight = originalNode.OriginalHeight,
            ImageStack = originalNode.ImageStack?.Clone()
        };

        // Copy metadata
        foreach (var kvp in originalNode.Metadata)
        {
            // Entries are written key by key into the new node's Metadata rather than the
            // original's dictionary being assigned to it.
            duplicateNode.Metadata[kvp.Key] = kvp.Value;
        }

        // The id is recorded and the node committed to state as one "Duplicate node" undo step
        // before the browser is told about it.
        renderedNodeIds.Add(duplicateNode.Id);
        StateService.AddNodesSyncWithUndo(new List<NodeModel> { duplicateNode }, "Duplicate node");

        // Prepare DTO for JS injection
        var jsNodeDto = new
        {
            Id = duplicateNode.Id.ToString(),
            duplicateNode.ContentType,
            duplicateNode.Prompt,
            duplicateNode.Response,
            duplicateNode.PositionX,
            duplicateNode.PositionY,
            duplicateNode.PositionZ,
            duplicateNode.Width,
            duplicateNode.Height,
            duplicateNode.IsLoading,
            duplicateNode.IsAiEnabled,
            duplicateNode.IsWordWrap,
            duplicateNode.IsChunkedText,
            duplicateNode.TotalLineCount,
            duplicateNode.SourceFilePath,
            duplicateNode.ScrollOffset,
            duplicateNode.MaxScroll,
            duplicateNode.IsExpanded,
            duplicateNode.OriginalHeight,
            Metadata = new Dictionary<string, string>(duplicateNode.Metadata)
        };

        // The payload carries the full Response and a copy of Metadata. ImageStack and TokenCount
        // are not part of it.
        await JS.InvokeVoidAsync("mindMap.addNodes", new List<object> { jsNodeDto });

        Console.WriteLine($"[MindMap] Duplicated node {nodeId} -> {duplicateNode.Id}");
    }

    /// <summary>
    /// Starts the node's company run through CompanyNodeBinding and returns the resulting binding
    /// state for the browser. It returns null when the id matches no node. executionMode and
    /// enableSubAgents are passed through unchanged.
    /// </summary>
    [JSInvokable]
    public async Task<object?> RunNodeAsCompanyFromJs(
        string nodeId,
        string? executionMode = null,
        bool enableSubAgents = true)
    {
        var node = FindNodeById(nodeId);
        if (node == null)
        {
            return null;
        }

        await CompanyNodeBinding.RunNodeAsCompanyAsync(node, executionMode, enableSubAgents);
        // InvokeAsync queues StateHasChanged on the component's renderer, because this method is
        // entered from a JS call rather than from a Blazor event.
        await InvokeAsync(StateHasChanged);
        // The binding is written to the board's node, not to this copy, so it is read back anew.
        return BuildCompanyBindingJsState(FindNodeById(nodeId) ?? node);
    }

    /// <summary>
    /// Same flow as RunNodeAsCompanyFromJs, but it syncs the company goal. A null enableSubAgents
    /// is passed on as null rather than being defaulted here.
    /// </summary>
    [JSInvokable]
    public async Task<object?> SyncCompanyGoalFromJs(
        string nodeId,
        string? executionMode = null,
        bool? enableSubAgents = null)
    {
        var node = FindNodeById(nodeId);
        if (node == null)
        {
            return null;
        }

        await CompanyNodeBinding.SyncNodeCompanyGoalAsync(node, executionMode, enableSubAgents);
        await InvokeAsync(StateHasChanged);
        // The node is looked up again after the re-render. If the id no longer resolves, the node
        // found earlier is used.
        return BuildCompanyBindingJsState(FindNodeById(nodeId) ?? node);
    }

    /// <summary>
    /// This and the company actions below return nothing to JS. Each does nothing for an unknown id
    /// and otherwise re-renders after its binding call.
    /// </summary>
    [JSInvokable]
    public async Task OpenCompanyGraphFromJs(string nodeId)
    {
        var node = FindNodeById(nodeId);
        if (node == null)
        {
            return;
        }

        await CompanyNodeBinding.OpenCompanyGraphAsync(node);
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task RefreshCompanyBindingFromJs(string nodeId)
    {
        var node = FindNodeById(nodeId);
        if (node == null)
        {
            return;
        }

        await CompanyNodeBinding.RefreshNodeBindingAsync(node);
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task PauseCompanyFromJs(string nodeId)
    {
        var node = FindNodeById(nodeId);
        if (node == null)
        {
            return;
        }

        await CompanyNodeBinding.PauseCompanyAsync(node);
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task ResumeCompanyFromJs(string nodeId)
    {
        var node = FindNodeById(nodeId);
        if (node == null)
        {
            return;
        }

        await CompanyNodeBinding.ResumeCompanyAsync(node);
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task ArchiveCompanyFromJs(string nodeId)
    {
        var node = FindNodeById(nodeId);
        if (node == null)
        {
            return;
        }

        await CompanyNodeBinding.ArchiveCompanyAsync(node);
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task DetachCompanyFromJs(string nodeId)
    {
        var node = FindNodeById(nodeId);
        if (node == null)
        {
            return;
        }

        await CompanyNodeBinding.DetachCompanyAsync(node);
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task RemoveCompanyFromJs(string nodeId)
    {
        var node = FindNodeById(nodeId);
        if (node == null)
        {
            return;
        }

        await CompanyNodeBinding.RemoveCompanyAsync(node);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Flattens the binding metadata read from the node into an object whose property names are
    /// written in camelCase here, such as runId and pendingApprovalCount.
    /// </summary>
    private static object BuildCompanyBindingJsState(NodeModel node)
    {
        CompanyBindingView view = CompanyBindingMetadata.Read(node);
        return new
        {
            companyId = view.CompanyId,
            runId = view.RunId,
            executionMode = view.ExecutionMode,
            subAgentsEnabled = view.SubAgentsEnabled,
            status = view.Status,
            pendingApprovalCount = view.PendingApprovalCount,
            runningAgentCount = view.RunningAgentCount,
            workItemCount = view.WorkItemCount,
            artifactCount = view.ArtifactCount,
            growthResultCount = view.GrowthResultCount,
            revenueResultCount = view.RevenueResultCount,
            growthRevenueCount = view.GrowthRevenueCount,
            lastSnapshotAt = view.LastSnapshotAt,
            lastMessage = view.LastMessage
        };
    }

    /// <summary>
    /// Applies a batch of multi-select position and size results in one StateService call labelled
    /// "Arrange nodes (multi-select)". Null or empty input does nothing. Entries whose NodeId does
    /// not parse as a Guid are dropped, so three updates with one bad id yield two layout updates.
    /// </summary>
    [JSInvokable]
    public async Task UpdateMultipleNodesPositionFromJs(List<MultiNodePositionUpdate>? updates)
    {
        if (updates == null || !updates.Any())
            return;

        Console.WriteLine($"[MindMap] Updating {updates.Count} node positions/sizes");

        var layoutUpdates = new List<MindMapStateService.NodeLayoutUpdateDto>(updates.Count);
        foreach (var nodeUpdate in updates)
        {
            if (Guid.TryParse(nodeUpdate.NodeId, out Guid guidId))
            {
                layoutUpdates.Add(new MindMapStateService.NodeLayoutUpdateDto(
                    guidId, nodeUpdate.X, nodeUpdate.Y, nodeUpdate.Width, nodeUpdate.Height));
            }
        }

        // If no id parsed, the state call is skipped altogether.
        if (layoutUpdates.Count > 0)
        {
            StateService.ApplyNodeLayoutUpdates(layoutUpdates, "Arrange nodes (multi-select)");
        }

        // Nothing else is awaited; this keeps the method an async Task for the JS caller.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Runs the tidy layout over the requested nodes and returns their new frames for the browser
    /// to apply. A null request, an empty id list, or a list where no id parses all give an empty
    /// list. The work is synchronous, so the result is wrapped in a completed task.
    /// </summary>
    [JSInvokable]
    public Task<List<MultiNodePositionUpdate>> ApplyTidyLayoutFromJs(ApplyTidyLayoutRequestDto request)
    {
        if (request?.NodeIds == null || request.NodeIds.Count == 0)
        {
            return Task.FromResult(new List<MultiNodePositionUpdate>());
        }

        var guidIds = new List<Guid>(request.NodeIds.Count);
        foreach (var idStr in request.NodeIds)
        {
            if (Guid.TryParse(idStr, out Guid guidId))
            {
                guidIds.Add(guidId);
            }
        }

        if (guidIds.Count == 0)
        {
            return Task.FromResult(new List<MultiNodePositionUpdate>());
        }

        // Guids from StateService are turned back into strings so the results carry ids in the
        // same form JS sent them.
        var results = StateService.ApplyTidyLayout(guidIds, request.Options)
            .Select(u => new MultiNodePositionUpdate(
                u.NodeId.ToString(), u.X, u.Y, u.Width, u.Height))
            .ToList();

        return Task.FromResult(results);
    }

    /// <summary>
    /// Folds image nodes into one image stack and returns the primary id, the removed ids and
    /// AddedVariants, or null. Two ids are required both before and after parsing. A request with
    /// two ids where one does not parse passes the first check, leaves one Guid, and returns null.
    /// </summary>
    [JSInvokable]
    public Task<object?> MergeImageStacksFromJs(MergeImageStacksRequestDto request)
    {
        if (request?.NodeIds == null || request.NodeIds.Count < 2)
        {
            return Task.FromResult<object?>(null);
        }

        var guidIds = new List<Guid>(request.NodeIds.Count);
        foreach (var nodeId in request.NodeIds)
        {
            if (Guid.TryParse(nodeId, out Guid parsedNodeId))
            {
                guidIds.Add(parsedNodeId);
            }
        }

        if (guidIds.Count < 2)
        {
            return Task.FromResult<object?>(null);
        }

        MindMapStateService.MergeImageStackResult? result = StateService.MergeImageNodesIntoStack(guidIds);
        if (result == null)
        {
            return Task.FromResult<object?>(null);
        }

        // Nodes merged into the primary one are no longer counted as rendered.
        foreach (Guid removedId in result.RemovedNodeIds)
        {
            renderedNodeIds.Remove(removedId);
        }

        return Task.FromResult<object?>(new
        {
            primaryNodeId = result.PrimaryNodeId.ToString(),
            removedNodeIds = result.RemovedNodeIds.Select(id => id.ToString()).ToList(),
            addedVariants = result.AddedVariants
        });
    }

    // JS Callable (Shortcut)
    [JSInvokable]
    public async Task TriggerBoardSave()
    {
        Console.WriteLine("[MindMap] TriggerBoardSave called from JS");
        // The four arguments are always null, null, false, false on this shortcut path; the JS
        // call supplies none of them.
        await StateService.SaveBoardAsync(null, null, false, false);
    }

    /// <summary>
    /// Chooses which metadata crosses to JS. A node with no metadata gets an empty dictionary.
    /// Memo, templateLauncher, embed, csv-table and asset-backed types, compared ignoring case, get
    /// a full copy. Any other type gets only IsNew and AutomationOutgoingEdges, when present. For
    /// example, a text node holding IsNew, SemanticType and Foo sends just IsNew.
    /// </summary>
    private static Dictionary<string, string> BuildJsNodeMetadataPayload(NodeModel node)
    {
        if (node.Metadata == null || node.Metadata.Count == 0)
        {
            return new Dictionary<string, string>();
        }

        if (string.Equals(node.ContentType, "memo", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(node.ContentType, "templateLauncher", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(node.ContentType, "embed", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(node.ContentType, "csv-table", StringComparison.OrdinalIgnoreCase) ||
            IsAssetBackedNodeType(node.ContentType))
        {
            return new Dictionary<string, string>(node.Metadata);
        }

        // Other node types only pass the small render-state flags needed by newly hydrated DOM nodes.
        var payload = new Dictionary<string, string>();
        if (node.Metadata.TryGetValue("IsNew", out var isNew))
        {
            payload["IsNew"] = isNew;
        }
        if (node.Metadata.TryGetValue("AutomationOutgoingEdges", out var automationEdges))
        {
            payload["AutomationOutgoingEdges"] = automationEdges;
        }

        return payload;
    }

    /// <summary>
    /// Builds the mindMap.addNodes payload. With lightweightResponse, Response is kept only for
    /// image, video and note nodes and is empty for all others. Prompt is cut to its first 50
    /// characters, so a 120-character prompt sends 50 and a 40-character one is unchanged.
    /// TokenCount is sent as 0. Without the flag, the full prompt and the preferred render response
    /// go out.
    /// </summary>
    private static object CreateJsAddNodePayload(NodeModel node, bool lightweightResponse = false)
    {
        string renderResponse = NodeAssetReferenceHelper.GetPreferredRenderResponse(node);
        string responsePayload = lightweightResponse
            ? string.Equals(node.ContentType, "image", StringComparison.OrdinalIgnoreCase) ||
              string.Equals(node.ContentType, "video", StringComparison.OrdinalIgnoreCase) ||
              string.Equals(node.ContentType, "note", StringComparison.OrdinalIgnoreCase)
                ? renderResponse
                : string.Empty
            : renderResponse;
        string promptPayload = lightweightResponse && !string.IsNullOrEmpty(node.Prompt) && node.Prompt.Length > 50
            ? node.Prompt[..50]
            : node.Prompt;

        return new
        {
            Id = node.Id.ToString(),
            node.ContentType,
            Prompt = promptPayload,
            Response = responsePayload,
            node.PositionX,
            node.PositionY,
            node.PositionZ,
            node.Width,
            node.Height,
            node.IsLoading,
            TokenCount = lightweightResponse ? 0 : node.TokenCount,
            node.IsAiEnabled,
            node.IsWordWrap,
            node.IsChunkedText,
            node.TotalLineCount,
            node.SourceFilePath,
            node.ScrollOffset,
            node.MaxScroll,
            node.IsExpanded,
            node.OriginalHeight,
            Metadata = BuildJsNodeMetadataPayload(node)
        };
    }

    /// <summary>
    /// Decides whether a new node may start with the trimmed payload. Text-like types (memo,
    /// templateLauncher, note, text, markdown, code, csv-table) get false, as do nodes whose
    /// SemanticType is BusinessAutomationNode or MindCanvasAgent. Anything else gets true, for
    /// example an image with no SemanticType.
    /// </summary>
    private static bool ShouldUseLightweightNewNodePayload(NodeModel node)
    {
        // A null ContentType becomes empty, which matches none of the listed types, so such a node
        // is decided by its metadata alone.
        string contentType = node.ContentType ?? string.Empty;

        if (string.Equals(contentType, "memo", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(contentType, "templateLauncher", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(contentType, "note", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(contentType, "text", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(contentType, "markdown", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(contentType, "code", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(contentType, "csv-table", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Business automation nodes need their full payload from the first frame.
        if (node.Metadata.TryGetValue("SemanticType", out var semanticType)
            && string.Equals(semanticType, "BusinessAutomationNode", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // MindCanvas agent nodes need their full payload from the first frame as well.
        if (node.Metadata.TryGetValue("SemanticType", out var mindCanvasSemantic)
            && string.Equals(mindCanvasSemantic, "MindCanvasAgent", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A null node or null Metadata gives false rather than throwing.
    /// </summary>
    private static bool IsBusinessAutomationNode(NodeModel node)
    {
        return node?.Metadata != null
            && node.Metadata.TryGetValue("SemanticType", out var semanticType)
            && string.Equals(semanticType, "BusinessAutomationNode", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Payload for updating an existing node's content in JS. It has no position fields, sends a
    /// null Prompt as an empty string, and carries the preferred render response and the filtered
    /// metadata.
    /// </summary>
    private static object CreateJsNodeStatePayload(NodeModel node)
    {
        return new
        {
            Id = node.Id.ToString(),
            node.ContentType,
            Prompt = node.Prompt ?? string.Empty,
            Response = NodeAssetReferenceHelper.GetPreferredRenderResponse(node),
            node.Width,
            node.Height,
            node.IsLoading,
            node.IsAiEnabled,
            node.IsWordWrap,
            node.IsChunkedText,
            node.TotalLineCount,
            node.SourceFilePath,
            node.ScrollOffset,
            node.MaxScroll,
            node.IsExpanded,
            node.OriginalHeight,
            Metadata = BuildJsNodeMetadataPayload(node)
        };
    }

    /// <summary>
    /// Carries only the id, the position renamed to X, Y and Z, and the size.
    /// </summary>
    private static object CreateJsNodeFramePayload(NodeModel node)
    {
        return new
        {
            Id = node.Id.ToString(),
            X = node.PositionX,
            Y = node.PositionY,
            Z = node.PositionZ,
            node.Width,
            node.Height
        };
    }
}
