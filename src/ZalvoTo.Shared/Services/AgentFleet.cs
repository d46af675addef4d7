/*
 * Mutable data classes describe an agent fleet: agents, missions, work items, mailbox messages,
 * approval requests, budgets, artifacts and evaluations, all gathered into one AgentFleetSnapshot.
 * They hold no behaviour. Records point at each other by Guid rather than by object reference: a
 * work item names its mission and an optional parent, a mission names its root and its work items,
 * and an agent names the mission, work item and mailbox entry it is on. Most timestamps are
 * strings in the round-trip "O" format, and each creation stamp defaults to the UTC time at
 * construction.
 */
using System.Text.Json;
using ZalvoTo.Core;
using ZalvoTo.Shared;
using ZalvoTo.Shared.Models;
using ZalvoTo.Kernel;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// A mission's work items are linked through WorkItemIds and RootWorkItemId, and each work item
/// links back through MissionId. No code here checks that the two sides agree.
/// </summary>
public sealed class AgentFleetMissionSnapshot
{
    public Guid Id { get; set; }
    public string Objective { get; set; } = "";
    public string NormalizedInstruction { get; set; } = "";
    public AgentRole TargetRole { get; set; } = AgentRole.Specialist;
    public Guid? TargetAgentId { get; set; }
    public bool CreateAgentIfNone { get; set; } = true;
    public List<string> SkillIds { get; set; } = [];
    public List<CodeContextRef> ContextRefs { get; set; } = [];
    /// <summary>
    /// State and StateText are separate properties, and this class does nothing to keep them
    /// aligned. A new instance pairs the enum's default value with the text "Pending".
    /// </summary>
    public AgentFleetMissionState State { get; set; }
    public string StateText { get; set; } = "Pending";
    public bool RouteToChiefExecutive { get; set; }
    public Guid? RootWorkItemId { get; set; }
    public List<Guid> WorkItemIds { get; set; } = [];
    public string? LastOutcome { get; set; }
    /// <summary>
    /// The default is evaluated in the constructor. An instance deserialized from JSON that lacks
    /// this property therefore carries the time it was deserialized, not the time it was first
    /// created.
    /// </summary>
    public string CreatedAtUtc { get; set; } = DateTime.UtcNow.ToString("O");
    public string? UpdatedAtUtc { get; set; }
    public string? CompletedAtUtc { get; set; }
}

public sealed class AgentFleetWorkItemSnapshot
{
    public Guid Id { get; set; }
    public Guid MissionId { get; set; }
    /// <summary>
    /// A null ParentWorkItemId marks a top-level item. Nesting is expressed only by id, so nothing
    /// here stops cycles or dangling parents.
    /// </summary>
    public Guid? ParentWorkItemId { get; set; }
    public Guid? AssignedAgentId { get; set; }
    /// <summary>
    /// The lease owner is stored apart from the assigned agent, so the two can differ. The lease
    /// timestamps below pair with it.
    /// </summary>
    public Guid? LeaseOwnerAgentId { get; set; }
    public string Title { get; set; } = "";
    public string Goal { get; set; } = "";
    public AgentRole RoleHint { get; set; } = AgentRole.Specialist;
    public AgentFleetWorkItemState State { get; set; }
    public string StateText { get; set; } = "Pending";
    public List<CodeContextRef> ContextRefs { get; set; } = [];
    public string? LastOutcome { get; set; }
    public string CreatedAtUtc { get; set; } = DateTime.UtcNow.ToString("O");
    public string? LeaseAcquiredAtUtc { get; set; }
    public string? LeaseHeartbeatAtUtc { get; set; }
    public string? StartedAtUtc { get; set; }
    public string? CompletedAtUtc { get; set; }
}

public sealed partial class AgentFleetAgentSnapshot
{
    public Guid Id { get; set; }
    /// <summary>
    /// Sequence is a plain int with no uniqueness check here. The fleet-wide counter is
    /// AgentFleetSnapshot.AgentSequence.
    /// </summary>
    public int Sequence { get; set; }
    public string Name { get; set; } = "";
    public AgentRole Role { get; set; } = AgentRole.Specialist;
    public string RoleLabel { get; set; } = "Specialist";
    public string RoleIcon { get; set; } = "•";
    public string RoleCssClass { get; set; } = "specialist";
    public string ProviderLabel { get; set; } = "";
    public AiProvider? Provider { get; set; }
    public string? ReasoningEffort { get; set; }
    public string ModelId { get; set; } = "";
    public string Goal { get; set; } = "";
    public string? ActiveGoal { get; set; }
    public List<string> PendingGoals { get; set; } = [];
    public AgentFleetState State { get; set; }
    public string StateText { get; set; } = "Idle";
    public string ActivityLine { get; set; } = "대기 중";
    public string LastMessage { get; set; } = "";
    public int CurrentIteration { get; set; }
    /// <summary>
    /// Defaults to 12 iterations. CurrentIteration starts at 0, and nothing in this class bounds it
    /// by MaxIterations.
    /// </summary>
    public int MaxIterations { get; set; } = 12;
    public string LastResult { get; set; } = "";
    public Guid? CurrentMissionId { get; set; }
    public Guid? CurrentWorkItemId { get; set; }
    public Guid? CurrentMailboxId { get; set; }
    public double XOffset { get; set; }
    public double Y { get; set; }
    public bool PauseRequested { get; set; }
    public bool StopRequested { get; set; }
    public int CompletedRunCount { get; set; }
    public int FailedRunCount { get; set; }
    /// <summary>
    /// Budget and MindState start as fresh instances, so they are non-null after construction
    /// unless something assigns null.
    /// </summary>
    public AgentFleetBudgetSnapshot Budget { get; set; } = new();
    public AgentMindStateSnapshot MindState { get; set; } = new();
    public List<AgentFleetTimelineEntry> Timeline { get; set; } = [];
    /// <summary>
    /// The element types are nullable Guid, so a pending entry may carry no mission or work item
    /// id.
    /// </summary>
    public List<Guid?> PendingMissionIds { get; set; } = [];
    public List<Guid?> PendingWorkItemIds { get; set; } = [];
    public bool IsArchived { get; set; }
    public string? ArchivedAtUtc { get; set; }
    public bool IsRunning { get; set; }
    public string? LastHeartbeatAtUtc { get; set; }
}

