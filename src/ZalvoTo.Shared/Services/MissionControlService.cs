/*
 * Deep-copies agent fleet snapshots while filling in defaults for missing values, creates or
 * upgrades the SQLite schema once per service instance, and converts stored mailbox, activity,
 * artifact and evaluation rows into snapshot records. The copy and the row mappers share default
 * values, so records look the same whether they come from memory or from the database. The schema
 * routine runs behind a semaphore and a flag, so concurrent first callers do the work only once.
 * Every schema step is idempotent, which lets a failed attempt simply be repeated on the next
 * call.
 */
using System.Text.Json.Nodes;
using ZalvoTo.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.JSInterop;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO.Compression;
using System.Linq;
using System.Numerics.Tensors;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;
using UglyToad.PdfPig.DocumentLayoutAnalysis;

namespace ZalvoTo.Shared.Services;

public sealed partial class MissionControlService
{
    /// <summary>
    /// Builds a new snapshot with new lists for every collection and for the nested id lists
    /// (SkillIds, ContextRefs, Pending*), so adding or removing entries on the copy leaves the
    /// source untouched. Null strings become "" or a fixed default ("info", "result",
    /// "fleet-heuristic", "work-item"), and null collections become empty lists. Object-valued
    /// members such as LastOutcome are assigned as they are rather than rebuilt here. An artifact
    /// or evaluation with no CreatedAtUtc receives the time of the clone in round-trip "O" format,
    /// so cloning the same snapshot twice can give different timestamps.
    /// </summary>
    private static AgentFleetSnapshot CloneSnapshot(AgentFleetSnapshot snapshot) =>
        new()
        {
            Version = snapshot.Version,
            AgentSequence = snapshot.AgentSequence,
            StatusMessage = snapshot.StatusMessage ?? "",
            Missions = (snapshot.Missions ?? [])
                .Select(mission => new AgentFleetMissionSnapshot
                {
                    Id = mission.Id,
                    Objective = mission.Objective ?? "",
                    NormalizedInstruction = mission.NormalizedInstruction ?? "",
                    TargetRole = mission.TargetRole,
                    TargetAgentId = mission.TargetAgentId,
                    State = mission.State,
                    StateText = mission.StateText ?? "",
                    RouteToChiefExecutive = mission.RouteToChiefExecutive,
                    CreateAgentIfNone = mission.CreateAgentIfNone,
                    SkillIds = [.. mission.SkillIds ?? []],
                    ContextRefs = [.. mission.ContextRefs ?? []],
                    WorkItemIds = [.. mission.WorkItemIds ?? []],
                    RootWorkItemId = mission.RootWorkItemId,
                    LastOutcome = mission.LastOutcome,
                    CreatedAtUtc = mission.CreatedAtUtc,
                    UpdatedAtUtc = mission.UpdatedAtUtc,
                    CompletedAtUtc = mission.CompletedAtUtc
                }).ToList(),
            WorkItems = (snapshot.WorkItems ?? [])
                .Select(item => new AgentFleetWorkItemSnapshot
                {
                    Id = item.Id,
                    MissionId = item.MissionId,
                    ParentWorkItemId = item.ParentWorkItemId,
                    Title = item.Title ?? "",
                    Goal = item.Goal ?? "",
                    RoleHint = item.RoleHint,
                    AssignedAgentId = item.AssignedAgentId,
                    LeaseOwnerAgentId = item.LeaseOwnerAgentId,
                    State = item.State,
                    StateText = item.StateText ?? "",
                    ContextRefs = [.. item.ContextRefs ?? []],
                    LastOutcome = item.LastOutcome,
                    CreatedAtUtc = item.CreatedAtUtc,
                    LeaseAcquiredAtUtc = item.LeaseAcquiredAtUtc,
                    LeaseHeartbeatAtUtc = item.LeaseHeartbeatAtUtc,
                    StartedAtUtc = item.StartedAtUtc,
                    CompletedAtUtc = item.CompletedAtUtc
                }).ToList(),
            Agents = (snapshot.Agents ?? [])
                .Select(agent => new AgentFleetAgentSnapshot
                {
                    Id = agent.Id,
                    Sequence = agent.Sequence,
                    Name = agent.Name ?? "",
                    Role = agent.Role,
                    RoleLabel = agent.RoleLabel ?? "",
                    RoleIcon = agent.RoleIcon ?? "",
                    RoleCssClass = agent.RoleCssClass ?? "",
                    Provider = agent.Provider,
                    ProviderLabel = agent.ProviderLabel ?? "",
                    ModelId = agent.ModelId ?? "",
                    ReasoningEffort = agent.ReasoningEffort,
                    Goal = agent.Goal ?? "",
                    ActiveGoal = agent.ActiveGoal,
                    PendingGoals = [.. agent.PendingGoals ?? []],
                    PendingMissionIds = [.. agent.PendingMissionIds ?? []],
                    PendingWorkItemIds = [.. agent.PendingWorkItemIds ?? []],
                    State = agent.State,
                    StateText = agent.StateText ?? "",
                    ActivityLine = agent.ActivityLine ?? "",
                    LastMessage = agent.LastMessage ?? "",
                    CurrentIteration = agent.CurrentIteration,
                    MaxIterations = agent.MaxIterations,
                    CurrentMissionId = agent.CurrentMissionId,
                    CurrentWorkItemId = agent.CurrentWorkItemId,
                    CurrentMailboxId = agent.CurrentMailboxId,
                    XOffset = agent.XOffset,
                    Y = agent.Y,
                    PauseRequested = agent.PauseRequested,
                    StopRequested = agent.StopRequested,
                    CompletedRunCount = agent.CompletedRunCount,
                    FailedRunCount = agent.FailedRunCount,
                    LastResult = agent.LastResult ?? "",
                    IsArchived = agent.IsArchived,
                    ArchivedAtUtc = agent.ArchivedAtUtc,
                    IsRunning = agent.IsRunning,
                    LastHeartbeatAtUtc = agent.LastHeartbeatAtUtc,
                    Budget = agent.Budget is null
                        ? new AgentFleetBudgetSnapshot()
                        : new AgentFleetBudgetSnapshot
                        {
                            TotalTokensUsed = Math.Max(0, agent.Budget.TotalTokensUsed),
                            LastRunTokensUsed = Math.Max(0, agent.Budget.LastRunTokensUsed),
                            EstimatedPointsUsed = Math.Max(0, agent.Budget.EstimatedPointsUsed),
                            LastRunEstimatedPoints = Math.Max(0, agent.Budget.LastRunEstimatedPoints),
                            EstimatedCostUsd = Math.Max(0m, agent.Budget.EstimatedCostUsd),
                            LastRunEstimatedCostUsd = Math.Max(0m, agent.Budget.LastRunEstimatedCostUsd),
                            TokenBudgetLimit = agent.Budget.TokenBudgetLimit is > 0 ? agent.Budget.TokenBudgetLimit : null,
                            PointBudgetLimit = agent.Budget.PointBudgetLimit is > 0 ? agent.Budget.PointBudgetLimit : null,
                            CostBudgetLimitUsd = agent.Budget.CostBudgetLimitUsd is > 0 ? agent.Budget.CostBudgetLimitUsd : null,
                            AutoPauseWhenLimitExceeded = agent.Budget.AutoPauseWhenLimitExceeded,
                            WarningRaised = agent.Budget.WarningRaised,
                            LimitExceeded = agent.Budget.LimitExceeded,
                            StatusText = string.IsNullOrWhiteSpace(agent.Budget.StatusText) ? "Tracking only" : agent.Budget.StatusText,
                            LastUpdatedAtUtc = agent.Budget.LastUpdatedAtUtc
                        },
                    Timeline = (agent.Timeline ?? [])
                        .Select(item => new AgentFleetTimelineEntry
                        {
                            Timestamp = item.Timestamp,
                            Category = item.Category ?? "info",
                            Message = item.Message ?? "",
                            MissionId = item.MissionId,
                            WorkItemId = item.WorkItemId,
                            ToolName = item.ToolName
                        }).ToList()
                }).ToList(),
            PendingApprovals = (snapshot.PendingApprovals ?? [])
                .Select(approval => new AgentFleetApprovalRequestSnapshot
                {
                    Id = approval.Id,
                    AgentId = approval.AgentId,
                    MissionId = approval.MissionId,
                    WorkItemId = approval.WorkItemId,
                    ToolName = approval.ToolName ?? "",
                    ActionDisplayName = approval.ActionDisplayName ?? "",
                    Summary = approval.Summary ?? "",
                    Thought = approval.Thought ?? "",
                    ToolArgumentsJson = approval.ToolArgumentsJson ?? "",
                    CreatedAtUtc = approval.CreatedAtUtc
                }).ToList(),
            Mailbox = (snapshot.Mailbox ?? [])
                .Select(mailbox => new AgentFleetMailboxSnapshot
                {
                    Id = mailbox.Id,
                    Sequence = mailbox.Sequence,
                    AgentId = mailbox.AgentId,
                    MissionId = mailbox.MissionId,
                    WorkItemId = mailbox.WorkItemId,
                    Kind = mailbox.Kind,
                    Summary = mailbox.Summary ?? "",
                    Payload = mailbox.Payload ?? "",
                    CreatedAtUtc = mailbox.CreatedAtUtc,
                    LeasedAtUtc = mailbox.LeasedAtUtc,
                    LeaseOwner = mailbox.LeaseOwner,
                    ProcessedAtUtc = mailbox.ProcessedAtUtc,
                    Outcome = mailbox.Outcome
                }).ToList(),
            Artifacts = (snapshot.Artifacts ?? [])
                .Select(artifact => new AgentFleetArtifactRecord
                {
                    Id = artifact.Id,
                    MissionId = artifact.MissionId,
                    WorkItemId = artifact.WorkItemId,
                    AgentId = artifact.AgentId,
                    Kind = artifact.Kind ?? "result",
                    Title = artifact.Title ?? "",
                    Summary = artifact.Summary ?? "",
                    Content = artifact.Content ?? "",
                    CreatedAtUtc = artifact.CreatedAtUtc ?? DateTime.UtcNow.ToString("O")
                }).ToList(),
            Evaluations = (snapshot.Evaluations ?? [])
                .Select(evaluation => new AgentFleetEvaluationRecord
                {
                    Id = evaluation.Id,
                    MissionId = evaluation.MissionId,
                    WorkItemId = evaluation.WorkItemId,
                    AgentId = evaluation.AgentId,
                    Evaluator = evaluation.Evaluator ?? "fleet-heuristic",
                    SubjectKind = evaluation.SubjectKind ?? "work-item",
                    Verdict = evaluation.Verdict ?? "",
                    Score = evaluation.Score,
                    Notes = evaluation.Notes ?? "",
                    CreatedAtUtc = evaluation.CreatedAtUtc ?? DateTime.UtcNow.ToString("O")
                }).ToList()
        };

