/*
 * Keeps this machine's managed remote agent in line with the host target published in the
 * account's registry. SyncManagedAgentAsync throttles and serialises attempts, loads the target
 * and then makes one of three moves. It connects through ConnectManagedAgentAsync, disconnects
 * through DisconnectManagedAgentAsync, or keeps the current agent while registry trouble looks
 * temporary. The shared state is the last-attempt time and the auth back-off deadline, both
 * written while _syncLock is held. Every path past the throttle ends in ReportAgentSyncAsync.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models.Supabase;

namespace ZalvoTo.Web.Services;

public sealed partial class SupabaseRemoteFleetRegistryService
{
    /// <summary>
    /// Points this machine's managed RemoteAgent at the account's published host target: connects
    /// it to the target's first reachable endpoint, keeps a running agent while the registry is
    /// only transiently unreadable, and disconnects it when no target is left for it. Unforced
    /// calls are spaced by SyncInterval; every outcome is reported to the bridge.
    /// </summary>
    public async Task<RemoteFleetRegistryAgentSyncResult> SyncManagedAgentAsync(
        BridgeRemoteHubStatus localHub,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        // Without a client or a bridge the call skips at once, before the attempt is stamped, so a
        // later call is not delayed.
        if (_supabase == null || _bridgeService == null)
        {
            return RemoteFleetRegistryAgentSyncResult.Skip("registry-or-bridge-unavailable");
        }

        var now = DateTime.UtcNow;
        // The interval runs from the start of the previous attempt, whatever its outcome. A failed
        // attempt therefore also waits a full interval unless force is set.
        if (!force && now - _lastSyncAttemptUtc < SyncInterval)
        {
            return RemoteFleetRegistryAgentSyncResult.Skip("sync-interval");
        }

        var trigger = force ? "forced" : "poll";
        // Only one sync runs at a time. A cancelled token abandons the wait before the try block,
        // so the finally releases only a lock that was actually taken.
        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            _lastSyncAttemptUtc = DateTime.UtcNow;
            // While the back-off deadline holds, the registry is not queried at all and the
            // running agent is kept.
            if (IsRegistryAuthBackoffActive(now))
            {
                return await ReportAgentSyncAsync(
                    await KeepManagedAgentForTransientRegistryStateAsync("registry-not-authenticated", cancellationToken),
                    localHub, null, false, trigger, cancellationToken);
            }

            var userId = await ResolveUserIdAsync(requireAuthenticatedUser: true);
            // Guid.Empty means no signed-in user was found. This also counts as a temporary state,
            // not a reason to disconnect.
            if (userId == Guid.Empty)
            {
                return await ReportAgentSyncAsync(
                    await KeepManagedAgentForTransientRegistryStateAsync("registry-not-authenticated", cancellationToken),
                    localHub, null, false, trigger, cancellationToken);
            }

            RemoteHostTargetDto? target;
            try
            {
                target = await LoadCurrentTargetAsync(userId);
                // A successful load, even one that finds no target, lifts any auth back-off.
                ClearRegistryAuthBackoff();
            }
            catch (Exception ex) when (IsRegistryAuthUnavailable(ex))
            {
                // Starts the back-off, so later polls skip the registry until this deadline
                // passes.
                _registryAuthBlockedUntilUtc = DateTime.UtcNow + RegistryAuthFailureBackoff;
                return await ReportAgentSyncAsync(
                    await KeepManagedAgentForTransientRegistryStateAsync("registry-not-authenticated", cancellationToken),
                    localHub, null, false, trigger, cancellationToken);
            }
            catch (Exception ex) when (IsRegistryTableUnavailable(ex))
            {
                // An unavailable registry table also keeps the agent instead of disconnecting it.
                return await ReportAgentSyncAsync(
                    await KeepManagedAgentForTransientRegistryStateAsync("registry-table-unavailable", cancellationToken),
                    localHub, null, true, trigger, cancellationToken);
            }

            RemoteFleetRegistryAgentSyncResult result;
            if (target == null)
            {
                result = await DisconnectManagedAgentAsync("registry-target-missing", cancellationToken);
            }
            else if (IsSameLocalHostTarget(localHub, target))
            {
                // This machine is the published host; its own agent must not dial into itself.
                result = await DisconnectManagedAgentAsync("local-host-target", cancellationToken);
            }
            else if (!target.Active || IsExpired(target, now))
            {
                // An inactive or expired target disconnects the agent only when it is not judged
                // recoverable. A recoverable one leaves the agent in place.
                result = IsRecoverableInactiveTarget(target, now)
                    ? await KeepManagedAgentForTransientRegistryStateAsync("registry-target-inactive", cancellationToken)
                    : await DisconnectManagedAgentAsync("registry-target-inactive", cancellationToken);
            }
            else
            {
                result = await ConnectManagedAgentAsync(target, force, cancellationToken);
            }

            return await ReportAgentSyncAsync(result, localHub, target, true, trigger, cancellationToken);
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private async Task<RemoteFleetRegistryAgentSyncResult> ConnectManagedAgentAsync(
        RemoteHostTargetDto target,
        bool force,
        CancellationToken cancellationToken)
    {
        // An empty candidate list disconnects the agent. The reason is the route reason for the
        // target's endpoint when there is one, otherwise "missing-endpoint-candidates".
        var candidates = BuildTargetEndpointCandidates(target);
        if (candidates.Count == 0)
        {
            return await DisconnectManagedAgentAsync(
                FirstNonEmpty(GetAccountRouteEndpointReason(target.Endpoint), "missing-endpoint-candidates"),
                cancellationToken);
        }

        var agent = await _bridgeService.GetRemoteAgentStatusAsync(cancellationToken);
        // An agent already serving this lease through one of the target's endpoints is left alone.
        if (!force &&
            IsManagedAgentReadyDataPlane(agent) &&
            string.Equals(FirstNonEmpty(agent!.LeaseId), FirstNonEmpty(target.LeaseId), StringComparison.OrdinalIgnoreCase) &&
            candidates.Contains(FirstNonEmpty(agent.Manager), StringComparer.OrdinalIgnoreCase))
        {
            return new RemoteFleetRegistryAgentSyncResult { Ok = true, Skipped = true, Reason = "agent-current", Agent = agent };
        }

        // The first candidate is the preferred endpoint, and the full list is passed along as
        // well.
        var connect = await _bridgeService.ConnectRemoteAgentAsync(
            candidates[0],
            FirstNonEmpty(target.PairToken),
            FirstNonEmpty(target.LeaseId),
            FirstNonEmpty(target.NodeId),
            "auto",
            "registry",
            candidates,
            cancellationToken);
        // A null reply from the bridge counts as a failed connect and reports
        // "bridge-unavailable".
        var connected = connect?.Ok == true;
        LogAgentSyncState(
            $"agent-connect:{connected}:{candidates[0]}:{target.LeaseId}",
            $"[RemoteFleetRegistry] Managed RemoteAgent connect: ok={connected} manager={candidates[0]} lease={ShortId(target.LeaseId)} node={target.NodeId} error={connect?.Error}");
        // The status is read again after the attempt, so the result shows the agent as it is after
        // connecting.
        return new RemoteFleetRegistryAgentSyncResult
        {
            Ok = connected,
            Attempted = true,
            Connected = connected,
            Reason = connected ? "agent-connected" : "agent-connect-failed",
            Error = connected ? null : FirstNonEmpty(connect?.Error, "bridge-unavailable"),
            Agent = await _bridgeService.GetRemoteAgentStatusAsync(cancellationToken)
        };
    }

    private async Task<RemoteFleetRegistryAgentSyncResult> DisconnectManagedAgentAsync(
        string reason,
        CancellationToken cancellationToken)
    {
        var agent = await _bridgeService.GetRemoteAgentStatusAsync(cancellationToken);
        // A null status, or an agent that is not running, leaves nothing to stop. No disconnect
        // call is made and the result is a skip with the given reason.
        if (agent?.Running != true)
        {
            return RemoteFleetRegistryAgentSyncResult.Skip(reason);
        }

        // The same reason goes to the bridge and into the result, so both record why the agent
        // stopped.
        var disconnect = await _bridgeService.DisconnectRemoteAgentAsync(reason, cancellationToken);
        var disconnected = disconnect?.Ok == true;
        LogAgentSyncState(
            $"agent-disconnect:{disconnected}:{reason}",
            $"[RemoteFleetRegistry] Managed RemoteAgent disconnect: ok={disconnected} reason={reason} error={disconnect?.Error}");
        return new RemoteFleetRegistryAgentSyncResult
        {
            Ok = disconnected,
            Attempted = true,
            Disconnected = disconnected,
            Reason = reason,
            Error = disconnected ? null : FirstNonEmpty(disconnect?.Error, "agent-disconnect-failed")
        };
    }
}
