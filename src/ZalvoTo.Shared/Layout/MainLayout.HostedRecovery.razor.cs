/*
 * This part of the main layout holds JavaScript-invokable keyboard shortcuts that toggle canvas
 * settings, and edits to the selected node's metadata. It also recovers a cloud board in the
 * hosted web app when storage is still in local browser mode. Recovery gathers candidate board
 * IDs: the preferred ID first, then the saved session tabs, with duplicates dropped. It keeps only
 * the IDs the cloud board list shows and probes them in that order. The first board with content
 * is loaded through MapStateService after the storage mode is switched to cloud.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using System.Linq;

namespace ZalvoTo.Shared.Layout;

/// <summary>
/// MainLayout.razor.cs — Code-behind.
/// </summary>
public partial class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Called from JavaScript. It does nothing outside the mind map page. The setting is changed,
    /// pushed to the canvas, and then the layout re-renders through InvokeAsync because the call
    /// comes in from JS interop.
    /// </summary>
    [JSInvokable]
    public async Task InvokeToggleCursorDirectionShortcut()
    {
        if (!IsOnMindMapPage)
        {
            return;
        }

        await MapStateService.ToggleCursorDirectionAsync();
        await ApplyGeneralSettingsToCanvasAsync(MapStateService.CurrentGeneralSettings);
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task InvokeToggleSwapWheelZoomControlsShortcut()
    {
        if (!IsOnMindMapPage)
        {
            return;
        }

        // Reads the current flag and stores its negation, so each call flips it.
        await MapStateService.SetSwapWheelZoomControlsAsync(!MapStateService.CurrentGeneralSettings.SwapWheelZoomControls);
        await ApplyGeneralSettingsToCanvasAsync(MapStateService.CurrentGeneralSettings);
        await InvokeAsync(StateHasChanged);
    }

    private async Task<bool> EnsureHostedBoardPreferenceIfCloudAccessibleAsync(ProjectStorageStatus storageStatus, Guid? preferredBoardId)
    {
        // Returns false with no work unless this is the hosted app in local browser mode and cloud
        // projects are allowed.
        if (!IsHostedWebApp()
            || storageStatus.CurrentMode != ProjectStorageMode.LocalBrowser
            || !storageStatus.CanUseCloudProjects)
        {
            return false;
        }

        var candidateBoardIds = new List<Guid>();
        if (preferredBoardId.HasValue)
        {
            candidateBoardIds.Add(preferredBoardId.Value);
        }

        var sessionTabs = await SessionStatePersistence.LoadOpenTabsAsync();
        foreach (var tab in sessionTabs)
        {
            if (!candidateBoardIds.Contains(tab.BoardId))
            {
                candidateBoardIds.Add(tab.BoardId);
            }
        }

        if (candidateBoardIds.Count == 0)
        {
            return false;
        }

        var accessibleCloudBoards = await GetCloudBoardsForFallbackAsync();
        if (accessibleCloudBoards.Count == 0)
        {
            await LogToConsole("[MainLayout] Hosted recovery found no cloud boards visible for candidate resolution.");
            return false;
        }

        var accessibleCloudBoardIds = accessibleCloudBoards
            .Select(board => board.Id)
            .ToHashSet();

        // Filtering keeps the candidate order. For example, candidates [A, B, C] with cloud IDs
        // {C, A} rank as [A, C], so the preferred ID is still tried first.
        var rankedCandidateBoardIds = candidateBoardIds
            .Where(accessibleCloudBoardIds.Contains)
            .ToList();

        await LogToConsole($"[MainLayout] Hosted recovery inspecting {candidateBoardIds.Count} session candidate(s); {rankedCandidateBoardIds.Count} visible in cloud board list.");
        if (rankedCandidateBoardIds.Count == 0)
        {
            await LogToConsole("[MainLayout] Hosted recovery found no session IDs present in cloud board list.");
            return false;
        }

        foreach (var candidateBoardId in rankedCandidateBoardIds)
        {
            try
            {
                var boardCandidate = await ProjectStorageSelectionService.LoadBoardAsync(ProjectStorageMode.CloudAccount, candidateBoardId);
                var hasNodes = boardCandidate?.Nodes is not null && boardCandidate.Nodes.Any();
                // A board without nodes is accepted only when HasMeaningfulBoardSummary returns
                // true. Otherwise the next candidate is tried.
                if (boardCandidate is not null && (hasNodes || HasMeaningfulBoardSummary(boardCandidate)))
                {
                    await LogToConsole($"[MainLayout] Hosted recovery found cloud board: {candidateBoardId}");
                    // The mode is set to cloud before the map loads the board by ID, because the
                    // ID was checked only against the cloud list.
                    await ProjectStorageSelectionService.SetCurrentModeAsync(ProjectStorageMode.CloudAccount);
                    await MapStateService.LoadBoardAsync(candidateBoardId);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A failed probe is logged and the loop moves on to the next candidate, so one bad
                // board does not stop recovery.
                await LogToConsole($"[MainLayout] Hosted recovery cloud probe failed for {candidateBoardId}: {ex.Message}");
            }
        }

        await LogToConsole("[MainLayout] Hosted recovery could not resolve any cloud board from session IDs.");

        return false;
    }

    private async Task UpdateSelectedNodeMetadataAsync(string key, string value, string description)
    {
        var selectedNode = MapStateService.SelectedNode;
        if (selectedNode is null)
        {
            return;
        }

        // A blank or whitespace-only value is passed as null. Any other value is trimmed, so "  x
        // " becomes "x".
        MapStateService.UpdateNodeMetadata(
            selectedNode.Id,
            key,
            string.IsNullOrWhiteSpace(value) ? null : value.Trim(),
            description);
        // The template studio compilation is invalidated after the edit, then the layout
        // re-renders.
        InvalidateTemplateStudioCompilation(false);
        await InvokeAsync(StateHasChanged);
    }
} // End of MainLayout partial class
