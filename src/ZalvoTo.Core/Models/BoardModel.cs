namespace ZalvoTo.Core.Models;

/// <summary>
/// A canvas board: its nodes and cycles, with the title, sharing, cloud-copy bookkeeping and the
/// camera and cursor position it was left at.
/// </summary>
public class BoardModel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ThumbnailUrl { get; set; }
    public bool IsPublic { get; set; }

    public List<NodeModel> Nodes { get; set; } = new();
    public List<CycleModel> Cycles { get; set; } = new();
    public Dictionary<string, string>? Metadata { get; set; } = new();
    public int NodeCounter { get; set; }
    public double CyclePlusOffsetX { get; set; }
    public double CyclePlusOffsetY { get; set; }
    /// <summary>Raised on every change of the board so that a save can tell whether it is still current.</summary>
    public long MutationVersion { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastOpenedAt { get; set; }

    /// <summary>Stays null until the board has been copied to the cloud.</summary>
    public Guid? SyncedCloudBoardId { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public string? LastCloudCopyStatus { get; set; }

    public double LastCameraX { get; set; }
    public double LastCameraY { get; set; }
    public double LastCameraZ { get; set; } = 1200;
    public double LastCursorX { get; set; }
    public double LastCursorY { get; set; }
    public string? CameraBookmarks { get; set; }
}
