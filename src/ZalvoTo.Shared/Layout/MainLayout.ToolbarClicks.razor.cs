/*
 * Handles toolbar and sidebar actions for the main layout's mind canvas: running or resuming the
 * selected node, auto-hiding the sidebar hover card, toggling read mode through JavaScript,
 * switching to local project storage, stopping an automation run, taking typed input and toggling
 * the credit menu. The handlers share layout fields such as in-flight flags, menu flags and
 * cancellation token sources. Each one changes those fields and then asks for a re-render through
 * InvokeAsync(StateHasChanged).
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services.AgentCommands;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Layout;

public partial class MainLayout : LayoutComponentBase, IDisposable
{
    private async Task HandleMindCanvasRunSelectedClick()
    {
        if (!IsOnMindMapPage || !CanRunSelectedExecutableNode)
        {
            return;
        }

        var selectedNode = MapStateService.SelectedNode;
        if (selectedNode is null)
        {
            return;
        }

        // Business automation nodes go to the graph runner and return before the in-flight flags
        // below are set.
        if (IsBusinessAutomationNode(selectedNode))
        {
            await RunSelectedBusinessAutomationGraph(selectedNode.Id);
            return;
        }

        if (!IsMindCanvasAgentNode(selectedNode))
        {
            return;
        }

        // The flags are set and rendered before the run is awaited, so the UI can show progress
        // for this node.
        _selectedExecutableNodeRunInFlight = true;
        _selectedExecutableNodeRunId = selectedNode.Id;
        await InvokeAsync(StateHasChanged);
        try
        {
            // A paused agent node is resumed, not started again.
            if (GetAgentCommandStatus(selectedNode) is AgentCommandStatus.Paused)
            {
                await MapStateService.ResumeMindCanvasAgentNodeAsync(selectedNode.Id);
            }
            else
            {
                await MapStateService.ExecuteMindCanvasAgentNodeAsync(selectedNode.Id);
            }
        }
        finally
        {
            // Clears the flags only if the run id still names this node, so a run started
            // meanwhile for another node keeps its flags.
            if (_selectedExecutableNodeRunId == selectedNode.Id)
            {
                _selectedExecutableNodeRunId = null;
                _selectedExecutableNodeRunInFlight = false;
            }

            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Runs in two timed phases. After TooltipAutoHideDelayMs the card starts fading, and after
    /// TooltipFadeDurationMs more it is removed. After each delay the method returns if the field
    /// no longer holds this cts, so a newer card lifetime takes over.
    /// </summary>
    private async Task RunMindCanvasSidebarHoverCardLifetimeAsync(CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(TooltipAutoHideDelayMs, cts.Token);
            if (!ReferenceEquals(_sidebarHoverCardLifetimeCts, cts))
            {
                return;
            }

            _isSidebarHoverCardFading = true;
            await InvokeAsync(StateHasChanged);

            await Task.Delay(TooltipFadeDurationMs, cts.Token);
            if (!ReferenceEquals(_sidebarHoverCardLifetimeCts, cts))
            {
                return;
            }

            _sidebarHoverCard = null;
            _isSidebarHoverCardFading = false;
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Disposes and clears only the source that is still current. A replaced source is left
            // alone here.
            if (ReferenceEquals(_sidebarHoverCardLifetimeCts, cts))
            {
                cts.Dispose();
                _sidebarHoverCardLifetimeCts = null;
            }
        }
    }

    private async Task SetMindCanvasReadModeAsync(bool enabled)
    {
        // Turning read mode off is allowed on any page, but turning it on is only allowed on the
        // mind map page.
        if (!IsOnMindMapPage && enabled)
        {
            return;
        }

        bool readMode;
        try
        {
            readMode = await JS.InvokeAsync<bool>("setMindCanvasFullscreen", enabled);
        }
        catch
        {
            // If the JavaScript call fails, the requested state is assumed.
            readMode = enabled;
        }

        // Skips the re-render when the mode is unchanged.
        if (_isMindCanvasReadMode == readMode)
        {
            return;
        }

        _isMindCanvasReadMode = readMode;
        await InvokeAsync(StateHasChanged);
    }

    private async Task UseLocalProjectStorageAsync()
    {
        isProfileMenuOpen = false;
        _isCreditMenuOpen = false;
        // Resetting the bootstrap flags lets EnsureMindCanvasBootstrapAsync run again under local
        // storage.
        _mindCanvasBootstrapWaitingForCloudSignIn = false;
        _mindCanvasBootstrapped = false;
        _mindCanvasBootstrapInProgress = false;
        await ProjectStorageSelectionService.SetCurrentModeAsync(ProjectStorageMode.Local);
        await EnsureMindCanvasBootstrapAsync();
        await InvokeAsync(StateHasChanged);
    }

    private async Task HandleMindCanvasStopBusinessAutomationClick()
    {
        if (!IsOnMindMapPage || !_isBusinessAutomationGraphRunning)
        {
            return;
        }

        try
        {
            // Cancel only signals the running graph. Errors from Cancel or logging are swallowed,
            // so the re-render still happens.
            _businessAutomationGraphRunCts?.Cancel();
            await LogToConsole("[BusinessAutomation] Stop requested.");
        }
        catch
        {
        }

        await InvokeAsync(StateHasChanged);
    }

    private async Task<string?> TakeTextInputQueryAsync()
    {
        if (!IsTextInputMode || string.IsNullOrWhiteSpace(query))
        {
            return null;
        }

        var text = query.Trim();
        // The query is cleared before returning. A failure to reset the textarea height is
        // ignored.
        query = string.Empty;
        try
        {
            await JS.InvokeVoidAsync("resetTextareaHeight", textareaElement);
        }
        catch
        {
        }

        await InvokeAsync(StateHasChanged);
        return text;
    }

    private async Task ToggleCreditMenu()
    {
        isProfileMenuOpen = false;
        _isCreditMenuOpen = !_isCreditMenuOpen;
        // Point state is refreshed only when the menu opens.
        if (_isCreditMenuOpen)
        {
            await RefreshPointSimulationStateAsync();
        }

        await InvokeAsync(StateHasChanged);
    }
}
