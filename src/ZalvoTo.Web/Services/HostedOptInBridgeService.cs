/*
 * Routes every bridge call through an opt-in check made on each call. Before each operation it
 * asks the browser, through JS interop, whether hosted local access is on. The call then goes
 * either to a shared UnavailableBridgeService or to a single WebBridgeService, created on first
 * need, aimed at the configured local URL. The enabled bridge is built at most once, under a lock,
 * and kept for the life of this object even if the opt-in later turns off. Event subscriptions are
 * recorded here, so ones made before the bridge exists are attached when it is created.
 */
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Keeps hosted-site local bridge access disabled by default.
///
/// The actual browser-to-127.0.0.1 bridge object is created only after the user
/// enables hosted local access from the website UI. This prevents normal
/// site visitors from automatically scanning their localhost bridge.
/// </summary>
public sealed class HostedOptInBridgeService : IBridgeService
{
    private const string HostedLocalBridgeStorageKey = "VelleLin.AllowHostedLocalBridge";

    private readonly IJSRuntime _jsRuntime;
    /// <summary>
    /// Fallback target returned by ResolveBridgeAsync whenever the opt-in check is false or throws;
    /// the event handlers recorded below are never attached to it.
    /// </summary>
    private readonly UnavailableBridgeService _disabledBridge = new();
    /// <summary>
    /// One lock guards both bridge creation and the handler list, so a handler is attached exactly
    /// once: it is either copied during creation or added directly afterwards, never both.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Fixed at construction after normalization; every WebBridgeService created here uses this
    /// value.
    /// </summary>
    private readonly string _bridgeUrl;

    /// <summary>
    /// Null until the first call that passes the opt-in check; once set it is never cleared or
    /// replaced, even if the user later turns hosted access off.
    /// </summary>
    private WebBridgeService? _enabledBridge;
    /// <summary>
    /// Multicast record of all current subscribers, kept even while no enabled bridge exists so
    /// GetOrCreateEnabledBridge can replay them onto the new instance.
    /// </summary>
    private Action<BridgeEvent>? _bridgeEventHandlers;

    /// <summary>
    /// Passing null or whitespace explicitly gives the same URL as omitting the argument, because
    /// NormalizeBridgeUrl falls back to the same default.
    /// </summary>
    public HostedOptInBridgeService(IJSRuntime jsRuntime, string? bridgeUrl = "http://127.0.0.1:5147")
    {
        _jsRuntime = jsRuntime;
        _bridgeUrl = NormalizeBridgeUrl(bridgeUrl);
    }

    /// <summary>
    /// Custom accessors let subscribers register before hosted access is enabled; the handler is
    /// stored here and mirrored onto the enabled bridge only if one already exists.
    /// </summary>
    public event Action<BridgeEvent>? OnBridgeEvent
    {
        add
        {
            lock (_sync)
            {
                // Recording comes first so a bridge created later still picks this handler up;
                // combining with null is a no-op, so a null value changes nothing.
                _bridgeEventHandlers += value;

                // If the bridge already exists it missed the replay, so the handler is attached to
                // it directly inside the same lock.
                if (_enabledBridge is not null && value is not null)
                    _enabledBridge.OnBridgeEvent += value;
            }
        }
        remove
        {
            lock (_sync)
            {
                // Removing a handler that was never added leaves the list unchanged; with a
                // duplicate subscription, one occurrence is removed from each list.
                _bridgeEventHandlers -= value;

                if (_enabledBridge is not null && value is not null)
                    _enabledBridge.OnBridgeEvent -= value;
            }
        }
    }

    /// <summary>
    /// Reads only the kept enabled bridge and does not run the opt-in check, so it is false before
    /// first creation and reflects that instance even after access is turned off.
    /// </summary>
    public bool IsConnected => _enabledBridge?.IsConnected == true;

