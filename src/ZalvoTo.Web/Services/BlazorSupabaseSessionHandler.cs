using Microsoft.JSInterop;
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;
using Newtonsoft.Json;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Custom Supabase session persistence for Blazor WebAssembly.
/// Uses synchronous JSRuntime calls to ensure the Gotrue client
/// can retrieve persisted sessions even in "pre-rendering" startup phases.
/// </summary>
public sealed partial class BlazorSupabaseSessionHandler : IGotrueSessionPersistence<Session>
{
    /// <summary>
    /// Stored sessions are found only under this exact key. Changing it leaves earlier sessions
    /// unread.
    /// </summary>
    private const string StorageKey = "ZalvoTo.Supabase.Session.v1";
    private const string OAuthPkceVerifierStorageKey =
        "ZalvoTo.Supabase.OAuth.PKCEVerifier.v1";
    private const string LegacyBridgeStoragePath = ".vellelin/auth/supabase-session.json";

    private readonly IJSRuntime _jsRuntime;
    private readonly IBridgeService? _bridgeService;
    private readonly AuthPersistenceQueue _browserPersistence;
    private readonly AuthPersistenceQueue _bridgePersistence;
    /// <summary>
    /// Set once and never reset here, so coordinated restore stays on for the handler's lifetime.
    /// </summary>
    private bool _coordinatedRestore;
    private Session? _verifiedForSdk;

    private readonly object _mirrorDispatchGate = new();
    private Task _pendingMirrorDispatch = Task.CompletedTask;

    public BlazorSupabaseSessionHandler(IJSRuntime jsRuntime, IBridgeService? bridgeService = null)
    {
        _jsRuntime = jsRuntime;
        _bridgeService = bridgeService;
        // A null payload clears both the session and the PKCE verifier. The delegate always
        // returns true, so a browser enqueue reports failure only by throwing.
        _browserPersistence = new AuthPersistenceQueue(async payload =>
        {
            if (payload == null)
            {
                await DestroyBrowserSessionAsync();
                await ClearOAuthPkceVerifierAsync();
            }
            else
            {
                await SaveBrowserSessionAsync(payload);
            }
            return true;
        });
        // The result is whatever the bridge reports. With no bridge, saves yield false and deletes
        // yield true, so sign-out without a bridge still succeeds.
        _bridgePersistence = new AuthPersistenceQueue(async payload =>
            payload != null
                ? await SaveSessionToBridgeAsync(payload)
                : await DeleteBridgeSessionAsync());
    }

    public void SaveSession(Session session)
    {
        // The synchronous API cannot await, so failures here are only logged.
        _ = FireAndForget(SaveSessionAsync(session), "persist current session");
    }

    public void DestroySession()
    {
        // Intentionally ignored. The Supabase SDK calls DestroySession as part of
        // its generic cleanup during InitializeAsync, RefreshSessionAsync, and the
        // 401 paths inside its Postgrest/Storage HttpClient. Persisted auth state
        // is cleared only by the explicit sign-out path (Auth.SignOut →
        // ClearPersistedSessionForExplicitSignOutAsync) so that a transient SDK
        // failure cannot erase a recoverable session. See ADR-025 for the
        // restore-or-fresh contract that depends on this behavior.
        Console.WriteLine("[BlazorSupabaseSessionHandler] Ignored SDK session destroy; persisted auth is cleared only by explicit sign-out.");
    }

    /// <summary>
    /// Enables coordinated launch restore. The SDK no longer reads persisted
    /// browser/bridge state; AppSessionManager passes a validated session instead.
    /// </summary>
    public void UseCoordinatedRestore()
    {
        _coordinatedRestore = true;
    }

    /// <summary>
    /// Supplies one already candidate-validated session only for the nested
    /// plugin asset client construction. No policy is changed inside the SDK,
    /// and the verification itself is performed by <see cref="AppSessionManager"/>.
    /// </summary>
    public void ApplyVerifiedSession(Session session, Action loadSdkSession)
    {
        // _verifiedForSdk is visible to LoadSession only while loadSdkSession runs.
        _verifiedForSdk = session;
        try
        {
            loadSdkSession();
        }
        finally
        {
            // Cleared in finally so a throwing callback cannot leave the verified session visible
            // to later loads.
            _verifiedForSdk = null;
        }
    }

