// Stand-in for an LLM provider, which cannot be had here: a Program's AI Decision ("SAVED OPTIONS:"
// listed as "- id: Label — Description", answered with status, choiceId and reason). It chooses the
// saved option whose own words (id, label and description, less the words every option shares) the
// decision's question, the run input and the completed evidence name most often; where none is
// named more than another, the first saved option. The reason names the words it went by.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Llm;

public static partial class JsonAnswer
{
    private static void ApplyDecisionRules(JsonObject answer, string instructions)
    {
        if (!answer.ContainsKey("choiceId") || Section(instructions, "SAVED OPTIONS") is not { } listed) return;
        var options = SavedOption().Matches(listed).Select(m => (Id: m.Groups[1].Value.Trim(), Label: m.Groups[2].Value.Trim(), Description: m.Groups[3].Value.Trim())).ToList();
        if (options.Count == 0) return;
        var evidence = string.Join("\n", new[] { "QUESTION", "PROGRAM RUN INPUT", "OCCURRENCE INPUT", "COMPLETED EVIDENCE", "COMPLETED UPSTREAM EVIDENCE" }
            .Select(label => Section(instructions, label)).Where(s => s is not null)).ToLowerInvariant();
        var own = options.Select(o => Words($"{o.Id} {o.Label} {o.Description}").Where(w => !PromptText.IsStopWord(w)).ToHashSet()).ToList();
        var shared = own.Skip(1).Aggregate(own[0].ToHashSet(), (all, words) => { all.IntersectWith(words); return all; });
        var scored = options.Select((o, i) => (Option: o, Named: own[i].Except(shared)
                .Select(w => (Word: w, Count: Regex.Matches(evidence, $@"\b{Regex.Escape(w)}").Count)).Where(w => w.Count > 0).ToList()))
            .ToList();
        var best = scored.OrderByDescending(s => s.Named.Sum(w => w.Count)).First();
        answer["status"] = "choose";
        answer["choiceId"] = best.Option.Id;
        answer["reason"] = PromptText.Clip(best.Named.Count > 0
            ? $"{best.Option.Label}: the question and recorded evidence name {string.Join(", ", best.Named.Select(w => $"\"{w.Word}\""))} ({best.Option.Description})"
            : $"{best.Option.Label}: the question and recorded evidence name no saved option's own words, so the first saved option is taken ({best.Option.Description})", 2000);
    }

    /// <summary>The lines under a capitalised "LABEL:" line, up to the next such label or the closing "Return ..." line; null when the prompt has none.</summary>
    private static string? Section(string text, string label) =>
        Regex.Match(text, $@"^{Regex.Escape(label)}:\n([\s\S]*?)(?=\n\n(?:[A-Z][A-Z ]+:\n|Return )|\z)", RegexOptions.Multiline) is { Success: true } m ? m.Groups[1].Value : null;

    // A saved option: "- continue: Continue — Continue this path."
    [GeneratedRegex(@"^- ([^:\n]+): ([^\n]*?) — ([^\n]*)$", RegexOptions.Multiline)]
    private static partial Regex SavedOption();
}
