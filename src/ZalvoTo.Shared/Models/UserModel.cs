using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace ZalvoTo.Shared.Models;

/// <summary>A user row of the project's database; one of them is marked as the primary owner.</summary>
[Table("users")]
public class UserModel : BaseModel
{
    [PrimaryKey("id", false)]
    [Column("id")]
    public Guid Id { get; set; }

    [Column("is_primary")]
    public bool IsPrimary { get; set; }
}
