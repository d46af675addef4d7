/*
 * Works out and checks changes to a team's specialist documents. Impact finds everything a change
 * to one specialist reaches, File wraps a specialist's current document as a produced-file record,
 * and ValidateVersions rejects stored history that breaks size limits or does not belong to that
 * specialist.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public sealed record TaskAgentChangeImpact(IReadOnlyList<string> Keys, IReadOnlyList<string> RebuildInputs);

public static class TaskAgentRevision
{
    public const string ArtifactPrefix = "agent-file-";
    public const string ApprovalPrefix = "agent-change-";
    public const int VersionLimit = 8;

    /// <summary>
    /// What a change to one specialist's document reaches: that specialist, every specialist that
    /// runs after it (directly or through others) and each group above them, which recombines its
    /// parts. RebuildInputs lists those groups.
    /// </summary>
    public static TaskAgentChangeImpact Impact(TaskSubagentState team, string key)
    {
        if (!team.Agents.Any(a => a.Key == key)) throw new InvalidOperationException("The specialist is not part of this team.");
        var keys = new List<string> { key };
        var groups = new List<string>();
        // The list grows while it is walked, so this is a breadth-first search, and the Contains
        // filter keeps each key once, which also ends the loop on cycles. For example, if B runs
        // after A, A's parent is G and nothing else links to them, Impact(A) gives keys A, B and G
        // and groups G.
        for (var i = 0; i < keys.Count; i++)
        {
            var current = team.Agents.Single(a => a.Key == keys[i]);
            foreach (var next in team.Agents.Where(a => a.After.Contains(current.Key) || a.Key == current.Parent).Where(a => !keys.Contains(a.Key)))
            {
                keys.Add(next.Key);
                // Only a parent reached from its child counts as a group; a specialist reached
                // only through After does not.
                if (next.Key == current.Parent) groups.Add(next.Key);
            }
        }
        return new TaskAgentChangeImpact(keys, groups);
    }

    public static TaskProducedFile File(TaskSubagentState team, TaskSubagent agent)
    {
        return new(agent.Id.ToString("N"), team.RootId, team.StepId, Guid.Empty, "document",
            agent.Title, agent.File, agent.Hash, agent.Bytes, 0, 0);
    }

    public static void ValidateVersions(TaskSubagentState team, TaskSubagent agent)
    {
        if (agent.Versions is null || agent.Versions.Count > VersionLimit)
        {
            throw new InvalidOperationException("Specialist history has an unsupported size.");
        }

        foreach (var item in agent.Versions)
        {
            if (item is null || item.ChangeId == Guid.Empty || item.Feedback is null ||
                item.Feedback.Length > 2000)
            {
                throw new InvalidOperationException("Specialist history is invalid.");
            }

            // Each entry is serialized alone as a one-element array and checked by ReadVersions
            // with the team's root and step, so any exception it raises ends validation.
            TaskOutputRevision.ReadVersions(
                JsonSerializer.Serialize(new[] { item }, ProductionSpacePolicy.Json),
                team.RootId, team.StepId);
            foreach (var file in new[] { item.Previous, item.Replacement })
            {
                // Both files must carry the specialist's id, an empty node id and at most 48,000
                // bytes, and must sit under the root folder's subagents/session path, named by the
                // id and the first 12 characters of the Sha256.
                var expectedPath = $"{TaskProducedFiles.RootFolder(team.RootId)}/subagents/" +
                    $"{team.SessionId:N}/{agent.Id:N}-{file.Sha256[..12]}.md";
                if (file.Id != agent.Id.ToString("N") || file.NodeId != Guid.Empty ||
                    file.Path != expectedPath || file.Bytes > 48_000)
                {
                    throw new InvalidOperationException("This history file does not belong to the selected specialist.");
                }
            }
        }
    }
}
