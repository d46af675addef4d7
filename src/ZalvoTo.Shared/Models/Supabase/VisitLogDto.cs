/*
 * Maps one row of the Supabase visit_logs table for the Postgrest client. Each property is bound
 * to a column by its attribute, and Path and CreatedAt get defaults when an instance is created.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace ZalvoTo.Shared.Models.Supabase;

[Table("visit_logs")]
public class VisitLogDto : BaseModel
{
    /// <summary>
    /// The false flag keeps Id out of inserts, so the database assigns it.
    /// </summary>
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("user_id")]
    public Guid? UserId { get; set; }

    [Column("session_id")]
    public string? SessionId { get; set; }

    [Column("path")]
    public string Path { get; set; } = "";

    [Column("referrer")]
    public string? Referrer { get; set; }

    [Column("country")]
    public string? Country { get; set; }

    [Column("device_type")]
    public string? DeviceType { get; set; }

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
