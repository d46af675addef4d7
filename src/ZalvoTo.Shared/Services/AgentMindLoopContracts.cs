/*
 * Plain data contracts for an agent's mind loop. A packet input carries mind state, goals and
 * canvas notes. A reflection input carries the last run's result, failure text, budget and counts.
 * A reflection outcome pairs an AgentReflectionResult with one artifact note and an optional next
 * instruction. The types hold no logic and share no state. Every list and string starts non-null,
 * while the nullable members mark inputs a caller may leave unset.
 */
namespace ZalvoTo.Shared.Services;

/// <summary>What one reflect-and-replan pass concluded about an agent's last run.</summary>
public sealed class AgentReflectionResult
{
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// These lists start empty, so code can iterate them without null checks unless a caller
    /// assigns null.
    /// </summary>
    public List<string> Facts { get; set; } = [];
    public List<string> Blockers { get; set; } = [];
    public List<string> OpenLoops { get; set; } = [];
    public List<string> WorkingMemory { get; set; } = [];
    public List<string> NextActions { get; set; } = [];
    public double MissionProgress { get; set; }
    public double SurvivalScore { get; set; }
    public double ProfitScore { get; set; }
    public bool ShouldAutoReplan { get; set; }
    public bool IsComplete { get; set; }
    public bool ShouldStretchReview { get; set; }
}

/// <summary>A candidate next step, scored by ObjectiveKernel before it is queued.</summary>
public sealed class CandidateAction
{
    public string Instruction { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string PhaseHint { get; set; } = string.Empty;
    public string PreferredToolLoop { get; set; } = string.Empty;
    public string Rationale { get; set; } = string.Empty;
    public double RiskScore { get; set; }
    /// <summary>
    /// EstimatedCost and CostBudgetRemaining are decimal while the scores are double, so comparing
    /// them with a score needs an explicit conversion.
    /// </summary>
    public decimal EstimatedCost { get; set; }
    public decimal CostBudgetRemaining { get; set; }
    public bool MayCorruptState { get; set; }
    public bool MayDeleteUserData { get; set; }
    public bool IsSafetyBiased { get; set; }
    public double ExpectedMissionDelta { get; set; }
    public double ExpectedProfitDelta { get; set; }
    public double EvidenceGain { get; set; }
    public double ReusabilityGain { get; set; }
    public double CostPenalty { get; set; }
}

/// <summary>A plan note on the canvas that an agent reads back as outside memory.</summary>
public sealed class AgentCanvasMemoryNote
{
    public Guid NodeId { get; set; }
    /// <summary>
    /// A note gets the kind "note" when the caller sets none.
    /// </summary>
    public string Kind { get; set; } = "note";
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// Groups the mind state, both goals and the canvas notes for building a packet; MindState and
/// CanvasNotes may be null.
/// </summary>
public sealed class AgentMindLoopPacketInput
{
    public AgentMindState? MindState { get; set; }
    public string Goal { get; set; } = string.Empty;
    public string ActiveGoal { get; set; } = string.Empty;
    public IReadOnlyList<AgentCanvasMemoryNote>? CanvasNotes { get; set; }
}

public sealed class AgentMindLoopReflectionInput
{
    public string Goal { get; set; } = string.Empty;
    public string ActiveGoal { get; set; } = string.Empty;
    public IEnumerable<string>? PendingGoalInstructions { get; set; }
    public string LastResult { get; set; } = string.Empty;
    public string FailureMessage { get; set; } = string.Empty;
    public bool Succeeded { get; set; }
    public AgentFleetBudgetSnapshot? Budget { get; set; }
    public int PendingGoalCount { get; set; }
    public int ArtifactCount { get; set; }
    /// <summary>
    /// Defaults to 0.5 when the caller supplies no historical score.
    /// </summary>
    public double HistoricalEvaluationScore { get; set; } = 0.5d;
    public IReadOnlyList<AgentCanvasMemoryNote>? CanvasNotes { get; set; }
}

/// <summary>
/// ArtifactNoteKind falls back to "artifact", and SuggestedNextInstruction stays null when no next
/// step is suggested.
/// </summary>
public sealed class AgentMindLoopReflectionOutcome
{
    public AgentReflectionResult Reflection { get; set; } = new();
    public string ArtifactNoteKind { get; set; } = "artifact";
    public string ArtifactNoteTitle { get; set; } = string.Empty;
    public string ArtifactNoteContent { get; set; } = string.Empty;
    public string? SuggestedNextInstruction { get; set; }
}
