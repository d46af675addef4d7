namespace ZalvoTo.Shared.Services.Layout;

/// <summary>
/// The search half of the compact organic layout: the spanning structure that fixes placement
/// order, the candidate frames offered for each node, the layout score, refinement starts and the
/// final check that every edge can be routed around the other frames.
/// </summary>
public sealed partial class CompactOrganicLayoutService
{
    /// <summary>One beam-search state: placed frames, their score (lower is better) and signature.</summary>
    private sealed record LayoutState(
        IReadOnlyDictionary<int, VirtualFrame> Frames,
        double Score,
        string Signature);

    /// <summary>
    /// Builds a spanning tree over the undirected links, rooted at the earliest entry, and the
    /// breadth-first order in which nodes are placed. Nodes with no link to the tree are joined to
    /// it by a structural edge from the root of the previous part, so every node is placed next to
    /// the rest.
    /// </summary>
    private static LayoutStructure BuildLayoutStructure(
        IReadOnlyList<CompactOrganicLayoutItem> items,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges,
        DirectedTopology topology,
        uint seed)
    {
        var indices = items.Select(item => item.Index).OrderBy(index => index).ToArray();
        var neighbors = indices.ToDictionary(index => index, _ => new SortedSet<int>());
        foreach (var edge in validEdges)
        {
            neighbors[edge.FromIndex].Add(edge.ToIndex);
            neighbors[edge.ToIndex].Add(edge.FromIndex);
        }

        int Rank(int index) => topology.RankByNode.TryGetValue(index, out var rank) ? rank : 0;
        // Roots are taken by rank, then by the number of links, then by index, so the flow starts
        // at its most connected source.
        var rootCandidates = indices
            .OrderBy(Rank)
            .ThenByDescending(index => neighbors[index].Count)
            .ThenBy(index => index)
            .ToList();

        var order = new List<int>(indices.Length);
        var parentByIndex = new Dictionary<int, int>();
        var structuralEdges = new List<CompactOrganicLayoutEdge>(Math.Max(0, indices.Length - 1));
        var directional = validEdges.Select(edge => (edge.FromIndex, edge.ToIndex)).ToHashSet();
        var visited = new HashSet<int>();
        int? previousPartRoot = null;

        foreach (var partRoot in rootCandidates)
        {
            if (!visited.Add(partRoot))
            {
                continue;
            }

            if (previousPartRoot is int joinTo)
            {
                parentByIndex[partRoot] = joinTo;
                structuralEdges.Add(new CompactOrganicLayoutEdge(joinTo, partRoot));
            }

            previousPartRoot = partRoot;
            var queue = new Queue<int>();
            queue.Enqueue(partRoot);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                order.Add(current);
                // Children are visited by rank, then by a seeded mix, so siblings keep a stable
                // but seed-dependent order.
                foreach (var next in neighbors[current]
                             .Where(next => !visited.Contains(next))
                             .OrderBy(Rank)
                             .ThenBy(next => Mix(current, next, seed))
                             .ThenBy(next => next)
                             .ToArray())
                {
                    visited.Add(next);
                    parentByIndex[next] = current;
                    // A structural edge keeps the stored direction of the link it comes from.
                    structuralEdges.Add(directional.Contains((next, current)) && !directional.Contains((current, next))
                        ? new CompactOrganicLayoutEdge(next, current)
                        : new CompactOrganicLayoutEdge(current, next));
                    queue.Enqueue(next);
                }
            }
        }

