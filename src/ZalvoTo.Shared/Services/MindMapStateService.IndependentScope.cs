/*
 * Exports a finished image batch as a folder of hash-verified PNGs plus README and manifest, and
 * prepares such an exported pack for reuse as carried inputs by checking it again. It also governs
 * independent Task runs: it cancels interrupted proxy nodes, checks planned steps against the text
 * or production policy, and pins each code or image request to the Task folder with fixed sandbox,
 * network and approval settings. The shared fields `_independentTextRunner`,
 * `_independentProduction` and `_canvasTaskRunOwner` decide which rules apply, and semaphores
 * track whether independent work is still running.
 */
using Supabase;
using System.Security.Cryptography;
using System.Buffers;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using Path = System.IO.Path;
using File = System.IO.File;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    // Create and verify files that a previous version failed to externalize.
    // A failed marker write is deliberately retried although the node remains
    // complete; the node stays completed while its retryable save result stays Error.
    private async Task ExportCanvasImageBatchAsync(Guid rootId, CanvasImageBatch state, CancellationToken ct)
    {
        // A task-flow batch is checked by the flow policy and a plain batch by the image-batch
        // policy, so each batch kind must pass its own export rule before anything is written.
        if (CanvasTaskFlowPolicy.IsFlow(state) ? !CanvasTaskFlowPolicy.CanExport(state) : !CanvasImageBatchPolicy.CanExport(state)) throw new InvalidOperationException("This export is not authorized or its image files are not ready.");
        await RequireImageBatchWorkspaceAsync(state, ct);
        EnsureImageBatch(rootId, state, ct);
        // Stage is set, published and checkpointed before any file work, so an export stopped
        // midway stays saved as "exporting" rather than looking finished.
        state.Stage = "exporting";
        PublishImageBatch(rootId, state, ct, false, false);
        await CheckpointImageBatchAsync(rootId, state, ct);
        // A new Guid in the folder name makes each export land in a fresh folder, so a repeated
        // export never overwrites an earlier pack; "N" formatting keeps both ids as plain hex with
        // no dashes.
        var target = $"{state.Workspace.TrimEnd('/', '\\')}/vellelin-assets-{rootId:N}-{Guid.NewGuid():N}";
        if (!await _bridgeService.CreateDirectoryAsync(target, ct)) throw new InvalidOperationException("Could not create a new export folder.");
        // Verify every source before copying or publishing the manifest.
        foreach (var item in state.Items)
        {
            // Sources are read through the verified reader one item at a time; any failure throws
            // before the manifest exists, so a partial folder never carries a completion manifest.
            var bytes = await ReadVerifiedBatchImageAsync(rootId, state, item, ct);
            var destination = target + "/" + item.Key + ".png";
            // The batch is checked again after each awaited bridge call, so a batch that changed
            // or was stopped during the read halts the export here.
            EnsureImageBatch(rootId, state, ct);
            if (!await _bridgeService.WriteFileBytesAsync(destination, bytes, ct)) throw new InvalidOperationException("Export file write failed. No completion manifest was published.");
            // Read the written bytes back and verify their hash before continuing.
            var copy = await _bridgeService.ReadFileBytesAsync(destination, ct);
            EnsureImageBatch(rootId, state, ct);
            // A missing read-back and a hash mismatch both count as failure, so every copy on disk
            // is byte-for-byte what was verified.
            if (copy == null || CanvasImageBatchPolicy.Hash(copy) != item.Sha256) throw new InvalidOperationException("Export file verification failed. No completion manifest was published.");
        }
        // The handoff text differs by kind: flow packs state that only entries with
        // reviewedByUser=true got separate visual approval, while plain batches are described as
        // approved.
        var claim = CanvasTaskFlowPolicy.IsFlow(state) ? "This STATIC PNG pack was produced by the user-authorized AI workflow. Only reviewedByUser=true entries received separate visual approval." : "This is an approved STATIC PNG asset pack from VelleLin.";
        // Each item becomes one bullet, e.g. "- `logo.png`: Logo; 512x512; icon;
        // transparent=True", listed in the same order as the manifest entries.
        var markdown = $"# {state.Title}\n\n{claim}\n\n{state.Style}\n\nUse only files listed in manifest.json. Existing source code was not modified.\nOriginal request: {state.Objective}\n\n" + string.Join("\n", state.Items.Select(i => $"- `{i.Key}.png`: {i.Name}; {i.Width}x{i.Height}; {i.Category}; transparent={i.Transparent}"));
        if (!await _bridgeService.WriteFileAsync(target + "/README.md", markdown, ct)) throw new InvalidOperationException("Could not write the handoff instructions.");
        EnsureImageBatch(rootId, state, ct);
        // The manifest is written last, after every image and the README
        // are already present and verified.
        var manifest = JsonSerializer.Serialize(new
        {
            version = 1,
            completed = true,
            taskId = rootId,
            createdAt = DateTimeOffset.UtcNow,
            title = state.Title,
            style = state.Style,
            samplesApproval = state.SamplesApproval,
            images = state.Items.Select(i => new
            {
                key = i.Key,
                name = i.Name,
                category = i.Category,
                file = i.Key + ".png",
                width = i.Width,
                height = i.Height,
                transparent = i.Transparent,
                sha256 = i.Sha256,
                sourceNodeId = i.OutputNodeId,
                reviewedByUser = i.Approved
            })
        }, CanvasImageBatchPolicy.Json);
        // Workspace and batch are confirmed once more just before the manifest is written, because
        // the README write above was another await in which either could change.
        await RequireImageBatchWorkspaceAsync(state, ct);
        EnsureImageBatch(rootId, state, ct);
        var manifestWritten = await _bridgeService.WriteFileAsync(target + "/manifest.json", manifest, ct);
        var verifiedManifest = manifestWritten;
        // The manifest is read back and compared as a string with the serialized text; a failed
        // write skips the read and leaves verification false.
        if (verifiedManifest) verifiedManifest = await _bridgeService.ReadFileAsync(target + "/manifest.json", ct) == manifest;
        if (!verifiedManifest) throw new InvalidOperationException("Could not verify the completion manifest.");
        EnsureImageBatch(rootId, state, ct);
        // Path, stage and cleared error are set only after the manifest is verified, so "exported"
        // always means a complete, checked folder.
        state.ExportPath = target; state.Stage = "exported"; state.Error = "";
        PublishImageBatch(rootId, state, ct, false, false); await CheckpointImageBatchAsync(rootId, state, ct);
    }

    /// <summary>
    /// Returns null when the batch was never finished and exported; throws when the saved state,
    /// workspace or pack files cannot back a reuse.
    /// </summary>
    private async Task<TaskCarryPreview?> PrepareImagePackInputsAsync(Guid root, BoardMutationOwner owner, string workspace, CancellationToken ct)
    {
        var state = GetCanvasImageBatch(root) ?? throw new IOException("The saved image workflow is unreadable. It was not replaced.");
        if (IsCanvasTaskBusy(root)) throw new InvalidOperationException("Wait until this image Task stops before reusing it.");
        // Version 1 batches count as done when exported and still exportable; later versions need
        // stage "flow-completed", every flow step completed and flow authorization.
        var exported = state.Version == 1
            ? state.Stage == "exported" && CanvasImageBatchPolicy.CanExport(state)
            : state.Stage == "flow-completed" && state.Flow.Steps.All(s => s.Status == MediaGenerationStatusCompleted) && CanvasTaskFlowPolicy.Authorized(state);
        if (!exported) return null;
        // A finished flow can still have no export path, which is rejected here because reuse
        // reads files from that folder.
        if (state.ExportPath.Length == 0) throw new InvalidOperationException("This image workflow did not export a pack. Export the finished images before reusing them.");
        if (state.Items.Count == 0 || state.Items.Any(i => i.Status != "ready" || !i.Validated || i.OutputNodeId == Guid.Empty)) throw new IOException("The image pack contains unfinished or unverified images.");
        await RequireLaunchWorkspaceAsync(root, owner, ProjectLaunchPolicy.WorkspaceToken(workspace), ct);
        // Reuse is allowed only from the project whose workspace token matches the one saved on
        // the batch.
        if (ProjectLaunchPolicy.WorkspaceToken(state.Workspace) != ProjectLaunchPolicy.WorkspaceToken(workspace)) throw new IOException("Open the original image-pack project before reusing its files.");
        // The stamp is taken before the slow reads and compared again at the end, so any change to
        // the source workflow during preparation is caught.
        var stamp = CarrySourceStamp(root);
        var folder = TaskImagePackInputs.Folder(workspace, state.ExportPath, root);
        // Validate the manifest before including unrelated folder files.
        var listing = await _bridgeService.ListDirectoryAsync(workspace + "/" + folder, ct) ?? throw new IOException("The exported image folder cannot be read.");
        var manifestEntry = listing.SingleOrDefault(f => f.Name == "manifest.json" && f.IsFile);
        // The manifest must be one file between 2 and 100000 bytes; a missing or oversized
        // manifest stops the read before its contents are loaded.
        if (manifestEntry == null || manifestEntry.Size < 2 || manifestEntry.Size > 100000) throw new IOException("The image pack has no bounded completion manifest.");
        var manifest = await _bridgeService.ReadFileAsync(workspace + "/" + folder + "/manifest.json", ct) ?? throw new IOException("The image-pack manifest cannot be read.");
        // Only file entries are mapped name to size with ordinal comparison, giving the parser
        // exact names and sizes to check the manifest against.
        IReadOnlyList<TaskCarryFile> candidates = TaskImagePackInputs.Parse(manifest, state, root, folder, listing.Where(f => f.IsFile).ToDictionary(f => f.Name, f => f.Size, StringComparer.Ordinal));
        // The total declared size is capped: three files of 30,000,000 bytes each sum to
        // 90,000,000, above 64,000,000, and are refused.
        if (candidates.Sum(f => f.Source.Bytes) > 64000000L) throw new IOException("This exported pack exceeds the current 64 MB reuse limit.");
        // Every candidate is fully read and verified now; the returned bytes are discarded, and
        // only the checks matter here.
        foreach (var file in candidates) await ReadCarrySourceBytesAsync(file, workspace, ct);
        await RequireLaunchWorkspaceAsync(root, owner, ProjectLaunchPolicy.WorkspaceToken(workspace), ct);
        // A busy Task or a different stamp means the workflow moved during the reads, so the
        // preview is refused instead of describing stale files.
        if (IsCanvasTaskBusy(root) || CarrySourceStamp(root) != stamp) throw new IOException("The source image workflow changed. Review it again.");
        return new TaskCarryPreview(root, ProjectLaunchPolicy.WorkspaceToken(workspace), stamp, candidates);
    }

    /// <summary>
    /// Files that are not from an image pack go through the general task-file check; pack files are
    /// checked against the pack folder listing, the reviewed manifest hash and the recorded size
    /// and hash.
    /// </summary>
    private async Task<byte[]> ReadCarrySourceBytesAsync(TaskCarryFile file, string workspace, CancellationToken ct)
    {
        // Validation against the file's own root and pack data runs before any path from the
        // source is used.
        TaskCarryover.ValidateSource(file.Source, file.Source.RootId, file.ImagePack);
        if (file.ImagePack is not { } pack) return await VerifyTaskFileAsync(file.Source, workspace, ct);
        // The mutation owner is captured once so both workspace checks in this method use the same
        // owner.
        var owner = CaptureBoardMutationOwner();
        await RequireLaunchWorkspaceAsync(file.Source.RootId, owner, ProjectLaunchPolicy.WorkspaceToken(workspace), ct);
        var dir = workspace + "/" + pack.Folder;
        var listing = await _bridgeService.ListDirectoryAsync(dir, ct) ?? throw new IOException("The original image pack is unavailable.");
        var manifestEntry = listing.SingleOrDefault(e => e.Name == "manifest.json" && e.IsFile);
        var pngEntry = listing.SingleOrDefault(e => e.Name == pack.ItemKey + ".png" && e.IsFile);
        // A missing PNG gives a null size, which never equals the recorded byte count, so an
        // absent image throws just as a resized one does.
        if (manifestEntry == null || manifestEntry.Size < 2 || manifestEntry.Size > 100000 || pngEntry?.Size != file.Source.Bytes) throw new IOException("A selected image or its manifest changed after review.");
        var manifest = await _bridgeService.ReadFileAsync(dir + "/manifest.json", ct);
        // The manifest's hash must match the hash stored at review time, so any edit to the
        // manifest after review blocks the copy.
        if (manifest == null || manifest.Length > 100000 || CanvasImageBatchPolicy.Hash(manifest) != pack.ManifestSha256) throw new IOException("The reviewed image-pack manifest changed. Nothing was copied or generated from it.");
        var bytes = await _bridgeService.ReadFileBytesAsync(workspace + "/" + file.Source.Path, ct);
        // The workspace is confirmed again after the reads, since the project may have switched
        // while they were awaited.
        await RequireLaunchWorkspaceAsync(file.Source.RootId, owner, ProjectLaunchPolicy.WorkspaceToken(workspace), ct);
        if (bytes == null || bytes.Length != file.Source.Bytes || CanvasImageBatchPolicy.Hash(bytes) != file.Source.Sha256) throw new IOException("An exported image no longer matches the reviewed version.");
        // The last check confirms the bytes form a PNG with the reviewed width and height.
        TaskImagePackInputs.VerifyPng(bytes, file.Source.Width, file.Source.Height);
        return bytes;
    }

    /// <summary>
    /// Returns the preview unchanged when no paths are given; otherwise it narrows the preview to
    /// the chosen files, in the caller's order.
    /// </summary>
    private static TaskCarryPreview SelectCarriedFiles(TaskCarryPreview preview, IReadOnlyList<string>? paths)
    {
        // Null means the complete delivered or verified boundary. An explicit
        // empty selection is invalid because the Task was already prepared.
        if (paths is null) return preview;
        // Duplicates are caught by comparing the distinct count: ["a.png","a.png"] gives 1 against
        // 2 and is rejected, as are empty, blank or over-limit selections.
        if (preview is null || paths.Count is < 1 or > DeltaSaveMaxChangedNodes || paths.Any(string.IsNullOrWhiteSpace) || paths.Distinct(StringComparer.Ordinal).Count() != paths.Count) throw new InvalidOperationException("Select at least one listed file to reuse, or prepare a different Task.");
        var allowed = preview.Files.ToDictionary(f => f.Source.Path, StringComparer.Ordinal);
        // ToArray runs the lambda for every path at once, so one unknown path throws before the
        // preview is copied.
        var chosen = paths.Select(p => allowed.TryGetValue(p, out var file) ? file : throw new IOException("A selected input is not in the reviewed file list.")).ToArray();
        return preview with { Files = chosen };
    }

    /// <summary>
    /// Returns true when at least one node's metadata was changed, so the caller can tell whether
    /// anything needs saving.
    /// </summary>
    private bool RecoverIndependentProxyNodes(IReadOnlyList<NodeModel> nodes)
    {
        var recovered = false;
        foreach (var node in nodes.Where(n => n.Metadata.ContainsKey("IndependentTaskExecutionV1") && CanvasTaskOutcomePolicy.State(n) is "planning" or "running"))
        {
            var host = GetIndependentTask(node.Id);
            // A node whose host runtime is still running it is left alone; only stale planning or
            // running states are marked cancelled.
            if (host is not null && host.Runtime.IsCanvasTaskBusy(node.Id)) continue;
            node.Metadata["AutomationRunState"] = "cancelled";
            node.Metadata["AutomationLastRunStatus"] = "cancelled";
            node.Metadata["AutomationLastRunStatusLabel"] = "Saved independent Task — open its record";
            node.Metadata["AutomationLastRunError"] = "The execution record must be read before deciding what remains. No work was repeated.";
            recovered = true;
        }
        return recovered;
    }
    private void ValidateIndependentTaskPlan(IReadOnlyList<NodeModel> nodes)
    {
        // Without the independent runner, plans are not restricted here.
        if (!_independentTextRunner) return;
        foreach (var node in nodes)
        {
            var kind = NormalizeBusinessAutomationKind(node.Metadata.GetValueOrDefault("AutomationInferredKind") ?? node.Metadata.GetValueOrDefault("AutomationNodeKind"));
            // A revise step is exempt only when it is an owned correction from text validation;
            // any other revise must pass the kind policy.
            if (kind == "revise" && IsOwnedTextValidationCorrectionRevise(node)) continue;
            if (!(_independentProduction is null ? IndependentTaskPolicy.AllowedKind(kind) : IndependentProductionPolicy.AllowedKind(kind))) throw new InvalidOperationException("Independent " + (_independentProduction is null ? "text" : "local production") + " mode cannot run '" + kind + "'. No steps were started.");
        }
        if (_independentProduction is null) return;
        // Production validation assumes an owned run, and the scope receipt on that run's root is
        // checked before counting steps.
        var root = _canvasTaskRunOwner.Value!.RootId;
        EnsureIndependentProductionScope(root);
        var images = nodes.Where(n => ObjectiveStep(n) == "image-generate").ToArray();
        // Image counts are summed across steps: two image-generate steps asking for 3 images each
        // make 6, which fails a limit of 5.
        if (images.Sum(n => ResolveCanvasTaskImageCount(ResolveBusinessAutomationInstruction(n))) > _independentProduction.MaxImageRequests) throw new InvalidOperationException("The planned PNG count exceeds the reviewed image limit. No generated step was started.");
        var writers = nodes.Where(n => ObjectiveStep(n) is "execute" or "revise").ToArray();
        var checks = nodes.Where(n => ObjectiveStep(n) == "validate").ToArray();
        // The plan needs at least one writer and one validate step, exactly one output, every
        // writer reaching a validate step, and every image step reaching the output.
        var outputs = nodes.Where(n => ObjectiveStep(n) == "output").ToArray();
        List<BusinessAutomationEdge> edges;
        // Edges are copied under `_lock` so the reachability checks work on a stable snapshot.
        lock (_lock) edges = GetBusinessAutomationEdgesLocked().Where(IsBusinessAutomationFlowEdge).ToList();
        // A final output may come from any artifact path. Its quality contract
        // is precisely what requires a separate verification after writing.
        if (writers.Length == 0 || checks.Length == 0 || outputs.Length != 1 || writers.Any(w => !Reaches(edges, w.Id, checks)) || images.Any(i => !Reaches(edges, i.Id, outputs))) throw new InvalidOperationException("Local production needs actual implementation, image integration and a following validation before final delivery. No steps were started.");
    }
    /// <summary>
    /// Throws unless production permission exists, passes its policy check and matches the receipt
    /// saved on the root node.
    /// </summary>
    private void EnsureIndependentProductionScope(Guid root)
    {
        if (_independentProduction is null) throw new InvalidOperationException("Independent text work has no production permission.");
        IndependentProductionPolicy.Validate(_independentProduction);
        // The Guid argument alone is not proof. The scope and identical
        // metadata are the receipt issued for this user-saved boundary.
        var node = GetNodeClone(root) ?? throw new IOException("The production root is missing.");
        // The root must carry the hash of the current production policy and the isolated-launch
        // flag "true"; a changed policy changes the hash and fails.
        if (node.Metadata.GetValueOrDefault("IndependentLocalProductionV1") != IndependentProductionPolicy.Hash(_independentProduction) || node.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") != "true") throw new IOException("The reviewed production boundary changed. No request is permitted.");
    }
    /// <summary>
    /// Checks the request kind, then rewrites the working folder, sandbox, network, approval and
    /// thread fields in place so the request cannot carry the caller's own settings.
    /// </summary>
    private async Task ApplyIndependentRequestBoundaryAsync(NodeModel node, BridgeCodexRunRequest request, CancellationToken ct)
    {
        // A full request also carries side-effect controls. The kind and
        // workspace alone could otherwise run as the user's Task.
        if (node?.Metadata.ContainsKey("IndependentTaskExecutionV1") ?? false) throw new InvalidOperationException("This Task has its own execution host. Open its independent Task view instead of running a second canvas execution.");
        // Once the proxy check above passes, requests outside the independent runner go through
        // unchanged.
        if (!_independentTextRunner) return;
        var kind = request.NodeKind?.Trim().ToLowerInvariant();
        var production = _independentProduction is not null;
        // The kind is trimmed and lowercased; it is outside unless it is an owned correction
        // revise, a policy-allowed kind, "graph-planner" or "subagent".
        var outside = !(kind == "revise" && IsOwnedTextValidationCorrectionRevise(node)) && !(production ? IndependentProductionPolicy.AllowedKind(kind) : IndependentTaskPolicy.AllowedKind(kind)) && kind is not ("graph-planner" or "subagent");
        // Production mode additionally admits "task-mixed-image-plan"; anything else outside
        // throws.
        if (outside && !(production && kind == "task-mixed-image-plan")) throw new InvalidOperationException("This operation is outside the reviewed independent work.");
        var owner = _canvasTaskRunOwner.Value ?? throw new InvalidOperationException("Independent requests require an owned Task run.");
        // Final admission keeps its saved independent request allowance even
        // after its own bridge reachability check has completed.
        if (!HasCurrentRequestAllowance) throw new InvalidOperationException("Independent work cannot run without its saved request allowance.");
        var workspace = await _bridgeService.GetWorkspaceAsync(ct);
        // The workspace check, run currency and production scope are checked in turn before any
        // path is built from the workspace.
        EnsureIndependentWorkspace(workspace?.RootPath);
        EnsureCanvasTaskRunCurrent(ct);
        if (production) EnsureIndependentProductionScope(owner.RootId);
        var graphPath = workspace!.RootPath.TrimEnd('/', '\\') + "/" + TaskProducedFiles.RootFolder(owner.RootId);
        // Work runs only inside its Task folder; arbitrary controls, URLs,
        // scope changes and local execution under the broad project cannot be smuggled in.
        var isolated = production && kind is "execute" or "revise" or "validate";
        var productionWrite = production && kind is "execute" or "revise";
        if (isolated)
        {
            var sitePath = graphPath + "/site";
            // Slashes are normalized before comparing, so "C:\p\site" matches "C:/p/site"; the
            // prompt must also begin with the isolated-site marker.
            if (request.WorkingDir?.Replace('\\', '/') != sitePath.Replace('\\', '/') || !request.Prompt.StartsWith("VELLELIN_ISOLATED_LAUNCH_SITE_V1\n", StringComparison.Ordinal)) throw new InvalidOperationException("Only the existing isolated-site executor may run production code.");
            // Both working-directory fields are set to the canonical site path, whatever spelling
            // the caller used.
            request.WorkingDir = sitePath;
            request.WorkingDirectory = sitePath;
        }
        else
        {
            request.WorkingDir = graphPath;
            request.WorkingDirectory = graphPath;
        }
        // Only execute and revise get write access; validate runs in the site folder read-only.
        request.Sandbox = productionWrite ? "workspace_write" : "read_only";
        request.SandboxMode = productionWrite ? "workspace-write" : "read-only";
        request.NetworkAccessEnabled = false;
        request.WebSearchMode = "disabled";
        request.ApprovalPolicy = "never";
        // Clearing the thread id keeps the caller from supplying a thread for this request.
        request.ThreadId = null;
        // Instructions are appended, so the isolated-site marker checked above stays at the start
        // of the prompt.
        request.Prompt += "\n\n" + (production ? IndependentProductionPolicy.Instructions(_independentProduction!) : "This is an independent supplied-text Task. Allowed job kinds: analyze, create, validate, output, human-review only. Use only the supplied objective and reference text. Produce actual written content; final output is saved by the app as Markdown. Do not request code execution, browsing, image/video generation, file edits, publication, credentials or account actions. When a goal needs an unavailable action, explain that limit and ask the owner at a human-review step; do not claim that action happened. Make concrete self-contained assignments and true dependencies. Return a small finite workflow, with final content review and usable output.");
        await CheckpointIndependentExecutionAsync(ct);
    }
    private async Task ValidateIndependentImageRequestAsync(NodeModel node, BridgeCodexImageRequest request, CancellationToken ct)
    {
        if (node?.Metadata.ContainsKey("IndependentTaskExecutionV1") ?? false) throw new InvalidOperationException("A canvas pointer cannot generate images.");
        if (!_independentTextRunner) return;
        var owner = _canvasTaskRunOwner.Value ?? throw new InvalidOperationException("Independent images require an owned run.");
        EnsureIndependentProductionScope(owner.RootId);
        // The image request must belong to a step of this run's root marked image-generate, use
        // the reviewed model and quality, have a nonzero image limit and hold a current allowance.
        if (_independentProduction!.MaxImageRequests == 0 || node is null || TaskRootFor(node) != owner.RootId || NormalizeBusinessAutomationKind(node.Metadata.GetValueOrDefault("AutomationInferredKind")) != "image-generate" || request.Model != _independentProduction.ImageModel || request.Quality != _independentProduction.ImageQuality || !HasCurrentRequestAllowance) throw new InvalidOperationException("This image request is outside the reviewed production permission.");
        var workspace = await _bridgeService.GetWorkspaceAsync(ct);
        EnsureIndependentWorkspace(workspace?.RootPath);
        // Image work is written under the Task's own produced-files folder, never the workspace
        // root.
        request.WorkingDir = workspace!.RootPath.TrimEnd('/', '\\') + "/" + TaskProducedFiles.RootFolder(owner.RootId);
        EnsureCanvasTaskRunCurrent(ct);
        await CheckpointIndependentExecutionAsync(ct);
    }
    /// <summary>
    /// Trailing separators are trimmed on both sides, so "/p/" and "/p" match; the check applies
    /// only when the independent runner is active.
    /// </summary>
    private void EnsureIndependentWorkspace(string? path)
    { if (_independentTextRunner && path?.TrimEnd('/', '\\') != _independentExpectedWorkspace?.TrimEnd('/', '\\')) throw new IOException("Open this Task's original project folder before continuing. No work was transferred to another project."); }
    // Independent work remains while an admission or host slot is taken, or
    // while any independent session still has active Tasks or has not completed.
    public bool HasIndependentWork
    {
        get
        {
            // A taken admission slot, or a host-slot count below two, counts as work in progress
            // without looking at sessions.
            if (_independentAdmission.CurrentCount == 0 || _independentHostSlots.CurrentCount < 2)
                return true;
            return IndependentTasks.Any(s =>
                s.Runtime.ActiveCanvasTasks.Count > 0
                || !s.Completion.IsCompleted);
        }
    }
    private IDisposable? AcquireIndependentRunLease()
    {
        // Without a shared semaphore there is no cross-Task limit and no lease is returned.
        if (_independentSharedSlots is null) return null;
        // Wait(0) does not block: if no slot is free it throws at once instead of queueing.
        if (!_independentSharedSlots.Wait(0))
            throw new InvalidOperationException("Two independent Tasks are already running. Stop one or wait before continuing this Task.");
        // The slot taken by Wait(0) is handed to the lease object the caller holds for the run.
        return new IndependentRunLease(_independentSharedSlots);
    }
}
