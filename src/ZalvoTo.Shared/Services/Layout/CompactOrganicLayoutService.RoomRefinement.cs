/*
 * Arranges the items of a compact layout on a grid and then improves the arrangement. Two helpers
 * produce orders for visiting grid cells. One walks a Hilbert curve cropped to the grid and
 * flipped according to the seed. The other runs a bounded backtracking search for closed
 * Hamiltonian cycles. RefineLayout moves one non-root item at a time to positions from
 * BuildCandidateFrames and keeps a move only when ScoreLayout drops, so lower scores are better.
 * The remaining helpers compute penalties for fan spacing, room shape and U-turns, and
 * FindObstacleFreeTranslation finds a single offset that moves all frames clear of padded
 * obstacles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvoTo.Shared.Services.Layout;

public sealed partial class CompactOrganicLayoutService
{
    /// <summary>
    /// Returns every cell of a rowCount × columnCount grid exactly once, in Hilbert-curve order
    /// over the smallest enclosing power-of-two square. Cells outside the grid are dropped, so two
    /// consecutive cells need not be adjacent. For example, 3 rows by 5 columns gives side 8, which
    /// means 64 curve positions filtered down to 15 cells.
    /// </summary>
    private static IReadOnlyList<(int Row, int Column)> BuildCompactRoomCellOrder(
        int rowCount,
        int columnCount,
        uint seed,
        int variant)
    {
        // side starts at 1, so a grid whose larger dimension is at most 1 gives a single curve
        // position.
        var side = 1;
        while (side < Math.Max(rowCount, columnCount))
        {
            side *= 2;
        }

        var baseOrder = Enumerable.Range(0, side * side)
            .Select(distance => ResolveHilbertCell(side, distance))
            .Where(cell => cell.Row < rowCount && cell.Column < columnCount)
            .ToArray();
        // The seed and the variant pick one of four orientations: 1 mirrors the columns, 2 mirrors
        // the rows, and 3 mirrors both and also reverses the walk. A negative sum falls through to
        // the unchanged order.
        return ((variant + (int)(seed % 4u)) % 4) switch
        {
            1 => baseOrder.Select(cell => (Row: cell.Row, Column: columnCount - 1 - cell.Column)).ToArray(),
            2 => baseOrder.Select(cell => (Row: rowCount - 1 - cell.Row, Column: cell.Column)).ToArray(),
            3 => baseOrder.Select(cell => (Row: rowCount - 1 - cell.Row, Column: columnCount - 1 - cell.Column)).Reverse().ToArray(),
            _ => baseOrder
        };
    }

    /// <summary>
    /// Standard Hilbert conversion from a distance along the curve to coordinates, building the
    /// position one quadrant level at a time. With side 2, distances 0 to 3 give (0,0), (1,0),
    /// (1,1), (0,1) as (Row, Column), a U shape.
    /// </summary>
    private static (int Row, int Column) ResolveHilbertCell(int side, int distance)
    {
        var x = 0;
        var y = 0;
        var value = distance;
        for (var size = 1; size < side; size *= 2)
        {
            // rx and ry are the quadrant bits for the current level, taken from the lowest two
            // bits of the remaining distance.
            var rx = 1 & (value / 2);
            var ry = 1 & (value ^ rx);
            // In the lower quadrants the sub-curve is rotated. When rx is 1 it is also flipped, so
            // that it joins the neighbouring quadrant.
            if (ry == 0)
            {
                if (rx == 1)
                {
                    x = size - 1 - x;
                    y = size - 1 - y;
                }

                (x, y) = (y, x);
            }

            x += size * rx;
            y += size * ry;
            // Drops the two bits consumed at this level before moving on to the next, larger
            // level.
            value /= 4;
        }

        return (Row: y, Column: x);
    }

    /// <summary>
    /// Backtracking search for closed tours that visit every cell once. Each tour starts at (0,0),
    /// takes (0,1) second and ends at (1,0). Grids that are too small, grids with an odd cell count
    /// (a grid is bipartite, so no cycle exists), and non-positive limits return an empty list.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<(int Row, int Column)>> BuildHamiltonianCycleCellOrders(
        int rowCount,
        int columnCount,
        int stateLimit,
        int resultLimit)
    {
        var total = rowCount * columnCount;
        if (rowCount < 2 || columnCount < 2 || total % 2 != 0 || stateLimit <= 0 || resultLimit <= 0)
        {
            return Array.Empty<IReadOnlyList<(int Row, int Column)>>();
        }

        var start = (Row: 0, Column: 0);
        var second = (Row: 0, Column: 1);
        var used = new bool[rowCount, columnCount];
        var path = new List<(int Row, int Column)>(total) { start, second };
        used[start.Row, start.Column] = true;
        used[second.Row, second.Column] = true;
        var results = new List<IReadOnlyList<(int Row, int Column)>>();
        // Counts calls to Explore across the whole search. Once it passes stateLimit, every level
        // of the recursion unwinds, even if no cycle has been found.
        var exploredStates = 0;

        // Depth-first extension of the path from current, with used and path kept in step. In a
        // 2×2 grid the path goes (0,0), (0,1), then down to (1,1) and left to (1,0), giving one
        // result.
        void Explore((int Row, int Column) current)
        {
            if (exploredStates++ > stateLimit)
            {
                return;
            }

            // The cycle closes only when the last cell is directly below the start, the one
            // neighbour of (0,0) that the fixed first step leaves free.
            if (path.Count == total
                && current.Row == start.Row + 1 && current.Column == start.Column
                && results.Count < resultLimit)
            {
                // path is copied because it keeps changing while the search backtracks.
                results.Add(path.ToArray());
                return;
            }

            // The order of these neighbours (right, left, up, down) decides which cycles are found
            // first when resultLimit cuts the search short.
            var directions = new[]
            {
                (Row: current.Row, Column: current.Column + 1),
                (Row: current.Row, Column: current.Column - 1),
                (Row: current.Row - 1, Column: current.Column),
                (Row: current.Row + 1, Column: current.Column)
            };
            foreach (var candidate in directions)
            {
                if (candidate.Row < 0 || candidate.Row >= rowCount || candidate.Column < 0 || candidate.Column >= columnCount
                    || used[candidate.Row, candidate.Column])
                {
                    continue;
                }

                used[candidate.Row, candidate.Column] = true;
                path.Add(candidate);
                Explore(candidate);
                // Undoing the step in reverse order keeps used and path matching the current
                // prefix for the caller's next candidate.
                path.RemoveAt(path.Count - 1);
                used[candidate.Row, candidate.Column] = false;
                if (results.Count >= resultLimit || exploredStates > stateLimit)
                {
                    return;
                }
            }
        }

        Explore(second);
        return results;
    }

    /// <summary>
    /// Checks every pair once and stops at the first overlap. The input is materialised so that it
    /// is enumerated only one time.
    /// </summary>
    private static bool HasAnyOverlap(IEnumerable<VirtualFrame> frames)
    {
        var array = frames.ToArray();
        for (var i = 0; i < array.Length; i++)
        {
            for (var j = i + 1; j < array.Length; j++)
            {
                if (Overlaps(array[i], array[j]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Greedy local search that never changes sourceFrames. Each pass visits items in reverse
    /// structure order, skipping the root. A pass that improves nothing ends the loop, and
    /// refinementPasses is clamped to at most 2.
    /// </summary>
    private static IReadOnlyDictionary<int, VirtualFrame> RefineLayout(
        IReadOnlyDictionary<int, VirtualFrame> sourceFrames,
        LayoutStructure structure,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges,
        IReadOnlyDictionary<int, double> widths,
        IReadOnlyDictionary<int, double> heights,
        IReadOnlyDictionary<int, double> visibleWidths,
        IReadOnlyDictionary<int, double> visibleHeights,
        double visibleInset,
        double gridSize,
        uint seed,
        IReadOnlySet<int> entryIndices,
        int candidateLimit,
        int refinementPasses)
    {
        var frames = sourceFrames.ToDictionary(entry => entry.Key, entry => entry.Value);
        var best = ScoreLayout(frames, validEdges, structure, entryIndices, gridSize);
        for (var pass = 0; pass < Math.Clamp(refinementPasses, 0, 2); pass++)
        {
            var improved = false;
            foreach (var itemIndex in structure.Order.AsEnumerable().Reverse().Where(index => index != structure.RootIndex))
            {
                // others is fixed for the whole candidate loop. Every trial therefore places one
                // candidate against the same neighbours, and the item ends at its best-scoring
                // candidate.
                var others = frames.Where(entry => entry.Key != itemIndex).ToDictionary(entry => entry.Key, entry => entry.Value);
                foreach (var candidate in BuildCandidateFrames(
                             itemIndex,
                             widths[itemIndex],
                             heights[itemIndex],
                             visibleWidths[itemIndex],
                             visibleHeights[itemIndex],
                             visibleInset,
                             others,
                             validEdges,
                             structure,
                             gridSize,
                             seed,
                             candidateLimit))
                {
                    if (others.Values.Any(frame => Overlaps(candidate, frame)))
                    {
                        continue;
                    }

                    var next = others.ToDictionary(entry => entry.Key, entry => entry.Value);
                    next[itemIndex] = candidate;
                    var nextScore = ScoreLayout(next, validEdges, structure, entryIndices, gridSize);
                    // The small margin stops ties and floating-point noise from counting as an
                    // improvement that would keep another pass running.
                    if (nextScore + 0.0001 < best)
                    {
                        frames = next;
                        best = nextScore;
                        improved = true;
                    }
                }
            }

            if (!improved)
            {
                break;
            }
        }

        return frames;
    }

    /// <summary>
    /// Forwards to the fuller overload with compactCellShape set to false.
    /// </summary>
    private static double ScoreLayout(
        IReadOnlyDictionary<int, VirtualFrame> frames,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges,
        LayoutStructure structure,
        IReadOnlySet<int> entryIndices,
        double gridSize)
        => ScoreLayout(frames, validEdges, structure, entryIndices, gridSize, compactCellShape: false);

    /// <summary>
    /// Penalises neighbours whose centres sit closer than two grid steps vertically, checking each
    /// neighbour against the next one in CenterY order. With gridSize 10 and a 5-unit gap, the
    /// penalty is (20 - 5) / 10 * 140 = 210.
    /// </summary>
    private static double ScoreFanSeparation(
        IReadOnlyList<VirtualFrame> neighbors,
        double gridSize)
    {
        if (neighbors.Count < 2)
        {
            return 0;
        }

        var penalty = 0.0;
        var minVerticalGap = gridSize * 2;
        var ordered = neighbors.OrderBy(frame => frame.CenterY).ToArray();
        for (var index = 1; index < ordered.Length; index++)
        {
            var gap = Math.Abs(ordered[index].CenterY - ordered[index - 1].CenterY);
            if (gap < minVerticalGap)
            {
                penalty += (minVerticalGap - gap) / gridSize * 140;
            }
        }

        return penalty;
    }

    /// <summary>
    /// Room-shape penalty for five or more frames. Each axis with fewer distinct bands than
    /// required costs 520 per missing band. For example, six frames in one row with three required
    /// bands give yBands 1 and a penalty of 2 * 520 = 1040.
    /// </summary>
    private static double ScoreCompactRoomShape(
        IReadOnlyDictionary<int, VirtualFrame> frames,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges,
        double gridSize)
    {
        if (frames.Count < 5)
        {
            return 0;
        }

        var minimumBands = frames.Count >= 14 ? 4 : 3;
        var alignmentTolerance = gridSize * 1.5;
        var xBands = CountCoordinateBands(frames.Values.Select(frame => frame.CenterX), alignmentTolerance);
        var yBands = CountCoordinateBands(frames.Values.Select(frame => frame.CenterY), alignmentTolerance);
        var penalty = Math.Max(0, minimumBands - xBands) * 520.0;
        penalty += Math.Max(0, minimumBands - yBands) * 520.0;

        // The extra penalties apply only when the edges form one chain. A chain spread over at
        // most two bands on one axis and at least three on the other is treated as a strip and
        // costs 1400 more.
        if (TryResolveSinglePathOrder(frames.Keys, validEdges, out var pathOrder))
        {
            if ((xBands <= 2 && yBands >= 3) || (yBands <= 2 && xBands >= 3))
            {
                penalty += 1400;
            }

            penalty += ScoreSerpentineTurns(pathOrder, frames);
        }

        return penalty;
    }

    /// <summary>
    /// Greedy clustering of sorted values. A new band starts when a value exceeds the first value
    /// of the current band by more than tolerance, so a slow drift cannot stretch a band without
    /// limit. With tolerance 15, the values 0, 10, 20, 40 give 3 bands.
    /// </summary>
    private static int CountCoordinateBands(IEnumerable<double> coordinates, double tolerance)
    {
        var ordered = coordinates.OrderBy(value => value).ToArray();
        if (ordered.Length == 0)
        {
            return 0;
        }

        var bands = 1;
        var anchor = ordered[0];
        foreach (var value in ordered.Skip(1))
        {
            if (value - anchor > tolerance)
            {
                bands++;
                anchor = value;
            }
        }

        return bands;
    }

    /// <summary>
    /// Succeeds only when the directed edges among the given indices form one simple path or one
    /// cycle covering all of them. Duplicate edges are ignored, and any node with two distinct
    /// successors or predecessors fails the check.
    /// </summary>
    private static bool TryResolveSinglePathOrder(
        IEnumerable<int> frameIndices,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges,
        out IReadOnlyList<int> order)
    {
        var known = frameIndices.OrderBy(index => index).ToArray();
        var knownSet = known.ToHashSet();
        var outgoing = known.ToDictionary(index => index, _ => new List<int>());
        var incoming = known.ToDictionary(index => index, _ => new List<int>());
        foreach (var edge in validEdges.Where(edge => knownSet.Contains(edge.FromIndex) && knownSet.Contains(edge.ToIndex)))
        {
            if (!outgoing[edge.FromIndex].Contains(edge.ToIndex))
            {
                outgoing[edge.FromIndex].Add(edge.ToIndex);
                incoming[edge.ToIndex].Add(edge.FromIndex);
            }
        }

        if (outgoing.Values.Any(targets => targets.Count > 1) || incoming.Values.Any(sources => sources.Count > 1))
        {
            order = Array.Empty<int>();
            return false;
        }

        var roots = known.Where(index => incoming[index].Count == 0).ToArray();
        // A path needs exactly one node with no incoming edge. If there is none, the graph counts
        // as a cycle only when every node has one edge in and one edge out, and the walk then
        // starts at the smallest index.
        var start = roots.Length == 1
            ? roots[0]
            : roots.Length == 0 && known.All(index => incoming[index].Count == 1 && outgoing[index].Count == 1)
                ? known[0]
                : -1;
        if (start < 0)
        {
            order = Array.Empty<int>();
            return false;
        }

        var visited = new HashSet<int>();
        var resolved = new List<int>(known.Length);
        var current = start;
        // The walk stops at a node with no successor, or when it comes back to a node already
        // visited, so a cycle ends after one lap.
        while (visited.Add(current))
        {
            resolved.Add(current);
            if (outgoing[current].Count == 0)
            {
                break;
            }

            current = outgoing[current][0];
        }

        // A second, separate component is never reached by the walk, and this count check rejects
        // it. For example, 3→1 and 1→2 over {1,2,3} give [3,1,2].
        if (resolved.Count != known.Length)
        {
            order = Array.Empty<int>();
            return false;
        }

        order = resolved;
        return true;
    }

    /// <summary>
    /// Penalises U-turns along the chain. Each step is reduced to its dominant axis and its sign,
    /// with ties counted as horizontal.
    /// </summary>
    private static double ScoreSerpentineTurns(IReadOnlyList<int> pathOrder, IReadOnlyDictionary<int, VirtualFrame> frames)
    {
        if (pathOrder.Count < 5)
        {
            return 0;
        }

        var directions = new List<(bool Horizontal, int Direction)>(pathOrder.Count - 1);
        for (var index = 1; index < pathOrder.Count; index++)
        {
            var previous = frames[pathOrder[index - 1]];
            var current = frames[pathOrder[index]];
            var dx = current.CenterX - previous.CenterX;
            var dy = current.CenterY - previous.CenterY;
            directions.Add(Math.Abs(dx) >= Math.Abs(dy)
                ? (Horizontal: true, Direction: Math.Sign(dx))
                : (Horizontal: false, Direction: Math.Sign(dy)));
        }

        var penalty = 0.0;
        // Each index starts a new check even when it lies inside a run. A run of three steps can
        // therefore add the penalty more than once. For example, R,R,R,D,L,L adds 1800 for the run
        // starting at index 0 and 1800 for the one starting at index 1, a total of 3600.
        for (var index = 0; index < directions.Count; index++)
        {
            var segmentLength = 1;
            while (index + segmentLength < directions.Count
                   && directions[index + segmentLength].Horizontal == directions[index].Horizontal
                   && directions[index + segmentLength].Direction == directions[index].Direction)
            {
                segmentLength++;
            }

            var nextSegmentStart = index + segmentLength;
            // A pattern counts only when a run of at least two equal steps is followed by a run on
            // the other axis.
            if (segmentLength < 2 || nextSegmentStart >= directions.Count || directions[nextSegmentStart].Horizontal == directions[index].Horizontal)
            {
                continue;
            }

            var turnLength = 1;
            while (nextSegmentStart + turnLength < directions.Count
                   && directions[nextSegmentStart + turnLength].Horizontal == directions[nextSegmentStart].Horizontal
                   && directions[nextSegmentStart + turnLength].Direction == directions[nextSegmentStart].Direction)
            {
                turnLength++;
            }

            var returnStart = nextSegmentStart + turnLength;
            if (returnStart >= directions.Count)
            {
                continue;
            }

            // After the perpendicular run, at least two steps must go back along the first axis in
            // the opposite direction.
            var returnLength = 0;
            while (returnStart + returnLength < directions.Count
                   && directions[returnStart + returnLength].Horizontal == directions[index].Horizontal
                   && directions[returnStart + returnLength].Direction == -directions[index].Direction)
            {
                returnLength++;
            }

            if (returnLength >= 2)
            {
                penalty += 1800;
            }
        }

        return penalty;
    }

    /// <summary>
    /// Returns the first offset at which no frame overlaps any padded obstacle. It tries
    /// EnumerateTranslationCandidates first, then four moves that clear all obstacles at once, and
    /// returns null if nothing fits.
    /// </summary>
    private static (double Dx, double Dy)? FindObstacleFreeTranslation(
        IReadOnlyList<VirtualFrame> frames,
        IReadOnlyList<CompactOrganicLayoutObstacle> obstacles,
        double islandWidth,
        double islandHeight,
        double gridSize,
        double padding)
    {
        // Each obstacle becomes a frame with index -1, at least 1 unit in each size before
        // padding. X is shifted by -padding, Y by +padding, and both sizes grow by twice the
        // padding.
        var normalizedObstacles = obstacles.Select(obstacle => new VirtualFrame(
            -1,
            NumberOrZero(obstacle.X) - padding,
            NumberOrZero(obstacle.Y) + padding,
            Math.Max(1, NumberOrZero(obstacle.Width)) + padding * 2,
            Math.Max(1, NumberOrZero(obstacle.Height)) + padding * 2,
            0,
            0,
            0,
            0)).ToArray();

        foreach (var candidate in EnumerateTranslationCandidates(islandWidth, islandHeight, gridSize))
        {
            if (!frames.Any(frame => normalizedObstacles.Any(obstacle => Overlaps(frame, obstacle, candidate.Dx, candidate.Dy))))
            {
                return candidate;
            }
        }

        // This case is reached without obstacles only when the enumeration yielded no candidate.
        if (normalizedObstacles.Length == 0)
        {
            return (0, 0);
        }

        var bounds = GetBounds(frames);
        var obstacleBounds = GetBounds(normalizedObstacles);
        // Moves the frames' bounding box past the obstacles' bounding box to the right, above,
        // left or below, with one extra grid step. The shortest move is tried first, with ties
        // broken by Dx and then Dy.
        foreach (var candidate in new[]
        {
            (Dx: Quantize(obstacleBounds.Right - bounds.Left + gridSize, gridSize), Dy: 0.0),
            (Dx: 0.0, Dy: Quantize(obstacleBounds.Top - bounds.Bottom + gridSize, gridSize)),
            (Dx: -Quantize(bounds.Right - obstacleBounds.Left + gridSize, gridSize), Dy: 0.0),
            (Dx: 0.0, Dy: -Quantize(bounds.Top - obstacleBounds.Bottom + gridSize, gridSize))
        }
                     .Distinct()
                     .OrderBy(candidate => DistanceSquared(0, 0, candidate.Dx, candidate.Dy))
                     .ThenBy(candidate => candidate.Dx)
                     .ThenBy(candidate => candidate.Dy))
        {
            if (!frames.Any(frame => normalizedObstacles.Any(obstacle => Overlaps(frame, obstacle, candidate.Dx, candidate.Dy))))
            {
                return candidate;
            }
        }

        return null;
    }
}
