/*
 * Computes new positions so that requested frames fit on a canvas without collisions, pushing
 * other frames only to the right. Requested frames replace existing frames with the same id. Each
 * requested frame is first settled past fixed frames and then pinned itself. A breadth-first pass
 * follows: every placed frame pushes any overlapping movable frame, and that frame is queued to
 * push others in turn. A shared comparison counter caps the total work, and any failure throws
 * rather than returning a partial map.
 */
namespace ZalvoTo.Shared.Services.Layout;

public static class CanvasExpansionLayoutService
{
    /// <summary>
    /// Minimum clearance between frames; Overlaps treats anything closer than this as a collision.
    /// </summary>
    public const double Gap = 48;
    private const double CoordinateLimit = 1_000_000;
    private const int MaxComparisons = 1_500_000;

    public static IReadOnlyDictionary<Guid, CanvasSpaceFrame> Expand(IReadOnlyList<CanvasSpaceFrame> existing, IReadOnlyList<CanvasSpaceFrame> requested)
    {
        // Rejects oversized inputs, invalid geometry and duplicate ids in either list before any
        // work begins.
        if (existing.Count > 4096 || requested.Count > 512 ||
            existing.Any(f => !Valid(f)) ||
            requested.Any(f => !Valid(f)) ||
            existing.Select(f => f.Id).Distinct().Count() != existing.Count ||
            requested.Select(f => f.Id).Distinct().Count() != requested.Count)
            throw new InvalidOperationException("The Canvas layout has invalid geometry or exceeds this bounded edit.");

        var ids = requested.Select(f => f.Id).ToHashSet();
        var frames = existing.Where(f => !ids.Contains(f.Id)).ToDictionary(f => f.Id);
        // Immovable existing frames. Requested frames join this set once placed, so no later frame
        // can push them.
        var pinned = frames.Values.Where(f => !f.Movable).Select(f => f.Id).ToHashSet();
        var setbacks = new Dictionary<Guid, CanvasSpaceFrame>();
        var pending = new Queue<Guid>();
        var comparisons = 0;

        bool Overlaps(CanvasSpaceFrame a, CanvasSpaceFrame b)
        {
            // Shadows the static Overlaps, so every test made inside Expand counts toward
            // MaxComparisons.
            if (++comparisons > MaxComparisons) throw new InvalidOperationException("The Canvas cannot safely make room within this edit. No positions changed.");
            return CanvasExpansionLayoutService.Overlaps(a, b);
        }

        CanvasSpaceFrame Settle(CanvasSpaceFrame frame)
        {
            // Each collision moves the frame past one pinned frame, so pinned.Count + 1 attempts
            // bound the search.
            for (var attempt = 0; attempt <= pinned.Count; attempt++)
            {
                var collision = pinned.Select(id => frames[id])
                    .OrderBy(f => f.X).ThenBy(f => f.Id)
                    .FirstOrDefault(other => other.Id != frame.Id && Overlaps(frame, other));
                if (collision is null) return frame;
                // E.g. a collision at X=0 with Width=380 moves the frame to X=428.
                frame = frame with { X = collision.X + collision.Width + Gap };
                if (!Valid(frame)) throw new InvalidOperationException("The Canvas has no safe room for this edit.");
            }
            throw new InvalidOperationException("Could not reserve a collision-free Canvas area.");
        }

        foreach (var frame in requested)
        {
            var moved = Settle(frame);
            frames.Add(moved.Id, moved);
            pinned.Add(moved.Id);
            setbacks[moved.Id] = moved;
            pending.Enqueue(moved.Id);
        }

        while (pending.TryDequeue(out var id))
        {
            var source = frames[id];
            // Only unpinned frames are pushed, and the array snapshots them before frames is
            // updated inside the loop.
            foreach (var other in frames.Values.Where(f => f.Id != id && !pinned.Contains(f.Id)).OrderBy(f => f.X).ThenBy(f => f.Id).ToArray())
            {
                if (!Overlaps(source, other)) continue;
                // Moved frames stay unpinned, so a later source can push them again.
                var moved = Settle(other with { X = source.X + source.Width + Gap });
                // Settle validates only after its own shifts, so this check catches a first push
                // that already leaves the coordinate range.
                if (!Valid(moved)) throw new InvalidOperationException("The Canvas expansion exceeded its coordinate boundary.");
                frames[moved.Id] = moved;
                setbacks[moved.Id] = moved;
                pending.Enqueue(moved.Id);
            }
        }
        // Holds only the frames whose positions were set: every requested frame plus each pushed
        // frame.
        return setbacks;
    }

    /// <summary>
    /// Y is a frame's top edge and the frame spans Y - Height to Y. Separation below Gap counts as
    /// overlap: with a at X=0 and Width=100, b at X=140 overlaps, but b at X=148 does not.
    /// </summary>
    public static bool Overlaps(CanvasSpaceFrame a, CanvasSpaceFrame b) =>
        a.X < b.X + b.Width + Gap && a.X + a.Width + Gap > b.X &&
        a.Y > b.Y - b.Height - Gap && a.Y - a.Height - Gap < b.Y;

    /// <summary>
    /// Coordinates must be finite and within ±CoordinateLimit, and width and height must lie in (0,
    /// 20000].
    /// </summary>
    private static bool Valid(CanvasSpaceFrame f) =>
        f is not null && f.Id != Guid.Empty && double.IsFinite(f.X) && double.IsFinite(f.Y) &&
        Math.Abs(f.X) <= CoordinateLimit && Math.Abs(f.Y) <= CoordinateLimit &&
        f.Width is > 0 and <= 20000 && f.Height is > 0 and <= 20000;
}
