namespace ZalvoTo.Shared.Services;

/// <summary>Result of applying an accepted canvas workspace proposal.</summary>
/// <param name="ProposalId">Accepted proposal id.</param>
/// <param name="ChangedNodes">Existing nodes changed by the proposal.</param>
/// <param name="NewNodes">Nodes created by the proposal.</param>
/// <param name="NewTasks">Actionable tasks created or matched for new nodes.</param>
/// <param name="MovedNodes">Nodes whose position field changed.</param>
public sealed record CanvasWorkspaceApplied(
    Guid ProposalId,
    Guid[] ChangedNodes,
    Guid[] NewNodes,
    Guid[] NewTasks,
    int MovedNodes);
