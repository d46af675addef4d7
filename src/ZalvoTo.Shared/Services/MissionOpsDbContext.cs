/*
 * An EF Core context plus the row classes it maps. Every table is keyed by `Id`. Only the
 * fleet-state key is declared as never generated, so callers must supply it. The agent capability
 * list is converted to and from JSON text, and a custom value comparer lets change tracking detect
 * edits made to that list in place. The row classes hold defaults, such as empty strings and
 * `DateTime.UtcNow` timestamps, that apply until the service's Apply methods overwrite them.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The mission-control store (SQLite through EF Core). Table names follow the set names;
/// the Mailbox, ActivityEvents, Artifacts and EvaluationRuns columns match the DDL that
/// MissionControlService runs for older database files.
/// </summary>
public sealed class MissionOpsDbContext : DbContext
{
    public MissionOpsDbContext(DbContextOptions<MissionOpsDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Each property calls `Set&lt;T&gt;()` on access; none of them holds state of its own.
    /// </summary>
    public DbSet<MissionOpsFleetStateEntity> FleetStates => Set<MissionOpsFleetStateEntity>();
    public DbSet<MissionOpsAgentEntity> Agents => Set<MissionOpsAgentEntity>();
    public DbSet<MissionOpsMissionEntity> Missions => Set<MissionOpsMissionEntity>();
    public DbSet<MissionOpsWorkItemEntity> WorkItems => Set<MissionOpsWorkItemEntity>();
    public DbSet<MissionOpsAgentMailboxEntity> Mailbox => Set<MissionOpsAgentMailboxEntity>();
    public DbSet<MissionOpsActivityEventEntity> ActivityEvents => Set<MissionOpsActivityEventEntity>();
    public DbSet<MissionOpsArtifactEntity> Artifacts => Set<MissionOpsArtifactEntity>();
    public DbSet<MissionOpsEvaluationRunEntity> EvaluationRuns => Set<MissionOpsEvaluationRunEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<MissionOpsFleetStateEntity>().ToTable("FleetStates").HasKey(entity => entity.Id);
        // EF Core by convention fills an empty Guid key on Add. For fleet states this is turned
        // off, so the caller must set `Id`.
        modelBuilder.Entity<MissionOpsFleetStateEntity>().Property(entity => entity.Id).ValueGeneratedNever();
        modelBuilder.Entity<MissionOpsMissionEntity>().ToTable("Missions").HasKey(entity => entity.Id);
        modelBuilder.Entity<MissionOpsWorkItemEntity>().ToTable("WorkItems").HasKey(entity => entity.Id);
        modelBuilder.Entity<MissionOpsAgentMailboxEntity>().ToTable("Mailbox").HasKey(entity => entity.Id);
        modelBuilder.Entity<MissionOpsActivityEventEntity>().ToTable("ActivityEvents").HasKey(entity => entity.Id);
        modelBuilder.Entity<MissionOpsArtifactEntity>().ToTable("Artifacts").HasKey(entity => entity.Id);
        modelBuilder.Entity<MissionOpsEvaluationRunEntity>().ToTable("EvaluationRuns").HasKey(entity => entity.Id);

        var agent = modelBuilder.Entity<MissionOpsAgentEntity>();
        // Blank or `null` column text reads back as an empty list. The comparer checks element
        // order and content and snapshots a copy of the list, so adding to the tracked list marks
        // the row as changed.
        agent.ToTable("Agents").HasKey(entity => entity.Id);
        // The capability list is kept as one JSON text column.
        agent.Property(entity => entity.Capabilities)
            .HasConversion(
                list => JsonSerializer.Serialize(list, (JsonSerializerOptions?)null),
                text => string.IsNullOrWhiteSpace(text) ? new List<string>() : JsonSerializer.Deserialize<List<string>>(text, (JsonSerializerOptions?)null) ?? new List<string>(),
                new ValueComparer<List<string>>(
                    (left, right) => (left ?? new List<string>()).SequenceEqual(right ?? new List<string>()),
                    list => list.Aggregate(0, (hash, item) => HashCode.Combine(hash, item)),
                    list => list.ToList()));
    }
}

/// <summary>One fleet agent row of the mission-control dashboard.</summary>
public sealed class MissionOpsAgentEntity
{
    /// <summary>
    /// Agent rows have no generation setting of their own, so an empty `Id` falls back to EF Core's
    /// Guid key convention.
    /// </summary>
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public int Version { get; set; }
    /// <summary>
    /// Starts empty so that a new row serializes as `[]` rather than `null`.
    /// </summary>
    public List<string> Capabilities { get; set; } = [];
    public string Status { get; set; } = "";
    public string? ResidencyNode { get; set; }
    public string? ResidencyMode { get; set; }
    public string? WorkerId { get; set; }
    public string? WorkerCode { get; set; }
    public string? WorkerStatus { get; set; }
    public Guid? CurrentMissionId { get; set; }
    public Guid? CurrentExecutionId { get; set; }
    public Guid? CurrentWorkItemId { get; set; }
    public Guid? CurrentMailboxId { get; set; }
    public DateTime? LastHeartbeatUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public DateTime? LastTaskStartedUtc { get; set; }
    public DateTime? LastTaskCompletedUtc { get; set; }
    public string? LastModelUsed { get; set; }
    public string? LastEnvironmentUsed { get; set; }
    public string? LastError { get; set; }
    public int TotalMissionsCompleted { get; set; }
    public int TotalMissionsFailed { get; set; }
    public int TotalIssuesCreated { get; set; }
    public int TotalIssuesResolved { get; set; }
    public int TotalIntegrationsDetected { get; set; }
    public int TotalIntegrationsImplemented { get; set; }
    public int TotalWorkItemsCompleted { get; set; }
    public int TotalWorkItemsFailed { get; set; }
    /// <summary>
    /// Decimal, so burn totals keep exact values instead of binary floating-point rounding.
    /// </summary>
    public decimal TotalBurnEstimate { get; set; }
    public double FleetScore { get; set; }
    public double SuccessRate { get; set; }
    /// <summary>
    /// Holds the construction time only until `ApplyAgentSnapshot` sets it to the write time.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>One mailbox message of an agent (table Mailbox).</summary>
public sealed class MissionOpsAgentMailboxEntity
{
    public Guid Id { get; set; }
    /// <summary>
    /// Order key for `LoadWorkerMailboxBacklogAsync`, which returns messages by ascending
    /// `Sequence`.
    /// </summary>
    public int Sequence { get; set; }
    public Guid AgentId { get; set; }
    public Guid? MissionId { get; set; }
    public Guid? WorkItemId { get; set; }
    public string Kind { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Payload { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// A message counts as unread only while both `LeasedAtUtc` and `ProcessedAtUtc` are null.
    /// Acknowledgement clears the lease and sets the processed time.
    /// </summary>
    public DateTime? LeasedAtUtc { get; set; }
    public string? LeaseOwner { get; set; }
    public DateTime? ProcessedAtUtc { get; set; }
    /// <summary>
    /// Stored trimmed and cut to 4000 characters when written through `NormalizeOutcome`; blank
    /// snapshot outcomes are kept unchanged.
    /// </summary>
    public string? Outcome { get; set; }
    // The mailbox snapshot columns that MissionControlService.SaveMailboxSnapshotAsync writes
    // (one row per agent and kind); a database created by EnsureCreated holds them.
    public string AgentKind { get; set; } = "";
    public string CommandNamespace { get; set; } = "";
    public string EventNamespace { get; set; } = "";
    public string ArtifactNamespace { get; set; } = "";
    public int CommandDepth { get; set; }
    public int EventDepth { get; set; }
    public int PublishedCommands { get; set; }
    public int PublishedEvents { get; set; }
    public string? BlockedStateSummary { get; set; }
    public string? LastActivityIso { get; set; }
}

/// <summary>One activity line of the fleet (table ActivityEvents).</summary>
public sealed class MissionOpsActivityEventEntity
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public Guid? MissionId { get; set; }
    public Guid? WorkItemId { get; set; }
    /// <summary>
    /// `ApplyActivityEvent` stores Local times here after converting them to UTC; other kinds are
    /// stored unchanged.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Set to `info` by `ApplyActivityEvent` when the event has no category.
    /// </summary>
    public string Category { get; set; } = "";
    public string Message { get; set; } = "";
    public string? ToolName { get; set; }
}

/// <summary>One published artifact (table Artifacts).</summary>
public sealed class MissionOpsArtifactEntity
{
    public Guid Id { get; set; }
    public Guid? MissionId { get; set; }
    public Guid? WorkItemId { get; set; }
    public Guid? AgentId { get; set; }
    /// <summary>
    /// Set to `result` by `ApplyArtifact` when the record has no kind.
    /// </summary>
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Content { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>One evaluation of a work item or mission (table EvaluationRuns).</summary>
public sealed class MissionOpsEvaluationRunEntity
{
    public Guid Id { get; set; }
    public Guid? MissionId { get; set; }
    public Guid? WorkItemId { get; set; }
    public Guid? AgentId { get; set; }
    public string Evaluator { get; set; } = "";
    public string SubjectKind { get; set; } = "";
    public string Verdict { get; set; } = "";
    /// <summary>
    /// Copied unchanged from the evaluation record; no range is enforced in the code that writes
    /// it.
    /// </summary>
    public double Score { get; set; }
    public string Notes { get; set; } = "";
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}
