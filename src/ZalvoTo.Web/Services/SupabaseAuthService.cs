/*
 * Wraps the Supabase Gotrue client behind IAuthService and turns sign-up, sign-in, OAuth, sign-out
 * and password operations into AuthResult values, catching their exceptions instead of letting
 * them escape. An optional session coordinator is threaded through most calls: its initialization
 * is awaited first, and it handles session persistence, cancelling outdated recovery, PKCE
 * verifier storage and saved-session checks. Without a coordinator those steps are skipped and
 * session checks read the client's CurrentSession directly. State changes from the Supabase client
 * and the coordinator's RestorationSettled event are both republished as AuthStateChanged, built
 * from the current session.
 */
using ZalvoTo.Core.Interfaces;
using Supabase.Gotrue;
using Supabase.Gotrue.Constants;
using Supabase.Gotrue.Exceptions;
using Supabase.Gotrue.Interfaces;
using Microsoft.AspNetCore.Components;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Supabase authentication service - implements IAuthService using Supabase
/// </summary>
public class SupabaseAuthService : IAuthService
{
    private readonly Supabase.Client _client;
    private readonly NavigationManager _navigation;
    /// <summary>
    /// Optional; when null, persistence, recovery cancellation and verifier storage are skipped,
    /// and session checks fall back to whether CurrentSession has a user.
    /// </summary>
    private readonly SupabaseSessionCoordinator? _sessionCoordinator;

    /// <summary>
    /// Raised from two places: the Supabase state-change listener and the coordinator's
    /// RestorationSettled handler, both building the result from the client's CurrentSession at
    /// that moment.
    /// </summary>
    public event EventHandler<AuthResult>? AuthStateChanged;

    public SupabaseAuthService(
        Supabase.Client client,
        NavigationManager navigation,
        SupabaseSessionCoordinator? sessionCoordinator = null)
    {
        _client = client;
        _navigation = navigation;
        _sessionCoordinator = sessionCoordinator;

        // Registered in the constructor so every client state change after construction is
        // forwarded through AuthStateChanged.
        _client.Auth.AddStateChangedListener(OnSupabaseAuthStateChanged);

        if (_sessionCoordinator != null)
        {
            // Once restoration of a saved session settles, state is republished so listeners that
            // saw an unusable session during restoration receive the final outcome;
            // RestoringSession is true only when the session is unusable and the coordinator still
            // reports restoring.
            _sessionCoordinator.RestorationSettled += () =>
            {
                var session = _client.Auth.CurrentSession;
                AuthStateChanged?.Invoke(this, new AuthResult
                {
                    Success = AuthSessionProbe.IsUsable(session),
                    RestoringSession = !AuthSessionProbe.IsUsable(session) &&
                                       _sessionCoordinator.IsRestoringSavedSession,
                    UserId = session?.User?.Id,
                    Email = session?.User?.Email,
                    AvatarUrl = ProfileAvatar(session?.User)
                });
            };
        }
    }

    public async Task<AuthResult> SignUpAsync(string email, string password)
    {
        try
        {
            await EnsureClientReadyAsync();
            var session = await _client.Auth.SignUp(email, password);

            // A null session or user without an exception falls through to the generic failure
            // below.
            if (session?.User != null)
            {
                _sessionCoordinator?.PersistSession(session);
                // A user with no ConfirmedAt still yields Success = true; the flag lets the caller
                // show a confirm-your-email step instead of treating sign-up as failed.
                var requiresEmailConfirmation = !session.User.ConfirmedAt.HasValue;
                return new AuthResult
                {
                    Success = true,
                    UserId = session.User.Id,
                    AvatarUrl = ProfileAvatar(session.User),
                    Email = session.User.Email,
                    RequiresEmailConfirmation = requiresEmailConfirmation
                };
            }

            return new AuthResult
            {
                Success = false,
                ErrorMessage = "Sign up failed. Please try again."
            };
        }
        catch (GotrueException ex)
        {
            return new AuthResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            return new AuthResult
            {
                Success = false,
                ErrorMessage = $"An unexpected error occurred: {ex.Message}"
            };
        }
    }

    public async Task<AuthResult> SignInWithPasswordAsync(string email, string password)
    {
        try
        {
            await EnsureClientReadyAsync();
            // Recovery is cancelled before the sign-in call, so it happens even if the sign-in
            // then fails.
            _sessionCoordinator?.CancelOutdatedRecovery();
            var session = await _client.Auth.SignIn(email, password);

            if (session?.User != null)
            {
                _sessionCoordinator?.PersistSession(session);
                return new AuthResult
                {
                    Success = true,
                    UserId = session.User.Id,
                    AvatarUrl = ProfileAvatar(session.User),
                    Email = session.User.Email
                };
            }

            return new AuthResult
            {
                Success = false,
                ErrorMessage = "Invalid email or password."
            };
        }
        catch (GotrueException ex)
        {
            return new AuthResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            return new AuthResult
            {
                Success = false,
                ErrorMessage = $"An unexpected error occurred: {ex.Message}"
            };
        }
    }

