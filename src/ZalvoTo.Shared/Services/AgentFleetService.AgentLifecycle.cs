/*
 * Manages each worker agent from creation to the end of a run. New agents get a spiral spawn
 * position and a sequence-based name, and their runtime is created lazily on first use.
 * StartAgentAsync takes the active or next queued goal and either defers it, pauses it or launches
 * a background run, while the runtime callbacks move the agent's state, timeline, work item and
 * mailbox as steps start, finish, need approval, complete or fail. Every change to _agents,
 * _runtimes and _statusMessage happens under _lock, and NotifyChanged is called only after the
 * lock is released.
 */
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Shared.Services;

public sealed partial class AgentFleetService : IAsyncDisposable
{
    /// <summary>
    /// Caller must hold _lock; the new record is filled and checked before it is added to _agents,
    /// so other locked code never sees a half-built agent.
    /// </summary>
    private Guid CreateAgentLocked(AgentRole role = AgentRole.Specialist)
    {
        var (xOffset, y) = GetDefaultSpawnPositionLocked(role);
        // Computed before the increment below, so the name and Sequence match: with _agentSequence
        // at 3, the name uses 4 and Sequence becomes 4.
        var sequence = _agentSequence + 1;
        var agent = new ManagedAgentRecord
        {
            Id = Guid.NewGuid(),
            Sequence = ++_agentSequence,
            Name = _roleCatalog.BuildDefaultName(role, sequence),
            Role = role,
            XOffset = xOffset,
            Y = y,
            LastMessage = "대기 중",
        };
        EnsureMindStateConsistencyLocked(agent);
        _agents[agent.Id] = agent;
        AddTimelineLocked(agent, "agent", $"{_roleCatalog.GetDisplayName(role)} 워커 생성됨 (Idle).");
        _statusMessage = $"{agent.Name} 워커 생성됨. 선택된 상태에서 하단 입력창으로 목표를 보내세요.";
        MirrorAgentToMissionControlLocked(agent);
        return agent.Id;
    }

    /// <summary>
    /// Places agents on a spiral by counting non-archived agents: the angle steps by
    /// GoldenAngleRadians per agent and the radius grows with the square root of the count. With 0
    /// active agents the radius is DefaultSpawnSpacing; with 4 it is DefaultSpawnSpacing * (1 + 2 *
    /// 0.9) = 2.8 times that, at angle 5 * GoldenAngleRadians.
    /// </summary>
    private (double XOffset, double Y) GetDefaultSpawnPositionLocked(AgentRole role)
    {
        var activeCount = _agents.Values.Count(agent => !agent.IsArchived);
        var angle = (activeCount + 1) * GoldenAngleRadians;
        var distance = DefaultSpawnSpacing * Math.Max(1d, 1d + Math.Sqrt(Math.Max(0, activeCount)) * 0.9d);
        return (Math.Cos(angle) * distance, Math.Sin(angle) * distance);
    }

    /// <summary>
    /// Returns the cached runtime or builds one under _lock, so concurrent callers get the same
    /// handle. The agent must already be in _agents, because the indexer lookup below expects it.
    /// </summary>
    private ExecutionAgentRuntimeHandle EnsureRuntime(Guid agentId)
    {
        lock (_lock)
        {
            if (_runtimes.TryGetValue(agentId, out var runtime))
                return runtime;

            var agentRecord = _agents[agentId];
            var toolWorkspacePath = BuildAgentToolWorkspacePath(agentRecord);
            // Step callbacks ignore the alias and are keyed by agentId; completion hands the alias
            // on as the AgentInstance whose final answer OnAgentCompleted reads.
            runtime = _runtimeFactory.Create(
                agentId,
                agentRecord.Role,
                toolWorkspacePath,
                (alias, step) => OnAgentStepStarted(agentId, step),
                (alias, step) => OnAgentStepCompleted(agentId, step),
                (alias, step) => OnAgentApprovalRequired(agentId, step),
                alias => OnAgentCompleted(agentId, alias),
                (alias, error) => OnAgentFailed(agentId, error));

            _runtimes[agentId] = runtime;
            return runtime;
        }
    }

