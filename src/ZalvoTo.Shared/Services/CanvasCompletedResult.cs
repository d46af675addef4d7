/*
 * Immutable records: a paged list of completed results for one board and epoch, and each result
 * entry.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasCompletedResults(
    string BoardId,
    long Epoch,
    bool Settled,
    int Total,
    int Page,
    int PageSize,
    CanvasCompletedResult[] Items);

public sealed record CanvasCompletedResult(
    string Id,
    Guid RootId,
    string Title,
    string Preview,
    DateTimeOffset RecordedAt);
