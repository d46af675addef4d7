/*
 * Immutable result of an applied revision: its root id, revision number, and changed, review and
 * preserved block counts.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasProgramRevisionApplied(Guid RootId, int Revision,
    int ChangedBlocks, int ReviewBlocks, int PreservedBlocks);
