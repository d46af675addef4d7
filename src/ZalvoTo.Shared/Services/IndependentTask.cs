/*
 * Restores an independent Task from its saved JSON and refuses any record that does not fit the
 * project it is opened in. Read deserializes an IndependentTaskRecord, then throws IOException at
 * the first mismatch. It checks, in order: identity and bounds, the three model roles, the root's
 * goal metadata, an optional memory snapshot, references, the schedule, the production scope, and
 * each step's parent link and kind. Nothing is repaired, and the record is returned only after
 * every check passes. The string constants describe and instruct the supplied-text form of a Task.
 */
using System.Text.Json;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>Versioned durable identity for one independent Task.</summary>
public sealed class IndependentTaskRecord
{
    /// <summary>
    /// Selects which optional sections Read accepts. Version 1 has neither Production nor Schedule,
    /// 2 must have Production and no Schedule, and 3 must have Schedule and no Production.
    /// </summary>
    public int Version { get; set; } = 1;
    public Guid RootId { get; set; }
    public Guid OriginBoardId { get; set; }
    public Guid ExecutionId { get; set; }
    public string WorkspaceToken { get; set; } = "";
    public string Goal { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    /// <summary>
    /// Read accepts only values from 1 to 100000.
    /// </summary>
    public int Revision { get; set; }
    public bool Active { get; set; }
    public string Notice { get; set; } = "";
    /// <summary>
    /// Read rejects a null Models, and also any null Planner, Worker or Reviewer inside it.
    /// </summary>
    public TaskAiRunModels Models { get; set; } = null!;
    /// <summary>
    /// At most 12 entries, all distinct, none empty, never the root id, and each must appear in
    /// Nodes.
    /// </summary>
    public List<Guid> ReferenceIds { get; set; } = [];
    /// <summary>
    /// Holds the root, the reference nodes and the steps. Read requires 1 to 64 entries with unique
    /// non-empty ids and non-null metadata.
    /// </summary>
    public List<NodeModel> Nodes { get; set; } = [];
    public IndependentProductionScope? Production { get; set; }
    public ScheduledTaskState? Schedule { get; set; }
}

public static class IndependentTaskPolicy
{
    public const string Key = "IndependentTaskExecutionV1";
    public const string File = "independent-task.json";
    public const int MaxSavedCharacters = 1_800_000;
    public const int MaxReferences = 12;
    public const string Scope =
        "Independent text work uses the existing Task engine while this app stays open. It can analyze supplied text, write documents and review results. It does not browse the web, edit source, generate media, publish or perform account actions. Switching canvas boards does not stop it. Closing the app stops execution; reopening only restores records until you explicitly continue. Up to 12 Codex requests may start in 20 minutes; this is not a dollar or token limit.";

    public const string Instructions =
        "This is an independent supplied-text Task. Allowed job kinds: analyze, create, validate, output, human-review only. Use only the supplied objective and reference text. Produce actual written content; final output is saved by the app as Markdown. Do not request code execution, browsing, image/video generation, file edits, publication, credentials or account actions. When a goal needs an unavailable action, explain that limit and ask the owner at a human-review step; do not claim that action happened. Make concrete self-contained assignments and true dependencies. Return a small finite workflow, with final content review and usable output.";

    /// <summary>
    /// Trims and lowercases before comparing, so " Analyze" passes, while a null kind returns
    /// false.
    /// </summary>
    public static bool AllowedKind(string? kind) => kind?.Trim().ToLowerInvariant() is
        "analyze" or "create" or "validate" or "output" or "human-review";

