/*
 * Plain data classes for a command bridge: results of sending remote tasks to devices, per-device
 * traffic counters, remote command replies, runtime status with a model catalog, requests,
 * progress and results of Codex runs, a typed choice request and result, and image requests. The
 * classes carry no behavior and none calls another; they only nest, as when a run result holds a
 * progress snapshot or a status holds a hub status and model list. Every class is sealed with
 * public settable properties. Every list or dictionary property starts empty, so a fresh instance
 * can be enumerated without a null check.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Core.Interfaces;

/// <summary>
/// One device's entry in a remote task batch. Ok and Error are separate properties, so a reader
/// should check Ok rather than infer success from a null Error. UpdatedAt is a string, not a
/// DateTime, so its format is whatever the writer puts there.
/// </summary>
public sealed class BridgeRemoteTaskBatchItem
{
    public string? DeviceId { get; set; }
    public bool Ok { get; set; }
    public string? Status { get; set; }
    public string? Error { get; set; }
    public string? CommandId { get; set; }
    public string? TaskId { get; set; }
    public string? ApprovalLevel { get; set; }
    public string? UpdatedAt { get; set; }
}

/// <summary>
/// Outcome of dispatching a remote task, which may target several devices. Total and Queued are
/// plain ints that nothing here ties to Results, so whoever fills this object must keep the counts
/// and the per-device entries consistent.
/// </summary>
public sealed class BridgeRemoteTaskDispatchResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? CommandId { get; set; }
    public string? TaskId { get; set; }
    public string? ApprovalLevel { get; set; }
    public int Total { get; set; }
    public int Queued { get; set; }
    public string? BatchId { get; set; }
    public BridgeRemoteTaskBatch? Batch { get; set; }
    /// <summary>
    /// Starts as an empty list, not null, so a failed dispatch with no entries still enumerates
    /// cleanly.
    /// </summary>
    public List<BridgeRemoteTaskDispatchItem> Results { get; set; } = [];
}

public sealed class BridgeRemoteTaskDispatchItem
{
    public string? DeviceId { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? CommandId { get; set; }
    public string? TaskId { get; set; }
    public string? ApprovalLevel { get; set; }
}

/// <summary>
/// Running tallies of traffic for one remote device. Each counter is a long, which leaves room far
/// beyond the roughly 2.1 billion limit of an int before wrapping.
/// </summary>
public sealed class BridgeRemoteDeviceCounters
{
    public long MessagesReceived { get; set; }
    public long StatusReceived { get; set; }
    public long CommandsSent { get; set; }
    public long CommandResultsReceived { get; set; }
    public long ThumbnailFramesReceived { get; set; }
    public long ThumbnailFramesDropped { get; set; }
    public long LiveFramesReceived { get; set; }
    public long LiveFramesDropped { get; set; }
    public long LiveStreamsStarted { get; set; }
    public long LiveStreamsStopped { get; set; }
    public long TasksQueued { get; set; }
    public long TaskResultsReceived { get; set; }
    public long TaskResultsFailed { get; set; }
    public long TaskResultsTimedOut { get; set; }
}

public sealed class BridgeRemoteCommandResult
{
    public bool Ok { get; set; }
    public string? CommandId { get; set; }
    public string? StreamId { get; set; }
    /// <summary>
    /// Stays 0 when never set, which cannot be told apart from an explicit zero.
    /// </summary>
    public int Fps { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Timestamps such as ConfigUpdatedAt and ModelCatalogUpdatedAt are strings, so no parsing or time
/// zone is implied by this type.
/// </summary>
public sealed class BridgeRuntimeStatus
{
    public string? Status { get; set; }
    public string? ExecModel { get; set; }
    public string? ReasoningEffort { get; set; }
    public string? ServiceTier { get; set; }
    public string? ExecSource { get; set; }
    public string? ConfigUpdatedAt { get; set; }
    public string? PreferredCodexProviderKind { get; set; }
    public string? ModelCatalogSource { get; set; }
    public string? ModelCatalogUpdatedAt { get; set; }
    public string? ModelCatalogError { get; set; }
    public BridgeRemoteHubStatus? RemoteHub { get; set; }
    public List<BridgeCodexModelInfo> AvailableModels { get; set; } = [];
}

public sealed class BridgeCodexModelInfo
{
    public string Id { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? DefaultReasoningLevel { get; set; }
    public List<string> SupportedReasoningLevels { get; set; } = [];
    /// <summary>
    /// Defaults to 999 rather than 0, so an entry whose priority is never set does not share 0 with
    /// one that sets it.
    /// </summary>
    public int Priority { get; set; } = 999;
    public bool SupportedInApi { get; set; }
}

/// <summary>
/// Several similar properties, such as WorkingDir and WorkingDirectory or Sandbox and SandboxMode,
/// are independent; setting one leaves the other null.
/// </summary>
public sealed class BridgeCodexRunRequest
{
    public string Prompt { get; set; } = string.Empty;
    public string? ProgressId { get; set; }
    public bool CanvasDraftStreaming { get; set; }
    public bool ChatAnswerStreaming { get; set; }
    public Guid? CanvasChatBoardId { get; set; }
    public string? ProjectReadId { get; set; }
    public List<BridgeCanvasChatImage> CanvasChatImages { get; set; } = [];
    public string? ProviderKind { get; set; }
    public string? Runtime { get; set; }
    public string? ThreadId { get; set; }
    public string? TurnId { get; set; }
    public string? Instruction { get; set; }
    public string? WorkingDir { get; set; }
    public string? WorkingDirectory { get; set; }
    public string? Model { get; set; }
    public string? ReasoningEffort { get; set; }
    public string? Sandbox { get; set; }
    public string? SandboxMode { get; set; }
    public string? Intent { get; set; }
    public string? NodeKind { get; set; }
    public bool TaskTextToolsRestricted { get; set; }
    public string? ApprovalPolicy { get; set; }
    /// <summary>
    /// Nullable, so "not given" (null) stays distinct from an explicit false.
    /// </summary>
    public bool? NetworkAccessEnabled { get; set; }
    public string? WebSearchMode { get; set; }
    public string? OutputSchemaJson { get; set; }
}

public sealed class BridgeCodexProgress
{
    public string ProgressId { get; set; } = string.Empty;
    /// <summary>
    /// Starts as the text "unknown" rather than null or empty until a status is assigned.
    /// </summary>
    public string Status { get; set; } = "unknown";
    public List<BridgeCodexProgressEvent> Events { get; set; } = [];
    public int DroppedCount { get; set; }
    /// <summary>
    /// NextCursor and HasMore travel together as paging state for Events; DroppedCount is a
    /// separate tally with no link to Events enforced here.
    /// </summary>
    public long NextCursor { get; set; }
    public bool HasMore { get; set; }
    public BridgeCanvasDraftProgress? CanvasDraft { get; set; }
}

public sealed class BridgeCanvasDraftProgress
{
    public long Revision { get; set; }
    /// <summary>
    /// Null until a first output time is recorded, so a null value is distinct from a time of 0 ms.
    /// </summary>
    public long? FirstOutputMs { get; set; }
    public int Updates { get; set; }
    public bool Rejected { get; set; }
    public string Text { get; set; } = "";
}

public sealed class BridgeTypeSafeChoiceRequest
{
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// Uses this model string by default whenever a request leaves Model unset.
    /// </summary>
    public string Model { get; set; } = "jev-latest";
    public string Instructions { get; set; } = string.Empty;
    public Dictionary<string, string> Criteria { get; set; } = new();
}

public sealed class BridgeTypeSafeChoiceResult
{
    public bool Success { get; set; }
    public string Model { get; set; } = string.Empty;
    public string Choice { get; set; } = string.Empty;
    public double Confidence { get; set; }
    public Dictionary<string, double> Probabilities { get; set; } = new();
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    /// <summary>
    /// Empty string rather than null by default, so an unset error reads as "".
    /// </summary>
    public string Error { get; set; } = string.Empty;
}

public sealed class BridgeCodexRunResult
{
    public BridgeCodexProgress? Progress { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// Defaults to Unavailable, so a result that never gets a provider kind assigned reports that
    /// value.
    /// </summary>
    public CodexProviderKind ProviderKind { get; set; } = CodexProviderKind.Unavailable;
    public string ThreadId { get; set; } = string.Empty;
    public string TurnId { get; set; } = string.Empty;
    public string FinalResponse { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string StartedAtUtc { get; set; } = string.Empty;
    public string CompletedAtUtc { get; set; } = string.Empty;
    public int RawEventCount { get; set; }
    /// <summary>
    /// The token counts are nullable longs, so a missing count (null) stays distinct from a
    /// reported zero.
    /// </summary>
    public long? InputTokens { get; set; }
    public long? OutputTokens { get; set; }
    public long? CachedInputTokens { get; set; }
    public string SandboxMode { get; set; } = string.Empty;
    public List<BridgeCodexChangedFile> ChangedFiles { get; set; } = [];
    public List<BridgeCodexCommandLog> CommandLogs { get; set; } = [];
    public List<BridgeCodexApprovalEvent> ApprovalEvents { get; set; } = [];
    public List<BridgeCodexToolEvent> ToolEvents { get; set; } = [];
}

public sealed class BridgeCodexImageRequest
{
    public string Prompt { get; set; } = string.Empty;
    public List<BridgeCodexImageReference> ReferenceImages { get; set; } = [];
    public string? WorkingDir { get; set; }
    public string? Model { get; set; }
    public string? Size { get; set; }
    public string? Quality { get; set; }
    public string? Action { get; set; }
    /// <summary>
    /// Optional; null when the request carries no extra image options.
    /// </summary>
    public OpenAiImageOptions? ImageOptions { get; set; }
}
