/*
 * Brings up the board editor when the layout starts: it initializes the database, reads the
 * project storage mode, and picks one board to open. The choice runs from the remembered last
 * active board, to a retry, to another storage mode, to a direct load by id, to the first listed
 * board, and finally to a new empty board, with each step logged as a startup timing event. Two
 * flags shared with the rest of the layout guard the entry: one blocks overlapping runs, the other
 * marks a finished bootstrap. A third flag parks the run until cloud sign-in. After a board is
 * chosen, open tabs are restored, template nodes are relocalized, and the stored general settings
 * are pushed to the canvas.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Supabase.Postgrest.Exceptions;

namespace ZalvoTo.Shared.Layout
{
    public partial class MainLayout : LayoutComponentBase, IDisposable
    {
        /// <summary>
        /// Can be called more than once; only a run that reaches the end sets the done flag, so
        /// early returns and exceptions leave it free to run again.
        /// </summary>
        private async Task BootstrapMindCanvasEditorAsync()
        {
            // A run that stopped to wait for cloud sign-in stays parked until the user is
            // authenticated; after that this guard lets the next call through.
            if (_mindCanvasBootstrapWaitingForCloudSignIn && !_isAuthenticated)
            {
                return;
            }

            // The in-progress flag is set before the first await, so a second call made while this
            // one is suspended returns here instead of loading boards twice.
            if (_mindCanvasBootstrapped || _mindCanvasBootstrapInProgress)
            {
                return;
            }

            _mindCanvasBootstrapInProgress = true;
            // Taken in UTC and used only for the total elapsed time reported in the completion
            // event.
            var bootstrapStartedAt = DateTime.UtcNow;

            try
            {
                await LogStartupTimingAsync("mindcanvas-bootstrap-start", new { route = NormalizeRoutePath(new Uri(NavManager.Uri).AbsolutePath) });
                await LogToConsole($"[MainLayout] App Start: Initializing Database...");
                await DatabaseService.InitializeAsync();
                await LogStartupTimingAsync("mindcanvas-db-initialize-complete");

                var storageStatus = await ProjectStorageSelectionService.GetStatusAsync();
                await LogStartupTimingAsync(
                    "mindcanvas-storage-status-ready",
                    new
                    {
                        mode = storageStatus.CurrentMode.ToString(),
                        canUseLocalProjects = storageStatus.CanUseLocalProjects,
                        canUseCloudProjects = storageStatus.CanUseCloudProjects
                    });
                // The popup check runs after the storage status is known and before any board is
                // chosen.
                await MaybeOpenProjectPopupOnStartupAsync();

                // The remembered id is read before the sign-in check, so a cloud session waiting
                // for auth keeps its board id and nothing is cleared on that path.
                var boardIdToLoad = await SessionStatePersistence.LoadLastActiveBoardIdAsync();
                if (boardIdToLoad.HasValue)
                {
                    await LogToConsole($"[MainLayout] Found LastActiveBoardId: {boardIdToLoad}");
                }

                // Cloud mode without sign-in cannot list boards, so the run stops here, sets the
                // waiting flag, and re-renders so the layout can show the sign-in state.
                if (storageStatus.CurrentMode == ProjectStorageMode.Cloud && storageStatus.RequiresCloudSignIn)
                {
                    await LogToConsole("[MainLayout] Cloud project storage requires sign-in. Preserving board session and waiting for auth.");
                    _mindCanvasBootstrapWaitingForCloudSignIn = true;
                    await InvokeAsync(StateHasChanged);
                    return;
                }

                var availableBoards = await ProjectStorageSelectionService.GetBoardsAsync(storageStatus.CurrentMode);
                await LogToConsole($"[MainLayout] Boards found in DB: {availableBoards.Count}");
                await LogStartupTimingAsync(
                    "mindcanvas-board-list-ready",
                    new
                    {
                        mode = storageStatus.CurrentMode.ToString(),
                        boardCount = availableBoards.Count
                    });

                // An empty list when a board id is remembered suggests the database was not ready
                // yet, so initialization and listing are tried once more after 500 ms; with no
                // remembered id an empty list is accepted as is.
                if (!availableBoards.Any() && boardIdToLoad.HasValue)
                {
                    await LogToConsole("[MainLayout] No boards found on first try. Retrying DB initialization once...");
                    await Task.Delay(500);
                    await DatabaseService.InitializeAsync();
                    availableBoards = await ProjectStorageSelectionService.GetBoardsAsync(storageStatus.CurrentMode);
                    await LogToConsole($"[MainLayout] Boards found after retry: {availableBoards.Count}");
                }

                if (!availableBoards.Any())
                {
                    // The storage mode is switched only to the other one that is usable. For
                    // example, Auto with cloud usable becomes Cloud, and Cloud with local usable
                    // becomes Auto; any other case gives null and the mode stays as it was.
                    var fallbackMode = storageStatus.CurrentMode switch
                    {
                        ProjectStorageMode.Auto when storageStatus.CanUseCloudProjects => ProjectStorageMode.Cloud,
                        ProjectStorageMode.Cloud when storageStatus.CanUseLocalProjects => ProjectStorageMode.Auto,
                        _ => (ProjectStorageMode?)null
                    };

                    if (fallbackMode.HasValue)
                    {
                        await LogToConsole($"[MainLayout] No boards found in {storageStatus.CurrentMode}. Checking {fallbackMode.Value} storage before treating the session as stale...");
                        // The mode change is persisted through the selection service and the
                        // status is read again, so later steps use the new mode and not the old
                        // snapshot.
                        await ProjectStorageSelectionService.SetCurrentModeAsync(fallbackMode.Value);
                        storageStatus = await ProjectStorageSelectionService.GetStatusAsync();
                        availableBoards = await ProjectStorageSelectionService.GetBoardsAsync(storageStatus.CurrentMode);
                        await LogToConsole($"[MainLayout] Boards found after storage fallback: {availableBoards.Count}");
                    }
                }

                // Runs even when boards were found, because a local list holding only an empty
                // placeholder board is swapped for the cloud list.
                if (await ShouldFallbackFromPlaceholderLocalBoardAsync(storageStatus, availableBoards))
                {
                    await LogToConsole("[MainLayout] Local storage resolved to a single empty placeholder board. Falling back to cloud boards.");
                    await ProjectStorageSelectionService.SetCurrentModeAsync(ProjectStorageMode.Cloud);
                    storageStatus = await ProjectStorageSelectionService.GetStatusAsync();
                    availableBoards = await ProjectStorageSelectionService.GetBoardsAsync(storageStatus.CurrentMode);
                    await LogToConsole($"[MainLayout] Boards found after placeholder fallback: {availableBoards.Count}");
                }

                // Set true when the direct load below leaves the remembered board as the current
                // board; the else-if further down then skips the stale-session cleanup and default
                // board creation.
                var boardLoadFailed = false;
                // Set when the direct load throws an IOException, so the later empty-list branch
                // returns without clearing the session or creating a board.
                var unavailableBoardMessage = false;

                // With no listed boards but a remembered id, the board may still load by id, so a
                // direct load is tried before the session is treated as stale.
                if (!availableBoards.Any() && boardIdToLoad.HasValue)
                {
                    await LogToConsole("[MainLayout] Board list is empty. Trying direct LastActiveBoardId load before treating it as stale.");
                    try
                    {
                        await LogStartupTimingAsync("mindcanvas-board-file-load-start", new { boardId = boardIdToLoad.Value.ToString(), source = "direct-last-active" });
                        await MapStateService.LoadBoardAsync(boardIdToLoad.Value);
                        await LogStartupTimingAsync("mindcanvas-board-file-load-complete", new { boardId = boardIdToLoad.Value.ToString(), source = "direct-last-active", nodeCount = MapStateService.AllNodes.Count });
                        // Success is judged by whether the service now reports that board as
                        // current, not by the absence of an exception.
                        boardLoadFailed = MapStateService.CurrentBoardId == boardIdToLoad.Value;
                        if (boardLoadFailed)
                        {
                            await LogToConsole($"[MainLayout] ✅ Direct LastActiveBoardId load complete: {boardIdToLoad}");
                        }
                    }
                    catch (IOException unavailableException)
                    {
                        unavailableBoardMessage = true;
                        // An IOException means the board exists but cannot be opened, so the user
                        // is shown a failure for that board instead of the session being dropped.
                        await ShowBoardOpenFailureAsync(boardIdToLoad.Value, unavailableException);
                    }
                    catch (Exception ex)
                    {
                        // Other errors are only logged; the flags stay false, so the empty-list
                        // branch later clears the session and may create a default board.
                        await LogToConsole($"[MainLayout] Direct LastActiveBoardId load failed: {ex.Message}");
                    }
                }

                if (availableBoards.Any())
                {
                    if (boardIdToLoad.HasValue &&
                        availableBoards.Any(b => b.Id == boardIdToLoad.Value))
                    {
                        var targetBoardId = boardIdToLoad.Value;

                        // In hosted setups a different board may take precedence; when it does,
                        // the remembered id is overwritten too, so the cloud fallback steps below
                        // see the promoted board.
                        var hostedStartupBoardId = await ChooseHostedStartupBoardAsync(
                            storageStatus,
                            availableBoards,
                            targetBoardId);

                        if (hostedStartupBoardId.HasValue &&
                            hostedStartupBoardId.Value != targetBoardId)
                        {
                            await LogToConsole($"[MainLayout] Hosted startup promoted board {targetBoardId} -> {hostedStartupBoardId.Value}");
                            targetBoardId = hostedStartupBoardId.Value;
                            boardIdToLoad = targetBoardId;
                        }

                        await LogToConsole($"[MainLayout] Loading last active board: {targetBoardId}");
                        var loadStartTime = DateTime.Now;
                        await LogStartupTimingAsync("mindcanvas-board-file-load-start", new { boardId = targetBoardId.ToString(), source = "last-active" });
                        await TryLoadStartupBoardAsync(targetBoardId);
                        await LogStartupTimingAsync("mindcanvas-board-file-load-complete", new { boardId = targetBoardId.ToString(), source = "last-active", nodeCount = MapStateService.AllNodes.Count });
                        var loadEndTime = DateTime.Now;
                        await LogToConsole($"[MainLayout] ✅ Board load complete: {(loadEndTime - loadStartTime).TotalMilliseconds:F0}ms (LoadBoardAsync returned)");

                        // An empty last active board is replaced only when other boards exist to
                        // choose from; with a single board the empty one stays open.
                        if (!MapStateService.AllNodes.Any() && availableBoards.Count > 1)
                        {
                            var fallbackBoard = await FindFallbackBoardWithNodesAsync(availableBoards, targetBoardId);
                            if (fallbackBoard != null)
                            {
                                await LogToConsole($"[MainLayout] Last active board was empty. Falling back to non-empty board: {fallbackBoard.Id}");
                                loadStartTime = DateTime.Now;
                                await LogStartupTimingAsync("mindcanvas-board-file-load-start", new { boardId = fallbackBoard.Id.ToString(), source = "fallback-non-empty" });
                                await TryLoadStartupBoardAsync(fallbackBoard.Id);
                                await LogStartupTimingAsync("mindcanvas-board-file-load-complete", new { boardId = fallbackBoard.Id.ToString(), source = "fallback-non-empty", nodeCount = MapStateService.AllNodes.Count });
                                loadEndTime = DateTime.Now;
                                await LogToConsole($"[MainLayout] ✅ Fallback board load complete: {(loadEndTime - loadStartTime).TotalMilliseconds:F0}ms");
                            }
                        }
                    }
                    else
                    {
                        // Used when no board id was remembered or the remembered one is not in the
                        // list; the first entry as returned by the storage service is taken, which
                        // the log calls the most recent.
                        var mostRecent = availableBoards.First();
                        await LogToConsole($"[MainLayout] Loading most recent board: {mostRecent.Id}");
                        var loadStartTime = DateTime.Now;
                        await LogStartupTimingAsync("mindcanvas-board-file-load-start", new { boardId = mostRecent.Id.ToString(), source = "most-recent" });
                        await TryLoadStartupBoardAsync(mostRecent.Id);
                        await LogStartupTimingAsync("mindcanvas-board-file-load-complete", new { boardId = mostRecent.Id.ToString(), source = "most-recent", nodeCount = MapStateService.AllNodes.Count });
                        var loadEndTime = DateTime.Now;
                        await LogToConsole($"[MainLayout] ✅ Board load complete: {(loadEndTime - loadStartTime).TotalMilliseconds:F0}ms (LoadBoardAsync returned)");
                    }
                }
                else if (!boardLoadFailed)
                {
                    // The user has already been told the board could not be opened, so the session
                    // is kept and nothing else is tried.
                    if (unavailableBoardMessage)
                    {
                        return;
                    }

                    if (boardIdToLoad.HasValue)
                    {
                        await LogToConsole("[MainLayout] LastActiveBoardId exists but board list is empty after retry. Clearing stale board session.");
                        await SessionStatePersistence.ClearBoardSessionAsync();
                    }

                    // Default board creation needs storage that can be written; without it the run
                    // ends before the done flag is set, so a later call can try again.
                    if (!CanCreateDefaultBoard(storageStatus))
                    {
                        await LogToConsole("[MainLayout] No writable project storage is available. Skipping empty default board creation.");
                        return;
                    }

                    await LogToConsole("[MainLayout] No boards found. Creating empty default board.");
                    // The default board is created only when the cloud check allows it; otherwise
                    // the board list stays empty and the canvas has no nodes.
                    if (await EnsureCloudBoardCreationAllowedAsync(requireCloudMode: false))
                    {
                        var defaultBoard = await MapStateService.CreateEmptyBoardAsync("Untitled");
                        availableBoards = new List<BoardModel> { defaultBoard };
                    }
                }

                // This and the next step each run only while the canvas still has no nodes; after
                // a successful step the status and board list are read again so tab restore sees
                // the mode now in effect.
                if (!MapStateService.AllNodes.Any())
                {
                    if (await EnsureHostedBoardPreferenceIfCloudAccessibleAsync(storageStatus, boardIdToLoad))
                    {
                        storageStatus = await ProjectStorageSelectionService.GetStatusAsync();
                        availableBoards = await ProjectStorageSelectionService.GetBoardsAsync(storageStatus.CurrentMode);
                    }
                }

                if (!MapStateService.AllNodes.Any())
                {
                    if (await TryLoadCloudFallbackBoardAsync(storageStatus, availableBoards, boardIdToLoad))
                    {
                        storageStatus = await ProjectStorageSelectionService.GetStatusAsync();
                        availableBoards = await ProjectStorageSelectionService.GetBoardsAsync(storageStatus.CurrentMode);
                    }
                }

                // Tabs are restored against the final board list without loading their working
                // files; the returned count is how many tabs came back from storage.
                var restoredTabCount = await MapStateService.RestoreOpenTabs(availableBoards, loadWorkingFiles: false);

                var tabsRestored = restoredTabCount > 0;

                // The board on screen always gets a tab, even when restore returned none or left
                // it out; for example, zero restored tabs and a current board give one new tab
                // titled with that board or "Untitled".
                if (MapStateService.CurrentBoardId.HasValue &&
                    !MapStateService.OpenTabs.Any(tab => tab.BoardId == MapStateService.CurrentBoardId.Value))
                {
                    MapStateService.OpenTab(
                        MapStateService.CurrentBoardId.Value,
                        MapStateService.CurrentBoardTitle ?? "Untitled");
                    tabsRestored = true;
                }

                // The tab list is written back only when restore brought tabs back or a tab was
                // added here.
                if (tabsRestored)
                {
                    await MapStateService.PersistOpenTabs();
                }

                await LogStartupTimingAsync(
                    "mindcanvas-tabs-restored",
                    new
                    {
                        restoredOpenTabs = MapStateService.OpenTabs.Count,
                        restoredFromStorage = restoredTabCount,
                        createdFallbackTab = tabsRestored
                    });

                // Template nodes on the loaded canvas are rewritten for the current language; the
                // returned count is logged only when it is above zero.
                var localizedTemplateNodeCount = RelocalizeCurrentCanvasTemplateNodes();
                if (localizedTemplateNodeCount > 0)
                {
                    await LogToConsole($"[MainLayout] Relocalized {localizedTemplateNodeCount} template nodes for language '{LanguageService.CurrentCode}'.");
                }

                var bootstrapDurationMs = (DateTime.UtcNow - bootstrapStartedAt).TotalMilliseconds;

                await LogStartupTimingAsync(
                    "mindcanvas-bootstrap-complete",
                    new
                    {
                        currentBoardId = MapStateService.CurrentBoardId?.ToString(),
                        nodeCount = MapStateService.AllNodes.Count,
                        elapsedMs = bootstrapDurationMs
                    });

                // Set only after every step above has completed, so any early return or exception
                // leaves the bootstrap open to another attempt.
                _mindCanvasBootstrapped = true;
                await LogToConsole("[MainLayout] MindCanvas bootstrap completed.");
                // The re-render goes through InvokeAsync so it runs on the component's render
                // context after these awaits.
                await InvokeAsync(StateHasChanged);
                // The stored general settings (wheel swap, grid, snap) reach the canvas at its start,
                // not only from the dialog and the shortcuts.
                await ApplyGeneralSettingsToCanvasAsync(MapStateService.CurrentGeneralSettings);
            }
            finally
            {
                // Always cleared, including on early returns and exceptions, so the in-progress
                // guard never blocks later calls for good.
                _mindCanvasBootstrapInProgress = false;
            }
        }
    }
}
