// Stand-in for an LLM provider, which cannot be had here: the rules a workflow planning prompt
// states about its items and steps, applied to the answer filled from the schema. The content is
// the prompt's "Objective:" line; the items are those of the "Existing workflow" the prompt gives
// (a revision), else the things the objective lists (after its colon), as the "User's change
// request" adds, removes or changes them (an existing item keeps its key, and its whole spec where
// the request leaves it unchanged). A revision keeps the existing workflow's steps as given: a
// removed item leaves the steps that list it, the added ones form one new generating step, which a
// validate or export step listing every image lists too, and export stays last. Otherwise the steps
// use the tools the prompt lists: the generating one it names for every item, and the others only
// where the objective or the change request asks for them, in the listed order, each after the one before.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Llm;

public static partial class JsonAnswer
{
    /// <summary>The request a prompt states on its "Objective:" line, as the content of the answer; null when it has none.</summary>
    private static PromptText? ObjectiveContent(string instructions) =>
        ObjectiveLine().Match(instructions) is { Success: true } m ? new PromptText(m.Groups[1].Value.Trim()) : null;

    private static void ApplyWorkflowRules(JsonObject answer, string instructions)
    {
        // A Task's image job plans its items only (ImagePlanRules.cs).
        ApplyImagePlanRules(answer, instructions);
        // "Every item must belong to exactly ONE image-generate step", with the tools listed under
        // "Available tools ONLY:" and the request on the "Objective:" line.
        var generator = OneGenerator().Match(instructions);
        var objective = ObjectiveLine().Match(instructions).Groups[1].Value.Trim();
        if (!generator.Success || objective.Length == 0 || Records(answer, "steps").FirstOrDefault() is not { } stepTemplate ||
            Records(answer, "items").FirstOrDefault() is not { } itemTemplate)
            return;
        var toolsAt = instructions.IndexOf("Available tools ONLY:", StringComparison.Ordinal);
        var tools = toolsAt < 0 ? [] : ListedTool().Matches(instructions[toolsAt..].Split("\n\n")[0])
            .Select(m => (Tool: m.Groups[1].Value, What: m.Groups[2].Value.Trim())).ToList();
        var generate = generator.Groups[1].Value;

        // "List 1-48 distinct static PNG items with unique short lowercase ASCII keys": one item a
        // thing the objective lists after its colon ("...: a red sword, a blue shield and a green
        // potion"), else one item of the whole objective.
        // A revision's "Existing workflow (retain unchanged work): {...}" gives its items instead.
        var existing = ExistingItems(instructions);
        var colon = objective.LastIndexOf(':');
        var names = existing.Count > 0 ? existing.Select(s => Str(s, "name") ?? "").ToList() : colon < 0 ? [] : ListSplit().Split(objective[(colon + 1)..])
            .Select(p => Article().Replace(p.Trim().TrimEnd('.', '!', '?'), "")).Where(p => p.Length > 0).Take(48).ToList();
        if (names.Count == 0) names = [ObjectiveContent(instructions)!.Title()];
        // "User's change request: ..." (a revision of an existing workflow) adds, removes or changes those items.
        var change = ChangeRequest().Match(instructions).Groups[1].Value.Trim();
        var revised = Revise(names, change);
        // "Use the same key for a retained asset": an added item takes none of the existing keys.
        var keys = new HashSet<string>(existing.Select(s => Str(s, "key") ?? ""), StringComparer.Ordinal);
        var items = new JsonArray();
        foreach (var (name, clause, from) in revised)
        {
            var item = itemTemplate.DeepClone().AsObject();
            // An existing item keeps its spec (key, category, size, ...), a changed one with its new name and prompt.
            var spec = existing.ElementAtOrDefault(from);
            foreach (var (field, value) in spec?.Where(p => item.ContainsKey(p.Key)).ToList() ?? [])
                item[field] = value?.DeepClone();
            if (spec is null) item["key"] = ShortKey(name, keys);
            if (spec is null || clause.Length > 0)
            {
                item["name"] = PromptText.Clip(char.ToUpperInvariant(name[0]) + name[1..], 100);
                item["prompt"] = PromptText.Clip(clause.Length > 0 ? $"{name}. {clause}. {objective}" : $"{name}. {objective}", 3000);
            }

            items.Add(item);
        }

        // "1-24 steps with unique IDs. after contains prerequisite step IDs": the generating step,
        // then the listed tools the objective names (export is listed last), each after the one
        // before; review, validate and export list the images the earlier steps made, analysis none.
        // A revision keeps the steps of its existing workflow instead (ReviseSteps).
        var itemKeys = items.Select(i => Str((JsonObject)i!, "key")!).ToList();
        answer["items"] = items;
        var given = ExistingSteps(instructions);
        if (given.Count > 0)
        {
            answer["steps"] = ReviseSteps(given, stepTemplate, existing.Select(s => Str(s, "key") ?? "").ToList(), items, tools.First(t => t.Tool == generate), tools, objective, change);
            return;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        var steps = new JsonArray();
        string? previous = null;
        foreach (var tool in tools.Where(t => t.Tool == generate || Names(t.Tool, objective + "\n" + change)))
        {
            var step = NewStep(stepTemplate, ids, tool, items.Select(i => Str((JsonObject)i!, "name")), objective, change, previous is null ? [] : [previous], tool.Tool == "analyze" ? [] : itemKeys);
            steps.Add(step);
            previous = Str(step, "id");
        }

        answer["steps"] = steps;
    }

    /// <summary>Whether the text names the tool: a word starting as one of its parts ("export", "validat...").</summary>
    private static bool Names(string tool, string text) => tool.Split('-').Any(part =>
        part.Length > 3 && Regex.IsMatch(text, $@"\b{Regex.Escape(part[..Math.Min(5, part.Length)])}", RegexOptions.IgnoreCase));

    /// <summary>A step of the tool, titled with the names of its items, its instruction the tool's line, the objective and the change request.</summary>
    private static JsonObject NewStep(JsonObject template, HashSet<string> ids, (string Tool, string What) tool, IEnumerable<string?> names, string objective, string change, List<string> after, List<string> items)
    {
        var step = template.DeepClone().AsObject();
        step["id"] = ShortKey(tool.Tool, ids);
        step["kind"] = tool.Tool;
        step["title"] = PromptText.Clip($"{char.ToUpperInvariant(tool.Tool[0])}{tool.Tool[1..].Replace('-', ' ')}: {string.Join(", ", names)}", 120);
        step["instruction"] = PromptText.Clip(change.Length > 0 ? $"{tool.What} {objective} Change: {change}" : $"{tool.What} {objective}", 3000);
        step["after"] = Strings(after);
        step["items"] = Strings(items);
        step["referenceItems"] = new JsonArray();
        return step;
    }

    /// <summary>
    /// The steps of the existing workflow as the prompt gives them ("retain unchanged work"), changed
    /// only where the items changed: a removed item leaves the steps that list it (a generating step
    /// left with none goes, its followers taking its prerequisites); the added items form one new
    /// generating step, which a validate or export step listing every image lists and follows too; a
    /// listed tool the change request names that no step uses follows the last steps; export stays
    /// last, after every other step.
    /// </summary>
    private static JsonArray ReviseSteps(List<JsonObject> given, JsonObject template, List<string> was, JsonArray items, (string Tool, string What) generate,
        List<(string Tool, string What)> tools, string objective, string change)
    {
        static List<string> List(JsonObject step, string field) => step[field] is JsonArray list ? list.Select(v => v?.ToString() ?? "").ToList() : [];
        var keys = items.Select(i => Str((JsonObject)i!, "key")!).ToList();
        var steps = given.Select(s =>
        {
            var step = template.DeepClone().AsObject();
            foreach (var (field, value) in s.Where(p => step.ContainsKey(p.Key)).ToList())
                step[field] = value?.DeepClone();
            step["items"] = Strings(List(step, "items").Where(keys.Contains));
            step["referenceItems"] = Strings(List(step, "referenceItems").Where(keys.Contains));
            return step;
        }).ToList();
        foreach (var empty in steps.Where(s => Str(s, "kind") == generate.Tool && List(s, "items").Count == 0).ToList())
        {
            steps.Remove(empty);
            foreach (var step in steps)
                step["after"] = Strings(List(step, "after").SelectMany(id => id == Str(empty, "id") ? List(empty, "after") : [id]).Distinct());
        }

        var ids = steps.Select(s => Str(s, "id") ?? "").ToHashSet(StringComparer.Ordinal);
        HashSet<string> Ancestors(JsonObject step)
        {
            var found = new HashSet<string>(StringComparer.Ordinal);
            var next = new Stack<JsonObject>([step]);
            while (next.TryPop(out var at))
                foreach (var before in steps.Where(s => List(at, "after").Contains(Str(s, "id")!) && found.Add(Str(s, "id")!)))
                    next.Push(before);
            return found;
        }

        void Follow(JsonObject step, JsonObject before)
        {
            if (!Ancestors(step).Contains(Str(before, "id")!)) step["after"] = Strings(List(step, "after").Append(Str(before, "id")!));
        }

        var added = keys.Except(was).ToList();
        if (added.Count > 0)
        {
            var kept = keys.Except(added).ToHashSet();
            var generating = NewStep(template, ids, generate, items.Where(i => added.Contains(Str((JsonObject)i!, "key")!)).Select(i => Str((JsonObject)i!, "name")), objective, change, [], added);
            steps.Insert(steps.FindLastIndex(s => Str(s, "kind") == generate.Tool) + 1, generating);
            foreach (var step in steps.Where(s => Str(s, "kind") is "validate" or "export" && List(s, "items").ToHashSet().SetEquals(kept)))
            {
                step["items"] = Strings(List(step, "items").Concat(added));
                Follow(step, generating);
            }
        }

        foreach (var tool in tools.Where(t => steps.All(s => Str(s, "kind") != t.Tool) && Names(t.Tool, change)))
        {
            var last = steps.Where(s => Str(s, "kind") != "export" && !steps.Any(o => Str(o, "kind") != "export" && List(o, "after").Contains(Str(s, "id")!))).Select(s => Str(s, "id")!).ToList();
            steps.Insert(steps.FindIndex(s => Str(s, "kind") == "export") is var at and >= 0 ? at : steps.Count,
                NewStep(template, ids, tool, items.Select(i => Str((JsonObject)i!, "name")), objective, change, last, tool.Tool == "analyze" ? [] : keys));
        }

        if (steps.FirstOrDefault(s => Str(s, "kind") == "export") is { } export)
        {
            steps.Remove(export);
            foreach (var step in steps)
                Follow(export, step);
            steps.Add(export);
        }

        return new JsonArray(steps.ToArray<JsonNode?>());
    }

    /// <summary>The steps of the workflow a revision's prompt gives; none for "None".</summary>
    private static List<JsonObject> ExistingSteps(string instructions) =>
        ExistingWorkflow().Match(instructions) is { Success: true } m && JsonNode.Parse(m.Groups[1].Value) is JsonObject flow ? Records(flow, "flow") : [];

    /// <summary>The item specs (under each item's "key") of the workflow a revision's prompt gives; none for "None".</summary>
    private static List<JsonObject> ExistingItems(string instructions) =>
        ExistingWorkflow().Match(instructions) is { Success: true } m && JsonNode.Parse(m.Groups[1].Value) is JsonObject flow
            ? Records(flow, "items").Select(i => Str(i, "key")).OfType<string>().Select(spec => JsonNode.Parse(spec)).OfType<JsonObject>().ToList() : [];

    /// <summary>
    /// The items after the change request, each with the clause that changed or added it (empty when
    /// unchanged) and the index of the name it came from (-1 when added): "add ...: a yellow ring"
    /// adds the things it lists, "remove the potion" drops the item whose words it holds, and another
    /// clause renames that item: "make the shield golden instead of blue" puts "golden" for "blue" in
    /// its name, "make the shield golden" makes it "golden shield".
    /// </summary>
    private static List<(string Name, string Clause, int From)> Revise(List<string> names, string change)
    {
        var items = names.Select((n, i) => (Name: n, Clause: "", From: i)).ToList();
        static List<string> Terms(string text) => new PromptText(text).Keywords.Select(k => k.ToLowerInvariant()).ToList();
        foreach (var clause in ChangeClause().Split(change).Select(c => c.Trim().TrimEnd('.', '!', '?').Trim()).Where(c => c.Length > 0))
        {
            var verb = ChangeVerb().Match(clause);
            if (verb.Success && verb.Groups[1].Value.ToLowerInvariant() is "add" or "include")
            {
                var listed = verb.Groups[2].Value;
                items.AddRange(ListSplit().Split(listed[(listed.LastIndexOf(':') + 1)..])
                    .Select(p => Article().Replace(p.Trim(), "")).Where(p => p.Length > 0).Select(p => (p, clause, -1)));
                continue;
            }

            var terms = Terms(clause);
            var at = items.Select((item, i) => (i, Shared: Terms(item.Name).Count(terms.Contains))).Where(x => x.Shared > 0)
                .OrderByDescending(x => x.Shared).Select(x => (int?)x.i).FirstOrDefault();
            if (at is not int index) continue;
            if (verb.Success)
            {
                items.RemoveAt(index);
                continue;
            }

            var name = items[index].Name;
            if (Instead().Match(clause) is { Success: true } instead)
            {
                var (now, was) = (instead.Groups[1].Value, instead.Groups[2].Value);
                name = Regex.IsMatch(name, $@"\b{Regex.Escape(was)}\b", RegexOptions.IgnoreCase)
                    ? Regex.Replace(name, $@"\b{Regex.Escape(was)}\b", now, RegexOptions.IgnoreCase) : $"{now} {name}";
            }
            else
            {
                var noun = Terms(name).Last(terms.Contains);
                var rest = Regex.Match(clause, $@"\b{Regex.Escape(noun)}\w*\s+(?:(?:in)?to\s+)?(?:an?\s+|the\s+)?(.+)$", RegexOptions.IgnoreCase);
                if (!rest.Success) continue;
                name = rest.Groups[1].Value.Contains(noun, StringComparison.OrdinalIgnoreCase) ? rest.Groups[1].Value : $"{rest.Groups[1].Value} {noun}";
            }

            items[index] = (name, clause, items[index].From);
        }

        return items.Where(i => i.Name.Length > 0).Take(48).ToList();
    }

    // The request's own text: up to the blank line before what the prompt appends (project memory).
    [GeneratedRegex(@"^User's change request:[^\S\n]*([\s\S]*?)(?=\n[^\S\n]*\n|\z)", RegexOptions.Multiline)]
    private static partial Regex ChangeRequest();

    // Clauses of a change request: its sentences, the parts each verb or "then" starts ("..., and add ..."),
    // and a second change a change names ("make the sword red and the shield golden").
    [GeneratedRegex(@"(?<=[.;!?])\s+|,?\s+then\s+|(?<=\b(?:make|change|turn)\b[^,.;!?]*)\s+and\s+(?=the\s)|,?\s+and\s+(?=(?:also\s+)?(?:add|include|remove|drop|delete|make|change|turn)\b)|,\s*(?=(?:also\s+)?(?:add|include|remove|drop|delete|make|change|turn)\b)", RegexOptions.IgnoreCase)]
    private static partial Regex ChangeClause();

    [GeneratedRegex(@"^(?:please\s+)?(?:also\s+)?(add|include|remove|drop|delete)\b\s*(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex ChangeVerb();

    // "golden instead of blue", "golden instead of the blue"
    [GeneratedRegex(@"(\S+)\s+instead\s+of\s+(?:an?\s+|the\s+)?([^\s,.;]+)", RegexOptions.IgnoreCase)]
    private static partial Regex Instead();

    [GeneratedRegex(@"^Existing workflow \(retain unchanged work\):[^\S\n]*(\{[^\n]*)$", RegexOptions.Multiline)]
    private static partial Regex ExistingWorkflow();

    [GeneratedRegex(@"^Objective:[^\S\n]*(\S[^\n]*)$", RegexOptions.Multiline)]
    private static partial Regex ObjectiveLine();

    [GeneratedRegex(@"Every item must belong to exactly ONE ([a-z][a-z-]*) step", RegexOptions.IgnoreCase)]
    private static partial Regex OneGenerator();

    // A listed tool: "image-generate: generate exactly the distinct listed item keys. ..."
    [GeneratedRegex(@"^([a-z][a-z-]*): ([^\n]+)$", RegexOptions.Multiline)]
    private static partial Regex ListedTool();

    [GeneratedRegex(@",\s*(?:and\s+)?|\s+and\s+|;\s*")]
    private static partial Regex ListSplit();

    [GeneratedRegex(@"^(?:an?|the)\s+", RegexOptions.IgnoreCase)]
    private static partial Regex Article();
}
