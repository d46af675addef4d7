
/*
 * Immutable preview of a requested revision, holding a token, its plan, per-block impact,
 * references and an expiry time; record equality compares its arrays by reference.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasProgramRevisionPreview(string Token,
    Guid ProposalId, string Request, CanvasProgramRevisionSource Source,
    CanvasWorkspaceSource[] References, CanvasProgramRevisionPlan Plan,
    CanvasProgramBlockImpact[] Impact, int PreservedBlocks, DateTimeOffset ExpiresAt);
