/*
 * Keeps code notes' status and sync state in step with agent fleet missions and work items,
 * reading and writing every note through the injected CodeNoteService as CodeNotePatch updates
 * with a description. AutoSyncFromFleetSnapshot indexes a snapshot's missions, work items and
 * artifacts by id, then for each note either flags it out of sync because it was edited after its
 * last apply, or maps its linked work item's state (or, failing that, its mission's state) onto
 * the note. Completed runs merge normalized artifact paths into the note's output artifacts and
 * its code-like related files. MarkImplemented and MarkOutOfSync are the direct entry points, and
 * the int results count only updates the service reported as applied.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.CodeNotes;

public sealed class CodeNoteSyncService
{
    private readonly CodeNoteService _codeNotes;

    public CodeNoteSyncService(CodeNoteService codeNotes)
    {
        _codeNotes = codeNotes;
    }

    /// <summary>
    /// Returns notes whose sync state is NeedsReview, Drifted or OutOfSync; notes in any other
    /// state, such as Synced or Planned, are left out.
    /// </summary>
    public IReadOnlyList<NodeModel> GetOutOfSyncNotes()
    {
        return _codeNotes.GetCodeNotes()
            .Where(node =>
            {
                var syncState = _codeNotes.GetSyncState(node);
                return syncState == CodeNoteSyncState.NeedsReview
                    || syncState == CodeNoteSyncState.Drifted
                    || syncState == CodeNoteSyncState.OutOfSync;
            })
            .ToList();
    }

    /// <summary>
    /// Marks one note Implemented and links it to the mission and optional work item. Changed files
    /// and output artifacts are appended to the note's current lists, so existing paths keep their
    /// place and spelling. The sync state is Synced when either merged list has at least one path,
    /// otherwise NeedsReview. The result is whatever UpdateCodeNote returns.
    /// </summary>
    public bool MarkImplemented(
        Guid nodeId,
        Guid missionId,
        Guid? workItemId,
        IEnumerable<string> changedFiles,
        IEnumerable<string>? outputArtifacts = null)
    {
        NodeModel? existing = _codeNotes.GetCodeNotes(new[] { nodeId }).FirstOrDefault();
        // Blank entries are dropped here, but slashes are normalized only in MergePaths. For
        // example, "src\A.cs" and "src/a.cs" both survive this step, then become "src/A.cs" and
        // "src/a.cs" and collapse to the first.
        List<string> normalizedChangedFiles = (changedFiles ?? Array.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        IReadOnlyList<string> nextRelatedFiles = MergePaths(_codeNotes.GetRelatedFiles(existing), normalizedChangedFiles);
        IReadOnlyList<string> nextOutputArtifacts = MergePaths(_codeNotes.GetOutputArtifacts(existing), outputArtifacts ?? Array.Empty<string>());

        return _codeNotes.UpdateCodeNote(
            nodeId,
            new CodeNotePatch(
                Status: CodeNoteStatus.Implemented,
                SyncState: nextRelatedFiles.Count > 0 || nextOutputArtifacts.Count > 0
                    ? CodeNoteSyncState.Synced
                    : CodeNoteSyncState.NeedsReview,
                RelatedFiles: nextRelatedFiles,
                OutputArtifacts: nextOutputArtifacts,
                LinkedMissionId: missionId,
                LinkedWorkItemId: workItemId,
                LastAppliedAtUtc: DateTime.UtcNow),
            "Mark code note implemented");
    }

    /// <summary>
    /// Resolves the artifact paths a mission or work item link would pick up, using the same lookup
    /// and ordering as the automatic completed-state sync. A null snapshot yields an empty list.
    /// </summary>
    public IReadOnlyList<string> ResolveArtifactPathsForLink(
        AgentFleetSnapshot? snapshot,
        Guid? missionId,
        Guid? workItemId)
    {
        if (snapshot == null)
        {
            return Array.Empty<string>();
        }

        Dictionary<Guid, List<AgentFleetArtifactRecord>> artifactsByMissionId = BuildArtifactLookup(
            snapshot.Artifacts,
            artifact => artifact.MissionId);
        Dictionary<Guid, List<AgentFleetArtifactRecord>> artifactsByWorkItemId = BuildArtifactLookup(
            snapshot.Artifacts,
            artifact => artifact.WorkItemId);

        IReadOnlyList<AgentFleetArtifactRecord> artifacts = GetArtifactsForNote(
            missionId,
            workItemId,
            artifactsByMissionId,
            artifactsByWorkItemId);
        return NormalizePaths(artifacts.Select(artifact => artifact.Path));
    }

    /// <summary>
    /// Each id is patched on its own, and a duplicate id is attempted again. Only patches the
    /// service reports as applied are counted, and a null sequence counts zero.
    /// </summary>
    public int MarkOutOfSync(IEnumerable<Guid> nodeIds)
    {
        var updated = 0;
        foreach (Guid nodeId in nodeIds ?? Array.Empty<Guid>())
        {
            if (_codeNotes.UpdateCodeNote(
                    nodeId,
                    new CodeNotePatch(SyncState: CodeNoteSyncState.OutOfSync),
                    "Mark code note out of sync"))
            {
                updated++;
            }
        }

        return updated;
    }

    /// <summary>
    /// Makes one pass over every code note and returns how many updates the service accepted.
    /// ToDictionary throws if the snapshot lists two missions or two work items with the same id.
    /// </summary>
    public int AutoSyncFromFleetSnapshot(AgentFleetSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return 0;
        }

        var missionsById = (snapshot.Missions ?? new List<AgentFleetMissionSnapshot>())
            .ToDictionary(item => item.Id);
        var workItemsById = (snapshot.WorkItems ?? new List<AgentFleetWorkItemSnapshot>())
            .ToDictionary(item => item.Id);
        Dictionary<Guid, List<AgentFleetArtifactRecord>> artifactsByMissionId = BuildArtifactLookup(
            snapshot.Artifacts,
            artifact => artifact.MissionId);
        Dictionary<Guid, List<AgentFleetArtifactRecord>> artifactsByWorkItemId = BuildArtifactLookup(
            snapshot.Artifacts,
            artifact => artifact.WorkItemId);
        var updated = 0;

        foreach (NodeModel note in _codeNotes.GetCodeNotes())
        {
            CodeNoteSyncState syncState = _codeNotes.GetSyncState(note);
            Guid? linkedWorkItemId = _codeNotes.GetLinkedWorkItemId(note);
            Guid? linkedMissionId = _codeNotes.GetLinkedMissionId(note);

            DateTime? lastAppliedAtUtc = _codeNotes.GetLastAppliedAtUtc(note);
            // A note counts as edited after its last apply only when UpdatedAt, in UTC, is more
            // than one second past LastAppliedAtUtc. With an apply stamp T, an update at T+0.8s
            // falls through to the fleet checks, while T+2s is marked OutOfSync. Notes with no
            // apply stamp skip this check.
            if (lastAppliedAtUtc.HasValue && note.UpdatedAt.ToUniversalTime() > lastAppliedAtUtc.Value.AddSeconds(1))
            {
                // An edited note that is already OutOfSync is neither patched again nor counted,
                // and the continue keeps fleet state from overwriting an edited note.
                if (syncState == CodeNoteSyncState.OutOfSync)
                {
                    continue;
                }

                if (_codeNotes.UpdateCodeNote(
                        note.Id,
                        new CodeNotePatch(SyncState: CodeNoteSyncState.OutOfSync),
                        "Auto mark code note out of sync"))
                {
                    updated++;
                }

                continue;
            }

            // A linked work item found in the snapshot takes precedence. Once it matches, the
            // mission branch is skipped even when the work item's state changes nothing.
            if (linkedWorkItemId.HasValue &&
                workItemsById.TryGetValue(linkedWorkItemId.Value, out AgentFleetWorkItemSnapshot? workItem))
            {
                IReadOnlyList<AgentFleetArtifactRecord> artifacts = GetArtifactsForNote(
                    linkedMissionId,
                    linkedWorkItemId,
                    artifactsByMissionId,
                    artifactsByWorkItemId);
                if (TryApplyWorkItemState(note, workItem, artifacts))
                {
                    updated++;
                }

                continue;
            }

            // Reached only when the note has no work item link or that work item is absent from
            // the snapshot.
            if (linkedMissionId.HasValue &&
                missionsById.TryGetValue(linkedMissionId.Value, out AgentFleetMissionSnapshot? mission))
            {
                IReadOnlyList<AgentFleetArtifactRecord> artifacts = GetArtifactsForNote(
                    linkedMissionId,
                    linkedWorkItemId,
                    artifactsByMissionId,
                    artifactsByWorkItemId);
                if (TryApplyMissionState(note, mission, artifacts))
                {
                    updated++;
                }
            }
        }

        return updated;
    }

    /// <summary>
    /// Maps a work item state onto the note. Queued, Assigned and Running become
    /// Implementing/Planned. Completed goes through ApplyCompletedState using the work item's own
    /// MissionId. Failed and Stopped become Blocked/NeedsReview. Any other state leaves the note
    /// untouched and returns false.
    /// </summary>
    private bool TryApplyWorkItemState(
        NodeModel note,
        AgentFleetWorkItemSnapshot workItem,
        IReadOnlyList<AgentFleetArtifactRecord> artifacts)
    {
        if (workItem == null)
        {
            return false;
        }

        return workItem.State switch
        {
            AgentFleetWorkItemState.Queued or
            AgentFleetWorkItemState.Assigned or
            AgentFleetWorkItemState.Running
                => _codeNotes.UpdateCodeNote(
                    note.Id,
                    new CodeNotePatch(
                        Status: CodeNoteStatus.Implementing,
                        SyncState: CodeNoteSyncState.Planned,
                        LinkedWorkItemId: workItem.Id),
                    "Auto sync code note from work item"),

            AgentFleetWorkItemState.Completed
                => ApplyCompletedState(
                    note,
                    workItem.MissionId,
                    workItem.Id,
                    workItem.CompletedAtUtc,
                    workItem.LastOutcome,
                    artifacts,
                    "Auto mark code note implemented"),

            AgentFleetWorkItemState.Failed or
            AgentFleetWorkItemState.Stopped
                => _codeNotes.UpdateCodeNote(
                    note.Id,
                    new CodeNotePatch(
                        Status: CodeNoteStatus.Blocked,
                        SyncState: CodeNoteSyncState.NeedsReview,
                        LinkedMissionId: workItem.MissionId,
                        LinkedWorkItemId: workItem.Id),
                    "Auto mark code note blocked"),

            _ => false
        };
    }

    /// <summary>
    /// Maps a mission state the same way: Routed and Running become Implementing/Planned, Completed
    /// records the mission with no work item id, and Failed becomes Blocked/NeedsReview. Other
    /// states return false without an update.
    /// </summary>
    private bool TryApplyMissionState(
        NodeModel note,
        AgentFleetMissionSnapshot mission,
        IReadOnlyList<AgentFleetArtifactRecord> artifacts)
    {
        if (mission == null)
        {
            return false;
        }

        return mission.State switch
        {
            AgentFleetMissionState.Routed or
            AgentFleetMissionState.Running
                => _codeNotes.UpdateCodeNote(
                    note.Id,
                    new CodeNotePatch(
                        Status: CodeNoteStatus.Implementing,
                        SyncState: CodeNoteSyncState.Planned,
                        LinkedMissionId: mission.Id),
                    "Auto sync code note from mission"),

            AgentFleetMissionState.Completed
                => ApplyCompletedState(
                    note,
                    mission.Id,
                    null,
                    mission.CompletedAtUtc,
                    mission.LastOutcome,
                    artifacts,
                    "Auto mark code note implemented"),

            AgentFleetMissionState.Failed
                => _codeNotes.UpdateCodeNote(
                    note.Id,
                    new CodeNotePatch(
                        Status: CodeNoteStatus.Blocked,
                        SyncState: CodeNoteSyncState.NeedsReview,
                        LinkedMissionId: mission.Id),
                    "Auto mark code note blocked"),

            _ => false
        };
    }

    /// <summary>
    /// Records a finished run. Every artifact path goes to the output artifacts, and only paths
    /// with a code-like extension are added to the related files. For example, "out/report.md"
    /// lands in outputs only, while "src/App.cs" lands in both.
    /// </summary>
    private bool ApplyCompletedState(
        NodeModel note,
        Guid linkedMissionId,
        Guid? linkedWorkItemId,
        string completedAtUtc,
        string outcome,
        IReadOnlyList<AgentFleetArtifactRecord> artifacts,
        string description)
    {
        IReadOnlyList<string> artifactPaths = NormalizePaths(artifacts.Select(artifact => artifact.Path));
        IReadOnlyList<string> nextOutputArtifacts = MergePaths(_codeNotes.GetOutputArtifacts(note), artifactPaths);
        IReadOnlyList<string> nextRelatedFiles = MergePaths(
            _codeNotes.GetRelatedFiles(note),
            artifactPaths.Where(IsCodeLikePath));
        DateTime lastAppliedAtUtc = ResolveLastAppliedAtUtc(completedAtUtc, artifacts);
        DateTime nowUtc = DateTime.UtcNow;
        // Clamping to now means the stamp is never earlier than the moment of this update. The
        // edit check in AutoSyncFromFleetSnapshot compares note.UpdatedAt against this stamp with
        // one second of slack.
        lastAppliedAtUtc = lastAppliedAtUtc > nowUtc ? lastAppliedAtUtc : nowUtc;

        // Evidence is any output artifact, including ones the note already had, or a non-blank
        // outcome. Related files alone do not count here, unlike in MarkImplemented.
        bool hasImplementationEvidence = nextOutputArtifacts.Count > 0 || !string.IsNullOrWhiteSpace(outcome);

        return _codeNotes.UpdateCodeNote(
            note.Id,
            new CodeNotePatch(
                Status: CodeNoteStatus.Implemented,
                SyncState: hasImplementationEvidence
                    ? CodeNoteSyncState.Synced
                    : CodeNoteSyncState.NeedsReview,
                RelatedFiles: nextRelatedFiles,
                OutputArtifacts: nextOutputArtifacts,
                LinkedMissionId: linkedMissionId,
                LinkedWorkItemId: linkedWorkItemId,
                LastAppliedAtUtc: lastAppliedAtUtc),
            description);
    }

    /// <summary>
    /// Groups artifacts by the selected id, keeping snapshot order inside each group. Artifacts
    /// whose key is null or Guid.Empty are skipped, and a null list gives an empty lookup.
    /// </summary>
    private static Dictionary<Guid, List<AgentFleetArtifactRecord>> BuildArtifactLookup(
        IEnumerable<AgentFleetArtifactRecord> artifacts,
        Func<AgentFleetArtifactRecord, Guid?> keySelector)
    {
        var lookup = new Dictionary<Guid, List<AgentFleetArtifactRecord>>();
        foreach (AgentFleetArtifactRecord artifact in artifacts ?? Array.Empty<AgentFleetArtifactRecord>())
        {
            Guid? key = keySelector(artifact);
            if (!key.HasValue || key.Value == Guid.Empty)
            {
                continue;
            }

            if (!lookup.TryGetValue(key.Value, out List<AgentFleetArtifactRecord>? values))
            {
                values = new List<AgentFleetArtifactRecord>();
                lookup[key.Value] = values;
            }

            values.Add(artifact);
        }

        return lookup;
    }

    /// <summary>
    /// Work item artifacts come first and mission artifacts follow. Artifacts are de-duplicated by
    /// Id, so a record filed under both the work item and its mission appears once, in its work
    /// item position.
    /// </summary>
    private static IReadOnlyList<AgentFleetArtifactRecord> GetArtifactsForNote(
        Guid? linkedMissionId,
        Guid? linkedWorkItemId,
        IReadOnlyDictionary<Guid, List<AgentFleetArtifactRecord>> artifactsByMissionId,
        IReadOnlyDictionary<Guid, List<AgentFleetArtifactRecord>> artifactsByWorkItemId)
    {
        var artifacts = new List<AgentFleetArtifactRecord>();
        var seenArtifactIds = new HashSet<Guid>();

        if (linkedWorkItemId.HasValue &&
            artifactsByWorkItemId.TryGetValue(linkedWorkItemId.Value, out List<AgentFleetArtifactRecord>? workArtifacts))
        {
            foreach (AgentFleetArtifactRecord artifact in workArtifacts)
            {
                if (seenArtifactIds.Add(artifact.Id))
                {
                    artifacts.Add(artifact);
                }
            }
        }

        if (linkedMissionId.HasValue &&
            artifactsByMissionId.TryGetValue(linkedMissionId.Value, out List<AgentFleetArtifactRecord>? missionArtifacts))
        {
            foreach (AgentFleetArtifactRecord artifact in missionArtifacts)
            {
                if (seenArtifactIds.Add(artifact.Id))
                {
                    artifacts.Add(artifact);
                }
            }
        }

        return artifacts;
    }

    /// <summary>
    /// Each path gets normalized slashes and trimming, blanks are dropped, and duplicates are
    /// removed ignoring case with the first spelling kept.
    /// </summary>
    private static IReadOnlyList<string> NormalizePaths(IEnumerable<string> paths)
    {
        return (paths ?? Array.Empty<string>())
            .Select(path => NormalizePath(path))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IReadOnlyList<string> MergePaths(
        IEnumerable<string> existing,
        IEnumerable<string> incoming)
    {
        return NormalizePaths((existing ?? Array.Empty<string>()).Concat(incoming ?? Array.Empty<string>()));
    }

    private static string NormalizePath(string path)
    {
        // A null path becomes empty so callers can filter it out. For example, "  src\App.cs "
        // becomes "src/App.cs".
        return (path ?? string.Empty).Replace('\\', '/').Trim();
    }

    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, which includes the leading dot, so
    /// ".CS" also counts.
    /// </summary>
    private static readonly HashSet<string> CodeLikeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs",
        ".razor",
        ".cshtml",
        ".js",
        ".jsx",
        ".ts",
        ".tsx",
        ".json",
        ".xml",
        ".xaml",
        ".yml",
        ".yaml",
        ".css",
        ".scss",
        ".sass",
        ".less",
        ".html",
        ".sql",
        ".py",
        ".go",
        ".java",
        ".kt",
        ".swift",
        ".cpp",
        ".cc",
        ".c",
        ".h",
        ".hpp",
        ".props",
        ".targets",
        ".csproj",
        ".sln"
    };

    /// <summary>
    /// A path with no extension, such as "Makefile", returns false. So does "docs/readme.md", while
    /// "src/App.Razor" returns true.
    /// </summary>
    private static bool IsCodeLikePath(string path)
    {
        string normalized = NormalizePath(path);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return false;
        }

        string extension = Path.GetExtension(normalized);
        return !string.IsNullOrWhiteSpace(extension) && CodeLikeExtensions.Contains(extension);
    }

    /// <summary>
    /// Starts from the parsed completion time, or the current time when it cannot be parsed. It
    /// then raises the result to the latest parseable artifact creation time, and unparseable
    /// artifact times are ignored.
    /// </summary>
    private static DateTime ResolveLastAppliedAtUtc(
        string completedAtUtc,
        IReadOnlyList<AgentFleetArtifactRecord> artifacts)
    {
        DateTime lastAppliedAtUtc = TryParseUtc(completedAtUtc) ?? DateTime.UtcNow;
        foreach (AgentFleetArtifactRecord artifact in artifacts ?? Array.Empty<AgentFleetArtifactRecord>())
        {
            DateTime? artifactTime = TryParseUtc(artifact.CreatedAtUtc);
            if (artifactTime.HasValue && artifactTime.Value > lastAppliedAtUtc)
            {
                lastAppliedAtUtc = artifactTime.Value;
            }
        }

        return lastAppliedAtUtc;
    }

    /// <summary>
    /// DateTime.TryParse uses the current culture, and a value without an offset is treated as
    /// local time by ToUniversalTime.
    /// </summary>
    private static DateTime? TryParseUtc(string raw)
    {
        if (!DateTime.TryParse(raw, out DateTime parsed))
        {
            return null;
        }

        return parsed.ToUniversalTime();
    }
}
