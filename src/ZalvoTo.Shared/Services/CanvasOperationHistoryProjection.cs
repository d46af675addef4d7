/*
 * Defines two immutable records compared by value: one picks a view and three identifiers, the
 * other describes a single history entry.
 */
namespace ZalvoTo.Shared.Services;
public sealed record CanvasOperationHistorySelection(CanvasBusinessControlsSelection View, Guid WorkId, Guid OccurrenceId, Guid ExecutionId);
public sealed record CanvasOperationHistoryEntry(Guid Id, int Sequence, string Status, bool Reused, Guid ExecutionId, DateTimeOffset StartedAt);
