/*
 * Row shapes for the admin tables: the e-mail allowlist, the audit log of admin changes, dashboard
 * goals and reported page errors. Each class derives from the Postgrest BaseModel and maps its
 * properties to columns through the Table and Column attributes, so the Supabase client can read
 * and write them as rows. GoalSupabaseDto and GoalProgressUpdateDto both map the goals table. The
 * second holds only the key, current_value and updated_at, so a progress write built from it
 * carries none of the goal's other columns. Timestamps default to the UTC time the object is
 * built.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace ZalvoTo.Shared.Models.Supabase;

/// <summary>An e-mail allowed into the admin tools, with its role.</summary>
[Table("admin_allowlist")]
public class AdminAllowlistSupabaseDto : BaseModel
{
    /// <summary>Stored trimmed and lower-cased.</summary>
    [PrimaryKey("email", false)]
    [Column("email")]
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Free text; nothing in this class limits which roles can be stored.
    /// </summary>
    [Column("role")]
    public string? Role { get; set; }

    [Column("note")]
    public string? Note { get; set; }
}

/// <summary>A change an admin made, with the value before and after.</summary>
[Table("audit_logs")]
public class AuditLogSupabaseDto : BaseModel
{
    [PrimaryKey("id", false)]
    [Column("id")]
    public Guid Id { get; set; }

    [Column("admin_email")]
    public string? AdminEmail { get; set; }

    [Column("action")]
    public string? Action { get; set; }

    [Column("target_key")]
    public string? TargetKey { get; set; }

    /// <summary>
    /// OldValue and NewValue are plain strings, so a structured value has to be stored in
    /// serialized form.
    /// </summary>
    [Column("old_value")]
    public string? OldValue { get; set; }

    [Column("new_value")]
    public string? NewValue { get; set; }

    /// <summary>
    /// Stamped with the UTC time the object is built, not the time the row is inserted, unless the
    /// caller sets it.
    /// </summary>
    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>A business goal tracked on the admin dashboard.</summary>
[Table("goals")]
public class GoalSupabaseDto : BaseModel
{
    [PrimaryKey("id", false)]
    [Column("id")]
    public Guid Id { get; set; }

    [Column("name")]
    public string Name { get; set; } = string.Empty;

    [Column("target_type")]
    public string TargetType { get; set; } = string.Empty;

    /// <summary>
    /// decimal, like current_value, so progress against the target keeps exact digits; for example
    /// 1250.50 of 5000 stays exact.
    /// </summary>
    [Column("target_value")]
    public decimal TargetValue { get; set; }

    [Column("current_value")]
    public decimal CurrentValue { get; set; }

    [Column("deadline")]
    public DateTime? Deadline { get; set; }

    /// <summary>
    /// A newly built goal starts active.
    /// </summary>
    [Column("is_active")]
    public bool IsActive { get; set; } = true;

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [Column("updated_at")]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>The columns of a goal that a progress update writes.</summary>
[Table("goals")]
public class GoalProgressUpdateDto : BaseModel
{
    [PrimaryKey("id", false)]
    [Column("id")]
    public Guid Id { get; set; }

    [Column("current_value")]
    public decimal CurrentValue { get; set; }

    /// <summary>
    /// Each new update object carries a fresh updated_at from its own construction time.
    /// </summary>
    [Column("updated_at")]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>An error the app reported from a page.</summary>
[Table("error_logs")]
public class ErrorLogDto : BaseModel
{
    [PrimaryKey("id", false)]
    [Column("id")]
    public Guid Id { get; set; }

    /// <summary>
    /// Nullable, so an error reported with no account still fits the row.
    /// </summary>
    [Column("user_id")]
    public Guid? UserId { get; set; }

    [Column("error_type")]
    public string ErrorType { get; set; } = string.Empty;

    [Column("message")]
    public string Message { get; set; } = string.Empty;

    [Column("stack_trace")]
    public string? StackTrace { get; set; }

    [Column("page_url")]
    public string? PageUrl { get; set; }

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
