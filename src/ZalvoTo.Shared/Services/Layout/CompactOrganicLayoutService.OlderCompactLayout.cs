/*
 * Places mind-map items as fixed-size frames and supplies the seeded helpers used during
 * placement. Layout sorts the items so index 0 comes first, clamps every size into parallel arrays
 * in that order, and hands the root to ResolveFrame together with these arrays, the edges, a
 * shared placed-frame dictionary and an exposure counter; the finished frames are then read back
 * from that dictionary. Mix turns two integers and a seed into a repeatable hash.
 * BuildCompactRoomCellOrder uses that hash to pick a start cell and a cycle through a grid of
 * cells, falling back to a serpentine order. SegmentIntersectsFrameInterior tests axis-aligned
 * segments against a frame's visible rectangle.
 */
namespace ZalvoTo.Shared.Services.Layout;

/// <summary>
/// Compact transparent-frame layout for the Organic Mind Map.
///
/// This intentionally does not reuse Mind Map Studio's loose physics.  Each
/// node is placed as a complete rectangular overlay instance, never scaled, and
/// every candidate is checked against all already accepted full rectangles.
/// Edges wait for final frames and are routed as orthogonal, bend-aware curves
/// around complete frames rather than through the visible text inside them.
///
/// The higher-level Organic planner supplies nodes in tree order.  Children are
/// therefore naturally attached to their parent through the supplied edges and
/// placed immediately after it, after branch-local constraints have been found.
/// No full connected-layout search is performed; a node is placed as soon as its
/// local gap constraint resolves and proceeds to the next item.
/// </summary>
public sealed partial class CompactOrganicLayoutService
{
    /// <summary>
    /// Input nodes must be supplied in deterministic, connected planning order:
    /// the first node is the root and each later node has exactly one supplied
    /// edge to an earlier node.  Children therefore arrive after their parent.
    /// </summary>
    public IReadOnlyDictionary<int, CompactOrganicLayoutFrame> Layout(
        IReadOnlyList<CompactOrganicLayoutItem> items,
        IReadOnlyList<CompactOrganicLayoutEdge> edges,
        double gridSize,
        double visibleInset,
        uint seed)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(edges);
        // Empty input returns before any sorting, so orderedItems[0] below always exists.
        if (items.Count == 0) return new Dictionary<int, CompactOrganicLayoutFrame>();

