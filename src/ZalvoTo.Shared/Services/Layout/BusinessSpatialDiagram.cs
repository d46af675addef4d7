/*
 * Renders a spatial layout as a square SVG page and returns it as a base64 data URI. Thumbnail
 * builds sample items for a profile's areas, chains the items within each area with links, lays
 * them out with BusinessSpatialLayout.Plan and passes the result to Image. It caches the SVG per
 * profile. Image maps layout coordinates, where Y grows upward and a frame's Y is its top edge,
 * onto the page.
 */
using System.Globalization;
using System.Net;
using System.Text;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services.Layout;

public static class BusinessSpatialDiagram
{
    public const int Resolution = 2048;

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in SVG numbers, and at most two
    /// decimals are kept, e.g. 3.14159 gives "3.14" and 2.0 gives "2".
    /// </summary>
    private static string N(double n) => n.ToString("0.##", CultureInfo.InvariantCulture);

    private static readonly Dictionary<string, string> Cache = new();

    public static string Thumbnail(string profile)
    {
        // The lock covers the whole build, so concurrent callers never touch the non-thread-safe
        // Dictionary at the same time, and a profile is built once.
        lock (Cache)
        {
            if (Cache.TryGetValue(profile, out var cached))
                return cached;
            var namespaces = BusinessSpatialCatalog.Get(profile).Areas
                .Where(a => a != "production")
                .Take(16)
                .ToArray();
            // The area at index i gets 6 + i % 4 items (6 to 9), so the Guid seed i * 20 + j + 1
            // never repeats. Widths and heights vary with j % 3, e.g. 380/490/600 by 220/320/420
            // for ordinary areas.
            var areaModels = namespaces
                .SelectMany((a, i) => Enumerable.Range(0, 6 + (i % 4))
                    .Select(j => new CanvasLayoutItem(
                        new Guid(i * 20 + j + 1, 0, 0, new byte[8]),
                        BusinessSpatialCatalog.Areas.First(v => v.Id == a).Title + " " + (j + 1),
                        a, a == "images" ? 420 : a == "video" ? 640 : a == "3d" ? 480 : 380 + (j % 3) * 110,
                        a == "images" ? 420 : a == "video" ? 360 : 220 + (j % 3) * 100,
                        a, j % 2 == 0 ? "prepare" : "produce")))
                .ToArray();
            // Consecutive items in the same area are linked, so an area with n items yields a
            // chain of n - 1 links.
            var linkModels = areaModels.GroupBy(n => n.Area)
                .SelectMany(g => g.Zip(g.Skip(1), (from, to) => new CanvasLayoutLink(from.Id, to.Id))).ToArray();
            var plan = BusinessSpatialLayout.Plan(profile, areaModels, linkModels);
            var titles = areaModels.ToDictionary(n => n.Id, n => n.Title);
            var svg = Image(plan.Frames, plan.Areas, linkModels, titles);
            return Cache[profile] = svg;
        }
    }

    public static string Image(
        IReadOnlyList<CanvasSpaceFrame> frames,
        IReadOnlyList<BusinessSpatialArea> areas,
        IReadOnlyList<CanvasLayoutLink> links,
        IReadOnlyDictionary<Guid, string>? titles = null,
        IReadOnlySet<Guid>? protectedIds = null)
    {
        // With no frames there is nothing to size the page by, so an empty string is returned
        // instead of an image.
        if (frames.Count == 0) return "";
        const int page = Resolution;
        // The bounds add 260 of margin on three sides and 500 above the highest frame; the lowest
        // extent is Y - Height because Y is the top edge.
        var left = frames.Min(f => f.X) - 260;
        var top = frames.Max(f => f.Y) + 500;
        var right = frames.Max(f => f.X + f.Width) + 260;
        var bottom = frames.Min(f => f.Y - f.Height) - 260;
        // The larger extent is fitted into 1900 of the 2048 pixels, and dx and dy centre the
        // result. For example, 3800 by 1900 units gives a scale of 0.5, so the drawing is 950
        // pixels tall with 549 pixels of padding above and below.
        var scale = Math.Min(1900d / (right - left), 1900d / (top - bottom));
        var dx = (page - (right - left) * scale) / 2 - left * scale;
        var dy = (page - (top - bottom) * scale) / 2 + top * scale;
        double X(double x) => x * scale + dx;
        // The sign is flipped because SVG y grows downward.
        double Y(double y) => -y * scale + dy;
        var svg = new StringBuilder($"""<svg xmlns="http://www.w3.org/2000/svg" width="{page}" height="{page}" viewBox="0 0 {page} {page}"><rect width="{page}" height="{page}" fill="#f5f5f0"/>""");
        var byId = frames.ToDictionary(f => f.Id);
        // Links are drawn first so frames cover them. A link is skipped unless both of its ends
        // are frames.
        foreach (var link in links)
            if (byId.TryGetValue(link.From, out var a) && byId.TryGetValue(link.To, out var b))
                svg.Append($"""<path d="M{N(X(a.X + a.Width / 2))},{N(Y(a.Y - a.Height / 2))} L{N(X(b.X + b.Width / 2))},{N(Y(b.Y - b.Height / 2))}" fill="none" stroke="#728886" stroke-opacity=".2" stroke-width="1.2"/>""");
        foreach (var area in areas)
            svg.Append($"""<text x="{N(X(area.X))}" y="{N(Y(area.Y) + 16)}" font-family="sans-serif" font-size="24" font-weight="600" fill="#344c50">{WebUtility.HtmlEncode(area.Title)} · {area.Nodes.Length}</text>""");
        var index = 0;
        foreach (var frame in frames)
        {
            // The N-number counts every frame in order, even when its label is too small to draw.
            index++;
            var protectedFrame = protectedIds?.Contains(frame.Id) == true;
            var width = frame.Width * scale;
            var height = frame.Height * scale;
            svg.Append($"""<rect x="{N(X(frame.X))}" y="{N(Y(frame.Y))}" width="{N(width)}" height="{N(height)}" rx="2" fill="{(protectedFrame ? "#ede9dc" : "#e4ece9")}" stroke="#829a95" stroke-width="1"{(protectedFrame ? " stroke-dasharray=\"3 3\"" : "")}/>""");
            svg.Append($"<title>{WebUtility.HtmlEncode(titles?.GetValueOrDefault(frame.Id) ?? frame.Id.ToString())}</title>");
            if (width >= 22 && height >= 16)
                svg.Append($"""<text x="{N(X(frame.X) + 3)}" y="{N(Y(frame.Y) + 12)}" font-family="monospace" font-size="10" fill="#344c50">N{index:000}</text>""");
            if (width >= 50 && height >= 36)
            {
                var title = titles?.GetValueOrDefault(frame.Id) ?? "";
                // Titles are cut at about 7 pixels per character and at least 3 characters, e.g. a
                // frame 70 pixels wide shows 10 characters and then an ellipsis.
                var max = Math.Max(3, (int)(width / 7));
                svg.Append($"""<text x="{N(X(frame.X) + 3)}" y="{N(Y(frame.Y) + height / 2 + 6)}" font-family="sans-serif" font-size="11" fill="#45605e">{WebUtility.HtmlEncode(title.Length > max ? title[..max] + "…" : title)}</text>""");
            }
        }
        svg.Append("</svg>");
        return "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg.ToString()));
    }
}
