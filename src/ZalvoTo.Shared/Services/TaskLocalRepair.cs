/*
 * Validates and bounds an automatic local repair loop for a Task. ModelResult turns a local
 * model's verification response into checks tied to logged commands. ReadObservation and Read
 * parse the persisted observation and repair journal under strict shape and size limits.
 * SourceHash and FailureKey fingerprint the non-test implementation files and the failed-check
 * evidence, and StopReason compares them with the last journaled round to decide whether another
 * round may start. Read throws IOException on any malformed journal, while ReadObservation returns
 * null instead.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Markdig.Renderers.Html;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

internal static partial class TaskLocalRepair
{
    public const string Key = "TaskLocalRepairV1";
    public const string StepKey = "TaskLocalRepairStepV1";
    public const string ObservationKey = "TaskLocalValidationV1";
    public const string NoticeKey = "TaskLocalRepairNoticeV1";
    public const string File = "local-repair.json";
    /// <summary>
    /// Caps both the authorized maximum accepted by StopReason and the number of rounds Read
    /// accepts in a journal.
    /// </summary>
    public const int MaxRounds = 2;
    public static string Json<T>(T value) => JsonSerializer.Serialize(value, ProductionSpacePolicy.Json);
    /// <summary>
    /// Matches test or spec folders, test_ or spec_ prefixes, .test. or .spec. or _test or _spec
    /// infixes, and Tests.cs or Spec.java suffixes, ignoring case; for example "src/foo.spec.ts"
    /// and "FooTests.cs" both match. The 50 ms timeout makes a pathological path throw instead of
    /// hanging.
    /// </summary>
    public static bool IsTest(string path) => Regex.IsMatch(path, @"(^|/)(tests?|specs?)/|(^|/)(test_|spec_)|\.(test|spec)\.|_(test|spec)\.|(Tests|Spec)\.(cs|java)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(50));
    /// <summary>
    /// Leaves out test, .md and .txt files and sorts by path, so input order does not matter and
    /// editing only tests or docs keeps the hash unchanged.
    /// </summary>
    public static string SourceHash(IEnumerable<TaskProducedFile> files) => CanvasImageBatchPolicy.Hash(string.Join("\n", files.Where(f => !IsTest(f.Path) && !f.Path.EndsWith(".md", StringComparison.OrdinalIgnoreCase) && !f.Path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f.Path, StringComparer.Ordinal).Select(f => f.Path + ":" + f.Sha256)));
    public static LocalRepairObservation? ReadObservation(string json, string output)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > 90_000) return null;
        try
        {
            var o = JsonSerializer.Deserialize<LocalRepairObservation>(json, ProductionSpacePolicy.Json);
            // Accepts the observation only if it was recorded for this exact output and holds 1 to
            // 32 checks with every required field present.
            return o?.OutputHash == CanvasImageBatchPolicy.Hash(output) && o?.Checks is { Length: > 0 and <= 32 } && o.Checks.All(c => c is not null && c.Criterion is not null && c.Evidence is not null && c.Command is not null && c.CommandId is not null && c.CommandId.Length <= 200) ? o : null;
        }
        catch (JsonException) { return null; }
    }
    /// <summary>
    /// Uses only failed checks and collapses whitespace in their evidence, so reformatting alone
    /// does not change the key; sorting the lines makes check order irrelevant.
    /// </summary>
    public static string FailureKey(LocalRepairObservation o) => CanvasImageBatchPolicy.Hash(string.Join("\n", o.Checks.Where(c => !c.Passed).Select(c => (string[])[c.Criterion!, c.Command, c.ExitCode?.ToString() ?? "", Regex.Replace(c.Evidence!, @"\s+", " ", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50))]).Select(part => string.Join("|", part)).OrderBy(s => s, StringComparer.Ordinal)));
    /// <summary>
    /// Requires at least one failure, and every failed check must have actually run with an exit
    /// code.
    /// </summary>
    public static bool HasObservedFailure(LocalRepairObservation? o) => o is not null && o.Checks.Any(c => !c.Passed) && o.Checks.Where(c => !c.Passed).All(c => c.Observed && c.ExitCode.HasValue);
    public static string? StopReason(LocalRepairState? state, int maximum, string sourceHash, string failureKey)
    {
        if (maximum is < 1 or > MaxRounds) return "Automatic local repair was not authorized for this Task.";
        if ((state?.Rounds.Length ?? 0) >= maximum) return "The authorized local repair limit was reached. Completed files and failed checks are preserved.";
        var last = state?.Rounds.LastOrDefault();
        // Because of the ||, an unchanged source hash or an unchanged failure key is enough to
        // stop. For example, new code that yields the same failure key still returns a reason. A
        // null result lets the round proceed.
        return last is not null && (last.SourceHash == sourceHash || last.FailureKey == failureKey) ? "The last repair did not show both a changed implementation and changed failure evidence. No repeated code request was sent." : null;
    }
    public static LocalRepairState? Read(string? json, Guid root)
    {
        // A null journal means no repair has been recorded yet, which is distinct from a corrupt
        // or oversized one.
        if (json is null) return null;
        if (json.Length > 220_000) throw new IOException("The local repair journal is too large.");
        var state = JsonSerializer.Deserialize<LocalRepairState>(json, ProductionSpacePolicy.Json);
        if (state is null || state.Version != 1 || state.RootId != root || state.PacketHash?.Length != 64 || state.Rounds is not { Length: > 0 and <= MaxRounds }) throw new IOException("Invalid local repair journal.");
        var ids = new HashSet<Guid>();
        foreach (var r in state.Rounds)
        {
            // Each round needs a unique id and five distinct, non-empty linked ids, a stage of
            // requested or applied, bounded instruction and feedback whose hash matches, 1 to 32
            // bounded commands, and output parents that include the failed id.
            if (r is null || r.Id == Guid.Empty || !ids.Add(r.Id) || r.FailedId == Guid.Empty || r.SourceId == Guid.Empty || r.OutputId == Guid.Empty || r.ReviseId == Guid.Empty || r.RecheckId == Guid.Empty || new[] { r.FailedId, r.SourceId, r.OutputId, r.ReviseId, r.RecheckId }.Distinct().Count() != 5 || r.Stage is not ("requested" or "applied") || r.Instruction?.Length is not (> 0 and <= 6000) || r.Feedback?.Length is not (> 0 and <= 12_000) || r.FeedbackHash != CanvasImageBatchPolicy.Hash(r.Feedback) || r.FailureKey?.Length != 64 || r.SourceHash?.Length != 64 || r.Sources is not { Length: > 0 and <= 64 } || r.Backups is null || r.Backups.Length != r.Sources.Length || r.RequiredCommands is not { Length: > 0 and <= 32 } || r.RequiredCommands.Any(c => string.IsNullOrWhiteSpace(c) || c.Length > 4000) || r.RequiredCommands.Sum(c => c.Length) > 12_000 || r.OutputParents is null || !r.OutputParents.Contains(r.FailedId)) throw new IOException("The local repair attempt is invalid or incomplete.");
            // The return values are discarded.
            TaskProducedFiles.Read(Json(r.Sources), root);
            TaskProducedFiles.Read(Json(r.Backups), root);
            // Limits the sources to 3,000,000 bytes in total, recomputes their hash and requires
            // at least one test file among them.
            if (r.Sources.Sum(f => f.Bytes) > 3_000_000 || r.SourceHash != SourceHash(r.Sources) || !r.Sources.Any(f => IsTest(f.Path))) throw new IOException("Local repair needs a bounded source set and existing test files.");
            for (var i = 0; i < r.Sources.Length; i++)
            {
                var source = r.Sources[i]; var backup = r.Backups[i];
                var root2 = TaskProducedFiles.RootFolder(root) + "/prototype/";
                // Backups pair with sources by index. If RootFolder gives R, a source
                // "R/prototype/src/a.cs" in round N needs the backup
                // "R/repair-history/N/src/a.cs", where N is the id without dashes, with the same
                // hash and size.
                if (!source.Path.StartsWith(root2, StringComparison.Ordinal) || backup.Path != TaskProducedFiles.RootFolder(root) + "/repair-history/" + r.Id.ToString("N") + "/" + source.Path[root2.Length..] || backup.Sha256 != source.Sha256 || backup.Bytes != source.Bytes) throw new IOException("The repair backup does not match its source.");
            }
        }
        return state;
    }
    public static IReadOnlyList<LocalRepairCheck> ModelResult(string? json, IReadOnlyList<string> required, IReadOnlyList<BridgeCodexCommandLog>? commands, string? workspace)
    {
        if (json is null or { Length: > 90_000 }) throw new IOException("The local model's verification response was missing or too large.");
        using var doc = JsonDocument.Parse(json);
        // The model must report reviewPassed as true and return exactly one check per required
        // command.
        if (!doc.RootElement.TryGetProperty("reviewPassed", out var pass) || pass.ValueKind != JsonValueKind.True || !doc.RootElement.TryGetProperty("checks", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() != required.Count) throw new IOException("The local model did not return one result for each verification command.");
        var result = new List<LocalRepairCheck>();
        foreach (var item in items.EnumerateArray())
        {
            var criterion = item.GetProperty("criterion").GetString()?.Trim() ?? "";
            var evidence = item.GetProperty("evidence").GetString()?.Trim() ?? "";
            var raw = item.GetProperty("command").GetString()?.Trim() ?? "";
            // Resolves the command the model claims it ran against the logged commands.
            var actual = CanvasTaskCommandEvidence.Resolve(commands, null, raw);
            var observed = raw.Length > 0 && actual?.Status is "completed" or "failed" && actual.ExitCode.HasValue;
            // The model's own passed flag is combined with a logged completion that has exit code
            // 0, so it cannot claim a pass for a command that never ran. The non-short-circuit &
            // still reads the flag, which throws if that value is not a boolean.
            var passed = item.GetProperty("passed").GetBoolean() & observed && actual!.ExitCode == 0 && actual.Status == "completed";
            // When no logged command matches, the raw command text is kept and the id is empty.
            result.Add(new(criterion, passed, evidence, actual?.Command ?? raw, actual?.ExitCode, observed, actual?.Id ?? ""));
        }
        if (result.Any(c => c.Criterion!.Length is < 1 or > 1000 || c.Evidence!.Length is < 1 or > 4000 || c.Command.Length > 4000)) throw new IOException("The local model returned an empty or oversized verification result.");
        // The result must show at least one failure, and a single failed check without an exit
        // code rejects the whole response.
        if (!result.Any(c => !c.Passed && c.ExitCode.HasValue) || !result.Where(c => !c.Passed).All(c => c.ExitCode.HasValue)) throw new IOException("The checks did not evidence an observed verification failure.");
        return result;
    }
}
