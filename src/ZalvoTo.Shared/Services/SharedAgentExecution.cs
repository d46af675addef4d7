/*
 * Two mutable data holders: one carries mission, goal, outcome, budget and canvas notes into
 * reflection, the other describes a note to create. Collections default to empty and strings to ""
 * where set, so unset members read safely.
 */
using System;
using System.Collections.Generic;
using ZalvoTo.Kernel;

namespace ZalvoTo.Shared.Services;

public sealed class AgentReflectionContext
{
    public string Mission { get; set; } = "";
    public string ActiveGoal { get; set; }
    public string LastResult { get; set; }
    public string FailureMessage { get; set; }
    public bool Succeeded { get; set; }
    public int PendingGoalCount { get; set; }
    public int ArtifactCount { get; set; }
    public AgentFleetBudgetSnapshot Budget { get; set; } = new();
    /// <summary>
    /// Starts at 0.5 rather than 0 when no score is assigned.
    /// </summary>
    public double HistoricalEvaluationScore { get; set; } = 0.5d;
    public IReadOnlyList<AgentCanvasMemoryNote> CanvasNotes { get; set; } = Array.Empty<AgentCanvasMemoryNote>();
}

public sealed class AgentExecutionNoteRequest
{
    public string Kind { get; set; } = "artifact";
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public Dictionary<string, string> Metadata { get; set; } = new();
    /// <summary>
    /// Null position or size means the value was not supplied.
    /// </summary>
    public double? X { get; set; }
    public double? Y { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
}
