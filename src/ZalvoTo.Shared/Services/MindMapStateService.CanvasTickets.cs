/*
 * Adds three private, immutable records to the service, each grouping related values into one
 * object with value-based equality.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{

    private sealed record CanvasDirectorReadResult(
        NodeModel SourceNode,
        IReadOnlyList<BusinessAutomationContextSource> ContextSources,
        IReadOnlyList<BusinessAutomationWorkerTarget> WorkerTargets,
        string Objective,
        CanvasDirectorOwnerToken OwnerToken);

    /// <summary>
    /// Pairs an expiry time with the board owner, review and information identifiers, revision,
    /// document and text.
    /// </summary>
    private sealed record InformationTicket(
        BoardMutationOwner Board,
        Guid ReviewId,
        string ReviewStamp,
        Guid InformationId,
        string Revision,
        CanvasInformationDocument Document,
        string Text,
        DateTimeOffset Expires);

    /// <summary>
    /// Selection is an array, so record equality compares its reference, not its elements, and its
    /// contents can still be changed.
    /// </summary>
    private sealed record CanvasLayoutTicket(
        string Json,
        BoardMutationOwner Owner,
        long Permission,
        string Fingerprint,
        Guid[] Selection);
}
