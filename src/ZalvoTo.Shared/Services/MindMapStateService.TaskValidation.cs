/*
 * Holds what is needed to recover a Task validation correction. The correction is applied only
 * when the root still holds the JSON it started from.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    private sealed partial class TaskValidationCorrectionRecovery
    {
        public MindMapStateService service;
        public Guid rootId;
        public CancellationToken ct;
        public string json;
        public List<BusinessAutomationEdge> edges;
        public string appliedJson;
        public TaskValidationCorrectionState state;

        internal bool HasEdge(Guid from, Guid to)
        {
            // Edge ids are compared as lowercase hyphenated GUID strings, the "D" format.
            return edges.Any(edge => edge.SourceNodeId == from.ToString("D") && edge.TargetNodeId == to.ToString("D"));
        }

        internal void ApplyCorrection()
        {
            var root = service.GetNodeClone(rootId) ?? throw new OperationCanceledException(ct);
            // If the root is gone, this counts as cancellation. If the stored JSON differs, it
            // throws instead of overwriting.
            if (root.Metadata.GetValueOrDefault(TaskValidationCorrectionKey) != json)
                throw new IOException("The Task correction changed during recovery.");
            root.Metadata[TaskValidationCorrectionKey] = appliedJson;
            service.ReplaceNodeSnapshotWithoutUndo(root, false, true, true);
        }
    }
}
