/*
 * Maps fleet snapshot records onto database rows, builds local mission execution plans from
 * objective text, and runs the background loop that writes scheduled fleet snapshots. The flush
 * loop takes the pending snapshot out of `_scheduledSnapshot` under `_scheduleLock` and hands it
 * to `PersistFleetSnapshotAsync`. The Apply methods copy record fields onto entities already
 * loaded or created by the caller. They replace null text with fixed defaults, store enums as
 * names or integers, store lists as JSON text, and read text timestamps through `ParseUtc`. The
 * plan builders and `LooksLikeBroadMission` share `SplitObjectiveSteps` and the same distinct-file
 * count, so a change to either test changes both broadness and plan shape.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Snapshot-to-row mapping, the local plan shapes, and the background flush loop of the
/// mission-control store.
/// </summary>
public sealed partial class MissionControlService
{
    /// <summary>
    /// `NormalizeOutcome` cuts outcomes to this many characters after trimming; a 5000-character
    /// answer keeps its first 4000.
    /// </summary>
    private const int MaxOutcomeLength = 4000;
    /// <summary>
    /// An objective longer than 600 characters counts as broad even with no step list and no files.
    /// </summary>
    private const int BroadMissionObjectiveLength = 600;

    /// <summary>
    /// Web defaults write camelCase property names and read names case-insensitively; used for
    /// every JSON column filled here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Matches optional indentation, then a bullet (`-`, `*` or `•`) or a number followed by `.` or
    /// `)`, then at least one space, and captures the rest as `step`. `"  2) Add tests"` yields
    /// `"Add tests"`, while `"-foo"` and `"3.5 kg"` do not match because no whitespace follows the
    /// marker.
    /// </summary>
    private static readonly Regex StepLinePattern = new(@"^\s*(?:[-*•]|\d+[.)])\s+(?<step>.+)$", RegexOptions.Compiled);

    /// <summary>
    /// Drains the scheduled snapshot until no newer one is waiting. The worker clears its own task
    /// under the schedule lock when it finds nothing left, so a snapshot queued at that moment
    /// starts a new worker instead of waiting for one that is already leaving.
    /// </summary>
    private async Task FlushScheduledSnapshotsAsync(CancellationToken ct)
    {
        // Each pass writes at most one snapshot; a snapshot scheduled during a write is seen on
        // the next pass.
        while (true)
        {
            AgentFleetSnapshot? snapshot;
            lock (_scheduleLock)
            {
                snapshot = _scheduledSnapshot;
                // The slot is emptied before the write, so a snapshot queued while this one
                // persists is not lost and is not written twice.
                _scheduledSnapshot = null;
                if (snapshot is null)
                {
                    _scheduledTask = null;
                    return;
                }
            }

            try
            {
                // The write runs outside the lock, so callers scheduling snapshots are not held up
                // by the database.
                await PersistFleetSnapshotAsync(snapshot, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this token ends the loop. A cancellation from any other
                // source falls to the general catch and the loop goes on. Any snapshot still in
                // the slot is left there.
                lock (_scheduleLock)
                {
                    _scheduledTask = null;
                }
                return;
            }
            catch
            {
                // A failed write must not stop the loop; the next snapshot carries the full state.
            }
        }
    }

    /// <summary>Trims the instruction and folds runs of blank lines, keeping its line structure.</summary>
    private static string NormalizeObjective(string? instruction)
    {
        // Null, empty or whitespace-only input gives an empty objective.
        if (string.IsNullOrWhiteSpace(instruction))
            return string.Empty;

        // CRLF and lone CR both become LF, then each line loses trailing whitespace; leading
        // indentation is kept, which `StepLinePattern` tolerates.
        var lines = instruction.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n')
            .Select(line => line.TrimEnd());
        // Removes leading and trailing blank lines of the whole text.
        var text = string.Join("\n", lines).Trim();
        // Whitespace-only lines are already empty here, so any run of two or more blank lines
        // collapses to one; `"a\n\n\n\nb"` becomes `"a\n\nb"`.
        return Regex.Replace(text, @"\n{3,}", "\n\n");
    }

    /// <summary>
    /// A mission is broad when it lists several steps, spans several files, or is long enough
    /// that one pass is unlikely to cover it.
    /// </summary>
    private static bool LooksLikeBroadMission(string objective, IReadOnlyList<CodeContextRef> contextRefs)
    {
        // Two or more step lines make the mission broad whatever its length or file count.
        if (SplitObjectiveSteps(objective).Count >= 2)
            return true;

        // Paths are counted once regardless of case, so `A.cs` and `a.cs` are one file; blank
        // paths are skipped.
        var distinctFiles = contextRefs
            .Select(reference => reference.FilePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        // Two files and a 601-character objective is broad; two files and exactly 600 characters
        // is not.
        return distinctFiles >= 3 || objective.Length > BroadMissionObjectiveLength;
    }

    /// <summary>
    /// One root work item carries the whole objective for the given role. The skill ids are copied
    /// into a new list for the plan.
    /// </summary>
    private static MissionExecutionPlan BuildSingleRolePlan(
        string objective,
        AgentRole role,
        string title,
        IReadOnlyList<string> skillIds) =>
        new()
        {
            Objective = objective,
            EntryRole = role,
            SkillIds = skillIds.ToList(),
            WorkItems =
            [
                new MissionExecutionPlanItem { Title = title, Goal = objective, RoleHint = role, IsRoot = true }
            ]
        };

    /// <summary>
    /// A coordinating root item for the entry role, then one item per listed step, or else one
    /// per referenced file, or else a single execution item, each for the worker role.
    /// </summary>
    private static MissionExecutionPlan BuildDelegatedPlan(
        string objective,
        IReadOnlyList<CodeContextRef> contextRefs,
        AgentRole entryRole,
        IReadOnlyList<MissionSkillDefinition> skills,
        IReadOnlyList<string> skillIds,
        AgentRole workerRole)
    {
        // The root item is always first and is the only item marked `IsRoot`; skill display names
        // are appended to its goal only when there are any.
        var items = new List<MissionExecutionPlanItem>
        {
            new()
            {
                Title = "Mission Brief",
                Goal = skills.Count == 0
                    ? objective
                    : objective + "\n\nSkills: " + string.Join(", ", skills.Select(skill => skill.DisplayName)),
                RoleHint = entryRole,
                IsRoot = true
            }
        };

        // `"Fix:\n- parse dates\n- add tests"` gives two steps, so the plan gets `Step 1` and
        // `Step 2`, each with its step text followed by the full mission text.
        var steps = SplitObjectiveSteps(objective);
        // A single bullet line is not treated as a list and falls through to the file split.
        if (steps.Count >= 2)
        {
            for (var index = 0; index < steps.Count; index++)
            {
                items.Add(new MissionExecutionPlanItem
                {
                    Title = $"Step {index + 1}",
                    Goal = $"{steps[index]}\n\nMission: {objective}",
                    RoleHint = workerRole
                });
            }
        }
        else
        {
            // Uses the same distinct, non-blank, case-insensitive path filter as
            // `LooksLikeBroadMission`, keeping first-seen order and casing.
            var files = contextRefs
                .Select(reference => reference.FilePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Two files already split the work here, though `LooksLikeBroadMission` counts files
            // as broad only from three.
            if (files.Count >= 2)
            {
                items.AddRange(files.Select(file => new MissionExecutionPlanItem
                {
                    Title = Path.GetFileName(file),
                    Goal = $"{objective}\n\nFocus on: {file}",
                    RoleHint = workerRole
                }));
            }
            else
            {
                // With no step list and at most one file, one worker item repeats the whole
                // objective.
                items.Add(new MissionExecutionPlanItem { Title = "Execution", Goal = objective, RoleHint = workerRole });
            }
        }

        return new MissionExecutionPlan
        {
            Objective = objective,
            EntryRole = entryRole,
            SkillIds = skillIds.ToList(),
            WorkItems = items
        };
    }

    /// <summary>
    /// Splits on LF only, so it expects text already passed through `NormalizeObjective`. Lines
    /// that do not match the pattern, such as an intro sentence, are dropped, and empty captures
    /// are discarded.
    /// </summary>
    private static List<string> SplitObjectiveSteps(string objective) =>
        objective.Split('\n')
            .Select(line => StepLinePattern.Match(line))
            .Where(match => match.Success)
            .Select(match => match.Groups["step"].Value.Trim())
            .Where(step => step.Length > 0)
            .ToList();

    /// <summary>Outcomes are stored trimmed and bounded, so one long agent answer cannot bloat a row.</summary>
    private static string NormalizeOutcome(string outcome)
    {
        // A null outcome becomes empty, and trimming comes before the cut, so the limit counts
        // content characters only.
        var trimmed = (outcome ?? string.Empty).Trim();
        return trimmed.Length <= MaxOutcomeLength ? trimmed : trimmed[..MaxOutcomeLength];
    }

    private static void ApplyActivityEvent(MissionOpsActivityEventEntity entity, AgentFleetActivityEvent activity)
    {
        entity.AgentId = activity.AgentId;
        entity.MissionId = activity.MissionId;
        entity.WorkItemId = activity.WorkItemId;
        // Local times are converted to UTC, while Utc and Unspecified values are stored unchanged;
        // an Unspecified time is therefore kept as if it were UTC.
        entity.TimestampUtc = activity.Timestamp.Kind == DateTimeKind.Local ? activity.Timestamp.ToUniversalTime() : activity.Timestamp;
        // A missing category is stored as `info`.
        entity.Category = activity.Category ?? "info";
        entity.Message = activity.Message ?? "";
        entity.ToolName = activity.ToolName;
    }

    private static void ApplyArtifact(MissionOpsArtifactEntity entity, AgentFleetArtifactRecord artifact)
    {
        entity.MissionId = artifact.MissionId;
        entity.WorkItemId = artifact.WorkItemId;
        entity.AgentId = artifact.AgentId;
        // A missing kind is stored as `result`.
        entity.Kind = artifact.Kind ?? "result";
        entity.Title = artifact.Title ?? "";
        entity.Summary = artifact.Summary ?? "";
        entity.Content = artifact.Content ?? "";
        // A missing or unreadable timestamp becomes the write time, so every row has a creation
        // time.
        entity.CreatedAtUtc = ParseUtc(artifact.CreatedAtUtc) ?? DateTime.UtcNow;
    }

    private static void ApplyEvaluation(MissionOpsEvaluationRunEntity entity, AgentFleetEvaluationRecord evaluation)
    {
        entity.MissionId = evaluation.MissionId;
        entity.WorkItemId = evaluation.WorkItemId;
        entity.AgentId = evaluation.AgentId;
        entity.Evaluator = evaluation.Evaluator ?? "";
        entity.SubjectKind = evaluation.SubjectKind ?? "";
        entity.Verdict = evaluation.Verdict ?? "";
        entity.Score = evaluation.Score;
        entity.Notes = evaluation.Notes ?? "";
        entity.CreatedAtUtc = ParseUtc(evaluation.CreatedAtUtc) ?? DateTime.UtcNow;
    }

    private static void ApplyAgentSnapshot(MissionOpsAgentEntity entity, AgentFleetAgentSnapshot agent)
    {
        entity.Name = agent.Name ?? "";
        // The role is stored by its enum name, so renaming an enum member changes what is written.
        entity.Role = agent.Role.ToString();
        entity.Version = agent.Version;
        entity.Capabilities = agent.Capabilities;
        entity.Status = agent.Status;
        entity.ResidencyNode = agent.ResidencyNode;
        entity.ResidencyMode = agent.ResidencyMode;
        entity.WorkerId = agent.WorkerId;
        entity.WorkerCode = agent.WorkerCode;
        entity.WorkerStatus = agent.WorkerStatus;
        entity.CurrentMissionId = agent.CurrentMissionId;
        entity.CurrentExecutionId = agent.CurrentExecutionId;
        entity.CurrentWorkItemId = agent.CurrentWorkItemId;
        entity.CurrentMailboxId = agent.CurrentMailboxId;
        entity.LastHeartbeatUtc = agent.LastHeartbeatUtc;
        entity.LastSeenUtc = agent.LastSeenUtc;
        entity.LastTaskStartedUtc = agent.LastTaskStartedUtc;
        entity.LastTaskCompletedUtc = agent.LastTaskCompletedUtc;
        entity.LastModelUsed = agent.LastModelUsed;
        entity.LastEnvironmentUsed = agent.LastEnvironmentUsed;
        entity.LastError = agent.LastError;
        entity.TotalMissionsCompleted = agent.TotalMissionsCompleted;
        entity.TotalMissionsFailed = agent.TotalMissionsFailed;
        entity.TotalIssuesCreated = agent.TotalIssuesCreated;
        entity.TotalIssuesResolved = agent.TotalIssuesResolved;
        entity.TotalIntegrationsDetected = agent.TotalIntegrationsDetected;
        entity.TotalIntegrationsImplemented = agent.TotalIntegrationsImplemented;
        entity.TotalWorkItemsCompleted = agent.TotalWorkItemsCompleted;
        entity.TotalWorkItemsFailed = agent.TotalWorkItemsFailed;
        entity.TotalBurnEstimate = agent.TotalBurnEstimate;
        entity.FleetScore = agent.FleetScore;
        entity.SuccessRate = agent.SuccessRate;
        // `UpdatedAtUtc` is always the write time, not a value taken from the snapshot.
        entity.UpdatedAtUtc = DateTime.UtcNow;
    }

    private static void ApplyMailboxSnapshot(MissionOpsAgentMailboxEntity entity, AgentFleetMailboxSnapshot mailbox)
    {
        entity.Sequence = mailbox.Sequence;
        entity.AgentId = mailbox.AgentId;
        entity.MissionId = mailbox.MissionId;
        entity.WorkItemId = mailbox.WorkItemId;
        entity.Kind = mailbox.Kind.ToString();
        entity.Summary = mailbox.Summary ?? "";
        entity.Payload = mailbox.Payload ?? "";
        entity.CreatedAtUtc = ParseUtc(mailbox.CreatedAtUtc) ?? DateTime.UtcNow;
        entity.LeasedAtUtc = ParseUtc(mailbox.LeasedAtUtc);
        entity.LeaseOwner = mailbox.LeaseOwner;
        entity.ProcessedAtUtc = ParseUtc(mailbox.ProcessedAtUtc);
        // Blank outcomes (null, empty or whitespace) are stored exactly as given; others are
        // trimmed and cut to 4000 characters.
        entity.Outcome = string.IsNullOrWhiteSpace(mailbox.Outcome) ? mailbox.Outcome : NormalizeOutcome(mailbox.Outcome);
    }

    private static void ApplyMissionSnapshot(MissionOpsMissionEntity entity, AgentFleetMissionSnapshot mission)
    {
        entity.Objective = mission.Objective ?? "";
        entity.NormalizedInstruction = mission.NormalizedInstruction ?? "";
        entity.TargetAgentId = mission.TargetAgentId;
        entity.TargetRole = mission.TargetRole.ToString();
        entity.CreateAgentIfNone = mission.CreateAgentIfNone;
        // Null lists are written as `[]`, so the JSON columns never hold `null`.
        entity.SkillIdsJson = JsonSerializer.Serialize(mission.SkillIds ?? [], JsonOptions);
        entity.ContextRefsJson = JsonSerializer.Serialize(mission.ContextRefs ?? [], JsonOptions);
        // State is stored as the enum's integer value, so reordering or renumbering the enum
        // changes the meaning of existing rows.
        entity.State = (int)mission.State;
        entity.RouteToChiefExecutive = mission.RouteToChiefExecutive;
        entity.RootWorkItemId = mission.RootWorkItemId;
        entity.WorkItemIdsJson = JsonSerializer.Serialize(mission.WorkItemIds ?? [], JsonOptions);
        // If the snapshot has no readable creation time, the entity keeps whatever creation time
        // it already held.
        entity.CreatedAtUtc = ParseUtc(mission.CreatedAtUtc) ?? entity.CreatedAtUtc;
        entity.UpdatedAtUtc = ParseUtc(mission.UpdatedAtUtc) ?? DateTime.UtcNow;
        entity.LastOutcome = mission.LastOutcome;
        // A missing completion time clears the column rather than keeping an earlier value.
        entity.CompletedAtUtc = ParseUtc(mission.CompletedAtUtc);
    }

    private static void ApplyWorkItemSnapshot(MissionOpsWorkItemEntity entity, AgentFleetWorkItemSnapshot workItem)
    {
        entity.MissionId = workItem.MissionId;
        entity.ParentWorkItemId = workItem.ParentWorkItemId;
        entity.Title = workItem.Title ?? "";
        entity.Goal = workItem.Goal ?? "";
        entity.RoleHint = workItem.RoleHint.ToString();
        entity.AssignedAgentId = workItem.AssignedAgentId;
        entity.LeaseOwnerAgentId = workItem.LeaseOwnerAgentId;
        entity.State = (int)workItem.State;
        entity.ContextRefsJson = JsonSerializer.Serialize(workItem.ContextRefs ?? [], JsonOptions);
        entity.LastOutcome = workItem.LastOutcome;
        entity.LeaseAcquiredAtUtc = ParseUtc(workItem.LeaseAcquiredAtUtc);
        entity.StartedAtUtc = ParseUtc(workItem.StartedAtUtc);
        entity.CompletedAtUtc = ParseUtc(workItem.CompletedAtUtc);
        entity.CreatedAtUtc = ParseUtc(workItem.CreatedAtUtc) ?? entity.CreatedAtUtc;
    }

    /// <summary>Reads the round-trip ("O") timestamps the snapshots keep; blank or unreadable text is null.</summary>
    internal static DateTime? ParseUtc(string? value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
}
