/*
 * Declares private immutable records that bundle the values the service passes between steps when
 * handling task usage, allowance approvals, update attempts and site text.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using Supabase.Postgrest.Models;
using System.IO.Compression;
using Markdig;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Every field is nullable, so any token count or the cost can be absent independently of the
    /// others.
    /// </summary>
    private sealed record ReportedTaskUsage(long? Input, long? Output, long? Cached, decimal? CostUsd);
    /// <summary>
    /// Keeps the request preview together with its board owner, workspace token and two hash
    /// strings.
    /// </summary>
    private sealed record RequestAllowanceApproval(
        TaskRequestExtension Preview,
        BoardMutationOwner Board,
        string WorkspaceToken,
        string StateHash,
        string GraphHash);

    /// <summary>
    /// Pairs a sequence number with a flag recording release.
    /// </summary>
    private sealed record UpdateAttempt(long Sequence, bool Released);

    private sealed partial record MemoryEditorOwner;

    /// <summary>
    /// Separates affected steps, site files and preserved files as read-only lists alongside the
    /// HTML text.
    /// </summary>
    private sealed record SiteTextSource(
        Guid Root,
        BoardMutationOwner Board,
        string Folder,
        string Stamp,
        AiProvider Provider,
        Guid Writer,
        IReadOnlyList<CanvasTaskPanelStep> Affected,
        IReadOnlyList<TaskProducedFile> Site,
        IReadOnlyList<TaskProducedFile> Preserved,
        string Html);

    private sealed partial record SiteTextApproval(
        TaskSiteTextDraft Draft,
        SiteTextSource Source);
}
