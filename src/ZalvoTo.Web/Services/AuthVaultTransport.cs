/*
 * Sends local sign-in storage requests from the browser to a bridge URL, limited to two auth
 * routes and GET, POST or DELETE. Each call runs under a 5-second deadline and first obtains page
 * credentials. Before the first real request it passes a readiness handshake, guarded by a
 * semaphore so concurrent callers wait on one check. Every request is built by Request and
 * authenticated with the same credentials, and its response goes through RejectUnauthorized before
 * being used.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components.WebAssembly.Http;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Browser-to-localhost transport for local sign-in storage.
/// </summary>
public sealed class AuthVaultTransport
{
    private sealed class Handshake
    {
        public string? App { get; set; }
        public string? PackageName { get; set; }
        public string? Status { get; set; }
    }

    private static readonly JsonSerializerOptions JsonOptions =
        new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _client;
    private readonly Uri _base;
    private readonly BridgePageAuthentication _authentication;
    private readonly SemaphoreSlim _handshake = new(1, 1);
    private bool _ready;

    public AuthVaultTransport(
        HttpClient client,
        string bridgeUrl,
        BridgePageAuthentication authentication)
    {
        _client = client;
        _authentication = authentication;
        _base = new Uri(bridgeUrl.TrimEnd('/') + "/");
    }

    public async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string route,
        string? json = null,
        CancellationToken cancellationToken = default)
    {
        // Any other route or verb throws before credentials are requested or anything is sent.
        if ((route != "api/auth/session" &&
                route != "api/auth/oauth-pkce") ||
            (method != HttpMethod.Get && method != HttpMethod.Post &&
                method != HttpMethod.Delete))
            throw new InvalidOperationException(
                "This connection supports local sign-in storage only.");

        using CancellationTokenSource deadline =
            CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
        // The linked source cancels on the caller's token or after 5 seconds, whichever comes
        // first, and covers the credentials, handshake and send together.
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        CancellationToken ct = deadline.Token;
        BridgePageAuthentication.Credentials credentials =
            await _authentication.RequireAsync(ct);
        await EnsureReadyAsync(credentials, ct);
        using HttpRequestMessage request = Request(method, route);
        BridgePageAuthentication.Authenticate(request, credentials);
        if (json != null)
            request.Content = new StringContent(json, Encoding.UTF8,
                "application/json");
        // The response is returned undisposed, so the caller owns it; the request is disposed when
        // this method exits.
        HttpResponseMessage response = await _client.SendAsync(request, ct);
        BridgePageAuthentication.RejectUnauthorized(response);
        return response;
    }

    private async Task EnsureReadyAsync(
        BridgePageAuthentication.Credentials credentials,
        CancellationToken ct)
    {
        await _handshake.WaitAsync(ct);
        try
        {
            // _ready is set only after a complete successful check, so a failed or cancelled
            // handshake leaves it false and the next call tries again.
            if (_ready) return;
            using HttpRequestMessage request = Request(
                HttpMethod.Get,
                "api/status?readiness=auth");
            BridgePageAuthentication.Authenticate(request, credentials);
            using HttpResponseMessage response = await _client
                .SendAsync(request, ct);
            BridgePageAuthentication.RejectUnauthorized(response);
            response.EnsureSuccessStatusCode();
            var status = await response.Content
                .ReadFromJsonAsync<Handshake>(JsonOptions, ct);
            // All three fields must match exactly; a null body or any mismatch throws.
            if (status?.App != "VelleLin" ||
                status.Status != "ok" ||
                status.PackageName != "@vellelin/cli")
                throw new InvalidOperationException(
                    "Local sign-in storage is not ready.");
            _ready = true;
        }
        finally
        {
            _handshake.Release();
        }
    }

    private HttpRequestMessage Request(
        HttpMethod method,
        string relative)
    {
        HttpRequestMessage request = new(method, new Uri(_base, relative));
        request.SetBrowserRequestCache(
            BrowserRequestCache.NoStore);
        request.SetBrowserRequestOption("redirect", "error");
        // The targetAddressSpace option is added only when the bridge host is a loopback address.
        if (_base.IsLoopback)
            request.SetBrowserRequestOption(
                "targetAddressSpace",
                "loopback");
        return request;
    }
}
