/*
 * Lays out a small directed task graph as left-to-right columns and returns null whenever a step
 * cannot produce a usable result. Generate first checks and normalizes the tasks, edges and entry
 * points. It then runs the Edgar graph-based generator on a level with one square room per task,
 * plus a virtual root joined to every entry, and keeps each room's coordinates. Those coordinates
 * only order tasks inside a column; the column itself comes from a longest-path rank computed by a
 * topological sort. The placement is checked for internal overlap and, if it hits an obstacle,
 * moved as one block until it is clear.
 */
using Edgar.GraphBasedGenerator.Grid2D;
using Edgar.GraphBasedGenerator.Common;
using Edgar.Geometry;
using System.Runtime.CompilerServices;
using System.Linq;

namespace ZalvoTo.Shared.Services.Layout;

public sealed class EdgarTaskGraphLayoutService
{
    /// <summary>
    /// Returned in every successful result together with LayoutVersion.
    /// </summary>
    public const string LayoutMode = "edgar-task-flow";
    public const string LayoutVersion = "edgar-task-flow-v2";
    /// <summary>
    /// Together with the upper bound of 20 in Generate, this limits the graph to 3 to 20 tasks.
    /// </summary>
    public const int MinimumTaskNodeCount = 3;

    /// <summary>
    /// Side length of the square room polygon given to Edgar for every room; only the relative room
    /// positions are used afterwards.
    /// </summary>
    private const int RoomSize = 10;
    /// <summary>
    /// Index of the extra room joined to each entry task, so Edgar receives one connected graph
    /// even with several entries; this room is filtered out of the positions.
    /// </summary>
    private const int VirtualRootIndex = -1;
    /// <summary>
    /// Added to the widest task of a column to get the step to the next column, and to the widest
    /// task overall for the horizontal obstacle shift.
    /// </summary>
    private const double HorizontalGap = 118;
    /// <summary>
    /// Space between stacked tasks in a column, and added to the tallest task for the vertical
    /// obstacle shift.
    /// </summary>
    private const double VerticalGap = 84;
    /// <summary>
    /// Padding kept between any task and any obstacle when testing for intersection.
    /// </summary>
    private const double ObstacleGap = 44;
    /// <summary>
    /// Attempts 1 to 8 shift right only; attempts 9 to 16 keep the largest right shift and also
    /// move down.
    /// </summary>
    private const int MaximumObstacleShifts = 16;
    private const int MaximumScaleAttempts = 6;

