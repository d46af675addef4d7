/*
 * Stores a normalized scene layout override on a root node without an undo entry; raw text that
 * fails to normalize is dropped, and a missing root is skipped.
 */
using System;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    private void ApplySceneLayoutOverrideSnapshotWithoutUndo(Guid rootId, string raw)
    {
        string normalized;
        try { normalized = BmpSceneLayoutOverrides.Normalize(raw); }
        catch { return; }
        QueueBoardUiMutation(() =>
        {
            var root = GetNodeClone(rootId);
            if (root == null) return;
            root.Metadata["ProductionSceneLayoutV1"] = normalized;
            ReplaceNodeSnapshotWithoutUndo(root, true);
        }, "BMP layout snapshot");
    }
}
