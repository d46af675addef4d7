/*
 * Declares private and public data shapes that the partial service passes between its steps: a
 * board owner with an epoch, metadata and intent for business automation, an approval bundle for
 * an output revision, and a prepared image. The records get value equality from the compiler and
 * carry no logic beyond default values.
 */
using System.Text.Json;
using System.Net.Sockets;
using System.IO.Compression;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Supabase;
using Microsoft.JSInterop;


namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Record-struct equality compares both members, so the same board under two different epochs
    /// counts as two different owners; a null BoardId is also a valid value.
    /// </summary>
    public readonly record struct NewsletterViewOwner(Guid? BoardId, long Epoch);

    private sealed record BusinessAutomationCodexMetadata(
        string ProviderKind,
        string ThreadId,
        string TurnId,
        string SandboxMode,
        string ChangedFilesJson,
        string CommandLogSummary,
        string ApprovalSummary,
        IReadOnlyList<string> ToolsUsed,
        string ToolSummary);
    /// <summary>
    /// All six positional strings are required. The init-only members keep their defaults unless a
    /// caller sets them in an initializer or a `with` expression: empty hints, evidence not
    /// required, and the external-action policy "read-only-or-ai-generated".
    /// </summary>
    private sealed record BusinessAutomationIntent(
        string ExecutionKind,
        string RoleLabel,
        string ToolPolicy,
        string OutputType,
        string ApprovalPolicy,
        string ResultPolicy)
    {
        public IReadOnlyList<string> ToolHints { get; init; } = [];

        public bool EvidenceRequired { get; init; }

        public string ExternalActionPolicy { get; init; } = "read-only-or-ai-generated";
    }
    /// <summary>
    /// Bundles everything a revision approval refers to into one immutable value, so the pieces
    /// travel together.
    /// </summary>
    private sealed record OutputRevisionApproval(
        TaskOutputRevisionPreview Preview,
        BoardMutationOwner Board,
        string Workspace,
        string GraphStamp,
        AiProvider Provider,
        TaskProducedFile Source,
        IReadOnlyList<TaskProducedFile> Files);

    /// <summary>
    /// This is a mutable class, not a record. Width and Height stay zero and both flags stay false
    /// until a caller assigns them.
    /// </summary>
    private sealed class BatchPreparedImage
    {
        public string Base64 { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        public bool HasTransparency { get; set; }
        public bool HasContent { get; set; }
    }

}