    /// <inheritdoc/>
    public Session? LoadSession()
    {
        // Plugin asset clients are keyed by lowercased Gotrue session user id.
        // The verified user is the same OAuth subject used by the auth client's
        // server validation, keeping plugin and app asset authorization aligned.
        if (_verifiedForSdk != null) return _verifiedForSdk;
        // Under coordinated restore the SDK must not read storage, so it sees no session unless
        // one is applied through ApplyVerifiedSession.
        if (_coordinatedRestore) return null;

        // 100% Synchronous load to satisfy Supabase.Gotrue.Client.InitializeAsync 
        // which often loads persistence before the JS bridge is fully responsive for async calls.
        try
        {
            // Synchronous read only. With a runtime that is not in-process this returns null, and
            // LoadSession reports no session.
            string? rawJson = TryLoadBrowserSessionSync();

            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return null;
            }

            var session = JsonConvert.DeserializeObject<Session>(rawJson);
            if (session == null)
            {
                // The unreadable payload is removed synchronously when possible. Otherwise removal
                // is queued without waiting, because this method cannot await.
                if (!TryDestroyBrowserSessionSync())
                {
                    _ = FireAndForget(
                        DestroyBrowserSessionAsync(),
                        "clear invalid browser session");
                }
                Console.WriteLine("[BlazorSupabaseSessionHandler] Stored session payload could not be deserialized.");
                return null;
            }

            Console.WriteLine($"[BlazorSupabaseSessionHandler] Loaded persisted session for {session.User?.Email ?? session.User?.Id ?? "unknown-user"}");
            return session;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BlazorSupabaseSessionHandler] Failed to load session: {ex.Message}");
            return null;
        }
    }

    /// <inheritdoc/>
    public async Task SaveSessionAsync(Session? session, CancellationToken cancellationToken = default)
    {
        if (session == null)
        {
            // The Supabase SDK's ApplyConfigurationAfterUserLoaded path calls
            // SaveLocalSessionAsync(data.Session) with a null session when it
            // cannot rehydrate the user payload from a server response. The
            // explicit-sign-out path goes through
            // ClearPersistedSessionForExplicitSignOutAsync, so the persistence
            // store must never be cleared as an SDK side-effect of a transient
            // refresh failure. See ADR-025 for the restore-or-fresh contract.
            Console.WriteLine("[BlazorSupabaseSessionHandler] Ignored null async session save; persisted auth is cleared only by explicit sign-out.");
            return;
        }

        var payload = SerializeSessionForPersistence(session);
        if (string.IsNullOrWhiteSpace(payload))
        {
            Console.WriteLine("[BlazorSupabaseSessionHandler] Ignored empty async session payload; persisted auth is cleared only by explicit sign-out.");
            return;
        }

        // Cancellation is honoured only before enqueueing. Once queued, the save proceeds whatever
        // the token does.
        cancellationToken.ThrowIfCancellationRequested();
        var browserSave = _browserPersistence.Enqueue(payload);
        // The mirror is created before the browser save completes. It awaits that save itself, so
        // mirrors follow browser saves in order.
        var mirror = MirrorAfterBrowserAsync(browserSave, payload);
        lock (_mirrorDispatchGate)
        {
            // Chain rather than replace while a mirror is still running, so
            // WaitForPendingMirrorAsync awaits every outstanding mirror and not only the latest.
            // The lock keeps concurrent saves from losing each other's task.
            _pendingMirrorDispatch = _pendingMirrorDispatch.IsCompleted
                ? mirror
                : Task.WhenAll(_pendingMirrorDispatch, mirror);
        }
        _ = FireAndForget(mirror, "mirror current session");
        // Only the browser write is awaited. The bridge mirror is observed by FireAndForget and
        // tracked through _pendingMirrorDispatch.
        await browserSave;
    }

    /// <inheritdoc/>
    public async Task DestroySessionAsync(CancellationToken cancellationToken = default)
    {
        // Intentionally ignored. Same rationale as <see cref="DestroySession"/>.
        await Task.CompletedTask;
        Console.WriteLine("[BlazorSupabaseSessionHandler] Ignored SDK async session destroy; persisted auth is cleared only by explicit sign-out.");
    }

    /// <summary>
    /// Clears browser and bridge persisted auth from the explicit sign-out path.
    /// </summary>
    public async Task ClearPersistedSessionForExplicitSignOutAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The first selected authentication method wins. The cleanup queues let
        // this judgement settle before deferring an older JWT's sidecar delete.
        var browserAccepted = await _browserPersistence.Enqueue(payload: null)
            && _browserPersistence.IsCurrent(null);
        // bridgeFailed is false when the browser clear was not accepted, so the skipped bridge
        // delete raises no error.
        var bridgeFailed = browserAccepted
            && !await _bridgePersistence.Enqueue(payload: null);
        if (bridgeFailed)
        {
            throw new IOException(
                "The local sign-out record could not be cleared. Please retry.");
        }
    }

    /// <summary>
    /// Saves the OAuth PKCE verifier outside the SDK session dictionary. The SDK
    /// otherwise treats generic persistence as an authenticated session and may
    /// remove a restored Google session while waiting for the redirect callback.
    /// </summary>
    public async Task SaveOAuthPkceVerifierAsync(
        string? verifier,
        bool requireBridge = false,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(verifier))
        {
            return;
        }

        if (!TrySetBrowserItemSync(OAuthPkceVerifierStorageKey, verifier))
        {
            await _jsRuntime.InvokeVoidAsync(
                "localStorage.setItem",
                cancellationToken,
                OAuthPkceVerifierStorageKey,
                verifier);
        }

        // The browser copy has already been written when this throws. The caller sees the failure
        // but the browser verifier stays.
        if (requireBridge && (_bridgeService == null
                || !await _bridgeService.WriteOAuthPkceVerifierAsync(
                    verifier,
                    cancellationToken)))
        {
            throw new InvalidOperationException(
                "LocalBridge is not ready to finish Google sign-in.");
        }
    }

    public async Task<string?> LoadOAuthPkceVerifierAsync(
        bool preferBridge = false,
        CancellationToken cancellationToken = default)
    {
        // With preferBridge, the browser value is never consulted. A missing bridge returns null.
        if (preferBridge)
        {
            // A completing Desktop callback must not be compared against a
            // pending browser starter from another instance/device. The SDK
            // validates and removes the server verifier only after a redirect
            // artifact is present, while an original starter reads a non-current
            // browser/Desktop value and then times out as designed.
            return await (_bridgeService?.ReadOAuthPkceVerifierAsync(cancellationToken)
                ?? Task.FromResult<string?>(null));
        }

        var verifier = TryGetBrowserItemSync(OAuthPkceVerifierStorageKey);
        // An empty synchronous result also falls through to the async read, so a missing item
        // costs two lookups.
        if (!string.IsNullOrEmpty(verifier))
        {
            return verifier;
        }

        return await _jsRuntime.InvokeAsync<string?>(
            "localStorage.getItem",
            cancellationToken,
            OAuthPkceVerifierStorageKey);
    }

    public async Task ClearOAuthPkceVerifierAsync(
        bool clearBridge = false,
        CancellationToken cancellationToken = default)
    {
        if (!TryRemoveBrowserItemSync(OAuthPkceVerifierStorageKey))
        {
            await _jsRuntime.InvokeVoidAsync(
                "localStorage.removeItem",
                cancellationToken,
                OAuthPkceVerifierStorageKey);
        }

        // A failed bridge delete is logged and not rethrown, so the browser removal above still
        // counts as done.
        if (clearBridge && _bridgeService != null)
        {
            try
            {
                await _bridgeService.DeleteOAuthPkceVerifierAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"[Supabase PKCE] Deferred cleanup: {ex.GetType().Name}");
            }
        }
    }

    /// <inheritdoc/>
    public async Task<Session?> LoadSessionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var rawJson = TryLoadBrowserSessionSync();

            if (string.IsNullOrWhiteSpace(rawJson))
            {
                // LoadBrowserSessionAsync tries the synchronous path again before its async read.
                rawJson = await LoadBrowserSessionAsync(cancellationToken);
            }

            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return null;
            }

            var session = JsonConvert.DeserializeObject<Session>(rawJson);
            if (session == null)
            {
                // An undeserializable payload is deleted so later loads stop failing on it.
                await DestroyBrowserSessionAsync(cancellationToken);
                Console.WriteLine("[BlazorSupabaseSessionHandler] Stored session payload could not be deserialized.");
                return null;
            }

            Console.WriteLine($"[BlazorSupabaseSessionHandler] Loaded persisted session for {session.User?.Email ?? session.User?.Id ?? "unknown-user"}");
            return session;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates. Every other failure is reported as no session.
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BlazorSupabaseSessionHandler] Failed to load session async: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Backfills the local runtime auth mirror from the browser session store.
    /// This supports legacy sessions created before bridge-backed persistence
    /// was introduced, while storing the payload in a git-ignored runtime file.
    /// </summary>
    public async Task<bool> MirrorBrowserSessionToBridgeAsync(CancellationToken cancellationToken = default)
    {
        if (_bridgeService == null)
        {
            return false;
        }

        try
        {
            var rawJson = TryLoadBrowserSessionSync();

            if (string.IsNullOrWhiteSpace(rawJson))
            {
                rawJson = await LoadBrowserSessionAsync(cancellationToken);
            }

            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Going through the bridge queue keeps this backfill ordered with other bridge saves
            // and deletes.
            var saved = await _bridgePersistence.Enqueue(rawJson);
            if (saved)
            {
                Console.WriteLine("[BlazorSupabaseSessionHandler] Mirrored browser session to bridge before Supabase initialization.");
            }

            return saved;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BlazorSupabaseSessionHandler] Failed to mirror browser session to bridge: {ex.Message}");
            return false;
        }
    }

    private bool TryDestroyBrowserSessionSync()
    {
        return TryRemoveBrowserItemSync(StorageKey);
    }

    private bool TrySaveBrowserSessionSync(string payload)
    {
        return TrySetBrowserItemSync(StorageKey, payload);
    }

    private string? TryLoadBrowserSessionSync()
    {
        return TryGetBrowserItemSync(StorageKey);
    }

    private bool TryRemoveBrowserItemSync(string key)
    {
        // Returning false lets callers fall back to the async JS interop call.
        if (_jsRuntime is not IJSInProcessRuntime syncRuntime)
        {
            return false;
        }

        try
        {
            syncRuntime.InvokeVoid("localStorage.removeItem", key);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BlazorSupabaseSessionHandler] Sync browser item clear failed: {ex.Message}");
            return false;
        }
    }

    private bool TrySetBrowserItemSync(string key, string payload)
    {
        if (_jsRuntime is not IJSInProcessRuntime syncRuntime)
        {
            return false;
        }

        try
        {
            syncRuntime.InvokeVoid("localStorage.setItem", key, payload);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BlazorSupabaseSessionHandler] Sync browser item save failed: {ex.Message}");
            return false;
        }
    }

    private string? TryGetBrowserItemSync(string key)
    {
        if (_jsRuntime is not IJSInProcessRuntime syncRuntime)
        {
            return null;
        }

        try
        {
            // Returns null when the key is absent, as getItem does.
            return syncRuntime.Invoke<string>("localStorage.getItem", key);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BlazorSupabaseSessionHandler] Sync browser item load failed: {ex.Message}");
            return null;
        }
    }

    private async Task SaveBrowserSessionAsync(string payload, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return;
        }

        if (TrySaveBrowserSessionSync(payload))
        {
            return;
        }

        await _jsRuntime.InvokeVoidAsync(
            "localStorage.setItem",
            cancellationToken,
            StorageKey,
            payload);
    }

    private async Task DestroyBrowserSessionAsync(CancellationToken cancellationToken = default)
    {
        if (TryDestroyBrowserSessionSync())
        {
            return;
        }

        await _jsRuntime.InvokeVoidAsync(
            "localStorage.removeItem",
            cancellationToken,
            StorageKey);
    }

    private async Task<string?> LoadBrowserSessionAsync(CancellationToken cancellationToken = default)
    {
        var sync = TryLoadBrowserSessionSync();
        // A non-empty synchronous result skips the async round trip.
        if (!string.IsNullOrEmpty(sync)) return sync;

        return await _jsRuntime.InvokeAsync<string?>(
            "localStorage.getItem",
            cancellationToken,
            StorageKey);
    }

    public async Task<Session?> LoadSessionFromBridgeAsync(CancellationToken cancellationToken = default)
    {
        if (_bridgeService == null)
        {
            return null;
        }

        try
        {
            var rawJson = await _bridgeService.ReadAuthSessionAsync(cancellationToken);

            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return null;
            }

            var session = JsonConvert.DeserializeObject<Session>(rawJson);
            if (session == null)
            {
                Console.WriteLine("[BlazorSupabaseSessionHandler] Bridge session payload could not be deserialized.");
                return null;
            }

            // A cached user is only a candidate. AppSessionManager proves it
            // with the current access token and refreshes it when needed, so a
            // sidecar file cannot restore an unbounded or forged identity by
            // volume alone.
            Console.WriteLine("[BlazorSupabaseSessionHandler] Loaded bridge session candidate for validation.");
            return session;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Unlike the browser loads, other failures are rethrown. A null return then means only
            // that no usable bridge session exists.
            Console.WriteLine($"[BlazorSupabaseSessionHandler] Saved sign-in read delayed: {ex.GetType().Name}");
            throw;
        }
    }

    private async Task<bool> SaveSessionToBridgeAsync(string payload, CancellationToken cancellationToken = default)
    {
        if (_bridgeService == null || string.IsNullOrWhiteSpace(payload))
        {
            return false;
        }

        return await _bridgeService.WriteAuthSessionAsync(payload, cancellationToken);
    }

    /// <summary>
    /// Supabase GoTrue omits absolute expiry but keeps duration in
    /// expires_in. Add the absolute value only for backward-compatible storage;
    /// both the restored model and the current remote token drive the
    /// acceptance decision.
    /// </summary>
    private static string? SerializeSessionForPersistence(Session session)
    {
        var json = JsonConvert.SerializeObject(session);
        if (string.IsNullOrWhiteSpace(json)) return json;
        // If reparsing fails, the plain serialized JSON is returned without expires_at.
        try
        {
            var root = Newtonsoft.Json.Linq.JObject.Parse(json);
            // expires_at is added only when absent, matched case-insensitively, so an existing
            // value is never overwritten.
            if (root.Property("expires_at", StringComparison.OrdinalIgnoreCase) == null)
            {
                var expiry = session.ExpiresAt();
                // Expiries at or before the Unix epoch are left out. For example, an expiry 3600
                // seconds after the epoch is stored as expires_at 3600.
                if (expiry > DateTimeOffset.UnixEpoch.UtcDateTime)
                {
                    // The value is marked UTC so the conversion applies no local offset.
                    var expiresAt = new DateTimeOffset(
                        DateTime.SpecifyKind(expiry, DateTimeKind.Utc));
                    root["expires_at"] = expiresAt.ToUnixTimeSeconds();
                }
            }
            return root.ToString(Newtonsoft.Json.Formatting.None);
        }
        catch { return json; }
    }

    private async Task<bool> DeleteBridgeSessionAsync(CancellationToken cancellationToken = default)
    {
        if (_bridgeService == null)
        {
            return true;
        }

        return await _bridgeService.DeleteAuthSessionAsync(cancellationToken);
    }

    public async Task<bool> ConfirmBridgeSessionAsync(Session session)
    {
        // Returns false with no bridge, unlike a bridge delete, which reports success in that
        // case.
        if (_bridgeService == null) return false;
        var payload = SerializeSessionForPersistence(session);
        return !string.IsNullOrWhiteSpace(payload)
            && await _bridgePersistence.Enqueue(payload);
    }

    private async Task MirrorAfterBrowserAsync(Task<bool> browserSave, string payload)
    {
        // The bridge gets the payload only if the browser save succeeded and the browser queue
        // still reports this payload as current. A payload that was superseded by a newer save or
        // a clear is never written to the bridge.
        if (await browserSave && _browserPersistence.IsCurrent(payload)) await _bridgePersistence.Enqueue(payload);
    }

    /// <inheritdoc />
    public async Task WaitForPendingMirrorAsync(CancellationToken ct = default)
    {
        // Drain the mirror dispatch chain non-destructively. A cancellation belongs to the
        // awaiting caller (for example, Sign Out timing out); it is not permission to skip the
        // bridge-file removal, so a late-settling mirror can never resurrect a signed-out user.
        Task pending;
        // Snapshot under the lock. Saves that start after this point are not included in this
        // wait.
        lock (_mirrorDispatchGate) pending = _pendingMirrorDispatch;
        // Mirror failures are swallowed so the queue drain below still runs. Only the caller's
        // cancellation stops the wait.
        try { await pending.WaitAsync(ct); }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        // Cancellation is surfaced only after the swallow, so a faulted mirror never masks it.
        ct.ThrowIfCancellationRequested();

        // The SDK 413-refresh retry may enqueue a file removal after the mirror task above
        // completes. Settled captures that tail and every distinct stale payload in order;
        // delete intentions are never coalesced away.
        try { await _bridgePersistence.Settled.WaitAsync(ct); }
        catch (Exception) when (!ct.IsCancellationRequested) { }
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// The returned task never faults, because ObserveAsync logs and swallows the exception.
    /// </summary>
    private static Task FireAndForget(Task task, string action)
    {
        return ObserveAsync(task, action);
    }

    private static async Task ObserveAsync(Task task, string action)
    {
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BlazorSupabaseSessionHandler] Failed to {action}: {ex.Message}");
        }
    }

}
