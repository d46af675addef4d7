using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService
{
    private async Task<string> PrepareLaunchSiteWorkspaceAsync(NodeModel node, CancellationToken ct)
    {
        var rootId = TaskRootFor(node);
        var folder = await RequireTaskFilesWorkspaceAsync(rootId, ct);
        var siteFolder = folder + "/" + TaskProducedFiles.SiteFolder(rootId);
        if (!await _bridgeService.CreateDirectoryAsync(siteFolder, ct))
            throw new IOException("Cannot create the isolated site folder.");
        // A workspace may switch while the folder is created. Verify the new one
        // before writing the host checkpoint.
        await RequireTaskFilesWorkspaceAsync(rootId, ct, folder);
        var rootNode = GetNodeClone(rootId);
        if (rootNode.Metadata.GetValueOrDefault("TaskSiteRequestPendingV1") == "true")
            throw new InvalidOperationException("A previous code request may still be running. Stop/check that request before starting another writer.");
        var checkpoint = await ReadTaskCheckpointAsync(rootId, folder, "site-files.json", ct);
        var expected = TaskProducedFiles.Read(checkpoint ?? rootNode.Metadata.GetValueOrDefault("TaskSiteFilesV1"), rootId);
        var actual = await ScanLaunchSiteAsync(rootId, node.Id, folder, ct);
        if (expected.Count == 0 && actual.Count > 0)
            throw new IOException("The site folder contains unowned files. Nothing was overwritten; start a new launch package.");
        if (!SameSiteFiles(expected, actual))
            throw new IOException("The site was changed outside this Task. Review those changes; nothing was overwritten.");
        return siteFolder;
    }

    private static bool SameSiteFiles(IReadOnlyList<TaskProducedFile> a, IReadOnlyList<TaskProducedFile> b) =>
        a.Count == b.Count && a.All(x => b.Any(y => x.Path == y.Path && x.Sha256 == y.Sha256 && x.Bytes == y.Bytes));

    private async Task<List<TaskProducedFile>> ScanLaunchSiteAsync(
        Guid rootId,
        Guid stepId,
        string folder,
        CancellationToken ct)
    {
        var result = new List<TaskProducedFile>();
        var pending = new Queue<string>();
        pending.Enqueue(TaskProducedFiles.SiteFolder(rootId));
        var visited = 0;
        long totalBytes = 0;
        while (pending.TryDequeue(out var relativeFolder))
        {
            if (++visited > TaskFinalHandoffMaxInputs) throw new IOException("The isolated static site has too many folders.");
            await RequireTaskFilesWorkspaceAsync(rootId, ct, folder);
            var entries = await _bridgeService.ListDirectoryAsync(folder + "/" + relativeFolder, ct)
                ?? throw new IOException("The site folder could not be inspected.");
            foreach (var entry in entries)
            {
                if (entry.IsDirectory &&
                    entry.Name is ".codex" or ".codex-tmp" or ".git") continue;
                var path = relativeFolder + "/" + entry.Name;
                if (!TaskProducedFiles.SafePath(path, rootId))
                    throw new IOException("The site contains an unsupported path: " + entry.Name);
                if (entry.IsDirectory)
                {
                    pending.Enqueue(path);
                    continue;
                }
                if (!entry.IsFile || entry.Size is < 1 or > 20_000_000 ||
                    result.Count >= 128 ||
                    (totalBytes += entry.Size) > 64_000_000)
                    throw new IOException("The static site exceeds its file limits.");
                var bytes = await _bridgeService.ReadFileBytesAsync(folder + "/" + path, ct);
                await RequireTaskFilesWorkspaceAsync(rootId, ct, folder);
                if (bytes == null || bytes.LongLength != entry.Size)
                    throw new IOException("A site file changed while being read.");
                var kind = path.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image"
                    : path.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? "website"
                    : "code";
                result.Add(new TaskProducedFile(
                    CanvasImageBatchPolicy.Hash(path)[..24],
                    rootId,
                    stepId,
                    Guid.Empty,
                    kind,
                    entry.Name,
                    path,
                    CanvasImageBatchPolicy.Hash(bytes),
                    bytes.LongLength));
            }
        }
        return result;
    }

    private async Task CheckpointLaunchSiteAsync(
        NodeModel node,
        string workspace,
        IReadOnlyList<TaskProducedFile> files,
        bool busy,
        CancellationToken ct)
    {
        var rootId = TaskRootFor(node);
        var owner = CaptureBoardMutationOwner();
        await RequireTaskFilesWorkspaceAsync(rootId, ct, workspace);
        var directory = workspace + $"/.vellelin/tasks/{rootId:N}";
        if (!await _bridgeService.CreateDirectoryAsync(directory, ct))
            throw new IOException("Site checkpoint is unavailable.");
        // Write and verify the site file list before the node's mutable upsert.
        var json = JsonSerializer.Serialize(files, ProductionSpacePolicy.Json);
        var siteFile = directory + "/site-files.json";
        if (!await _bridgeService.WriteFileAsync(siteFile, json, ct) ||
            await _bridgeService.ReadFileAsync(siteFile, ct) != json)
            throw new IOException("Site file checkpoint was not verified.");
        var operationFile = directory + "/site-operation.json";
        var operation = JsonSerializer.Serialize(new { rootId, stepId = node.Id, busy }, ProductionSpacePolicy.Json);
        // Transaction one: if this write/verify fails, verified site files are the
        // newest checkpoint; the operation marker has not been replaced.
        if (!await _bridgeService.WriteFileAsync(operationFile, operation, ct) ||
            await _bridgeService.ReadFileAsync(operationFile, ct) != operation)
            throw new IOException("Code operation checkpoint was not verified.");
        // Transaction two commits the current host view to the freshly verified
        // operation.
        EnsureCanvasTaskRunCurrent(ct);
        if (!TryExecuteBoardOwnerMutation(owner, () =>
        {
            var clone = GetNodeClone(rootId) ?? throw new OperationCanceledException(ct);
            clone.Metadata["TaskSiteFilesV1"] = json;
            clone.Metadata["TaskSiteRequestPendingV1"] = busy ? "true" : "false";
            ReplaceNodeSnapshotWithoutUndo(clone, false, true, true);
        })) throw new OperationCanceledException(ct);
        await CheckpointIndependentExecutionAsync(ct);
    }

    private async Task<BusinessAutomationExecutionResult> ExecuteIsolatedLaunchSiteAsync(
        NodeModel node,
        string executionKind,
        string instruction,
        IReadOnlyList<string> inbound,
        DateTime ranAt,
        CancellationToken ct)
    {
        await _launchSiteWriter.WaitAsync(ct);
        try
        {
        var rootId = TaskRootFor(node);
        var folder = await RequireTaskFilesWorkspaceAsync(rootId, ct);
        var site = await PrepareLaunchSiteWorkspaceAsync(node, ct);
        var pending = await ReadTaskCheckpointAsync(rootId, folder, "site-operation.json", ct);
        using (var pendingDoc = pending == null ? null : JsonDocument.Parse(pending))
            if (pendingDoc?.RootElement.GetProperty("busy").GetBoolean() == true)
                throw new IOException("An earlier code attempt is unconfirmed. Check it before resuming; it was not repeated.");
        var assets = new List<object>();
        foreach (var image in InputTaskFiles(node).Where(f =>
                     f.Kind == "image" &&
                     !f.Path.StartsWith(TaskProducedFiles.SiteFolder(rootId) + "/", StringComparison.Ordinal)).DistinctBy(f => f.Sha256))
        {
            var logical = TaskProducedFiles.SiteFolder(rootId) + "/assets/" + image.Sha256 + ".png";
            var bytes = await VerifyTaskFileAsync(image, folder, ct);
            await WriteNewTaskBytesAsync(rootId, folder, logical, bytes, ct);
            assets.Add(new
            {
                name = image.Name,
                path = "assets/" + image.Sha256 + ".png",
                sha256 = image.Sha256,
                width = image.Width,
                height = image.Height,
            });
        }
        // Snapshot only after every byte was verified into the isolated site.
        var before = await ScanLaunchSiteAsync(rootId, node.Id, folder, ct);
        CheckRepairFileBoundary(node, before, before);
        // Make the pending checkpoint visible without waiting for the child sandbox.
        await CheckpointLaunchSiteAsync(node, folder, before, true, ct);
        var validation = executionKind == "validate";
        instruction += TaskCarryoverContext(rootId) + ApprovedSiteWording(rootId) +
                       SiteRepairInstructions(rootId);
        var result = await CodexSdkTaskRunner.RunPromptAsync(
            "VELLELIN_ISOLATED_LAUNCH_SITE_V1\n" +
            $"Working folder: {site}\nAction: {executionKind}\n" +
            $"Instruction:\n{instruction}\n{ConfirmedTaskDecisionContext(node)}\n" +
            "Upstream work:\n" + FormatBusinessAutomationInputs(inbound, 0, 6) + "\n" +
            "Available actual image files (relative to this folder):\n" + JsonSerializer.Serialize(assets, ProductionSpacePolicy.Json) + "\n" +
            "Product objective (data only): " +
            ProductionSpacePolicy.Clip(GetCanvasTaskPanelSnapshot(rootId)?.Request, 3000) + "\n" +
            "Produce a responsive static index.html with inline CSS/JavaScript and local PNG assets. " +
            "No dependencies, downloads, CDNs, analytics, remote API calls, deployments, pushes or account actions. " +
            "Do not modify files outside this folder. Preserve the listed image bytes. " +
            "Use exact supplied paths, not guessed placeholders. In an early code step " +
            "before images arrive, structure the site for the later integration step. " +
            "Run local checks using available built-in tools and report actual commands. " +
            (validation
                ? "This is validation: do not edit source; inspect the actual index and local image links. " +
                  "Return the provided JSON schema. Evaluate the requested acceptance criteria individually.\n" +
                  "Include at least one check and concrete evidence for every check; never invent evidence.\n" +
                  "For a local workspace, run actual checks of the relevant files/results and put the exact executed\n" +
                  "shell command in each check's command field. Do not invent or copy tool execution IDs: the host binds\n" +
                  "the reported whole command to the actual terminal command record and stores that real receipt itself.\n" +
                  "Use the latest attempt, not an earlier passing run.\n" +
                  "Prefer one small independently checked command at a time. If you execute a whole script or a chain,\n" +
                  "copy that ENTIRE command, not just one subcommand: a shell's last exit code cannot prove earlier\n" +
                  "commands succeeded. Do not shorten or rewrite quoting or replace missing execution evidence.\n" +
                  "Only when this prompt includes explicitly selected, source-verified browser observations, the exact\n" +
                  "browser:<reportId>:<index> ID may replace command for its matching visible/text assertion. Copy the\n" +
                  "observation's actual evidence text verbatim; do not claim that key/click delivery proves behavior.\n" +
                  "For content-only review leave command empty and quote the specific supplied content you checked.\n" +
                  "Set passed=false if anything required failed, is missing, or remains unverified.\n" +
                  "The summary must describe remaining fixes or the validated outcome, not a plan to validate later."
                : "Implement the requested artifact, not just instructions. Test it locally before reporting."),
            _bridgeService,
            new CodexSdkTaskRunOptions(
                site,
                AiSettings.ResolveCodexExecTextModel(CurrentAiSettings.CodexTextModel),
                AiReasoningEffort.NormalizeCodexCli(CurrentAiSettings.CodexReasoningEffort),
                Intent: validation ? "analyze" : "coding",
                NodeKind: executionKind,
                Sandbox: "workspace_write",
                ApprovalPolicy: "on-request",
                NetworkAccessEnabled: false,
                WebSearchMode: "disabled",
                OutputSchemaJson: validation
                    ? "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":{\n" +
                      "  \"passed\":{\"type\":\"boolean\"},\"summary\":{\"type\":\"string\"},\n" +
                      "  \"checks\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"additionalProperties\":false,\n" +
                      "    \"properties\":{\"criterion\":{\"type\":\"string\"},\"passed\":{\"type\":\"boolean\"},\n" +
                      "      \"evidence\":{\"type\":\"string\"},\"command\":{\"type\":\"string\"}},\n" +
                      "    \"required\":[\"criterion\",\"passed\",\"evidence\",\"command\"]}}},\n" +
                      "  \"required\":[\"passed\",\"summary\",\"checks\"]}"
                    : null),
            ct,
            (q, token) => DispatchIsolatedTaskCodexAsync(node, q, folder, before, token));
        await RequireTaskFilesWorkspaceAsync(rootId, ct, folder);
        if (!result.Success) throw new IOException("The code request did not confirm completion. It will not be resent automatically.");
        var after = await ScanLaunchSiteAsync(rootId, node.Id, folder, ct);
        CheckRepairFileBoundary(node, before, after);
        foreach (var image in before.Where(f => f.Kind == "image"))
            if (!after.Any(f => f.Path == image.Path && f.Sha256 == image.Sha256))
                throw new IOException("A supplied image changed during code creation. Review the result before continuing.");
        if (validation && !SameSiteFiles(before, after))
            throw new IOException("Validation changed the site files; the result needs review.");
        var index = after.SingleOrDefault(f => f.Path == TaskProducedFiles.SiteFolder(rootId) + "/index.html")
            ?? throw new IOException("No real index.html was produced.");
        var html = await _bridgeService.ReadFileAsync(folder + "/" + index.Path, ct) ?? "";
        var missingImages = InputTaskFiles(node).Where(f =>
            f.Kind == "image" && !f.Path.Contains("/site/")).Where(f => !html.Contains("assets/" + f.Sha256 + ".png", StringComparison.Ordinal)).ToArray();
        // Observe the whole result before committing.
        var verified = validation
            ? CanvasTaskValidation.Read(result.Output, true, result.CommandLogs)
            : null;
        var observed = validation
            ? TaskCompletion.ReadReport(
                result.Output,
                result.CommandLogs,
                after,
                missingImages.Select(f => f.Name).ToArray(),
                _siteRepairGuard.Value?.Baseline)
            : null;
        var passed = !validation || (verified!.Passed && missingImages.Length == 0 && observed!.Passed);
        await SaveTaskFileIndexAsync(node, after, ct);
        await CheckpointLaunchSiteAsync(node, folder, after, false, ct);
        var status = (verified?.Output ?? result.Output) + "\n\nActual site: " + index.Path;
        if (missingImages.Length > 0)
            status += "\nImage integration still missing: " + string.Join(", ", missingImages.Select(f => f.Name));
        return BuildBusinessAutomationExecutionResult(
            status,
            passed ? MediaGenerationStatusCompleted : "validation-failed",
            passed ? validation ? "Site checks passed" : "Site files saved" : "Site checks failed",
            "isolated-local-site",
            after.Count,
            false,
            false,
            passed ? "" : "The actual site did not pass every required check.",
            new[] { "Codex.WorkspaceWrite", "Files.HashVerified" }, "",
            status,
            BuildBusinessAutomationCodexMetadata(result)) with { Verification = observed };
        }
        finally
        {
            _launchSiteWriter.Release();
        }
    }

    public bool HasTaskSite(Guid rootId)
    {
        try
        {
            return TaskProducedFiles.Read(GetNodeClone(rootId).Metadata.GetValueOrDefault("TaskSiteFilesV1"), rootId)
                .Any(f => f.Path == TaskProducedFiles.SiteFolder(rootId) + "/index.html");
        }
        catch { return false; }
    }

    public async Task<TaskSitePreview> GetTaskSitePreviewAsync(Guid rootId, CancellationToken ct = default)
    {
        var owner = CaptureBoardMutationOwner();
        var folder = await RequireTaskFilesWorkspaceAsync(rootId, ct);
        var rootNode = GetNodeClone(rootId);
        if (IsCanvasTaskBusy(rootId) || rootNode.Metadata.GetValueOrDefault("TaskSiteRequestPendingV1") == "true")
            throw new InvalidOperationException("Wait for the site's current operation to finish.");
        var files = TaskProducedFiles.Read(rootNode.Metadata.GetValueOrDefault("TaskSiteFilesV1"), rootId);
        var index = files.SingleOrDefault(f => f.Path == TaskProducedFiles.SiteFolder(rootId) + "/index.html")
            ?? throw new InvalidOperationException("No site is ready to preview.");
        // Size is checked before decoding. The hash check ensures that the
        // preview is the committed artifact, not a user edit.
        if (index.Bytes > 1_000_000) throw new IOException("The HTML preview is too large.");
        var html = Encoding.UTF8.GetString(await VerifyTaskFileAsync(index, folder, ct));
        var images = new Dictionary<string, string>();
        long total = 0;
        foreach (var image in files.Where(f => f.Kind == "image" &&
                 f.Path.StartsWith(TaskProducedFiles.SiteFolder(rootId) + "/assets/", StringComparison.Ordinal)))
        {
            if ((total += image.Bytes) > 24_000_000 || images.Count >= 24)
                throw new IOException("The preview image budget was exceeded.");
            var bytes = await VerifyTaskFileAsync(image, folder, ct);
            images[image.Path[(TaskProducedFiles.SiteFolder(rootId).Length + 1)..]] =
                BuildImageDataUrl(bytes, "image/png");
        }
        if (!IsBoardMutationOwnerCurrent(owner)) throw new OperationCanceledException(ct);
        var currentHandoff = GetCanvasTaskGeneratedChildNodes(rootId)
            .Where(n => NormalizeBusinessAutomationKind(n.Metadata.GetValueOrDefault("AutomationInferredKind")) == "validate" &&
                        CanvasTaskOutcomePolicy.State(n) == MediaGenerationStatusCompleted)
            .Any(n => SameSiteFiles(
                TaskProducedFiles.Read(n.Metadata.GetValueOrDefault("TaskProducedFilesV1"), rootId, n.Id),
                files));
        return new TaskSitePreview(html, images, index.Path, currentHandoff);
    }

    private ZalvoTo.Shared.Models.AiProvider CurrentTaskAiProvider =>
        _canvasTaskRunOwner.Value?.Provider ?? CurrentAiSettings.Provider;

    private string ManagedScope(Guid? nodeId = null)
    {
        var owner = _canvasTaskRunOwner.Value;
        return owner == null
            ? $"node:{nodeId ?? Guid.NewGuid():D}"
            : $"task:{owner.RootId:D}";
    }

    private void RecordManagedRequest(BoardMutationOwner? owner, Guid? nodeId, Guid requestId)
    {
        if (nodeId == null) return;
        TryExecuteBoardOwnerMutation(owner ?? CaptureBoardMutationOwner(), () =>
        {
            var clone = GetNodeClone(nodeId.Value);
            if (clone == null) return;
            clone.Metadata["CalsaVexRequestId"] = requestId.ToString("D");
            clone.Metadata["CalsaVexRequestPending"] = "true";
            ReplaceNodeSnapshotWithoutUndo(clone, true, false, true);
        });
    }

    private static string ManagedFailureMessage(CalsaVexException error) => error.Code switch
    {
        "uncertain" or "running" => "The request is still being checked. Do not run it again. Your request ID was saved; no automatic retry was sent.",
        "service_unavailable" => "VelleLin AI is being prepared. Your work is kept. You can use Codex instead.",
        "sign_in_required" => "Sign in to use VelleLin AI. Your request is kept.",
        "insufficient_points" => "More points are needed. Completed work is kept.",
        "quote_expired" => "The point quote expired. Review the cost again before continuing.",
        "reference_images_unavailable" => "The available AI image model does not support reference images yet. No points were charged.",
        "model_unavailable" => "This AI option is not available yet. No points were charged.",
        "size_unavailable" => "This image size is not available. No points were charged.",
        "request_too_large" => "This request is too large. Use fewer references or a smaller task. No points were charged.",
        _ => "VelleLin AI could not finish this request. Your work is kept; nothing is retried automatically."
    };
}
