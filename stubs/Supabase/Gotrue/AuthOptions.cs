// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the option objects the auth calls take.
using Supabase.Gotrue.Constants;

namespace Supabase.Gotrue;

public class SignInOptions
{
    public OAuthFlowType FlowType { get; set; } = OAuthFlowType.PKCE;

    /// <summary>The address the provider sign-in returns to, with the authorization code.</summary>
    public string? RedirectTo { get; set; }

    public Dictionary<string, string>? QueryParams { get; set; }
}

public class ResetPasswordForEmailOptions(string email)
{
    public string Email { get; } = email;

    public string? RedirectTo { get; set; }
}

public class UserAttributes
{
    public string? Password { get; set; }
}

/// <summary>
/// The start of a provider sign-in: the address to open, and the PKCE verifier that must later
/// be sent with the code.
/// </summary>
public class ProviderAuthState(Uri uri)
{
    public Uri Uri { get; } = uri;

    public string? PKCEVerifier { get; set; }
}
