/*
 * Plans connector routes between laid-out frames and proposes offsets for moving a group of
 * frames, reading coordinates with Y growing upward so that a frame's bottom is its top minus its
 * height. An edge first tries a cubic Bezier from the right middle of the source frame to the left
 * middle of the target. If the polyline through its samples enters any obstacle, it scores
 * three-leg orthogonal routes built from coordinates offset from obstacle sides. If none of those
 * clears, it runs a turn-penalised shortest-path search over a sparse grid.
 * HasObstacleSafeProjectedPaths runs this for every edge and reports failure on the first edge
 * that gets no route.
 */
using System.Globalization;

namespace ZalvoTo.Shared.Services.Layout;

public sealed partial class CompactOrganicLayoutService
{
    /// <summary>
    /// Yields offsets to try for a group of frames, lazily, starting with no move and then ring by
    /// ring outward on a grid whose cells are about a third of the group's size.
    /// </summary>
    private static IEnumerable<(double Dx, double Dy)> EnumerateTranslationCandidates(
        double islandWidth,
        double islandHeight,
        double gridSize)
    {
        // The unmoved position comes first, so callers that stop at the first clear candidate keep
        // the layout as is when nothing collides.
        yield return (0d, 0d);

        // Each step is at least one grid cell and is passed through Quantize with the grid size,
        // so a small group still moves by whole cells.
        var horizontalStep = Quantize(Math.Max(gridSize, islandWidth / 3d), gridSize);
        var verticalStep = Quantize(Math.Max(gridSize, islandHeight / 3d), gridSize);
        for (var ring = 1; ring <= MaximumObstacleSearchRings; ring++)
        {
            // Keeps only cells on the square ring at Chebyshev distance ring, nearest by Manhattan
            // distance first, then right before left, up before down. For ring 1 this gives (1,0),
            // (0,1), (0,-1), (-1,0), then (1,1), (1,-1), (-1,1), (-1,-1).
            foreach (var candidate in Enumerable.Range(-ring, ring * 2 + 1)
                .SelectMany(x => Enumerable.Range(-ring, ring * 2 + 1).Select(y => (X: x, Y: y)))
                .Where(candidate => Math.Max(Math.Abs(candidate.X), Math.Abs(candidate.Y)) == ring)
                .OrderBy(candidate => Math.Abs(candidate.X) + Math.Abs(candidate.Y))
                .ThenBy(candidate => candidate.X < 0 ? 1 : 0)
                .ThenBy(candidate => candidate.Y < 0 ? 1 : 0)
                .ThenByDescending(candidate => Math.Abs(candidate.X))
                .ThenByDescending(candidate => candidate.Y)
                .ThenByDescending(candidate => candidate.X))
            {
                yield return (candidate.X * horizontalStep, candidate.Y * verticalStep);
            }
        }
    }

    /// <summary>
    /// Tests whether frame, shifted by the translation, overlaps obstacle; uses frame.Y as the top
    /// edge and subtracts the height for the bottom.
    /// </summary>
    private static bool Overlaps(
        VirtualFrame frame,
        VirtualFrame obstacle,
        double translateX,
        double translateY)
    {
        var left = frame.X + translateX;
        var right = left + frame.Width;
        var top = frame.Y + translateY;
        var bottom = top - frame.Height;
        // Strict comparisons mean rectangles that only share an edge do not count as overlapping.
        return left < obstacle.Right
            && right > obstacle.X
            && bottom < obstacle.Y
            && top > obstacle.Bottom;
    }

