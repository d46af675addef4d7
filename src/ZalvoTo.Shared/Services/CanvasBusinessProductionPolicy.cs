/*
 * Reloads and rechecks a saved local-prototype production handoff from a node's metadata. It
 * rebuilds the work folder path and the completion goal, so any drift in the stored record raises
 * an IOException. CurrentFiles walks the step dependency graph to pick the current recorded
 * version of each prototype file. RequireKind limits which step kinds a handoff may run.
 * CanvasBusinessProgressPolicy folds a plan's outcome entries into bounded counts and a short list
 * of recent entries.
 */
using System.Collections;
using System.Text.Json;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;
/// <summary>Local prototype operation with a fixed safe scope.</summary>
public static class CanvasBusinessProductionPolicy {
    /// <summary>
    /// Key names the node metadata entry that Read parses.
    /// </summary>
    public const string Key = "CanvasBusinessProductionV1", Checkpoint = "business-production.json";
    public const string CapabilityNotice = "Local prototype only. Read and write the reviewed new work folder; run local commands/tests. No web search, package downloads, account access, publishing, customer messages, payments or advertising. Existing Task and backend approval rules still apply. This is not a new OS sandbox or a guarantee of business income.";
    /// <summary>
    /// Trailing slashes and backslashes are trimmed, so "C:/work/" and "C:/work" give the same
    /// path. Read compares the stored Directory to this exact string, so any change to this format
    /// stops older saved handoffs from loading.
    /// </summary>
    public static string Directory(string project, Guid root) => project.TrimEnd('/', '\\') + "/" + TaskProducedFiles.RootFolder(root) + "/prototype";
    /// <summary>
    /// The revision and the result revision are joined before hashing, so a change in either gives
    /// a new value.
    /// </summary>
    public static string SourceRevision(NodeModel source) => CanvasBusinessPolicy.Hash(CanvasBusinessPolicy.Revision(source) + CanvasBusinessPolicy.ResultRevision(source));
    /// <summary>
    /// The continuation block appears only when a continuation exists. Read calls this and discards
    /// the text, so the 9900 limit passed to CanvasBusinessPolicy.Text also applies when a handoff
    /// loads.
    /// </summary>
    public static string CompletionGoal(CanvasBusinessProductionRun r) => CanvasBusinessPolicy.Text("Original business goal and constraints:\n" + r.BusinessGoal + "\nReviewed local production goal:\n" + r.Goal + "\nRequired acceptance criteria:\n" + r.Acceptance + (r.Continuation == null ? "" : "\nPreserved earlier requirements and unchanged existing tests:\n" + r.Continuation.BaselineRequirements) +
        "\nDeliver actual local implementation files and honest test results, not only a plan. Keep hypotheses and revenue unverified. No external launch or spending.", 9900, "Complete production acceptance");
    /// <summary>
    /// Returns null when the node is null or has no saved entry. Raw text over 100,000 characters,
    /// or JSON that deserializes to null, raises IOException before any field is checked.
    /// </summary>
    public static CanvasBusinessProductionRun? Read(NodeModel node) {
        string? raw = node?.Metadata.GetValueOrDefault(Key); if (raw == null) return null; if (raw.Length > 100_000) throw new IOException("The saved production handoff is too large.");
        CanvasBusinessProductionRun r = JsonSerializer.Deserialize<CanvasBusinessProductionRun>(raw, CanvasBusinessPolicy.Json) ?? throw new IOException("The saved production handoff cannot be read.");
        // The root id must equal the node id, and the node must not also carry a
        // CanvasBusinessRunV1 entry. The backend must be codex or claude-agent-sdk, and repair
        // rounds must be 0 to 2. The four revision and key strings must be exactly 64 characters,
        // and a result revision is needed once a result task id is set.
        if (r.Schema != 1 || r.RootId != node!.Id || r.RootId == Guid.Empty || r.CandidateId == Guid.Empty ||
            r.SessionId == Guid.Empty || node.Metadata.ContainsKey("CanvasBusinessRunV1") || r.Executor == null ||
            r.Executor.Backend is not ("codex" or "claude-agent-sdk") || r.MaxRepairRounds is < 0 or > 2 || r.Directory != Directory(r.Project, r.RootId) ||
            new[] { r.CandidateRevision, r.OriginRevision, r.SettingsStamp, r.RequestKey }.Any(x => x?.Length != 64) ||
            (r.ResultTaskId.HasValue && r.ResultRevision?.Length != 64)) throw new IOException("The saved production handoff or work folder changed. Review the original Task.");
        // Each text field is capped in length. The run is returned only after the continuation,
        // completion goal and request and minute limits also pass.
        CanvasBusinessPolicy.Text(r.Project, 1000, "Original project"); CanvasBusinessPolicy.Text(r.Goal, 2_500, "Production goal"); CanvasBusinessPolicy.Text(r.Acceptance, 2_000, "Acceptance criteria"); CanvasBusinessPolicy.Text(r.Prompt, 48_000, "Complete production handoff");
        TaskPrototypeSeedPolicy.Validate(r.Continuation, r.RootId);
        CompletionGoal(r); TaskRequestUsagePolicy.ValidateLimits(new(r.MaxRequests, r.Minutes)); return r;
    }
    public static IReadOnlyList<TaskProducedFile> CurrentFiles(IEnumerable<TaskProducedFile> input, IReadOnlyDictionary<string, HashSet<string>> predecessors) {
        var all = input.ToArray(); if (!all.Any(f => f.Kind == "prototype")) return all; CanvasTaskDependencies.Order(predecessors);
        // Step ids are keyed in "D" format to match how StepId is formatted in the lookups below.
        var ancestors = predecessors.Keys.ToDictionary(id => id, id => CanvasTaskDependencies.Ancestors(id, predecessors), StringComparer.Ordinal);
        var result = all.Where(f => f.Kind != "prototype").ToList();
        foreach (var group in all.Where(f => f.Kind == "prototype").GroupBy(f => f.Path, StringComparer.Ordinal)) {
            // Identical records from one step are merged, so a step that reported the same file
            // twice is not two versions.
            var versions = group.DistinctBy(f => (f.StepId, f.Sha256, f.Bytes)).ToArray();
            if (versions.Any(f => !ancestors.ContainsKey(f.StepId.ToString("D")))) throw new IOException("A prototype file belongs to a missing workflow step. Review the recorded sources.");
            // A version stays a head unless another step lists its step as an ancestor. Example:
            // step B depends on A and rewrote app.js, so only B's copy is a head. If independent
            // steps C and D both wrote it, both are heads.
            var heads = versions.Where(f => !versions.Any(other => other.StepId != f.StepId &&
                ancestors[other.StepId.ToString("D")].Contains(f.StepId.ToString("D")))).ToArray();
            // All heads must share hash and size. The lowest StepId is then chosen, so the result
            // does not depend on input order.
            if (heads.Length == 0 || heads.Select(f => (f.Sha256, f.Bytes)).Distinct().Count() != 1)
                throw new IOException("Independent prototype steps recorded conflicting versions of the same file. Review or merge those results before continuing.");
            result.Add(heads.OrderBy(f => f.StepId).First());
        }
        return result;
    }
    /// <summary>
    /// Any kind outside this list throws, including an empty string.
    /// </summary>
    public static void RequireKind(string kind) { if (kind is "graph-planner" or "analyze" or "execute" or "research" or "decision" or "validate" or "subagent" or "summarize" or "create" or "revise" or "output" or "human-review") return; throw new InvalidOperationException("This production handoff allows local prototype work only. Review external or media work separately."); }
}
/// <summary>
/// Project always sets Available to true and leaves Brief unset.
/// </summary>
public sealed record CanvasBusinessProgress(Guid PlanId, string Goal, bool Available, int Files, int ExternalActions, int SalesReports, int LeadReports, int Uncertain, bool Limited, TaskBusinessOutcomeEntry[] Recent) { public CanvasBusinessBriefRecord? Brief { get; init; } }
public static class CanvasBusinessProgressPolicy {
    public const int MaxEntries = 512;
    public static CanvasBusinessProgress Project(Guid planId, string goal, IReadOnlyCollection<Guid> taskIds, IEnumerable<TaskBusinessOutcomeEntry> entries, bool sourceLimited = false) {
        // The plan's own id and empty ids are excluded, so entries recorded against the plan
        // itself are dropped.
        var allowed = taskIds.Where(id => id != Guid.Empty && id != planId).ToHashSet();
        // One extra entry is read to detect overflow without walking the whole sequence. With 600
        // entries, 513 are taken, only the first 512 are checked, and Limited is true.
        var source = entries.Take(MaxEntries + 1).ToArray();
        // DistinctBy keeps the first entry per id in input order. Entries are then sorted by
        // RecordedAtUtc as ordinal strings, newest first.
        var bounded = source.Take(MaxEntries).Where(e => e != null && allowed.Contains(e.RootId) && e.StepId != Guid.Empty && !string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Evidence) && !string.IsNullOrWhiteSpace(e.Source) &&
            e.Kind is "artifact" or "external-action" or "lead" or "sale" or "cost" or "refund" or "unknown" &&
            (e.Kind is "sale" or "refund" or "cost" ? !string.IsNullOrWhiteSpace(e.Value) : true)).DistinctBy(e => e.Id).OrderByDescending(e => e.RecordedAtUtc, StringComparer.Ordinal).ThenBy(e => e.Id, StringComparer.Ordinal).ToArray();
        // Shows up to 8 entries: unknown first, then sale, refund, cost and lead, then artifacts
        // and external actions.
        var recent = bounded.OrderBy(e => e.Kind == "unknown" ? 0 : e.Kind is "sale" or "refund" or "cost" or "lead" ? 1 : 2).ThenByDescending(e => e.RecordedAtUtc, StringComparer.Ordinal).ThenBy(e => e.Id, StringComparer.Ordinal).Take(8).ToArray();
        // Cost and refund entries pass the filter but get no count of their own. Limited is also
        // set when more than 8 valid entries exist.
        return new(planId, goal, true, bounded.Count(e => e.Kind == "artifact"), bounded.Count(e => e.Kind == "external-action"), bounded.Count(e => e.Kind == "sale"), bounded.Count(e => e.Kind == "lead"), bounded.Count(e => e.Kind == "unknown"), sourceLimited || source.Length > MaxEntries || bounded.Length > recent.Length, recent);
    }
}
/// <summary>
/// Pairs a program id with a definition hash string, and nothing here checks either value.
/// </summary>
public sealed record CanvasBusinessWorkBinding(Guid ProgramId, string DefinitionSha256);
