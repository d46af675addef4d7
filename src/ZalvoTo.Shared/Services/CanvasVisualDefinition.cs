/*
 * Immutable records for a keyed visual whose sources are node ids with optional revisions.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasVisualReference(Guid NodeId, string? Revision);

public sealed record CanvasVisualDefinition(
    string Key,
    string Kind,
    string Title,
    string? Text,
    string[]? Items,
    CanvasVisualReference[]? Sources);
