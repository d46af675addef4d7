// Stand-in for an LLM provider, which cannot be had here: a check report ("put the exact executed
// shell command in each check's command field"). Each command in the terminal records the prompt
// carries (the bridge stand-in's Codex run adds them: "- `cmd` exited with code N. Output: ...") is
// one check, passed only when it exited with 0, its evidence the exit code and output. Without
// records, a content review quotes the supplied upstream content it checked and leaves the command
// empty; where the prompt asked for local checks in a working folder and none ran, that check fails.
// The report passes only when it has checks and every one passed.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Llm;

public static partial class JsonAnswer
{
    private static void ApplyCheckRules(JsonObject answer, string instructions, PromptText content)
    {
        if (answer["checks"] is not JsonArray || !answer.ContainsKey("passed") ||
            !instructions.Contains("command in each check's command field", StringComparison.OrdinalIgnoreCase)) return;
        var checks = new JsonArray();
        foreach (Match record in TerminalRecord().Matches(instructions))
        {
            var exit = record.Groups[2].Success ? int.Parse(record.Groups[2].Value) : (int?)null;
            checks.Add(new JsonObject
            {
                ["criterion"] = $"`{record.Groups[1].Value}` passes in the working folder",
                ["passed"] = exit == 0,
                ["evidence"] = PromptText.Clip($"{(exit is { } code ? $"Exit code {code}." : "The command did not finish.")} Output: {record.Groups[3].Value.Trim()}", 1000),
                ["command"] = record.Groups[1].Value
            });
        }

        if (checks.Count == 0)
        {
            var upstream = Regex.Match(instructions, @"^Upstream (?:outputs|work):\n([\s\S]*?)(?:\n\n|\n[A-Z][^\n]*:\n|$)", RegexOptions.Multiline);
            var quoted = upstream.Success ? new PromptText(upstream.Groups[1].Value).Sentences.FirstOrDefault() : null;
            var criterion = Regex.Match(instructions, @"^Instruction:\n([^\n]+)", RegexOptions.Multiline) is { Success: true } m ? m.Groups[1].Value : content.Summary(200);
            checks.Add(new JsonObject
            {
                ["criterion"] = PromptText.Clip(criterion, 300),
                ["passed"] = quoted is not null,
                ["evidence"] = quoted is null ? "No supplied content to check." : PromptText.Clip($"\"{quoted}\"", 600),
                ["command"] = ""
            });
            if (Regex.IsMatch(instructions, @"^Working folder: ", RegexOptions.Multiline) && Regex.IsMatch(instructions, @"\brun (?:local |actual )?checks\b", RegexOptions.IgnoreCase))
                checks.Add(new JsonObject { ["criterion"] = "Local checks of the working folder", ["passed"] = false, ["evidence"] = "No command was run in the working folder.", ["command"] = "" });
        }

        var failed = checks.Where(c => c!["passed"]!.GetValue<bool>() == false).Select(c => c!["criterion"]!.GetValue<string>()).ToList();
        answer["checks"] = checks;
        answer["passed"] = failed.Count == 0;
        if (answer.ContainsKey("summary"))
            answer["summary"] = failed.Count == 0 ? $"All {checks.Count} check(s) passed." : PromptText.Clip("Not passed: " + string.Join("; ", failed), 1000);
    }

    [GeneratedRegex(@"^- `([^`\n]+)` (?:exited with code (-?\d+)|did not finish[^.\n]*)\. Output: ([^\n]*)$", RegexOptions.Multiline)]
    private static partial Regex TerminalRecord();
}
