/*
 * Result of an upload: the stored path, a URL for display and an optional thumbnail URL.
 */
namespace ZalvoTo.Core.Interfaces;

public record StorageUploadResult(
    string StoragePath,
    string DisplayUrl,
    string? ThumbnailUrl = null);
