/*
 * Arranges canvas items into labelled business districts on a plane where Y decreases downward.
 * Plan validates the input and classifies each item into an area. Within each area it lays out
 * every subgroup with CanvasBranchLayout and stacks the subgroups with Compose. It then lays out
 * the areas themselves and shifts them by style hints and anchors. Hit then pushes each area clear
 * of those already placed. Describe rebuilds area bounds from frames that have already been
 * positioned.
 */
namespace ZalvoTo.Shared.Services.Layout;

/// <summary>Deterministic districts over the existing universal Branch Layout.</summary>
public static class BusinessSpatialLayout
{
    public const int MaxItems = 512;
    public const double NodeGap = 280, SubgroupGap = 760, AreaGap = 1_800, HeadingSpace = 260;

    public static BusinessSpatialPlan Plan(string profile, IReadOnlyList<CanvasLayoutItem> items,
        IReadOnlyList<CanvasLayoutLink> links, double x = 0, double y = 0, CanvasSpatialHints hints = null)
    {
        BusinessSpatialCatalog.Get(profile);
        // Limits are checked before any layout work. Ids must be non-empty and unique, sizes must
        // be 1 to 20,000, and the origin must be finite.
        if (items.Count > MaxItems || links.Count > 8_192 ||
            items.Any(n => n is null || n.Id == Guid.Empty || n.Title is null || n.Kind is null || n.Width is < 1 or > 20_000 || n.Height is < 1 or > 20_000) ||
            items.Select(n => n.Id).Distinct().Count() != items.Count || !double.IsFinite(x) || !double.IsFinite(y))
            throw new InvalidOperationException("Invalid or oversized business layout.");
        var ids = items.Select(n => n.Id).ToHashSet();
        if (links.Any(e => e is null || !ids.Contains(e.From) || !ids.Contains(e.To))) throw new InvalidOperationException("Unknown business layout link.");
        // An empty item list returns here, so hints are never validated for it.
        if (items.Count == 0) return new BusinessSpatialPlan([], []);
        var classified = items.ToDictionary(n => n.Id, n => BusinessSpatialCatalog.Classify(profile, n));
        BusinessSpatialCatalog.ValidateHints(hints, classified.Values.Select(a => a.Id));
        var districts = new List<District>();
        foreach (var area in items.GroupBy(n => classified[n.Id].Id).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var groups = new List<CanvasSpaceFrame[]>();
            foreach (var group in area.GroupBy(n => n.Subgroup).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // Sorting by Id keeps the branch layout deterministic whatever order the items
                // arrive in. Only links with both ends inside the subgroup are passed on.
                var local = group.OrderBy(n => n.Id).ToArray();
                var localIds = local.Select(n => n.Id).ToHashSet();
                groups.Add(CanvasBranchLayout.Plan(local, links.Where(e => localIds.Contains(e.From) && localIds.Contains(e.To)).ToArray(), NodeGap, true));
            }
            var global = Compose(groups, links, SubgroupGap, false);
            // Width is the rightmost frame edge. Height is HeadingSpace plus the depth of the
            // lowest frame bottom: a bottom at -900 gives 260 + 900 = 1160.
            districts.Add(new(classified[area.First().Id], global,
                (int)Math.Ceiling(global.Max(f => f.X + f.Width)), (int)Math.Ceiling(HeadingSpace - global.Min(f => f.Y - f.Height))));
        }
        // Each district is represented at area level by the Id of its first frame. That Id also
        // keys areaFrames and areaByNode.
        var areaItems = districts.Select(d => new CanvasLayoutItem(d.Frames[0].Id, d.Area.Title, "area", d.Width, d.Height, "", "")).ToArray();
        var areaByNode = districts.SelectMany(d => d.Frames.Select(f => (Node: f.Id, Area: d.Frames[0].Id))).ToDictionary(p => p.Node, p => p.Area);
        // Item links become area links. Links inside one area are dropped and duplicates are
        // merged.
        var areaLinks = links.Select(e => new CanvasLayoutLink(areaByNode[e.From], areaByNode[e.To])).Where(e => e.From != e.To).Distinct().ToArray();
        var areaFrames = CanvasBranchLayout.Plan(areaItems, areaLinks, AreaGap, hints?.Style == "river").ToDictionary(f => f.Id);
        var result = new List<CanvasSpaceFrame>(); var regions = new List<BusinessSpatialArea>();
        // Scale used for the constellation spiral and anchors. It grows with the square root of
        // the total padded district area, with a floor of 4,000.
        var extent = Math.Max(4_000, Math.Sqrt(districts.Sum(g => (g.Width + AreaGap) * (g.Height + AreaGap))) * 1.6);
        for (var i = 0; i < districts.Count; i++)
        {
            var district = districts[i]; var areaFrame = areaFrames[district.Frames[0].Id];
            var left = x + areaFrame.X; var top = y + areaFrame.Y;
            // Spiral placement uses a fixed angle step per index and a radius of sqrt(i) times
            // extent/3. Index 0 gets radius 0 and sits exactly at (x, y).
            if (hints?.Style == "constellation") { var theta = i * 2.399963229728653; var radius = Math.Sqrt(i) * extent / 3; left = x + (Math.Cos(theta) * radius); top = y + (Math.Sin(theta) * radius); }
            var anchor = hints?.Anchors.FirstOrDefault(a => a.AreaId == district.Area.Id);
            // Anchor coordinates are fractions of extent. Y is subtracted, so a positive anchor Y
            // moves the area down the plane.
            if (anchor is not null) { left = x + (anchor.X * extent); top = y - (anchor.Y * extent); }
            // Each blocked attempt moves the district below the lowest overlapping region plus
            // AreaGap. It throws once attempt equals the number of placed regions and a blocker
            // still remains.
            for (var attempt = 0; ; attempt++)
            {
                var blockers = regions.Where(a => Hit(left, top, district.Width, district.Height, a.X, a.Y, a.Width, a.Height, AreaGap)).ToArray();
                if (blockers.Length == 0) break;
                top = blockers.Min(a => a.Y - a.Height) - AreaGap;
                if (attempt == regions.Count) throw new InvalidOperationException("Cannot place business areas safely.");
            }
            // Frames shift by the district origin and drop HeadingSpace below its top, which
            // leaves room for the heading.
            var placed = district.Frames.Select(f => f with { X = left + f.X, Y = top - HeadingSpace + f.Y }).ToArray();
            result.AddRange(placed);
            regions.Add(new(district.Area.Id, district.Area.Title, district.Area.KoreanTitle, left, top, district.Width, district.Height, placed.Select(f => f.Id).ToArray()));
        }
        // Every placed frame must lie within ±1,000,000 on both axes.
        if (result.Any(f => Math.Abs(f.X) + f.Width > 1_000_000 || Math.Abs(f.Y) + f.Height > 1_000_000))
            throw new InvalidOperationException("Business map exceeds the Canvas coordinate boundary.");
        return new(result.ToArray(), regions.ToArray());
    }

