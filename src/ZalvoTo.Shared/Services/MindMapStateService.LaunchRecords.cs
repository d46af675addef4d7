/*
 * Exports a task's outputs into the open workspace as content-hashed markdown files, with
 * workflow.json, scene-layout.json, a README and a manifest, then records the output folder on the
 * root node. It keeps per-project readiness records in a JSON file under the workspace guides
 * folder, using revision and read-back checks. It tracks program-run advances that are in flight
 * so other code can wait for them, and re-checks saved documents against their manifest hashes.
 * _lock guards _programSettlements, _productionFileGate serializes exports and _projectLaunchGate
 * serializes readiness reads and writes. Board-owner and workspace checks repeat around awaits so
 * work begun for one canvas or folder stops when it changes.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Returns without writing when there is no bridge, the owner is stale, the root, task or
    /// workspace is missing, the workspace differs from expectedWorkspace, or the root's
    /// output-folder metadata names any folder other than the default per-task one. With layoutOnly
    /// it writes only scene-layout.json. Cancellation is swallowed when the owner changed or ct was
    /// cancelled. Any other failure becomes a notification instead of propagating.
    /// </summary>
    private async Task WriteProductionFilesAsync(Guid rootId, BoardMutationOwner owner, string? expectedWorkspace, CancellationToken ct, bool layoutOnly = false)
    {
        if (_bridgeService is null || !IsBoardMutationOwnerCurrent(owner)) return;
        // One export at a time; the finally block releases the gate on every exit path, including
        // the early returns inside the try.
        await _productionFileGate.WaitAsync(ct);
        try
        {
            var root = GetNodeClone(rootId);
            if (root is null || !IsBoardMutationOwnerCurrent(owner)) return;
            var workspace = await _bridgeService.GetWorkspaceAsync(ct);
            EnsureIndependentWorkspace(workspace?.RootPath);
            if (string.IsNullOrWhiteSpace(workspace?.RootPath)) return;
            var folder = workspace.RootPath.TrimEnd('/', '\\');
            // Both sides lose trailing separators and are compared ordinally, so "/w/" matches
            // "/w", but paths that differ only in letter case do not.
            if (!string.IsNullOrWhiteSpace(expectedWorkspace) && !string.Equals(folder, expectedWorkspace.TrimEnd('/', '\\'), StringComparison.Ordinal)) return;
            EnsureCanvasTaskRunCurrent(ct);
            var task = GetCanvasTaskPanelSnapshot(rootId);
            var batch = GetCanvasImageBatch(rootId);
            if (task is null) return;
            // A full export is skipped while the image batch is at version 1, but a layout-only
            // write still proceeds.
            if (!layoutOnly && batch?.Version == 1)
                return;
            var dataFolder = $"{folder}/.vellelin/tasks/{rootId:N}";
            var outputFolder = root.Metadata.GetValueOrDefault("ProductionOutputFolder");
            if (string.IsNullOrWhiteSpace(outputFolder))
                outputFolder = $"{folder}/vellelin-output-{rootId:N}";
            // The check compares against the default folder, so a metadata value pointing anywhere
            // else, even another existing folder, stops the export with nothing written.
            if (outputFolder != $"{folder}/vellelin-output-{rootId:N}")
                return;
            // && binds tighter than ||, so the data folder is always created but the output folder
            // is created only for full exports.
            if (!await _bridgeService.CreateDirectoryAsync(dataFolder, ct) || !layoutOnly && !await _bridgeService.CreateDirectoryAsync(outputFolder, ct))
                throw new IOException("Cannot create the Task output folder.");
            EnsureCanvasTaskRunCurrent(ct);
            if (layoutOnly)
            {
                var taskLayout = root.Metadata.GetValueOrDefault("ProductionSceneLayoutV1");
                if (taskLayout is { Length: > 0 })
                    await WriteVerifiedProductionFileAsync(dataFolder + "/scene-layout.json", taskLayout);
                return;
            }
            var files = new List<object>();
            // Writes one text output twice, as latest/<name>.md in the data folder and as
            // <name>-<first 12 hex of SHA-256>.md in the output folder. New content therefore gets
            // a new file and earlier versions remain. Example: title "Original request" becomes
            // "Original-request" and then "Original-request-<12 hex>.md". The entry is added to
            // the manifest even when the files already existed.
            async Task CopyAsync(string id, string title, string content)
            {
                // Blank content adds no manifest entry, so optional sections with nothing to say
                // leave no trace.
                if (!IsBoardMutationOwnerCurrent(owner) || string.IsNullOrWhiteSpace(content))
                    return;
                var clean = OutputPolicy.Sanitize(content);
                // The title is clipped to 38 characters and each run of other characters becomes
                // one '-'. A regex timeout throws into the outer catch and is reported as a
                // notification.
                var safe = Regex.Replace(ProductionSpacePolicy.Clip(title, 38), "[^a-zA-Z0-9_-]+", "-", RegexOptions.None, TimeSpan.FromMilliseconds(50)).Trim('-');
                if (safe.Length == 0) safe = "output";
                var bytes = Encoding.UTF8.GetBytes(clean);
                var hash = ProductionFileVerifier.LowerHex(SHA256.HashData(bytes));
                var short12 = hash[..12];
                var latestPath = dataFolder + $"/latest/{safe}.md";
                var outputNamePath = outputFolder + $"/{safe}-{short12}.md";
                // The id-based path is only compared and probed for existing bytes; this method
                // never writes to it.
                var outputIdPath = outputFolder + $"/{ProductionFileVerifier.SafeFileName(id, "output")}.md";
                // Checked before any write, so a colliding id stops the export with the named file
                // untouched.
                if (outputIdPath == outputNamePath)
                    throw new IOException("The task output identifiers collide. No files were overwritten.");
                // The output counts as present if either the named or the id-based file already
                // holds these exact bytes. The latest copy is checked separately, and if either is
                // missing both are rewritten.
                var outputExists = ProductionFileVerifier.SameCaseFileSync(folder, outputNamePath, bytes)
                                || ProductionFileVerifier.SameCaseFileSync(folder, outputIdPath, bytes);
                var latestExists = ProductionFileVerifier.SameCaseFileSync(folder, latestPath, bytes);
                if (!outputExists || !latestExists)
                {
                    EnsureCanvasTaskRunCurrent(ct);
                    await WriteVerifiedProductionFileAsync(latestPath, clean);
                    await WriteVerifiedProductionFileAsync(outputNamePath, clean);
                }
                // The path is relative to the output folder, which is the form
                // CheckProjectLaunchDocumentsAsync expects when it matches names and hashes.
                files.Add(new { id, path = $"{safe}-{short12}.md", sha256 = hash });
            }

            // The order of these calls sets the order of entries in the manifest's files list.
            await CopyAsync("request", "Original request", task.Request);
            var requestUsage = GetTaskRequestUsage(rootId);
            if (requestUsage is not null)
            {
                await CopyAsync("request-usage", "Recorded request usage", TaskRequestUsagePolicy.Report(requestUsage));
            }
            var completion = CompletionReport(rootId);
            if (!string.IsNullOrEmpty(completion))
            {
                await CopyAsync("completion-checks", "Completion checks and repair history", completion);
            }
            var launchHandoff = ProjectLaunchHandoff(root);
            if (!string.IsNullOrEmpty(launchHandoff))
            {
                await CopyAsync("project-handoff", "Project handoff", launchHandoff);
            }
            // Human-review steps are left out even when completed; partial steps are included.
            foreach (var step in task.Steps.Where(s => s.Status is "completed" or "partial" && s.Kind != "human-review"))
                await CopyAsync(step.Id.ToString("N"), step.Title, step.Result);
            // Analyze steps from the image-batch flow use their string ids directly as output ids.
            if (batch?.Flow is not null)
                foreach (var step in batch.Flow.Steps.Where(s => s.Status == "completed" && s.Kind == "analyze"))
                    await CopyAsync(step.Id, step.Title, step.Result);
            if (task.Status is "completed" or "partial")
                await CopyAsync("result", "Task result", task.Result);

            // The saved task copy has Busy cleared, so the workflow file never records a run as
            // still in progress.
            var workflowData = new
            {
                version = 1,
                task = task with { Busy = false },
                imageBatch = batch
            };
            var workflow = JsonSerializer.Serialize(workflowData, ProductionSpacePolicy.Json);
            await WriteVerifiedProductionFileAsync(dataFolder + "/workflow.json", workflow);
            var sceneLayout = root.Metadata.GetValueOrDefault("ProductionSceneLayoutV1");
            if (sceneLayout is { Length: > 0 })
                await WriteVerifiedProductionFileAsync(dataFolder + "/scene-layout.json", sceneLayout);
            // Carried inputs are verified before their report is written. A verification failure
            // ends the export in the catch, before the README and manifest.
            var carried = ReadCarriedInputs(rootId);
            if (carried is not null)
            {
                await VerifyCarriedInputsAsync(rootId, ct);
                await CopyAsync("reused-inputs", "Reused output files", TaskCarryover.Report(carried));
            }
            // Produced and subagent files are listed in the manifest whatever the status, but each
            // is verified only when the task completed.
            var producedFiles = GetTaskProducedFiles(rootId).Concat(GetTaskSubagentFiles(rootId)).ToArray();
            if (task.Status == "completed")
            {
                foreach (var file in producedFiles)
                    await VerifyTaskFileAsync(file, folder, ct);
            }
            // "verified" is true when the task completed or the image flow reached
            // "flow-completed". A partial task with no finished flow is listed but not marked
            // verified.
            var manifest = JsonSerializer.Serialize(new
            {
                version = 1,
                taskId = rootId,
                status = task.Status,
                verified = task.Status == "completed" || batch?.Stage == "flow-completed",
                files,
                producedFiles,
                carriedFiles = carried?.Files.ToArray() ?? [],
                exportPath = batch?.ExportPath ?? "",
                note = "File verification is not artistic or legal approval. Existing code and assets were not overwritten by this exporter."
            }, ProductionSpacePolicy.Json);
            var readme = $"# VelleLin Task outputs\n\nRead manifest.json for the current files. Markdown files are immutable, content-hashed outputs.\nEarlier versions are retained. Code changes, when authorized, remain in the actual project paths used by Codex.\nImage packs have their own validated manifest. A contract draft needs human/legal review before use.\n";
            // The manifest is written after the README and after every markdown file, so it never
            // lists a file that has not yet been written.
            await WriteVerifiedProductionFileAsync(outputFolder + "/README.md", readme);
            await WriteVerifiedProductionFileAsync(outputFolder + "/manifest.json", manifest);
            // A last currency check, so a run that was replaced does not publish its folder onto
            // the node.
            EnsureCanvasTaskRunCurrent(ct);
            // The output folder is published only after the manifest is written, as the desktop export does.
            TryExecuteBoardOwnerMutation(owner, () =>
            {
                var current = GetNodeClone(rootId);
                if (current != null)
                {
                    // Clearing the save notice here removes any earlier message once the export
                    // finishes.
                    current.Metadata["ProductionOutputFolder"] = outputFolder;
                    current.Metadata["ProductionSaveNotice"] = "";
                    ReplaceNodeSnapshotWithoutUndo(current, true);
                }
                MindMapGenerationChanged?.Invoke();
            });
        }
        catch (OperationCanceledException) when (!IsBoardMutationOwnerCurrent(owner) || ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The notification is posted only if the same board still owns the canvas, with the
            // message clipped by ProductionSpacePolicy.Clip.
            TryExecuteBoardOwnerMutation(owner, () => CreateNotification("Production files were not fully written", ProductionSpacePolicy.Clip(ex.Message), "#FBBF24", rootId));
        }
        finally { _productionFileGate.Release(); }
    }

    /// <summary>
    /// Registers a settlement before advancing and removes it afterward. Settled completes even
    /// when the core run throws, so callers of WaitForProgramSettlementsAsync never wait forever.
    /// CanvasTaskRunsChanged fires after each attempt.
    /// </summary>
    public async Task<TaskBusinessProgramRun> AdvanceTaskBusinessProgramRunAsync(Guid programRootId, Guid runId, CancellationToken ct = default)
    {
        // The board owner is captured at call time, so a settlement stays tied to the canvas that
        // started it.
        var settlement = new ProgramSettlement(programRootId, runId, CaptureBoardMutationOwner());
        lock (_lock) _programSettlements.Add(settlement);
        try { return await AdvanceTaskBusinessProgramRunCoreAsync(programRootId, runId, ct); }
        finally
        {
            lock (_lock) _programSettlements.Remove(settlement);
            settlement.Settled.TrySetResult();
            CanvasTaskRunsChanged?.Invoke();
        }
    }

    private bool HasProgramSettlement(Guid rootId, Guid runId, BoardMutationOwner board)
    {
        // All three must match; a run with the same ids on a different board owner does not count.
        lock (_lock)
            return _programSettlements.Any(s => s.RootId == rootId && s.RunId == runId && s.Board == board);
    }

    private bool HasProgramSettlements
    {
        get { lock (_lock) return _programSettlements.Count > 0; }
    }

    /// <summary>
    /// Only settlements registered when the snapshot is taken are awaited; later ones are not
    /// included. ct cancels the wait, not the advances.
    /// </summary>
    private Task WaitForProgramSettlementsAsync(CancellationToken ct)
    {
        Task[] settled;
        lock (_lock) settled = _programSettlements.Select(s => s.Settled.Task).ToArray();
        return Task.WhenAll(settled).WaitAsync(ct);
    }

    /// <summary>
    /// Returns the workspace root without trailing separators. Owner and panel visibility are
    /// checked both before and after the workspace await, because the canvas can change while it
    /// runs. A null token skips the folder-identity check; otherwise the token recomputed from the
    /// folder must equal the one given.
    /// </summary>
    private async Task<string> RequireLaunchWorkspaceAsync(Guid rootId, BoardMutationOwner owner, string? token, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!IsBoardMutationOwnerCurrent(owner) || !ShouldShowCanvasTaskPanel(rootId))
            throw new OperationCanceledException("The original Task or canvas changed.", ct);
        var workspace = _bridgeService is null ? null : await _bridgeService.GetWorkspaceAsync(ct);
        if (!IsBoardMutationOwnerCurrent(owner) || !ShouldShowCanvasTaskPanel(rootId))
            throw new OperationCanceledException("The original Task or canvas changed.", ct);
        if (string.IsNullOrWhiteSpace(workspace?.RootPath))
            throw new InvalidOperationException("Open a local project folder first.");
        var folder = workspace.RootPath.TrimEnd('/', '\\');
        if (token is not null && ProjectLaunchPolicy.WorkspaceToken(folder) != token)
            throw new InvalidOperationException("The project folder changed. Reopen project readiness before continuing.");
        return folder;
    }

    /// <summary>
    /// An existing entry must be a file of 1 to 128,000 bytes. An existing entry that reads back
    /// blank is an error rather than an empty state, so a later save never replaces a file it could
    /// not read.
    /// </summary>
    private async Task<string?> ReadProjectLaunchStateTextAsync(string folder, CancellationToken ct)
    {
        var entries = await _bridgeService!.ListDirectoryAsync(folder + "/.vellelin/guides", ct) ?? [];
        var entry = entries.FirstOrDefault(f => f.Name == "project-launch-v1.json");
        if (entry is not null && (!entry.IsFile || entry.Size is < 1 or > 128_000))
            throw new IOException("Existing project readiness is invalid or too large. It was not replaced.");
        var text = await _bridgeService.ReadFileAsync(folder + "/.vellelin/guides/project-launch-v1.json", ct);
        if (entry is not null && string.IsNullOrWhiteSpace(text))
            throw new IOException("Existing project readiness could not be read. It was not replaced.");
        return text;
    }

    private async Task<ProjectLaunchState?> ReadProjectLaunchStateAsync(string folder, CancellationToken ct)
    {
        var text = await ReadProjectLaunchStateTextAsync(folder, ct);
        return ProjectLaunchPolicy.Read(text);
    }

    private string ProjectLaunchSourceStamp(Guid rootId)
    {
        var t = GetCanvasTaskPanelSnapshot(rootId);
        // Request and result are joined by a newline before hashing; with no task the stamp is "".
        return t is null ? "" : CanvasImageBatchPolicy.Hash(t.Request + "\n" + t.Result);
    }

    /// <summary>
    /// Reads the state and the top-level listing under the gate, then rechecks the workspace token
    /// so a folder swapped mid-read is not reported. The first workspace check sits outside the
    /// try, so its errors propagate. Later failures return a CanSave=false snapshot with an empty
    /// state, but only while the same owner is current; otherwise the exception escapes.
    /// </summary>
    public async Task<ProjectLaunchSnapshot> GetProjectLaunchSnapshotAsync(Guid rootId, CancellationToken ct = default)
    {
        var owner = CaptureBoardMutationOwner();
        var folder = await RequireLaunchWorkspaceAsync(rootId, owner, null, ct);
        var token = ProjectLaunchPolicy.WorkspaceToken(folder);
        await _projectLaunchGate.WaitAsync(ct);
        try
        {
            var state = await ReadProjectLaunchStateAsync(folder, ct);
            var markers = await _bridgeService!.ListDirectoryAsync(folder, ct);
            await RequireLaunchWorkspaceAsync(rootId, owner, token, ct);
            return new ProjectLaunchSnapshot(rootId, owner.BoardId, folder, token, state, ProjectLaunchPolicy.ProjectMarkers(markers ?? []), 0, folder + $"/vellelin-output-{rootId:N}",
                "Account and launch statuses are your records, not automatic proof. No credentials are read or stored here.", true);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (IsBoardMutationOwnerCurrent(owner))
        {
            // Parser errors get a fixed message instead of the parser's text; other messages are
            // clipped to 240 characters.
            return new(rootId, owner.BoardId, folder, token, new(), [], 0, "", ex is JsonException ? "Existing readiness data could not be read. It was not replaced." : ProductionSpacePolicy.Clip(ex.Message, 240), false);
        }
        finally { _projectLaunchGate.Release(); }
    }

    /// <summary>
    /// Uses two concurrency guards: the stored revision must equal expectedRevision, and the raw
    /// file text must be unchanged between the first read and the write. Example: a view holding
    /// revision 3 saves and the file becomes revision 4; another view still holding 3 then fails
    /// with the refresh message. Only one record is kept per stage, and the saved text is read back
    /// to confirm it.
    /// </summary>
    public async Task<ProjectLaunchSnapshot> SaveProjectLaunchRecordAsync(Guid rootId, string workspaceToken, int expectedRevision, string stage, string status, string note, string link, CancellationToken ct = default)
    {
        note = (note ?? "").Trim();
        link = ProjectLaunchPolicy.SafeLink(link ?? "");
        // Input is normalized and validated before any workspace access, so invalid input never
        // touches the disk.
        ProjectLaunchPolicy.Validate(stage, status, note, link);
        var owner = CaptureBoardMutationOwner();
        var folder = await RequireLaunchWorkspaceAsync(rootId, owner, workspaceToken, ct);
        await _projectLaunchGate.WaitAsync(ct);
        try
        {
            var path = folder + "/.vellelin/guides/project-launch-v1.json";
            var original = await ReadProjectLaunchStateTextAsync(folder, ct);
            var state = ProjectLaunchPolicy.Read(original);
            if (state.Revision != expectedRevision) throw new InvalidOperationException("Project readiness changed in another view. Refresh before saving.");
            state.Records.RemoveAll(r => r.Stage == stage);
            state.Records.Add(new(stage, status, note, link, DateTimeOffset.UtcNow));
            state.Revision++;
            var text = JsonSerializer.Serialize(state, ProductionSpacePolicy.Json);
            // Each filesystem step is preceded by a workspace recheck, because any await could
            // leave a different folder or canvas in place.
            await RequireLaunchWorkspaceAsync(rootId, owner, workspaceToken, ct);
            if (!await _bridgeService!.CreateDirectoryAsync(folder + "/.vellelin/guides", ct)) throw new IOException("Could not create the project readiness folder.");
            await RequireLaunchWorkspaceAsync(rootId, owner, workspaceToken, ct);
            var current = await _bridgeService.ReadFileAsync(path, ct);
            // String equality against the first read detects edits made elsewhere after the
            // revision check. A state that reads the same both times passes.
            if (current != original) throw new InvalidOperationException("The readiness file changed externally. Nothing was overwritten; refresh first.");
            if (!await _bridgeService.WriteFileAsync(path, text, ct)) throw new IOException("Project readiness was not saved.");
            await RequireLaunchWorkspaceAsync(rootId, owner, workspaceToken, ct);
            // The saved text is read back and must match exactly, or the save reports failure.
            if (await _bridgeService.ReadFileAsync(path, ct) != text) throw new IOException("Project readiness could not be verified after saving.");
            var markers = await _bridgeService.ListDirectoryAsync(folder, ct);
            await RequireLaunchWorkspaceAsync(rootId, owner, workspaceToken, ct);
            return new(rootId, owner.BoardId, folder, workspaceToken, state, ProjectLaunchPolicy.ProjectMarkers(markers ?? []), 0, folder + $"/vellelin-output-{rootId:N}", "Saved to this project. Existing running Tasks keep their original context; new Tasks receive the latest records.", true);
        }
        finally { _projectLaunchGate.Release(); }
    }

    /// <summary>
    /// Runs only inside a task run that has a production workspace. The snapshot read is limited to
    /// 5 seconds through a linked source. A timeout is swallowed, cancellation of ct is rethrown,
    /// and other errors are ignored. The brief is stored only when the snapshot can save and its
    /// token matches the run's own workspace, so a folder opened later is never captured.
    /// </summary>
    private async Task CaptureProjectLaunchContextAsync(Guid rootId, CancellationToken ct)
    {
        var run = _canvasTaskRunOwner.Value;
        if (run is null || string.IsNullOrWhiteSpace(run.ProductionWorkspace)) return;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            var snapshot = await GetProjectLaunchSnapshotAsync(rootId, timeout.Token);
            EnsureCanvasTaskRunCurrent(ct);
            if (!snapshot.CanSave || snapshot.WorkspaceToken != ProjectLaunchPolicy.WorkspaceToken(run.ProductionWorkspace)) return;
            var json = JsonSerializer.Serialize(new ProjectLaunchContext(ProjectLaunchPolicy.ForTaskContext(snapshot.State), snapshot.ProjectMarkers), ProductionSpacePolicy.Json);
            TryExecuteBoardOwnerMutation(run.Board, () =>
            {
                var root = GetNodeClone(rootId); if (root is null) return;
                root.Metadata["TaskProjectBriefV1"] = json; ReplaceNodeSnapshotWithoutUndo(root, true, false);
            });
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        catch (OperationCanceledException) { throw; }
        catch { } // Missing project surfaces never block creative execution.
    }

    private ProjectLaunchContext? ReadTaskProjectLaunchContext(NodeModel? root)
    {
        // Blank or oversized briefs (over 40,000 characters) are treated as absent.
        var raw = root?.Metadata.GetValueOrDefault("TaskProjectBriefV1");
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 40_000) return null;
        try
        {
            var ctx = JsonSerializer.Deserialize<ProjectLaunchContext>(raw, ProductionSpacePolicy.Json);
            // More than 40 markers, or a null marker list, rejects the whole context.
            if (ctx is null || ctx.Markers is null || ctx.Markers.Count > 40) return null;
            _ = ProjectLaunchPolicy.Read(JsonSerializer.Serialize(ctx.State, ProductionSpacePolicy.Json)); // normalize + reject unsafe values
            return ctx;
        }
        catch { return null; }
    }

    /// <summary>
    /// Concatenates, in order, an optional preparation-only directive, an optional isolated-launch
    /// directive, the carryover context, and then the readiness brief or a fallback that forbids
    /// invented facts. The metadata flags count only when they equal the exact string "true".
    /// Example: both flags "true" and no stored brief give two directive lines, the carryover text,
    /// then the fallback sentence.
    /// </summary>
    private string ProjectLaunchPlannerContext()
    {
        var run = _canvasTaskRunOwner.Value;
        var ctx = run is null ? null : ReadTaskProjectLaunchContext(GetNodeClone(run.RootId));
        var preparationOnly = run is not null
            && GetNodeClone(run.RootId)?.Metadata.GetValueOrDefault("TaskPreparationOnlyV1") == "true"
            ? "PREPARATION ONLY: do not include execute jobs or source-code edits; validate/revise must be content-only. Image production may use its normal explicit approval.\n"
            : "";
        var isolated = run is not null
            && GetNodeClone(run.RootId)?.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") == "true"
            ? "ISOLATED LAUNCH PACKAGE: code executes in a new Task-owned site subfolder. Produce actual self-contained index.html + local PNG assets; no package installs, no deployment. Initial code, image generation and copy can run in parallel; integrate actual images only after image-generate -> execute dependency. Validate local files/links, then deliver.\n"
            : "";
        var carryover = run is null ? "" : TaskCarryoverContext(run.RootId);
        return preparationOnly + isolated + carryover + (ctx is null ? "No checked project-readiness context supplied. Do not invent existing accounts, files or successful checks." : ProjectLaunchPolicy.Brief(ctx.State, ctx.Markers));
    }

    private string? ProjectLaunchHandoff(NodeModel? root)
    {
        var ctx = ReadTaskProjectLaunchContext(root);
        // The request text falls back from the stored user request to the node's response, then to
        // "".
        return ctx is null ? null : ProjectLaunchPolicy.Handoff(ctx.State, ctx.Markers, TryGetNodeMetadata(root, "CanvasTaskUserRequest") ?? root?.Response ?? "");
    }

    /// <summary>
    /// Requires the same board as the snapshot and checks the default output folder. A missing
    /// manifest, or one that is not a file or exceeds 128,000 bytes, returns 0 with a notice
    /// instead of an error. Every listed file must pass, or the catch reports 0, so a partial count
    /// is never returned.
    /// </summary>
    public async Task<ProjectLaunchSnapshot> CheckProjectLaunchDocumentsAsync(ProjectLaunchSnapshot original, CancellationToken ct = default)
    {
        var owner = CaptureBoardMutationOwner();
        if (owner.BoardId != original.BoardId) throw new InvalidOperationException("The canvas changed.");
        var folder = await RequireLaunchWorkspaceAsync(original.RootId, owner, original.WorkspaceToken, ct);
        var output = folder + $"/vellelin-output-{original.RootId:N}";
        try
        {
            var listing = await _bridgeService!.ListDirectoryAsync(output, ct) ?? [];
            if (listing.FirstOrDefault(f => f.Name == "manifest.json" && f.IsFile && f.Size <= 128_000) is null)
                return original with { VerifiedDocuments = 0, Notice = "No completed document manifest exists yet. This does not mean the project is ready to launch." };
            var text = await _bridgeService.ReadFileAsync(output + "/manifest.json", ct);
            if (text is null || text.Length > 128_000) throw new IOException("The output manifest could not be checked.");
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A taskId that is not a GUID throws inside GetGuid and ends in the catch as an error
            // notice. More than 160 entries are rejected.
            if (!root.TryGetProperty("taskId", out var manifestTask) || manifestTask.GetGuid() != original.RootId || !root.TryGetProperty("files", out var fileList) || fileList.ValueKind != JsonValueKind.Array || fileList.GetArrayLength() > 160)
                throw new IOException("The output manifest does not belong to this Task.");
            var count = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in fileList.EnumerateArray())
            {
                var name = item.GetProperty("path").GetString() ?? "";
                var hash = item.GetProperty("sha256").GetString() ?? "";
                // Names must be up to 65 characters, a dash, 12 lowercase hex digits and ".md".
                // Hashes must be 64 characters, names are not repeated ignoring case, and the file
                // must appear in the listing at 1,000,000 bytes or less.
                if (!Regex.IsMatch(name, @"^[a-zA-Z0-9_\-]{1,65}-[a-f0-9]{12}\.md$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(50)) || hash.Length != 64 || !seen.Add(name)
                    || !listing.Any(f => f.Name == name && f.IsFile && f.Size <= 1_000_000)) throw new IOException("An output file is missing, too large or has an invalid path.");
                // The workspace is rechecked before each file read, so a folder swap partway
                // through aborts the check.
                await RequireLaunchWorkspaceAsync(original.RootId, owner, original.WorkspaceToken, ct);
                var body = await _bridgeService.ReadFileAsync(output + "/" + name, ct);
                // The body is hashed with CanvasImageBatchPolicy.Hash and must equal the manifest
                // value exactly.
                if (body is null || body.Length > 1_000_000 || CanvasImageBatchPolicy.Hash(body) != hash) throw new IOException("An output changed or is missing. Previous verification is no longer valid.");
                count++;
            }
            await RequireLaunchWorkspaceAsync(original.RootId, owner, original.WorkspaceToken, ct);
            return original with { VerifiedDocuments = count, Notice = $"{count} document file(s) match their saved hashes. This checks file bytes only, not build success, payment readiness or content accuracy." };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return original with { VerifiedDocuments = 0, Notice = ProductionSpacePolicy.Clip(ex is JsonException ? "The output manifest is invalid." : ex.Message, 260) }; }
    }
}
