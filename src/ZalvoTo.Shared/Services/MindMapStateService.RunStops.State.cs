using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>Whether a running Task was asked to stop, and whether the open board can be saved now.</summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>The stop handles of a running Task; none when it is not running.</summary>
    private IReadOnlyList<CancellationTokenSource> GetActiveCanvasTaskRunStops(Guid rootId)
    {
        lock (_lock)
            return _canvasTaskRuns.TryGetValue(rootId, out var run) ? [run.Cancellation] : [];
    }

    /// <summary>True while a board is open and no other board is being loaded into its place.</summary>
    private Task<bool> CanPersistCurrentBoardAsync()
    {
        lock (_lock)
            return Task.FromResult(_hasActiveBoard && _boardLoadTargetId == null);
    }

    /// <summary>Reads stop requests of running Tasks.</summary>
    private static class CanvasTaskRunStop
    {
        /// <summary>True when any of the handles was asked to stop (a disposed handle counts as stopped).</summary>
        public static bool IsStopRequestedAny(IEnumerable<CancellationTokenSource> stops)
        {
            foreach (var stop in stops)
            {
                try { if (stop.IsCancellationRequested) return true; }
                catch (ObjectDisposedException) { return true; }
            }
            return false;
        }
    }
}
