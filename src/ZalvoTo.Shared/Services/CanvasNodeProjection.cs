/*
 * Checks and projects the node declarations a model streams for a Canvas board. ReadDeclaration
 * parses one JSON object that must have exactly five properties, and Validate enforces the rules
 * for keys, kinds, titles, sources and areas. Drafts turns the valid declarations into
 * CanvasPlanningDraftItem rows. VisibleDrafts uses Drafts to show only declarations whose
 * references resolve to workspace sources or to other shown nodes. ValidateFinal checks that the
 * changes, work and visuals of the completed plan match the declarations one for one, with extra
 * sources allowed only at the end of a presentation's list.
 */
using ZalvoTo.Shared.Services.Layout;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>Only references chosen by one streamed declaration; a model cannot make up persistent IDs.</summary>
public static class CanvasNodeAuthoringSkill
{
    /// <summary>
    /// Caps the number of declarations per call to Validate; the Instructions text repeats 48 as a
    /// literal, so a change here needs a matching change there.
    /// </summary>
    public const int MaxNodes = 48;
    /// <summary>Node authoring is model-called tools, not a long requirement essay scraped afterward.</summary>
    public const string Instructions =
        """
        VELLELIN_CANVAS_AUTHORING_SKILL_V1
        Use the Canvas node tools encoded in the response schema, not a long chat essay.
        1. declare_node: emit nodes FIRST. Each short declaration has key, kind (artifact|task|presentation), title, sources, area.
           Close the first node object immediately; then declare the next. Do not place a long summary, content, instructions or code before nodes.
        2. write_artifact: put the full body in changes using the SAME key/title/area and supplied sources.
        3. prepare_task: put a concrete job in work using the SAME key/title/area. Its after array names only real result dependencies.
        4. explain_region: put optional visual elements in visuals with the SAME declared key/title.
           Presentation area is only a draft grouping hint; visuals has no area field. Keep declared sources as the unchanged leading anchors.
           You may append more validated artifact/task references to the final presentation (for a progress/records summary), never replace its anchors.
           Let the host lay out and manage these.
        This is a general node-authoring skill, not a fixed business template. Choose the nodes, groups and connections needed by this request.
        Additional requests extend the supplied existing related area; preserve useful existing work and user records.
        Every declaration must have a matching complete changes/work/visuals object by the end. Short names first, detailed bodies afterward.
        Up to 48 declarations within the existing limits: 24 artifacts, 12 Tasks and 12 visual elements per response.
        sources are data references, not execution order. Never infer completion, file permissions, publishing approval or spending from a declaration.
        Stream only public node data. Never include hidden reasoning, raw HTML, scripts, tool authority, real database IDs or fabricated results.
        The host may show a node while its body is still being written; it is visibly a draft, not automatically approved or executed.
        End with a short summary. Return one schema-valid JSON object, no surrounding prose.
        """;
    /// <summary>Normalize declared drafts without inventing IDs, dependencies or execution order.</summary>
    public static CanvasNodeDeclaration[] Validate(IEnumerable<CanvasNodeDeclaration> declarations)
    {
        // The input is materialized once, so the count check and the loop read the same items
        // without enumerating the sequence twice.
        var list = declarations.ToArray();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        if (list.Length > MaxNodes) throw new InvalidOperationException("Too many declared Canvas nodes.");
        foreach (var node in list)
        {
            // Key runs before keys.Add, so a malformed key is rejected before it is recorded.
            // Sources must be well-formed keys, at most 24, never the node's own key and free of
            // duplicates: ["a","a"] gives a distinct count of 1 against a length of 2 and throws.
            // A null Sources array also throws.
            if (node is null || !Key(node.Key) || !keys.Add(node.Key) ||
                node.Kind is not ("artifact" or "task" or "presentation") ||
                string.IsNullOrWhiteSpace(node.Title) ||
                node.Title.Length > 240 || node.Sources is null || node.Sources.Length > 24 ||
                node.Sources.Any(s => !Key(s) || s == node.Key) ||
                node.Sources.Distinct(StringComparer.Ordinal).Count() != node.Sources.Length ||
                !BusinessSpatialCatalog.ValidHint(node.Area)) throw new InvalidOperationException("Invalid or duplicate Canvas node declaration.");
        }
        // Entries are returned as received, in input order.
        return list;
    }

    /// <summary>Convert declared Task shells to the existing draft projection without pretending plan/code exist.</summary>
    public static CanvasPlanningDraftItem[] Drafts(IEnumerable<CanvasNodeDeclaration> declarations) =>
        Validate(declarations).Select(n => new CanvasPlanningDraftItem(n.Key, n.Kind, n.Title, "", n.Sources.ToArray(), n.Area)).ToArray();

    /// <summary>
    /// Checks the property names only, not their values; callers still need Validate.
    /// </summary>
    public static CanvasNodeDeclaration ReadDeclaration(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw new JsonException("Expected a Canvas node declaration.");
        var names = value.EnumerateObject().Select(p => p.Name).ToArray();
        var expected = new[] { "key", "kind", "title", "sources", "area" };
        // A sixth property makes the count 6 and throws, and so does a missing "area" (count 4). A
        // repeated name that keeps the count at 5 fails the Distinct check.
        if (names.Length != expected.Length
            || names.Distinct(StringComparer.Ordinal).Count() != names.Length
            || names.Any(name => !expected.Contains(name, StringComparer.Ordinal)))
            throw new JsonException("Unknown, duplicate or missing Canvas declaration property.");
        // A JSON null deserializes to null and is turned into a JsonException rather than
        // returned.
        return JsonSerializer.Deserialize<CanvasNodeDeclaration>(value, CanvasWorkspaceRevisionPolicy.Json)
            ?? throw new JsonException("Empty Canvas node declaration.");
    }