    public async Task<AuthResult> SignInWithOAuthAsync(string provider)
    {
        try
        {
            await EnsureClientReadyAsync();
            // All web OAuth uses PKCE, including local cross-browser testing.
            if (!Enum.TryParse<Provider>(provider, ignoreCase: true, out var oauthProvider))
            {
                return new AuthResult
                {
                    Success = false,
                    ErrorMessage = $"Unknown OAuth provider: {provider}"
                };
            }
            var oauthRedirectUri = BuildPostLoginRedirectUri();
            var localCrossBrowserOAuth = Uri.TryCreate(_navigation.Uri, UriKind.Absolute, out var currentUri) &&
                                         IsLoopbackHost(currentUri.Host);

            _sessionCoordinator?.CancelOutdatedRecovery();
            var oauthOptions = new SignInOptions
            {
                FlowType = OAuthFlowType.PKCE,
                RedirectTo = oauthRedirectUri,
                QueryParams = BuildOAuthQueryParams(oauthProvider)
            };

            var pkce = await _client.Auth.SignIn(oauthProvider, oauthOptions);
            // The verifier is stored only when non-blank, and the stored call is awaited before
            // the redirect URL is returned so it exists before the browser leaves.
            if (!string.IsNullOrWhiteSpace(pkce?.PKCEVerifier))
            {
                await (_sessionCoordinator?.StoreOAuthPkceVerifierAsync(
                    pkce.PKCEVerifier!,
                    localCrossBrowserOAuth) ?? Task.CompletedTask);
            }

            // The authorize URL returned by Supabase has its redirect_to replaced with the URI
            // built here, so the callback lands on /mindcanvas.
            var pkceRedirect = EnsureOAuthRedirectTarget(pkce?.Uri, oauthRedirectUri);
            if (string.IsNullOrWhiteSpace(pkceRedirect))
            {
                throw new InvalidOperationException("Google sign-in URL was not returned.");
            }
            // In loopback flows a missing verifier is fatal because the code exchange on callback
            // needs it; hosted flows continue without this check.
            if (localCrossBrowserOAuth && string.IsNullOrWhiteSpace(pkce?.PKCEVerifier))
            {
                throw new InvalidOperationException("The Google sign-in verifier was not returned.");
            }

            // Arm only after the PKCE verifier has been stored.
            if (localCrossBrowserOAuth && _sessionCoordinator != null)
            {
                await _sessionCoordinator.ExpectExternalOAuthCallbackAsync();
            }

            // The caller must navigate to OAuthRedirectUrl itself; this method only prepares the
            // flow.
            return new AuthResult
            {
                Success = true,
                OAuthRedirectUrl = pkceRedirect,
                ErrorMessage = pkceRedirect
            };
        }
        catch (GotrueException ex)
        {
            // Both failure paths cancel recovery again so an aborted OAuth attempt leaves the
            // coordinator in the same state as before it.
            _sessionCoordinator?.CancelOutdatedRecovery();
            return new AuthResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            _sessionCoordinator?.CancelOutdatedRecovery();
            return new AuthResult
            {
                Success = false,
                ErrorMessage = $"An unexpected error occurred: {ex.Message}"
            };
        }
    }

    public async Task<AuthResult> SignOutAsync()
    {
        try
        {
            await EnsureClientReadyAsync();
            _sessionCoordinator?.CancelOutdatedRecovery();
            // Local scope ends only this client's session; the persisted copy is cleared
            // afterwards, so if SignOut throws the persisted session remains and a failure is
            // returned.
            await _client.Auth.SignOut(SignOutScope.Local);
            await (_sessionCoordinator?.ClearPersistedSessionAsync() ?? Task.CompletedTask);
            return new AuthResult { Success = true };
        }
        catch (Exception ex)
        {
            // One catch covers Gotrue and other exceptions alike, always prefixing the message
            // with "Sign out failed".
            return new AuthResult
            {
                Success = false,
                ErrorMessage = $"Sign out failed: {ex.Message}"
            };
        }
    }

    public async Task<AuthResult> ResetPasswordForEmailAsync(string email, string? redirectTo = null)
    {
        try
        {
            await EnsureClientReadyAsync();
            // A null redirectTo sends no explicit redirect in the reset request.
            var options = new ResetPasswordForEmailOptions(email)
            {
                RedirectTo = redirectTo
            };
            await _client.Auth.ResetPasswordForEmail(options);
            // Success means only that the reset request completed; Email echoes the input so the
            // caller can show where the link went.
            return new AuthResult 
            { 
                Success = true,
                Email = email
            };
        }
        catch (GotrueException ex)
        {
            return new AuthResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            return new AuthResult
            {
                Success = false,
                ErrorMessage = $"An unexpected error occurred: {ex.Message}"
            };
        }
    }

