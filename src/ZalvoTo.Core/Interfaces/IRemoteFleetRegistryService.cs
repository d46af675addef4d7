/*
 * Declares async registry operations: publish or clear a host target for a hub, ensure a realtime
 * subscription, and sync a managed agent from local hub status.
 */
namespace ZalvoTo.Core.Interfaces
{
    public interface IRemoteFleetRegistryService
    {
        /// <summary>
        /// Takeover defaults to true here, while force on clear and sync defaults to false.
        /// </summary>
        Task<RemoteFleetRegistryHostTargetResult> PublishHostTargetAsync(BridgeRemoteHubStatus hub, BridgeRemoteHostTarget hostTarget, bool takeover = true, CancellationToken cancellationToken = default);

        Task<RemoteFleetRegistryHostTargetResult> ClearHostTargetAsync(BridgeRemoteHubStatus hub, BridgeRemoteHostTarget hostTarget, string nodeId, bool force = false, CancellationToken cancellationToken = default);

        Task<RemoteFleetRegistryRealtimeStatus> EnsureRealtimeSubscriptionAsync(CancellationToken cancellationToken = default);

        Task<RemoteFleetRegistryAgentSyncResult> SyncManagedAgentAsync(BridgeRemoteHubStatus localHub, bool force = false, CancellationToken cancellationToken = default);
    }
}
