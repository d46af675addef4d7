/*
 * Publishes and clears the signed-in user's remote host target through Supabase RPC functions,
 * watches that user's rows in remote_host_targets over Realtime, and forwards agent sync
 * diagnostics to the bridge service. The three public operations check for the Supabase client
 * and, where they need them, the hub or bridge service. They then resolve the user id through the
 * session coordinator and return a Skip result instead of throwing when any of these is missing.
 * Endpoint candidates from the hub and host target are parsed into host:port form, deduplicated
 * without regard to case, capped at twelve, and filtered so that only routable addresses are
 * published. RPC replies are read as either a single JSON object or an array of rows. Exceptions
 * are sorted by their message text into "registry table unavailable" and "registry auth
 * unavailable" cases. Realtime change events start a debounced, forced agent sync.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models.Supabase;

namespace ZalvoTo.Web.Services;

public sealed partial class SupabaseRemoteFleetRegistryService : IRemoteFleetRegistryService
{
    private static readonly TimeSpan SyncInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// IsRecoverableInactiveTarget counts an inactive or expired target as recoverable only when
    /// its latest expiry or update time is no more than ten minutes before now.
    /// </summary>
    private static readonly TimeSpan InactiveTargetRecoveryWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// SyncFromRealtimeChangeAsync drops any event that arrives within 250 ms of the last accepted
    /// one, so a burst of row changes triggers a single sync.
    /// </summary>
    private static readonly TimeSpan RealtimeChangeDebounce = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan RegistryAuthFailureBackoff = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Web defaults map camelCase JSON names. Case-insensitive matching and reading numbers from
    /// strings let RPC rows deserialize even when numeric fields arrive as JSON strings.
    /// </summary>
    private static readonly JsonSerializerOptions RpcJsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };
    /// <summary>
    /// LogAgentSyncState waits at least this long before printing the same message key again.
    /// </summary>
    private static readonly TimeSpan AgentSyncLogRepeatInterval = TimeSpan.FromMinutes(2);

    private readonly Supabase.Client _supabase;
    private readonly SupabaseSessionCoordinator _sessionCoordinator;
    private readonly IBridgeService _bridgeService;
    private DateTime _lastSyncAttemptUtc = DateTime.MinValue;
    private DateTime _lastRealtimeChangeUtc = DateTime.MinValue;
    /// <summary>
    /// Holds the joined Realtime channel and the user it was opened for. The subscription is reused
    /// only while both still match, so a different signed-in user gets a new channel.
    /// </summary>
    private Supabase.Realtime.RealtimeChannel? _hostTargetRealtimeChannel;
    private Guid _hostTargetRealtimeUserId = Guid.Empty;
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Serializes subscription setup so that concurrent callers cannot each create a channel.
    /// </summary>
    private readonly SemaphoreSlim _realtimeLock = new(1, 1);
    /// <summary>
    /// Holds the key and time of the last message LogAgentSyncState printed, which are used to
    /// suppress repeats.
    /// </summary>
    private string _lastAgentSyncLogKey = string.Empty;
    private DateTime _lastAgentSyncLogUtc = DateTime.MinValue;
    /// <summary>
    /// Registry auth counts as blocked until this time. DateTime.MinValue means no backoff, because
    /// no real time comes before it.
    /// </summary>
    private DateTime _registryAuthBlockedUntilUtc = DateTime.MinValue;

    public SupabaseRemoteFleetRegistryService(
        Supabase.Client? supabase = null,
        SupabaseSessionCoordinator? sessionCoordinator = null,
        IBridgeService? bridgeService = null)
    {
        // Every dependency is optional and stored as given. The methods below test for null
        // themselves and return Skip results or Guid.Empty rather than throw.
        _supabase = supabase!;
        _sessionCoordinator = sessionCoordinator!;
        _bridgeService = bridgeService!;
    }

    /// <summary>
    /// Registers this host as the account's host target through the set_remote_host_target RPC.
    /// Checks run in this order: hub started, authenticated user, required identity fields, at
    /// least one routable endpoint. The payload is sent only after all of them pass. A
    /// "host-target-taken" reply is marked Stale, and exceptions become Skip or Fail results.
    /// </summary>
    public async Task<RemoteFleetRegistryHostTargetResult> PublishHostTargetAsync(
        BridgeRemoteHubStatus hub,
        BridgeRemoteHostTarget hostTarget,
        bool takeover = true,
        CancellationToken cancellationToken = default)
    {
        // A null hub is treated the same as a hub that has not started.
        if (_supabase == null || hub?.Started != true)
        {
            return RemoteFleetRegistryHostTargetResult.Skip("registry-or-hub-unavailable");
        }

        var userId = await ResolveUserIdAsync(requireAuthenticatedUser: true);
        if (userId == Guid.Empty)
        {
            return RemoteFleetRegistryHostTargetResult.Skip("not-authenticated");
        }

        var hostEndpointCandidates = BuildHostEndpointCandidates(hub, hostTarget);
        var endpointCandidates = hostEndpointCandidates
            .Where(endpoint => string.Equals(GetAccountRouteEndpointReason(endpoint), "ok", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();
        // The first routable candidate becomes the primary endpoint. With no candidates this is
        // the empty string, but the empty-list branch below returns before it could be sent.
        var endpoint = FirstNonEmpty(endpointCandidates.FirstOrDefault())!;
        var pairToken = FirstNonEmpty(hub.PairToken);
        // Values from the explicit hostTarget take priority over the hub's copies. The host
        // instance id falls back further to the hub's own instance id.
        var leaseId = FirstNonEmpty(hostTarget?.LeaseId, hub.HostTargetLeaseId);
        var hostInstanceId = FirstNonEmpty(hostTarget?.HostInstanceId, hub.HostTargetHostInstanceId, hub.HostInstanceId);
        var nodeId = FirstNonEmpty(hostTarget?.NodeId, hub.HostTargetNodeId);
        // The identity fields are checked before the endpoints, so a hub that lacks both reports
        // "missing-fields" rather than an endpoint reason.
        if (string.IsNullOrWhiteSpace(pairToken) ||
            string.IsNullOrWhiteSpace(leaseId) ||
            string.IsNullOrWhiteSpace(hostInstanceId) ||
            string.IsNullOrWhiteSpace(nodeId))
        {
            return RemoteFleetRegistryHostTargetResult.Fail("missing-fields");
        }
        if (endpointCandidates.Count == 0)
        {
            // With no parseable candidates, the reason comes from the hub's
            // AgentEndpointRouteReason or "missing-endpoint-candidates". When candidates exist but
            // none is routable, the first one's reason is reported, e.g. "loopback-endpoint" for
            // "localhost:7000".
            var endpointRouteReason = hostEndpointCandidates.Count == 0
                ? FirstNonEmpty(hub.AgentEndpointRouteReason, "missing-endpoint-candidates")
                : FirstNonEmpty(
                    hostEndpointCandidates
                        .Select(GetAccountRouteEndpointReason)
                        .FirstOrDefault(),
                    "invalid-manager-endpoint");
            Console.WriteLine($"[RemoteFleetRegistry] Host target publish blocked: endpoint={FirstNonEmpty(hostEndpointCandidates.FirstOrDefault(), endpoint)} reason={endpointRouteReason} node={nodeId}");
            // The node's registry row is force-cleared before failing. That helper logs and
            // swallows its own errors, so this await does not throw.
            await TryForceClearRegistryTargetAsync(nodeId, endpointRouteReason);
            return RemoteFleetRegistryHostTargetResult.Fail(endpointRouteReason);
        }

        var now = DateTime.UtcNow;
        // The keys are the RPC's named parameters. A missing or unparsable activation time
        // defaults to now, and a missing expiry defaults to one minute from now.
        var payload = new Dictionary<string, object?>
        {
            ["p_node_id"] = nodeId,
            ["p_lease_id"] = leaseId,
            ["p_host_instance_id"] = hostInstanceId,
            ["p_endpoint"] = endpoint,
            ["p_pair_token"] = pairToken,
            ["p_manager_package"] = FirstNonEmpty(hub.ManagerPackage, "@vellelin/cli"),
            ["p_manager_version"] = FirstNonEmpty(hub.ManagerVersion),
            ["p_agent_package"] = FirstNonEmpty(hub.AgentPackage, "@vellelin/remote"),
            ["p_activated_at"] = ParseUtc(FirstNonEmpty(hostTarget?.ActivatedAt, hub.HostTargetActivatedAt)) ?? now,
            ["p_expires_at"] = ParseUtc(FirstNonEmpty(hostTarget?.ExpiresAt, hub.HostTargetExpiresAt)) ?? now.AddMinutes(1),
            ["p_takeover"] = takeover,
            ["p_endpoint_candidates"] = endpointCandidates
        };

        try
        {
            var result = await ExecuteRegistryRpcAsync("set_remote_host_target", payload);
            if (result?.Ok == true)
            {
                Console.WriteLine($"[RemoteFleetRegistry] Host target published: endpoint={endpoint} candidates={endpointCandidates.Count} lease={ShortId(leaseId)} host={ShortId(hostInstanceId)} node={nodeId}");
                return new RemoteFleetRegistryHostTargetResult
                {
                    Ok = true,
                    Active = true,
                    Reason = result.Reason
                };
            }

            // A failed or empty RPC reply falls back to "registry-publish-failed". Only
            // "host-target-taken" sets Stale.
            var reason = FirstNonEmpty(result?.Reason, "registry-publish-failed");
            return new RemoteFleetRegistryHostTargetResult
            {
                Ok = false,
                Active = false,
                Stale = string.Equals(reason, "host-target-taken", StringComparison.OrdinalIgnoreCase),
                Reason = reason,
                Error = reason
            };
        }
        catch (Exception ex) when (IsRegistryTableUnavailable(ex))
        {
            // Missing-table or missing-function errors matched by the filter above are reported as
            // Skip, not Fail. Every other exception falls through to the generic catch below.
            Console.WriteLine($"[RemoteFleetRegistry] Registry RPC unavailable; publish skipped: {ex.Message}");
            return RemoteFleetRegistryHostTargetResult.Skip("registry-table-unavailable");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RemoteFleetRegistry] Failed to publish host target: {ex.Message}");
            return RemoteFleetRegistryHostTargetResult.Fail("registry-publish-failed", ex.Message);
        }
    }

    /// <summary>
    /// Removes the host target through the clear_remote_host_target RPC. Without force, both a
    /// lease id and a host instance id must resolve, or the call fails with "missing-clear-lease".
    /// Force skips that check and sends the ids even when they are empty. A "host-target-changed"
    /// reply is marked Stale.
    /// </summary>
    public async Task<RemoteFleetRegistryHostTargetResult> ClearHostTargetAsync(
        BridgeRemoteHubStatus hub,
        BridgeRemoteHostTarget hostTarget,
        string nodeId,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        if (_supabase == null)
        {
            return RemoteFleetRegistryHostTargetResult.Skip("registry-unavailable");
        }

        var userId = await ResolveUserIdAsync(requireAuthenticatedUser: true);
        if (userId == Guid.Empty)
        {
            return RemoteFleetRegistryHostTargetResult.Skip("not-authenticated");
        }

        // The nodeId argument is used only after the host target and hub values. The resolved node
        // id is not checked and may be empty.
        var resolvedNodeId = FirstNonEmpty(hostTarget?.NodeId, hub?.HostTargetNodeId, nodeId);
        var leaseId = FirstNonEmpty(hostTarget?.LeaseId, hub?.HostTargetLeaseId);
        var hostInstanceId = FirstNonEmpty(hostTarget?.HostInstanceId, hub?.HostTargetHostInstanceId, hub?.HostInstanceId);
        if (!force && (string.IsNullOrWhiteSpace(leaseId) || string.IsNullOrWhiteSpace(hostInstanceId)))
        {
            return RemoteFleetRegistryHostTargetResult.Fail("missing-clear-lease");
        }

        var payload = new Dictionary<string, object?>
        {
            ["p_node_id"] = resolvedNodeId,
            ["p_lease_id"] = leaseId,
            ["p_host_instance_id"] = hostInstanceId,
            ["p_force"] = force
        };

        try
        {
            var result = await ExecuteRegistryRpcAsync("clear_remote_host_target", payload);
            if (result?.Ok == true)
            {
                Console.WriteLine($"[RemoteFleetRegistry] Host target cleared: node={resolvedNodeId} lease={ShortId(leaseId)} host={ShortId(hostInstanceId)}");
                return new RemoteFleetRegistryHostTargetResult
                {
                    Ok = true,
                    Active = false,
                    Reason = result.Reason
                };
            }

            // A failed or empty reply falls back to "registry-clear-failed". Only
            // "host-target-changed" sets Stale.
            var reason = FirstNonEmpty(result?.Reason, "registry-clear-failed");
            return new RemoteFleetRegistryHostTargetResult
            {
                Ok = false,
                Active = false,
                Stale = string.Equals(reason, "host-target-changed", StringComparison.OrdinalIgnoreCase),
                Reason = reason,
                Error = reason
            };
        }
        catch (Exception ex) when (IsRegistryTableUnavailable(ex))
        {
            Console.WriteLine($"[RemoteFleetRegistry] Registry RPC unavailable; clear skipped: {ex.Message}");
            return RemoteFleetRegistryHostTargetResult.Skip("registry-table-unavailable");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RemoteFleetRegistry] Failed to clear host target: {ex.Message}");
            return RemoteFleetRegistryHostTargetResult.Fail("registry-clear-failed", ex.Message);
        }
    }

    /// <summary>
    /// Subscribes to inserts, updates and deletes on remote_host_targets, filtered to the current
    /// user's user_id. This is double-checked locking: a lock-free test returns
    /// "already-subscribed" quickly, and the test repeats under _realtimeLock because another
    /// caller may finish subscribing while this one waits. Failures return a status and leave the
    /// stored channel fields unchanged.
    /// </summary>
    public async Task<RemoteFleetRegistryRealtimeStatus> EnsureRealtimeSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        if (_supabase == null || _bridgeService == null)
        {
            return RemoteFleetRegistryRealtimeStatus.Skip("registry-or-bridge-unavailable");
        }

        var userId = await ResolveUserIdAsync(requireAuthenticatedUser: true);
        if (userId == Guid.Empty)
        {
            return RemoteFleetRegistryRealtimeStatus.Skip("not-authenticated");
        }

        // The Realtime socket is authorized with the session's access token, and no subscription
        // is attempted without one.
        var accessToken = FirstNonEmpty(_supabase.Auth.CurrentSession?.AccessToken);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return RemoteFleetRegistryRealtimeStatus.Skip("missing-access-token");
        }

        if (_hostTargetRealtimeChannel?.IsJoined == true && _hostTargetRealtimeUserId == userId)
        {
            return new RemoteFleetRegistryRealtimeStatus
            {
                Ok = true,
                Active = true,
                Reason = "already-subscribed"
            };
        }

        // The cancellation token only affects waiting for the lock. The connect and subscribe
        // calls below do not receive it.
        await _realtimeLock.WaitAsync(cancellationToken);
        try
        {
            if (_hostTargetRealtimeChannel?.IsJoined == true && _hostTargetRealtimeUserId == userId)
            {
                return new RemoteFleetRegistryRealtimeStatus
                {
                    Ok = true,
                    Active = true,
                    Reason = "already-subscribed"
                };
            }

            // The token is applied before the socket connects. The channel name holds the user id
            // in 32-digit N format, so each user gets a distinct channel name.
            _supabase.Realtime.SetAuth(accessToken);
            await _supabase.Realtime.ConnectAsync();

            var channel = _supabase.Realtime.Channel($"remote-host-targets-{userId:N}");
            channel.Register(new Supabase.Realtime.PostgresChanges.PostgresChangesOptions(
                "public",
                "remote_host_targets",
                Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All,
                filter: $"user_id=eq.{userId}"));
            // The handler starts the sync without awaiting it. SyncFromRealtimeChangeAsync catches
            // errors from its status read and sync, so those do not escape into the Realtime
            // callback.
            channel.AddPostgresChangeHandler(
                Supabase.Realtime.PostgresChanges.PostgresChangesOptions.ListenType.All,
                (_, _) => { _ = SyncFromRealtimeChangeAsync(); });
            // Subscribe is given 10000 ms. The fields are assigned only after it returns, so a
            // join that throws leaves the previous channel state in place.
            await channel.Subscribe(10000);

            _hostTargetRealtimeChannel = channel;
            _hostTargetRealtimeUserId = userId;

            return new RemoteFleetRegistryRealtimeStatus
            {
                Ok = true,
                Active = true,
                Reason = "subscribed"
            };
        }
        catch (Exception ex) when (IsRegistryTableUnavailable(ex))
        {
            Console.WriteLine($"[RemoteFleetRegistry] Realtime subscription unavailable; fallback polling only: {ex.Message}");
            return RemoteFleetRegistryRealtimeStatus.Skip("registry-table-unavailable");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RemoteFleetRegistry] Realtime subscription failed; fallback polling only: {ex.Message}");
            return new RemoteFleetRegistryRealtimeStatus
            {
                Ok = false,
                Error = ex.Message,
                Reason = "realtime-subscribe-failed"
            };
        }
        finally
        {
            _realtimeLock.Release();
        }
    }

    /// <summary>
    /// Handles a transient registry state. If the managed RemoteAgent is running, the result has
    /// both Ok and Skipped set and carries the agent status; otherwise it is a plain Skip with the
    /// given reason. For example, "registry-not-authenticated" with a running agent gives
    /// "registry-auth-pending-agent-kept", and "registry-table-unavailable" gives
    /// "registry-table-unavailable-agent-kept".
    /// </summary>
    private async Task<RemoteFleetRegistryAgentSyncResult> KeepManagedAgentForTransientRegistryStateAsync(string reason, CancellationToken cancellationToken)
    {
        if (_bridgeService == null)
        {
            return RemoteFleetRegistryAgentSyncResult.Skip("bridge-unavailable");
        }

        var status = await _bridgeService.GetRemoteAgentStatusAsync(cancellationToken);
        if (status?.Running == true)
        {
            var keptReason = string.Equals(reason, "registry-not-authenticated", StringComparison.OrdinalIgnoreCase)
                ? "registry-auth-pending-agent-kept"
                : $"{reason}-agent-kept";
            // The log key combines reason, manager and lease, so the message repeats only when one
            // of them changes or after AgentSyncLogRepeatInterval.
            LogAgentSyncState($"agent-kept:{reason}:{status.Manager}:{status.LeaseId}", $"[RemoteFleetRegistry] Registry state transient; keeping running managed RemoteAgent: manager={status.Manager} lease={ShortId(status.LeaseId)} reason={reason}");
            return new RemoteFleetRegistryAgentSyncResult
            {
                Ok = true,
                Skipped = true,
                Reason = keptReason,
                Agent = status
            };
        }

        return RemoteFleetRegistryAgentSyncResult.Skip(reason);
    }

    /// <summary>
    /// Sends a flattened copy of a sync result, together with local hub and registry target
    /// details, to the bridge. It returns the same result object unchanged whether or not the
    /// report succeeds.
    /// </summary>
    private async Task<RemoteFleetRegistryAgentSyncResult> ReportAgentSyncAsync(
        RemoteFleetRegistryAgentSyncResult result,
        BridgeRemoteHubStatus? localHub,
        RemoteHostTargetDto? target,
        bool authenticated,
        string trigger,
        CancellationToken cancellationToken)
    {
        if (_bridgeService == null)
        {
            return result;
        }

        try
        {
            // agentKept is true only for a running agent whose result was skipped or whose reason
            // or error contains "agent-kept". That matches the reasons built by
            // KeepManagedAgentForTransientRegistryStateAsync.
            var agentKept = result.Agent?.Running == true &&
                (result.Skipped || FirstNonEmpty(result.Reason, result.Error).Contains("agent-kept", StringComparison.OrdinalIgnoreCase));
            var dataPlaneReady = IsManagedAgentReadyDataPlane(result.Agent);
            // The target expiry is sent as round-trip ("O") UTC text. Target endpoint candidates
            // are trimmed, stripped of blanks and capped at twelve, but are not parsed or
            // route-filtered here.
            await _bridgeService.ReportRemoteAgentSyncAsync(new BridgeRemoteAgentSyncReport
            {
                Ok = result.Ok,
                Attempted = result.Attempted,
                Connected = result.Connected,
                Disconnected = result.Disconnected,
                Skipped = result.Skipped,
                Reason = FirstNonEmpty(result.Reason, result.Error),
                Error = result.Error,
                Trigger = trigger,
                Authenticated = authenticated,
                LocalHostTargetActive = localHub?.HostTargetActive ?? false,
                LocalHostTargetLeaseId = FirstNonEmpty(localHub?.HostTargetLeaseId),
                LocalHostTargetNodeId = FirstNonEmpty(localHub?.HostTargetNodeId),
                TargetActive = target?.Active ?? false,
                TargetEndpoint = FirstNonEmpty(target?.Endpoint),
                TargetEndpointCandidates = target?.EndpointCandidates?
                    .Select(value => FirstNonEmpty(value))
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Take(12)
                    .ToArray() ?? Array.Empty<string>(),
                TargetLeaseId = FirstNonEmpty(target?.LeaseId),
                TargetNodeId = FirstNonEmpty(target?.NodeId),
                TargetExpiresAt = target?.ExpiresAt?.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                AgentKept = agentKept,
                DataPlaneReady = dataPlaneReady
            }, cancellationToken);
        }
        catch
        {
            // Sync diagnostics are best-effort and must never mask the sync result.
        }

        return result;
    }

    /// <summary>
    /// The timestamp is updated before the sync runs, so the debounce window starts at the first
    /// accepted event of a burst. Events at 0, 100 and 300 ms therefore run syncs at 0 and 300 ms.
    /// The 100 ms event is dropped because 100 is under 250.
    /// </summary>
    private async Task SyncFromRealtimeChangeAsync()
    {
        if (_bridgeService == null) return;
        var now = DateTime.UtcNow;
        if (now - _lastRealtimeChangeUtc < RealtimeChangeDebounce) return;
        _lastRealtimeChangeUtc = now;

        try
        {
            var hub = await _bridgeService.GetRemoteHubStatusAsync(CancellationToken.None);
            // The hub status is read fresh and the sync is forced. Both calls use
            // CancellationToken.None because this event path has no caller token.
            await SyncManagedAgentAsync(hub, force: true, cancellationToken: CancellationToken.None);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RemoteFleetRegistry] Realtime change sync skipped: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the user's row from remote_host_targets and takes the first if more than one comes
    /// back. Auth errors are tested first, then missing-table errors, and both are rethrown for the
    /// caller to classify. Any other error is logged and returns null, the same as having no row.
    /// </summary>
    private async Task<RemoteHostTargetDto?> LoadCurrentTargetAsync(Guid userId)
    {
        try
        {
            var response = await _supabase
                .From<RemoteHostTargetDto>()
                .Where(x => x.UserId == userId)
                .Get();

            return response.Models.FirstOrDefault();
        }
        catch (Exception ex) when (IsRegistryAuthUnavailable(ex))
        {
            throw;
        }
        catch (Exception ex) when (IsRegistryTableUnavailable(ex))
        {
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RemoteFleetRegistry] Failed to load host target: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// A best-effort forced clear with empty lease and host instance ids. Every outcome, including
    /// an exception, is only logged.
    /// </summary>
    private async Task TryForceClearRegistryTargetAsync(string nodeId, string reason)
    {
        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["p_node_id"] = FirstNonEmpty(nodeId),
                ["p_lease_id"] = string.Empty,
                ["p_host_instance_id"] = string.Empty,
                ["p_force"] = true
            };
            var result = await ExecuteRegistryRpcAsync("clear_remote_host_target", payload);
            Console.WriteLine($"[RemoteFleetRegistry] Cleared account route after blocked publish: node={nodeId} reason={reason} clear={FirstNonEmpty(result?.Reason, "unknown")}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RemoteFleetRegistry] Failed to clear account route after blocked publish: node={nodeId} reason={reason} error={ex.Message}");
        }
    }

    /// <summary>
    /// Returns Guid.Empty for every failure: no client, a session coordinator that declines or
    /// throws, no access token when one is required, or a user id that is not a GUID. Without a
    /// coordinator, the current session is used as it stands.
    /// </summary>
    private async Task<Guid> ResolveUserIdAsync(bool requireAuthenticatedUser)
    {
        if (_supabase == null)
        {
            return Guid.Empty;
        }

        try
        {
            if (_sessionCoordinator != null && !await _sessionCoordinator.EnsureSessionAsync(requireAuthenticatedUser))
            {
                return Guid.Empty;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[RemoteFleetRegistry] Session unavailable: {ex.Message}");
            return Guid.Empty;
        }

        var session = _supabase.Auth.CurrentSession;
        if (requireAuthenticatedUser && string.IsNullOrWhiteSpace(session?.AccessToken))
        {
            return Guid.Empty;
        }

        return Guid.TryParse(session?.User?.Id, out var userId) ? userId : Guid.Empty;
    }

    /// <summary>
    /// Calls a Postgres function through PostgREST and returns the first row of the reply. It
    /// returns null for an empty body or for JSON that is neither an object nor an array.
    /// Exceptions from the call reach the caller's catch filters.
    /// </summary>
    private async Task<RegistryRpcRow?> ExecuteRegistryRpcAsync(string functionName, Dictionary<string, object?> payload)
    {
        var result = await _supabase.Rpc(functionName, payload);
        return DeserializeRpcRows<RegistryRpcRow>(result.Content)
            .FirstOrDefault();
    }

    /// <summary>
    /// The row shape returned by the registry functions. Missing fields default to false and null,
    /// so a reply without "ok" counts as a failure.
    /// </summary>
    private sealed class RegistryRpcRow
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }
    }

    /// <summary>
    /// A function may return one row as a JSON object or a set of rows as an array, and both are
    /// read into a list here. An object that deserializes to null is dropped, and scalars or JSON
    /// null give an empty list.
    /// </summary>
    private static List<T> DeserializeRpcRows<T>(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return new List<T>();
        }

        using var document = JsonDocument.Parse(content);
        return document.RootElement.ValueKind switch
        {
            JsonValueKind.Object => new List<T>
            {
                JsonSerializer.Deserialize<T>(content, RpcJsonOptions)!
            }.Where(item => item != null).ToList(),
            JsonValueKind.Array => JsonSerializer.Deserialize<List<T>>(content, RpcJsonOptions) ?? new List<T>(),
            _ => new List<T>()
        };
    }

    /// <summary>
    /// Returns true only when the hub has both a lease id and a host instance id and both match the
    /// target's ids, ignoring case. Blank local ids never match.
    /// </summary>
    private static bool IsSameLocalHostTarget(BridgeRemoteHubStatus localHub, RemoteHostTargetDto target)
    {
        if (localHub == null || target == null)
        {
            return false;
        }

        var leaseId = FirstNonEmpty(localHub.HostTargetLeaseId);
        var hostInstanceId = FirstNonEmpty(localHub.HostTargetHostInstanceId, localHub.HostInstanceId);
        return !string.IsNullOrWhiteSpace(leaseId) &&
            !string.IsNullOrWhiteSpace(hostInstanceId) &&
            string.Equals(leaseId, target.LeaseId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(hostInstanceId, target.HostInstanceId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gathers candidates in priority order: the host target's list, the hub's target list, the two
    /// single target endpoints, the agent endpoint, the agent list, and finally the endpoints from
    /// the candidate details. Each one is parsed and normalized, duplicates after normalization are
    /// dropped, and the first twelve are kept. Unroutable entries stay in the list so the publisher
    /// can report why they were rejected.
    /// </summary>
    private static List<string> BuildHostEndpointCandidates(
        BridgeRemoteHubStatus hub,
        BridgeRemoteHostTarget hostTarget)
    {
        var candidates = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddEndpointCandidates(candidates, seen, hostTarget?.EndpointCandidates);
        AddEndpointCandidates(candidates, seen, hub.HostTargetEndpointCandidates);
        AddEndpointCandidate(candidates, seen, hostTarget?.Endpoint);
        AddEndpointCandidate(candidates, seen, hub.HostTargetEndpoint);
        AddEndpointCandidate(candidates, seen, hub.AgentEndpoint);
        AddEndpointCandidates(candidates, seen, hub.AgentEndpointCandidates);
        AddEndpointCandidates(candidates, seen, hub.AgentEndpointCandidateDetails?.Select(candidate => candidate.Endpoint));

        return candidates.Take(12).ToList();
    }

    /// <summary>
    /// Applies the same normalization to a registry row, with the row's list ahead of its single
    /// endpoint, and keeps only routable endpoints.
    /// </summary>
    private static List<string> BuildTargetEndpointCandidates(RemoteHostTargetDto target)
    {
        var candidates = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        AddEndpointCandidates(candidates, seen, target.EndpointCandidates);
        AddEndpointCandidate(candidates, seen, target.Endpoint);

        return candidates
            .Where(endpoint => string.Equals(
                GetAccountRouteEndpointReason(endpoint),
                "ok",
                StringComparison.OrdinalIgnoreCase))
            .Take(12)
            .ToList();
    }

    private static void AddEndpointCandidates(
        List<string> candidates,
        HashSet<string> seen,
        IEnumerable<string>? values)
    {
        if (values == null) return;

        foreach (var value in values)
        {
            AddEndpointCandidate(candidates, seen, value);
        }
    }

    /// <summary>
    /// Trims and parses the value, then rebuilds it as host:port with IPv6 hosts in brackets. For
    /// example, " [::1]:8080 " becomes "[::1]:8080". "Host-A:80" and "host-a:80" count once because
    /// the set ignores case, and the first spelling is kept.
    /// </summary>
    private static void AddEndpointCandidate(
        List<string> candidates,
        HashSet<string> seen,
        string? value)
    {
        var endpoint = FirstNonEmpty(value);
        if (string.IsNullOrWhiteSpace(endpoint) ||
            !TryParseManagerEndpoint(endpoint, out var host, out var port))
        {
            return;
        }

        var normalizedEndpoint = host.Contains(':') ? $"[{host}]:{port}" : $"{host}:{port}";
        if (seen.Add(normalizedEndpoint))
        {
            candidates.Add(normalizedEndpoint);
        }
    }

    /// <summary>
    /// A target without ExpiresAt never expires. An expiry exactly equal to nowUtc counts as
    /// expired.
    /// </summary>
    private static bool IsExpired(RemoteHostTargetDto target, DateTime nowUtc)
    {
        if (target.ExpiresAt.HasValue)
        {
            return target.ExpiresAt.Value.ToUniversalTime() <= nowUtc;
        }
        return false;
    }

    /// <summary>
    /// Returns false for targets that are active and unexpired. Otherwise it requires at least one
    /// routable endpoint, a pair token, a lease id, a node id and a recent timestamp.
    /// </summary>
    private static bool IsRecoverableInactiveTarget(RemoteHostTargetDto target, DateTime nowUtc)
    {
        if (target.Active && !IsExpired(target, nowUtc))
        {
            return false;
        }

        var candidates = BuildTargetEndpointCandidates(target);
        if (candidates.Count == 0 ||
            string.IsNullOrWhiteSpace(FirstNonEmpty(target.PairToken)) ||
            string.IsNullOrWhiteSpace(FirstNonEmpty(target.LeaseId)) ||
            string.IsNullOrWhiteSpace(FirstNonEmpty(target.NodeId)))
        {
            return false;
        }

        // Recency is the later of ExpiresAt and UpdatedAt, ignoring an UpdatedAt left at its
        // default value; with neither, MinValue makes the result false. Example: a target that
        // expired 12 minutes ago but was updated 3 minutes ago has a recency of 3 minutes, which
        // is within the 10-minute window, so it returns true.
        var recency = new[]
        {
            target.ExpiresAt?.ToUniversalTime(),
            target.UpdatedAt == default ? (DateTime?)null : target.UpdatedAt.ToUniversalTime()
        }
            .Where(value => value.HasValue)
            .Select(value => value!.Value)
            .DefaultIfEmpty(DateTime.MinValue)
            .Max();

        return recency != DateTime.MinValue &&
            nowUtc - recency <= InactiveTargetRecoveryWindow;
    }

    /// <summary>
    /// Returns true for an agent that is running and ready with no pending reconnect. A null agent
    /// gives false.
    /// </summary>
    private static bool IsManagedAgentReadyDataPlane(BridgeRemoteAgentStatus? agent)
    {
        return agent?.Running == true && agent.Ready && !agent.NeedsReconnect;
    }

    /// <summary>
    /// Parses with the current culture, because the format provider is null, and converts the
    /// result to UTC. Null, blank or unparsable input returns null, so callers can apply their own
    /// defaults.
    /// </summary>
    private static DateTime? ParseUtc(string? value)
    {
        return DateTime.TryParse(value, null, DateTimeStyles.AdjustToUniversal, out var parsed)
            ? parsed.ToUniversalTime()
            : null;
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, or "" when none
    /// qualifies. Example: ("  ", " ab ", "c") returns "ab".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Returns the first eight characters for log output. Shorter values come back unchanged, and
    /// null becomes "".
    /// </summary>
    private static string ShortId(string? value)
    {
        var text = FirstNonEmpty(value);
        return text.Length <= 8 ? text : text[..8];
    }

    /// <summary>
    /// Prints the message unless the same key was printed less than AgentSyncLogRepeatInterval ago.
    /// A different key always prints and becomes the new key, so two alternating keys both print
    /// every time.
    /// </summary>
    private void LogAgentSyncState(string key, string message)
    {
        var now = DateTime.UtcNow;
        if (string.Equals(_lastAgentSyncLogKey, key, StringComparison.Ordinal) &&
            now - _lastAgentSyncLogUtc < AgentSyncLogRepeatInterval)
        {
            return;
        }

        _lastAgentSyncLogKey = key;
        _lastAgentSyncLogUtc = now;
        Console.WriteLine(message);
    }

    /// <summary>
    /// The backoff is active while the blocked-until time lies in the future.
    /// ClearRegistryAuthBackoff below resets it to MinValue, which ends the backoff at once.
    /// </summary>
    private bool IsRegistryAuthBackoffActive(DateTime nowUtc)
    {
        return _registryAuthBlockedUntilUtc > nowUtc;
    }

    private void ClearRegistryAuthBackoff()
    {
        _registryAuthBlockedUntilUtc = DateTime.MinValue;
    }

    private static string GetAccountRouteEndpointReason(string? endpoint)
    {
        if (!TryParseManagerEndpoint(endpoint, out var host, out _))
        {
            return "invalid-manager-endpoint";
        }
        if (IsLoopbackHost(host)) return "loopback-endpoint";
        if (IsWildcardHost(host)) return "wildcard-endpoint";
        if (host.StartsWith("169.254.", StringComparison.Ordinal)) return "link-local-endpoint";

        return "ok";
    }

    private static bool TryParseManagerEndpoint(string? endpoint, out string host, out int port)
    {
        host = string.Empty;
        port = 0;

        var text = FirstNonEmpty(endpoint);
        if (string.IsNullOrWhiteSpace(text) || text.Contains(' '))
        {
            return false;
        }

        string? hostText;
        string? portText;
        if (text.StartsWith("[", StringComparison.Ordinal))
        {
            var closeIndex = text.IndexOf(']', StringComparison.Ordinal);
            // closeIndex <= 1 rejects "[]" and a missing bracket. The length test rejects "[::1]"
            // with nothing after it, and the character after ']' must be ':'.
            if (closeIndex <= 1 || closeIndex + 2 > text.Length || text[closeIndex + 1] != ':')
            {
                return false;
            }

            hostText = text.Substring(1, closeIndex - 1);
            portText = text.Substring(closeIndex + 2);
        }
        else
        {
            var colonIndex = text.LastIndexOf(':');
            if (colonIndex <= 0 || colonIndex == text.Length - 1)
            {
                return false;
            }

            hostText = text[..colonIndex];
            portText = text[(colonIndex + 1)..];
            if (hostText.Contains(':', StringComparison.Ordinal))
            {
                return false;
            }
        }

        // A non-numeric, empty, zero or out-of-range port fails. "[::1]:" reaches this check with
        // an empty port text and is rejected here.
        if (!int.TryParse(portText, out port) || port <= 0 || port > 65535)
        {
            host = string.Empty;
            port = 0;
            return false;
        }

        // Any remaining brackets are trimmed from the host, and a host that is empty after
        // trimming fails.
        host = hostText.Trim().Trim('[', ']');
        return !string.IsNullOrWhiteSpace(host);
    }

    private static bool IsLoopbackHost(string host)
    {
        var normalized = host.Trim().Trim('[', ']').ToLowerInvariant();
        return normalized is "localhost" or "127.0.0.1" or "::1";
    }

    private static bool IsWildcardHost(string host)
    {
        var normalized = host.Trim().Trim('[', ']').ToLowerInvariant();
        return string.IsNullOrWhiteSpace(normalized) ||
            normalized is "0.0.0.0" or "::";
    }

    /// <summary>
    /// Only a PostgrestException counts. It matches when the message or response content names the
    /// registry table or either function, contains the PostgreSQL codes 42P01 (undefined table) or
    /// 42883 (undefined function), or contains the other listed markers.
    /// </summary>
    private static bool IsRegistryTableUnavailable(Exception ex)
    {
        if (ex is not Supabase.Postgrest.Exceptions.PostgrestException postgrestEx)
        {
            return false;
        }

        var message = $"{postgrestEx.Message}\n{postgrestEx.Content}";
        return message.Contains("remote_host_targets", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("set_remote_host_target", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("clear_remote_host_target", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("42P01", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("42883", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("PGRST202", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("PGRST205", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("permission denied for table", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("schema cache", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the table check, this accepts any exception and uses its Message when it is not a
    /// PostgrestException. Matching is by substring, so "401" or "JWT" anywhere in the text counts.
    /// </summary>
    private static bool IsRegistryAuthUnavailable(Exception ex)
    {
        var text = GetPostgrestErrorText(ex);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return text.Contains("401", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("PGRST301", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("PGRST302", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("PGRST303", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("JWT", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("invalid token", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("not authenticated", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("not-an-authenticated-user", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the message plus the response content for a Postgrest error and the plain message
    /// otherwise. A null exception gives "".
    /// </summary>
    private static string GetPostgrestErrorText(Exception ex)
    {
        if (ex is Supabase.Postgrest.Exceptions.PostgrestException postgrestEx)
        {
            return $"{postgrestEx.Message}\n{postgrestEx.Content}";
        }

        return ex?.Message ?? string.Empty;
    }
}
