using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Layout;

/// <summary>
/// The remote fleet registry sync loop: started once with the layout and ended by Dispose, it runs
/// one pass at start, one whenever WakeRemoteFleetRegistrySyncLoop is called (after every account
/// refresh) and one each poll interval. A pass reads the bridge's remote hub and hands it to the
/// registry service, which publishes or clears this machine's host target, keeps its realtime
/// subscription and points the managed agent at the account's target.
/// </summary>
public partial class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>Half the bridge's 30-second host target lease, so the published row is renewed before it expires.</summary>
    private static readonly TimeSpan RemoteFleetRegistrySyncPollInterval = TimeSpan.FromSeconds(15);
    /// <summary>A pass's outcome is logged when it differs from the last one.</summary>
    private string? _remoteFleetRegistryLastOutcome;

    private void StartRemoteFleetRegistrySyncLoop()
    {
        if (_remoteFleetRegistrySyncLoopStarted)
            return;

        _remoteFleetRegistrySyncLoopStarted = true;
        _remoteFleetRegistrySyncCts = new CancellationTokenSource();
        _ = RunRemoteFleetRegistrySyncLoopAsync(_remoteFleetRegistrySyncCts.Token);
    }

    private async Task RunRemoteFleetRegistrySyncLoopAsync(CancellationToken cancellationToken)
    {
        var woken = true;
        while (!cancellationToken.IsCancellationRequested)
        {
            var version = _remoteFleetRegistrySyncWakeVersion;
            try
            {
                await RunRemoteFleetRegistrySyncPassAsync(woken, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                await LogToConsole($"[RemoteFleetRegistry] Sync pass failed: {ex.Message}");
            }

            // The signal is set up before the version is compared, so a wake during the pass runs
            // the next pass at once and a wake after it ends the wait.
            var signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _remoteFleetRegistrySyncWakeSignal = signal;
            if (version == _remoteFleetRegistrySyncWakeVersion)
                await Task.WhenAny(signal.Task, Task.Delay(RemoteFleetRegistrySyncPollInterval, cancellationToken));

            woken = version != _remoteFleetRegistrySyncWakeVersion;
        }
    }

    /// <summary>
    /// Without a registry (local mode) or a running hub (no bridge) the pass does nothing; signed
    /// out, the registry service skips each step itself. A woken pass forces the agent sync.
    /// </summary>
    private async Task RunRemoteFleetRegistrySyncPassAsync(bool woken, CancellationToken cancellationToken)
    {
        var registry = Services.GetService<IRemoteFleetRegistryService>();
        var bridge = Services.GetService<IBridgeService>();
        if (registry is null || bridge is null)
            return;

        var hub = await bridge.GetRemoteHubStatusAsync(cancellationToken);
        if (hub?.Started != true)
            return;

        var hostTarget = new BridgeRemoteHostTarget
        {
            NodeId = hub.HostTargetNodeId,
            LeaseId = hub.HostTargetLeaseId,
            HostInstanceId = hub.HostTargetHostInstanceId,
            ActivatedAt = hub.HostTargetActivatedAt,
            ExpiresAt = hub.HostTargetExpiresAt,
            Endpoint = hub.HostTargetEndpoint,
            EndpointCandidates = hub.HostTargetEndpointCandidates
        };
        var published = hub.HostTargetActive
            ? await registry.PublishHostTargetAsync(hub, hostTarget, cancellationToken: cancellationToken)
            : await registry.ClearHostTargetAsync(hub, hostTarget, hub.HostTargetNodeId ?? string.Empty, cancellationToken: cancellationToken);
        var realtime = await registry.EnsureRealtimeSubscriptionAsync(cancellationToken);
        var agent = await registry.SyncManagedAgentAsync(hub, force: woken, cancellationToken);
        var outcome = $"[RemoteFleetRegistry] Sync pass: {(hub.HostTargetActive ? "publish" : "clear")}={published.Reason} realtime={realtime.Reason} agent={agent.Reason}";
        if (outcome != _remoteFleetRegistryLastOutcome)
            await LogToConsole(_remoteFleetRegistryLastOutcome = outcome);
    }
}