    /// <summary>
    /// Brings the database to the schema the service expects. Callers must pass a context whose
    /// connection points at the database this service uses, because the flag is kept per service
    /// instance and not per database.
    /// </summary>
    private async Task EnsureSchemaAsync(MissionOpsDbContext context, CancellationToken ct)
    {
        // Fast path without locking: once one call has finished every step, later calls return at
        // once.
        if (_schemaInitialized)
            return;

        // Waits before entering the try block, so a wait cancelled through ct throws without
        // releasing a semaphore slot it never took.
        await _schemaSemaphore.WaitAsync(ct);
        try
        {
            // Checked again after the wait, because another caller may have finished the setup
            // while this one was waiting.
            if (_schemaInitialized)
                return;

            // EnsureCreatedAsync builds the full model only when the database does not exist yet.
            // It does not change a database that already has tables, so the column checks and raw
            // CREATE statements below fill in what older databases lack.
            await context.Database.EnsureCreatedAsync(ct);
            // Each added column is nullable or has a default, so ALTER TABLE succeeds on tables
            // that already contain rows.
            await EnsureColumnExistsAsync(context, "FleetStates", "SnapshotJson", "ALTER TABLE FleetStates ADD COLUMN SnapshotJson TEXT NULL;", ct);
            await EnsureColumnExistsAsync(context, "Agents", "CurrentMailboxId", "ALTER TABLE Agents ADD COLUMN CurrentMailboxId TEXT NULL;", ct);
            // NOT NULL needs a default for existing rows; '[]' gives each of them an empty JSON
            // array of skill ids.
            await EnsureColumnExistsAsync(context, "Missions", "SkillIdsJson", "ALTER TABLE Missions ADD COLUMN SkillIdsJson TEXT NOT NULL DEFAULT '[]';", ct);
            await EnsureColumnExistsAsync(context, "WorkItems", "LeaseOwnerAgentId", "ALTER TABLE WorkItems ADD COLUMN LeaseOwnerAgentId TEXT NULL;", ct);
            await EnsureColumnExistsAsync(context, "WorkItems", "LeaseAcquiredAtUtc", "ALTER TABLE WorkItems ADD COLUMN LeaseAcquiredAtUtc TEXT NULL;", ct);
            // These tables are created with raw SQL guarded by IF NOT EXISTS, because
            // EnsureCreatedAsync skips databases that already exist. Timestamps are stored as TEXT
            // columns.
            await context.Database.ExecuteSqlRawAsync(
                """
                CREATE TABLE IF NOT EXISTS Mailbox (
                    Id TEXT NOT NULL PRIMARY KEY,
                    Sequence INTEGER NOT NULL,
                    AgentId TEXT NOT NULL,
                    MissionId TEXT NULL,
                    WorkItemId TEXT NULL,
                    Kind TEXT NOT NULL,
                    Summary TEXT NOT NULL,
                    Payload TEXT NOT NULL,
                    CreatedAtUtc TEXT NOT NULL,
                    LeasedAtUtc TEXT NULL,
                    LeaseOwner TEXT NULL,
                    ProcessedAtUtc TEXT NULL,
                    Outcome TEXT NULL
                );
                """,
                ct);
            // The mailbox indexes cover lookups by agent, mission and work item, ordering by
            // Sequence, and filtering on ProcessedAtUtc. IF NOT EXISTS lets them be run again
            // safely.
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Mailbox_AgentId ON Mailbox (AgentId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Mailbox_MissionId ON Mailbox (MissionId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Mailbox_WorkItemId ON Mailbox (WorkItemId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Mailbox_Sequence ON Mailbox (Sequence);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Mailbox_ProcessedAtUtc ON Mailbox (ProcessedAtUtc);", ct);
            await context.Database.ExecuteSqlRawAsync(
                """
                CREATE TABLE IF NOT EXISTS ActivityEvents (
                    Id TEXT NOT NULL PRIMARY KEY,
                    AgentId TEXT NOT NULL,
                    MissionId TEXT NULL,
                    WorkItemId TEXT NULL,
                    TimestampUtc TEXT NOT NULL,
                    Category TEXT NOT NULL,
                    Message TEXT NOT NULL,
                    ToolName TEXT NULL
                );
                """,
                ct);
            // Each owner column gets a plain index and also a composite index with the timestamp
            // descending, so per-agent, per-mission or per-work-item event lists can be read
            // newest first from the index.
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_ActivityEvents_AgentId ON ActivityEvents (AgentId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_ActivityEvents_AgentId_TimestampUtc ON ActivityEvents (AgentId, TimestampUtc DESC);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_ActivityEvents_MissionId ON ActivityEvents (MissionId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_ActivityEvents_MissionId_TimestampUtc ON ActivityEvents (MissionId, TimestampUtc DESC);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_ActivityEvents_WorkItemId ON ActivityEvents (WorkItemId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_ActivityEvents_WorkItemId_TimestampUtc ON ActivityEvents (WorkItemId, TimestampUtc DESC);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_ActivityEvents_TimestampUtc ON ActivityEvents (TimestampUtc);", ct);
            await context.Database.ExecuteSqlRawAsync(
                """
                CREATE TABLE IF NOT EXISTS Artifacts (
                    Id TEXT NOT NULL PRIMARY KEY,
                    MissionId TEXT NULL,
                    WorkItemId TEXT NULL,
                    AgentId TEXT NULL,
                    Kind TEXT NOT NULL,
                    Title TEXT NOT NULL,
                    Summary TEXT NOT NULL,
                    Content TEXT NOT NULL,
                    CreatedAtUtc TEXT NOT NULL
                );
                """,
                ct);
            // Artifacts use the same index layout as ActivityEvents, built on CreatedAtUtc.
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Artifacts_MissionId ON Artifacts (MissionId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Artifacts_MissionId_CreatedAtUtc ON Artifacts (MissionId, CreatedAtUtc DESC);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Artifacts_WorkItemId ON Artifacts (WorkItemId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Artifacts_WorkItemId_CreatedAtUtc ON Artifacts (WorkItemId, CreatedAtUtc DESC);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Artifacts_AgentId ON Artifacts (AgentId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Artifacts_AgentId_CreatedAtUtc ON Artifacts (AgentId, CreatedAtUtc DESC);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_Artifacts_CreatedAtUtc ON Artifacts (CreatedAtUtc);", ct);
            await context.Database.ExecuteSqlRawAsync(
                """
                CREATE TABLE IF NOT EXISTS EvaluationRuns (
                    Id TEXT NOT NULL PRIMARY KEY,
                    MissionId TEXT NULL,
                    WorkItemId TEXT NULL,
                    AgentId TEXT NULL,
                    Evaluator TEXT NOT NULL,
                    SubjectKind TEXT NOT NULL,
                    Verdict TEXT NOT NULL,
                    Score REAL NOT NULL,
                    Notes TEXT NOT NULL,
                    CreatedAtUtc TEXT NOT NULL
                );
                """,
                ct);
            // Evaluation runs use the same owner-plus-CreatedAtUtc index layout as artifacts.
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_EvaluationRuns_MissionId ON EvaluationRuns (MissionId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_EvaluationRuns_MissionId_CreatedAtUtc ON EvaluationRuns (MissionId, CreatedAtUtc DESC);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_EvaluationRuns_WorkItemId ON EvaluationRuns (WorkItemId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_EvaluationRuns_WorkItemId_CreatedAtUtc ON EvaluationRuns (WorkItemId, CreatedAtUtc DESC);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_EvaluationRuns_AgentId ON EvaluationRuns (AgentId);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_EvaluationRuns_AgentId_CreatedAtUtc ON EvaluationRuns (AgentId, CreatedAtUtc DESC);", ct);
            await context.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS IX_EvaluationRuns_CreatedAtUtc ON EvaluationRuns (CreatedAtUtc);", ct);
            // Set only after every statement has succeeded. If any step throws, the flag stays
            // false and the next call runs the whole sequence again, which works because each step
            // checks for existence first.
            _schemaInitialized = true;
        }
        finally
        {
            // Released in finally, so a failed or cancelled setup does not block later callers.
            _schemaSemaphore.Release();
        }
    }

    /// <summary>
    /// Runs alterSql only when the column is missing. The SQL text is used exactly as given, so the
    /// table and column names passed here must match the ones inside alterSql, or the check and the
    /// change will refer to different columns.
    /// </summary>
    private static async Task EnsureColumnExistsAsync(MissionOpsDbContext context, string tableName, string columnName, string alterSql, CancellationToken ct)
    {
        // Checking first is needed because ALTER TABLE ADD COLUMN has no IF NOT EXISTS form and
        // fails when the column already exists.
        if (await ColumnExistsAsync(context, tableName, columnName, ct))
            return;

        await context.Database.ExecuteSqlRawAsync(alterSql, ct);
    }

    /// <summary>
    /// Reads the table's column list through the connection EF Core manages for this context,
    /// returning true when a column whose name matches columnName is found.
    /// </summary>
    private static async Task<bool> ColumnExistsAsync(MissionOpsDbContext context, string tableName, string columnName, CancellationToken ct)
    {
        var connection = context.Database.GetDbConnection();
        // Opens the connection only when it was not already open, and closes it afterwards only in
        // that case, so a connection EF Core is already using stays open.
        var shouldClose = connection.State != global::System.Data.ConnectionState.Open;
        if (shouldClose)
            await connection.OpenAsync(ct);

        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA table_info(\"{tableName?.Replace("\"", "\"\"")}\");";
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                if (reader.FieldCount > 1 && string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        finally
        {
            // Runs even when the reader returns early with true, so a connection opened here is
            // always closed again.
            if (shouldClose)
                await connection.CloseAsync();
        }

        return false;
    }

    /// <summary>
    /// Converts a stored mailbox row into its snapshot form. Kind is stored as text and parsed
    /// ignoring case, so "work" and "Work" both match. Null or unrecognised text falls back to
    /// AgentMailboxKind.Work, while a numeric string parses to that number's enum value. Dates are
    /// written in round-trip "O" format, and a null lease or processed time stays null.
    /// </summary>
    private static AgentFleetMailboxSnapshot MapMailboxSnapshot(MissionOpsAgentMailboxEntity entity) =>
        new()
        {
            Id = entity.Id,
            Sequence = entity.Sequence,
            AgentId = entity.AgentId,
            MissionId = entity.MissionId,
            WorkItemId = entity.WorkItemId,
            Kind = Enum.TryParse<AgentMailboxKind>(entity.Kind, true, out var kind) ? kind : AgentMailboxKind.Work,
            Summary = entity.Summary ?? "",
            Payload = entity.Payload ?? "",
            CreatedAtUtc = entity.CreatedAtUtc.ToString("O"),
            LeasedAtUtc = entity.LeasedAtUtc?.ToString("O"),
            LeaseOwner = entity.LeaseOwner,
            ProcessedAtUtc = entity.ProcessedAtUtc?.ToString("O"),
            Outcome = entity.Outcome
        };

    /// <summary>
    /// Maps an activity row into an event. The timestamp is passed through unchanged rather than
    /// formatted, and a null category becomes "info", the same default CloneSnapshot uses for
    /// timeline entries.
    /// </summary>
    private static AgentFleetActivityEvent MapActivityEvent(MissionOpsActivityEventEntity entity) =>
        new()
        {
            Id = entity.Id,
            AgentId = entity.AgentId,
            MissionId = entity.MissionId,
            WorkItemId = entity.WorkItemId,
            Timestamp = entity.TimestampUtc,
            Category = entity.Category ?? "info",
            Message = entity.Message ?? "",
            ToolName = entity.ToolName
        };

    /// <summary>
    /// A null Kind becomes "result", matching CloneSnapshot, so artifacts read from the database
    /// and cloned artifacts share a default. CreatedAtUtc is a non-null value here, formatted with
    /// "O".
    /// </summary>
    private static AgentFleetArtifactRecord MapArtifact(MissionOpsArtifactEntity entity) =>
        new()
        {
            Id = entity.Id,
            MissionId = entity.MissionId,
            WorkItemId = entity.WorkItemId,
            AgentId = entity.AgentId,
            Kind = entity.Kind ?? "result",
            Title = entity.Title ?? "",
            Summary = entity.Summary ?? "",
            Content = entity.Content ?? "",
            CreatedAtUtc = entity.CreatedAtUtc.ToString("O")
        };

    /// <summary>
    /// Unlike CloneSnapshot, a null Evaluator or SubjectKind becomes "" rather than
    /// "fleet-heuristic" or "work-item". A record read through this method keeps "" even after it
    /// is cloned, because the clone applies its defaults only to null values.
    /// </summary>
    private static AgentFleetEvaluationRecord MapEvaluation(MissionOpsEvaluationRunEntity entity) =>
        new()
        {
            Id = entity.Id,
            MissionId = entity.MissionId,
            WorkItemId = entity.WorkItemId,
            AgentId = entity.AgentId,
            Evaluator = entity.Evaluator ?? "",
            SubjectKind = entity.SubjectKind ?? "",
            Verdict = entity.Verdict ?? "",
            Score = entity.Score,
            Notes = entity.Notes ?? "",
            CreatedAtUtc = entity.CreatedAtUtc.ToString("O")
        };
}
