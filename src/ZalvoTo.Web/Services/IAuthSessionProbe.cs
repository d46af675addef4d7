using Supabase.Gotrue;

namespace ZalvoTo.Web.Services;

// Swappable seam for the result of a cached-session validity check.
public interface IAuthSessionProbe
{
    /// <summary>
    /// Null means no usable session; forceRefresh asks for a refresh rather than trusting the
    /// candidate.
    /// </summary>
    Task<Session?> VerifyAsync(Session candidate, bool forceRefresh, CancellationToken ct);
    Task<Session?> ExchangeAsync(string code, string? verifier, CancellationToken ct);
    /// <summary>True once the server has refused a session or grant (not a network failure).</summary>
    bool HasServerRejection { get; }
}