    public CompactOrganicLayoutResult? Generate(
        IReadOnlyList<CompactOrganicLayoutItem> items,
        IReadOnlyList<CompactOrganicLayoutEdge> edges,
        IReadOnlyList<CompactOrganicLayoutObstacle> obstacles,
        double anchorX,
        double anchorY,
        uint seed,
        IReadOnlyList<int>? entryIndices = null
    )
    {
        // A null list, fewer than 3 tasks or more than 20 tasks all return null.
        if (items == null || items.Count < MinimumTaskNodeCount || items.Count > 20)
        {
            return null;
        }

        try
        {
            // Null items are dropped and repeats of an Index collapse to one entry, so the count
            // check below rejects any list containing a null item or a repeated Index.
            var itemByIndex = items
                .Where(item => item != null)
                .GroupBy(item => item.Index)
                .ToDictionary(group => group.Key, group => group.First());

            if (itemByIndex.Count != items.Count)
            {
                return null;
            }

            var normalizedEdges = NormalizeEdges(edges, itemByIndex.Keys);
            // Without explicit entries, the entries are the sources of the normalized edges. If
            // every task has an incoming edge and no valid entry was supplied, nothing can be
            // joined to the root, so the method returns null.
            var normalizedEntries = NormalizeEntries(entryIndices, itemByIndex.Keys, normalizedEdges);
            if (normalizedEntries.Count == 0)
            {
                return null;
            }

            // One template and one room description are shared by the root and every task, so all
            // rooms have the same shape.
            var roomTemplate = new RoomTemplateGrid2D(
                PolygonGrid2D.GetSquare(RoomSize),
                new SimpleDoorModeGrid2D(2, 1)
            );
            var roomDescription = new RoomDescriptionGrid2D(isCorridor: false, new List<RoomTemplateGrid2D> { roomTemplate });
            var levelDescription = new LevelDescriptionGrid2D<int>();
            levelDescription.AddRoom(VirtualRootIndex, roomDescription);

            foreach (var item in items)
            {
                levelDescription.AddRoom(item.Index, roomDescription);
            }

            var connectionKeys = new HashSet<(int First, int Second)>();
            foreach (var entryIndex in normalizedEntries)
            {
                AddConnection(levelDescription, connectionKeys, VirtualRootIndex, entryIndex);
            }

            foreach (var edge in normalizedEdges)
            {
                AddConnection(levelDescription, connectionKeys, edge.FromIndex, edge.ToIndex);
            }

            // Caps the search at 2000 iterations or 300 ms; if no layout results, GenerateLayout's
            // null leads to a null return here.
            var configuration = new GraphBasedGeneratorConfiguration<int>
            {
                EarlyStopIfIterationsExceeded = 2000,
                EarlyStopIfTimeExceeded = TimeSpan.FromMilliseconds(300)
            };
            var generator = new GraphBasedGeneratorGrid2D<int>(levelDescription, configuration);
            // The unchecked cast wraps seeds above int.MaxValue to negative ints instead of
            // throwing, and gives a reproducible random source for each seed.
            generator.InjectRandomGenerator(new Random(unchecked((int)seed)));

            var layout = generator.GenerateLayout();
            if (layout == null)
            {
                return null;
            }

            // Skips the virtual root and keeps the first placed room per task; if any task has no
            // room, the count check below rejects the layout.
            var edgarPositions = layout.Rooms
                .Where(room => room.Room != VirtualRootIndex && itemByIndex.ContainsKey(room.Room))
                .GroupBy(room => room.Room)
                .ToDictionary(
                    group => group.Key,
                    group =>
                    {
                        var room = group.First();
                        return new RawPosition(
                            room.Position.X,
                            room.Position.Y
                        );
                    }
                );

            if (edgarPositions.Count != items.Count)
            {
                return null;
            }

            // Ranks follow edge direction, whereas Edgar saw the edges as undirected connections;
            // a cycle makes this return null.
            var ranks = BuildTopologicalRanks(itemByIndex.Keys, normalizedEdges);
            if (ranks == null)
            {
                return null;
            }

            var positions = BuildVelleLinDagPositions(
                edgarPositions,
                itemByIndex,
                ranks,
                anchorX,
                anchorY
            );
            // Any two tasks that come within 32 units of each other on both axes count as
            // overlapping.
            if (positions == null || HasInternalOverlap(positions, itemByIndex, 32))
            {
                return null;
            }

            // Math.Max(1, …) treats zero or negative sizes as 1.
            var maxWidth = items.Max(item => Math.Max(1, item.Width));
            var maxHeight = items.Max(item => Math.Max(1, item.Height));
            // Each shift step is one widest task plus gap horizontally and one tallest task plus
            // gap vertically; a null obstacle list is treated as empty.
            positions = ShiftAwayFromObstacles(
                positions,
                itemByIndex,
                obstacles ?? Array.Empty<CompactOrganicLayoutObstacle>(),
                maxWidth + HorizontalGap,
                maxHeight + VerticalGap
            );
            if (positions == null)
            {
                return null;
            }

            // Ranks start at 0, so the column count is the highest rank plus one; for example,
            // ranks 0, 1 and 2 give 3 layers.
            var layerCount = ranks.Values.DefaultIfEmpty().Max() + 1;
            // The 32 passed here is the same padding used in the overlap check above.
            return new CompactOrganicLayoutResult(
                true,
                LayoutMode,
                LayoutVersion,
                seed,
                layerCount,
                normalizedEdges.Count,
                32,
                maxWidth + HorizontalGap,
                positions
            );
        }
        catch (Exception exception)
        {
            // Any exception from Edgar or from the steps above is logged by message only and
            // becomes a null result, the same outcome as any other rejection.
            Console.WriteLine($"[EdgarTaskGraphLayout] Edgar layout skipped: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Drops null edges, self-loops and edges with an endpoint that is not a task. It keeps the
    /// first edge of each directed (from, to) pair in input order, so A→B and B→A both remain.
    /// </summary>
    private static List<CompactOrganicLayoutEdge> NormalizeEdges(
        IReadOnlyList<CompactOrganicLayoutEdge> edges,
        IEnumerable<int> nodeIndices
    )
    {
        var nodeSet = nodeIndices.ToHashSet();

        return (edges ?? Array.Empty<CompactOrganicLayoutEdge>())
            .Where(edge =>
                edge != null &&
                edge.FromIndex != edge.ToIndex &&
                nodeSet.Contains(edge.FromIndex) &&
                nodeSet.Contains(edge.ToIndex)
            )
            .GroupBy(edge => (edge.FromIndex, edge.ToIndex))
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Explicit entries take priority: unknown indices and repeats are removed, keeping input
    /// order. Only when none survive does it fall back to every task with no incoming edge, in
    /// ascending order; for example, edges 1→2 and 3→2 give entries [1, 3].
    /// </summary>
    private static List<int> NormalizeEntries(
        IReadOnlyList<int>? entryIndices,
        IEnumerable<int> nodeIndices,
        IReadOnlyList<CompactOrganicLayoutEdge> edges
    )
    {
        var nodeSet = nodeIndices.ToHashSet();
        var selected = (entryIndices ?? Array.Empty<int>())
            .Where(nodeSet.Contains)
            .Distinct()
            .ToList();

        if (selected.Count > 0)
        {
            return selected;
        }

        var hasIncoming = edges.Select(edge => edge.ToIndex).ToHashSet();
        return nodeSet
            .Where(index => !hasIncoming.Contains(index))
            .OrderBy(index => index)
            .ToList();
    }

    /// <summary>
    /// Passes each unordered pair to Edgar once. The key orders the two indices so (5,2) and (2,5)
    /// match, and the direction of the first call is the one passed on.
    /// </summary>
    private static void AddConnection(
        LevelDescriptionGrid2D<int> levelDescription,
        ISet<(int First, int Second)> connectionKeys,
        int first,
        int second
    )
    {
        var key = first < second ? (first, second) : (second, first);
        if (!connectionKeys.Add(key))
        {
            return;
        }

        levelDescription.AddConnection(first, second);
    }

    /// <summary>
    /// Kahn's algorithm, where a task's rank is the longest path to it from any source. The ready
    /// set is a SortedSet, so ties are processed smallest index first. If a cycle stops some task
    /// from reaching zero incoming edges, processed stays below the task count and the method
    /// returns null.
    /// </summary>
    private static Dictionary<int, int>? BuildTopologicalRanks(
        IEnumerable<int> nodeIndices,
        IReadOnlyList<CompactOrganicLayoutEdge> edges
    )
    {
        var indices = nodeIndices.Distinct().OrderBy(index => index).ToArray();
        if (indices.Length == 0)
        {
            return null;
        }

        var nodeSet = indices.ToHashSet();
        var outgoing = indices.ToDictionary(index => index, _ => new List<int>());
        var incomingCount = indices.ToDictionary(index => index, _ => 0);

        foreach (var edge in edges)
        {
            if (nodeSet.Contains(edge.FromIndex) && nodeSet.Contains(edge.ToIndex))
            {
                outgoing[edge.FromIndex].Add(edge.ToIndex);
                incomingCount[edge.ToIndex]++;
            }
        }

        var readyQueue = new SortedSet<int>(
            incomingCount.Where(pair => pair.Value == 0).Select(pair => pair.Key)
        );
        var ranks = indices.ToDictionary(index => index, _ => 0);
        var processed = 0;

        while (readyQueue.Count > 0)
        {
            var index = readyQueue.Min;
            readyQueue.Remove(index);
            processed++;

            foreach (var target in outgoing[index].Distinct().OrderBy(item => item))
            {
                // Max keeps the longest path. For example, with edges 1→2, 1→3 and 3→2, task 2
                // first gets rank 1 from task 1, then rank 2 when task 3 (rank 1) is processed.
                ranks[target] = Math.Max(ranks[target], ranks[index] + 1);
                if (--incomingCount[target] == 0)
                {
                    readyQueue.Add(target);
                }
            }
        }

        return processed == indices.Length ? ranks : null;
    }

    /// <summary>
    /// Places each rank in its own column from anchorX rightwards and stacks that column's tasks
    /// downward. Returns null if the position, task and rank maps differ in size.
    /// </summary>
    private static Dictionary<int, CompactOrganicLayoutPosition>? BuildVelleLinDagPositions(
        IReadOnlyDictionary<int, RawPosition> edgarPositions,
        IReadOnlyDictionary<int, CompactOrganicLayoutItem> items,
        IReadOnlyDictionary<int, int> ranks,
        double anchorX,
        double anchorY
    )
    {
        if (edgarPositions.Count != items.Count || ranks.Count != items.Count)
        {
            return null;
        }

        var layers = ranks
            .GroupBy(pair => pair.Value)
            .OrderBy(group => group.Key)
            .ToArray();

        if (layers.Length == 0)
        {
            return null;
        }

        // A column's width is its widest task. Its height is the sum of its tasks' heights plus
        // one VerticalGap between each pair of neighbours.
        var widthByRank = layers.ToDictionary(
            group => group.Key,
            group => group.Max(pair => Math.Max(1, items[pair.Key].Width))
        );
        var heightByRank = layers.ToDictionary(
            group => group.Key,
            group =>
            {
                var indices = group.Select(pair => pair.Key).ToArray();
                return indices.Sum(index => Math.Max(1, items[index].Height)) + Math.Max(0, indices.Length - 1) * VerticalGap;
            }
        );
        var maximumLayerHeight = heightByRank.Values.DefaultIfEmpty().Max();

        // For example, column widths 200 then 150 with anchorX 0 put rank 0 at x 0 and rank 1 at x
        // 318.
        var x = anchorX;
        var xByRank = new Dictionary<int, double>();
        foreach (var layer in layers)
        {
            xByRank[layer.Key] = x;
            x += widthByRank[layer.Key] + HorizontalGap;
        }

        var positions = new Dictionary<int, CompactOrganicLayoutPosition>();
        foreach (var layer in layers)
        {
            // Edgar's placement sets only the order inside a column: top to bottom by Edgar Y,
            // then by X, then by index to break ties.
            var orderedIndices = layer
                .Select(pair => pair.Key)
                .OrderBy(index => edgarPositions[index].Y)
                .ThenBy(index => edgarPositions[index].X)
                .ThenBy(index => index)
                .ToArray();
            // Centres each column against the tallest one. For example, heights 40 and 60 give 40
            // + 60 + 84 = 184, and with a tallest column of 368 the first task starts at anchorY +
            // 92.
            var y = anchorY + (maximumLayerHeight - heightByRank[layer.Key]) / 2d;

            foreach (var index in orderedIndices)
            {
                positions[index] = new CompactOrganicLayoutPosition(xByRank[layer.Key], y);
                y += Math.Max(1, items[index].Height) + VerticalGap;
            }
        }

        return positions;
    }

    /// <summary>
    /// Compares each unordered pair once and stops at the first pair closer than the padding. It
    /// uses the raw Width and Height, without the minimum of 1 applied elsewhere.
    /// </summary>
    private static bool HasInternalOverlap(
        IReadOnlyDictionary<int, CompactOrganicLayoutPosition> positions,
        IReadOnlyDictionary<int, CompactOrganicLayoutItem> items,
        double padding
    )
    {
        var indices = positions.Keys.ToArray();
        for (var firstOffset = 0; firstOffset < indices.Length; firstOffset++)
        {
            for (var secondOffset = firstOffset + 1; secondOffset < indices.Length; secondOffset++)
            {
                var firstIndex = indices[firstOffset];
                var secondIndex = indices[secondOffset];
                if (RectanglesOverlap(
                    positions[firstIndex].X,
                    positions[firstIndex].Y,
                    items[firstIndex].Width,
                    items[firstIndex].Height,
                    positions[secondIndex].X,
                    positions[secondIndex].Y,
                    items[secondIndex].Width,
                    items[secondIndex].Height,
                    padding
                ))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Moves the whole layout as one block, so relative positions are kept, and returns the input
    /// unchanged if nothing intersects. For example, with shiftX 318, attempt 3 moves right by 954
    /// and attempt 10 moves right by 2544 and down by twice shiftY. If all 16 attempts still
    /// intersect, the method returns null.
    /// </summary>
    private static Dictionary<int, CompactOrganicLayoutPosition>? ShiftAwayFromObstacles(
        Dictionary<int, CompactOrganicLayoutPosition> positions,
        IReadOnlyDictionary<int, CompactOrganicLayoutItem> items,
        IReadOnlyList<CompactOrganicLayoutObstacle> obstacles,
        double shiftX,
        double shiftY
    )
    {
        if (obstacles.Count == 0 || !IntersectsAnyObstacle(positions, items, obstacles))
        {
            return positions;
        }

        for (var attempt = 1; attempt <= MaximumObstacleShifts; attempt++)
        {
            var useXShift = attempt <= 8;
            var offsetX = useXShift ? shiftX * attempt : shiftX * 8;
            var offsetY = useXShift ? 0 : shiftY * (attempt - 8);
            var shifted = positions.ToDictionary(
                pair => pair.Key,
                pair => new CompactOrganicLayoutPosition(
                    pair.Value.X + offsetX,
                    pair.Value.Y + offsetY
                )
            );

            if (!IntersectsAnyObstacle(shifted, items, obstacles))
            {
                return shifted;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns true as soon as any task comes within ObstacleGap of any obstacle.
    /// </summary>
    private static bool IntersectsAnyObstacle(
        IReadOnlyDictionary<int, CompactOrganicLayoutPosition> positions,
        IReadOnlyDictionary<int, CompactOrganicLayoutItem> items,
        IReadOnlyList<CompactOrganicLayoutObstacle> obstacles
    )
    {
        foreach (var position in positions)
        {
            var item = items[position.Key];
            foreach (var obstacle in obstacles)
            {
                if (RectanglesOverlap(
                    position.Value.X,
                    position.Value.Y,
                    item.Width,
                    item.Height,
                    obstacle.X,
                    obstacle.Y,
                    obstacle.Width,
                    obstacle.Height,
                    ObstacleGap
                ))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Axis-aligned test with the padding added to both extents, so two rectangles overlap unless
    /// one axis separates them by at least the padding. The comparisons are strict: a first
    /// rectangle at x 0 with width 100 and a second at x 132, with padding 32, do not overlap
    /// because 132 &gt; 132 is false.
    /// </summary>
    private static bool RectanglesOverlap(
        double firstX,
        double firstY,
        double firstWidth,
        double firstHeight,
        double secondX,
        double secondY,
        double secondWidth,
        double secondHeight,
        double padding
    )
    {
        return firstX < secondX + secondWidth + padding &&
            firstX + firstWidth + padding > secondX &&
            firstY < secondY + secondHeight + padding &&
            firstY + firstHeight + padding > secondY;
    }

    /// <summary>
    /// Edgar room coordinates, kept only to order tasks within a column.
    /// </summary>
    private sealed record RawPosition(double X, double Y);
}
