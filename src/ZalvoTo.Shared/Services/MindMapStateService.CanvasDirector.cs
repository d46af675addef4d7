/*
 * Supports the Canvas Director and the canvas permissions around it. It reads a root task node's
 * context from cloned board state and fingerprints nodes and the board with SHA-256 revisions. It
 * places generated nodes around existing nodes, which act as obstacles, and stamps run and layout
 * metadata on generated nodes and, through an undoable command, on the root. Permission for AI to
 * edit user records is tied to the captured board mutation owner plus a generation counter that
 * invalidates revisions started earlier. It also builds a read-only growth snapshot for
 * presentation under both ownership and state locks.
 */
using System.Text.Json;
using Markdig;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using System.IO.Compression;
using System.Xml.Linq;
using UglyToad.PdfPig.Content;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services.UndoRedo;
using ZalvoTo.Shared.Services.UndoRedo.Commands;
using ZalvoTo.Shared.Services.Layout;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Returns a closure over the board mutation owner captured now, so a caller can ask later,
        /// for example after an await, whether that same board still owns mutations.
        /// </summary>
        public Func<bool> CaptureCanvasCreationViewGuard()
        {
            var scope = CaptureBoardMutationOwner();
            return () => IsBoardMutationOwnerCurrent(scope);
        }

        public async Task<CanvasCreationResult> CreateCanvasAsync(
            ProjectStorageMode? targetMode,
            Func<bool> requestCurrent)
        {
            // Null is rejected before any work starts, so the guard is mandatory rather than
            // optional.
            ArgumentNullException.ThrowIfNull(requestCurrent);
            // Creation, its save and the tab installation are owned by the validated board command,
            // which checks the request again after every awaited step.
            return await CreateAndOpenNewBoardAsync(requestCurrent, targetMode);
        }

        /// <summary>
        /// Turns the internal read into plain strings and arrays. Ids use "D" format, prompt and
        /// response are trimmed with null becoming empty, and an empty board id becomes an empty
        /// string. Worker targets put their Details in the excerpt slot and are never marked
        /// truncated. Returns null whenever the internal read does.
        /// </summary>
        public CanvasDirectorContextSnapshot? ReadCanvasDirectorContext(Guid sourceNodeId)
        {
            var read = TryReadCanvasDirectorContext(sourceNodeId);
            if (read == null) return null;
            return new CanvasDirectorContextSnapshot(
                read.OwnerToken.BoardId == Guid.Empty ? string.Empty : read.OwnerToken.BoardId.ToString("D"),
                read.SourceNode.Id.ToString("D"),
                read.SourceNode.Prompt?.Trim() ?? string.Empty,
                read.SourceNode.Response?.Trim() ?? string.Empty,
                read.ContextSources
                    .Select(source => new CanvasDirectorContextNode(source.NodeId, source.Title, source.ContentType, source.Excerpt, source.Truncated))
                    .ToArray(),
                read.WorkerTargets
                    .Select(target => new CanvasDirectorContextNode(target.NodeId, target.Title, target.ContentType, target.Details, false))
                    .ToArray(),
                read.OwnerToken.BaseRevision);
        }

        private CanvasDirectorReadResult? TryReadCanvasDirectorContext(Guid sourceNodeId)
        {
            if (sourceNodeId == Guid.Empty) return null;

            NodeModel? sourceNode;
            List<BusinessAutomationEdge> automationEdges;
            Dictionary<Guid, NodeModel> allNodesById;
            // Every value taken from shared state is cloned inside the lock, so the context
            // building below runs outside the lock on private copies that later board edits cannot
            // change.
            lock (_lock)
            {
                sourceNode = GetNodeLocked(sourceNodeId)?.Clone();
                // Only a business automation root AI task node can be a source; a missing node or
                // any other kind yields null.
                if (sourceNode == null || !IsBusinessAutomationRootAiTaskNode(sourceNode)) return null;
                allNodesById = _allNodes.Select(existing => existing.Clone()).ToDictionary(existing => existing.Id);
                // An edge is kept only when both endpoint strings parse as GUIDs and both nodes
                // exist in the cloned map, so the builders below never meet a dangling id.
                automationEdges = GetBusinessAutomationEdgesLocked().Where(edge =>
                    Guid.TryParse(edge.SourceNodeId, out var source) && allNodesById.ContainsKey(source)
                    && Guid.TryParse(edge.TargetNodeId, out var target) && allNodesById.ContainsKey(target)).ToList();
            }
            // Context edges and worker binding edges are filtered from the same edge list and
            // passed to separate builders.
            var contextSources = BuildBusinessAutomationContextSources(
                sourceNode,
                automationEdges.Where(IsBusinessAutomationContextEdge).ToList(),
                allNodesById,
                new Dictionary<Guid, string>());
            var workerTargets = BuildBusinessAutomationWorkerTargets(
                sourceNode,
                automationEdges.Where(IsBusinessAutomationWorkerBindingEdge).ToList(),
                allNodesById);
            var graphObjective = BuildBusinessAutomationGraphObjectiveFromSourceNode(sourceNode, contextSources, workerTargets);
            // A blank objective leaves nothing to direct, so the read fails with null before an
            // owner token is created.
            if (string.IsNullOrWhiteSpace(graphObjective)) return null;
            var ownerToken = CreateCanvasDirectorOwnerToken(sourceNode, contextSources, workerTargets, allNodesById);
            return new CanvasDirectorReadResult(sourceNode, contextSources, workerTargets, graphObjective, ownerToken);
        }

        /// <summary>
        /// Fingerprints one node by joining id, content type, prompt, response, coordinates, size,
        /// UTC update time and filtered metadata with '|'. It then hashes the text with SHA-256
        /// into 64 lowercase hex characters, so a change to any of these fields changes the
        /// revision.
        /// </summary>
        private static string BuildCanvasDirectorNodeRevision(NodeModel node)
        {
            var builder = new StringBuilder();
            // Round-trip "R" formatting with the invariant culture keeps doubles exact and
            // culture-independent, so 1.5 is always written "1.5" and never "1,5".
            builder.Append(node.Id.ToString("D")).Append('|').Append(node.ContentType).Append('|')
                .Append(node.Prompt).Append('|').Append(node.Response).Append('|')
                .Append(node.PositionX.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(node.PositionY.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(node.PositionZ.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                .Append(node.Width).Append('|').Append(node.Height).Append('|')
                .Append(node.UpdatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
            // Presentation metadata and the two task bookkeeping keys are excluded, so changes to
            // them leave the revision unchanged. Remaining keys are sorted case-insensitively so
            // dictionary order cannot alter the hash, and null metadata contributes nothing.
            foreach (var entry in (node.Metadata ?? new Dictionary<string, string>())
                .Where(entry => !ProductionSpacePolicy.IsPresentationMetadata(entry.Key)
                    && entry.Key != "TaskRequestUsageV1"
                    && entry.Key != "TaskPlanningCorrectionV1")
                .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
                builder.Append('|').Append(entry.Key).Append('=').Append(entry.Value);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
        }

        /// <summary>
        /// Combines the board id with per-node revisions sorted by node Guid, so the same set of
        /// nodes and revisions gives the same hash whatever order the dictionary enumerates in.
        /// </summary>
        private static string BuildCanvasDirectorBaseRevision(Guid boardId, IReadOnlyDictionary<Guid, string> nodeRevisions)
        {
            var builder = new StringBuilder(boardId.ToString("D"));
            foreach (var entry in nodeRevisions.OrderBy(entry => entry.Key))
                builder.Append('|').Append(entry.Key.ToString("D")).Append(':').Append(entry.Value);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
        }

        /// <summary>
        /// Generated nodes become layout items indexed by their list position, and existing board
        /// nodes become obstacles. When a layout is applied, the computed positions are written
        /// back onto the passed node objects in place.
        /// </summary>
        private CompactOrganicLayoutResult ApplyGeneratedGraphCompactLayout(
            IReadOnlyList<NodeModel> nodes,
            IReadOnlyList<CompactOrganicLayoutEdge> layoutEdges,
            IReadOnlyList<int> entryNodeIndices,
            IReadOnlySet<Guid>? replacedNodeIds,
            double anchorX,
            double anchorY,
            uint seed)
        {
            // Treat generated rectangles as content bounds, not visual nodes.
            var layoutItems = nodes.Select((node, index) => new CompactOrganicLayoutItem(
                index,
                Math.Max(1.0, node.Width),
                Math.Max(1.0, node.Height))).ToArray();

            CompactOrganicLayoutObstacle[] obstacles;
            lock (_lock)
            {
                // Nodes being replaced are left out of the obstacles so the new layout may reuse
                // their space; a null set keeps every existing node as an obstacle.
                obstacles = _allNodes
                    .Where(node => replacedNodeIds == null || !replacedNodeIds.Contains(node.Id))
                    .Select(node => new CompactOrganicLayoutObstacle(
                        NumberOrZero(node.PositionX),
                        NumberOrZero(node.PositionY),
                        Math.Max(1.0, node.Width),
                        Math.Max(1.0, node.Height)))
                    .ToArray();
            }

            var service = new EdgarTaskGraphLayoutService();
            // The Edgar service is tried first. Only when it returns null does the compact organic
            // service run, with padding 32 and grid 28, which match the defaults written into the
            // layout hint.
            var result = service.Generate(layoutItems, layoutEdges, obstacles, anchorX, anchorY, seed, entryNodeIndices)
                ?? new CompactOrganicLayoutService().Generate(layoutItems, layoutEdges, obstacles, anchorX, anchorY, seed, 32.0, 28.0, entryNodeIndices);
            // When no layout was applied, nodes keep their current positions and the result is
            // still returned for its mode and fallback reason.
            if (!result.Applied) return result;

            for (var index = 0; index < nodes.Count; index++)
            {
                // Any index missing from Positions leaves that node where it was.
                if (result.Positions.TryGetValue(index, out var position))
                {
                    nodes[index].PositionX = position.X;
                    nodes[index].PositionY = position.Y;
                }
            }
            return result;
        }

        /// <summary>
        /// Derives a repeatable seed from the revision. If the trimmed text starts with eight hex
        /// digits, those are parsed directly, so "1a2b3c4d…" gives 0x1A2B3C4D. Otherwise the first
        /// four bytes of the SHA-256 of the trimmed text are read as a uint, and null is treated as
        /// empty text.
        /// </summary>
        private static uint BuildCanvasDirectorLayoutSeed(string? baseRevision)
        {
            var value = (baseRevision ?? string.Empty).Trim();
            if (value.Length >= 8 && uint.TryParse(value[..8], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var prefix))
                return prefix;
            return BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(value)), 0);
        }

        /// <summary>
        /// Serialises the relative layout hint. Without a layout result, the fields fall back to
        /// flow mode, compact-organic-v3, a seed derived from the base revision, padding 32, grid
        /// 28, zero columns and edges, and an empty fallback reason.
        /// </summary>
        private static string BuildCanvasDirectorLayoutHintJson(
            CanvasDirectorOwnerToken ownerToken,
            CompactOrganicLayoutResult? layout,
            string lane,
            int order,
            int totalCount)
            => JsonSerializer.Serialize(new
            {
                runId = ownerToken.RunId,
                lane,
                order,
                totalCount,
                rootTaskNodeId = ownerToken.SourceNodeId.ToString("D"),
                direction = "right",
                relativeLayoutMode = layout?.Mode ?? "flow",
                relativeLayoutVersion = layout?.Version ?? "compact-organic-v3",
                relativeLayoutSeed = layout?.Seed ?? BuildCanvasDirectorLayoutSeed(ownerToken.BaseRevision),
                relativePadding = layout?.Padding ?? 32.0,
                relativeGridSize = layout?.GridSize ?? 28.0,
                relativeColumns = layout?.Columns ?? 0,
                structuralEdgeCount = layout?.StructuralEdgeCount ?? 0,
                fallbackReason = layout?.FallbackReason ?? string.Empty
            });

        private static void ApplyCanvasDirectorGeneratedNodeMetadata(
            NodeModel node,
            CanvasDirectorOwnerToken ownerToken,
            BusinessAutomationGraphPlan graphPlan,
            CompactOrganicLayoutResult? layout,
            int order,
            int totalCount)
        {
            node.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            node.Metadata["CanvasDirectorRunId"] = ownerToken.RunId;
            node.Metadata["CanvasDirectorOperationId"] = ownerToken.OperationId;
            node.Metadata["CanvasDirectorBaseRevision"] = ownerToken.BaseRevision;
            // The creator is "codex-sdk" when the plan carries Codex metadata and the fallback
            // label otherwise.
            node.Metadata["CanvasDirectorCreatedBy"] = graphPlan.CodexMetadata == null ? "vellelin-fallback" : "codex-sdk";
            node.Metadata["CanvasDirectorStatus"] = "todo";
            // The source id list puts the root source first, followed by the context and worker
            // node ids in token order.
            node.Metadata["CanvasDirectorSourceNodeIdsJson"] = JsonSerializer.Serialize(new[] { ownerToken.SourceNodeId }
                .Concat(ownerToken.ContextAndWorkerNodeIds)
                .Select(id => id.ToString("D")));
            node.Metadata["CanvasDirectorLayoutMode"] = layout?.Mode ?? "flow";
            node.Metadata["CanvasDirectorLayoutSeed"] = (layout?.Seed ?? BuildCanvasDirectorLayoutSeed(ownerToken.BaseRevision)).ToString(CultureInfo.InvariantCulture);
            node.Metadata["CanvasDirectorLayoutVersion"] = layout?.Version ?? "compact-organic-v3";
            node.Metadata["CanvasDirectorLayoutLocked"] = bool.FalseString.ToLowerInvariant();
            // The lane comes from AutomationInferredKind and defaults to "work" when that key is
            // absent.
            node.Metadata["CanvasDirectorLayoutHintJson"] = BuildCanvasDirectorLayoutHintJson(ownerToken, layout, TryGetNodeMetadata(node, "AutomationInferredKind") ?? "work", order, totalCount);
            node.Metadata["CanvasDirectorStartedAtUtc"] = ownerToken.StartedAtUtc.ToString("O", CultureInfo.InvariantCulture);
            node.Metadata["CanvasDirectorCompletedAtUtc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            ApplyBusinessAutomationCodexMetadata(node.Metadata, graphPlan.CodexMetadata);
        }

        /// <summary>
        /// Stamps the same fields on a clone of the root, but with status "planned", a locked
        /// layout, lane "root", order -1 and the plan's node count as total. The before and after
        /// pair goes through an UpdateNodeSnapshotCommand so the change can be undone; a missing
        /// root makes this a no-op.
        /// </summary>
        private void ApplyCanvasDirectorRootMetadataWithUndo(CanvasDirectorOwnerToken ownerToken, BusinessAutomationGraphPlan graphPlan, CompactOrganicLayoutResult? layout)
        {
            var before = GetNodeClone(ownerToken.SourceNodeId);
            if (before == null) return;
            var after = before.Clone();
            after.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            after.Metadata["CanvasDirectorRunId"] = ownerToken.RunId;
            after.Metadata["CanvasDirectorOperationId"] = ownerToken.OperationId;
            after.Metadata["CanvasDirectorBaseRevision"] = ownerToken.BaseRevision;
            after.Metadata["CanvasDirectorCreatedBy"] = graphPlan.CodexMetadata == null ? "vellelin-fallback" : "codex-sdk";
            after.Metadata["CanvasDirectorStatus"] = "planned";
            after.Metadata["CanvasDirectorSourceNodeIdsJson"] = JsonSerializer.Serialize(new[] { ownerToken.SourceNodeId }
                .Concat(ownerToken.ContextAndWorkerNodeIds)
                .Select(id => id.ToString("D")));
            after.Metadata["CanvasDirectorLayoutMode"] = layout?.Mode ?? "flow";
            after.Metadata["CanvasDirectorLayoutSeed"] = (layout?.Seed ?? BuildCanvasDirectorLayoutSeed(ownerToken.BaseRevision)).ToString(CultureInfo.InvariantCulture);
            after.Metadata["CanvasDirectorLayoutVersion"] = layout?.Version ?? "compact-organic-v3";
            after.Metadata["CanvasDirectorLayoutLocked"] = bool.TrueString.ToLowerInvariant();
            after.Metadata["CanvasDirectorLayoutHintJson"] = BuildCanvasDirectorLayoutHintJson(ownerToken, layout, "root", -1, graphPlan.Nodes.Count);
            after.Metadata["CanvasDirectorStartedAtUtc"] = ownerToken.StartedAtUtc.ToString("O", CultureInfo.InvariantCulture);
            after.Metadata["CanvasDirectorCompletedAtUtc"] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            ApplyBusinessAutomationCodexMetadata(after.Metadata, graphPlan.CodexMetadata);
            // Refreshing UpdatedAt also changes the root's node revision, because
            // BuildCanvasDirectorNodeRevision includes that timestamp.
            after.UpdatedAt = DateTime.UtcNow;
            _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, before, after, "Record Canvas Director plan"));
        }

        public event Action? CanvasEditPermissionChanged;

        public bool CanvasUserRecordEditingEnabled
        {
            get
            {
                lock (_lock)
                {
                    // True only when an owner was recorded and it still matches the current board
                    // mutation owner, so switching boards turns the permission off without an
                    // explicit reset.
                    return _canvasUserEditOwner is { } owner && IsBoardMutationOwnerCurrent(owner);
                }
            }
        }

        public void SetCanvasUserRecordEditing(bool enabled)
        {
            var scope = CaptureBoardMutationOwner();
            // Enabling requires a settled board that is still current; disabling is always
            // accepted.
            if (enabled && (!scope.IsSettled || !IsBoardMutationOwnerCurrent(scope)))
                throw new InvalidOperationException("Open a settled Canvas before allowing AI to edit your records.");
            lock (_lock)
            {
                _canvasUserEditOwner = enabled ? scope : null;
                // The generation increases on every call, even when the setting does not change,
                // so RequireCanvasRevisionPermission rejects any revision prepared under an older
                // generation.
                _canvasUserEditGeneration++;
            }
            // The event is raised after the lock is released.
            CanvasEditPermissionChanged?.Invoke();
        }

        public bool CanAiModifyCanvasNode(Guid nodeId)
        {
            // A business record stays off-limits even when user record editing is enabled;
            // otherwise AI-authored nodes are editable always and user nodes only while the
            // permission holds.
            var node = GetNodeClone(nodeId);
            return node != null
                // Evidence supports review but is never machine-mutable.
                && !node.Metadata.ContainsKey("KnowledgeEvidenceV1")
                && !CanvasBusinessInformation.IsRecord(node)
                && !node.IsLoading && !IsBusinessAutomationRootAiTaskNode(node)
                && !IsCanvasTaskPanelOnlyNode(node)
                && (CanvasWorkspaceRevisionPolicy.IsAiAuthored(node) || CanvasUserRecordEditingEnabled);
        }

        /// <summary>
        /// Moving skips the evidence and record checks that editing applies but additionally
        /// refuses nodes whose layout is locked.
        /// </summary>
        private bool CanAiMoveCanvasNode(NodeModel node)
            => !node.IsLoading && !IsBusinessAutomationRootAiTaskNode(node)
                && !IsCanvasTaskPanelOnlyNode(node)
                && !CanvasLayoutTemplates.IsLayoutLocked(node)
                && (CanvasWorkspaceRevisionPolicy.IsAiAuthored(node) || CanvasUserRecordEditingEnabled);

        /// <summary>
        /// The caller passes the generation it read when its revision began; any change since then
        /// throws before anything is written.
        /// </summary>
        private void RequireCanvasRevisionPermission(long generation)
        {
            lock (_lock)
            {
                if (generation != _canvasUserEditGeneration)
                    throw new InvalidOperationException("The user-record editing setting changed. Review the revision again; no source was overwritten.");
            }
        }

        public CanvasGrowthSnapshot ReadCanvasGrowthPresentation()
        {
            var scope = CaptureBoardMutationOwner();

            // The board ownership lock is taken before the state lock, in that order.
            lock (_boardOwnershipLock)
            {
                lock (_lock)
                {
                    // A board that is unsettled or no longer current yields a snapshot with no
                    // nodes, carrying only the board id and epoch.
                    if (!scope.IsSettled || !IsBoardMutationOwnerCurrent(scope))
                        return new CanvasGrowthSnapshot(scope.BoardId?.ToString("D") ?? "", scope.Epoch, false, true, Array.Empty<CanvasGrowthNode>());
                    // Panel-only nodes are skipped, and at most 4096 nodes are included, taken in
                    // board order.
                    var nodes = _allNodes.Where(n => !IsCanvasTaskPanelOnlyNode(n)).Take(4096).Select(n =>
                    {
                        var template = CanvasLayoutTemplates.ReadPlacement(n);
                        // A node counts as AI when it is AI-authored, is a root task, or carries
                        // an image generation provider key.
                        var isAi = CanvasWorkspaceRevisionPolicy.IsAiAuthored(n) | IsBusinessAutomationRootAiTaskNode(n)
                            || n.Metadata.ContainsKey("ImageGenerationProvider");
                        // Template placement wins for area and space, then metadata is used. A
                        // root task without a space uses its own id as its workflow.
                        var area = template?.Area ?? n.Metadata.GetValueOrDefault("CanvasBusinessAreaV1") ?? "";
                        var workflow = template?.Space;
                        if (string.IsNullOrEmpty(workflow))
                            workflow = n.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1");
                        if (string.IsNullOrEmpty(workflow))
                            workflow = IsBusinessAutomationRootAiTaskNode(n) ? n.Id.ToString("D") : "";
                        var status = n.Metadata.GetValueOrDefault(MediaGenerationStatusMetadataKey);
                        // Root tasks take their state from the outcome policy. Other nodes report
                        // failed or completed media status first, then running while loading, and
                        // otherwise idle.
                        var state = IsBusinessAutomationRootAiTaskNode(n)
                            ? CanvasTaskOutcomePolicy.State(n)
                            : status == MediaGenerationStatusFailed ? MediaGenerationStatusFailed
                            : status == MediaGenerationStatusCompleted ? MediaGenerationStatusCompleted
                            : n.IsLoading ? "running" : "idle";
                        // A running or planning root whose task is not busy in
                        // memory is reported as paused.
                        if (IsBusinessAutomationRootAiTaskNode(n)
                            && (state == "running" || state == "planning")
                            && !IsCanvasTaskBusy(n.Id))
                            state = "paused";
                        // Sizes are clamped to at least 1. The last flag is true only when a
                        // template placement exists and the layout is not locked.
                        return new CanvasGrowthNode(n.Id, n.PositionX, n.PositionY,
                            Math.Max(1, n.Width), Math.Max(1, n.Height), workflow ?? "", area, state, isAi,
                            template != null && !CanvasLayoutTemplates.IsLayoutLocked(n));
                    }).ToArray();
                    // The final flag is true while a drag, a resize or an undo/redo replay sync is
                    // in progress.
                    return new CanvasGrowthSnapshot(scope.BoardId?.ToString("D") ?? "", scope.Epoch, true,
                        IsDragging || _resizeBeforeState.HasValue || _undoRedo.LastReplaySyncScope != null, nodes);
                }
            }
        }

        public event Action? CanvasInformationOpened;
        public CanvasInformationSelection? InformationSelection { get; private set; }
        /// <summary>
        /// A missing node yields false; review items are nodes carrying CanvasInformationNeedV1.
        /// </summary>
        public bool IsCanvasInformationReview(Guid id) => GetNodeClone(id)?.Metadata.ContainsKey("CanvasInformationNeedV1") ?? false;
        public bool IsCanvasInformationNode(Guid id) => CanvasBusinessInformation.IsRecord(GetNodeClone(id));
    }
}
