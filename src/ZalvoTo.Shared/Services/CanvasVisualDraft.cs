/*
 * Immutable draft of a visual whose sources are still plain strings.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasVisualDraft(
    string Key,
    string Kind,
    string Title,
    string? Text,
    string[]? Items,
    string[]? Sources);
