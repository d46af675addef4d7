// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the auth enums.
namespace Supabase.Gotrue.Constants;

/// <summary>What a state-changed listener is told.</summary>
public enum AuthState
{
    SignedIn,
    SignedOut,
    UserUpdated
}

public enum Provider
{
    Google
}

public enum OAuthFlowType
{
    PKCE
}

/// <summary>Local ends only this client's session; other sessions of the user stay valid.</summary>
public enum SignOutScope
{
    Local
}
