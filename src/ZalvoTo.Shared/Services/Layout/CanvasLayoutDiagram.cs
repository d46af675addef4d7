/*
 * Renders canvas frames and links as a 640×360 SVG returned as a base64 data URI, and serves
 * template thumbnails. Image maps canvas coordinates, where Y grows upward, into a fitted and
 * centred viewport. It draws links between frame centres, then draws the frames with truncated
 * titles. Non-business thumbnails are built once, when the type initialises, by planning a fixed
 * eight-item sample through CanvasTemplateLayoutService and rendering it with Image.
 */
using System.Globalization;
using System.Net;
using System.Text;

namespace ZalvoTo.Shared.Services.Layout;

public static class CanvasLayoutDiagram
{
    public static string Thumbnail(string templateId)
        => BusinessSpatialCatalog.IsBusiness(templateId) ? BusinessSpatialDiagram.Thumbnail(templateId) : Thumbnails[CanvasLayoutTemplates.Get(templateId).Id];

    public static string Image(IReadOnlyList<CanvasSpaceFrame> frames, IReadOnlyList<CanvasLayoutLink> edges,
        IReadOnlyDictionary<Guid, string>? titles = null, IReadOnlySet<Guid>? protectedIds = null)
    {
        // With no frames there is no box to fit, so an empty string is returned.
        if (frames.Count == 0) return "";
        // Builds a bounding box with a 60-unit margin. top is the highest Y, because frames hang
        // down from their Y.
        var left = frames.Min(f => f.X) - 60;
        var top = frames.Max(f => f.Y) + 60;
        var width = Math.Max(1, frames.Max(f => f.X + f.Width) - left + 60);
        var height = Math.Max(1, top - frames.Min(f => f.Y - f.Height) + 60);
        static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        // Fits the box into 600×320 and centres it. For a 1000×500 box, scale is 0.6, dx is 20 and
        // dy is 30.
        var scale = Math.Min(600 / width, 320 / height);
        var dx = (640 - width * scale) / 2;
        var dy = (360 - height * scale) / 2;
        double X(CanvasSpaceFrame f) => dx + (f.X - left) * scale;
        // Flips the axis so that larger canvas Y values land nearer the top of the SVG.
        double Y(CanvasSpaceFrame f) => dy + (top - f.Y) * scale;
        var svg = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"640\" height=\"360\" viewBox=\"0 0 640 360\"><rect width=\"640\" height=\"360\" rx=\"20\" fill=\"#101c2d\"/>");
        var byId = frames.ToDictionary(f => f.Id);
        foreach (var edge in edges)
            if (byId.TryGetValue(edge.From, out var a) && byId.TryGetValue(edge.To, out var b))
                svg.Append($"<path d=\"M {N(X(a) + a.Width * scale / 2)} {N(Y(a) + a.Height * scale / 2)} L {N(X(b) + b.Width * scale / 2)} {N(Y(b) + b.Height * scale / 2)}\" stroke=\"#668ba1\" stroke-width=\"2\" fill=\"none\"/>");
        var primary = 0;
        foreach (var f in frames)
        {
            // Protected frames are drawn grey and dashed and are not counted by primary, so the
            // first unprotected frame gets the highlight fill.
            var context = protectedIds?.Contains(f.Id) == true;
            var fill = context ? "#253246" : primary++ == 0 ? "#357c81" : "#344a66";
            var w = f.Width * scale;
            var h = f.Height * scale;
            svg.Append($"<rect x=\"{N(X(f))}\" y=\"{N(Y(f))}\" width=\"{N(w)}\" height=\"{N(h)}\" rx=\"4\" fill=\"{fill}\" stroke=\"{(context ? "#89909f" : "#84b5c4")}\" stroke-width=\"1\"{(context ? " stroke-dasharray=\"4 3\"" : "")}/>");
            var title = titles?.GetValueOrDefault(f.Id) ?? "";
            // Font size follows frame height, clamped to 5–12, and max estimates how many
            // characters fit.
            var size = Math.Clamp(h / 4, 5, 12);
            var max = Math.Max(0, (int)((w - 10) / size));
            // A title is shown only when at least three characters fit and the box is taller than
            // 12 units.
            if (max >= 3 && title.Length > 0 && h > 12)
            {
                // E.g. w=100 and size 12 give max 7, so "Marketing" becomes "Market…".
                if (title.Length > max) title = title[..Math.Min(max - 1, title.Length)] + "…";
                // Titles are HTML-encoded so that markup characters cannot break the SVG.
                svg.Append($"<text x=\"{N(X(f) + 5)}\" y=\"{N(Y(f) + h / 2 + size / 3)}\" fill=\"#eef7ff\" font-family=\"sans-serif\" font-size=\"{N(size)}\">{WebUtility.HtmlEncode(title)}</text>");
            }
        }
        svg.Append("</svg>");
        return "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg.ToString()));
    }

    /// <summary>
    /// Built for every template in CanvasLayoutTemplates.All and keyed ordinally by template Id.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Thumbnails = CanvasLayoutTemplates.All.ToDictionary(t => t.Id, t => MakeThumbnail(t.Id), StringComparer.Ordinal);

    private static string MakeThumbnail(string id)
    {
        var names = new[] { "Goal", "Research", "Brief", "Build", "Artwork", "Marketing", "Support", "Review" };
        var kinds = new[] { "goal", "research", "brief", "create", "create", "marketing", "support", "analyze" };
        // Each sample item gets a Guid built from its index, so the ids are stable and distinct.
        var items = names.Select((name, i) => new CanvasLayoutItem(new Guid(i + 1, 0, 0, new byte[8]), name, kinds[i], 380, 210, "", "")).ToArray();
        // The pairs index into items and form a fixed graph that runs from Goal through to Review.
        var links = new[] { (0, 1), (0, 2), (1, 3), (2, 4), (3, 5), (4, 5), (5, 6), (6, 7) }
            .Select(p => new CanvasLayoutLink(items[p.Item1].Id, items[p.Item2].Id)).ToArray();
        return Image(CanvasTemplateLayoutService.Plan(id, items, links, 0, 0), links, items.ToDictionary(n => n.Id, n => n.Title));
    }
}
