/*
 * Handles recovery for a canvas Task whose run stopped early: it decides whether recovery or a
 * planning retry is offered, picks the retry action and message the panel shows, and checks the
 * work folder a user chooses. Most checks read the Task's panel snapshot, its step list and the
 * metadata on the root node and its step nodes. Async methods capture the board mutation owner
 * before awaiting and compare it afterwards, so a result is dropped if the board changed
 * meanwhile. Folder checks call RequireLaunchWorkspaceAsync both before and after the bridge
 * checks the folder on disk.
 */
using System.Collections.Concurrent;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Returns true at once when a planning retry is possible. Otherwise it needs an idle,
    /// unfinished snapshot with no image batch. It then collects step ids already handled by
    /// repairs and asks whether any other step of a safe kind is retryable, awaits environment
    /// review, or lacks its workspace while unfinished.
    /// </summary>
    public bool HasTaskRecovery(Guid rootId)
    {
        if (CanRetryTaskPlanning(rootId)) return true;
        var snapshot = GetCanvasTaskPanelSnapshot(rootId);
        if (snapshot is null || snapshot.Busy ||
            snapshot.Status == MediaGenerationStatusCompleted ||
            GetCanvasImageBatch(rootId) is not null)
            return false;
        var repaired = CanvasTaskOutcomePolicy.RepairedValidationIds(snapshot.Steps);
        try
        {
            // Steps repaired by local repair history count as handled, so they do not offer
            // recovery a second time.
            repaired.UnionWith(LocalRepairHistoricalChecks(rootId));
            var graph = RequireCodeCorrectionGraph(rootId);
            if (graph is not null)
            {
                // The failed step named by the code-correction graph is handled by that graph, so
                // it is excluded from the generic check below.
                repaired.Add(graph.Failed);
                var canonical = snapshot.Steps.Where(s =>
                    s.Id == graph.Revise || s.Id == graph.Recheck || s.Id == graph.Output).ToArray();
                // Example: revise completed, recheck queued, output idle means every step is at
                // rest and one is unfinished, so recovery is offered. If any of them is running or
                // failed, the check falls through to the generic step scan.
                if (canonical.All(s => s.Status is MediaGenerationStatusCompleted
                    or "idle" or MediaGenerationStatusQueued or "not-run" or "blocked"))
                {
                    if (canonical.Any(s => s.Status != MediaGenerationStatusCompleted))
                        return true;
                }
            }
        }
        catch { return false; }
        return snapshot.Steps.Any(s =>
            !repaired.Contains(s.Id) && TaskRecovery.SafeRetryKind(s.Kind) && (TaskRecovery.RetryableState(s.Status) ||
                TaskRecovery.EnvironmentReview(GetNodeClone(s.Id)) ||
                (TaskRecovery.MissingWorkspace(GetNodeClone(s.Id)) &&
                 s.Status != MediaGenerationStatusCompleted)));
    }
    /// <summary>
    /// True when any step node generated for the Task lacks its workspace and its outcome state is
    /// not completed.
    /// </summary>
    public bool TaskNeedsWorkspace(Guid rootId) =>
        GetCanvasTaskGeneratedChildNodes(rootId).Any(n =>
            TaskRecovery.MissingWorkspace(n) && CanvasTaskOutcomePolicy.State(n) !=
            MediaGenerationStatusCompleted);
    /// <summary>
    /// Asks the user for a recovery folder. The picker opens at the target directory if that folder
    /// is usable, else at the working directory, else with no starting folder. Errors other than
    /// cancellation return null. A selection counts only if it is a usable folder and the board has
    /// not changed since the call began.
    /// </summary>
    public async Task<string?> SuggestTaskRecoveryDirectoryAsync(Guid rootId, CancellationToken ct = default)
    {
        var owner = CaptureBoardMutationOwner();
        string current = "";
        try
        {
            current = new[] { GetTaskTargetDirectory(rootId), GetTaskWorkingDirectory(rootId) }
                .FirstOrDefault(IsUsableTaskFolder) ?? "";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { current = ""; }
        string selected;
        try
        {
            selected = await BrowseTaskRecoveryDirectoryAsync(rootId, current, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
        return IsUsableTaskFolder(selected) && IsBoardMutationOwnerCurrent(owner) ? selected : null;
    }
    /// <summary>
    /// Checks the launch workspace without a project token before opening the picker. A board
    /// change while the picker was open is reported as cancellation, not as a selection.
    /// </summary>
    public async Task<string> BrowseTaskRecoveryDirectoryAsync(Guid rootId, string? initial,
        CancellationToken ct = default)
    {
        var owner = CaptureBoardMutationOwner();
        await RequireLaunchWorkspaceAsync(rootId, owner, null, ct);
        var selected = await _bridgeService.BrowseWorkspacePathAsync(initial, ct);
        if (!IsBoardMutationOwnerCurrent(owner))
            throw new OperationCanceledException(ct);
        return selected;
    }
    /// <summary>
    /// Hashes the output revision graph stamp, newline-joined recovery-related metadata values of
    /// the root node and the AI routing stamp. A change to any of them gives a different hash. A
    /// missing node or key adds empty text.
    /// </summary>
    string TaskRecoveryStamp(Guid rootId) => CanvasImageBatchPolicy.Hash(OutputRevisionGraphStamp(rootId) + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskApprovedWorkspaceV1") + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault(TaskValidationCorrectionKey) + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault(CodeCorrectionKey) + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskLocalRepairV1") + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskBrowserReportsV1") + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault(BrowserEvidenceKey) + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskBrowserRepairV1") + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskBrowserRepairAttemptV1") + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskRequestUsageV1") + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault("AutomationInstruction") + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault("CanvasTaskUserRequest") + "\n" +
        GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskProjectMemoryV1") + "\n" +
        TaskAiRouting.Stamp(CurrentAiSettings));
    /// <summary>
    /// More than 128 recorded files fail before any file is checked. Files are then verified one by
    /// one, and the first failure stops the loop.
    /// </summary>
    async Task VerifyTaskRecoveryFilesAsync(Guid rootId, string project, CancellationToken ct)
    {
        var files = GetTaskProducedFiles(rootId);
        if (files.Count > 128) throw new IOException("The saved output list is too large to verify for recovery.");
        foreach (var file in files) await VerifyTaskFileAsync(file, project, ct);
    }

    /// <summary>
    /// Returns the normalized folder with trailing separators removed. The workspace check is
    /// repeated after the await on the bridge, because the board or workspace may change while the
    /// disk check runs.
    /// </summary>
    async Task<string> CheckTaskRecoveryDirectoryAsync(Guid rootId, BoardMutationOwner owner, string project,
        string directory, CancellationToken ct)
    {
        await RequireLaunchWorkspaceAsync(rootId, owner, ProjectLaunchPolicy.WorkspaceToken(project), ct);
        var normalized = NormalizeCanvasTaskWorkingDirectory(directory, "directory").TrimEnd('/', '\\');
        // Trimming comes first, so "C:\" becomes "C:" (length 2) and is rejected, while "C:\work"
        // passes. Any "." or ".." path segment, a line break, or a trailing colon is also
        // rejected.
        if (normalized.Length is < 3 or > 2000 ||
            normalized.EndsWith(':') || normalized.Contains('\n') || normalized.Contains('\r') ||
            normalized.Split(['/', '\\']).Any(s => s is "." or ".."))
            throw new InvalidOperationException("Choose an existing local work folder, not a file or a drive root.");
        if (!await _bridgeService.DirectoryExistsAsync(normalized, ct))
            throw new InvalidOperationException("Choose an existing local work folder, not a file or a drive root.");
        await RequireLaunchWorkspaceAsync(rootId, owner, ProjectLaunchPolicy.WorkspaceToken(project), ct);
        return normalized;
    }
    public Task<TaskRecoveryPreview> PrepareTaskRecoveryAsync(Guid rootId, string? directory,
        CancellationToken ct = default) => PrepareTaskRecoveryCoreAsync(rootId, directory, ct);
    public Task<bool> ApplyTaskRecoveryAsync(string token, CancellationToken ct = default) =>
        RetryTaskRecoveryAsync(token, ct);
    /// <summary>
    /// An approval record on the Task root takes priority. It must name this root and match the
    /// hash of the current request, otherwise the result is empty and the resolved working
    /// directory is not tried. Every failure except cancellation gives an empty string.
    /// </summary>
    async Task<string?> ResolveApprovedTaskDirectoryAsync(NodeModel node,
        IReadOnlyList<BusinessAutomationContextSource> sources, string? instruction, CancellationToken ct)
    {
        var root = TaskRootFor(node);
        if (GetNodeClone(root)?.Metadata.TryGetValue("TaskApprovedWorkspaceV1", out var approved) == true)
        {
                var record = TaskRecovery.ReadApproval(approved);
                if (record is null || record.RootId != root ||
                    record.RequestHash != CanvasImageBatchPolicy.Hash(GetCanvasTaskPanelSnapshot(root)?.Request ?? ""))
                    return "";
                var owner = CaptureBoardMutationOwner();
                try { return await CheckTaskRecoveryDirectoryAsync(root, owner, record.Project, record.Directory, ct); }
                catch (OperationCanceledException) { throw; }
                catch { return ""; }
        }
        // Without an approval, the resolved working directory is used only if the bridge reports
        // that it exists.
        var candidate = ResolveCanvasTaskWorkingDirectory(node, sources, instruction);
        if (string.IsNullOrWhiteSpace(candidate) || _bridgeService is null) return "";
        try
        {
            var exists = await _bridgeService.DirectoryExistsAsync(candidate, ct);
            // Checks the Task run again after the await, so a stale run does not receive the
            // folder.
            EnsureCanvasTaskRunCurrent(ct);
            return exists ? candidate : "";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return ""; }
    }
    /// <summary>
    /// A planning retry needs an idle snapshot with zero steps, a non-blank request, no image batch
    /// and no pending website edit. Its status must also be failure-like, or running or planning
    /// with no steps, or waiting-user while a request allowance exists.
    /// </summary>
    public bool CanRetryTaskPlanning(Guid rootId)
    {
        var snapshot = GetCanvasTaskPanelSnapshot(rootId);
        var node = GetNodeClone(rootId);
        var automaticRetry = snapshot is not null && !snapshot.Busy &&
            snapshot.Steps is not null && snapshot.Steps.Count == 0 &&
            node is not null && !node.Metadata.ContainsKey("CanvasImageBatchV1") &&
            string.IsNullOrEmpty(node.Metadata.GetValueOrDefault("TaskSiteTextPendingV1")) &&
            !string.IsNullOrWhiteSpace(snapshot.Request);
        return automaticRetry && (snapshot!.Status is MediaGenerationStatusFailed or "partial" or "cancelled" or "blocked" or
            "running" or "planning" || (snapshot.Status == "waiting-user" && HasTaskRequestAllowance(rootId)));
    }
    /// <summary>
    /// False when only a planning retry is offered. Otherwise true when an unfinished, unrepaired
    /// execute, validate or revise step exists that is not a recorded content correction. An error
    /// while checking also returns true.
    /// </summary>
    public bool TaskRetryChangesLocalFiles(Guid rootId)
    {
        if (CanRetryTaskPlanning(rootId)) return false;
        try {
            var node = GetNodeClone(rootId);
            var correction = ReadTaskValidationCorrection(
                node?.Metadata.GetValueOrDefault(TaskValidationCorrectionKey), rootId);
            var snapshot = GetCanvasTaskPanelSnapshot(rootId);
            if (snapshot is null) return false;
            var repaired = CanvasTaskOutcomePolicy.RepairedValidationIds(snapshot.Steps);
            return snapshot.Steps.Any(s => s.Status != MediaGenerationStatusCompleted &&
                !repaired.Contains(s.Id) && s.Kind is "execute" or "validate" or "revise"
                && !IsRecordedContentCorrectionStep(correction, s.Id));
        }
        catch { return true; }
    }
    /// <summary>
    /// The order of checks decides the message: pending website edit, completed Task, paused
    /// request usage, planning retry, image batch failure, uncertain external action, environment
    /// review, and last failed or unfinished steps. An image batch with no failure returns null
    /// before any step checks.
    /// </summary>
    public TaskRetryAction? GetTaskRetryAction(Guid rootId)
    {
        var snapshot = GetCanvasTaskPanelSnapshot(rootId);
        if (snapshot is null || snapshot.Busy) return null;
        // The root node is assumed to exist once a snapshot exists.
        if (!string.IsNullOrEmpty(GetNodeClone(rootId)!.Metadata.GetValueOrDefault(
            "TaskSiteTextPendingV1")))
            return new TaskRetryAction("Review saved edit", "Finish or review the interrupted website edit before retrying other work.",
                "website", "");
        if (snapshot.Status == MediaGenerationStatusCompleted) return null;
        if (HasTaskRequestAllowance(rootId))
        {
            var usage = GetTaskRequestUsage(rootId);
            if (!string.IsNullOrEmpty(usage?.PauseReason))
                return new TaskRetryAction("Review request limit",
                    "Completed work is kept. Review the request allowance before starting more work.",
                    "usage", "");
        }
        if (CanRetryTaskPlanning(rootId)) return new TaskRetryAction("Retry Task",
            "Planning did not finish. Review and retry the same request without creating another Task.",
            "details", "");
        var batch = GetCanvasImageBatch(rootId);
        var imageFailure = batch is not null && (batch.Items.Any(i =>
            i.Status is MediaGenerationStatusFailed or "uncertain") ||
            batch.Flow?.Steps.Any(s => s.Status is MediaGenerationStatusFailed or "uncertain") == true ||
            batch.Stage is "plan-failed" or "cancelled" or "interrupted");
        if (imageFailure)
            return new TaskRetryAction("Retry Task",
                "Review the failed image or step. Completed images stay saved; uncertain requests are not repeated automatically.",
                "details",
                batch!.Flow?.Steps.FirstOrDefault(s => s.Status is MediaGenerationStatusFailed or "uncertain")?.Id ?? "");
        if (batch is not null) return null;
        var uncertain = snapshot.Steps.FirstOrDefault(s =>
            s.Kind == "external-action" && s.Status == "uncertain");
        if (uncertain is not null) return new TaskRetryAction("Inspect external action",
            "The prior external action may already have happened. Do not retry it. Inspect the external system and the saved receipt before creating any separately reviewed follow-up.",
            "details", uncertain.Id.ToString("D"));
        var repaired = CanvasTaskOutcomePolicy.RepairedValidationIds(snapshot.Steps);
        var environment = snapshot.Steps.FirstOrDefault(s => !repaired.Contains(s.Id) && TaskRecovery.SafeRetryKind(s.Kind) &&
            TaskRecovery.EnvironmentReview(GetNodeClone(s.Id)));
        if (environment is not null)
            return new TaskRetryAction("Continue unfinished work",
                "An earlier execution check stopped this step before AI work. Review the current execution mode and continue the original Task. Completed work is kept.",
                "details", environment.Id.ToString("D"));
        // Picks the first unrepaired failed-like step, else an unfinished step missing its
        // workspace, else a cancelled step. Example: overall status failed with a
        // validation-failed step gives "Retry Task" pointing at that step.
        var failed = snapshot.Steps.FirstOrDefault(s => !repaired.Contains(s.Id) &&
                s.Status is MediaGenerationStatusFailed or "partial" or "validation-failed" or "uncertain") ??
            snapshot.Steps.FirstOrDefault(s =>
                TaskRecovery.MissingWorkspace(GetNodeClone(s.Id)) && s.Status != MediaGenerationStatusCompleted) ??
            snapshot.Steps.FirstOrDefault(s => s.Status == "cancelled");
        if (failed is not null || snapshot.Status is MediaGenerationStatusFailed or "partial" or
            "cancelled" or "blocked")
            return new TaskRetryAction(snapshot.Status == "cancelled" ? "Resume Task" :
                failed is not null && TaskRecovery.MissingWorkspace(GetNodeClone(failed.Id)) ?
                    "Continue unfinished work" : "Retry Task",
                "Completed work is kept. Review unfinished steps before retrying; new AI requests may use your quota or points.",
                "details", failed?.Id.ToString("D") ?? "");
        return null;
    }
    /// <summary>
    /// Keeps at most 380 characters of the last automation error.
    /// </summary>
    public string TaskRetryError(Guid rootId) =>
        ProductionSpacePolicy.Clip(GetNodeClone(rootId)?.Metadata.GetValueOrDefault(
            "AutomationLastRunError") ?? "", 380);
    /// <summary>
    /// Only Tasks with a request allowance are checked. Denial is judged at the current clock time,
    /// and a denial becomes an error pointing the user to Request usage.
    /// </summary>
    async Task VerifyRetryAllowanceAsync(Guid root, BoardMutationOwner board, CancellationToken ct)
    {
        if (!HasTaskRequestAllowance(root)) return;
        var (usage, _, _) = await ReadRequestUsageAsync(root, board, ct);
        var denial = TaskRequestUsagePolicy.Denial(usage, _requestUsageClock.GetUtcNow(), Guid.Empty);
        if (denial is not null)
            throw new InvalidOperationException(TaskRequestUsagePolicy.Message(denial) +
                " Open Request usage to review it.");
    }

    /// <summary>
    /// Checks run in this order: planning retry eligibility, workspace, carried inputs, request
    /// allowance, then recorded work. In-memory records are checked first, so the checkpoint file
    /// is read only when none are found.
    /// </summary>
    async Task VerifyPlanningRetryAsync(Guid rootId, BoardMutationOwner board, string project, CancellationToken ct)
    {
        if (!CanRetryTaskPlanning(rootId))
            throw new InvalidOperationException("This Task already has a workflow or is running. Keep it and retry its unfinished steps.");
        await RequireLaunchWorkspaceAsync(rootId, board, ProjectLaunchPolicy.WorkspaceToken(project), ct);
        await VerifyCarriedInputsAsync(rootId, ct);
        await VerifyRetryAllowanceAsync(rootId, board, ct);
        var hasRecorded = GetTaskProducedFiles(rootId).Count != 0 ||
            GetNodeClone(rootId)!.Metadata.ContainsKey("TaskCompletionChecksV1");
        if (!hasRecorded) hasRecorded = await ReadTaskCheckpointAsync(
            rootId, project, "completion-checks.json", ct) is not null;
        // Recorded output or completion history without steps blocks a new plan, so that plan does
        // not start again over that saved work.
        if (hasRecorded)
            throw new IOException("Saved work or completion history exists without its workflow. It was not discarded; restore that workflow before retrying.");
    }
}
