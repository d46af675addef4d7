/*
 * Turns managed-agent state into folder names, short UI labels and prompt text, and copies a
 * finished work item's output into the artifact tree. BuildDevelopmentWorkspaceLocked looks up the
 * agent's current mission and work item in _missions and _workItems, and
 * BuildDevelopmentWorkspaceForLocked derives every workspace root from them through the runner.
 * BuildRoleScopedGoal joins the goal text with the mind packet and the workspace packet.
 * PersistWorkItemWorkspaceAsync does all its file I/O first, then takes _lock to store artifact
 * records and timeline entries, then calls NotifyChanged. The reviewer helpers build an evidence
 * context and either render it as a review packet or pass it to _reviewerEvidenceGate to decide
 * whether to defer.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Kernel.Services;
using ZalvoTo.Shared.System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

public sealed partial class AgentFleetService : IAsyncDisposable
{
    /// <summary>
    /// Reads one top-level property from a JSON observation and returns it as text. Strings come
    /// back as their value and numbers and booleans as element text; objects, arrays, null, a
    /// missing property or blank input all give an empty string. For example, {"size":12} with
    /// "size" gives "12".
    /// </summary>
    private static string TryGetObservationString(string observation, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(observation) || string.IsNullOrWhiteSpace(propertyName))
        {
            return string.Empty;
        }

        try
        {
            // The using block disposes the parsed document before the method returns, and the
            // returned string is produced before that.
            using var document = JsonDocument.Parse(observation);
            if (!document.RootElement.TryGetProperty(propertyName, out var element))
            {
                return string.Empty;
            }

            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? string.Empty,
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => element.ToString(),
                _ => string.Empty
            };
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string BuildUrlTargetLabel(string rawUrl, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return string.Empty;
        }

        if (Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri))
        {
            var host = uri.Host;
            if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                host = host[4..];
            }

            // Trimming the slashes makes a root path "/" empty, so a bare site URL becomes just
            // its host.
            var path = uri.AbsolutePath?.Trim('/') ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(path) && path.Length <= 18)
            {
                return TruncateForUi(host + "/" + path, maxLength);
            }

            return TruncateForUi(host, maxLength);
        }

        return TruncateForUi(rawUrl.Trim(), maxLength);
    }

    /// <summary>
    /// Keeps the last two path segments after converting backslashes. "C:\work\src\app\Program.cs"
    /// becomes "app/Program.cs". With fewer than two segments, the whole normalized string is kept,
    /// leading slash included. Blank input gives a fixed placeholder label.
    /// </summary>
    private static string BuildPathLabel(string path, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "파일";
        }

        var normalized = path.Replace('\\', '/').Trim();
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length >= 2)
        {
            return TruncateForUi(segments[^2] + "/" + segments[^1], maxLength);
        }

        return TruncateForUi(normalized, maxLength);
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, untrimmed. It returns an empty
    /// string when every value is blank or none are passed.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Sequence 7, role Reviewer and name "Code Bot" give "agent-007-reviewer-code-bot". The "000"
    /// format pads to at least three digits, so 1234 stays "1234".
    /// </summary>
    private static string BuildAgentWorkspaceFolderName(ManagedAgentRecord agent)
    {
        var roleSlug = SanitizePathSegment(agent.Role.ToString(), "specialist", 18);
        var nameSlug = SanitizePathSegment(agent.Name, "agent", 24);
        return $"agent-{agent.Sequence:000}-{roleSlug}-{nameSlug}";
    }

    /// <summary>
    /// Builds a relative, forward-slash path from the folder name alone, without going through the
    /// runner's path combining.
    /// </summary>
    private static string BuildAgentToolWorkspacePath(ManagedAgentRecord agent)
    {
        return $"development/agents/{BuildAgentWorkspaceFolderName(agent)}";
    }

    /// <summary>
    /// The "N" format is 32 hex digits without hyphens, and the first 8 become the prefix. A blank
    /// objective gives "mission-&lt;prefix&gt;". An objective made only of punctuation still gets
    /// the slug fallback, as in "mission-&lt;prefix&gt;-mission".
    /// </summary>
    private static string BuildMissionFolderName(Guid missionId, string objective)
    {
        var prefix = missionId.ToString("N")[..8];
        if (!string.IsNullOrWhiteSpace(objective))
        {
            return $"mission-{prefix}-{SanitizePathSegment(objective, "mission", 28)}";
        }

        return $"mission-{prefix}";
    }

    /// <summary>
    /// Follows the same rules as the mission folder name, with "workitem-" and a "task" fallback
    /// slug.
    /// </summary>
    private static string BuildWorkItemFolderName(Guid workItemId, string title)
    {
        var prefix = workItemId.ToString("N")[..8];
        if (!string.IsNullOrWhiteSpace(title))
        {
            return $"workitem-{prefix}-{SanitizePathSegment(title, "task", 28)}";
        }

        return $"workitem-{prefix}";
    }

    /// <summary>
    /// Lowercases the value, keeps Unicode letters and digits, and collapses each run of other
    /// characters into one dash between kept characters. "  Fix: API/Login!! " becomes
    /// "fix-api-login". The dash and the next character are appended together, so the result can
    /// reach maxLength + 1. Blank input, or input with nothing kept, returns the fallback.
    /// </summary>
    private static string SanitizePathSegment(string value, string fallback, int maxLength = 32)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        var builder = new global::System.Text.StringBuilder();
        var previousWasDash = false;
        foreach (var rawChar in value.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(rawChar))
            {
                // A pending dash is written only when another kept character follows, so trailing
                // separators never produce a dash.
                if (previousWasDash && builder.Length > 0)
                {
                    builder.Append('-');
                }

                builder.Append(rawChar);
                previousWasDash = false;
            }
            else
            {
                // The flag stays false while the builder is empty, so leading separators are
                // dropped.
                previousWasDash = builder.Length > 0;
            }

            // The length is checked after each character, which stops the scan early on long
            // titles.
            if (builder.Length >= maxLength)
            {
                break;
            }
        }

        var sanitized = builder.ToString().Trim('-');
        return string.IsNullOrWhiteSpace(sanitized) ? fallback : sanitized;
    }

    /// <summary>
    /// Starts from the role's default profile. The skill catalog reshapes it only when the agent's
    /// current mission id resolves in _missions and that mission lists at least one skill. A
    /// missing id, an unknown mission or an empty skill list return the base profile unchanged.
    /// </summary>
    private AgentRuntimeProfile BuildRuntimeProfileLocked(ManagedAgentRecord agent)
    {
        var baseProfile = _roleCatalog.GetRuntimeProfile(agent.Role);
        if (agent.CurrentMissionId is { } missionId && _missions.TryGetValue(missionId, out var mission) && mission.SkillIds.Count > 0)
        {
            return _skillCatalog.BuildRuntimeProfile(agent.Role, mission.SkillIds, baseProfile);
        }

        return baseProfile;
    }

    private AgentDevelopmentWorkspace BuildDevelopmentWorkspaceLocked(ManagedAgentRecord agent, AgentService runner)
    {
        // An id that no longer resolves in the dictionary is treated the same as no id: the value
        // becomes null, and the workspace simply omits that level.
        var mission = agent.CurrentMissionId is { } missionId && _missions.TryGetValue(missionId, out var missionRecord)
            ? missionRecord
            : null;
        var workItem = agent.CurrentWorkItemId is { } workItemId && _workItems.TryGetValue(workItemId, out var workItemRecord)
            ? workItemRecord
            : null;

        return BuildDevelopmentWorkspaceForLocked(agent, mission, workItem, runner);
    }

    /// <summary>
    /// Every root is built with the runner's path combining under the agent home. The mission root
    /// exists only with a mission. The work, sandbox and deliverables roots need both a mission and
    /// a work item, under missions/&lt;mission&gt;/workitems/&lt;workitem&gt;. A work item without
    /// a resolved mission gets none of them.
    /// </summary>
    private AgentDevelopmentWorkspace BuildDevelopmentWorkspaceForLocked(
        ManagedAgentRecord agent,
        MissionRecord? mission,
        WorkItemRecord? workItem,
        AgentService runner)
    {
        var agentHome = runner.WorkspaceRootPath;
        var programRoot = runner.CombineWorkspacePath("program");
        var notesRoot = runner.CombineWorkspacePath("notes");
        var artifactsRoot = runner.CombineWorkspacePath("artifacts");

        string? missionFolderName = null;
        string? missionRoot = null;
        if (mission is not null)
        {
            missionFolderName = BuildMissionFolderName(mission.Id, mission.Objective);
            missionRoot = runner.CombineWorkspacePath("missions", missionFolderName);
        }

        string? workRoot = null;
        string? sandboxRoot = null;
        string? deliverablesRoot = null;
        // BuildMissionFolderName never returns blank, so this check is true exactly when a mission
        // was resolved.
        if (!string.IsNullOrWhiteSpace(missionFolderName) && workItem is not null)
        {
            var workItemFolderName = BuildWorkItemFolderName(workItem.Id, workItem.Title);
            workRoot = runner.CombineWorkspacePath("missions", missionFolderName, "workitems", workItemFolderName);
            sandboxRoot = runner.CombineWorkspacePath("missions", missionFolderName, "workitems", workItemFolderName, "sandbox");
            deliverablesRoot = runner.CombineWorkspacePath("missions", missionFolderName, "workitems", workItemFolderName, "deliverables");
        }

        return new AgentDevelopmentWorkspace(
            agentHome,
            programRoot,
            notesRoot,
            artifactsRoot,
            missionRoot,
            workRoot,
            sandboxRoot,
            deliverablesRoot);
    }

    /// <summary>
    /// Joins a fixed execution preamble, the goal, the mind packet and the workspace packet,
    /// separated by blank lines. The preamble is the same for every role. The goal is always
    /// included, even when blank, while the two packets are added only if non-blank.
    /// </summary>
    private string BuildRoleScopedGoal(ManagedAgentRecord agent, string goal, AgentDevelopmentWorkspace? developmentWorkspace = null)
    {
        var roleExecution = "You are a general-purpose execution agent. You can use any available tool or skill, and you may spawn or delegate to additional agents when parallel work materially helps. Optimize for concrete progress, verification, and maintainable results.";
        // A null workspace yields an empty packet, which is then left out of the joined text.
        var workspacePacket = BuildDevelopmentWorkspacePacket(developmentWorkspace);
        var mindPacket = BuildMindPacketLocked(agent);

        var parts = new List<string> { roleExecution, goal };
        if (!string.IsNullOrWhiteSpace(mindPacket))
        {
            parts.Add(mindPacket);
        }

        if (!string.IsNullOrWhiteSpace(workspacePacket))
        {
            parts.Add(workspacePacket);
        }

        return string.Join(Environment.NewLine + Environment.NewLine, parts);
    }

    /// <summary>
    /// Lists the five fixed roots and the node-memory path, then any optional roots that are set,
    /// then fixed usage instructions. The node-memory path uses Path.Combine, so it gets the host
    /// OS separator. One instruction names notes/node-memory.json literally, so it does not follow
    /// changes to NodeMemoryFileName.
    /// </summary>
    private static string BuildDevelopmentWorkspacePacket(AgentDevelopmentWorkspace? developmentWorkspace)
    {
        if (developmentWorkspace is null)
        {
            return string.Empty;
        }

        var lines = new List<string>
        {
            "Development Workspace:",
            $"- Agent home: {developmentWorkspace.AgentHome}",
            $"- Program root: {developmentWorkspace.ProgramRoot}",
            $"- Notes root: {developmentWorkspace.NotesRoot}",
            $"- Artifacts root: {developmentWorkspace.ArtifactsRoot}",
            $"- Node memory file: {Path.Combine(developmentWorkspace.NotesRoot, NodeMemoryFileName)}"
        };

        if (!string.IsNullOrWhiteSpace(developmentWorkspace.MissionRoot))
        {
            lines.Add($"- Mission root: {developmentWorkspace.MissionRoot}");
        }

        if (!string.IsNullOrWhiteSpace(developmentWorkspace.WorkRoot))
        {
            lines.Add($"- Work root: {developmentWorkspace.WorkRoot}");
        }

        if (!string.IsNullOrWhiteSpace(developmentWorkspace.SandboxRoot))
        {
            lines.Add($"- Sandbox root: {developmentWorkspace.SandboxRoot}");
        }

        if (!string.IsNullOrWhiteSpace(developmentWorkspace.DeliverablesRoot))
        {
            lines.Add($"- Deliverables root: {developmentWorkspace.DeliverablesRoot}");
        }

        lines.Add("Use this agent workspace consistently. Keep durable code and scripts under Program root, task-specific outputs under Work root when present, notes under Notes root, and final deliverables under Artifacts root.");
        lines.Add("Use Sandbox root for temporary experiments, generated scratch files, and task-local command execution. Use Deliverables root for outputs that should be handed back or reviewed before promoting anything durable into Artifacts root.");
        lines.Add("When you run ExecuteShell for task-local work, prefer passing workingDir as Sandbox root or Work root.");
        lines.Add("Use NodeMemory.Recall and NodeMemory.Upsert with the default notes/node-memory.json path so your per-agent working memory survives across loops and runs.");
        lines.Add("Record durable outcomes with RecordArtifact and keep only concise facts, blockers, decisions, touched files, and next actions in node memory.");
        lines.Add("Do not write into another agent's folder unless the current goal explicitly requires shared coordination.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Prepares folders, optionally copies deliverables into
    /// artifacts/workitems/&lt;folder&gt;/deliverables, and writes the same handoff summary to both
    /// the deliverables root and the promoted root. It then registers one summary artifact plus one
    /// artifact per promoted file. Any exception along the way becomes a timeline entry instead of
    /// propagating. Files already written by then stay in place, and no artifact records are
    /// stored.
    /// </summary>
    private async Task PersistWorkItemWorkspaceAsync(AgentService runner, WorkItemWorkspacePersistenceContext context)
    {
        try
        {
            // The source folder falls back from Deliverables root to Work root to Artifacts root,
            // so a workspace without a work item still has somewhere to write the summary.
            var deliverablesRoot = context.Workspace.DeliverablesRoot ?? context.Workspace.WorkRoot ?? context.Workspace.ArtifactsRoot;
            var promotedRoot = runner.CombinePath(context.Workspace.ArtifactsRoot, "workitems", context.WorkItemFolderName);
            var promotedDeliverablesRoot = runner.CombinePath(promotedRoot, "deliverables");

            await runner.EnsureDirectoriesAsync(new[]
            {
                context.Workspace.ProgramRoot,
                context.Workspace.NotesRoot,
                context.Workspace.ArtifactsRoot,
                deliverablesRoot,
                promotedRoot
            });

            // When promotion is skipped, the empty list makes the summary report the skip instead
            // of missing files.
            var promotedFiles = context.ShouldPromoteDeliverables
                ? await PromoteDeliverablesAsync(runner, deliverablesRoot, promotedDeliverablesRoot)
                : new List<string>();

            var summary = BuildWorkItemHandoffSummary(context, promotedRoot, promotedFiles);
            var handoffSummaryPath = runner.CombinePath(deliverablesRoot, "handoff-summary.md");
            var promotedSummaryPath = runner.CombinePath(promotedRoot, "handoff-summary.md");
            await runner.WriteWorkspaceFileAsync(handoffSummaryPath, summary);
            await runner.WriteWorkspaceFileAsync(promotedSummaryPath, summary);

            var artifacts = new List<AgentFleetArtifactRecord>
            {
                BuildWorkspaceFileArtifact(context, promotedSummaryPath, "handoff-summary.md", "워크아이템 요약 문서", summary, "document")
            };

            // Each promoted path is relative to the promoted deliverables root. It is shown with
            // forward slashes in the title and description, and its file name becomes the artifact
            // name.
            foreach (var file in promotedFiles)
            {
                var normalizedFile = file.Replace('\\', '/');
                artifacts.Add(BuildWorkspaceFileArtifact(
                    context,
                    runner.CombinePath(promotedDeliverablesRoot, file),
                    Path.GetFileName(file),
                    $"산출물 · {normalizedFile}",
                    $"Deliverables에서 승격된 결과물입니다.\n상대 경로: {normalizedFile}",
                    null));
            }

            // The lock is taken only after all awaits finish, because C# does not allow await
            // inside a lock statement.
            lock (_lock)
            {
                foreach (var artifact in artifacts)
                {
                    StoreArtifactLocked(artifact);
                }

                // The agent may have been removed or archived while the file I/O ran. Its
                // artifacts are still stored, but it gets no timeline entry.
                if (_agents.TryGetValue(context.AgentId, out var agent) && !agent.IsArchived)
                {
                    AddTimelineLocked(agent, "artifact", "handoff summary 저장 및 deliverables 정리 완료", workItemId: context.WorkItemId);
                }
            }

            // Change notification is raised outside the lock, on both the success path and the
            // failure path.
            NotifyChanged();
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                if (_agents.TryGetValue(context.AgentId, out var agent) && !agent.IsArchived)
                {
                    // The exception message is collapsed to one line of at most 96 characters
                    // before it goes onto the timeline.
                    AddTimelineLocked(agent, "artifact", $"workspace 후처리 실패: {NormalizeSingleLine(ex.Message, 96)}", workItemId: context.WorkItemId);
                }
            }

            NotifyChanged();
        }
    }

    /// <summary>
    /// Creates the destination, walks the source tree, and returns the relative paths of files
    /// whose copy returned true, in listing order. For example, "report.md" and "img/a.png" come
    /// back as ["report.md", "img/a.png"].
    /// </summary>
    private async Task<List<string>> PromoteDeliverablesAsync(AgentService runner, string sourceRoot, string destinationRoot)
    {
        var promoted = new List<string>();
        await runner.EnsureDirectoriesAsync(new[] { destinationRoot });
        await PromoteDeliverablesRecursiveAsync(runner, sourceRoot, destinationRoot, string.Empty, promoted);
        return promoted;
    }

    /// <summary>
    /// relativePrefix is empty at the top level and grows with "/" at each level down. Every file
    /// keeps its subpath under the single destinationRoot.
    /// </summary>
    private async Task PromoteDeliverablesRecursiveAsync(
        AgentService runner,
        string currentSource,
        string destinationRoot,
        string relativePrefix,
        List<string> promoted)
    {
        var entries = await runner.ListWorkspaceDirectoryAsync(currentSource);
        foreach (var entry in entries)
        {
            var childRelative = string.IsNullOrWhiteSpace(relativePrefix)
                ? entry.Name
                : $"{relativePrefix}/{entry.Name}";
            var sourcePath = runner.CombinePath(currentSource, entry.Name);

            if (entry.IsDirectory)
            {
                var childDestination = runner.CombinePath(destinationRoot, childRelative);
                // Destination subfolders are created before recursing, so empty source folders are
                // recreated too.
                await runner.EnsureDirectoriesAsync(new[] { childDestination });
                await PromoteDeliverablesRecursiveAsync(runner, sourcePath, destinationRoot, childRelative, promoted);
                continue;
            }

            var destinationPath = runner.CombinePath(destinationRoot, childRelative);
            var copied = await runner.CopyWorkspaceFileAsync(sourcePath, destinationPath);
            // A copy that returns false is simply left out of the list. It does not stop the walk.
            if (copied)
            {
                promoted.Add(childRelative.Replace('\\', '/'));
            }
        }
    }

    /// <summary>
    /// Renders a Markdown handoff: metadata bullets, the optional roots, the outcome, the promoted
    /// files and a timeline. A blank outcome and an empty file list get fixed explanatory lines.
    /// The empty-list line depends on whether promotion was requested.
    /// </summary>
    private string BuildWorkItemHandoffSummary(
        WorkItemWorkspacePersistenceContext context,
        string promotedRoot,
        IReadOnlyList<string> promotedFiles)
    {
        var lines = new List<string>
        {
            "# Work Item Handoff",
            string.Empty,
            $"- Agent: {context.AgentName} ({context.AgentRoleLabel})",
            $"- Work item: {context.WorkItemTitle}",
            $"- State: {context.WorkItemStateText}",
            $"- Mission: {TruncateForUi(context.MissionObjective, 160)}",
            $"- Agent home: {context.Workspace.AgentHome}",
            $"- Program root: {context.Workspace.ProgramRoot}",
            $"- Notes root: {context.Workspace.NotesRoot}",
            $"- Artifacts root: {context.Workspace.ArtifactsRoot}"
        };

        if (!string.IsNullOrWhiteSpace(context.Workspace.WorkRoot))
        {
            lines.Add($"- Work root: {context.Workspace.WorkRoot}");
        }

        if (!string.IsNullOrWhiteSpace(context.Workspace.SandboxRoot))
        {
            lines.Add($"- Sandbox root: {context.Workspace.SandboxRoot}");
        }

        if (!string.IsNullOrWhiteSpace(context.Workspace.DeliverablesRoot))
        {
            lines.Add($"- Deliverables root: {context.Workspace.DeliverablesRoot}");
        }

        lines.Add($"- Promoted artifact root: {promotedRoot}");
        lines.Add(string.Empty);
        lines.Add("## Outcome");
        lines.Add(string.IsNullOrWhiteSpace(context.LastOutcome) ? "(no explicit final answer recorded)" : context.LastOutcome.Trim());
        lines.Add(string.Empty);
        lines.Add("## Promoted Deliverables");
        if (promotedFiles.Count == 0)
        {
            // With no promoted files, this line separates "nothing to promote" from "promotion was
            // skipped".
            lines.Add(context.ShouldPromoteDeliverables
                ? "- No deliverable files were present to promote."
                : "- Promotion skipped because the work item did not complete successfully.");
        }
        else
        {
            lines.AddRange(promotedFiles.Select(file => $"- {file}"));
        }

        lines.Add(string.Empty);
        lines.Add("## Timeline");
        if (context.Timeline.Count == 0)
        {
            lines.Add("- No timeline entries captured.");
        }
        else
        {
            // Only the last 12 timeline entries in list order are written, with timestamps
            // converted to the host's local time.
            foreach (var entry in context.Timeline.TakeLast(12))
            {
                var timestamp = entry.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
                lines.Add($"- [{timestamp}] {entry.Category}: {entry.Message}");
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns empty when no evidence context can be collected. Otherwise it lists the target
    /// files, up to 4 finished upstream work items with their evidence, and up to 3 still-open
    /// dependencies.
    /// </summary>
    private string BuildReviewPacketLocked(ManagedAgentRecord agent)
    {
        var context = CollectReviewerEvidenceContextLocked(agent);
        if (context is null)
        {
            return string.Empty;
        }

        var lines = new List<string>
        {
            "Review Packet:",
            $"Mission objective: {TruncateForUi(context.MissionObjective, 140)}",
            $"Current review target: {context.ReviewTitle} · {context.ReviewStateText}"
        };

        if (context.TargetFiles.Count > 0)
        {
            lines.Add("Target files:");
            lines.AddRange(context.TargetFiles.Select(file => $"- {file}"));
        }

        if (context.UpstreamTerminalWorkItems.Count > 0)
        {
            lines.Add("Upstream artifacts:");
            foreach (var sibling in context.UpstreamTerminalWorkItems.Take(4))
            {
                lines.Add($"- {GetWorkItemStateText(sibling.State)} · {TruncateForUi(sibling.Title, 72)}");

                // Takes the first artifact in list order for this work item. Any later artifacts
                // for the same item are ignored.
                var artifact = context.UpstreamArtifacts.FirstOrDefault(item => item.WorkItemId == sibling.Id);
                if (artifact is not null)
                {
                    lines.Add($"  Artifact: {TruncateForUi(artifact.Summary, 140)}");
                }

                // The highest-scoring evaluation wins. OrderByDescending is stable, so ties keep
                // their list order.
                var evaluation = context.UpstreamEvaluations
                    .Where(item => item.WorkItemId == sibling.Id)
                    .OrderByDescending(item => item.Score)
                    .FirstOrDefault();
                if (evaluation is not null)
                {
                    lines.Add($"  Evaluation: {evaluation.Verdict} ({evaluation.Score:0.00})");
                }

                if (!string.IsNullOrWhiteSpace(sibling.LastOutcome))
                {
                    // The outcome is first cut to 220 characters on one line, then to 180, so it
                    // shows at most 183 characters including the ellipsis.
                    lines.Add($"  Outcome: {TruncateForUi(NormalizeSingleLine(sibling.LastOutcome, 220), 180)}");
                }
            }
        }
        else
        {
            lines.Add("Upstream artifacts: none finalized yet.");
        }

        if (context.UpstreamOpenWorkItems.Count > 0)
        {
            lines.Add("Open dependencies:");
            foreach (var sibling in context.UpstreamOpenWorkItems.Take(3))
            {
                lines.Add($"- {GetWorkItemStateText(sibling.State)} · {TruncateForUi(sibling.Title, 72)}");
            }
        }

        lines.Add("Review expectations: base findings on concrete code evidence, upstream outcomes, and focused validation. If evidence is missing, call that out explicitly before concluding.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// reason is always assigned. It stays empty, and the result is false, unless the agent is a
    /// reviewer candidate with a collectable context, in which case the gate's decision supplies
    /// both values.
    /// </summary>
    private bool ShouldDeferReviewerForEvidenceLocked(ManagedAgentRecord agent, out string reason)
    {
        reason = string.Empty;
        if (!IsReviewerEvidenceGateCandidateLocked(agent))
        {
            return false;
        }

        var context = CollectReviewerEvidenceContextLocked(agent);
        if (context is null)
        {
            return false;
        }

        var decision = _reviewerEvidenceGate.Evaluate(context);
        reason = decision.Reason;
        return decision.ShouldDefer;
    }

    /// <summary>
    /// An agent qualifies by its own Reviewer role, or by a current work item that resolves and
    /// carries a Reviewer role hint.
    /// </summary>
    private bool IsReviewerEvidenceGateCandidateLocked(ManagedAgentRecord agent)
    {
        if (agent.Role == AgentRole.Reviewer)
        {
            return true;
        }

        return agent.CurrentWorkItemId is { } workItemId
            && _workItems.TryGetValue(workItemId, out var workItem)
            && workItem.RoleHint == AgentRole.Reviewer;
    }

    /// <summary>
    /// Uses the most advanced timestamp present, falling from completed to started to lease
    /// acquired to created. A finished item therefore sorts by its completion time.
    /// </summary>
    private static DateTime GetReviewEvidenceSortKey(WorkItemRecord workItem)
    {
        return workItem.CompletedAtUtc
            ?? workItem.StartedAtUtc
            ?? workItem.LeaseAcquiredAtUtc
            ?? workItem.CreatedAtUtc;
    }

    private static List<string> ExtractReviewTargetFilesLocked(WorkItemRecord workItem)
    {
        var files = workItem.ContextRefs
            .Where(item => item is not null && !string.IsNullOrWhiteSpace(item.FilePath))
            .Select(item => item.FilePath + (item.StartLine is null
                ? string.Empty
                : item.EndLine is null || item.EndLine == item.StartLine
                    ? $"#{item.StartLine}"
                    : $"#{item.StartLine}-{item.EndLine}"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToList();

        if (files.Count > 0)
        {
            return files;
        }

        // The goal is used only when no ref has a file path. TrimEntries lets indented "- "
        // bullets match, and any bullet text is accepted, not only file paths.
        var lines = (workItem.Goal ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            if (!line.StartsWith("- ", StringComparison.Ordinal))
            {
                continue;
            }

            var candidate = line[2..].Trim();
            var metadataStart = candidate.IndexOf(" (", StringComparison.Ordinal);
            if (metadataStart >= 0)
            {
                // Metadata after " (" is cut off, so "- src/B.cs (modified)" yields "src/B.cs".
                candidate = candidate[..metadataStart].Trim();
            }

            if (!string.IsNullOrWhiteSpace(candidate))
            {
                files.Add(candidate);
                // The cap of 6 is applied before de-duplication, so repeated bullets can leave
                // fewer than 6 results.
                if (files.Count >= 6)
                {
                    break;
                }
            }
        }

        return files
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns true only when the current name looks generated. That means a blank name, the
    /// previous role's default name for this sequence, or "Agent N" with N at least 1, so sequence
    /// 0 matches "Agent 1". Comparisons ignore case, and any other name counts as user-chosen and
    /// is kept.
    /// </summary>
    private bool ShouldResetNameOnRoleChange(string? currentName, AgentRole previousRole, int sequence)
    {
        var normalized = (currentName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return true;
        }

        var previousDefault = _roleCatalog.BuildDefaultName(previousRole, sequence);
        return normalized.Equals(previousDefault, StringComparison.OrdinalIgnoreCase)
            || normalized.Equals($"Agent {Math.Max(1, sequence)}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parser-error steps and tool steps show their tool detail on one line of at most 96
    /// characters. A step with neither shows fixed status text.
    /// </summary>
    private static string BuildStepStartedActivityLine(AgentStep step)
    {
        if (step.IsParserErrorStep || !string.IsNullOrWhiteSpace(step.ToolName))
        {
            return NormalizeSingleLine(BuildToolStepDetail(step), 96);
        }

        return "다음 행동 결정 중";
    }

    /// <summary>
    /// The checks run in priority order: parser error, then step error, then tool detail, then
    /// fixed text. A tool step that failed therefore shows its error, cut to 64 characters, behind
    /// a fixed prefix.
    /// </summary>
    private static string BuildStepCompletedActivityLine(AgentStep step)
    {
        if (step.IsParserErrorStep)
        {
            return NormalizeSingleLine(BuildToolStepDetail(step, completed: true), 96);
        }

        if (!string.IsNullOrWhiteSpace(step.Error))
        {
            return $"오류: {NormalizeSingleLine(step.Error, 64)}";
        }

        if (!string.IsNullOrWhiteSpace(step.ToolName))
        {
            return NormalizeSingleLine(BuildToolStepDetail(step, completed: true), 96);
        }

        return "결과 정리 중";
    }

    /// <summary>
    /// The tool name is trimmed and compared ignoring case. "FinalAnswer" and "final_answer" match,
    /// but "final-answer" does not.
    /// </summary>
    private static bool IsFinalAnswerStep(AgentStep step)
    {
        var toolName = (step.ToolName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(toolName))
        {
            return false;
        }

        return toolName.Equals("finalanswer", StringComparison.OrdinalIgnoreCase)
            || toolName.Equals("final_answer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans steps from the end, so the most recent final-answer step wins. Its observation is
    /// returned through NormalizeMultiLine with a 4000-character limit, and the result is empty
    /// when no such step exists.
    /// </summary>
    private static string ExtractFinalAnswerFromAgent(AgentInstance? agentInstance)
    {
        if (agentInstance?.Steps is null || agentInstance.Steps.Count == 0)
        {
            return string.Empty;
        }

        for (var index = agentInstance.Steps.Count - 1; index >= 0; index--)
        {
            var step = agentInstance.Steps[index];
            if (!IsFinalAnswerStep(step))
            {
                continue;
            }

            return NormalizeMultiLine(step.Observation, 4000);
        }

        return string.Empty;
    }

    /// <summary>
    /// Blank or whitespace-only text gives an empty string. The limit never drops below 8, and
    /// longer text keeps its first characters plus "...". For example, 20 characters with maxLength
    /// 10 become 13 characters.
    /// </summary>
    private static string TruncateForUi(string text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var effectiveMax = Math.Max(8, maxLength);
        return text.Length > effectiveMax ? text[..effectiveMax] + "..." : text;
    }

    /// <summary>
    /// Each CRLF, LF or CR becomes a single space before trimming, so a blank line leaves two
    /// spaces. Tabs are kept, and the result is then truncated by TruncateForUi.
    /// </summary>
    private static string NormalizeSingleLine(string text, int maxLength = 120)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var normalized = text.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\n', ' ').Replace('\r', ' ').Trim();
        return TruncateForUi(normalized, maxLength);
    }
}