public sealed partial class AgentFleetMailboxSnapshot
{
    public Guid Id { get; set; }
    public int Sequence { get; set; }
    public Guid AgentId { get; set; }
    public Guid? MissionId { get; set; }
    public Guid? WorkItemId { get; set; }
    public AgentMailboxKind Kind { get; set; }
    public string Summary { get; set; } = "";
    public string Payload { get; set; } = "";
    public string CreatedAtUtc { get; set; } = DateTime.UtcNow.ToString("O");
    public string? LeasedAtUtc { get; set; }
    /// <summary>
    /// Unlike LeaseOwnerAgentId on work items, the mailbox lease owner is a free-form string.
    /// </summary>
    public string? LeaseOwner { get; set; }
    public string? ProcessedAtUtc { get; set; }
    public string? Outcome { get; set; }
}

public sealed class AgentFleetApprovalRequestSnapshot
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public Guid? MissionId { get; set; }
    public Guid? WorkItemId { get; set; }
    public string ToolName { get; set; } = "";
    public string ActionDisplayName { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Thought { get; set; } = "";
    public string ToolArgumentsJson { get; set; } = "";
    public string CreatedAtUtc { get; set; } = DateTime.UtcNow.ToString("O");
}

public sealed class AgentFleetBudgetSnapshot
{
    /// <summary>
    /// Auto-pause defaults to on, while every limit defaults to null. A fresh budget therefore
    /// starts with the status text "Tracking only".
    /// </summary>
    public bool AutoPauseWhenLimitExceeded { get; set; } = true;
    public int TotalTokensUsed { get; set; }
    public int LastRunTokensUsed { get; set; }
    public int EstimatedPointsUsed { get; set; }
    public int LastRunEstimatedPoints { get; set; }
    /// <summary>
    /// Costs use decimal and counts use int. The running totals are not checked against the limits
    /// here, and LimitExceeded and WarningRaised are plain flags.
    /// </summary>
    public decimal EstimatedCostUsd { get; set; }
    public decimal LastRunEstimatedCostUsd { get; set; }
    public int? TokenBudgetLimit { get; set; }
    public int? PointBudgetLimit { get; set; }
    public decimal? CostBudgetLimitUsd { get; set; }
    public bool WarningRaised { get; set; }
    public bool LimitExceeded { get; set; }
    public string StatusText { get; set; } = "Tracking only";
    public string? LastUpdatedAtUtc { get; set; }
}

public sealed class AgentFleetSnapshot
{
    /// <summary>
    /// The root snapshot starts at format version 1. Its lists default to empty, never null, so a
    /// new snapshot can be enumerated without null checks.
    /// </summary>
    public int Version { get; set; } = 1;
    public int AgentSequence { get; set; }
    public string StatusMessage { get; set; } = "";
    public List<AgentFleetAgentSnapshot> Agents { get; set; } = [];
    public List<AgentFleetMissionSnapshot> Missions { get; set; } = [];
    public List<AgentFleetWorkItemSnapshot> WorkItems { get; set; } = [];
    public List<AgentFleetMailboxSnapshot> Mailbox { get; set; } = [];
    public List<AgentFleetApprovalRequestSnapshot> PendingApprovals { get; set; } = [];
    public List<AgentFleetArtifactRecord> Artifacts { get; set; } = [];
    public List<AgentFleetEvaluationRecord> Evaluations { get; set; } = [];
}

public sealed class AgentFleetActivityEvent
{
    /// <summary>
    /// Only this record generates its own Id. Every other record's Id stays Guid.Empty until it is
    /// assigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid AgentId { get; set; }
    public Guid? MissionId { get; set; }
    public Guid? WorkItemId { get; set; }
    /// <summary>
    /// Timestamp here is a DateTime rather than an "O"-formatted string.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Category { get; set; } = "info";
    public string Message { get; set; } = "";
    public string? ToolName { get; set; }
}

public sealed class AgentFleetArtifactRecord
{
    public Guid Id { get; set; }
    public Guid? MissionId { get; set; }
    public Guid? WorkItemId { get; set; }
    public Guid? AgentId { get; set; }
    public string Kind { get; set; } = "result";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Content { get; set; } = "";
    public string Path { get; set; } = "";
    public string CreatedAtUtc { get; set; } = DateTime.UtcNow.ToString("O");
}

public sealed class AgentFleetEvaluationRecord
{
    public Guid Id { get; set; }
    public Guid? MissionId { get; set; }
    public Guid? WorkItemId { get; set; }
    public Guid? AgentId { get; set; }
    public string Evaluator { get; set; } = "fleet-heuristic";
    public string SubjectKind { get; set; } = "work-item";
    /// <summary>
    /// Score is an unbounded double; no range is enforced in this class.
    /// </summary>
    public double Score { get; set; }
    public string Verdict { get; set; } = "";
    public string Notes { get; set; } = "";
    public string CreatedAtUtc { get; set; } = DateTime.UtcNow.ToString("O");
}
