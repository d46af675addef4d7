using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Website text edits: the checks that the page a proposal or change was made for is still the
/// page on disk and on the board, under the names their callers use (the checks stand in .BodyTextReplace.cs).
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>Throws unless the Task, the AI connection, the workspace and every site and preserved file are those the source was captured with.</summary>
    private Task CheckSiteTextSourceAsync(SiteTextSource source, CancellationToken ct) => VerifyTaskInputsAsync(source, ct);

    /// <summary>True when the site already holds the approved page, false when it still holds the page the change was made from; anything else stops the change.</summary>
    private Task<bool> CheckSiteTextChangeAsync(TaskSiteTextChange change, BoardMutationOwner board, string folder, CancellationToken ct) =>
        ReplaceExactBodyTextAsync(change, board, folder, ct);
}
