namespace ZalvoTo.Core.Interfaces;

/// <summary>
/// Outcome of a sign-in, sign-up or session read. ErrorMessage is set when Success is false;
/// OAuthRedirectUrl is set when the caller must navigate to the provider to finish signing in.
/// </summary>
public class AuthResult
{
    public bool Success { get; set; }
    public string? UserId { get; set; }
    public string? Email { get; set; }
    public string? AvatarUrl { get; set; }
    public string? ErrorMessage { get; set; }
    public string? OAuthRedirectUrl { get; set; }
    public bool RequiresEmailConfirmation { get; set; }
    /// <summary>True while a saved session is still being restored, so "signed out" is not final yet.</summary>
    public bool RestoringSession { get; set; }
}
