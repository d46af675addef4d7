/*
 * Coordinates a fleet of worker agents in memory, turning user instructions into missions whose
 * work items are queued onto agents. Agents, missions, work items, mailbox entries, pending
 * approvals, runtimes, artifacts and evaluations live in dictionaries guarded by one lock. Public
 * methods change state inside that lock, then raise OnChanged and, for submissions, trigger the
 * scheduler after releasing it. Approval resolution claims a request under the lock, resumes the
 * agent's runtime outside it, and puts the request back if resuming throws. Budget, artifact and
 * evaluation calls go to helper services that are built on first use and given this instance.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using ZalvoTo.Kernel;

namespace ZalvoTo.Shared.Services;

public sealed partial class AgentFleetService : IAsyncDisposable
{
    private readonly ExecutionAgentRuntimeFactory _runtimeFactory;
    private readonly RoleCatalogService _roleCatalog;
    private readonly MissionSkillCatalogService _skillCatalog;
    /// <summary>
    /// These collaborators may be null; SubmitMissionAsync builds a fallback plan itself when
    /// _missionControl is null.
    /// </summary>
    private readonly MissionControlService? _missionControl;
    private readonly MissionStructuredTaskService? _structuredTaskService;
    private readonly PointQuoteService? _pointQuoteService;
    private readonly ModelCatalogService? _modelCatalogService;
    private readonly PlanMasterStateService? _planMaster;
    /// <summary>
    /// Backing fields for the helper-service properties below; each stays null until its property
    /// is first read.
    /// </summary>
    private MissionRegistryService? _missionRegistry;
    private AgentLeaseService? _leaseService;
    private BudgetGuardService? _budgetGuardService;
    private ArtifactProjectionService? _artifactProjectionService;
    private MailboxHydrationService? _mailboxHydrationService;
    private AgentRuntimeCoordinatorService? _runtimeCoordinatorService;
    /// <summary>
    /// Created once per fleet instance and not shared with other fleets.
    /// </summary>
    private readonly ObjectiveKernel _objectiveKernel = new();
    private readonly CompletionJudge _completionJudge = new();
    private readonly ReviewerEvidenceGate _reviewerEvidenceGate = new();
    private readonly AgentMindLoopService _mindLoopService = new();
    /// <summary>
    /// The ??= builds each helper on first access and reuses it afterwards, passing this fleet so
    /// the helper can reach its state.
    /// </summary>
    private MissionRegistryService MissionRegistry => _missionRegistry ??= new MissionRegistryService(this);
    private AgentLeaseService LeaseService => _leaseService ??= new AgentLeaseService(this);
    private BudgetGuardService BudgetGuard => _budgetGuardService ??= new BudgetGuardService(this);
    private ArtifactProjectionService ArtifactProjection => _artifactProjectionService ??= new ArtifactProjectionService(this);
    private MailboxHydrationService MailboxHydration => _mailboxHydrationService ??= new MailboxHydrationService(this);
    private AgentRuntimeCoordinatorService RuntimeCoordinator => _runtimeCoordinatorService ??= new AgentRuntimeCoordinatorService(this);
    /// <summary>
    /// Guards the dictionaries, sequences, status message and browser timestamps; OnChanged is
    /// raised only after it is released.
    /// </summary>
    private readonly object _lock = new();
    private readonly object _persistenceSync = new();
    private readonly CancellationTokenSource _backgroundPumpCts = new();
    private readonly Task _backgroundPumpTask;
    /// <summary>
    /// One slot per fleet instance, unlike WorkingDirectoryGate, which all instances share.
    /// </summary>
    private readonly SemaphoreSlim _schedulerGate = new(1, 1);
    // Shared by every fleet, as the working directory it guards is the process's.
    private static readonly SemaphoreSlim WorkingDirectoryGate = new(1, 1);
    private readonly KeyedAsyncQueue<Guid> _agentActorQueue = new();
    private readonly Dictionary<Guid, ManagedAgentRecord> _agents = new();
    private readonly Dictionary<Guid, MissionRecord> _missions = new();
    private readonly Dictionary<Guid, WorkItemRecord> _workItems = new();
    private readonly Dictionary<Guid, MailboxRecord> _mailbox = new();
    private readonly Dictionary<Guid, AgentFleetApprovalRequestSnapshot> _pendingApprovals = new();
    private readonly Dictionary<Guid, ExecutionAgentRuntimeHandle> _runtimes = new();
    private readonly Dictionary<Guid, AgentFleetArtifactRecord> _artifacts = new();
    /// <summary>
    /// Dictionary enumeration order is not guaranteed, so insertion order is kept in this list
    /// beside the dictionary; _evaluationOrder does the same for evaluations.
    /// </summary>
    private readonly List<Guid> _artifactOrder = new();
    private readonly Dictionary<Guid, AgentFleetEvaluationRecord> _evaluations = new();
    private readonly List<Guid> _evaluationOrder = new();
    private readonly Queue<Guid> _dispatchQueue = new();
    private readonly HashSet<Guid> _dispatchSet = new();
    private string _statusMessage = "상단 + 버튼으로 워커를 생성하세요.";
    /// <summary>
    /// CreateAgent raises this counter, and HasState tests it alongside _agents.Count, so HasState
    /// stays true once any agent has been created even if _agents is empty.
    /// </summary>
    private int _agentSequence;
    private int _mailboxSequence;
    private int _disposeState;
    private DateTime _lastMailboxHydrationAtUtc = DateTime.MinValue;
    /// <summary>
    /// ConcurrencyLimit returns this constant, so no instance can report a different limit.
    /// </summary>
    public const int DefaultConcurrencyLimit = 8;
    private const int DefaultMaxIterations = 12;
    private const int MaxTimelineEntries = 30;
    private const int MaxObservableArtifacts = 512;
    private const int MaxObservableEvaluations = 512;
    private const string NodeMemoryFileName = "node-memory.json";
    private const double DefaultSpawnSpacing = 52d;
    /// <summary>
    /// The golden angle, π(3 − √5) radians, about 137.5 degrees.
    /// </summary>
    private const double GoldenAngleRadians = 2.399963229728653d;
    private CancellationTokenSource? _persistDebounceCts;
    private DateTime? _lastBrowserHiddenAtUtc;
    private DateTime? _lastBrowserVisibleAtUtc;

    /// <summary>
    /// Only the first three collaborators are required; the rest default to null.
    /// </summary>
    public AgentFleetService(
        ExecutionAgentRuntimeFactory runtimeFactory,
        RoleCatalogService roleCatalog,
        MissionSkillCatalogService skillCatalog,
        MissionControlService? missionControl = null,
        MissionStructuredTaskService? structuredTaskService = null,
        PointQuoteService? pointQuoteService = null,
        ModelCatalogService? modelCatalogService = null,
        PlanMasterStateService? planMaster = null)
    {
        _runtimeFactory = runtimeFactory;
        _roleCatalog = roleCatalog;
        _skillCatalog = skillCatalog;
        _missionControl = missionControl;
        _structuredTaskService = structuredTaskService;
        _pointQuoteService = pointQuoteService;
        _modelCatalogService = modelCatalogService;
        _planMaster = planMaster;
        // The pump is started last, so every injected field is already assigned when it first runs
        // on the thread pool.
        _backgroundPumpTask = Task.Run(() => RunBackgroundPumpAsync(_backgroundPumpCts.Token));
    }

    /// <summary>
    /// Raised through NotifyChanged after _lock is released, so handlers can call back into this
    /// service without blocking on the lock.
    /// </summary>
    public event Action? OnChanged;
    public event Action<AgentFleetActivityEvent>? OnActivity;
    public int ConcurrencyLimit => DefaultConcurrencyLimit;

    /// <summary>
    /// A null argument records the current UTC time.
    /// </summary>
    public void RecordBrowserHidden(DateTime? hiddenAtUtc = null)
    {
        lock (_lock)
        {
            _lastBrowserHiddenAtUtc = hiddenAtUtc ?? DateTime.UtcNow;
        }
    }

    /// <summary>
    /// The visible time is recorded under the lock before the scheduler runs with forceHydrate set,
    /// so the scheduler sees the new timestamp.
    /// </summary>
    public async Task ResumeBrowserExecutionAsync(DateTime? visibleAtUtc = null, CancellationToken ct = default)
    {
        lock (_lock)
        {
            _lastBrowserVisibleAtUtc = visibleAtUtc ?? DateTime.UtcNow;
        }

        await TriggerSchedulerAsync(forceHydrate: true, ct: ct);
    }

    /// <summary>
    /// True after the first agent is created, even if the agent dictionary is empty again.
    /// </summary>
    public bool HasState
    {
        get
        {
            lock (_lock)
                return _agentSequence > 0 || _agents.Count > 0;
        }
    }

    /// <summary>
    /// A null or Guid.Empty filter matches everything. A limit below 1 becomes 1. The newest events
    /// are taken and then reversed, so the result runs oldest to newest: with limit 2 and
    /// timestamps 1, 2, 3, Take gives 3, 2 and Reverse returns 2, 3.
    /// </summary>
    public List<AgentFleetActivityEvent> GetRecentActivityEvents(
        Guid? missionId = null,
        Guid? workItemId = null,
        Guid? agentId = null,
        int limit = 128)
    {
        var safeLimit = Math.Max(1, limit);
        lock (_lock)
        {
            // Events are built from each agent's timeline; a null category becomes "info" and a
            // null message becomes an empty string.
            return _agents.Values
                .Where(agent => !agentId.HasValue || agentId.Value == Guid.Empty || agent.Id == agentId.Value)
                .SelectMany(agent => agent.Timeline.Select(entry => new AgentFleetActivityEvent
                {
                    AgentId = agent.Id,
                    MissionId = entry.MissionId,
                    WorkItemId = entry.WorkItemId,
                    Timestamp = entry.Timestamp,
                    Category = entry.Category ?? "info",
                    Message = entry.Message ?? "",
                    ToolName = entry.ToolName
                }))
                .Where(activity =>
                    (!missionId.HasValue || missionId.Value == Guid.Empty || activity.MissionId == missionId.Value) &&
                    (!workItemId.HasValue || workItemId.Value == Guid.Empty || activity.WorkItemId == workItemId.Value))
                .OrderByDescending(activity => activity.Timestamp)
                .Take(safeLimit)
                .Reverse()
                .ToList();
        }
    }

    /// <summary>
    /// Null or Guid.Empty filters match everything, and a limit below 1 becomes 1.
    /// </summary>
    public List<AgentFleetApprovalRequestSnapshot> GetPendingApprovalRequests(
        Guid? agentId = null,
        Guid? missionId = null,
        Guid? workItemId = null,
        int limit = 64)
    {
        var safeLimit = Math.Max(1, limit);
        lock (_lock)
        {
            // CreatedAtUtc is compared as text with ordinal ordering, so the result follows the
            // character order of the stored values; each item is passed through
            // CloneApprovalSnapshotLocked while the lock is still held.
            return _pendingApprovals.Values
                .Where(item => !agentId.HasValue || agentId.Value == Guid.Empty || item.AgentId == agentId.Value)
                .Where(item => !missionId.HasValue || missionId.Value == Guid.Empty || item.MissionId == missionId.Value)
                .Where(item => !workItemId.HasValue || workItemId.Value == Guid.Empty || item.WorkItemId == workItemId.Value)
                .OrderBy(item => item.CreatedAtUtc, StringComparer.Ordinal)
                .Take(safeLimit)
                .Select(CloneApprovalSnapshotLocked)
                .ToList();
        }
    }

    /// <summary>
    /// Returns false for Guid.Empty, for an unknown id, or when the requesting agent has no
    /// runtime; in that last case the request stays pending.
    /// </summary>
    public async Task<bool> ResolveApprovalAsync(Guid approvalId, bool approved, string? note = null)
    {
        if (approvalId == Guid.Empty)
            return false;

        ExecutionAgentRuntimeHandle? runtime;
        AgentFleetApprovalRequestSnapshot? approval;
        lock (_lock)
        {
            if (!_pendingApprovals.TryGetValue(approvalId, out approval))
                return false;

            // The request is removed only when a runtime exists, so a request with no runtime can
            // still be resolved once a runtime is present.
            _runtimes.TryGetValue(approval.AgentId, out runtime);
            if (runtime != null)
                _pendingApprovals.Remove(approvalId);
        }

        if (approval == null || runtime == null)
            return false;

        // The approval is claimed before the runtime is resumed. If this call throws, the approval
        // is put back as pending and can be resolved again.
        try
        {
            // Awaited outside _lock so the runtime can take as long as it needs without blocking
            // other fleet calls.
            await runtime.ApproveAndResumeAsync(approved);
        }
        catch
        {
            // The same snapshot object is put back under its original id, so
            // GetPendingApprovalRequests lists it again.
            lock (_lock)
                _pendingApprovals[approvalId] = approval;
            throw;
        }

        lock (_lock)
        {
        // Only the caller that claimed the approval reaches this point, so the mailbox and
        // timeline are updated once.
        var resolved = approval;

            // Example: a rejection with note "too risky" gives the reply "Rejected: too risky";
            // the note goes through NormalizeSingleLine with a limit of 160 first.
            var reply = approved ? "Approved" : "Rejected";
            if (!string.IsNullOrWhiteSpace(note))
                reply += ": " + NormalizeSingleLine(note, 160);
            // The approval id is used as the mailbox key, so the mailbox entry matching this
            // request is closed with the reply.
            CompleteMailboxLocked(approvalId, reply);

            // An agent that was archived in the meantime gets no state change, timeline entry or
            // status message.
            if (_agents.TryGetValue(resolved.AgentId, out var agent) && !agent.IsArchived)
            {
                // Only an agent still in WaitingTool changes state: approval moves it to Executing
                // and rejection to Error. Agents in any other state keep their state but still get
                // the timeline entry.
                if (agent.State == AgentFleetState.WaitingTool)
                    SetAgentStateLocked(agent, approved ? AgentFleetState.Executing : AgentFleetState.Error, approved ? "승인됨" : "승인 거부됨", approved ? "승인 후 도구 실행 재개" : "승인 거부로 종료");
                AddTimelineLocked(agent, "approve", approved ? "승인 큐 처리 완료 · 승인됨" : "승인 큐 처리 완료 · 거부됨", resolved.MissionId, resolved.WorkItemId, resolved.ToolName);
                _statusMessage = approved
                    ? $"{agent.Name} 승인 처리 후 실행 재개."
                    : $"{agent.Name} 승인 거부로 종료.";
            }
        }

        NotifyChanged();
        return true;
    }

    public Task ConfigureBudgetPolicyAsync(
        IEnumerable<Guid>? agentIds,
        int? tokenBudgetLimit = null,
        int? pointBudgetLimit = null,
        decimal? costBudgetLimitUsd = null,
        bool autoPauseWhenLimitExceeded = true)
        => BudgetGuard.ConfigureBudgetPolicyAsync(agentIds, tokenBudgetLimit, pointBudgetLimit, costBudgetLimitUsd, autoPauseWhenLimitExceeded);

    public List<AgentFleetArtifactRecord> GetRecentArtifacts(
        Guid? missionId = null,
        Guid? workItemId = null,
        Guid? agentId = null,
        int limit = 128)
        => ArtifactProjection.GetRecentArtifacts(missionId, workItemId, agentId, limit);

    public List<AgentFleetEvaluationRecord> GetRecentEvaluations(
        Guid? missionId = null,
        Guid? workItemId = null,
        Guid? agentId = null,
        int limit = 128)
        => ArtifactProjection.GetRecentEvaluations(missionId, workItemId, agentId, limit);

    /// <summary>
    /// The name number and Sequence match: with _agentSequence at 0, the default name is built with
    /// 1 and the pre-increment also sets Sequence to 1. A blank name falls back to the role's
    /// default name; any other name is trimmed.
    /// </summary>
    public Guid CreateAgent(double worldX = 0, double worldY = 0, string? name = null, AgentRole role = AgentRole.Specialist)
    {
        Guid agentId;
        lock (_lock)
        {
            var agentSequence = _agentSequence + 1;
            var record = new ManagedAgentRecord
            {
                Id = Guid.NewGuid(),
                Sequence = ++_agentSequence,
                Name = string.IsNullOrWhiteSpace(name) ? _roleCatalog.BuildDefaultName(role, agentSequence) : name.Trim(),
                Role = role,
                XOffset = worldX,
                Y = worldY,
                LastMessage = "대기 중",
                Budget = new AgentFleetBudgetSnapshot { StatusText = "Tracking only" }
            };

            agentId = record.Id;
            // Mind state is made consistent before the record enters _agents, so no other lock
            // holder sees an inconsistent agent.
            EnsureMindStateConsistencyLocked(record);
            _agents[record.Id] = record;
            AddTimelineLocked(record, "agent", $"{_roleCatalog.GetDisplayName(role)} 워커 생성됨 (Idle).");
            _statusMessage = $"{record.Name} 워커 생성됨. 선택된 상태에서 하단 입력창으로 목표를 보내세요.";
            MirrorAgentToMissionControlLocked(record);
        }

        NotifyChanged();
        return agentId;
    }

    /// <summary>
    /// Unknown or archived agents are ignored. No change notification is raised, so listeners learn
    /// of the move only through mission control or a later change.
    /// </summary>
    public void UpdateAgentPosition(Guid agentId, double worldX, double worldY)
    {
        lock (_lock)
        {
            if (!_agents.TryGetValue(agentId, out var record) || record.IsArchived)
                return;

            record.XOffset = worldX;
            record.Y = worldY;
            MirrorAgentToMissionControlLocked(record);
        }
    }

    /// <summary>
    /// An instruction that is empty after trimming and normalizing returns Guid.Empty before any
    /// plan is built or any state changes.
    /// </summary>
    public async Task<Guid> SubmitMissionAsync(
        MissionRequest request,
        CancellationToken ct = default)
    {
        var rawInstruction = (request.UserInstruction ?? string.Empty).Trim();
        var contextRefs = request.ContextRefs ?? Array.Empty<CodeContextRef>();
        var normalizedInstruction = NormalizeInstruction(rawInstruction, contextRefs);
        if (string.IsNullOrWhiteSpace(normalizedInstruction))
            return Guid.Empty;

        MissionExecutionPlan executionPlan;
         try
         {
             // Any exception from mission control, including a cancellation, falls back to the
             // local plan, and the error's first 120 characters go into the status message.
             executionPlan = _missionControl is not null
                 ? await _missionControl.BuildExecutionPlanAsync(request, ct)
                 : BuildFallbackExecutionPlan(rawInstruction, normalizedInstruction, request, contextRefs);
         }
         catch (Exception ex)
         {
            executionPlan = BuildFallbackExecutionPlan(rawInstruction, normalizedInstruction, request, contextRefs);
            lock (_lock)
            {
                _statusMessage = $"실행 계획 fallback 사용: {NormalizeSingleLine(ex.Message, 120)}";
            }
        }

        // When the plan has no work items, only the fallback's items are used; EntryRole and
        // SkillIds still come from the original plan.
        var plannedItems = executionPlan.WorkItems.Count > 0
            ? executionPlan.WorkItems
            : BuildFallbackExecutionPlan(rawInstruction, normalizedInstruction, request, contextRefs).WorkItems;

        Guid missionId = Guid.Empty;
        var dispatched = 0;
        Guid agentId;
        lock (_lock)
        {
            // A primary agent is needed for the mission; a new one is created with the plan's
            // entry role only when the request allows it.
            agentId = ResolvePrimaryMissionAgentLocked(request, executionPlan);
            if (agentId == Guid.Empty && request.CreateAgentIfNone)
                agentId = CreateAgentLocked(executionPlan.EntryRole);

            if (agentId == Guid.Empty)
            {
                _statusMessage = "먼저 + 버튼으로 에이전트를 만들고 선택하세요.";
            }
            else
            {
                var mission = CreateMissionLocked(
                    rawInstruction,
                    normalizedInstruction,
                    contextRefs,
                    executionPlan.EntryRole,
                    agentId,
                    request.RouteToChiefExecutive,
                    request.CreateAgentIfNone,
                    executionPlan.SkillIds);
                missionId = mission.Id;

                Guid? rootWorkItemId = null;
                // The root is the last item marked IsRoot, or else the first item with a usable
                // goal. Example: for A (not root), B (root), C, item A gets no parent and becomes
                // root, B gets no parent and replaces it, and C gets B as its parent.
                foreach (var plannedItem in plannedItems)
                {
                    var goal = NormalizeInstruction(plannedItem.Goal, contextRefs);
                    // Items whose goal normalizes to blank are skipped and create no work item.
                    if (string.IsNullOrWhiteSpace(goal))
                        continue;

                    var resolvedPlannedAgentId = ResolvePlannedAgentLocked(request, executionPlan, plannedItem, agentId);
                    var usedFallbackAgent = false;
                    // An item with no resolved agent goes to the primary agent only when
                    // CanFallbackToPrimaryAgentLocked allows it; otherwise the work item is
                    // created without an assignee.
                    if (resolvedPlannedAgentId == Guid.Empty && agentId != Guid.Empty && CanFallbackToPrimaryAgentLocked(executionPlan, plannedItem, agentId))
                    {
                        resolvedPlannedAgentId = agentId;
                        usedFallbackAgent = true;
                    }

                    var workItem = CreateWorkItemLocked(
                        mission,
                        plannedItem.Title,
                        goal,
                        contextRefs,
                        plannedItem.RoleHint,
                        resolvedPlannedAgentId == Guid.Empty ? null : resolvedPlannedAgentId,
                        plannedItem.IsRoot ? null : rootWorkItemId,
                        plannedItem.Title);
                    if (plannedItem.IsRoot || rootWorkItemId is null)
                        rootWorkItemId = workItem.Id;

                    // Items are queued and counted only when their agent is in _agents, so
                    // dispatched can be lower than the number of work items.
                    if (resolvedPlannedAgentId != Guid.Empty && _agents.TryGetValue(resolvedPlannedAgentId, out var assignee))
                    {
                        QueueGoalLocked(
                            assignee,
                            goal,
                            mission.Id,
                            workItem.Id,
                            AgentDirectInstructionQueueMode.Append);
                        AddTimelineLocked(
                            assignee,
                            plannedItem.IsRoot ? "dispatch" : "handoff",
                            usedFallbackAgent
                                ? $"기본 에이전트 배정 · {plannedItem.Title}"
                                : $"업무 배정 · {plannedItem.Title}",
                            mission.Id,
                            workItem.Id);
                        dispatched++;
                    }
                }

                // With 0 dispatched the message says some work items are unassigned, with 1 it
                // names the primary agent, and above 1 it gives the count.
                _statusMessage = dispatched switch
                {
                    <= 0 when agentId != Guid.Empty => $"{_agents[agentId].Name} 미션 생성됨. 아직 배정되지 않은 work item이 있습니다.",
                    1 when agentId != Guid.Empty => $"{_agents[agentId].Name} 미션 수신됨. 실행 큐에 등록했습니다.",
                    _ => $"{dispatched}개 work item을 실행 에이전트 큐에 배정했습니다."
                };
            }
        }

        // With no agent, listeners are notified of the status message and the scheduler is not
        // triggered.
        if (agentId == Guid.Empty)
        {
            NotifyChanged();
            return Guid.Empty;
        }

        NotifyChanged();
        // Listeners are notified before the scheduler runs, so the new mission is visible even
        // while the scheduler is still working.
        await TriggerSchedulerAsync(ct: ct);
        return missionId;
    }

    /// <summary>
    /// The role is only a preferred entry role; no agent is created when none fits, in which case
    /// Guid.Empty is returned.
    /// </summary>
    public async Task<Guid> SubmitRoleInstructionAsync(
        AgentRole role,
        string instruction,
        IReadOnlyList<CodeContextRef>? contextRefs = null,
        CancellationToken ct = default)
    {
        var request = new MissionRequest(
            UserInstruction: instruction,
            ContextRefs: contextRefs ?? Array.Empty<CodeContextRef>(),
            TargetAgentId: null,
            PreferredEntryRole: role,
            CreateAgentIfNone: false,
            RouteToChiefExecutive: true);

        return await SubmitMissionAsync(request, ct);
    }

    /// <summary>
    /// Forwards with a null third argument and Append mode, so the instruction is added after any
    /// goals already queued.
    /// </summary>
    public Task SubmitDirectInstructionAsync(
        IEnumerable<Guid> agentIds,
        string instruction,
        CancellationToken ct = default)
        => SubmitDirectInstructionAsync(agentIds, instruction, null, AgentDirectInstructionQueueMode.Append, ct);
}
