/*
 * Works out the directed structure of the diagram's connections, generates and scores candidate
 * frames for placing one item next to another, picks a target aspect ratio, and builds grid-packed
 * starting layouts. BuildDirectedTopology condenses cycles into strongly connected components and
 * ranks every node by its longest chain of component steps. BuildCompactRoomSeeds first asks
 * ResolveCompactRoomSeedOrder for an item order and IsSingleDirectedCycle whether the edges form
 * one ring. It then lays that order into rows and columns of several shapes, keeping each
 * arrangement without overlaps. Tie-breaking uses sorted indices and seeded Mix values, so equal
 * inputs produce equal orders.
 */
namespace ZalvoTo.Shared.Services.Layout;

/// <summary>
/// Deterministically rearranges diagram nodes so their current connection
/// links remain attached while empty area is minimized.
/// </summary>
public sealed partial class CompactOrganicLayoutService
{
    /// <summary>
    /// Tarjan's algorithm finds the strongly connected components; these are condensed into an
    /// acyclic graph, and each node gets the rank of its component. Every edge endpoint must be an
    /// item index, because the adjacency and component lookups index by it directly and throw
    /// otherwise.
    /// </summary>
    private static DirectedTopology BuildDirectedTopology(
        IReadOnlyList<CompactOrganicLayoutItem> items,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges)
    {
        var nodeIndices = items
            .Select(item => item.Index)
            .OrderBy(index => index)
            .ToArray();
        // Sorted neighbor sets and sorted start indices make the visit order, and so the component
        // numbering, depend only on the indices and not on edge order. Duplicate edges collapse
        // here.
        var adjacency = nodeIndices.ToDictionary(index => index, _ => new SortedSet<int>());
        foreach (var edge in validEdges)
        {
            adjacency[edge.FromIndex].Add(edge.ToIndex);
        }

        // State shared by the local search. nextOrder numbers nodes in discovery order,
        // orderByNode doubles as the visited set, and the stack holds nodes whose component is not
        // yet closed.
        var nextOrder = 0;
        var orderByNode = new Dictionary<int, int>();
        var lowLinkByNode = new Dictionary<int, int>();
        var stack = new Stack<int>();
        var onStack = new HashSet<int>();
        var components = new List<int[]>();

        // Recursive depth-first search, so its depth equals the longest path the search follows.
        void StronglyConnect(int node)
        {
            orderByNode[node] = nextOrder;
            lowLinkByNode[node] = nextOrder;
            nextOrder++;
            stack.Push(node);
            onStack.Add(node);

            foreach (var neighbor in adjacency[node])
            {
                if (!orderByNode.ContainsKey(neighbor))
                {
                    StronglyConnect(neighbor);
                    // A tree edge passes the child's low link up, so a back edge found deeper
                    // pulls the whole path into one component.
                    lowLinkByNode[node] = Math.Min(lowLinkByNode[node], lowLinkByNode[neighbor]);
                }
                else if (onStack.Contains(neighbor))
                {
                    // A neighbor still on the stack is an ancestor in the same component.
                    // Neighbors already popped belong to finished components and are ignored.
                    lowLinkByNode[node] = Math.Min(lowLinkByNode[node], orderByNode[neighbor]);
                }
            }

            // Only a component's root, whose low link still equals its own order, pops the
            // members; the others wait on the stack for it.
            if (lowLinkByNode[node] != orderByNode[node])
            {
                return;
            }

            var component = new List<int>();
            while (true)
            {
                var member = stack.Pop();
                onStack.Remove(member);
                component.Add(member);
                if (member == node)
                {
                    break;
                }
            }

            // Sorting puts the smallest node index first; component[0] is later the ready-set key
            // and the marker stored in multiNodeComponents.
            component.Sort();
            components.Add(component.ToArray());
        }

        // Every index starts its own search if unvisited, so nodes unreachable from smaller
        // indices still get a component.
        foreach (var index in nodeIndices)
        {
            if (!orderByNode.ContainsKey(index))
            {
                StronglyConnect(index);
            }
        }

        var componentByNode = components
            .SelectMany((component, componentIndex) => component.Select(nodeIndex => (nodeIndex, componentIndex)))
            .ToDictionary(entry => entry.nodeIndex, entry => entry.componentIndex);
        var componentAdjacency = components
            .Select((_, componentIndex) => componentIndex)
            .ToDictionary(componentIndex => componentIndex, _ => new SortedSet<int>());
        var componentIndegree = components
            .Select((_, componentIndex) => componentIndex)
            .ToDictionary(componentIndex => componentIndex, _ => 0);
        // Holds the original node pair of each edge that crosses components; edges inside one
        // component are left out.
        var componentEdges = new HashSet<(int FromIndex, int ToIndex)>();

        foreach (var edge in validEdges)
        {
            var fromComponent = componentByNode[edge.FromIndex];
            var toComponent = componentByNode[edge.ToIndex];
            if (fromComponent == toComponent)
            {
                continue;
            }

            componentEdges.Add((edge.FromIndex, edge.ToIndex));
            // Indegree counts distinct component pairs, so two node edges between the same
            // components add one, matching the single decrement each adjacency entry gets below.
            if (componentAdjacency[fromComponent].Add(toComponent))
            {
                componentIndegree[toComponent]++;
            }
        }

        var rankByComponent = components
            .Select((_, componentIndex) => componentIndex)
            .ToDictionary(componentIndex => componentIndex, _ => 0);
        // Orders ready components by smallest member node, ties by component index, so processing
        // is deterministic.
        var ready = new SortedSet<(int FirstNode, int ComponentIndex)>(
            Comparer<(int FirstNode, int ComponentIndex)>.Create((first, second) =>
            {
                var firstNodeOrder = first.FirstNode.CompareTo(second.FirstNode);
                return firstNodeOrder == 0
                    ? first.ComponentIndex.CompareTo(second.ComponentIndex)
                    : firstNodeOrder;
            }));
        foreach (var componentIndex in componentIndegree.Keys.Where(componentIndex => componentIndegree[componentIndex] == 0))
        {
            ready.Add((components[componentIndex][0], componentIndex));
        }

        // Kahn's topological pass; a component's rank is the maximum over its predecessors plus
        // one, i.e. its longest path. For A→B, B→C, A→C the ranks are 0, 1, 2: C takes 2 via B,
        // not 1 via A. Because the condensed graph has no cycles, every component is reached.
        while (ready.Count > 0)
        {
            var current = ready.Min;
            ready.Remove(current);
            foreach (var downstreamComponent in componentAdjacency[current.ComponentIndex])
            {
                rankByComponent[downstreamComponent] = Math.Max(
                    rankByComponent[downstreamComponent],
                    rankByComponent[current.ComponentIndex] + 1);
                componentIndegree[downstreamComponent]--;
                if (componentIndegree[downstreamComponent] == 0)
                {
                    ready.Add((components[downstreamComponent][0], downstreamComponent));
                }
            }
        }

        var rankByNode = nodeIndices.ToDictionary(
            nodeIndex => nodeIndex,
            nodeIndex => rankByComponent[componentByNode[nodeIndex]]);
        // Stores the smallest node index, not the component index, of each component with two or
        // more nodes.
        var multiNodeComponents = components
            .Select((component, componentIndex) => (Component: component, ComponentIndex: componentIndex))
            .Where(entry => entry.Component.Length > 1)
            .Select(entry => entry.Component[0])
            .ToHashSet();

        return new DirectedTopology(componentEdges, rankByNode, componentByNode, multiNodeComponents);
    }
    
