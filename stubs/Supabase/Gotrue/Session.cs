// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): the session that the in-memory auth backend hands out.
using Newtonsoft.Json;

namespace Supabase.Gotrue;

/// <summary>
/// A signed-in session: a signed access token (JWT with sub and exp claims), a refresh token, the
/// lifetime in seconds counted from CreatedAt, and the user.
/// </summary>
public class Session
{
    [JsonProperty("access_token")]
    public string? AccessToken { get; set; }

    [JsonProperty("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonProperty("expires_in")]
    public long ExpiresIn { get; set; }

    [JsonProperty("created_at")]
    public DateTime CreatedAt { get; set; }

    [JsonProperty("user")]
    public User? User { get; set; }

    public DateTime ExpiresAt() => CreatedAt.AddSeconds(ExpiresIn);
}
