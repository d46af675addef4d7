// Stand-in for the Supabase client library and its hosted backend (the client packages are not
// served here): an account of the in-memory auth backend.
using Newtonsoft.Json;

namespace Supabase.Gotrue;

public class User
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("email")]
    public string? Email { get; set; }

    /// <summary>Null while the address is unconfirmed.</summary>
    [JsonProperty("confirmed_at")]
    public DateTime? ConfirmedAt { get; set; }

    [JsonProperty("user_metadata")]
    public Dictionary<string, object?> UserMetadata { get; set; } = new();
}