    /// <summary>
    /// Enumerates directional attachments around an existing frame. The same
    /// cell alignments are reused across directions, so facing pairs remain
    /// grid-aligned without adding an exhaustive candidate search.
    /// </summary>
    private static IEnumerable<VirtualFrame> EnumerateAdjacentFrames(
        int itemIndex,
        double width,
        double height,
        double visibleWidth,
        double visibleHeight,
        double visibleInset,
        VirtualFrame adjacent,
        double gridSize,
        uint seed)
    {
        // Seven Y values for placements on the left or right face, each taken from the adjacent
        // frame's Y, CenterY or Bottom, offset by zero, half or all of the new frame's height.
        var verticalAlignments = new[]
        {
            adjacent.CenterY + (height / 2d),
            adjacent.Y + (height / 2d),
            adjacent.Bottom + (height / 2d),
            adjacent.Y,
            adjacent.Bottom + height,
            adjacent.Y + height,
            adjacent.Bottom
        };

        // Seven X values for placements on the two faces set by Y, taken from the adjacent frame's
        // X, CenterX or Right, offset by zero, half or all of the new width.
        var horizontalAlignments = new[]
        {
            adjacent.CenterX - (width / 2d),
            adjacent.X + (width / 2d),
            adjacent.X - (width / 2d),
            adjacent.X,
            adjacent.Right - width,
            adjacent.X - width,
            adjacent.Right
        };

        // Sorting by the Mix value for this item, direction and seed changes which face is tried
        // first between items and seeds.
        var directionOrder = new[] { 0, 1, 2, 3 }
            .OrderBy(direction => Mix(itemIndex, direction, seed))
            .ToArray();

        foreach (var direction in directionOrder)
        {
            // Direction 0 puts the new left edge at adjacent.Right and direction 1 puts the new
            // right edge at adjacent.X; directions 2 and 3 set Y to adjacent.Y + height or
            // adjacent.Bottom. Each direction yields seven snapped frames, 28 in all. Snapping can
            // make two equal and duplicates stay; being lazy, a caller that stops early skips the
            // rest.
            if (direction is 0 or 1)
            {
                var x = direction == 0 ? adjacent.Right : adjacent.X - width;
                foreach (var y in verticalAlignments)
                {
                    yield return new VirtualFrame(
                        itemIndex,
                        Snap(x, gridSize),
                        Snap(y, gridSize),
                        width,
                        height,
                        visibleWidth,
                        visibleHeight,
                        visibleInset,
                        visibleInset);
                }
            }
            else
            {
                var y = direction == 2 ? adjacent.Y + height : adjacent.Bottom;
                foreach (var x in horizontalAlignments)
                {
                    yield return new VirtualFrame(
                        itemIndex,
                        Snap(x, gridSize),
                        Snap(y, gridSize),
                        width,
                        height,
                        visibleWidth,
                        visibleHeight,
                        visibleInset,
                        visibleInset);
                }
            }
        }
    }