    public async Task<AuthResult> UpdatePasswordAsync(string newPassword)
    {
        try
        {
            await EnsureClientReadyAsync();
            var attributes = new UserAttributes
            {
                Password = newPassword
            };
            
            // A null user without an exception is reported as a failure below.
            var user = await _client.Auth.Update(attributes);

            if (user != null)
            {
                return new AuthResult
                {
                    Success = true,
                    UserId = user.Id,
                    AvatarUrl = ProfileAvatar(user),
                    Email = user.Email
                };
            }

            return new AuthResult
            {
                Success = false,
                ErrorMessage = "Password update failed."
            };
        }
        catch (GotrueException ex)
        {
            return new AuthResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            return new AuthResult
            {
                Success = false,
                ErrorMessage = $"An unexpected error occurred: {ex.Message}"
            };
        }
    }
    public async Task<AuthResult> RecheckSavedSignInAsync()
    {
        // Only a coordinator reporting false short-circuits, returning its recovery message or a
        // default prompt; with no coordinator, or on true, the full current-user lookup runs.
        if (_sessionCoordinator is not null &&
            !await _sessionCoordinator.RecheckSavedSignInAsync())
        {
            return new AuthResult
            {
                Success = false,
                RestoringSession = _sessionCoordinator.IsRestoringSavedSession,
                ErrorMessage = _sessionCoordinator.RecoveryMessage ??
                               "Finish sign-in in your browser, then return here."
            };
        }

        return await GetCurrentUserAsync();
    }

    public async Task<AuthResult> GetCurrentUserAsync()
    {
        // No try/catch in this method, so exceptions from initialization or the session check
        // reach the caller.
        await EnsureClientReadyAsync();

        if (!await EnsureCurrentSessionAsync())
        {
            return new AuthResult
            {
                Success = false,
                RestoringSession = _sessionCoordinator?.IsRestoringSavedSession == true,
                ErrorMessage = _sessionCoordinator?.RecoveryMessage ?? "No user is currently signed in."
            };
        }

        // The session check can pass while CurrentSession or its user is null, so this falls back
        // to the same failure shape as above.
        var user = _client.Auth.CurrentSession?.User;
        if (user != null)
        {
            return new AuthResult
            {
                Success = true,
                UserId = user.Id,
                AvatarUrl = ProfileAvatar(user),
                Email = user.Email
            };
        }

        return new AuthResult
        {
            Success = false,
            RestoringSession = _sessionCoordinator?.IsRestoringSavedSession == true,
            ErrorMessage = _sessionCoordinator?.RecoveryMessage ?? "No user is currently signed in."
        };
    }

    /// <summary>
    /// Looks up "avatar_url" first, then "picture"; metadata with only picture = "p.png" returns
    /// "p.png", and null metadata or neither key returns null.
    /// </summary>
    private static string? ProfileAvatar(Supabase.Gotrue.User? user)
    {
        if (user?.UserMetadata is null)
        {
            return null;
        }

        foreach (var key in new[] { "avatar_url", "picture" })
        {
            if (user.UserMetadata.TryGetValue(key, out var value) && value is not null)
            {
                return value.ToString();
            }
        }

        return null;
    }

