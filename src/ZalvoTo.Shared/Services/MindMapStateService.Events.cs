using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Change notification: OnChange for views, node sync requests for the canvas script, the
/// board-loaded event, and batching that folds many changes into one notification.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>Raised after any state change the views may show.</summary>
    public event Action? OnChange;
    /// <summary>Nodes whose drawn state the canvas should refresh on its next pass.</summary>
    public event Action<IReadOnlyList<Guid>>? OnNodeStatesSyncRequested;
    /// <summary>Nodes whose drawn state the canvas should refresh at once.</summary>
    public event Action<IReadOnlyList<Guid>>? OnNodeStatesImmediateSyncRequested;
    /// <summary>Raised with a copy of the board once a load or switch made it current.</summary>
    public event Action<BoardModel>? OnBoardLoaded;

    private int _batchUpdateDepth;
    private bool _batchChangePending;
    private readonly HashSet<Guid> _batchChangedNodeIds = new();
    private bool _hasContentChanges;
    private bool _hasLayoutChanges;

    /// <summary>
    /// Until the matching <see cref="EndBatchUpdate"/>, changes are collected and announced once.
    /// Batches nest.
    /// </summary>
    public void BeginBatchUpdate()
    {
        lock (_lock)
            _batchUpdateDepth++;
    }

    public void EndBatchUpdate()
    {
        Guid[] changed;
        lock (_lock)
        {
            if (_batchUpdateDepth == 0 || --_batchUpdateDepth > 0 || !_batchChangePending)
                return;
            _batchChangePending = false;
            changed = _batchChangedNodeIds.ToArray();
            _batchChangedNodeIds.Clear();
        }
        if (changed.Length > 0)
            OnNodeStatesSyncRequested?.Invoke(changed);
        OnChange?.Invoke();
    }

    /// <summary>
    /// Announces a change. markDirty records it as unsaved content or layout of the open board;
    /// the given nodes are also sent to the canvas for a redraw.
    /// </summary>
    private void NotifyStateChanged(
        bool markDirty = false,
        IReadOnlyCollection<Guid>? changedNodeIds = null,
        DirtyChangeKind dirtyKind = DirtyChangeKind.Content)
    {
        lock (_lock)
        {
            if (markDirty)
            {
                if (dirtyKind == DirtyChangeKind.Layout) _hasLayoutChanges = true;
                else _hasContentChanges = true;
                ScheduleAutoSave();
            }
            if (_batchUpdateDepth > 0)
            {
                _batchChangePending = true;
                if (changedNodeIds != null) _batchChangedNodeIds.UnionWith(changedNodeIds);
                return;
            }
        }
        if (changedNodeIds is { Count: > 0 })
            OnNodeStatesSyncRequested?.Invoke(changedNodeIds.ToArray());
        OnChange?.Invoke();
    }

    /// <summary>Asks the canvas to redraw the nodes (once per batch while a batch is open).</summary>
    private void RequestNodeStatesSync(IReadOnlyCollection<Guid> nodeIds)
    {
        lock (_lock)
        {
            if (_batchUpdateDepth > 0)
            {
                _batchChangePending = true;
                _batchChangedNodeIds.UnionWith(nodeIds);
                return;
            }
        }
        if (nodeIds.Count > 0)
            OnNodeStatesSyncRequested?.Invoke(nodeIds.ToArray());
    }

    /// <summary>
    /// Runs a canvas change after the current call has finished, and only while the board it was
    /// queued on is still open.
    /// </summary>
    private void QueueBoardUiMutation(Action mutation, string? description = null)
    {
        var owner = CaptureBoardMutationOwner();
        _ = RunQueuedBoardUiMutationAsync(owner, mutation, description);
    }

    private async Task RunQueuedBoardUiMutationAsync(BoardMutationOwner owner, Action mutation, string? description)
    {
        await Task.Yield();
        try
        {
            if (!TryExecuteBoardOwnerMutation(owner, mutation))
                await LogToConsole($"[MindMapStateService] Skipped {description ?? "a board update"}: the Canvas changed.");
        }
        catch (Exception ex)
        {
            await LogToConsole($"[MindMapStateService] {description ?? "A board update"} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Calls the canvas script while the board is still the one the owner stamp names. False when
    /// the board changed before or during the call; script errors reach the caller.
    /// </summary>
    private async Task<bool> TryInvokeBoardOwnerJsMutationAsync(BoardMutationOwner owner, string identifier, params object?[] args)
    {
        if (!IsBoardMutationOwnerCurrent(owner)) return false;
        await _jsRuntime.InvokeVoidAsync(identifier, args);
        return IsBoardMutationOwnerCurrent(owner);
    }

    /// <summary>True while the given open board has content edits no save has covered.</summary>
    private bool HasContentChanges(Guid boardId)
    {
        lock (_lock)
            return CurrentBoardIdLocked() == boardId && _hasContentChanges;
    }

    /// <summary>True while the given open board has moves or resizes no save has covered.</summary>
    private bool HasLayoutChanges(Guid boardId)
    {
        lock (_lock)
            return CurrentBoardIdLocked() == boardId && _hasLayoutChanges;
    }

    private void RaiseBoardLoaded(BoardModel board) => OnBoardLoaded?.Invoke(board);

    /// <summary>Writes a diagnostic line to the log (the browser console on the web).</summary>
    private Task LogToConsole(string message)
    {
        if (_logger != null)
            _logger.LogInformation("{Message}", message);
        else
            Console.WriteLine(message);
        return Task.CompletedTask;
    }
}
