/*
 * Writes mailbox, mission and work-item snapshots to database rows and declares the entity classes
 * those rows map to. Each upsert method first skips a snapshot whose key is Guid.Empty. It then
 * waits on _saveSemaphore, which all three share, and opens its own context from the factory. Next
 * it runs the schema check, loads the row by Id or adds a new one, copies the snapshot onto it and
 * saves. The semaphore is released in a finally block, so a failed query or save still frees it.
 */
#nullable disable
#pragma warning disable IDE0260
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace ZalvoTo.Shared.Services
{
    public sealed partial class MissionControlService
    {
            private async Task UpsertMailboxAsync(AgentFleetMailboxSnapshot mailbox, CancellationToken ct)
            {
                // A mailbox needs both its own Id and an owning AgentId. If either is Guid.Empty,
                // the call returns before touching the database or the semaphore.
                if (mailbox.Id == Guid.Empty || mailbox.AgentId == Guid.Empty)
                    return;
                // The wait happens before the try. A cancelled wait therefore throws without
                // reaching the finally and never releases a slot it did not take.
                await _saveSemaphore.WaitAsync(ct);
                try
                {
                    // A fresh context per call keeps tracked entities from carrying over between
                    // upserts. Because the using is scoped to the try block, the context is
                    // disposed before the semaphore is released.
                    await using var dbContext = await _contextFactory.CreateDbContextAsync(ct);
                    // The schema check runs on every call, before the first query against this
                    // context.
                    await EnsureSchemaAsync(dbContext, ct);
                    var entity = await dbContext.Mailbox.FirstOrDefaultAsync(item => item.Id == mailbox.Id, ct);
                    // When no row has this Id, a new entity with only its Id set is added.
                    // ApplyMailboxSnapshot then fills a new or existing row alike, so the one
                    // SaveChangesAsync issues either an insert or an update.
                    if (entity is null)
                    {
                        entity = new MissionOpsAgentMailboxEntity { Id = mailbox.Id };
                        dbContext.Mailbox.Add(entity);
                    }
                    ApplyMailboxSnapshot(entity, mailbox);
                    await dbContext.SaveChangesAsync(ct);
                }
                finally { _saveSemaphore.Release(); }
            }
            private async Task UpsertMissionAsync(AgentFleetMissionSnapshot mission, CancellationToken ct)
            {
                // A mission is checked only for its own Id, with no parent key, unlike mailboxes
                // and work items.
                if (mission.Id == Guid.Empty)
                    return;
                await _saveSemaphore.WaitAsync(ct);
                try
                {
                    await using var dbContext = await _contextFactory.CreateDbContextAsync(ct);
                    await EnsureSchemaAsync(dbContext, ct);
                    var entity = await dbContext.Missions.FirstOrDefaultAsync(item => item.Id == mission.Id, ct);
                    if (entity is null)
                    {
                        entity = new MissionOpsMissionEntity { Id = mission.Id };
                        dbContext.Missions.Add(entity);
                    }
                    ApplyMissionSnapshot(entity, mission);
                    await dbContext.SaveChangesAsync(ct);
                }
                finally { _saveSemaphore.Release(); }
            }
            private async Task UpsertWorkItemAsync(AgentFleetWorkItemSnapshot workItem, CancellationToken ct)
            {
                // A work item with an empty MissionId is skipped just like one with an empty Id,
                // so every stored item has an owning mission key.
                if (workItem.Id == Guid.Empty || workItem.MissionId == Guid.Empty)
                    return;
                await _saveSemaphore.WaitAsync(ct);
                try
                {
                    await using var dbContext = await _contextFactory.CreateDbContextAsync(ct);
                    await EnsureSchemaAsync(dbContext, ct);
                    var entity = await dbContext.WorkItems.FirstOrDefaultAsync(item => item.Id == workItem.Id, ct);
                    if (entity is null)
                    {
                        entity = new MissionOpsWorkItemEntity { Id = workItem.Id };
                        dbContext.WorkItems.Add(entity);
                    }
                    ApplyWorkItemSnapshot(entity, workItem);
                    await dbContext.SaveChangesAsync(ct);
                }
                finally { _saveSemaphore.Release(); }
            }
    }
    /// <summary>
    /// Version starts at 1 and UpdatedAtUtc at construction time, unless the row sets them.
    /// </summary>
    public sealed class MissionOpsFleetStateEntity
    {
            public int Id { get; set; }
            public int Version { get; set; } = 1;
            public int AgentSequence { get; set; }
            public string SnapshotJson { get; set; }
            public string StatusMessage { get; set; } = "";
            public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
    }
    public sealed class MissionOpsMissionEntity
    {
            public Guid Id { get; set; }
            public string Objective { get; set; } = "";
            public string NormalizedInstruction { get; set; } = "";
            public Guid? TargetAgentId { get; set; }
            public string TargetRole { get; set; } = "";
            public bool CreateAgentIfNone { get; set; } = true;
            /// <summary>
            /// List-valued fields are held as JSON text. They default to an empty array "[]", so a
            /// new row carries a valid empty list rather than null.
            /// </summary>
            public string SkillIdsJson { get; set; } = "[]";
            public string ContextRefsJson { get; set; } = "[]";
            /// <summary>
            /// State is stored as a plain integer.
            /// </summary>
            public int State { get; set; }
            public bool RouteToChiefExecutive { get; set; }
            public Guid? RootWorkItemId { get; set; }
            public string WorkItemIdsJson { get; set; } = "[]";
            public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
            public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
            /// <summary>
            /// LastOutcome and CompletedAtUtc have no default and stay null until assigned.
            /// </summary>
            public string LastOutcome { get; set; }
            public DateTime? CompletedAtUtc { get; set; }
    }
    public sealed class MissionOpsWorkItemEntity
    {
            public Guid Id { get; set; }
            public Guid MissionId { get; set; }
            /// <summary>
            /// ParentWorkItemId, AssignedAgentId and LeaseOwnerAgentId are nullable. A row may
            /// therefore exist with no parent, no assignee and no lease holder.
            /// </summary>
            public Guid? ParentWorkItemId { get; set; }
            public string Title { get; set; } = "";
            public string Goal { get; set; } = "";
            public string RoleHint { get; set; } = "";
            public Guid? AssignedAgentId { get; set; }
            public Guid? LeaseOwnerAgentId { get; set; }
            public int State { get; set; }
            public string ContextRefsJson { get; set; } = "[]";
            public string LastOutcome { get; set; }
            public DateTime? LeaseAcquiredAtUtc { get; set; }
            public DateTime? StartedAtUtc { get; set; }
            public DateTime? CompletedAtUtc { get; set; }
            public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    }
}
