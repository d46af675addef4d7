using System;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
namespace ZalvoTo.Core.Interfaces;

/// <summary>
/// Service for authentication and user management.
/// </summary>
public interface IAuthService
{
    /// <summary>
    /// Sign up a new user with email and password.
    /// </summary>
    Task<AuthResult> SignUpAsync(string email, string password);

    /// <summary>
    /// Sign in with email and password.
    /// </summary>
    Task<AuthResult> SignInWithPasswordAsync(string email, string password);

    /// <summary>
    /// Sign in with an OAuth provider.
    /// </summary>
    Task<AuthResult> SignInWithOAuthAsync(string provider);

    /// <summary>
    /// Sign out the current user.
    /// </summary>
    Task<AuthResult> SignOutAsync();

    /// <summary>
    /// Request a password reset email.
    /// </summary>
    Task<AuthResult> ResetPasswordForEmailAsync(string email, string redirectTo = null);

    /// <summary>
    /// Update the current password using a recovery or signed-in session.
    /// </summary>
    Task<AuthResult> UpdatePasswordAsync(string newPassword);

    /// <summary>
    /// Get the current authenticated user.
    /// </summary>
    Task<AuthResult> GetCurrentUserAsync();

    /// <summary>
    /// Check if a session is already authenticated.
    /// </summary>
    Task<bool> IsAuthenticatedAsync();

    /// <summary>
    /// Event raised when authentication state changes.
    /// </summary>
    event EventHandler<AuthResult> AuthStateChanged;

    /// <summary>
    /// Get the current access token.
    /// </summary>
    Task<string> GetAccessTokenAsync();

    /// <summary>
    /// Recheck the saved sign-in state.
    /// </summary>
    Task<AuthResult> RecheckSavedSignInAsync() => GetCurrentUserAsync();
}