    /// <summary>Show only existing material plus complete artifacts; preparation Tasks need no body.</summary>
    public static CanvasPlanningDraftItem[] VisibleDrafts(
        CanvasNodeDeclaration[] nodes, IReadOnlyList<CanvasWorkspaceSource> sources)
    {
        // Workspace sources are matched by their Guid in "D" form, which is 36 characters and
        // passes Key. A duplicate Id makes ToDictionary throw.
        var external = sources.ToDictionary(s => s.Id.ToString("D"), StringComparer.Ordinal);
        // Duplicate declaration keys throw here, before Drafts runs its own validation.
        var declared = nodes.ToDictionary(n => n.Key, StringComparer.Ordinal);
        // A node starts out visible only if its key does not collide with a workspace source Id
        // and every one of its sources resolves. A non-presentation node may not cite media-image
        // or media-video sources, and may cite only declared artifacts, not tasks or
        // presentations. An unknown id hides the node, while a node with no sources passes,
        // because All is true on an empty list.
        var visible = nodes.Where(n => !external.ContainsKey(n.Key) && n.Sources.All(id =>
            external.TryGetValue(id, out var source)
                ? n.Kind == "presentation" ||
                  source.Kind is not ("media-image" or "media-video")
                : declared.TryGetValue(id, out var target) && (n.Kind == "presentation" || target.Kind == "artifact")
        )).Select(n => n.Key).ToHashSet(StringComparer.Ordinal);
        // Hiding spreads along chains until a full pass removes nothing. For example, if A is
        // hidden and B cites A while C cites B, B is removed, and then C is removed in the same
        // pass or the next.
        bool changed;
        do
        {
            changed = false;
            foreach (var node in nodes)
                if (visible.Contains(node.Key) && node.Sources.Any(id => declared.ContainsKey(id) && !visible.Contains(id)))
                    changed |= visible.Remove(node.Key);
        } while (changed);
        // Drafts validates again, so an invalid declaration throws here instead of being silently
        // hidden.
        return Drafts(nodes.Where(n => visible.Contains(n.Key)));
    }

    /// <summary>Only the declared prefix is a Canvas revision; optional supplementary items must still validate.</summary>
    public static void ValidateFinal(CanvasWorkspacePlan plan, CanvasNodeDeclaration[] declarations)
    {
        ArgumentNullException.ThrowIfNull(declarations);
        // An empty declaration list returns at once, leaving the plan unchecked.
        if (declarations.Length == 0) return;
        var declared = Validate(declarations);
        // Visuals carry no area, so they are given "" here, and MatchesBody ignores area for
        // presentations. A key repeated across changes, work and visuals makes ToDictionary throw.
        var final = plan.Changes.Select(c => new CanvasNodeDeclaration(c.Key, "artifact", c.Title, c.Sources, c.Area))
            .Concat(plan.Work.Select(w => new CanvasNodeDeclaration(w.Key, "task", w.Title, w.Sources, w.Area)))
            .Concat(plan.Visuals.Select(v => new CanvasNodeDeclaration(v.Key, "presentation", v.Title, v.Sources, "")))
            .ToDictionary(n => n.Key, StringComparer.Ordinal);
        // Equal counts mean the plan may hold no items beyond the declared ones. Each declared key
        // must be present with the same kind and title.
        if (final.Count != declared.Length || declared.Any(n => !final.TryGetValue(n.Key, out var c) || n.Kind != c.Kind ||
            n.Title != c.Title || !MatchesBody(n, c)))
            throw new InvalidOperationException("Declared Canvas nodes do not match the completed proposal. Nothing was applied.");
    }

    /// <summary>
    /// A presentation may append sources after its declared prefix: declared [a,b] matches [a,b,c]
    /// but not [b,a,c]. Artifacts and tasks must match area and sources exactly and in order.
    /// </summary>
    private static bool MatchesBody(CanvasNodeDeclaration declared, CanvasNodeDeclaration complete) =>
        declared.Kind == "presentation"
            ? complete.Sources.Length >= declared.Sources.Length &&
              complete.Sources.Take(declared.Sources.Length).SequenceEqual(declared.Sources)
            : declared.Area == complete.Area && declared.Sources.SequenceEqual(complete.Sources);

    /// <summary>
    /// Accepts 1 to 64 characters drawn from ASCII letters, digits, '-' and '_'. Null and empty
    /// strings fail.
    /// </summary>
    private static bool Key(string? key) => key is { Length: > 0 and <= 64 } && key.All(c =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
/// <summary>Canvas-specific root/declaration, decoupled from chat message identity.</summary>
public sealed record CanvasNodeNotice(Guid RootId, string Id, string Kind, string Title);
/// <summary>Server-published notices for one declaration while its model stream is still running.</summary>
public sealed record CanvasNodeNotices(string BoardId, long Epoch, bool Settled, CanvasNodeNotice[] Items);
/// <summary>Declaration-only result inspection; never receives arbitrary persistent IDs.</summary>
public sealed record CanvasNodeNoticeDetail(CanvasNodeNotice Notice, string Text, bool Truncated);
