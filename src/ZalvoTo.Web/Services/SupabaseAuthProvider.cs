/*
 * Turns the current Supabase auth session into a Blazor AuthenticationState and re-evaluates and
 * broadcasts it whenever the Supabase client reports an auth change. Before reading the session it
 * optionally asks a session coordinator to prepare it. A missing session, a missing user or a
 * failed preparation each produce an anonymous principal. The user id, the email and two optional
 * metadata entries become claims.
 */
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Components.Authorization;
using ZalvoTo.Shared.Services;
using Supabase;
using Supabase.Gotrue.Interfaces;
using Supabase.Gotrue.Constants;

namespace ZalvoTo.Web.Services;

public class SupabaseAuthProvider : AuthenticationStateProvider
{
    private readonly Client _client;
    private readonly SupabaseSessionCoordinator? _sessionCoordinator;

    public SupabaseAuthProvider(Client client, SupabaseSessionCoordinator? sessionCoordinator = null)
    {
        _client = client;
        _sessionCoordinator = sessionCoordinator;

        // 인증 상태가 변경될 때마다 AuthenticationStateProvider에 알림
        _client.Auth.AddStateChangedListener((sender, state) =>
        {
            // Hands the task itself to listeners; each change rebuilds the state from the session,
            // including the coordinator step.
            NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
        });
    }

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        if (!await EnsureClientReadyAsync())
        {
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
        }

        var currentSession = _client.Auth.CurrentSession;
        if (currentSession == null || currentSession.User == null)
        {
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
        }

        // The user id is emitted both as NameIdentifier and as "sub"; a null id or email becomes
        // an empty-string claim rather than being omitted.
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, currentSession.User.Id ?? ""),
            new Claim(ClaimTypes.Email, currentSession.User.Email ?? ""),
            new Claim("sub", currentSession.User.Id ?? "")
        };

        if (currentSession.User.UserMetadata != null)
        {
            if (currentSession.User.UserMetadata.TryGetValue("full_name", out var name))
            {
                claims.Add(new Claim(ClaimTypes.Name, name?.ToString() ?? ""));
            }
            if (currentSession.User.UserMetadata.TryGetValue("avatar_url", out var avatar))
            {
                claims.Add(new Claim("avatar_url", avatar?.ToString() ?? ""));
            }
        }

        // Supplying an authentication type makes the identity report IsAuthenticated as true,
        // unlike the empty identities returned above.
        var identity = new ClaimsIdentity(claims, "Supabase");
        return new AuthenticationState(new ClaimsPrincipal(identity));
    }

    private async Task<bool> EnsureClientReadyAsync()
    {
        // Without a coordinator the client is treated as ready, and the current session is read
        // directly.
        if (_sessionCoordinator is null) return true;
        try
        {
            return await _sessionCoordinator.EnsureSessionAsync(true);
        }
        catch (Exception ex)
        {
            // The exception is logged and treated as not ready, which yields an anonymous state
            // instead of failing the caller.
            Console.WriteLine($"[SupabaseAuthProvider] Failed to initialize Supabase auth session: {ex.Message}");
            return false;
        }
    }
}
