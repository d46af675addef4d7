using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace ZalvoTo.Shared.Models.Supabase;

/// <summary>A board text chunk and its embedding, synced for cloud search.</summary>
[Table("project_embeddings")]
public class ProjectEmbedding : BaseModel
{
    [PrimaryKey("id", false)]
    [Column("id")]
    public Guid Id { get; set; }

    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("board_id")]
    public Guid BoardId { get; set; }

    [Column("content")]
    public string Content { get; set; } = string.Empty;

    /// <summary>The vector as text, "[0.5,-1,...]".</summary>
    [Column("embedding")]
    public string Embedding { get; set; } = "[]";
}
