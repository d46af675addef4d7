using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The boards this app has shown this session. Ordinary edits still coalesce, but non-unwinding
/// Program settlements wait for authority while preserving exact lifecycle boundaries.
/// </summary>
public partial class MindMapStateService : IMindMapService
{

    /// <summary>Structural identity of one exact recovered personal-image reference.</summary>
    public sealed record PersonalImageRecovery(
        Guid Id,
        string BoardTitle,
        string FileName,
        string AssetPath);

    /// <summary>
    /// Bytes and content type prepared against one unchanged recovery identity.
    /// </summary>
    private sealed record RecoverableImage(
        PersonalImageRecovery Info,
        string MimeType,
        byte[] Bytes);

    /// <summary>
    /// A silent completed run waiting to reconcile into exactly one deferred representation. The
    /// run id protects the Library write ordering; the board remains bound for exact suppression.
    /// </summary>
    private sealed record ProgramSettlement(
        Guid RootId,
        Guid RunId,
        BoardMutationOwner Board)
    {
        /// <summary>
        /// Continuations of Settled run asynchronously, so whoever completes the settlement does
        /// not run awaiting code inline on its own stack while it may still hold state or locks.
        /// Each settlement record gets its own source, so copies made with a "with" expression
        /// share this same instance through the copied backing field. Record equality ignores it
        /// and compares only RootId, RunId and Board.
        /// </summary>
        public TaskCompletionSource Settled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>One constructor-linked launch envelope for the board enqueued with it.</summary>
    private sealed record LaunchDraftOwner(
        ProjectLaunchDraft Draft,
        BoardMutationOwner Board,
        DateTimeOffset Created,
        string SourceStamp,
        string CarryStamp);

    /// <summary>Provenance-bound live/sealed launch state plus exactly-owned lifecycle markers.</summary>
    private sealed record ProjectLaunchContext(
        ProjectLaunchState State,
        IReadOnlyList<string> Markers);

    /// <summary>Exact live-branding envelope. Only the owning board may clear its materialization.</summary>
    private sealed partial record MemoryEditorOwner(
        BoardMutationOwner Board,
        string Workspace,
        string Original,
        DateTimeOffset Expires);
}
