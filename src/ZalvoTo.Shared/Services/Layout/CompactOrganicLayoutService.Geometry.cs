/*
 * Geometry and fallback helpers for the layout service, in a coordinate system where Y grows
 * upward: a frame's Y is its top edge and its bottom is Y minus Height. The intersection tests
 * reduce polylines and frame rectangles to pairwise segment checks that count touching as
 * crossing. Bounds, signature, key, hash and mixing helpers turn frame positions into comparable
 * values. When the main layout is not used, BuildSafeFlowFallback lays items in one row, asks
 * FindObstacleFreeTranslation for an offset, and returns an empty failed result if none is found.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace ZalvoTo.Shared.Services.Layout;

/// <summary>
/// Computes compact, stable, bounded positions for primary managed flows.
/// </summary>
public sealed partial class CompactOrganicLayoutService
{
    /// <summary>
    /// Tests each consecutive point pair as a segment, so a path with fewer than two points never
    /// intersects.
    /// </summary>
    private static bool PolylineIntersectsFrameInterior(
        IReadOnlyList<LayoutPoint> path,
        VirtualFrame frame)
    {
        for (var index = 1; index < path.Count; index++)
        {
            if (SegmentIntersectsFrameInterior(
                path[index - 1].X,
                path[index - 1].Y,
                path[index].X,
                path[index].Y,
                frame))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compares every segment of the first path with every segment of the second, so cost grows
    /// with the product of their lengths. Shared endpoints or collinear overlap count as
    /// intersections.
    /// </summary>
    private static bool PolylinesIntersect(
        IReadOnlyList<LayoutPoint> first,
        IReadOnlyList<LayoutPoint> second)
    {
        for (var firstIndex = 1; firstIndex < first.Count; firstIndex++)
            for (var secondIndex = 1; secondIndex < second.Count; secondIndex++)
            {
                if (SegmentsIntersect(
                    first[firstIndex - 1].X,
                    first[firstIndex - 1].Y,
                    first[firstIndex].X,
                    first[firstIndex].Y,
                    second[secondIndex - 1].X,
                    second[secondIndex - 1].Y,
                    second[secondIndex].X,
                    second[secondIndex].Y))
                {
                    return true;
                }
            }

        return false;
    }

    private static bool SegmentIntersectsFrameInterior(
        double x1,
        double y1,
        double x2,
        double y2,
        VirtualFrame frame)
    {
        // Shrinks the visible rectangle by 0.001 on each side, so a segment that only runs along
        // or touches the boundary does not count as entering the interior.
        var left = frame.VisibleLeft + 0.001;
        var right = frame.VisibleRight - 0.001;
        var top = frame.VisibleTop - 0.001;
        var bottom = frame.VisibleTop - frame.VisibleHeight + 0.001;
        // A frame with no visible size (VisibleWidth and VisibleHeight default to 0) gives left >
        // right here, so nothing can enter it.
        if (left >= right || bottom >= top)
        {
            return false;
        }

        // An endpoint strictly inside is enough. This also catches segments lying wholly inside,
        // which cross no edge. && binds tighter than ||, so each line is one endpoint's test.
        if (x1 > left && x1 < right && y1 > bottom && y1 < top ||
            x2 > left && x2 < right && y2 > bottom && y2 < top)
        {
            return true;
        }

        // Otherwise the segment must cross one of the four shrunken edges. For example,
        // (-10,5)→(20,5) against a visible box 0..10 by 0..10 crosses the left edge.
        return SegmentsIntersect(x1, y1, x2, y2, left, bottom, right, bottom) ||
            SegmentsIntersect(x1, y1, x2, y2, right, bottom, right, top) ||
            SegmentsIntersect(x1, y1, x2, y2, right, top, left, top) ||
            SegmentsIntersect(x1, y1, x2, y2, left, top, left, bottom);
    }

    private static bool SegmentsIntersect(
        double ax,
        double ay,
        double bx,
        double by,
        double cx,
        double cy,
        double dx,
        double dy)
    {
        var epsilon = 0.000001;

        // Z component of (q−p)×(r−p): positive or negative depending on which side of line pq the
        // point r lies, near zero when collinear.
        static double Cross(double px, double py, double qx, double qy, double rx, double ry)
            => (qx - px) * (ry - py) - (qy - py) * (rx - px);

        // Only a bounding-box check. It is meaningful because callers use it only after the cross
        // product shows the three points are collinear.
        static bool IsOnSegment(double px, double py, double qx, double qy, double rx, double ry)
            => qx >= Math.Min(px, rx) - 0.000001 &&
                qx <= Math.Max(px, rx) + 0.000001 &&
                qy >= Math.Min(py, ry) - 0.000001 &&
                qy <= Math.Max(py, ry) + 0.000001;

        var abC = Cross(ax, ay, bx, by, cx, cy);
        var abD = Cross(ax, ay, bx, by, dx, dy);
        var cdA = Cross(cx, cy, dx, dy, ax, ay);
        var cdB = Cross(cx, cy, dx, dy, bx, by);
        // Proper crossing: C and D lie strictly on opposite sides of AB, and A and B strictly on
        // opposite sides of CD. For A(0,0), B(2,2), C(0,2), D(2,0): abC = 4 and abD = −4.
        if ((abC > epsilon && abD < -epsilon || abC < -epsilon && abD > epsilon) &&
            (cdA > epsilon && cdB < -epsilon || cdA < -epsilon && cdB > epsilon))
        {
            return true;
        }

        // Contact cases: an endpoint lies on the other segment's line and within its extent. This
        // makes T-junctions, shared endpoints and collinear overlaps count as intersecting.
        return Math.Abs(abC) <= epsilon && IsOnSegment(ax, ay, cx, cy, bx, by) ||
            Math.Abs(abD) <= epsilon && IsOnSegment(ax, ay, dx, dy, bx, by) ||
            Math.Abs(cdA) <= epsilon && IsOnSegment(cx, cy, ax, ay, dx, dy) ||
            Math.Abs(cdB) <= epsilon && IsOnSegment(cx, cy, bx, by, dx, dy);
    }

    /// <summary>
    /// Outer frame with a padded size, plus a visible rectangle inset from its top-left corner.
    /// Because Y points up, insets move right and down.
    /// </summary>
    private readonly record struct VirtualFrame(
        int Index,
        double X,
        double Y,
        double Width,
        double Height,
        double VisibleWidth = 0,
        double VisibleHeight = 0,
        double VisibleInsetX = 0,
        double VisibleInsetY = 0)
    {
        public double Right => X + Width;
        public double Bottom => Y - Height;
        public double CenterX => X + Width / 2;
        public double CenterY => Y - Height / 2;
        public double VisibleLeft => X + VisibleInsetX;
        public double VisibleRight => VisibleLeft + VisibleWidth;
        public double VisibleTop => Y - VisibleInsetY;
        public double VisibleCenterX => VisibleLeft + VisibleWidth / 2;
        public double VisibleCenterY => VisibleTop - VisibleHeight / 2;
    }

    private sealed partial record LayoutStructure(
        int RootIndex,
        IReadOnlyList<int> Order,
        IReadOnlyList<CompactOrganicLayoutEdge> StructuralEdges,
        IReadOnlySet<(int From, int To)> StructuralEdgeKeys,
        IReadOnlySet<(int From, int To)> DirectionalEdgeKeys,
        IReadOnlyDictionary<int, int> RankByIndex,
        IReadOnlyDictionary<int, int> ComponentByIndex,
        IReadOnlyDictionary<int, int> ParentByIndex,
        IReadOnlyDictionary<int, IReadOnlyList<int>> Adjacency);

    /// <summary>
    /// With no frames, returns a unit box (0,1,1,0) instead of failing on Min/Max of an empty
    /// sequence.
    /// </summary>
    private static LayoutBounds GetBounds(IEnumerable<VirtualFrame> frames)
    {
        var values = frames.ToArray();
        if (values.Length == 0)
        {
            return new(0, 1, 1, 0);
        }

        return new(
            values.Min(frame => frame.X),
            values.Max(frame => frame.Right),
            values.Max(frame => frame.Y),
            values.Min(frame => frame.Bottom));
    }

    /// <summary>
    /// Orders entries by index and formats each as index:x,y with at most three decimals in
    /// invariant culture, joined by "|". An example is "1:0,10|2:12.5,10". Positions differing by
    /// under 0.0005 yield the same signature.
    /// </summary>
    private static string BuildSignature(IReadOnlyDictionary<int, VirtualFrame> frames)
    {
        return string.Join(
            "|",
            frames.OrderBy(entry => entry.Key)
                .Select(entry => string.Create(
                    CultureInfo.InvariantCulture,
                    $"{entry.Key}:{entry.Value.X:0.###},{entry.Value.Y:0.###}")));
    }

    /// <summary>
    /// Uses only position, not index, so two frames at the same rounded spot share a key.
    /// </summary>
    private static string BuildFrameKey(VirtualFrame frame)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"{frame.X:0.###},{frame.Y:0.###}");

    /// <summary>
    /// Order-independent pair: (3,1) and (1,3) both become (1,3).
    /// </summary>
    private static (int Left, int Right) NormalizeEdgeKey(int first, int second)
        => first <= second ? (first, second) : (second, first);

    /// <summary>
    /// Folds the high and low 32 bits of both doubles. 0.0 and −0.0 have different bits and so hash
    /// differently.
    /// </summary>
    private static int HashCoordinate(double x, double y)
    {
        var x64 = BitConverter.DoubleToInt64Bits(x);
        var y64 = BitConverter.DoubleToInt64Bits(y);
        return unchecked((int)(x64 ^ (x64 >> 32) ^ y64 ^ (y64 >> 32)));
    }

    /// <summary>
    /// Squared distance avoids a square root and keeps the same ordering for comparisons.
    /// </summary>
    private static double DistanceSquared(
        double x1,
        double y1,
        double x2,
        double y2)
    {
        var dx = x1 - x2;
        var dy = y1 - y2;
        return dx * dx + dy * dy;
    }

    private static CompactOrganicLayoutResult BuildSafeFlowFallback(
        IReadOnlyList<CompactOrganicLayoutItem> items,
        IReadOnlyList<CompactOrganicLayoutObstacle> obstacles,
        double anchorX,
        double anchorY,
        uint seed,
        double padding,
        double gridSize,
        string reason)
    {
        var frames = new List<VirtualFrame>(items.Count);
        // Starting one padding left and above the anchor puts the first item's visible top-left
        // exactly on the anchor. With anchor (100,200) and padding 8, the frame is at (92,208) and
        // its visible corner is at (100,200).
        var nextX = NumberOrZero(anchorX) - padding;
        var nextY = NumberOrZero(anchorY) + padding;
        foreach (var item in items.OrderBy(item => item.Index))
        {
            // Non-finite or sub-1 sizes become at least 1.
            var visibleWidth = Math.Max(1, NumberOrZero(item.Width));
            var visibleHeight = Math.Max(1, NumberOrZero(item.Height));
            // Pads both sides, then rounds up to the grid. A width of 30 with padding 8 and grid
            // 16 gives 46, which rounds up to 48.
            var width = Quantize(visibleWidth + padding * 2, gridSize);
            var height = Quantize(visibleHeight + padding * 2, gridSize);
            var frame = new VirtualFrame(
                item.Index,
                nextX,
                nextY,
                width,
                height,
                visibleWidth,
                visibleHeight,
                padding,
                padding);
            frames.Add(frame);
            // Each frame starts at the previous frame's right edge, so padded frames abut in a
            // single row.
            nextX = frame.Right;
        }

        if (frames.Count != items.Count)
        {
            return Fallback(seed, padding, gridSize, reason);
        }

        var bounds = GetBounds(frames);
        var translation = FindObstacleFreeTranslation(
            frames,
            obstacles,
            bounds.Width,
            bounds.Height,
            gridSize,
            padding);
        if (translation is null)
        {
            return Fallback(seed, padding, gridSize, reason);
        }

        // Reported positions are visible top-left corners shifted by the translation. ToDictionary
        // throws if two items share an Index.
        var positions = frames.ToDictionary(
            frame => frame.Index,
            frame => new CompactOrganicLayoutPosition(
                frame.VisibleLeft + translation.Value.Dx,
                frame.VisibleTop + translation.Value.Dy));
        return new CompactOrganicLayoutResult(
            true,
            "flow",
            LayoutVersion,
            seed,
            0,
            0,
            padding,
            gridSize,
            positions,
            reason);
    }

    /// <summary>
    /// Same result shape as the success path, but flagged false and with no positions.
    /// </summary>
    private static CompactOrganicLayoutResult Fallback(
        uint seed,
        double padding,
        double gridSize,
        string reason)
        => new(
            false,
            "flow",
            LayoutVersion,
            seed,
            0,
            0,
            padding,
            gridSize,
            new Dictionary<int, CompactOrganicLayoutPosition>(),
            reason);

    /// <summary>
    /// Rounds up to the next multiple of gridSize.
    /// </summary>
    private static double Quantize(double value, double gridSize)
        => Math.Ceiling(value / gridSize) * gridSize;

    /// <summary>
    /// Rounds to the nearest multiple of step, treating steps below 1 as 1. Midpoints go away from
    /// zero: 2.5 becomes 3 and −2.5 becomes −3.
    /// </summary>
    private static double Snap(double value, double step)
        => Math.Round(value / Math.Max(1, step), MidpointRounding.AwayFromZero) * Math.Max(1, step);

    private static uint Mix(int first, int second, uint seed)
    {
        unchecked
        {
            // * binds tighter than ^, so this is seed ^ (first*C1) ^ (second*C2). unchecked lets
            // the products wrap.
            var value = (int)seed ^ first * (int)0x9E3779B9 ^ second * unchecked((int)0x85EBCA6B);
            // Two xor-shift-multiply rounds using the unsigned shift >>> spread the bits. The same
            // inputs always give the same value.
            value = (value ^ (value >>> 16)) * 0x7FEB352D;
            return (uint)(value ^ (value >>> 15));
        }
    }

    /// <summary>
    /// Maps NaN and infinities to 0 so that later arithmetic stays finite.
    /// </summary>
    private static double NumberOrZero(double value)
        => double.IsFinite(value) ? value : 0;
}
