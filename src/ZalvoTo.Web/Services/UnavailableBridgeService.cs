/*
 * Serves as the bridge whenever hosted local access is off, so pages and services that take an
 * IBridgeService still resolve one without a local bridge. Every member completes synchronously
 * with a fixed answer. Bool results are false, object results are null, and shell commands get a
 * failed BridgeShellResult. No member reads its parameters, cancellation tokens included, so an
 * already-cancelled token still yields the same finished task. Callers must handle the null
 * results even though the return types are non-nullable.
 */
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Web.Services;

/// <summary>
/// The bridge used while hosted local access is off: it never opens a connection, reports itself
/// disconnected, reads nothing and writes nothing. Members with a default in IBridgeService keep
/// that default ("not available").
/// </summary>
public sealed class UnavailableBridgeService : IBridgeService
{
    /// <summary>No event is ever raised, so subscriptions are not kept.</summary>
    public event Action<BridgeEvent>? OnBridgeEvent { add { } remove { } }

    /// <summary>
    /// Always false, so a caller that checks IsConnected sees the bridge as down.
    /// </summary>
    public bool IsConnected => false;

    /// <summary>
    /// Connecting always fails and status checks report false. GetRuntimeStatusAsync returns null
    /// rather than an empty status.
    /// </summary>
    public Task<bool> ConnectAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<bool> CheckStatusAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<BridgeRuntimeStatus> GetRuntimeStatusAsync(CancellationToken cancellationToken = default) => Task.FromResult<BridgeRuntimeStatus>(null!);

    /// <summary>
    /// Workspace calls do nothing: setting a workspace reports false, and the current workspace and
    /// the browsed path are both null.
    /// </summary>
    public Task<bool> SetWorkspaceAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<BridgeWorkspaceInfo> GetWorkspaceAsync(CancellationToken cancellationToken = default) => Task.FromResult<BridgeWorkspaceInfo>(null!);
    public Task<string> BrowseWorkspacePathAsync(string? initialPath = null, CancellationToken cancellationToken = default) => Task.FromResult<string>(null!);

    /// <summary>
    /// Reads return null content, not an empty string or array. Writes, existence checks, deletes,
    /// copies and moves all report false.
    /// </summary>
    public Task<string> ReadFileAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult<string>(null!);
    public Task<byte[]> ReadFileBytesAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult<byte[]>(null!);
    public Task<bool> WriteFileAsync(string path, string content, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<bool> WriteFileBytesAsync(string path, byte[] content, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<bool> DeleteFileAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<bool> CopyFileAsync(string source, string destination, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<bool> MoveFileAsync(string source, string destination, CancellationToken cancellationToken = default) => Task.FromResult(false);

    public Task<bool> CreateDirectoryAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(false);
    /// <summary>
    /// A directory listing is null, not an empty list.
    /// </summary>
    public Task<List<BridgeFileInfo>> ListDirectoryAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult<List<BridgeFileInfo>>(null!);
    public Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<bool> DeleteDirectoryAsync(string path, bool recursive = false, CancellationToken cancellationToken = default) => Task.FromResult(false);

    /// <summary>
    /// The only member that returns a filled object: Success is false and Error is
    /// "bridge-unavailable". The timeout and working directory are ignored.
    /// </summary>
    public Task<BridgeShellResult> ExecuteShellAsync(string command, string? workingDir = null, int timeoutMs = 30_000, CancellationToken cancellationToken = default)
        => Task.FromResult(new BridgeShellResult { Success = false, Error = "bridge-unavailable" });
    /// <summary>
    /// Web search, page fetch and browser calls all return null. The size limits, URLs and session
    /// ids are ignored.
    /// </summary>
    public Task<BridgeWebSearchResult> SearchWebAsync(string query, int maxResults = 5, CancellationToken cancellationToken = default) => Task.FromResult<BridgeWebSearchResult>(null!);
    public Task<BridgeWebPageResult> FetchWebPageAsync(string url, int maxChars = 12_000, CancellationToken cancellationToken = default) => Task.FromResult<BridgeWebPageResult>(null!);
    public Task<BridgeBrowserOpenResult> OpenBrowserPageAsync(string url, CancellationToken cancellationToken = default) => Task.FromResult<BridgeBrowserOpenResult>(null!);
    public Task<BridgeBrowserSnapshotResult> GetBrowserSnapshotAsync(string? sessionId = null, int maxChars = 4000, CancellationToken cancellationToken = default) => Task.FromResult<BridgeBrowserSnapshotResult>(null!);
    public Task<BridgeBrowserExtractResult> ExtractBrowserContentAsync(string? sessionId = null, string scope = "main", int maxChars = 6000, CancellationToken cancellationToken = default) => Task.FromResult<BridgeBrowserExtractResult>(null!);
    public Task<BridgeBrowserActionResult> ActBrowserAsync(string? sessionId = null, string action = "click", string? refId = null, string? url = null, string? value = null, CancellationToken cancellationToken = default) => Task.FromResult<BridgeBrowserActionResult>(null!);
    /// <summary>
    /// Trace logging reports false, so a caller sees the trace as not recorded.
    /// </summary>
    public Task<bool> LogToolTraceAsync(string toolName, string stage, string? summary = null, IReadOnlyDictionary<string, string>? details = null, CancellationToken cancellationToken = default) => Task.FromResult(false);

    /// <summary>
    /// Opening or closing a project reports false, and the symbol index is null.
    /// </summary>
    public Task<bool> OpenProjectAsync(string projectPath, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<ProjectSymbolIndex> GetProjectSymbolsAsync(CancellationToken cancellationToken = default) => Task.FromResult<ProjectSymbolIndex>(null!);
    public Task<bool> CloseProjectAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
}
