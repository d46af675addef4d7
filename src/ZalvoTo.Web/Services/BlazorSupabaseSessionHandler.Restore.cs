using Newtonsoft.Json;
using Supabase.Gotrue;

namespace ZalvoTo.Web.Services;

public sealed partial class BlazorSupabaseSessionHandler
{
    /// <summary>
    /// The sessions saved in this browser that launch restore may try, read synchronously so the
    /// coordinator needs no JS round trip. Unreadable payloads are skipped, not deleted: restore
    /// must never erase a recoverable sign-in.
    /// </summary>
    public IReadOnlyList<Session> GetPersistedSessionCandidates()
    {
        var candidates = new List<Session>();
        try
        {
            var rawJson = TryLoadBrowserSessionSync();
            if (!string.IsNullOrWhiteSpace(rawJson) &&
                JsonConvert.DeserializeObject<Session>(rawJson) is { } session)
            {
                candidates.Add(session);
            }
        }
        catch (JsonException ex)
        {
            Console.WriteLine($"[BlazorSupabaseSessionHandler] Saved session candidate unreadable: {ex.Message}");
        }

        return candidates;
    }

    /// <summary>
    /// Finds the PKCE verifier for the OAuth callback being completed and returns it, or null when
    /// none was saved. A sign-in started by the app keeps its verifier in the bridge, which is
    /// asked first; a sign-in started in this browser finds it in browser storage. When the
    /// session is to be stored, the verifier is kept in browser storage for the code exchange.
    /// </summary>
    public async Task<string?> SaveTypedOAuthPkceVerifierAsync(
        bool storeSession,
        CancellationToken cancellationToken = default)
    {
        var verifier = _bridgeService == null
            ? null
            : await LoadOAuthPkceVerifierAsync(preferBridge: true, cancellationToken);
        if (string.IsNullOrWhiteSpace(verifier))
        {
            verifier = await LoadOAuthPkceVerifierAsync(preferBridge: false, cancellationToken);
        }

        if (string.IsNullOrWhiteSpace(verifier))
        {
            return null;
        }

        if (storeSession)
        {
            await SaveOAuthPkceVerifierAsync(verifier, requireBridge: false, cancellationToken);
        }

        return verifier;
    }
}
