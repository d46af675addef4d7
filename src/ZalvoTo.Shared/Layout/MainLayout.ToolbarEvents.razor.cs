/*
 * Toolbar event handlers for the main layout: finding a board with nodes to fall back to,
 * generating a business automation flow from the selected root AI Task, reapplying general
 * settings, keyboard navigation of toolbar search results, and toggling the profile menu. Handlers
 * that change visible state call StateHasChanged through InvokeAsync so the layout re-renders.
 * Flow generation is guarded by a busy flag. The flag is set before the work starts and cleared in
 * a finally block, so repeat requests are ignored while a run is in progress and a failure still
 * releases the flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Layout
{
    public partial class MainLayout : LayoutComponentBase, IDisposable
    {
        /// <summary>
        /// Loads each board other than the excluded one, in the given order, and returns the first
        /// whose loaded copy has at least one node. A board that throws while loading is logged and
        /// skipped, and null is returned when none qualify. The passed-in board is returned, not
        /// the loaded one.
        /// </summary>
        private async Task<BoardModel?> FindFallbackBoardWithNodesAsync(IEnumerable<BoardModel> boards, Guid excludedBoardId)
        {
            foreach (var board in boards.Where(b => b.Id != excludedBoardId))
            {
                try
                {
                    var loadedBoard = await DatabaseService.LoadBoardAsync(board.Id);
                    // Comparing with true treats a null board or a null node list the same as an
                    // empty one.
                    if (loadedBoard?.Nodes?.Any() == true)
                    {
                        return board;
                    }
                }
                catch (Exception ex)
                {
                    await LogToConsole($"[MainLayout] Failed to inspect fallback board {board.Id}: {ex.Message}");
                }
            }

            return null;
        }

        private async Task GenerateBusinessAutomationFlow()
        {
            if (!IsOnMindMapPage || _isBusinessAutomationFlowGenerating)
            {
                return;
            }

            var selectedNode = MapStateService.SelectedNode;
            if (!IsBusinessAutomationRootAiTaskNode(selectedNode))
            {
                await LogToConsole("[BusinessAutomation] Select a root AI Task before generating a flow.");
                return;
            }

            // Rendering before the first await makes the busy state visible, and any further click
            // while the flag is set is rejected by the guard above.
            _isBusinessAutomationFlowGenerating = true;
            await InvokeAsync(StateHasChanged);

            try
            {
                // The generated graph is anchored at the cursor's world coordinates on the mind
                // canvas.
                var (worldX, worldY) = await GetCurrentMindCanvasCursorAsync();
                await MapStateService.GenerateBusinessAutomationGraphFromNodeAsync(
                    selectedNode!.Id,
                    worldX,
                    worldY);
            }
            finally
            {
                _isBusinessAutomationFlowGenerating = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task HandleGeneralSettingsChangedAsync(GeneralSettings settings)
        {
            await ApplyGeneralSettingsToCanvasAsync(settings);
            await InvokeAsync(StateHasChanged);
        }

        private async Task HandleMindCanvasToolbarSearchKeyDownAsync(KeyboardEventArgs? args)
        {
            if (args is null)
            {
                return;
            }

            if (string.Equals(args.Key, "Escape", StringComparison.OrdinalIgnoreCase))
            {
                ResetMindCanvasToolbarSearch(closeInput: true);
                return;
            }

            // Escape is checked first so the search can be closed even with no results; the arrow
            // and Enter keys need at least one result.
            if (_mindCanvasToolbarSearchResults.Count == 0)
            {
                return;
            }

            if (string.Equals(args.Key, "ArrowDown", StringComparison.OrdinalIgnoreCase))
            {
                // Moves forward with wraparound: from no selection (-1) it goes to 0, and with 3
                // results index 2 wraps back to 0.
                _mindCanvasToolbarSearchSelectedIndex =
                    _mindCanvasToolbarSearchSelectedIndex < 0
                        ? 0
                        : (_mindCanvasToolbarSearchSelectedIndex + 1) % _mindCanvasToolbarSearchResults.Count;
                await InvokeAsync(StateHasChanged);
                return;
            }

            if (string.Equals(args.Key, "ArrowUp", StringComparison.OrdinalIgnoreCase))
            {
                // Moves backward with wraparound: from 0 or no selection it goes to the last
                // result, which is index 2 when there are 3 results.
                _mindCanvasToolbarSearchSelectedIndex =
                    _mindCanvasToolbarSearchSelectedIndex <= 0
                        ? _mindCanvasToolbarSearchResults.Count - 1
                        : _mindCanvasToolbarSearchSelectedIndex - 1;
                await InvokeAsync(StateHasChanged);
                return;
            }

            if (string.Equals(args.Key, "Enter", StringComparison.OrdinalIgnoreCase))
            {
                // Uses the first result when the stored index is out of range, for example -1, or
                // left over after the result list shrank.
                var selectedIndex =
                    _mindCanvasToolbarSearchSelectedIndex >= 0 &&
                    _mindCanvasToolbarSearchSelectedIndex < _mindCanvasToolbarSearchResults.Count
                        ? _mindCanvasToolbarSearchSelectedIndex
                        : 0;

                await FocusMindCanvasToolbarSearchResultAsync(_mindCanvasToolbarSearchResults[selectedIndex]);
            }
        }

        private async Task ToggleProfileMenu()
        {
            // Unauthenticated users are sent to the login page instead of the menu opening.
            if (!_isAuthenticated) { NavManager.NavigateTo("/login", forceLoad: false); return; }

            // Closing the credit menu keeps it from staying open alongside the profile menu.
            _isCreditMenuOpen = false;
            isProfileMenuOpen = !isProfileMenuOpen;
            await InvokeAsync(StateHasChanged);
        }
    }
}
