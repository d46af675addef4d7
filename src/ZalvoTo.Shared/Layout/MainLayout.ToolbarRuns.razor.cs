/*
 * Runs three toolbar activities of the main layout: a debounced node search, the selected skill,
 * and the timed hiding of a toolbar hint. The search and the hint guard against stale work. After
 * each await they compare against shared fields, a request version counter and the current hint
 * token source, so only the newest request changes state. The skill run checks its preconditions,
 * builds input and context, calls the runner, adds the resulting nodes to the canvas, and reports
 * status through fields and a toast. Each path re-renders through InvokeAsync(StateHasChanged).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Skills;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Layout;

public partial class MainLayout
{
    private async Task RunMindCanvasSearchAfterDelayAsync(bool immediate)
    {
        // Incrementing first makes every earlier pending call stale. Later checks compare against
        // this value, so a slower, older search cannot overwrite newer results.
        var version = ++_mindCanvasToolbarSearchRequestVersion;
        var trimmedQuery = _mindCanvasToolbarSearchQuery?.Trim() ?? string.Empty;
        // Queries shorter than two characters after trimming clear the results and the selection
        // instead of searching. For example, " a " trims to "a" and empties the list.
        if (trimmedQuery.Length < 2)
        {
            _mindCanvasToolbarSearchResults = new List<NodeModel>();
            _mindCanvasToolbarSearchSelectedIndex = -1;
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Non-immediate calls wait out the debounce interval. If another keystroke bumped the
        // version during the wait, the check below drops this call.
        if (!immediate)
        {
            try
            {
                await Task.Delay(MindCanvasToolbarSearchDebounceMs);
            }
            catch (TaskCanceledException)
            {
                return;
            }
        }

        if (version != _mindCanvasToolbarSearchRequestVersion)
            return;

        var searchResults = (List<NodeModel>?)null;
        var usedWebWorkerSearch = false;
        try
        {
            // The JavaScript side returns matching node ids. These are parsed and resolved to
            // clones through MapStateService, and OfType drops any id that resolves to null.
            var nodeIds = await JS.InvokeAsync<string[]>(
                "mindMap.searchNodeIds",
                trimmedQuery,
                MindCanvasToolbarSearchResultLimit);
            if (version != _mindCanvasToolbarSearchRequestVersion)
                return;

            // A null id array leaves usedWebWorkerSearch false, so the snapshot search below runs,
            // just as it does when the JavaScript call throws.
            if (nodeIds is not null)
            {
                searchResults = ParseMindCanvasToolbarSearchIds(nodeIds).Select(MapStateService.GetNodeClone).OfType<NodeModel>().ToList();
                usedWebWorkerSearch = true;
            }
        }
        catch (JSDisconnectedException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MainLayout] Search worker fallback: {ex.Message}");
        }

        if (!usedWebWorkerSearch)
            searchResults = MapStateService.SearchNodeSnapshots(trimmedQuery, MindCanvasToolbarSearchResultLimit) ?? new List<NodeModel>();

        // This is checked again because the fallback search ran after the earlier version check.
        if (version != _mindCanvasToolbarSearchRequestVersion)
            return;

        _mindCanvasToolbarSearchResults = searchResults ?? new List<NodeModel>();
        // The first result is preselected when any exist; -1 means nothing is selected.
        _mindCanvasToolbarSearchSelectedIndex = _mindCanvasToolbarSearchResults.Count > 0 ? 0 : -1;
        await InvokeAsync(StateHasChanged);
    }

    private async Task RunSelectedMindCanvasSkillAsync()
    {
        // Checks run in this order: manifest, board, then required inputs. The first one that
        // fails sets a warning status and returns before any run starts.
        var manifest = GetActiveMindCanvasSkillManifest();
        if (manifest is null)
        {
            _mindCanvasSkillStatusKind = "warning";
            _mindCanvasSkillStatusMessage = T("toolbar.skills.noSkills");
            return;
        }

        if (MapStateService.CurrentBoardId is null)
        {
            _mindCanvasSkillStatusKind = "warning";
            _mindCanvasSkillStatusMessage = T("toolbar.skills.noBoard");
            return;
        }

        if (!CanRunActiveMindCanvasSkill)
        {
            _mindCanvasSkillStatusKind = "warning";
            _mindCanvasSkillStatusMessage = T("toolbar.skills.required");
            return;
        }

        var selectedNode = MapStateService.SelectedNode;
        var input = new SkillInput
        {
            SourceNodeId = selectedNode?.Id.ToString("D"),
            SourceText = ResolveMindCanvasSkillSourceText(selectedNode),
            Locale = GetMindCanvasSkillLocale(),
            Fields = new Dictionary<string, string>(_mindCanvasSkillInputValues, StringComparer.OrdinalIgnoreCase)
        };
        var context = new SkillContext
        {
            BoardId = MapStateService.CurrentBoardId.Value.ToString("D"),
            Locale = input.Locale ?? "en",
            Plan = "Pro",
            ModelPolicy = manifest.DefaultModelPolicy,
            AllowExternalPublish = false
        };

        // The running flag and message are rendered before the await so the UI shows progress. The
        // finally block clears the flag on success, failure or exception.
        _isMindCanvasSkillRunning = true;
        _mindCanvasSkillStatusKind = "info";
        _mindCanvasSkillStatusMessage = T("toolbar.skills.running");
        await InvokeAsync(StateHasChanged);

        try
        {
            var result = await SkillRunner.RunAsync(manifest.Id, input, context);
            if (!result.Success)
            {
                _mindCanvasSkillStatusKind = "warning";
                _mindCanvasSkillStatusMessage = string.IsNullOrWhiteSpace(result.Message)
                    ? T("toolbar.skills.failed")
                    : result.Message;
                await ShowMindCanvasFeedbackToastAsync(_mindCanvasSkillStatusMessage, "warning");
                return;
            }

            var createdNodes = await AddSkillRunResultToCanvasAsync(manifest, result);
            // CreatedNodeIds is replaced with the "D"-formatted ids of the nodes actually added to
            // the canvas.
            result.CreatedNodeIds.Clear();
            result.CreatedNodeIds.AddRange(createdNodes.Select(node => node.Id.ToString("D")));
            _isMindCanvasSkillsMenuOpen = false;
            _mindCanvasSkillStatusKind = "success";
            // The localized template receives the count of created nodes, for example 3.
            _mindCanvasSkillStatusMessage = string.Format(CultureInfo.CurrentCulture, T("toolbar.skills.created"), createdNodes.Count);
            await ShowMindCanvasFeedbackToastAsync(_mindCanvasSkillStatusMessage, "success");
        }
        catch (Exception ex)
        {
            _mindCanvasSkillStatusKind = "warning";
            _mindCanvasSkillStatusMessage = $"{T("toolbar.skills.failed")} {ex.Message}";
            await ShowMindCanvasFeedbackToastAsync(_mindCanvasSkillStatusMessage, "warning");
        }
        finally
        {
            _isMindCanvasSkillRunning = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task ClearMindCanvasToolbarHintAfterDelayAsync(CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(TooltipAutoHideDelayMs, cts.Token);
            // After each delay the method stops if a newer hint has replaced the token source. The
            // hint first switches to its fading state, then clears after the fade duration.
            if (_mindCanvasToolbarHintLifetimeCts != cts)
                return;
            _isMindCanvasToolbarHintFading = true;
            await InvokeAsync(StateHasChanged);

            await Task.Delay(TooltipFadeDurationMs, cts.Token);
            if (_mindCanvasToolbarHintLifetimeCts != cts)
                return;
            _mindCanvasToolbarHint = null;
            _isMindCanvasToolbarHintFading = false;
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only a call whose source is still current disposes it and resets the field. A
            // superseded call leaves the field, which now points at a newer source, untouched.
            if (_mindCanvasToolbarHintLifetimeCts == cts)
            {
                cts.Dispose();
                _mindCanvasToolbarHintLifetimeCts = null;
            }
        }
    }
}