    /// <summary>
    /// Runs synchronously and returns a finished Task; the actual run is the fire-and-forget task
    /// stored in runtime.RunningTask. Checks go in this order: a missing or archived agent gives
    /// Noop, a live run gives Deferred, a stop or pause flag gives Noop, and a blank goal gives
    /// Idle with Noop. Only then come the evidence, budget and lease gates.
    /// </summary>
    private Task<AgentActorStartResult> StartAgentAsync(Guid agentId, CancellationToken ct = default)
    {
        // Called before taking _lock, because EnsureRuntime takes the same lock itself.
        var runtime = EnsureRuntime(agentId);
        AgentDevelopmentWorkspace? developmentWorkspace = null;
        AgentRuntimeProfile? runtimeProfile = null;
        string? nodeMemoryPath = null;
        string? seededNodeMemoryJson = null;
        var startResult = AgentActorStartResult.Noop;

        lock (_lock)
        {
            if (!_agents.TryGetValue(agentId, out var agent) || agent.IsArchived)
                return Task.FromResult(AgentActorStartResult.Noop);

            if (runtime.RunningTask is not null && !runtime.RunningTask.IsCompleted)
            {
                _statusMessage = $"{agent.Name}는 이미 실행 중입니다.";
                return Task.FromResult(AgentActorStartResult.Deferred);
            }

            if (agent.StopRequested || agent.PauseRequested)
                return Task.FromResult(AgentActorStartResult.Noop);

            // A queued goal is promoted only when nothing is active, so an interrupted active goal
            // is resumed ahead of the queue.
            if (string.IsNullOrWhiteSpace(agent.ActiveGoal) && agent.PendingGoals.Count > 0)
            {
                var queuedGoal = TakeNextGoalLocked(agent);
                agent.ActiveGoal = queuedGoal.Instruction;
                agent.CurrentMissionId = queuedGoal.MissionId;
                agent.CurrentWorkItemId = queuedGoal.WorkItemId;
                agent.CurrentMailboxId = queuedGoal.MailboxId;
                agent.MindState.CurrentIntent = queuedGoal.Instruction;
                agent.MindState.CurrentFocus = queuedGoal.Instruction;
                if (queuedGoal.MailboxId.HasValue)
                    LeaseMailboxLocked(queuedGoal.MailboxId.Value, agent.Id);
            }

            var goal = agent.ActiveGoal;
            if (string.IsNullOrWhiteSpace(goal))
            {
                _statusMessage = $"{agent.Name} 목표가 비어 있습니다. 하단 입력창으로 목표를 보내세요.";
                // This early return, like the other early returns above, leaves without calling
                // NotifyChanged.
                SetAgentStateLocked(agent, AgentFleetState.Idle, "목표 대기 중", "목표를 기다리는 중");
                return Task.FromResult(AgentActorStartResult.Noop);
            }

            // Reviewer deferral: the current mailbox is closed first, and RequeueActiveGoalLocked
            // then copies the goal, mission and work item into a new Recovery mailbox. That is why
            // the fields are only nulled afterwards; clearing them earlier would requeue nothing.
            if (ShouldDeferReviewerForEvidenceLocked(agent, out var evidenceBlockReason))
            {
                if (agent.CurrentMailboxId.HasValue)
                    CompleteMailboxLocked(agent.CurrentMailboxId.Value, evidenceBlockReason);

                if (!string.IsNullOrWhiteSpace(agent.ActiveGoal))
                    RequeueActiveGoalLocked(agent);

                if (agent.CurrentWorkItemId.HasValue)
                    SetWorkItemStateLocked(agent.CurrentWorkItemId.Value, AgentFleetWorkItemState.Queued, agent.Id, evidenceBlockReason);
                else if (agent.CurrentMissionId.HasValue)
                    RefreshMissionStateLocked(agent.CurrentMissionId.Value);

                var reviewRetryDelay = ScheduleLeaseRetryLocked(agent);
                agent.ActiveGoal = null;
                agent.CurrentMissionId = null;
                agent.CurrentWorkItemId = null;
                agent.CurrentMailboxId = null;
                SetAgentStateLocked(agent, AgentFleetState.Queued, "review evidence 대기", "upstream 결과 대기 중");
                AddTimelineLocked(agent, "review-wait", $"{evidenceBlockReason} · {Math.Round(reviewRetryDelay.TotalMilliseconds)}ms 후 재시도");
                _statusMessage = $"{agent.Name} review evidence 대기 중";
                startResult = AgentActorStartResult.Deferred;
            }
            else if (ShouldPauseForBudgetLocked(agent, out var budgetPauseReason))
            {
                agent.PauseRequested = true;
                SetAgentStateLocked(agent, AgentFleetState.Paused, budgetPauseReason, "예산 한도로 일시중지됨");
                AddTimelineLocked(agent, "budget", budgetPauseReason, agent.CurrentMissionId, agent.CurrentWorkItemId);
                _statusMessage = $"{agent.Name} 예산 한도로 일시중지됨.";
                startResult = AgentActorStartResult.Noop;
            }
            else
            {
                agent.Goal = goal;
                // The profile is applied to the runner before the workspace is built from that
                // runner, and the memory path uses the runner's own CombinePath.
                runtimeProfile = BuildRuntimeProfileLocked(agent);
                runtime.Runner.ApplyRuntimeProfile(runtimeProfile);
                developmentWorkspace = BuildDevelopmentWorkspaceLocked(agent, runtime.Runner);
                nodeMemoryPath = developmentWorkspace is null
                    ? null
                    : runtime.Runner.CombinePath(developmentWorkspace.NotesRoot, NodeMemoryFileName);
                var runtimeGoal = BuildRoleScopedGoal(agent, goal, developmentWorkspace);
                // Never below 1. For a persistent research mission it is raised to the suggested
                // count and written back, so agent.MaxIterations can only grow here; 0 with a
                // suggestion of 30 becomes 30.
                var maxIterations = Math.Max(1, agent.MaxIterations);
                if (ResearchMissionHeuristics.IsPersistentResearchMission(
                    agent.MindState.Mission,
                    goal,
                    agent.MindState.CurrentFocus,
                    agent.MindState.CurrentIntent,
                    agent.MindState.LastReflectionSummary))
                {
                    var businessOpportunityMission = ResearchMissionHeuristics.IsBusinessOpportunityMission(
                        agent.MindState.Mission,
                        goal,
                        agent.MindState.CurrentFocus,
                        agent.MindState.CurrentIntent,
                        agent.MindState.LastReflectionSummary);
                    maxIterations = Math.Max(maxIterations, ResearchMissionHeuristics.GetSuggestedMaxIterations(businessOpportunityMission));
                    agent.MaxIterations = maxIterations;
                }
                // Updated before serializing, so the seeded node memory JSON reflects the mind
                // state for this goal.
                UpdateMindForActiveGoalLocked(agent, goal);
                seededNodeMemoryJson = developmentWorkspace is null
                    ? null
                    : SerializeWorkspaceNodeMemory(agent.MindState);
                // Flags and the iteration count are reset before the lease attempt, so they stay
                // cleared even when the run is deferred below.
                agent.PauseRequested = false;
                agent.StopRequested = false;
                agent.CurrentIteration = 0;
                // Lease conflict: after a handoff the retry delay is zero and the agent goes Idle
                // without requeueing. Without a handoff the goal goes back into the queue, a
                // backoff retry is scheduled and the agent is Queued. Either way the mailbox is
                // closed and the active fields are emptied.
                if (agent.CurrentWorkItemId.HasValue
                    && !TryAcquireWorkItemLeaseLocked(agent.CurrentWorkItemId.Value, agent.Id))
                {
                    AddTimelineLocked(agent, "lease", "다른 에이전트가 work item을 점유 중입니다.", agent.CurrentMissionId, agent.CurrentWorkItemId);
                    var handedOff = TryHandoffLeasedWorkItemLocked(agent, out var handoffAgent);
                    if (agent.CurrentMailboxId.HasValue)
                        CompleteMailboxLocked(agent.CurrentMailboxId.Value, handedOff && handoffAgent is not null ? $"Handed off to {handoffAgent.Name}" : "Waiting for work item lease");

                    if (!handedOff && !string.IsNullOrWhiteSpace(agent.ActiveGoal))
                        RequeueActiveGoalLocked(agent);

                    var retryDelay = handedOff
                        ? TimeSpan.Zero
                        : ScheduleLeaseRetryLocked(agent);
                    agent.ActiveGoal = null;
                    agent.CurrentMissionId = null;
                    agent.CurrentWorkItemId = null;
                    agent.CurrentMailboxId = null;
                    SetAgentStateLocked(
                        agent,
                        handedOff ? AgentFleetState.Idle : AgentFleetState.Queued,
                        handedOff ? "handoff 완료" : "lease 대기",
                        handedOff ? "다른 에이전트로 인계됨" : "다른 작업 완료 대기 중");
                    if (!handedOff)
                        AddTimelineLocked(agent, "lease", $"재시도 예약 · {Math.Round(retryDelay.TotalMilliseconds)}ms 후");
                    startResult = AgentActorStartResult.Deferred;
                }
                else
                {
                    // A successful lease clears any backoff built up by earlier lease or evidence
                    // waits.
                    ResetLeaseRetryBackoffLocked(agent);
                    SetAgentStateLocked(agent, AgentFleetState.Planning, "실행 시작", "다음 행동 결정 중");
                    if (agent.CurrentWorkItemId.HasValue)
                        SetWorkItemStateLocked(agent.CurrentWorkItemId.Value, AgentFleetWorkItemState.Running, agent.Id);
                    else if (agent.CurrentMissionId.HasValue)
                        RefreshMissionStateLocked(agent.CurrentMissionId.Value);
                    TouchAgentHeartbeatLocked(agent);
                    // Emptied so that the first step of this run is compared against an empty
                    // previous phase key in OnAgentStepCompleted.
                    agent.LastExplorationPhaseKey = string.Empty;
                    AddTimelineLocked(agent, "run", $"실행 시작: {TruncateForUi(goal, 120)}", agent.CurrentMissionId, agent.CurrentWorkItemId);
                    _statusMessage = $"{agent.Name} 실행 시작 (동시 슬롯 8).";
                    // The run token comes from BeginRun. Task.Run gets CancellationToken.None so
                    // the delegate always starts and handles cancellation itself. The closure uses
                    // the goal, workspace, memory and iteration values captured under the lock,
                    // not the live record.
                    var runCt = runtime.BeginRun();
                    runtime.RunningTask = Task.Run(async () =>
                    {
                        // Environment.CurrentDirectory is process-wide, so a run that changes it
                        // holds WorkingDirectoryGate until the finally block has restored the value
                        // captured here; overlapping runs take turns instead of moving each
                        // other's directory.
                        string? previousWorkingDirectory = null;
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(developmentWorkspace?.DevelopmentRoot))
                            {
                                await runtime.Runner.EnsureDirectoriesAsync(developmentWorkspace.GetAllDirectories(), runCt);
                                // The root is a bridge path; it is a folder of this process only
                                // where the bridge works on this machine's own file system.
                                if (Directory.Exists(developmentWorkspace.DevelopmentRoot))
                                {
                                    // previousWorkingDirectory is set only after the gate is
                                    // acquired, so the finally block releases the gate exactly
                                    // when it was taken; a wait cancelled here leaves it null and
                                    // releases nothing.
                                    await WorkingDirectoryGate.WaitAsync(runCt);
                                    previousWorkingDirectory = Environment.CurrentDirectory;
                                    Environment.CurrentDirectory = developmentWorkspace.DevelopmentRoot!;
                                }
                            }

                            if (!string.IsNullOrWhiteSpace(seededNodeMemoryJson)
                                && !string.IsNullOrWhiteSpace(nodeMemoryPath))
                            {
                                // Written before the runner starts, so the run begins with the
                                // seeded node memory.
                                await runtime.Runner.WriteWorkspaceFileAsync(nodeMemoryPath!, seededNodeMemoryJson!, runCt);
                            }

                            await runtime.Runner.StartAgentAsync(runtimeGoal, null, maxIterations);

                            // The runner call can return normally after a stop, so the token is
                            // checked again to record Stopped instead of leaving the last step
                            // state.
                            if (runCt.IsCancellationRequested)
                            {
                                lock (_lock)
                                {
                                    if (_agents.TryGetValue(agentId, out var stopped))
                                    {
                                        ClearPendingApprovalLocked(agentId, "Stopped");
                                        SetAgentStateLocked(stopped, AgentFleetState.Stopped, "중지됨", "Stopped");
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            lock (_lock)
                            {
                                if (_agents.TryGetValue(agentId, out var canceled))
                                {
                                    ClearPendingApprovalLocked(agentId, "Stopped");
                                    // A budget cancel is recognised when pause is set, stop is
                                    // not, and LastError starts with the budget prefix; that error
                                    // becomes the Paused reason. Any other cancel is recorded as
                                    // Stopped.
                                    var pausedByBudget = canceled.PauseRequested
                                        && !canceled.StopRequested
                                        && !string.IsNullOrWhiteSpace(canceled.LastError)
                                        && canceled.LastError.StartsWith("예산 초과", StringComparison.OrdinalIgnoreCase);
                                    SetAgentStateLocked(
                                        canceled,
                                        pausedByBudget ? AgentFleetState.Paused : AgentFleetState.Stopped,
                                        pausedByBudget ? canceled.LastError! : "중지됨",
                                        pausedByBudget ? "일시중지됨" : "중지됨");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Other exceptions take the same path as the runtime's failure
                            // callback, including its stop/pause precedence.
                            OnAgentFailed(agentId, ex.Message);
                        }
                        finally
                        {
                            if (previousWorkingDirectory is not null)
                            {
                                Environment.CurrentDirectory = previousWorkingDirectory;
                                WorkingDirectoryGate.Release();
                            }
                            // A finished or failed run is over: its goal and mailbox are closed, so
                            // the actor loop moves to the next pending goal instead of rerunning it.
                            lock (_lock)
                            {
                                if (_agents.TryGetValue(agentId, out var ended)
                                    && ended.State is AgentFleetState.Completed or AgentFleetState.Failed)
                                {
                                    if (ended.CurrentMailboxId.HasValue)
                                        CompleteMailboxLocked(ended.CurrentMailboxId.Value, ended.State == AgentFleetState.Completed ? ended.LastResult : ended.LastError);
                                    ended.ActiveGoal = null;
                                    ended.CurrentMissionId = null;
                                    ended.CurrentWorkItemId = null;
                                    ended.CurrentMailboxId = null;
                                }
                            }
                        }
                    }, CancellationToken.None);

                    startResult = AgentActorStartResult.Started;
                }
            }
        }

        // Reached from the deferral, budget and start branches alike, outside the lock.
        NotifyChanged();
        return Task.FromResult(startResult);
    }

    /// <summary>
    /// These wrappers forward to RuntimeCoordinator and MailboxHydration. The Locked ones are meant
    /// to be called while _lock is held, like the other Locked methods here.
    /// </summary>
    private Task TriggerSchedulerAsync(bool forceHydrate = false, CancellationToken ct = default)
        => RuntimeCoordinator.TriggerSchedulerAsync(forceHydrate, ct);

    private void ScheduleAgentActor(Guid agentId, CancellationToken ct = default)
        => RuntimeCoordinator.ScheduleAgentActor(agentId, ct);

    private Task RunAgentActorLoopAsync(Guid agentId, CancellationToken ct = default)
        => RuntimeCoordinator.RunAgentActorLoopAsync(agentId, ct);

    private bool ApplyHydratedMailboxLocked(IReadOnlyList<AgentFleetMailboxSnapshot> availableMailbox)
        => MailboxHydration.ApplyHydratedMailboxLocked(availableMailbox);

    private Task RunBackgroundPumpAsync(CancellationToken ct)
        => RuntimeCoordinator.RunBackgroundPumpAsync(ct);

    private int GetRunningCountLocked()
        => RuntimeCoordinator.GetRunningCountLocked();

    private void EnqueueAgentLocked(Guid agentId)
        => RuntimeCoordinator.EnqueueAgentLocked(agentId);

    private bool TryDequeueAgentLocked(out Guid agentId)
        => RuntimeCoordinator.TryDequeueAgentLocked(out agentId);

    /// <summary>
    /// An agent counts as running only while its runtime's task exists and has not completed; a
    /// finished or faulted task means not running.
    /// </summary>
    private bool IsAgentRunningLocked(Guid agentId)
        => _runtimes.TryGetValue(agentId, out var runtime) && runtime.RunningTask is not null && !runtime.RunningTask.IsCompleted;

    /// <summary>
    /// A step with an executable tool maps to RunningTool, any other step to Acting.
    /// CurrentIteration takes the step number clamped at 0, so a step numbered -1 gives 0.
    /// </summary>
    private void OnAgentStepStarted(Guid agentId, AgentStep step)
    {
        lock (_lock)
        {
            if (!_agents.TryGetValue(agentId, out var agent) || agent.IsArchived)
                return;

            SyncRuntimeAiConfigLocked(agentId, agent);
            var isToolStep = step.HasExecutableTool;
            var explorationPhase = BuildExplorationPhaseLocked(agentId, agent, step, finalized: false);
            var activityLine = FirstNonEmpty(explorationPhase.Title, BuildStepStartedActivityLine(step));
            var timelineMessage = BuildStepStartedTimelineMessage(step, explorationPhase);
            SetAgentStateLocked(agent, isToolStep ? AgentFleetState.RunningTool : AgentFleetState.Acting, "작업 진행 중", activityLine);
            agent.CurrentIteration = Math.Max(0, step.StepNumber);
            agent.LastMessage = FirstNonEmpty(explorationPhase.Summary, activityLine);
            AddExplorationPhaseTimelineLocked(agent, explorationPhase);
            AddTimelineLocked(agent, "step", timelineMessage, toolName: step.HasExecutableTool ? step.ToolName : null);
            _statusMessage = $"{agent.Name} 추론 중 (step {agent.CurrentIteration}).";
        }
        NotifyChanged();
    }

    /// <summary>
    /// CurrentIteration only moves forward here: after step 5, a completion for step 3 leaves it at
    /// 5.
    /// </summary>
    private void OnAgentStepCompleted(Guid agentId, AgentStep step)
    {
        lock (_lock)
        {
            if (!_agents.TryGetValue(agentId, out var agent) || agent.IsArchived)
                return;

            SyncRuntimeAiConfigLocked(agentId, agent);
            // Captured before this step's phase is built, so the digest compares against the key
            // as it stood beforehand.
            var previousPhaseKey = agent.LastExplorationPhaseKey;
            var explorationPhase = BuildExplorationPhaseLocked(agentId, agent, step, finalized: true);
            var activityLine = FirstNonEmpty(explorationPhase.Title, BuildStepCompletedActivityLine(step));
            var timelineMessage = BuildStepCompletedTimelineMessage(step, explorationPhase);
            SetAgentStateLocked(agent, AgentFleetState.Running, "작업 진행 중", activityLine);
            agent.CurrentIteration = Math.Max(agent.CurrentIteration, step.StepNumber);
            agent.LastMessage = FirstNonEmpty(explorationPhase.Summary, activityLine);
            AddExplorationPhaseTimelineLocked(agent, explorationPhase);
            if (IsFinalAnswerStep(step))
                agent.LastResult = NormalizeMultiLine(step.Observation, 4000);
            AddTimelineLocked(agent, "observe", timelineMessage, toolName: step.HasExecutableTool ? step.ToolName : null);

            // The digest gets a Clone() of the mind state and up to 4 relevant canvas notes; a
            // note is published only when the digest asks for it.
            var progressDigest = StepDigestService.BuildStepProgressReport(
                new AgentStepDigestInput
                {
                    MindState = agent.MindState.Clone(),
                    Phase = explorationPhase,
                    PreviousPhaseKey = previousPhaseKey,
                    Step = step,
                    CanvasNotes = GetRelevantCanvasMemoryLocked(agent, 4),
                });
            if (progressDigest.ShouldPublish)
            {
                PublishMindNoteLocked(
                    agent,
                    "progress_report",
                    progressDigest.Title,
                    progressDigest.Content,
                    progressDigest.Metadata);
            }
        }
        NotifyChanged();
    }

    private void OnAgentApprovalRequired(Guid agentId, AgentStep step)
    {
        lock (_lock)
        {
            if (!_agents.TryGetValue(agentId, out var agent) || agent.IsArchived)
                return;

            SyncRuntimeAiConfigLocked(agentId, agent);
            // Creates or updates the agent's pending approval; its mission, work item and tool
            // name tag the timeline entry.
            var approvalRequest = UpsertPendingApprovalLocked(agent, step);
            SetAgentStateLocked(agent, AgentFleetState.WaitingTool, "승인 큐 대기 중", "도구 승인 대기 중");
            AddTimelineLocked(
                agent,
                "approve",
                $"{approvalRequest.ActionDisplayName} 승인 요청이 큐에 등록됨",
                approvalRequest.MissionId,
                approvalRequest.WorkItemId,
                approvalRequest.ToolName);
            _statusMessage = $"{agent.Name} 승인 대기 중: {approvalRequest.ActionDisplayName}";
        }

        NotifyChanged();
    }

    /// <summary>
    /// A completion that arrives after a stop or pause request changes no state, though the status
    /// message still reports completion. Otherwise the extracted final answer replaces LastResult
    /// only when it is not blank, and the work item is completed with that result. The run's
    /// finally block then closes the mailbox.
    /// </summary>
    private void OnAgentCompleted(Guid agentId, AgentInstance agentInstance)
    {
        lock (_lock)
        {
            if (!_agents.TryGetValue(agentId, out var agent) || agent.IsArchived)
                return;

            if (!agent.StopRequested && !agent.PauseRequested)
            {
                ClearPendingApprovalLocked(agentId, "Completed");
                SetAgentStateLocked(agent, AgentFleetState.Completed, "완료", "목표 완료 · 결과 정리됨");
                agent.LastMessage = "완료";
                var finalAnswer = ExtractFinalAnswerFromAgent(agentInstance);
                if (!string.IsNullOrWhiteSpace(finalAnswer))
                    agent.LastResult = finalAnswer;
                if (agent.CurrentWorkItemId.HasValue)
                    SetWorkItemStateLocked(
                        agent.CurrentWorkItemId.Value,
                        AgentFleetWorkItemState.Completed,
                        agent.Id,
                        agent.LastResult);
                AddTimelineLocked(agent, "complete", "에이전트 완료 이벤트 수신", agent.CurrentMissionId, agent.CurrentWorkItemId);
            }

            _statusMessage = $"{agent.Name} 완료.";
        }
        NotifyChanged();
    }

    /// <summary>
    /// Precedence is stop, then pause, then real failure. Only a real failure marks the work item
    /// Failed, with the error cut to one line of at most 64 by NormalizeSingleLine; a blank error
    /// gets the fixed failure text.
    /// </summary>
    private void OnAgentFailed(Guid agentId, string error)
    {
        lock (_lock)
        {
            if (!_agents.TryGetValue(agentId, out var agent) || agent.IsArchived)
                return;

            if (agent.StopRequested)
            {
                ClearPendingApprovalLocked(agentId, "Stopped");
                SetAgentStateLocked(agent, AgentFleetState.Stopped, "중지됨", "중지됨");
            }
            else if (agent.PauseRequested)
            {
                ClearPendingApprovalLocked(agentId, "Paused");
                SetAgentStateLocked(agent, AgentFleetState.Paused, "일시중지됨", "일시중지됨");
            }
            else
            {
                var shortError = string.IsNullOrWhiteSpace(error)
                    ? "실행 실패"
                    : NormalizeSingleLine(error, 64);
                ClearPendingApprovalLocked(agentId, shortError);
                SetAgentStateLocked(agent, AgentFleetState.Failed, shortError, $"오류: {shortError}");
                if (agent.CurrentWorkItemId.HasValue)
                    SetWorkItemStateLocked(
                        agent.CurrentWorkItemId.Value,
                        AgentFleetWorkItemState.Failed,
                        agent.Id,
                        shortError);
                AddTimelineLocked(agent, "error", $"오류: {shortError}", agent.CurrentMissionId, agent.CurrentWorkItemId);
            }

            _statusMessage = $"{agent.Name}: {GetStateText(agent.State)}";
        }
        NotifyChanged();
    }

    /// <summary>
    /// Both factories forward unchanged to MissionRegistry.
    /// </summary>
    private MissionRecord CreateMissionLocked(
        string objective,
        string normalizedInstruction,
        IReadOnlyList<CodeContextRef> contextRefs,
        AgentRole targetRole,
        Guid? targetAgentId,
        bool routeToChiefExecutive,
        bool createAgentIfNone,
        IReadOnlyList<string> skillIds)
        => MissionRegistry.CreateMission(
            objective,
            normalizedInstruction,
            contextRefs,
            targetRole,
            targetAgentId,
            routeToChiefExecutive,
            createAgentIfNone,
            skillIds);

    private WorkItemRecord CreateWorkItemLocked(
        MissionRecord mission,
        string objective,
        string normalizedInstruction,
        IReadOnlyList<CodeContextRef> contextRefs,
        AgentRole roleHint,
        Guid? assignedAgentId,
        Guid? parentWorkItemId = null,
        string? explicitTitle = null)
        => MissionRegistry.CreateWorkItem(
            mission,
            objective,
            normalizedInstruction,
            contextRefs,
            roleHint,
            assignedAgentId,
            parentWorkItemId,
            explicitTitle);

    /// <summary>
    /// The Instruction mailbox is created first so the queued goal carries its id. ReplacePending
    /// marks the existing pending goals Stopped and clears them before the new goal is added at the
    /// back. agent.Goal shows the newest instruction even when other goals run before it.
    /// EnqueueAgentLocked then asks the coordinator to schedule the agent.
    /// </summary>
    private void QueueGoalLocked(
        ManagedAgentRecord agent,
        string normalizedInstruction,
        Guid? missionId,
        Guid? workItemId,
        AgentDirectInstructionQueueMode queueMode = AgentDirectInstructionQueueMode.Append)
    {
        var mailbox = CreateMailboxLocked(
            agent.Id,
            normalizedInstruction,
            missionId,
            workItemId,
            AgentMailboxKind.Instruction,
            summary: BuildMailboxSummary(normalizedInstruction));

        var queuedGoal = new QueuedGoalRecord
        {
            MailboxId = mailbox.Id,
            Instruction = normalizedInstruction,
            MissionId = missionId,
            WorkItemId = workItemId,
        };

        if (queueMode == AgentDirectInstructionQueueMode.ReplacePending && agent.PendingGoals.Count > 0)
        {
            SetPendingGoalStatesLocked(
                agent,
                AgentFleetWorkItemState.Stopped,
                "Replaced by newer direct instruction");
            agent.PendingGoals.Clear();
        }

        EnqueuePendingGoalLocked(agent, queuedGoal, queueMode);

        agent.Goal = normalizedInstruction;
        UpdateMindForQueuedGoalLocked(agent, normalizedInstruction);
        ResetLeaseRetryBackoffLocked(agent);
        if (workItemId.HasValue)
        {
            SetWorkItemStateLocked(
                workItemId.Value,
                AgentFleetWorkItemState.Queued,
                agent.Id);
        }
        else if (missionId.HasValue)
        {
            RefreshMissionStateLocked(missionId.Value);
        }

        EnqueueAgentLocked(agent.Id);
        MirrorAgentToMissionControlLocked(agent);
    }

    /// <summary>
    /// Puts the active goal back at the end of the queue under a new Recovery mailbox, behind any
    /// goals already pending. It leaves ActiveGoal and the current ids set; callers clear them
    /// after this returns.
    /// </summary>
    private void RequeueActiveGoalLocked(ManagedAgentRecord agent)
    {
        if (string.IsNullOrWhiteSpace(agent.ActiveGoal))
            return;

        var mailbox = CreateMailboxLocked(
            agent.Id,
            agent.ActiveGoal,
            agent.CurrentMissionId,
            agent.CurrentWorkItemId,
            AgentMailboxKind.Recovery,
            summary: BuildMailboxSummary(agent.ActiveGoal));
        EnqueuePendingGoalLocked(
            agent,
            new QueuedGoalRecord
            {
                MailboxId = mailbox.Id,
                Instruction = agent.ActiveGoal,
                MissionId = agent.CurrentMissionId,
                WorkItemId = agent.CurrentWorkItemId,
            },
            AgentDirectInstructionQueueMode.Append);
        UpdateMindForQueuedGoalLocked(agent, agent.ActiveGoal);
        if (agent.CurrentWorkItemId.HasValue)
        {
            SetWorkItemStateLocked(
                agent.CurrentWorkItemId.Value,
                AgentFleetWorkItemState.Queued,
                agent.Id);
        }
        MirrorAgentToMissionControlLocked(agent);
    }

    /// <summary>
    /// Only Next changes the order: the queue is rebuilt with the new goal first, so [A, B] plus C
    /// becomes [C, A, B]. Append and ReplacePending both add at the back.
    /// </summary>
    private static void EnqueuePendingGoalLocked(
        ManagedAgentRecord agent,
        QueuedGoalRecord queuedGoal,
        AgentDirectInstructionQueueMode queueMode)
    {
        if (queueMode == AgentDirectInstructionQueueMode.Next)
        {
            var existingGoals = agent.PendingGoals.ToList();
            agent.PendingGoals.Clear();
            agent.PendingGoals.Enqueue(queuedGoal);
            foreach (var goal in existingGoals)
                agent.PendingGoals.Enqueue(goal);
            return;
        }

        agent.PendingGoals.Enqueue(queuedGoal);
    }
}
