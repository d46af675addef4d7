/*
 * Checks and builds the saved runtime history of a business program. Read parses JSON, and
 * Serialize writes it; both pass every occurrence, run, run block and event receipt through
 * Validate, which checks bounds, the allowed status lists and the owning program's identity and
 * revision. NewOccurrence turns a program block into an occurrence with frozen, trimmed copies of
 * its event settings and a starting status chosen by block kind. Cloning a runtime is a full
 * Serialize-then-Read round trip, so the copy is validated twice.
 */
using System.Text.Json;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public static class TaskBusinessProgramRuntimePolicy
{
    public const string Key = "TaskBusinessProgramRuntimeV1";
    /// <summary>
    /// OccurrenceKey is the node metadata key that IsOccurrenceRoot tests for. The other keys are
    /// not read anywhere in this class.
    /// </summary>
    public const string OccurrenceKey = "TaskBusinessProgramOccurrenceV1";
    public const string OccurrenceProgramRootKey = "TaskBusinessProgramOccurrenceProgramRoot";
    public const string OccurrenceProgramIdKey = "TaskBusinessProgramOccurrenceProgramId";
    public const string OccurrenceIdKey = "TaskBusinessProgramOccurrenceId";
    public const string OccurrenceBlockIdKey = "TaskBusinessProgramOccurrenceBlockId";
    public const string OccurrenceSequenceKey = "TaskBusinessProgramOccurrenceSequence";
    /// <summary>
    /// Validate enforces these caps. MaxOccurrences also caps a run's MaxRequests. MaxRuns also
    /// caps child references, a block's occurrence list and a block's request reservation.
    /// </summary>
    public const int MaxOccurrences = 512;
    public const int MaxEvents = 1024;
    public const int MaxRuns = 128;
    /// <summary>
    /// This cap applies both to the raw JSON in Read and to the output of Serialize, counted in
    /// UTF-16 characters.
    /// </summary>
    public const int MaxSavedCharacters = 520_000;
    /// <summary>
    /// Contains does an exact, case-sensitive match. Occurrences have no "waiting-recovery" status;
    /// run blocks add "pending" and "skipped".
    /// </summary>
    public static readonly string[] OccurrenceStatuses = ["starting", "running", "waiting-event", "waiting-decision", "completed", "partial", "failed", "cancelled"];
    public static readonly string[] RunStatuses = ["running", "waiting-event", "waiting-decision", "waiting-recovery", "completed", "partial", "failed", "cancelled"];
    public static readonly string[] RunBlockStatuses = ["pending", "running", "waiting-event", "waiting-decision", "waiting-recovery", "completed", "partial", "failed", "skipped", "cancelled"];

    public static TaskBusinessProgramRuntime Create(TaskBusinessProgram program) =>
        new() { ProgramRootId = program.RootId, ProgramId = program.ProgramId, ProgramRevision = program.Revision, UpdatedAt = DateTimeOffset.UtcNow };

    /// <summary>
    /// Null or whitespace input means there is no history yet, so it returns null. The length check
    /// runs before parsing, so oversized input is never deserialized. A JSON "null" literal gives
    /// null and is rejected.
    /// </summary>
    public static TaskBusinessProgramRuntime? Read(string? json, TaskBusinessProgram program)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        if (json.Length > MaxSavedCharacters) throw new InvalidOperationException("The business program runtime history is too large.");
        TaskBusinessProgramRuntime? runtime = JsonSerializer.Deserialize<TaskBusinessProgramRuntime>(json, ProductionSpacePolicy.Json);
        if (runtime is null) throw new InvalidOperationException("The business program runtime history is unreadable.");
        Validate(runtime, program);
        return runtime;
    }

    /// <summary>
    /// Validation comes first, so invalid state is never written. The size can only be checked
    /// after the text has been produced.
    /// </summary>
    public static string Serialize(TaskBusinessProgramRuntime state, TaskBusinessProgram program)
    {
        Validate(state, program);
        string result = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
        if (result.Length > MaxSavedCharacters) throw new InvalidOperationException("The business program runtime history is too large to save.");
        return result;
    }

    public static void Validate(TaskBusinessProgramRuntime state, TaskBusinessProgram program)
    {
        // The history may come from an older program revision but not a newer one. With program
        // revision 5, a state at ProgramRevision 3 passes and one at 6 fails.
        if (state is null || state.Version != 1 || state.Revision < 1 || state.ProgramRootId != program.RootId ||
            state.ProgramId != program.ProgramId || state.ProgramRevision < 1 || state.ProgramRevision > program.Revision ||
            state.Occurrences is null || state.Occurrences.Count > MaxOccurrences ||
            state.Events is null || state.Events.Count > MaxEvents ||
            state.Runs is null || state.Runs.Count > MaxRuns)
            throw new InvalidOperationException("The business program runtime identity or bounds are invalid.");
        var occurrenceIds = new HashSet<Guid>();
        foreach (TaskBusinessProgramOccurrence item in state.Occurrences)
        {
            // HashSet.Add returns false on a repeat, so a duplicate occurrence id fails here. A
            // StartedAt left at default counts as never started.
            if (item is null || item.Id == Guid.Empty || !occurrenceIds.Add(item.Id) || item.BlockId == Guid.Empty ||
                item.Sequence < 1 || item.ProgramRevision < 1 || item.ProgramRevision > program.Revision ||
                !TaskBusinessProgramPolicy.BlockKinds.Contains(item.Kind) || !OccurrenceStatuses.Contains(item.Status) ||
                item.StartedAt == default || item.FinishedAt < item.StartedAt)
                throw new InvalidOperationException("The business program has an invalid execution occurrence.");
            Text(item.Trigger, 40, "Occurrence trigger");
            TextOptional(item.TriggerId, 200, "Occurrence trigger id");
            Text(item.Title, 160, "Occurrence title");
            Text(item.Instruction, 6000, "Occurrence instruction");
            TextOptional(item.Input, 6000, "Occurrence input");
            TextOptional(item.EventSource, 40, "Occurrence event source");
            TextOptional(item.EventCondition, 2000, "Occurrence event condition");
            TextOptional(item.EventCorrelation, 1000, "Occurrence event correlation");
            TextOptional(item.EventMissedPolicy, 40, "Occurrence event missed policy");
            if (item.Kind == "event-wait")
            {
                // A blank source is treated as "user-reported". Expiry must be 1 to 8,760 hours,
                // and for this kind the condition is required rather than optional.
                string source = string.IsNullOrWhiteSpace(item.EventSource) ? "user-reported" : item.EventSource;
                if (item.EventExpiresAfterHours is < 1 or > 8_760 ||
                    source is not ("user-reported" or "timer"))
                    throw new InvalidOperationException("An event-wait occurrence needs a supported source and bounded expiry.");
                Text(item.EventCondition, 2000, "Occurrence event condition");
                // A timer needs a due time with a year from 2000 to 2100 and a missed policy of
                // exactly "run-once".
                if (source == "timer" && (item.EventDueAtUtc is null ||
                    item.EventDueAtUtc.Value.Year is < 2000 or > 2100 ||
                    item.EventMissedPolicy != "run-once"))
                    throw new InvalidOperationException("A timer occurrence needs a frozen due time and run-once policy.");
            }
            else if (item.EventExpiresAfterHours != 0 || item.EventSource.Length != 0 || item.EventCondition.Length != 0 ||
                item.EventCorrelation.Length != 0 || item.EventDueAtUtc is not null || item.EventMissedPolicy.Length != 0)
                throw new InvalidOperationException("Only event-wait occurrences may contain frozen event settings.");
            TextOptional(item.Result, 12000, "Occurrence result");
            // A null digest is allowed. Otherwise it must be exactly 64 lowercase hex characters;
            // uppercase is rejected.
            if (item.ResultSha256 is not null && (item.ResultSha256.Length != 64 || item.ResultSha256.Any(c => !"0123456789abcdef".Contains(c))))
                throw new InvalidOperationException("The Program result digest is invalid.");
            if (item.Handoff is not null)
                TaskBusinessProgramHandoffPolicy.Validate(item.Handoff, item.ProgramRunId, item.BlockId, item.ParentOccurrenceId);
            TextOptional(item.Error, 2000, "Occurrence error");
            TextOptional(item.ChoiceId, 40, "Occurrence choice");
            // Only shape is checked here: the list is non-null, has at most 128 entries and holds
            // no empty Guid.
            if (item.ChildOccurrenceIds is null || item.ChildOccurrenceIds.Count > MaxRuns || item.ChildOccurrenceIds.Any(id => id == Guid.Empty))
                throw new InvalidOperationException("The business program occurrence has invalid child references.");
        }
        var runIds = new HashSet<Guid>();
        foreach (TaskBusinessProgramRun run in state.Runs)
        {
            // Run ids are unique across the runtime. The definition snapshot may hold up to
            // 360,000 characters, and a run may have up to 384 blocks.
            if (run is null || run.Id == Guid.Empty || !runIds.Add(run.Id) || run.ProgramRevision < 1 ||
                run.ProgramRevision > program.Revision || string.IsNullOrWhiteSpace(run.DefinitionJson) ||
                run.DefinitionJson.Length > 360_000 || !RunStatuses.Contains(run.Status) ||
                run.StartedAt == default || run.UpdatedAt < run.StartedAt || run.FinishedAt < run.StartedAt ||
                run.Blocks is null || run.Blocks.Count > 384)
                throw new InvalidOperationException("The business program has an invalid Program Run.");
            // The request budget must hold: for example, with MaxRequests 10, 7 used and 4
            // reserved make 11, which fails.
            if (run.MaxRequests is < 4 or > MaxOccurrences ||
                run.RequestsUsed < 0 ||
                run.RequestsReserved < 0 ||
                run.RequestsUsed + run.RequestsReserved > run.MaxRequests)
                throw new InvalidOperationException("The business program has an invalid Program Run.");
            // The snapshot is parsed under the current root id. It must match the program id and
            // the run's own revision, so each run keeps the definition it started with.
            TaskBusinessProgram snapshot = TaskBusinessProgramPolicy.Read(run.DefinitionJson, program.RootId);
            if (snapshot.ProgramId != program.ProgramId || snapshot.Revision != run.ProgramRevision)
                throw new InvalidOperationException("The Program Run definition snapshot does not match its saved revision.");
            TextOptional(run.Input, 6000, "Program Run input");
            TextOptional(run.WaitingReason, 1000, "Program Run wait reason");
            // Block ids need to be unique only within one run, so each run gets its own set.
            var runBlockIds = new HashSet<Guid>();
            foreach (TaskBusinessProgramRunBlockState block in run.Blocks)
            {
                if (block is null || block.BlockId == Guid.Empty || !runBlockIds.Add(block.BlockId) ||
                    !RunBlockStatuses.Contains(block.Status) || block.OccurrenceIds is null || block.OccurrenceIds.Count > MaxRuns ||
                    block.RequestReservation < 0 ||
                    block.RequestReservation > MaxRuns)
                    throw new InvalidOperationException("The Program Run has an invalid block state.");
                TextOptional(block.ChoiceId, 40, "Program Run choice");
                TextOptional(block.Result, 12000, "Program Run result");
                TextOptional(block.Error, 2000, "Program Run error");
            }
        }
        CanvasBusinessOperationsPolicy.ValidateCycles(state);
        // An empty ProgramRunId means the occurrence belongs to no run. Any other value must name
        // a run validated above.
        if (state.Occurrences.Where(item => item.ProgramRunId != Guid.Empty).Any(item => !runIds.Contains(item.ProgramRunId)))
            throw new InvalidOperationException("A business occurrence references a missing Program Run.");
        // Occurrence ids were already proven unique, so ToDictionary cannot hit a duplicate key.
        Dictionary<Guid, TaskBusinessProgramOccurrence> byId = state.Occurrences.ToDictionary(item => item.Id);
        var eventIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (TaskBusinessProgramEventReceipt item in state.Events)
        {
            // A receipt must point to a completed event-wait occurrence on the same block. Its
            // observation must equal that occurrence's Result exactly. Correlation is compared
            // case-insensitively, and only when the occurrence has one.
            if (item is null || string.IsNullOrWhiteSpace(item.EventId) || !eventIds.Add(item.EventId) ||
                item.BlockId == Guid.Empty || item.OccurrenceId == Guid.Empty ||
                !byId.TryGetValue(item.OccurrenceId, out TaskBusinessProgramOccurrence? occurrence) ||
                occurrence.Kind != "event-wait" || occurrence.BlockId != item.BlockId ||
                occurrence.Status != "completed" || item.ObservedAt == default ||
                !string.Equals(occurrence.Result, item.Observation, StringComparison.Ordinal) ||
                (!string.IsNullOrWhiteSpace(occurrence.EventCorrelation) &&
                    !string.Equals(occurrence.EventCorrelation, item.Correlation, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("The business program has an invalid, mismatched, or duplicate event receipt.");
            // Lengths are checked after matching, so a mismatched receipt reports the match error
            // first.
            Text(item.EventId, 160, "Event id");
            TextOptional(item.Correlation, 1000, "Event correlation");
            Text(item.Observation, 6000, "Event observation");
        }
    }

    public static bool IsOccurrenceRoot(NodeModel? node) => node?.Metadata?.ContainsKey(OccurrenceKey) == true;
    /// <summary>
    /// The next number is the highest sequence already used by the block plus one. With sequences
    /// 1, 2 and 5 it gives 6; with none it gives 1.
    /// </summary>
    public static int NextSequence(TaskBusinessProgramRuntime runtime, Guid blockId) =>
        runtime.Occurrences.Where(item => item.BlockId == blockId).Select(item => item.Sequence).DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// Text is trimmed so it passes Validate's trimmed length checks, and a blank trigger becomes
    /// "manual". Event-wait starts as "waiting-event", decision and human-review as
    /// "waiting-decision", and any other kind as "starting". Sequence is fixed at 1 here;
    /// NextSequence computes later values.
    /// </summary>
    public static TaskBusinessProgramOccurrence NewOccurrence(TaskBusinessProgram program, TaskBusinessProgramBlock block,
        string trigger, string triggerId = "", string input = "", Guid parentOccurrenceId = default, Guid programRunId = default) => new()
        {
            Id = Guid.NewGuid(), BlockId = block.Id, ParentOccurrenceId = parentOccurrenceId, ProgramRunId = programRunId, Sequence = 1,
            ProgramRevision = program.Revision, Kind = block.Kind, Trigger = string.IsNullOrWhiteSpace(trigger) ? "manual" : trigger.Trim(),
            TriggerId = (triggerId ?? "").Trim(), Title = block.Title.Trim(), Instruction = block.Instruction.Trim(), Input = (input ?? "").Trim(),
            EventSource = block.Event?.Source.Trim() ?? "", EventCondition = block.Event?.Condition.Trim() ?? "",
            EventCorrelation = block.Event?.Correlation.Trim() ?? "",
            EventExpiresAfterHours = block.Event?.ExpiresAfterHours ?? 0,
            EventDueAtUtc = block.Event?.DueAtUtc?.ToUniversalTime(),
            EventMissedPolicy = block.Event?.MissedPolicy.Trim() ?? "",
            Status = block.Kind == "event-wait" ? "waiting-event" : block.Kind is "decision" or "human-review" ? "waiting-decision" : "starting",
            StartedAt = DateTimeOffset.UtcNow
        };

    /// <summary>
    /// A JSON round trip gives a deep copy without running Validate.
    /// </summary>
    public static TaskBusinessProgramOccurrence Clone(TaskBusinessProgramOccurrence source) =>
        JsonSerializer.Deserialize<TaskBusinessProgramOccurrence>(JsonSerializer.Serialize(source, ProductionSpacePolicy.Json), ProductionSpacePolicy.Json)
        ?? throw new InvalidOperationException("The business program occurrence could not be copied.");
    /// <summary>
    /// Serialize validates and always emits non-empty JSON, so Read cannot return null here. An
    /// invalid source throws instead of being copied.
    /// </summary>
    public static TaskBusinessProgramRuntime Clone(TaskBusinessProgramRuntime source, TaskBusinessProgram program) => Read(Serialize(source, program), program)!;

    /// <summary>
    /// Trimmed text that fits is returned unchanged. Otherwise the text keeps maximum − 1
    /// characters plus an ellipsis: "abcdef" with maximum 4 becomes "abc…". The TrimEnd can make
    /// the result shorter still.
    /// </summary>
    public static string Clip(string? value, int maximum)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximum);
        string trimmed = (value ?? "").Trim();
        if (trimmed.Length <= maximum) return trimmed;
        if (maximum == 0) return "";
        int length = maximum - 1;
        // The cut is moved back one character so it never splits a surrogate pair. With maximum 4,
        // a high surrogate at index 2 and a low one at 3 give length 2.
        if (length > 0 && char.IsHighSurrogate(trimmed[length - 1]) && char.IsLowSurrogate(trimmed[length])) length--;
        return trimmed[..length].TrimEnd() + "…";
    }

    /// <summary>
    /// Required text must still hold 1 to maximum UTF-16 characters after trimming, so
    /// whitespace-only fails.
    /// </summary>
    private static void Text(string? value, int maximum, string label)
    {
        string normalized = (value ?? "").Trim();
        if (normalized.Length is < 1 || normalized.Length > maximum)
            throw new InvalidOperationException($"{label} must contain 1–{maximum:N0} characters.");
    }

    /// <summary>
    /// Null and blank pass; only the trimmed length is limited.
    /// </summary>
    private static void TextOptional(string? value, int maximum, string label)
    {
        if ((value ?? "").Trim().Length > maximum)
            throw new InvalidOperationException($"{label} must contain at most {maximum:N0} characters.");
    }
}
