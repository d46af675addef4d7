/*
 * Gathers, checks and saves the prototype source files a business production Task writes, and lets
 * a stopped Canvas business run continue once its failed Tasks were finished by hand. Recovery
 * reads the run and pairs each failed block with its newest occurrence and completed Task panel.
 * Under the runtime gate it then marks those blocks completed, syncs the request count, reopens
 * untouched skipped blocks and saves, before handing off to the normal run advance. Result choices
 * and selections are limited to one family: a proposal, its continuation root and that root's
 * continuation members. Starting Canvas business work requires a bound, applied, never-started
 * plan whose every block has a valid unstarted seed.
 */
using System.Text;
using System.Text.Json;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    /// <summary>
    /// Returns no files when the current run owner has no business production or the node is not a
    /// validate or output step. For those steps it requires at least one prototype-kind input file
    /// and verifies each one against the production project before returning them, so a missing or
    /// changed file stops the step with an exception.
    /// </summary>
    private async Task<IReadOnlyList<TaskProducedFile>> VerifyBusinessPrototypeInputsAsync(
        NodeModel node, CancellationToken ct)
    {
        var production = _canvasTaskRunOwner.Value?.BusinessProduction;
        if (production is null ||
            node.Metadata.GetValueOrDefault("AutomationInferredKind") is not ("validate" or "output"))
        {
            return [];
        }
        var files = InputTaskFiles(node).Where(f => f.Kind == "prototype").ToArray();
        if (files.Length == 0)
        {
            // Thrown instead of returning empty so a validate or output step cannot pass on text
            // alone.
            throw new IOException(
                "No saved prototype source files are available to verify. A text summary is not a built product.");
        }
        foreach (var file in files)
        {
            await VerifyTaskFileAsync(file, production.Project, ct);
        }
        return files;
    }

    /// <summary>
    /// Runs only after a completed execute or revise step. It checks continuation tests, then scans
    /// the project's prototype folder for text and source files within size and count limits. It
    /// requires a real implementation file, verifies every kept file and finally writes the index
    /// for the result node.
    /// </summary>
    private async Task SaveBusinessPrototypeSourcesAsync(NodeModel result, CancellationToken ct)
    {
        var production = _canvasTaskRunOwner.Value?.BusinessProduction;
        if (production is null || CanvasTaskOutcomePolicy.State(result) != MediaGenerationStatusCompleted ||
            result.Metadata.GetValueOrDefault("AutomationInferredKind") is not ("execute" or "revise"))
        {
            return;
        }
        // Continuation tests are checked before any file is read, so an exception here leaves the
        // file index unchanged.
        await VerifyPrototypeContinuationTestsAsync(production, ct);

        // Files whose extension is in neither set are skipped whatever their size; comparison
        // ignores case, so "App.JS" is kept.
        HashSet<string> allowedExtensions = new(
        [
            ".html", ".htm", ".js", ".mjs", ".cjs", ".ts", ".tsx", ".jsx", ".css", ".json",
            ".md", ".txt", ".cs", ".csproj", ".py", ".c", ".cpp", ".h", ".rs", ".go",
            ".vue", ".svelte", ".svg"
        ], StringComparer.OrdinalIgnoreCase);
        // Only these extensions count toward the rule that an implementation file exists; .css,
        // .json, .md and similar files are saved but cannot satisfy it alone.
        HashSet<string> sourceExtensions = new(
        [
            ".html", ".htm", ".js", ".mjs", ".cjs", ".ts", ".tsx", ".jsx", ".cs", ".py", ".c",
            ".cpp", ".rs", ".go", ".vue", ".svelte"
        ], StringComparer.OrdinalIgnoreCase);
        List<TaskProducedFile> files = [];
        long total = 0;
        // Counts every listed entry across the whole tree, directories and skipped files included,
        // not per folder.
        int visited = 0;
        // Recursive walk where relative is the path below the project and depth is 0 for the
        // prototype folder itself, so folders down to depth 12 are listed and deeper ones are
        // silently ignored.
        async Task Scan(string relative, int depth)
        {
            // A missing folder just ends this branch; a missing prototype root yields no files,
            // and the implementation check below then throws.
            if (depth > 12 || !await _bridgeService.DirectoryExistsAsync($"{production.Project}/{relative}", ct)) return;
            foreach (var child in await _bridgeService.ListDirectoryAsync($"{production.Project}/{relative}", ct) ?? [])
            {
                // The 1501st entry throws, so an oversized tree fails the save instead of saving a
                // partial set.
                if (++visited > 1500) throw new IOException("The prototype has too many files to save safely.");
                // An item with a blank name is skipped, so the path always has a segment.
                if (string.IsNullOrWhiteSpace(child.Name)) continue;
                var name = child.Name.Trim();
                // The same relative path is hashed for the file id and passed to SafePath.
                var childRelative = $"{relative}/{name}";
                if (child.IsDirectory)
                {
                    // .git folders are never entered, in any case spelling, so their contents do
                    // not count toward the visit limit.
                    if (!string.Equals(name, ".git", StringComparison.OrdinalIgnoreCase))
                        await Scan(childRelative, depth + 1);
                    continue;
                }
                // Path.GetExtension returns an empty string for names without a dot, which is in
                // neither set, so such files are skipped.
                var extension = Path.GetExtension(name);
                var isSource = sourceExtensions.Contains(extension);
                // Size is checked before reading to avoid loading large files. After reading, the
                // real length is checked again and the running total is kept within TaskPrototypeMaxTotalBytes;
                // each single file may use at most half of it.
                if ((!allowedExtensions.Contains(extension) && !isSource) || child.Size is <= 0 or > TaskPrototypeMaxTotalBytes / 2 || !TaskProducedFiles.SafePath(childRelative, production.RootId))
                    continue;
                var bytes = await _bridgeService.ReadFileBytesAsync($"{production.Project}/{childRelative}", ct) ?? [];
                // A file that would push the total over the limit is skipped but scanning goes on.
                // Example with a limit of 10: files of 4, 4 and 3 keep the first two and skip the
                // third (11 > 10), while a later file of 2 is still kept.
                if (bytes.Length is <= 0 or > TaskPrototypeMaxTotalBytes / 2 || total + bytes.LongLength > TaskPrototypeMaxTotalBytes)
                    continue;
                // Files whose first byte is zero are skipped.
                if (bytes[0] == 0) continue;
                // The id is the first 24 characters of the path hash, so a path gets the same id
                // on every save; the content hash and length are stored for later verification.
                files.Add(new TaskProducedFile(CanvasImageBatchPolicy.Hash(childRelative)[..24], production.RootId, result.Id, Guid.Empty,
                    "prototype", name, childRelative, CanvasImageBatchPolicy.Hash(bytes), bytes.LongLength));
                total += bytes.LongLength;
            }
        }
        await Scan($"{TaskProducedFiles.RootFolder(production.RootId)}/prototype", 0);
        // Needs at least one kept file with a source extension and more than 200 bytes; a project
        // of only markup, styles or notes fails here.
        if (!files.Any(f => sourceExtensions.Contains(Path.GetExtension(f.Path)) && f.Bytes > 200))
        {
            throw new IOException("The local worker returned without any readable prototype implementation file. Its summary is preserved, but production is not complete.");
        }
        // Every file is verified before the index is saved, so a failing verification leaves no
        // index written for this result.
        foreach (var file in files) await VerifyTaskFileAsync(file, production.Project, ct);
        await SaveTaskFileIndexAsync(result, files, ct);
    }

    /// <summary>
    /// Lists the failed, partial or waiting blocks of a run whose Task has since completed, each
    /// paired with its occurrence and panel result. Throws when the binding no longer matches the
    /// current program or the run's accepted definition, or when the run is not idle and
    /// recoverable; unfinished blocks are just left out.
    /// </summary>
    private List<(TaskBusinessProgramRunBlockState State, TaskBusinessProgramOccurrence Occurrence, string Result)> ReadRecoveredCanvasBusinessWork(
        TaskBusinessProgram program, TaskBusinessProgramRuntime runtime, TaskBusinessProgramRun run)
    {
        if (!(GetNodeClone(program.RootId) ?? throw new InvalidOperationException("The original business was removed."))
            .Metadata.TryGetValue("CanvasBusinessWorkBindingV1", out var binding))
        {
            throw new InvalidOperationException("Choose the original Canvas business.");
        }
        CanvasBusinessWorkPolicy.ValidateBinding(binding, program);
        // The run keeps its own definition JSON; checking the binding against both refuses
        // recovery if the plan changed after the run began.
        TaskBusinessProgram acceptedDefinition = TaskBusinessProgramPolicy.Read(run.DefinitionJson, program.RootId);
        CanvasBusinessWorkPolicy.ValidateBinding(binding, acceptedDefinition);
        // Recoverable means waiting-recovery, or failed or partial only when stopped for the
        // dependency failure reason, with no reserved requests, no active occurrences and no busy
        // block Task.
        if (run.Status is not ("failed" or "partial" or "waiting-recovery") ||
            run.Status is ("failed" or "partial") && run.WaitingReason != ProgramRunDependencyFailureReason ||
            run.RequestsReserved != 0 ||
            GetActiveTaskBusinessProgramOccurrenceCount(program.RootId) != 0 ||
            program.Blocks.Any(b => IsCanvasTaskBusy(b.Id)))
        {
            throw new InvalidOperationException("Wait for this business to settle. Completed or stopped businesses are not restarted.");
        }
        List<(TaskBusinessProgramRunBlockState State, TaskBusinessProgramOccurrence Occurrence, string Result)> recovered = [];
        foreach (var state in run.Blocks.Where(b =>
                     b.Status is "failed" or "partial" or "waiting-recovery"))
        {
            // Uses the newest occurrence of this run and block by Sequence. Without a Canvas
            // operation its Task must be the block node itself; otherwise any non-empty Task id is
            // accepted.
            if (runtime.Occurrences
                .Where(o => o.ProgramRunId == run.Id && o.BlockId == state.BlockId)
                .OrderByDescending(o => o.Sequence)
                .FirstOrDefault() is not { TaskRootId: var taskId } occurrence ||
                taskId == Guid.Empty || run.CanvasOperation is null && taskId != state.BlockId)
            {
                continue;
            }
            NodeModel? task = GetNodeClone(taskId);
            CanvasTaskPanelSnapshot? panel = GetCanvasTaskPanelSnapshot(taskId);
            // A Task still running or not completed is skipped rather than rejected, so a later
            // call can pick it up.
            if (panel is null || panel.Busy || panel.Status is not "completed") continue;
            // The Task must still carry this exact program root, occurrence id and block id,
            // compared as "D" formatted GUID text; any mismatch throws instead of skipping.
            if (task?.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceProgramRoot") is not { } mappedProgram ||
                mappedProgram != program.RootId.ToString("D") ||
                task.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceId") != occurrence.Id.ToString("D") ||
                task.Metadata.GetValueOrDefault("TaskBusinessProgramOccurrenceBlockId") != state.BlockId.ToString("D"))
            {
                throw new InvalidOperationException("The repaired result lost its original business Task identity.");
            }
            recovered.Add((state, occurrence, panel.Result ?? ""));
        }
        return recovered;
    }

    /// <summary>
    /// Returns 0 when the program or run is missing or the run is not recoverable, so the count can
    /// be shown without an exception.
    /// </summary>
    public int CountRecoveredCanvasBusinessWork(Guid proposalId, Guid runId)
    {
        try
        {
            if (GetTaskBusinessProgram(proposalId) is not { } program) return 0;
            TaskBusinessProgramRuntime runtime = ReadOrCreateTaskBusinessProgramRuntime(program);
            // SingleOrDefault throws InvalidOperationException when two runs share the id, which
            // the filter below turns into 0.
            TaskBusinessProgramRun? run = runtime.Runs.SingleOrDefault(r => r.Id == runId);
            return run is null ? 0 : ReadRecoveredCanvasBusinessWork(program, runtime, run).Count;
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Marks the recovered blocks of a run completed and resumes the run. Fails without changes
    /// when nothing is recovered, and cancels if the Canvas board changes at any checkpoint.
    /// </summary>
    public async Task<TaskBusinessProgramRun> ContinueRecoveredCanvasBusinessWorkAsync(
        Guid proposalId, Guid runId, CancellationToken ct = default)
    {
        EnsureDesktopTaskAdmission();
        // The captured board owner is rechecked after each wait and before saving, so work from
        // one Canvas is not written to a newly loaded one.
        var board = CaptureBoardMutationOwner();
        if (!board.IsSettled) throw new OperationCanceledException("Wait for the original Canvas to load.");
        // The gate serializes runtime changes and is released in finally before the run advances.
        await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
        try
        {
            if (!IsBoardMutationOwnerCurrent(board)) throw new OperationCanceledException("The Canvas changed.");
            TaskBusinessProgram program = GetTaskBusinessProgram(proposalId) ??
                throw new InvalidOperationException("The original business was removed.");
            TaskBusinessProgramRuntime runtime = ReadOrCreateTaskBusinessProgramRuntime(program);
            TaskBusinessProgramRun run = runtime.Runs.SingleOrDefault(r => r.Id == runId) ??
                throw new InvalidOperationException("The original business run was removed.");
            List<(TaskBusinessProgramRunBlockState State, TaskBusinessProgramOccurrence Occurrence, string Result)> recovered =
                ReadRecoveredCanvasBusinessWork(program, runtime, run);
            if (recovered.Count == 0)
            {
                throw new InvalidOperationException("Review and finish the failed original Task first. No work was replayed.");
            }
            // Serialized runtime from before any change, used to restore the saved runtime if
            // persisting fails.
            string before = TaskBusinessProgramRuntimePolicy.Serialize(runtime, program);
            int attempts = 0;
            // Sums attempts over each distinct Task of this run, leaving out reused-result
            // occurrences.
            foreach (Guid taskId in runtime.Occurrences
                         .Where(o => o.ProgramRunId == run.Id && o.TaskRootId != Guid.Empty && o.Trigger != "reused-result")
                         .Select(o => o.TaskRootId).Distinct())
            {
                // A missing usage record throws before any runtime field changes.
                TaskRequestUsageState usage = GetTaskRequestUsage(taskId) ??
                    throw new InvalidOperationException("A Task request record is missing. Restore it before continuing the business.");
                // checked makes an overflowing sum throw instead of wrapping negative.
                attempts = checked(attempts + usage.Attempts.Count);
            }
            // Request use never goes down and never exceeds the run maximum. Example: MaxRequests
            // 96, RequestsUsed 10 and 14 counted attempts give 14; 120 counted attempts give 96.
            run.RequestsUsed = Math.Min(run.MaxRequests, Math.Max(run.RequestsUsed, attempts));
            foreach (var (state, occurrence, result) in recovered)
            {
                state.Status = occurrence.Status = MediaGenerationStatusCompleted;
                // The stored result is clipped to 12000 characters, but the hash on the next line
                // is taken from the full result.
                state.Result = occurrence.Result = TaskBusinessProgramRuntimePolicy.Clip(result, 12000);
                occurrence.ResultSha256 = CanvasImageBatchPolicy.Hash(result);
                // Keeps the occurrence list free of duplicates when this occurrence was already
                // linked.
                if (!state.OccurrenceIds.Contains(occurrence.Id)) state.OccurrenceIds.Add(occurrence.Id);
            }
            // Skipped blocks that never got an occurrence in this run are revalidated and reset to
            // pending so the resumed run can reach them; blocks with any occurrence stay skipped.
            foreach (TaskBusinessProgramRunBlockState skipped in
                     run.Blocks.Where(b => b.Status == "skipped"))
            {
                if (skipped.OccurrenceIds.Count != 0 || runtime.Occurrences.Any(o =>
                        o.ProgramRunId == run.Id && o.BlockId == skipped.BlockId))
                {
                    continue;
                }
                // An unstarted seed is required only for runs without a Canvas operation.
                RequireCanvasBusinessWorkSeed(
                    skipped.BlockId, proposalId, run.CanvasOperation is null);
                skipped.Status = "pending";
                skipped.Error = "";
            }
            run.Status = "running"; run.FinishedAt = null; run.WaitingReason = ""; run.UpdatedAt = DateTimeOffset.UtcNow;
            TouchTaskBusinessProgramRuntime(runtime, program);
            if (!IsBoardMutationOwnerCurrent(board)) throw new OperationCanceledException("The Canvas changed.");
            try
            {
                // The runtime is saved before the program; if either step throws, the earlier
                // serialized runtime is saved back.
                await SaveTaskBusinessProgramRuntimeAsync(program, runtime, ct);
                await PersistTaskBusinessProgramAsync(proposalId, board, ct);
            }
            catch
            {
                if (IsBoardMutationOwnerCurrent(board))
                {
                    // CancellationToken.None keeps a cancelled caller token from stopping the
                    // rollback, which is skipped once the board has changed.
                    await SaveTaskBusinessProgramRuntimeAsync(
                        program, TaskBusinessProgramRuntimePolicy.Read(before, program), CancellationToken.None);
                }
                throw;
            }
            foreach (var (state, occurrence, result) in recovered)
            {
                // Blocks are refreshed only after both saves succeed.
                CompleteCanvasOperationRefresh(proposalId, runId, state.BlockId, occurrence, board);
            }
        }
        finally
        {
            _taskBusinessProgramRuntimeGate.Release();
        }
        // Checked again because the board can change between releasing the gate and advancing.
        if (!IsBoardMutationOwnerCurrent(board)) throw new OperationCanceledException("The Canvas changed before continuing.");
        return await AdvanceTaskBusinessProgramRunAsync(proposalId, runId, ct);
    }

    /// <summary>
    /// Lists completed, idle work results from every group in this proposal's result family, the
    /// proposal's own group first. Returns empty when the board is unsettled or changed during the
    /// read, and throws when a group resolves to another family.
    /// </summary>
    public CanvasBusinessResultChoice[] ReadCanvasBusinessResultChoices(Guid proposalId)
    {
        var board = CaptureBoardMutationOwner();
        if (!board.IsSettled) return [];
        // The family id is the continuation root if the proposal has one, otherwise the proposal
        // itself.
        Guid familyId = ReadCanvasBusinessResultGroup(proposalId).FamilyId;
        // Distinct drops repeats of the family id or proposal; the stable OrderBy puts the
        // proposal first and keeps the rest in listed order.
        Guid[] members = [.. ReadCanvasContinuationMembers(familyId).Append(familyId).Append(proposalId)
            .Distinct().OrderBy(id => id == proposalId ? 0 : 1)];
        List<CanvasBusinessResultChoice> choices = [];
        foreach (Guid groupId in members)
        {
            var (program, resultFamilyId) = ReadCanvasBusinessResultGroup(groupId);
            if (resultFamilyId != familyId)
            {
                throw new InvalidOperationException("A recorded result group belongs to another business.");
            }
            TaskBusinessProgramRuntime? runtime = GetTaskBusinessProgramRuntime(groupId);
            if (runtime is null) continue;
            foreach (TaskBusinessProgramBlock block in program.Blocks)
            {
                // Takes the newest completed work occurrence per block that ran its own Task
                // inside a real run.
                TaskBusinessProgramOccurrence? occurrence = runtime.Occurrences
                    .Where(o => o.BlockId == block.Id && o.Kind == "work" && o.Status == MediaGenerationStatusCompleted &&
                                o.Trigger != "reused-result" && o.TaskRootId != Guid.Empty &&
                                o.ProgramRunId != Guid.Empty)
                    .OrderByDescending(o => o.Sequence)
                    .FirstOrDefault();
                if (occurrence is null) continue;
                NodeModel? task = GetNodeClone(occurrence.TaskRootId);
                // The Task must still be idle, completed and hold non-empty AutomationLastOutput.
                if (task is null || IsCanvasTaskBusy(task.Id) ||
                    CanvasTaskOutcomePolicy.State(task) != MediaGenerationStatusCompleted ||
                    string.IsNullOrWhiteSpace(task.Metadata.GetValueOrDefault("AutomationLastOutput"))) continue;
                // The Task must map back to this block; an unreadable mapping drops the choice
                // instead of failing the whole list.
                try { if (RequireCanvasResultWorkId(task, program) != block.Id) continue; }
                catch (InvalidOperationException) { continue; }
                choices.Add(new CanvasBusinessResultChoice(
                    task.Id, groupId, TaskBusinessProgramRuntimePolicy.Clip(program.Goal, 180),
                    task.Prompt ?? block.Title, groupId == proposalId));
            }
        }
        return IsBoardMutationOwnerCurrent(board) ? [.. choices] : [];
    }

    /// <summary>
    /// Loads a result group and returns its program with its family id. The group must exist, have
    /// a program, pass the binding check and be applied; a continuation link, when present,
    /// supplies the root proposal as family id.
    /// </summary>
    private (TaskBusinessProgram Program, Guid FamilyId) ReadCanvasBusinessResultGroup(Guid groupId)
    {
        NodeModel group = GetNodeClone(groupId) ??
            throw new InvalidOperationException("A recorded business result group was removed.");
        TaskBusinessProgram program = GetTaskBusinessProgram(groupId) ??
            throw new InvalidOperationException("The result group's business definition is missing.");
        // A missing binding is passed as an empty string so ValidateBinding decides on it.
        CanvasBusinessWorkPolicy.ValidateBinding(
            group.Metadata.GetValueOrDefault("CanvasBusinessWorkBindingV1") ?? "", program);
        if (!group.Metadata.ContainsKey("CanvasWorkspaceAppliedV1"))
        {
            throw new InvalidOperationException("The result group was not applied to this Canvas.");
        }
        CanvasBusinessContinuationLink? continuation;
        continuation = group.Metadata.TryGetValue("CanvasBusinessContinuationV1", out var continuationText)
            ? CanvasBusinessContinuationPolicy.Read(continuationText) : null;
        RequireCanvasBusinessContinuation(continuation);
        return (program, continuation?.RootProposalId ?? groupId);
    }

    /// <summary>
    /// Checks every selected Task and throws on the first that is missing, lacks a seed of at most
    /// 120000 characters, points outside the family, or does not map to a work block of its group.
    /// </summary>
    private void RequireCanvasBusinessResultSelection(Guid proposalId, Guid familyId, IReadOnlyList<Guid> taskIds)
    {
        HashSet<Guid> allowed = [.. ReadCanvasContinuationMembers(familyId).Append(familyId).Append(proposalId)];
        foreach (Guid taskId in taskIds)
        {
            NodeModel node = GetNodeClone(taskId) ??
                throw new InvalidOperationException("A selected result was removed.");
            if (node.Metadata.GetValueOrDefault("CanvasWorkspaceFollowUpV1") is not { Length: <= 120_000 } text)
            {
                throw new InvalidOperationException("The selected result has no valid Canvas assignment.");
            }
            // Membership is checked against the listed family ids and again through the seed
            // group's own family id, so a listed proposal whose group resolves elsewhere is still
            // refused.
            if (JsonSerializer.Deserialize<CanvasFollowUpSeed>(text, CanvasWorkspaceRevisionPolicy.Json) is not { } seed ||
                !allowed.Contains(seed.ProposalId))
            {
                throw new InvalidOperationException("Choose completed results from this business, not an unrelated Canvas or business.");
            }
            (TaskBusinessProgram program, Guid resultFamilyId) = ReadCanvasBusinessResultGroup(seed.ProposalId);
            if (resultFamilyId != familyId)
            {
                throw new InvalidOperationException("The selected result is not owned by this business.");
            }
            RequireCanvasResultWorkId(node, program);
        }
    }

    /// <summary>
    /// Starts a run of a bound Canvas business at its current program revision, with 96 requests as
    /// the default budget.
    /// </summary>
    public async Task<TaskBusinessProgramRun> StartCanvasBusinessWorkAsync(
        Guid proposalId, int maxRequests = 96, CancellationToken ct = default)
    {
        EnsureDesktopTaskAdmission();
        TaskBusinessProgram program = GetTaskBusinessProgram(proposalId) ??
            throw new InvalidOperationException("Prepare and apply the Canvas business work first.");
        // Rejects a program whose node has no binding, including a removed node.
        if (GetNodeClone(proposalId)?.Metadata.ContainsKey("CanvasBusinessWorkBindingV1") != true)
        {
            throw new InvalidOperationException("This is not a reviewed Canvas business work plan.");
        }
        return await StartTaskBusinessProgramRunAsync(proposalId, program.Revision, null, maxRequests, ct);
    }

    private bool IsCanvasBusinessWorkProgram(Guid rootId) =>
        GetNodeClone(rootId)?.Metadata.ContainsKey("CanvasBusinessWorkBindingV1") == true;

    /// <summary>
    /// Programs without a binding return with no checks. A bound program must pass its binding and
    /// continuation checks, be applied, have no started marker and no saved runs, and give every
    /// block a valid unstarted seed.
    /// </summary>
    private void ValidateCanvasBusinessWorkStart(TaskBusinessProgram program)
    {
        NodeModel owner = GetNodeClone(program.RootId) ??
            throw new InvalidOperationException("The Canvas business plan was removed.");
        if (!owner.Metadata.TryGetValue("CanvasBusinessWorkBindingV1", out var binding)) return;
        CanvasBusinessWorkPolicy.ValidateBinding(binding, program);
        if (owner.Metadata.TryGetValue("CanvasBusinessContinuationV1", out var continuation))
            RequireCanvasBusinessContinuation(CanvasBusinessContinuationPolicy.Read(continuation));
        if (!owner.Metadata.ContainsKey("CanvasWorkspaceAppliedV1"))
        {
            throw new InvalidOperationException("Apply the reviewed Canvas revision before starting its work.");
        }
        if (owner.Metadata.ContainsKey("CanvasBusinessWorkStartedV1") ||
            GetTaskBusinessProgramRuns(program.RootId).Count != 0)
        {
            throw new InvalidOperationException("This business work already started. Inspect its saved run; it was not replayed.");
        }
        foreach (TaskBusinessProgramBlock block in program.Blocks)
            RequireCanvasBusinessWorkSeed(block.Id, program.RootId);
    }

    /// <summary>
    /// Under the lock, revalidates a bound program, stamps the start time in round-trip ISO 8601
    /// form and records every block as started, then stores the node without an undo entry.
    /// </summary>
    private void MarkCanvasBusinessWorkStarted(TaskBusinessProgram program)
    {
        lock (_lock)
        {
            NodeModel owner = GetNodeClone(program.RootId);
            if (!owner.Metadata.ContainsKey("CanvasBusinessWorkBindingV1")) return;
            // Validation runs inside the lock before the marker is set; once the marker is stored,
            // another call fails this validation.
            ValidateCanvasBusinessWorkStart(program);
            owner.Metadata["CanvasBusinessWorkStartedV1"] = DateTimeOffset.UtcNow.ToString("O");
            foreach (TaskBusinessProgramBlock block in program.Blocks)
                _canvasWorkspaceStartedTasks.Add(block.Id);
            ReplaceNodeSnapshotWithoutUndo(owner, true, true, true);
        }
    }

    /// <summary>
    /// Returns the reviewed seed of a linked Task after checking that it belongs to proposalId, has
    /// a request and at most 24 sources, matches the saved execution and is not running; with
    /// requireUnstarted it must also lack the started marker.
    /// </summary>
    private CanvasFollowUpSeed RequireCanvasBusinessWorkSeed(
        Guid taskId, Guid proposalId, bool requireUnstarted = true)
    {
        NodeModel node = GetNodeClone(taskId) ??
            throw new InvalidOperationException("A linked Canvas Task was removed.");
        if (node.Metadata.GetValueOrDefault("CanvasWorkspaceFollowUpV1") is not { Length: <= 120_000 } text)
        {
            throw new InvalidOperationException("The linked Task has no valid reviewed Canvas assignment.");
        }
        if (JsonSerializer.Deserialize<CanvasFollowUpSeed>(text, CanvasWorkspaceRevisionPolicy.Json) is not { } seed ||
            seed.ProposalId != proposalId || seed.Request is null || seed.Sources is null ||
            seed.Sources.Length > 24 ||
            !CanvasBusinessSeedMatchesSavedExecution(node, seed, requireUnstarted))
        {
            throw new InvalidOperationException("The linked Task assignment changed or belongs to a different Canvas proposal.");
        }
        lock (_lock)
        {
            // Precedence makes the started marker count only when requireUnstarted is true, while
            // an active run for the Task always throws.
            if (requireUnstarted && node.Metadata.ContainsKey(CanvasFollowUpStartedKey) ||
                _canvasTaskRuns.ContainsKey(taskId))
            {
                throw new InvalidOperationException("A linked Canvas Task already started. Review the saved work instead of running it twice.");
            }
        }
        ValidateCanvasBusinessWorkSources(seed);
        // The returned project is not used here.
        GetCanvasTaskCodeProject(taskId);
        return seed;
    }
}
