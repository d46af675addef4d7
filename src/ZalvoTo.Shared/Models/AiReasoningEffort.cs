namespace ZalvoTo.Shared.Models;

/// <summary>Reasoning levels as the providers name them.</summary>
public static class AiReasoningEffort
{
    private static readonly string[] Levels = ["minimal", "low", "medium", "high", "xhigh"];
    private static readonly string[] CodexCliLevels = ["low", "medium", "high", "xhigh"];

    /// <summary>Trimmed and lower-cased; anything not a known level gives the fallback.</summary>
    public static string Normalize(string? effort, string fallback = "medium") => Pick(effort, Levels, fallback);

    /// <summary>
    /// As Normalize, for the Codex CLI, which has no "minimal" level: it becomes "low".
    /// </summary>
    public static string NormalizeCodexCli(string? effort, string fallback = "medium")
    {
        var value = effort?.Trim().ToLowerInvariant();
        return value == "minimal" ? "low" : Pick(value, CodexCliLevels, fallback);
    }

    private static string Pick(string? effort, string[] levels, string fallback)
    {
        var value = effort?.Trim().ToLowerInvariant();
        return value is not null && levels.Contains(value) ? value : fallback;
    }
}
