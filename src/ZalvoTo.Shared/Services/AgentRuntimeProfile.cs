namespace ZalvoTo.Shared.Services;

/// <summary>
/// What a fleet agent's runner may use: an extra system prompt, an allow-list of tool names and
/// prefixes, and the agent plug-ins to enable. Empty lists mean "no restriction".
/// </summary>
public sealed class AgentRuntimeProfile
{
    public AgentRuntimeProfile(
        string? runtimePrompt,
        IEnumerable<string>? allowedToolNames,
        IEnumerable<string>? allowedToolPrefixes,
        IEnumerable<string>? enabledPluginIds)
    {
        RuntimePrompt = runtimePrompt?.Trim() ?? string.Empty;
        AllowedToolNames = Clean(allowedToolNames);
        AllowedToolPrefixes = Clean(allowedToolPrefixes);
        EnabledPluginIds = Clean(enabledPluginIds);
    }

    public string RuntimePrompt { get; }
    public IReadOnlyList<string> AllowedToolNames { get; }
    public IReadOnlyList<string> AllowedToolPrefixes { get; }
    public IReadOnlyList<string> EnabledPluginIds { get; }

    public bool HasToolRestrictions => AllowedToolNames.Count > 0 || AllowedToolPrefixes.Count > 0;
    public bool HasPluginRestrictions => EnabledPluginIds.Count > 0;

    public static AgentRuntimeProfile AllowAll() => new(string.Empty, null, null, null);

    /// <summary>
    /// Joins two profiles: the prompts one after the other, and the allowed tools and plug-ins
    /// as a union. A side without a restriction allows everything, so the union keeps none.
    /// </summary>
    public AgentRuntimeProfile Merge(AgentRuntimeProfile? other)
    {
        if (other == null)
        {
            return this;
        }

        var prompt = string.Join(
            "\n\n",
            new[] { RuntimePrompt, other.RuntimePrompt }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Distinct(StringComparer.Ordinal));
        var restrictTools = HasToolRestrictions && other.HasToolRestrictions;
        var restrictPlugins = HasPluginRestrictions && other.HasPluginRestrictions;
        return new AgentRuntimeProfile(
            prompt,
            restrictTools ? AllowedToolNames.Concat(other.AllowedToolNames) : null,
            restrictTools ? AllowedToolPrefixes.Concat(other.AllowedToolPrefixes) : null,
            restrictPlugins ? EnabledPluginIds.Concat(other.EnabledPluginIds) : null);
    }

    private static IReadOnlyList<string> Clean(IEnumerable<string>? values)
        => (values ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
}
