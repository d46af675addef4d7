/*
 * Exports a task's producer files into a project folder and records the outcome on the root node.
 * Each file is written through TaskOutputProjectExport with a hook that cancels if the owner is
 * stale or the root is gone. Every installed path is remembered so that a cancellation or error
 * can remove all of them. On success the output folder is stored and the notice is cleared; on
 * other errors a notice is stored instead, and the exception is not rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    private async Task AutosaveProductionFilesAsync(
        ProductionSpaceWorkspace workspace,
        IEnumerable<(string ModelPath, string File)> files,
        Guid rootId,
        string name,
        BoardMutationOwner owner,
        CancellationToken token)
    {
        var folder = workspace.ProductionDirectory;
        var outputFolder = Path.Combine(workspace.ProjectPath, MovedFolderName(workspace, workspace.CleanProductionName()));
        var inserted = new List<string>();
        try
        {
            foreach (var (path, file) in files)
            {
                var destination = TaskOutputProjectExport.DestinationForModelPath(
                    folder, outputFolder, path, name, rootId);
                await TaskOutputProjectExport.WriteFileAsync(
                    destination, file, token: token, beforeInstall: () =>
                    {
                        // Passed as the beforeInstall hook, so a board switch or a deleted root
                        // during the write stops the export before the file is installed.
                        token.ThrowIfCancellationRequested();
                        if (!IsBoardMutationOwnerCurrent(owner) || GetNodeClone(rootId) == null)
                            throw new OperationCanceledException(token);
                    });
                // Each installed destination is kept so a later failure can remove it.
                inserted.Add(destination);
            }
            // Success stores the output folder on the root and clears an earlier save notice.
            QueueBoardUiMutation(() =>
            {
                var current = GetNodeClone(rootId);
                if (current == null)
                    return;
                current.Metadata["ProductionOutputFolder"] = outputFolder;
                current.Metadata["ProductionSaveNotice"] = "";
                ReplaceNodeSnapshotWithoutUndo(current, true);
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation removes every file installed so far and still propagates, leaving the
            // root's metadata as it was.
            TaskOutputProjectExport.RemoveInstalledFiles(inserted);
            throw;
        }
        catch (Exception exception)
        {
            // Other errors also roll back the installed files, then leave a notice on the root
            // instead of propagating.
            TaskOutputProjectExport.RemoveInstalledFiles(inserted);
            await LogToConsole($"Automatic project producer-file autosave failed: {exception.Message}");
            QueueBoardUiMutation(() =>
            {
                var current = GetNodeClone(rootId);
                if (current == null)
                    return;
                current.Metadata["ProductionSaveNotice"] =
                    "The canvas still holds your work. Project file export could not be verified; reopen the original folder and retry.";
                ReplaceNodeSnapshotWithoutUndo(current, true);
            });
        }
    }
}
