/*
 * Runs the public-web observation step of a Task, manages external-wait steps, raises Task failure
 * alerts and reads the files and checkpoints a step works from. An observation first checks that
 * the step's scope still hashes to the value saved in its metadata. It then reuses a saved journal
 * receipt or calls the browser capture function. A passing result is written as a one-time
 * journal, confirmed by read-back, and its path, hash and source are copied into node metadata.
 * Failure alerts are dropped once the captured board owner or epoch is no longer current, and each
 * exception object is reported at most once.
 */
using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Stores a step's receipt at most once. A saved receipt with the same receipt hash is
    /// returned, so a retried call succeeds, and a saved receipt with a different hash is rejected.
    /// </summary>
    async Task<TaskExternalObservationJournal> WriteExternalObservationJournalAsync(
        Guid rootId, Guid stepId, TaskExternalObservationScope scope,
        TaskPublicWebObservationResult result, string workspace, CancellationToken ct)
    {
        var entry = TaskExternalObservationPolicy.Journal(rootId, stepId, scope, result);
        // Looked up by the scope hash, so only a receipt made for this exact scope is compared.
        var existing = await ReadExternalObservationJournalAsync(rootId, stepId, entry.ScopeHash, workspace, ct);
        if (existing is not null)
            return existing.ReceiptHash == entry.ReceiptHash
                ? existing
                : throw new IOException("A different verified public observation already exists for this Task step.");
        var content = Encoding.UTF8.GetBytes(CanvasBusinessPolicy.Serialize(entry));
        try
        {
            // An IOException here may mean another writer stored the journal first, so the catch
            // block below reads it again before failing.
            await WriteNewTaskBytesAsync(rootId, workspace,
                TaskExternalObservationPolicy.JournalPath(rootId, stepId), content, ct);
        }
        catch (IOException)
        {
            existing = await ReadExternalObservationJournalAsync(rootId, stepId, entry.ScopeHash, workspace, ct);
            // Same receipt hash means the other write stored identical content, so that copy is
            // accepted; any other result rethrows the original error.
            if (existing?.ReceiptHash == entry.ReceiptHash) return existing;
            throw;
        }
        // The journal counts as written only after reading it back gives the expected receipt
        // hash.
        var committed = await ReadExternalObservationJournalAsync(rootId, stepId, entry.ScopeHash, workspace, ct);
        if (committed?.ReceiptHash != entry.ReceiptHash)
            throw new IOException("The public observation receipt did not survive read-back verification.");
        return committed;
    }

    /// <summary>
    /// Checks ownership and the reviewed scope, reuses a saved receipt if there is one, otherwise
    /// captures the page, checks it again against the scope and saves a receipt. Mismatches and
    /// capture errors come back as failed results, while scope drift throws.
    /// </summary>
    async Task<BusinessAutomationExecutionResult> ExecuteTaskExternalObservationAsync(NodeModel node, CancellationToken ct)
    {
        // Needs the ambient run owner, and the step's root Task must be that owner's root.
        var owner = _canvasTaskRunOwner.Value ??
            throw new InvalidOperationException("Public observation requires its original Task owner.");
        var rootId = TaskRootFor(node);
        if (rootId != owner.RootId) throw new InvalidOperationException("Public observation belongs to a different Task.");
        var scope = ExternalObservationScope(node);
        var scopeHash = TaskExternalObservationPolicy.ScopeHash(rootId, node.Id, scope);
        // If the scope computed now differs from the hash saved under
        // AutomationExternalObserveScopeHash, the method throws before any page is opened.
        if (node.Metadata.GetValueOrDefault("AutomationExternalObserveScopeHash") != scopeHash)
            throw new IOException("The reviewed public observation scope changed. No web page was opened.");
        var workspace = await RequireTaskFilesWorkspaceAsync(rootId, ct, owner.ProductionWorkspace);
        // Called after each await in this method, before any of its results are applied.
        EnsureCanvasTaskRunCurrent(ct);

        TaskExternalObservationJournal? existing;
        // An unreadable saved receipt becomes a failed result instead of an exception, and the
        // page is not opened again.
        try { existing = await ReadExternalObservationJournalAsync(rootId, node.Id, scopeHash, workspace, ct); }
        catch (IOException exception)
        { return ObservationFailure(scope, "Saved public observation receipt needs review: " + exception.Message); }
        // Reuse path: the saved receipt fills the same three metadata keys as a fresh capture,
        // with a count of 1.
        if (existing is not null)
        {
            node.Metadata["AutomationExternalObserveReceiptPath"] =
                TaskExternalObservationPolicy.JournalPath(rootId, node.Id);
            node.Metadata["AutomationExternalObserveReceiptHash"] = existing.ReceiptHash;
            node.Metadata["AutomationExternalObserveSource"] = existing.Source;
            var reused = TaskExternalObservationPolicy.Handoff(scope, existing);
            return BuildBusinessAutomationExecutionResult(reused, "source-backed",
                "Verified public observation", existing.Source, 1, false, false, "",
                new[] { "ExternalObserve.WebCapture", "Evidence.PublicURL" },
                "Reused the immutable verified receipt; no target page was opened again.", reused);
        }

        TaskPublicWebObservationResult result;
        try
        {
            // The step id is passed in "D" format, which is the hyphenated form without braces.
            result = await _jsRuntime.InvokeAsync<TaskPublicWebObservationResult>(
                "ZalvoToWebCapture.observe", ct, scope.Url, node.Id.ToString("D"));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception exception)
        {
            return ObservationFailure(scope, "Public HTTPS observation could not run: " +
                ProductionSpacePolicy.Clip(exception.Message, 500));
        }
        EnsureCanvasTaskRunCurrent(ct);
        // The node is read again after the page call. A deleted node, a node moved under another
        // root, or a changed scope hash throws, so no receipt is saved for a scope that changed.
        var refreshed = GetNodeClone(node.Id);
        if (refreshed is null || TaskRootFor(refreshed) != rootId ||
            TaskExternalObservationPolicy.ScopeHash(rootId, node.Id, ExternalObservationScope(refreshed)) != scopeHash)
            throw new IOException("The public observation scope changed while the page was being checked.");
        // The null check comes after the scope check, so a changed scope throws even when no
        // result came back.
        if (result is null) return ObservationFailure(scope, "Public HTTPS observation returned no result.");
        var errors = TaskExternalObservationPolicy.Mismatches(scope, result);
        // Any mismatch fails the step. Observed title and description are quoted, clipped to 500
        // and 700 characters, and the count is 1 only when Status equals "ready"
        // case-insensitively.
        if (errors.Length > 0)
        {
            var quotedObserved = $"Observed title: {ProductionSpacePolicy.Clip(result.Title ?? "", 500)}\n" +
                $"Observed description: {ProductionSpacePolicy.Clip(result.Description ?? "", 700)}";
            return BuildBusinessAutomationExecutionResult("Public observation failed.\n" +
                string.Join("\n", errors.Select(e => "- " + e)) + "\n" + quotedObserved, "failed",
                "Observation failed", "web-capture",
                string.Equals(result.Status, "ready", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
                false, false, string.Join(" ", errors), new[] { "ExternalObserve.WebCapture", "Evidence.PublicURL" },
                "The reviewed public-page condition did not pass. No downstream success is implied.",
                "Public observation failed (DATA):\n" + string.Join("\n", errors) + "\n" + quotedObserved);
        }
        // Only reached when the result has no mismatches against the scope.
        var journal = await WriteExternalObservationJournalAsync(rootId, node.Id, scope, result, workspace, ct);
        EnsureCanvasTaskRunCurrent(ct);
        node.Metadata["AutomationExternalObserveReceiptPath"] =
            TaskExternalObservationPolicy.JournalPath(rootId, node.Id);
        node.Metadata["AutomationExternalObserveReceiptHash"] = journal.ReceiptHash;
        node.Metadata["AutomationExternalObserveSource"] = journal.Source;
        var handoff = TaskExternalObservationPolicy.Handoff(scope, journal);
        return BuildBusinessAutomationExecutionResult(handoff, "source-backed", "Verified public observation",
            journal.Source, 1, false, false, "", new[] { "ExternalObserve.WebCapture", "Evidence.PublicURL" },
            "", handoff);
    }

    /// <summary>
    /// Shared failure shape: count 0, only the WebCapture capability, and output marked as DATA and
    /// not a permission problem.
    /// </summary>
    static BusinessAutomationExecutionResult ObservationFailure(TaskExternalObservationScope scope, string error) =>
        BuildBusinessAutomationExecutionResult("Public observation did not complete.\nURL: " + scope.Url + "\n" + error,
            "failed", "Observation failed", "web-capture", 0, false, false, error,
            new[] { "ExternalObserve.WebCapture" }, "No verified public observation was recorded.",
            "Public observation failed (DATA, not permission):\nURL: " + scope.Url + "\n" + error);

    bool IsCanvasTaskExternalWaitWaiting(NodeModel? node)
    {
        // The inferred kind takes priority over the declared kind. Both the kind and the outcome
        // state must match.
        if (node is null || !IsBusinessAutomationNode(node)) return false;
        var kind = NormalizeBusinessAutomationKind(
            TryGetNodeMetadata(node, "AutomationInferredKind") ?? TryGetNodeMetadata(node, "AutomationNodeKind"));
        return kind == "wait-external" && CanvasTaskOutcomePolicy.State(node) == "waiting-external";
    }

    public TaskExternalWaitView? GetTaskExternalWait(Guid stepId)
    {
        // Returns null for a missing or non-wait step. An unparseable parent id leaves rootId as
        // Guid.Empty, and each missing metadata value becomes "".
        var step = GetNodeClone(stepId);
        if (step is null) return null;
        var kind = NormalizeBusinessAutomationKind(
            TryGetNodeMetadata(step, "AutomationInferredKind") ?? TryGetNodeMetadata(step, "AutomationNodeKind"));
        if (kind != "wait-external") return null;
        Guid.TryParse(TryGetNodeMetadata(step, "AutomationParentTaskNodeId"), out var rootId);
        return new TaskExternalWaitView(rootId, stepId,
            TryGetNodeMetadata(step, "AutomationExternalWaitCondition") ?? "",
            TryGetNodeMetadata(step, "AutomationExternalWaitConditionHash") ?? "",
            TryGetNodeMetadata(step, "AutomationExternalWaitObservation") ?? "",
            TryGetNodeMetadata(step, "AutomationExternalWaitObservationHash") ?? "",
            TryGetNodeMetadata(step, "AutomationExternalWaitObservationSource") ?? "",
            TryGetNodeMetadata(step, "AutomationExternalWaitObservedAtUtc") ?? "",
            TryGetNodeMetadata(step, "AutomationBusinessOutcomeKind") ?? "",
            TryGetNodeMetadata(step, "AutomationBusinessOutcomeValue") ?? "",
            CanvasTaskOutcomePolicy.State(step));
    }

    /// <summary>Durably start sleeping: the compiled condition is fixed and no AI request exists.</summary>
    async Task MarkCanvasTaskExternalWaitWaitingAsync(Guid nodeId, CancellationToken ct)
    {
        // Validates the step, fixes its condition and hash, clears every earlier observation and
        // outcome field so a stale result cannot carry into the new wait, and stores the node with
        // ReplaceNodeSnapshotWithoutUndo.
        ct.ThrowIfCancellationRequested();
        var node = GetNodeClone(nodeId) ?? throw new InvalidOperationException("External wait step is missing.");
        var kind = NormalizeBusinessAutomationKind(
            TryGetNodeMetadata(node, "AutomationInferredKind") ?? TryGetNodeMetadata(node, "AutomationNodeKind"));
        if (kind != "wait-external") throw new InvalidOperationException("This Task step is not an external wait.");
        if (!Guid.TryParse(TryGetNodeMetadata(node, "AutomationParentTaskNodeId"), out var rootId))
            throw new InvalidOperationException("External wait has no owning Task.");
        // The condition source is the first non-empty of the instruction metadata, the response
        // and the prompt.
        var condition = TaskExternalWaitPolicy.Condition(FirstNonEmpty(
            TryGetNodeMetadata(node, "AutomationInstruction"), node.Response, node.Prompt));
        // The hash binds the condition to this root and step, so the same text under another step
        // gives a different hash.
        var conditionHash = TaskExternalWaitPolicy.ConditionHash(rootId, nodeId, condition);
        // A missing dictionary is replaced by a case-insensitive one before any key is written.
        node.Metadata ??= new(StringComparer.OrdinalIgnoreCase);
        node.Metadata["AutomationExternalWaitCondition"] = condition;
        node.Metadata["AutomationExternalWaitConditionHash"] = conditionHash;
        node.Metadata["AutomationExternalWaitWaitingBody"] = TaskExternalWaitPolicy.WaitingBody(condition);
        node.Metadata["AutomationExternalWaitObservation"] = "";
        node.Metadata["AutomationExternalWaitObservationHash"] = "";
        node.Metadata["AutomationExternalWaitObservationSource"] = "";
        node.Metadata["AutomationExternalWaitObservedAtUtc"] = "";
        node.Metadata["AutomationBusinessOutcomeKind"] = "";
        node.Metadata["AutomationBusinessOutcomeValue"] = "";
        node.Metadata["AutomationRunState"] = "waiting-external";
        node.Metadata["AutomationLastRunStatus"] = "waiting-external";
        node.Metadata["AutomationLastRunStatusLabel"] = "Waiting for external result";
        node.Metadata["AutomationLastRunError"] = "";
        node.Metadata["AutomationLastRunSummary"] =
            "Waiting for an external observation. No AI request is running.";
        node.Metadata["AutomationLastOutput"] = "";
        // The node's visible response becomes the waiting body stored just above.
        node.Response = node.Metadata["AutomationExternalWaitWaitingBody"];
        node.IsLoading = false;
        node.UpdatedAt = DateTime.UtcNow;
        ReplaceNodeSnapshotWithoutUndo(node);
        await LogToConsole($"[CanvasTask] External wait is sleeping without an AI request: {nodeId:D}.");
    }

    /// <summary>
    /// A null observation becomes "", and the last two arguments to the shared submit path are
    /// passed as empty strings.
    /// </summary>
    public Task<bool> RecordCanvasTaskExternalObservationAsync(Guid stepId, string? observation,
        string expectedConditionHash, CancellationToken ct = default) =>
        SubmitCanvasTaskExternalWaitResultAsync(stepId, observation ?? "", expectedConditionHash, "", "", ct);

    public event Action<TaskFailureAlert>? TaskFailureRaised;

    /// <summary>
    /// The board owner and one alert id are captured when the reporter is created, so every error
    /// from this reporter shares that id.
    /// </summary>
    public Action<Exception> CaptureTaskFailureReporter(string title, Guid rootId = default)
    {
        var board = CaptureBoardMutationOwner();
        var alertId = Guid.NewGuid();
        var user = TaskUserFacing.Name(TaskFailureAlertPolicy.SafeDetail(title), "Request");
        return error =>
        {
            // Cancellations, and errors that arrive after the captured board is no longer current,
            // are ignored.
            if (error is OperationCanceledException || !IsBoardMutationOwnerCurrent(board)) return;
            try
            {
                // The root is kept only while its Task panel still exists; otherwise the alert
                // carries Guid.Empty.
                var safeRoot = rootId != Guid.Empty && GetCanvasTaskPanelSnapshot(rootId) is not null ? rootId : Guid.Empty;
                EmitTaskFailure(new TaskFailureAlert(
                    alertId, board.BoardId, safeRoot, user,
                    TaskFailureAlertPolicy.SafeDetail(error.Message)) { BoardEpoch = board.Epoch }, error);
            }
            catch { Console.WriteLine("[TaskFailureAlert] The original error remains in the requesting view."); }
        };
    }

    public bool IsTaskFailureNoticeCurrent(TaskFailureAlert notice)
    {
        var board = CaptureBoardMutationOwner();
        // A notice is current only while the board is settled and both board id and epoch equal
        // the notice's values.
        return board.IsSettled && board.BoardId == notice.BoardId && board.Epoch == notice.BoardEpoch;
    }

    void RememberTaskFailureDetail(Guid nodeId, string? message)
    {
        var owner = _canvasTaskRunOwner.Value;
        // Details are recorded only for a live, uncancelled run on its current board.
        if (owner is null || owner.Cancellation.IsCancellationRequested || !IsBoardMutationOwnerCurrent(owner.Board))
            return;
        // At most 16 nodes keep a detail, and TryAdd keeps the first message recorded for each
        // node.
        if (owner.FailureDetails.Count < 16)
        {
            try { owner.FailureDetails.TryAdd(nodeId, TaskFailureAlertPolicy.SafeDetail(message)); }
            catch { /* Display detail must never replace the canonical status. */ }
        }
    }

    void PublishTaskRunFailure(CanvasTaskRunOwner run)
    {
        // Alerts only for an uncancelled run on its current board whose panel status needs
        // attention.
        if (run.Cancellation.IsCancellationRequested || !IsBoardMutationOwnerCurrent(run.Board)) return;
        var panel = GetCanvasTaskPanelSnapshot(run.RootId);
        if (panel is null || !TaskFailureAlertPolicy.NeedsAttention(panel.Status)) return;
        var root = GetNodeClone(run.RootId);
        // At most three reasons, taken from steps whose status is failed, validation-failed,
        // partial or uncertain and that have a non-empty Error. A detail remembered for the step
        // replaces its Error.
        var reasons = string.Join("\n", panel.Steps.Where(s =>
                s.Status is MediaGenerationStatusFailed or "validation-failed" or "partial" or "uncertain" &&
                !string.IsNullOrWhiteSpace(s.Error))
            .Take(3)
            .Select(s => $"{TaskUserFacing.Name(s.Title, "Task")}: {(run.FailureDetails.TryGetValue(s.Id, out var detail) && !string.IsNullOrWhiteSpace(detail) ? detail : s.Error)}"));
        // Fallbacks in order: the root's last run error, then a fixed message, so the alert never
        // has empty reasons.
        if (string.IsNullOrWhiteSpace(reasons))
            reasons = root?.Metadata.GetValueOrDefault("AutomationLastRunError");
        if (string.IsNullOrWhiteSpace(reasons))
            reasons = "This Task has not passed its completion checks. Inspect its saved result and unfinished steps.";
        // The run id serves as the alert id, and run.NotificationFailure feeds the
        // once-per-exception check in EmitTaskFailure.
        EmitTaskFailure(new TaskFailureAlert(run.RunId, run.Board.BoardId, run.RootId,
            TaskUserFacing.Name(panel.Title, "Task"), TaskFailureAlertPolicy.SafeDetail(reasons)) { BoardEpoch = run.Board.Epoch }, run.NotificationFailure);
    }

    void EmitTaskFailure(TaskFailureAlert notice, Exception? failure = null)
    {
        // Stale notices are dropped here as well, so each caller's board check is repeated at emit
        // time.
        if (!IsTaskFailureNoticeCurrent(notice)) return;
        // Each exception object gets one marker. Interlocked.Exchange sets Reported to 1 and
        // returns the earlier value, so if the same exception reaches here twice, the second call
        // sees 1 and returns.
        if (failure is not null &&
            Interlocked.Exchange(ref _reportedTaskFailures.GetValue(failure, _ => new FailureNoticeMarker()).Reported, 1) != 0)
            return;
        // Each subscriber runs in its own try, so one failing view does not stop the rest.
        foreach (var subscriber in TaskFailureRaised?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { ((Action<TaskFailureAlert>)subscriber)(notice); }
            catch { Console.WriteLine("[TaskFailureAlert] The notification view could not be updated."); }
        }
    }

    /// <summary>
    /// A node without a parseable parent id counts as its own root, so a Task root maps to its own
    /// id.
    /// </summary>
    Guid TaskRootFor(NodeModel node) => Guid.TryParse(node.Metadata.GetValueOrDefault("AutomationParentTaskNodeId"), out var root)
        ? root : node.Id;

    /// <summary>
    /// The flag is read from the root node and must be exactly "true".
    /// </summary>
    bool IsIsolatedLaunch(NodeModel node) => GetNodeClone(TaskRootFor(node))?.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") == "true";

    async Task<string?> ReadTaskCheckpointAsync(Guid rootId, string workspace, string suffix, CancellationToken ct)
    {
        // Only names such as "plan-2.json" pass: lowercase letters, digits and hyphens, then
        // ".json". Anything containing "/" or ".." is rejected.
        if (!Regex.IsMatch(suffix, "^[a-z0-9-]+\\.json$"))
            throw new IOException("Invalid checkpoint name.");
        // The workspace is required again before listing and again after reading, around the file
        // access.
        await RequireTaskFilesWorkspaceAsync(rootId, ct, workspace);
        var directory = workspace + $"/.vellelin/tasks/{rootId:N}";
        var entries = await _bridgeService.ListDirectoryAsync(directory, ct);
        if (entries is null) throw new IOException("Task checkpoint directory could not be read.");
        var entry = entries.SingleOrDefault(f => f.Name == suffix);
        // An entry that exists must be a file of 1 to 1,000,000 bytes. A missing entry still leads
        // to a read.
        if (entry is not null && (!entry.IsFile || entry.Size is < 1 or > 1_000_000))
            throw new IOException("The saved Task checkpoint is invalid or too large.");
        var json = await _bridgeService.ReadFileAsync(directory + "/" + suffix, ct);
        await RequireTaskFilesWorkspaceAsync(rootId, ct, workspace);
        // Content longer than 240,000 characters is rejected.
        if (entry is not null && string.IsNullOrWhiteSpace(json) || json?.Length > 240_000)
            throw new IOException("A saved Task checkpoint could not be read safely. No request was repeated.");
        return json;
    }
    async Task SaveTaskFileIndexAsync(NodeModel node, IReadOnlyList<TaskProducedFile> files, CancellationToken ct)
    {
        // The board owner is captured on entry, so the write below is refused if the board changed
        // during the call.
        var board = CaptureBoardMutationOwner();
        var rootId = TaskRootFor(node);
        var json = JsonSerializer.Serialize(files, ProductionSpacePolicy.Json);
        // The return value is unused. This parses the just-serialized JSON with the same reader
        // used when the index is read back, before anything is stored.
        TaskProducedFiles.Read(json, rootId, node.Id);
        EnsureCanvasTaskRunCurrent(ct);
        if (!TryExecuteBoardOwnerMutation(board, () =>
            {
                // Writes into the latest node copy, not the passed-in one, so other metadata
                // changed in the meantime is kept. A deleted node or a refused mutation surfaces
                // as cancellation.
                var latest = GetNodeClone(node.Id) ?? throw new OperationCanceledException(ct);
                latest.Metadata["TaskProducedFilesV1"] = json;
                ReplaceNodeSnapshotWithoutUndo(latest);
            }))
        {
            throw new OperationCanceledException(ct);
        }
        await Task.CompletedTask;
    }

    /// <summary>Only sources accepted on this exact acyclic path are exposed for this branch.</summary>
    IReadOnlyList<TaskProducedFile> InputTaskFiles(NodeModel node)
    {
        // Walks flow edges backwards from this node, keeping only generated children of the same
        // root. HashSet.Add refuses a node already seen, so a cycle ends the walk instead of
        // looping.
        var rootId = TaskRootFor(node);
        var candidates = GetCanvasTaskGeneratedChildNodes(rootId).ToDictionary(n => n.Id);
        List<BusinessAutomationEdge> edges;
        // Edges are copied under the lock and walked outside it.
        lock (_lock)
            edges = GetBusinessAutomationEdgesLocked().Where(IsBusinessAutomationFlowEdge).ToList();
        var upstream = new HashSet<Guid>();
        var queue = new Queue<Guid>();
        queue.Enqueue(node.Id);
        while (queue.TryDequeue(out var id))
        {
            foreach (var sourceId in edges.Where(e => e.TargetNodeId == id.ToString("D")))
            {
                if (Guid.TryParse(sourceId.SourceNodeId, out var parsed) && candidates.ContainsKey(parsed) &&
                    upstream.Add(parsed))
                    queue.Enqueue(parsed);
            }
        }
        // A site file replaces an upstream file with the same path, so the site version wins.
        var site = TaskProducedFiles.Read(GetNodeClone(rootId)?.Metadata.GetValueOrDefault(
            "TaskSiteFilesV1"), rootId).ToDictionary(f => f.Path);
        // Only upstream steps whose state is completed or validation-failed contribute files.
        var fromUpstream = upstream.Select(upstreamId => candidates[upstreamId])
            .Where(n => CanvasTaskOutcomePolicy.State(n) is MediaGenerationStatusCompleted or "validation-failed")
            .SelectMany(n => TaskProducedFiles.Read(n.Metadata.GetValueOrDefault("TaskProducedFilesV1"), rootId, n.Id))
            .Select(f => site.GetValueOrDefault(f.Path) ?? f).ToArray();
        // Prototype files are deduplicated by path and capped at 128 before carried inputs are
        // appended. The final DistinctBy keeps the first file for each path, so a prototype
        // "index.html" wins over a carried one.
        return CurrentBusinessPrototypeFiles(rootId, fromUpstream)
            .DistinctBy(f => f.Path).Take(128)
            .Concat(CarriedInputFiles(rootId))
            .DistinctBy(f => f.Path).ToArray();
    }

}
