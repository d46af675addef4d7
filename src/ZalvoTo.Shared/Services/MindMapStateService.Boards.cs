using Microsoft.JSInterop;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Boards: which board is open, the tab row, opening and switching, and saving through the
/// project storage the user selected (or the database service when no selection service exists).
/// Saves of one board run one after another on its persistence tail.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    private readonly List<TabItem> _openTabs = new();
    /// <summary>The last view of boards left by a tab exit (title, nodes, camera).</summary>
    private readonly Dictionary<Guid, BoardSnapshot> _boardCache = new();
    private readonly SemaphoreSlim _switchLock = new(1, 1);
    private readonly object _boardPersistenceQueueLock = new();
    /// <summary>The last queued save of each board; a new save runs after it.</summary>
    private readonly Dictionary<Guid, Task> _boardPersistenceTails = new();
    /// <summary>Counts opens and switches, so a request can tell the view moved on.</summary>
    private long _canvasNavigationRequest;
    private int _creatingCanvas;
    private (ProjectStorageMode Mode, BoardMutationOwner SourceOwner, BoardModel Board)? _pendingCanvasCreation;
    private bool _skipNextTabSwitchSave;
    /// <summary>Set once the last session's tabs were read, so an open or switch writes the tab row from then on.</summary>
    private bool _openTabsRestored;

    /// <summary>The saves queued per board fit in this many changed nodes before a full write.</summary>
    private const int DeltaSaveMaxChangedNodes = 64;

    public Guid? CurrentBoardId
    {
        get { lock (_lock) return CurrentBoardIdLocked(); }
    }

    public string? CurrentBoardTitle
    {
        get { lock (_lock) return _hasActiveBoard ? _mindBoard.Title : null; }
    }

    /// <summary>The board an open or switch is bringing in; null while none is in flight.</summary>
    public Guid? CurrentBoardLoadTargetId
    {
        get { lock (_lock) return _boardLoadTargetId; }
    }

    /// <summary>Moves on every open and switch; a view compares it to drop a stale render.</summary>
    public long CurrentBoardLoadVersion
    {
        get { lock (_lock) return _boardOwnershipEpoch; }
    }

    public double LastLoadedCameraX { get; private set; }
    public double LastLoadedCameraY { get; private set; }
    public double LastLoadedCameraZ { get; private set; }
    public double LastLoadedCursorX { get; private set; }
    public double LastLoadedCursorY { get; private set; }

    /// <summary>"Saved", "Saving..." or "Save Failed": the outcome of the newest save.</summary>
    public string SyncStatus { get; private set; } = "Saved";

    public IReadOnlyList<TabItem> OpenTabs
    {
        get
        {
            lock (_lock)
            {
                // The open board's tab is dirty while it has changes no save has covered yet.
                foreach (var tab in _openTabs)
                    tab.IsDirty = tab.BoardId == CurrentBoardIdLocked() && (_hasContentChanges || _hasLayoutChanges);
                return _openTabs.ToList();
            }
        }
    }

    /// <summary>Adds a tab for the board, or renames the tab it already has.</summary>
    public void OpenTab(Guid boardId, string title)
    {
        lock (_lock)
        {
            var tab = _openTabs.Find(t => t.BoardId == boardId);
            if (tab == null) _openTabs.Add(new TabItem { BoardId = boardId, Title = title ?? "" });
            else tab.Title = title ?? tab.Title;
        }
        NotifyStateChanged();
    }

    /// <summary>Drops the tab of a board that never became current (a refused open).</summary>
    public void DiscardUnopenedTab(Guid boardId)
    {
        lock (_lock)
        {
            if (CurrentBoardIdLocked() == boardId) return;
            _openTabs.RemoveAll(t => t.BoardId == boardId);
            _boardCache.Remove(boardId);
        }
        NotifyStateChanged();
    }

    /// <summary>The next tab switch does not save the board it leaves (it was just flushed).</summary>
    public void SkipNextTabSwitchAutoSave() => _skipNextTabSwitchSave = true;

    /// <summary>
    /// Saves the open board, then opens the given one. Throws IOException when the open board
    /// cannot be saved or the other cannot be opened; the open board then stays current.
    /// </summary>
    public async Task SwitchToTab(Guid boardId)
    {
        if (CurrentBoardId == boardId) return;
        await _switchLock.WaitAsync();
        try
        {
            if (_skipNextTabSwitchSave) _skipNextTabSwitchSave = false;
            else if (CurrentBoardId != null &&
                     !await SaveBoardCoreAsync(persistTrigger: BoardPersistTrigger.TabSwitch, requireCommittedCurrentBoard: true))
                throw new IOException("The open board could not be saved, so it stays open.");
            await SwitchToTabCoreAsync(boardId);
        }
        finally { _switchLock.Release(); }
    }

    /// <summary>
    /// Brings the tabs of the last session back, keeping those whose board is still listed, under
    /// the listed title. loadWorkingFiles also reads each board now and keeps only the tabs whose
    /// board still opens.
    /// </summary>
    public async Task<int> RestoreOpenTabs(IEnumerable<BoardModel> availableBoards, bool loadWorkingFiles = true)
    {
        if (_sessionStatePersistence == null) return 0;
        var boards = availableBoards.GroupBy(b => b.Id).ToDictionary(g => g.Key, g => g.First());
        var saved = await _sessionStatePersistence.LoadOpenTabsAsync();
        var restored = 0;
        foreach (var tab in saved)
        {
            if (!boards.TryGetValue(tab.BoardId, out var board)) continue;
            if (loadWorkingFiles && board.Id != CurrentBoardId && await LoadBoardFromStorageAsync(board.Id) == null) continue;
            lock (_lock)
            {
                if (_openTabs.Exists(t => t.BoardId == tab.BoardId)) continue;
                _openTabs.Add(new TabItem { BoardId = board.Id, Title = board.Title });
            }
            restored++;
        }
        // The tab row keeps the saved order, the open board's tab among them.
        lock (_lock)
        {
            var order = saved.Select(t => t.BoardId).ToList();
            var sorted = _openTabs.OrderBy(t => order.IndexOf(t.BoardId) is var i && i < 0 ? int.MaxValue : i).ToList();
            _openTabs.Clear();
            _openTabs.AddRange(sorted);
        }
        _openTabsRestored = true;
        if (restored > 0) NotifyStateChanged();
        return restored;
    }

    public Task PersistOpenTabs()
    {
        if (_sessionStatePersistence == null) return Task.CompletedTask;
        List<SessionTabState> tabs;
        lock (_lock) tabs = _openTabs.Select(t => new SessionTabState { BoardId = t.BoardId, Title = t.Title }).ToList();
        return _sessionStatePersistence.PersistOpenTabsAsync(tabs);
    }

    /// <summary>Creates an empty board in the current storage and opens it.</summary>
    public async Task<BoardModel> CreateEmptyBoardAsync(string title)
    {
        var board = new BoardModel { Title = string.IsNullOrWhiteSpace(title) ? "Untitled" : title };
        await WriteBoardToStorageAsync(board, null);
        await SwitchToTabCoreAsync(board.Id, preloadedBoard: board);
        return board;
    }

    /// <summary>Opens the board; a board that cannot be read leaves the current one open.</summary>
    public Task LoadBoardAsync(Guid boardId) => SwitchToTabCoreAsync(boardId, suppressBlockingError: true);

    public Task<bool> SaveCurrentBoardAsync() =>
        SaveBoardCoreAsync(forceImmediate: true, requireCommittedCurrentBoard: true);

    /// <summary>
    /// Saves the open board. explicitTitle renames it first; overrideBoardId saves only while that
    /// board is the open one. The outcome is in <see cref="SyncStatus"/>.
    /// </summary>
    public Task SaveBoardAsync(string? explicitTitle = null, Guid? overrideBoardId = null, bool forceImmediate = false, bool startAutoExecute = false) =>
        SaveBoardCoreAsync(explicitTitle, overrideBoardId, forceImmediate, startAutoExecute);

    /// <summary>Saves the open board and waits for every queued board save; false when one failed.</summary>
    public async Task<bool> FlushBoardsForTransitionAsync()
    {
        var ok = CurrentBoardId == null || await SaveBoardCoreAsync(forceImmediate: true, requireCommittedCurrentBoard: true);
        Task[] tails;
        lock (_boardPersistenceQueueLock) tails = _boardPersistenceTails.Values.ToArray();
        try { await Task.WhenAll(tails); }
        catch { ok = false; }
        return ok && SyncStatus != "Save Failed";
    }

    /// <summary>Deletes the board from the given storage and closes its tab.</summary>
    public async Task DeletePersistedBoardAsync(ProjectStorageMode mode, Guid boardId)
    {
        await WaitForBoardPersistenceAsync(boardId);
        if (_projectStorageSelectionService != null)
            await _projectStorageSelectionService.DeleteBoardAsync(mode, boardId);
        else
            await RequireDatabase().DeleteBoardAsync(boardId);
        lock (_lock)
        {
            _openTabs.RemoveAll(t => t.BoardId == boardId);
            _boardCache.Remove(boardId);
        }
        await PersistOpenTabs();
        NotifyStateChanged();
    }

    /// <summary>Renames the board in storage, and the open board and its tab when it is open.</summary>
    public async Task PersistBoardTitleAsync(ProjectStorageMode mode, Guid boardId, string title)
    {
        if (_projectStorageSelectionService != null)
            await _projectStorageSelectionService.UpdateBoardTitleAsync(mode, boardId, title);
        else
            await RequireDatabase().UpdateBoardTitleAsync(boardId, title);
        lock (_lock)
        {
            if (CurrentBoardIdLocked() == boardId && _mindBoard.Title != title)
            {
                _mindBoard.Title = title;
                MarkBoardMutatedLocked();
            }
            foreach (var tab in _openTabs.Where(t => t.BoardId == boardId)) tab.Title = title;
            if (_boardCache.TryGetValue(boardId, out var cached)) cached.Title = title;
        }
        await PersistOpenTabs();
        NotifyStateChanged();
    }

    /// <summary>
    /// Writes a snapshot of the open board after the saves already queued for it. A board that
    /// was never saved becomes the current board here. False when the storage write failed or the
    /// board changed owner meanwhile.
    /// </summary>
    private async Task<bool> SaveBoardCoreAsync(
        string? explicitTitle = null,
        Guid? overrideBoardId = null,
        bool forceImmediate = false,
        bool startAutoExecute = false,
        BoardPersistTrigger persistTrigger = BoardPersistTrigger.AutoSave,
        bool requireCommittedCurrentBoard = false,
        ProjectStorageMode? pinnedMode = null)
    {
        // The page holds the camera; the saved board keeps where the user was looking.
        var cameraBoardId = CurrentBoardId;
        CameraStateDto? camera = null;
        try { camera = await _jsRuntime.InvokeAsync<CameraStateDto?>("mindMap.getCameraState"); } catch { }
        BoardMutationOwner owner;
        lock (_lock)
        {
            if (_boardLoadTargetId != null) return false;
            if (camera != null && _mindBoard.Id == cameraBoardId)
            {
                (_mindBoard.LastCameraX, _mindBoard.LastCameraY, _mindBoard.LastCameraZ) = (camera.x, camera.y, camera.z);
                (_mindBoard.LastCursorX, _mindBoard.LastCursorY) = (camera.cursorX, camera.cursorY);
            }
            if (overrideBoardId is Guid expected && (!_hasActiveBoard || _mindBoard.Id != expected)) return false;
            if (!string.IsNullOrWhiteSpace(explicitTitle) && _mindBoard.Title != explicitTitle)
            {
                _mindBoard.Title = explicitTitle;
                MarkBoardMutatedLocked();
            }
            if (!_hasActiveBoard)
            {
                // The unsaved board becomes the current board under its own id.
                _hasActiveBoard = true;
                AdvanceBoardOwnershipLocked();
            }
            owner = CaptureBoardMutationOwnerLocked();
            foreach (var tab in _openTabs.Where(t => t.BoardId == _mindBoard.Id)) tab.Title = _mindBoard.Title;
        }
        SyncStatus = "Saving...";
        NotifyStateChanged();
        var saved = await EnqueueBoardPersistenceAsync(owner.BoardId!.Value, () => PersistOwnedBoardAsync(owner, pinnedMode), requireCurrentBoard: false);
        if (!IsBoardMutationOwnerCurrent(owner) && requireCommittedCurrentBoard)
            saved = false;
        SyncStatus = saved ? "Saved" : "Save Failed";
        if (saved && persistTrigger != BoardPersistTrigger.CloseTab)
            await PersistLastActiveBoardAsync(owner.BoardId.Value);
        NotifyStateChanged();
        return saved;
    }

    /// <summary>
    /// Runs the operation after every persistence operation already queued for the board.
    /// requireCurrentBoard skips it (answering the default) when that board is no longer open at
    /// its turn. An earlier failed operation does not stop a later one.
    /// </summary>
    private Task<T> EnqueueBoardPersistenceAsync<T>(Guid boardId, Func<Task<T>> operation, bool requireCurrentBoard)
    {
        lock (_boardPersistenceQueueLock)
        {
            var previous = _boardPersistenceTails.GetValueOrDefault(boardId) ?? Task.CompletedTask;
            var next = RunAfterAsync(previous);
            _boardPersistenceTails[boardId] = next;
            _ = next.ContinueWith(done =>
            {
                lock (_boardPersistenceQueueLock)
                    if (_boardPersistenceTails.GetValueOrDefault(boardId) == done)
                        _boardPersistenceTails.Remove(boardId);
            }, TaskScheduler.Default);
            return next;
        }

        async Task<T> RunAfterAsync(Task previous)
        {
            try { await previous; } catch { /* the earlier operation reported its own failure */ }
            if (requireCurrentBoard && CurrentBoardId != boardId) return default!;
            return await operation();
        }
    }

    private async Task WaitForBoardPersistenceAsync(Guid boardId)
    {
        Task? tail;
        lock (_boardPersistenceQueueLock) tail = _boardPersistenceTails.GetValueOrDefault(boardId);
        if (tail != null)
            try { await tail; } catch { }
    }

    /// <summary>
    /// Writes the board the owner stamp names. The changes made up to the snapshot count as saved
    /// only when no newer change arrived during the write.
    /// </summary>
    private async Task<bool> PersistOwnedBoardAsync(BoardMutationOwner owner, ProjectStorageMode? pinnedMode)
    {
        BoardModel snapshot;
        lock (_lock)
        {
            if (!IsBoardMutationOwnerCurrentLocked(owner)) return false;
            _mindBoard.UpdatedAt = DateTime.UtcNow;
            snapshot = SnapshotBoardLocked();
        }
        try
        {
            await WriteBoardToStorageAsync(snapshot, pinnedMode);
        }
        catch (Exception ex)
        {
            await LogToConsole($"[SaveBoardAsync] Save of {snapshot.Id:D} failed: {ex.Message}");
            return false;
        }
        lock (_lock)
        {
            if (!IsBoardMutationOwnerCurrentLocked(owner)) return false;
            if (_mindBoard.MutationVersion == snapshot.MutationVersion)
            {
                _hasContentChanges = false;
                _hasLayoutChanges = false;
            }
        }
        return true;
    }

    /// <summary>
    /// Opens the board: a load target is set while the board is read (every earlier stamp turns
    /// stale either way; a board taken from the caller needs none), beforeModelCommit runs, and the board becomes
    /// current. A failed read or commit rolls back to the board that was open.
    /// </summary>
    private async Task SwitchToTabCoreAsync(
        Guid boardId,
        bool suppressBlockingError = false,
        BoardModel? preloadedBoard = null,
        Action? beforeModelCommit = null,
        Action? rollbackBeforeConfirm = null)
    {
        // The Canvas creation command's own open (it passes beforeModelCommit) is not a move away from its request.
        if (beforeModelCommit == null) Interlocked.Increment(ref _canvasNavigationRequest);
        long loadEpoch;
        lock (_lock)
        {
            // A preloaded board opens without a wait, so the open board stays settled for beforeModelCommit.
            _boardLoadTargetId = preloadedBoard == null ? boardId : null;
            AdvanceBoardOwnershipLocked();
            loadEpoch = _boardOwnershipEpoch;
        }

        BoardModel? board = preloadedBoard;
        try
        {
            board ??= await LoadBoardFromStorageAsync(boardId);
            if (board == null || board.Id != boardId)
                throw new IOException("The board could not be read from storage.");
            lock (_lock)
                if (_boardOwnershipEpoch != loadEpoch)
                    throw new OperationCanceledException("A newer board open replaced this one.");
            beforeModelCommit?.Invoke();
        }
        catch (Exception ex)
        {
            var rolledBack = false;
            lock (_lock)
            {
                if (_boardOwnershipEpoch == loadEpoch)
                {
                    _boardLoadTargetId = null;
                    AdvanceBoardOwnershipLocked();
                    rolledBack = true;
                }
            }
            if (rolledBack) rollbackBeforeConfirm?.Invoke();
            NotifyStateChanged();
            await LogToConsole($"[SwitchToTab] Board {boardId:D} was not opened: {ex.Message}");
            if (suppressBlockingError || ex is OperationCanceledException) return;
            throw ex as IOException ?? new IOException(ex.Message, ex);
        }

        BoardModel loaded;
        lock (_lock)
        {
            _mindBoard = board;
            _mindBoard.Nodes ??= new List<NodeModel>();
            _mindBoard.Metadata ??= new Dictionary<string, string>();
            _hasActiveBoard = true;
            _boardLoadTargetId = null;
            AdvanceBoardOwnershipLocked();
            _hasContentChanges = false;
            _hasLayoutChanges = false;
            _selectedNodeId = null;
            _selectedNodeSnapshot = null;
            // Undo history belongs to one board; its steps name nodes of the board left behind.
            _undoRedo.Clear();
            LastLoadedCameraX = board.LastCameraX;
            LastLoadedCameraY = board.LastCameraY;
            LastLoadedCameraZ = board.LastCameraZ;
            LastLoadedCursorX = board.LastCursorX;
            LastLoadedCursorY = board.LastCursorY;
            if (!_openTabs.Exists(t => t.BoardId == boardId))
                _openTabs.Add(new TabItem { BoardId = boardId, Title = board.Title });
            // No run survives a reload: Tasks left running or planning with no live run in this page
            // are recovered on clones and written back without undo, as an independent Task's are.
            // A Program occurrence's Task (and so its steps) is left to its Program's sweep, which
            // holds that work for recovery review.
            var transient = _allNodes.Where(n => !_canvasTaskRuns.ContainsKey(n.Id)).Select(n => n.Clone())
                .Where(n => !n.Metadata.ContainsKey(TaskBusinessProgramRuntimePolicy.OccurrenceIdKey)).ToArray();
            if (RecoverInterruptedCanvasTasks(transient)) foreach (var node in transient) ReplaceNodeSnapshotWithoutUndo(node, false);
            loaded = SnapshotBoardLocked();
        }
        await EnsureSettingsLoadedAsync();
        await PersistLastActiveBoardAsync(boardId);
        if (_openTabsRestored) await PersistOpenTabs();
        RaiseBoardLoaded(loaded);
        RefreshTaskBusinessProgramTimerWakesForCurrentBoard();
        NotifyStateChanged();
    }

    private async Task PersistLastActiveBoardAsync(Guid boardId)
    {
        if (_sessionStatePersistence != null)
            await _sessionStatePersistence.PersistLastActiveBoardIdAsync(boardId);
    }

    /// <summary>Reads the board from the selected storage, or null.</summary>
    private async Task<BoardModel?> LoadBoardFromStorageAsync(Guid boardId)
    {
        if (_projectStorageSelectionService != null)
        {
            var mode = await _projectStorageSelectionService.GetCurrentModeAsync();
            return await _projectStorageSelectionService.LoadBoardAsync(mode, boardId);
        }
        return await RequireDatabase().LoadBoardAsync(boardId);
    }

    private async Task WriteBoardToStorageAsync(BoardModel board, ProjectStorageMode? pinnedMode)
    {
        if (_projectStorageSelectionService != null)
        {
            var mode = pinnedMode ?? await _projectStorageSelectionService.GetCurrentModeAsync();
            await _projectStorageSelectionService.SaveBoardAsync(mode, board);
        }
        else
        {
            await RequireDatabase().SaveBoardAsync(board);
        }
    }

    private IDatabaseService RequireDatabase() =>
        _databaseService ?? _serviceProvider.GetService<IDatabaseService>()
        ?? throw new InvalidOperationException("No project storage is available.");

    /// <summary>A deep copy of the open board; the caller holds <see cref="_lock"/>.</summary>
    private BoardModel SnapshotBoardLocked() => new()
    {
        Id = _mindBoard.Id,
        UserId = _mindBoard.UserId,
        Title = _mindBoard.Title,
        Description = _mindBoard.Description,
        ThumbnailUrl = _mindBoard.ThumbnailUrl,
        IsPublic = _mindBoard.IsPublic,
        Nodes = _mindBoard.Nodes.Select(n => n.Clone()).ToList(),
        Cycles = _mindBoard.Cycles.Select(c => CycleModel.Clone(c)!).ToList(),
        Metadata = _mindBoard.Metadata?.ToDictionary(x => x.Key, x => x.Value) ?? new Dictionary<string, string>(),
        NodeCounter = _mindBoard.NodeCounter,
        CyclePlusOffsetX = _mindBoard.CyclePlusOffsetX,
        CyclePlusOffsetY = _mindBoard.CyclePlusOffsetY,
        MutationVersion = _mindBoard.MutationVersion,
        CreatedAt = _mindBoard.CreatedAt,
        UpdatedAt = _mindBoard.UpdatedAt,
        LastOpenedAt = _mindBoard.LastOpenedAt,
        SyncedCloudBoardId = _mindBoard.SyncedCloudBoardId,
        LastSyncedAt = _mindBoard.LastSyncedAt,
        LastCloudCopyStatus = _mindBoard.LastCloudCopyStatus,
        LastCameraX = _mindBoard.LastCameraX,
        LastCameraY = _mindBoard.LastCameraY,
        LastCameraZ = _mindBoard.LastCameraZ,
        LastCursorX = _mindBoard.LastCursorX,
        LastCursorY = _mindBoard.LastCursorY,
        CameraBookmarks = _mindBoard.CameraBookmarks
    };
}
