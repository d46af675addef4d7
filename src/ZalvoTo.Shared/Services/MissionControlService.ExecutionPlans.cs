using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Serializes mission-control writes through a single background worker so fleet updates,
/// work-item transitions, and artifact publication remain durable without blocking runtime
/// orchestration on database latency.
/// </summary>
public sealed partial class MissionControlService
{
    private readonly IDbContextFactory<MissionOpsDbContext> _contextFactory;
    private readonly MissionSkillCatalogService _skillCatalog;
    private readonly MissionStructuredTaskService _structuredTaskService;
    /// <summary>
    /// The schedule lock protects the pending snapshot and worker task fields. The save semaphore
    /// serializes all database writes to the fleet row.
    /// </summary>
    private readonly object _scheduleLock = new();
    private readonly SemaphoreSlim _schemaSemaphore = new(1, 1);
    private readonly SemaphoreSlim _saveSemaphore = new(1, 1);
    private AgentFleetSnapshot? _scheduledSnapshot;
    private Task? _scheduledTask;
    private bool _schemaInitialized;

    public MissionControlService(
        IDbContextFactory<MissionOpsDbContext> contextFactory,
        MissionSkillCatalogService skillCatalog,
        MissionStructuredTaskService structuredTaskService)
    {
        _contextFactory = contextFactory;
        _skillCatalog = skillCatalog;
        _structuredTaskService = structuredTaskService;
    }

