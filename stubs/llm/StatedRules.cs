// Stand-in for an LLM provider, which cannot be had here: the structural rules that a prompt states
// about the records of its answer, applied to the answer filled from the schema. Each rule is taken
// only where the prompt states it (the phrase quoted beside it), and works on the records the
// answer itself holds and the sources the prompt supplies: unique short keys, an empty nodeId for
// an add, sources that cite selected ids or change keys, node declarations that mirror the
// changes, work and visuals, teams for the areas in use, and references only to what exists
// (a workflow plan's items and steps: WorkflowRules.cs; a browser checklist's selectors and
// texts: BrowserCheckRules.cs; a Program decision's choice: DecisionRules.cs).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Llm;

public static partial class JsonAnswer
{
    /// <summary>
    /// A record the prompt supplies as data: an object with a UUID id, its kind and whether it is
    /// editable (when given), and whether the label of the list it stands in calls it selected
    /// ("Selected source snapshots: [...]") or only supplies it ("Business outline: [...]").
    /// </summary>
    private sealed record Source(string Id, string Kind, bool Editable, bool Selected, string Title);

    private static List<Source> Sources(string instructions)
    {
        var found = new List<Source>();
        foreach (var (start, text) in ObjectBlocks(instructions))
        {
            JsonObject? record;
            try { record = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { continue; }
            var id = record?.FirstOrDefault(p => p.Key.Equals("id", StringComparison.OrdinalIgnoreCase)).Value;
            if (id is JsonValue v && v.GetValueKind() == JsonValueKind.String && Guid.TryParse(v.ToString(), out _) &&
                found.All(s => s.Id != v.ToString()))
                found.Add(new Source(v.ToString(), Field(record!, "kind"), Field(record!, "editable") == "true",
                    ListLabel(instructions, start).Contains("selected", StringComparison.OrdinalIgnoreCase), Field(record!, "title")));
        }

        return found;
    }

    /// <summary>The text before the list that holds the object at <paramref name="start"/>, on the list's line or the line above it.</summary>
    private static string ListLabel(string text, int start)
    {
        var depth = 0;
        var i = start - 1;
        for (; i >= 0; i--)
        {
            if (text[i] == '}') depth++;
            else if (text[i] == '{') depth--;
            else if (depth == 0 && text[i] == '[') break;
            else if (depth == 0 && !char.IsWhiteSpace(text[i]) && text[i] != ',') return "";
        }

        if (i < 0) return "";
        var lineStart = text.LastIndexOf('\n', Math.Max(0, i - 1)) + 1;
        var label = text[lineStart..i];
        if (label.Trim().Length == 0 && lineStart > 1)
            label = text[(text.LastIndexOf('\n', lineStart - 2) + 1)..lineStart];
        return label;
    }

    private static string Field(JsonObject record, string name) =>
        record.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value?.ToString() ?? "";

    private static JsonNode? ApplyStatedRules(JsonNode? filled, string instructions, PromptText content)
    {
        if (filled is not JsonObject answer)
            return filled;
        bool Says(string phrase) => instructions.Contains(phrase, StringComparison.OrdinalIgnoreCase);
        var sources = Sources(instructions);
        var references = sources.Where(s => s.Selected && !s.Kind.StartsWith("media-", StringComparison.Ordinal)).Select(s => s.Id).Take(24).ToList();
        var changes = Records(answer, "changes");
        var work = Records(answer, "work");
        var visuals = Records(answer, "visuals");
        var projects = Records(answer, "codeProjects");

        // "Use unique short keys for changes/work", "A key is a short lowercase ASCII slug", "a
        // unique lowercase ASCII key": each record's key a slug of its title or name, unique in the
        // answer (declarations and teams take theirs from the records below).
        if (UniqueKeys().IsMatch(instructions))
        {
            var taken = new HashSet<string>(sources.Select(s => s.Id), StringComparer.Ordinal);
            foreach (var (name, _) in answer.Where(p => p.Key is not ("nodes" or "teams")).ToList())
                foreach (var record in Records(answer, name).Where(r => r.ContainsKey("key")))
                    record["key"] = ShortKey(Str(record, "title") ?? Str(record, "name") ?? Str(record, "key") ?? "item", taken);
        }

        // "For update use the EXACT selected source UUID as nodeId, and only when editable is true.
        // For add use an empty nodeId"; "Sources may reference exact selected UUIDs or change keys".
        var editable = Says("add operations only") ? [] : sources.Where(s => s.Selected && s.Editable && !s.Kind.StartsWith("media-", StringComparison.Ordinal)).Select(s => s.Id).ToList();
        for (var i = 0; i < changes.Count; i++)
        {
            if (Str(changes[i], "operation") == "update" && i < editable.Count)
                changes[i]["nodeId"] = editable[i];
            else if (changes[i].ContainsKey("operation"))
            {
                changes[i]["operation"] = "add";
                changes[i]["nodeId"] = "";
            }

            if (changes[i].ContainsKey("sources"))
                changes[i]["sources"] = Strings(references);
        }

        // Work cites the change it follows up ("never work keys"); "Use [] for independent work";
        // "codeProject: a declared project key, or an empty string for ordinary work".
        var changeKeys = changes.Select(c => Str(c, "key") ?? "").Where(k => k.Length > 0).ToList();
        var projectKeys = projects.Select(p => Str(p, "key") ?? "").ToList();
        for (var i = 0; i < work.Count; i++)
        {
            if (work[i].ContainsKey("sources"))
                work[i]["sources"] = Strings(changeKeys.Count > 0 ? [changeKeys[i % changeKeys.Count]] : references);
            if (work[i].ContainsKey("after") && Says("[] for independent work"))
                work[i]["after"] = new JsonArray();
            if (work[i].ContainsKey("codeProject"))
                work[i]["codeProject"] = projectKeys.Count > 0 ? projectKeys[i % projectKeys.Count] : "";
        }

        // "Every declared project needs" work; "use an empty existingId" unless the host supplies one.
        if (answer["codeProjects"] is JsonArray projectList)
        {
            if (work.Count == 0) projectList.Clear();
            foreach (var project in projects)
                if (project.ContainsKey("existingId")) project["existingId"] = "";
        }

        // "Each visual needs 1-16 sources: exact selected UUIDs or keys of this proposal's changes OR
        // work. The first source anchors it. One visual per kind and first source." Text only for
        // annotation or items, items only for items.
        var anchors = changeKeys.Concat(work.Select(w => Str(w, "key") ?? "")).Concat(references).Where(k => k.Length > 0).ToList();
        if (answer["visuals"] is JsonArray visualList)
        {
            while (visualList.Count > anchors.Count) visualList.RemoveAt(visualList.Count - 1);
            for (var i = 0; i < visualList.Count; i++)
            {
                var visual = (JsonObject)visualList[i]!;
                visual["sources"] = Strings([anchors[i]]);
                if (Str(visual, "title") is { } title) visual["title"] = PromptText.Clip(title, 96);
                var kind = Str(visual, "kind");
                if (kind is not ("annotation" or "items") && visual.ContainsKey("text")) visual["text"] = "";
                if (kind == "annotation" && Str(visual, "text") is { } text) visual["text"] = PromptText.Clip(text, 600);
                if (visual["items"] is JsonArray items)
                {
                    var kept = kind == "items"
                        ? items.Select(item => PromptText.Clip(item?.ToString() ?? "", 96)).Where(t => t.Length > 0).Take(8).DefaultIfEmpty(Str(visual, "title") ?? "").ToList()
                        : [];
                    visual["items"] = Strings(kept);
                }
            }
        }

        // "Use area as a stable team key": a team for each area in use, named and described from
        // its first record. "propose teamAssignments ... using exact supplied existing IDs ...
        // Otherwise return []": this answer changes no responsibilities.
        if (answer["teams"] is JsonArray && Says("area as a stable team key"))
        {
            var teams = new JsonArray();
            foreach (var group in changes.Concat(work).Where(r => Str(r, "area") is { Length: > 0 }).GroupBy(r => Str(r, "area")!))
                teams.Add(new JsonObject
                {
                    ["key"] = group.Key,
                    ["title"] = PromptText.Clip(char.ToUpperInvariant(group.Key[0]) + group.Key[1..].Replace('-', ' ').Replace('_', ' '), 120),
                    ["purpose"] = PromptText.Clip(Str(group.First(), "title") ?? group.Key, 1200)
                });
            answer["teams"] = teams;
        }

        if (answer["teamAssignments"] is JsonArray && Says("Otherwise return []"))
            answer["teamAssignments"] = new JsonArray();

        // "nextWork (1-6 actual work keys in THIS round)"; without work there is no brief.
        if (answer["businessBrief"] is JsonObject brief && brief.ContainsKey("nextWork"))
        {
            if (work.Count == 0) answer["businessBrief"] = null;
            else brief["nextWork"] = Strings(work.Take(6).Select(w => Str(w, "key") ?? ""));
        }

        // "Return attachment:null unless an existing business outline is explicitly supplied";
        // "Choose the MOST RELATED existing item and return attachment:{nodeId:<exact supplied
        // UUID>,reason:...}": the supplied record whose title shares most words with the request.
        if (answer["attachment"] is JsonObject attachment)
        {
            var words = Words(content.Text);
            var related = sources.Where(s => !s.Selected).OrderByDescending(s => Words(s.Title).Count(words.Contains)).FirstOrDefault();
            if (related is null) answer["attachment"] = null;
            else
            {
                attachment["nodeId"] = related.Id;
                if (attachment.ContainsKey("reason"))
                    attachment["reason"] = PromptText.Clip($"{content.Summary()} extends {(related.Title.Length > 0 ? related.Title : "this item")}", 1000);
            }
        }

        // "declare_node: emit nodes FIRST ... Every declaration must have a matching complete
        // changes/work/visuals object": each declaration mirrors its record (key, title, sources,
        // area; a presentation has no area).
        if (answer["nodes"] is JsonArray && Says("declare_node"))
        {
            var nodes = new JsonArray();
            foreach (var (kind, records) in new[] { ("artifact", changes), ("task", work), ("presentation", Records(answer, "visuals")) })
                foreach (var record in records)
                    nodes.Add(new JsonObject
                    {
                        ["key"] = Str(record, "key"),
                        ["kind"] = kind,
                        ["title"] = Str(record, "title"),
                        ["sources"] = record["sources"]?.DeepClone() ?? new JsonArray(),
                        ["area"] = kind == "presentation" ? "" : Str(record, "area") ?? ""
                    });
            answer["nodes"] = nodes;
        }

        // A task graph of the listed step kinds the goal calls for (TaskGraphRules.cs).
        if (Says("nodes are numbered from 0 in list order") && answer["nodes"] is JsonArray steps && answer["edges"] is JsonArray)
            ApplyTaskGraphRules(answer, steps, instructions, content);

        // A workflow plan's items and steps (WorkflowRules.cs).
        ApplyWorkflowRules(answer, instructions);

        // A check report's checks from the commands that ran (CheckRules.cs).
        ApplyCheckRules(answer, instructions, content);

        // A browser checklist of the elements the description names (BrowserCheckRules.cs).
        ApplyBrowserCheckRules(answer, instructions);

        // A Program decision's choice among its saved options (DecisionRules.cs).
        ApplyDecisionRules(answer, instructions);

        // "nodes first and the summary last".
        if (Says("summary last") && answer.ContainsKey("summary"))
        {
            var ordered = new JsonObject();
            foreach (var name in answer.Select(p => p.Key).OrderBy(n => n == "nodes" ? 0 : n == "summary" ? 2 : 1).ToList())
            {
                var value = answer[name];
                answer.Remove(name);
                ordered[name] = value;
            }

            return ordered;
        }

        return answer;
    }

    [GeneratedRegex(@"unique (?:short |lowercase )*(?:ASCII )?keys?\b|short lowercase ASCII slug", RegexOptions.IgnoreCase)]
    private static partial Regex UniqueKeys();

    // A listed step kind: "- ai-task: what it does. Inputs: input, context. Outputs: result."
    [GeneratedRegex(@"^- ([a-z][a-z0-9-]*): .*? Inputs: ([^.\n]+)\. Outputs: ([^.\n]+)\.$", RegexOptions.Multiline)]
    private static partial Regex StepKind();

    private static HashSet<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"\p{L}{3,}").Select(m => m.Value).ToHashSet();

    private static List<JsonObject> Records(JsonObject answer, string name) =>
        answer[name] is JsonArray list ? list.OfType<JsonObject>().ToList() : [];

    private static string? Str(JsonObject record, string name) =>
        record[name] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.ToString() : null;

    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());

    /// <summary>A lowercase slug of the first words of the text, starting with a letter, not yet taken.</summary>
    private static string ShortKey(string text, HashSet<string> taken)
    {
        var words = Regex.Matches(text.ToLowerInvariant(), "[a-z0-9]+").Select(m => m.Value).ToList();
        var slug = "";
        foreach (var word in words)
        {
            if (slug.Length + word.Length + 1 > 32) break;
            slug = slug.Length == 0 ? word : slug + "-" + word;
        }

        if (slug.Length == 0 || !char.IsAsciiLetterLower(slug[0])) slug = "item" + (slug.Length > 0 ? "-" + slug : "");
        var key = slug;
        for (var n = 2; !taken.Add(key); n++) key = slug + "-" + n;
        return key;
    }
}
