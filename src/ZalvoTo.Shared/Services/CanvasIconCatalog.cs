namespace ZalvoTo.Shared.Services;

/// <summary>
/// Text glyphs the agent canvas draws for roles and run controls, so every view shows the same
/// symbol for the same thing.
/// </summary>
public static class CanvasIconCatalog
{
    public const string Run = "▶";
    public const string RunPause = "⏸";

    private static readonly Dictionary<string, string> RoleIcons = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ceo"] = "★",
        ["planner"] = "◇",
        ["researcher"] = "◎",
        ["programmer"] = "⌘",
        ["reviewer"] = "✓",
        ["marketer"] = "✦",
        ["ops"] = "⚙",
        ["specialist"] = "◆",
        ["agent"] = "•"
    };

    /// <summary>An unknown role gets the plain agent dot.</summary>
    public static string GetRole(string? role) =>
        role != null && RoleIcons.TryGetValue(role.Trim(), out var icon) ? icon : "•";
}
