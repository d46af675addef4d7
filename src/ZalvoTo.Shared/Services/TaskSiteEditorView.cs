/*
 * Immutable record pairing a task root with an owner and an active flag.
 */
namespace ZalvoTo.Shared.Services;
public sealed record TaskSiteEditorView(Guid RootId, Guid Owner, bool Active);
