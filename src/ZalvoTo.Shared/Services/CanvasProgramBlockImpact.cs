/*
 * Immutable record naming one block by id, title and kind, and flagging whether it changed.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasProgramBlockImpact(Guid Id, string Title, string Kind, bool Changed);
