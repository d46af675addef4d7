/*
 * Runs one agent goal to its end and folds the outcome back into the fleet's shared records.
 * RunAgentAsync prepares workspace directories and seeded node memory, runs the agent, reads back
 * workspace memory and prices the run. Then, under the service lock, it updates the agent, work
 * item, mailbox and timeline for one of three outcomes: stop, pause, or finish (success or
 * failure). A thrown exception takes the same three-way path, with the exception message as the
 * failure text. The finally block writes node memory back, clears the runtime handle, notifies
 * listeners and triggers the scheduler. ReviewSiblingScope holds a review work item, its mission
 * and a set of sibling ids, with lookups and filters over the service's artifact and evaluation
 * records.
 */
using System.Text.Json;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using ZalvoTo.Kernel;
using ZalvoTo.Kernel.Services;
using ZalvoTo.Shared;
using ZalvoTo.Shared.System;

namespace ZalvoTo.Shared.Services
{
    public sealed partial class AgentFleetService : IAsyncDisposable
    {
        private sealed partial class AgentRunScope
        {
            internal async Task RunAgentAsync()
            {
                // Declared outside the try so the catch block can reuse a memory read that already
                // succeeded instead of reading the workspace again.
                NodeMemoryState? workspaceMemory = null;
                // Starts as the seed, so the finally block writes the seed back if no record
                // update replaces it, for example when the agent record has been removed.
                string? nodeMemoryJsonToWrite = seededNodeMemoryJson;

                try
                {
                    try
                    {
                        if (developmentWorkspace != null)
                        {
                            // Directories are created before the agent starts; a cancellation
                            // through runCt here throws into the catch block like any other
                            // failure.
                            await runtime.Runner.EnsureDirectoriesAsync(developmentWorkspace.GetAllDirectories(), runCt);
                        }

                        if (!string.IsNullOrWhiteSpace(nodeMemoryPath) && !string.IsNullOrWhiteSpace(seededNodeMemoryJson))
                        {
                            // The seed is written only when both the path and the JSON are
                            // non-blank, and before StartAgentAsync, so it is in place before the
                            // agent runs.
                            await runtime.Runner.WriteWorkspaceFileAsync(nodeMemoryPath, seededNodeMemoryJson, runCt);
                        }

                        // The returned agent's State, LastError, token count and iteration count
                        // are read below as the final outcome of this run.
                        var agent = await runtime.Runner.StartAgentAsync(runtimeGoal, null, maxIterations);
                        // Read after the run so memory the agent wrote during it can be merged; a
                        // null result skips the merge further down.
                        workspaceMemory = await service.TryReadWorkspaceNodeMemoryAsync(runtime.Runner, nodeMemoryPath, runCt);
                        // Priced with CancellationToken.None so the charge is still computed after
                        // runCt is cancelled, and done before the lock because C# does not allow
                        // await inside a lock block.
                        var charge = await service.BuildRunBudgetChargeAsync(runtime.Runner.LastAiConfig, agent.TotalTokensUsed, agent.CurrentIteration, CancellationToken.None);

                        lock (service._lock)
                        {
                            // The record may have been removed while the agent ran. Returning from
                            // inside the try still runs the finally block, which writes the seeded
                            // JSON and clears the runtime handle.
                            if (!service._agents.TryGetValue(agentId, out var record))
                            {
                                return;
                            }

                            UpdateAgentAiConfigLocked(record, runtime.Runner.LastAiConfig);
                            // Config and charge are applied before ShouldPauseForBudgetLocked so
                            // the budget check sees this run's spending.
                            service.ApplyRunBudgetAccountingLocked(record, charge);
                            if (workspaceMemory != null)
                            {
                                service.MergeWorkspaceNodeMemory(record.MindState, workspaceMemory);
                                service.EnsureMindStateConsistencyLocked(record);
                            }

                            // Computed for every outcome but only acted on in the finish branch;
                            // stop and pause ignore it.
                            var shouldPause = service.ShouldPauseForBudgetLocked(record, out var budgetReason);
                            // Stop wins over pause, and both win over the agent's own outcome: a
                            // run that completed but was stopped records no result and does not
                            // raise CompletedRunCount.
                            if (record.StopRequested)
                            {
                                service.SetAgentStateLocked(record, AgentFleetState.Stopped, "중지됨", "중지됨");
                                if (record.CurrentWorkItemId.HasValue)
                                {
                                    service.SetWorkItemStateLocked(record.CurrentWorkItemId.Value, AgentFleetWorkItemState.Stopped, record.Id, "Stopped by user");
                                }

                                if (record.CurrentMailboxId.HasValue)
                                {
                                    service.CompleteMailboxLocked(record.CurrentMailboxId.Value, "Stopped by user");
                                }

                                record.ActiveGoal = null;
                                record.CurrentMissionId = null;
                                record.CurrentWorkItemId = null;
                                record.CurrentMailboxId = null;
                                // Pending goals are dropped only on stop, so a stopped agent is
                                // never re-enqueued here.
                                record.PendingGoals.Clear();
                            }
                            else if (record.PauseRequested)
                            {
                                service.SetAgentStateLocked(record, AgentFleetState.Paused, "일시중지됨", "일시중지됨");
                                if (record.CurrentWorkItemId.HasValue)
                                {
                                    service.SetWorkItemStateLocked(record.CurrentWorkItemId.Value, AgentFleetWorkItemState.Paused, record.Id, "Paused by user");
                                }

                                if (record.CurrentMailboxId.HasValue)
                                {
                                    service.CompleteMailboxLocked(record.CurrentMailboxId.Value, "Paused and requeued");
                                }

                                if (!string.IsNullOrWhiteSpace(record.ActiveGoal))
                                {
                                    // Must run before ActiveGoal is cleared on the next line,
                                    // since the goal to requeue is taken from the record.
                                    service.RequeueActiveGoalLocked(record);
                                }

                                record.ActiveGoal = null;
                                // The timeline entry is written before the mission and work item
                                // ids are cleared, so it still carries them.
                                service.AddTimelineLocked(record, "pause", "실행이 일시중지되어 큐로 되돌렸습니다.", record.CurrentMissionId, record.CurrentWorkItemId, null);
                                record.CurrentMissionId = null;
                                record.CurrentWorkItemId = null;
                                record.CurrentMailboxId = null;
                            }
                            else
                            {
                                // Only AgentState.Completed counts as success; every other final
                                // state is handled as a failure.
                                var succeeded = agent.State == AgentState.Completed;
                                service.SetAgentStateLocked(
                                    record,
                                    succeeded ? AgentFleetState.Completed : AgentFleetState.Failed,
                                    succeeded ? "실행 완료" : "실행 실패",
                                    succeeded ? "목표 완료 · 결과 정리됨" : "오류: " + NormalizeSingleLine(agent.LastError, 64));
                                // Unlike the state detail above, which always prefixes the error,
                                // LastMessage falls back to a fixed failure text when LastError is
                                // blank.
                                record.LastMessage = succeeded
                                    ? "실행 완료"
                                    : string.IsNullOrWhiteSpace(agent.LastError) ? "실행 실패" : NormalizeSingleLine(agent.LastError, 64);

                                if (succeeded)
                                {
                                    // Extracted first because both the mailbox completion and the
                                    // work item update below receive this result.
                                    record.LastResult = ExtractFinalAnswerFromAgent(agent);
                                    record.CompletedRunCount++;
                                    if (record.CurrentMailboxId.HasValue)
                                    {
                                        service.CompleteMailboxLocked(record.CurrentMailboxId.Value, record.LastResult);
                                    }

                                    if (record.CurrentWorkItemId.HasValue)
                                    {
                                        service.SetWorkItemStateLocked(record.CurrentWorkItemId.Value, AgentFleetWorkItemState.Completed, record.Id, record.LastResult);
                                    }

                                    service.AddTimelineLocked(record, "complete", "실행 완료", record.CurrentMissionId, record.CurrentWorkItemId, null);
                                }
                                else
                                {
                                    record.FailedRunCount++;
                                    if (record.CurrentMailboxId.HasValue)
                                    {
                                        // The mailbox gets the raw LastError, while the work item
                                        // gets it normalized to a single line with a 160 limit.
                                        service.CompleteMailboxLocked(record.CurrentMailboxId.Value, agent.LastError);
                                    }

                                    if (record.CurrentWorkItemId.HasValue)
                                    {
                                        service.SetWorkItemStateLocked(record.CurrentWorkItemId.Value, AgentFleetWorkItemState.Failed, record.Id, NormalizeSingleLine(agent.LastError, 160));
                                    }

                                    service.AddTimelineLocked(record, "error", "오류: " + NormalizeSingleLine(agent.LastError, 64), record.CurrentMissionId, record.CurrentWorkItemId, null);
                                }

                                // Reflection runs while ActiveGoal and the current ids are still
                                // set; the error text is passed only for failures.
                                service.ApplyReflectionAndReplanLocked(record, succeeded, succeeded ? null : agent.LastError);
                                record.ActiveGoal = null;
                                record.CurrentMissionId = null;
                                record.CurrentWorkItemId = null;
                                record.CurrentMailboxId = null;

                                // A budget pause overrides the Completed or Failed state just set,
                                // and sets PauseRequested so the agent stays paused. Pending goals
                                // are kept but not enqueued.
                                if (shouldPause)
                                {
                                    record.PauseRequested = true;
                                    service.SetAgentStateLocked(record, AgentFleetState.Paused, budgetReason, "예산 한도로 일시중지됨");
                                }
                                else if (record.PendingGoals.Count > 0)
                                {
                                    service.SetAgentStateLocked(record, AgentFleetState.Queued, "다음 목표 대기", "다음 목표 대기 중");
                                    service.EnqueueAgentLocked(record.Id);
                                }
                            }

                            // Runs after every branch so the serialized memory below reflects all
                            // changes made under this lock.
                            service.EnsureMindStateConsistencyLocked(record);
                            if (!string.IsNullOrWhiteSpace(nodeMemoryPath))
                            {
                                // Replaces the seed with the merged MindState, serialized inside
                                // the lock so the finally block writes a snapshot that does not
                                // change underneath it.
                                nodeMemoryJsonToWrite = service.SerializeWorkspaceNodeMemory(record.MindState);
                            }

                            // Built from the final state, so a re-enqueued agent reports Queued
                            // rather than Completed.
                            service._statusMessage = record.Name + ": " + GetStateText(record.State);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The agent may be null if the failure happened before it started; the
                        // null fallbacks then charge zero tokens and zero iterations.
                        var currentAgent = runtime.Runner.GetCurrentAgent();
                        var failureCharge = await service.BuildRunBudgetChargeAsync(runtime.Runner.LastAiConfig, currentAgent?.TotalTokensUsed ?? 0, currentAgent?.CurrentIteration ?? 0, CancellationToken.None);
                        // Read again only if the read in the try block had not completed before
                        // the exception.
                        if (workspaceMemory == null)
                        {
                            workspaceMemory = await service.TryReadWorkspaceNodeMemoryAsync(runtime.Runner, nodeMemoryPath, runCt);
                        }

                        lock (service._lock)
                        {
                            // Same early return as in the try block; the finally block still runs.
                            if (!service._agents.TryGetValue(agentId, out var record))
                            {
                                return;
                            }

                            UpdateAgentAiConfigLocked(record, runtime.Runner.LastAiConfig);
                            service.ApplyRunBudgetAccountingLocked(record, failureCharge);
                            if (workspaceMemory != null)
                            {
                                service.MergeWorkspaceNodeMemory(record.MindState, workspaceMemory);
                                service.EnsureMindStateConsistencyLocked(record);
                            }

                            var shouldPause = service.ShouldPauseForBudgetLocked(record, out var budgetReason);
                            // Same precedence as the success path: stop, then pause, then failure.
                            if (record.StopRequested)
                            {
                                service.SetAgentStateLocked(record, AgentFleetState.Stopped, "중지됨", "중지됨");
                                if (record.CurrentWorkItemId.HasValue)
                                {
                                    service.SetWorkItemStateLocked(record.CurrentWorkItemId.Value, AgentFleetWorkItemState.Stopped, record.Id, "Stopped by user");
                                }

                                if (record.CurrentMailboxId.HasValue)
                                {
                                    service.CompleteMailboxLocked(record.CurrentMailboxId.Value, "Stopped by user");
                                }

                                record.ActiveGoal = null;
                                record.CurrentMissionId = null;
                                record.CurrentWorkItemId = null;
                                record.CurrentMailboxId = null;
                                record.PendingGoals.Clear();
                            }
                            else if (record.PauseRequested)
                            {
                                service.SetAgentStateLocked(record, AgentFleetState.Paused, "일시중지됨", "일시중지됨");
                                if (record.CurrentWorkItemId.HasValue)
                                {
                                    service.SetWorkItemStateLocked(record.CurrentWorkItemId.Value, AgentFleetWorkItemState.Paused, record.Id, "Paused by user");
                                }

                                if (record.CurrentMailboxId.HasValue)
                                {
                                    service.CompleteMailboxLocked(record.CurrentMailboxId.Value, "Paused and requeued");
                                }

                                if (!string.IsNullOrWhiteSpace(record.ActiveGoal))
                                {
                                    service.RequeueActiveGoalLocked(record);
                                }

                                record.ActiveGoal = null;
                                service.AddTimelineLocked(record, "pause", "실행 중 일시중지됨", record.CurrentMissionId, record.CurrentWorkItemId, null);
                                record.CurrentMissionId = null;
                                record.CurrentWorkItemId = null;
                                record.CurrentMailboxId = null;
                            }
                            else
                            {
                                // There is no success branch here; the exception message supplies
                                // the failure detail, truncated to 64 for display and 160 for the
                                // work item.
                                service.SetAgentStateLocked(record, AgentFleetState.Failed, "실행 실패", "오류: " + NormalizeSingleLine(ex.Message, 64));
                                record.FailedRunCount++;
                                if (record.CurrentMailboxId.HasValue)
                                {
                                    service.CompleteMailboxLocked(record.CurrentMailboxId.Value, ex.Message);
                                }

                                if (record.CurrentWorkItemId.HasValue)
                                {
                                    service.SetWorkItemStateLocked(record.CurrentWorkItemId.Value, AgentFleetWorkItemState.Failed, record.Id, NormalizeSingleLine(ex.Message, 160));
                                }

                                service.AddTimelineLocked(record, "error", "오류: " + NormalizeSingleLine(ex.Message, 64), record.CurrentMissionId, record.CurrentWorkItemId, null);
                                // Reflection is always told the run failed, with the exception
                                // message as the error.
                                service.ApplyReflectionAndReplanLocked(record, false, ex.Message);
                                record.ActiveGoal = null;
                                record.CurrentMissionId = null;
                                record.CurrentWorkItemId = null;
                                record.CurrentMailboxId = null;

                                // The budget check applies just as in the success path: it
                                // overrides the Failed state and blocks re-enqueueing.
                                if (shouldPause)
                                {
                                    record.PauseRequested = true;
                                    service.SetAgentStateLocked(record, AgentFleetState.Paused, budgetReason, "예산 한도로 일시중지됨");
                                }
                                else if (record.PendingGoals.Count > 0)
                                {
                                    service.SetAgentStateLocked(record, AgentFleetState.Queued, "다음 목표 대기", "다음 목표 대기 중");
                                    service.EnqueueAgentLocked(record.Id);
                                }
                            }

                            service.EnsureMindStateConsistencyLocked(record);
                            if (!string.IsNullOrWhiteSpace(nodeMemoryPath))
                            {
                                nodeMemoryJsonToWrite = service.SerializeWorkspaceNodeMemory(record.MindState);
                            }

                            service._statusMessage = record.Name + ": " + GetStateText(record.State);
                        }
                    }
                }
                finally
                {
                    // Skipped when there is no path or no JSON, which happens when there was no
                    // seed and no record update. CancellationToken.None lets memory persist after
                    // the run was cancelled.
                    if (!string.IsNullOrWhiteSpace(nodeMemoryPath) && !string.IsNullOrWhiteSpace(nodeMemoryJsonToWrite))
                    {
                        await runtime.Runner.WriteWorkspaceFileAsync(nodeMemoryPath, nodeMemoryJsonToWrite, CancellationToken.None);
                    }

                    lock (service._lock)
                    {
                        // The handle may already be gone; when present, its running task is
                        // cleared and the run is marked complete under the same lock that guards
                        // the records.
                        if (service._runtimes.TryGetValue(agentId, out var handle))
                        {
                            handle.RunningTask = null;
                            handle.CompleteRun();
                        }
                    }

                    // Listeners are notified after the lock is released, so they see the final
                    // state of this run.
                    service.NotifyChanged();
                    // Triggering the scheduler lets it pick up work such as an agent enqueued
                    // above.
                    await service.TriggerSchedulerAsync(false, default);
                }
            }
        }

