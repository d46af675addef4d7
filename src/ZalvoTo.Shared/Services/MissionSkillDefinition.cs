namespace ZalvoTo.Shared.Services;

/// <summary>
/// A reusable mission skill: its id and labels, the role that enters it, the roles it suits,
/// the words that trigger it and the runtime overlay each role gets while it is active.
/// </summary>
public sealed class MissionSkillDefinition
{
    public MissionSkillDefinition(
        string id,
        string displayName,
        string description,
        AgentRole entryRole,
        IReadOnlyList<AgentRole> preferredRoles,
        IReadOnlyList<string> triggerKeywords,
        IReadOnlyDictionary<AgentRole, MissionSkillRuntimeOverlay> runtimeOverlays,
        bool allowToolCalling = false,
        bool forceDelegation = false)
    {
        Id = id;
        DisplayName = displayName;
        Description = description;
        EntryRole = entryRole;
        PreferredRoles = preferredRoles ?? [];
        TriggerKeywords = triggerKeywords ?? [];
        RuntimeOverlays = runtimeOverlays ?? new Dictionary<AgentRole, MissionSkillRuntimeOverlay>();
        AllowToolCalling = allowToolCalling;
        ForceDelegation = forceDelegation;
    }

    public string Id { get; }
    public string DisplayName { get; }
    public string Description { get; }
    public AgentRole EntryRole { get; }
    public IReadOnlyList<AgentRole> PreferredRoles { get; }
    public IReadOnlyList<string> TriggerKeywords { get; }
    public IReadOnlyDictionary<AgentRole, MissionSkillRuntimeOverlay> RuntimeOverlays { get; }
    /// <summary>Whether the structured planner may let its model call tools for this skill.</summary>
    public bool AllowToolCalling { get; }
    /// <summary>Turns even a narrow mission into a delegated plan.</summary>
    public bool ForceDelegation { get; }
}

/// <summary>What a skill adds to one role's runtime: a prompt fragment, tools, plug-ins and a browser guide.</summary>
public sealed record MissionSkillRuntimeOverlay(
    string RuntimePromptFragment,
    IReadOnlyList<string> AllowedToolNames,
    IReadOnlyList<string>? AllowedToolPrefixes = null,
    IReadOnlyList<string>? EnabledPluginIds = null,
    MissionSkillActionbookGuide? ActionbookGuide = null)
{
    public static MissionSkillRuntimeOverlay Empty { get; } = new(string.Empty, []);
}

/// <summary>How a skill's first Browser.Actionbook pass is shaped.</summary>
public sealed record MissionSkillActionbookGuide(
    string Template,
    string QuerySuffix,
    bool PreferDetectedUrl,
    bool IncludeSnapshot,
    int MaxChars,
    string? FollowText,
    string? Guidance);
