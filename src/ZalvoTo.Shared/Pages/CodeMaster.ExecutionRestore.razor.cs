/*
 * Restores the page's execution agent state, applies budget limits to the selected agents, and
 * runs a delayed refresh once the session is ready. Restoration prefers fleet state that
 * FleetService already holds; otherwise it reads an ExecutionStateSnapshot from browser storage,
 * and falls back to MissionOps when nothing is stored, the stored fleet lacks detail, or an
 * exception is thrown. The selection and auto-continue sets are shared with other members and are
 * changed here only under executionLock, keeping only non-empty ids of known, non-archived agents.
 * Every restore path ends by setting executionStateLoaded, so later restore calls return at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages
{
    public partial class CodeMaster : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Waits delayMs, then on the component's dispatcher syncs the fleet snapshot, starts
        /// auto-continue, re-renders and refreshes the inspector, throttled to the auto-refresh
        /// interval. Cancellation during the delay and any other exception are swallowed, so
        /// callers can start this without awaiting it.
        /// </summary>
        private async Task MarkExecutionAgentsLoadedWhenSessionReadyAsync(int delayMs, CancellationToken token)
        {
            try
            {
                await Task.Delay(delayMs, token);
                // InvokeAsync runs the work on the component's synchronization context, because
                // the continuation after Task.Delay is not guaranteed to run there.
                await InvokeAsync(async () =>
                {
                    SyncExecutionFleetSnapshot();
                    // The task is discarded: auto-continue runs alongside the refresh, and its
                    // exceptions are not observed here.
                    _ = MaybeAutoContinueExecutionAgentsAsync();
                    StateHasChanged();
                    await RefreshExecutionInspectorAsync(showLoading: false, force: false, minimumInterval: TimeSpan.FromMilliseconds(ExecutionInspectorAutoRefreshIntervalMs));
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        // Applies the staged budget policy inputs (Token / Point / Cost / Auto-pause) to every
        // currently-selected agent.
        private async Task ConfigureBudgetPolicyAsync()
        {
            // Blocks overlapping submissions; the finally block resets the flag, so a failed save
            // does not block later attempts.
            if (executionBudgetActionBusy)
            {
                return;
            }

            List<Guid> selectedAgentIds;
            // The selection is copied under the lock, so the awaits below work on a fixed list
            // even if the selection changes meanwhile.
            lock (executionLock)
            {
                selectedAgentIds = GetSelectedExecutionAgentIdsLocked();
            }
            if (selectedAgentIds.Count == 0)
            {
                executionStatusMessage = "예산 정책을 적용할 에이전트를 먼저 선택하세요.";
                StateHasChanged();
                return;
            }

            // Each limit is parsed in turn, and the first invalid input stops before any service
            // call, so no partial policy is sent.
            if (!TryParseOptionalBudgetInt(executionBudgetTokenLimitInput, out var tokenLimit, out var tokenError))
            {
                executionStatusMessage = tokenError;
                StateHasChanged();
                return;
            }
            if (!TryParseOptionalBudgetInt(executionBudgetPointLimitInput, out var pointLimit, out var pointError))
            {
                executionStatusMessage = pointError;
                StateHasChanged();
                return;
            }
            if (!TryParseOptionalBudgetCost(executionBudgetCostLimitInput, out var costLimit, out var costError))
            {
                executionStatusMessage = costError;
                StateHasChanged();
                return;
            }

            executionBudgetActionBusy = true;
            executionStatusMessage = selectedAgentIds.Count == 1 ? "예산 정책 적용 중..." : $"{selectedAgentIds.Count}개 에이전트 예산 정책 적용 중...";
            StateHasChanged();
            try
            {
                // A single call carries all the selected ids, with the auto-pause flag passed as
                // it stands.
                await FleetService.ConfigureBudgetPolicyAsync(selectedAgentIds, tokenLimit, pointLimit, costLimit, executionBudgetAutoPause);
                executionStatusMessage = selectedAgentIds.Count == 1
                    ? "예산 정책을 저장했습니다."
                    : $"{selectedAgentIds.Count}개 에이전트에 예산 정책을 저장했습니다.";
            }
            catch (Exception exception)
            {
                // The exception message goes through NormalizeSingleLine with a limit of 160
                // before it is shown.
                executionStatusMessage = "예산 정책 저장 실패: " + NormalizeSingleLine(exception.Message, 160);
            }
            finally
            {
                executionBudgetActionBusy = false;
                // The forced refresh runs after both success and failure, so the inspector shows
                // whatever the service now holds.
                await RefreshExecutionInspectorAsync(showLoading: true, force: true);
                StateHasChanged();
            }
        }

        private async Task RestoreExecutionStateAsync()
        {
            // Restoration runs once; the finally block sets this flag even when restoring failed.
            if (executionStateLoaded)
            {
                return;
            }

            var remoteMissionOpsRestored = false;
            try
            {
                // When the service already holds fleet state, that state wins: storage supplies
                // only persisted commands and the auto-continue set, and its stored fleet and
                // selection are ignored.
                if (FleetService.HasState)
                {
                    SyncExecutionFleetSnapshot();
                    var current = await BrowserStorage.GetJsonAsync<ExecutionStateSnapshot>(ExecutionStateStorageKey);
                    RestorePersistedAgentCommands(current?.AgentCommandNodes);
                    // The auto-continue set is replaced only when storage lists at least one id;
                    // otherwise the existing set stays as it is.
                    if (current is not null && current.AutoContinueAgentIds?.Count > 0)
                    {
                        lock (executionLock)
                        {
                            executionAutoContinueAgentIds.Clear();
                            executionAutoContinueIssuedInstructions.Clear();
                            foreach (var agentId in current.AutoContinueAgentIds)
                            {
                                if (agentId != Guid.Empty && executionAgents.TryGetValue(agentId, out var agent) && !agent.IsArchived)
                                {
                                    executionAutoContinueAgentIds.Add(agentId);
                                }
                            }
                        }
                    }
                    ApplySelectionFromExecutionViewState();
                    // Returning here still runs the finally block, so the loaded flag, the view
                    // state and the re-render apply on this path too.
                    return;
                }

                var restored = await BrowserStorage.GetJsonAsync<ExecutionStateSnapshot>(ExecutionStateStorageKey);
                if (restored is null)
                {
                    // Nothing is stored locally, so the fleet is rebuilt from MissionOps if
                    // possible.
                    remoteMissionOpsRestored = await TryRestoreExecutionFleetFromMissionOpsAsync();
                }
                else
                {
                    var snapshot = restored.FleetSnapshot ?? new AgentFleetSnapshot();
                    RestorePersistedAgentCommands(restored.AgentCommandNodes);
                    // A snapshot that holds agents only in the top-level Agents list is converted
                    // when FleetSnapshot has no agents.
                    if ((snapshot.Agents is null || snapshot.Agents.Count == 0) && restored.Agents is not null && restored.Agents.Count > 0)
                    {
                        snapshot = ConvertLegacyExecutionFleetSnapshot(restored);
                    }
                    // A snapshot that has agents but lacks detailed data prefers MissionOps; if
                    // that fails, the less detailed local snapshot is restored below.
                    if ((snapshot.Agents?.Count ?? 0) > 0 && !HasDetailedExecutionFleetSnapshot(snapshot))
                    {
                        remoteMissionOpsRestored = await TryRestoreExecutionFleetFromMissionOpsAsync();
                    }
                    if (!remoteMissionOpsRestored)
                    {
                        FleetService.RestoreSnapshot(snapshot);
                        SyncExecutionFleetSnapshot();
                    }

                    // Both sets are rebuilt from storage against the agents that exist after the
                    // restore, dropping empty ids and unknown or archived agents.
                    lock (executionLock)
                    {
                        selectedExecutionAgentIds.Clear();
                        executionAutoContinueAgentIds.Clear();
                        executionAutoContinueIssuedInstructions.Clear();
                        foreach (var agentId in restored.SelectedAgentIds ?? new List<Guid>())
                        {
                            if (agentId != Guid.Empty && executionAgents.TryGetValue(agentId, out var agent) && !agent.IsArchived)
                            {
                                selectedExecutionAgentIds.Add(agentId);
                            }
                        }
                        foreach (var agentId in restored.AutoContinueAgentIds ?? new List<Guid>())
                        {
                            if (agentId != Guid.Empty && executionAgents.TryGetValue(agentId, out var agent) && !agent.IsArchived)
                            {
                                executionAutoContinueAgentIds.Add(agentId);
                            }
                        }
                        // If no stored multi-select id survived, the single SelectedAgentId field
                        // is tried next, and after that the active agent with the lowest Sequence.
                        if (selectedExecutionAgentIds.Count == 0 && restored.SelectedAgentId is Guid legacySelectedId && executionAgents.TryGetValue(legacySelectedId, out var legacySelected) && !legacySelected.IsArchived)
                        {
                            selectedExecutionAgentIds.Add(legacySelected.Id);
                        }
                        if (selectedExecutionAgentIds.Count == 0)
                        {
                            var fallbackSelectedId = executionAgents.Values
                                .Where(agent => !agent.IsArchived)
                                .OrderBy(agent => agent.Sequence)
                                .Select(agent => agent.Id)
                                .FirstOrDefault();
                            // FirstOrDefault yields Guid.Empty when no active agent exists, and
                            // the selection then stays empty.
                            if (fallbackSelectedId != Guid.Empty)
                            {
                                selectedExecutionAgentIds.Add(fallbackSelectedId);
                            }
                        }
                        // The primary selection is the selected agent with the smallest Sequence;
                        // for example, selected agents with Sequence 3 and 1 make the Sequence 1
                        // agent primary. The indexer cannot miss, because every id was checked
                        // against executionAgents. An empty set yields Guid.Empty, which is turned
                        // into null below.
                        selectedExecutionAgentId = selectedExecutionAgentIds.OrderBy(id => executionAgents[id].Sequence).FirstOrDefault();
                        if (selectedExecutionAgentId == Guid.Empty)
                        {
                            selectedExecutionAgentId = null;
                        }
                        // All() is also true for an empty map, so the prompt also appears when
                        // there are no agents at all.
                        if (executionAgents.Values.All(agent => agent.IsArchived))
                        {
                            executionStatusMessage = "워커가 없습니다. 상단 + 버튼으로 생성하세요.";
                        }
                    }
                    PublishExecutionSelection();
                }
            }
            catch
            {
                // Any failure while reading or applying the stored state falls back to MissionOps.
                remoteMissionOpsRestored = await TryRestoreExecutionFleetFromMissionOpsAsync();
            }
            finally
            {
                executionStateLoaded = true;
                // Resets the persisted command signature baseline once restoration has finished,
                // on every path.
                lastPersistedAgentCommandSignature = BuildPersistedAgentCommandSignature(null);
                ApplySelectionFromExecutionViewState();
                MarkExecutionAgentsJsDirty();
                // The re-render goes through InvokeAsync because the awaits above may have resumed
                // off the component's context.
                await InvokeAsync(StateHasChanged);
            }
        }
    }
}
