/*
 * Declares copying a canvas workspace's files to a new id and title, plus a separate call that
 * finishes a copy given the target workspace info.
 */
namespace ZalvoTo.Core.Interfaces;

public interface ICanvasBusinessCopyBridge
{
    Task<CanvasBusinessCopyResult> CopyCanvasBusinessFilesAsync(
        CanvasWorkspaceInfo source,
        Guid targetId,
        string title,
        CancellationToken ct = default);

    Task<CanvasWorkspaceInfo> CompleteCanvasBusinessCopyAsync(
        CanvasWorkspaceInfo target,
        CancellationToken ct = default);
}
