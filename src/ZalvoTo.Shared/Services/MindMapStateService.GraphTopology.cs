/*
 * Turns a planned business-automation graph into canvas nodes, keeps only planned edges whose pins
 * exist and have compatible types, and checks the resulting flow topology. It also finds the entry
 * nodes of a flow graph and resolves canvas frame placement for workspace templates. Node creation
 * produces a plan-index-to-node map. Edge validation reads the pin metadata stored on those nodes,
 * so nodes must be built before edges are validated. Only edges marked as flow are passed to the
 * topology rules. Space resolution reads live nodes through GetNodeLocked and the instance's
 * _pendingBusinessAreas map.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Returns surviving edges in plan order. An edge is dropped if an endpoint index has no node,
    /// if both ends are the same node, if no usable pin exists, if the pin types are incompatible,
    /// or if it repeats an earlier connection.
    /// </summary>
    private static IReadOnlyList<ValidatedBusinessAutomationGraphEdge> BuildValidatedBusinessAutomationGraphEdges(
        IReadOnlyList<BusinessAutomationGraphEdgePlan> edgePlans,
        IReadOnlyDictionary<int, NodeModel> nodeByIndex)
    {
        var edges = new List<ValidatedBusinessAutomationGraphEdge>();
        // Pin ids are compared case-insensitively here, matching the pin lookup below, so "Out"
        // and "out" count as one connection.
        var occupied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null plan list is treated as empty and yields no edges.
        foreach (var edge in edgePlans ?? [])
        {
            // The self-loop test compares node Ids rather than indices, so two indices mapped to
            // the same node are also rejected.
            if (!nodeByIndex.TryGetValue(edge.FromIndex, out var from) ||
                !nodeByIndex.TryGetValue(edge.ToIndex, out var to) ||
                from.Id == to.Id)
            {
                continue;
            }
            var fromPins = BusinessAutomationNodeCatalog.DeserializePins(TryGetNodeMetadata(from, "AutomationOutputPins"));
            var toPins = BusinessAutomationNodeCatalog.DeserializePins(TryGetNodeMetadata(to, "AutomationInputPins"));
            var requestedSourcePinId = NormalizeAutomationPinId(edge.FromPin);
            var requestedTargetPinId = NormalizeAutomationPinId(edge.ToPin);
            // An unknown or missing requested pin falls back to the node's first declared pin. For
            // example, FromPin "result" on a node whose only output is "out" connects through
            // "out", provided the types are compatible.
            var source = fromPins.FirstOrDefault(pin => string.Equals(pin.Id, requestedSourcePinId, StringComparison.OrdinalIgnoreCase))
                         ?? fromPins.FirstOrDefault();
            var target = toPins.FirstOrDefault(pin => string.Equals(pin.Id, requestedTargetPinId, StringComparison.OrdinalIgnoreCase))
                         ?? toPins.FirstOrDefault();
            // A node that declares no pins in the needed direction can never take part in an edge.
            if (source is null || target is null || !BusinessAutomationPinTypesCompatible(source.Type, target.Type))
            {
                continue;
            }
            // The key uses the resolved pin ids, so two planned edges that fall back to the same
            // pins collapse into one, for example "0:out>2:input".
            var key = $"{edge.FromIndex}:{source.Id}>{edge.ToIndex}:{target.Id}";
            if (!occupied.Add(key))
            {
                continue;
            }
            // Edges into context or worker pins are kept but marked non-flow, and the topology
            // checks in this file only consider flow edges.
            var isFlow = !IsBusinessAutomationContextPin(target) &&
                         !IsBusinessAutomationWorkerPin(target);
            edges.Add(new ValidatedBusinessAutomationGraphEdge(
                edge.FromIndex,
                edge.ToIndex,
                from,
                to,
                source,
                target,
                BuildBusinessAutomationEdgeContract(source, target),
                isFlow));
        }
        return edges;
    }

    /// <summary>
    /// Runs Tarjan's strongly connected components over flow edges restricted to nodeIndices, then
    /// returns the smallest index of every component that receives no flow from another component,
    /// in ascending order. Example: nodes {1,2,3} with edges 1→2, 2→1 and 2→3 give components [3]
    /// and [1,2]. [3] has incoming flow, so the result is [1].
    /// </summary>
    private static IReadOnlyList<int> FindBusinessAutomationSourceComponentEntryIndices(
        IEnumerable<int> nodeIndices,
        IReadOnlyList<ValidatedBusinessAutomationGraphEdge> flowEdges)
    {
        // Deduplicating and sorting makes traversal order, and therefore component numbering,
        // deterministic.
        var indices = nodeIndices.Distinct().OrderBy(index => index).ToArray();
        if (indices.Length == 0) return [];
        var indexSet = indices.ToHashSet();
        // SortedSet collapses parallel edges and visits successors in ascending order.
        var adjacency = indices.ToDictionary(index => index, _ => new SortedSet<int>());
        foreach (var edge in flowEdges)
        {
            // Edges with either end outside the subset are ignored.
            if (indexSet.Contains(edge.FromIndex) && indexSet.Contains(edge.ToIndex))
            {
                adjacency[edge.FromIndex].Add(edge.ToIndex);
            }
        }

        var nextOrder = 0;
        var orderByNode = new Dictionary<int, int>();
        var lowLinkByNode = new Dictionary<int, int>();
        var stack = new Stack<int>();
        var onStack = new HashSet<int>();
        var components = new List<int[]>();

        // Visit is recursive, so stack depth can grow to the length of the longest flow chain in
        // the subset.
        void Visit(int index)
        {
            var order = nextOrder++;
            orderByNode[index] = order;
            lowLinkByNode[index] = order;
            stack.Push(index);
            onStack.Add(index);

            foreach (var next in adjacency[index])
            {
                if (!orderByNode.ContainsKey(next))
                {
                    Visit(next);
                    // A child that is fully explored can pull this node's low link down to an
                    // ancestor still on the stack.
                    lowLinkByNode[index] = Math.Min(lowLinkByNode[index], lowLinkByNode[next]);
                }
                else if (onStack.Contains(next))
                {
                    // A back edge to a node still on the stack means both share a cycle, so the
                    // target's visit order bounds the low link.
                    lowLinkByNode[index] = Math.Min(lowLinkByNode[index], orderByNode[next]);
                }
            }

            // Only a component's root, whose low link equals its own order, pops the component;
            // other nodes leave their entries on the stack for the root.
            if (lowLinkByNode[index] != order) return;
            var component = new List<int>();
            while (stack.Count > 0)
            {
                var next = stack.Pop();
                onStack.Remove(next);
                component.Add(next);
                if (next == index) break;
            }
            // Sorting puts the component's smallest index first, and that index is what the method
            // returns as the entry.
            components.Add(component.OrderBy(value => value).ToArray());
        }

        foreach (var index in indices)
        {
            if (!orderByNode.ContainsKey(index)) Visit(index);
        }

        // Maps every subset node to its component position; nodes outside the subset are absent,
        // so edges touching them fail the lookups below.
        var componentByNode = components
            .SelectMany((component, componentIndex) => component.Select(nodeIndex => (nodeIndex, componentIndex)))
            .ToDictionary(entry => entry.nodeIndex, entry => entry.componentIndex);
        var componentsWithIncomingFlow = new HashSet<int>();
        foreach (var edge in flowEdges)
        {
            if (componentByNode.TryGetValue(edge.FromIndex, out var from) &&
                componentByNode.TryGetValue(edge.ToIndex, out var to) &&
                from != to)
            {
                componentsWithIncomingFlow.Add(to);
            }
        }

        // If every component has incoming flow from another component (impossible without a cycle
        // between them), the result would be empty; with no nodes the method returns early with an
        // empty array.
        return components
            .Select((component, componentIndex) => (component, componentIndex))
            .Where(entry => !componentsWithIncomingFlow.Contains(entry.componentIndex))
            .Select(entry => entry.component[0])
            .OrderBy(index => index)
            .ToArray();
    }

    /// <summary>
    /// Builds one node per planned node, in plan order, on a single row at startY. X advances by
    /// each node's catalog width. Returns the nodes and a map from plan index to node.
    /// </summary>
    private (List<NodeModel> Nodes, Dictionary<int, NodeModel> NodeByIndex) CreateBusinessAutomationGraphPlanNodes(
        BusinessAutomationGraphPlan graphPlan,
        string objective,
        string visibleObjective,
        double startX,
        double startY,
        DateTime now,
        Guid? parentTaskNodeId)
    {
        var nodes = new List<NodeModel>();
        var nodeByIndex = new Dictionary<int, NodeModel>();
        var nextX = NumberOrZero(startX);
        var y = NumberOrZero(startY);

        for (int index = 0; index < graphPlan.Nodes.Count; index++)
        {
            var planned = graphPlan.Nodes[index];
            var intent = BuildBusinessAutomationIntent(planned.Kind, null);
            // Kinds without an explicit surface are built from the "ai-task" catalog entry.
            var executable = UsesExplicitBusinessAutomationSurface(intent.ExecutionKind)
                ? BusinessAutomationNodeCatalog.Resolve(intent.ExecutionKind)
                : BusinessAutomationNodeCatalog.Resolve("ai-task");
            var fallbackTitle = BuildGeneratedAutomationTitle(intent.ExecutionKind, executable.Title, visibleObjective);
            // Planned text is sanitized against the objective. If sanitizing leaves it blank, the
            // generated fallback is used instead.
            var sanitizedPlannedTitle = SanitizeGeneratedBusinessAutomationVisibleText(
                string.IsNullOrWhiteSpace(planned.Title) ? fallbackTitle : planned.Title.Trim(),
                objective);
            var title = string.IsNullOrWhiteSpace(sanitizedPlannedTitle) ? fallbackTitle : sanitizedPlannedTitle;
            var fallbackInstruction = BuildGeneratedAutomationInstruction(visibleObjective, intent.ExecutionKind, title);
            var sanitizedPlannedInstruction = SanitizeGeneratedBusinessAutomationVisibleText(
                string.IsNullOrWhiteSpace(planned.Instruction) ? fallbackInstruction : planned.Instruction.Trim(),
                objective);
            var instruction = string.IsNullOrWhiteSpace(sanitizedPlannedInstruction)
                ? fallbackInstruction
                : sanitizedPlannedInstruction;
            var node = CreateBusinessAutomationNode(executable, title, instruction, nextX, y, now);
            node.Metadata["AutomationGeneratedGraphObjective"] = objective;
            node.Metadata["AutomationTemplateKey"] = planned.Kind;
            if (parentTaskNodeId is not null)
            {
                // Under a parent task, "output" nodes get the report role and every other kind
                // gets the job role.
                node.Metadata["AutomationNodeRole"] = string.Equals(intent.ExecutionKind, "output", StringComparison.OrdinalIgnoreCase)
                    ? "report"
                    : "job";
                node.Metadata["AutomationParentTaskNodeId"] = parentTaskNodeId.Value.ToString("D");
                // A child job starts without a response of its own.
                node.Response = string.Empty;
            }
            ApplyBusinessAutomationIntentMetadata(node, intent);
            if (planned.InformationRequest is not null)
            {
                // Only human-review nodes may carry an information request. Any other kind throws,
                // including during the throwaway build in the topology check below.
                if (planned.Kind != "human-review")
                {
                    throw new InvalidOperationException("Information requests cannot replace action or approval executors.");
                }
                node.Metadata["CanvasInformationNeedV1"] =
                    CanvasBusinessInformation.Encode(planned.InformationRequest);
            }
            if (planned.ExternalAction is not null)
            {
                // Metadata stores the values returned by the policy's Scope call rather than the
                // raw planned fields.
                var scope = TaskExternalActionPolicy.Scope(
                    planned.ExternalAction.Target,
                    planned.ExternalAction.Action,
                    planned.ExternalAction.Payload,
                    planned.ExternalAction.Amount,
                    planned.ExternalAction.Evidence);
                node.Metadata["AutomationExternalActionTarget"] = scope.Target;
                node.Metadata["AutomationExternalActionVerb"] = scope.Action;
                node.Metadata["AutomationExternalActionPayload"] = scope.Payload;
                node.Metadata["AutomationExternalActionAmount"] = scope.Amount;
                node.Metadata["AutomationExternalActionEvidence"] = scope.Evidence;
            }
            if (planned.ExternalObservation is not null)
            {
                var scope = TaskExternalObservationPolicy.Scope(
                    planned.ExternalObservation.Url,
                    planned.ExternalObservation.TitleContains,
                    planned.ExternalObservation.DescriptionContains);
                node.Metadata["AutomationExternalObserveUrl"] = scope.Url;
                node.Metadata["AutomationExternalObserveTitleContains"] = scope.TitleContains;
                node.Metadata["AutomationExternalObserveDescriptionContains"] = scope.DescriptionContains;
                if (parentTaskNodeId is not null)
                {
                    // The scope hash is computed only when a parent task exists, because it
                    // depends on the parent id and this node's id.
                    node.Metadata["AutomationExternalObserveScopeHash"] =
                        TaskExternalObservationPolicy.ScopeHash(parentTaskNodeId.Value, node.Id, scope);
                }
            }
            // For nodes built from the "ai-task" fallback, the pin with id "input" is retyped to
            // TaskResult. Edge validation reads this metadata, so upstream task results can
            // connect to it.
            if (!UsesExplicitBusinessAutomationSurface(intent.ExecutionKind))
            {
                node.Metadata["AutomationInputPins"] = BusinessAutomationNodeCatalog.SerializePins(
                    executable.Inputs.Select(pin => pin.Id == "input" ? pin with { Type = "TaskResult" } : pin).ToArray());
            }

            nodes.Add(node);
            nodeByIndex[index] = node;
            nextX += GetGeneratedBusinessAutomationGraphNodeAdvanceX(executable);
        }

        return (nodes, nodeByIndex);
    }

    /// <summary>
    /// Builds throwaway nodes with empty text, origin coordinates, the Unix epoch and no parent,
    /// only to obtain pin metadata. It then checks the topology of the validated flow edges.
    /// Invalid plans can throw here rather than return false.
    /// </summary>
    private bool IsBusinessAutomationGraphPlanValidatedPinTopologyAcceptable(BusinessAutomationGraphPlan plan)
    {
        var nodeByIndex = CreateBusinessAutomationGraphPlanNodes(
            plan,
            string.Empty,
            string.Empty,
            0d,
            0d,
            DateTime.UnixEpoch,
            parentTaskNodeId: null).NodeByIndex;
        var validatedFlowEdges = BuildValidatedBusinessAutomationGraphEdges(plan.Edges, nodeByIndex)
            .Where(edge => edge.IsFlow)
            .ToArray();
        return IsBusinessAutomationValidatedFlowTopologyAcceptable(plan, validatedFlowEdges);
    }

    /// <summary>
    /// Rebuilds edge plans from the resolved pin ids, so the general topology check sees the
    /// connections that actually survived validation.
    /// </summary>
    private static bool IsBusinessAutomationValidatedFlowTopologyAcceptable(
        BusinessAutomationGraphPlan plan,
        IReadOnlyList<ValidatedBusinessAutomationGraphEdge> validatedFlowEdges) =>
        IsBusinessAutomationGraphPlanTopologyAcceptable(
            plan.Nodes,
            validatedFlowEdges
                .Select(edge => new BusinessAutomationGraphEdgePlan(
                    edge.FromIndex,
                    edge.SourcePin.Id,
                    edge.ToIndex,
                    edge.TargetPin.Id))
                .ToArray());

    /// <summary>
    /// Accepts a graph only if it has 3 to 24 nodes and at most 96 edges, contains no cycle, and
    /// has exactly one "output" node with no outgoing edges that every node can reach.
    /// </summary>
    private static bool IsBusinessAutomationGraphPlanTopologyAcceptable(
        IReadOnlyList<BusinessAutomationGraphNodePlan> nodes,
        IReadOnlyList<BusinessAutomationGraphEdgePlan> edges)
    {
        if (nodes.Count < 3 || nodes.Count > 24 || edges.Count > 96) return false;
        // Out-of-range indices and self loops are discarded. Edges between the same pair of nodes
        // collapse regardless of pins, so incoming counts reflect distinct predecessors.
        var uniqueEdges = edges
            .Where(edge => edge.FromIndex >= 0 &&
                           edge.ToIndex >= 0 &&
                           edge.FromIndex < nodes.Count &&
                           edge.ToIndex < nodes.Count &&
                           edge.FromIndex != edge.ToIndex)
            .GroupBy(edge => (edge.FromIndex, edge.ToIndex))
            .Select(group => group.First())
            .ToArray();

        var outgoing = Enumerable.Range(0, nodes.Count).ToDictionary(index => index, _ => new List<int>());
        var incomingCount = Enumerable.Range(0, nodes.Count).ToDictionary(index => index, _ => 0);
        foreach (var edge in uniqueEdges)
        {
            outgoing[edge.FromIndex].Add(edge.ToIndex);
            incomingCount[edge.ToIndex]++;
        }

        // Kahn's algorithm: start from nodes with no predecessors and release each successor once
        // all its predecessors have been dequeued.
        var queue = new Queue<int>(Enumerable.Range(0, nodes.Count).Where(index => incomingCount[index] == 0).OrderBy(index => index));
        var visited = 0;
        while (queue.Count > 0)
        {
            var index = queue.Dequeue();
            visited++;
            foreach (var next in outgoing[index].OrderBy(value => value))
            {
                incomingCount[next]--;
                if (incomingCount[next] == 0) queue.Enqueue(next);
            }
        }
        // Nodes on a cycle, or reachable only from one, never reach zero incoming edges, so the
        // visit count falls short.
        if (visited != nodes.Count) return false;

        // Model Output remains the single, unique result owner.
        var outputIndices = nodes
            .Select((node, index) => (node, index))
            .Where(entry => string.Equals(entry.node.Kind, "output", StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.index)
            .ToHashSet();
        if (outputIndices.Count != 1) return false;
        var outputIndex = outputIndices.Single();
        // The output must be a sink; any edge leaving it rejects the plan.
        if (outgoing[outputIndex].Count != 0) return false;

        // Evidence sources may branch, compare and converge. Every node must,
        // however, have a result path to the one final Output.
        var incomingByNode = Enumerable.Range(0, nodes.Count)
            .ToDictionary(index => index, _ => new List<int>());
        foreach (var edge in uniqueEdges) incomingByNode[edge.ToIndex].Add(edge.FromIndex);
        // A backward breadth-first search from the output collects every node that has a path to
        // it.
        var reachesOutput = new HashSet<int>(outputIndices);
        var reverseQueue = new Queue<int>(outputIndices.OrderBy(index => index));
        while (reverseQueue.Count > 0)
        {
            var index = reverseQueue.Dequeue();
            foreach (var predecessor in incomingByNode[index].OrderBy(value => value))
            {
                if (reachesOutput.Add(predecessor)) reverseQueue.Enqueue(predecessor);
            }
        }
        // Example: with edges 0→2 and 1→2, and node 2 the output, all three nodes are reached. A
        // fourth node with no edges would make the count 3 of 4 and reject the plan.
        return reachesOutput.Count == nodes.Count;
    }

    /// <summary>
    /// Team-style templates and non-business templates go to their own layout services. Business
    /// templates get per-area placement in which only frames belonging to the given space may move.
    /// </summary>
    private IReadOnlyDictionary<Guid, CanvasSpaceFrame> ResolveCanvasWorkspaceSpace(
        string template,
        string space,
        IReadOnlyList<CanvasSpaceFrame> existing,
        IReadOnlyList<CanvasSpaceFrame> requested)
    {
        if (CanvasWorkflowStyles.IsTeamStyle(template))
            return CanvasBusinessWorkflowLayout.MakeRoom(existing, requested);
        if (!BusinessSpatialCatalog.IsBusiness(template))
            return CanvasExpansionLayoutService.Expand(existing, requested);
        // Each existing frame whose node lies in this space is labelled "space:areaId", using the
        // area the catalog classifies the node into.
        var area = new Dictionary<Guid, string>();
        foreach (var frame in existing)
        {
            var node = GetNodeLocked(frame.Id);
            if (node.Metadata.GetValueOrDefault("CanvasBusinessSpaceV1") == space)
                area[frame.Id] = space + ":" + BusinessSpatialCatalog.Classify(template, LayoutItem(node)).Id;
        }
        // Requested frames take their area from the pending map, overwriting any label assigned
        // from existing frames.
        foreach (var frame in requested)
            if (_pendingBusinessAreas.TryGetValue(frame.Id, out var pending))
                area[frame.Id] = space + ":" + pending;
        // Existing frames without an area label are forced immovable, so placement in this space
        // never shifts other spaces' frames.
        var resolved = BusinessSpatialExpansion.Resolve(
            [.. existing.Select(f => f with { Movable = f.Movable && area.ContainsKey(f.Id) })],
            requested,
            area);
        // The resolved frames are checked against the existing ones before the result is returned.
        BusinessSpatialPlacementCheck.RequireNoChangedOverlap(existing, resolved);
        return resolved;
    }
}
