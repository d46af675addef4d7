using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Web.Services;

/// <summary>
/// The auth state of local mode: the local user that LocalAuthService always reports as signed in.
/// </summary>
public class LocalAuthenticationStateProvider(IAuthService authService) : AuthenticationStateProvider
{
    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var user = await authService.GetCurrentUserAsync();
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.UserId ?? string.Empty),
            new Claim(ClaimTypes.Email, user.Email ?? string.Empty),
            new Claim("sub", user.UserId ?? string.Empty)
        }, "local");
        return new AuthenticationState(new ClaimsPrincipal(identity));
    }
}
