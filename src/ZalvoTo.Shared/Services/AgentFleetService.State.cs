/*
 * Builds detached copies of fleet state for readers, applies agent state and timeline changes, and
 * pushes each change outward: synchronously to OnChanged and OnActivity subscribers, as background
 * writes to mission control, and as a debounced save of the whole fleet snapshot. GetSnapshot
 * takes _lock and then calls the ...Locked builders, so those builders run with the lock held.
 * Lease, artifact and mission-state work is handed on to LeaseService, ArtifactProjection and
 * MissionRegistry. Missions are routed to agents by requested target, role and load. The rest
 * gathers sibling evidence for reviewers, schedules the one-time workspace hand-off write for
 * finished work items, and builds the phase and step text shown on agent timelines.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The fleet's shared state work: state and timeline changes, snapshots, the mirror into mission
/// control, the lease and projection forwarders, mission routing and the step messages.
/// </summary>
public sealed partial class AgentFleetService : IAsyncDisposable
{
    /// <summary>
    /// Passed to AgentExplorationPhaseGuide.Build as the required evidence count, next to the
    /// evidence steps counted from the agent's "observe" timeline lines.
    /// </summary>
    private const int RequiredResearchEvidenceSteps = 3;

    private enum AgentActorStartResult
    {
        Noop,
        Deferred,
        Started
    }

    private sealed partial class ManagedAgentRecord
    {
        /// <summary>The reason of the last pause, failure or refusal; cleared when work resumes.</summary>
        public string? LastError { get; set; }
    }

    private sealed partial class AgentDevelopmentWorkspace
    {
        /// <summary>Where a run works: the work item's folder when there is one, else the program root.</summary>
        public string DevelopmentRoot => string.IsNullOrWhiteSpace(WorkRoot) ? ProgramRoot : WorkRoot;
    }

    // ---- snapshots -------------------------------------------------------------------------

    public AgentFleetSnapshot GetSnapshot(bool includeArchived = false)
    {
        // The lock is held for the whole build, so every collection is read at the same moment.
        // Each record is copied, so callers get objects that later fleet changes do not alter.
        lock (_lock)
        {
            // Ordering: agents and mailbox by Sequence, missions and work items by CreatedAtUtc,
            // artifacts and evaluations by their order lists, and pending approvals in dictionary
            // order. Ids still in an order list whose record is gone are skipped by the
            // ContainsKey filter.
            return new AgentFleetSnapshot
            {
                AgentSequence = _agentSequence,
                StatusMessage = _statusMessage,
                Agents = _agents.Values
                    .Where(agent => includeArchived || !agent.IsArchived)
                    .OrderBy(agent => agent.Sequence)
                    .Select(BuildAgentSnapshotLocked)
                    .ToList(),
                Missions = _missions.Values.OrderBy(mission => mission.CreatedAtUtc).Select(CloneMissionSnapshotLocked).ToList(),
                WorkItems = _workItems.Values.OrderBy(item => item.CreatedAtUtc).Select(CloneWorkItemSnapshotLocked).ToList(),
                Mailbox = _mailbox.Values.OrderBy(item => item.Sequence).Select(CloneMailboxSnapshotLocked).ToList(),
                PendingApprovals = _pendingApprovals.Values.Select(CloneApprovalSnapshot).ToList(),
                Artifacts = _artifactOrder.Where(_artifacts.ContainsKey).Select(id => CloneArtifactRecord(_artifacts[id])).ToList(),
                Evaluations = _evaluationOrder.Where(_evaluations.ContainsKey).Select(id => CloneEvaluationRecord(_evaluations[id])).ToList()
            };
        }
    }

    /// <summary>
    /// The three pending lists are projected from PendingGoals in the same order, so index i of
    /// PendingGoals, PendingMissionIds and PendingWorkItemIds describes the same goal. Times use
    /// the round-trip "O" format. A null MindState is shown as a fresh default mind. IsRunning is
    /// read live from the runtimes rather than stored.
    /// </summary>
    private AgentFleetAgentSnapshot BuildAgentSnapshotLocked(ManagedAgentRecord agent) =>
        new()
        {
            Id = agent.Id,
            Sequence = agent.Sequence,
            Name = agent.Name,
            Role = agent.Role,
            RoleLabel = _roleCatalog.GetDisplayName(agent.Role),
            RoleCssClass = agent.Role.ToString().ToLowerInvariant(),
            Provider = agent.Provider,
            ProviderLabel = BuildProviderLabel(agent.Provider),
            ModelId = agent.ModelId,
            ReasoningEffort = agent.ReasoningEffort,
            Goal = agent.Goal,
            ActiveGoal = agent.ActiveGoal,
            PendingGoals = agent.PendingGoals.Select(goal => goal.Instruction).ToList(),
            PendingMissionIds = agent.PendingGoals.Select(goal => goal.MissionId).ToList(),
            PendingWorkItemIds = agent.PendingGoals.Select(goal => goal.WorkItemId).ToList(),
            State = agent.State,
            StateText = GetStateText(agent.State),
            ActivityLine = agent.ActivityLine,
            LastMessage = agent.LastMessage,
            CurrentIteration = agent.CurrentIteration,
            MaxIterations = agent.MaxIterations,
            LastResult = agent.LastResult,
            CurrentMissionId = agent.CurrentMissionId,
            CurrentWorkItemId = agent.CurrentWorkItemId,
            CurrentMailboxId = agent.CurrentMailboxId,
            XOffset = agent.XOffset,
            Y = agent.Y,
            PauseRequested = agent.PauseRequested,
            StopRequested = agent.StopRequested,
            CompletedRunCount = agent.CompletedRunCount,
            FailedRunCount = agent.FailedRunCount,
            Budget = CloneBudgetSnapshot(agent.Budget),
            MindState = BuildMindStateSnapshot(agent.MindState ?? new AgentMindState()),
            Timeline = agent.Timeline.Select(CloneTimelineEntry).ToList(),
            IsArchived = agent.IsArchived,
            ArchivedAtUtc = agent.ArchivedAtUtc?.ToString("O"),
            IsRunning = IsAgentRunningLocked(agent.Id),
            LastHeartbeatAtUtc = agent.LastHeartbeatAtUtc?.ToString("O")
        };

    /// <summary>The saved form of a mind, the reverse of AgentMindState.FromSnapshot.</summary>
    private static AgentMindStateSnapshot BuildMindStateSnapshot(AgentMindState mind) =>
        new()
        {
            Mission = mind.Mission,
            CurrentIntent = mind.CurrentIntent,
            CurrentFocus = mind.CurrentFocus,
            CurrentDecisionRationale = mind.CurrentDecisionRationale,
            PreferredToolLoop = mind.PreferredToolLoop,
            ActiveIntentions = [.. mind.ActiveIntentions],
            WorkingMemory = [.. mind.WorkingMemory],
            Blockers = [.. mind.Blockers],
            OpenLoops = [.. mind.OpenLoops],
            NextActions = [.. mind.NextActions],
            LearnedFacts = [.. mind.LearnedFacts],
            FailurePatterns = [.. mind.FailurePatterns],
            Constraints = [.. mind.Constraints],
            ArtifactNodeIds = [.. mind.ArtifactNodeIds],
            MissionProgress = mind.MissionProgress,
            SurvivalScore = mind.SurvivalScore,
            ProfitScore = mind.ProfitScore,
            LastReflectionSummary = mind.LastReflectionSummary,
            LastReflectionAtUtc = mind.LastReflectionAtUtc?.ToString("O"),
            ReflectionCount = mind.ReflectionCount,
            AutoReplanCount = mind.AutoReplanCount,
            MaxAutoReplans = mind.MaxAutoReplans,
            StretchPassCount = mind.StretchPassCount,
            MaxStretchPasses = mind.MaxStretchPasses
        };

    /// <summary>
    /// List fields are copied with ToList, so later changes to the mission's lists do not appear in
    /// a snapshot already handed out.
    /// </summary>
    private AgentFleetMissionSnapshot CloneMissionSnapshotLocked(MissionRecord mission) =>
        new()
        {
            Id = mission.Id,
            Objective = mission.Objective,
            NormalizedInstruction = mission.NormalizedInstruction,
            TargetRole = mission.TargetRole,
            TargetAgentId = mission.TargetAgentId,
            CreateAgentIfNone = mission.CreateAgentIfNone,
            SkillIds = mission.SkillIds.ToList(),
            ContextRefs = mission.ContextRefs.ToList(),
            State = mission.State,
            StateText = GetMissionStateText(mission.State),
            RouteToChiefExecutive = mission.RouteToChiefExecutive,
            RootWorkItemId = mission.RootWorkItemId,
            WorkItemIds = mission.WorkItemIds.ToList(),
            LastOutcome = mission.LastOutcome,
            CreatedAtUtc = mission.CreatedAtUtc.ToString("O"),
            UpdatedAtUtc = mission.UpdatedAtUtc.ToString("O"),
            CompletedAtUtc = mission.CompletedAtUtc?.ToString("O")
        };

    /// <summary>
    /// A copy in the same style as the mission copy. Lease and run times are null until the
    /// matching step has happened, and they stay null in the "O" text.
    /// </summary>
    private AgentFleetWorkItemSnapshot CloneWorkItemSnapshotLocked(WorkItemRecord workItem) =>
        new()
        {
            Id = workItem.Id,
            MissionId = workItem.MissionId,
            ParentWorkItemId = workItem.ParentWorkItemId,
            AssignedAgentId = workItem.AssignedAgentId,
            LeaseOwnerAgentId = workItem.LeaseOwnerAgentId,
            Title = workItem.Title,
            Goal = workItem.Goal,
            RoleHint = workItem.RoleHint,
            State = workItem.State,
            StateText = GetWorkItemStateText(workItem.State),
            ContextRefs = workItem.ContextRefs.ToList(),
            LastOutcome = workItem.LastOutcome,
            CreatedAtUtc = workItem.CreatedAtUtc.ToString("O"),
            LeaseAcquiredAtUtc = workItem.LeaseAcquiredAtUtc?.ToString("O"),
            LeaseHeartbeatAtUtc = workItem.LeaseHeartbeatAtUtc?.ToString("O"),
            StartedAtUtc = workItem.StartedAtUtc?.ToString("O"),
            CompletedAtUtc = workItem.CompletedAtUtc?.ToString("O")
        };

    /// <summary>Every agent's timeline lines about one work item, oldest first.</summary>
    private List<AgentFleetTimelineEntry> BuildWorkItemTimelineSnapshotLocked(Guid workItemId) =>
        _agents.Values
            .SelectMany(agent => agent.Timeline)
            .Where(entry => entry.WorkItemId == workItemId)
            .OrderBy(entry => entry.Timestamp)
            .Select(CloneTimelineEntry)
            .ToList();

    /// <summary>
    /// A field-by-field copy, so snapshot readers cannot change entries in an agent's live
    /// timeline.
    /// </summary>
    private static AgentFleetTimelineEntry CloneTimelineEntry(AgentFleetTimelineEntry entry) =>
        new()
        {
            Timestamp = entry.Timestamp,
            Category = entry.Category,
            Message = entry.Message,
            ToolName = entry.ToolName,
            MissionId = entry.MissionId,
            WorkItemId = entry.WorkItemId
        };

    // ---- state, timeline, change notification ------------------------------------------------

    /// <summary>
    /// Sets the agent's state with its message and activity line. A pause, failure or refusal
    /// keeps its message as LastError; any other state clears it.
    /// </summary>
    private void SetAgentStateLocked(ManagedAgentRecord agent, AgentFleetState state, string? lastMessage = null, string? activityLine = null)
    {
        // The state is always replaced. A blank lastMessage keeps the previous LastMessage instead
        // of clearing it.
        agent.State = state;
        if (!string.IsNullOrWhiteSpace(lastMessage))
            agent.LastMessage = lastMessage;
        // A blank activityLine falls back to the state's default line. For example, Queued with no
        // line gets the fixed queued text from BuildDefaultActivityLine.
        agent.ActivityLine = string.IsNullOrWhiteSpace(activityLine) ? BuildDefaultActivityLine(state) : activityLine;
        // For a non-blank lastMessage, agent.LastMessage was just set to that same text, so
        // LastError receives it either way. The new message is passed first and the stored
        // LastMessage second. Any state other than Paused, Failed or Error sets LastError to null.
        agent.LastError = state is AgentFleetState.Paused or AgentFleetState.Failed or AgentFleetState.Error
            ? FirstNonEmpty(lastMessage ?? string.Empty, agent.LastMessage)
            : null;
        // Every state change is mirrored, and mirroring also schedules a fleet-snapshot save.
        MirrorAgentToMissionControlLocked(agent);
    }

    /// <summary>
    /// Appends one line to the agent's timeline (the newest MaxTimelineEntries are kept), tells
    /// OnActivity subscribers and records it in mission control.
    /// </summary>
    private void AddTimelineLocked(ManagedAgentRecord agent, string category, string message, Guid? missionId = null, Guid? workItemId = null, string? toolName = null)
    {
        // A blank category becomes "info", and the message is normalized with a limit of 1000.
        // Mission and work item default to the agent's current ones, so callers pass them only to
        // tag a line with something else.
        var entry = new AgentFleetTimelineEntry
        {
            Timestamp = DateTime.UtcNow,
            Category = string.IsNullOrWhiteSpace(category) ? "info" : category,
            Message = NormalizeMultiLine(message, 1000),
            MissionId = missionId ?? agent.CurrentMissionId,
            WorkItemId = workItemId ?? agent.CurrentWorkItemId,
            ToolName = toolName
        };
        agent.Timeline.Add(entry);
        // Trimming happens at the front, so the oldest lines go. For example, if the limit were
        // 200 and the count reached 201, the single entry at index 0 is removed.
        if (agent.Timeline.Count > MaxTimelineEntries)
            agent.Timeline.RemoveRange(0, agent.Timeline.Count - MaxTimelineEntries);

        // The event is built from the finished entry, so subscribers and mission control see the
        // normalized category and message rather than the raw arguments.
        var activity = new AgentFleetActivityEvent
        {
            AgentId = agent.Id,
            MissionId = entry.MissionId,
            WorkItemId = entry.WorkItemId,
            Timestamp = entry.Timestamp,
            Category = entry.Category,
            Message = entry.Message,
            ToolName = entry.ToolName
        };
        // Subscribers run synchronously inside this call, on the caller's thread.
        OnActivity?.Invoke(activity);
        // The save runs as a separate background task, so a slow or failing mission control does
        // not delay the timeline update.
        RunMissionControlWrite(control => control.SaveActivityEventAsync(activity));
    }

    /// <summary>Tells subscribers the fleet changed and queues a debounced save of the whole fleet.</summary>
    private void NotifyChanged()
    {
        // Subscribers are told first, synchronously. The save is only scheduled here and runs
        // later.
        OnChanged?.Invoke();
        SchedulePersistFleetSnapshot();
    }

    /// <summary>
    /// Saves the fleet snapshot once changes settle for DeferredPersistenceDelay; each call
    /// restarts the wait, so a burst of changes is written once.
    /// </summary>
    private void SchedulePersistFleetSnapshot()
    {
        // No save is scheduled without mission control or once disposal has started. Volatile.Read
        // makes a flag set on another thread visible here.
        if (_missionControl is null || Volatile.Read(ref _disposeState) != 0)
            return;

        CancellationToken token;
        // _persistenceSync guards the swap, so two concurrent calls cannot both leave a live token
        // behind. Cancelling the previous source ends that call's pending delay, which is what
        // makes a burst collapse into one save.
        lock (_persistenceSync)
        {
            _persistDebounceCts?.Cancel();
            _persistDebounceCts?.Dispose();
            _persistDebounceCts = new CancellationTokenSource();
            token = _persistDebounceCts.Token;
        }

        // The snapshot is taken after the delay, not when the save is scheduled, so the single
        // write reflects every change in the burst. includeArchived is true so archived agents are
        // saved as well.
        _ = Task.Run(async () =>
        {
            try
            {
                // A later call cancels this token, and Task.Delay then throws
                // OperationCanceledException, which the first catch swallows without saving.
                await Task.Delay(DeferredPersistenceDelay, token);
                await _missionControl.SchedulePersistFleetSnapshotAsync(GetSnapshot(includeArchived: true), token);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                // Persistence is best effort; the next change schedules another save.
            }
        });
    }

    /// <summary>Runs one mission-control write off the caller's thread; its failure never reaches the fleet.</summary>
    private void RunMissionControlWrite(Func<MissionControlService, Task> write)
    {
        // Reading the field once into a local means the null check and the write use the same
        // instance, even if the field changes in the meantime.
        var control = _missionControl;
        if (control is null)
            return;

        // Each write is its own thread-pool task, so two writes queued one after the other may
        // finish in either order.
        _ = Task.Run(async () =>
        {
            try
            {
                await write(control);
            }
            catch
            {
                // Mission control is telemetry for the dashboard; the fleet keeps running without it.
            }
        });
    }

    private void MirrorAgentToMissionControlLocked(ManagedAgentRecord agent)
    {
        if (_missionControl is null)
            return;

        // The snapshot is built now, under the caller's lock, so the background write saves this
        // moment's state rather than whatever the agent holds when the task runs.
        var snapshot = BuildAgentSnapshotLocked(agent);
        RunMissionControlWrite(control => control.SaveAgentSnapshotAsync(snapshot));
        SchedulePersistFleetSnapshot();
    }

    // Missions, work items and mailbox messages live in the fleet snapshot that mission control
    // keeps, so mirroring them means saving that snapshot once the changes settle.
    private void MirrorMissionToMissionControlLocked(MissionRecord mission) => SchedulePersistFleetSnapshot();

    /// <summary>
    /// Same approach as missions: the work item is saved only as part of the debounced fleet
    /// snapshot.
    /// </summary>
    private void MirrorWorkItemToMissionControlLocked(WorkItemRecord workItem) => SchedulePersistFleetSnapshot();

    private void MirrorMailboxToMissionControlLocked(MailboxRecord mailbox) => SchedulePersistFleetSnapshot();

    /// <summary>
    /// Hands the outcome records of a work item to ArtifactProjection, which keeps the artifact and
    /// evaluation stores.
    /// </summary>
    private void MirrorWorkItemOutcomeRecordsLocked(WorkItemRecord workItem) => ArtifactProjection.MirrorWorkItemOutcomeRecords(workItem);

    private void MirrorMissionOutcomeRecordsLocked(MissionRecord mission) => ArtifactProjection.MirrorMissionOutcomeRecords(mission);

    /// <summary>
    /// The projection stores the record first. A copy is then handed to the background write, so
    /// later edits to the stored record do not change what mission control saves.
    /// </summary>
    private void StoreArtifactLocked(AgentFleetArtifactRecord artifact)
    {
        ArtifactProjection.StoreArtifact(artifact);
        var copy = CloneArtifactRecord(artifact);
        RunMissionControlWrite(control => control.SaveArtifactAsync(copy));
    }

    private void StoreEvaluationLocked(AgentFleetEvaluationRecord evaluation)
    {
        ArtifactProjection.StoreEvaluation(evaluation);
        var copy = CloneEvaluationRecord(evaluation);
        RunMissionControlWrite(control => control.SaveEvaluationAsync(copy));
    }

    private AgentFleetArtifactRecord BuildWorkspaceFileArtifact(WorkItemWorkspacePersistenceContext context, string path, string title, string summary, string? content = null, string? kind = null)
        => ArtifactProjection.BuildWorkspaceFileArtifact(context, path, title, summary, content, kind);

    private static AgentFleetArtifactRecord CloneArtifactRecord(AgentFleetArtifactRecord artifact)
        => ArtifactProjectionService.CloneArtifactRecord(artifact);

    private static AgentFleetEvaluationRecord CloneEvaluationRecord(AgentFleetEvaluationRecord evaluation)
        => ArtifactProjectionService.CloneEvaluationRecord(evaluation);

    /// <summary>
    /// Mission state is recomputed by MissionRegistry.
    /// </summary>
    private void RefreshMissionStateLocked(Guid missionId) => MissionRegistry.RefreshMissionState(missionId);

    // ---- leases and heartbeats -----------------------------------------------------------------

    private bool TryAcquireWorkItemLeaseLocked(Guid workItemId, Guid agentId) => LeaseService.TryAcquireWorkItemLease(workItemId, agentId);

    /// <summary>
    /// The lease and heartbeat methods below only forward to LeaseService, keeping the ...Locked
    /// call style of this class.
    /// </summary>
    private void ResetLeaseRetryBackoffLocked(ManagedAgentRecord agent) => LeaseService.ResetLeaseRetryBackoff(agent);

    private bool TryHandoffLeasedWorkItemLocked(ManagedAgentRecord sourceAgent, out ManagedAgentRecord? targetAgent)
        => LeaseService.TryHandoffLeasedWorkItem(sourceAgent, out targetAgent);

    private void TouchAgentHeartbeatLocked(ManagedAgentRecord agent) => LeaseService.TouchAgentHeartbeat(agent);

    private void TouchHeartbeatPumpLocked() => LeaseService.TouchHeartbeatPump();

    /// <summary>
    /// Backs off a retry that could not get its lease: the wait doubles with each attempt between
    /// MinLeaseRetryDelay and MaxLeaseRetryDelay, and a new ticket voids the retries queued before.
    /// </summary>
    private TimeSpan ScheduleLeaseRetryLocked(ManagedAgentRecord agent)
    {
        // The attempt is capped at 8 so the power of two stays bounded. The delay is Min ×
        // 2^attempt, limited to Max. If MinLeaseRetryDelay were 1 s and MaxLeaseRetryDelay 60 s,
        // attempts 0, 3 and 6 would give 1 s, 8 s and 60 s (64 s capped).
        var attempt = Math.Min(agent.LeaseRetryAttempt, 8);
        var delayMs = Math.Min(MaxLeaseRetryDelay.TotalMilliseconds, MinLeaseRetryDelay.TotalMilliseconds * Math.Pow(2, attempt));
        var delay = TimeSpan.FromMilliseconds(delayMs);
        // The counter rises after the delay is computed, so the first retry waits exactly
        // MinLeaseRetryDelay.
        agent.LeaseRetryAttempt++;
        agent.LeaseRetryTicket++;
        // Records when this retry may run, and LeaseService is handed the same ticket and delay.
        agent.LeaseRetryAvailableAtUtc = DateTime.UtcNow + delay;
        LeaseService.ScheduleLeaseRetry(agent.Id, agent.LeaseRetryTicket, delay);
        return delay;
    }

    /// <summary>
    /// Puts back to work the agents whose run ended without a word: a working state with no live
    /// runtime and no heartbeat for StaleRuntimeRequeueThreshold. Their active goal is queued again
    /// and their lease is released. Returns how many agents were put back.
    /// </summary>
    private int RecoverStaleExecutionsLocked(DateTime nowUtc, string reason)
    {
        // Counts recovered agents so the caller learns how many were requeued.
        var changed = 0;
        foreach (var agent in _agents.Values)
        {
            // Skipped are archived agents, agents in a non-working state, agents with a live
            // runtime, and agents whose heartbeat is younger than the threshold. An agent that
            // never sent a heartbeat counts as stale. For example, with a 2-minute threshold, a
            // heartbeat 3 minutes old is recovered.
            if (agent.IsArchived
                || agent.State is not (AgentFleetState.Planning or AgentFleetState.Running or AgentFleetState.Deciding
                    or AgentFleetState.Acting or AgentFleetState.RunningTool or AgentFleetState.Executing)
                || IsAgentRunningLocked(agent.Id)
                || (agent.LastHeartbeatAtUtc.HasValue && nowUtc - agent.LastHeartbeatAtUtc.Value < StaleRuntimeRequeueThreshold))
            {
                continue;
            }

            // The lease is cleared only when this agent still owns it, so a work item already
            // handed to another agent keeps that agent's lease.
            if (agent.CurrentWorkItemId is { } workItemId
                && _workItems.TryGetValue(workItemId, out var workItem)
                && workItem.LeaseOwnerAgentId == agent.Id)
            {
                workItem.LeaseOwnerAgentId = null;
                workItem.LeaseAcquiredAtUtc = null;
                workItem.LeaseHeartbeatAtUtc = null;
            }

            // ActiveGoal is cleared only after RequeueActiveGoalLocked has run, so the goal is
            // still set when that call sees the agent.
            RequeueActiveGoalLocked(agent);
            agent.ActiveGoal = null;
            // Queued is not a pause or failure state, so this also clears LastError. The reason
            // becomes the agent's LastMessage.
            SetAgentStateLocked(agent, AgentFleetState.Queued, reason, "복구 후 재실행 대기 중");
            AddTimelineLocked(agent, "recovery", $"{reason}: 멈춘 실행을 다시 큐에 넣었습니다.");
            // The agent is put back in the run queue, so it starts again with the requeued goal.
            EnqueueAgentLocked(agent.Id);
            changed++;
        }

        return changed;
    }

    // ---- evaluations ---------------------------------------------------------------------------

    /// <summary>Keeps one score per evaluation id, so an upgraded evaluation replaces its heuristic one.</summary>
    private void ApplyAgentEvaluationLocked(Guid? agentId, Guid evaluationId, double score)
    {
        // A null, empty or unknown agent id, or an empty evaluation id, changes nothing.
        if (agentId is not { } id || id == Guid.Empty || evaluationId == Guid.Empty || !_agents.TryGetValue(id, out var agent))
            return;

        // The score is clamped to 0..1. Assigning by key replaces any earlier score stored under
        // the same evaluation id.
        agent.EvaluationScores[evaluationId] = Math.Clamp(score, 0d, 1d);
        // Total and count are recomputed from the dictionary rather than adjusted, so a replaced
        // score is not counted twice. For example, {A: 0.5} replaced by A = 1.0 gives total 1.0
        // and count 1.
        agent.EvaluationScoreTotal = agent.EvaluationScores.Values.Sum();
        agent.EvaluationScoreCount = agent.EvaluationScores.Count;
    }

    /// <summary>
    /// Returns 0 for an agent with no scores rather than dividing by zero.
    /// </summary>
    private static double GetAverageEvaluationScoreLocked(ManagedAgentRecord agent) =>
        agent.EvaluationScoreCount <= 0 ? 0d : agent.EvaluationScoreTotal / agent.EvaluationScoreCount;

    /// <summary>
    /// Only finished states get a firm verdict. Every other state scores a neutral 0.5 with
    /// "pending".
    /// </summary>
    private static (double Score, string Verdict) GetWorkItemEvaluation(AgentFleetWorkItemState state) => state switch
    {
        AgentFleetWorkItemState.Completed => (1.0, "pass"),
        AgentFleetWorkItemState.Failed => (0.0, "fail"),
        AgentFleetWorkItemState.Stopped => (0.25, "stopped"),
        AgentFleetWorkItemState.Archived => (0.5, "archived"),
        _ => (0.5, "pending")
    };

    /// <summary>
    /// Missions have no Stopped case here, so any state other than Completed, Failed and Archived
    /// falls to pending.
    /// </summary>
    private static (double Score, string Verdict) GetMissionEvaluation(AgentFleetMissionState state) => state switch
    {
        AgentFleetMissionState.Completed => (1.0, "pass"),
        AgentFleetMissionState.Failed => (0.0, "fail"),
        AgentFleetMissionState.Archived => (0.5, "archived"),
        _ => (0.5, "pending")
    };

    /// <summary>
    /// Anything that is not completed, failed or stopped is recorded as "progress".
    /// </summary>
    private static string MapWorkItemArtifactKind(AgentFleetWorkItemState state) => state switch
    {
        AgentFleetWorkItemState.Completed => "result",
        AgentFleetWorkItemState.Failed => "failure",
        AgentFleetWorkItemState.Stopped => "stopped",
        _ => "progress"
    };

    /// <summary>
    /// Mission kinds carry a "mission-" prefix, so they differ from the work item kinds above.
    /// </summary>
    private static string MapMissionArtifactKind(AgentFleetMissionState state) => state switch
    {
        AgentFleetMissionState.Completed => "mission-result",
        AgentFleetMissionState.Failed => "mission-failure",
        _ => "mission-progress"
    };

    /// <summary>The same scope and parts always give the same id (SHA-256 of their text).</summary>
    private static Guid CreateDeterministicGuid(string scope, params object?[] parts)
    {
        // Parts are formatted with the invariant culture, so numbers and dates give the same text
        // on every machine. A null part becomes an empty string. For example, scope "artifact"
        // with parts (id, "result") hashes "artifact|<id>|result".
        var text = scope + "|" + string.Join("|", parts.Select(part => Convert.ToString(part, CultureInfo.InvariantCulture)));
        // The first 16 of the 32 hash bytes are used as the Guid's bytes.
        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(text)).AsSpan(0, 16));
    }

    /// <summary>BudgetWarningThresholdRatio of the limit; whole-number limits round up.</summary>
    private static T ComputeWarningThreshold<T>(T limit) where T : struct, IComparable<T>
    {
        // The limit is converted to decimal so the ratio is applied without binary rounding.
        var threshold = Convert.ToDecimal(limit, CultureInfo.InvariantCulture) * BudgetWarningThresholdRatio;
        // Only a decimal T keeps the exact product. Every other T, double included, is rounded up.
        // For example, if the ratio were 0.8, a limit of 7 gives 5.6, then 6, and a limit of 10.5
        // gives 8.4, then 9.
        return (T)Convert.ChangeType(typeof(T) == typeof(decimal) ? threshold : Math.Ceiling(threshold), typeof(T), CultureInfo.InvariantCulture);
    }

    // ---- state texts ---------------------------------------------------------------------------

    private static bool IsTerminalWorkItemState(AgentFleetWorkItemState state) =>
        state is AgentFleetWorkItemState.Completed or AgentFleetWorkItemState.Failed
            or AgentFleetWorkItemState.Stopped or AgentFleetWorkItemState.Archived;

    /// <summary>
    /// Missions have no Stopped state among their terminal ones, unlike work items.
    /// </summary>
    private static bool IsTerminalMissionState(AgentFleetMissionState state) =>
        state is AgentFleetMissionState.Completed or AgentFleetMissionState.Failed or AgentFleetMissionState.Archived;

    /// <summary>
    /// Only states whose enum name is not readable as-is get their own text. The rest show the enum
    /// name.
    /// </summary>
    private static string GetStateText(AgentFleetState state) => state switch
    {
        AgentFleetState.WaitingTool => "Waiting for tool",
        AgentFleetState.AwaitingApproval => "Awaiting approval",
        AgentFleetState.RunningTool => "Running tool",
        _ => state.ToString()
    };

    private static string GetMissionStateText(AgentFleetMissionState state) => state.ToString();

    private static string GetWorkItemStateText(AgentFleetWorkItemState state) => state switch
    {
        AgentFleetWorkItemState.WaitingApproval => "Waiting approval",
        _ => state.ToString()
    };

    /// <summary>
    /// Resting and finished states get fixed text. Working states reuse their state text.
    /// </summary>
    private static string BuildDefaultActivityLine(AgentFleetState state) => state switch
    {
        AgentFleetState.Idle => "대기 중",
        AgentFleetState.Queued => "실행 대기 중",
        AgentFleetState.Paused => "일시중지됨",
        AgentFleetState.Completed => "완료",
        AgentFleetState.Failed or AgentFleetState.Error => "오류",
        AgentFleetState.Stopped => "중지됨",
        _ => GetStateText(state)
    };

    /// <summary>
    /// A single line limited to 120, taken from the goal. A null goal gives an empty summary.
    /// </summary>
    private static string BuildMailboxSummary(string? goal) => NormalizeSingleLine(goal ?? string.Empty, 120);

    /// <summary>The objective's first line, short enough for a card; the normalized text when it is blank.</summary>
    private static string BuildWorkItemTitle(string? objective, string? normalizedInstruction)
    {
        // The objective is preferred. The normalized instruction is used only when the objective
        // is blank.
        var source = string.IsNullOrWhiteSpace(objective) ? normalizedInstruction : objective;
        // Line endings are unified before splitting, and blank lines are skipped. For example, "\n
        // Fix login\nDetails" gives "Fix login".
        var firstLine = (source ?? string.Empty).Replace("\r\n", "\n").Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0);
        // Falls back to "Work Item" when every line is blank, and otherwise truncates to 60 for
        // the UI.
        return string.IsNullOrWhiteSpace(firstLine) ? "Work Item" : TruncateForUi(firstLine, 60);
    }

    // ---- missions ------------------------------------------------------------------------------

    /// <summary>
    /// The instruction as an agent receives it: trimmed, line endings unified, and the code it is
    /// about listed below it. A blank instruction stays blank.
    /// </summary>
    private static string NormalizeInstruction(string? instruction, IReadOnlyList<CodeContextRef>? contextRefs)
    {
        // The text is normalized with a limit of 8000. A blank result returns early, so a
        // reference list is never returned on its own.
        var text = NormalizeMultiLine(instruction, 8000);
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // References with no file path are dropped. Null entries are also allowed and dropped.
        var references = (contextRefs ?? Array.Empty<CodeContextRef>())
            .Where(reference => !string.IsNullOrWhiteSpace(reference?.FilePath))
            .Select(reference =>
            {
                // A start with a different end gives ":start-end". A missing or equal end gives
                // ":start". No start gives no range, even when an end is set. For example, "-
                // src/A.cs:10-20 (login)".
                var range = reference.StartLine is { } start
                    ? reference.EndLine is { } end && end != start ? $":{start}-{end}" : $":{start}"
                    : string.Empty;
                var label = string.IsNullOrWhiteSpace(reference.Label) ? string.Empty : $" ({reference.Label.Trim()})";
                return $"- {reference.FilePath.Trim()}{range}{label}";
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An instruction that already contains a "Code context:" block gets no second one, so
        // normalizing an already normalized instruction adds nothing.
        if (references.Count == 0 || text.Contains("Code context:", StringComparison.Ordinal))
            return text;

        return text + "\n\nCode context:\n" + string.Join("\n", references);
    }

    /// <summary>One root work item for the whole instruction, in the requested role.</summary>
    private static MissionExecutionPlan BuildFallbackExecutionPlan(
        string rawInstruction,
        string normalizedInstruction,
        MissionRequest request,
        IReadOnlyList<CodeContextRef> contextRefs)
    {
        // The explicitly requested role wins over the preferred entry role, and that role is used
        // for the plan and its single item.
        var role = request.RequestedRole ?? request.PreferredEntryRole;
        // The objective keeps the raw wording when there is one. Skill ids are copied, and a null
        // list becomes empty.
        return new MissionExecutionPlan
        {
            Objective = string.IsNullOrWhiteSpace(rawInstruction) ? normalizedInstruction : rawInstruction,
            EntryRole = role,
            SkillIds = request.SkillIds?.ToList() ?? new List<string>(),
            WorkItems =
            [
                new MissionExecutionPlanItem
                {
                    Title = BuildWorkItemTitle(rawInstruction, normalizedInstruction),
                    Goal = normalizedInstruction,
                    RoleHint = role,
                    IsRoot = true
                }
            ]
        };
    }

    /// <summary>
    /// The agent a mission goes to: the requested one, else the least busy agent of the wanted
    /// role, else (when no agent may be created) the least busy agent at all; Guid.Empty if none.
    /// </summary>
    private Guid ResolvePrimaryMissionAgentLocked(MissionRequest request, MissionExecutionPlan executionPlan)
    {
        // An explicit target is tried first. If it resolves to Guid.Empty, the search falls
        // through to the role search below.
        if (request.TargetAgentId is { } targetId && targetId != Guid.Empty)
        {
            var resolved = ResolveTargetAgentLocked(targetId);
            if (resolved != Guid.Empty)
                return resolved;
        }

        // When the requested role is null, the plan's entry role is used.
        var role = request.RequestedRole ?? executionPlan.EntryRole;
        var byRole = FindLeastBusyAgentLocked(agent => agent.Role == role);
        // With CreateAgentIfNone set, this returns byRole even when it is Guid.Empty, so no agent
        // of another role is chosen.
        if (byRole != Guid.Empty || request.CreateAgentIfNone)
            return byRole;

        // Only reached when no agent has the role and no agent may be created. Any live agent then
        // qualifies.
        return FindLeastBusyAgentLocked(_ => true);
    }

    /// <summary>
    /// Root items, targeted missions and missions that must not be spread go to the primary agent;
    /// other items go to the least busy agent of their role, or to nobody.
    /// </summary>
    private Guid ResolvePlannedAgentLocked(MissionRequest request, MissionExecutionPlan executionPlan, MissionExecutionPlanItem plannedItem, Guid primaryAgentId)
    {
        // The item stays with the primary agent when it is the root item, when the mission names a
        // target, when AutoAssign is off, or when the plan has a single item.
        if (plannedItem.IsRoot || request.TargetAgentId.HasValue || !request.AutoAssign || executionPlan.WorkItems.Count <= 1)
            return primaryAgentId;

        // Returns Guid.Empty when no live agent has the item's role hint. For example, a non-root
        // Researcher item in a three-item auto-assigned plan goes to the least busy researcher, or
        // to nobody.
        return FindLeastBusyAgentLocked(agent => agent.Role == plannedItem.RoleHint);
    }

    /// <summary>An unassigned item may fall back to the primary agent while it is live and not stopping.</summary>
    private bool CanFallbackToPrimaryAgentLocked(MissionExecutionPlan executionPlan, MissionExecutionPlanItem plannedItem, Guid primaryAgentId) =>
        _agents.TryGetValue(primaryAgentId, out var primary)
        && !primary.IsArchived
        && !primary.StopRequested
        && (plannedItem.RoleHint == primary.Role || plannedItem.RoleHint == AgentRole.Specialist || executionPlan.EntryRole == primary.Role);

    /// <summary>
    /// Load is the number of pending goals plus one when an active goal is set. Ties go to the
    /// lower Sequence. For example, A (Sequence 1, 2 pending) loses to B (Sequence 2, 0 pending
    /// plus an active goal, load 1). With no match, FirstOrDefault yields Guid.Empty.
    /// </summary>
    private Guid FindLeastBusyAgentLocked(Func<ManagedAgentRecord, bool> predicate) =>
        _agents.Values
            .Where(agent => !agent.IsArchived && !agent.StopRequested && predicate(agent))
            .OrderBy(agent => agent.PendingGoals.Count + (string.IsNullOrWhiteSpace(agent.ActiveGoal) ? 0 : 1))
            .ThenBy(agent => agent.Sequence)
            .Select(agent => agent.Id)
            .FirstOrDefault();

    // ---- review evidence and workspace persistence ----------------------------------------------

    /// <summary>
    /// For a reviewer working on a mission's item: the other items of that mission, split into
    /// finished and open, with their artifacts and evaluations. Null when the gate does not apply.
    /// </summary>
    private ReviewerEvidenceContext? CollectReviewerEvidenceContextLocked(ManagedAgentRecord agent)
    {
        // Also null when the agent has no current item, or when its work item or mission record is
        // gone.
        if (!IsReviewerEvidenceGateCandidateLocked(agent)
            || agent.CurrentWorkItemId is not { } workItemId
            || !_workItems.TryGetValue(workItemId, out var workItem)
            || !_missions.TryGetValue(workItem.MissionId, out var mission))
        {
            return null;
        }

        // Siblings exclude the item under review and any ids no longer in _workItems, and are
        // sorted by GetReviewEvidenceSortKey, highest first.
        var siblings = mission.WorkItemIds
            .Where(id => id != workItemId && _workItems.ContainsKey(id))
            .Select(id => _workItems[id])
            .OrderByDescending(GetReviewEvidenceSortKey)
            .ToList();
        // A set makes the artifact and evaluation filters below a quick membership check per
        // record.
        var siblingIds = siblings.Select(item => item.Id).ToHashSet();
        // Target files come from the reviewed item's context refs, blank paths dropped and
        // case-insensitive duplicates removed. Siblings are split into terminal and open with
        // IsTerminalWorkItemState. Everything is copied, so the reviewer gets a fixed picture.
        return new ReviewerEvidenceContext
        {
            MissionObjective = mission.Objective,
            ReviewTitle = workItem.Title,
            ReviewStateText = GetWorkItemStateText(workItem.State),
            TargetFiles = workItem.ContextRefs.Select(reference => reference.FilePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            UpstreamTerminalWorkItems = siblings.Where(item => IsTerminalWorkItemState(item.State)).Select(CloneWorkItemSnapshotLocked).ToList(),
            UpstreamOpenWorkItems = siblings.Where(item => !IsTerminalWorkItemState(item.State)).Select(CloneWorkItemSnapshotLocked).ToList(),
            UpstreamArtifacts = _artifacts.Values.Where(item => item.WorkItemId is { } id && siblingIds.Contains(id)).Select(CloneArtifactRecord).ToList(),
            UpstreamEvaluations = _evaluations.Values.Where(item => item.WorkItemId is { } id && siblingIds.Contains(id)).Select(CloneEvaluationRecord).ToList()
        };
    }

    /// <summary>
    /// Writes a finished work item's hand-off into its agent's workspace once, through the agent's
    /// runtime; an item without an agent runtime or a mission folder has nothing to write to.
    /// </summary>
    private void ScheduleWorkItemWorkspacePersistenceLocked(WorkItemRecord workItem)
    {
        // Returns early when the hand-off is already scheduled, the item is unassigned, or the
        // agent, its live runtime or the mission is missing.
        if (workItem.WorkspacePersistenceScheduled
            || workItem.AssignedAgentId is not { } agentId
            || !_agents.TryGetValue(agentId, out var agent)
            || !_runtimes.TryGetValue(agentId, out var runtime)
            || !_missions.TryGetValue(workItem.MissionId, out var mission))
        {
            return;
        }

        // The runner is captured under the lock, so the background write keeps using this
        // runtime's runner.
        var runner = runtime.Runner;
        var workspace = BuildDevelopmentWorkspaceForLocked(agent, mission, workItem, runner);
        // Without a work folder nothing is written. The scheduled flag stays unset, so a later
        // call can still write the hand-off.
        if (string.IsNullOrWhiteSpace(workspace.WorkRoot))
            return;

        // Everything the write needs is gathered now, under the lock, including a copied timeline,
        // so the background task never reads live records. The final argument is true only for a
        // completed item.
        var context = new WorkItemWorkspacePersistenceContext(
            agent.Id,
            agent.Name,
            _roleCatalog.GetDisplayName(agent.Role),
            mission.Objective,
            mission.Id,
            workItem.Id,
            workItem.Title,
            GetWorkItemStateText(workItem.State),
            workItem.LastOutcome,
            BuildWorkItemFolderName(workItem.Id, workItem.Title),
            workspace,
            BuildWorkItemTimelineSnapshotLocked(workItem.Id),
            workItem.State == AgentFleetWorkItemState.Completed);
        // The flag is set before the task starts, so the hand-off is scheduled at most once per
        // item, even if the write itself fails.
        workItem.WorkspacePersistenceScheduled = true;
        // The write runs on the thread pool, without the fleet lock held.
        _ = Task.Run(() => PersistWorkItemWorkspaceAsync(runner, context));
    }

    // ---- step messages and exploration phases ----------------------------------------------------

    /// <summary>
    /// The phase the agent's latest step puts it in. A finished step fixes the phase as the agent's
    /// current one.
    /// </summary>
    private AgentExplorationPhaseState BuildExplorationPhaseLocked(Guid agentId, ManagedAgentRecord agent, AgentStep step, bool finalized)
    {
        // A compile error is detected by case-insensitive text matching. For example, "error
        // CS0103: …" or "Build failed" both count.
        var error = step.Error ?? string.Empty;
        var isCompileError = error.Contains("error CS", StringComparison.OrdinalIgnoreCase)
            || error.Contains("compile", StringComparison.OrdinalIgnoreCase)
            || error.Contains("build failed", StringComparison.OrdinalIgnoreCase);
        // Evidence is the count of "observe" lines that name a tool, plus one when a finalized
        // step ran a tool without error. For example, two such lines and a clean finalized tool
        // step give 3, which equals RequiredResearchEvidenceSteps.
        var evidenceSteps = agent.Timeline.Count(entry => entry.Category == "observe" && !string.IsNullOrWhiteSpace(entry.ToolName))
            + (finalized && step.HasExecutableTool && string.IsNullOrWhiteSpace(step.Error) ? 1 : 0);
        // Errors are split: compile errors go in the second list, all others in the first, and a
        // blank error gives null for both. Progress is the step number divided by MaxIterations,
        // with negative steps treated as 0 and 0 when MaxIterations ≤ 0. For example, step 5 of 20
        // gives 0.25. The goal falls back from ActiveGoal to Goal.
        var phase = AgentExplorationPhaseGuide.Build(
            agent.ActiveGoal ?? agent.Goal,
            agent.MindState?.Mission,
            step.Thought,
            agent.MindState?.OpenLoops,
            isCompileError || string.IsNullOrWhiteSpace(error) ? null : new[] { error },
            isCompileError ? new[] { error } : null,
            agent.MaxIterations <= 0 ? 0d : (double)Math.Max(0, step.StepNumber) / agent.MaxIterations,
            agent.Role == AgentRole.Researcher,
            evidenceSteps,
            RequiredResearchEvidenceSteps,
            step.ToolName,
            step.HasExecutableTool || agent.Timeline.Any(entry => !string.IsNullOrWhiteSpace(entry.ToolName)));
        // Only finalized steps record the key. A step that has only started computes a phase
        // without storing it.
        if (finalized)
            agent.LastExplorationPhaseKey = phase.Key;
        return phase;
    }

    /// <summary>Adds a "phase" line when the phase differs from the last one the timeline shows.</summary>
    private void AddExplorationPhaseTimelineLocked(ManagedAgentRecord agent, AgentExplorationPhaseState phase)
    {
        // A phase without a title adds no line.
        if (string.IsNullOrWhiteSpace(phase.Title))
            return;

        var message = string.IsNullOrWhiteSpace(phase.Summary) ? phase.Title : $"{phase.Title} · {phase.Summary}";
        // Only the latest phase line is compared, so going back to an earlier phase after a
        // different one logs it again. The match is exact and case-sensitive.
        var lastPhase = agent.Timeline.LastOrDefault(entry => entry.Category == "phase");
        if (lastPhase is not null && string.Equals(lastPhase.Message, message, StringComparison.Ordinal))
            return;

        AddTimelineLocked(agent, "phase", message);
    }

    /// <summary>
    /// Tool and parser-error steps show the tool detail. Other steps show a fixed deciding text.
    /// The thought is cut to 160, and a phase title, when present, is prefixed in brackets, giving
    /// "[Title] action · thought".
    /// </summary>
    private static string BuildStepStartedTimelineMessage(AgentStep step, AgentExplorationPhaseState phase)
    {
        var action = step.HasExecutableTool || step.IsParserErrorStep ? BuildToolStepDetail(step) : "다음 행동 결정";
        var thought = NormalizeSingleLine(step.Thought ?? string.Empty, 160);
        var text = string.IsNullOrWhiteSpace(thought) ? action : $"{action} · {thought}";
        return string.IsNullOrWhiteSpace(phase.Title) ? text : $"[{phase.Title}] {text}";
    }

    private static string BuildStepCompletedTimelineMessage(AgentStep step, AgentExplorationPhaseState phase)
    {
        // Same layout as the started message. An error wins over the observation and gets a fixed
        // error label in front. Both are cut to 160.
        var action = step.HasExecutableTool || step.IsParserErrorStep ? BuildToolStepDetail(step, completed: true) : "결과 정리";
        var outcome = !string.IsNullOrWhiteSpace(step.Error)
            ? "오류: " + NormalizeSingleLine(step.Error, 160)
            : NormalizeSingleLine(step.Observation ?? string.Empty, 160);
        var text = string.IsNullOrWhiteSpace(outcome) ? action : $"{action} · {outcome}";
        return string.IsNullOrWhiteSpace(phase.Title) ? text : $"[{phase.Title}] {text}";
    }

    /// <summary>
    /// Parser-error steps get fixed texts for before and after.
    /// </summary>
    private static string BuildToolStepDetail(AgentStep step, bool completed = false)
    {
        if (step.IsParserErrorStep)
            return completed ? "응답 형식 오류 · 다시 요청" : "응답 형식 확인 중";

        // The display name is preferred, then the tool name, then a fixed fallback word.
        var name = string.IsNullOrWhiteSpace(step.ActionDisplayName) ? step.ToolName ?? "도구" : step.ActionDisplayName;
        if (!completed)
            return $"{name} 실행 중";

        // A completed step ends in the success word when Error is blank and in the failure word
        // otherwise.
        return string.IsNullOrWhiteSpace(step.Error) ? $"{name} 완료" : $"{name} 실패";
    }
}
