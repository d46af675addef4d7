using System.Text.Json;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

internal sealed partial record CanvasTaskValidation
{
    /// <summary>
    /// Reads a validation reply in <see cref="OutputSchema"/> form. With requireCommands (a local
    /// workspace) a check passes only when its command was actually run and exited with 0, or,
    /// for a supplied browser observation id, when that observation passed and is quoted verbatim.
    /// Without it (content review) the reported result stands. Any failed, unverified or missing
    /// check fails the whole validation; an unreadable reply fails with the reply kept as output.
    /// </summary>
    internal static CanvasTaskValidation Read(string? text, bool requireCommands,
        IReadOnlyList<BridgeCodexCommandLog>? commands,
        IReadOnlyDictionary<string, TaskBrowserObservation>? browser = null)
    {
        var parsed = ReadChecks(text, requireCommands, commands, browser);
        if (parsed is null)
            return new(false, "FAIL: The validation reply was not the required JSON result.\n" +
                ProductionSpacePolicy.Clip(text, 4000), 0);
        var (reportedPass, summary, checks) = parsed.Value;
        var passed = reportedPass && checks.Count > 0 && checks.All(check => check.Passed);
        var lines = checks.Select(check => (check.Passed ? "PASS: " : "FAIL: ") + check.Criterion + "\n" + check.Evidence +
            (check.Command.Length == 0 ? "" : "\nCommand: " + check.Command + "\nObserved exit: " +
                (check.ExitCode?.ToString() ?? (check.Observed ? "observed" : "not observed"))));
        var output = (passed ? "Validation passed. " : "Validation failed. ") + summary.Trim() +
            (checks.Count == 0 ? "\nFAIL: No check was reported." : "\n\n" + string.Join("\n\n", lines));
        return new(passed, output, checks.Count);
    }

    /// <summary>
    /// The reply's reported result, summary and its checks, each bound to what was observed; null
    /// when the reply is not a readable result.
    /// </summary>
    internal static (bool Passed, string Summary, List<TaskObservedCheck> Checks)? ReadChecks(string? text,
        bool requireCommands, IReadOnlyList<BridgeCodexCommandLog>? commands,
        IReadOnlyDictionary<string, TaskBrowserObservation>? browser)
    {
        var raw = (text ?? "").Trim();
        int start = raw.IndexOf('{'), end = raw.LastIndexOf('}');
        if (raw.Length > 200_000 || start < 0 || end <= start) return null;
        try
        {
            using var document = JsonDocument.Parse(raw[start..(end + 1)]);
            var root = document.RootElement;
            if (!root.TryGetProperty("passed", out var reported) || reported.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                !root.TryGetProperty("checks", out var items) || items.ValueKind != JsonValueKind.Array)
                return null;
            var summary = root.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() ?? "" : "";
            var checks = new List<TaskObservedCheck>();
            foreach (var item in items.EnumerateArray().Take(32))
            {
                string Text(string name) => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? (value.GetString() ?? "").Trim() : "";
                var claimed = item.TryGetProperty("passed", out var p) && p.ValueKind == JsonValueKind.True;
                string criterion = Text("criterion"), evidence = Text("evidence"), command = Text("command");
                if (criterion.Length == 0 || evidence.Length == 0)
                {
                    checks.Add(new(criterion.Length == 0 ? "Unnamed check" : criterion, false, "No concrete evidence was reported.", command, null, false));
                    continue;
                }
                if (!requireCommands)
                {
                    checks.Add(new(criterion, claimed, evidence, command, null, false));
                    continue;
                }
                if (command.StartsWith("browser:", StringComparison.Ordinal) && browser is not null)
                {
                    // A browser observation stands in for a command only when supplied, passed
                    // and quoted verbatim.
                    var seen = browser.GetValueOrDefault(command);
                    var matches = seen is not null && seen.Passed && evidence.Contains(seen.Evidence, StringComparison.Ordinal);
                    checks.Add(new(criterion, claimed && matches, evidence, command, null, seen is not null, command));
                    continue;
                }
                var actual = CanvasTaskCommandEvidence.Resolve(commands!, null!, command);
                var observed = command.Length > 0 && actual?.Status is "completed" or "failed" && actual.ExitCode.HasValue;
                var passed = claimed && observed && actual!.ExitCode == 0 && actual.Status == "completed" && actual.TimedOut != true;
                checks.Add(new(criterion, passed, evidence, actual?.Command ?? command, actual?.ExitCode, observed, actual?.Id ?? ""));
            }
            return (reported.ValueKind == JsonValueKind.True, summary, checks);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