        /// <summary>
        /// Holds the state shared by a set of predicate and lookup methods that filter a mission's
        /// artifacts and evaluations by sibling work item.
        /// </summary>
        private sealed class ReviewSiblingScope
        {
            public AgentFleetService.WorkItemRecord reviewWorkItem;

            public AgentFleetService service;

            public AgentFleetService.MissionRecord mission;

            /// <summary>
            /// Work item ids checked by IsTerminalSiblingArtifact and IsTerminalSiblingEvaluation.
            /// </summary>
            public HashSet<Guid> terminalSiblingIds;

            /// <summary>
            /// True for any id except the review work item's own id.
            /// </summary>
            internal bool IsOtherWorkItem(Guid workItemId)
            {
                return workItemId != this.reviewWorkItem.Id;
            }

            internal AgentFleetService.WorkItemRecord GetWorkItem(Guid workItemId)
            {
                // The dictionary indexer throws KeyNotFoundException for an id the service does
                // not hold.
                return this.service._workItems[workItemId];
            }

            internal AgentFleetArtifactRecord GetArtifact(Guid artifactId)
            {
                return this.service._artifacts[artifactId];
            }

            internal bool IsMissionArtifact(AgentFleetArtifactRecord artifact)
            {
                Guid?missionId = artifact.MissionId;
                Guid reviewMissionId = this.mission.Id;
                // An artifact with no MissionId never matches, so only records explicitly tied to
                // this mission pass.
                return missionId.HasValue ? missionId.GetValueOrDefault() == reviewMissionId : false;
            }

