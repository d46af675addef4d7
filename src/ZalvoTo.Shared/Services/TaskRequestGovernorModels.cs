/*
 * Holds the data shapes for limiting model requests on a task. These are default limits of 30
 * requests and 20 minutes, one record for each request attempt, and grants that approve further
 * requests. A usage state for a root task holds its grants and attempts. These types only set
 * defaults and shapes and do no counting or enforcement.
 */
namespace ZalvoTo.Shared.Services;

public sealed record TaskRequestLimits(
    int Requests = 30,
    int Minutes = 20);

public sealed class TaskRequestAttempt
{
    /// <summary>
    /// Each new attempt gets a fresh Guid unless one is assigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RunId { get; set; }
    public Guid StepId { get; set; }
    public string Kind { get; set; } = "";
    public string Mode { get; set; } = "text";
    public string Model { get; set; } = "";
    /// <summary>
    /// Attempts begin as "reserved", and SettledAt and ReviewedAt stay null until they are set.
    /// </summary>
    public string Status { get; set; } = "reserved";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? SettledAt { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public long DurationMs { get; set; }
    public long? InputTokens { get; set; }
    public long? OutputTokens { get; set; }
    public long? CachedInputTokens { get; set; }
    public decimal? CostUsd { get; set; }
}

public sealed record TaskRequestGrant(
    Guid Id, DateTimeOffset ApprovedAt, int StartCount, int RequestLimit, int Minutes);

public sealed class TaskRequestUsageState
{
    /// <summary>
    /// Version starts at 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public Guid RootId { get; set; }
    public string GoalHash { get; set; } = "";
    public string WorkspaceToken { get; set; } = "";
    public int Revision { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? Deadline { get; set; }
    public string PauseReason { get; set; } = "";
    public List<TaskRequestGrant> Grants { get; set; } = [];
    public List<TaskRequestAttempt> Attempts { get; set; } = [];
}