    /// <summary>
    /// Every provider other than Google gets null, so no extra query parameters are sent.
    /// </summary>
    private static Dictionary<string, string>? BuildOAuthQueryParams(Provider provider)
    {
        // Google silently reuses the last logged-in account unless Gotrue
        // forwards an explicit account-selection hint.
        if (provider != Provider.Google)
        {
            return null;
        }

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["prompt"] = "select_account"
        };
    }

    /// <summary>
    /// Prefers the current page URL, then the app base URI; the relative "/mindcanvas" is used only
    /// when neither parses as absolute.
    /// </summary>
    private string BuildPostLoginRedirectUri()
    {
        if (TryCreateAbsoluteUri(_navigation.Uri, out var currentUri))
        {
            return BuildMindCanvasUri(currentUri);
        }

        if (TryCreateAbsoluteUri(_navigation.BaseUri, out var baseUri))
        {
            return BuildMindCanvasUri(baseUri);
        }

        return "/mindcanvas";
    }

    private static string BuildMindCanvasUri(Uri appUri)
    {
        var callbackUri = new UriBuilder(appUri)
        {
            Path = "/mindcanvas",
            Query = string.Empty,
            Fragment = string.Empty
        };

        // Loopback OAuth always returns to the localhost origin so the
        // stored verifier stays reachable. Hosted deployments are unchanged.
        if (IsLoopbackHost(appUri.Host))
        {
            callbackUri.Host = "localhost";
            callbackUri.Scheme = string.Equals(appUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                ? Uri.UriSchemeHttps
                : Uri.UriSchemeHttp;
            // Redirect allowlists commonly contain the default origin without
            // an explicit 80/443 port, so strip default ports while preserving
            // non-default ports exactly.
            callbackUri.Port = appUri.IsDefaultPort ? -1 : appUri.Port;
        }

        return callbackUri.Uri.AbsoluteUri;
    }

    /// <summary>
    /// The first redirect_to pair is replaced in place, later duplicates are dropped and other
    /// pairs kept verbatim; if none exists one is appended, so
    /// ?a=1&amp;redirect_to=x&amp;redirect_to=y becomes ?a=1&amp;redirect_to=&lt;escaped URI&gt;. A
    /// null authorize URI returns null, which the caller treats as a missing URL.
    /// </summary>
    private static string? EnsureOAuthRedirectTarget(Uri? authorizeUri, string redirectUri)
    {
        if (authorizeUri is null)
        {
            return null;
        }

        var builder = new UriBuilder(authorizeUri);
        var rawQuery = builder.Query.TrimStart('?');
        var pairs = string.IsNullOrWhiteSpace(rawQuery)
            ? new List<string>()
            : rawQuery.Split('&', StringSplitOptions.RemoveEmptyEntries).ToList();

        var encodedRedirect = $"redirect_to={Uri.EscapeDataString(redirectUri)}";
        var replacedFirst = false;
        var nextPairs = new List<string>();

        foreach (var pair in pairs)
        {
            // The key is unescaped before comparison so an encoded redirect_to still matches; the
            // value is ignored because it is replaced wholesale.
            var key = Uri.UnescapeDataString(pair.Split('=', 2)[0]);
            if (!key.Equals("redirect_to", StringComparison.OrdinalIgnoreCase))
            {
                nextPairs.Add(pair);
                continue;
            }

            if (!replacedFirst)
            {
                nextPairs.Add(encodedRedirect);
                replacedFirst = true;
            }
        }

        if (!replacedFirst)
        {
            nextPairs.Add(encodedRedirect);
        }

        builder.Query = string.Join("&", nextPairs);
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>
    /// On failure the out value is null despite the non-nullable type, so callers must check the
    /// return value first.
    /// </summary>
    private static bool TryCreateAbsoluteUri(string? value, out Uri uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var created))
        {
            uri = created;
            return true;
        }

        uri = null!;
        return false;
    }

    private static bool IsLoopbackHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
               host.Equals("::1", StringComparison.OrdinalIgnoreCase) ||
               host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires both a passing session check and a user on CurrentSession.
    /// </summary>
    public async Task<bool> IsAuthenticatedAsync()
    {
        await EnsureClientReadyAsync();
        if (!await EnsureCurrentSessionAsync())
        {
            return false;
        }

        return _client.Auth.CurrentSession?.User != null;
    }

    /// <summary>
    /// Returns the current token as stored, or null when the session check fails; no refresh is
    /// requested here.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        await EnsureClientReadyAsync();
        if (!await EnsureCurrentSessionAsync())
        {
            return null;
        }

        return _client.Auth.CurrentSession?.AccessToken;
    }

    /// <summary>
    /// Without a coordinator a completed task is returned so callers can await uniformly.
    /// </summary>
    private Task EnsureClientReadyAsync()
        => _sessionCoordinator?.EnsureInitializedAsync() ?? Task.CompletedTask;

    /// <summary>
    /// With a coordinator the check is delegated with true; without one it only tests for a user on
    /// CurrentSession and never consults AuthSessionProbe.
    /// </summary>
    private Task<bool> EnsureCurrentSessionAsync()
        => _sessionCoordinator is null
            ? Task.FromResult(_client.Auth.CurrentSession?.User != null)
            : _sessionCoordinator.EnsureSessionAsync(true);
    /// <summary>
    /// The AuthState argument is ignored; the result is rebuilt from CurrentSession like the
    /// RestorationSettled handler, and without a coordinator RestoringSession is always false.
    /// </summary>
    private void OnSupabaseAuthStateChanged(IGotrueClient<Supabase.Gotrue.User, Supabase.Gotrue.Session> sender, AuthState state)
    {
        var session = _client.Auth.CurrentSession;
        var result = new AuthResult
        {
            Success = AuthSessionProbe.IsUsable(session),
            RestoringSession = !AuthSessionProbe.IsUsable(session) &&
                               _sessionCoordinator?.IsRestoringSavedSession == true,
            UserId = session?.User?.Id,
            AvatarUrl = ProfileAvatar(session?.User),
            Email = session?.User?.Email
        };

        AuthStateChanged?.Invoke(this, result);
    }
}