    /// <summary>
    /// Reward connection proximity first. Bounding-box area then reclaims
    /// empty space, while its scale remains small enough to keep large faces
    /// close when doing so adds little waste.
    /// </summary>
    private static double ScoreCandidate(
        VirtualFrame candidate,
        IReadOnlyDictionary<int, VirtualFrame> placedFrames,
        IReadOnlyList<int> connectedIndices,
        double gridSize)
    {
        // Gaps are summed in grid units over all connected frames. Each connected index must
        // already be in placedFrames or the lookup throws, and gridSize must be nonzero.
        var gap = connectedIndices.Count == 0
            ? 0d
            : connectedIndices.Sum(index => RectangleGap(candidate, placedFrames[index])) / gridSize;
        var bounds = GetBounds(placedFrames.Values.Append(candidate));
        // With gridSize 10, one neighbor 20 away and bounds 200 by 100: gap 2 costs 40 and 200
        // cells of area cost 2, total 42. One cell of gap weighs as much as 2000 cells of area.
        return gap * 20d + (bounds.Area / (gridSize * gridSize)) * 0.01;
    }

    private static double CalculateDirectedTargetAspect(
        IReadOnlyDictionary<int, VirtualFrame> frames,
        LayoutStructure structure)
    {
        // An empty layout returns 1, which lies outside the 1.25 to 1.5 range used otherwise.
        if (frames.Count == 0)
        {
            return 1d;
        }

        // Height is floored at 1 so a zero-height frame cannot divide by zero.
        var averageWidthRatio = frames.Values.Average(frame => frame.Width / Math.Max(1d, frame.Height));
        // Grows 0.015 per frame beyond five and stops at 0.12, reached at thirteen frames.
        var verticalIntent = Math.Clamp((frames.Count - 5) * 0.015, 0d, 0.12);
        // Nine frames averaging 2:1 give 1.15 + 0.24 + 0.06 = 1.45. The ratio term caps at 0.264
        // and the result is clamped to 1.25 to 1.5.
        return Math.Clamp(1.15 + Math.Min(2.2, averageWidthRatio) * 0.12 + verticalIntent, 1.25, 1.5);
    }

