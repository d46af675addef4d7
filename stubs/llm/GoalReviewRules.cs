// Stand-in for an LLM provider, which cannot be had here: the final goal review a prompt asks for
// ("After the deliverable, add exactly one final line in this form: <!-- VelleLinGoalReviewV1:...").
// The original request is split into its parts (at sentence and line ends, commas, semicolons, "and",
// "with", "including"; a line going on in lower case continues the sentence wrapped before it; a label
// line such as "Requested Canvas change:" is none, nor is a prohibition such as "Do not ..." or
// "No ..., ... or ...", which asks for nothing to appear);
// a part is met when the answer holds each of its words of four letters or more (a form sharing its
// first six letters), the request's leading verb aside. The review passes when every part is met,
// quoting the answer's line that holds the most request words, and otherwise lists the unmet parts.
// What the app appends to the request as reference data (a block labelled "(reference ...)" or
// "(data ...)" and all after it, or an extension's "ORIGINAL BUSINESS GOAL:") is no part, nor is the
// closing paragraph of a request the app lays out under capitalised section labels ("INSTRUCTION:"):
// with no label of its own, it is the app's instruction to the model on how to do the work.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Llm;

public static partial class GoalReviewRules
{
    /// <summary>The answer with the review line the prompt asks for; the answer itself when it asks for none or it has one.</summary>
    public static string Review(string answer, string instructions)
    {
        var nonce = Nonce().Match(instructions);
        if (!nonce.Success || OriginalRequest(instructions) is not (string request, _) || answer.Contains("VelleLinGoalReviewV1", StringComparison.Ordinal))
            return answer;
        string Stem(string word) => word.Length > 6 ? word[..6] : word;
        var words = Word().Matches(request).Select(m => m.Value).Skip(1).Select(w => w.ToLowerInvariant()).ToHashSet();
        bool Holds(string text, string word) => text.Contains(Stem(word), StringComparison.OrdinalIgnoreCase);
        var parts = Parts(request);
        var missing = parts.Where(p => !p.Words.All(w => Holds(answer, w))).Select(p => p.Part).ToList();
        var evidence = answer.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)
            .OrderByDescending(l => words.Count(w => Holds(l, w))).FirstOrDefault() ?? "";
        var status = parts.Count == 0 ? "unverified" : missing.Count == 0 ? "passed" : "missing";
        var summary = status switch
        {
            "passed" => $"Each of the {parts.Count} part(s) of the request appears in the deliverable.",
            "missing" => $"{missing.Count} of {parts.Count} part(s) of the request do not appear in the deliverable.",
            _ => "The request names nothing the deliverable could be compared with."
        };
        var review = JsonSerializer.Serialize(new { nonce = nonce.Groups[1].Value, status, summary, evidence = evidence.Length > 300 ? evidence[..300] : evidence, missing });
        return answer.TrimEnd() + "\n\n<!-- VelleLinGoalReviewV1:" + review + " -->";
    }

    /// <summary>
    /// The original request a prompt asks the final review against, without the reference data the
    /// app appends to it (given apart as data) or its closing instruction; null when the prompt asks for no review.
    /// </summary>
    public static (string Request, string Reference)? OriginalRequest(string instructions)
    {
        if (Request().Match(instructions) is not { Success: true } match) return null;
        var text = match.Groups[1].Value;
        var reference = ReferenceLabel().Match(text);
        var (request, data) = reference.Success ? (text[..reference.Index].Trim(), text[reference.Index..].Trim()) : (text.Trim(), "");
        var closing = request.LastIndexOf("\n\n", StringComparison.Ordinal);
        var instructs = closing > 0 && SectionLabel().IsMatch(request[..closing]) && !request[closing..].Contains(":\n");
        return (instructs ? request[..closing].Trim() : request, data);
    }

    /// <summary>The parts of a request, in order, each with its words that count (the request's leading verb aside).</summary>
    public static List<(string Part, List<string> Words)> Parts(string request)
    {
        var words = Word().Matches(request).Select(m => m.Value).Skip(1).Select(w => w.ToLowerInvariant()).ToHashSet();
        return Sentences().Split(Wrapped().Replace(request, " ")).Where(s => !Prohibition().IsMatch(s.Trim(' ', '.')))
            .SelectMany(s => Items().Split(s)).Select(p => p.Trim(' ', '.', '…')).Where(p => !p.EndsWith(':') && !Prohibition().IsMatch(p)).Distinct()
            .Select(p => (Part: p, Words: Word().Matches(p).Select(m => m.Value.ToLowerInvariant()).Where(words.Contains).ToList()))
            .Where(p => p.Words.Count > 0).ToList();
    }

    [GeneratedRegex(@"<!-- VelleLinGoalReviewV1:\{""nonce"":""([A-Za-z0-9]+)""")]
    private static partial Regex Nonce();

    [GeneratedRegex(@"Original user request \(fixed before the plan was generated\):\n(.*?)(?:\n\nORIGINAL BUSINESS GOAL:\n.*?)?\n\nAs the final reviewer", RegexOptions.Singleline)]
    private static partial Regex Request();

    [GeneratedRegex(@"\n|(?<=[.!?])\s+")]
    private static partial Regex Sentences();

    [GeneratedRegex(@"[ \t]*\n[ \t]*(?=\p{Ll})")]
    private static partial Regex Wrapped();

    [GeneratedRegex(@"^[\p{Lu}\d ]*\p{Lu}[\p{Lu}\d ]*:$", RegexOptions.Multiline)]
    private static partial Regex SectionLabel();

    [GeneratedRegex(@"[,;]|\b(?:and|with|including)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Items();

    [GeneratedRegex(@"(?:^|\n\n)[^\n]*\([^)\n]*\b(?:reference|data)\b[^)\n]*\):", RegexOptions.IgnoreCase)]
    private static partial Regex ReferenceLabel();

    [GeneratedRegex(@"^(?:do not|don't|never|no)\b|지\s*마(?:세요)?$", RegexOptions.IgnoreCase)]
    private static partial Regex Prohibition();

    [GeneratedRegex(@"\p{L}{4,}")]
    private static partial Regex Word();
}
