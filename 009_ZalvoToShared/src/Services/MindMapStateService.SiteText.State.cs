using System.Text;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Website text edits: the checks that the page a proposal or change was made for is still the
/// page on disk and on the board.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Throws unless the board, the Task graph and the provider are those the source was captured
    /// with, every site and preserved file still verifies, and the entry page holds the captured HTML.
    /// </summary>
    private async Task CheckSiteTextSourceAsync(SiteTextSource source, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!IsBoardMutationOwnerCurrent(source.Board) || OutputRevisionGraphStamp(source.Root) != source.Stamp)
            throw new InvalidOperationException("The Task changed since this website text was selected. Refresh it first.");
        if (CurrentAiSettings.Provider != source.Provider)
            throw new InvalidOperationException("The AI provider changed since this website text was selected. Refresh it first.");
        var entry = TaskProducedFiles.SiteFolder(source.Root) + "/index.html";
        var strict = new UTF8Encoding(false, true);
        foreach (var file in source.Site.Concat(source.Preserved))
        {
            var bytes = await VerifyTaskFileAsync(file, source.Folder, ct);
            if (file.Path == entry && strict.GetString(bytes) != source.Html)
                throw new IOException("The page changed since selection. Refresh it first.");
        }
    }

    /// <summary>
    /// True when the live page already holds the approved text, false when it still holds the
    /// page the change was made from; any other page (or a changed board) stops the change.
    /// </summary>
    private async Task<bool> CheckSiteTextChangeAsync(TaskSiteTextChange change, BoardMutationOwner board, string folder, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!IsBoardMutationOwnerCurrent(board)) throw new OperationCanceledException("The Canvas changed before the website edit.", ct);
        var entry = TaskProducedFiles.SiteFolder(change.RootId) + "/index.html";
        var live = await _bridgeService.ReadFileBytesAsync(folder + "/" + entry, ct)
            ?? throw new IOException("The website page is missing. Nothing was changed.");
        var hash = CanvasImageBatchPolicy.Hash(live);
        if (string.Equals(hash, change.After.Sha256, StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(hash, change.Before.Sha256, StringComparison.OrdinalIgnoreCase)) return false;
        throw new IOException("The website page differs from both the approved edit and the page it was made from. Nothing was overwritten.");
    }
}
