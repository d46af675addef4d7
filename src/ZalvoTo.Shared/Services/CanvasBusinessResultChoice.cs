/*
 * Immutable record pairing a result title with its group and root identifiers.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasBusinessResultChoice(
    Guid RootId,
    Guid GroupId,
    string GroupTitle,
    string Title,
    bool IsCurrentGroup);
