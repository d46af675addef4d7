namespace ZalvoTo.Shared.Services.AgentCommands;

/// <summary>What a new agent command node starts with.</summary>
public sealed record AgentCommandDraft(
    string Title,
    string Objective,
    string? Constraints,
    AgentCommandMode Mode,
    AgentRole? RequestedRole);

/// <summary>
/// A change to an agent command; null fields keep the stored value, empty strings and lists
/// clear it.
/// </summary>
public sealed record AgentCommandPatch(
    string? Title = null,
    string? Objective = null,
    string? Constraints = null,
    AgentCommandMode? Mode = null,
    AgentRole? RequestedRole = null,
    AgentCommandStatus? Status = null,
    string? PlannerSummary = null,
    IReadOnlyList<string>? PlannedSkills = null,
    IReadOnlyList<string>? PlannedTools = null,
    IReadOnlyList<string>? PlannedConcepts = null,
    IReadOnlyList<Guid>? LinkedCodeNoteNodeIds = null,
    IReadOnlyList<Guid>? LinkedWorkItemIds = null,
    Guid? LinkedMissionId = null,
    DateTime? LastExecutedAtUtc = null);

/// <summary>The planner's result for one agent command.</summary>
public sealed record AgentCommandPlan(
    AgentCommandMode Mode,
    AgentRole RequestedRole,
    IReadOnlyList<string> PlannedSkills,
    IReadOnlyList<string> PlannedTools,
    IReadOnlyList<string> PlannedConcepts,
    IReadOnlyList<Guid> LinkedCodeNoteNodeIds,
    string Summary);
