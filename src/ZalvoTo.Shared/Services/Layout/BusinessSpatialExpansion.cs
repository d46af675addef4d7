/*
 * Places requested frames among existing ones without overlaps, and moves whole groups only
 * downward. Existing frames that are neither requested nor movable become fixed blockers.
 * Requested and movable frames are grouped by their area id, or stand alone, and are placed one at
 * a time against a growing reserved list, with groups holding requested frames going first. The
 * result holds only requested frames and frames whose position changed.
 */
namespace ZalvoTo.Shared.Services.Layout;

// Deterministic, collision-safe placement for newly connected business nodes.
// Pinned nodes define blocking constraints; movable business groups shift as a
// whole (no re-layout of existing nodes).
public static class BusinessSpatialExpansion
{
    /// <summary>
    /// A group of frames that moves as one; its bounds are recomputed from Frames on every read, so
    /// Shift updates them.
    /// </summary>
    private sealed class Unit
    {
        public string Key;
        public List<CanvasSpaceFrame> Frames;
        public bool Pinned;
        public Unit(string key, List<CanvasSpaceFrame> frames, bool pinned)
        { Key = key; Frames = frames; Pinned = pinned; }
        public double X => Frames.Min(f => f.X);
        /// <summary>
        /// The top edge sits 260 above the highest frame's Y; frames extend downward by Height, so
        /// the bottom is the minimum of Y minus Height.
        /// </summary>
        public double Y => Frames.Max(f => f.Y) + 260;
        public double W => Frames.Max(f => f.X + f.Width) - X;
        public double H => Y - Frames.Min(f => f.Y - f.Height);
        public void Shift(double dx, double dy)
            => Frames = Frames.Select(f => f with { X = f.X + dx, Y = f.Y + dy }).ToList();
    }

    public static IReadOnlyDictionary<Guid, CanvasSpaceFrame> Resolve(
        IReadOnlyList<CanvasSpaceFrame> existing,
        IReadOnlyList<CanvasSpaceFrame> requested,
        IReadOnlyDictionary<Guid, string> areas)
    {
        // Size limits and duplicate-id checks run before any work is done.
        if (existing.Count > 4096 || requested.Count > 512 ||
            requested.Select(f => f.Id).Distinct().Count() != requested.Count ||
            existing.Select(f => f.Id).Distinct().Count() != existing.Count)
            throw new InvalidOperationException("Business expansion exceeds its reviewed scope.");
        if (existing.Concat(requested).Any(f => f.Id == Guid.Empty || !double.IsFinite(f.X) ||
                !double.IsFinite(f.Y) || f.Width is < 1 or > 20000 || f.Height is < 1 or > 20000))
            throw new InvalidOperationException("Invalid expansion geometry.");
        var changedIds = requested.Select(f => f.Id).ToHashSet();
        var originals = existing.ToDictionary(f => f.Id);
        // A requested frame replaces the existing frame with the same id.
        var frames = existing.Where(f => !changedIds.Contains(f.Id))
            .Concat(requested).ToArray();
        var units = new List<Unit>();
        foreach (var node in frames.Where(f => !changedIds.Contains(f.Id) && !f.Movable))
            units.Add(new Unit($"fixed:{node.Id}", new List<CanvasSpaceFrame> { node }, true));
        // Frames with no area entry get a unique node key and form single-frame groups.
        foreach (var g in frames.Where(f => changedIds.Contains(f.Id) || f.Movable)
                     .GroupBy(f => areas.GetValueOrDefault(f.Id) ?? $"node:{f.Id}"))
            units.Add(new Unit(g.Key, g.ToList(), false));
        var movable = units.Where(u => !u.Pinned).ToArray();
        var reserved = units.Where(u => u.Pinned).ToList();
        int checks = 0;
        void Place(Unit u)
        {
            for (int i = 0; i <= reserved.Count; i++)
            {
                // Each attempt adds one step per reserved unit scanned, which caps total work
                // across all placements.
                if ((checks += reserved.Count) > 2_000_000)
                    throw new InvalidOperationException("Expansion search exceeded its bound; nothing was applied.");
                var hits = reserved.Where(v => BusinessSpatialLayout.Hit(
                    u.X, u.Y, u.W, u.H, v.X, v.Y, v.W, v.H, v.Pinned ? 96 : 1800)).ToArray();
                if (hits.Length == 0) { reserved.Add(u); return; }
                // A single movable hit forces the wider gap for the whole shift; for example, a
                // pinned hit at Y=500 with H=300 has its bottom at 200, so the new top is
                // 200-96=104.
                double clearance = hits.Any(v => !v.Pinned) ? 1800 : 96;
                u.Shift(0, hits.Min(v => v.Y - v.H) - clearance - u.Y);
            }
            throw new InvalidOperationException("No safe expandable business area is available.");
        }
        // Groups with requested frames claim space first; the other movable groups follow from top
        // to bottom, with the leftmost first on ties.
        foreach (var u in movable.Where(u => u.Frames.Any(f => changedIds.Contains(f.Id))))
            Place(u);
        foreach (var u in movable.Where(u => u.Frames.All(f => !changedIds.Contains(f.Id)))
                     .OrderByDescending(u => u.Y).ThenBy(u => u.X))
            Place(u);
        var all = units.SelectMany(u => u.Frames).ToArray();
        if (all.Any(f => Math.Abs(f.X) + f.Width > 1_000_000 || Math.Abs(f.Y) + f.Height > 1_000_000))
            throw new InvalidOperationException("Expanded business map exceeds the coordinate limit.");
        // Keeps requested frames and any existing frame that was moved, keyed by id.
        return all.Where(f => changedIds.Contains(f.Id) ||
            !originals.TryGetValue(f.Id, out var old) || old.X != f.X || old.Y != f.Y)
            .ToDictionary(f => f.Id);
    }
}
