/*
 * Init-only data holders describe a mission plan: an objective, an entry role, skill ids and work
 * items, each item with a title, goal, role hint and root flag.
 */
using System.Collections.Generic;
using ZalvoTo.Core;

namespace ZalvoTo.Shared.Services;

public sealed class MissionExecutionPlan
{
    public string Objective { get; init; } = "";
    public AgentRole EntryRole { get; init; } = AgentRole.Specialist;
    /// <summary>
    /// Both lists start as empty instances rather than null unless an initializer sets them.
    /// </summary>
    public List<string> SkillIds { get; init; } = new();
    public List<MissionExecutionPlanItem> WorkItems { get; init; } = new();
}

public sealed class MissionExecutionPlanItem
{
    public string Title { get; init; } = "";
    public string Goal { get; init; } = "";
    public AgentRole RoleHint { get; init; } = AgentRole.Specialist;
    public bool IsRoot { get; init; }
}
