/*
 * Applies user directives to the agent fleet: submitting an instruction, and pausing, resuming,
 * stopping or archiving selected agents. Each method drops empty and duplicate ids and changes
 * agent records, work items, mailboxes and timeline entries while holding _lock. After releasing
 * the lock it notifies listeners, and most methods then trigger the scheduler. Submission takes
 * one of three paths: a standalone mission when no live agent is targeted, a delegated mission
 * when a single delegating agent's plan splits into several work items, or direct queueing to
 * every selected agent under one shared mission. Archiving collects runtime handles under the lock
 * and disposes them afterwards.
 */
namespace ZalvoTo.Shared.Services;

public sealed partial class AgentFleetService
{
    public async Task SubmitDirectInstructionAsync(
        IEnumerable<Guid> agentIds,
        string instruction,
        IReadOnlyList<CodeContextRef> contextRefs,
        AgentDirectInstructionQueueMode queueMode = AgentDirectInstructionQueueMode.Append,
        CancellationToken ct = default)
    {
        var trimmedInstruction = (instruction ?? string.Empty).Trim();
        var rawInstruction = (instruction ?? string.Empty).Trim();
        // A null, empty or whitespace-only instruction is ignored without changing status or
        // notifying.
        if (string.IsNullOrWhiteSpace(rawInstruction))
        {
            return;
        }

        var codeContexts = contextRefs ?? [];
        // The normalized text becomes the agent's goal and mind state, while the trimmed text is
        // what missions and work items are created with.
        var normalizedInstruction = NormalizeInstruction(rawInstruction, codeContexts);
        (Guid managerId, AgentRole role)? delegatedRunner = null;
        List<Guid> targetIds;
        lock (_lock)
        {
            // Unknown and archived ids are dropped, so a selection made entirely of archived
            // agents ends up on the no-target path below.
            targetIds = agentIds
                .Where(id => id != Guid.Empty)
                .Distinct()
                .Where(id => _agents.TryGetValue(id, out var item) && !item.IsArchived)
                .ToList();

            // A delegation candidate exists only when exactly one agent survives the filter and
            // its role's catalog entry allows delegation.
            if (targetIds.Count == 1 && _agents.TryGetValue(targetIds[0], out var selected) && _roleCatalog.Get(selected.Role).CanDelegate)
            {
                delegatedRunner = (selected.Id, selected.Role);
            }
        }

        // With no live target, the instruction becomes a Specialist mission with no assigned agent
        // and goes through SubmitMissionAsync instead of being queued here.
        if (targetIds.Count == 0)
        {
            var mission = new MissionRequest(
                trimmedInstruction,
                codeContexts,
                null,
                AgentRole.Specialist,
                DirectInstruction: true);
            await SubmitMissionAsync(mission, ct);
            return;
        }

        // This path is skipped when mission control is absent, and the selected manager is then
        // dispatched directly like any other agent.
        if (delegatedRunner is { } managerSelection
            && _missionControl is not null)
        {
            var managerMission = new MissionRequest(
                trimmedInstruction,
                codeContexts,
                managerSelection.managerId,
                managerSelection.role,
                DirectInstruction: true);
            // Only a plan with two or more work items goes to the manager as a mission; a one-item
            // plan falls through and the manager receives the instruction itself.
            if (_missionControl.BuildExecutionPlan(managerMission).WorkItems.Count > 1)
            {
                await SubmitMissionAsync(managerMission, ct);
                return;
            }
        }

        int dispatched = 0;
        lock (_lock)
        {
            // Each dispatch still updates one selected agent directly, but the queued work item is grouped
            // under a single direct mission so the UI can answer "which mission did this instruction create?"
            var minimalMission = targetIds.Count > 0
                ? CreateMissionLocked(
                    trimmedInstruction,
                    normalizedInstruction,
                    codeContexts,
                    AgentRole.Specialist,
                    targetIds.Count == 1 ? targetIds[0] : null,
                    routeToChiefExecutive: false,
                    createAgentIfNone: false,
                    skillIds: Array.Empty<string>())
                : null;
            // Each agent gets its own work item under the shared mission, and its role rather than
            // Specialist is recorded on that item.
            foreach (var agentId in targetIds)
            {
                var item = _agents[agentId];
                var workItem = CreateWorkItemLocked(
                    minimalMission,
                    trimmedInstruction,
                    normalizedInstruction,
                    codeContexts,
                    item.Role,
                    agentId,
                    null,
                    null);
                // The goal is queued before Goal and the mind-state fields are overwritten, and
                // AutoReplanCount restarts at zero for the new instruction.
                QueueGoalLocked(item, normalizedInstruction, minimalMission?.Id, workItem.Id, queueMode);
                item.Goal = normalizedInstruction;
                item.LastResult = "";
                item.StopRequested = false;
                item.PauseRequested = false;
                item.MindState.Mission = normalizedInstruction;
                item.MindState.AutoReplanCount = 0;
                item.MindState.CurrentIntent = normalizedInstruction;
                item.MindState.CurrentFocus = normalizedInstruction;
                // An agent that is already running keeps its current state, and the new goal waits
                // in its queue until the scheduler reaches it.
                if (!IsAgentRunningLocked(item.Id))
                {
                    SetAgentStateLocked(item, AgentFleetState.Queued, "목표가 큐에 추가됨", "목표 수신 · 실행 대기 중");
                }
                AddTimelineLocked(item, "goal", normalizedInstruction, minimalMission?.Id, workItem.Id);
                dispatched++;
            }

            // One dispatch gives the short message; for example, three targets give the counted
            // form with 3.
            _statusMessage = dispatched == 0
                ? "먼저 + 버튼으로 에이전트를 만들고 선택하세요."
                : dispatched == 1
                    ? "목표 수신됨. 실행 큐에 등록했습니다."
                    : $"{dispatched}개 에이전트 목표 수신됨. 실행 큐에 등록했습니다.";
        }

        NotifyChanged();

        // The scheduler is triggered after notifying, so agents marked Queued above can be picked
        // up.
        await TriggerSchedulerAsync(ct: ct);
    }

