namespace ZalvoTo.Core.Models;

/// <summary>
/// Changes to a board since its last full save: nodes added or changed, node ids removed, and the
/// board's title, camera and cursor at the time of the change.
/// </summary>
public class BoardDeltaModel
{
    public Guid BoardId { get; set; }
    public List<NodeModel> Upserts { get; set; } = new();
    public List<Guid> Deletes { get; set; } = new();
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public string Title { get; set; } = string.Empty;
    public double LastCameraX { get; set; }
    public double LastCameraY { get; set; }
    public double LastCameraZ { get; set; } = 1200;
    public double LastCursorX { get; set; }
    public double LastCursorY { get; set; }
    /// <summary>Null keeps the stored bookmarks.</summary>
    public string? CameraBookmarks { get; set; }
}
