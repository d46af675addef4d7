/*
 * Holds one board row in the local database: its content as a JSON string, an optional link to a
 * cloud copy with sync time and status, and the last camera and cursor position.
 */
using System;

namespace ZalvoTo.Web.Services;

public class LocalBoardEntity
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string ContentJson { get; set; } = "";
    public string? ThumbnailUrl { get; set; }
    public bool IsPublic { get; set; }
    public Guid? SyncedCloudBoardId { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public string? LastCloudCopyStatus { get; set; }
    /// <summary>
    /// Set in UTC when the object is built, while UpdatedAt stays at its default until assigned.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; }

    // Voor het onthouden van camera en cursor positie
    public double LastCameraX { get; set; }
    public double LastCameraY { get; set; }
    /// <summary>
    /// Starts at 1200, while the other camera and cursor coordinates start at zero.
    /// </summary>
    public double LastCameraZ { get; set; } = 1200;
    public double LastCursorX { get; set; }
    public double LastCursorY { get; set; }
    public string? CameraBookmarks { get; set; }
}
