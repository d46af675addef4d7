namespace ZalvoTo.Shared.Services;

/// <summary>A place in the code a mission or note refers to (a file, optionally a line range).</summary>
public sealed record CodeContextRef(string FilePath, int? StartLine = null, int? EndLine = null, string? Label = null);

/// <summary>
/// A request to the agent fleet: the instruction, the code it is about, an optional target agent
/// and entry role, and how the fleet should route and staff it.
/// </summary>
public sealed record MissionRequest(
    string UserInstruction,
    IReadOnlyList<CodeContextRef>? ContextRefs = null,
    Guid? TargetAgentId = null,
    AgentRole PreferredEntryRole = AgentRole.Specialist,
    bool CreateAgentIfNone = true,
    bool RouteToChiefExecutive = false,
    bool DirectInstruction = false,
    AgentRole? RequestedRole = null,
    bool AutoAssign = true,
    bool AssistWithOpenAi = false,
    IReadOnlyList<string>? Tags = null,
    IReadOnlyList<string>? SkillIds = null);