    /// <summary>
    /// Each call runs its own opt-in check, so enabling access in the UI takes effect on the next
    /// call without recreating this service.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        // The result is whatever the resolved bridge reports; while access is off that is the
        // unavailable bridge's answer, not a network attempt.
        return await bridge.ConnectAsync(cancellationToken);
    }

    public async Task<bool> CheckStatusAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.CheckStatusAsync(cancellationToken);
    }

    public async Task<BridgeRuntimeStatus?> GetRuntimeStatusAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.GetRuntimeStatusAsync(cancellationToken);
    }

    public async Task<BridgeRuntimeStatus> RefreshRuntimeStatusAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.RefreshRuntimeStatusAsync(cancellationToken);
    }

    public async Task<BridgeRemoteHubStatus?> GetRemoteHubStatusAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.GetRemoteHubStatusAsync(cancellationToken);
    }

    public async Task<BridgeRemoteDeviceList?> GetRemoteDevicesAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.GetRemoteDevicesAsync(cancellationToken);
    }

    public async Task<BridgeRemoteFrameList?> GetRemoteFramesAsync(IReadOnlyList<string>? deviceIds = null, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.GetRemoteFramesAsync(deviceIds, cancellationToken);
    }

    /// <summary>
    /// Optional defaults here are bound at the caller's compile time, and all values are forwarded
    /// explicitly, so the inner service's own defaults never apply; for example an omitted leaseMs
    /// reaches the bridge as 30000 and takeover as true.
    /// </summary>
    public async Task<BridgeRemoteHostTargetResult?> SetRemoteHostTargetAsync(string nodeId, bool enabled, int leaseMs = 30_000, CancellationToken cancellationToken = default, bool takeover = true)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.SetRemoteHostTargetAsync(nodeId, enabled, leaseMs, cancellationToken, takeover);
    }

    public async Task<BridgeRemoteAgentStatus?> GetRemoteAgentStatusAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.GetRemoteAgentStatusAsync(cancellationToken);
    }

    /// <summary>
    /// All eight arguments pass through positionally in the same order; managerCandidates stays
    /// null if the caller omits it.
    /// </summary>
    public async Task<BridgeRemoteAgentConnectResult?> ConnectRemoteAgentAsync(string managerEndpoint, string pairToken, string? leaseId = null, string? nodeId = null, string engine = "auto", string source = "registry", IReadOnlyList<string>? managerCandidates = null, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.ConnectRemoteAgentAsync(managerEndpoint, pairToken, leaseId, nodeId, engine, source, managerCandidates, cancellationToken);
    }

    public async Task<BridgeRemoteAgentConnectResult?> DisconnectRemoteAgentAsync(string reason = "registry-inactive", CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.DisconnectRemoteAgentAsync(reason, cancellationToken);
    }

    /// <summary>
    /// Returns no value; awaiting the inner call means any exception it raises surfaces to the
    /// caller unchanged.
    /// </summary>
    public async Task ReportRemoteAgentSyncAsync(BridgeRemoteAgentSyncReport report, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        await bridge.ReportRemoteAgentSyncAsync(report, cancellationToken);
    }

    public async Task<BridgeRemoteCommandResult?> PingRemoteDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.PingRemoteDeviceAsync(deviceId, cancellationToken);
    }

    /// <summary>
    /// A call with only deviceId forwards 360 by 220 at quality 55, the defaults declared on this
    /// wrapper.
    /// </summary>
    public async Task<BridgeRemoteCommandResult?> RequestRemoteThumbnailAsync(string deviceId, int maxWidth = 360, int maxHeight = 220, int quality = 55, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.RequestRemoteThumbnailAsync(deviceId, maxWidth, maxHeight, quality, cancellationToken);
    }

    public async Task<BridgeRemoteThumbnailResponse?> GetRemoteThumbnailAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.GetRemoteThumbnailAsync(deviceId, cancellationToken);
    }

    /// <summary>
    /// An omitted fps, size and quality forward as 10, 960 by 540 and 60 respectively.
    /// </summary>
    public async Task<BridgeRemoteCommandResult?> StartRemoteLiveStreamAsync(string deviceId, int fps = 10, int maxWidth = 960, int maxHeight = 540, int quality = 60, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.StartRemoteLiveStreamAsync(deviceId, fps, maxWidth, maxHeight, quality, cancellationToken);
    }

    public async Task<BridgeRemoteCommandResult?> StopRemoteLiveStreamAsync(string deviceId, string? streamId = null, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.StopRemoteLiveStreamAsync(deviceId, streamId, cancellationToken);
    }

    public async Task<BridgeRemoteFrameResponse?> GetRemoteLiveFrameAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.GetRemoteLiveFrameAsync(deviceId, cancellationToken);
    }

    public async Task<BridgeRemoteCommandResult?> SendRemoteInputAsync(string deviceId, BridgeRemoteInputEvent input, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.SendRemoteInputAsync(deviceId, input, cancellationToken);
    }

    /// <summary>
    /// Target selection between deviceId and allConnected is left entirely to the resolved bridge;
    /// this method does no validation.
    /// </summary>
    public async Task<BridgeRemoteTaskDispatchResult?> DispatchRemoteTaskAsync(string instruction, string? deviceId = null, bool allConnected = false, string approvalLevel = "task-only", CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.DispatchRemoteTaskAsync(instruction, deviceId, allConnected, approvalLevel, cancellationToken);
    }

    public async Task<BridgeRemoteTaskDispatchResult?> DispatchRemoteTasksAsync(string instruction, IReadOnlyList<string> deviceIds, string approvalLevel = "task-only", CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.DispatchRemoteTasksAsync(instruction, deviceIds, approvalLevel, cancellationToken);
    }

    public async Task<bool> SetWorkspaceAsync(string path, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.SetWorkspaceAsync(path, cancellationToken);
    }

    public async Task<BridgeWorkspaceInfo?> GetWorkspaceAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.GetWorkspaceAsync(cancellationToken);
    }

    public async Task<string?> BrowseWorkspacePathAsync(string? initialPath = null, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.BrowseWorkspacePathAsync(initialPath, cancellationToken);
    }

    public async Task<string?> ReadAuthSessionAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.ReadAuthSessionAsync(cancellationToken);
    }

    public async Task<bool> WriteAuthSessionAsync(string content, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.WriteAuthSessionAsync(content, cancellationToken);
    }

    public async Task<bool> DeleteAuthSessionAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.DeleteAuthSessionAsync(cancellationToken);
    }

    /// <summary>
    /// Each file method resolves independently, so if the opt-in flips between two calls of a
    /// sequence, later calls go to a different bridge than earlier ones.
    /// </summary>
    public async Task<string?> ReadFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.ReadFileAsync(path, cancellationToken);
    }

    public async Task<byte[]?> ReadFileBytesAsync(string path, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.ReadFileBytesAsync(path, cancellationToken);
    }

    public async Task<bool> WriteFileAsync(string path, string content, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.WriteFileAsync(path, content, cancellationToken);
    }

    public async Task<bool> WriteFileBytesAsync(string path, byte[] content, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.WriteFileBytesAsync(path, content, cancellationToken);
    }

    public async Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.FileExistsAsync(path, cancellationToken);
    }

    public async Task<bool> DeleteFileAsync(string path, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.DeleteFileAsync(path, cancellationToken);
    }

    /// <summary>
    /// Copy and move are single forwarded calls, so source and destination are always handled by
    /// the same resolved bridge.
    /// </summary>
    public async Task<bool> CopyFileAsync(string source, string destination, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.CopyFileAsync(source, destination, cancellationToken);
    }

    public async Task<bool> MoveFileAsync(string source, string destination, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.MoveFileAsync(source, destination, cancellationToken);
    }

    public async Task<bool> CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.CreateDirectoryAsync(path, cancellationToken);
    }

    public async Task<List<BridgeFileInfo>?> ListDirectoryAsync(string path, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.ListDirectoryAsync(path, cancellationToken);
    }

    public async Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.DirectoryExistsAsync(path, cancellationToken);
    }

    public async Task<bool> DeleteDirectoryAsync(string path, bool recursive = false, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.DeleteDirectoryAsync(path, recursive, cancellationToken);
    }

    /// <summary>
    /// timeoutMs defaults to 30000 and is forwarded as is; workingDir stays null when omitted.
    /// </summary>
    public async Task<BridgeShellResult?> ExecuteShellAsync(string command, string? workingDir = null, int timeoutMs = 30000, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.ExecuteShellAsync(command, workingDir, timeoutMs, cancellationToken);
    }

    public async Task<BridgeCodexRunResult?> RunCodexThreadAsync(BridgeCodexRunRequest request, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.RunCodexThreadAsync(request, cancellationToken);
    }

    /// <summary>
    /// The paging cursor after is forwarded untouched, so the caller must keep track of it between
    /// pages.
    /// </summary>
    public async Task<BridgeCodexProgress?> GetCodexProgressPageAsync(string progressId, long after, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.GetCodexProgressPageAsync(progressId, after, cancellationToken);
    }

    public async Task<BridgeCodexImageResult?> RunCodexImageAsync(BridgeCodexImageRequest request, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.RunCodexImageAsync(request, cancellationToken);
    }

    public async Task<BridgeWebSearchResult?> SearchWebAsync(string query, int maxResults = 5, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.SearchWebAsync(query, maxResults, cancellationToken);
    }

    public async Task<BridgeWebPageResult?> FetchWebPageAsync(string url, int maxChars = 12000, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.FetchWebPageAsync(url, maxChars, cancellationToken);
    }

    public async Task<BridgeBrowserOpenResult?> OpenBrowserPageAsync(string url, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.OpenBrowserPageAsync(url, cancellationToken);
    }

    public async Task<BridgeBrowserSnapshotResult?> GetBrowserSnapshotAsync(string? sessionId = null, int maxChars = 4000, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.GetBrowserSnapshotAsync(sessionId, maxChars, cancellationToken);
    }

    public async Task<BridgeBrowserExtractResult?> ExtractBrowserContentAsync(string? sessionId = null, string scope = "main", int maxChars = 6000, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.ExtractBrowserContentAsync(sessionId, scope, maxChars, cancellationToken);
    }

    public async Task<BridgeBrowserActionResult?> ActBrowserAsync(string? sessionId = null, string action = "click", string? refId = null, string? url = null, string? value = null, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.ActBrowserAsync(sessionId, action, refId, url, value, cancellationToken);
    }

    public async Task<bool> LogToolTraceAsync(string toolName, string stage, string? summary = null, IReadOnlyDictionary<string, string>? details = null, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.LogToolTraceAsync(toolName, stage, summary, details, cancellationToken);
    }

    public async Task<bool> OpenProjectAsync(string projectPath, CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.OpenProjectAsync(projectPath, cancellationToken);
    }

    public async Task<ProjectSymbolIndex?> GetProjectSymbolsAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.GetProjectSymbolsAsync(cancellationToken);
    }

    public async Task<bool> CloseProjectAsync(CancellationToken cancellationToken = default)
    {
        var bridge = await ResolveBridgeAsync(cancellationToken);
        return await bridge.CloseProjectAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the interface type so either concrete service can be handed back; every public
    /// member goes through here before doing any work.
    /// </summary>
    private async Task<IBridgeService> ResolveBridgeAsync(CancellationToken cancellationToken)
    {
        // Any false or failed answer from the browser short-circuits to the fallback before the
        // lock or WebBridgeService is touched.
        if (!await IsHostedBridgeAccessEnabledAsync(cancellationToken))
            return _disabledBridge;

        return GetOrCreateEnabledBridge();
    }

    /// <summary>
    /// Asks the page-side script on every call, which costs one JS interop round trip per bridge
    /// operation.
    /// </summary>
    private async Task<bool> IsHostedBridgeAccessEnabledAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The token is passed to the interop call, so cancellation during the check is raised
            // here and then absorbed by the catch below.
            return await _jsRuntime.InvokeAsync<bool>(
                "VelleLinLocalBridge.isHostedAccessEnabled",
                cancellationToken);
        }
        catch
        {
            // Fail closed. If the JS shim is missing or storage access is blocked,
            // hosted mode behaves as if 電腦聯動 is off.
            return false;
        }
    }

    /// <summary>
    /// Lazy, lock-guarded creation; concurrent first calls all receive the same instance.
    /// </summary>
    private WebBridgeService GetOrCreateEnabledBridge()
    {
        lock (_sync)
        {
            // Fast path after the first creation; later calls return the kept instance without
            // rebuilding it or replaying handlers.
            if (_enabledBridge is not null)
                return _enabledBridge;

            // Created with the normalized URL captured at construction, so every instance from
            // this object targets the same address.
            _enabledBridge = new WebBridgeService(_bridgeUrl);

            if (_bridgeEventHandlers is not null)
            {
                // The stored multicast delegate is split into its individual handlers and each is
                // attached separately; a handler subscribed twice is attached twice.
                foreach (var handler in _bridgeEventHandlers.GetInvocationList().OfType<Action<BridgeEvent>>())
                    _enabledBridge.OnBridgeEvent += handler;
            }

            return _enabledBridge;
        }
    }

    /// <summary>
    /// Falls back to the built-in address for null, empty or whitespace input; otherwise trims
    /// surrounding spaces and every trailing slash.
    /// </summary>
    private static string NormalizeBridgeUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "http://127.0.0.1:5147";

        return value.Trim().TrimEnd('/');
    }
}
