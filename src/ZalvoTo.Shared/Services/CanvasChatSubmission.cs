/*
 * Immutable record of a node id, an optional board id and a status string, compared by value.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasChatSubmission(Guid NodeId, Guid? BoardId, string Status);
