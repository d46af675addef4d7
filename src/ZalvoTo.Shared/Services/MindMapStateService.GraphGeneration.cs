/*
 * Builds business-automation node graphs from a text objective and commits them to the board.
 * Planning comes either from a planner or from a deterministic fallback plan. The nodes are then
 * created, their edges are checked against real pins, and the flow topology is tested, with one
 * retry using the fallback plan. After layout, each edge is written into its source node's
 * metadata, and the whole batch is added through the undo/redo stack. Board or director ownership
 * is rechecked after every await, so a plan that finishes after a board switch or a newer run is
 * dropped. Related helpers remove a previously generated child flow together with any edges that
 * point into it. Mind-canvas agent planning sorts an objective into coding, research, ops or a
 * general plan and stores the result on the agent node; one variant wraps that planning and a plan
 * note in a single undo group.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services.Layout;
using ZalvoTo.Shared.Services.UndoRedo;
using ZalvoTo.Shared.Services.UndoRedo.Commands;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Every skip or stale path returns an empty list and leaves the board untouched. A scoped
        /// Task (planning capabilities or a creative task) throws InvalidOperationException instead
        /// of quietly receiving the generic fallback plan.
        /// </summary>
        private async Task<IReadOnlyList<NodeModel>> GenerateBusinessAutomationGraphCoreAsync(
            string objective,
            double startX,
            double startY,
            CancellationToken ct,
            Guid? parentTaskNodeId,
            Guid? selectNodeId,
            CanvasDirectorOwnerToken? directorOwner,
            bool forceFallbackPlan = false)
        {
            // A null objective becomes empty and surrounding whitespace is trimmed, so a
            // whitespace-only objective stops here before any planning call.
            objective = (objective ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(objective))
            {
                await LogToConsole("[BusinessAutomation] Graph generation skipped: objective is empty.");
                return Array.Empty<NodeModel>();
            }

            // The owner is captured before the first await, so the later staleness checks compare
            // against the board that was current when the call began.
            var requestedBoardOwner = CaptureBoardMutationOwner();
            var scopedCapabilities = CurrentTaskPlanningCapabilities();
            // A forced fallback is refused for scoped Tasks because it would replace their checked
            // plan with generic steps.
            if (forceFallbackPlan && (scopedCapabilities is not null || HasCurrentCreativeTask()))
            {
                throw new InvalidOperationException(
                    "The scoped Task needs a checked plan. No generic fallback or extra tools were substituted.");
            }

            BusinessAutomationGraphPlan graphPlan = forceFallbackPlan
                ? BuildFallbackBusinessAutomationGraphPlan(objective)
                : await BuildBusinessAutomationGraphPlanAsync(objective, ct);
            // Cancellation is checked right after the planner await, before any node objects are
            // created.
            ct.ThrowIfCancellationRequested();
            // Director runs are judged by their own owner token and all other runs by the captured
            // board owner; exactly one of these two checks applies to a call.
            if (directorOwner is not null && !IsCanvasDirectorOwnerCurrent(directorOwner))
            {
                await LogToConsole(
                    $"[CanvasDirector] Ignored stale plan. board={directorOwner.BoardId:D}, source={directorOwner.SourceNodeId:D}, run={directorOwner.RunId}.");
                return Array.Empty<NodeModel>();
            }
            if (directorOwner is null && !IsBoardMutationOwnerCurrent(requestedBoardOwner))
            {
                await LogToConsole(
                    $"[BusinessAutomation] Ignored stale graph plan after board switch. requested={requestedBoardOwner.BoardId?.ToString("D") ?? "none"}, requestedTarget={requestedBoardOwner.LoadTargetId?.ToString("D") ?? "none"}, current={CurrentBoardId?.ToString("D") ?? "none"}, currentTarget={CurrentBoardLoadTargetId?.ToString("D") ?? "none"}.");
                return Array.Empty<NodeModel>();
            }

            // The visible objective and the timestamp are computed once, so a fallback rebuild
            // produces nodes with the same text and time.
            var visibleObjective = ResolveBusinessAutomationVisibleObjective(objective);
            var now = DateTime.UtcNow;
            (var nodes, var nodeByIndex) = CreateBusinessAutomationGraphPlanNodes(
                graphPlan,
                objective,
                visibleObjective,
                startX,
                startY,
                now,
                parentTaskNodeId);
            // Edges are resolved against the created nodes by plan index. Only flow edges decide
            // whether the topology is acceptable, but all validated edges, non-flow ones included,
            // are written to metadata later.
            var validatedEdges = BuildValidatedBusinessAutomationGraphEdges(graphPlan.Edges, nodeByIndex);
            var validatedFlowEdges = validatedEdges.Where(edge => edge.IsFlow).ToArray();
            // The log message below describes the expected shape: one complete DAG of 3 to 24
            // nodes that ends in a single final delivery node.
            if (!IsBusinessAutomationValidatedFlowTopologyAcceptable(graphPlan, validatedFlowEdges))
            {
                // Scoped Tasks fail loudly here rather than falling back, which matches the
                // forced-fallback guard above.
                if (scopedCapabilities is not null || HasCurrentCreativeTask())
                {
                    throw new InvalidOperationException(
                        "The checked Task plan no longer matches its executable pins. No fallback or child execution was substituted.");
                }

                await LogToConsole(
                    "[BusinessAutomation] Discarded generated flow plan after resolving its real pins; the executable edges did not form one complete 3-24 node DAG ending in one final delivery node.");
                // The fallback replaces the plan, nodes, index map and edges together, so nothing
                // from the rejected plan survives. Only one retry is made.
                graphPlan = BuildFallbackBusinessAutomationGraphPlan(objective);
                (nodes, nodeByIndex) = CreateBusinessAutomationGraphPlanNodes(
                    graphPlan,
                    objective,
                    visibleObjective,
                    startX,
                    startY,
                    now,
                    parentTaskNodeId);
                validatedEdges = BuildValidatedBusinessAutomationGraphEdges(graphPlan.Edges, nodeByIndex);
                validatedFlowEdges = validatedEdges.Where(edge => edge.IsFlow).ToArray();
                // If even the deterministic fallback fails the topology test, generation ends with
                // no board change.
                if (!IsBusinessAutomationValidatedFlowTopologyAcceptable(graphPlan, validatedFlowEdges))
                {
                    await LogToConsole(
                        "[BusinessAutomation] Graph generation stopped because the deterministic fallback failed its executable topology invariant.");
                    return Array.Empty<NodeModel>();
                }
            }
            // Entry indices are computed from flow edges only and serve as the starting points for
            // the compact layout.
            var entryNodeIndices = FindBusinessAutomationSourceComponentEntryIndices(nodeByIndex.Keys, validatedFlowEdges);
            // The layout seed comes from the director's base revision for director runs and from
            // the objective text otherwise. Only flow edges shape the layout.
            var generatedLayout = ApplyGeneratedGraphCompactLayout(
                nodes,
                validatedFlowEdges.Select(edge => new CompactOrganicLayoutEdge(edge.FromIndex, edge.ToIndex)).ToArray(),
                entryNodeIndices,
                directorOwner?.GeneratedChildNodeIds,
                NumberOrZero(startX),
                NumberOrZero(startY),
                directorOwner is not null
                    ? BuildCanvasDirectorLayoutSeed(directorOwner.BaseRevision)
                    : BuildCanvasDirectorLayoutSeed(objective));
            await LogToConsole(
                $"[{(directorOwner is not null ? "CanvasDirector" : "BusinessAutomation")}] Work-island layout: version={generatedLayout.Version}, mode={generatedLayout.Mode}, nodes={nodes.Count}, flowEdges={validatedFlowEdges.Length}, columns={generatedLayout.Columns}, fallback={FirstNonEmpty(generatedLayout.FallbackReason, "none")}, seed={generatedLayout.Seed}.");
            // Director-specific metadata receives each node's index and the total node count, and
            // is applied only when a director owner exists.
            if (directorOwner is not null)
            {
                for (var index = 0; index < nodes.Count; index++)
                {
                    ApplyCanvasDirectorGeneratedNodeMetadata(
                        nodes[index],
                        directorOwner,
                        graphPlan,
                        generatedLayout,
                        index,
                        nodes.Count);
                }
            }

            // Each validated edge is appended to any edges already serialized on its source node,
            // given a fresh id in GUID "N" format, stamped with the shared timestamp, and written
            // back. This happens before the batch command, so the nodes carry their edges when
            // they are added.
            foreach (var edge in validatedEdges)
            {
                var serializedEdges = BusinessAutomationNodeCatalog.DeserializeEdges(
                    TryGetNodeMetadata(edge.Source, "AutomationOutgoingEdges"));
                var outgoingEdges = serializedEdges.ToList();
                outgoingEdges.Add(new BusinessAutomationEdge(
                    Guid.NewGuid().ToString("N"),
                    edge.Source.Id.ToString("D"),
                    edge.SourcePin.Id,
                    edge.Target.Id.ToString("D"),
                    edge.TargetPin.Id,
                    edge.SourcePin.Type,
                    edge.Contract,
                    now));
                edge.Source.Metadata["AutomationOutgoingEdges"] = BusinessAutomationNodeCatalog.SerializeEdges(outgoingEdges);
            }
            // Layout and logging awaited after the first ownership check, so ownership is checked
            // again immediately before the board is mutated.
            if (directorOwner is not null && !IsCanvasDirectorOwnerCurrent(directorOwner))
            {
                await LogToConsole(
                    $"[CanvasDirector] Ignored stale layout before board mutation. board={directorOwner.BoardId:D}, source={directorOwner.SourceNodeId:D}, run={directorOwner.RunId}.");
                return Array.Empty<NodeModel>();
            }
            if (directorOwner is null && !IsBoardMutationOwnerCurrent(requestedBoardOwner))
            {
                await LogToConsole(
                    $"[BusinessAutomation] Ignored stale graph layout before board mutation. requested={requestedBoardOwner.BoardId?.ToString("D") ?? "none"}, current={CurrentBoardId?.ToString("D") ?? "none"}.");
                return Array.Empty<NodeModel>();
            }

            // Only whether selectNodeId is set matters here; the same flag drives both the
            // attach-to-parent and select arguments of the batch command.
            var attachToParentAndSelect = selectNodeId is not null;
            // Director runs mutate under the director's own board owner, and other runs under the
            // owner captured at the start.
            var mutationOwner = directorOwner?.BoardOwner ?? requestedBoardOwner;
            // The gate returns false when the owner is no longer current; in that case the batch
            // command never runs and no nodes are added.
            if (!TryExecuteBoardOwnerMutation(mutationOwner, () =>
                _undoRedo.ExecuteCommand(new CreateNodesBatchCommand(
                    this,
                    nodes,
                    directorOwner is not null
                        ? "AI Director 그래프 생성"
                        : "업무 자동화 그래프 생성",
                    parentTaskNodeId,
                    attachToParentAndSelect,
                    attachToParentAndSelect))))
            {
                await LogToConsole(
                    $"[BusinessAutomation] Ignored stale graph at board mutation gate. requested={mutationOwner.BoardId?.ToString("D") ?? "none"}, current={CurrentBoardId?.ToString("D") ?? "none"}.");
                return Array.Empty<NodeModel>();
            }
            await LogToConsole($"[BusinessAutomation] Generated graph for objective: {objective}");
            // The returned list holds the same node instances that were passed to the batch
            // command.
            return nodes;
        }

        /// <summary>
        /// Does nothing for an empty parent id or when no generated children exist. Child ids are
        /// snapshotted under the lock, and the removal work runs after the lock is released.
        /// </summary>
        private void ReplaceExistingGeneratedBusinessAutomationChildFlow(Guid parentTaskNodeId)
        {
            if (parentTaskNodeId == Guid.Empty)
            {
                return;
            }

            List<Guid> generatedChildIds;
            lock (_lock)
            {
                generatedChildIds = _allNodes
                    .Where(node => IsBusinessAutomationGeneratedChildOf(node, parentTaskNodeId))
                    .Select(node => node.Id)
                    .ToList();
            }

            if (generatedChildIds.Count == 0)
            {
                return;
            }

            var nodeIds = generatedChildIds.ToHashSet();
            // Edges on surviving nodes that point into the doomed children are removed before the
            // nodes are deleted, so no node keeps serialized edges that reference deleted ids.
            RemoveBusinessAutomationEdgesTouchingNodes(nodeIds, "Replace generated automation flow");
            DeleteNodes(generatedChildIds);
            // The parent is added to the sync set; Distinct guards against the parent id already
            // being among the children.
            OnNodeStatesSyncRequested?.Invoke(generatedChildIds
                .Append(parentTaskNodeId)
                .Distinct()
                .ToArray());
        }

        /// <summary>
        /// Strips every serialized edge that touches any id in nodeIds from the other nodes, using
        /// one undoable snapshot command per changed node. For example, a node with 3 edges where 1
        /// touches the set ends up with 2, while a node where none touch is left alone.
        /// </summary>
        private void RemoveBusinessAutomationEdgesTouchingNodes(IReadOnlySet<Guid> nodeIds, string description)
        {
            if (nodeIds.Count == 0)
            {
                return;
            }

            var updates = new List<(NodeModel Before, NodeModel After)>();
            lock (_lock)
            {
                foreach (var node in _allNodes)
                {
                    // Nodes inside the set are skipped because they are the ones being removed, so
                    // their own edges do not need rewriting.
                    if (nodeIds.Contains(node.Id))
                    {
                        continue;
                    }

                    var rawEdges = TryGetNodeMetadata(node, "AutomationOutgoingEdges");
                    if (string.IsNullOrWhiteSpace(rawEdges))
                    {
                        continue;
                    }

                    var edges = BusinessAutomationNodeCatalog.DeserializeEdges(rawEdges).ToList();
                    var retained = edges
                        .Where(edge => !BusinessAutomationEdgeTouchesAnyNode(edge, nodeIds))
                        .ToList();
                    // An unchanged count means no edge touched the set, so no snapshot or command
                    // is produced for this node.
                    if (retained.Count == edges.Count)
                    {
                        continue;
                    }

                    // Two clones are taken: the before clone for undo and the after clone for the
                    // change. The live node is not edited inside the lock; the change reaches it
                    // only through the command.
                    var before = node.Clone();
                    var after = node.Clone();
                    // A clone may have no metadata dictionary, so one is created before the edge
                    // list is written.
                    after.Metadata ??= new Dictionary<string, string>();
                    after.Metadata["AutomationOutgoingEdges"] = BusinessAutomationNodeCatalog.SerializeEdges(retained);
                    after.UpdatedAt = DateTime.UtcNow;
                    updates.Add((before, after));
                }
            }

            if (updates.Count == 0)
            {
                return;
            }

            // Commands run after the lock is released, one per changed node, each carrying the
            // shared description.
            foreach ((NodeModel before, NodeModel after) in updates)
            {
                _undoRedo.ExecuteCommand(new UpdateNodeSnapshotCommand(this, before, after, description));
            }

            OnNodeStatesSyncRequested?.Invoke(updates
                .Select(update => update.After.Id)
                .Distinct()
                .ToArray());
        }

        /// <summary>
        /// Forwards to the positioned overload, passing the last loaded cursor coordinates as the
        /// start position.
        /// </summary>
        public Task<IReadOnlyList<NodeModel>> GenerateBusinessAutomationGraphFromNodeAsync(
            Guid sourceNodeId,
            CancellationToken ct = default)
            => GenerateBusinessAutomationGraphFromNodeAsync(
                sourceNodeId,
                LastLoadedCursorX,
                LastLoadedCursorY,
                ct);

        /// <summary>
        /// Requires a readable canvas-director context for the source node, which the log below
        /// describes as a root AI Task with usable content. The source id is passed as both the
        /// parent and the select target, so the new nodes attach to it and are selected.
        /// </summary>
        public async Task<IReadOnlyList<NodeModel>> GenerateBusinessAutomationGraphFromNodeAsync(
            Guid sourceNodeId,
            double startX,
            double startY,
            CancellationToken ct = default)
        {
            if (sourceNodeId == Guid.Empty)
            {
                await LogToConsole("[BusinessAutomation] Graph generation skipped: selected node is invalid.");
                return Array.Empty<NodeModel>();
            }

            var contextResult = TryReadCanvasDirectorContext(sourceNodeId);
            if (contextResult is null)
            {
                await LogToConsole(
                    $"[CanvasDirector] Planning skipped: select a root AI Task with usable content ({sourceNodeId}).");
                return Array.Empty<NodeModel>();
            }

            var sourceClone = contextResult.SourceNode;
            // The graph is anchored to the right of the source node. For example, PositionX 100
            // and Width 240 give 340 plus the gap. A width of 0 or less counts as 1.
            var anchorX = NumberOrZero(sourceClone.PositionX) + Math.Max(1, sourceClone.Width) + GeneratedBusinessAutomationGraphGapX;
            var anchorY = NumberOrZero(sourceClone.PositionY);
            return await GenerateBusinessAutomationGraphCoreAsync(
                contextResult.Objective,
                anchorX,
                anchorY,
                ct,
                sourceNodeId,
                sourceNodeId,
                contextResult.OwnerToken);
        }

        /// <summary>
        /// Retries with the deterministic fallback plan at the same anchor as the planner path. An
        /// empty id returns silently, and the core still throws if the source is a scoped Task.
        /// </summary>
        private async Task<IReadOnlyList<NodeModel>> GenerateDeterministicBusinessAutomationGraphFromNodeAsync(
            Guid sourceNodeId,
            CancellationToken ct = default)
        {
            if (sourceNodeId == Guid.Empty)
            {
                return Array.Empty<NodeModel>();
            }
            var contextResult = TryReadCanvasDirectorContext(sourceNodeId);
            if (contextResult is null)
            {
                await LogToConsole(
                    $"[CanvasTask] Deterministic graph retry skipped because the root AI Task is no longer current ({sourceNodeId:D}).");
                return Array.Empty<NodeModel>();
            }
            var sourceClone = contextResult.SourceNode;
            var anchorX = NumberOrZero(sourceClone.PositionX)
                + Math.Max(1, sourceClone.Width)
                + GeneratedBusinessAutomationGraphGapX;
            var anchorY = NumberOrZero(sourceClone.PositionY);
            return await GenerateBusinessAutomationGraphCoreAsync(
                contextResult.Objective,
                anchorX,
                anchorY,
                ct,
                sourceNodeId,
                sourceNodeId,
                contextResult.OwnerToken,
                forceFallbackPlan: true);
        }

        /// <summary>
        /// Plans from the node's Response text and returns whatever the metadata update returns.
        /// Classification is checked in order: coding mode, then research, then ops, then a general
        /// plan. Only the coding branch adds skills.
        /// </summary>
        public async Task<bool> PlanMindCanvasAgentNodeAsync(Guid nodeId, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var node = GetMindCanvasAgentNodeClone(nodeId);
            if (node is null)
            {
                await LogToConsole($"[MindCanvasAgent] Plan skipped: node not found ({nodeId}).");
                return false;
            }

            var objective = (node.Response ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(objective))
            {
                await LogToConsole($"[MindCanvasAgent] Plan skipped: objective is empty for node {nodeId}.");
                return false;
            }

            // Operator constraints stored on the node are passed to the step builder alongside the
            // objective.
            var operatorFeedback = (TryGetNodeMetadata(node, "AgentCommandConstraints") ?? string.Empty).Trim();
            var existingMode = GetMindCanvasAgentMode(node);
            var existingRole = GetMindCanvasAgentRequestedRole(node);
            // Only Auto mode can become Coding, and only when the objective looks like code; an
            // explicitly chosen mode is kept. Research and ops are detected from the text alone
            // and never change the mode.
            var mode = existingMode == ZalvoTo.Shared.Services.AgentCommands.AgentCommandMode.Auto && LooksLikeCoding(objective)
                ? ZalvoTo.Shared.Services.AgentCommands.AgentCommandMode.Coding
                : existingMode;

            // The role is resolved after the mode upgrade, so it sees Coding when the upgrade
            // applied.
            var requestedRole = ZalvoTo.Shared.Services.AgentCommands.AgentCommandPlannerService.ResolveRequestedRole(objective, mode, existingRole);

            var plannedSkills = new List<string>();
            var plannedTools = new List<string>();
            var plannedConcepts = new List<string>();
            string summary;

            if (mode == ZalvoTo.Shared.Services.AgentCommands.AgentCommandMode.Coding)
            {
                plannedSkills.Add("code-note-plan");
                plannedSkills.Add("code-note-implement");
                plannedSkills.Add("code-note-sync");
                plannedTools.Add("Code.Actionbook");
                plannedTools.Add("Test.Runbook");
                plannedTools.Add("FinalAnswer");
                plannedConcepts.Add("design-before-diff");
                plannedConcepts.Add("note-first-implementation");
                summary = "AI가 요청 내용을 검토해 코딩 작업으로 분류하고, 구현과 검증 중심 실행 계획을 구성했습니다.";
            }
            else if (LooksLikeResearch(objective))
            {
                plannedTools.Add("Web.Search");
                plannedTools.Add("Web.FetchPage");
                plannedTools.Add("Browser.Actionbook");
                plannedTools.Add("FinalAnswer");
                plannedConcepts.Add("evidence-first");
                plannedConcepts.Add("fetch-before-browser");
                plannedConcepts.Add("source-backed-summary");
                plannedConcepts.Add("two-source-gate");
                summary = "AI가 요청 내용을 검토해 리서치 작업으로 분류하고, 최소 2개의 근거 확인 후 요약하는 계획을 구성했습니다.";
            }
            else if (LooksLikeOps(objective))
            {
                plannedTools.Add("ExecuteShell");
                plannedTools.Add("ReadFile");
                plannedTools.Add("FinalAnswer");
                plannedConcepts.Add("reproducible-ops");
                summary = "AI가 요청 내용을 검토해 운영 작업으로 분류하고, 실행 재현성과 점검 중심 계획을 구성했습니다.";
            }
            else
            {
                plannedTools.Add("FinalAnswer");
                plannedConcepts.Add("structured-execution");
                summary = $"AI가 요청 내용을 검토해 {requestedRole} 역할 중심의 실행 계획을 구성했습니다.";
            }

            var plannedSteps = BuildMindCanvasAgentPlanSteps(
                objective,
                operatorFeedback,
                mode,
                requestedRole,
                plannedSkills,
                plannedTools,
                plannedConcepts);
            // Linked mission, work items and the last execution time are read from the node inside
            // the update, so the values current at that point are kept rather than those from the
            // earlier clone.
            var updated = UpdateMindCanvasAgentNode(nodeId, after =>
            {
                ApplyMindCanvasAgentMetadata(
                    after,
                    mode,
                    ZalvoTo.Shared.Services.AgentCommands.AgentCommandStatus.Planned,
                    requestedRole,
                    summary,
                    plannedSteps,
                    plannedSkills,
                    plannedTools,
                    plannedConcepts,
                    GetMindCanvasAgentLinkedMissionId(after),
                    GetMindCanvasAgentLinkedWorkItemIds(after),
                    GetMindCanvasAgentLastExecutedAtUtc(after));

                var logs = GetMindCanvasAgentConsoleLogs(after).ToList();
                // The console line records the step count together with the summary.
                logs.Add(FormatMindCanvasAgentConsoleLine($"계획 완료 · step {plannedSteps.Count}개 · {summary}"));
                WriteMindCanvasAgentConsoleLogs(after, logs);
            }, "Plan mind-canvas agent");

            // The console log is written only when the update succeeded.
            if (updated)
            {
                await LogToConsole($"[MindCanvasAgent] Planned node {nodeId} as {requestedRole} ({mode}).");
            }

            return updated;
        }

        public bool SetAgentCommandRequestedRole(Guid nodeId, AgentRole requestedRole)
        {
            return UpdateAgentCommandNode(nodeId, node =>
            {
                var status = GetMindCanvasAgentStatus(node);
                // Role changes are ignored while the command is running or paused; otherwise the
                // summary and steps are cleared so the old plan does not outlive the new role.
                if (status == ZalvoTo.Shared.Services.AgentCommands.AgentCommandStatus.Running ||
                    status == ZalvoTo.Shared.Services.AgentCommands.AgentCommandStatus.Paused)
                {
                    return;
                }

                // A missing metadata dictionary is created with ordinal keys. The steps are reset
                // to an empty JSON array rather than removed.
                node.Metadata ??= new Dictionary<string, string>(StringComparer.Ordinal);
                node.Metadata["AgentCommandRequestedRole"] = requestedRole.ToString();
                node.Metadata["AgentCommandPlannerSummary"] = string.Empty;
                node.Metadata["AgentCommandPlanSteps"] = "[]";
            }, "Set agent command role");
        }

        /// <summary>
        /// Alias that routes mind-canvas callers to the shared agent-command role setter.
        /// </summary>
        public bool SetMindCanvasAgentRequestedRole(Guid nodeId, AgentRole requestedRole)
            => SetAgentCommandRequestedRole(nodeId, requestedRole);

        /// <summary>
        /// Planning and the plan note run inside one undo group, and the using declaration closes
        /// the group on every return path. Returns null if planning, the re-read or the note upsert
        /// fails.
        /// </summary>
        public async Task<MindCanvasAgentPlanMaterialization?> PlanMindCanvasAgentNodeWithPlanNoteAsync(
            Guid nodeId,
            CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            using var group = _undoRedo.BeginGroup("Plan mind-canvas agent");
            if (!await PlanMindCanvasAgentNodeAsync(nodeId, ct)) return null;
            var plannedNode = GetMindCanvasAgentNodeClone(nodeId);
            if (plannedNode is null) return null;

            var planNote = UpsertMindCanvasAgentPlanNote(nodeId, plannedNode);
            if (planNote is null) return null;
            // The agent is read again after the note upsert, so the returned clone reflects the
            // state after both steps.
            var latestAgent = GetMindCanvasAgentNodeClone(nodeId);
            return latestAgent is null ? null : new MindCanvasAgentPlanMaterialization(latestAgent, planNote);
        }
    }
}
