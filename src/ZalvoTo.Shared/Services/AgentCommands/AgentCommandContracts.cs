/*
 * Defines agent command modes and statuses, plus the string keys under which a command's fields
 * are looked up by name.
 */
namespace ZalvoTo.Shared.Services.AgentCommands;

/// <summary>
/// Idle and Next are aliases of Auto, so all three hold the same value and compare equal; Task is 0
/// and Coding is 1 by declaration order.
/// </summary>
public enum AgentCommandMode
{
    Task,
    Coding,
    Auto,
    Idle = Auto,
    Next = Auto
}

public enum AgentCommandStatus
{
    Draft,
    Planned,
    Ready,
    Running,
    Paused,
    Completed,
    Failed,
    Cancelled
}

public static class AgentCommandKeys
{
    /// <summary>
    /// SemanticType has the same key text as in the other node key classes, while
    /// MindCanvasSemanticTypeValue is a value for that key, not a key itself.
    /// </summary>
    public const string SemanticType = "SemanticType";
    public const string MindCanvasSemanticTypeValue = "MindCanvasAgent";

    /// <summary>
    /// Renaming a constant is harmless, but editing its string changes the key that every reader
    /// and writer must agree on.
    /// </summary>
    public const string AgentCommandId = "AgentCommandId";
    public const string Mode = "AgentCommandMode";
    public const string Status = "AgentCommandStatus";
    public const string RequestedRole = "AgentCommandRequestedRole";
    public const string Constraints = "AgentCommandConstraints";
    public const string PlannerSummary = "AgentCommandPlannerSummary";
    /// <summary>
    /// Constants ending in Json drop that suffix in their key text, e.g. PlanStepsJson maps to
    /// "AgentCommandPlanSteps".
    /// </summary>
    public const string PlanStepsJson = "AgentCommandPlanSteps";
    public const string PlannedSkillsJson = "AgentCommandPlannedSkills";
    public const string PlannedToolsJson = "AgentCommandPlannedTools";
    public const string PlannedConceptsJson = "AgentCommandPlannedConcepts";
    /// <summary>
    /// The key text here differs from the constant name: LinkedPlanNoteNodeId maps to
    /// "AgentCommandPlanNoteId", and LinkedMissionId below maps to "AgentCommandMissionId".
    /// </summary>
    public const string LinkedPlanNoteNodeId = "AgentCommandPlanNoteId";
    public const string PlanOwnerNodeId = "AgentCommandPlanOwnerNodeId";
    public const string LinkedCodeNoteNodeIdsJson = "AgentCommandLinkedCodeNotes";
    public const string LinkedMissionId = "AgentCommandMissionId";
    public const string LinkedWorkItemIdsJson = "AgentCommandWorkItems";
    public const string LastExecutedAtUtc = "AgentCommandLastExecutedAtUtc";
    public const string ConsoleLogsJson = "AgentCommandConsoleLogs";
    public const string ResultLinksJson = "AgentCommandResultLinks";
    public const string LastExplorationPhase = "AgentCommandLastExplorationPhase";
    public const string LastPublishedProgressReportPhase = "AgentCommandLastPublishedProgressReportPhase";
    public const string LastPublishedProgressReportStep = "AgentCommandLastPublishedProgressReportStep";
    public const string LastPublishedResearchEvidenceCount = "AgentCommandLastPublishedResearchEvidenceCount";
    public const string ExecutionRunId = "AgentCommandExecutionRunId";
    public const string ExecutionReportOwnerNodeId = "AgentCommandExecutionReportOwnerNodeId";
    public const string ExecutionReportKind = "AgentCommandExecutionReportKind";
    public const string ExecutionReportPhaseKey = "AgentCommandExecutionReportPhaseKey";
    public const string ContinuationPending = "AgentCommandContinuationPending";
    public const string TrancheIndex = "AgentCommandTrancheIndex";
    public const string ResearchPearlIndex = "AgentCommandResearchPearlIndex";
    public const string ResearchPearlAngleKey = "AgentCommandResearchPearlAngleKey";
    public const string ResearchPearlLane = "AgentCommandResearchPearlLane";
    public const string ResearchPearlScore = "AgentCommandResearchPearlScore";
    public const string ResearchPearlClaim = "AgentCommandResearchPearlClaim";
    public const string ResearchPearlStallCount = "AgentCommandResearchPearlStallCount";
    public const string ResearchPearlStopReason = "AgentCommandResearchPearlStopReason";
    public const string ResearchPearlDuplicateRejectCount = "AgentCommandResearchPearlDuplicateRejectCount";
}
