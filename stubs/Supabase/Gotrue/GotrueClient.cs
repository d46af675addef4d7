// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the auth side of the client. It keeps the current session, persists it through
// the session handler, and tells its listeners of every change. The verifier of a provider sign-in
// it started is kept in browser storage too, since the sign-in comes back on a new page load.
using Supabase.Backend;
using Supabase.Gotrue.Constants;
using Supabase.Gotrue.Exceptions;
using Supabase.Gotrue.Interfaces;

namespace Supabase.Gotrue;

internal sealed class GotrueClient(AuthStore store, IGotrueSessionPersistence<Session>? persistence, string backendUrl) : IGotrueClient<User, Session>
{
    private readonly List<Action<IGotrueClient<User, Session>, AuthState>> _listeners = new();
    private readonly string _verifierKey = "supabase-stand-in:" + backendUrl + ":pkce-verifier";
    private string? _verifier;

    private string? PendingVerifier
    {
        get => _verifier ?? BrowserStore.Get(_verifierKey);
        set => BrowserStore.Set(_verifierKey, _verifier = value);
    }

    public Session? CurrentSession { get; private set; }

    public void AddStateChangedListener(Action<IGotrueClient<User, Session>, AuthState> listener)
    {
        lock (_listeners) _listeners.Add(listener);
    }

    /// <summary>
    /// Takes back the persisted session when the backend still knows it (renewing it when its
    /// access token has expired); a session it no longer knows is destroyed.
    /// </summary>
    public void LoadPersistedSession()
    {
        var saved = persistence?.LoadSession();
        if (saved is null) return;
        var restored = store.Restore(saved);
        if (restored is null)
        {
            persistence!.DestroySession();
            return;
        }

        Begin(restored, save: restored.RefreshToken != saved.RefreshToken);
    }

    public Task<Session?> SignUp(string email, string password)
        => HostedBackend.Completed<Session?>(() => Begin(store.SignUp(email, password), save: true));

    public Task<Session?> SignIn(string email, string password)
        => HostedBackend.Completed<Session?>(() => Begin(store.SignIn(email, password), save: true));

    /// <summary>
    /// The address answered leads straight back to the redirect address with the authorization
    /// code, as the provider would send the browser once it has signed the person in.
    /// </summary>
    public Task<ProviderAuthState> SignIn(Provider provider, SignInOptions options) => HostedBackend.Completed(() =>
    {
        if (!Uri.TryCreate(options.RedirectTo, UriKind.Absolute, out var redirect))
        {
            throw new GotrueException("A provider sign-in needs an absolute redirect address.");
        }

        var verifier = Pkce.NewVerifier();
        var code = store.Authorize(provider, Pkce.Challenge(verifier));
        PendingVerifier = verifier;
        var callback = new UriBuilder(redirect);
        var query = callback.Query.TrimStart('?');
        callback.Query = (query.Length == 0 ? "" : query + "&") + "code=" + Uri.EscapeDataString(code);
        return new ProviderAuthState(callback.Uri) { PKCEVerifier = verifier };
    });

    public Task SignOut(SignOutScope scope)
    {
        store.Revoke(CurrentSession?.RefreshToken);
        CurrentSession = null;
        persistence?.DestroySession();
        Notify(AuthState.SignedOut);
        return Task.CompletedTask;
    }

    public Task<bool> ResetPasswordForEmail(ResetPasswordForEmailOptions options) => HostedBackend.Completed(() =>
    {
        store.RequestPasswordRecovery(options.Email);
        return true;
    });

    public Task<User?> Update(UserAttributes attributes) => HostedBackend.Completed<User?>(() =>
    {
        var session = CurrentSession ?? throw new GotrueException("Auth session missing!");
        var user = store.UpdatePassword(session.AccessToken, attributes.Password);
        session.User = user;
        persistence?.SaveSession(session);
        Notify(AuthState.UserUpdated);
        return user;
    });

    public void ImportSession(Session session)
    {
        CurrentSession = session;
        Notify(AuthState.SignedIn);
    }

    public Task<Session?> ExchangeCodeForSession(string codeVerifier, string authCode) => HostedBackend.Completed<Session?>(() =>
    {
        var session = store.ExchangeCode(authCode, codeVerifier);
        PendingVerifier = null;
        return Begin(session, save: true);
    });

    /// <summary>
    /// Reads query and fragment: an error is raised, a code is exchanged with the verifier of the
    /// sign-in this client started, and a pair of tokens becomes the session. Null when the address
    /// carries none of these.
    /// </summary>
    public Task<Session?> GetSessionFromUrl(Uri uri, bool storeSession) => HostedBackend.Completed<Session?>(() =>
    {
        var parameters = (uri.Query.TrimStart('?') + "&" + uri.Fragment.TrimStart('#'))
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .GroupBy(pair => Uri.UnescapeDataString(pair[0]))
            .ToDictionary(group => group.Key, group => group.First().Length == 2 ? Uri.UnescapeDataString(group.First()[1].Replace('+', ' ')) : "");

        if (parameters.TryGetValue("error", out var error))
        {
            throw new GotrueException(parameters.GetValueOrDefault("error_description") ?? error);
        }

        Session session;
        if (parameters.TryGetValue("code", out var code))
        {
            var verifier = PendingVerifier ?? throw new GotrueException("No sign-in was started here for this code.");
            session = store.ExchangeCode(code, verifier);
            PendingVerifier = null;
        }
        else if (parameters.TryGetValue("access_token", out var access) && parameters.TryGetValue("refresh_token", out var refresh))
        {
            session = store.FromTokens(access, refresh);
        }
        else
        {
            return null;
        }

        return Begin(session, storeSession);
    });

    private Session Begin(Session session, bool save)
    {
        CurrentSession = session;
        if (save) persistence?.SaveSession(session);
        Notify(AuthState.SignedIn);
        return session;
    }

    private void Notify(AuthState state)
    {
        List<Action<IGotrueClient<User, Session>, AuthState>> listeners;
        lock (_listeners) listeners = _listeners.ToList();
        foreach (var listener in listeners)
        {
            listener(this, state);
        }
    }
}
