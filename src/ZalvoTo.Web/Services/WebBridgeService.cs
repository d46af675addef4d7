/*
 * Turns each bridge operation into one HTTP request against the base address built in the
 * constructor. Calls that only need an outcome go through SendOkAsync, which reports the status
 * code as a bool; calls that read data go through SendAsync, which deserializes the JSON reply or
 * gives default. Both build their message with Request and return a failure value instead of
 * throwing, unless the caller's own token was cancelled. Only ConnectAsync and CheckStatusAsync
 * update IsConnected, and binary file content travels as base64 strings in both directions.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Web.Services;

/// <summary>
/// The browser's HTTP client for the local bridge (default http://127.0.0.1:5147). Every call is
/// one JSON request to a route under /api/; a bridge that does not answer, or answers with a
/// failure status, gives false or null, which callers read as "not available".
/// </summary>
public sealed class WebBridgeService : IBridgeService
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively, for both
    /// request bodies and replies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client serves every call; each request carries an absolute URI, so the client has no
    /// base address of its own.
    /// </summary>
    private readonly HttpClient _http = new();
    private readonly Uri _base;

    public WebBridgeService(string bridgeUrl)
    {
        _base = new Uri(bridgeUrl.TrimEnd('/') + "/");
    }

    /// <summary>The bridge protocol gives this client no push channel, so no event is raised.</summary>
    public event Action<BridgeEvent>? OnBridgeEvent { add { } remove { } }

    /// <summary>
    /// Set only by the two status calls, so other failing calls leave it unchanged.
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Connecting is nothing more than a status probe.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
        => IsConnected = await CheckStatusAsync(cancellationToken);

    /// <summary>
    /// The probe only needs a success status; GetRuntimeStatusAsync hits the same route without the
    /// query value and reads the reply body.
    /// </summary>
    public async Task<bool> CheckStatusAsync(CancellationToken cancellationToken = default)
        => IsConnected = await SendOkAsync(HttpMethod.Get, "api/status?vellelinOrigin=pages", null, cancellationToken);

    /// <summary>
    /// Gives null when the bridge fails, despite the non-nullable return type.
    /// </summary>
    public Task<BridgeRuntimeStatus> GetRuntimeStatusAsync(CancellationToken cancellationToken = default)
        => SendAsync<BridgeRuntimeStatus>(HttpMethod.Get, "api/status", null, cancellationToken);

    public Task<bool> SetWorkspaceAsync(string path, CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Post, "api/workspace", new { path }, cancellationToken);

    public Task<BridgeWorkspaceInfo> GetWorkspaceAsync(CancellationToken cancellationToken = default)
        => SendAsync<BridgeWorkspaceInfo>(HttpMethod.Get, "api/workspace", null, cancellationToken);

    /// <summary>
    /// The null-forgiving operator hides a null path, which is returned when there is no reply or
    /// it lacks Path.
    /// </summary>
    public async Task<string> BrowseWorkspacePathAsync(string? initialPath = null, CancellationToken cancellationToken = default)
        => (await SendAsync<PathReply>(HttpMethod.Post, "api/workspace/browse", new { initialPath }, cancellationToken))?.Path!;

    public async Task<string> ReadFileAsync(string path, CancellationToken cancellationToken = default)
        => (await SendAsync<ContentReply>(HttpMethod.Get, "api/file?path=" + Uri.EscapeDataString(path), null, cancellationToken))?.Content!;

    public async Task<byte[]> ReadFileBytesAsync(string path, CancellationToken cancellationToken = default)
    {
        var reply = await SendAsync<ContentReply>(HttpMethod.Get, "api/file/bytes?path=" + Uri.EscapeDataString(path), null, cancellationToken);
        // The decode runs outside the send helper's catch, so malformed base64 reaches the caller
        // as a FormatException.
        return reply?.Content is null ? null! : Convert.FromBase64String(reply.Content);
    }

    public Task<bool> WriteFileAsync(string path, string content, CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Post, "api/file", new { path, content }, cancellationToken);

    /// <summary>
    /// Encoded to base64 so the body stays plain JSON, the same form ReadFileBytesAsync decodes.
    /// </summary>
    public Task<bool> WriteFileBytesAsync(string path, byte[] content, CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Post, "api/file/bytes", new { path, content = Convert.ToBase64String(content) }, cancellationToken);

    /// <summary>
    /// A failed call and a missing file both come back as false.
    /// </summary>
    public async Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken = default)
        => (await SendAsync<ExistsReply>(HttpMethod.Get, "api/file/exists?path=" + Uri.EscapeDataString(path), null, cancellationToken))?.Exists == true;

    public Task<bool> DeleteFileAsync(string path, CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Delete, "api/file?path=" + Uri.EscapeDataString(path), null, cancellationToken);

    public Task<bool> CopyFileAsync(string source, string destination, CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Post, "api/file/copy", new { source, destination }, cancellationToken);

    public Task<bool> MoveFileAsync(string source, string destination, CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Post, "api/file/move", new { source, destination }, cancellationToken);

    public Task<bool> CreateDirectoryAsync(string path, CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Post, "api/directory", new { path }, cancellationToken);

    public Task<List<BridgeFileInfo>> ListDirectoryAsync(string path, CancellationToken cancellationToken = default)
        => SendAsync<List<BridgeFileInfo>>(HttpMethod.Get, "api/directory?path=" + Uri.EscapeDataString(path), null, cancellationToken);

    public async Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken = default)
        => (await SendAsync<ExistsReply>(HttpMethod.Get, "api/directory/exists?path=" + Uri.EscapeDataString(path), null, cancellationToken))?.Exists == true;

    /// <summary>
    /// Written as a literal because bool.ToString gives "True" and "False".
    /// </summary>
    public Task<bool> DeleteDirectoryAsync(string path, bool recursive = false, CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Delete, $"api/directory?path={Uri.EscapeDataString(path)}&recursive={(recursive ? "true" : "false")}", null, cancellationToken);

    /// <summary>
    /// The only call with a fallback: a bridge failure gives a result with Error
    /// "bridge-unavailable" instead of null; a timeoutMs above the client's default 100-second
    /// timeout ends here too, as a TaskCanceledException.
    /// </summary>
    public async Task<BridgeShellResult> ExecuteShellAsync(string command, string? workingDir = null, int timeoutMs = 30_000, CancellationToken cancellationToken = default)
        => await SendAsync<BridgeShellResult>(HttpMethod.Post, "api/shell", new { command, workingDir, timeoutMs }, cancellationToken)
           ?? new BridgeShellResult { Success = false, Error = "bridge-unavailable" };

    public Task<BridgeWebSearchResult> SearchWebAsync(string query, int maxResults = 5, CancellationToken cancellationToken = default)
        => SendAsync<BridgeWebSearchResult>(HttpMethod.Post, "api/web/search", new { query, maxResults }, cancellationToken);

    public Task<BridgeWebPageResult> FetchWebPageAsync(string url, int maxChars = 12_000, CancellationToken cancellationToken = default)
        => SendAsync<BridgeWebPageResult>(HttpMethod.Post, "api/web/fetch", new { url, maxChars }, cancellationToken);

    public Task<BridgeBrowserOpenResult> OpenBrowserPageAsync(string url, CancellationToken cancellationToken = default)
        => SendAsync<BridgeBrowserOpenResult>(HttpMethod.Post, "api/browser/open", new { url }, cancellationToken);

    public Task<BridgeBrowserSnapshotResult> GetBrowserSnapshotAsync(string? sessionId = null, int maxChars = 4000, CancellationToken cancellationToken = default)
        => SendAsync<BridgeBrowserSnapshotResult>(HttpMethod.Post, "api/browser/snapshot", new { sessionId, maxChars }, cancellationToken);

    /// <summary>
    /// Null arguments are sent as JSON nulls, since the web defaults do not skip null properties.
    /// </summary>
    public Task<BridgeBrowserExtractResult> ExtractBrowserContentAsync(string? sessionId = null, string scope = "main", int maxChars = 6000, CancellationToken cancellationToken = default)
        => SendAsync<BridgeBrowserExtractResult>(HttpMethod.Post, "api/browser/extract", new { sessionId, scope, maxChars }, cancellationToken);

    public Task<BridgeBrowserActionResult> ActBrowserAsync(string? sessionId = null, string action = "click", string? refId = null, string? url = null, string? value = null, CancellationToken cancellationToken = default)
        => SendAsync<BridgeBrowserActionResult>(HttpMethod.Post, "api/browser/act", new { sessionId, action, refId, url, value }, cancellationToken);

    public Task<bool> LogToolTraceAsync(string toolName, string stage, string? summary = null, IReadOnlyDictionary<string, string>? details = null, CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Post, "api/trace", new { toolName, stage, summary, details }, cancellationToken);

    /// <summary>
    /// The wire field is named "path", not "projectPath".
    /// </summary>
    public Task<bool> OpenProjectAsync(string projectPath, CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Post, "api/project/open", new { path = projectPath }, cancellationToken);

    public Task<ProjectSymbolIndex> GetProjectSymbolsAsync(CancellationToken cancellationToken = default)
        => SendAsync<ProjectSymbolIndex>(HttpMethod.Get, "api/project/symbols", null, cancellationToken);

    public Task<bool> CloseProjectAsync(CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Post, "api/project/close", null, cancellationToken);

    public Task<BridgeCodexRunResult> RunCodexThreadAsync(BridgeCodexRunRequest request, CancellationToken cancellationToken = default)
        => SendAsync<BridgeCodexRunResult>(HttpMethod.Post, "api/codex/run", request, cancellationToken);

    /// <summary>
    /// The caller's position goes in the after query value; GetCodexProgressAsync sends the same
    /// route without it.
    /// </summary>
    public Task<BridgeCodexProgress> GetCodexProgressPageAsync(string progressId, long after, CancellationToken cancellationToken = default)
        => SendAsync<BridgeCodexProgress>(HttpMethod.Get, $"api/codex/progress/{Uri.EscapeDataString(progressId)}?after={after}", null, cancellationToken);

    public Task<BridgeCodexProgress> GetCodexProgressAsync(string progressId, CancellationToken cancellationToken = default)
        => SendAsync<BridgeCodexProgress>(HttpMethod.Get, $"api/codex/progress/{Uri.EscapeDataString(progressId)}", null, cancellationToken);

    public Task<BridgeCodexImageResult> RunCodexImageAsync(BridgeCodexImageRequest request, CancellationToken cancellationToken = default)
        => SendAsync<BridgeCodexImageResult>(HttpMethod.Post, "api/codex/image", request, cancellationToken);

    public Task<BridgeRemoteHubStatus> GetRemoteHubStatusAsync(CancellationToken cancellationToken = default)
        => SendAsync<BridgeRemoteHubStatus>(HttpMethod.Get, "api/remote/hub", null, cancellationToken);

    /// <summary>
    /// The bool result is discarded, so a failed report goes unnoticed.
    /// </summary>
    public Task ReportRemoteAgentSyncAsync(BridgeRemoteAgentSyncReport report, CancellationToken cancellationToken = default)
        => SendOkAsync(HttpMethod.Post, "api/remote/agent/sync-report", report, cancellationToken);

    private async Task<bool> SendOkAsync(HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        try
        {
            // Request and response are disposed once the call returns.
            using var request = Request(method, route, body);
            using var response = await _http.SendAsync(request, cancellationToken);
            // Only the status is used; the reply body is never read.
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Only network, JSON and timeout errors land here, and only while the caller's token
            // is not cancelled; a cancellation the caller asked for, or any other exception,
            // propagates.
            return false;
        }
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        try
        {
            using var request = Request(method, route, body);
            using var response = await _http.SendAsync(request, cancellationToken);
            // An error status gives the same default as an unreachable bridge.
            if (!response.IsSuccessStatusCode)
                return default!;
            // A reply body of JSON null also comes back as null here.
            return (await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken))!;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return default!;
        }
    }

    private HttpRequestMessage Request(HttpMethod method, string route, object? body)
    {
        var request = new HttpRequestMessage(method, new Uri(_base, route));
        // Serializing with the runtime type writes every member of anonymous objects and derived
        // request types.
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        // NoStore keeps the browser from answering from its cache, so reads reflect what the
        // bridge holds now.
        request.SetBrowserRequestCache(BrowserRequestCache.NoStore);
        // Loopback targets declare their address space, as browsers guarding local network
        // access require.
        if (_base.IsLoopback)
            request.SetBrowserRequestOption("targetAddressSpace", "loopback");
        return request;
    }

    /// <summary>
    /// Private reply shapes bound from the camelCase JSON; a missing field leaves its property
    /// null.
    /// </summary>
    private sealed class PathReply { public string? Path { get; set; } }
    private sealed class ContentReply { public string? Content { get; set; } }
    /// <summary>
    /// A reply without an "exists" field reads as false.
    /// </summary>
    private sealed class ExistsReply { public bool Exists { get; set; } }
}
