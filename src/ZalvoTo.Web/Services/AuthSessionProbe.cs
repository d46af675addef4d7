/*
 * Checks a stored Supabase session against the auth server and returns either a copy with a fresh
 * user or a new session from a refresh-token or PKCE grant. VerifyAsync refreshes when asked, when
 * the session has no user or is near expiry, or when the server refuses the access token;
 * otherwise it requires the returned user to match the token's sub claim. Both paths send through
 * SendAsync, and every returned session passes NormalizeExpiry. Rejections throw
 * AuthSessionRejectedException, and a token endpoint refusal also sets HasServerRejection.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Newtonsoft.Json;
using Supabase.Gotrue;

namespace ZalvoTo.Web.Services;

public sealed class AuthSessionRejectedException() :
    Exception("Sign in again to reconnect this account.");

/// <summary>Server-checks an existing Supabase session.</summary>
public sealed class AuthSessionProbe(
    HttpClient http,
    string baseUrl,
    string publicKey) : IAuthSessionProbe
{
    private readonly HttpClient _http = http;
    private readonly string _key = publicKey;
    private readonly Uri _base = SafeBase(baseUrl);

    public bool HasServerRejection { get; private set; }

    private static Uri SafeBase(string value)
    {
        Uri candidate = new(value.TrimEnd('/') + "/auth/v1/");
        if (candidate.Scheme != Uri.UriSchemeHttps ||
            candidate.UserInfo.Length != 0 || candidate.Query.Length != 0 ||
            candidate.Fragment.Length != 0)
            throw new ArgumentException(
                "A configured HTTPS authentication server is required.");
        return candidate;
    }

    public async Task<Session> VerifyAsync(
        Session candidate,
        bool forceRefresh,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(candidate.AccessToken) ||
            string.IsNullOrWhiteSpace(candidate.RefreshToken))
            throw new AuthSessionRejectedException();

        // IsUsable is false when the session has no User or its exp claim falls within 5 seconds,
        // so such sessions go straight to the token endpoint.
        if (forceRefresh || !IsUsable(candidate))
            return await TokenAsync(
                "refresh_token",
                new { refresh_token = candidate.RefreshToken },
                ct);

        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Get,
            "user",
            null,
            candidate.AccessToken,
            ct);
        // A 401 or 403 on the user lookup falls back to a refresh; any other non-success status
        // throws HttpRequestException.
        if (response.StatusCode is HttpStatusCode.Unauthorized or
            HttpStatusCode.Forbidden)
            return await TokenAsync(
                "refresh_token",
                new { refresh_token = candidate.RefreshToken },
                ct);
        response.EnsureSuccessStatusCode();

        string raw = await response.Content
            .ReadAsStringAsync(ct);
        User? currentUser = JsonConvert.DeserializeObject<User>(raw);
        if (currentUser?.Id == null)
            throw new AuthSessionRejectedException();
        if (currentUser.Id != Subject(candidate.AccessToken))
            throw new AuthSessionRejectedException();

        // The JSON round trip builds a separate Session, so attaching the user and resetting the
        // expiry leave candidate itself unchanged.
        string serialized = JsonConvert.SerializeObject(candidate);
        Session verified = JsonConvert.DeserializeObject<Session>(
            serialized)!;
        verified.User = currentUser;
        NormalizeExpiry(verified);
        return verified;
    }

    public Task<Session> ExchangeAsync(
        string code,
        string verifier,
        CancellationToken ct)
        => TokenAsync("pkce", new { auth_code = code, code_verifier = verifier }, ct);

    private async Task<Session> TokenAsync(
        string grant,
        object body,
        CancellationToken ct)
    {
        using HttpResponseMessage response = await SendAsync(
            HttpMethod.Post,
            "token?grant_type=" + grant,
            body,
            null,
            ct);
        // Nothing in this class resets HasServerRejection, so once a token request is refused it
        // stays true for this instance.
        if (response.StatusCode is HttpStatusCode.BadRequest or
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            HasServerRejection = true;
            throw new AuthSessionRejectedException();
        }

        response.EnsureSuccessStatusCode();
        Session? parsed = JsonConvert.DeserializeObject<Session>(
            await response.Content.ReadAsStringAsync(ct));
        // A downloaded page must never receive an access-only session.
        if (parsed is null || parsed.User?.Id == null ||
            string.IsNullOrWhiteSpace(parsed.RefreshToken) ||
            Subject(parsed.AccessToken) != parsed.User.Id ||
            !IsUsable(parsed))
            throw new AuthSessionRejectedException();
        NormalizeExpiry(parsed);
        return parsed;
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        object? body,
        string? token,
        CancellationToken ct)
    {
        using HttpRequestMessage request = new(method, new Uri(_base, path));
        request.Headers.TryAddWithoutValidation("apikey", _key);
        if (token != null)
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
            request.Content = new StringContent(
                JsonConvert.SerializeObject(body),
                Encoding.UTF8,
                "application/json");
        request.SetBrowserRequestCache(BrowserRequestCache.NoStore);
        // The redirect "error" fetch option makes the browser fail the request instead of
        // following a redirect.
        request.SetBrowserRequestOption("redirect", "error");
        return await _http.SendAsync(request, ct);
    }

    private static JsonDocument? Payload(string? token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        // A token with no second dot-separated part, invalid base64 or non-JSON claims yields
        // null.
        try
        {
            string part = token.Split('.')[1]
                .Replace('-', '+')
                .Replace('_', '/');
            // Base64url drops padding; rounding up to a multiple of 4 restores it, so a
            // 10-character segment gets two '=' to reach 12.
            part = part.PadRight((part.Length + 3) / 4 * 4, '=');
            return JsonDocument.Parse(Convert.FromBase64String(part));
        }
        catch { return null; }
    }

    private static string? Subject(string? token)
    {
        using JsonDocument? document = Payload(token);
        return document is not null &&
            document.RootElement.TryGetProperty("sub", out JsonElement claim)
                ? claim.GetString()
                : null;
    }

    public static DateTimeOffset Expiry(Session? session)
    {
        using JsonDocument? document = Payload(session?.AccessToken);
        try
        {
            // The exp claim is read as Unix seconds. A missing or non-integer claim, or one
            // outside the DateTimeOffset range, gives MinValue, which IsUsable treats as expired.
            return document is not null &&
                document.RootElement.TryGetProperty(
                    "exp",
                    out JsonElement claim) &&
                claim.TryGetInt64(out long unixSeconds)
                    ? DateTimeOffset.FromUnixTimeSeconds(unixSeconds)
                    : DateTimeOffset.MinValue;
        }
        catch { return DateTimeOffset.MinValue; }
    }

    public static bool IsUsable(Session? session) =>
        session?.User is not null &&
        Expiry(session) > DateTimeOffset.UtcNow.AddSeconds(5);

    private static void NormalizeExpiry(Session session)
    {
        DateTime now = DateTime.UtcNow;
        session.CreatedAt = now;
        // Setting CreatedAt to now and ExpiresIn to the seconds left until exp makes them agree
        // with the token's own claim. An exp one hour ahead gives about 3600; an expired token
        // gives 1.
        session.ExpiresIn = Math.Max(
            1,
            (long)(Expiry(session).UtcDateTime - now).TotalSeconds);
    }
}
