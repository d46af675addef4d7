/*
 * Writes single activity events and mailbox acknowledgements, and reads the unread mailbox
 * backlog. Every method waits on `_saveSemaphore`, so these calls and other writes guarded by it
 * run one at a time. Each call opens its own context from `_contextFactory` and runs
 * `EnsureSchemaAsync` before touching any table. Acknowledgement clears a message's lease and sets
 * its processed time, which removes it from the backlog query.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace ZalvoTo.Shared.Services;

public sealed partial class MissionControlService
{
    public async Task SaveActivityEventAsync(AgentFleetActivityEvent activity, CancellationToken ct = default)
    {
        // Events without an id or agent are dropped silently.
        if (activity.Id == Guid.Empty || activity.AgentId == Guid.Empty)
            return;
        // The wait comes before `try`, so `Release` runs only after a successful acquire;
        // cancellation while waiting throws without releasing.
        await _saveSemaphore.WaitAsync(ct);
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct);
            await EnsureSchemaAsync(db, ct);
            // This is an upsert by id, so saving the same event twice overwrites the earlier row.
            var entity = await db.ActivityEvents.FirstOrDefaultAsync(item => item.Id == activity.Id, ct);
            if (entity is null)
            {
                entity = new MissionOpsActivityEventEntity { Id = activity.Id };
                db.ActivityEvents.Add(entity);
            }
            ApplyActivityEvent(entity, activity);
            await db.SaveChangesAsync(ct);
        }
        finally { _saveSemaphore.Release(); }
    }

    public async Task SaveMailboxAcknowledgementAsync(Guid mailboxId, string outcome, CancellationToken ct = default)
    {
        if (mailboxId == Guid.Empty)
            return;
        await _saveSemaphore.WaitAsync(ct);
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct);
            await EnsureSchemaAsync(db, ct);
            var entity = await db.Mailbox.FirstOrDefaultAsync(item => item.Id == mailboxId, ct);
            // An unknown id is a no-op. A blank outcome keeps any outcome already stored.
            if (entity is not null)
            {
                entity.LeasedAtUtc = null;
                entity.LeaseOwner = null;
                entity.ProcessedAtUtc = DateTime.UtcNow;
                if (!string.IsNullOrWhiteSpace(outcome)) entity.Outcome = NormalizeOutcome(outcome);
                await db.SaveChangesAsync(ct);
            }
        }
        finally { _saveSemaphore.Release(); }
    }

    public async Task<List<AgentFleetMailboxSnapshot>> LoadWorkerMailboxBacklogAsync(
        IEnumerable<Guid>? agentIds,
        int limit,
        CancellationToken ct = default)
    {
        // A zero or negative limit still returns up to one message.
        var boundedLimit = Math.Max(1, limit);
        // Null ids, or a list holding only empty ids, means no agent filter, and the backlog is
        // read across all agents.
        var agentIdSet = agentIds?.Where(id => id != Guid.Empty).Distinct().ToHashSet();
        await _saveSemaphore.WaitAsync(ct);
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync(ct);
            await EnsureSchemaAsync(db, ct);
            // Unread means neither processed nor leased, and ordering by `Sequence` returns the
            // oldest messages first.
            IQueryable<MissionOpsAgentMailboxEntity> unreadQuery = db.Mailbox
                .Where(entity => entity.ProcessedAtUtc == null && entity.LeasedAtUtc == null)
                .OrderBy(entity => entity.Sequence);
            if (agentIdSet is { Count: > 0 })
                unreadQuery = unreadQuery.Where(entity => agentIdSet.Contains(entity.AgentId));
            var unread = await unreadQuery
                .Take(boundedLimit)
                .ToListAsync(ct);
            // Snapshots keep the query's sequence order.
            return unread.Select(MapMailboxSnapshot).ToList();
        }
        finally { _saveSemaphore.Release(); }
    }
}
