using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages;

/// <summary>
/// The canvas page's visibility, state-change handling, node-state sync, background image loading
/// and clean-up. MainLayout keeps one MindMap alive behind every page and shows it on the canvas
/// routes only.
/// </summary>
public partial class MindMap : ComponentBase, IAsyncDisposable
{
    /// <summary>False while another page is shown; the canvas then stays loaded but hidden.</summary>
    [Parameter] public bool IsVisible { get; set; }

    private bool _previousIsVisible;
    private readonly SemaphoreSlim _renderingSemaphore = new(1, 1);
    private readonly SemaphoreSlim _assetRecoveryIndexSemaphore = new(1, 1);
    private readonly Dictionary<string, string> _recoverableAssetPathByStem = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _missingAssetSaveSync = new();
    private readonly HashSet<string> _missingAssetReportKeys = new(StringComparer.Ordinal);
    private readonly object _pendingNodeStateSyncLock = new();
    private readonly HashSet<Guid> _pendingNodeStateSyncIds = new();

    /// <summary>A render requested only to refresh the DOM for script work can be skipped once.</summary>
    protected override bool ShouldRender()
    {
        if (!_suppressNextRender)
            return true;

        _suppressNextRender = false;
        return false;
    }

    private NodeModel? FindNodeById(string nodeId)
        => Guid.TryParse(nodeId, out var id) ? StateService.GetNodeClone(id) : null;

    private bool IsStaleBoardLoad(Guid boardId, long loadVersion, string stage)
    {
        var stale = !IsBoardLoadCurrent(boardId, loadVersion);
        if (stale)
            Console.WriteLine($"[OnBoardLoadedHandler] Skipping stale board load at {stage}. Expected={boardId}, Current={StateService.CurrentBoardId}, Version={loadVersion}, Latest={Interlocked.Read(ref _boardLoadRenderVersion)}");
        return stale;
    }

    private void OnStateChange()
    {
        if (_isDisposing)
            return;

        _cachedNodes = StateService.AllNodes.ToList();
        _ = InvokeAsync(StateHasChanged);
    }

    private void OnNodeStatesSyncRequested(IReadOnlyList<Guid> nodeIds)
    {
        RequeueNodeStateSyncIds(nodeIds);
        SchedulePendingNodeStateSync();
    }

    private void OnNodeStatesImmediateSyncRequested(IReadOnlyList<Guid> nodeIds)
    {
        RequeueNodeStateSyncIds(nodeIds);
        _ = FlushPendingNodeStateSyncAsync();
    }

    private void RequeueNodeStateSyncIds(IEnumerable<Guid> nodeIds)
    {
        lock (_pendingNodeStateSyncLock)
        {
            foreach (var id in nodeIds)
                _pendingNodeStateSyncIds.Add(id);
        }
    }

    /// <summary>Sends the queued node states after a short pause, so a burst of changes is sent once.</summary>
    private void SchedulePendingNodeStateSync()
    {
        lock (_pendingNodeStateSyncLock)
        {
            if (_nodeStateSyncScheduled || _nodeStateSyncDisposed || _pendingNodeStateSyncIds.Count == 0)
                return;
            _nodeStateSyncScheduled = true;
        }

        _ = Task.Run(async () =>
        {
            await Task.Delay(NodeStateSyncDebounceMilliseconds);
            lock (_pendingNodeStateSyncLock)
                _nodeStateSyncScheduled = false;
            await FlushPendingNodeStateSyncAsync();
        });
    }

