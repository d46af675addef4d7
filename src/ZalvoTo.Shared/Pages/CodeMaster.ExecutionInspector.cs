/*
 * Loads the execution inspector's reports for the first selected, non-archived execution agent and
 * keeps them in component fields the page renders. A signature built under executionLock from the
 * agent's state and counters skips the refresh when nothing has changed, and an optional minimum
 * interval throttles unforced calls. Each refresh that gets past those checks takes a new request
 * version. Results, errors and the loading flag are applied only if no newer refresh has started
 * meanwhile, so a slow call cannot overwrite newer data with stale reports.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Security.Authentication;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ZalvoTo.Shared.Pages
{
    public partial class CodeMaster : ComponentBase, IAsyncDisposable
    {
        private enum ExecutionAgentState
        {
            Idle,
            Queued,
            Planning,
            Running,
            WaitingTool,
            Paused,
            Completed,
            Failed,
            Stopped
        }

        async Task RefreshExecutionInspectorAsync(
            bool force = false,
            TimeSpan? minimumInterval = null,
            bool showLoading = false)
        {
            // Off the execution route all inspector data is dropped and the key is reset to empty,
            // so the next selection on the route has a signature that differs and loads.
            if (!isExecutionRoute)
            {
                executionInspectorMissionReport = null;
                executionInspectorWorkItemReport = null;
                executionInspectorActivities.Clear();
                executionInspectorArtifacts.Clear();
                executionInspectorEvaluations.Clear();
                executionInspectorErrorMessage = "";
                executionInspectorLoading = false;
                executionInspectorRefreshKey = "";
                return;
            }

            Guid? selectedAgentId = null;
            Guid? selectedMissionId = null;
            Guid? selectedWorkItemId = null;
            var selectionSignature = "";

            // The selection is read under executionLock, and only the first selected agent is
            // inspected.
            lock (executionLock)
            {
                var selectedAgentIds = GetSelectedExecutionAgentIdsLocked();
                if (selectedAgentIds.Count > 0 &&
                    executionAgents.TryGetValue(selectedAgentIds[0], out var agent) &&
                    !agent.IsArchived)
                {
                    selectedAgentId = agent.Id;
                    selectedMissionId = agent.CurrentMissionId;
                    selectedWorkItemId = agent.CurrentWorkItemId;
                    // For example, a finished run raises CompletedRunCount, which changes this
                    // string and forces a reload. With no usable agent the string stays empty.
                    selectionSignature = string.Join("|", agent.Id, agent.State, agent.CompletedRunCount, agent.FailedRunCount, agent.PendingGoals.Count, agent.CurrentMissionId, agent.CurrentWorkItemId, agent.LastResult?.Length ?? 0);
                }
            }

            // Unless forced, a matching signature means nothing inspected has changed, so no state
            // is touched.
            if (!force && string.Equals(selectionSignature, executionInspectorRefreshKey, StringComparison.Ordinal))
            {
                return;
            }

            var refreshTime = DateTime.UtcNow;
            // For example, with a 2 second interval and a last refresh 1.5 seconds ago, the call
            // is skipped. DateTime.MinValue means there has been no refresh yet, so the first call
            // always passes. The key is not updated here, so a later call retries.
            if (!force &&
                minimumInterval is { } interval &&
                interval > TimeSpan.Zero &&
                executionInspectorLastRefreshAtUtc != DateTime.MinValue &&
                refreshTime - executionInspectorLastRefreshAtUtc < interval)
            {
                return;
            }

            // The time and key are recorded before any await, so calls with the same signature are
            // skipped while this one loads.
            executionInspectorLastRefreshAtUtc = refreshTime;
            executionInspectorRefreshKey = selectionSignature;
            // The version is raised even when no agent is selected, so any load still in flight
            // sees it has been superseded.
            var requestVersion = Interlocked.Increment(ref executionInspectorRequestVersion);

            if (selectedAgentId is null || selectedAgentId.Value == Guid.Empty)
            {
                executionInspectorMissionReport = null;
                executionInspectorWorkItemReport = null;
                executionInspectorActivities.Clear();
                executionInspectorArtifacts.Clear();
                executionInspectorEvaluations.Clear();
                executionInspectorErrorMessage = "";
                executionInspectorLoading = false;
                await InvokeAsync(StateHasChanged);
                return;
            }

            executionInspectorErrorMessage = "";
            // The flag is rendered before the awaits only when the caller asks for a visible
            // loading state.
            executionInspectorLoading = showLoading;

            if (showLoading)
            {
                await InvokeAsync(StateHasChanged);
            }

            try
            {
                // One fleet snapshot is passed to both the mission and the work-item report so
                // they describe the same moment.
                var snapshot = FleetService.GetSnapshot(true);
                var agentReport = await ExecutionObservatory.BuildAgentReportAsync(
                    selectedAgentId.Value,
                    maxHistory: MaxProjectPathHistoryEntries,
                    maxActivity: 8,
                    maxArtifacts: 8);

                ExecutionMissionReport? missionReport = null;
                ExecutionWorkItemReport? workItemReport = null;

                // A null or empty mission or work-item id leaves that report null.
                if (selectedMissionId is not null && selectedMissionId.Value != Guid.Empty)
                {
                    missionReport = await ExecutionObservatory.BuildMissionReportAsync(
                        snapshot,
                        selectedMissionId.Value,
                        maxHistory: MaxProjectPathHistoryEntries,
                        maxArtifacts: 6,
                        maxEvaluations: 6);
                }

                if (selectedWorkItemId is not null && selectedWorkItemId.Value != Guid.Empty)
                {
                    workItemReport = await ExecutionObservatory.BuildWorkItemReportAsync(
                        snapshot,
                        selectedWorkItemId.Value,
                        maxHistory: MaxProjectPathHistoryEntries,
                        maxArtifacts: 6,
                        maxEvaluations: 6);
                }

                // A newer refresh started during the awaits, so these results are discarded.
                if (requestVersion != executionInspectorRequestVersion)
                {
                    return;
                }

                executionInspectorMissionReport = missionReport;
                executionInspectorWorkItemReport = workItemReport;
                executionInspectorActivities.Clear();
                executionInspectorActivities.AddRange(agentReport.Activity);
                executionInspectorArtifacts.Clear();
                executionInspectorArtifacts.AddRange(agentReport.Artifacts);
                executionInspectorEvaluations.Clear();
                executionInspectorEvaluations.AddRange(agentReport.Evaluations);
            }
            catch (Exception ex)
            {
                // A failure in a superseded request is dropped, leaving the newer request's state
                // in place.
                if (requestVersion != executionInspectorRequestVersion)
                {
                    return;
                }

                executionInspectorMissionReport = null;
                executionInspectorWorkItemReport = null;
                executionInspectorActivities.Clear();
                executionInspectorArtifacts.Clear();
                executionInspectorEvaluations.Clear();
                executionInspectorErrorMessage = $"Inspector load failed: {ex.Message}";
            }
            finally
            {
                // Only the latest request clears the loading flag and re-renders; superseded ones
                // leave that to it.
                if (requestVersion == executionInspectorRequestVersion)
                {
                    executionInspectorLoading = false;
                    await InvokeAsync(StateHasChanged);
                }
            }
        }
    }
}
