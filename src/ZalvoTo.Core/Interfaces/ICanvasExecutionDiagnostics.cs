/*
 * Declares one async check that returns a diagnostic for an optional canvas and a network-access
 * flag.
 */
namespace ZalvoTo.Core.Interfaces
{
    public interface ICanvasExecutionDiagnostics
    {
        Task<CanvasExecutionDiagnostic> CheckCanvasExecutionAsync(
            CanvasWorkspaceInfo? canvas,
            bool networkAccessEnabled,
            CancellationToken ct = default);
    }
}