    /// <summary>
    /// Builds grid-packed seed layouts. A single directed cycle that fills
    /// the grid exactly is traced as a Hamiltonian cycle through the cells;
    /// otherwise the grid is filled in each of four orientations.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<int, VirtualFrame>> BuildCompactRoomSeeds(
        LayoutStructure structure,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges,
        IReadOnlyDictionary<int, double> widths,
        IReadOnlyDictionary<int, double> heights,
        IReadOnlyDictionary<int, double> visibleWidths,
        IReadOnlyDictionary<int, double> visibleHeights,
        double visibleInset,
        double gridSize,
        uint seed)
    {
        // Layouts of seven or fewer items get no grid seeds.
        if (structure.Order.Count <= 7)
        {
            return Array.Empty<IReadOnlyDictionary<int, VirtualFrame>>();
        }

        var nodeOrder = ResolveCompactRoomSeedOrder(structure.Order, validEdges);
        var safeDirectedCycle = IsSingleDirectedCycle(nodeOrder, validEdges);

        var seeds = new List<IReadOnlyDictionary<int, VirtualFrame>>();
        // For 12 items, ceil(sqrt(21.6)) + 1 = 6 columns; for 8 items, ceil(sqrt(14.4)) + 1 = 5.
        // The result stays between 2 and 6.
        var maximumColumns = Math.Min(6, Math.Max(2, (int)Math.Ceiling(Math.Sqrt(nodeOrder.Count * 1.8)) + 1));

        for (var columnCount = 2; columnCount <= maximumColumns; columnCount++)
        {
            var rowCount = (int)Math.Ceiling(nodeOrder.Count / (double)columnCount);
            // Skips single-row grids and shapes whose sides differ by more than three. For 12
            // items, 2 columns need 6 rows and are skipped, while 3x4, 4x3, 5x3 and 6x2 remain.
            if (rowCount < 2 || Math.Abs(rowCount - columnCount) > 3)
            {
                continue;
            }

            // Cycle tracing is tried only for a single ring of ten or more items that fills a grid
            // at least 3x3 exactly, bounded by the state and result limits.
            var cellOrders = safeDirectedCycle &&
                             nodeOrder.Count >= 10 &&
                             nodeOrder.Count == rowCount * columnCount &&
                             rowCount >= 3 &&
                             columnCount >= 3
                ? BuildHamiltonianCycleCellOrders(
                    rowCount,
                    columnCount,
                    stateLimit: 20_000,
                    resultLimit: 32)
                : Array.Empty<IReadOnlyList<(int Row, int Column)>>();
            // When tracing is skipped or finds no order, the four grid orientations are used
            // instead.
            if (cellOrders.Count == 0)
            {
                cellOrders = Enumerable.Range(0, 4)
                    .Select(orientation => TransformGridCells(rowCount, columnCount, orientation))
                    .ToArray();
            }

            for (var ringIndex = 0; ringIndex < cellOrders.Count; ringIndex++)
            {
                // An order with fewer cells than items cannot hold them all and is passed over.
                var cells = cellOrders[ringIndex].Take(nodeOrder.Count).ToArray();
                if (cells.Length != nodeOrder.Count)
                {
                    continue;
                }

                    // The item at position i of nodeOrder takes cell i, so in a traced cycle
                    // consecutive ring members take consecutive cells.
                    var itemByCell = nodeOrder
                        .Select((index, order) => (Index: index, Cell: cells[order]))
                        .ToArray();
                // Each column is as wide as its widest item, floored at 1; an empty column gets
                // width 1. Rows do likewise with heights.
                var columnWidths = Enumerable.Range(0, columnCount)
                    .Select(column => itemByCell.Where(entry => entry.Cell.Column == column).Select(entry => Math.Max(1d, widths[entry.Index])).DefaultIfEmpty(1d).Max())
                    .ToArray();
                var rowHeights = Enumerable.Range(0, rowCount)
                    .Select(row => itemByCell.Where(entry => entry.Cell.Row == row).Select(entry => Math.Max(1d, heights[entry.Index])).DefaultIfEmpty(1d).Max())
                    .ToArray();
                var columnLefts = new double[columnCount];
                for (var column = 1; column < columnCount; column++)
                {
                    // Columns are packed edge to edge rightward from X 0.
                    columnLefts[column] = columnLefts[column - 1] + columnWidths[column - 1];
                }

                var rowTops = new double[rowCount];
                for (var row = 1; row < rowCount; row++)
                {
                    // Rows stack from Y 0 into negative values, each top lying its predecessor's
                    // height below.
                    rowTops[row] = rowTops[row - 1] - rowHeights[row - 1];
                }

                // Offset alternating rows and columns by one or two grid cells
                // so the occupied ranges of neighboring cells no longer coincide.
                var staggerDirection = Mix(rowCount, columnCount, seed + (uint)ringIndex) % 2 == 0 ? 1d : -1d;
                // Even rings shift by one grid step, odd rings by two. With gridSize 10, an even
                // ring and direction +1, the cell at row 0, column 1 moves +10 in X and -10 in Y
                // before snapping.
                var stagger = ringIndex % 2 == 0 ? gridSize : (gridSize * 2d);
                var frameByItem = itemByCell.ToDictionary(entry => entry.Index, entry => new VirtualFrame(
                    entry.Index,
                    Snap(
                        columnLefts[entry.Cell.Column] + (entry.Cell.Row % 2 == 0 ? stagger : -stagger) * staggerDirection,
                        gridSize),
                    Snap(rowTops[entry.Cell.Row] + (entry.Cell.Column % 2 == 0 ? stagger : -stagger) * staggerDirection, gridSize),
                    widths[entry.Index],
                    heights[entry.Index],
                    visibleWidths[entry.Index],
                    visibleHeights[entry.Index],
                    visibleInset,
                    visibleInset));
                // Only arrangements whose snapped, staggered frames never overlap become seeds.
                if (!HasAnyOverlap(frameByItem.Values))
                {
                    seeds.Add(frameByItem);
                }
            }
        }

        return seeds;
    }

    /// <summary>
    /// True when every node has exactly one outgoing and one incoming edge inside the set and one
    /// walk from the smallest index visits all nodes. Fewer than three distinct nodes give false.
    /// </summary>
    private static bool IsSingleDirectedCycle(IReadOnlyList<int> nodeOrder, IReadOnlyList<CompactOrganicLayoutEdge> validEdges)
    {
        var nodeIndices = nodeOrder.ToHashSet();
        if (nodeIndices.Count < 3)
        {
            return false;
        }

        var outgoing = validEdges
            .Where(edge => nodeIndices.Contains(edge.FromIndex) && nodeIndices.Contains(edge.ToIndex))
            .GroupBy(edge => edge.FromIndex)
            .ToDictionary(group => group.Key, group => group.ToArray());
        var incoming = validEdges
            .Where(edge => nodeIndices.Contains(edge.FromIndex) && nodeIndices.Contains(edge.ToIndex))
            .GroupBy(edge => edge.ToIndex)
            .ToDictionary(group => group.Key, group => group.Count());
        // A duplicated edge raises a count to two, so parallel edges fail the test.
        if (nodeIndices.Any(index => !outgoing.TryGetValue(index, out var edges) || edges.Length != 1 || !incoming.TryGetValue(index, out var count) || count != 1))
        {
            return false;
        }

        var start = nodeIndices.Min();
        var visited = new HashSet<int>();
        var current = start;
        while (visited.Add(current))
        {
            current = outgoing[current][0].ToIndex;
        }

        // Edges 1→2, 2→1 and 3→4, 4→5, 5→3 pass the degree test, but the walk from 1 closes after
        // two nodes, so SetEquals fails.
        return current == start && visited.SetEquals(nodeIndices);
    }

    /// <summary>
    /// Returns the ring order starting at the smallest index when the edges form one directed cycle
    /// over all nodes, and defaultOrder otherwise.
    /// </summary>
    private static IReadOnlyList<int> ResolveCompactRoomSeedOrder(
        IReadOnlyList<int> defaultOrder,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges)
    {
        var nodeIndices = defaultOrder.ToHashSet();
        // Targets are de-duplicated, but incomingCounts counts every edge, so a repeated edge
        // still gives a count of two and keeps the default order.
        var outgoing = validEdges
            .Where(edge => nodeIndices.Contains(edge.FromIndex) && nodeIndices.Contains(edge.ToIndex))
            .GroupBy(edge => edge.FromIndex)
            .ToDictionary(group => group.Key, group => group.Select(edge => edge.ToIndex).Distinct().OrderBy(index => index).ToArray());
        var incomingCounts = nodeIndices.ToDictionary(
            index => index,
            index => validEdges.Count(edge => edge.ToIndex == index && nodeIndices.Contains(edge.FromIndex)));

        // Trace only single directed cycles directly. The broader layout
        // algorithm is unchanged for branching, multi-entry, and mixed graphs.
        if (!nodeIndices.All(index => outgoing.TryGetValue(index, out var targets) && targets.Length == 1 && incomingCounts[index] == 1))
        {
            return defaultOrder;
        }

                // A stable start makes equally valid rotations compare equally.
        var start = nodeIndices.Min();
        var visited = new HashSet<int>();
        var ordered = new List<int>(nodeIndices.Count);
        var current = start;
        while (visited.Add(current))
        {
            ordered.Add(current);
            current = outgoing[current][0];
        }

        // For defaultOrder [5, 2, 9] with edges 2→9, 9→5, 5→2 the result is [2, 9, 5]; two
        // separate rings end the walk early and return defaultOrder.
        return current == start && ordered.Count == nodeIndices.Count ? ordered : defaultOrder;
    }
}
