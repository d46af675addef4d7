namespace ZalvoTo.Shared.Services;

public static partial class TaskStagedReviewedText
{
    /// <summary>
    /// Replaces the previews of reviewed files with their complete texts. Every complete file must
    /// belong to this Task run and review, name one reviewed path once, and match the reviewed
    /// hashes and size; otherwise the whole review is refused.
    /// </summary>
    public static TaskStagedFileView[] Merge(
        TaskStagedNodePending pending,
        TaskStagedNodeRequest request,
        TaskStagedReviewedTextFile[] completeFiles,
        TaskStagedFileView[] files)
    {
        var byPath = new Dictionary<string, TaskStagedReviewedTextFile>(StringComparer.Ordinal);
        foreach (var file in completeFiles)
        {
            if (file?.Owner == null || file.Path == null ||
                !Same(file.Owner.CanvasId, request.CanvasId) || !Same(file.Owner.TaskId, request.RootId) ||
                !Same(file.Owner.RunId, request.RunId) || file.Owner.WorkspaceIdentity != request.WorkspaceToken ||
                file.Owner.TaskId != pending.RootId || file.ReviewToken != pending.Token)
                throw new global::System.IO.IOException("A complete text belongs to another review.");
            if (!byPath.TryAdd(file.Path, file) || !files.Any(view => view.Path == file.Path))
                throw new global::System.IO.IOException("A complete text names a file outside the review.");
        }

        return files.Select(view =>
        {
            if (!byPath.TryGetValue(view.Path, out var file)) return view;
            var change = pending.Changes.Single(c => c.Path == view.Path);
            var before = Side(file.Before, change.BeforeHash, null, change.Operation == "create");
            var after = Side(file.After, change.AfterHash, change.Bytes, false);
            return view with { Before = before, After = after, SnapshotRead = true };
        }).ToArray();
    }

    private static bool Same(Guid id, string? text) => Guid.TryParse(text, out var parsed) && parsed == id;
}
