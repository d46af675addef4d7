using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace ZalvoTo.Shared.Models.Supabase;

/// <summary>
/// The computer an account's remote fleet currently connects to: its bridge endpoints, pairing
/// token and lease. One row per account.
/// </summary>
[Table("remote_host_targets")]
public class RemoteHostTargetDto : BaseModel
{
    [PrimaryKey("user_id", false)]
    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("node_id")]
    public string? NodeId { get; set; }

    [Column("host_instance_id")]
    public string? HostInstanceId { get; set; }

    [Column("lease_id")]
    public string? LeaseId { get; set; }

    /// <summary>The published primary endpoint, "host:port".</summary>
    [Column("endpoint")]
    public string? Endpoint { get; set; }

    [Column("endpoint_candidates")]
    public List<string>? EndpointCandidates { get; set; }

    [Column("pair_token")]
    public string? PairToken { get; set; }

    [Column("active")]
    public bool Active { get; set; }

    [Column("expires_at")]
    public DateTime? ExpiresAt { get; set; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; set; }
}
