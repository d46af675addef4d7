/*
 * Backs the agent execution view with three JavaScript-invokable entry points, plus the helpers
 * behind them. The entry points toggle auto-continue, read a result document and store a dragged
 * agent position. The helpers manage which execution agents are selected, keep the budget editor
 * in step with that selection, resolve approvals and queue each agent's next step. Shared state
 * (executionAgents, the selection set and its primary id, the auto-continue id set and the last
 * issued instruction key per agent) is read and written inside executionLock. Methods ending in
 * Locked are only called here while that lock is held. Auto-continue passes are serialized by
 * executionAutoContinueSemaphore, and most mutations end with StateHasChanged and a delayed state
 * persist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Services;
using Newtonsoft.Json;
using Supabase.Postgrest.Models;
using ExecutionAgentVm = ZalvoTo.Shared.Services.AgentFleetAgentSnapshot;
using ExecutionTimelineEntry = ZalvoTo.Shared.Services.AgentFleetTimelineEntry;

namespace ZalvoTo.Shared.Pages
{
    public partial class CodeMaster : ComponentBase, IAsyncDisposable
    {
        [JSInvokable]
        public Task SetExecutionAgentAutoContinueFromJs(string agentId, bool enabled)
        {
            // Calls made while the page is not on the execution route, or with an id that is not a
            // Guid, are dropped without error.
            if (!isExecutionRoute || !Guid.TryParse(agentId, out var parsedId))
                return Task.CompletedTask;

            return SetExecutionAgentAutoContinueAsync(parsedId, enabled);
        }

        [JSInvokable]
        public async Task<ExecutionResultDocumentPayload> ReadExecutionResultDocumentFromJs(string path)
        {
            // A null path is treated as empty, so every failure path below returns a payload with
            // Exists = false and an Error instead of throwing back to JavaScript.
            var normalizedPath = (path ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedPath))
            {
                return new ExecutionResultDocumentPayload
                {
                    Error = "경로가 비어 있습니다.",
                    Exists = false
                };
            }

            if (BridgeService == null)
            {
                return new ExecutionResultDocumentPayload
                {
                    Path = normalizedPath,
                    Title = Path.GetFileName(normalizedPath),
                    Error = "Bridge service를 사용할 수 없습니다.",
                    Exists = false
                };
            }

            try
            {
                // A null result means the bridge could not provide the file, which is reported
                // separately from an exception; the catch below turns thrown errors into the same
                // kind of payload.
                var content = await BridgeService.ReadFileAsync(normalizedPath);
                if (content == null)
                {
                    return new ExecutionResultDocumentPayload
                    {
                        Path = normalizedPath,
                        Title = Path.GetFileName(normalizedPath),
                        Error = "파일을 읽을 수 없습니다.",
                        Exists = false
                    };
                }

                // Content is capped at 24000 characters; for example, a 30000-character file
                // returns its first 24000 characters with Truncated = true.
                const int maxChars = 24000;
                var truncated = content.Length > maxChars;
                if (truncated)
                    content = content.Substring(0, maxChars);

                return new ExecutionResultDocumentPayload
                {
                    Path = normalizedPath,
                    Title = Path.GetFileName(normalizedPath),
                    Format = GetExecutionDocumentFormat(normalizedPath),
                    Content = content,
                    Exists = true,
                    Truncated = truncated
                };
            }
            catch (Exception ex)
            {
                return new ExecutionResultDocumentPayload
                {
                    Path = normalizedPath,
                    Title = Path.GetFileName(normalizedPath),
                    Error = ex.Message,
                    Exists = false
                };
            }
        }

        [JSInvokable]
        public Task UpdateExecutionAgentPosition(string agentId, double worldX, double worldY)
        {
            if (!isExecutionRoute || !Guid.TryParse(agentId, out var parsedId))
                return Task.CompletedTask;

            // The local view model is changed only for a known, non-archived agent, but the fleet
            // service below receives the position either way.
            lock (executionLock)
            {
                if (executionAgents.TryGetValue(parsedId, out var v) && !v.IsArchived)
                {
                    // World X is stored in XOffset and world Y in Y, matching the names the
                    // JavaScript side sends.
                    v.XOffset = worldX;
                    v.Y = worldY;
                }
            }

            FleetService.UpdateAgentPosition(parsedId, worldX, worldY);
            // Position drags fire often, so persistence goes through the delayed scheduler rather
            // than saving on every call.
            ScheduleExecutionStatePersist(ExecutionStatePersistDelayMs, persistImmediatelyIfPending: true);
            return Task.CompletedTask;
        }

        private static bool IsCodeAgentRoute(string? absoluteUri)
        {
            // Null or blank input, and any string Uri rejects in the catch below, count as not
            // being the agent route.
            if (string.IsNullOrWhiteSpace(absoluteUri))
                return false;

            try
            {
                return IsExecutionRoutePath(new Uri(absoluteUri).AbsolutePath);
            }
            catch
            {
                return false;
            }
        }

        private static string GetExecutionDocumentFormat(string? path)
        {
            // Extensions are lowercased, so "notes.MD" yields markdown; every extension other than
            // .md and .markdown, listed or not, falls through to "text".
            var extension = Path.GetExtension(path)?.Trim().ToLowerInvariant();
            return extension switch
            {
                ".md" or ".markdown" => "markdown",
                ".cs" or ".js" or ".ts" or ".json" or ".yaml" or ".html" or ".txt" or ".tsx" or ".csv" or ".xml" or ".yml" or ".razor" => "text",
                _ => "text"
            };
        }

        private static bool IsExecutionRoutePath(string? path)
        {
            // Only the exact path "/agent" counts, compared case-insensitively; sub-paths and
            // trailing slashes do not match.
            return path != null && path.Equals("/agent", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsCodeWorkspaceRoutePath(string? path)
        {
            return path != null && path.Equals("/code", StringComparison.OrdinalIgnoreCase);
        }

        private List<ExecutionTimelineEntry> GetExecutionTimelineForRender(ExecutionAgentVm agent)
        {
            lock (executionLock)
            {
                // Entries are ordered newest first. Entries with equal timestamps keep the
                // later-appended one first via its original index, and the list is cut to
                // MaxProjectPathHistoryEntries. ToList builds a new list inside the lock, so
                // rendering does not enumerate the live timeline.
                return agent.Timeline
                    .Select((item, index) => new { item, index })
                    .OrderByDescending(x => x.item.Timestamp)
                    .ThenByDescending(x => x.index)
                    .Select(x => x.item)
                    .Take(MaxProjectPathHistoryEntries)
                    .ToList();
            }
        }

        private static bool TryGetLatestExecutionTimelineEntry(ExecutionAgentVm agent, string category, out ExecutionTimelineEntry entry)
        {
            // The out value is set to a fresh entry before any early return, so callers never
            // receive null even when the method returns false.
            entry = new ExecutionTimelineEntry();
            if (agent?.Timeline == null || string.IsNullOrWhiteSpace(category))
                return false;

            // Among entries whose Category matches case-insensitively, the newest timestamp wins;
            // ties go to the entry appended last.
            var latest = agent.Timeline
                .Select((item, index) => new { item, index })
                .Where(x => string.Equals(x.item.Category, category, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.item.Timestamp)
                .ThenByDescending(x => x.index)
                .Select(x => x.item)
                .FirstOrDefault();
            if (latest == null)
                return false;

            entry = latest;
            return true;
        }

        private string GetMissionRoutingText(AgentFleetMissionSnapshot mission)
        {
            // The chief-executive flag is checked first, so a mission with that flag and a target
            // agent still reports coordinated execution.
            if (mission.RouteToChiefExecutive)
                return "Coordinated execution";

            // A TargetAgentId equal to Guid.Empty is treated the same as no target.
            return mission.TargetAgentId.HasValue && mission.TargetAgentId.Value != Guid.Empty
                ? "Direct agent target"
                : "General agent routing";
        }

        private static string GetPersistedActivityEmptyText(ExecutionAgentVm agent)
        {
            // A null agent or null timeline makes the lifted comparison false, so it gets the
            // plain message; a non-empty live timeline gets the longer one.
            if (!(agent?.Timeline?.Count > 0))
                return "No persisted activity yet.";

            return "No persisted activity yet. Live timeline is ahead of the DB feed.";
        }

        private List<Guid> GetSelectedExecutionAgentIdsLocked()
        {
            // Ids for missing or archived agents are filtered out of the result but left in the
            // set; indexing executionAgents is safe here because the filter just proved each id
            // exists.
            var selected = selectedExecutionAgentIds
                .Where(id => executionAgents.TryGetValue(id, out var v) && !v.IsArchived)
                .OrderBy(id => executionAgents[id].Sequence)
                .ToList();

            // When nothing valid is selected but a live primary id remains, that primary is
            // returned and also written back into the set, so this read can change the selection.
            if (selected.Count == 0 &&
                selectedExecutionAgentId.HasValue &&
                executionAgents.TryGetValue(selectedExecutionAgentId.Value, out var primary) &&
                !primary.IsArchived)
            {
                selected.Add(primary.Id);
                selectedExecutionAgentIds.Add(primary.Id);
            }

            return selected;
        }

        private bool SetExecutionSelectionLocked(
            IEnumerable<Guid> agentIds,
            Guid? preferredPrimaryId = null,
            bool updateStatusMessage = true)
        {
            // Unknown and archived ids are dropped first, so the set is only replaced when the
            // cleaned input differs from what is already selected.
            var normalized = agentIds
                .Where(id => executionAgents.TryGetValue(id, out var v) && !v.IsArchived)
                .Distinct()
                .ToHashSet();

            var changed = !selectedExecutionAgentIds.SetEquals(normalized);
            if (changed)
            {
                selectedExecutionAgentIds.Clear();
                foreach (var id in normalized)
                    selectedExecutionAgentIds.Add(id);
            }

            // Choosing the primary goes as follows: clear it when nothing is selected; otherwise
            // use the preferred id if it is selected; otherwise keep the current primary if it is
            // still selected; failing that, pick the selected agent with the lowest Sequence. For
            // example, with A (Sequence 3) and B (Sequence 1) selected and a primary outside the
            // set, B becomes primary.
            var previousPrimary = selectedExecutionAgentId;
            if (selectedExecutionAgentIds.Count == 0)
                selectedExecutionAgentId = null;
            else if (preferredPrimaryId.HasValue && selectedExecutionAgentIds.Contains(preferredPrimaryId.Value))
                selectedExecutionAgentId = preferredPrimaryId.Value;
            else if (!selectedExecutionAgentId.HasValue || !selectedExecutionAgentIds.Contains(selectedExecutionAgentId.Value))
            {
                selectedExecutionAgentId = selectedExecutionAgentIds
                    .OrderBy(id => executionAgents[id].Sequence)
                    .FirstOrDefault();

                if (selectedExecutionAgentId == Guid.Empty)
                    selectedExecutionAgentId = null;
            }

            // A primary switch alone also counts as a change, so the return value is true even
            // when the set itself stayed the same.
            if (previousPrimary != selectedExecutionAgentId)
                changed = true;

            if (updateStatusMessage)
            {
                if (selectedExecutionAgentIds.Count == 0)
                {
                    executionStatusMessage = "에이전트 선택 해제됨.";
                }
                else if (selectedExecutionAgentIds.Count == 1 &&
                    selectedExecutionAgentId.HasValue &&
                    executionAgents.TryGetValue(selectedExecutionAgentId.Value, out var selectedAgent))
                {
                    executionStatusMessage = $"{selectedAgent.Name} 선택됨 ({selectedAgent.StateText})";
                }
                else
                {
                    executionStatusMessage = $"{selectedExecutionAgentIds.Count}개 에이전트 선택됨.";
                }
            }

            // The budget editor follows the first selected agent, so it is resynced after every
            // selection update; unforced, it keeps drafts when that agent is unchanged.
            SyncExecutionBudgetEditorLocked();
            return changed;
        }

        private bool TryGetSelectedExecutionAgent(out ExecutionAgentVm agent)
        {
            lock (executionLock)
            {
                var selected = GetSelectedExecutionAgentIdsLocked();
                if (selected.Count > 0 &&
                    executionAgents.TryGetValue(selected[0], out var first) &&
                    !first.IsArchived)
                {
                    // The primary is overwritten with the lowest-Sequence selected agent, so this
                    // returns that agent even if a different primary had been preferred.
                    selectedExecutionAgentId = first.Id;
                    agent = first;
                    return true;
                }
            }

            agent = null!;
            return false;
        }

        private IEnumerable<AgentFleetApprovalRequestSnapshot> GetExecutionApprovalQueueForRender(Guid agentId)
        {
            if (agentId == Guid.Empty)
                return Enumerable.Empty<AgentFleetApprovalRequestSnapshot>();

            // At most 8 pending requests are fetched for the given agent; an empty id returns
            // nothing without calling the service.
            return FleetService.GetPendingApprovalRequests(agentId, null, null, 8);
        }

        private async Task ResolveExecutionApprovalAsync(Guid approvalId, bool approved)
        {
            // The busy flag stops a second resolve from starting while one is still awaiting the
            // service.
            if (approvalId == Guid.Empty || executionApprovalActionBusy)
                return;

            executionApprovalActionBusy = true;
            executionStatusMessage = approved ? "승인 처리 중..." : "거부 처리 중...";
            // Rendering before the await shows the in-progress message while the service call
            // runs.
            StateHasChanged();

            try
            {
                var resolved = await FleetService.ResolveApprovalAsync(approvalId, approved);
                executionStatusMessage = resolved
                    ? (approved ? "승인 후 실행 재개." : "승인 거부 처리 완료.")
                    : "승인 세션을 찾지 못했습니다. 런타임이 이미 종료되었을 수 있습니다.";
            }
            catch (Exception ex)
            {
                executionStatusMessage = "승인 처리 실패: " + NormalizeSingleLine(ex.Message, 160);
            }
            finally
            {
                executionApprovalActionBusy = false;
                // The finally block clears the busy flag and forces both outcome and approval data
                // to reload, whether the resolve succeeded, found no session or threw.
                await RefreshExecutionInspectorAsync(forceOutcomeReload: true, forceApprovalReload: true);
                StateHasChanged();
            }
        }

        private void ResetExecutionBudgetDraft()
        {
            // Forcing the sync reloads all inputs from the agent's stored budget, discarding any
            // unsaved edits.
            lock (executionLock)
                SyncExecutionBudgetEditorLocked(force: true);

            executionStatusMessage = "예산 정책 draft를 현재 값으로 되돌렸습니다.";
            StateHasChanged();
        }

        private void SyncExecutionBudgetEditorLocked(bool force = false)
        {
            var selected = GetSelectedExecutionAgentIdsLocked();
            var targetId = selected.Count > 0 ? selected[0] : Guid.Empty;
            // With no selected agent, inputs are cleared only when forced or when the editor was
            // bound to an agent; auto-pause resets to true.
            if (targetId == Guid.Empty || !executionAgents.TryGetValue(targetId, out var agent))
            {
                if (force || executionBudgetEditorAgentId.HasValue)
                {
                    executionBudgetEditorAgentId = null;
                    executionBudgetTokenLimitInput = string.Empty;
                    executionBudgetPointLimitInput = string.Empty;
                    executionBudgetCostLimitInput = string.Empty;
                    executionBudgetAutoPause = true;
                }
                return;
            }

            // An unforced call for the agent already being edited returns here, so re-selecting
            // the same agent keeps the typed draft values.
            if (!force && executionBudgetEditorAgentId == targetId)
                return;

            executionBudgetEditorAgentId = targetId;
            // A null limit becomes an empty input, meaning no limit.
            executionBudgetTokenLimitInput = agent.Budget.TokenBudgetLimit?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            executionBudgetPointLimitInput = agent.Budget.PointBudgetLimit?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // Cost is printed with up to four decimals and no trailing zeros, so 12.5000 shows as
            // "12.5".
            executionBudgetCostLimitInput = agent.Budget.CostBudgetLimitUsd?.ToString("0.####", CultureInfo.InvariantCulture) ?? string.Empty;
            executionBudgetAutoPause = agent.Budget.AutoPauseWhenLimitExceeded;
        }

        private int GetExecutionBudgetTargetCount()
        {
            lock (executionLock)
            {
                // This counts only valid selected agents, and may include a primary that the
                // selection read just added back.
                return GetSelectedExecutionAgentIdsLocked().Count;
            }
        }

        private static bool TryParseOptionalBudgetInt(string? text, out int? value, out string error)
        {
            value = null;
            error = string.Empty;
            var normalized = (text ?? string.Empty).Trim();
            // Blank or whitespace text is valid and yields null, meaning no limit; the error stays
            // empty.
            if (string.IsNullOrWhiteSpace(normalized))
                return true;

            // Invariant culture is used and values must be at least 1. "2500" gives 2500, while
            // "0", "-5", "1.5" and "1,000" all fail.
            if (!int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0)
            {
                error = "예산 한도는 1 이상의 정수만 입력할 수 있습니다.";
                return false;
            }

            value = parsed;
            return true;
        }

        private static bool TryParseOptionalBudgetCost(string? text, out decimal? value, out string error)
        {
            value = null;
            error = string.Empty;
            var normalized = (text ?? string.Empty).Trim();
            // As with integer limits, blank input succeeds with null and means no cost limit.
            if (string.IsNullOrWhiteSpace(normalized))
                return true;

            // NumberStyles.Number accepts a decimal point and invariant thousands separators, so
            // "1,000.5" parses to 1000.5; zero and negatives are rejected.
            if (!decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) || parsed <= 0m)
            {
                error = "비용 한도는 0보다 큰 숫자만 입력할 수 있습니다.";
                return false;
            }

            // The stored cost keeps four decimals with midpoint rounding away from zero, so
            // "0.12345" becomes 0.1235.
            value = decimal.Round(parsed, 4, MidpointRounding.AwayFromZero);
            return true;
        }

        private async Task SetExecutionAgentAutoContinueAsync(Guid agentId, bool enabled)
        {
            bool changed;
            lock (executionLock)
            {
                // Unknown and archived agents are ignored without a status message or render.
                if (!executionAgents.TryGetValue(agentId, out var agent) || agent.IsArchived)
                    return;

                if (enabled)
                {
                    // The set's Add and Remove results show whether the flag actually flipped, and
                    // the message reports either the new state or that nothing changed.
                    changed = executionAutoContinueAgentIds.Add(agentId);
                    executionStatusMessage = changed
                        ? $"{agent.Name} 자동 다음 단계가 켜졌습니다."
                        : $"{agent.Name} 자동 다음 단계가 이미 켜져 있습니다.";
                }
                else
                {
                    changed = executionAutoContinueAgentIds.Remove(agentId);
                    // Turning auto-continue off also forgets the last issued instruction key, so
                    // turning it back on may send the same next step again.
                    executionAutoContinueIssuedInstructions.Remove(agentId);
                    executionStatusMessage = changed
                        ? $"{agent.Name} 자동 다음 단계를 껐습니다."
                        : $"{agent.Name} 자동 다음 단계가 이미 꺼져 있습니다.";
                }
            }

            // When nothing flipped, only the message is rendered and no persist or auto-continue
            // pass is started.
            if (!changed)
            {
                StateHasChanged();
                return;
            }

            MarkExecutionAgentsJsDirty();
            StateHasChanged();
            ScheduleExecutionStatePersist(ExecutionStatePersistDelayMs, persistImmediatelyIfPending: true);

            if (enabled)
                await MaybeAutoContinueExecutionAgentsAsync();
        }

        private async Task RunExecutionAgentNextStepAsync(Guid agentId, bool autoTriggered = false)
        {
            // The snapshot includes archived agents, so an archived agent still reaches the checks
            // below instead of failing lookup.
            var snapshot = FleetService.GetSnapshot(includeArchived: true);
            if (!TryBuildExecutionAgentNextStep(snapshot, agentId, out var snapshotAgent, out var nextStep))
            {
                lock (executionLock)
                {
                    if (executionAgents.TryGetValue(agentId, out var agent))
                        executionStatusMessage = $"{agent.Name}에 이어서 실행할 다음 단계가 아직 없습니다.";
                }

                StateHasChanged();
                return;
            }

            var instructionKey = NormalizeNextStepInstructionKey(nextStep.Instruction);
            // An instruction that normalizes to an empty key is abandoned without any message.
            if (string.IsNullOrWhiteSpace(instructionKey))
                return;

            // If the same instruction is already queued, its key is recorded so auto-continue
            // treats it as sent, and nothing is submitted again.
            if (IsExecutionInstructionAlreadyQueued(snapshotAgent, nextStep.Instruction))
            {
                lock (executionLock)
                {
                    executionAutoContinueIssuedInstructions[agentId] = instructionKey;
                    if (executionAgents.TryGetValue(agentId, out var queuedAgent))
                        executionStatusMessage = $"{queuedAgent.Name}의 다음 단계는 이미 큐에 있습니다.";
                }

                MarkExecutionAgentsJsDirty();
                StateHasChanged();
                ScheduleExecutionStatePersist(ExecutionStatePersistDelayMs, persistImmediatelyIfPending: true);
                return;
            }

            // The step is queued as the agent's next instruction rather than sent as a general
            // mission.
            await FleetService.SubmitDirectInstructionAsync(
                new[] { agentId },
                nextStep.Instruction,
                null,
                queueMode: AgentDirectInstructionQueueMode.Next);

            lock (executionLock)
            {
                // Recording the key after submitting is what lets the auto-continue loop skip this
                // same step on later passes.
                executionAutoContinueIssuedInstructions[agentId] = instructionKey;
                // A manual run makes this agent the only selection and the primary, while an
                // automatic run leaves the user's selection untouched.
                if (!autoTriggered)
                    SetExecutionSelectionLocked(new[] { agentId }, preferredPrimaryId: agentId, updateStatusMessage: false);
                if (executionAgents.TryGetValue(agentId, out var agent))
                {
                    executionStatusMessage = autoTriggered
                        ? $"{agent.Name} 다음 단계를 자동으로 이어서 실행합니다."
                        : $"{agent.Name} 다음 단계를 큐에 추가했습니다.";
                }
            }

            if (!autoTriggered)
                PublishExecutionSelection();

            // The fleet snapshot is synced after submitting so the queued step shows up in the
            // rendered agents.
            SyncExecutionFleetSnapshot();
            StateHasChanged();
            ScheduleExecutionStatePersist(ExecutionStatePersistDelayMs, persistImmediatelyIfPending: true);
        }

        private async Task MaybeAutoContinueExecutionAgentsAsync()
        {
            // Passes run only on the execution route and only after saved execution state has
            // loaded, so the enabled ids reflect restored state.
            if (!isExecutionRoute || !executionStateLoaded)
            {
                return;
            }

            // A zero timeout means an overlapping trigger skips this pass instead of waiting, so
            // one pass cannot submit a step another pass is already handling.
            if (!await executionAutoContinueSemaphore.WaitAsync(0))
            {
                return;
            }

            try
            {
                List<Guid> enabledIds;
                lock (executionLock)
                {
                    // The ids are copied under the lock so the loop can await without holding
                    // executionLock.
                    enabledIds = executionAutoContinueAgentIds.ToList();
                }

                if (enabledIds.Count == 0)
                {
                    return;
                }

                var snapshot = FleetService.GetSnapshot(includeArchived: true);
                var queued = new List<Guid>();
                foreach (var agentId in enabledIds)
                {
                    if (!TryBuildExecutionAgentNextStep(snapshot, agentId, out var snapshotAgent, out var nextStep))
                    {
                        lock (executionLock)
                        {
                            // When an agent has no next step, its issued key is cleared so a later
                            // step is not mistaken for one already sent.
                            executionAutoContinueIssuedInstructions.Remove(agentId);
                        }

                        continue;
                    }

                    var state = ParseExecutionAgentState(snapshotAgent!.StateText);
                    // Only idle, non-archived agents in a state that allows auto-continue get a
                    // new step.
                    if (!CanAutoContinueExecutionAgent(state) || snapshotAgent.IsRunning || snapshotAgent.IsArchived)
                    {
                        continue;
                    }

                    var instructionKey = NormalizeNextStepInstructionKey(nextStep!.Instruction);
                    if (string.IsNullOrWhiteSpace(instructionKey))
                    {
                        continue;
                    }

                    bool alreadySent;
                    lock (executionLock)
                    {
                        // Keys are compared ordinally; a match means this exact step was already
                        // issued, so it is not sent twice.
                        alreadySent = executionAutoContinueIssuedInstructions.TryGetValue(agentId, out var issuedInstructionKey)
                            && string.Equals(issuedInstructionKey, instructionKey, StringComparison.Ordinal);
                    }

                    if (alreadySent)
                    {
                        continue;
                    }

                    if (IsExecutionInstructionAlreadyQueued(snapshotAgent, nextStep.Instruction))
                    {
                        lock (executionLock)
                        {
                            // A step found already queued is recorded as issued without submitting
                            // it again.
                            executionAutoContinueIssuedInstructions[agentId] = instructionKey;
                        }

                        continue;
                    }

                    // Each submission is awaited in turn, so agents are handled one at a time in
                    // the order of the copied id list.
                    await RunExecutionAgentNextStepAsync(agentId, autoTriggered: true);
                    queued.Add(agentId);
                }

                if (queued.Count > 0)
                {
                    StateHasChanged();
                }
            }
            finally
            {
                // Releasing in finally keeps auto-continue working after an exception; otherwise
                // every later pass would skip at the zero-timeout wait.
                executionAutoContinueSemaphore.Release();
            }
        }
    }
}
