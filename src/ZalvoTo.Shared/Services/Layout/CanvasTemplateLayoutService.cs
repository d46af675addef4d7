/*
 * Computes canvas positions for a selection of items and links, and picks a free spot for a new
 * visual beside a source frame. Plan validates the input, hands team styles and business
 * arrangements to other planners, ranks items by link depth through Ranks, then places them by the
 * template's arrangement and rejects results past the coordinate boundary. Place tries four fixed
 * slots around the first source, then walks the right-hand slot downward past overlapping frames.
 * Y decreases downward: a frame spans from Y to Y minus Height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace ZalvoTo.Shared.Services.Layout;

/// <summary>Calculates deterministic space frames; callers apply atomic item/link geometry updates.</summary>
public static class CanvasTemplateLayoutService
{
    public const int MaxItems = 512;
    /// <summary>
    /// Gap between neighbouring frames, rows and ranks; lanes and the strategy topic grid use twice
    /// this.
    /// </summary>
    private const double Space = 112;
    public static IReadOnlyList<CanvasSpaceFrame> Plan(string templateId, IReadOnlyList<CanvasLayoutItem> items, IReadOnlyList<CanvasLayoutLink> links, double x = 0, double y = 0, CanvasSpatialHints? hints = null)
    {
        var template = CanvasLayoutTemplates.Get(templateId);
        // Team styles and business arrangements return here, before the validation below runs;
        // only the business planner receives hints.
        if (CanvasWorkflowStyles.IsTeamStyle(templateId)) return CanvasCompanyLayout.Plan(items, links, x, y, null);
        if (template.Arrangement == "business") return BusinessSpatialLayout.Plan(templateId, items, links, x, y, hints).Frames;
        // Duplicate ids must throw because rank and order lookups are dictionaries keyed by item
        // Id.
        if (items.Count > MaxItems || links.Count > 8192 || items.Any(n => n == null || n.Id == Guid.Empty || n.Width is < 1 or > 20000 || n.Height is < 1 or > 20000 || n.Title == null || n.Kind == null) || items.Select(n => n.Id).Distinct().Count() != items.Count || !double.IsFinite(x) || !double.IsFinite(y) || Math.Abs(x) > 900000 || Math.Abs(y) > 900000) throw new InvalidOperationException("The layout selection is too large or contains invalid geometry.");
        // Returning early here also guarantees that ordered[0] exists for the strategy and hub
        // arrangements.
        if (items.Count==0)return Array.Empty<CanvasSpaceFrame>();
        var ids = items.Select(n => n.Id).ToHashSet();
        if (links.Any(e => e == null || !ids.Contains(e.From) || !ids.Contains(e.To))) throw new InvalidOperationException("Layout links must belong to the supplied selection.");
        // Self-links are removed before ranking and before barycenter lookups.
        var edges = links.Where(e => e.From != e.To).Distinct().ToArray();
        var rank = Ranks(items, edges);
        var order = items.Select((n, i) => (n.Id, i)).ToDictionary(v => v.Id, v => v.i);
        // Ties within a rank keep the caller's input order, so the same input always yields the
        // same frames.
        var ordered = items.OrderBy(n => rank[n.Id]).ThenBy(n => order[n.Id]).ToArray();
        var result = new List<CanvasSpaceFrame>();
        void Add(CanvasLayoutItem n, double px, double py) => result.Add(new CanvasSpaceFrame(n.Id, px, py, n.Width, n.Height, false));
        // Lays out nodes row by row; each column is as wide as its widest node and each row as
        // tall as its tallest. With 2 columns and widths 100, 300, 200, column 0 is 200 wide, so
        // column 1 starts at left+312.
        void Grid(IReadOnlyList<CanvasLayoutItem> nodes, int columns, double left, double top)
        {
            // DefaultIfEmpty yields 0 for a column with no nodes, which happens when there are
            // fewer nodes than columns.
            var widths=Enumerable.Range(0,columns).Select(c=>nodes.Where((_,i)=>i%columns==c).Select(n=>n.Width).DefaultIfEmpty().Max()).ToArray();
            var cursor=top;
            for(var start=0;start<nodes.Count;start+=columns){
                var row=nodes.Skip(start).Take(columns).ToArray();
                var dx=left;
                for(var i=0;i<row.Length;i++){ Add(row[i],dx,cursor); dx+=widths[i]+Space;}
                cursor-=row.Max(n=>n.Height)+Space;
            }
        }
        // Each rank becomes a column (horizontal) or a row (vertical), and the rank cursor
        // advances by the rank's largest extent.
        if(template.Arrangement=="horizontal"||template.Arrangement=="vertical"){
            var cursor=0d;
            var previousOrder=new Dictionary<Guid,int>();
            // Averages the in-rank positions of parents already placed; an item with no placed
            // parent falls back to its input index.
            double Barycenter(CanvasLayoutItem n){
                var parents=edges.Where(e=>e.To==n.Id&&previousOrder.ContainsKey(e.From)).Select(e=>previousOrder[e.From]).ToArray();
                return parents.Length==0?order[n.Id]:parents.Average();
            }
            foreach(var rankGroup in ordered.GroupBy(n=>rank[n.Id]).OrderBy(g=>g.Key)){
                var group=rankGroup.OrderBy(Barycenter).ThenBy(n=>order[n.Id]).ToArray();
                var offset=0d;
                for(var i=0;i<group.Length;i++){
                    var n=group[i];
                    // In horizontal mode, items in one rank stack downward: heights 50 then 80 put
                    // the second item at y-162.
                    Add(n,x+(template.Arrangement=="horizontal"?cursor:offset),y-(template.Arrangement=="horizontal"?offset:cursor));
                    offset+=(template.Arrangement=="horizontal"?n.Height:n.Width)+Space;
                    // Keys accumulate across all ranks, so parents that are several ranks earlier
                    // still count.
                    previousOrder[n.Id]=i;
                }
                cursor+=group.Max(n=>template.Arrangement=="horizontal"?n.Width:n.Height)+Space;
            }
        } else if(template.Arrangement=="lanes"){
            var top=y;
            // Lanes come from CanvasLayoutTemplates.Lane in ascending order, and each lane is a
            // grid of at most 4 columns.
            foreach(var laneGroup in ordered.GroupBy(CanvasLayoutTemplates.Lane).OrderBy(g=>g.Key)){
                var group=laneGroup.ToArray();
                Grid(group,Math.Min(4,group.Length),x,top);
                // The next lane starts 2*Space below the lowest bottom edge of every frame placed
                // so far.
                top=result.Min(f=>f.Y-f.Height)-Space*2;
            }
        } else if(template.Arrangement=="strategy"){
            // The lowest-ranked, earliest item sits above the middle of three equal columns, each
            // as wide as the widest item.
            var center=ordered[0];
            var topic=ordered.Skip(1).ToArray();
            var columns=Math.Max(center.Width,items.Max(n=>n.Width));
            Add(center,x+columns+Space,y);
            // Only lanes 0, 1 and 2 are placed; items whose Lane value is outside that range get
            // no frame.
            for(var lane=0;lane<3;lane++)Grid(topic.Where(n=>CanvasLayoutTemplates.Lane(n)==lane).ToArray(),1,x+lane*(columns+Space),y-center.Height-Space*2);
        } else if(template.Arrangement=="hub"){
            var center=ordered[0]; Add(center,x,y);
            // The radius is the diagonal of the largest width and largest height plus 2*Space.
            // Ring k holds up to 8k items at radius*1.5k, so 20 outer items fill ring 1 with 8 and
            // ring 2 with 12.
            var radius=Math.Sqrt(Math.Pow(items.Max(n=>n.Width),2)+Math.Pow(items.Max(n=>n.Height),2))+Space*2;
            var index=1;
            for(var ring=1;index<ordered.Length;ring++){
                var count=Math.Min(8*ring,ordered.Length-index);
                var r=radius*ring*1.5;
                for(var slot=0;slot<count;slot++){
                    var n=ordered[index++]; var angle=Math.PI*2*slot/count;
                    // Each item is centred on its ring point, measured from the midpoint of the
                    // centre item.
                    Add(n,x+center.Width/2+Math.Cos(angle)*r-n.Width/2,y-center.Height/2+Math.Sin(angle)*r+n.Height/2);
                }
            }
        } else Grid(ordered,Math.Clamp((int)Math.Ceiling(Math.Sqrt(ordered.Length)),1,5),x,y);
        // The check covers only each frame's origin.
        if(result.Any(f=>Math.Abs(f.X)>1_000_000||Math.Abs(f.Y)>1_000_000)) throw new InvalidOperationException("The layout would exceed the Canvas coordinate boundary.");
        return result;
    }
    /// <summary>
    /// An item's rank is the longest path to its strongly connected group. For A-&gt;B, B-&gt;C and
    /// C-&gt;B, B and C share rank 1 and A has rank 0.
    /// </summary>
    internal static Dictionary<Guid,int> Ranks(IReadOnlyList<CanvasLayoutItem> items, IReadOnlyList<CanvasLayoutLink> edges)
    {
        // Tarjan's single-pass algorithm turns cyclic relationships (including a two-node A<->B loop)
        // into one equal rank while preserving the directed ranking for the remaining acyclic groups.
        var outgoing=items.ToDictionary(n=>n.Id,n=>edges.Where(e=>e.From==n.Id).Select(e=>e.To).ToArray());
        // index records discovery order; low is the smallest index reachable while a node is still
        // on the stack.
        int number=0; var index=new Dictionary<Guid,int>(); var low=new Dictionary<Guid,int>();
        var stack=new Stack<Guid>(); var active=new HashSet<Guid>(); var groups=new List<Guid[]>();
        void Connect(Guid id)
        {
            index[id]=low[id]=number++; stack.Push(id); active.Add(id);
            foreach(var next in outgoing[id])
            {
                if(!index.ContainsKey(next)){Connect(next);low[id]=Math.Min(low[id],low[next]);}
                else if(active.Contains(next))low[id]=Math.Min(low[id],index[next]);
            }
            // Only a component's root pops its members, so each node lands in exactly one group.
            if(low[id]!=index[id])return;
            var group=new List<Guid>(); Guid item;
            do { item=stack.Pop(); active.Remove(item); group.Add(item); } while(item!=id);
            groups.Add(group.ToArray());
        }
        foreach(var item in items)if(!index.ContainsKey(item.Id))Connect(item.Id);
        var groupByNode=groups.SelectMany((g,i)=>g.Select(id=>(id,i))).ToDictionary(p=>p.id,p=>p.i);
        // Edges inside a group are dropped, which leaves an acyclic graph, so the recursion in
        // Depth terminates.
        var graph=edges.Select(e=>(From:groupByNode[e.From],To:groupByNode[e.To])).Where(e=>e.From!=e.To).Distinct().ToArray();
        var cache=new Dictionary<int,int>();
        int Depth(int group){
            if(cache.TryGetValue(group,out var value))return value;
            // The result is memoized. A group with no incoming edges gets 0 through
            // DefaultIfEmpty.
            return cache[group]=graph.Where(e=>e.To==group).Select(e=>Depth(e.From)+1).DefaultIfEmpty().Max();
        }
        return items.ToDictionary(n=>n.Id,n=>Depth(groupByNode[n.Id]));
    }
}
/// <summary>
/// Chooses a non-overlapping frame of the given size next to the first source frame.
/// </summary>
public static class CanvasVisualPlacement
{
    public static CanvasSpaceFrame Place(Guid id,IReadOnlyList<CanvasSpaceFrame> sources,IReadOnlyList<CanvasSpaceFrame> occupied,int width,int height)
    {
        // Returns null when any argument is outside these limits.
        if(id==Guid.Empty||sources.Count==0||sources.Count>16||occupied.Count>4300||width is <1 or>20000||height is <1 or>20000||sources.Concat(occupied).Any(f=>!double.IsFinite(f.X)||!double.IsFinite(f.Y)||f.Width is <1 or>20000||f.Height is <1 or>20000))return null;
        var source=sources[0];
        // The slots are tried in this order: right, left, below, above, each 180 away from the
        // source.
        var candidates=new[]{
            new CanvasSpaceFrame(id,source.X+source.Width+180,source.Y,width,height,false),
            new CanvasSpaceFrame(id,source.X-width-180,source.Y,width,height,false),
            new CanvasSpaceFrame(id,source.X,source.Y-source.Height-180,width,height,false),
            new CanvasSpaceFrame(id,source.X,source.Y+height+180,width,height,false)
        };
        foreach(var candidate in candidates)if(Math.Abs(candidate.X)+candidate.Width<1_000_000&&Math.Abs(candidate.Y)+candidate.Height<1_000_000&&!occupied.Any(o=>Overlaps(candidate,o)))return candidate;
        // The four deterministic slots are taken; step the first slot down past its blockers
        // until a clear position is found or the coordinate boundary is reached.
        var fallback=candidates[0];
        // The loop runs at most occupied.Count+1 steps, and each step moves below every current
        // blocker.
        for(var scan=0;scan<=occupied.Count;scan++){
            if(!InBounds(fallback))return null;
            var blockers=occupied.Where(o=>Overlaps(fallback,o)).ToArray();
            if(blockers.Length==0)return fallback;
            // The new Y is the lowest bottom edge among the blockers minus 180.
            fallback=fallback with{Y=blockers.Min(o=>o.Y-o.Height)-180};
        }
        return null;
    }
    internal static bool InBounds(CanvasSpaceFrame f) => Math.Abs(f.X)+f.Width<1_000_000&&Math.Abs(f.Y)+f.Height<1_000_000;
    /// <summary>
    /// Passes a margin of 80 to BusinessSpatialLayout.Hit.
    /// </summary>
    internal static bool Overlaps(CanvasSpaceFrame a,CanvasSpaceFrame b)=>BusinessSpatialLayout.Hit(a.X,a.Y,a.Width,a.Height,b.X,b.Y,b.Width,b.Height,80);
}