    /// <summary>
    /// Runs synchronously under the lock and returns a completed task; it neither awaits anything
    /// nor triggers the scheduler.
    /// </summary>
    public Task PauseAsync(IEnumerable<Guid> agentIds)
    {
        var changed = false;
        lock (_lock)
        {
            foreach (var agentId in agentIds
                         .Where(id => id != Guid.Empty)
                         .Distinct())
            {
                // Unknown ids are skipped, but archived agents are not filtered out here, unlike
                // in resume.
                if (!_agents.TryGetValue(agentId, out var item))
                {
                    continue;
                }

                // Clearing StopRequested keeps the two request flags from both being set at once.
                item.PauseRequested = true;
                item.StopRequested = false;
                ClearPendingApprovalLocked(item.Id, "Paused by user");
                SetAgentStateLocked(item, AgentFleetState.Paused, "일시중지 요청됨", "일시중지 요청 처리 중");
                // Only the current work item is marked Paused; pending goals stay queued so a
                // later resume can continue them.
                if (item.CurrentWorkItemId is { } currentWorkItemId)
                {
                    SetWorkItemStateLocked(currentWorkItemId, AgentFleetWorkItemState.Paused, item.Id, "Pause requested by user");
                }

                AddTimelineLocked(item, "pause", "사용자가 일시중지 요청", item.CurrentMissionId, item.CurrentWorkItemId);
                if (_runtimes.TryGetValue(agentId, out var runtime))
                {
                    runtime.Cancel("Paused by user");
                }

                // With several agents, the status message names the last one processed.
                _statusMessage = $"{item.Name} 일시중지 요청됨.";
                changed = true;
            }
        }

        if (changed)
        {
            NotifyChanged();
        }

        return Task.CompletedTask;
    }

    public async Task ResumeAsync(IEnumerable<Guid> agentIds, CancellationToken ct = default)
    {
        int resumed = 0;
        lock (_lock)
        {
            foreach (var agentId in agentIds
                         .Where(id => id != Guid.Empty)
                         .Distinct())
            {
                // Archived agents cannot be resumed.
                if (!_agents.TryGetValue(agentId, out var item) || item.IsArchived)
                {
                    continue;
                }

                item.PauseRequested = false;
                item.StopRequested = false;
                // An agent left with only its last Goal and nothing queued or active gets that
                // goal re-queued through a new Instruction mailbox, tied to its current mission
                // and work item.
                if (string.IsNullOrWhiteSpace(item.ActiveGoal)
                    && item.PendingGoals.Count == 0
                    && !string.IsNullOrWhiteSpace(item.Goal))
                {
                    var resumeMailbox = CreateMailboxLocked(
                        item.Id,
                        item.Goal,
                        item.CurrentMissionId,
                        item.CurrentWorkItemId,
                        AgentMailboxKind.Instruction,
                        BuildMailboxSummary(item.Goal));
                    item.PendingGoals.Enqueue(new QueuedGoalRecord
                    {
                        MailboxId = resumeMailbox.Id,
                        Instruction = item.Goal,
                        MissionId = item.CurrentMissionId,
                        WorkItemId = item.CurrentWorkItemId
                    });
                }

                // Agents with no work still have both flags cleared but keep their state and are
                // not counted.
                if (item.PendingGoals.Count > 0 || !string.IsNullOrWhiteSpace(item.ActiveGoal))
                {
                    // Retry backoff is reset so a resumed agent is not held back by earlier lease
                    // failures.
                    ResetLeaseRetryBackoffLocked(item);
                    SetAgentStateLocked(item, AgentFleetState.Queued, "실행 재개 대기", "재개 대기 중");
                    EnqueueAgentLocked(item.Id);
                    resumed++;
                }
            }

            // When nothing is resumed, the previous status message stays.
            if (resumed == 1)
            {
                _statusMessage = "실행 재개 요청됨.";
            }
            else if (resumed > 1)
            {
                _statusMessage = $"선택된 {resumed}개 에이전트 실행 재개 요청됨.";
            }
        }

        // With zero resumed, neither listeners nor the scheduler are notified, even though flags
        // may have been cleared.
        if (resumed <= 0)
        {
            return;
        }

        NotifyChanged();
        await TriggerSchedulerAsync(ct: ct);
    }

