/*
 * Reads activity events and artifacts from the database. Each query opens its own context and runs
 * the schema check first. It then applies optional filters, keeps the newest rows and returns them
 * oldest first through the mapping methods.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace ZalvoTo.Shared.Services;

public sealed partial class MissionControlService
{
    public async Task<List<AgentFleetActivityEvent>> GetActivityAsync(
        Guid? missionId = null,
        Guid? agentId = null,
        Guid? workItemId = null,
        int limit = 200,
        CancellationToken ct = default)
    {
        // A fresh context per call means no tracked state is shared between queries.
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await EnsureSchemaAsync(db, ct);

        IQueryable<MissionOpsActivityEventEntity> query = db.ActivityEvents.AsNoTracking();
        // A null or Guid.Empty argument leaves that field unfiltered, and the filters that are
        // given combine with AND.
        if (missionId.HasValue && missionId.Value != Guid.Empty)
            query = query.Where(entity => entity.MissionId == missionId.Value);
        if (agentId.HasValue && agentId.Value != Guid.Empty)
            query = query.Where(entity => entity.AgentId == agentId.Value);
        if (workItemId.HasValue && workItemId.Value != Guid.Empty)
            query = query.Where(entity => entity.WorkItemId == workItemId.Value);

        // Sorting newest first before Take keeps the latest rows, and Math.Max turns a limit of 0
        // or -5 into 1.
        var rows = await query
            .OrderByDescending(entity => entity.TimestampUtc)
            .Take(Math.Max(1, limit))
            .ToListAsync(ct);
        // Reversing restores chronological order, so the latest 3 of 10 events come back as 8, 9,
        // 10.
        rows.Reverse();
        return rows.Select(MapActivityEvent).ToList();
    }

    public async Task<List<AgentFleetArtifactRecord>> GetArtifactsAsync(
        Guid? missionId = null,
        Guid? workItemId = null,
        Guid? agentId = null,
        int limit = 200,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);
        await EnsureSchemaAsync(db, ct);

        IQueryable<MissionOpsArtifactEntity> query = db.Artifacts.AsNoTracking();
        if (missionId.HasValue && missionId.Value != Guid.Empty)
            query = query.Where(entity => entity.MissionId == missionId.Value);
        if (workItemId.HasValue && workItemId.Value != Guid.Empty)
            query = query.Where(entity => entity.WorkItemId == workItemId.Value);
        if (agentId.HasValue && agentId.Value != Guid.Empty)
            query = query.Where(entity => entity.AgentId == agentId.Value);

        // This follows the same steps as the activity query, ordered by creation time instead.
        var rows = await query
            .OrderByDescending(entity => entity.CreatedAtUtc)
            .Take(Math.Max(1, limit))
            .ToListAsync(ct);
        rows.Reverse();
        return rows.Select(MapArtifact).ToList();
    }
}