        // Index 0 maps to int.MinValue, so the root sorts first even if other indices are
        // negative. OrderBy is stable, so equal indices keep their input order.
        var orderedItems = items
            .OrderBy(item => item.Index == 0 ? int.MinValue : item.Index)
            .ToArray();
        // The four arrays are aligned with positions in orderedItems, not with item Index values.
        var widths = NormalizeDimensions(orderedItems, item => item.Width);
        var heights = NormalizeDimensions(orderedItems, item => item.Height);
        var visibleWidths = NormalizeDimensions(orderedItems, item => item.VisibleWidth);
        var visibleHeights = NormalizeDimensions(orderedItems, item => item.VisibleHeight);
        var placed = new Dictionary<int, CompactOrganicLayoutFrame>();
        var exposures = new Dictionary<int, int>();
        // Only the root is passed in, and its return value is discarded. The result is read from
        // placed, which ResolveFrame receives along with the set of all item indices.
        _ = ResolveFrame(
            orderedItems[0],
            edges,
            placed,
            orderedItems.Select(item => item.Index).ToHashSet(),
            widths,
            heights,
            visibleWidths,
            visibleHeights,
            visibleInset,
            gridSize,
            exposures,
            seed);
        // Each placed frame is rebuilt from its index, position and size and keyed by index,
        // inserted root first.
        return placed.Values
            .OrderBy(frame => frame.Index == 0 ? int.MinValue : frame.Index)
            .ToDictionary(
                frame => frame.Index,
                frame => new CompactOrganicLayoutFrame(frame.Index, frame.X, frame.Y, frame.Width, frame.Height));
    }

    private static uint Mix(int a, int b, uint seed)
    {
        // Unchecked lets each product wrap modulo 2^32, so the same a, b and seed always give the
        // same value.
        unchecked
        {
            uint value = seed;
            value = (value ^ (uint)a) * 0x9e3779b1u;
            value = (value ^ (uint)b) * 0x85ebca6bu;
            value ^= value >> 16;
            value *= 0x7feb352du;
            value ^= value >> 15;
            value *= 0x846ca68bu;
            value ^= value >> 16;
            return value;
        }
    }

    private static IReadOnlyList<(int X, int Y)> BuildCompactRoomCellOrder(
        int rowCount,
        int columnCount,
        uint seed,
        int variant)
    {
        // A zero or negative dimension gives an empty order without searching.
        if (rowCount <= 0 || columnCount <= 0) return [];

        // With more than two columns the start is column 1 or 2 of row 0. With one or two columns,
        // (columnCount - 1) / 2 is 0 in both cases.
        var startColumnChoices = columnCount > 2 ? new[] { 1, 2 } : [(columnCount - 1) / 2];
        // The same recipe picks the start column here and the returned cycle later. For example,
        // recipe 7 with choices {1, 2} gives 7 % 2 = 1, so column 2.
        var numericalRecipe = Mix(rowCount, columnCount, seed + (uint)variant);
        var startColumn = startColumnChoices[numericalRecipe % (uint)startColumnChoices.Length];
        var start = (0, startColumn);
        return BuildManhattanHamiltonCycle(rowCount, columnCount, start, numericalRecipe);
    }

    private static IReadOnlyList<(int X, int Y)> BuildManhattanHamiltonCycle(
        int rowCount,
        int columnCount,
        (int X, int Y) start,
        uint orderSeed)
    {
        var total = rowCount * columnCount;
        var exploredStates = 0;
        // exploredStates counts every search call, including calls that return at once. At 250,000
        // the search stops and keeps whatever cycles it has found.
        var stateLimit = 250_000;
        var used = new bool[rowCount, columnCount];
        used[start.X, start.Y] = true;
        var path = new List<(int X, int Y)> { start };
        var results = new List<IReadOnlyList<(int X, int Y)>>();
        var resultLimit = GetAlternativeMazeMaxVisits();

        IReadOnlyList<(int X, int Y)> neighbours((int X, int Y) cell)
        {
            // Order is up, left, right, down, with off-grid cells dropped. X is the row and Y the
            // column.
            return new (int X, int Y)[] { (cell.X - 1, cell.Y), (cell.X, cell.Y - 1), (cell.X, cell.Y + 1), (cell.X + 1, cell.Y) }
                .Where(candidate => candidate.X >= 0 && candidate.X < rowCount
                    && candidate.Y >= 0 && candidate.Y < columnCount)
                .ToArray();
        }

        int unusedDegree((int X, int Y) cell) =>
            neighbours(cell).Count(neighbour => !used[neighbour.X, neighbour.Y]);

        // Floods breadth-first from current across unused cells; used cells block, except current
        // itself. Returns false when some unused cell is unreachable, because the path could then
        // never cover it.
        bool canStillComplete((int X, int Y) current)
        {
            var frontier = new Queue<(int X, int Y)>();
            var reachable = new HashSet<(int X, int Y)> { current };
            frontier.Enqueue(current);

            while (frontier.Count > 0)
            {
                var cell = frontier.Dequeue();
                foreach (var neighbour in neighbours(cell))
                {
                    if (used[neighbour.X, neighbour.Y] && neighbour != current) continue;
                    if (!reachable.Add(neighbour)) continue;
                    frontier.Enqueue(neighbour);
                }
            }

            for (var row = 0; row < rowCount; row++)
            for (var column = 0; column < columnCount; column++)
            {
                var cell = (row, column);
                if (!used[row, column] && !reachable.Contains(cell)) return false;
            }
            return true;
        }

        void search((int X, int Y) current)
        {
            // The post-increment counts this call even when it is cut off.
            if (exploredStates++ >= stateLimit || results.Count >= resultLimit) return;
            if (path.Count == total)
            {
                // A full path becomes a result only if its last cell touches start, closing the
                // cycle. Adjacent cells alternate colour like a chessboard, so a grid with an odd
                // cell count never closes and falls back to the snake.
                if (neighbours(current).Contains(start)) results.Add(path.ToArray());
                return;
            }

            // Warnsdorff ordering tries cells with the fewest unused neighbours first. Ties break
            // by row-major position, so the order is deterministic.
            var candidates = neighbours(current)
                .Where(candidate => !used[candidate.X, candidate.Y])
                .OrderBy(candidate => unusedDegree(candidate)) // Warnsdorff
                .ThenBy(candidate => candidate.X * columnCount + candidate.Y)
                .ToArray();

            for (var index = 0; index < candidates.Length; index++)
            {
                var candidate = candidates[index];
                used[candidate.X, candidate.Y] = true;
                path.Add(candidate);

                var isComplete = path.Count == total;
                // An unused cell with no unused neighbours can only be entered last, from
                // candidate, and only a cell next to start could then close the cycle. Any other
                // such cell dooms this branch.
                var leavesDeadEnd = !isComplete && Enumerable.Range(0, rowCount)
                    .SelectMany(row => Enumerable.Range(0, columnCount).Select(column => (row, column)))
                    .Where(cell => !used[cell.row, cell.column])
                    .Any(cell => unusedDegree(cell) == 0 && !neighbours(cell).Contains(start));

                if (!leavesDeadEnd && (isComplete || canStillComplete(candidate)))
                {
                    search(candidate);
                }

                // Undoing the step restores used and path to the parent's state before the next
                // candidate is tried.
                path.RemoveAt(path.Count - 1);
                used[candidate.X, candidate.Y] = false;
                // Once the budget or result limit is hit, each level returns in turn.
                if (exploredStates >= stateLimit || results.Count >= resultLimit) return;
            }
        }

        search(start);
        // With no cycle found, the snake is used; its direction argument is true only when
        // orderSeed is 0.
        if (results.Count == 0) return BuildRowMajorSnake(
            rowCount,
            columnCount,
            Enumerable.Range(0, orderSeed == 0 ? 1 : 0).Any(_ => true));
        // For example, 3 found cycles and seed 7 pick index 7 % 3 = 1.
        return results[(int)(orderSeed % (uint)results.Count)];
    }

    private static IReadOnlyList<(int X, int Y)> BuildRowMajorSnake(
        int rowCount,
        int columnCount,
        bool firstDirection)
    {
        var result = new List<(int X, int Y)>(rowCount * columnCount);
        // When left is true, the row runs from column 0 upward; rows alternate. For a 2x3 grid
        // with true: (0,0),(0,1),(0,2),(1,2),(1,1),(1,0).
        var left = firstDirection;
        for (var row = 0; row < rowCount; row++)
        {
            var columns = left
                ? Enumerable.Range(0, columnCount)
                : Enumerable.Range(0, columnCount).Reverse();
            foreach (var column in columns)
            {
                result.Add((row, column));
            }
            left = !left;
        }
        return result;
    }

    private static bool SegmentIntersectsFrameInterior(
        double fromX,
        double fromY,
        double toX,
        double toY,
        VirtualFrame frame)
    {
        // A y-difference within 0.001 counts as horizontal; any other segment is tested as
        // vertical at fromX.
        if (Math.Abs(fromY - toY) <= 0.001)
        {
            // The bottom edge is VisibleTop minus VisibleHeight. The 0.001 margins make the tests
            // strict, so a segment lying on or ending at the border does not count.
            return fromY > frame.VisibleTop - frame.VisibleHeight + 0.001
                && fromY < frame.VisibleTop - 0.001
                && Math.Min(fromX, toX) < frame.VisibleRight - 0.001
                && Math.Max(fromX, toX) > frame.VisibleLeft + 0.001;
        }
        return fromX > frame.VisibleLeft + 0.001
            && fromX < frame.VisibleRight - 0.001
            && Math.Min(fromY, toY) < frame.VisibleTop - 0.001
            && Math.Max(fromY, toY) > frame.VisibleTop - frame.VisibleHeight + 0.001;
    }

    private static double[] NormalizeDimensions(
        IReadOnlyList<CompactOrganicLayoutItem> items,
        Func<CompactOrganicLayoutItem, double> selector)
    {
        var values = new double[items.Count];
        for (var index = 0; index < items.Count; index++)
        {
            var value = selector(items[index]);
            // NaN and infinities become 1, and anything below 1 is raised to 1. For example, 0.4
            // gives 1 and 120 stays 120.
            values[index] = double.IsFinite(value) ? Math.Max(1d, value) : 1d;
        }
        return values;
    }
}