    private static CanvasSpaceFrame[] Compose(IReadOnlyList<CanvasSpaceFrame[]> groups, IReadOnlyList<CanvasLayoutLink> links, double gap, bool horizontal)
    {
        // A single group keeps its own coordinates, so no group-level layout runs for it.
        if (groups.Count == 1) return groups[0];
        var groupByNode = groups.SelectMany(g => g.Select(f => (Node: f.Id, Group: g[0].Id))).ToDictionary(p => p.Node, p => p.Group);
        // The group footprint is measured from the origin: width to the rightmost edge, and height
        // down to the lowest bottom.
        var groupItems = groups.Select(g => new CanvasLayoutItem(g[0].Id, "", "group", (int)Math.Ceiling(g.Max(f => f.X + f.Width)), (int)Math.Ceiling(-g.Min(f => f.Y - f.Height)), "", "")).ToArray();
        var groupLinks = links.Where(e => groupByNode.ContainsKey(e.From) && groupByNode.ContainsKey(e.To))
            .Select(e => new CanvasLayoutLink(groupByNode[e.From], groupByNode[e.To])).Where(e => e.From != e.To).Distinct().ToArray();
        var placement = CanvasBranchLayout.Plan(groupItems, groupLinks, gap, horizontal).ToDictionary(f => f.Id);
        // Every frame moves by the placement of the group keyed by that group's first frame Id.
        return groups.SelectMany(group => group.Select(f => f with { X = f.X + placement[group[0].Id].X, Y = f.Y + placement[group[0].Id].Y })).ToArray();
    }

    /// <summary>Executable invariant for non-expandable frames plus heading and gap.</summary>
    public static bool Hit(double x, double y, double w, double h, double ox, double oy, double ow, double oh, double gap)
        => x < ox + ow + gap && x + w + gap > ox && y > oy - oh - gap && y - h - gap < oy;

    /// <summary>
    /// Builds one area per classification from current frames. Items that have no frame are
    /// skipped.
    /// </summary>
    public static BusinessSpatialArea[] Describe(string profile, IReadOnlyList<CanvasLayoutItem> items, IReadOnlyList<CanvasSpaceFrame> frames)
    {
        var by = frames.ToDictionary(f => f.Id);
        return items.Where(n => by.ContainsKey(n.Id)).GroupBy(n => BusinessSpatialCatalog.Classify(profile, n).Id).Select(g =>
        {
            var a = BusinessSpatialCatalog.Classify(profile, g.First()); var nodes = g.Select(n => by[n.Id]).ToArray();
            // Top sits HeadingSpace above the highest frame. Height runs from there down to the
            // lowest frame bottom.
            var left = nodes.Min(n => n.X); var top = nodes.Max(n => n.Y) + HeadingSpace;
            return new BusinessSpatialArea(a.Id, a.Title, a.KoreanTitle, left, top, nodes.Max(n => n.X + n.Width) - left, top - nodes.Min(n => n.Y - n.Height), nodes.Select(n => n.Id).ToArray());
        }).ToArray();
    }

    /// <summary>
    /// Width and Height are rounded-up district extents, and they include the heading space.
    /// </summary>
    private sealed record District(BusinessArea Area, CanvasSpaceFrame[] Frames, int Width, int Height);
}
