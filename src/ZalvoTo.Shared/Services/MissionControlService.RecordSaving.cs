/*
 * Upserts agent, mailbox, artifact and evaluation records into the database. Each public method
 * ignores a record whose key is the empty Guid, then waits on the shared _saveSemaphore and opens
 * a fresh context from _contextFactory. It calls EnsureSchemaAsync, loads the row by key or adds a
 * new one, copies the incoming values onto it and saves. The semaphore is released in a finally
 * block, so a save that throws still frees its slot.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public sealed partial class MissionControlService
{
    public async Task SaveAgentSnapshotAsync(AgentFleetAgentSnapshot agent, CancellationToken ct = default)
    {
        // An agent with an empty Id is dropped without error and without opening a context or
        // touching the semaphore.
        if (agent.Id == Guid.Empty)
        {
            return;
        }

        // The wait sits outside the try: if cancellation makes it throw, the finally never runs,
        // so no slot that was never taken gets released.
        await _saveSemaphore.WaitAsync(ct);
        try
        {
            // Each save uses its own context, disposed when the method ends, so no tracked
            // entities carry over between calls.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            await EnsureSchemaAsync(context, ct);
            var entity = await context.Agents.FirstOrDefaultAsync(item => item.Id == agent.Id, ct);
            if (entity is null)
            {
                // A new entity is added before its values are applied, so SaveChangesAsync inserts
                // it with those values; an existing row is updated instead.
                entity = new MissionOpsAgentEntity { Id = agent.Id };
                context.Agents.Add(entity);
            }

            ApplyAgentSnapshot(entity, agent);
            await context.SaveChangesAsync(ct);
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    public async Task SaveMailboxSnapshotAsync(AgentFleetMailboxSnapshot mailbox, CancellationToken ct = default)
    {
        if (mailbox.AgentId == Guid.Empty)
        {
            return;
        }

        await _saveSemaphore.WaitAsync(ct);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            await EnsureSchemaAsync(context, ct);
            // Mailbox rows are matched on AgentId and AgentKind together, so one agent can hold a
            // separate row for each kind.
            var entity = await context.Mailbox.FirstOrDefaultAsync(item => item.AgentId == mailbox.AgentId && item.AgentKind == mailbox.AgentKind, ct);
            if (entity is null)
            {
                entity = new MissionOpsAgentMailboxEntity { AgentId = mailbox.AgentId, AgentKind = mailbox.AgentKind };
                context.Mailbox.Add(entity);
            }

            // Every listed field is overwritten from the snapshot rather than merged with what the
            // stored row already holds.
            entity.CommandNamespace = mailbox.CommandNamespace;
            entity.EventNamespace = mailbox.EventNamespace;
            entity.ArtifactNamespace = mailbox.ArtifactNamespace;
            entity.CommandDepth = mailbox.CommandDepth;
            entity.EventDepth = mailbox.EventDepth;
            entity.PublishedCommands = mailbox.PublishedCommands;
            entity.PublishedEvents = mailbox.PublishedEvents;
            entity.BlockedStateSummary = mailbox.BlockedStateSummary;
            entity.LastActivityIso = mailbox.LastActivityIso;
            await context.SaveChangesAsync(ct);
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    public async Task SaveArtifactAsync(AgentFleetArtifactRecord artifact, CancellationToken ct = default)
    {
        // As with agents, an artifact with an empty Id is skipped silently.
        if (artifact.Id == Guid.Empty)
        {
            return;
        }

        await _saveSemaphore.WaitAsync(ct);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            await EnsureSchemaAsync(context, ct);
            var entity = await context.Artifacts.FirstOrDefaultAsync(item => item.Id == artifact.Id, ct);
            if (entity is null)
            {
                entity = new MissionOpsArtifactEntity { Id = artifact.Id };
                context.Artifacts.Add(entity);
            }

            ApplyArtifact(entity, artifact);
            await context.SaveChangesAsync(ct);
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    public async Task SaveEvaluationAsync(AgentFleetEvaluationRecord evaluation, CancellationToken ct = default)
    {
        if (evaluation.Id == Guid.Empty)
        {
            return;
        }

        await _saveSemaphore.WaitAsync(ct);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            await EnsureSchemaAsync(context, ct);
            // Evaluations are stored in EvaluationRuns and matched on Id alone, with the same
            // load-or-add step as artifacts.
            var entity = await context.EvaluationRuns.FirstOrDefaultAsync(item => item.Id == evaluation.Id, ct);
            if (entity is null)
            {
                entity = new MissionOpsEvaluationRunEntity { Id = evaluation.Id };
                context.EvaluationRuns.Add(entity);
            }

            ApplyEvaluation(entity, evaluation);
            await context.SaveChangesAsync(ct);
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }
}
