/*
 * Defines private nested types for board persistence: a save request bundling camera, cursor and
 * node deltas, an ownership snapshot, and a one-shot reservation that passes a persistence
 * operation to whoever holds its source and returns that work's completion task.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services;
using System.Text.Json;
using System.Net.Http.Json;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private sealed record TabExitBoardPersistenceRequest(
        Guid BoardId,
        string Title,
        double CameraX,
        double CameraY,
        double CameraZ,
        double CursorX,
        double CursorY,
        string? CameraBookmarks,
        string? ThumbnailUrl,
        bool HadContentChanges,
        bool HadLayoutChanges,
        IReadOnlyList<NodeModel> LiveNodes,
        IReadOnlyList<NodeModel> PersistableNodes,
        IReadOnlyList<NodeModel> DeltaUpserts,
        IReadOnlyList<Guid> DeltaDeletes,
        IReadOnlyList<NodeLayoutModel> ChangedLayout);

    private readonly record struct BoardMutationOwner(
        Guid? BoardId,
        Guid? LoadTargetId,
        long Epoch,
        bool IsSettled);

    /// <summary>
    /// The operation source and completion task come from the constructor's caller; IsAccepted is
    /// only stored here.
    /// </summary>
    private sealed class BoardPersistenceReservation<T>(
        TaskCompletionSource<Func<Task<T>>> operationSource,
        Task<T> completion,
        bool isAccepted)
    {
        private int _completed;

        public bool IsAccepted { get; } = isAccepted;

        public Task<T> RunAsync(Func<Task<T>> operation)
        {
            ArgumentNullException.ThrowIfNull(operation);

            // The exchange lets only the first call proceed; a later call, or a source already
            // completed elsewhere, throws, and the flag stays set so no retry is possible.
            if (Interlocked.Exchange(ref _completed, 1) != 0 ||
                !operationSource.TrySetResult(operation))
            {
                throw new InvalidOperationException(
                    "Board persistence reservation was already completed.");
            }

            return completion;
        }

        /// <summary>
        /// Completes the reservation with an operation that just returns result, still using up the
        /// one allowed call.
        /// </summary>
        public Task<T> SkipAsync(T result) =>
            RunAsync(() => Task.FromResult(result));
    }

    /// <summary>
    /// The exact contract given to a site-build task.
    /// </summary>
    private sealed record SiteRepairGuard(
        Guid Root,
        Guid Step,
        IReadOnlyList<TaskProducedFile> Expected,
        TaskCheckReport Baseline,
        bool Repair,
        string? Requirements);
}