    public async Task StopAsync(IEnumerable<Guid> agentIds)
    {
        var changed = false;
        lock (_lock)
        {
            foreach (var agentId in agentIds
                         .Where(id => id != Guid.Empty)
                         .Distinct())
            {
                if (!_agents.TryGetValue(agentId, out var item))
                {
                    continue;
                }

                // Unlike pause, stop discards the agent's work: the active goal, the open mailbox,
                // and the current and pending work items are all closed as Stopped.
                item.StopRequested = true;
                item.PauseRequested = false;
                ResetLeaseRetryBackoffLocked(item);
                ClearPendingApprovalLocked(item.Id, "Stopped by user");
                item.ActiveGoal = null;
                if (item.CurrentMailboxId is { } currentMailboxId)
                {
                    CompleteMailboxLocked(currentMailboxId, "Stopped by user");
                }
                if (item.CurrentWorkItemId is { } currentWorkItemId)
                {
                    SetWorkItemStateLocked(currentWorkItemId, AgentFleetWorkItemState.Stopped, item.Id, "Stopped by user");
                }
                // Pending goals get their Stopped state before the queue is cleared; clearing
                // first would leave their work items in their old states.
                SetPendingGoalStatesLocked(item, AgentFleetWorkItemState.Stopped, "Stopped by user");
                item.CurrentMissionId = null;
                item.CurrentWorkItemId = null;
                item.CurrentMailboxId = null;
                item.PendingGoals.Clear();
                SetAgentStateLocked(item, AgentFleetState.Stopped, "중지됨", "중지됨");
                AddTimelineLocked(item, "stop", "사용자가 중지 요청");
                // Any live runtime is cancelled, but its handle stays registered, unlike in
                // archive.
                if (_runtimes.TryGetValue(agentId, out var runtime))
                {
                    runtime.Cancel("Stopped by user");
                }

                _statusMessage = $"{item.Name} 중지됨.";
                changed = true;
            }
        }

        if (changed)
        {
            NotifyChanged();
        }

        // The scheduler is triggered even when no agent matched.
        await TriggerSchedulerAsync();
    }

    /// <summary>
    /// Performs a soft delete: the record is kept and flagged as archived, and its work is closed
    /// the same way stop closes it, with the Archived state instead.
    /// </summary>
    public async Task ArchiveAsync(IEnumerable<Guid> agentIds)
    {
        var removedRuntimes = new List<ExecutionAgentRuntimeHandle>();
        var archivedCount = 0;
        lock (_lock)
        {
            foreach (var agentId in agentIds
                         .Where(id => id != Guid.Empty)
                         .Distinct())
            {
                if (!_agents.TryGetValue(agentId, out var item) || item.IsArchived)
                {
                    continue;
                }

                // The runtime handle is removed from the map and the agent is dropped from the
                // dispatch set, so the scheduler can no longer reach it.
                if (_runtimes.TryGetValue(agentId, out var runtime))
                {
                    removedRuntimes.Add(runtime);
                    _runtimes.Remove(agentId);
                }
                _dispatchSet.Remove(agentId);
                item.StopRequested = true;
                item.PauseRequested = false;
                ResetLeaseRetryBackoffLocked(item);
                ClearPendingApprovalLocked(item.Id, "Archived");
                item.ActiveGoal = null;
                if (item.CurrentMailboxId is { } archivedMailboxId)
                {
                    CompleteMailboxLocked(archivedMailboxId, "Archived");
                }
                if (item.CurrentWorkItemId is { } archivedWorkItemId)
                {
                    SetWorkItemStateLocked(archivedWorkItemId, AgentFleetWorkItemState.Archived, item.Id, "Archived");
                }
                SetPendingGoalStatesLocked(item, AgentFleetWorkItemState.Archived, "Archived");
                item.CurrentMissionId = null;
                item.CurrentWorkItemId = null;
                item.CurrentMailboxId = null;
                item.PendingGoals.Clear();
                // IsArchived makes submit and resume skip this agent from now on, and it no longer
                // counts toward the visible total below.
                item.IsArchived = true;
                item.ArchivedAtUtc = DateTime.UtcNow;
                SetAgentStateLocked(item, AgentFleetState.Stopped, "보관됨", "보관됨");
                AddTimelineLocked(item, "archive", "삭제 요청으로 보관 처리됨");
                archivedCount++;
            }

            // The message depends on every agent still visible, not just on this call, so it is
            // set even when nothing was archived.
            var visibleCount = _agents.Values.Count(item => !item.IsArchived);
            _statusMessage = visibleCount == 0
                ? "워커가 없습니다. 상단 + 버튼으로 생성하세요."
                : "워커를 보관(archive)했습니다.";
        }

        // Disposal is awaited after the lock is released, because C# does not allow await inside a
        // lock statement.
        foreach (var runtime in removedRuntimes)
        {
            await runtime.DisposeAsync();
        }

        if (archivedCount > 0)
        {
            NotifyChanged();
        }
    }
}
