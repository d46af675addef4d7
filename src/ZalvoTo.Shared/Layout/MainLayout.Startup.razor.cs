using Microsoft.AspNetCore.Components;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Layout;

/// <summary>
/// The start-up helpers of BootstrapMindCanvasEditorAsync: which storage and board to open, and the
/// fallbacks to cloud boards when the local storage holds nothing worth opening.
/// </summary>
public partial class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>Starts the canvas once the canvas route is shown; later calls return at once.</summary>
    private async Task EnsureMindCanvasBootstrapAsync()
    {
        if (!IsOnMindMapPage || _isDisposed)
            return;

        try
        {
            await BootstrapMindCanvasEditorAsync();
        }
        catch (Exception ex)
        {
            // A failed start leaves the canvas empty but the layout usable; the next render retries.
            await LogToConsole($"[MainLayout] MindCanvas bootstrap failed: {ex.Message}");
        }
    }

    /// <summary>Loads a start-up board; a board that exists but cannot be opened is reported.</summary>
    private async Task TryLoadStartupBoardAsync(Guid boardId)
    {
        try
        {
            await MapStateService.LoadBoardAsync(boardId);
        }
        catch (IOException unavailable)
        {
            await ShowBoardOpenFailureAsync(boardId, unavailable);
        }
        catch (Exception ex)
        {
            await LogToConsole($"[MainLayout] Start-up board {boardId} failed to load: {ex.Message}");
        }
    }

    private async Task ShowBoardOpenFailureAsync(Guid boardId, Exception failure)
    {
        await LogToConsole($"[MainLayout] Board {boardId} could not be opened: {failure.Message}");
        SetMindCanvasToolbarHint("Canvas unavailable", failure.Message, null);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>The web app served from a host other than this machine (not the desktop shell).</summary>
    private bool IsHostedWebApp()
    {
        if (Services.GetService(typeof(IAppEnvironment)) is IAppEnvironment { IsNativeApp: true })
            return false;

        var host = new Uri(NavManager.BaseUri).Host;
        return !string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            && host != "127.0.0.1"
            && host != "[::1]";
    }

    /// <summary>A board counts as used when it has a description, a thumbnail or its own title.</summary>
    private static bool HasMeaningfulBoardSummary(BoardModel board)
        => !string.IsNullOrWhiteSpace(board.Description)
            || !string.IsNullOrWhiteSpace(board.ThumbnailUrl)
            || (!string.IsNullOrWhiteSpace(board.Title)
                && !string.Equals(board.Title.Trim(), "Untitled", StringComparison.OrdinalIgnoreCase));

    /// <summary>The cloud boards the account can see, or none when cloud projects are not usable.</summary>
    private async Task<List<BoardModel>> GetCloudBoardsForFallbackAsync()
    {
        try
        {
            var status = await ProjectStorageSelectionService.GetStatusAsync();
            if (!status.CanUseCloudProjects || status.RequiresCloudSignIn)
                return new List<BoardModel>();

            return await ProjectStorageSelectionService.GetBoardsAsync(ProjectStorageMode.Cloud) ?? new List<BoardModel>();
        }
        catch (Exception ex)
        {
            await LogToConsole($"[MainLayout] Cloud board list unavailable: {ex.Message}");
            return new List<BoardModel>();
        }
    }

    /// <summary>
    /// True when local storage holds only one board that is empty and unnamed while the account
    /// has cloud boards, so the cloud boards are the ones to open.
    /// </summary>
    private async Task<bool> ShouldFallbackFromPlaceholderLocalBoardAsync(ProjectStorageStatus storageStatus, List<BoardModel> availableBoards)
    {
        if (storageStatus.CurrentMode != ProjectStorageMode.Local
            || !storageStatus.CanUseCloudProjects
            || availableBoards.Count != 1
            || HasMeaningfulBoardSummary(availableBoards[0]))
        {
            return false;
        }

        try
        {
            var board = await ProjectStorageSelectionService.LoadBoardAsync(storageStatus.CurrentMode, availableBoards[0].Id);
            if (board?.Nodes is { Count: > 0 })
                return false;
        }
        catch (Exception ex)
        {
            await LogToConsole($"[MainLayout] Placeholder check failed: {ex.Message}");
            return false;
        }

        return (await GetCloudBoardsForFallbackAsync()).Count > 0;
    }

    /// <summary>
    /// In the hosted web app an empty last-active board gives way to the first listed board with
    /// nodes; elsewhere, or when none has nodes, the last-active board stays.
    /// </summary>
    private async Task<Guid?> ChooseHostedStartupBoardAsync(ProjectStorageStatus storageStatus, List<BoardModel> availableBoards, Guid targetBoardId)
    {
        if (!IsHostedWebApp())
            return targetBoardId;

        try
        {
            var target = await ProjectStorageSelectionService.LoadBoardAsync(storageStatus.CurrentMode, targetBoardId);
            if (target is not null && (target.Nodes is { Count: > 0 } || HasMeaningfulBoardSummary(target)))
                return targetBoardId;
        }
        catch (Exception ex)
        {
            await LogToConsole($"[MainLayout] Hosted start-up probe failed for {targetBoardId}: {ex.Message}");
        }

        return (await FindFallbackBoardWithNodesAsync(availableBoards, targetBoardId))?.Id ?? targetBoardId;
    }

    /// <summary>Cloud boards may be made only with a signed-in account below its board limit.</summary>
    private static bool CanCreateDefaultBoard(ProjectStorageStatus storageStatus)
        => storageStatus.CurrentMode == ProjectStorageMode.Cloud
            ? storageStatus.CanUseCloudProjects && storageStatus.CanCreateCloudBoards && !storageStatus.RequiresCloudSignIn
            : storageStatus.CanUseLocalProjects;

    /// <summary>
    /// False, with the reason shown, when the cloud refuses a new board; outside cloud mode a
    /// board may be made unless cloud mode is required.
    /// </summary>
    private async Task<bool> EnsureCloudBoardCreationAllowedAsync(bool requireCloudMode)
    {
        var status = await ProjectStorageSelectionService.GetStatusAsync();
        if (status.CurrentMode != ProjectStorageMode.Cloud)
            return !requireCloudMode;

        if (status.CanCreateCloudBoards && status.CurrentCloudBoardCount < status.CloudBoardLimit)
            return true;

        SetMindCanvasToolbarHint("Cloud projects", status.CloudLimitMessage ?? "No more cloud boards can be created on this plan.", null);
        await InvokeAsync(StateHasChanged);
        return false;
    }

    /// <summary>
    /// Outside cloud mode, opens the last-active board, else the first cloud board with nodes,
    /// from the cloud account; true when a cloud board was opened.
    /// </summary>
    private async Task<bool> TryLoadCloudFallbackBoardAsync(ProjectStorageStatus storageStatus, List<BoardModel> availableBoards, Guid? boardIdToLoad)
    {
        if (storageStatus.CurrentMode == ProjectStorageMode.Cloud || !storageStatus.CanUseCloudProjects)
            return false;

        var cloudBoards = await GetCloudBoardsForFallbackAsync();
        if (cloudBoards.Count == 0)
            return false;

        var candidate = boardIdToLoad.HasValue ? cloudBoards.FirstOrDefault(board => board.Id == boardIdToLoad.Value) : null;
        foreach (var board in candidate is null ? cloudBoards : cloudBoards.Prepend(candidate))
        {
            try
            {
                var loaded = await ProjectStorageSelectionService.LoadBoardAsync(ProjectStorageMode.Cloud, board.Id);
                if (loaded?.Nodes is not { Count: > 0 })
                    continue;

                await LogToConsole($"[MainLayout] Local canvas empty; opening cloud board {board.Id}.");
                await ProjectStorageSelectionService.SetCurrentModeAsync(ProjectStorageMode.Cloud);
                await MapStateService.LoadBoardAsync(board.Id);
                return true;
            }
            catch (Exception ex)
            {
                await LogToConsole($"[MainLayout] Cloud fallback probe failed for {board.Id}: {ex.Message}");
            }
        }

        return false;
    }

    /// <summary>
    /// Template nodes are made in the language chosen when they were created and carry no other
    /// language's text, so none can be translated afterwards.
    /// </summary>
    private int RelocalizeCurrentCanvasTemplateNodes() => 0;
}
