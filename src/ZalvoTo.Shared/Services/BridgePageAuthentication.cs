using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Components.WebAssembly.Http;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Signs this page's requests to the local bridge. The page asks the bridge once for a page token
/// (GET {BridgeOrigin}/api/auth/page-token, answered as {"token": "..."} to local pages only) and
/// sends it as a bearer token on every later request.
/// </summary>
public sealed class BridgePageAuthentication
{
    private readonly HttpClient _httpClient;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Credentials? _credentials;

    public BridgePageAuthentication(HttpClient httpClient, string? bridgeOrigin = "http://127.0.0.1:5147")
    {
        _httpClient = httpClient;
        BridgeOrigin = string.IsNullOrWhiteSpace(bridgeOrigin) ? "http://127.0.0.1:5147" : bridgeOrigin.Trim().TrimEnd('/');
    }

    /// <summary>The bridge's scheme, host and port, without a trailing slash.</summary>
    public string BridgeOrigin { get; }

    /// <summary>The token the bridge issued to this page.</summary>
    public sealed record Credentials(string Token);

    /// <summary>The page credentials, or null when the bridge is not local, not running or refuses this page.</summary>
    public async Task<Credentials?> GetAsync(CancellationToken cancellationToken = default)
    {
        if (_credentials != null)
        {
            return _credentials;
        }

        if (!Uri.TryCreate(BridgeOrigin, UriKind.Absolute, out var origin) || !IsLocalOrigin(origin))
        {
            return null;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_credentials != null)
            {
                return _credentials;
            }

            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(origin, "/api/auth/page-token"));
            request.SetBrowserRequestOption("targetAddressSpace", "loopback");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var reply = await response.Content.ReadFromJsonAsync<PageTokenReply>(cancellationToken);
            _credentials = string.IsNullOrWhiteSpace(reply?.Token) ? null : new Credentials(reply.Token.Trim());
            return _credentials;
        }
        catch (Exception ex) when (ex is HttpRequestException or global::System.Text.Json.JsonException or NotSupportedException
                                   || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The page credentials; throws when the bridge cannot give them.</summary>
    public async Task<Credentials> RequireAsync(CancellationToken cancellationToken = default)
        => await GetAsync(cancellationToken)
           ?? throw new InvalidOperationException("LocalBridge is unavailable or refused this page. Start the local bridge and reload.");

    public static void Authenticate(HttpRequestMessage request, Credentials credentials)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(credentials);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.Token);
    }

    /// <summary>Turns a 401 or 403 from the bridge into an HttpRequestException with status Unauthorized.</summary>
    public static void RejectUnauthorized(HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (response.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
        {
            return;
        }

        throw new HttpRequestException("The local bridge refused this page's credentials.", null, HttpStatusCode.Unauthorized);
    }

    /// <summary>True for loopback hosts (localhost, 127.x.x.x, ::1).</summary>
    public static bool IsLocalOrigin(Uri? uri)
    {
        if (uri == null || !uri.IsAbsoluteUri)
        {
            return false;
        }

        return uri.IsLoopback
               || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
               || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) && IPAddress.IsLoopback(address));
    }

    private sealed class PageTokenReply
    {
        public string? Token { get; set; }
    }
}
