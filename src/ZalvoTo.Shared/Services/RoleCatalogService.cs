/*
 * Holds a fixed role-to-definition table and answers lookups by role, falling back to the
 * Specialist entry for any role the table lacks. Each definition pairs a display name and a
 * delegation flag with an AgentRuntimeProfile. Most profiles are built from a prompt, a list of
 * tool names and a list of tool-name prefixes, all drawn from the shared static lists. Each
 * instance builds its own table from those lists.
 */
namespace ZalvoTo.Shared.Services;

/// <summary>One fleet role: its label, whether it hands work on to others, and its runtime profile.</summary>
public sealed record AgentRoleDefinition(AgentRole Role, string DisplayName, bool CanDelegate, AgentRuntimeProfile RuntimeProfile);

/// <summary>
/// The fleet's roles. Leading roles (CEO, planner) delegate; researchers get the web and
/// evidence tools, reviewers the read and check tools, builders every workspace tool.
/// </summary>
public sealed class RoleCatalogService
{
    /// <summary>
    /// This is the base tool set that every profile built through Profile starts from. Roles extend
    /// it with spreads, which build new arrays and leave this one unchanged.
    /// </summary>
    private static readonly string[] ReadTools = ["FinalAnswer", "ReadFile", "ListDirectory", "ReadFileRange", "SearchInFiles", "RecordArtifact", "NodeMemory.Recall", "NodeMemory.Upsert"];
    private static readonly string[] CheckTools = ["RunBuild", "RunTests", "GetDiagnostics"];
    /// <summary>
    /// Passed as the prefix list of the CEO, Researcher and Marketer profiles; Planner, Reviewer
    /// and Ops get an empty list.
    /// </summary>
    private static readonly string[] ResearchPrefixes = ["Web.", "Browser.", "Extract.", "Evidence.", "Download."];

    /// <summary>
    /// Only CEO and Planner have CanDelegate set. Programmer's profile has only a prompt, with null
    /// tool and prefix lists. Specialist and Agent use AllowAll with no role prompt. For these
    /// three, tool access is decided inside AgentRuntimeProfile, not by the lists here.
    /// </summary>
    private readonly Dictionary<AgentRole, AgentRoleDefinition> _roles = new()
    {
        [AgentRole.Ceo] = new(AgentRole.Ceo, "CEO", true, Profile(
            "You lead the team: split the mission into work items, decide priorities and hand each item to the role that fits it. Record decisions and handoffs as artifacts.",
            ReadTools, ResearchPrefixes)),
        [AgentRole.Planner] = new(AgentRole.Planner, "Planner", true, Profile(
            "You plan: turn the goal into small ordered steps with clear done-criteria, note risks and open questions, and hand steps to the matching roles.",
            ReadTools, [])),
        [AgentRole.Researcher] = new(AgentRole.Researcher, "Researcher", false, Profile(
            "You research: gather current public sources, extract the facts that matter, save evidence with citations and report what is still unknown.",
            ReadTools, ResearchPrefixes)),
        [AgentRole.Programmer] = new(AgentRole.Programmer, "Programmer", false, new AgentRuntimeProfile(
            "You build: read the relevant code first, make focused patches, then build and test before you report.", null, null, null)),
        [AgentRole.Reviewer] = new(AgentRole.Reviewer, "Reviewer", false, Profile(
            "You review: check the delivered work against the goal, run builds, tests and diagnostics, and report concrete defects with their location.",
            [.. ReadTools, .. CheckTools], [])),
        [AgentRole.Marketer] = new(AgentRole.Marketer, "Marketer", false, Profile(
            "You market: study the audience and competitors, then write positioning, messages and channel plans backed by evidence.",
            [.. ReadTools, "WriteFile"], ResearchPrefixes)),
        [AgentRole.Ops] = new(AgentRole.Ops, "Ops", false, Profile(
            "You run operations: keep builds, scripts and environments working, and report what you ran and what it changed.",
            [.. ReadTools, .. CheckTools, "WriteFile", "CreateDirectory", "ExecuteShell", "ApplyPatch"], [])),
        [AgentRole.Specialist] = new(AgentRole.Specialist, "Specialist", false, AgentRuntimeProfile.AllowAll()),
        [AgentRole.Agent] = new(AgentRole.Agent, "Agent", false, AgentRuntimeProfile.AllowAll())
    };

    /// <summary>
    /// An enum value missing from the table, such as one cast from an unknown number, gets the
    /// Specialist definition instead of an exception.
    /// </summary>
    public AgentRoleDefinition Get(AgentRole role)
        => _roles.TryGetValue(role, out var definition) ? definition : _roles[AgentRole.Specialist];

    public string GetDisplayName(AgentRole role) => Get(role).DisplayName;

    public AgentRuntimeProfile GetRuntimeProfile(AgentRole role) => Get(role).RuntimeProfile;

    /// <summary>The name a new agent gets, e.g. "Researcher 3" for the third agent created.</summary>
    public string BuildDefaultName(AgentRole role, int sequence)
        => $"{GetDisplayName(role)} {Math.Max(1, sequence)}";

    /// <summary>
    /// Wraps a prompt and the two tool lists into a profile, always passing null as the last
    /// argument.
    /// </summary>
    private static AgentRuntimeProfile Profile(string prompt, IEnumerable<string> toolNames, IEnumerable<string> toolPrefixes)
        => new(prompt, toolNames, toolPrefixes, null);
}
