/*
 * Names the string keys for a remote fleet monitor node and its device nodes: hub and package
 * details, device counts, the host target lease, registry state, device and task batch lists, a
 * pinned device and the last error.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public static class RemoteFleetNodeKeys
{
    /// <summary>
    /// SemanticTypeValue and DeviceSemanticTypeValue are two values for the single SemanticType
    /// key, which sets monitor nodes apart from device nodes.
    /// </summary>
    public const string SemanticType = "SemanticType";
    public const string SemanticTypeValue = "RemoteFleetMonitor";
    public const string DeviceSemanticTypeValue = "RemoteFleetDevice";
    public const string SchemaVersion = "RemoteFleetSchemaVersion";
    public const string ViewMode = "RemoteFleetViewMode";
    public const string LastRefreshAtUtc = "RemoteFleetLastRefreshAtUtc";
    public const string HubStatus = "RemoteFleetHubStatus";
    public const string HubEndpoint = "RemoteFleetHubEndpoint";
    public const string ManagerPackage = "RemoteFleetManagerPackage";
    public const string ManagerVersion = "RemoteFleetManagerVersion";
    public const string AgentPackage = "RemoteFleetAgentPackage";
    public const string PairTokenPreview = "RemoteFleetPairTokenPreview";
    public const string ConnectCommand = "RemoteFleetConnectCommand";
    public const string DeviceCount = "RemoteFleetDeviceCount";
    public const string ConnectedDeviceCount = "RemoteFleetConnectedDeviceCount";
    public const string CanvasPagination = "RemoteFleetCanvasPagination";
    /// <summary>
    /// Host target keys hold a state, a node, a lease id and an endpoint, with activation, update
    /// and expiry times in UTC.
    /// </summary>
    public const string HostTargetState = "RemoteFleetHostTargetState";
    public const string HostTargetNodeId = "RemoteFleetHostTargetNodeId";
    public const string HostTargetLeaseId = "RemoteFleetHostTargetLeaseId";
    public const string HostTargetEndpoint = "RemoteFleetHostTargetEndpoint";
    public const string HostTargetActivatedAtUtc = "RemoteFleetHostTargetActivatedAtUtc";
    public const string HostTargetUpdatedAtUtc = "RemoteFleetHostTargetUpdatedAtUtc";
    public const string HostTargetExpiresAtUtc = "RemoteFleetHostTargetExpiresAtUtc";
    public const string RegistryStatus = "RemoteFleetRegistryStatus";
    public const string RegistryReason = "RemoteFleetRegistryReason";
    /// <summary>
    /// Unlike the other key classes, these Json constants keep the suffix in their key text, e.g.
    /// DevicesJson is "RemoteFleetDevicesJson".
    /// </summary>
    public const string DevicesJson = "RemoteFleetDevicesJson";
    public const string LatestTaskBatchJson = "RemoteFleetLatestTaskBatchJson";
    public const string RecentTaskBatchesJson = "RemoteFleetRecentTaskBatchesJson";
    public const string PinnedDeviceId = "RemoteFleetPinnedDeviceId";
    public const string PinnedDeviceJson = "RemoteFleetPinnedDeviceJson";
    public const string LastError = "RemoteFleetLastError";
}
