using System.Globalization;
using System.Text;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The state a Task root shows while its graph runs and when it settles, and the desktop exit
/// gate: while the desktop app is closing no new Task work is admitted.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>Why the last desktop exit could not stop every Task; "" when it could.</summary>
    public string DesktopTaskExitReason { get; private set; } = "";

    /// <summary>True once the desktop app (or the host of this worker) asked to close.</summary>
    private bool DesktopTaskExitPending =>
        _desktopExitRequested
        || Volatile.Read(ref _desktopTerminalExitRequested) != 0
        || _desktopParentExitRequested?.Invoke() == true;

    /// <summary>Refuses new Task work while the desktop app is closing.</summary>
    private void EnsureDesktopTaskAdmission()
    {
        if (DesktopTaskExitPending)
            throw new InvalidOperationException("The app is closing. New Task work is not started; reopen the app to continue.");
    }

    /// <summary>Task roots of the open board by state, for the desktop close prompt.</summary>
    public DesktopTaskCounts GetDesktopTaskCounts()
    {
        int running = 0, waiting = 0, completed = 0, failed = 0;
        List<IndependentTaskSession> independent;
        lock (_lock)
        {
            foreach (var node in _allNodes)
            {
                if (!IsBusinessAutomationRootAiTaskNode(node)) continue;
                if (_canvasTaskRuns.ContainsKey(node.Id)) { running++; continue; }
                var state = CanvasTaskOutcomePolicy.State(node);
                if (state is "running" or "planning" or "queued") running++;
                else if (state.StartsWith("waiting", StringComparison.Ordinal) || state is "uncertain" or "blocked" or "needs-review") waiting++;
                else if (state == MediaGenerationStatusCompleted) completed++;
                else if (state is MediaGenerationStatusFailed or "partial" or "cancelled" or "validation-failed") failed++;
            }
            independent = _independentTasks.Values.ToList();
        }
        foreach (var session in independent)
        {
            if (!session.Completion.IsCompleted || session.Runtime.IsCanvasTaskBusy(session.Record.RootId)) running++;
        }
        return new DesktopTaskCounts(running, waiting, completed, failed);
    }

    /// <summary>
    /// Closes admission, cancels every running Task (canvas and independent) and waits up to 30
    /// seconds for them to settle. True when all settled; otherwise the reason is kept.
    /// </summary>
    public Task<bool> StopTasksForDesktopExitAsync()
    {
        lock (_lock)
        {
            _desktopExitRequested = true;
            if (_desktopStopOperation is { IsCompleted: false } pending) return pending;
            _desktopStopOperation = StopTasksForDesktopExitCoreAsync();
            return _desktopStopOperation;
        }
    }

    private async Task<bool> StopTasksForDesktopExitCoreAsync()
    {
        List<CanvasTaskRunOwner> runs;
        List<IndependentTaskSession> independent;
        lock (_lock)
        {
            runs = _canvasTaskRuns.Values.ToList();
            independent = _independentTasks.Values.ToList();
        }
        foreach (var run in runs)
        {
            try { run.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
        }
        var waits = independent
            .Select(session => session.Runtime.StopTasksForDesktopExitAsync().ContinueWith(_ => session.Completion).Unwrap())
            .ToList();
        // A run has settled once its owner left the run table (the runner removes it on every exit path).
        waits.Add(WaitForCanvasTaskRunsToLeaveAsync(runs));
        var all = Task.WhenAll(waits);
        var finished = await Task.WhenAny(all, Task.Delay(TimeSpan.FromSeconds(30))) == all;
        int left;
        lock (_lock) left = runs.Count(run => _canvasTaskRuns.GetValueOrDefault(run.RootId)?.RunId == run.RunId);
        left += independent.Count(session => !session.Completion.IsCompleted);
        DesktopTaskExitReason = finished && left == 0
            ? ""
            : string.Format(CultureInfo.InvariantCulture,
                "{0} Task(s) did not stop within 30 seconds. Their saved records were kept; close again after they settle.", Math.Max(left, 1));
        NotifyStateChanged();
        return DesktopTaskExitReason.Length == 0;
    }

    private async Task WaitForCanvasTaskRunsToLeaveAsync(IReadOnlyCollection<CanvasTaskRunOwner> runs)
    {
        while (true)
        {
            lock (_lock)
                if (!runs.Any(run => _canvasTaskRuns.GetValueOrDefault(run.RootId)?.RunId == run.RunId)) return;
            await Task.Delay(100);
        }
    }

    /// <summary>The user kept the app open: admission opens again.</summary>
    public void CancelDesktopTaskExit()
    {
        List<IndependentTaskSession> independent;
        lock (_lock)
        {
            _desktopExitRequested = false;
            _desktopStopOperation = null;
            independent = _independentTasks.Values.ToList();
        }
        foreach (var session in independent) session.Runtime.CancelDesktopTaskExit();
        NotifyStateChanged();
    }

    private static string CanvasTaskRootStatusLabel(string status) => status switch
    {
        "running" => "Running",
        "planning" => "Planning",
        "queued" => "Queued",
        "completed" => "Completed",
        "failed" => "Failed",
        "cancelled" => "Stopped",
        "partial" => "Partly completed",
        "uncertain" => "Result unconfirmed",
        "blocked" => "Blocked",
        "waiting-user" => "Waiting for your answer",
        "waiting-action" => "Waiting for an action",
        "waiting-external" => "Waiting for an outside event",
        _ => status,
    };

    /// <summary>Shows the Task root in the given state (running, planning, waiting-user, cancelled, ...).</summary>
    private void SetCanvasTaskRootStatus(Guid rootId, string status)
    {
        NodeModel? updated;
        lock (_lock) updated = GetNodeLocked(rootId)?.Clone();
        if (updated is null) return;
        ApplyCanvasTaskRootStatus(updated, status);
        ReplaceNodeSnapshotWithoutUndo(updated, true, true);
    }

    /// <summary>Sets the status of the root the given run owns, only while that run still owns it.</summary>
    private void SetCanvasTaskRootStatusForOwner(CanvasTaskRunOwner? owner, string status)
    {
        if (owner is null) return;
        lock (_lock)
            if (_canvasTaskRuns.GetValueOrDefault(owner.RootId)?.RunId != owner.RunId) return;
        SetCanvasTaskRootStatus(owner.RootId, status);
    }

    private static void ApplyCanvasTaskRootStatus(NodeModel root, string status)
    {
        status = string.IsNullOrWhiteSpace(status) ? MediaGenerationStatusFailed : status.Trim();
        root.Metadata[BusinessAutomationNodeKeys.RunState] = status;
        root.Metadata[BusinessAutomationNodeKeys.LastRunStatus] = status;
        root.Metadata[BusinessAutomationNodeKeys.LastRunStatusLabel] = CanvasTaskRootStatusLabel(status);
        root.Metadata[BusinessAutomationNodeKeys.DirectorStatus] = status;
        if (status is "running" or "planning" or "queued")
        {
            root.Metadata.Remove(BusinessAutomationNodeKeys.LastRunError);
            root.Metadata.Remove(BusinessAutomationNodeKeys.LastRunIsPartial);
            root.Metadata.TryAdd(BusinessAutomationNodeKeys.DirectorStartedAtUtc, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        }
        root.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Marks the Task root failed with the reason the user sees.</summary>
    private void SetCanvasTaskRootFailure(Guid rootId, string failure)
    {
        NodeModel? updated;
        lock (_lock) updated = GetNodeLocked(rootId)?.Clone();
        if (updated is null) return;
        {
            ApplyCanvasTaskRootStatus(updated, MediaGenerationStatusFailed);
            var reason = string.IsNullOrWhiteSpace(failure) ? "The Task failed." : ProductionSpacePolicy.Clip(failure.Trim(), 4_000);
            updated.Metadata[BusinessAutomationNodeKeys.LastRunError] = reason;
            updated.Metadata[BusinessAutomationNodeKeys.LastRunSummary] = reason;
            updated.Metadata[BusinessAutomationNodeKeys.LastRunAtUtc] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            ReplaceNodeSnapshotWithoutUndo(updated, true, true);
        }
    }

    /// <summary>
    /// Settles the Task root: its final state and a summary of what each generated step ended
    /// with, which the Task panel and the root card show.
    /// </summary>
    private void FinalizeCanvasTaskRootResult(Guid rootId, string status, IEnumerable<NodeModel> generated)
    {
        var stepIds = generated.Select(step => step.Id).ToHashSet();
        NodeModel? root;
        List<NodeModel> steps;
        lock (_lock)
        {
            root = GetNodeLocked(rootId)?.Clone();
            // Current copies: the steps may have been updated since the caller listed them.
            steps = _allNodes.Where(node => stepIds.Contains(node.Id)).OrderBy(node => node.CreatedAt).ThenBy(node => node.Id).Select(node => node.Clone()).ToList();
        }
        if (root is null) return;
        {
            var summary = new StringBuilder();
            foreach (var step in steps)
            {
                var state = CanvasTaskOutcomePolicy.State(step);
                summary.Append("- ").Append(string.IsNullOrWhiteSpace(step.Prompt) ? "Task step" : step.Prompt.Trim())
                    .Append(": ").Append(string.IsNullOrEmpty(state) ? "not run" : state).Append('\n');
            }
            var updated = root;
            ApplyCanvasTaskRootStatus(updated, status);
            var completed = steps.Count(step => CanvasTaskOutcomePolicy.State(step) == MediaGenerationStatusCompleted);
            var headline = string.Format(CultureInfo.InvariantCulture, "{0} of {1} steps completed.", completed, steps.Count);
            var report = headline + (summary.Length > 0 ? "\n" + summary.ToString().TrimEnd() : "");
            // The final step's output is what the Task delivers; the report lists the rest.
            var delivered = steps.LastOrDefault(step => CanvasTaskOutcomePolicy.State(step) == MediaGenerationStatusCompleted)
                ?.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.LastOutput);
            updated.Metadata[BusinessAutomationNodeKeys.LastRunSummary] = report;
            updated.Metadata[BusinessAutomationNodeKeys.LastOutput] = string.IsNullOrWhiteSpace(delivered) ? report : delivered;
            updated.Metadata[BusinessAutomationNodeKeys.LastRunIsPartial] = status == "partial" ? "true" : "false";
            updated.Metadata[BusinessAutomationNodeKeys.LastRunAtUtc] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            updated.Metadata[BusinessAutomationNodeKeys.DirectorCompletedAtUtc] = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            if (status == MediaGenerationStatusCompleted) updated.Metadata.Remove(BusinessAutomationNodeKeys.LastRunError);
            else if (status is MediaGenerationStatusFailed && !updated.Metadata.ContainsKey(BusinessAutomationNodeKeys.LastRunError))
                updated.Metadata[BusinessAutomationNodeKeys.LastRunError] = headline;
            ReplaceNodeSnapshotWithoutUndo(updated, true, true);
        }
    }

    /// <summary>A run stops using a code project slot; the last user removes it.</summary>
    private void ReleaseCanvasCodeProject(Guid projectId, CodeProjectSlot slot)
    {
        lock (_lock)
        {
            if (--slot.Users > 0) return;
            if (_canvasCodeProjectSlots.TryGetValue(projectId, out var current) && ReferenceEquals(current, slot))
                _canvasCodeProjectSlots.Remove(projectId);
            slot.Gate.Dispose();
        }
    }

    /// <summary>
    /// Runs a Task the caller's run already owns: sets its goal, links its source records into its
    /// context pin, opens its request allowance (when limits are given), plans its graph (unless
    /// steps are given) and runs the graph to the end. Null when planning produced no step.
    /// createProductionRun gives the run the Task's verified files workspace; without the two
    /// preflight approvals, removed sources and a known-unavailable code worker stop the run first.
    /// </summary>
    private async Task<CanvasTaskLaunchResult?> ConfigureAndRunCanvasTaskAsync(
        Guid rootId,
        string goal,
        Guid[] sourceIds,
        CancellationToken ct,
        bool createProductionRun,
        bool sourceRelationshipsPreflightApproved,
        bool automaticTaskPreflightApproved,
        TaskRequestLimits? requestLimits = null,
        IReadOnlyList<NodeModel>? plannedSteps = null)
    {
        EnsureDesktopTaskAdmission();
        var owner = _canvasTaskRunOwner.Value;
        if (owner is null || owner.RootId != rootId)
            throw new InvalidOperationException("The Task must be started by its own run before it is configured.");
        var objective = (goal ?? "").Trim();
        if (objective.Length == 0) throw new InvalidOperationException("Describe what this Task should do first.");
        var root = GetNodeClone(rootId) ?? throw new OperationCanceledException("The Task was removed.", ct);
        var rootKey = rootId.ToString("D");
        var sources = (sourceIds ?? []).Where(id => id != Guid.Empty && id != rootId).Distinct().ToArray();
        var sourceNodes = sources.Select(GetNodeClone).ToArray();
        if (!sourceRelationshipsPreflightApproved && sourceNodes.Any(node => node is null))
            throw new InvalidOperationException("A source record of this Task was removed. Review its sources before running it.");

        // The goal is the run's objective from here on, so the run stays current after the change.
        owner.Objective = objective;
        root.Metadata[BusinessAutomationNodeKeys.Instruction] = objective;
        root.Metadata[BusinessAutomationNodeKeys.TaskRequest] = CreativeTaskPolicy.Read(root)?.UserRequest ?? objective;
        CaptureCanvasInformationForTask(root);
        root.UpdatedAt = DateTime.UtcNow;
        ReplaceNodeSnapshotWithoutUndo(root, true, true);
        foreach (var source in sourceNodes.OfType<NodeModel>())
        {
            var edges = BusinessAutomationNodeCatalog.DeserializeEdges(source.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.OutgoingEdgesJson)).ToList();
            if (edges.Any(edge => edge.TargetNodeId == rootKey && IsBusinessAutomationContextEdge(edge))) continue;
            edges.Add(new BusinessAutomationEdge(Guid.NewGuid().ToString("N"), source.Id.ToString("D"), "result", rootKey, "context",
                "BusinessContext", "Source record attached to the Task.", DateTime.UtcNow));
            source.Metadata[BusinessAutomationNodeKeys.OutgoingEdgesJson] = BusinessAutomationNodeCatalog.SerializeEdges(edges);
            ReplaceNodeSnapshotWithoutUndo(source, true, true);
        }
        EnsureCanvasTaskRunCurrent(ct);

        if (createProductionRun)
            owner.ProductionWorkspace = await RequireTaskFilesWorkspaceAsync(rootId, ct, owner.ProductionWorkspace);
        // The project memory saved for future Tasks is captured once the workspace is bound, so every request carries it.
        await CaptureTaskProjectMemoryAsync(rootId, ct);
        // A reviewed code project's folder is prepared for the whole run, which holds its lease.
        using var codeProjectLease = await PrepareCanvasCodeProjectAsync(owner, ct);
        if (!automaticTaskPreflightApproved && LooksLikeCoding(objective))
        {
            var readiness = await GetTaskPlanningReadinessAsync(objective, ct);
            if (readiness.CodeKnownUnavailable)
                throw new InvalidOperationException("The selected code worker is unavailable: " + readiness.CodeRoute + " Review the Task settings; no other provider was substituted.");
        }
        await InitializeTaskRequestAllowanceAsync(rootId, requestLimits, ct);
        EnsureCanvasTaskRunCurrent(ct);

        SetCanvasTaskRootStatus(rootId, "planning");
        // An image batch request plans its own production, as ConfirmCanvasTaskAsync does.
        if (plannedSteps is null && root.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") != "true" &&
            root.Metadata.GetValueOrDefault("TaskPreviousFilesRequiredV1") != "true" && CanvasImageBatchPolicy.IsRequest(objective))
            return await PlanCanvasImageBatchAsync(rootId, objective, sources, ct);
        var steps = plannedSteps ?? await GenerateBusinessAutomationGraphFromNodeAsync(rootId, ct);
        EnsureCanvasTaskRunCurrent(ct);
        if (steps.Count == 0)
        {
            SetCanvasTaskRootFailure(rootId, "Planning did not create an executable workflow. The Task is kept for another try.");
            return null;
        }
        // The completion checklist is built once planning has created steps, as ConfirmCanvasTaskAsync does.
        await InitializeTaskCompletionAsync(rootId, steps, root.Metadata.GetValueOrDefault(TaskCompletion.ConsentKey) == "true", ct);
        SetCanvasTaskRootStatus(rootId, "running");
        var launch = await RunGeneratedBusinessAutomationGraphParallelAsync(rootId, steps, ct);
        EnsureCanvasTaskRunCurrent(ct);
        FinalizeCanvasTaskRootResult(rootId, ResolveCanvasTaskRootStatus(launch), steps);
        return launch;
    }
}
