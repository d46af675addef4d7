/*
 * Decides which canvas layer a node belongs on, keeping AI-authored business nodes apart from the
 * upper layer, and excludes task-panel-only nodes from both.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public static class CanvasLayerPolicy
{
    public const double Depth = -64;

    /// <summary>
    /// Needs author "ai" and at least one proposal, follow-up or change metadata key, and rejects
    /// null nodes and null metadata.
    /// </summary>
    public static bool IsAiBusiness(NodeModel? node)
        => node is not null &&
           !MindMapStateService.IsCanvasTaskPanelOnlyNode(node) &&
           node.Metadata?.GetValueOrDefault("CanvasWorkspaceAuthorV1") == "ai" &&
           (node.Metadata.ContainsKey("CanvasWorkspaceProposalV1") ||
            node.Metadata.ContainsKey("CanvasWorkspaceFollowUpV1") ||
            node.Metadata.ContainsKey("CanvasWorkspaceChangeV1"));

    public static bool UsesUpperLayer(NodeModel? node)
        => node is not null && !MindMapStateService.IsCanvasTaskPanelOnlyNode(node) && !IsAiBusiness(node);
}
