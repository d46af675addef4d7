/*
 * Stands in for a real sign-in backend with a single fixed user: every sign-up and password
 * sign-in succeeds for the same user id and echoes back the email it was given. OAuth and password
 * reset always fail with a message. Sign-up, password sign-in and sign-out raise AuthStateChanged
 * synchronously before returning an already completed task. The user always counts as
 * authenticated, yet no access token is ever given.
 */
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Web.Services;

public class LocalAuthService : IAuthService
{
    /// <summary>
    /// Every successful result shares this id, so any email used maps to the same user.
    /// </summary>
    private const string LocalUserId = "local-user-id";
    private const string LocalUserEmail = "local@localhost";

    public event EventHandler<AuthResult>? AuthStateChanged;

    public Task<AuthResult> SignUpAsync(string email, string password)
    {
        var result = new AuthResult
        {
            Success = true,
            UserId = LocalUserId,
            Email = email,
            RequiresEmailConfirmation = false
        };
        // Handlers run before the task is returned, so a handler that throws makes this method
        // throw.
        AuthStateChanged?.Invoke(this, result);
        return Task.FromResult(result);
    }

    public Task<AuthResult> SignInWithPasswordAsync(string email, string password)
    {
        var result = new AuthResult
        {
            Success = true,
            UserId = LocalUserId,
            Email = email
        };
        AuthStateChanged?.Invoke(this, result);
        return Task.FromResult(result);
    }

    public Task<AuthResult> SignInWithOAuthAsync(string provider)
    {
        return Task.FromResult(new AuthResult
        {
            Success = false,
            ErrorMessage = "OAuth is not available in local mode. Please configure Supabase."
        });
    }

    public Task<AuthResult> SignOutAsync()
    {
        // Unlike sign-in, this result carries no user id or email.
        var result = new AuthResult { Success = true };
        AuthStateChanged?.Invoke(this, result);
        return Task.FromResult(result);
    }

    public Task<AuthResult> ResetPasswordForEmailAsync(string email, string? redirectTo = null)
    {
        return Task.FromResult(new AuthResult
        {
            Success = false,
            ErrorMessage = "Password reset is not available in local mode."
        });
    }

    /// <summary>
    /// Nothing is stored, and the new password is ignored.
    /// </summary>
    public Task<AuthResult> UpdatePasswordAsync(string newPassword)
    {
        return Task.FromResult(new AuthResult
        {
            Success = true,
            UserId = LocalUserId,
            Email = LocalUserEmail
        });
    }

    /// <summary>
    /// Nothing is remembered between calls, so this returns the fixed email, not the one given at
    /// sign-in.
    /// </summary>
    public Task<AuthResult> GetCurrentUserAsync()
    {
        return Task.FromResult(new AuthResult
        {
            Success = true,
            UserId = LocalUserId,
            Email = LocalUserEmail
        });
    }

    public Task<bool> IsAuthenticatedAsync()
    {
        return Task.FromResult(true);
    }

    public Task<string?> GetAccessTokenAsync()
    {
        return Task.FromResult<string?>(null);
    }
}
