// Stand-in for an LLM provider, which cannot be had here: a task graph plan ("nodes are numbered from
// 0 in list order ... ends in exactly one "output" step"). The steps are the listed kinds the goal
// (without the paragraphs it labels as reference data) calls for, among those it allows where it
// lists them and whose work the prompt's stated scope ("No tools, shell, browsing, ...") leaves in,
// in the order work is done (gather, think, write, make media, build, check, fix), then the final
// kind. A kind is called for when the goal asks for what it does (the cues below), and
// "execute" (its catalog line: work in the selected local project or file workspace) only when the
// goal authorizes a local work folder. A revision is checked again. Where the goal names files, the
// check step names the shell commands that check them and the properties the goal asks of them; the
// image step carries the goal's first sentence that asks for images, with its count, and the
// product request the prompt labels ("Product objective ...:"). With
// fewer kinds than the schema's least, the first listed kinds not yet planned lead. Each step is
// chained from its first output pin to the next step's first input pin.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Llm;

public static partial class JsonAnswer
{
    /// <summary>Each kind the stand-in knows, in the order work is done, with what a goal says when it asks for it.</summary>
    private static readonly (string Kind, Regex Cue)[] KindCues =
    [
        ("research", Cue(@"research|investigat|find out|sources|evidence|market|competitor|조사|리서치|근거")),
        ("web-search", Cue(@"search the web|web search|look up|latest|news|검색|최신")),
        ("analyze", Cue(@"analy[sz]|compar|evaluat|assess|분석|비교")),
        ("summarize", Cue(@"summar|condense|요약")),
        ("create", Cue(@"writ|copy|draft|brief|text|content|invitation|article|post|plan|script|storyboard|website|web site|page|카피|문서|작성|기획")),
        ("image-generate", Cue(@"image|png|picture|photo|illustration|icon|이미지|그림")),
        ("video-generate", Cue(@"video(?!\s*script)|clip|영상")),
        ("execute", Cue(@"work(?:ing)? folder|workspace|project folder|task folder|작업공간|작업 폴더")),
        ("validate", Cue(@"check|test|verif|validat|검사|테스트|검증|확인")),
        ("revise", Cue(@"revis|fix|repair|correct|수정|개선")),
        ("human-review", Cue(@"my review|my approval|approve it|ask me|내 검토|승인")),
    ];

    /// <summary>
    /// What a kind's work needs, in the words a prompt's stated scope rules out ("No tools, shell,
    /// browsing, source edits, publication or account actions.").
    /// </summary>
    private static readonly Dictionary<string, Regex> KindNeeds = new()
    {
        ["ai-task"] = Cue(@"\btools\b"), // its catalog line: infers the tools the work needs
        ["research"] = Cue(@"\bbrowsing\b"), ["web-search"] = Cue(@"\bbrowsing\b"), ["external-observe"] = Cue(@"\bbrowsing\b"),
        ["image-generate"] = Cue(@"\btools\b"), ["video-generate"] = Cue(@"\btools\b"),
        ["execute"] = Cue(@"\bshell\b|source edits"), ["revise"] = Cue(@"source edits"),
        ["external-action"] = Cue(@"\bpublication\b|account actions"), ["wait-external"] = Cue(@"account actions"),
    };

