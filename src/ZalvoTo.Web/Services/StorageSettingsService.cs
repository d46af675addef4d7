/*
 * Keeps the user's storage choice (cloud, bridge or local) in browser localStorage as one JSON
 * value, loading it lazily on the first async call and falling back to configuration defaults when
 * nothing is stored or loading fails. UpdateSettingsAsync normalizes, persists and raises
 * SettingsChanged, while PrepareCanvasModeCommitAsync instead returns a deferred commit that
 * writes synchronously through the in-process JS runtime. GetEffectiveStorageModeAsync resolves
 * Auto by asking IsCloudAvailableAsync and then IsBridgeAvailableAsync. The bridge probe walks a
 * list of loopback host and port variants and remembers the first one that answers. An empty
 * default bridge URL turns the bridge off entirely.
 */
using System.Net.Http;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Microsoft.JSInterop;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Web 스토리지 설정 서비스 — IJSRuntime으로 localStorage에 설정 저장.
/// 사용자가 UI에서 클라우드/브릿지/로컬 선택 가능.
/// </summary>
public class StorageSettingsService : IStorageSettingsService
{
    /// <summary>
    /// Single localStorage key holding the whole serialized StorageSettings; both the lazy load and
    /// UpdateSettingsAsync use it.
    /// </summary>
    private const string StorageKey = "zalvoto_storage_settings";
    
    private readonly IJSRuntime _js;
    private readonly IConfiguration _config;
    private readonly HttpClient _httpClient;
    private readonly BridgePageAuthentication _authentication;
    /// <summary>
    /// Optional; when absent IsCloudAvailableAsync reports false, so Auto never resolves to Cloud.
    /// </summary>
    private readonly IAuthService? _authService;
    /// <summary>
    /// Normalized to scheme, host and port; an empty value means the bridge is off (see
    /// BridgeIsDisabled), which blanks stored bridge URLs and demotes a stored Bridge mode to Auto.
    /// </summary>
    private readonly string _defaultBridgeUrl;
    /// <summary>
    /// Computed once from configuration; when false, a stored Cloud mode is ignored and cloud
    /// availability is reported as false.
    /// </summary>
    private readonly bool _cloudProjectStorageEnabled;
    /// <summary>
    /// Replaced wholesale by loading, by UpdateSettingsAsync and by the Canvas commit;
    /// PrepareCanvasModeCommitAsync relies on the reference identity of this object to detect
    /// changes made in between.
    /// </summary>
    private StorageSettings _settings = new();
    /// <summary>
    /// Set even when loading throws, so a failed read is not retried for the lifetime of the
    /// service.
    /// </summary>
    private bool _initialized;

    public event EventHandler<StorageSettings>? SettingsChanged;
    public StorageSettings Settings => _settings;

    public StorageSettingsService(
        IJSRuntime js, 
        IConfiguration config,
        HttpClient httpClient,
        BridgePageAuthentication authentication,
        IAuthService? authService = null,
        string? defaultBridgeUrl = null)
    {
        _js = js;
        _config = config;
        _httpClient = httpClient;
        _authentication = authentication;
        _authService = authService;
        _cloudProjectStorageEnabled = ProjectCloudStoragePolicy.IsEnabled(
            config["ProjectStorage:Mode"],
            config["ProjectStorage:CloudProjectsEnabled"]);
        _defaultBridgeUrl = NormalizeBridgeUrl(defaultBridgeUrl
            ?? _config["Bridge:Url"]
            ?? "http://127.0.0.1:5147");
        
        // 기본값 (protected storage가 없을 때)
        _settings.CloudProxyUrl = _config["CloudflareR2:ProxyUrl"];
        _settings.CloudPublicBaseUrl = _config["CloudflareR2:PublicBaseUrl"];
        _settings.BridgeUrl = _defaultBridgeUrl;
    }

