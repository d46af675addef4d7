/*
 * Checks and loads the team roles a workspace plan may carry. Validate bounds the Teams and
 * TeamAssignments arrays. It then rejects any team whose key is not used by a change area, a work
 * area or an assignment. Read parses a saved JSON array of roles and reuses Validate on a
 * placeholder plan built from those roles. Fallback builds a role from a catalog area title, or
 * from the area id itself.
 */
using System.Linq;

namespace ZalvoTo.Shared.Services;

/*
  Teams are stable responsibility groups, not executors. A bounded proposal may
  add roles or explicitly reassign selected work. Tasks remain actor-free and
  counters remain unknown until a real authorized team produces evidence.
*/
public static class CanvasCompanyTeams
{
    public const string Key = "CanvasCompanyTeamsV1";
    /// <summary>
    /// Text describing the teams and teamAssignments shapes that Validate enforces, including
    /// returning [] when there are no assignments. Validate throws on a null TeamAssignments array,
    /// so the limits here and in Validate have to change together.
    /// </summary>
    public const string Guidance = "COMPANY WORKFLOW — RESPONSIBILITY, NOT ANOTHER EXECUTOR:\nUse area as a stable team key. Choose only teams that have real work now; a narrow request needs no invented company.\nReturn teams:[{key,title,purpose}] describing each needed team's responsibility and goal in the owner's language.\nExisting team keys, roles, original task/result IDs and code-project references are supplied as DATA when available.\nReuse them, carry forward decisions from supplied verified results, and add a team only when its role is actually needed.\nTeam rows stay fixed; new assignments grow rightward. work.after still defines real prerequisites, including cross-team handoffs.\nA later improvement is a NEW assignment using a previous completed result; never restart an old task to draw a loop.\nOnly when the owner's request calls for a responsibility change, propose teamAssignments:[{nodeId,team,reason}]\nusing exact supplied existing IDs. This requires explicit preview/apply, cannot alter instructions, completed results,\ncode bindings, permissions or Task ownership, and cannot reassign running work. Otherwise return [].\nTeam memory contains role definitions and references to original records, not proof of revenue or permission to read arbitrary files.\nUnknown agents, costs and results must remain unknown. Layout choices never start work or increase spending limits.";

    public static void Validate(CanvasWorkspacePlan plan)
    {
        // Teams must be a non-null array of at most 36 roles. Each role needs a key accepted by
        // ValidHint, a non-blank title of at most 120 characters and a non-blank purpose of at
        // most 1200. Keys are compared ordinally, so "Ops" and "ops" count as different keys. An
        // empty array passes.
        if (plan.Teams is null || plan.Teams.Length > 36 || plan.Teams.Any(t
            => t is null || string.IsNullOrEmpty(t.Key)
                || !Layout.BusinessSpatialCatalog.ValidHint(t.Key)
                || string.IsNullOrWhiteSpace(t.Title) || t.Title.Length > 120
                || string.IsNullOrWhiteSpace(t.Purpose) || t.Purpose.Length > 1200)
            || plan.Teams.Select(t => t.Key).Distinct(StringComparer.Ordinal).Count() != plan.Teams.Length)
            throw new InvalidOperationException("Team roles must have unique keys, names and bounded purposes.");
        // Allows at most 24 assignments. Each NodeId must parse as a hyphenated "D" GUID. NodeIds
        // are compared case-insensitively, so the same GUID written once in upper case and once in
        // lower case is a duplicate.
        if (plan.TeamAssignments is null || plan.TeamAssignments.Length > 24
            || plan.TeamAssignments.Any(a => a is null
                || !Guid.TryParseExact(a.NodeId, "D", out _) || string.IsNullOrEmpty(a.Team)
                || !Layout.BusinessSpatialCatalog.ValidHint(a.Team)
                || string.IsNullOrWhiteSpace(a.Reason) || a.Reason.Length > 1000)
            || plan.TeamAssignments.Select(a => a.NodeId).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != plan.TeamAssignments.Length)
            throw new InvalidOperationException("Review each original work item and the reason for changing its team.");
        // Collects every team key the proposal actually references: change areas, work areas and
        // assignment targets.
        var used = plan.Changes.Select(c => c.Area).Concat(plan.Work.Select(w => w.Area))
            .Concat(plan.TeamAssignments.Select(a => a.Team)).ToHashSet(StringComparer.Ordinal);
        // For example, Teams ["sales","ops"] with only "sales" used by work throws, because "ops"
        // has no work.
        if (plan.Teams.Any(t => !used.Contains(t.Key)))
            throw new InvalidOperationException("Create teams only for actual work or records in this proposal.");
    }

    public static CanvasCompanyTeam Fallback(string area)
    {
        // Looks up an exact catalog Id first. Otherwise it derives a name from the id, e.g.
        // "field-ops" becomes "field ops". That name serves as both title and purpose.
        var named = Layout.BusinessSpatialCatalog.Areas.FirstOrDefault(a => a.Id == area)?.Title ?? area.Replace('-', ' ');
        return new CanvasCompanyTeam(area, named, named);
    }

    public static CanvasCompanyTeam[] Read(string? json)
    {
        // No saved value yields no roles, and nothing is validated.
        if (json is null) return Array.Empty<CanvasCompanyTeam>();
        // The length check runs before parsing, so oversized input is never deserialized.
        if (json.Length > 64_000) throw new InvalidOperationException("The saved team roles are too large.");
        // The JSON literal null deserializes to null and is reported as unreadable.
        var teams = global::System.Text.Json.JsonSerializer.Deserialize<CanvasCompanyTeam[]>(json,
            CanvasWorkspaceRevisionPolicy.Json) ?? throw new InvalidOperationException("The saved team roles are unreadable.");
        // Must run before the placeholder plan is built, because building it reads t.Key on every
        // element.
        if (teams.Any(t => t is null))
            throw new InvalidOperationException("A saved team role is missing.");
        // Wraps the roles in a plan with no changes and one role-shaped work item per team built
        // from its key. This lets saved roles go through the same bounds as a proposed plan.
        Validate(new CanvasWorkspacePlan("Team roles", Array.Empty<CanvasWorkspaceChange>(),
            teams.Select(t => new CanvasWorkspaceWork(t.Key, "Role", "Role",
                Array.Empty<string>(), t.Key, "")).ToArray()) { Teams = teams });
        return teams;
    }
}
