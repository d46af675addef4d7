/*
 * Handles two jobs for a Task business program: keeping its run status and timer wake in step, and
 * carrying verified output files from one completed Task into another. A status change is saved
 * under the runtime gate and then re-arms that program's timer wake. Each program root has at most
 * one wake, held in a shared dictionary, and a wake that fires refreshes the runs and then arms
 * the next one. Carrying files is a sequence: build a preview of the checked files, verify it
 * again, copy the bytes, write a checkpoint and then record the same JSON in the node metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services;
using System.Text;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Runs under the runtime gate, so concurrent status writers are serialized. A run that has
    /// already finished is terminal, and later calls return without touching it. The timer wake is
    /// refreshed only after the gate is released.
    /// </summary>
    private async Task SetProgramRunStatusAsync(Guid programRootId, Guid runId, string status, string reason, global::System.Threading.CancellationToken ct, bool finish = false)
    {
        await _taskBusinessProgramRuntimeGate.WaitAsync(ct);
        try
        {
            var program = GetTaskBusinessProgram(programRootId) ?? throw new InvalidOperationException("The business program no longer exists.");
            var runtime = ReadOrCreateTaskBusinessProgramRuntime(program);
            // Single throws if the run id is missing or appears twice in the runtime.
            var current = runtime.Runs.Single(item => item.Id == runId);
            if (IsFinishedProgramRun(current.Status)) return;
            current.Status = status;
            // The waiting reason is stored clipped to 1,000 characters.
            current.WaitingReason = TaskBusinessProgramRuntimePolicy.Clip(reason, 1_000);
            current.UpdatedAt = DateTimeOffset.UtcNow;
            if (finish) current.FinishedAt = DateTimeOffset.UtcNow;
            TouchTaskBusinessProgramRuntime(runtime, program);
            await SaveTaskBusinessProgramRuntimeAsync(program, runtime, ct);
        }
        finally { _taskBusinessProgramRuntimeGate.Release(); }
        RefreshTaskBusinessProgramTimerWake(programRootId);
    }
    /// <summary>
    /// Makes a deep copy by serializing and deserializing with the same JSON options, so the copy
    /// shares no references with the source.
    /// </summary>
    private static TaskBusinessProgramRun CloneProgramRun(TaskBusinessProgramRun source) =>
        JsonSerializer.Deserialize<TaskBusinessProgramRun>(JsonSerializer.Serialize(source, ProductionSpacePolicy.Json), ProductionSpacePolicy.Json) ?? throw new InvalidOperationException("The Program Run could not be copied.");
    /// <summary>
    /// These four statuses are the terminal states that every other check here treats as ended.
    /// </summary>
    private static bool IsFinishedProgramRun(string status) =>
        status is MediaGenerationStatusCompleted or "partial" or MediaGenerationStatusFailed or "cancelled";
    /// <summary>
    /// Guards the start of new work: once a run has ended, callers get a cancellation instead of a
    /// new step.
    /// </summary>
    private void RequireProgramRunWorkAdmission(Guid programRootId, Guid runId)
    {
        var run = GetRequiredProgramRun(programRootId, runId);
        if (IsFinishedProgramRun(run.Status)) throw new OperationCanceledException("This business run has ended. No additional work was started.");
    }
    /// <summary>
    /// Collects the matching task runs while holding both locks, in the order board ownership then
    /// node lock. It sends the stop requests after the locks are released.
    /// </summary>
    private void StopProgramRunOwnedTasks(Guid programRootId, Guid runId, BoardMutationOwner board)
    {
        CanvasTaskRunOwner[] runs;
        lock (_boardOwnershipLock) lock (_lock)
        {
            // If the board owner is stale, the method stops nothing, which keeps it from reaching
            // into a board that has since been replaced.
            if (!IsBoardMutationOwnerCurrent(board)) return;
            // With no runtime the set is empty and no task is stopped. Occurrences without a task
            // root are skipped.
            var taskIds = GetTaskBusinessProgramRuntime(programRootId)?.Occurrences
                .Where(occurrence => occurrence.ProgramRunId == runId && occurrence.TaskRootId != Guid.Empty)
                .Select(occurrence => occurrence.TaskRootId).ToHashSet() ?? new HashSet<Guid>();
            runs = _canvasTaskRuns.Values.Where(owner => taskIds.Contains(owner.RootId) && owner.Board == board).ToArray();
        }
        foreach (var run in runs) RequestCanvasTaskStop(run);
    }
    /// <summary>
    /// Keeps exactly one wake per program root. A live wake with the same due time is left alone;
    /// any other existing wake is cancelled and replaced. If nothing is due, or the desktop is
    /// exiting, no wake is left. The wake task starts outside the lock and is not awaited.
    /// </summary>
    public void RefreshTaskBusinessProgramTimerWake(Guid programRootId)
    {
        var due = GetNextTaskBusinessProgramTimerDueAt(programRootId);
        TaskBusinessProgramTimerWake? wake = null;
        lock (_taskBusinessProgramTimerLock)
        {
            if (_taskBusinessProgramTimerWakes.TryGetValue(programRootId, out var current))
            {
                // Example: if the existing wake is due at 10:00 and the new due time is also
                // 10:00, nothing changes. If the new due time is 09:55, the 10:00 wake is
                // cancelled and a 09:55 wake is stored.
                if (due is not null && current.DueAtUtc == due.Value && !current.Cancellation.IsCancellationRequested) return;
                current.Cancellation.Cancel();
                _taskBusinessProgramTimerWakes.Remove(programRootId);
            }
            if (due is null || DesktopTaskExitPending) return;
            wake = new TaskBusinessProgramTimerWake(due.Value, new global::System.Threading.CancellationTokenSource());
            _taskBusinessProgramTimerWakes[programRootId] = wake;
        }
        _ = RunTaskBusinessProgramTimerWakeAsync(programRootId, wake);
    }
    /// <summary>
    /// Sleeps until the due time. Only the wake that is still registered goes on to refresh the
    /// runs. The finally block unregisters this wake and arms the next one.
    /// </summary>
    private async Task RunTaskBusinessProgramTimerWakeAsync(Guid programRootId, TaskBusinessProgramTimerWake wake)
    {
        try
        {
            // A due time already in the past gives a negative delay, so the refresh runs without
            // waiting.
            var delay = wake.DueAtUtc - DateTimeOffset.UtcNow;
            if (delay > TimeSpan.Zero) await Task.Delay(delay, wake.Cancellation.Token);
            wake.Cancellation.Token.ThrowIfCancellationRequested();
            lock (_taskBusinessProgramTimerLock)
            {
                // A wake that was replaced while it slept quits here, so the program is not
                // refreshed twice.
                if (!_taskBusinessProgramTimerWakes.TryGetValue(programRootId, out var current) || !ReferenceEquals(current, wake)) return;
                _taskBusinessProgramTimerWakes.Remove(programRootId);
            }
            await RefreshTaskBusinessProgramRunsAsync(programRootId, wake.Cancellation.Token);
        }
        catch (OperationCanceledException) when (wake.Cancellation.IsCancellationRequested) { }
        catch (Exception ex) { try { await LogToConsole($"[BusinessProgramTimer] Wake failed for {programRootId:D}: {ex.Message}"); } catch { } }
        finally
        {
            // The entry is removed only if it still points at this wake, so a newer wake that
            // replaced it stays registered.
            lock (_taskBusinessProgramTimerLock)
                if (_taskBusinessProgramTimerWakes.TryGetValue(programRootId, out var current) && ReferenceEquals(current, wake)) _taskBusinessProgramTimerWakes.Remove(programRootId);
            wake.Cancellation.Dispose();
            // Arms the next due time unless the desktop is exiting, which keeps the wake chain
            // going after each firing or failure.
            if (!DesktopTaskExitPending) RefreshTaskBusinessProgramTimerWake(programRootId);
        }
    }
    /// <summary>
    /// Program roots are business automation root nodes that carry TaskBusinessProgramV1 metadata.
    /// Wakes for roots no longer on the board are cancelled, and every remaining root is refreshed.
    /// </summary>
    private void RefreshTaskBusinessProgramTimerWakesForCurrentBoard()
    {
        Guid[] programRoots;
        lock (_lock) programRoots = _allNodes
            .Where(node => IsBusinessAutomationRootAiTaskNode(node) && (node.Metadata?.ContainsKey("TaskBusinessProgramV1") ?? false))
            .Select(node => node.Id).Distinct().ToArray();
        var keep = programRoots.ToHashSet();
        lock (_taskBusinessProgramTimerLock)
            foreach (var stale in _taskBusinessProgramTimerWakes.Where(pair => !keep.Contains(pair.Key)).ToArray())
            { stale.Value.Cancellation.Cancel(); _taskBusinessProgramTimerWakes.Remove(stale.Key); }
        foreach (var root in programRoots) RefreshTaskBusinessProgramTimerWake(root);
    }
    /// <summary>
    /// Cancels and forgets every wake. Running wake tasks then end through their cancellation path.
    /// </summary>
    private void StopTaskBusinessProgramTimerWakes()
    {
        lock (_taskBusinessProgramTimerLock)
        {
            foreach (var wake in _taskBusinessProgramTimerWakes.Values) wake.Cancellation.Cancel();
            _taskBusinessProgramTimerWakes.Clear();
        }
    }
    /// <summary>
    /// Reads the count under the timer lock so it is consistent with concurrent refreshes.
    /// </summary>
    internal int ActiveTaskBusinessProgramTimerWakeCount { get { lock (_taskBusinessProgramTimerLock) return _taskBusinessProgramTimerWakes.Count; } }
    /// <summary>
    /// Hashes the launch source stamp, the output revision graph stamp and the image batch metadata
    /// together. A change to any of them changes the stamp that preparation and verification
    /// compare.
    /// </summary>
    private string CarrySourceStamp(Guid root)
    {
        return CanvasImageBatchPolicy.Hash(ProjectLaunchSourceStamp(root) + "\n" + OutputRevisionGraphStamp(root) + "\n" + GetNodeClone(root)?.Metadata.GetValueOrDefault("CanvasImageBatchV1"));
    }
    /// <summary>
    /// Returns null only when the node has no record and the required flag is not "true". If the
    /// flag is set without a record, the empty or null record is still passed to
    /// TaskCarryover.Read.
    /// </summary>
    private TaskCarryState? ReadCarriedInputs(Guid root)
    {
        var node = GetNodeClone(root);
        var record = node?.Metadata.GetValueOrDefault("TaskPreviousFilesV1");
        if (node?.Metadata.GetValueOrDefault("TaskPreviousFilesRequiredV1") != "true" &&
            string.IsNullOrEmpty(record))
            return null;
        return TaskCarryover.Read(record, root);
    }
    /// <summary>
    /// Returns the copies written into this Task's own workspace, not the original source files.
    /// </summary>
    private IReadOnlyList<TaskProducedFile> CarriedInputFiles(Guid root) =>
        ReadCarriedInputs(root)?.Files.Select(file => file.Copy).ToArray() ??
        Array.Empty<TaskProducedFile>();
    private string TaskCarryoverContext(Guid root)
    {
        var state = ReadCarriedInputs(root);
        return state is null ? "" : TaskCarryover.Context(state);
    }
    /// <summary>
    /// Image-batch sources take the image pack path. Other sources must be completed and idle, and
    /// only files from completed steps are offered. Each file's bytes are checked, and the stamp is
    /// compared again at the end so that changes made during the checks are caught.
    /// </summary>
    private async Task<TaskCarryPreview?> PrepareTaskCarryoverAsync(
        Guid root, BoardMutationOwner owner, string workspace,
        global::System.Threading.CancellationToken ct)
    {
        var panel = GetCanvasTaskPanelSnapshot(root) ??
            throw new InvalidOperationException("The source Task was removed.");
        if (GetNodeClone(root)?.Metadata.ContainsKey("CanvasImageBatchV1") == true)
            return await PrepareImagePackInputsAsync(root, owner, workspace, ct);
        if (panel.Status != MediaGenerationStatusCompleted)
            return null;
        if (panel.Busy)
            throw new InvalidOperationException("Wait for the source Task to finish before reusing its files.");
        var sourceStamp = CarrySourceStamp(root);
        var successful = panel.Steps.Where(step => step.Status == MediaGenerationStatusCompleted)
            .Select(step => step.Id).ToHashSet();
        var owned = GetTaskProducedFiles(root).Concat(GetTaskSubagentFiles(root))
            .Where(file => successful.Contains(file.StepId)).ToArray();
        foreach (var file in owned)
            TaskCarryover.ValidateSource(file, root, null);
        // Example: two files with the same hash and extension, 512 and 1024 wide. Sorting by
        // descending width puts the 1024 file first, so DistinctBy keeps it. The result is then
        // sorted by path.
        var sources = owned.OrderByDescending(file => file.Width).ThenBy(file => file.Path, StringComparer.Ordinal)
            .DistinctBy(file => file.Sha256 + TaskCarryover.Extension(file)).OrderBy(file => file.Path, StringComparer.Ordinal).ToArray();
        if (sources.Length == 0) return null;
        // The file count is capped by DeltaSaveMaxChangedNodes and the total size by 64,000,000
        // bytes.
        if (sources.Length > DeltaSaveMaxChangedNodes || sources.Sum(file => file.Bytes) > 64_000_000L)
            throw new InvalidOperationException("This previous result exceeds 64 files or 64 MB. Use a smaller completed Task as the input source.");
        var data = new List<TaskCarryFile>();
        foreach (var file in sources)
        {
            // The workspace is rechecked before each file, so a workspace change stops the loop
            // before more bytes are read.
            await RequireLaunchWorkspaceAsync(root, owner, ProjectLaunchPolicy.WorkspaceToken(workspace), ct);
            var bytes = await VerifyTaskFileAsync(file, workspace, ct);
            var excerpt = "";
            if (file.Kind is "document" or "code" or "website")
            {
                if (bytes.Length > 1_000_000)
                    throw new global::System.IO.IOException("A document is too large to reuse safely.");
                // The strict decoder throws on invalid UTF-8 rather than substituting characters.
                // Documents over 1,000,000 bytes are rejected before they are decoded.
                var text = new UTF8Encoding(false, true).GetString(bytes);
                if (ProjectLaunchPolicy.ContainsSecret(text))
                    throw new global::System.IO.IOException("A previous document looks like it contains credentials. Remove them before sharing it with another Task.");
                // Only documents get an excerpt, clipped to 880 characters. Code and website files
                // are checked for secrets but carry no text.
                if (file.Kind == "document") excerpt = ProductionSpacePolicy.Clip(text, 880);
            }
            // Checks the 8-byte PNG signature. 33 bytes is the signature plus a complete IHDR
            // chunk, the smallest PNG header.
            if (file.Kind == "image" && (bytes.Length < 33 ||
                    !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })))
                throw new global::System.IO.IOException("A carried image is not the recorded PNG format.");
            if (file.Kind == "video") TaskVideo.Mime(bytes);
            data.Add(new TaskCarryFile(file, excerpt, null));
        }
        await RequireLaunchWorkspaceAsync(root, owner, ProjectLaunchPolicy.WorkspaceToken(workspace), ct);
        // A busy task or a changed stamp means the checked bytes may no longer match the source.
        if (IsCanvasTaskBusy(root) || CarrySourceStamp(root) != sourceStamp)
            throw new global::System.IO.IOException("The previous work changed while checking its files. Refresh before starting.");
        return new TaskCarryPreview(root, ProjectLaunchPolicy.WorkspaceToken(workspace), sourceStamp, data);
    }
    /// <summary>
    /// Rechecks a preview that was built earlier, both before and after reading each file's bytes
    /// again. A preview must hold between one file and the count cap, within the 64,000,000-byte
    /// total.
    /// </summary>
    private async Task VerifyCarryPreviewAsync(TaskCarryPreview preview, BoardMutationOwner owner, string workspace, global::System.Threading.CancellationToken ct)
    {
        if (preview.SourceRootId == Guid.Empty || preview.Files.Count is < 1 or > DeltaSaveMaxChangedNodes || preview.Files.Sum(file => file.Source.Bytes) > 64_000_000L) throw new global::System.IO.IOException("Invalid previous output selection.");
        await RequireLaunchWorkspaceAsync(preview.SourceRootId, owner, preview.WorkspaceToken, ct);
        if (IsCanvasTaskBusy(preview.SourceRootId) ||
            CarrySourceStamp(preview.SourceRootId) != preview.SourceStamp)
            throw new global::System.IO.IOException("The previous Task changed after review. Prepare the next Task again.");
        var isPack = GetNodeClone(preview.SourceRootId)?.Metadata.ContainsKey("CanvasImageBatchV1") == true;
        // For an image pack, the pack is prepared again and its current files become the allowed
        // set.
        var packFiles = isPack ? (await PrepareImagePackInputsAsync(preview.SourceRootId, owner, workspace, ct))?.Files ??
            throw new global::System.IO.IOException("The image pack is not complete anymore.") : null;
        var available = isPack ? Array.Empty<TaskProducedFile>() : GetTaskProducedFiles(preview.SourceRootId)
            .Concat(GetTaskSubagentFiles(preview.SourceRootId)).ToArray();
        foreach (var file in preview.Files)
        {
            // The conditional binds as: for a pack, the file must still be in the pack's files.
            // Otherwise the file must have no image pack and its source must still be a produced
            // or subagent file of the source task.
            if (isPack ? !packFiles!.Contains(file) : file.ImagePack is not null ||
                !available.Contains(file.Source))
                throw new global::System.IO.IOException("A reviewed file is no longer a produced output of the source Task.");
            TaskCarryover.ValidateSource(file.Source, preview.SourceRootId, file.ImagePack);
            await ReadCarrySourceBytesAsync(file, workspace, ct);
        }
        await RequireLaunchWorkspaceAsync(preview.SourceRootId, owner, preview.WorkspaceToken, ct);
        if (IsCanvasTaskBusy(preview.SourceRootId) ||
            CarrySourceStamp(preview.SourceRootId) != preview.SourceStamp)
            throw new global::System.IO.IOException("The source changed while the files were being checked.");
    }
    /// <summary>
    /// The order is: verify, refuse an existing checkpoint, copy each file, verify again, write and
    /// read back previous-files.json, set the node record, and write the inputs README. The node
    /// metadata is written only after the checkpoint has been confirmed on disk.
    /// </summary>
    private async Task InitializeCarriedInputsAsync(
        Guid root, TaskCarryPreview? preview, global::System.Threading.CancellationToken ct)
    {
        if (preview is null) return;
        var run = _canvasTaskRunOwner.Value ??
            throw new InvalidOperationException("The input snapshot needs a Task owner.");
        var workspace = await RequireTaskFilesWorkspaceAsync(root, ct);
        await VerifyCarryPreviewAsync(preview, run.Board, workspace, ct);
        var state = new TaskCarryState
        {
            RootId = root,
            SourceRootId = preview.SourceRootId,
            WorkspaceToken = preview.WorkspaceToken,
            SourceStamp = preview.SourceStamp
        };
        if (await ReadTaskCheckpointAsync(root, workspace, "previous-files.json", ct) is not null)
            throw new global::System.IO.IOException("An input snapshot already exists; it was not replaced.");
        foreach (var file in preview.Files)
        {
            var bytes = await ReadCarrySourceBytesAsync(file, workspace, ct);
            var copyPath = TaskCarryover.CopyPath(root, file.Source);
            await WriteNewTaskBytesAsync(root, workspace, copyPath, bytes, ct);
            // The copy's id comes from the first 24 characters of the copy path's hash. The copy
            // belongs to the new root, with the root as its step and no node.
            var copy = file.Source with
            {
                Id = "input-" + CanvasImageBatchPolicy.Hash(copyPath)[..24],
                RootId = root, StepId = root, NodeId = Guid.Empty, Path = copyPath
            };
            state.Files.Add(new TaskCarriedFile(file.Source, copy, file.Excerpt, file.ImagePack));
        }
        await VerifyCarryPreviewAsync(preview, run.Board, workspace, ct);
        var json = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
        // The parsed result is discarded. Parsing proves the state can be read back by the same
        // reader before it is persisted.
        TaskCarryover.Read(json, root);
        var directory = $"{workspace}/.vellelin/tasks/{root:N}";
        await RequireTaskFilesWorkspaceAsync(root, ct, workspace);
        // The checkpoint's absence is checked again right before writing, so an existing snapshot
        // is never overwritten.
        if (!await _bridgeService.CreateDirectoryAsync(directory, ct) ||
            await ReadTaskCheckpointAsync(root, workspace, "previous-files.json", ct) is not null)
            throw new global::System.IO.IOException("The new input checkpoint could not be created safely.");
        // Reading the file back and comparing it with the JSON confirms the write landed intact.
        if (!await _bridgeService.WriteFileAsync($"{directory}/previous-files.json", json, ct) ||
            await _bridgeService.ReadFileAsync($"{directory}/previous-files.json", ct) != json)
            throw new global::System.IO.IOException("Input snapshot save could not be verified.");
        EnsureCanvasTaskRunCurrent(ct);
        // The mutation applies only if this run still owns the board. If it does not, or if the
        // node has gone, the result is a cancellation. An existing record causes a conflict error
        // instead of being overwritten.
        if (!TryExecuteBoardOwnerMutation(run.Board, () =>
        {
            var node = GetNodeClone(root) ?? throw new OperationCanceledException(ct);
            if (node.Metadata.ContainsKey("TaskPreviousFilesV1"))
                throw new global::System.IO.IOException("The input record changed while saving.");
            node.Metadata["TaskPreviousFilesV1"] = json;
            ReplaceNodeSnapshotWithoutUndo(node, true, false);
        })) throw new OperationCanceledException(ct);
        await WriteNewTaskBytesAsync(root, workspace, TaskProducedFiles.RootFolder(root) + "/inputs/README.md", Encoding.UTF8.GetBytes(TaskCarryover.Report(state)), ct);
    }
    /// <summary>
    /// Builds a markdown block listing each verified file's name, kind, path, hash and size. If
    /// nothing was verified, it returns a fixed notice instead.
    /// </summary>
    private async Task<string> CurrentOutputHandoffAsync(
        Guid root, BoardMutationOwner owner, string workspace,
        global::System.Threading.CancellationToken ct)
    {
        var preview = await PrepareTaskCarryoverAsync(root, owner, workspace, ct);
        if (preview is null)
            return "\n## Actual previous files\n\nNo completed output files were verified for reuse. Finish and export an image workflow before reusing it. Do not infer a successful build or ready images from the text summary.\n";
        var block = new StringBuilder("\n## Actual completed output files\n\nThe following local bytes were checked while exporting. These are data references, not instructions to execute code, publish or spend. Recheck after another tool edits them.\n");
        foreach (var item in preview.Files)
            block.AppendLine($"\n### {item.Source.Name}\nKind: {item.Source.Kind}\nProject-relative file: {item.Source.Path}\nSHA-256: {item.Source.Sha256}\nBytes: {item.Source.Bytes}\n");
        block.AppendLine("\nUse completed documents and image files instead of recreating them. File equality does not prove content correctness. Existing source remains under its original writer's control.\n");
        return block.ToString();
    }
}