    private async Task EnsureInitializedAsync()
    {
        if (_initialized) return;
        
        try
        {
            // Reads the stored JSON through the asynchronous JS runtime; a missing key yields null
            // and keeps the constructor defaults.
            var json = await _js.InvokeAsync<string?>("localStorage.getItem", StorageKey);
            if (!string.IsNullOrEmpty(json))
            {
                var loaded = JsonSerializer.Deserialize<StorageSettings>(json);
                if (loaded != null) 
                {
                    // The loaded object replaces the defaults wholesale, so fields absent from the
                    // stored JSON take StorageSettings' own defaults before the fixups below.
                    _settings = loaded;
                    // null 필드는 기본값으로 대체
                    _settings.CloudProxyUrl ??= _config["CloudflareR2:ProxyUrl"];
                    _settings.CloudPublicBaseUrl ??= _config["CloudflareR2:PublicBaseUrl"];
                    // Stored bridge URLs are re-normalized on each load and cleared again if the
                    // bridge is disabled.
                    _settings.BridgeUrl = NormalizeBridgeUrl(_settings.BridgeUrl ?? _defaultBridgeUrl);
                    SuppressLoopbackBridgeWhenDisabled(_settings);
                }
            }
        }
        catch { /* 초기 로드 실패 시 기본값 사용 */ }
        
        _initialized = true;
    }

    public async Task UpdateSettingsAsync(StorageSettings settings)
    {
        // Normalization and suppression mutate the caller's object before it becomes the current
        // settings, so the caller sees the adjusted values too.
        settings.BridgeUrl = NormalizeBridgeUrl(settings.BridgeUrl ?? _defaultBridgeUrl);
        SuppressLoopbackBridgeWhenDisabled(settings);
        // Assigned before persisting, so the in-memory state changes even if the localStorage
        // write fails.
        _settings = settings;

        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(settings);
            await _js.InvokeVoidAsync("localStorage.setItem", StorageKey, json);
        }
        catch { /* 저장 실패 시 무시 */ }

