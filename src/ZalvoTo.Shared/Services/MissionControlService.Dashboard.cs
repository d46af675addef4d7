/*
 * Reads evaluation runs for charts and writes two kinds of control-plane rows: a lease on a
 * mailbox entry and a full snapshot of an agent. Every method opens its own short-lived database
 * context and runs EnsureSchemaAsync before touching any table. The two writers share
 * _saveSemaphore, so at most one of them saves at a time. The read path takes no lock and uses a
 * no-tracking query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace ZalvoTo.Shared.Services;

public sealed partial class MissionControlService
{
    // ------------------------------
    // Dashboard helpers
    // ------------------------------

    public async Task<List<AgentFleetEvaluationRecord>> GetEvaluationsAsync(
        Guid? missionId = null,
        Guid? workItemId = null,
        Guid? agentId = null,
        int limit = 200,
        CancellationToken ct = default)
    {
        // A fresh context per call keeps this query independent of any context held by the
        // writers.
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await EnsureSchemaAsync(db, ct);

        var query = db.EvaluationRuns.AsNoTracking();
        // A null id and Guid.Empty both mean "no filter"; any ids that are given are combined with
        // AND.
        if (missionId.HasValue && missionId.Value != Guid.Empty) query = query.Where(entity => entity.MissionId == missionId.Value);
        if (workItemId.HasValue && workItemId.Value != Guid.Empty) query = query.Where(entity => entity.WorkItemId == workItemId.Value);
        if (agentId.HasValue && agentId.Value != Guid.Empty) query = query.Where(entity => entity.AgentId == agentId.Value);

        // Sorting newest-first before Take keeps the most recent rows, and Math.Max turns a limit
        // of zero or less into 1. With rows created at times 1 to 5 and a limit of 3, this takes
        // 5, 4 and 3, which the reverse below turns into 3, 4 and 5.
        var rows = await query
            .OrderByDescending(entity => entity.CreatedAtUtc)
            .Take(Math.Max(1, limit))
            .ToListAsync(ct);

        // Keep result chronological for chart rendering.
        rows.Reverse();
        // Mapping runs after the reverse, so the returned list keeps the oldest-first order.
        return rows.Select(MapEvaluation).ToList();
    }

    /// <summary>
    /// Stamps the lease time and the owning agent on one mailbox row. It does nothing when either
    /// id is empty or when no row has that id.
    /// </summary>
    private async Task LeaseMailboxRecordAsync(Guid mailboxId, Guid agentId, CancellationToken ct)
    {
        if (mailboxId == Guid.Empty || agentId == Guid.Empty) return;

        // The wait sits outside the try, so a cancelled wait throws without calling Release on a
        // semaphore it never acquired.
        await _saveSemaphore.WaitAsync(ct);
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct);
            await EnsureSchemaAsync(db, ct);
            var row = await db.Mailbox.FirstOrDefaultAsync(item => item.Id == mailboxId, ct);
            // Returning here still runs the finally block, so the semaphore is released even when
            // the row is missing.
            if (row is null) return;
            row.LeasedAtUtc = DateTime.UtcNow;
            row.LeaseOwner = agentId.ToString();
            // Clearing ProcessedAtUtc makes the row read as unprocessed under its new lease, even
            // if it was processed before.
            row.ProcessedAtUtc = null;
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    /// <summary>
    /// Inserts or overwrites the agent row whose Id matches the snapshot. The work is serialized
    /// with the other writer through the same semaphore.
    /// </summary>
    private async Task UpsertAgentRecordAsync(AgentFleetAgentSnapshot agent, CancellationToken ct)
    {
        await _saveSemaphore.WaitAsync(ct);
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct);
            await EnsureSchemaAsync(db, ct);

            // Whether a row with this Id exists decides the branch: none means insert, and a match
            // means update in place.
            var row = await db.Agents.FirstOrDefaultAsync(item => item.Id == agent.Id, ct);
            var now = DateTime.UtcNow;

            if (row is null)
            {
                // Role is stored as its ToString text. A null capability list is stored as an
                // empty list, so the column never receives null from here.
                row = new MissionOpsAgentEntity
                {
                    Id = agent.Id,
                    Name = agent.Name,
                    Role = agent.Role.ToString(),
                    Version = agent.Version,
                    Capabilities = agent.Capabilities ?? new List<string>(),
                    Status = agent.Status,
                    ResidencyNode = agent.ResidencyNode,
                    ResidencyMode = agent.ResidencyMode,
                    WorkerId = agent.WorkerId,
                    WorkerCode = agent.WorkerCode,
                    WorkerStatus = agent.WorkerStatus,
                    CurrentMissionId = agent.CurrentMissionId,
                    CurrentExecutionId = agent.CurrentExecutionId,
                    CurrentWorkItemId = agent.CurrentWorkItemId,
                    LastHeartbeatUtc = agent.LastHeartbeatUtc,
                    LastSeenUtc = agent.LastSeenUtc,
                    LastTaskStartedUtc = agent.LastTaskStartedUtc,
                    LastTaskCompletedUtc = agent.LastTaskCompletedUtc,
                    LastModelUsed = agent.LastModelUsed,
                    LastEnvironmentUsed = agent.LastEnvironmentUsed,
                    LastError = agent.LastError,
                    TotalMissionsCompleted = agent.TotalMissionsCompleted,
                    TotalMissionsFailed = agent.TotalMissionsFailed,
                    TotalIssuesCreated = agent.TotalIssuesCreated,
                    TotalIssuesResolved = agent.TotalIssuesResolved,
                    TotalIntegrationsDetected = agent.TotalIntegrationsDetected,
                    TotalIntegrationsImplemented = agent.TotalIntegrationsImplemented,
                    TotalWorkItemsCompleted = agent.TotalWorkItemsCompleted,
                    TotalWorkItemsFailed = agent.TotalWorkItemsFailed,
                    TotalBurnEstimate = agent.TotalBurnEstimate,
                    FleetScore = agent.FleetScore,
                    SuccessRate = agent.SuccessRate,
                    UpdatedAtUtc = now
                };
                db.Agents.Add(row);
            }
            else
            {
                // Every field is copied from the snapshot, so a null in the snapshot clears the
                // stored value rather than keeping it.
                row.Name = agent.Name;
                row.Role = agent.Role.ToString();
                row.Version = agent.Version;
                row.Capabilities = agent.Capabilities ?? new List<string>();
                row.Status = agent.Status;
                row.ResidencyNode = agent.ResidencyNode;
                row.ResidencyMode = agent.ResidencyMode;
                row.WorkerId = agent.WorkerId;
                row.WorkerCode = agent.WorkerCode;
                row.WorkerStatus = agent.WorkerStatus;
                row.CurrentMissionId = agent.CurrentMissionId;
                row.CurrentExecutionId = agent.CurrentExecutionId;
                row.CurrentWorkItemId = agent.CurrentWorkItemId;
                row.LastHeartbeatUtc = agent.LastHeartbeatUtc;
                row.LastSeenUtc = agent.LastSeenUtc;
                row.LastTaskStartedUtc = agent.LastTaskStartedUtc;
                row.LastTaskCompletedUtc = agent.LastTaskCompletedUtc;
                row.LastModelUsed = agent.LastModelUsed;
                row.LastEnvironmentUsed = agent.LastEnvironmentUsed;
                row.LastError = agent.LastError;
                row.TotalMissionsCompleted = agent.TotalMissionsCompleted;
                row.TotalMissionsFailed = agent.TotalMissionsFailed;
                row.TotalIssuesCreated = agent.TotalIssuesCreated;
                row.TotalIssuesResolved = agent.TotalIssuesResolved;
                row.TotalIntegrationsDetected = agent.TotalIntegrationsDetected;
                row.TotalIntegrationsImplemented = agent.TotalIntegrationsImplemented;
                row.TotalWorkItemsCompleted = agent.TotalWorkItemsCompleted;
                row.TotalWorkItemsFailed = agent.TotalWorkItemsFailed;
                row.TotalBurnEstimate = agent.TotalBurnEstimate;
                row.FleetScore = agent.FleetScore;
                row.SuccessRate = agent.SuccessRate;
                row.UpdatedAtUtc = now;
            }

            // One SaveChanges call writes either the tracked insert or the changed fields. Both
            // paths stamp the same UpdatedAtUtc captured before the branch.
            await db.SaveChangesAsync(ct);
        }
        catch
        {
            // Don't break the runtime loop because control-plane telemetry failed.
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }
}
