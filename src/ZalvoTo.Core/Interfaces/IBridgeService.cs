/*
 * Defines the contract the app uses to reach a bridge for workspace files and directories, shell
 * commands, web search and browser automation, project symbols, saved auth sessions and PKCE
 * verifiers, remote device control, and Codex and image runs, plus small data types some of these
 * return. Many members have default bodies that return null, false, a completed task or a failed
 * result with error "bridge-unavailable". An implementation therefore only has to supply the
 * members without bodies, and callers must handle those fallback values. A few defaults forward to
 * another member instead, so overriding the target also changes the forwarding member.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
namespace ZalvoTo.Core.Interfaces;

public interface IBridgeService
{
    event Action<BridgeEvent> OnBridgeEvent;
    bool IsConnected { get; }

    Task<bool> ConnectAsync(CancellationToken cancellationToken = default);
    Task<bool> CheckStatusAsync(CancellationToken cancellationToken = default);

    Task<BridgeRuntimeStatus> GetRuntimeStatusAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Without an override this returns exactly what GetRuntimeStatusAsync returns, so a refresh is
    /// only distinct when an implementation supplies one.
    /// </summary>
    Task<BridgeRuntimeStatus> RefreshRuntimeStatusAsync(CancellationToken cancellationToken = default)
        => GetRuntimeStatusAsync(cancellationToken);

    /// <summary>Remote signaling/directory status.</summary>
    Task<BridgeRemoteHubStatus> GetRemoteHubStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteHubStatus>(null);

    /// <summary>Paired remote devices directory for Remote Desk.</summary>
    Task<BridgeRemoteDeviceList> GetRemoteDevicesAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteDeviceList>(null);

    /// <summary>Device frames for the given devices.</summary>
    Task<BridgeRemoteFrameList> GetRemoteFramesAsync(IReadOnlyList<string> deviceIds = null, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteFrameList>(null);

    /// <summary>
    /// The default reports failure with Ok and Active false and error "bridge-unavailable". The
    /// default lease is 30,000 ms. Because takeover comes after the cancellation token, a caller
    /// who sets it must name the argument.
    /// </summary>
    Task<BridgeRemoteHostTargetResult> SetRemoteHostTargetAsync(string nodeId, bool enabled, int leaseMs = 30_000, CancellationToken cancellationToken = default, bool takeover = true)
        => Task.FromResult(new BridgeRemoteHostTargetResult { Ok = false, Active = false, Error = "bridge-unavailable" });

    Task<BridgeRemoteAgentStatus> GetRemoteAgentStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteAgentStatus>(null);

    /// <summary>
    /// The default fails with "bridge-unavailable". Engine and source default to "auto" and
    /// "registry", and leaseId, nodeId and managerCandidates may all be left null.
    /// </summary>
    Task<BridgeRemoteAgentConnectResult> ConnectRemoteAgentAsync(string managerEndpoint, string pairToken, string leaseId = null, string nodeId = null, string engine = "auto", string source = "registry", IReadOnlyList<string> managerCandidates = null, CancellationToken cancellationToken = default)
        => Task.FromResult(new BridgeRemoteAgentConnectResult { Ok = false, Error = "bridge-unavailable" });

    /// <summary>
    /// Unlike connect, the default reports Ok = true, so disconnecting succeeds even when no remote
    /// agent support exists.
    /// </summary>
    Task<BridgeRemoteAgentConnectResult> DisconnectRemoteAgentAsync(string reason = "registry-inactive", CancellationToken cancellationToken = default)
        => Task.FromResult(new BridgeRemoteAgentConnectResult { Ok = true });

    /// <summary>
    /// The default completes at once and sends nothing, so a report is silently dropped.
    /// </summary>
    Task ReportRemoteAgentSyncAsync(BridgeRemoteAgentSyncReport report, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// This and the other remote command members default to a null result, so callers must
    /// null-check before reading fields.
    /// </summary>
    Task<BridgeRemoteCommandResult> PingRemoteDeviceAsync(string deviceId, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteCommandResult>(null);

    /// <summary>
    /// The default thumbnail request is 360 by 220 with quality 55.
    /// </summary>
    Task<BridgeRemoteCommandResult> RequestRemoteThumbnailAsync(string deviceId, int maxWidth = 360, int maxHeight = 220, int quality = 55, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteCommandResult>(null);

    Task<BridgeRemoteThumbnailResponse> GetRemoteThumbnailAsync(string deviceId, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteThumbnailResponse>(null);

    /// <summary>
    /// Live streams default to 10 fps at 960 by 540 with quality 60. The matching stop call may
    /// pass a null streamId.
    /// </summary>
    Task<BridgeRemoteCommandResult> StartRemoteLiveStreamAsync(string deviceId, int fps = 10, int maxWidth = 960, int maxHeight = 540, int quality = 60, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteCommandResult>(null);

    Task<BridgeRemoteCommandResult> StopRemoteLiveStreamAsync(string deviceId, string streamId = null, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteCommandResult>(null);

    Task<BridgeRemoteFrameResponse> GetRemoteLiveFrameAsync(string deviceId, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteFrameResponse>(null);

    Task<BridgeRemoteCommandResult> SendRemoteInputAsync(string deviceId, BridgeRemoteInputEvent input, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteCommandResult>(null);

    /// <summary>
    /// The target is either one deviceId or, with allConnected, every connected device.
    /// ApprovalLevel defaults to "task-only", and the default result is null.
    /// </summary>
    Task<BridgeRemoteTaskDispatchResult> DispatchRemoteTaskAsync(string instruction, string deviceId = null, bool allConnected = false, string approvalLevel = "task-only", CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteTaskDispatchResult>(null);

    /// <summary>
    /// A multi-device variant that takes an explicit list of ids with the same approval default.
    /// </summary>
    Task<BridgeRemoteTaskDispatchResult> DispatchRemoteTasksAsync(string instruction, IReadOnlyList<string> deviceIds, string approvalLevel = "task-only", CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeRemoteTaskDispatchResult>(null);

    /// <summary>
    /// Workspace, file and directory members have no default bodies, so every implementation must
    /// supply them.
    /// </summary>
    Task<bool> SetWorkspaceAsync(string path, CancellationToken cancellationToken = default);
    Task<BridgeWorkspaceInfo> GetWorkspaceAsync(CancellationToken cancellationToken = default);
    Task<string> BrowseWorkspacePathAsync(string initialPath = null, CancellationToken cancellationToken = default);

    Task<string> ReadFileAsync(string path, CancellationToken cancellationToken = default);
    Task<byte[]> ReadFileBytesAsync(string path, CancellationToken cancellationToken = default);
    Task<bool> WriteFileAsync(string path, string content, CancellationToken cancellationToken = default);
    Task<bool> WriteFileBytesAsync(string path, byte[] content, CancellationToken cancellationToken = default);
    Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken = default);
    Task<bool> DeleteFileAsync(string path, CancellationToken cancellationToken = default);
    Task<bool> CopyFileAsync(string source, string destination, CancellationToken cancellationToken = default);
    Task<bool> MoveFileAsync(string source, string destination, CancellationToken cancellationToken = default);

    Task<bool> CreateDirectoryAsync(string path, CancellationToken cancellationToken = default);
    Task<List<BridgeFileInfo>> ListDirectoryAsync(string path, CancellationToken cancellationToken = default);
    Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Deletion is non-recursive unless recursive is passed as true.
    /// </summary>
    Task<bool> DeleteDirectoryAsync(string path, bool recursive = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// WorkingDir may be null, and the default timeout is 30,000 ms.
    /// </summary>
    Task<BridgeShellResult> ExecuteShellAsync(
        string command,
        string workingDir = null,
        int timeoutMs = 30_000,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Search asks for five results by default; page fetches are capped at 12,000 characters by
    /// default.
    /// </summary>
    Task<BridgeWebSearchResult> SearchWebAsync(
        string query,
        int maxResults = 5,
        CancellationToken cancellationToken = default);

    Task<BridgeWebPageResult> FetchWebPageAsync(
        string url,
        int maxChars = 12_000,
        CancellationToken cancellationToken = default);

    Task<BridgeBrowserOpenResult> OpenBrowserPageAsync(
        string url,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A null sessionId is allowed here and in the extract and act calls; the default snapshot cap
    /// is 4,000 characters.
    /// </summary>
    Task<BridgeBrowserSnapshotResult> GetBrowserSnapshotAsync(
        string sessionId = null,
        int maxChars = 4000,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Extraction defaults to scope "main" and 6,000 characters.
    /// </summary>
    Task<BridgeBrowserExtractResult> ExtractBrowserContentAsync(
        string sessionId = null,
        string scope = "main",
        int maxChars = 6000,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The default action is "click". RefId, url and value are all optional, so which of them an
    /// action needs is decided by the implementation.
    /// </summary>
    Task<BridgeBrowserActionResult> ActBrowserAsync(
        string sessionId = null,
        string action = "click",
        string refId = null,
        string url = null,
        string value = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a tool trace entry. The summary and the string details dictionary may both be null.
    /// </summary>
    Task<bool> LogToolTraceAsync(
        string toolName,
        string stage,
        string summary = null,
        IReadOnlyDictionary<string, string> details = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Project members have no default bodies and must be implemented.
    /// </summary>
    Task<bool> OpenProjectAsync(string projectPath, CancellationToken cancellationToken = default);
    Task<ProjectSymbolIndex> GetProjectSymbolsAsync(CancellationToken cancellationToken = default);
    Task<bool> CloseProjectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// By default reads return null and writes and deletes return false, so nothing persists and a
    /// caller sees no saved session.
    /// </summary>
    Task<string> ReadAuthSessionAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<string>(null);
    Task<bool> WriteAuthSessionAsync(string content, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
    Task<bool> DeleteAuthSessionAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(false);
    /// <summary>
    /// Storage for the OAuth PKCE code verifier, with the same null/false defaults as the auth
    /// session members.
    /// </summary>
    Task<bool> WriteOAuthPkceVerifierAsync(string verifier, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
    Task<string> ReadOAuthPkceVerifierAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<string>(null);
    Task<bool> DeleteOAuthPkceVerifierAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    Task<BridgeCodexRunResult> RunCodexThreadAsync(BridgeCodexRunRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeCodexRunResult>(null);

    Task<BridgeTypeSafeChoiceResult> RunTypeSafeChoiceAsync(BridgeTypeSafeChoiceRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeTypeSafeChoiceResult>(null);

    /// <summary>
    /// The default ignores after and forwards to GetCodexProgressAsync, so without an override
    /// paging returns the same progress as an unpaged request.
    /// </summary>
    Task<BridgeCodexProgress> GetCodexProgressPageAsync(string progressId, long after, CancellationToken cancellationToken = default)
        => GetCodexProgressAsync(progressId, cancellationToken);

    Task<BridgeCodexProgress> GetCodexProgressAsync(string progressId, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeCodexProgress>(null);

    Task<BridgeCodexImageResult> RunCodexImageAsync(BridgeCodexImageRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgeCodexImageResult>(null);

    /// <summary>
    /// The API key travels as a separate argument rather than inside the request record.
    /// </summary>
    Task<BridgePersonalImageResult> RunPersonalOpenAiImageAsync(BridgePersonalImageRequest request, string apiKey, CancellationToken cancellationToken = default)
        => Task.FromResult<BridgePersonalImageResult>(null);
}

/// <summary>
/// Optional settings for image generation. ImageModel defaults to an empty string, with 9 frames of
/// 200 ms each, Quality and Size "auto", Complexity "high" and PNG output. As a record, a copy with
/// one field changed can be made with a with expression.
/// </summary>
public sealed record OpenAiImageOptions(
    string ImageModel = "",
    string Quality = "auto",
    string Complexity = "high",
    string OutputFormat = "png",
    string Size = "auto",
    int FrameCount = 9,
    int FrameDurationMs = 200);

/// <summary>
/// A positional record pairing the prompt and action with options and any reference images.
/// </summary>
public sealed record BridgePersonalImageRequest(
    string Prompt,
    string Action,
    OpenAiImageOptions Options,
    IReadOnlyList<BridgeCodexImageReference> ReferenceImages);

/// <summary>
/// Strings start as empty rather than null, so callers can read them without null checks and should
/// rely on Success to tell a usable image from an error.
/// </summary>
public sealed class BridgePersonalImageResult
{
    public bool Success { get; set; }
    public string ImageBase64 { get; set; } = "";
    public string MimeType { get; set; } = "";
    public string Error { get; set; } = "";
}

/// <summary>
/// Every path defaults to an empty string until the bridge fills it in.
/// </summary>
public class BridgeWorkspaceInfo
{
    public string RootPath { get; set; } = "";
    public string DataRootPath { get; set; } = "";
    public string AssetsPath { get; set; } = "";
    public string BoardsPath { get; set; } = "";
    public string AiPath { get; set; } = "";
}

/// <summary>
/// IsDirectory and IsFile are separate flags set independently. Modified is text with no default,
/// so it may be null.
/// </summary>
public class BridgeFileInfo
{
    public string Name { get; set; } = "";
    public bool IsDirectory { get; set; }
    public bool IsFile { get; set; }
    public long Size { get; set; }
    public string Modified { get; set; }
}
