/*
 * Declares a canvas copy contract: plan a target workspace from a source, a target id and an
 * optional title; copy a board snapshot from source to target; and read back an optional recovery
 * record for a target.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Core.Interfaces
{
    public interface ICanvasBusinessCopyRecoveryBridge
    {
        Task<CanvasWorkspaceInfo> PlanCanvasBusinessCopyAsync(
            CanvasWorkspaceInfo source,
            Guid targetId,
            string? title,
            CancellationToken ct = default);

        Task<CanvasBusinessCopyResult> CopyCanvasBusinessSnapshotAsync(
            CanvasWorkspaceInfo source,
            CanvasWorkspaceInfo target,
            BoardModel board,
            CancellationToken ct = default);

        Task<CanvasBusinessCopyRecovery?> ReadCanvasBusinessCopyRecoveryAsync(
            CanvasWorkspaceInfo target,
            CancellationToken ct = default);
    }
}