            internal bool IsTerminalSiblingArtifact(AgentFleetArtifactRecord artifact)
            {
                // Artifacts without a work item are never counted as sibling artifacts.
                if (!artifact.WorkItemId.HasValue)
                {
                    return false;
                }

                return this.terminalSiblingIds.Contains(artifact.WorkItemId.Value);
            }

            internal AgentFleetEvaluationRecord GetEvaluation(Guid evaluationId)
            {
                // Throws KeyNotFoundException for an unknown evaluation id, like the other lookups
                // here.
                return this.service._evaluations[evaluationId];
            }

            internal bool IsMissionEvaluation(AgentFleetEvaluationRecord evaluation)
            {
                Guid?missionId = evaluation.MissionId;
                Guid reviewMissionId = this.mission.Id;
                // Same rule as for artifacts: a null MissionId never matches the review mission.
                return missionId.HasValue ? missionId.GetValueOrDefault() == reviewMissionId : false;
            }

            internal bool IsTerminalSiblingEvaluation(AgentFleetEvaluationRecord evaluation)
            {
                // Evaluations without a work item are never counted as sibling evaluations.
                if (!evaluation.WorkItemId.HasValue)
                {
                    return false;
                }

                return this.terminalSiblingIds.Contains(evaluation.WorkItemId.Value);
            }

        }

        /// <summary>
        /// A three-valued result with Noop, Deferred and Started.
        /// </summary>
        private enum AgentActorStartResult
        {
            Noop,
            Deferred,
            Started
        }

    }
}
