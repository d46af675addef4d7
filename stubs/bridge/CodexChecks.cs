// Stand-in for the commands a Codex agent runs in its run's working folder (Codex runs beside the
// bridge, another product that cannot be had here). Where the run's prompt asks it to run checks
// ("run local checks", "run actual checks"), the commands the prompt names for running (`...` on a
// line that says "run") are run one at a time in the working folder (inside the workspace) with the
// bridge's shell runner, and reported as the run's command records with their real exit codes; the
// model is shown them, with their output, as the agent's terminal records.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Bridge;

public static partial class CodexChecks
{
    public sealed record Ran(string Id, string Command, ShellResult Result);

    public static async Task<List<Ran>> RunNamedAsync(Workspace workspace, JsonElement body, string prompt, CancellationToken ct)
    {
        var ran = new List<Ran>();
        var folder = body.TryGetProperty("workingDir", out var w) && w.ValueKind == JsonValueKind.String ? w.GetString()
            : body.TryGetProperty("workingDirectory", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : null;
        if (!AsksForChecks().IsMatch(prompt) || string.IsNullOrWhiteSpace(folder)) return ran;
        string full;
        try { full = workspace.Resolve(folder); }
        catch (UnauthorizedAccessException) { return ran; }
        if (!Directory.Exists(full)) return ran;
        var commands = prompt.Split('\n').Where(line => RunWord().IsMatch(line))
            .SelectMany(line => Named().Matches(line).Select(m => m.Groups[1].Value.Trim()))
            .Where(c => c.Length > 0).Distinct().Take(8);
        foreach (var command in commands)
            ran.Add(new Ran("cmd-" + Guid.NewGuid().ToString("N")[..12], command, await ShellRunner.RunAsync(command, full, 30_000, ct)));
        return ran;
    }

    /// <summary>The terminal records as the model is shown them after the prompt; empty when nothing ran.</summary>
    public static string Transcript(IReadOnlyList<Ran> ran)
    {
        if (ran.Count == 0) return "";
        var text = new StringBuilder("\n\nCommands run in the working folder (terminal records):\n");
        foreach (var r in ran)
        {
            var output = Regex.Replace((r.Result.Stdout + r.Result.Stderr).Trim(), @"\s+", " ");
            text.Append("- `").Append(r.Command).Append('`')
                .Append(r.Result.ExitCode is { } code ? $" exited with code {code}." : $" did not finish ({r.Result.Error}).")
                .Append(" Output: ").Append(output.Length == 0 ? "(none)" : output.Length > 300 ? output[..300] : output).Append('\n');
        }
        return text.ToString();
    }

    /// <summary>The run's command records in the form the app reads (BridgeCodexCommandLog).</summary>
    public static object[] Logs(IReadOnlyList<Ran> ran) => ran.Select(r => (object)new
    {
        id = r.Id,
        command = r.Command,
        status = r.Result.ExitCode == 0 ? "completed" : "failed",
        exitCode = r.Result.ExitCode,
        timedOut = r.Result.Error == "timeout"
    }).ToArray();

    [GeneratedRegex(@"\brun (?:local |actual )?checks\b", RegexOptions.IgnoreCase)]
    private static partial Regex AsksForChecks();

    [GeneratedRegex(@"\brun\b", RegexOptions.IgnoreCase)]
    private static partial Regex RunWord();

    [GeneratedRegex(@"`([^`\n]+)`")]
    private static partial Regex Named();
}
