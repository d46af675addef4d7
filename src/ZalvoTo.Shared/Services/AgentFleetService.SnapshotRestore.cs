/*
 * Rebuilds the fleet's in-memory state from a saved snapshot, shuts the service down, and picks
 * which agent receives routed work. RestoreSnapshot clears every collection under _lock and
 * rebuilds them in dependency order: missions, then work items that link back to them, then
 * mailbox entries, then approvals recovered from the mailbox, then agents whose pending goals come
 * from that mailbox, and finally artifacts and evaluations. Runtime handles displaced by a restore
 * are disposed only after the lock is released, and NotifyChanged runs last. DisposeAsync proceeds
 * once, captures a final snapshot before any teardown, stops background work and runtimes, and
 * then persists that snapshot. The resolve helpers read and change _agents without taking _lock
 * themselves, so callers must already hold it.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using ZalvoTo.Core;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public sealed partial class AgentFleetService : IAsyncDisposable
{
    /// <summary>
    /// Replaces all fleet state with the snapshot's contents. Nothing from the previous state
    /// survives except runtime handles, which are only kept long enough to be disposed.
    /// </summary>
    public void RestoreSnapshot(AgentFleetSnapshot snapshot)
    {
        // Runtime handles are collected here and disposed after the lock block, so the blocking
        // wait on each DisposeAsync does not happen while _lock is held.
        var pendingDisposals = new List<ExecutionAgentRuntimeHandle>();

        lock (_lock)
        {
            // Copied before _runtimes.Clear below; otherwise the old handles could no longer be
            // reached for disposal.
            pendingDisposals.AddRange(_runtimes.Values);
            _agents.Clear();
            _missions.Clear();
            _workItems.Clear();
            _mailbox.Clear();
            _pendingApprovals.Clear();
            _runtimes.Clear();
            _dispatchQueue.Clear();
            _dispatchSet.Clear();
            _artifacts.Clear();
            _artifactOrder.Clear();
            _evaluations.Clear();
            _evaluationOrder.Clear();
            // A negative saved counter is clamped to 0. The agent loop later raises it to at least
            // the highest restored agent sequence.
            _agentSequence = Math.Max(0, snapshot.AgentSequence);
            // The mailbox counter restarts at 0 and is rebuilt from the restored entries, because
            // the snapshot carries no mailbox counter of its own.
            _mailboxSequence = 0;
            _statusMessage = string.IsNullOrWhiteSpace(snapshot.StatusMessage) ? "상단 + 버튼으로 워커를 생성하세요." : snapshot.StatusMessage;

            foreach (var missionSnapshot in snapshot.Missions ?? [])
            {
                // An empty id gets a fresh Guid. RoundtripKind keeps the DateTimeKind of
                // "O"-formatted timestamps. An unparsable UpdatedAtUtc becomes the current time,
                // while CompletedAtUtc stays null. NormalizedInstruction falls back to Objective,
                // then to "".
                var mission = new MissionRecord
                {
                    Id = missionSnapshot.Id == Guid.Empty ? Guid.NewGuid() : missionSnapshot.Id,
                    Objective = missionSnapshot.Objective ?? "",
                    NormalizedInstruction = missionSnapshot.NormalizedInstruction ?? missionSnapshot.Objective ?? "",
                    TargetRole = missionSnapshot.TargetRole,
                    TargetAgentId = missionSnapshot.TargetAgentId,
                    State = missionSnapshot.State,
                    RouteToChiefExecutive = missionSnapshot.RouteToChiefExecutive,
                    CreateAgentIfNone = missionSnapshot.CreateAgentIfNone,
                    RootWorkItemId = missionSnapshot.RootWorkItemId,
                    LastOutcome = missionSnapshot.LastOutcome,
                    UpdatedAtUtc = DateTime.TryParse(missionSnapshot.UpdatedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var updatedAt) ? updatedAt : DateTime.UtcNow,
                    CompletedAtUtc = DateTime.TryParse(missionSnapshot.CompletedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var completedAt) ? completedAt : null
                };

                foreach (var context in missionSnapshot.ContextRefs ?? [])
                {
                    mission.ContextRefs.Add(context);
                }
                foreach (var skillId in missionSnapshot.SkillIds ?? [])
                {
                    // Blank skill ids are dropped and the rest are trimmed, so " x " and "x"
                    // become the same id.
                    if (!string.IsNullOrWhiteSpace(skillId)) mission.SkillIds.Add(skillId.Trim());
                }

                foreach (var workItemId in missionSnapshot.WorkItemIds ?? [])
                {
                    // Empty ids are skipped here. Work items restored below add their own ids, so
                    // this list and the work item records end up in agreement.
                    if (workItemId != Guid.Empty)
                    {
                        mission.WorkItemIds.Add(workItemId);
                    }
                }

                _missions[mission.Id] = mission;
            }

            foreach (var workItemSnapshot in snapshot.WorkItems ?? [])
            {
                // A work item with no mission is discarded entirely and never reaches _workItems.
                if (workItemSnapshot.MissionId == Guid.Empty)
                {
                    continue;
                }

                // The lease owner and acquisition time are cleared, so no lease survives a
                // restore. The last heartbeat time is kept.
                var workItem = new WorkItemRecord
                {
                    Id = workItemSnapshot.Id == Guid.Empty ? Guid.NewGuid() : workItemSnapshot.Id,
                    MissionId = workItemSnapshot.MissionId,
                    ParentWorkItemId = workItemSnapshot.ParentWorkItemId,
                    Title = workItemSnapshot.Title ?? "",
                    Goal = workItemSnapshot.Goal ?? "",
                    RoleHint = workItemSnapshot.RoleHint,
                    AssignedAgentId = workItemSnapshot.AssignedAgentId,
                    LeaseOwnerAgentId = null,
                    State = workItemSnapshot.State,
                    LastOutcome = workItemSnapshot.LastOutcome,
                    LeaseAcquiredAtUtc = null,
                    LeaseHeartbeatAtUtc = DateTime.TryParse(workItemSnapshot.LeaseHeartbeatAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var leaseHeartbeat) ? leaseHeartbeat : null,
                    StartedAtUtc = DateTime.TryParse(workItemSnapshot.StartedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var startedAt) ? startedAt : null,
                    CompletedAtUtc = DateTime.TryParse(workItemSnapshot.CompletedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var completedAt) ? completedAt : null
                };

                foreach (var context in workItemSnapshot.ContextRefs ?? [])
                {
                    workItem.ContextRefs.Add(context);
                }

                _workItems[workItem.Id] = workItem;
                // A work item is stored even when its mission is missing. It is only linked back
                // when the mission exists and does not already list the id.
                if (_missions.TryGetValue(workItem.MissionId, out var mission) && !mission.WorkItemIds.Contains(workItem.Id))
                {
                    mission.WorkItemIds.Add(workItem.Id);
                }
            }

            foreach (var mailboxSnapshot in snapshot.Mailbox ?? [])
            {
                // Mailbox entries with no owning agent are dropped.
                if (mailboxSnapshot.AgentId == Guid.Empty)
                {
                    continue;
                }

                // A non-positive sequence gets the next counter value. For example, saved
                // sequences 5, 0 and 3 in that order give: 5 (counter becomes 5), 6 (counter
                // becomes 6), then 3 (counter stays 6).
                var mailbox = new MailboxRecord
                {
                    Id = mailboxSnapshot.Id == Guid.Empty ? Guid.NewGuid() : mailboxSnapshot.Id,
                    Sequence = mailboxSnapshot.Sequence > 0 ? mailboxSnapshot.Sequence : ++_mailboxSequence,
                    AgentId = mailboxSnapshot.AgentId,
                    MissionId = mailboxSnapshot.MissionId,
                    WorkItemId = mailboxSnapshot.WorkItemId,
                    Kind = mailboxSnapshot.Kind,
                    Summary = mailboxSnapshot.Summary ?? "",
                    Payload = mailboxSnapshot.Payload ?? "",
                    CreatedAtUtc = DateTime.TryParse(mailboxSnapshot.CreatedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var createdAt) ? createdAt : DateTime.UtcNow,
                    LeasedAtUtc = DateTime.TryParse(mailboxSnapshot.LeasedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var leasedAt) ? leasedAt : null,
                    LeaseOwner = mailboxSnapshot.LeaseOwner,
                    ProcessedAtUtc = DateTime.TryParse(mailboxSnapshot.ProcessedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var processedAt) ? processedAt : null,
                    Outcome = mailboxSnapshot.Outcome
                };
                // This keeps the counter at the highest sequence seen, so numbers assigned later
                // in this method start above every restored entry.
                _mailboxSequence = Math.Max(_mailboxSequence, mailbox.Sequence);
                _mailbox[mailbox.Id] = mailbox;
            }

            foreach (var pendingSnapshot in snapshot.PendingApprovals ?? [])
            {
                // Approvals missing either their own id or their agent id are skipped.
                if (pendingSnapshot.Id == Guid.Empty || pendingSnapshot.AgentId == Guid.Empty) continue;
                var cloned = CloneApprovalSnapshot(pendingSnapshot);
                // A blank creation time is filled with the current time in round-trip "O" format,
                // which is the same format used for the fallbacks below.
                if (string.IsNullOrWhiteSpace(cloned.CreatedAtUtc)) cloned.CreatedAtUtc = DateTime.UtcNow.ToString("O");
                _pendingApprovals[cloned.Id] = cloned;
            }
            // Any unprocessed approval-request mailbox entry that has no pending approval yet gets
            // one rebuilt, keyed by the mailbox id and handled in sequence order.
            foreach (var mailbox in _mailbox.Values
                .Where(item => item.Kind == AgentMailboxKind.ApprovalRequest && item.ProcessedAtUtc == null)
                .OrderBy(item => item.Sequence))
            {
                // An approval already restored from snapshot.PendingApprovals with this id takes
                // precedence over the mailbox copy.
                if (_pendingApprovals.ContainsKey(mailbox.Id)) continue;
                // The request is parsed from the mailbox payload. When that yields null, a minimal
                // request is built from the mailbox's own fields, with an empty tool name and
                // empty arguments.
                var request = DeserializeApprovalRequestSnapshot(mailbox.Payload) ?? new AgentFleetApprovalRequestSnapshot
                {
                    Id = mailbox.Id,
                    AgentId = mailbox.AgentId,
                    MissionId = mailbox.MissionId,
                    WorkItemId = mailbox.WorkItemId,
                    ToolName = "",
                    ActionDisplayName = mailbox.Summary ?? "",
                    Summary = mailbox.Summary ?? "",
                    Thought = "",
                    ToolArgumentsJson = "",
                    CreatedAtUtc = mailbox.CreatedAtUtc.ToString("O")
                };
                // Id and AgentId are always overwritten with the mailbox's values, so the
                // dictionary key and the record match. Mission, work item and creation time are
                // only filled in when the payload lacks them.
                request.Id = mailbox.Id;
                request.AgentId = mailbox.AgentId;
                request.MissionId ??= mailbox.MissionId;
                request.WorkItemId ??= mailbox.WorkItemId;
                request.CreatedAtUtc = string.IsNullOrWhiteSpace(request.CreatedAtUtc) ? mailbox.CreatedAtUtc.ToString("O") : request.CreatedAtUtc;
                _pendingApprovals[mailbox.Id] = request;
            }

            // Agents are processed in ascending Sequence, so entries with non-positive sequences
            // come first and receive numbers continuing from snapshot.AgentSequence.
            foreach (var agentSnapshot in snapshot.Agents.OrderBy(agent => agent.Sequence))
            {
                // No runtime exists right after a restore, so agents saved mid-run are set to
                // Paused. This changes the snapshot object itself.
                if (agentSnapshot.State is AgentFleetState.Deciding or AgentFleetState.Acting or AgentFleetState.AwaitingApproval or AgentFleetState.Learning)
                {
                    agentSnapshot.State = AgentFleetState.Paused;
                }

                // Object initializers assign in order, so Sequence's ++_agentSequence runs before
                // Name. A default name for an unsequenced agent therefore uses the number just
                // assigned. PauseRequested is forced on for every Paused agent, including those
                // converted above. MaxIterations is at least 1.
                var agent = new ManagedAgentRecord
                {
                    Id = agentSnapshot.Id == Guid.Empty ? Guid.NewGuid() : agentSnapshot.Id,
                    Sequence = agentSnapshot.Sequence > 0 ? agentSnapshot.Sequence : ++_agentSequence,
                    Role = agentSnapshot.Role,
                    Name = string.IsNullOrWhiteSpace(agentSnapshot.Name) ? _roleCatalog.BuildDefaultName(agentSnapshot.Role, agentSnapshot.Sequence <= 0 ? _agentSequence : agentSnapshot.Sequence) : agentSnapshot.Name,
                    Goal = agentSnapshot.Goal ?? "",
                    ActiveGoal = agentSnapshot.ActiveGoal,
                    State = agentSnapshot.State,
                    ActivityLine = string.IsNullOrWhiteSpace(agentSnapshot.ActivityLine) ? BuildDefaultActivityLine(agentSnapshot.State) : agentSnapshot.ActivityLine,
                    LastMessage = agentSnapshot.LastMessage ?? "",
                    CurrentIteration = Math.Max(0, agentSnapshot.CurrentIteration),
                    MaxIterations = Math.Max(1, agentSnapshot.MaxIterations),
                    CurrentMissionId = agentSnapshot.CurrentMissionId,
                    CurrentWorkItemId = agentSnapshot.CurrentWorkItemId,
                    CurrentMailboxId = agentSnapshot.CurrentMailboxId,
                    XOffset = agentSnapshot.XOffset,
                    Y = agentSnapshot.Y,
                    PauseRequested = agentSnapshot.PauseRequested || agentSnapshot.State == AgentFleetState.Paused,
                    StopRequested = agentSnapshot.StopRequested,
                    CompletedRunCount = Math.Max(0, agentSnapshot.CompletedRunCount),
                    FailedRunCount = Math.Max(0, agentSnapshot.FailedRunCount),
                    LastResult = agentSnapshot.LastResult ?? "",
                    Provider = agentSnapshot.Provider,
                    ModelId = agentSnapshot.ModelId ?? "",
                    ReasoningEffort = string.IsNullOrWhiteSpace(agentSnapshot.ReasoningEffort) ? null : AiReasoningEffort.Normalize(agentSnapshot.ReasoningEffort),
                    Budget = CloneBudgetSnapshot(agentSnapshot.Budget),
                    MindState = AgentMindState.FromSnapshot(agentSnapshot.MindState),
                    IsArchived = agentSnapshot.IsArchived,
                    ArchivedAtUtc = DateTime.TryParse(agentSnapshot.ArchivedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var archivedAt) ? archivedAt : null,
                    LastHeartbeatAtUtc = DateTime.TryParse(agentSnapshot.LastHeartbeatAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var heartbeat) ? heartbeat : null
                };
                // When the helper reports that the saved name should be regenerated, it is rebuilt
                // from the role and the final sequence, not the raw saved one.
                if (ShouldResetNameOnRoleChange(agentSnapshot.Name, agentSnapshot.Role, agent.Sequence))
                {
                    agent.Name = _roleCatalog.BuildDefaultName(agent.Role, agent.Sequence);
                }

                // Queued goals are rebuilt from this agent's unprocessed Instruction mailbox
                // entries in sequence order. The entry the agent is currently working on is
                // excluded so it is not queued a second time.
                var recoveredPendingGoals = _mailbox.Values
                    .Where(mailbox => mailbox.AgentId == agent.Id
                        && mailbox.Kind == AgentMailboxKind.Instruction
                        && mailbox.ProcessedAtUtc == null
                        && (!agent.CurrentMailboxId.HasValue || mailbox.Id != agent.CurrentMailboxId.Value))
                    .OrderBy(mailbox => mailbox.Sequence)
                    .ToList();

                // When the mailbox holds any such entries, they are used, and the snapshot's
                // PendingGoals list is ignored.
                if (recoveredPendingGoals.Count > 0)
                {
                    foreach (var mailbox in recoveredPendingGoals)
                    {
                        agent.PendingGoals.Enqueue(new QueuedGoalRecord
                        {
                            MailboxId = mailbox.Id,
                            Instruction = string.IsNullOrWhiteSpace(mailbox.Payload) ? mailbox.Summary : mailbox.Payload,
                            MissionId = mailbox.MissionId,
                            WorkItemId = mailbox.WorkItemId
                        });
                    }
                }
                else
                {
                    // Otherwise the goals are read from the parallel lists by index. For example,
                    // with three goals and one mission id, goals two and three get a null mission.
                    // A shorter list simply yields null for the missing positions.
                    var pendingMissionIds = agentSnapshot.PendingMissionIds ?? [];
                    var pendingWorkItemIds = agentSnapshot.PendingWorkItemIds ?? [];
                    for (var index = 0; index < agentSnapshot.PendingGoals.Count; index++)
                    {
                        var goal = agentSnapshot.PendingGoals[index];
                        // Blank goals are skipped, but the index still advances, so later goals
                        // stay aligned with their mission and work item ids.
                        if (string.IsNullOrWhiteSpace(goal))
                        {
                            continue;
                        }

                        var missionId = index < pendingMissionIds.Count ? pendingMissionIds[index] : null;
                        var workItemId = index < pendingWorkItemIds.Count ? pendingWorkItemIds[index] : null;
                        // A mailbox entry is created for each recovered goal, so every queued goal
                        // has a MailboxId just as in the branch above.
                        var mailbox = CreateMailboxLocked(agent.Id, goal, missionId, workItemId, AgentMailboxKind.Instruction, BuildMailboxSummary(goal));
                        agent.PendingGoals.Enqueue(new QueuedGoalRecord
                        {
                            MailboxId = mailbox.Id,
                            Instruction = goal,
                            MissionId = missionId,
                            WorkItemId = workItemId
                        });
                    }
                }

                // Timeline entries are copied one by one. A missing category defaults to "info"
                // and a missing message to "".
                foreach (var entry in agentSnapshot.Timeline)
                {
                    agent.Timeline.Add(new AgentFleetTimelineEntry
                    {
                        Timestamp = entry.Timestamp,
                        Category = entry.Category ?? "info",
                        Message = entry.Message ?? "",
                        MissionId = entry.MissionId,
                        WorkItemId = entry.WorkItemId,
                        ToolName = entry.ToolName
                    });
                }

                // The counter is raised to each agent's sequence, so numbers handed out later
                // exceed every restored agent.
                _agentSequence = Math.Max(_agentSequence, agent.Sequence);
                EnsureMindStateConsistencyLocked(agent);
                _agents[agent.Id] = agent;
            }

            foreach (var artifactSnapshot in snapshot.Artifacts ?? [])
            {
                StoreArtifactLocked(artifactSnapshot);
            }

            foreach (var evaluationSnapshot in snapshot.Evaluations ?? [])
            {
                StoreEvaluationLocked(evaluationSnapshot);
            }

            // Evaluations are applied only after every agent is stored, so each evaluation's agent
            // id can already be found in _agents. Ids listed in _evaluationOrder but absent from
            // _evaluations are skipped.
            foreach (var evaluationId in _evaluationOrder)
            {
                if (!_evaluations.TryGetValue(evaluationId, out var evaluation)) continue;
                ApplyAgentEvaluationLocked(evaluation.AgentId, evaluation.Id, evaluation.Score);
            }

            // All returns true for an empty collection, so a snapshot with no agents also gets
            // this message.
            if (_agents.Values.All(agent => agent.IsArchived))
            {
                _statusMessage = "워커가 없습니다. 상단 + 버튼으로 생성하세요.";
            }
        }

        foreach (var runtime in pendingDisposals)
        {
            // Each handle is disposed synchronously, with a blocking wait, and this runs outside
            // the lock.
            runtime.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        // Listeners are notified only after the lock is released and the old runtimes are gone.
        NotifyChanged();
    }

    /// <summary>
    /// Shuts the service down. Only the first call does any work; later calls return immediately.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The exchange sets the flag and returns its previous value atomically, so concurrent
        // callers cannot both get past this check.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        // The snapshot is taken before any runtime, queue or cancellation teardown, and it
        // includes archived agents.
        var finalSnapshot = _missionControl is not null ? GetSnapshot(includeArchived: true) : null;

        CancellationTokenSource? persistDebounceCts;
        // The debounce source is taken and cleared under _persistenceSync, so it is cancelled and
        // disposed exactly once here.
        lock (_persistenceSync)
        {
            persistDebounceCts = _persistDebounceCts;
            _persistDebounceCts = null;
        }
        persistDebounceCts?.Cancel();
        persistDebounceCts?.Dispose();

        // The pump is cancelled before it is awaited; otherwise the await below might not finish.
        _backgroundPumpCts.Cancel();

        List<ExecutionAgentRuntimeHandle> runtimes;
        lock (_lock)
        {
            runtimes = _runtimes.Values.ToList();
            _runtimes.Clear();
            _dispatchQueue.Clear();
            _dispatchSet.Clear();
        }

        // Cancellation is the expected way for the pump to end, so OperationCanceledException is
        // swallowed. Any other exception propagates out of DisposeAsync.
        if (_backgroundPumpTask is not null)
        {
            try
            {
                await _backgroundPumpTask;
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Runtimes are disposed only after the pump has stopped, one at a time.
        foreach (var runtime in runtimes)
        {
            await runtime.DisposeAsync();
        }

        // A failure while persisting is swallowed, so disposal still reaches the cleanup below.
        if (_missionControl is not null && finalSnapshot is not null)
        {
            try
            {
                await _missionControl.PersistFleetSnapshotAsync(finalSnapshot);
            }
            catch
            {
            }
        }

        // These are disposed last, after the pump that uses the cancellation source has completed.
        _backgroundPumpCts.Dispose();
        _schedulerGate.Dispose();
    }

    /// <summary>
    /// Returns Guid.Empty for an unknown or archived agent, and otherwise the agent's id.
    /// </summary>
    private Guid ResolveTargetAgentLocked(Guid targetAgentId)
    {
        if (!_agents.TryGetValue(targetAgentId, out var agent) || agent.IsArchived)
        {
            return Guid.Empty;
        }

        return agent.Id;
    }

    /// <summary>
    /// Considers only agents that are not archived, not running and have no active goal. They are
    /// ranked by exact role first, Specialist next, any other role last, then Idle before other
    /// states, then fewest pending goals, then lowest sequence. When no agent qualifies,
    /// FirstOrDefault yields Guid.Empty.
    /// </summary>
    private Guid ResolveTargetRoleLocked(AgentRole role)
    {
        return _agents.Values
            .Where(agent => !agent.IsArchived)
            .Where(agent => !IsAgentRunningLocked(agent.Id))
            .Where(agent => string.IsNullOrWhiteSpace(agent.ActiveGoal))
            .OrderBy(agent => agent.Role == role ? 0 : agent.Role == AgentRole.Specialist ? 1 : 2)
            .ThenBy(agent => agent.State == AgentFleetState.Idle ? 0 : 1)
            .ThenBy(agent => agent.PendingGoals.Count)
            .ThenBy(agent => agent.Sequence)
            .Select(agent => agent.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Uses ResolveTargetRoleLocked first. When that finds no one, an existing agent is repurposed
    /// to the requested role instead of creating a new one.
    /// </summary>
    private Guid ResolveOrStaffTargetRoleLocked(AgentRole role)
    {
        var existing = ResolveTargetRoleLocked(role);
        if (existing != Guid.Empty) return existing;

        // The donor filter is looser than the one above: the donor may be running or hold an
        // active goal, but it must have no queued goals.
        var donor = _agents.Values
            .Where(agent => !agent.IsArchived)
            .Where(agent => agent.PendingGoals.Count == 0)
            .OrderBy(agent => agent.Role == role ? 0 : agent.Role == AgentRole.Specialist ? 1 : 2)
            .ThenBy(agent => agent.State == AgentFleetState.Idle ? 0 : 1)
            .ThenBy(agent => agent.Sequence)
            .FirstOrDefault();
        // Guid.Empty is returned only when there is no non-archived agent with an empty queue.
        if (donor is null) return Guid.Empty;

        var previousRole = donor.Role;
        // The donor's role changes in place. Its name is regenerated only when the helper
        // approves, judged against the previous role. The change is then recorded in the timeline
        // and the status message, and mirrored.
        donor.Role = role;
        if (ShouldResetNameOnRoleChange(donor.Name, previousRole, donor.Sequence))
        {
            donor.Name = _roleCatalog.BuildDefaultName(role, donor.Sequence);
        }
        AddTimelineLocked(donor, "staff", _roleCatalog.GetDisplayName(role) + " 역할로 재사용됨.");
        _statusMessage = donor.Name + " 워커 재사용됨.";
        MirrorAgentToMissionControlLocked(donor);
        return donor.Id;
    }
}