        return new LayoutStructure(
            order.Count > 0 ? order[0] : -1,
            order,
            structuralEdges,
            structuralEdges.Select(edge => NormalizeEdgeKey(edge.FromIndex, edge.ToIndex)).Select(key => (From: key.Left, To: key.Right)).ToHashSet(),
            directional.Select(edge => (From: edge.FromIndex, To: edge.ToIndex)).ToHashSet(),
            indices.ToDictionary(index => index, Rank),
            indices.ToDictionary(index => index, index => topology.ComponentByNode.TryGetValue(index, out var component) ? component : -1),
            parentByIndex,
            neighbors.ToDictionary(entry => entry.Key, entry => (IReadOnlyList<int>)entry.Value.ToArray()));
    }

    /// <summary>
    /// Offers frames for one node beside each of its already placed neighbours, best first: close
    /// to the linked frames, little added area, and on the flow side (a target right of its
    /// source). Overlapping frames are left out.
    /// </summary>
    private static IEnumerable<VirtualFrame> BuildCandidateFrames(
        int itemIndex,
        double width,
        double height,
        double visibleWidth,
        double visibleHeight,
        double visibleInset,
        IReadOnlyDictionary<int, VirtualFrame> placedFrames,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges,
        LayoutStructure structure,
        double gridSize,
        uint seed,
        int candidateLimit)
    {
        var connected = structure.Adjacency.TryGetValue(itemIndex, out var adjacent)
            ? adjacent.Where(placedFrames.ContainsKey).ToList()
            : new List<int>();
        // The tree parent is always an anchor, even when it is joined by a structural edge only.
        if (structure.ParentByIndex.TryGetValue(itemIndex, out var parent) && placedFrames.ContainsKey(parent) && !connected.Contains(parent))
        {
            connected.Insert(0, parent);
        }

        var anchors = connected.Count > 0 ? connected : placedFrames.Keys.OrderBy(index => index).Take(1).ToList();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var candidates = new List<(VirtualFrame Frame, double Score, string Key)>();
        foreach (var anchor in anchors)
        {
            foreach (var frame in EnumerateAdjacentFrames(itemIndex, width, height, visibleWidth, visibleHeight, visibleInset, placedFrames[anchor], gridSize, seed))
            {
                var key = BuildFrameKey(frame);
                if (!seen.Add(key) || placedFrames.Values.Any(placed => Overlaps(frame, placed)))
                {
                    continue;
                }

                var score = ScoreCandidate(frame, placedFrames, connected, gridSize);
                foreach (var other in connected)
                {
                    var otherFrame = placedFrames[other];
                    if (structure.DirectionalEdgeKeys.Contains((other, itemIndex)) && frame.CenterX < otherFrame.CenterX)
                    {
                        score += 40;
                    }

                    if (structure.DirectionalEdgeKeys.Contains((itemIndex, other)) && frame.CenterX > otherFrame.CenterX)
                    {
                        score += 40;
                    }
                }

                candidates.Add((frame, score, key));
            }
        }

        return candidates
            .OrderBy(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Key, StringComparer.Ordinal)
            .Take(Math.Max(1, candidateLimit))
            .Select(candidate => candidate.Frame)
            .ToArray();
    }

    /// <summary>
    /// Lower is better. Sums link gaps (in grid cells), flow running backwards outside cycles,
    /// distance from the intended aspect, used area, fanned-out targets set too close together,
    /// entries that are not at the left edge, and with compactCellShape the room-shape penalty.
    /// Any overlap makes a layout unusable.
    /// </summary>
    private static double ScoreLayout(
        IReadOnlyDictionary<int, VirtualFrame> frames,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges,
        LayoutStructure structure,
        IReadOnlySet<int> entryIndices,
        double gridSize,
        bool compactCellShape)
    {
        if (frames.Count == 0)
        {
            return 0;
        }

        if (HasAnyOverlap(frames.Values))
        {
            return double.MaxValue / 4;
        }

        var score = 0.0;
        foreach (var edge in validEdges)
        {
            if (!frames.TryGetValue(edge.FromIndex, out var source) || !frames.TryGetValue(edge.ToIndex, out var target))
            {
                continue;
            }

            score += RectangleGap(source, target) / gridSize * 20;
            var sameCycle = structure.ComponentByIndex.TryGetValue(edge.FromIndex, out var fromComponent)
                && structure.ComponentByIndex.TryGetValue(edge.ToIndex, out var toComponent)
                && fromComponent == toComponent;
            if (!sameCycle && target.CenterX < source.CenterX - gridSize)
            {
                score += 60;
            }
        }

        var bounds = GetBounds(frames.Values);
        var targetAspect = CalculateDirectedTargetAspect(frames, structure);
        var aspect = bounds.Width / Math.Max(1, bounds.Height);
        score += Math.Abs(Math.Log(Math.Max(0.01, aspect) / targetAspect)) * 80;
        score += bounds.Area / (gridSize * gridSize) * 0.05;

        foreach (var group in validEdges
                     .Where(edge => frames.ContainsKey(edge.FromIndex) && frames.ContainsKey(edge.ToIndex))
                     .GroupBy(edge => edge.FromIndex))
        {
            score += ScoreFanSeparation(group.Select(edge => frames[edge.ToIndex]).ToArray(), gridSize);
        }

        foreach (var entry in entryIndices)
        {
            if (frames.TryGetValue(entry, out var frame))
            {
                score += Math.Max(0, frame.X - bounds.Left) / gridSize * 4;
            }
        }

        if (compactCellShape)
        {
            score += ScoreCompactRoomShape(frames, validEdges, gridSize);
        }

        return score;
    }

    /// <summary>
    /// Refinement starts from a layout and yields it unchanged and refined, so a refinement that
    /// only trades one penalty for another never hides the original.
    /// </summary>
    private static IEnumerable<IReadOnlyDictionary<int, VirtualFrame>> RefineLayout(
        IReadOnlyDictionary<int, VirtualFrame> frames,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges,
        LayoutStructure structure,
        IReadOnlySet<int> entryIndices,
        double gridSize,
        double visibleInset,
        uint seed,
        int candidateLimit,
        int refinementPasses)
    {
        yield return frames;
        yield return RefineLayout(
            frames,
            structure,
            validEdges,
            frames.ToDictionary(entry => entry.Key, entry => entry.Value.Width),
            frames.ToDictionary(entry => entry.Key, entry => entry.Value.Height),
            frames.ToDictionary(entry => entry.Key, entry => entry.Value.VisibleWidth),
            frames.ToDictionary(entry => entry.Key, entry => entry.Value.VisibleHeight),
            visibleInset,
            gridSize,
            seed,
            entryIndices,
            candidateLimit,
            refinementPasses);
    }

    /// <summary>
    /// Accepts a layout only when every link has a path that stays out of the other frames, and
    /// no entry is boxed in on its input (left) side. Frames is null when the layout is refused.
    /// </summary>
    private static (IReadOnlyDictionary<int, VirtualFrame>? Frames, int RoutedEdges) BuildLayoutWithFlowExits(
        IReadOnlyDictionary<int, VirtualFrame> frames,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges,
        IReadOnlySet<int> entryIndices,
        double gridSize,
        double padding)
    {
        foreach (var entry in entryIndices)
        {
            if (!frames.TryGetValue(entry, out var frame))
            {
                continue;
            }

            // The input side needs a clear lane as wide as the padding, beside the whole frame.
            var lane = new VirtualFrame(-1, frame.X - Math.Max(gridSize, padding), frame.Y, Math.Max(gridSize, padding), frame.Height);
            if (frames.Values.Any(other => other.Index != entry && Overlaps(lane, other)))
            {
                return (null, 0);
            }
        }

        return HasObstacleSafeProjectedPaths(frames, validEdges, gridSize)
            ? (frames, validEdges.Count(edge => frames.ContainsKey(edge.FromIndex) && frames.ContainsKey(edge.ToIndex)))
            : (null, 0);
    }

    /// <summary>
    /// Fills a grid so consecutive cells always touch: 0 snakes along rows, 1 the same mirrored
    /// left to right, 2 snakes along columns, 3 the same mirrored top to bottom.
    /// </summary>
    private static IReadOnlyList<(int Row, int Column)> TransformGridCells(int rowCount, int columnCount, int orientation)
    {
        var cells = new List<(int Row, int Column)>(rowCount * columnCount);
        if (orientation % 4 < 2)
        {
            for (var row = 0; row < rowCount; row++)
            {
                for (var step = 0; step < columnCount; step++)
                {
                    var column = row % 2 == 0 ? step : columnCount - 1 - step;
                    cells.Add((row, orientation % 4 == 1 ? columnCount - 1 - column : column));
                }
            }
        }
        else
        {
            for (var column = 0; column < columnCount; column++)
            {
                for (var step = 0; step < rowCount; step++)
                {
                    var row = column % 2 == 0 ? step : rowCount - 1 - step;
                    cells.Add((orientation % 4 == 3 ? rowCount - 1 - row : row, column));
                }
            }
        }

        return cells;
    }

    private static bool Overlaps(VirtualFrame frame, VirtualFrame other) => Overlaps(frame, other, 0, 0);

    /// <summary>Strictly inside the visible box, with the same 0.001 inset as the segment test.</summary>
    private static bool PointIsInsideFrameInterior(LayoutPoint point, VirtualFrame frame)
        => point.X > frame.VisibleLeft + 0.001
            && point.X < frame.VisibleRight - 0.001
            && point.Y < frame.VisibleTop - 0.001
            && point.Y > frame.VisibleTop - frame.VisibleHeight + 0.001;

    private static bool PointClearsObstacleInterior(double x, double y, IReadOnlyList<VirtualFrame> obstacles)
        => !obstacles.Any(obstacle => PointIsInsideFrameInterior(new LayoutPoint(x, y), obstacle));

    private static bool SegmentClearsObstacleInterior(double x1, double y1, double x2, double y2, IReadOnlyList<VirtualFrame> obstacles)
        => !obstacles.Any(obstacle => SegmentIntersectsFrameInterior(x1, y1, x2, y2, obstacle));
}
