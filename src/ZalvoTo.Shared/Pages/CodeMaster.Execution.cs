/*
 * Holds the execution-page helpers of CodeMaster: text normalizers and state-label mappers that
 * shape agent data for the UI, debounced saving of execution state to browser storage, conversion
 * of older saved fleet snapshots into the current fleet shape, and the JavaScript interop calls
 * that render and steer the code graph. Saving runs in two steps: ScheduleExecutionStatePersist
 * restarts a delay on every call, and when the delay runs out PersistExecutionStateAsync copies
 * selection, fleet and agent command state under executionLock and writes it while holding a
 * semaphore. Most graph and insight methods return early until JS is ready or while the execution
 * route is active. Many of their codeAgent calls swallow JSException or turn it into a pending
 * render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages;

public partial class CodeMaster
{
    /// <summary>
    /// A null or unparseable timestamp falls back to the current UTC time instead of failing the
    /// restore.
    /// </summary>
    private static DateTime ParseExecutionRecordTimestamp(string? timestamp)
        => DateTime.TryParse(timestamp, out var parsed) ? parsed : DateTime.UtcNow;

    /// <summary>
    /// Blank or whitespace-only text gives an empty string rather than null.
    /// </summary>
    private static string TruncateForUi(string? text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // The limit never drops below 8, so a maxLength of 3 still keeps 8 characters. With
        // maxLength 26, a 30-character text becomes its first 26 characters plus "...", 29
        // characters in all.
        var safeLength = Math.Max(8, maxLength);
        return text.Length <= safeLength
            ? text
            : text[..safeLength] + "...";
    }

    private static string NormalizeSingleLine(string? text, int maxLength = 120)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // "\r\n" is replaced before the lone characters so that "a\r\nb" becomes "a b" rather than
        // "a  b".
        var normalized = text
            .Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\n', ' ')
            .Replace('\r', ' ')
            .Trim();
        return TruncateForUi(normalized, maxLength);
    }

    private static string NormalizeMultiLine(string? text, int maxLength = 4000)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Line endings are unified to "\n", with "\r\n" handled first so that one Windows break
        // does not turn into two. Unlike TruncateForUi, there is no minimum length, and trailing
        // whitespace is trimmed before "..." is appended.
        var normalized = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Trim();

        return normalized.Length <= maxLength
            ? normalized
            : normalized[..maxLength].TrimEnd() + "...";
    }

    private static string BuildGoalShortText(string? goal)
    {
        if (string.IsNullOrWhiteSpace(goal))
        {
            // Returns a fixed placeholder label when there is no goal, so the UI never shows an
            // empty goal.
            return "목표 없음";
        }

        // The goal is flattened to one line first, then cut to at most 26 characters plus "...".
        return TruncateForUi(NormalizeSingleLine(goal, ExecutionUiRefreshDebounceMs), 26);
    }

    private static string BuildDefaultActivityLine(ExecutionAgentState state)
    {
        // Maps each agent state to a fixed activity label. Idle and any unlisted value share the
        // default label.
        return state switch
        {
            ExecutionAgentState.Queued => "실행 대기 중",
            ExecutionAgentState.Planning => "다음 행동 결정 중",
            ExecutionAgentState.Running => "작업 진행 중",
            ExecutionAgentState.WaitingTool => "도구 처리 대기 중",
            ExecutionAgentState.Paused => "일시중지됨",
            ExecutionAgentState.Completed => "작업 완료",
            ExecutionAgentState.Stopped => "중지됨",
            ExecutionAgentState.Failed => "오류 발생",
            _ => "대기 중"
        };
    }

    private static ExecutionAgentState ParseExecutionAgentState(string? stateText)
    {
        // Matching ignores case and surrounding spaces, so " Running " maps to Running. Both
        // "waiting" and "waitingtool" map to WaitingTool. Null, "idle" or any unknown text maps to
        // Idle.
        var normalized = (stateText ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "queued" => ExecutionAgentState.Queued,
            "planning" => ExecutionAgentState.Planning,
            "running" => ExecutionAgentState.Running,
            "waiting" or "waitingtool" => ExecutionAgentState.WaitingTool,
            "paused" => ExecutionAgentState.Paused,
            "completed" => ExecutionAgentState.Completed,
            "failed" => ExecutionAgentState.Failed,
            "stopped" => ExecutionAgentState.Stopped,
            _ => ExecutionAgentState.Idle
        };
    }

    private void MarkExecutionAgentsJsDirty()
    {
        // The two flags are set together: marking the agents dirty also clears the record that the
        // JS side was cleared, so the next sync sends the agents again.
        executionAgentsJsDirty = true;
        executionAgentsJsCleared = false;
    }

    private void ScheduleExecutionStatePersist(int delayMs = ExecutionStatePersistDelayMs, bool markExecutionAgentsDirty = true)
    {
        // Agents are marked dirty even before saved state has loaded. Only the storage write is
        // skipped in that case.
        if (markExecutionAgentsDirty)
        {
            MarkExecutionAgentsJsDirty();
        }

        // Nothing is written until saved state has loaded, which keeps an empty startup state from
        // overwriting what is stored.
        if (!executionStateLoaded)
        {
            return;
        }

        CancellationToken token;
        // Each call cancels and disposes the previous timer's token source, so a burst of calls
        // results in a single save after the last call plus delayMs. The lock keeps concurrent
        // callers from swapping the source at the same time.
        lock (executionPersistSync)
        {
            executionPersistDebounceCts?.Cancel();
            executionPersistDebounceCts?.Dispose();
            executionPersistDebounceCts = new CancellationTokenSource();
            token = executionPersistDebounceCts.Token;
        }

        // Runs off the caller's path. A cancelled delay means a newer call took over. Any other
        // failure during the save is dropped without reporting.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs, token);
                await PersistExecutionStateAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        });
    }

    private async Task PersistExecutionStateAsync()
    {
        // Checked again here because a delayed save can also be reached without the scheduling
        // guard.
        if (!executionStateLoaded)
        {
            return;
        }

        // The fleet snapshot is taken before executionLock is acquired, so only the page's own
        // collections are read under the lock.
        var fleetSnapshot = FleetService.GetSnapshot(false);
        ExecutionStateSnapshot snapshot;
        // The selection and auto-continue id lists are copied into new lists under the lock, so
        // the write that follows works on a stable copy.
        lock (executionLock)
        {
            snapshot = new ExecutionStateSnapshot
            {
                SelectedAgentId = selectedExecutionAgentId,
                SelectedAgentIds = selectedExecutionAgentIds.ToList(),
                AutoContinueAgentIds = executionAutoContinueAgentIds.ToList(),
                DirectInstructionQueueMode = ExecutionViewState.GetDirectInstructionQueueMode().ToString(),
                FleetSnapshot = fleetSnapshot,
                AgentCommandNodes = GetPersistableAgentCommandNodes().ToList()
            };
        }
        // The signature is recorded from the nodes about to be written and is updated before the
        // storage call completes.
        lastPersistedAgentCommandSignature = BuildPersistedAgentCommandSignature(snapshot.AgentCommandNodes);

        // The semaphore allows one storage write at a time, so overlapping saves cannot interleave
        // their writes. Write errors are ignored, and the semaphore is always released in finally.
        await executionPersistSemaphore.WaitAsync();
        try
        {
            await BrowserStorage.SetJsonAsync(ExecutionStateStorageKey, snapshot);
        }
        catch
        {
        }
        finally
        {
            executionPersistSemaphore.Release();
        }
    }

    /// <summary>
    /// Builds the current fleet snapshot from the older flat agent list stored in
    /// ExecutionStateSnapshot, ordering agents by Sequence and mapping each parsed state to the
    /// matching AgentFleetState. Counts are clamped to at least 0 and MaxIterations to at least 1.
    /// Null strings become empty strings, except StateText, which becomes "Idle". Snapshots older
    /// than version 2 have their Y moved up by 190, so an agent saved at Y 400 is restored at 210.
    /// Unparseable timeline timestamps become the current UTC time.
    /// </summary>
    private static AgentFleetSnapshot ConvertLegacyExecutionFleetSnapshot(ExecutionStateSnapshot snapshot)
    {
        return new AgentFleetSnapshot
        {
            AgentSequence = Math.Max(0, snapshot.AgentSequence),
            StatusMessage = snapshot.StatusMessage ?? "",
            Agents = snapshot.Agents
                .OrderBy(agent => agent.Sequence)
                .Select(agent =>
                {
                    var restoredState = ParseExecutionAgentState(agent.StateText);
                    return new AgentFleetAgentSnapshot
                    {
                        Id = agent.Id,
                        Sequence = agent.Sequence,
                        Name = agent.Name ?? "",
                        Goal = agent.Goal ?? "",
                        ActiveGoal = agent.ActiveGoal,
                        PendingGoals = agent.PendingGoals?.ToList() ?? new List<string>(),
                        State = restoredState switch
                        {
                            ExecutionAgentState.Queued => AgentFleetState.Queued,
                            ExecutionAgentState.Planning => AgentFleetState.Planning,
                            ExecutionAgentState.Running => AgentFleetState.Running,
                            ExecutionAgentState.WaitingTool => AgentFleetState.WaitingTool,
                            ExecutionAgentState.Paused => AgentFleetState.Paused,
                            ExecutionAgentState.Completed => AgentFleetState.Completed,
                            ExecutionAgentState.Stopped => AgentFleetState.Stopped,
                            ExecutionAgentState.Failed => AgentFleetState.Failed,
                            _ => AgentFleetState.Idle
                        },
                        StateText = agent.StateText ?? "Idle",
                        ActivityLine = agent.ActivityLine ?? "",
                        LastMessage = agent.LastMessage ?? "",
                        CurrentIteration = Math.Max(0, agent.CurrentIteration),
                        MaxIterations = Math.Max(1, agent.MaxIterations),
                        XOffset = agent.XOffset,
                        Y = snapshot.Version < 2 ? agent.Y - 190.0 : agent.Y,
                        PauseRequested = agent.PauseRequested,
                        StopRequested = agent.StopRequested,
                        CompletedRunCount = Math.Max(0, agent.CompletedRunCount),
                        FailedRunCount = Math.Max(0, agent.FailedRunCount),
                        LastResult = agent.LastResult ?? "",
                        IsArchived = agent.IsArchived,
                        ArchivedAtUtc = agent.ArchivedAtUtc,
                        Timeline = agent.Timeline?.Select(item => new AgentFleetTimelineEntry
                    {
                        Timestamp = DateTime.TryParse(item.Timestamp, out var parsed) ? parsed : DateTime.UtcNow,
                        Category = item.Category ?? "info",
                        Message = item.Message ?? ""
                    }).ToList() ?? new List<AgentFleetTimelineEntry>()
                    };
                })
                .ToList()
        };
    }

    /// <summary>
    /// Returns true when any of the missions, work items, mailbox or pending approvals collections
    /// has at least one entry. A null collection counts as empty.
    /// </summary>
    private static bool HasDetailedExecutionFleetSnapshot(AgentFleetSnapshot snapshot)
    {
        return (snapshot.Missions?.Count ?? 0) > 0
            || (snapshot.WorkItems?.Count ?? 0) > 0
            || (snapshot.Mailbox?.Count ?? 0) > 0
            || (snapshot.PendingApprovals?.Count ?? 0) > 0;
    }

    /// <summary>
    /// Counts every symbol in the tree, recursing through Children. One symbol with two children,
    /// one of which has a child of its own, gives 4.
    /// </summary>
    private static int CountSymbols(List<SymbolInfo>? symbols)
    {
        if (symbols is null || symbols.Count == 0)
        {
            return 0;
        }

        var count = 0;
        foreach (var symbol in symbols)
        {
            count++;
            count += CountSymbols(symbol.Children);
        }

        return count;
    }

    private void ApplyInsightCards(IReadOnlyList<ProjectAiInsightCard>? cards)
    {
        // A null list gives an empty list. Null cards are dropped, and each remaining card goes
        // through CloneInsightCard, so insightCards holds the cloned results rather than the
        // caller's objects.
        insightCards = (cards ?? Array.Empty<ProjectAiInsightCard>())
            .Where(card => card is not null)
            .Select(CodeMasterInsightCardBuilder.CloneInsightCard)
            .ToList();
    }

    private bool CanFocusInsightItem(ProjectAiInsightItem? item)
    {
        // Insight focusing is turned off on the execution route. Otherwise an item needs either a
        // node id or a file path.
        if (isExecutionRoute || item is null)
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(item.NodeId)
            || !string.IsNullOrWhiteSpace(item.FilePath);
    }

    private async Task FocusInsightItemAsync(ProjectAiInsightItem? item)
    {
        if (!CanFocusInsightItem(item) || item is null)
        {
            return;
        }

        // A node id takes priority over a file path when both are present.
        if (!string.IsNullOrWhiteSpace(item.NodeId))
        {
            // The feature-map lens is swapped for the all-class map before focusing, and the same
            // step is repeated for both targets and in HandleInsightActionAsync.
            if (string.Equals(currentLens, "feature-map", StringComparison.OrdinalIgnoreCase))
            {
                await SetLensAsync("all-class-map");
            }
            try
            {
                await JS.InvokeAsync<bool>("codeAgent.focusGraphNode", item.NodeId);
            }
            catch (Microsoft.JSInterop.JSException)
            {
            }

            return;
        }

        if (string.Equals(currentLens, "feature-map", StringComparison.OrdinalIgnoreCase))
        {
            await SetLensAsync("all-class-map");
        }
        try
        {
            await JS.InvokeAsync<bool>(
                "codeAgent.focusEvidenceFile",
                item.FilePath,
                Math.Max(1, item.StartLine),
                Math.Max(1, item.EndLine));
        }
        catch (Microsoft.JSInterop.JSException)
        {
        }
    }

    private async Task HandleInsightActionAsync(ProjectAiInsightCardAction? action)
    {
        if (action is null || isExecutionRoute)
        {
            return;
        }

        // Dashes and underscores are removed and case is ignored, so "Focus-Node", "focus_node"
        // and "FOCUSNODE" all match "focusnode". An unknown kind matches no case and only triggers
        // a re-render.
        var normalizedKind = (action.Kind ?? string.Empty).Trim().ToLowerInvariant().Replace("-", string.Empty).Replace("_", string.Empty);
        switch (normalizedKind)
        {
            case "focusnode":
                if (!string.IsNullOrWhiteSpace(action.NodeId))
                {
                    if (string.Equals(currentLens, "feature-map", StringComparison.OrdinalIgnoreCase))
                    {
                        await SetLensAsync("all-class-map");
                    }
                    try
                    {
                        await JS.InvokeAsync<bool>("codeAgent.focusGraphNode", action.NodeId);
                    }
                    catch (Microsoft.JSInterop.JSException)
                    {
                    }
                }
                break;
            case "setlens":
                if (!string.IsNullOrWhiteSpace(action.Lens))
                {
                    await SetLensAsync(action.Lens);
                }
                break;
            case "refreshai":
                if (!string.IsNullOrWhiteSpace(action.Level))
                {
                    // Only "lite" and "deep" are kept. Any other non-blank level becomes
                    // "standard". A blank level leaves the current selection unchanged.
                    selectedAiLevel = action.Level.Trim().ToLowerInvariant() switch
                    {
                        "lite" => "lite",
                        "deep" => "deep",
                        _ => "standard"
                    };
                }

                // The AI layer is refreshed before the snapshot is rendered, so the render uses
                // the refreshed data.
                await RefreshAiLayerAsync(action.Force);
                await RenderAiSnapshotAsync();
                break;
            case "openevidence":
                if (!string.IsNullOrWhiteSpace(action.FilePath))
                {
                    if (string.Equals(currentLens, "feature-map", StringComparison.OrdinalIgnoreCase))
                    {
                        await SetLensAsync("all-class-map");
                    }
                    try
                    {
                        var handled = await JS.InvokeAsync<bool>(
                            "codeAgent.focusEvidenceFile",
                            action.FilePath,
                            Math.Max(1, action.StartLine),
                            Math.Max(1, action.EndLine));
                        // If JS reports that it could not focus the file, the action's node id is
                        // tried as a fallback.
                        if (!handled && !string.IsNullOrWhiteSpace(action.NodeId))
                        {
                            await JS.InvokeAsync<bool>("codeAgent.focusGraphNode", action.NodeId);
                        }
                    }
                    catch (Microsoft.JSInterop.JSException)
                    {
                    }
                }
                break;
            case "search":
                // The query is stored even when it is blank. Only a non-blank query is sent to JS.
                insightSearchQuery = action.Query ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(insightSearchQuery))
                {
                    try
                    {
                        await JS.InvokeAsync<bool>("codeAgent.openInsightByQuery", insightSearchQuery);
                    }
                    catch (Microsoft.JSInterop.JSException)
                    {
                    }
                }
                break;
        }

        StateHasChanged();
    }

    private async Task RenderProjectGraphAsync()
    {
        // Calls before JS is ready only raise hasPendingGraphRender, so the render can be done
        // later.
        if (!isJsReady)
        {
            hasPendingGraphRender = true;
            return;
        }

        // On the execution route no project graph is sent. JS is switched into execution mode with
        // the all-class-map lens.
        if (isExecutionRoute)
        {
            await JS.InvokeVoidAsync("codeAgent.setExecutionMode", true);
            await JS.InvokeVoidAsync("codeAgent.setLensView", "all-class-map");
            return;
        }

        await JS.InvokeVoidAsync("codeAgent.setExecutionMode", false);
        try
        {
            var graphSnapshot = StateService.CurrentProjectGraphSnapshot;
            await JS.InvokeVoidAsync("codeAgent.renderProjectGraph", graphSnapshot);
        }
        catch (Microsoft.JSInterop.JSException)
        {
            // A failed render sets the pending flag again rather than surfacing the error.
            hasPendingGraphRender = true;
        }
    }

    private async Task EnsureProjectGraphLoadedAsync(bool force = false)
    {
        if (!isJsReady || isExecutionRoute)
        {
            return;
        }

        var shouldRender = force;
        if (!shouldRender)
        {
            try
            {
                // Asks JS whether it already holds a graph, so a re-render happens only when
                // needed. A lost connection ends the method. Any other JS error is treated as "no
                // graph" and forces a render.
                shouldRender = !await JS.InvokeAsync<bool>("codeAgent.hasProjectGraphSnapshot");
            }
            catch (Microsoft.JSInterop.JSDisconnectedException)
            {
                return;
            }
            catch (Microsoft.JSInterop.JSException)
            {
                shouldRender = true;
            }
        }

        if (shouldRender)
        {
            await RenderProjectGraphAsync();
            return;
        }

        // When the graph is already present, JS is only switched out of execution mode.
        await JS.InvokeVoidAsync("codeAgent.setExecutionMode", false);
    }

    private async Task ApplyGraphFiltersAsync()
    {
        if (!isJsReady || isExecutionRoute)
        {
            return;
        }

        await JS.InvokeVoidAsync("codeAgent.applyGraphViewOptions", new
        {
            showInheritanceEdges,
            showImportEdges,
            showMethodExpansion
        });
    }

    private async Task ApplyLensAsync()
    {
        if (!isJsReady || isExecutionRoute)
        {
            return;
        }

        // The lens is set before the recent-change highlights are applied, so the highlights are
        // placed on the view that was just selected.
        await JS.InvokeVoidAsync("codeAgent.setLensView", currentLens);
        await ApplyRecentlyChangedNodesAsync();
    }

    private async Task ApplyRecentlyChangedNodesAsync()
    {
        if (!isJsReady || isExecutionRoute)
        {
            return;
        }

        try
        {
            // Node ids changed within recentChangeWindow are sent to JS. A JS error leaves the
            // existing highlights in place.
            var ids = StateService.GetRecentlyChangedNodeIds(recentChangeWindow);
            await JS.InvokeVoidAsync("codeAgent.applyRecentlyChangedIds", ids);
        }
        catch (Microsoft.JSInterop.JSException)
        {
        }
    }

    private IReadOnlyList<NodeModel> GetVisibleCanvasMemoNodes()
    {
        // The execution route shows agent command nodes. Every other route shows the code note
        // nodes.
        return isExecutionRoute
            ? AgentCommandService.GetAgentCommands()
            : GetCodeNoteCanvasNodes();
    }

    private IReadOnlyList<NodeModel> GetPersistableAgentCommandNodes()
    {
        // Each node is passed through Clone, so the list handed to the snapshot holds Clone's
        // results rather than the service's own instances.
        return AgentCommandService.GetAgentCommands()
            .Select(node => node.Clone())
            .ToList();
    }

    /// <summary>
    /// Builds a text fingerprint of the agent command nodes: nodes are sorted by Id and joined with
    /// "|", and each node's fields are joined with ":". With no argument, the current persistable
    /// nodes are used. Sorting by Id keeps the result stable regardless of the service's ordering.
    /// </summary>
    private string BuildPersistedAgentCommandSignature(IReadOnlyList<NodeModel>? nodes = null)
    {
        var ordered = (nodes ?? GetPersistableAgentCommandNodes())
            .Where(AgentCommandService.IsAgentCommandNode)
            .OrderBy(node => node.Id)
            .ToList();

        return string.Join("|", ordered.Select(node =>
        {
            // A null metadata dictionary is treated as empty, so missing keys add empty fields
            // instead of throwing.
            var metadata = node.Metadata ?? new Dictionary<string, string>(StringComparer.Ordinal);
            // Numbers are formatted with the invariant culture so that the decimal separator, and
            // with it the signature, does not depend on the user's locale.
            return string.Join(":",
                node.Id.ToString("D"),
                node.UpdatedAt.Ticks.ToString(),
                node.PositionX.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
                node.PositionY.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
                node.Width.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
                node.Height.ToString(global::System.Globalization.CultureInfo.InvariantCulture),
                node.Prompt ?? string.Empty,
                node.Response ?? string.Empty,
                metadata.GetValueOrDefault("AgentCommandStatus", string.Empty),
                metadata.GetValueOrDefault("AgentCommandMode", string.Empty),
                metadata.GetValueOrDefault("AgentCommandRequestedRole", string.Empty),
                metadata.GetValueOrDefault("AgentCommandMissionId", string.Empty),
                metadata.GetValueOrDefault("AgentCommandWorkItems", string.Empty));
        }));
    }
}
