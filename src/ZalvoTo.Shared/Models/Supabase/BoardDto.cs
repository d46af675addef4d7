/*
 * Row shapes for cloud boards and their nodes. A board row holds its metadata, its last camera and
 * cursor position, its camera bookmarks as one string and the whole node list as one JSON string.
 * Node rows, linked to their board by board_id, each hold one node's JSON plus layout columns
 * (position, size, expanded state and an is_deleted flag) that win over that JSON.
 */
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace ZalvoTo.Shared.Models.Supabase;

/// <summary>A cloud board: its metadata, camera and the node list as JSON.</summary>
[Table("boards")]
public class BoardDto : BaseModel
{
    [PrimaryKey("id", false)]
    [Column("id")]
    public Guid Id { get; set; }

    /// <summary>
    /// The account that owns the board.
    /// </summary>
    [Column("user_id")]
    public Guid UserId { get; set; }

    [Column("title")]
    public string Title { get; set; } = string.Empty;

    [Column("description")]
    public string? Description { get; set; }

    /// <summary>The whole node list as JSON; the per-node rows of board_nodes override it.</summary>
    [Column("content_json")]
    public string? ContentJson { get; set; }

    [Column("thumbnail_url")]
    public string? ThumbnailUrl { get; set; }

    [Column("is_public")]
    public bool IsPublic { get; set; }

    [Column("last_camera_x")]
    public double LastCameraX { get; set; }

    [Column("last_camera_y")]
    public double LastCameraY { get; set; }

    /// <summary>
    /// The camera keeps a third axis, while the cursor is kept in two axes only.
    /// </summary>
    [Column("last_camera_z")]
    public double LastCameraZ { get; set; }

    [Column("last_cursor_x")]
    public double LastCursorX { get; set; }

    [Column("last_cursor_y")]
    public double LastCursorY { get; set; }

    /// <summary>
    /// Bookmarks are stored in one string column, not in rows of their own.
    /// </summary>
    [Column("camera_bookmarks")]
    public string? CameraBookmarks { get; set; }

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [Column("updated_at")]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>One node of a cloud board: its JSON and the layout columns that win over it.</summary>
[Table("board_nodes")]
public class BoardNodeDto : BaseModel
{
    /// <summary>
    /// The row's own key, which is separate from node_id, the node's id inside the board.
    /// </summary>
    [PrimaryKey("id", false)]
    [Column("id")]
    public Guid Id { get; set; }

    [Column("board_id")]
    public Guid BoardId { get; set; }

    /// <summary>
    /// Together with board_id, this places the row's node inside one board's node list.
    /// </summary>
    [Column("node_id")]
    public Guid NodeId { get; set; }

    [Column("node_json")]
    public string? NodeJson { get; set; }

    [Column("position_x")]
    public double PositionX { get; set; }

    [Column("position_y")]
    public double PositionY { get; set; }

    [Column("position_z")]
    public double PositionZ { get; set; }

    [Column("width")]
    public int Width { get; set; }

    [Column("height")]
    public int Height { get; set; }

    /// <summary>
    /// A new node row defaults to expanded.
    /// </summary>
    [Column("is_expanded")]
    public bool IsExpanded { get; set; } = true;

    [Column("original_height")]
    public int OriginalHeight { get; set; }

    [Column("is_deleted")]
    public bool IsDeleted { get; set; }

    [Column("created_at")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [Column("updated_at")]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