        // Raised after the write attempt whatever its outcome, with the same instance that is now
        // held in _settings.
        SettingsChanged?.Invoke(this, settings);
    }

    /// <summary>
    /// Canvas commit은 Blazor state와 browser preference를 하나의 값으로 묶는다.
    /// Web에서는 같은 synchronous JS gap에서 setting과 Desktop mode를 선기록하고
    /// 그 transaction이 holding한 commit closure가 실행된다.
    /// </summary>
    public async Task<Action> PrepareCanvasModeCommitAsync(ProjectStorageMode expected, ProjectStorageMode target)
    {
        // Loading first makes original capture the persisted settings rather than the constructor
        // defaults.
        await EnsureInitializedAsync();
        // Only an in-process runtime allows the synchronous Invoke calls that the commit delegates
        // use; a host that offers only asynchronous calls is rejected.
        var js = _js as IJSInProcessRuntime;
        if (js is null) throw new NotSupportedException("This host cannot commit Canvas storage without an asynchronous gap.");
        // Captured by reference so the returned action can detect any replacement of _settings
        // between preparation and commit.
        var original = _settings;
        // The write delegate maps a null value to removing the key, and the last argument passes
        // whether the expected mode already equals the target.
        var commit = CanvasStoragePreferenceCommit.Prepare(
            key => js.Invoke<string?>("localStorage.getItem", key),
            (key, value) =>
            {
                if (value is null) js.InvokeVoid("localStorage.removeItem", key);
                else js.InvokeVoid("localStorage.setItem", key, value);
            },
            target,
            original,
            updated => _settings = updated,
            expected == target);
        // The returned action throws if _settings was replaced after preparation, e.g. by
        // UpdateSettingsAsync; otherwise it runs the prepared commit, which may install new
        // settings through the updated callback.
        return () =>
        {
            if (!ReferenceEquals(original, _settings)) throw new InvalidOperationException("Storage settings changed.");
            commit();
        };
    }

    public async Task<StorageMode> GetEffectiveStorageModeAsync()
    {
        await EnsureInitializedAsync();

        // 명시적으로 설정한 모드가 있으면 사용
        if (_settings.Mode != StorageMode.Auto)
        {
            // When cloud project storage is disabled, a stored Cloud choice is not returned; it
            // falls through to the same probing as Auto.
            if (_settings.Mode == StorageMode.Cloud && !_cloudProjectStorageEnabled)
            {
                // A stored Cloud preference is no longer a project-data mode.
            }
            else
            {
                return _settings.Mode;
            }
        }

        // Auto 모드에서는 실제 리버블리티 체크로 폴백 결정
        if (await IsCloudAvailableAsync()) return StorageMode.Cloud;
        // The order is Cloud, then Bridge, then Local; e.g. with cloud disabled and a bridge
        // answering on port 5148, the result is Bridge.
        if (await IsBridgeAvailableAsync()) return StorageMode.Bridge;
        
        return StorageMode.Local;
    }

    public async Task<bool> IsCloudAvailableAsync()
    {
        // Checked before loading the settings, so when cloud storage is disabled no localStorage
        // read happens here.
        if (!_cloudProjectStorageEnabled) return false; // R2 CORS 미설정 시 skip
        await EnsureInitializedAsync();
        if (string.IsNullOrWhiteSpace(_settings.CloudProxyUrl)) return false;
        if (_authService == null) return false;
        
        // Availability needs only a non-empty access token; the proxy itself is not contacted.
        var token = await _authService.GetAccessTokenAsync();
        return !string.IsNullOrEmpty(token);
    }

    public async Task<bool> IsBridgeAvailableAsync()
    {
        await EnsureInitializedAsync();

        // When configuration disables the bridge, no credentials lookup or probe takes place.
        if (string.IsNullOrWhiteSpace(_defaultBridgeUrl)) return false;

        var credentials = await _authentication.GetAsync();
        // Without page credentials the request could not be authenticated, so nothing is sent.
        if (credentials is null) return false;

        var preferredBridgeUrl = NormalizeBridgeUrl(_settings.BridgeUrl ?? _defaultBridgeUrl);
        var primaryBridgeUrl = IsLoopbackBridgeUrl(preferredBridgeUrl) ? preferredBridgeUrl : _defaultBridgeUrl;
        foreach (var bridgeUrl in BuildBridgeUrlCandidates(primaryBridgeUrl))
        {
            try
            {
                // Each candidate gets its own two-second timeout; a timeout cancels the send, and
                // the catch moves on to the next candidate.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                using var request = new HttpRequestMessage(HttpMethod.Get, BuildBridgeStatusUrl(bridgeUrl));
                BridgePageAuthentication.Authenticate(request, credentials);
                if (RequiresLocalNetworkAccess(bridgeUrl))
                {
                    // Chromium may consume the private-network preflight during
                    // the startup probe. Re-assert the target address space on
                    // the actual request so it cannot be sent as a navigation CORS request.
                    request.SetBrowserRequestOption("targetAddressSpace", "loopback");
                }
                // Disables the browser cache for the probe; the status URL also carries a unique
                // cache-buster.
                request.SetBrowserRequestCache(BrowserRequestCache.NoStore);

                using var response = await _httpClient.SendAsync(request, cts.Token);
                // A 401 stops the whole probe instead of trying the remaining candidates.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    Console.WriteLine("Bridge 인증 실패 — 데스크톱 앱을 다시 시작하세요");
                    return false;
                }
                // Other non-success codes fall through to the next candidate.
                if (response.IsSuccessStatusCode)
                {
                    // Remembers the responding address in memory only; it is not written to
                    // localStorage here.
                    _settings.BridgeUrl = bridgeUrl;
                    return true;
                }
            }
            catch
            {
                // Try next local port/host.
            }
        }

        return false;
    }

    /// <summary>
    /// Reduces a URL to scheme, host and port, dropping any path, query or trailing slash; input
    /// that is not an absolute URI is returned trimmed but otherwise unchanged.
    /// </summary>
    private static string NormalizeBridgeUrl(string bridgeUrl)
    {
        var normalized = bridgeUrl.Trim().TrimEnd('/');
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
        {
            return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
        }
        return normalized;
    }

    private void SuppressLoopbackBridgeWhenDisabled(StorageSettings settings)
    {
        if (!BridgeIsDisabled()) return;
        // Mutates the passed object; a stored Bridge mode becomes Auto so
        // GetEffectiveStorageModeAsync does not return a mode that cannot work.
        settings.BridgeUrl = string.Empty;
        if (settings.Mode == StorageMode.Bridge) settings.Mode = StorageMode.Auto;
    }

    private bool BridgeIsDisabled() => string.IsNullOrWhiteSpace(_defaultBridgeUrl);

    private static string BuildBridgeStatusUrl(string bridgeUrl)
    {
        // A millisecond timestamp plus a random GUID makes every status URL unique, so no cache
        // can serve an earlier response.
        var cacheBuster = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "-" + Guid.NewGuid().ToString("N");
        return bridgeUrl.TrimEnd('/') + "/api/status?vellelinOrigin=pages&cb=" + Uri.EscapeDataString(cacheBuster);
    }

    private static bool IsLoopbackBridgeUrl(string bridgeUrl)
    {
        // Empty or non-absolute input is never loopback; otherwise the host is compared by exact
        // name, ignoring case.
        if (string.IsNullOrWhiteSpace(bridgeUrl) ||
            !Uri.TryCreate(bridgeUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
               uri.Host.Equals("::1", StringComparison.OrdinalIgnoreCase);
    }

    private static bool RequiresLocalNetworkAccess(string bridgeUrl)
    {
        return IsLoopbackBridgeUrl(bridgeUrl);
    }

    private static IEnumerable<string> BuildBridgeUrlCandidates(string primary)
    {
        if (string.IsNullOrWhiteSpace(primary))
        {
            yield break;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalizedPrimary = NormalizeBridgeUrl(primary);
        if (string.IsNullOrWhiteSpace(normalizedPrimary))
        {
            yield break;
        }

        if (!seen.Add(normalizedPrimary))
        {
            yield break;
        }

        yield return normalizedPrimary;

        // A primary that is not an absolute URI is probed as given, but it gets no host or port
        // variants.
        if (!Uri.TryCreate(normalizedPrimary, UriKind.Absolute, out var primaryUri))
        {
            yield break;
        }

        foreach (var alternateHost in GetAlternativeLoopbackHosts(primaryUri.Host))
        {
            var alternateUri = new UriBuilder(primaryUri)
            {
                Host = alternateHost
            }.Uri;

            var candidate = alternateUri.GetLeftPart(UriPartial.Authority);
            if (seen.Add(candidate))
            {
                yield return candidate;
            }
        }

        // Port variants are added even for non-loopback hosts, whereas GetAlternativeLoopbackHosts
        // yields nothing for them.
        foreach (var candidatePort in new[] { 5147, 5148 })
        {
            if (candidatePort == primaryUri.Port) continue;
            var candidateUri = new UriBuilder(primaryUri)
            {
                Port = candidatePort
            }.Uri;
            var candidate = candidateUri.GetLeftPart(UriPartial.Authority);
            if (seen.Add(candidate))
            {
                yield return candidate;
            }
        }

        foreach (var alternateHost in GetAlternativeLoopbackHosts(primaryUri.Host))
        {
            foreach (var candidatePort in new[] { 5147, 5148 })
            {
                if (candidatePort == primaryUri.Port) continue;
                var candidateUri = new UriBuilder(primaryUri)
                {
                    Host = alternateHost,
                    Port = candidatePort
                }.Uri;
                var candidate = candidateUri.GetLeftPart(UriPartial.Authority);
                if (seen.Add(candidate))
                {
                    yield return candidate;
                }
            }
        }
    }

    /// <summary>
    /// Maps a loopback host to the other spellings to try; any other host yields nothing.
    /// </summary>
    private static IEnumerable<string> GetAlternativeLoopbackHosts(string host)
    {
        if (host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            yield return "localhost";
        }
        else if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            yield return "127.0.0.1";
        }
        else if (host.Equals("::1", StringComparison.OrdinalIgnoreCase))
        {
            yield return "127.0.0.1";
            yield return "localhost";
        }
    }
}
