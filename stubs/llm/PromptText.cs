// Stand-in for an LLM provider, which cannot be had here: the plain-text answer. It is composed
// from the words of the prompt itself: the sentences of the last user message are ranked by how
// many of its most frequent content words they hold, and the answer is a summary of the best, an
// outline of the key points and the terms that came up most. A final deliverable (asked for with a
// goal review) is written from the original request instead: a line for each requested part, in
// order, with the sentence of the data given with the message that bears on it; at most ten parts, as
// a model's output limit cuts a longer answer. A prompt that labels the product it works for is
// answered about that product, headed with what the product's request is for; an agent's prompt,
// about the mission it states. A request written as a JSON string is read as the text it encodes.
// The same prompt always gives the same answer.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Llm;

public sealed partial class PromptText
{
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "and", "or", "but", "if", "then", "of", "to", "in", "on", "at", "for", "with", "by", "from",
        "as", "is", "are", "was", "were", "be", "been", "it", "its", "this", "that", "these", "those", "there", "here",
        "i", "you", "he", "she", "we", "they", "me", "my", "your", "our", "their", "them", "us", "do", "does", "did",
        "not", "no", "yes", "can", "could", "should", "would", "will", "shall", "may", "might", "must", "have", "has",
        "had", "so", "than", "too", "very", "just", "also", "into", "about", "over", "under", "what", "which", "who",
        "whom", "when", "where", "why", "how", "all", "any", "each", "every", "some", "such", "only", "own", "same",
        "other", "more", "most", "please", "using", "use", "make", "give", "write", "return", "json", "reply", "want",
        "need", "like", "explain", "summarize", "describe", "list", "tell", "get", "let", "know", "think", "i'm", "it's", "don't", "via", "per", "etc", "one", "two"
    };

    public PromptText(string text)
    {
        Text = (text ?? string.Empty).Trim();
        var all = SentenceSplit().Split(Text)
            .Select(s => LeadingLabel().Replace(s.Trim(' ', '\t', '-', '*', '#', '>').Replace("**", ""), ""))
            .Where(s => s.Length > 0)
            .ToList();
        // Bold marks are dropped. Code fences, labels such as "Goal (DATA):" and directions about the
        // JSON to return are no content; they stay only when nothing else is left.
        var content = all.Where(s => !s.StartsWith("```", StringComparison.Ordinal) && !s.EndsWith(':') &&
                                     !JsonWord().IsMatch(s) && WordPattern().Matches(s).Count >= 2).ToList();
        Sentences = content.Count > 0 ? content : all;
        Keywords = WordPattern().Matches(Text)
            .Select(m => m.Value)
            .Where(w => w.Length > 2 && !StopWords.Contains(w) && !w.All(char.IsDigit))
            .GroupBy(w => w.ToLowerInvariant())
            .Select(g => (Word: g.First(), Count: g.Count(), First: Text.IndexOf(g.First(), StringComparison.Ordinal)))
            .OrderByDescending(g => g.Count).ThenBy(g => g.First)
            .Select(g => g.Word)
            .Take(8)
            .ToList();
    }

    public string Text { get; }

    public IReadOnlyList<string> Sentences { get; }

    /// <summary>The most frequent content words, most frequent first (ties in order of appearance).</summary>
    public IReadOnlyList<string> Keywords { get; }

    /// <summary>Whether the word carries no content of its own ("the", "for", "when").</summary>
    public static bool IsStopWord(string word) => StopWords.Contains(word);

    /// <summary>Sentences holding the most keywords first; ties keep their order in the text.</summary>
    public IReadOnlyList<string> RankedSentences => Sentences
        .Select((s, i) => (s, i, Score: Keywords.Count(k => s.Contains(k, StringComparison.OrdinalIgnoreCase))))
        .OrderByDescending(x => x.Score).ThenBy(x => x.i)
        .Select(x => x.s)
        .ToList();

    /// <summary>A short title: the leading keywords, or the first words of the text.</summary>
    public string Title()
    {
        if (Keywords.Count > 0)
            return Capitalize(string.Join(' ', Keywords.Take(4)));
        return Capitalize(Clip(Text, 60));
    }

    /// <summary>The best sentence, clipped to <paramref name="max"/> characters.</summary>
    public string Summary(int max = 240) => Capitalize(Clip(RankedSentences.FirstOrDefault() ?? Text, max));

    /// <summary>The n-th point of the text (wrapping round), for filling list items.</summary>
    public string Point(int index)
    {
        var ranked = RankedSentences;
        if (ranked.Count == 0)
            return Keywords.Count > 0 ? Keywords[index % Keywords.Count] : "";
        return Capitalize(Clip(ranked[index % ranked.Count], 200));
    }

    /// <summary>
    /// The text answer: a title and summary of the focus (the user's own words, by default the whole
    /// text), then key points (the sentences of the data given with the message first, then those of
    /// the text itself that share the focus's terms, most shared first), then the terms of the focus
    /// and the data.
    /// </summary>
    public string Compose(PromptText? focus = null, PromptText? data = null, string? title = null)
    {
        if (Text.Length == 0)
            return "The message was empty, so there is nothing to answer yet.";
        focus ??= this;
        var answer = new StringBuilder();
        answer.Append("## ").AppendLine(title ?? focus.Title()).AppendLine();
        var summary = focus.Summary(400);
        answer.AppendLine(summary).AppendLine();
        // Sentences of the text around the focus (instructions) count only where they share its terms.
        IEnumerable<string> Ranked(PromptText text, bool all) => text.RankedSentences
            .Select((s, i) => (s, i, Score: focus.Keywords.Count(k => s.Contains(k, StringComparison.OrdinalIgnoreCase))))
            .Where(x => all || x.Score > 0)
            .OrderByDescending(x => x.Score).ThenBy(x => x.i).Select(x => Capitalize(Clip(x.s, 200)));
        var points = (ReferenceEquals(focus, this) ? RankedSentences.Skip(1).Select(p => Capitalize(Clip(p, 200))) : (data is null ? [] : Ranked(data, true)).Concat(Ranked(this, false)))
            .Where(p => p != summary).Distinct().Take(4).ToList();
        if (points.Count > 0)
        {
            answer.AppendLine("Key points:");
            foreach (var point in points)
                answer.Append("- ").AppendLine(point);
            answer.AppendLine();
        }

        var terms = focus.Keywords.Concat(ReferenceEquals(focus, this) ? [] : data?.Keywords ?? []).DistinctBy(k => k.ToLowerInvariant()).Take(6).ToList();
        if (terms.Count > 0)
            answer.Append("Main terms: ").AppendLine(string.Join(", ", terms));
        return answer.ToString().TrimEnd();
    }

    /// <summary>The most requested parts one deliverable carries (the stand-in's output limit).</summary>
    public const int MaxDeliveredParts = 10;

    /// <summary>
    /// A deliverable for a request whose parts are given: a title, then a line for each part (at most
    /// <see cref="MaxDeliveredParts"/>), each with the sentence of <paramref name="data"/>, not used
    /// for an earlier part, that holds most of the part's words (then of the request's terms), where one does.
    /// </summary>
    public static string Deliver(string request, IEnumerable<string> parts, string data)
    {
        var focus = new PromptText(request);
        var source = new PromptText(data);
        var answer = new StringBuilder("## ").AppendLine(focus.Title()).AppendLine();
        int Shared(string sentence, IEnumerable<string> words) => words.Count(w => sentence.Contains(w, StringComparison.OrdinalIgnoreCase));
        var unused = source.Sentences.Distinct().ToList();
        foreach (var part in parts.Take(MaxDeliveredParts))
        {
            var words = WordPattern().Matches(part).Select(m => m.Value).Where(w => w.Length > 3 && !StopWords.Contains(w)).ToList();
            var best = unused.Where(s => Shared(s, words) > 0)
                .OrderByDescending(s => Shared(s, words)).ThenByDescending(s => Shared(s, focus.Keywords)).FirstOrDefault();
            answer.Append("- **").Append(Capitalize(part)).Append("**");
            if (best is not null && unused.Remove(best))
                answer.Append(": ").Append(Capitalize(Clip(best, 160)));
            answer.AppendLine();
        }

        return answer.ToString().TrimEnd();
    }

    /// <summary>The last paragraph of a text of several (where a prompt puts the user's words after its instructions); null for one paragraph.</summary>
    public static string? LastParagraph(string text)
    {
        var paragraphs = BlankLine().Split(text ?? "").Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        return paragraphs.Count > 1 ? paragraphs[^1] : null;
    }

    /// <summary>
    /// The request a longer prompt labels as the owner's or user's ("Owner request: ...", "Goal
    /// (user data):" followed by lines), up to the next blank line; null when the prompt labels none.
    /// A request written as a JSON string ("User request (JSON string; ...):" then "\"...\"") is read as the text it encodes.
    /// </summary>
    public static string? LabelledRequest(string prompt) => Labelled(prompt).Text;

    /// <summary>The labelled request when the prompt writes it as a JSON string, decoded; null otherwise.</summary>
    public static string? EncodedRequest(string prompt) => Labelled(prompt) is { Encoded: true } request ? request.Text : null;

    private static (string? Text, bool Encoded) Labelled(string prompt)
    {
        var match = RequestLabel().Match(prompt ?? "");
        if (!match.Success)
            return (null, false);
        var rest = prompt![(match.Index + match.Length)..];
        var end = BlankLine().Match(rest);
        var text = (end.Success ? rest[..end.Index] : rest).Trim();
        var encoded = JsonString().Match(text);
        if (encoded.Success)
            text = (JsonSerializer.Deserialize<string>(encoded.Value) + text[encoded.Length..]).Trim();
        return (text.Length > 0 ? text : null, encoded.Success);
    }

    /// <summary>
    /// The product a prompt works for: the text under its last "Product objective/request/brief ...:"
    /// label (a launch Task's request quotes its product's request last), up to the next blank line;
    /// null when it labels none.
    /// </summary>
    public static string? ProductRequest(string prompt) => ProductLabel().Matches(prompt ?? "")
        .Select(m => prompt![(m.Index + m.Length)..])
        .Select(rest => (BlankLine().Match(rest) is { Success: true } end ? rest[..end.Index] : rest).Trim())
        .LastOrDefault(text => text.Length > 0);

    /// <summary>The mission an agent's prompt states on a "Mission:" line (its working state, "- Mission: ..."); null when it states none.</summary>
    public static string? Mission(string prompt) => MissionLine().Match(prompt ?? "") is { Success: true } m ? m.Groups[1].Value.Trim() : null;

    /// <summary>What a request is for, as a headline: the words after its first "for" to the end of that clause (the article dropped), else its title.</summary>
    public static string Subject(string request) => RequestFor().Match(request) is { Success: true } m
        ? Capitalize(Clip(m.Groups[1].Value, 80)) : new PromptText(request).Title();

    /// <summary>A list the prompt labels ("Missing results:" then "- " lines) and asks about by that name ("the missing results"); null when it has none.</summary>
    public static string? NamedList(string prompt) => LabelledList().Matches(prompt ?? "")
        .FirstOrDefault(m => prompt!.Contains("the " + m.Groups[1].Value, StringComparison.OrdinalIgnoreCase))?.Groups[2].Value.Trim();

    public static string Clip(string text, int max)
    {
        var flat = Whitespace().Replace(text ?? "", " ").Trim();
        if (flat.Length <= max)
            return flat;
        var cut = flat.LastIndexOf(' ', Math.Max(0, max - 1));
        return (cut > max / 2 ? flat[..cut] : flat[..(max - 1)]) + "…";
    }

    private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    [GeneratedRegex(@"(?<=[.!?])\s+|\r?\n+")]
    private static partial Regex SentenceSplit();

    [GeneratedRegex(@"[\p{L}][\p{L}\p{Nd}'-]*")]
    private static partial Regex WordPattern();

    // A short lead-in such as "Summarize:" or "Note 2:" before the text itself.
    [GeneratedRegex(@"^[\p{L}\p{Nd} ]{1,24}:\s+(?=\S)")]
    private static partial Regex LeadingLabel();

    [GeneratedRegex(@"\bJSON\b", RegexOptions.IgnoreCase)]
    private static partial Regex JsonWord();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"^[^\S\n]*(?:(?:owner|user)(?:'s)?[^\S\n]+)?(?:original[^\S\n]+)?(?:request|goal|input|instruction|requested change|change request)(?:[^\S\n]*\([^)\n]*\))?[^\S\n]*:[^\S\n]*", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex RequestLabel();

    [GeneratedRegex(@"^[^\S\n]*product[^\S\n]+(?:objective|request|brief)(?:[^\S\n]*\([^)\n]*\))?[^\S\n]*:[^\S\n]*", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex ProductLabel();

    [GeneratedRegex(@"^[^\S\n]*(?:-[^\S\n]+)?Mission:[^\S\n]*(\S[^\n]*)$", RegexOptions.Multiline)]
    private static partial Regex MissionLine();

    [GeneratedRegex(@"\bfor[^\S\n]+(?:(?:a|an|the|my|our)[^\S\n]+)?([^.,;:!?\n]+)", RegexOptions.IgnoreCase)]
    private static partial Regex RequestFor();

    [GeneratedRegex(@"^(\p{L}[\p{L} ]{2,40}):\n((?:- [^\n]*(?:\n|$))+)", RegexOptions.Multiline)]
    private static partial Regex LabelledList();

    [GeneratedRegex(@"\n[^\S\n]*\n")]
    private static partial Regex BlankLine();

    // A JSON string literal opening the text: characters and escapes between quotes, on one line.
    [GeneratedRegex(@"^""(?:[^""\\\n]|\\(?:[""\\/bfnrt]|u[0-9A-Fa-f]{4}))*""")]
    private static partial Regex JsonString();
}