    /// <summary>
    /// Sends the queued states of upper-layer nodes to the script; while the canvas is hidden or
    /// not started, they stay queued for the next show.
    /// </summary>
    private Task FlushPendingNodeStateSyncAsync() => InvokeAsync(async () =>
    {
        if (_nodeStateSyncDisposed || !_jsRuntimeInitialized || !IsVisible)
            return;

        Guid[] ids;
        lock (_pendingNodeStateSyncLock)
        {
            ids = _pendingNodeStateSyncIds.ToArray();
            _pendingNodeStateSyncIds.Clear();
        }

        var visibleIds = ids.Where(id => CanvasLayerPolicy.UsesUpperLayer(StateService.GetNodeClone(id))).ToArray();
        if (visibleIds.Length == 0)
            return;

        try
        {
            var states = StateService.GetNodeSyncStates(visibleIds);
            if (states.Count > 0)
                await JS.InvokeVoidAsync("mindMap.syncNodeStates", states);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MindMap] Node state sync failed: {ex.Message}");
            RequeueNodeStateSyncIds(visibleIds);
        }
    });

    /// <summary>The signed-in user's access token for the script's authenticated asset requests.</summary>
    private async Task SyncAuthTokenToJsAsync()
    {
        try
        {
            var token = await AuthService.GetAccessTokenAsync();
            await JS.InvokeVoidAsync("mindMap.setAuthToken", token ?? string.Empty);
        }
        catch (JSDisconnectedException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MindMap] Auth token sync failed: {ex.Message}");
        }
    }

    /// <summary>Ctrl+Z on the canvas: undoes the newest board step; false when there is none.</summary>
    [JSInvokable]
    public bool UndoFromJs() => StateService.Undo();

    /// <summary>Ctrl+Y or Ctrl+Shift+Z on the canvas: redoes the newest undone step.</summary>
    [JSInvokable]
    public bool RedoFromJs() => StateService.Redo();

    /// <summary>Text typed into a note, sent by the script after a pause; recorded for undo.</summary>
    [JSInvokable]
    public void UpdateNodeContentFromJs(string nodeId, string content) => StateService.UpdateNodeContent(nodeId, content);

    /// <summary>A double-click on a node hands it to the plug-in of its content type, if there is one.</summary>
    [JSInvokable]
    public async Task NodeDoubleClickedFromJs(string nodeId)
    {
        var node = FindNodeById(nodeId);
        var plugin = node is null ? null : PluginManager.GetPlugin(node.ContentType);
        if (plugin is not null)
            await plugin.OnNodeDoubleClickedAsync(node!);
    }

    private List<object> ConvertNodesToJsObjects(IEnumerable<NodeModel> nodes)
        => nodes.Select(node => CreateJsAddNodePayload(node, ShouldUseLightweightNewNodePayload(node))).ToList();

    private Task LoadImagesInBackground(IEnumerable<NodeModel> nodes, Guid? boardId)
        => LoadImagesInBackground(nodes, boardId, null);

    /// <summary>
    /// Resolves the display URL of every asset-backed node and hands it to the script, one node at
    /// a time, stopping when another board load takes over.
    /// </summary>
    private Task LoadImagesInBackground(IEnumerable<NodeModel> nodes, Guid? boardId, long? loadVersion)
    {
        var assetNodes = nodes.Where(node => IsAssetBackedNodeType(node.ContentType)).ToList();
        if (assetNodes.Count == 0)
            return Task.CompletedTask;

        return Task.Run(async () =>
        {
            foreach (var node in assetNodes)
            {
                if (_isDisposing || !IsAssetLoadContextCurrent(boardId, loadVersion, "image-background", node.Id))
                    return;

                try
                {
                    // A blob URL is the asset this page loaded from browser storage, shown as it
                    // is: resolving it would put back the stored path, which local browser storage
                    // cannot turn into a URL. Anything else but a URL is not sent.
                    var loadedUrl = StateService.GetNodeClone(node.Id)?.Response ?? string.Empty;
                    var url = loadedUrl.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                        ? loadedUrl
                        : await ResolveNodeAssetUrl(node.Id.ToString());
                    if (!NodeAssetReferenceHelper.LooksLikeDirectUrl(url))
                        continue;

                    await InvokeAsync(() => JS.InvokeVoidAsync("mindMap.updateNodeContent", node.Id.ToString(), url).AsTask());
                }
                catch (JSDisconnectedException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MindMap] Background image load failed for {node.Id}: {ex.Message}");
                }
            }
        });
    }

    /// <summary>The values the script showed for a node replace the stored ones before it is deleted.</summary>
    private void ApplyDeleteSnapshot(DeleteNodeSnapshotDto snapshot)
    {
        if (!Guid.TryParse(snapshot.NodeId, out var nodeId))
            return;

        var node = StateService.GetNodeClone(nodeId);
        if (node is null)
            return;

        var changed = false;
        if (snapshot.Content is not null && snapshot.Content != node.Response)
        {
            node.Response = snapshot.Content;
            changed = true;
        }
        if (snapshot.Prompt is not null && snapshot.Prompt != node.Prompt)
        {
            node.Prompt = snapshot.Prompt;
            changed = true;
        }
        if (!string.IsNullOrWhiteSpace(snapshot.ContentType) && snapshot.ContentType != node.ContentType)
        {
            node.ContentType = snapshot.ContentType;
            changed = true;
        }

        if (changed)
            StateService.ReplaceNodeSnapshotWithoutUndo(node, raiseChangeEvent: false);
    }

    /// <summary>After a board load, the newsletter example button is shown when the board allows it.</summary>
    private async Task CheckNewsletterFlagAndGenerateAsync()
    {
        if (StateService.CanOpenNewsletterExample)
            await RefreshNewsletterAvailabilityAsync();
    }

    /// <summary>The directory plug-in's toolbar button adds a directory node at the view centre.</summary>
    private async Task HandlePluginButtonClicked(string pluginId)
    {
        if (!string.Equals(pluginId, "directory", StringComparison.OrdinalIgnoreCase))
            return;

        var (x, y) = await GetViewCentreAsync();
        var node = new NodeModel
        {
            ContentType = "directory",
            Prompt = "Local directory",
            Width = 200,
            Height = 100,
            PositionX = x,
            PositionY = y
        };
        await InvokeAsync(() => AddPreparedNodeToCanvasAsync(node, "Add directory"));
    }

    /// <summary>The world point at the centre of the canvas view; the origin when the script cannot tell.</summary>
    private async Task<(double X, double Y)> GetViewCentreAsync()
    {
        try
        {
            var camera = await JS.InvokeAsync<MindMapCameraState>("mindMap.getCameraState");
            return camera is null ? (0d, 0d) : (camera.X, camera.Y);
        }
        catch (JSException)
        {
            return (0d, 0d);
        }
    }

    /// <summary>The directory node's settings button opens its filter dialog.</summary>
    [JSInvokable]
    public Task OpenDirectorySettingsFromJs(string nodeId) => InvokeAsync(() =>
    {
        var node = FindNodeById(nodeId);
        if (node?.ContentType != "directory")
            return;
        _selectedDirectoryNode = node;
        _isDirectorySettingsVisible = true;
        // The click that selected the node may have asked to skip the next render.
        _suppressNextRender = false;
        StateHasChanged();
    });

    /// <summary>
    /// The dialog writes the filters into its copy of the node; each changed one is recorded on the
    /// board as an undoable step, and the next listing reads it.
    /// </summary>
    private void SaveDirectorySettings()
    {
        if (_selectedDirectoryNode is { } node)
        {
            foreach (var key in new[] { "Include", "Exclude" })
                StateService.UpdateNodeMetadata(node.Id, key, node.Metadata.GetValueOrDefault(key), "Change directory settings");
        }
        CloseDirectorySettings();
    }

    private void CloseDirectorySettings()
    {
        _isDirectorySettingsVisible = false;
        _selectedDirectoryNode = null;
    }

    private void ClosePdfDialog() => _isPdfDialogVisible = false;

    public async ValueTask DisposeAsync()
    {
        _isDisposing = true;
        _nodeStateSyncDisposed = true;
        StateService.OnChange -= OnStateChange;
        StateService.OnNodeStatesSyncRequested -= OnNodeStatesSyncRequested;
        StateService.OnNodeStatesImmediateSyncRequested -= OnNodeStatesImmediateSyncRequested;
        StateService.OnBoardLoaded -= OnBoardLoadedHandler;
        if (PluginEventHandler != null)
            PluginEventHandler.OnPluginButtonClicked -= HandlePluginButtonClicked;

        lock (_missingAssetSaveSync)
        {
            _missingAssetSaveCts?.Cancel();
        }

        try
        {
            if (_jsRuntimeInitialized)
                await JS.InvokeVoidAsync("mindMap.hide");
        }
        catch (JSDisconnectedException)
        {
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MindMap] Dispose hide failed: {ex.Message}");
        }

        dotNetHelper?.Dispose();
    }
}