    /// <summary>
    /// Ensures the mission-control schema exists before any orchestration writes attempt to
    /// restore or persist fleet state.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        await EnsureSchemaAsync(context, ct);
    }

    /// <summary>
    /// Builds a role-aware execution plan without re-entering the chat pipeline.
    /// </summary>
    public MissionExecutionPlan BuildExecutionPlan(MissionRequest request)
    {
        IReadOnlyList<MissionSkillDefinition> skills = _skillCatalog.ResolveSkills(request);
        MissionExecutionPlan plan = BuildHeuristicExecutionPlan(request);
        // Order matters: hints are appended first so each goal is built from its original role
        // hint, then the root is moved to the front, and only then are roles flattened to
        // Specialist.
        return FlattenExecutionRoles(NormalizeExecutionPlan(ApplySkillExecutionHints(plan, skills), request, skills));
    }

    /// <summary>
    /// Builds a structured execution plan. Delegated missions prefer an explicit role plan so
    /// we only call the configured plan model when it actually buys us better task shaping.
    /// </summary>
    public async Task<MissionExecutionPlan> BuildExecutionPlanAsync(MissionRequest request, CancellationToken ct = default)
    {
        IReadOnlyList<MissionSkillDefinition> skills = _skillCatalog.ResolveSkills(request);
        MissionExecutionPlan heuristicPlan = BuildHeuristicExecutionPlan(request);
        // An empty objective means the instruction was blank or normalized away. The empty plan is
        // returned unchanged, and the planner model is not called.
        if (string.IsNullOrWhiteSpace(heuristicPlan.Objective))
        {
            return heuristicPlan;
        }

        // The planner model is used only when the mission is routed to the chief executive, has
        // more than one heuristic work item, or carries skills. A plain single-step mission stays
        // local.
        bool shouldPreferStructuredPlan =
            request.RouteToChiefExecutive ||
            heuristicPlan.WorkItems.Count > 1 ||
            heuristicPlan.SkillIds.Count > 0;

        if (!shouldPreferStructuredPlan)
        {
            return FlattenExecutionRoles(NormalizeExecutionPlan(ApplySkillExecutionHints(heuristicPlan, skills), request, skills));
        }

        MissionExecutionPlan structuredPlan = await _structuredTaskService.TryBuildExecutionPlanAsync(request, skills, ct);
        // When the structured planner returns null, the heuristic plan is used instead, so this
        // method always yields a plan.
        return FlattenExecutionRoles(NormalizeExecutionPlan(ApplySkillExecutionHints(structuredPlan ?? heuristicPlan, skills), request, skills));
    }

    /// <summary>
    /// Produces the local default plan shape used when no planning model output is required.
    /// Missions target Specialist by default.
    /// </summary>
    private MissionExecutionPlan BuildHeuristicExecutionPlan(MissionRequest request)
    {
        string objective = NormalizeObjective(request.UserInstruction);
        if (string.IsNullOrWhiteSpace(objective))
        {
            return new MissionExecutionPlan();
        }

        IReadOnlyList<CodeContextRef> contextRefs = request.ContextRefs ?? Array.Empty<CodeContextRef>();
        IReadOnlyList<MissionSkillDefinition> skills = _skillCatalog.ResolveSkills(request);
        var skillIds = skills.Select(skill => skill.Id).ToList();
        // A skill with ForceDelegation turns even a narrow mission into a delegated plan.
        bool delegated = request.RouteToChiefExecutive || LooksLikeBroadMission(objective, contextRefs) || skills.Any(skill => skill.ForceDelegation);
        if (request.TargetAgentId.HasValue)
        {
            return delegated
                ? BuildDelegatedPlan(objective, contextRefs, AgentRole.Specialist, skills, skillIds, AgentRole.Specialist)
                : BuildSingleRolePlan(objective, AgentRole.Specialist, "Direct Instruction", skillIds);
        }

        if (!delegated)
        {
            return BuildSingleRolePlan(objective, AgentRole.Specialist, "Execution", skillIds);
        }

        return BuildDelegatedPlan(objective, contextRefs, AgentRole.Specialist, skills, skillIds, AgentRole.Specialist);
    }

    /// <summary>
    /// Adds compact skill execution hints to planner output. This keeps runtime deterministic
    /// and avoids a second planner LLM call just to rephrase the same step execution contract.
    /// </summary>
    private MissionExecutionPlan ApplySkillExecutionHints(
        MissionExecutionPlan plan,
        IReadOnlyList<MissionSkillDefinition> skills)
    {
        // With no work items or no skills there is nothing to annotate, so the same instance is
        // returned instead of a copy.
        if (plan.WorkItems.Count == 0 || skills.Count == 0)
        {
            return plan;
        }

        return new MissionExecutionPlan
        {
            Objective = plan.Objective,
            EntryRole = plan.EntryRole,
            SkillIds = plan.SkillIds.ToList(),
            WorkItems = plan.WorkItems.Select(item => new MissionExecutionPlanItem
            {
                Title = item.Title,
                Goal = AppendSkillExecutionHint(item, plan.Objective, skills),
                RoleHint = item.RoleHint,
                IsRoot = item.IsRoot
            }).ToList()
        };
    }

    /// <summary>
    /// Normalizes plan output back into the one-lane runtime model: the root item comes first
    /// and the plan enters through Specialist.
    /// </summary>
    private MissionExecutionPlan NormalizeExecutionPlan(
        MissionExecutionPlan plan,
        MissionRequest request,
        IReadOnlyList<MissionSkillDefinition> skills)
    {
        if (plan.WorkItems.Count == 0)
        {
            return plan;
        }

        // If no item is marked root, the first item is promoted. The result always has exactly one
        // root, placed at index 0, and the other items keep their relative order.
        int rootIndex = plan.WorkItems.FindIndex(item => item.IsRoot);
        if (rootIndex < 0)
        {
            rootIndex = 0;
        }

        var normalizedItems = new List<MissionExecutionPlanItem>
        {
            ClonePlanItem(plan.WorkItems[rootIndex], isRoot: true)
        };

        for (var index = 0; index < plan.WorkItems.Count; index++)
        {
            if (index == rootIndex)
            {
                continue;
            }

            normalizedItems.Add(ClonePlanItem(plan.WorkItems[index], isRoot: false));
        }

        return new MissionExecutionPlan
        {
            Objective = plan.Objective,
            EntryRole = AgentRole.Specialist,
            SkillIds = plan.SkillIds.ToList(),
            WorkItems = normalizedItems
        };
    }

    /// <summary>
    /// Keeps persisted/role metadata stable while forcing executable work through Specialist.
    /// </summary>
    private static MissionExecutionPlan FlattenExecutionRoles(MissionExecutionPlan plan)
    {
        if (plan.WorkItems.Count == 0)
        {
            return plan;
        }

        return new MissionExecutionPlan
        {
            Objective = plan.Objective,
            EntryRole = AgentRole.Specialist,
            SkillIds = plan.SkillIds.ToList(),
            WorkItems = plan.WorkItems.Select(item => new MissionExecutionPlanItem
            {
                Title = item.Title,
                Goal = item.Goal,
                RoleHint = AgentRole.Specialist,
                IsRoot = item.IsRoot
            }).ToList()
        };
    }

    /// <summary>
    /// Clones a plan item so normalization logic can reshape roots and trailing work without
    /// mutating the original parsed plan instance in-place.
    /// </summary>
    private static MissionExecutionPlanItem ClonePlanItem(MissionExecutionPlanItem item, bool isRoot)
    {
        return new MissionExecutionPlanItem
        {
            Title = item.Title,
            Goal = item.Goal,
            RoleHint = item.RoleHint,
            IsRoot = isRoot
        };
    }

    /// <summary>
    /// Appends the skill catalog's execution hint block to the plan item goal. Goals that
    /// already mention the browser actionbook skill are returned unchanged.
    /// </summary>
    private string AppendSkillExecutionHint(
        MissionExecutionPlanItem item,
        string missionObjective,
        IReadOnlyList<MissionSkillDefinition> skills)
    {
        string goal = item.Goal ?? string.Empty;
        // A goal that already names Browser.Actionbook is left alone, so applying hints to an
        // already-hinted plan does not stack a second block.
        if (goal.Contains("Browser.Actionbook", StringComparison.OrdinalIgnoreCase))
        {
            return goal;
        }

        string hintBlock = _skillCatalog.BuildExecutionHintBlock(item.RoleHint, skills, missionObjective, item.Title, goal);
        if (!string.IsNullOrWhiteSpace(hintBlock))
        {
            // The hint block is separated from the goal by a blank line and trimmed. A blank hint
            // block leaves the goal unchanged.
            return goal + Environment.NewLine + Environment.NewLine + hintBlock.Trim();
        }

        return goal;
    }

    /// <summary>
    /// Queues a durable fleet snapshot write without blocking the orchestrator loop.
    /// The worker coalesces rapid updates.
    /// </summary>
    public Task SchedulePersistFleetSnapshotAsync(AgentFleetSnapshot snapshot, CancellationToken ct = default)
    {
        // One lock guards both the pending snapshot and the worker task, so a caller can never
        // replace the snapshot while another caller is deciding whether to start a worker. Without
        // it, two callers could each see a completed task and start two flush loops.
        lock (_scheduleLock)
        {
            // Last writer wins: each call overwrites the pending snapshot, so ten rapid calls
            // before the worker reads it produce one save of the tenth state. Cloning keeps later
            // changes the caller makes to its own snapshot out of the queued copy.
            _scheduledSnapshot = CloneSnapshot(snapshot);
            if (_scheduledTask is null || _scheduledTask.IsCompleted)
            {
                // A new worker starts only when none is running. A running worker picks up the
                // replaced snapshot on its own, so several calls still share one flush loop.
                _scheduledTask = Task.Run(() => FlushScheduledSnapshotsAsync(ct), ct);
            }
        }

        // The returned task completes at once and does not report the save. Callers cannot await
        // durability or see save failures through it.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves only root fleet state metadata. This is used for high-frequency monitor and
    /// heartbeat updates where rewriting the entire snapshot would be excessive.
    /// </summary>
    public async Task UpsertFleetStateAsync(AgentFleetSnapshot snapshot, CancellationToken ct = default)
    {
        // UpsertFleetStateAsync and PersistFleetSnapshotAsync both take this semaphore, so a
        // metadata upsert and a full snapshot write never interleave on the single fleet row.
        await _saveSemaphore.WaitAsync(ct);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            await EnsureSchemaAsync(context, ct);

            // Fleet state is a singleton row keyed by Id 1. Both save paths create it on first
            // use, so the first write of either kind works on an empty table.
            var entity = await context.FleetStates.FirstOrDefaultAsync(item => item.Id == 1, ct);
            if (entity is null)
            {
                entity = new MissionOpsFleetStateEntity { Id = 1 };
                context.FleetStates.Add(entity);
            }

            // SnapshotJson is left untouched here. A heartbeat refreshes version, sequence and
            // status, while the stored JSON stays whatever the last full persist wrote.
            entity.Version = snapshot.Version;
            entity.AgentSequence = snapshot.AgentSequence;
            // A null status is stored as an empty string, never as null.
            entity.StatusMessage = snapshot.StatusMessage ?? string.Empty;
            entity.UpdatedAtUtc = DateTime.UtcNow;
            await context.SaveChangesAsync(ct);
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    /// <summary>
    /// Persists the full fleet snapshot as JSON together with the root fleet state metadata.
    /// </summary>
    public async Task PersistFleetSnapshotAsync(AgentFleetSnapshot snapshot, CancellationToken ct = default)
    {
        // The clone happens before waiting on the semaphore, so the state that gets written is the
        // one at call time, even if the caller mutates the snapshot while this call waits.
        AgentFleetSnapshot normalizedSnapshot = CloneSnapshot(snapshot);
        await _saveSemaphore.WaitAsync(ct);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            await EnsureSchemaAsync(context, ct);

            var state = await context.FleetStates.FirstOrDefaultAsync(item => item.Id == 1, ct);
            if (state is null)
            {
                state = new MissionOpsFleetStateEntity { Id = 1 };
                context.FleetStates.Add(state);
            }

            state.Version = normalizedSnapshot.Version;
            state.AgentSequence = normalizedSnapshot.AgentSequence;
            state.StatusMessage = normalizedSnapshot.StatusMessage ?? string.Empty;
            // The whole snapshot goes into one JSON column. The separate Version, AgentSequence
            // and StatusMessage columns copy fields from the same clone, so they agree with the
            // JSON.
            state.SnapshotJson = JsonSerializer.Serialize(normalizedSnapshot, JsonOptions);
            state.UpdatedAtUtc = DateTime.UtcNow;

            await context.SaveChangesAsync(ct);
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

}
