/*
 * Lays out a task map by checking the items, giving default-sized items a size that depends on
 * their kind, and placing them with CanvasBranchLayout. Arrange validates first, then Size swaps
 * in per-kind sizes, then Fresh maps string ids to stable Guids, builds links from each item's
 * After list, and copies the planned X and Y back. The drawing size is computed from the placed
 * cells, and any drawing wider or taller than 20000 is rejected.
 */
using System.Security.Cryptography;
using System.Text;
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Shared.Services;

public static class CanvasTaskMapLayout
{
    public static (CanvasTaskActivityItem[] Nodes, int Width, int Height) Arrange(
        CanvasTaskActivityItem[] source)
    {
        // Rejects more than 128 items, null items, empty ids, null After lists, sizes outside
        // 1..20000 and duplicate ids, so the ToDictionary calls in Fresh cannot hit a duplicate
        // key.
        if (source.Length > 128 || source.Any(n => n == null || string.IsNullOrEmpty(n.Id) ||
                n.After == null || n.Width < 1 || n.Width > 20000 || n.Height < 1 || n.Height > 20000) ||
            source.Select(n => n.Id).Distinct().Count() != source.Length)
            throw new ArgumentException("Invalid Task projection size or identity.");
        var intrinsic = source.Select(Size).ToArray();
        // Returning early matters because Max and Min below would throw on an empty sequence.
        if (intrinsic.Length == 0) return ([], 1, 1);
        var cells = Fresh(intrinsic);
        // Height is measured downward from the lowest bottom edge (Y minus Height). For example, a
        // cell at Y=-100 with Height 200 gives -(-300)+40=340. Width never drops below 820.
        int width = Math.Max(820, (int)Math.Ceiling(cells.Max(n => n.X + n.Width)) + 40),
            height = (int)Math.Ceiling(-cells.Min(n => n.Y - n.Height)) + 40;
        if (width > 20000 || height > 20000) throw new InvalidOperationException("Task drawing exceeds the presentation boundary.");
        return (cells, width, height);
    }
    /// <summary>
    /// Only items still at exactly 440x230 are resized. For example, a "plan" item becomes 380x190,
    /// while a 440x231 item, or any unlisted kind, is left unchanged.
    /// </summary>
    private static CanvasTaskActivityItem Size(CanvasTaskActivityItem n) => n.Width != 440 || n.Height != 230 ? n :
        n.Kind is "event" or "startup" ? n with { Width = 340, Height = 156 } :
        n.Kind == "plan" ? n with { Width = 380, Height = 190 } :
        n.Kind is "decision" or "human-review" or "owner-decision" ? n with { Width = 380, Height = 208 } :
        n.Kind is "timer" or "event-wait" ? n with { Width = 360, Height = 176 } :
        n.Kind is "artifact" or "output" or "export" ? n with { Width = 520, Height = 270 } : n;

    private static CanvasTaskActivityItem[] Fresh(CanvasTaskActivityItem[] source)
    {
        // Each Guid is the first 16 bytes of the SHA-256 of the UTF-8 id, so the same id always
        // maps to the same layout identity.
        var identities = source.ToDictionary(n => n.Id,
            n => new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(n.Id))[..16]));
        var layoutItems = source.Select(n => new CanvasLayoutItem(identities[n.Id], n.Title, n.Kind,
            n.Width, n.Height, "", "")).ToArray();
        // Each After id becomes an edge from that predecessor to the item. An After id that is not
        // an item's Id makes the lookup throw KeyNotFoundException.
        var layoutLinks = source.SelectMany(n => n.After.Select(id =>
            new CanvasLayoutLink(identities[id], identities[n.Id]))).ToArray();
        var frames = CanvasBranchLayout.Plan(layoutItems, layoutLinks, 180, false).ToDictionary(f => f.Id);
        return source.Select(n => n with
        {
            X = frames[identities[n.Id]].X,
            Y = frames[identities[n.Id]].Y,
        }).ToArray();
    }
}
