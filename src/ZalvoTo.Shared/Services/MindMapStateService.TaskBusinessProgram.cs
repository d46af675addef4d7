/*
 * Manages the runtime side of a business program whose definition and runtime live as metadata on
 * a root node. It saves the runtime back onto that node and writes the objective text for one work
 * occurrence. It also builds the sealed upstream-evidence handoff for that occurrence, turns
 * definition and runtime into a ProductionSnapshot for display, and saves the program's canvas
 * layout. The handoff walks the frozen definition's edges backwards through completed occurrences
 * of one run, checking each hashed result against its live Task panel. The snapshot shows the
 * active run if there is one and otherwise the most recently started run.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public sealed partial class MindMapStateService
{
    /// <summary>
    /// Stamps the runtime with the program's current revision, serializes it and writes it onto a
    /// fresh clone of the root node. The node is swapped back in without an undo entry. The passed
    /// runtime object is changed in place, and the method throws if the root node has been removed.
    /// </summary>
    private async Task SaveTaskBusinessProgramRuntimeAsync(
        TaskBusinessProgram program,
        TaskBusinessProgramRuntime runtime,
        CancellationToken ct)
    {
        // Cancellation is honoured only here, before any state changes, so a started save is never
        // left half-applied.
        ct.ThrowIfCancellationRequested();
        NodeModel root = GetNodeClone(program.RootId) ?? throw new InvalidOperationException("The business program Task no longer exists.");
        runtime.ProgramRevision = program.Revision;
        string serialized = TaskBusinessProgramRuntimePolicy.Serialize(runtime, program);
        // A clone may arrive without metadata, so a case-insensitive dictionary is created before
        // the runtime key is written.
        root.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        root.Metadata["TaskBusinessProgramRuntimeV1"] = serialized;
        root.UpdatedAt = DateTime.UtcNow;
        ReplaceNodeSnapshotWithoutUndo(root, true, true, true);
        await Task.Yield();
    }

    /// <summary>
    /// Marks the runtime as changed in memory only by raising its revision, linking it to the
    /// program revision and refreshing UpdatedAt; callers still have to save it.
    /// </summary>
    private static void TouchTaskBusinessProgramRuntime(
        TaskBusinessProgramRuntime runtime,
        TaskBusinessProgram program)
    {
        runtime.Revision++;
        runtime.ProgramRevision = program.Revision;
        runtime.UpdatedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Builds the full prompt for one occurrence from the program goal, block title, instruction
    /// and sequence number. Input that is blank or whitespace becomes a fixed placeholder line, and
    /// the handoff description is added before the closing rules.
    /// </summary>
    private static string BuildTaskBusinessProgramWorkObjective(
        TaskBusinessProgram program,
        TaskBusinessProgramOccurrence occurrence) =>
        $"""
        BUSINESS PROGRAM GOAL:
        {program.Goal}

        REVIEWED WORK BLOCK:
        {occurrence.Title}

        INSTRUCTION:
        {occurrence.Instruction}

        OCCURRENCE:
        #{occurrence.Sequence}

        OCCURRENCE INPUT:
        {(string.IsNullOrWhiteSpace(occurrence.Input) ? "No additional occurrence input." : occurrence.Input)}

        {TaskBusinessProgramHandoffPolicy.Describe(occurrence.Handoff)}

        Complete this as one bounded business occurrence. Do not modify the business-program definition.
        Preserve actual evidence, failures, waits, and external-action uncertainty. Do not claim revenue,
        customer response, publishing, payment, or other external effects without the existing verified Task evidence.
        """;

    /// <summary>
    /// Collects the completed results of every upstream block of the target within one run, plus
    /// the previous repeat iteration if there is one. It checks them, records them as evidence in a
    /// fixed order and seals the handoff. It returns null when there is neither upstream evidence
    /// nor a repeat input rule to pass on.
    /// </summary>
    private TaskBusinessProgramHandoff BuildProgramWorkHandoff(
        TaskBusinessProgram frozen,
        TaskBusinessProgramRuntime runtime,
        Guid runId,
        TaskBusinessProgramBlock target,
        Guid parentOccurrenceId)
    {
        // Single throws if the run id is missing or occurs more than once in the runtime.
        TaskBusinessProgramRun run = runtime.Runs.Single(item => item.Id == runId);
        var definitions = frozen.Blocks.ToDictionary(item => item.Id);
        var states = run.Blocks.ToDictionary(item => item.BlockId);
        var sources = new Dictionary<Guid, TaskBusinessProgramOccurrence>();
        var visited = new HashSet<Guid>();
        // Guid.Empty means the occurrence has no parent; any other id must match exactly one
        // recorded occurrence.
        TaskBusinessProgramOccurrence? parent = parentOccurrenceId == Guid.Empty
            ? null
            : runtime.Occurrences.Single(item => item.Id == parentOccurrenceId);

        // Walks incoming edges recursively, so the handoff holds all transitive ancestors, not
        // just direct ones. The visited set stops shared ancestors from being walked twice: in
        // A→B, A→C, B→D, C→D, starting at D visits B, A and C, and A is skipped the second time.
        void CollectIncoming(Guid blockId)
        {
            if (!visited.Add(blockId)) return;
            foreach (TaskBusinessProgramEdge edge in frozen.Edges.Where(item => item.ToId == blockId))
            {
                // Every upstream block must have a state in this run with status "completed";
                // otherwise the whole handoff fails. The message shows the block title when a
                // state exists and the raw edge GUID when it does not.
                if (!states.TryGetValue(edge.FromId, out TaskBusinessProgramRunBlockState? source)
                    || source.Status != "completed")
                {
                    throw new InvalidOperationException(
                        $"A directed business Task cannot start before every upstream result is available: {(source is null ? null : definitions.GetValueOrDefault(source.BlockId)?.Title) ?? edge.FromId.ToString("D")}.");
                }
                // Only occurrences from this run and the runtime's current program revision count.
                // Among those, the one with the highest Sequence is the upstream result.
                TaskBusinessProgramOccurrence occurrence = runtime.Occurrences
                    .Where(item => item.ProgramRunId == runId && item.BlockId == source.BlockId
                        && item.ProgramRevision == runtime.ProgramRevision && item.Status == "completed")
                    .OrderByDescending(item => item.Sequence)
                    .FirstOrDefault()
                    ?? throw new InvalidOperationException($"A completed result is missing for upstream Task: {definitions.GetValueOrDefault(source.BlockId)?.Title}.");
                // TryAdd keeps one entry per occurrence even when several paths reach the same
                // upstream block.
                sources.TryAdd(occurrence.Id, occurrence);
                CollectIncoming(source.BlockId);
            }
        }

        CollectIncoming(target.Id);

        string repeatRule = "";
        // When the parent occurrence belongs to a repeat block, that block's NextInput rule is
        // passed on. Its latest completed occurrence is also added, so the next iteration sees the
        // previous one.
        if (parent is not null && definitions.TryGetValue(parent.BlockId, out TaskBusinessProgramBlock? parentBlock)
            && parentBlock.Kind == "repeat")
        {
            repeatRule = parentBlock.Repeat?.NextInput ?? "";
            if (runtime.Occurrences
                .Where(item => item.ProgramRunId == runId && item.BlockId == parent.BlockId
                    && item.ProgramRevision == runtime.ProgramRevision && item.Status == "completed")
                .OrderByDescending(item => item.Sequence)
                .FirstOrDefault() is { } priorRepeat)
            {
                sources.TryAdd(priorRepeat.Id, priorRepeat);
            }
        }

        if (sources.Count == 0 && repeatRule.Length == 0) return null;
        // Exceeding 64 sources is an error rather than a silent cut, so evidence is never partly
        // dropped.
        if (sources.Count > 64)
            throw new InvalidOperationException("Too many upstream Program results. Split the work; no results were silently discarded.");

        var handoff = new TaskBusinessProgramHandoff
        {
            ProgramRunId = runId,
            TargetBlockId = target.Id,
            ParentOccurrenceId = parentOccurrenceId,
            RepeatInputRule = repeatRule
        };
        // Sources are ordered by start time and then sequence, so the same set always gives the
        // same evidence order before sealing.
        foreach (TaskBusinessProgramOccurrence item in sources.Values.OrderBy(item => item.StartedAt).ThenBy(item => item.Sequence))
        {
            string text = item.Result;
            // A work occurrence with no result hash is marked synthesized; its stored Result text
            // is used as it is, with no further check.
            bool synthesized = item.Kind == "work" && item.ResultSha256 is null;
            IReadOnlyList<TaskProducedFile> files = Array.Empty<TaskProducedFile>();
            // Hashed work results are read again from the live Task panel. The Task must still
            // carry this program root and the original receipt's occurrence id. Its current result
            // must be "completed" and hash to the stored ResultSha256, otherwise the handoff
            // stops.
            if (item.Kind == "work" && item.ResultSha256 is not null)
            {
                TaskBusinessProgramOccurrence original = CanvasBusinessOperationsPolicy.OriginalReceipt(runtime, item);
                NodeModel? taskProjection = GetNodeClone(item.TaskRootId);
                bool identityMatches = taskProjection is not null
                    && taskProjection.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceProgramRoot") == frozen.RootId.ToString("D")
                    && taskProjection.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceId") == original.Id.ToString("D");
                if (!identityMatches)
                    throw new InvalidOperationException("An upstream Program result lost its original Task identity.");
                CanvasTaskPanelSnapshot? received = GetCanvasTaskPanelSnapshot(item.TaskRootId);
                if (received?.Status != "completed" || CanvasImageBatchPolicy.Hash(received.Result ?? "") != item.ResultSha256)
                    throw new InvalidOperationException("An upstream Program result was changed or is unavailable. Review the original result before continuing.");
                text = received.Result ?? "";
                files = GetTaskProducedFiles(item.TaskRootId).ToArray();
            }
            // SingleOrDefault throws if one occurrence has more than one event receipt; with none,
            // the event id and correlation become empty strings.
            TaskBusinessProgramEventReceipt? receipt = runtime.Events.SingleOrDefault(receipt => receipt.OccurrenceId == item.Id);
            // The hash is computed again over the text actually handed on, which for verified work
            // results is the live panel text.
            handoff.Sources.Add(new TaskBusinessProgramEvidence(
                item.BlockId,
                item.Id,
                item.TaskRootId,
                item.ProgramRevision,
                item.Sequence,
                item.Title,
                item.Kind,
                text,
                CanvasImageBatchPolicy.Hash(text),
                synthesized,
                receipt?.EventId ?? "",
                receipt?.Correlation ?? "",
                files));
        }
        TaskBusinessProgramHandoffPolicy.Seal(handoff);
        return handoff;
    }

    /// <summary>
    /// Merges the program definition with its runtime into one production view, or returns null if
    /// the program or its root node is gone. For each block the state of the displayed run wins;
    /// otherwise the block falls back to its most recently started occurrence.
    /// </summary>
    public ProductionSnapshot GetTaskBusinessProgramProductionSnapshot(
        Guid programRootId,
        ProductionSnapshot taskSnapshot = null)
    {
        TaskBusinessProgram program = GetTaskBusinessProgram(programRootId);
        NodeModel root = GetNodeClone(programRootId);
        if (program is null || root is null) return null;
        TaskBusinessProgramRuntime runtime = GetTaskBusinessProgramRuntime(programRootId);
        List<TaskBusinessProgramOccurrence> occurrences = runtime?.Occurrences ?? [];
        Dictionary<Guid, TaskBusinessProgramOccurrence> latestOccurrence = occurrences
            .GroupBy(item => item.BlockId)
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(item => item.StartedAt).First());
        TaskBusinessProgramRun latestRun = runtime?.Runs
            .OrderByDescending(run => run.StartedAt)
            .FirstOrDefault();
        // A run counts as active only while running or waiting; the newest such run is preferred
        // over a newer finished one.
        TaskBusinessProgramRun activeRun = runtime?.Runs
            .OrderByDescending(run => run.StartedAt)
            .FirstOrDefault(run => run.Status is "running" or "waiting-event" or "waiting-decision" or "waiting-recovery");
        TaskBusinessProgramRun displayedRun = activeRun ?? latestRun;
        Dictionary<Guid, TaskBusinessProgramRunBlockState> displayedState = displayedRun?.Blocks
            .ToDictionary(item => item.BlockId) ?? [];

        // The program is busy if the root Task is busy, or any occurrence is starting or running,
        // or any occurrence with a Task is busy. The && binds tighter than ||, so the Task check
        // only applies when TaskRootId is set.
        bool busy = IsCanvasTaskBusy(programRootId)
            || occurrences.Any(item => item.Status is "starting" or "running" || item.TaskRootId != Guid.Empty && IsCanvasTaskBusy(item.TaskRootId));
        var objects = new List<ProductionObject>(program.Blocks.Count);
        foreach (TaskBusinessProgramBlock block in program.Blocks)
        {
            latestOccurrence.TryGetValue(block.Id, out TaskBusinessProgramOccurrence occurrence);
            var sources = program.Edges.Where(edge => edge.ToId == block.Id)
                .Select(edge => edge.FromId.ToString("D"))
                .ToList();
            // The parent id goes first so that, after Distinct keeps first occurrences, it leads
            // the source list even when an edge also names it.
            if (block.ParentId != Guid.Empty) sources.Insert(0, block.ParentId.ToString("D"));
            displayedState.TryGetValue(block.Id, out TaskBusinessProgramRunBlockState state);
            string status = state is null
                ? ProgramBlockStatus(occurrence)
                : ProgramRunBlockStatus(state.Status);
            string instruction = ProgramBlockInstruction(block);
            // For example, a block with no run state and occurrence #3 in "failed" reads
            // "Occurrence #3 · failed". A block in a finished run reads "Last Program Run ·
            // completed".
            string objectiveSummary = state is null
                ? occurrence is null
                    ? "Definition ready · no occurrence yet"
                    : $"Occurrence #{occurrence.Sequence} · {occurrence.Status}"
                : $"{(activeRun is not null ? "Program Run" : "Last Program Run")} · {state.Status}";
            // Run-state result and error take precedence over the occurrence's. Results and
            // instructions are clipped to 16000 characters, errors to 2000.
            objects.Add(new ProductionObject(
                block.Id.ToString("D"),
                block.Title,
                block.Kind,
                status,
                ProductionSpacePolicy.Clip(instruction, 16000),
                ProductionSpacePolicy.Clip(state?.Result ?? occurrence?.Result, 16000),
                ProductionSpacePolicy.Clip(state?.Error ?? occurrence?.Error, 2000),
                sources.Distinct(StringComparer.Ordinal).ToArray(),
                ProgramBlockComponents(block.Kind),
                "Business program",
                objectiveSummary,
                "",
                block.ParentId == Guid.Empty ? "" : block.ParentId.ToString("D")));
        }

        // A caller that already has the Task production snapshot can pass it in to avoid building
        // it twice.
        taskSnapshot ??= GetProductionSpaceSnapshot(programRootId);
        IReadOnlyList<ProductionTaskChoice> tasks = taskSnapshot?.Tasks ?? [];
        // Checked in order: busy, then the active run's waits, then the displayed run's final
        // status, then any occurrence-level wait or failure, else "queued". A failed run is shown
        // as "partial", and both decision and recovery waits show as "waiting-user".
        string programStatus = busy ? "running"
            : activeRun?.Status == "waiting-event" ? "waiting-external"
            : activeRun?.Status == "waiting-decision" || activeRun?.Status == "waiting-recovery" ? "waiting-user"
            : activeRun?.Status == "running" ? "running"
            : displayedRun?.Status == "completed" ? "completed"
            : displayedRun?.Status is "failed" or "partial" ? "partial"
            : displayedRun?.Status == "cancelled" ? "cancelled"
            : occurrences.Any(item => item.Status == "waiting-event") ? "waiting-external"
            : occurrences.Any(item => item.Status == "waiting-decision") ? "waiting-user"
            : occurrences.Any(item => item.Status is "failed" or "partial") ? "partial"
            : "queued";
        string title = taskSnapshot?.Title ?? (string.IsNullOrWhiteSpace(root.Prompt) ? "Business program" : root.Prompt);
        // Run ids are shortened to the first 8 hex digits of their hyphen-free form.
        string work = displayedRun is null
            ? runtime is null
                ? "Program definition only. Run the Program or a single occurrence explicitly."
                : $"{runtime.Occurrences.Count} immutable occurrence(s), {runtime.Runs.Count} Program Run(s) recorded. Definition revision {program.Revision}."
            : activeRun is null
                ? $"Last Program Run {displayedRun.Id.ToString("N")[..8]} · {displayedRun.Status}. {runtime.Occurrences.Count} immutable occurrence(s) recorded."
                : $"Program Run {displayedRun.Id.ToString("N")[..8]}" + $" · {displayedRun.Status}" + (string.IsNullOrWhiteSpace(displayedRun.WaitingReason) ? "" : " · " + displayedRun.WaitingReason);
        return new ProductionSnapshot(
            programRootId,
            taskSnapshot?.BoardId ?? CurrentBoardId,
            title,
            program.Goal,
            programStatus,
            busy,
            false,
            objects,
            taskSnapshot?.Artifacts ?? Array.Empty<ProductionArtifact>(),
            tasks,
            root.Metadata.GetValueOrDefault("TaskBusinessProgramLayoutV1") ?? "",
            taskSnapshot?.OutputFolder ?? "",
            work,
            "program");
    }

    /// <summary>
    /// Stores a layout for the program's canvas only when the request targets the current board and
    /// the program still exists. The layout is normalized against the ids of the current snapshot
    /// objects. When waitForBoardSave is set, it waits for the board to be persisted, even when
    /// nothing changed.
    /// </summary>
    public async Task SaveTaskBusinessProgramLayoutAsync(
        Guid programRootId,
        Guid? boardId,
        string json,
        bool waitForBoardSave = false)
    {
        if (boardId != CurrentBoardId || GetTaskBusinessProgram(programRootId) is null) return;
        // The board owner is captured before any work, so the later mutation and persistence apply
        // to the board that was current on entry.
        BoardMutationOwner boardOwner = CaptureBoardMutationOwner();
        ProductionSnapshot snapshot = GetTaskBusinessProgramProductionSnapshot(programRootId);
        if (snapshot is null) return;
        // The horizontal limit grows with the object count, at 1200 per object with a floor of
        // 50000; for example, 60 objects allow 72000.
        double maxLogicalX = Math.Max(50000, snapshot.Objects.Count * 1200.0);
        string? normalized = ProductionSpacePolicy.NormalizeLayout(
            json,
            snapshot.Objects.Select(item => item.Id).ToHashSet(),
            maxLogicalX,
            384);
        NodeModel root = GetNodeClone(programRootId);
        if (root is null) return;
        string current = root.Metadata.GetValueOrDefault("TaskBusinessProgramLayoutV1") ?? "";
        // An unchanged layout skips the node mutation entirely.
        if (current == normalized)
        {
            if (waitForBoardSave)
                await PersistProductionBoardOnSettleAsync(programRootId, boardOwner);
            return;
        }
        TryExecuteBoardOwnerMutation(boardOwner, () =>
        {
            // The node is cloned again inside the owner mutation so that the write works on state
            // as it is at that moment.
            NodeModel mutableRoot = GetNodeClone(programRootId);
            if (mutableRoot is null) return;
            mutableRoot.Metadata["TaskBusinessProgramLayoutV1"] = normalized;
            ReplaceNodeSnapshotWithoutUndo(mutableRoot, true, false);
        });
        if (waitForBoardSave)
            await PersistProductionBoardOnSettleAsync(programRootId, boardOwner);
    }

    /// <summary>
    /// Turns run-block statuses into the display set. Decision and recovery waits both become
    /// "waiting-user", "skipped" is shown as "cancelled", and any unknown value becomes "queued".
    /// </summary>
    private static string ProgramRunBlockStatus(string status) => status switch
    {
        "pending" => "queued",
        "running" => "running",
        "waiting-event" => "waiting-external",
        "waiting-decision" => "waiting-user",
        "waiting-recovery" => "waiting-user",
        "completed" => "completed",
        "partial" => "partial",
        "failed" => "failed",
        "cancelled" => "cancelled",
        "skipped" => "cancelled",
        _ => "queued"
    };

    /// <summary>
    /// Maps an occurrence status to the same display set; a null occurrence or an unknown status
    /// becomes "queued".
    /// </summary>
    private static string ProgramBlockStatus(TaskBusinessProgramOccurrence occurrence) =>
        occurrence?.Status switch
        {
            "starting" => "running",
            "running" => "running",
            "waiting-event" => "waiting-external",
            "waiting-decision" => "waiting-user",
            "completed" => "completed",
            "partial" => "partial",
            "failed" => "failed",
            "cancelled" => "cancelled",
            _ => "queued"
        };

    /// <summary>
    /// Every block kind lists Transform, Dependency and Progress. Groups use a sub-agent
    /// coordinator instead of Evidence, and the other kinds add the component matching their kind.
    /// </summary>
    private static IReadOnlyList<string> ProgramBlockComponents(string kind) => kind switch
    {
        "group" => ["Transform", "Dependency", "SubagentCoordinator", "Progress"],
        "decision" or "human-review" => ["Transform", "Dependency", "HumanReview", "Evidence", "Progress"],
        "repeat" => ["Transform", "Dependency", "Iteration", "Evidence", "Progress"],
        "event-wait" => ["Transform", "Dependency", "ExternalWait", "Evidence", "Progress"],
        _ => ["Transform", "Dependency", "TaskOccurrence", "Evidence", "Progress"]
    };

    /// <summary>
    /// Adds kind-specific details only when the matching settings object is present; otherwise the
    /// plain instruction is used. For example, choices Approve/a and Reject/r add "Paths: Approve
    /// [a] · Reject [r]".
    /// </summary>
    private static string ProgramBlockInstruction(TaskBusinessProgramBlock block) => block.Kind switch
    {
        "decision" when block.Decision is not null =>
            block.Instruction + "\n\nPaths: " + string.Join(" · ", block.Decision.Choices.Select(choice =>
                choice.Label + " [" + choice.Id + "]")),
        "repeat" when block.Repeat is not null =>
            block.Instruction +
            $"\n\nMaximum occurrences: {block.Repeat.MaxOccurrences}" +
            "\nContinue: " + block.Repeat.ContinueCondition +
            "\nStop: " + block.Repeat.StopCondition,
        "event-wait" when block.Event is not null =>
            block.Instruction +
            "\n\nWait condition: " + block.Event.Condition +
            (string.IsNullOrWhiteSpace(block.Event.Correlation) ? "" : "\nCorrelation: " + block.Event.Correlation) +
            $"\nExpires after: {block.Event.ExpiresAfterHours} hours",
        _ => block.Instruction
    };
}
