// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the auth calls that the application makes.
using Supabase.Gotrue.Constants;

namespace Supabase.Gotrue.Interfaces;

public interface IGotrueClient<TUser, TSession>
    where TUser : User
    where TSession : Session
{
    TSession? CurrentSession { get; }

    void AddStateChangedListener(Action<IGotrueClient<TUser, TSession>, AuthState> listener);

    Task<TSession?> SignUp(string email, string password);

    Task<TSession?> SignIn(string email, string password);

    Task<ProviderAuthState> SignIn(Provider provider, SignInOptions options);

    Task SignOut(SignOutScope scope);

    Task<bool> ResetPasswordForEmail(ResetPasswordForEmailOptions options);

    Task<TUser?> Update(UserAttributes attributes);

    /// <summary>Makes an already verified session the current one.</summary>
    void ImportSession(TSession session);

    Task<TSession?> ExchangeCodeForSession(string codeVerifier, string authCode);

    /// <summary>Reads the code, tokens or error that a sign-in redirect left in the address.</summary>
    Task<TSession?> GetSessionFromUrl(Uri uri, bool storeSession);
}