    private static Regex Cue(string pattern) => new($@"(?:{pattern})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static void ApplyTaskGraphRules(JsonObject answer, JsonArray steps, string instructions, PromptText content)
    {
        var kinds = StepKind().Matches(instructions).Select(m => (Key: m.Groups[1].Value, Inputs: m.Groups[2].Value.Split(", "), Outputs: m.Groups[3].Value.Split(", "))).ToList();
        var last = kinds.FindLast(k => instructions.Contains($"exactly one \"{k.Key}\"", StringComparison.OrdinalIgnoreCase));
        if (kinds.Count == 0 || last.Key is null || steps.FirstOrDefault() is not JsonObject template) return;
        // The goal: the text under its "Goal ...:" line up to the listed kinds, without the paragraphs
        // it labels as reference data.
        var goalMatch = Regex.Match(instructions, @"^Goal[^\n]*:\n([\s\S]*?)\n\n[^\n]*:\n- ", RegexOptions.Multiline);
        var goal = goalMatch.Success
            ? string.Join("\n\n", goalMatch.Groups[1].Value.Split("\n\n").Where(p => !Regex.IsMatch(p.Split('\n')[0], @"\(reference[^)\n]*\):$", RegexOptions.IgnoreCase))).Trim()
            : content.Text;
        // "Allowed task kinds: analyze, create, ...": only those are planned.
        var allowed = Regex.Match(instructions, @"Allowed (?:task|job) kinds: ([a-z, -]+?)(?: only)?\.") is { Success: true } only ? only.Groups[1].Value.Split(", ") : null;
        // "No tools, shell, ...": the kinds whose work needs what the prompt rules out are not planned.
        var scope = string.Join("\n", Regex.Matches(instructions, @"(?<=^|[.:]\s)No [^.\n]+\.", RegexOptions.Multiline).Select(m => m.Value));
        var listed = kinds.Where(k => k.Key != last.Key && (allowed is null || allowed.Contains(k.Key))
            && !(KindNeeds.TryGetValue(k.Key, out var needs) && needs.IsMatch(scope))).ToDictionary(k => k.Key);

        var chosen = KindCues.Where(c => listed.ContainsKey(c.Kind) && c.Cue.IsMatch(goal)).Select(c => c.Kind).ToList();
        if (chosen.Contains("revise") && listed.ContainsKey("validate")) chosen.Add("validate");
        chosen.InsertRange(0, listed.Keys.Where(k => !chosen.Contains(k)).Take(Math.Max(0, steps.Count - 1 - chosen.Count)));
        chosen.Add(last.Key);

        // The files the goal names, and the commands that check them for what the goal asks of them.
        var files = Regex.Matches(goal, @"(?<![\w/.-])[\w-]+\.(?:html?|css|js|json|md|txt)\b").Select(m => m.Value).Distinct().Take(4).ToList();
        var commands = new List<string>();
        foreach (var file in files)
        {
            commands.Add($"test -s {file}");
            if (!file.EndsWith("html", StringComparison.Ordinal) && !file.EndsWith("htm", StringComparison.Ordinal)) continue;
            if (Cue("responsive|mobile").IsMatch(goal)) commands.Add($"grep -q 'name=\"viewport\"' {file}");
            if (Cue(@"self-contained|no [^.\n]*(?:CDN|external)").IsMatch(goal)) commands.Add($"! grep -Eiq '(src|href)=\"(https?:)?//' {file}");
        }

        var first = new PromptText(goal).Sentences.FirstOrDefault() ?? goal;
        var nodes = new JsonArray();
        var revised = false;
        foreach (var (kind, i) in chosen.Select((k, i) => (k, i)))
        {
            var step = (steps[i % steps.Count] as JsonObject ?? template).DeepClone().AsObject();
            var recheck = kind == "validate" && revised;
            revised |= kind == "revise";
            step["kind"] = kind;
            step["title"] = PromptText.Clip($"{(recheck ? "Recheck" : char.ToUpperInvariant(kind[0]) + kind[1..].Replace('-', ' '))}: {first}", 80);
            if (kind == "validate")
                step["instruction"] = PromptText.Clip(commands.Count > 0
                    ? $"Check the actual files in the working folder against the goal: run {string.Join(", ", commands.Select(c => $"`{c}`"))}, each on its own, and report each exit code. Goal: {first}"
                    : $"Check the result against the goal and quote what was checked. Goal: {first}", 3000);
            // "Preserve any supplied exact file contracts and counts": an image step carries the goal's
            // first sentence that asks for images, with the count it gives, and the product it is for.
            else if (kind == "image-generate" && new PromptText(goal).Sentences.FirstOrDefault(KindCues.First(c => c.Kind == kind).Cue.IsMatch) is { } asked)
                step["instruction"] = PromptText.Clip(PromptText.ProductRequest(instructions) is { } product ? $"{asked} Product: {product}" : asked, 3000);
            nodes.Add(step);
        }

        var edges = new JsonArray();
        for (var i = 0; i + 1 < chosen.Count; i++)
            edges.Add(new JsonObject { ["from"] = i, ["fromPin"] = Pins(chosen[i]).Outputs[0], ["to"] = i + 1, ["toPin"] = Pins(chosen[i + 1]).Inputs[0] });
        answer["nodes"] = nodes;
        answer["edges"] = edges;

        (string Key, string[] Inputs, string[] Outputs) Pins(string key) => key == last.Key ? last : listed[key];
    }
}
