// Stand-in for an LLM provider, which cannot be had here: a browser checklist ("Maximum 24 steps,
// 6000ms total waits, CSS selectors 180 chars, expected text 250 chars"; the limits are read from
// that sentence). Each clause of the user's description (else of the goal's first sentence) that
// names a page element gets a check: the element of the supplied source (the approved snapshot's
// HTML, or HTML in the saved results and findings) whose id, class or text holds the clause's
// words, as `#id`, `tag.class` or `tag`, with a text check of that element's own text where it
// holds them; without source, the plain tag the clause names (a heading is `h1`, a link `a`, a
// list item `li`). Text quoted in a clause is checked on its element. What no check covers is
// listed as unverified. Only visible and text checks are proposed: no input, click, key or wait.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Llm;

public static partial class JsonAnswer
{
    /// <summary>The tag a clause names by these words.</summary>
    private static readonly (string Tag, Regex Words)[] ElementWords =
    [
        ("h1", Cue(@"\b(?:heading|headline|title)s?\b")),
        ("nav", Cue(@"\b(?:navigation|nav|menu)\b")),
        ("a", Cue(@"\blinks?\b")),
        ("button", Cue(@"\bbuttons?\b")),
        ("form", Cue(@"\bforms?\b")),
        ("input", Cue(@"\b(?:input|field|search box)s?\b")),
        ("img", Cue(@"\b(?:image|photo|picture|logo|gallery|galleries)s?\b")),
        ("li", Cue(@"\b(?:list|listed|lists|bullets?)\b")),
        ("table", Cue(@"\btables?\b")),
        ("header", Cue(@"\b(?:header|banner)\b")),
        ("footer", Cue(@"\bfooter\b")),
        ("main", Cue(@"\bmain (?:content|section|area)\b")),
        ("p", Cue(@"\b(?:paragraph|description)s?\b")),
        ("section", Cue(@"\bsections?\b")),
        ("canvas", Cue(@"\bcanvas\b")),
        ("video", Cue(@"\bvideos?\b")),
    ];

