
/*
 * Immutable value records describing a completed canvas notice and the outcome of creating a
 * canvas.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasCompletedResultDetail(
    CanvasCompletedResult Notice,
    string Text,
    bool Truncated);

public sealed record CanvasCreationResult(
    bool Opened,
    bool Saved,
    string Message,
    Func<bool>? NoticeIsCurrent = null);
