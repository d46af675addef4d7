/*
 * Places workflow items on a grid where each classified area gets its own horizontal row and items
 * advance rightward by rank, shifting right past overlaps, and returns one frame per item in rank
 * order. Rows already saved keep their Y, and new areas are stacked above them.
 */
namespace ZalvoTo.Shared.Services.Layout;

public static class CanvasCompanyLayout
{
    public const double Gap=320;
    public static CanvasSpaceFrame[] Plan(
        IReadOnlyList<CanvasLayoutItem> items,
        IReadOnlyList<CanvasLayoutLink> links,
        double x,double y,
        IReadOnlyDictionary<string,double>? savedRows=null)
    {
        if(items.Count==0)return Array.Empty<CanvasSpaceFrame>();
        // Its return value is discarded; only the ranks computed next feed the columns.
        CanvasTemplateLayoutService.Plan("flow-right",items,links,x,y);
        var rank=CanvasTemplateLayoutService.Ranks(items,links);
        var rows=savedRows==null?new(StringComparer.Ordinal):
            new Dictionary<string,double>(savedRows,StringComparer.Ordinal);
        // New rows start one tallest-item height plus Gap above the highest saved row, e.g. with
        // saved rows at 0 and a tallest item of 100, the first new row is at -420.
        var row=rows.Count==0?y:Math.Min(y,rows.Values.Min()-
            items.Max(n=>n.Height)-Gap);
        foreach(var area in items.Select(Area).Distinct()
            .OrderBy(a=>a=="planning"?0:1).ToArray())
        {
            if(rows.ContainsKey(area))continue;
            rows.Add(area,row);row-=items.Where(n=>Area(n)==area)
                .Max(n=>n.Height)+Gap;
        }
        var columns=new Dictionary<Guid,int>();
        var nextByArea=new Dictionary<string,int>(StringComparer.Ordinal);
        var step=items.Max(n=>n.Width)+Gap;
        var frames=new List<CanvasSpaceFrame>();
        foreach(var item in items.OrderBy(n=>rank[n.Id]))
        {
            var area=Area(item);
            // A column is the item's rank, pushed past earlier items in its area and past any
            // already placed predecessor.
            int column=Math.Max(
                rank[item.Id],nextByArea.GetValueOrDefault(area));
            foreach(var e in links.Where(e=>e.To==item.Id))
                if(columns.TryGetValue(e.From,out var c))
                    column=Math.Max(column,c+1);
            columns.Add(item.Id,column);nextByArea[area]=column+1;
            var frame=new CanvasSpaceFrame(
                item.Id,x+column*step,rows[area],item.Width,item.Height,false);
            while(frames.Any(f=>BusinessSpatialLayout.Hit(
                f.X,f.Y,f.Width,f.Height,frame.X,frame.Y,
                frame.Width,frame.Height,64)))
                frame=frame with{X=frame.X+step};
            // The column is re-derived from the shifted X so that later items in the area and its
            // successors start beyond it.
            columns[item.Id]=(int)Math.Round((frame.X-x)/step);
            nextByArea[area]=columns[item.Id]+1;
            if(!double.IsFinite(frame.X)||!double.IsFinite(frame.Y)||
                Math.Abs(frame.X)+frame.Width>1_000_000||
                Math.Abs(frame.Y)+frame.Height>1_000_000)
                throw new InvalidOperationException("The team workflow exceeds the supported Canvas area.");
            frames.Add(frame);
        }
        return frames.ToArray();
    }
    public static string Area(CanvasLayoutItem item)=>
        BusinessSpatialCatalog.Classify("business-auto",item).Id;
}
