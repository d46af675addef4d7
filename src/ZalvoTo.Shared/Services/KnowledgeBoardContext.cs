/*
 * Immutable record of an optional board id, a long Epoch value and a Settled flag.
 */
namespace ZalvoTo.Shared.Services;

public sealed record KnowledgeBoardContext(Guid? BoardId, long Epoch, bool Settled);
