/*
 * Turns a Work Plan into sized layout nodes, checks the geometry that the Task engine returns for
 * them, and shifts a requested group of Canvas frames right until they clear the other frames.
 * NewNodes builds the node list. Validate takes that same list with the engine's result and
 * returns positions keyed by node id, rejecting the whole result if any rule fails. MakeRoom works
 * on frames on its own and returns only the shifted requested frames. A failed rule throws
 * InvalidOperationException.
 */
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services.Layout;

/// <summary>Connects a validated Work Plan to the shared Task spatial engine.</summary>
public static class CanvasBusinessWorkflowLayout
{
    /// <summary>
    /// Validate rejects any result whose Engine differs from this value.
    /// </summary>
    public const string Engine = "task-workflow-v1";
    public const string MetadataKey = "CanvasBusinessWorkflowLayoutV1";

    // Canvas note created from the shared text measurement has a different
    // chrome than Console Task. Size its record from that real content before
    // giving its coordinates to the extracted Task engine.
    public static int TextHeight(string text, int current = 320) =>
        Math.Max(current, Math.Clamp(120 + ((text.Length / 55) + text.Count(c => c == '\n')) * 20, 260, 1000));

    /// <summary>
    /// Added changes become "create" nodes sized by their text. Work items become "execute" nodes.
    /// Changes come first, then work, in plan order.
    /// </summary>
    public static CanvasBusinessWorkflowNode[] NewNodes(CanvasWorkspacePlan plan, int taskWidth, int taskHeight)
    {
        // Only keys of added changes and work items count as valid dependency targets. Keys are
        // compared by ordinal comparison.
        var ids = plan.Changes.Where(c => c.Operation == "add").Select(c => c.Key)
            .Concat(plan.Work.Select(w => w.Key)).ToHashSet(StringComparer.Ordinal);
        // Drops sources that name nothing in this plan and removes repeated keys, so every After
        // entry refers to a node in the returned array.
        string[] After(IEnumerable<string> sources) => sources.Where(ids.Contains).Distinct().ToArray();
        IEnumerable<CanvasBusinessWorkflowNode> changes = plan.Changes.Where(c => c.Operation == "add")
            .Select(c => new CanvasBusinessWorkflowNode(c.Key, After(c.Sources ?? []), taskWidth, TextHeight(c.Content), "create", c.Area));
        // Execute nodes are at least 680 wide, even if taskWidth is smaller.
        IEnumerable<CanvasBusinessWorkflowNode> work = plan.Work.Select(w => new CanvasBusinessWorkflowNode(w.Key,
            After(w.After.Concat(w.Sources ?? [])), Math.Max(taskWidth, 680), taskHeight, "execute", w.Area));
        return changes.Concat(work).ToArray();
    }

    public static IReadOnlyDictionary<string, CanvasBusinessWorkflowPosition> Validate(
        IReadOnlyList<CanvasBusinessWorkflowNode> input, CanvasBusinessWorkflowGeometry result)
    {
        // A distinct id count equal to the input count rules out duplicates, so the ToDictionary
        // below cannot fail. Missing ids are caught per node.
        if (input.Count > 512 || result is null || result.Engine != Engine || result.Orientation != "horizontal" ||
            result.Nodes is null || result.Nodes.Length != input.Count || result.Nodes.Any(n => n is null) ||
            result.Nodes.Select(n => n.Id).Distinct(StringComparer.Ordinal).Count() != input.Count)
        {
            throw new InvalidOperationException("The shared Task engine did not return a complete horizontal business map. Nothing was applied.");
        }
        var byId = result.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        foreach (var node in input)
        {
            // Sizes must come back unchanged. Y must be at or below about zero, and X at or above
            // about zero, so the map sits right of and below the origin.
            if (!byId.TryGetValue(node.Id, out var position) || position.Width != node.Width || position.Height != node.Height ||
                !double.IsFinite(position.X) || !double.IsFinite(position.Y) || position.X < -0.01 || position.Y > 0.01 ||
                Math.Abs(position.X) + position.Width > 1_000_000 || Math.Abs(position.Y) + position.Height > 1_000_000)
            {
                throw new InvalidOperationException("Business layout changed an original size or returned invalid coordinates.");
            }
            foreach (var before in node.After)
            {
                // Each dependency must end at least 64 units left of its dependent. Example: a
                // prefix at X 0 with width 680 needs the dependent at X 744 or more.
                if (!byId.TryGetValue(before, out var prefix) || prefix.X + prefix.Width + 64 > position.X)
                    throw new InvalidOperationException("Business dependencies must continue from left to right.");
            }
        }
        // Checks every pair once, which is at most about 130,000 pairs for 512 nodes. A margin of
        // 32 is passed to Hit.
        for (var i = 0; i < result.Nodes.Length; i++)
            for (var j = i + 1; j < result.Nodes.Length; j++)
            {
                var a = result.Nodes[i]!; var b = result.Nodes[j]!;
                if (BusinessSpatialLayout.Hit(a.X, a.Y, a.Width, a.Height, b.X, b.Y, b.Width, b.Height, 32))
                    throw new InvalidOperationException("The business map has overlapping items. Nothing was applied.");
            }
        return byId;
    }

    /// <summary>
    /// Frames other than the requested ones act as blockers. The requested group moves only along
    /// X, keeping its relative layout.
    /// </summary>
    public static IReadOnlyDictionary<Guid, CanvasSpaceFrame> MakeRoom(IReadOnlyList<CanvasSpaceFrame> existing, IReadOnlyList<CanvasSpaceFrame> requested)
    {
        if (existing.Count > 4096 || requested.Count > 512 || requested.Select(f => f.Id).Distinct().Count() != requested.Count)
            throw new InvalidOperationException("Choose a smaller business area to arrange.");
        if (requested.Count == 0) return new Dictionary<Guid, CanvasSpaceFrame>();
        if (existing.Concat(requested).Any(f => !double.IsFinite(f.X) || !double.IsFinite(f.Y) || f.Width < 1 || f.Height < 1))
            throw new InvalidOperationException("Invalid Canvas geometry.");
        var ids = requested.Select(f => f.Id).ToHashSet();
        var blockers = existing.Where(f => !ids.Contains(f.Id)).ToArray();
        var left = requested.Min(f => f.X);
        // Y is a top edge and frames extend downward to Y minus Height. The box adds 260 of
        // headroom above the group.
        var top = requested.Max(f => f.Y) + 260;
        var width = requested.Max(f => f.X + f.Width) - left;
        var height = top - requested.Min(f => f.Y - f.Height);
        var pushed = 0d;
        // Allows one more attempt than there are blockers, then gives up.
        for (var attempt = 0; attempt <= blockers.Length; attempt++)
        {
            var blocking = blockers.Where(f => BusinessSpatialLayout.Hit(left + pushed, top, width, height, f.X, f.Y, f.Width, f.Height, 96)).ToArray();
            if (blocking.Length == 0)
            {
                var moved = requested.Select(f => f with { X = f.X + pushed }).ToArray();
                if (moved.Any(f => Math.Abs(f.X) + f.Width > 1_000_000 || Math.Abs(f.Y) + f.Height > 1_000_000))
                    throw new InvalidOperationException("The horizontal business map exceeds the supported space.");
                return moved.ToDictionary(f => f.Id);
            }
            // Puts the box's left edge 320 past the rightmost blocker hit. Example: left 100 and a
            // blocker ending at 450 give pushed 670, so the new left is 770.
            pushed = blocking.Max(f => f.X + f.Width) + 320 - left;
        }
        throw new InvalidOperationException("No safe horizontal space was found. Existing records were preserved.");
    }
}