    /// <summary>
    /// Returns the straight-line distance between the nearest edges of two frames, or 0 when they
    /// overlap or touch on both axes. For example, X spans 0..10 and 13..20 with overlapping Y
    /// spans give dx 3, dy 0 and a gap of 3.
    /// </summary>
    private static double RectangleGap(VirtualFrame first, VirtualFrame second)
    {
        var dx = Math.Max(0, Math.Max(first.X, second.X) - Math.Min(first.Right, second.Right));
        var dy = Math.Max(0, Math.Max(first.Bottom, second.Bottom) - Math.Min(first.Y, second.Y));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Returns a route from the source frame's visible right middle to the target's visible left
    /// middle. It can be a 9-point Bezier sample, an orthogonal lane route, or the grid-search
    /// result. It is null only when that last fallback finds nothing.
    /// </summary>
    private static IReadOnlyList<LayoutPoint>? BuildProjectedEdgePath(
        VirtualFrame sourceFrame,
        VirtualFrame targetFrame,
        IReadOnlyList<VirtualFrame>? obstacles = null,
        double gridSize = 28d)
    {
        // A null obstacle list is treated as empty, so the Bezier samples are returned unchecked.
        obstacles ??= Array.Empty<VirtualFrame>();
        var source = new LayoutPoint(sourceFrame.VisibleRight, sourceFrame.VisibleCenterY);
        var target = new LayoutPoint(targetFrame.VisibleLeft, targetFrame.VisibleCenterY);
        var deltaX = target.X - source.X;
        var absoluteDeltaX = Math.Abs(deltaX);
        // When the target lies left of the source, the backward formula gives a larger handle so
        // the curve loops out and back. Otherwise the handle grows with the horizontal gap.
        var handleDistance = deltaX < 0
            ? CalculateBackwardBezierHandleDistance(absoluteDeltaX, Math.Abs(target.Y - source.Y))
            : CalculateBezierHandleDistance(absoluteDeltaX);
        var control1 = new LayoutPoint(source.X + handleDistance, source.Y);
        var control2 = new LayoutPoint(target.X - handleDistance, target.Y);
        // Samples the cubic Bezier at t = 0, 1/8, ... 1, so the first and last points equal source
        // and target exactly.
        var points = new LayoutPoint[9];
        for (var index = 0; index <= 8; index++)
        {
            var ratio = index / 8d;
            var inverse = 1d - ratio;
            var inverseSquared = inverse * inverse;
            var ratioSquared = ratio * ratio;
            points[index] = new LayoutPoint(
                inverseSquared * inverse * source.X
                + 3 * inverseSquared * ratio * control1.X
                + 3 * inverse * ratioSquared * control2.X
                + ratioSquared * ratio * target.X,
                inverseSquared * inverse * source.Y
                + 3 * inverseSquared * ratio * control1.Y
                + 3 * inverse * ratioSquared * control2.Y
                + ratioSquared * ratio * target.Y);
        }

        // Only the polyline joining the nine samples is tested against obstacle interiors.
        if (!obstacles.Any(obstacle => PolylineIntersectsFrameInterior(points, obstacle)))
        {
            return points;
        }

        // With the default grid of 28 the clearance is max(16, 18.2) = 18.2.
        var clearance = Math.Max(16d, gridSize * 0.65);
        // These four values are, in order, the smallest x, the largest x, the largest top and the
        // smallest bottom over all obstacles and both endpoints.
        var topBoundary = obstacles.Select(frame => frame.VisibleLeft).Append(source.X).Append(target.X).Min();
        var rightBoundary = obstacles.Select(frame => frame.VisibleRight).Append(source.X).Append(target.X).Max();
        var bottomBoundary = obstacles.Select(frame => frame.VisibleTop).Append(source.Y).Append(target.Y).Max();
        var topWorkspace = obstacles.Select(frame => frame.VisibleTop - frame.VisibleHeight).Append(source.Y).Append(target.Y).Min();
        // Candidate x values for the first vertical leg: obstacle sides pushed out by the
        // clearance, plus just right of the source and just right of everything. Only values at
        // least one clearance right of the source are kept, nearest first, so the route always
        // leaves the source heading right.
        var sourceOutward = obstacles.SelectMany(frame => new[] { frame.VisibleLeft - clearance, frame.VisibleRight + clearance })
            .Append(source.X + clearance)
            .Append(rightBoundary + clearance)
            .Where(value => value >= source.X + clearance - 0.001)
            .Distinct()
            .OrderBy(value => Math.Abs(value - source.X))
            .ThenBy(value => value)
            .Take(MaximumRouteEndpointCandidates)
            .ToArray();
        // Mirror of the source list: x values at least one clearance left of the target, including
        // one left of everything, so the route always enters the target from the left.
        var targetLead = obstacles.SelectMany(frame => new[] { frame.VisibleLeft - clearance, frame.VisibleRight + clearance })
            .Append(target.X - clearance)
            .Append(topBoundary - clearance)
            .Where(value => value <= target.X - clearance + 0.001)
            .Distinct()
            .OrderBy(value => Math.Abs(value - target.X))
            .ThenBy(value => value)
            .Take(MaximumRouteEndpointCandidates)
            .ToArray();
        // Horizontal lane heights just above and below each obstacle, plus one above and one below
        // everything. They are ordered by closeness to either endpoint's height, with higher lanes
        // first on ties.
        var lanes = obstacles.SelectMany(frame => new[] { frame.VisibleTop + clearance, frame.VisibleTop - frame.VisibleHeight - clearance })
            .Append(bottomBoundary + clearance)
            .Append(topWorkspace - clearance)
            .Distinct()
            .OrderBy(value => Math.Min(Math.Abs(value - source.Y), Math.Abs(value - target.Y)))
            .ThenByDescending(value => value)
            .Take(MaximumRouteLaneCandidates)
            .ToArray();
        var candidates = new List<(IReadOnlyList<LayoutPoint> Points, double Cost, string Signature)>();

        foreach (var sourceX in sourceOutward)
        {
            foreach (var targetX in targetLead)
            {
                foreach (var laneY in lanes)
                {
                    // Each combination forms source, out to sourceX, over to the lane, across to
                    // targetX, to the target's height, then into target. Coincident neighbours,
                    // such as when the lane equals the source height, collapse to one point.
                    var path = RemoveDuplicatePathPoints(new[]
                    {
                        source,
                        new LayoutPoint(sourceX, source.Y),
                        new LayoutPoint(sourceX, laneY),
                        new LayoutPoint(targetX, laneY),
                        new LayoutPoint(targetX, target.Y),
                        target
                    });
                    if (obstacles.Any(obstacle => PolylineIntersectsFrameInterior(path, obstacle)))
                    {
                        continue;
                    }

                    // Path length is the sum of Manhattan segment lengths; every segment is
                    // axis-aligned here, so this equals the drawn length.
                    var length = Enumerable.Range(1, path.Count - 1)
                        .Sum(index => Math.Abs(path[index].X - path[index - 1].X) + Math.Abs(path[index].Y - path[index - 1].Y));
                    // The invariant-culture signature with up to three decimals gives equal-cost
                    // routes a stable ordinal tie-break across runs and locales.
                    var signature = string.Join(
                        ",",
                        path.Select(point => string.Create(CultureInfo.InvariantCulture, $"{point.X:0.###}:{point.Y:0.###}")));
                    // Each interior point adds 0.35 grid to the cost. A 6-point route of length
                    // 300 on grid 28 costs 300 + 4 * 9.8 = 339.2, so routes with fewer corners win
                    // close contests.
                    candidates.Add((path, length + (path.Count - 2) * gridSize * 0.35, signature));
                }
            }
        }

        // FirstOrDefault yields null only when no lane route cleared every obstacle, and only then
        // is the grid search run.
        return candidates
            .OrderBy(candidate => candidate.Cost)
            .ThenBy(candidate => candidate.Signature, StringComparer.Ordinal)
            .Select(candidate => candidate.Points)
            .FirstOrDefault()
            ?? BuildOrthogonalProjectedEdgePath(source, target, obstacles, clearance, gridSize);
    }

    /// <summary>
    /// Runs Dijkstra over a sparse grid formed from obstacle sides offset by the clearance and the
    /// start and goal coordinates, stepping between adjacent grid lines. Returns the simplified
    /// path from source to target, or null when start or goal is inside an obstacle or the goal is
    /// unreachable.
    /// </summary>
    private static IReadOnlyList<LayoutPoint>? BuildOrthogonalProjectedEdgePath(
        LayoutPoint source,
        LayoutPoint target,
        IReadOnlyList<VirtualFrame> obstacles,
        double clearance,
        double gridSize)
    {
        // The search starts and ends one clearance outside the frames, so the route still leaves
        // rightward and enters leftward.
        var start = new LayoutPoint(source.X + clearance, source.Y);
        var goal = new LayoutPoint(target.X - clearance, target.Y);
        if (obstacles.Any(obstacle => PointIsInsideFrameInterior(start, obstacle)
            || PointIsInsideFrameInterior(goal, obstacle)))
        {
            return null;
        }

        var xCoordinates = obstacles.SelectMany(frame => new[] { frame.VisibleLeft - clearance, frame.VisibleRight + clearance })
            .Append(start.X)
            .Append(goal.X)
            .Distinct()
            .OrderBy(value => value)
            .ToArray();
        var yCoordinates = obstacles.SelectMany(frame => new[] { frame.VisibleTop + clearance, frame.VisibleTop - frame.VisibleHeight - clearance })
            .Append(start.Y)
            .Append(goal.Y)
            .Distinct()
            .OrderBy(value => value)
            .ToArray();
        // Start and goal coordinates were appended to the arrays, so these lookups normally find
        // them; the check returns null otherwise rather than indexing with -1.
        var startXIndex = Array.IndexOf(xCoordinates, start.X);
        var startYIndex = Array.IndexOf(yCoordinates, start.Y);
        var goalXIndex = Array.IndexOf(xCoordinates, goal.X);
        var goalYIndex = Array.IndexOf(yCoordinates, goal.Y);
        if (startXIndex < 0 || startYIndex < 0 || goalXIndex < 0 || goalYIndex < 0)
        {
            return null;
        }

        // States carry the direction of the last step: 0 only for the start, 1 horizontal, 2
        // vertical. This lets a turn be penalised at the state where it happens.
        var startState = (startXIndex, startYIndex, 0);
        var distances = new Dictionary<(int X, int Y, int Direction), double> { [startState] = 0d };
        var previous = new Dictionary<(int X, int Y, int Direction), (int X, int Y, int Direction)>();
        // The priority tuple compares cost first and then the grid indices and direction, so
        // equal-cost entries leave the queue in a fixed order.
        var pending = new PriorityQueue<(int X, int Y, int Direction), (double Cost, int X, int Y, int Direction)>();
        pending.Enqueue(startState, (0d, startXIndex, startYIndex, 0));
        (int X, int Y, int Direction)? reachedGoal = null;
        var directions = new[]
        {
            (DeltaX: 1, DeltaY: 0, Direction: 1),
            (DeltaX: -1, DeltaY: 0, Direction: 1),
            (DeltaX: 0, DeltaY: 1, Direction: 2),
            (DeltaX: 0, DeltaY: -1, Direction: 2)
        };

        // Entries are never removed when a cheaper path to a state is found; stale ones are
        // skipped when dequeued by comparing against the recorded distance.
        while (pending.TryDequeue(out var current, out var priority))
        {
            if (!distances.TryGetValue(current, out var registeredDistance)
                || priority.Cost > registeredDistance + 0.0001)
            {
                continue;
            }

            // The goal matches on grid position alone, whatever the arriving direction, and the
            // first one dequeued is the cheapest.
            if (current.X == goalXIndex && current.Y == goalYIndex)
            {
                reachedGoal = current;
                break;
            }

            foreach (var direction in directions)
            {
                var nextX = current.X + direction.DeltaX;
                var nextY = current.Y + direction.DeltaY;
                // A step is allowed only onto an existing grid line whose point and connecting
                // segment both stay outside every obstacle interior.
                if (nextX < 0 || nextX >= xCoordinates.Length || nextY < 0 || nextY >= yCoordinates.Length
                    || !PointClearsObstacleInterior(xCoordinates[nextX], yCoordinates[nextY], obstacles)
                    || !SegmentClearsObstacleInterior(
                        xCoordinates[current.X],
                        yCoordinates[current.Y],
                        xCoordinates[nextX],
                        yCoordinates[nextY],
                        obstacles))
                {
                    continue;
                }

                var next = (nextX, nextY, direction.Direction);
                var stepDistance = Math.Abs(xCoordinates[nextX] - xCoordinates[current.X])
                    + Math.Abs(yCoordinates[nextY] - yCoordinates[current.Y]);
                // Changing between horizontal and vertical adds 0.65 grid (18.2 at grid 28); the
                // first step from the start is never penalised. Long straight runs made of many
                // single steps add no penalty.
                var turnPenalty = current.Direction != 0 && current.Direction != direction.Direction
                    ? gridSize * 0.65
                    : 0;
                var distance = registeredDistance + stepDistance + turnPenalty;
                // A state is updated only when the new distance is lower by more than the
                // tolerance, which keeps rounding noise from re-queueing states.
                if (distances.TryGetValue(next, out var knownDistance) && knownDistance <= distance + 0.0001)
                {
                    continue;
                }

                distances[next] = distance;
                previous[next] = current;
                pending.Enqueue(next, (distance, nextX, nextY, direction.Direction));
            }
        }

        if (!reachedGoal.HasValue)
        {
            return null;
        }

        // Walks the previous links back from the goal; the start state has no link, so the loop
        // ends exactly when it is reached.
        var reversed = new List<LayoutPoint>();
        var cursor = reachedGoal.Value;
        while (true)
        {
            reversed.Add(new LayoutPoint(xCoordinates[cursor.X], yCoordinates[cursor.Y]));
            if (cursor.X == startState.startXIndex
                && cursor.Y == startState.startYIndex
                && cursor.Direction == startState.Item3)
            {
                break;
            }

            cursor = previous[cursor];
        }

        reversed.Reverse();
        // Adds the short clearance legs at both ends, then drops coincident and collinear points.
        return SimplifyOrthogonalPath(
            RemoveDuplicatePathPoints(new[] { source, start }.Concat(reversed).Concat(new[] { goal, target })));
    }

    /// <summary>
    /// Removes middle points that lie on one horizontal or vertical line with the last kept point
    /// and the next point. For example, (0,0), (5,0), (10,0), (10,4) becomes (0,0), (10,0), (10,4).
    /// Lists shorter than three are returned as given.
    /// </summary>
    private static IReadOnlyList<LayoutPoint> SimplifyOrthogonalPath(IReadOnlyList<LayoutPoint> points)
    {
        if (points.Count < 3)
        {
            return points;
        }

        var simplified = new List<LayoutPoint> { points[0] };
        // Comparing with the last kept point rather than the raw predecessor lets a whole
        // collinear run collapse to its two ends.
        for (var index = 1; index < points.Count - 1; index++)
        {
            var previous = simplified[^1];
            var current = points[index];
            var next = points[index + 1];
            var sameVertical = Math.Abs(previous.X - current.X) < 0.0001
                && Math.Abs(current.X - next.X) < 0.0001;
            var sameHorizontal = Math.Abs(previous.Y - current.Y) < 0.0001
                && Math.Abs(current.Y - next.Y) < 0.0001;
            if (!sameVertical && !sameHorizontal)
            {
                simplified.Add(current);
            }
        }

        simplified.Add(points[^1]);
        return simplified;
    }

    /// <summary>
    /// Returns false on the first edge that gets no route, and true otherwise. Edges whose source
    /// or target index has no frame are skipped.
    /// </summary>
    private static bool HasObstacleSafeProjectedPaths(
        IReadOnlyDictionary<int, VirtualFrame> frames,
        IReadOnlyList<CompactOrganicLayoutEdge> validEdges,
        double gridSize)
    {
        foreach (var edge in validEdges)
        {
            if (!frames.TryGetValue(edge.FromIndex, out var sourceFrame)
                || !frames.TryGetValue(edge.ToIndex, out var targetFrame))
            {
                continue;
            }

            // Every frame other than the edge's own two ends is an obstacle for that edge.
            var obstacles = frames.Values.Where(frame => frame.Index != edge.FromIndex && frame.Index != edge.ToIndex).ToArray();
            if (BuildProjectedEdgePath(sourceFrame, targetFrame, obstacles, gridSize) is null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Drops a point only when it equals the previous kept point within 0.0001 on both axes, so a
    /// non-adjacent repeat such as A, B, A is kept.
    /// </summary>
    private static IReadOnlyList<LayoutPoint> RemoveDuplicatePathPoints(IEnumerable<LayoutPoint> points)
    {
        var distinct = new List<LayoutPoint>();
        foreach (var point in points)
        {
            if (distinct.Count > 0
                && Math.Abs(distinct[^1].X - point.X) < 0.0001
                && Math.Abs(distinct[^1].Y - point.Y) < 0.0001)
            {
                continue;
            }

            distinct.Add(point);
        }

        return distinct;
    }

    /// <summary>
    /// The handle is 0.38 of the gap with a floor of 12, capped by 0.45 of the gap and by 180. Gap
    /// 20 gives 9, gap 100 gives 38, gap 600 gives 180, and gap 0 gives 0.
    /// </summary>
    private static double CalculateBezierHandleDistance(double absoluteDeltaX)
    {
        var positiveDeltaX = Math.Max(0, absoluteDeltaX);
        return Math.Min(
            180d,
            Math.Min(
                Math.Max(12d, positiveDeltaX * 0.38),
                positiveDeltaX * 0.45));
    }

    /// <summary>
    /// The handle is the larger of 0.22 of the horizontal gap and 0.35 of the vertical gap, kept
    /// within 84..260. For example, dx 400 and dy 100 give 88, while dx 100 and dy 0 give 84.
    /// </summary>
    private static double CalculateBackwardBezierHandleDistance(double absoluteDeltaX, double absoluteDeltaY)
    {
        return Math.Min(
            260d,
            Math.Max(
                84d,
                Math.Max(absoluteDeltaX * 0.22, absoluteDeltaY * 0.35)));
    }
}
