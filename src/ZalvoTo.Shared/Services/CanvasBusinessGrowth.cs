/*
 * Immutable records carry canvas business data: positioned area labels, allowance reviews with old
 * and new limits, node attachments, and an expansion context that bundles a business's targets
 * with optional briefs and teams.
 */
using System;

namespace ZalvoTo.Shared.Services;

public sealed record CanvasBusinessAreaLabel(Guid NodeId, string Text, int Count, double Left, double Top);
public sealed record CanvasBusinessAllowanceReview(Guid Token, Guid ProposalId, Guid RunId, int Used, int PreviousLimit, int NewLimit);
public sealed record CanvasBusinessAttachment(string NodeId, string Reason);
public sealed record CanvasBusinessExpansionTarget(
    Guid Id,
    Guid GroupId,
    string Title,
    string Area,
    string Subgroup,
    string Revision
);

public sealed record CanvasBusinessExpansionContext(
    Guid BusinessId,
    string Space,
    CanvasBusinessExpansionTarget[] Targets
)
{
    /// <summary>
    /// Briefs and Teams start as empty arrays when an initializer leaves them unset, so a context
    /// built from the constructor alone has empty collections rather than null ones.
    /// </summary>
    public CanvasBusinessBriefView[] Briefs { get; init; } = Array.Empty<CanvasBusinessBriefView>();
    public CanvasCompanyTeamView[] Teams { get; init; } = Array.Empty<CanvasCompanyTeamView>();
}