    public static IndependentTaskRecord Read(string? json, Guid rootId, Guid executionId, Guid originBoardId, string workspace)
    {
        // The length bound is applied to the raw text before any parsing.
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaxSavedCharacters)
        {
            throw new IOException("The independent Task record is missing or too large. Nothing was restarted.");
        }
        // The JSON literal null deserializes to null and lands here. Malformed JSON throws from
        // the serializer itself.
        var record = JsonSerializer.Deserialize<IndependentTaskRecord>(json, ProductionSpacePolicy.Json) ??
                     throw new IOException("The independent Task record is unreadable.");
        // Because && binds tighter than ||, the three version clauses form one term. It fails only
        // when the record matches none of the three shapes. Example: Version 2 with Production
        // null makes the first two clauses true and the third false, so the record is rejected. A
        // null Notice also fails, because the pattern needs a length.
        if ((record.Version != 1 || record.Production != null || record.Schedule != null) &&
            (record.Version != 2 || record.Production == null || record.Schedule != null) &&
            !(record.Version == 3 && record.Production == null && record.Schedule != null) ||
            record.RootId != rootId || rootId == Guid.Empty || record.ExecutionId != executionId ||
            executionId == Guid.Empty || record.OriginBoardId != originBoardId ||
            record.WorkspaceToken != ProjectLaunchPolicy.WorkspaceToken(workspace) ||
            record.Goal is not { Length: > 0 and <= 12_000 } || record.Notice is not { Length: <= 1_600 } ||
            record.CreatedAt == default || record.UpdatedAt < record.CreatedAt ||
            record.Revision is < 1 or > 100_000 || record.Models == null ||
            record.ReferenceIds == null || record.ReferenceIds.Count > MaxReferences ||
            record.ReferenceIds.Contains(rootId) || record.ReferenceIds.Contains(Guid.Empty) ||
            record.ReferenceIds.Distinct().Count() != record.ReferenceIds.Count ||
            record.Nodes == null || record.Nodes.Count is < 1 or > 64 ||
            record.Nodes.Any(n => n == null || n.Id == Guid.Empty || n.Metadata == null) ||
            record.Nodes.Select(n => n.Id).Distinct().Count() != record.Nodes.Count)
        {
            throw new IOException("The independent Task identity or saved bounds do not match this project.");
        }
        // Each role must name a known model and an effort from TaskAiRouting.Efforts.
        foreach (var ai in new[] { record.Models.Planner, record.Models.Worker, record.Models.Reviewer })
        {
            if (ai == null || !TaskAiRouting.IsModel(ai.Model) || !TaskAiRouting.Efforts.Contains(ai.Effort))
            {
                throw new IOException("The saved Task models cannot be used.");
            }
        }
        // Duplicate ids were already rejected above, so this finds exactly one root or none.
        var root = record.Nodes.SingleOrDefault(n => n.Id == rootId) ??
                   throw new IOException("The saved Task root is missing.");
        // Both keys must equal Goal exactly. A missing key yields null, which never equals the
        // non-empty Goal.
        if (root.Metadata.GetValueOrDefault("CanvasTaskUserRequest") != record.Goal ||
            root.Metadata.GetValueOrDefault("AutomationInstruction") != record.Goal)
        {
            throw new IOException("The saved objective was changed independently of its Task.");
        }
        if (root.Metadata.TryGetValue("TaskProjectMemoryV1", out var memory))
        {
            // Called only for its checks; the returned snapshot is not used.
            ProjectTaskMemory.ReadSnapshot(memory, rootId, record.WorkspaceToken);
        }
        // This must run before the production check, whose Single lookup over references assumes
        // each id is present.
        if (record.ReferenceIds.Any(id => !record.Nodes.Any(n => n.Id == id)))
            throw new IOException("A saved reference is missing.");
        if (record.Schedule != null)
        {
            ScheduledTaskPolicy.ValidateRecord(record, root);
        }
        else if (root.Metadata.ContainsKey("ScheduledIndependentTextV1"))
        {
            throw new IOException("A legacy Task cannot inherit a schedule from metadata alone.");
        }
        if (record.Production is { } scope)
        {
            // This throws InvalidOperationException rather than IOException, so callers see a
            // different exception type for a malformed scope.
            IndependentProductionPolicy.Validate(scope);
            // Four ties must hold: the scope's token equals the record's, the root's ScopeKey
            // value equals the recomputed hash, the isolated-launch flag is exactly "true", and
            // the reference hash matches the current reference nodes.
            if (scope.WorkspaceToken != record.WorkspaceToken ||
                root.Metadata.GetValueOrDefault(IndependentProductionPolicy.ScopeKey) !=
                    IndependentProductionPolicy.Hash(scope) ||
                root.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") != "true" ||
                scope.ReferenceHash != IndependentProductionPolicy.ReferenceHash(
                    record.ReferenceIds.Select(id => record.Nodes.Single(n => n.Id == id))))
            {
                throw new IOException("The saved production permission, references or output scope changed.");
            }
        }
        else if (root.Metadata.ContainsKey(IndependentProductionPolicy.ScopeKey) ||
                 root.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") == "true")
        {
            throw new IOException("A supplied-text Task cannot inherit production permissions.");
        }
        // Steps are every node except the root and references. Each must name this root as its
        // parent in "D" format, for example a hyphenated 36-character GUID.
        foreach (var node in record.Nodes.Where(n => n.Id != rootId && !record.ReferenceIds.Contains(n.Id)))
        {
            if (node.Metadata.GetValueOrDefault("AutomationParentTaskNodeId") != rootId.ToString("D"))
                throw new IOException("A saved step belongs to another Task.");
            // AutomationInferredKind wins over AutomationNodeKind. The kind is only length-checked
            // here, not matched against the allowed kinds.
            var inferred = node.Metadata.GetValueOrDefault("AutomationInferredKind") ??
                           node.Metadata.GetValueOrDefault("AutomationNodeKind");
            if (inferred is not { Length: > 0 and <= 60 }) throw new IOException("A saved step has no valid kind.");
        }
        return record;
    }
}
