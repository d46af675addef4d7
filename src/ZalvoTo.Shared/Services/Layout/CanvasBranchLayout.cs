/*
 * Computes non-overlapping frames for a graph of canvas items by turning the links into a forest
 * of trees and drawing each tree as a downward branch, where Y decreases going down. Each item
 * gets at most one earlier parent. Each tree is laid out recursively in local coordinates, and its
 * bounding envelope is placed at the best-scoring free spot among the envelopes already placed. A
 * final pass recenters leaves fed by several earlier sources. The result is then shifted so its
 * top-left is zero, and transposed in horizontal mode.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.Layout;

public static class CanvasBranchLayout
{
    /// <summary>
    /// A subtree in local coordinates: the root's top edge is at Y 0, descendants sit at negative
    /// Y, and RootCenter is the X of the root frame's center, used to center a parent over its
    /// children.
    /// </summary>
    private sealed record Block(List<CanvasSpaceFrame> Frames, double Width, double Height, double RootCenter);
    public static CanvasSpaceFrame[] Plan(IReadOnlyList<CanvasLayoutItem> items, IReadOnlyList<CanvasLayoutLink> links, double gap = 280, bool horizontal = false)
    {
        if (items.Count > 512 || links.Count > 8192 || !double.IsFinite(gap) || gap is < 32 or > 5000 || items.Any(n => n is null || n.Id == Guid.Empty || n.Width < 1 || n.Height is < 1 or > 1000000 || n.Width > 1000000) || items.Select(n => n.Id).Distinct().Count() != items.Count)
            throw new InvalidOperationException("Invalid branch layout geometry.");
        Dictionary<Guid, CanvasLayoutItem> byId = items.ToDictionary(n => n.Id);
        if (links.Any(e => e is null || !byId.ContainsKey(e.From) || !byId.ContainsKey(e.To))) throw new InvalidOperationException("A branch link is outside the supplied records.");
        // Links are validated first, so an empty item list with any link still throws rather than
        // returning empty.
        if (items.Count == 0) return [];
        // Dropping self-links and duplicates keeps an item from parenting itself or counting one
        // source twice in the merge pass.
        CanvasLayoutLink[] primary = links.Where(e => e.From != e.To).Distinct().ToArray();
        Dictionary<Guid,int> rank = CanvasTemplateLayoutService.Ranks(items, primary);
        // Ordinal is each item's position in this deterministic order; only earlier items may
        // become parents, which keeps the parent map acyclic.
        CanvasLayoutItem[] ordered = items.OrderBy(n => rank[n.Id]).ThenBy(n => n.Id).ToArray();
        Dictionary<Guid,int> ordinal = ordered.Select((n,i)=>(n.Id,i)).ToDictionary(v=>v.Id,v=>v.Item2);
        Dictionary<Guid,Guid> parent = new();
        Dictionary<Guid,int> depth = new();
        Dictionary<Guid,List<Guid>> children = items.ToDictionary(n => n.Id, _ => new List<Guid>());
        foreach (CanvasLayoutItem n in ordered)
        {
            // The highest-ranked earlier source wins, and ties go to the smaller id; with no such
            // link, p is Guid.Empty.
            Guid p = primary.Where(e => e.To == n.Id && ordinal[e.From] < ordinal[n.Id]).OrderByDescending(e => rank[e.From]).ThenBy(e => e.From).FirstOrDefault()?.From ?? Guid.Empty;
            // depth[p] exists because p was visited earlier; a parent at depth 11 is refused,
            // capping trees at 12 levels, and the item starts its own tree instead.
            if (p != Guid.Empty && depth[p] < 11) { parent[n.Id] = p; depth[n.Id] = depth[p] + 1; children[p].Add(n.Id); }
            else depth[n.Id] = 0;
        }
        List<CanvasSpaceFrame> output = [], occupied = [];
        Dictionary<Guid, CanvasSpaceFrame> ownerByNode = [];
        foreach (CanvasLayoutItem root in ordered.Where(n => !parent.ContainsKey(n.Id)))
        {
            // Build each subtree in an isolated coordinate system.
            Block Build(Guid id)
            {
                CanvasLayoutItem n = byId[id];
                // Horizontal mode swaps the sides here and swaps them back in the final
                // transposition, so one top-down layout serves both orientations.
                int w = horizontal ? n.Height : n.Width, h = horizontal ? n.Width : n.Height;
                Block[] blocks = children[id].Select(Build).ToArray();
                if (blocks.Length == 0) return new([new(id, 0, 0, w, h)], w, h, w / 2.0);
                List<(Block Block, double X, double Y)> pl = [];
                // Up to four children share one row; more are wrapped at ceil(sqrt(count)) per
                // row, capped at four. For example, 9 children give 3 rows of 3 and 20 give 5 rows
                // of 4.
                int columns = blocks.Length <= 4 ? blocks.Length : Math.Min(4, (int)Math.Ceiling(Math.Sqrt(blocks.Length)));
                double yCursor = h + gap, width = w;
                for (int i = 0; i < blocks.Length; i += columns)
                {
                    Block[] row = blocks.Skip(i).Take(columns).ToArray();
                    // A row narrower than the parent is indented to sit centered under it; a wider
                    // row starts at 0 and widens the envelope.
                    double rowWidth = row.Sum(b => b.Width) + gap * (row.Length - 1), xCursor = Math.Max(0, (w - rowWidth) / 2), rowHeight = 0;
                    for (int j = 0; j < row.Length; j++)
                    {
                        // Gentle unevenness keeps repeated branch structures from reading as mechanical rules.
                        double lift = row.Length > 1 ? Math.Abs(j - (row.Length - 1) / 2.0) * gap * .38 : 0;
                        // With gap 280 and three children, the outer two drop by 106.4 and the
                        // middle one not at all. Row height includes the lift, so the next row
                        // clears the lowest child.
                        pl.Add((row[j], xCursor, yCursor + lift)); width = Math.Max(width, xCursor + row[j].Width); rowHeight = Math.Max(rowHeight, row[j].Height + lift); xCursor += row[j].Width + gap;
                    }
                    yCursor += rowHeight + gap;
                }
                // Center the source above its first row of children, clamped to the local envelope.
                double childAnchor = pl.Count == 1 ? pl[0].X + pl[0].Block.RootCenter : pl.Take(columns).Average(p => p.X + p.Block.RootCenter);
                // Moving the parent leaves the children where they are, since their offsets in pl
                // are already fixed.
                double x0 = Math.Clamp(childAnchor - w / 2.0, 0, Math.Max(0, width - w));
                List<CanvasSpaceFrame> fs = [new(id, x0, 0, w, h)];
                // Child frames move right by the placement X and down by the placement Y, matching
                // the downward-negative Y axis.
                foreach (var p in pl) fs.AddRange(p.Block.Frames.Select(f => f with { X = f.X + p.X, Y = f.Y - p.Y }));
                // Subtracting gap removes the spacing added after the last row.
                return new(fs, width, yCursor - gap, x0 + w / 2.0);
            }
            (double X, double Y)[] OriginCandidates((double X, double Y) incoming, Block block, bool sourced)
            {
                // Deterministic coordinates plus a bounded hole scan; ties are broken by a stable point order.
                List<(double X, double Y)> candidates = new() { (incoming.X, incoming.Y) };
                // Only the 16 most recent envelopes seed spots to their right, below, left and
                // above, which keeps the scan bounded.
                foreach (CanvasSpaceFrame f in occupied.TakeLast(16))
                {
                    candidates.Add((f.X + f.Width + gap * 1.7, f.Y - gap * 0.65));
                    candidates.Add((f.X + gap * 0.65, f.Y - f.Height - gap * 1.7));
                    candidates.Add((f.X - block.Width - gap * 1.7, f.Y - gap * 0.65));
                    candidates.Add((f.X + gap * 0.65, f.Y + block.Height + gap * 1.7));
                }
                // With nothing placed, every extent is 0, so the origin counts toward every
                // candidate's bounding box.
                double existingLeft = occupied.Count == 0 ? 0 : occupied.Min(f => f.X), existingRight = occupied.Count == 0 ? 0 : occupied.Max(f => f.X + f.Width),
                 existingTop = occupied.Count == 0 ? 0 : occupied.Max(f => f.Y), existingBottom = occupied.Count == 0 ? 0 : occupied.Min(f => f.Y - f.Height);
                // Preserve a readable, generous mainstream even after dense exploratory expansion.
                candidates.Add((existingRight + gap * 1.7, existingTop));
                candidates.Add((existingLeft, existingBottom - gap * 1.7));
                // Candidates hitting a placed envelope, with gap as the margin, are dropped. Each
                // remaining one is scored by the combined bounding box, favouring compact and
                // square layouts, plus a distance penalty from the incoming point when the tree
                // has sources.
                return candidates.Where(p => !occupied.Any(f => BusinessSpatialLayout.Hit(p.X, p.Y, block.Width, block.Height, f.X, f.Y, f.Width, f.Height, gap)))
                    .OrderBy(p => { double left = Math.Min(existingLeft, p.X), right = Math.Max(existingRight, p.X + block.Width), top = Math.Max(existingTop, p.Y), bottom = Math.Min(existingBottom, p.Y - block.Height),
                        width = right - left, height = top - bottom, weighted = Math.Max(width, height) + .22 * (width + height) + (sourced ? .3 * (Math.Abs(p.X - incoming.X) + Math.Abs(p.Y - incoming.Y)) : 0);
                        return weighted; })
                    .ThenBy(p => p.X).ThenByDescending(p => p.Y).ToArray();
            }
            (CanvasSpaceFrame[] Incoming, Block Block) = (primary.Where(e => e.To == root.Id && ownerByNode.ContainsKey(e.From)).Select(e => ownerByNode[e.From]).Distinct().ToArray(), Build(root.Id));
            // Without incoming trees, the latest envelope anchors the first candidate, 0.65 gap
            // lower; the first tree starts at (0, 0).
            CanvasSpaceFrame anchor = Incoming.FirstOrDefault() ?? occupied.LastOrDefault();
            double x = anchor is null ? 0 : anchor.X + anchor.Width + gap * 1.7;
            double y = anchor is null ? 0 : anchor.Y - (Incoming.Length == 0 ? gap * .65 : 0);
            (double X, double Y)[] origins = OriginCandidates((x, y), Block, Incoming.Length != 0);
            if (origins.Length == 0) throw new InvalidOperationException("No safe branch drawing space.");
            (double X, double Y) located = origins[0];
            // The envelope reuses the root's id and is rounded up to whole units; occupied holds
            // only these envelopes, not single frames.
            CanvasSpaceFrame root0 = new(root.Id, located.X, located.Y, (int)Math.Ceiling(Block.Width), (int)Math.Ceiling(Block.Height)); occupied.Add(root0);
            foreach (CanvasSpaceFrame f in Block.Frames) { output.Add(f with { X = f.X + located.X, Y = f.Y + located.Y }); ownerByNode[f.Id] = root0; }
        }
        // A leaf fed by several earlier sources is centered below them and pushed further down
        // until it no longer overlaps other frames.
        foreach (CanvasLayoutItem n in ordered.Where(n => children[n.Id].Count == 0))
        {
            Guid[] sources = primary.Where(e => e.To == n.Id).Select(e => e.From).Distinct().ToArray();
            // Leaves with fewer than two distinct sources, or with any source ranked no lower than
            // themselves, keep their tree position.
            if (sources.Length < 2 || sources.Any(id => rank[id] >= rank[n.Id])) continue;
            CanvasSpaceFrame[] incoming = sources.Select(id => output.Single(f => f.Id == id)).ToArray();
            int existing = output.FindIndex(f => f.Id == n.Id);
            // Sources centered at X 100 and 500 put a 200-wide leaf at X 200, one gap below the
            // lowest source bottom.
            CanvasSpaceFrame original = output[existing], joined = original with { X = incoming.Average(f => f.X + f.Width / 2.0) - original.Width / 2.0, Y = incoming.Min(f => f.Y - f.Height) - gap };
            // Each pass moves the leaf one gap below the lowest frame it hits, so it only moves
            // down, for at most output.Count passes.
            for (int i = 0; i < output.Count; i++) { CanvasSpaceFrame[] scope = output.Where(f => f.Id != n.Id && BusinessSpatialLayout.Hit(joined.X, joined.Y, joined.Width, joined.Height, f.X, f.Y, f.Width, f.Height, gap)).ToArray(); if (scope.Length == 0) break; joined = joined with { Y = scope.Min(f=>f.Y-f.Height) - gap }; }
            output[existing] = joined;
        }
        double leftmost = output.Min(f=>f.X), topmost = output.Max(f=>f.Y);
        // Vertical mode puts the leftmost edge at X 0 and the top at Y 0; horizontal mode maps
        // downward depth to X and left-right position to negative Y, restoring each item's own
        // size.
        CanvasSpaceFrame[] result = output.Select(f=>horizontal ? new(f.Id, topmost - f.Y, -(f.X-leftmost), byId[f.Id].Width, byId[f.Id].Height) : f with { X=f.X-leftmost, Y=f.Y-topmost }).ToArray();
        if (result.Any(f => Math.Abs(f.X) + f.Width > 1000000 || Math.Abs(f.Y) + f.Height > 1000000)) throw new InvalidOperationException("Branch layout exceeds the Canvas coordinate boundary.");
        return result;
    }
}
