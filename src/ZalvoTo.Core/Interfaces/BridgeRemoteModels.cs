namespace ZalvoTo.Core.Interfaces;

/// <summary>
/// The local remote hub as the bridge reports it: whether it runs, its pairing token, the host
/// target it currently holds and the endpoints its manager and agent answer on. Times are ISO-8601
/// strings as the bridge sends them.
/// </summary>
public sealed class BridgeRemoteHubStatus
{
    public bool Started { get; set; }
    public string? HostInstanceId { get; set; }
    public string? PairToken { get; set; }
    public string? ManagerPackage { get; set; }
    public string? ManagerVersion { get; set; }
    public string? AgentPackage { get; set; }

    public bool HostTargetActive { get; set; }
    public string? HostTargetLeaseId { get; set; }
    public string? HostTargetHostInstanceId { get; set; }
    public string? HostTargetNodeId { get; set; }
    public string? HostTargetActivatedAt { get; set; }
    public string? HostTargetExpiresAt { get; set; }
    public string? HostTargetEndpoint { get; set; }
    public List<string> HostTargetEndpointCandidates { get; set; } = [];

    public string? AgentEndpoint { get; set; }
    public List<string> AgentEndpointCandidates { get; set; } = [];
    public List<BridgeRemoteEndpointCandidate> AgentEndpointCandidateDetails { get; set; } = [];
    /// <summary>Why no usable agent endpoint was offered, when none was.</summary>
    public string? AgentEndpointRouteReason { get; set; }
}

public sealed class BridgeRemoteEndpointCandidate
{
    public string? Endpoint { get; set; }
}

/// <summary>The host target this machine publishes for other devices to connect to.</summary>
public sealed class BridgeRemoteHostTarget
{
    public string? NodeId { get; set; }
    public string? LeaseId { get; set; }
    public string? HostInstanceId { get; set; }
    public string? ActivatedAt { get; set; }
    public string? ExpiresAt { get; set; }
    public string? Endpoint { get; set; }
    public List<string> EndpointCandidates { get; set; } = [];
}

public sealed class BridgeRemoteHostTargetResult
{
    public bool Ok { get; set; }
    public bool Active { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// The managed remote agent: Running says its process is up, Ready that its data plane answers,
/// NeedsReconnect that it must connect again before it can serve.
/// </summary>
public sealed class BridgeRemoteAgentStatus
{
    public bool Running { get; set; }
    public bool Ready { get; set; }
    public bool NeedsReconnect { get; set; }
    public string? Manager { get; set; }
    public string? LeaseId { get; set; }
}

public sealed class BridgeRemoteAgentConnectResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

/// <summary>What one registry sync decided, reported back to the bridge for its diagnostics.</summary>
public sealed class BridgeRemoteAgentSyncReport
{
    public bool Ok { get; set; }
    public bool Attempted { get; set; }
    public bool Connected { get; set; }
    public bool Disconnected { get; set; }
    public bool Skipped { get; set; }
    public string? Reason { get; set; }
    public string? Error { get; set; }
    public string? Trigger { get; set; }
    public bool Authenticated { get; set; }
    public bool LocalHostTargetActive { get; set; }
    public string? LocalHostTargetLeaseId { get; set; }
    public string? LocalHostTargetNodeId { get; set; }
    public bool TargetActive { get; set; }
    public string? TargetEndpoint { get; set; }
    public string[] TargetEndpointCandidates { get; set; } = [];
    public string? TargetLeaseId { get; set; }
    public string? TargetNodeId { get; set; }
    public string? TargetExpiresAt { get; set; }
    public bool AgentKept { get; set; }
    public bool DataPlaneReady { get; set; }
}

public sealed class BridgeRemoteDeviceList
{
    public List<BridgeRemoteDevice> Devices { get; set; } = [];
}

public sealed class BridgeRemoteDevice
{
    public string? DeviceId { get; set; }
    public string? Name { get; set; }
    public string? Status { get; set; }
    public bool Connected { get; set; }
    public string? LastSeenAt { get; set; }
    public BridgeRemoteDeviceCounters? Counters { get; set; }
}

public sealed class BridgeRemoteFrameList
{
    public List<BridgeRemoteFrameResponse> Frames { get; set; } = [];
}

/// <summary>One captured screen frame of a device, as base64 image data.</summary>
public sealed class BridgeRemoteFrameResponse
{
    public bool Ok { get; set; }
    public string? DeviceId { get; set; }
    public string? StreamId { get; set; }
    public string? ImageBase64 { get; set; }
    public string? MimeType { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string? CapturedAt { get; set; }
    public string? Error { get; set; }
}

public sealed class BridgeRemoteThumbnailResponse
{
    public bool Ok { get; set; }
    public string? DeviceId { get; set; }
    public string? ImageBase64 { get; set; }
    public string? MimeType { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string? CapturedAt { get; set; }
    public string? Error { get; set; }
}

/// <summary>A pointer or keyboard event sent to a remote device; X and Y are frame pixels.</summary>
public sealed class BridgeRemoteInputEvent
{
    public string Type { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public string? Button { get; set; }
    public string? Key { get; set; }
    public string? Text { get; set; }
    public double DeltaY { get; set; }
}

/// <summary>The per-device outcomes of one task dispatched to several devices.</summary>
public sealed class BridgeRemoteTaskBatch
{
    public string? BatchId { get; set; }
    public string? Instruction { get; set; }
    public string? CreatedAt { get; set; }
    public List<BridgeRemoteTaskBatchItem> Items { get; set; } = [];
}