    /// <summary>Words of a clause that say how an element looks, not what it holds.</summary>
    private static readonly HashSet<string> ViewWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "show", "shows", "shown", "showing", "appear", "appears", "display", "displays", "displayed", "visible", "page",
        "site", "website", "should", "work", "works", "there", "with", "have", "has", "that", "this", "every", "each", "must",
        "contains", "contain", "includes", "include", "says", "reads", "labelled", "clearly", "correctly", "properly", "from", "into", "their", "then"
    };

    private sealed record Element(string Tag, string Id, string Class, string Text)
    {
        public string Selector => Id.Length > 0 ? "#" + Id : Class.Length > 0 ? Tag + "." + Class : Tag;
        public string Haystack => $"{Id} {Class} {Text}".ToLowerInvariant();
    }

    private static void ApplyBrowserCheckRules(JsonObject answer, string instructions)
    {
        var limits = Regex.Match(instructions, @"Maximum (\d+) steps, \d+ ?ms total waits, CSS selectors (\d+) chars, expected text (\d+) chars", RegexOptions.IgnoreCase);
        if (!limits.Success || answer["steps"] is not JsonArray || answer["unverified"] is not JsonArray) return;
        var (maxSteps, maxSelector, maxText) = (int.Parse(limits.Groups[1].Value), int.Parse(limits.Groups[2].Value), int.Parse(limits.Groups[3].Value));
        var data = ObjectBlocks(instructions).Select(b => { try { return JsonNode.Parse(b.Text) as JsonObject; } catch (JsonException) { return null; } })
            .FirstOrDefault(o => o is not null && (o.ContainsKey("intent") || o.ContainsKey("sourceSnapshot")));
        var intent = data?["intent"]?.ToString() ?? "";
        var request = data?["request"]?.ToString() ?? "";
        var entry = data?["entry"]?.ToString() is { Length: > 0 } e ? e : "the page";

        // The supplied markup: the approved snapshot's HTML texts, then HTML written in the saved results and findings.
        var markup = (data?["sourceSnapshot"]?["texts"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(t => Regex.IsMatch(t["path"]?.ToString() ?? "", @"\.(?:html?|svg)$", RegexOptions.IgnoreCase))
            .Select(t => t["text"]?.ToString() ?? "")
            .Concat((data?["sources"] as JsonArray ?? []).Select(s => s?.ToString() ?? ""))
            .Concat([data?["findings"]?.ToString() ?? ""]);
        var elements = markup.SelectMany(Elements).Where(el => el.Selector.Length <= maxSelector).ToList();
        var inspected = data?["sourceSnapshot"] is JsonObject || elements.Count > 0;

        // The requirements: the clauses of the user's description, else of the goal's first sentence.
        static List<string> Clauses(string text) => Regex.Split(text, @"[.;!?\n]+|,\s+|\s+and\s+(?=(?:the|a|an|its|each|every|all)\b)", RegexOptions.IgnoreCase)
            .Select(c => c.Trim()).Where(c => Regex.Matches(c, @"\p{L}{2,}").Count >= 2).ToList();
        var clauses = Clauses(intent);
        if (clauses.Count == 0) clauses = Clauses(new PromptText(request).Sentences.FirstOrDefault() ?? request);

        var steps = new JsonArray();
        var unverified = new List<string>();
        var taken = new HashSet<string>(StringComparer.Ordinal);
        void Add(JsonObject step)
        {
            if (steps.Count < maxSteps && taken.Add(step.ToJsonString())) steps.Add(step);
        }

        foreach (var clause in clauses)
        {
            var named = ElementWords.FirstOrDefault(w => w.Words.IsMatch(clause)).Tag;
            var words = Regex.Matches(clause.ToLowerInvariant(), @"\p{L}{4,}").Select(m => m.Value)
                .Where(w => !ViewWords.Contains(w) && ElementWords.All(t => !t.Words.IsMatch(w))).Distinct().ToList();
            bool Holds(Element el, string word) => el.Haystack.Contains(word[..Math.Min(word.Length, 5)], StringComparison.Ordinal);
            // The element holding most of the clause's words (those in its id or class count twice),
            // of the named tag before others, the one with the least text before larger containers.
            var found = elements.Select(el => (el, Score: words.Count(w => Holds(el, w)) * 2 + words.Count(w => Holds(el with { Text = "" }, w)) + (el.Tag == named ? 2 : 0)))
                .Where(x => x.Score >= 2).OrderByDescending(x => x.Score).ThenBy(x => x.el.Text.Length).Select(x => x.el).FirstOrDefault();
            // A tag the supplied source does not hold is a missing selector, not a guess.
            var selector = found?.Selector ?? (elements.Count > 0 && elements.All(el => el.Tag != named) ? null : named);
            var quoted = Regex.Matches(clause, "[\"“]([^\"”\\n]{1,400})[\"”]").Select(m => m.Groups[1].Value.Trim()).Where(q => q.Length > 0 && q.Length <= maxText).ToList();
            if (selector is null)
            {
                unverified.Add(PromptText.Clip($"No element of {entry} is named for: {clause}", 300));
                continue;
            }

            Add(new JsonObject { ["kind"] = "visible", ["selector"] = selector });
            foreach (var text in quoted)
                Add(new JsonObject { ["kind"] = "text", ["selector"] = selector, ["text"] = text });
            // The element's own supplied text, where it holds what the clause asks for.
            var own = found is null ? "" : Bounded(found.Text, maxText);
            if (quoted.Count == 0 && own.Length > 0 && words.Any(w => found!.Text.ToLowerInvariant().Contains(w[..Math.Min(w.Length, 5)], StringComparison.Ordinal)))
                Add(new JsonObject { ["kind"] = "text", ["selector"] = selector, ["text"] = own });
            else if (quoted.Count == 0 && words.Count > 0)
                unverified.Add(PromptText.Clip($"Only that `{selector}` is visible is checked, not its content: {clause}", 300));
        }

        if (!inspected)
            unverified.Insert(0, "The source was not inspected: the selectors are the plain elements the description names and may not match the page's markup.");
        // "At least one real assertion is required": the page's body, where nothing else is named.
        if (steps.Count == 0) Add(new JsonObject { ["kind"] = "visible", ["selector"] = "body" });

        answer["steps"] = steps;
        answer["unverified"] = Strings(unverified.Take(12));
        if (answer.ContainsKey("summary"))
            answer["summary"] = PromptText.Clip($"{steps.Count} check(s) of {entry}: {string.Join(", ", steps.Select(s => $"{s!["kind"]} {s["selector"]}").Distinct())}" +
                (inspected ? ", from the supplied source." : ", from the description only (source not inspected)."), 600);
    }

    /// <summary>The elements of an HTML text with their id, first class and own text (tags removed), outside head, script and style.</summary>
    private static IEnumerable<Element> Elements(string html)
    {
        if (!html.Contains('<')) yield break;
        var body = Regex.Replace(html, @"<(head|script|style|template)\b[\s\S]*?</\1>|<!--[\s\S]*?-->", " ", RegexOptions.IgnoreCase);
        foreach (Match tag in Regex.Matches(body, @"<([a-zA-Z][a-zA-Z0-9]*)\b([^>]*)>"))
        {
            var name = tag.Groups[1].Value.ToLowerInvariant();
            if (name is "html" or "body" or "meta" or "link" or "br" or "hr") continue;
            string Attr(string attr) => Regex.Match(tag.Groups[2].Value, $@"\b{attr}\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
            var id = Attr("id");
            var cls = Attr("class").Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(c => CssName().IsMatch(c)) ?? "";
            var close = body.IndexOf($"</{tag.Groups[1].Value}", tag.Index + tag.Length, StringComparison.OrdinalIgnoreCase);
            var inner = close < 0 ? "" : body[(tag.Index + tag.Length)..close];
            var text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(inner, "<[^>]*>", " ")), @"\s+", " ").Trim();
            if (text.Length == 0 && name == "img") text = Attr("alt");
            yield return new Element(name, CssName().IsMatch(id) ? id : "", cls, text);
        }
    }

    /// <summary>The text within <paramref name="max"/> characters, cut at a word and without an ellipsis, so it still matches the page.</summary>
    private static string Bounded(string text, int max)
    {
        if (text.Length <= max) return text;
        var cut = text.LastIndexOf(' ', max);
        return (cut > 0 ? text[..cut] : text[..max]).Trim();
    }

    [GeneratedRegex(@"^-?[A-Za-z_][A-Za-z0-9_-]*$")]
    private static partial Regex CssName();
}
