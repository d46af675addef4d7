/*
 * Recovers Canvas copies that stopped before their board was saved. IncludePendingCopies adds a
 * placeholder board for each folder still marked "awaiting-board", so the copy can appear next to
 * the real boards. Validate checks a recovery snapshot against the expected folder before it is
 * used, and walks the board's node tree to reject anything that would bring back old execution
 * state. Every failed check throws IOException rather than returning a result.
 */
namespace ZalvoTo.Shared.Services;

using global::System.IO;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

public static class CanvasCopyRecoveryPolicy
{
    public static IReadOnlyList<BoardModel> IncludePendingCopies(
        IEnumerable<BoardModel> boards,
        IEnumerable<CanvasWorkspaceInfo> folders)
    {
        var result = boards.ToList();
        // Because HashSet.Add returns false for an id already present, a folder whose canvas
        // already has a board adds nothing, and neither does a second folder with the same
        // CanvasId.
        var seen = result.Select(b => b.Id).ToHashSet();
        foreach (var folder in folders.Where(f => f.DuplicateStatus == "awaiting-board"))
        {
            if (seen.Add(folder.CanvasId))
            {
                // The placeholder takes its id and title from the folder and uses the Unix epoch
                // for both timestamps.
                result.Add(new BoardModel
                {
                    Id = folder.CanvasId,
                    Title = folder.Title,
                    Description = "Copy incomplete · files preserved",
                    CreatedAt = DateTime.UnixEpoch,
                    UpdatedAt = DateTime.UnixEpoch
                });
            }
        }

        return result;
    }

    public static void Validate(
        CanvasBusinessCopyRecovery value,
        CanvasWorkspaceInfo expected)
    {
        // The id, root path and token must all match the expected folder, and negative file or
        // byte counts are rejected by the same check.
        if (value.Folder.CanvasId != expected.CanvasId
            || value.Folder.RootPath != expected.RootPath
            || value.Folder.WorkspaceToken != expected.WorkspaceToken
            || value.CopiedFiles < 0
            || value.CopiedBytes < 0)
        {
            throw new IOException("The copy recovery snapshot has a different owner.");
        }

        // A completed copy passes only when it carries no board, and it needs no node checks.
        if (value.Folder.DuplicateStatus == "completed")
        {
            if (value.Board is not null)
            {
                throw new IOException(
                    "An active business cannot be replaced by a recovery snapshot.");
            }

            return;
        }

        var board = value.Board;
        // Any other status must be "awaiting-board", with a private, unsynced board whose id is
        // the expected canvas.
        if (value.Folder.DuplicateStatus != "awaiting-board"
            || board is null
            || board.Id != expected.CanvasId
            || board.IsPublic
            || board.SyncedCloudBoardId.HasValue)
        {
            throw new IOException("The unfinished copy has no valid passive snapshot.");
        }

        int total = 0;
        // Recursive walk over the tree. The shared total caps all nodes at 30,000 across every
        // depth. Inspect is called on each node's children even when that list is empty, so a node
        // at depth 64 throws: nodes fit at depths 0 to 63.
        void Inspect(IEnumerable<NodeModel> nodes, int depth)
        {
            if (depth > 64)
            {
                throw new IOException("The copied Canvas is too deeply nested.");
            }

            foreach (var node in nodes)
            {
                // The increment is part of the check, so the count grows before the remaining
                // tests run. A null node short-circuits first. Every node needs a non-empty id,
                // must not be loading, and needs metadata with a parsable, non-empty
                // CanvasCopiedFromV1 Guid.
                if (node is null
                    || ++total > 30_000
                    || node.Id == Guid.Empty
                    || node.IsLoading
                    || node.Metadata is null
                    || !Guid.TryParse(
                        node.Metadata.GetValueOrDefault("CanvasCopiedFromV1"),
                        out var sourceId)
                    || sourceId == Guid.Empty)
                {
                    throw new IOException("The recovery snapshot contains an invalid copied node.");
                }

                // The prefix tests and the content-type match ignore case. The SemanticType test
                // is exact.
                if (node.Metadata.GetValueOrDefault("SemanticType") ==
                        "BusinessAutomationNode" ||
                    node.Metadata.Keys.Any(k =>
                        k.StartsWith("Task", StringComparison.OrdinalIgnoreCase) ||
                        k.StartsWith("AutomationRun", StringComparison.OrdinalIgnoreCase) ||
                        k.StartsWith("AutomationLast", StringComparison.OrdinalIgnoreCase) ||
                        k.StartsWith("CanvasDirectorRun", StringComparison.OrdinalIgnoreCase)) ||
                    new[] { "directory", "workflow", "task" }.Contains(
                        node.ContentType,
                        StringComparer.OrdinalIgnoreCase))
                {
                    throw new IOException(
                        "Recovery cannot restore old execution state or permissions.");
                }

                // The return value of Read is not used here.
                if (node.Metadata.ContainsKey("CanvasCopiedWorkflowDraftV1"))
                {
                    CanvasCopiedWorkflowPolicy.Read(node);
                }

                Inspect(node.Children, depth + 1);
            }
        }

        Inspect(board.Nodes, 0);
    }
}
