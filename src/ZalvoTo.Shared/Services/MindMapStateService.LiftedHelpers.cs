/*
 * Provides helpers for the mind-map service's background work. They write a size-bounded,
 * hash-named copy of a launch site's index page into per-round repair history, and they guard
 * board, chat and media work by turning cancellation or lost ownership into
 * OperationCanceledException. They find strongly connected components and upstream reachability
 * over automation edges, and they run independent Tasks, apply their outcomes and validate their
 * schedule claims. They also generate batch images. Mutations work on fresh node clones written
 * back through ReplaceNodeSnapshotWithoutUndo, so results for nodes that were deleted or
 * superseded are dropped.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Checks that the run is still current before scanning. Single throws unless the scan
        /// yields exactly one index.html. The 1,000,000-byte limit is checked against the reported
        /// size before any bytes are verified. The path combines the round id (32 hex digits, "N"
        /// format) with the first 12 hash characters, so identical content in one round maps to one
        /// file name.
        /// </summary>
        async Task<string> PublishSitePreviewSnapshotForRepairAsync(MindMapStateService evidence, NodeModel node, Guid root, string folder,
            Action<CancellationToken> ensureCurrent, TaskRepairAttempt round, CancellationToken cancellation)
        {
            ensureCurrent(cancellation);
            List<TaskProducedFile> files = await evidence.ScanLaunchSiteAsync(root, node.Id, folder, cancellation);
            TaskProducedFile index = files.Single(f => f.Path == TaskProducedFiles.SiteFolder(root) + "/index.html");
            if (index.Bytes > 1_000_000) throw new IOException("The page is too large for bounded repair history.");
            byte[] bytes = await evidence.VerifyTaskFileAsync(index, folder, cancellation);
            string dir = TaskProducedFiles.RootFolder(root);
            string path = $"{dir}/repairs/{round.Id:N}/{index.Sha256[..12]}.html";
            await evidence.WriteNewTaskBytesAsync(root, folder, path, bytes, cancellation);
            return path;
        }
        /// <summary>
        /// Both predicates require membership in ids and AI enabled; the PDF variant also requires
        /// the content type to be exactly "pdf".
        /// </summary>
        static bool IsAiPdfNode(HashSet<Guid> ids, NodeModel n) => ids.Contains(n.Id) && n.IsAiEnabled && n.ContentType == "pdf";
        static bool IsAiNode(HashSet<Guid> ids, NodeModel n) => ids.Contains(n.Id) && n.IsAiEnabled;
        /// <summary>
        /// Token cancellation is checked first; losing ownership also surfaces as
        /// OperationCanceledException, so callers handle both the same way.
        /// </summary>
        void EnsureChatReplyOwned(ChatReplyOwner owner)
        {
            owner.Cancellation.Token.ThrowIfCancellationRequested();
            if (!OwnsChatReply(owner)) throw new OperationCanceledException(owner.Cancellation.Token);
        }
        static bool IsSameNode(NodeModel original, NodeModel n) => n.Id == original.Id;
        static bool HasNodeId(NodeModel n, Guid rootId) => n.Id == rootId;
        static bool IsFileNamed(BridgeFileInfo f, string path) => f.Name == Path.GetFileName(path);
        /// <summary>
        /// Single throws when the key is absent or duplicated, so the key must be unique among the
        /// batch items.
        /// </summary>
        static bool IsBatchItemReady(CanvasImageBatch state, string key) => state.Items.Single(i => i.Key == key).Status == "ready";
        static bool IsAttemptImage(NodeModel n, CanvasImageBatchItem item) => n.Id == item.AttemptId && n.ContentType == "image";
        /// <summary>
        /// Tarjan's strongly connected components search over integer node indexes. The caller must
        /// fill adjacency for every index reachable from a visited node, or the lookup throws.
        /// SortedSet keeps the visit order, and so the output, deterministic. A component is added
        /// only after every component it can reach.
        /// </summary>
        sealed class StrongComponentSearch
        {
            public Dictionary<int, int> orderByNode = new();
            public int nextOrder;
            public Dictionary<int, int> lowLinkByNode = new();
            public Stack<int> stack = new();
            public HashSet<int> onStack = new();
            public Dictionary<int, SortedSet<int>> adjacency = new();
            public List<int[]> components = new();
            public HashSet<int> componentsWithIncomingFlow = new();
            internal void Visit(int nodeIndex)
            {
                orderByNode[nodeIndex] = nextOrder;
                lowLinkByNode[nodeIndex] = nextOrder;
                nextOrder++;
                stack.Push(nodeIndex);
                onStack.Add(nodeIndex);
                foreach (int next in adjacency[nodeIndex])
                {
                    // Recursion depth grows with path length. A child's low link propagates up so
                    // that a cycle closes at its earliest node.
                    if (!orderByNode.ContainsKey(next)) { Visit(next); lowLinkByNode[nodeIndex] = Math.Min(lowLinkByNode[nodeIndex], lowLinkByNode[next]); }
                    else if (onStack.Contains(next)) lowLinkByNode[nodeIndex] = Math.Min(lowLinkByNode[nodeIndex], orderByNode[next]);
                }
                // Only a component root pops. For edges 0→1 and 1→0: node 1 gets low 0 and returns
                // without popping, then node 0 pops 1 and 0, giving [0,1].
                if (lowLinkByNode[nodeIndex] != orderByNode[nodeIndex]) return;
                var component = new List<int>();
                int member;
                do { member = stack.Pop(); onStack.Remove(member); component.Add(member); } while (member != nodeIndex);
                components.Add(component.OrderBy(index => index).ToArray());
            }
            /// <summary>
            /// Item2 is a component index. A component counts as an entry when no flow is recorded
            /// into it.
            /// </summary>
            internal bool IsEntryComponent((int[], int) entry) => !componentsWithIncomingFlow.Contains(entry.Item2);
        }
        /// <summary>
        /// Walks edges backwards from target breadth-first. Ids are matched as lowercase hyphenated
        /// "D" strings, and unparsable sources are skipped. Because target starts in seen,
        /// FlowsTo(x, x) is false even on a cycle.
        /// </summary>
        static bool FlowsTo(List<BusinessAutomationEdge> edges, Guid source, Guid target)
        {
            var seen = new HashSet<Guid> { target };
            var queue = new Queue<Guid>();
            queue.Enqueue(target);
            while (queue.TryDequeue(out Guid id))
            {
                foreach (BusinessAutomationEdge edge in edges.Where(e => e.TargetNodeId == id.ToString("D")))
                {
                    if (Guid.TryParse(edge.SourceNodeId, out Guid upstream) && seen.Add(upstream))
                    {
                        if (upstream == source) return true;
                        queue.Enqueue(upstream);
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Only the first output is considered, and an empty outputs array throws. A writer is
        /// unchecked when no check lies on a writer→check→output path.
        /// </summary>
        static bool IsUncheckedWriter(List<BusinessAutomationEdge> edges, NodeModel[] checks, NodeModel[] outputs, NodeModel w)
            => !checks.Any(c => FlowsTo(edges, w.Id, c.Id) && FlowsTo(edges, c.Id, outputs[0].Id));
        static bool LacksCheckedWriter(List<BusinessAutomationEdge> edges, NodeModel[] checks, NodeModel[] outputs, NodeModel[] writers, NodeModel i)
            => !writers.Any(w => FlowsTo(edges, i.Id, w.Id) && checks.Any(c => FlowsTo(edges, w.Id, c.Id) && FlowsTo(edges, c.Id, outputs[0].Id)));
        /// <summary>
        /// Only trailing separators are trimmed from the active root, so expected must already be
        /// trimmed. A null workspace compares as null and throws.
        /// </summary>
        async Task EnsureTaskFolderAsync(string expected, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            var current = await _bridgeService.GetWorkspaceAsync(cancellation);
            if (current?.RootPath.TrimEnd('/', '\\') != expected) throw new IOException("The original project folder is no longer active. Independent work was not moved to another project.");
        }
        Task RunIndependentTaskAsync(IndependentTaskSession session, Guid rootId, string? goal, Guid[]? ids,
            IndependentProductionScope? production)
        {
            // The outer token is None, and the owned run supplies ct to the inner call. The
            // production flag is derived from whether a production scope was given.
            return session.Runtime.RunOwnedCanvasTaskAsync(rootId, CancellationToken.None, ct =>
                session.Runtime.ConfigureAndRunCanvasTaskAsync(
                    rootId, goal, ids, ct, false,
                    production != null,
                    false,
                    new TaskRequestLimits(12, PrototypeAutoRepairMinutes), null), null, true);
        }
        void ApplyIndependentTaskOutcome(Guid id, IndependentTaskSession session, string response,
            CanvasTaskPanelSnapshot snapshot)
        {
            NodeModel? fresh = GetNodeClone(id);
            // A missing node yields null and also returns. An outcome from a different execution
            // id is discarded instead of overwriting newer state.
            if (fresh?.Metadata.GetValueOrDefault("IndependentTaskExecutionV1") != session.Record.ExecutionId.ToString("D")) return;
            fresh.Response = response;
            fresh.Metadata["AutomationRunState"] = snapshot.Status;
            fresh.Metadata["AutomationLastRunStatus"] = snapshot.Status;
            fresh.Metadata["AutomationLastRunStatusLabel"] = (session.Record.Production == null ? "Independent text · " : "Independent production · ") + snapshot.Status;
            fresh.Metadata["AutomationLastOutput"] = snapshot.Result;
            // Run state and last-run status both take the snapshot status. The label prefix
            // distinguishes text runs from production runs.
            ReplaceNodeSnapshotWithoutUndo(fresh, true, true, true);
        }
        /// <summary>
        /// Returns a user-facing refusal message, or null when the claim is valid.
        /// </summary>
        string? CheckIndependentScheduleClaim(IndependentTaskSession session, MindMapStateService worker, IndependentTaskRecord record)
        {
            ScheduledTaskState? claim = session.Record.Schedule;
            // The claim must be in the "claimed" state with this worker's authorized claim id, and
            // the session must not be blocked.
            if (claim?.State != "claimed" || claim.ClaimId != worker._scheduleClaimAuthorized || session.ScheduleBlocked)
                return "This one-time schedule has not completed its durable start claim. Use its scheduling controls; no request was sent.";
            // The root's stored grant hash and the session's fingerprint must both still match. A
            // missing fingerprint fails.
            if (worker.GetNodeClone(record.RootId)?.Metadata.GetValueOrDefault("ScheduledIndependentTextV1") != ScheduledTaskPolicy.GrantHash(claim.Grant)
                || session.ScheduleFingerprint == null || ScheduledTaskPolicy.Fingerprint(session.Record) != session.ScheduleFingerprint)
                return "The scheduled Task no longer matches the reviewed goal, time or inputs.";
            return null;
        }
        static bool IsScheduledFor(ScheduledTaskIndexItem i, Guid rootId) => i.RootId == rootId;
        static bool IsSiteIndex(TaskProducedFile f, Guid rootId) => f.Path == TaskProducedFiles.SiteFolder(rootId) + "/index.html";
        /// <summary>
        /// A null target records a null node id.
        /// </summary>
        void RecordTargetRequest(BoardMutationOwner owner, NodeModel? target, Guid id) => RecordManagedRequest(owner, target?.Id, id);
        void EnsureBoardMutationOwner(BoardMutationOwner owner, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!IsBoardMutationOwnerCurrent(owner)) throw new OperationCanceledException("The original canvas is no longer active.", ct);
        }
        /// <summary>
        /// Does nothing when the target is null or the node no longer exists; otherwise clears the
        /// pending flag on a fresh copy.
        /// </summary>
        void ClearAiRequestPending(NodeModel? target)
        {
            if (target == null) return;
            NodeModel? fresh = GetNodeClone(target.Id);
            if (fresh == null) return;
            fresh.Metadata["CalsaVexRequestPending"] = "false";
            ReplaceNodeSnapshotWithoutUndo(fresh, true, false, true);
        }
        void AddMediaRequestNode(NodeModel target)
        {
            // The node is added as one undoable step before listeners are told of a content
            // change.
            AddNodesSyncWithUndo([target], "Create AI media request");
            NotifyStateChanged(true, null, DirtyChangeKind.Content);
        }
        /// <summary>
        /// A deleted target node makes the request stale, just like cancellation or a replaced
        /// canvas.
        /// </summary>
        bool IsMediaRequestCurrent(BoardMutationOwner owner, NodeModel target, CancellationToken ct)
            => !ct.IsCancellationRequested && IsBoardMutationOwnerCurrent(owner) && GetNodeClone(target.Id) != null;
        void EnsureMediaRequestCurrent(BoardMutationOwner owner, NodeModel target, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!IsMediaRequestCurrent(owner, target, ct)) throw new OperationCanceledException("The original canvas is no longer active.", ct);
        }
        void RecordMediaRequest(BoardMutationOwner owner, NodeModel target, Guid id) => RecordManagedRequest(owner, target.Id, id);
        async Task<CodexImageGenerationResult> GenerateBatchImageAsync(Guid rootId, CanvasImageBatch state, string prompt, string size,
            IReadOnlyList<CodexImageReference> references, CancellationToken ct)
        {
            // Mode is "edit" when references exist, otherwise "generate". The dispatch callback
            // re-reads the root clone on each call, so it may receive null after deletion.
            return await CodexSdkImageRunner.RunAsync(prompt, _bridgeService, null, state.Model, size, state.Quality, ct, references,
                references.Count > 0 ? "edit" : "generate",
                (q, t) => DispatchTaskCodexImageAsync(GetNodeClone(rootId), q, t), null);
        }
        static bool HasSpecKey(MixedImageItem i, string key) => i.Spec.Key == key;
    }
}
