/*
 * Gates Task steps of kind "external-action" behind a human-reported outcome and restores that
 * outcome from a per-step journal file in the Task workspace.
 * MarkCanvasTaskExternalActionWaitingAsync parks a step in "waiting-action" with a scope hash and
 * sends no AI request. RecordCanvasTaskExternalActionOutcomeAsync checks the reviewed hash, writes
 * the journal once, applies it to the node under the board mutation owner, and then confirms that
 * the saved workflow.json reflects it. ReconcileExternalActionJournalsAsync replays existing
 * journals onto waiting steps. Separately, answered human-review steps upstream of a node are
 * collected and rendered as a prompt prefix.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

// Human-reviewed external action gate. The outcome comes from a
// user-reported receipt and is restored from a durable journal.
public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Collects answered human-review steps that feed into the target through flow edges inside the
    /// same Task. The result is ordered by their stored answer time. An empty list means there are
    /// no decisions or the target could not be placed in a Task.
    /// </summary>
    private IReadOnlyList<ConfirmedTaskDecision> ReadConfirmedTaskDecisions(
        NodeModel? target)
    {
        // The Task root comes from the target's own parent metadata. A null target or an
        // unparsable id returns the empty list before the lock is taken.
        if (target is null ||
            !Guid.TryParse(
                TryGetNodeMetadata(
                    target,
                    "AutomationParentTaskNodeId"),
                out var rootId))
            return Array.Empty<ConfirmedTaskDecision>();

        List<BusinessAutomationEdge> edges;
        Dictionary<Guid, NodeModel> children;
        // The snapshot is taken under _lock: matching children are cloned and the edge list is
        // materialized here. The graph walk below can then run on copies without holding the lock.
        lock (_lock)
        {
            children = _allNodes.Where(node =>
                    Guid.TryParse(
                        TryGetNodeMetadata(
                            node,
                            "AutomationParentTaskNodeId"),
                        out var owner) &&
                    owner == rootId)
                .ToDictionary(node => node.Id, node => node.Clone());
            // A target that is not among the nodes claiming the same root yields no decisions.
            // Returning inside the lock block still releases the lock.
            if (!children.ContainsKey(target.Id))
                return Array.Empty<ConfirmedTaskDecision>();
            edges = GetBusinessAutomationEdgesLocked()
                .Where(IsBusinessAutomationFlowEdge)
                .ToList();
        }

        // Builds a reverse adjacency map from each node to the sources that flow into it. Edges
        // with unparsable ids, or with either end outside this Task's children, are skipped, so
        // the walk never leaves the Task.
        var predecessors = new Dictionary<Guid, List<Guid>>();
        foreach (var edge in edges)
        {
            if (!Guid.TryParse(edge.SourceNodeId, out var source) ||
                !Guid.TryParse(edge.TargetNodeId, out var targetId) ||
                !children.ContainsKey(source) ||
                !children.ContainsKey(targetId))
                continue;
            if (!predecessors.TryGetValue(targetId, out var inputs))
                predecessors[targetId] = inputs = new List<Guid>();
            inputs.Add(source);
        }

        // Iterative depth-first walk backwards from the target's direct inputs. upstream.Add
        // doubles as the visited check, so cycles stop, and the target itself is never collected.
        // Example with predecessors T←B, B←A, A←T: pop B, push A; pop A, push T; pop T and skip
        // it; upstream becomes {A, B}.
        var upstream = new HashSet<Guid>();
        var stack = new Stack<Guid>();
        if (predecessors.TryGetValue(target.Id, out var directInputs))
            foreach (var input in directInputs) stack.Push(input);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (current == target.Id || !upstream.Add(current) ||
                !predecessors.TryGetValue(current, out var sources))
                continue;
            foreach (var source in sources) stack.Push(source);
        }

        // Keeps upstream nodes whose kind is "human-review", taking the inferred kind when
        // non-empty and otherwise the declared kind. Each kept node also needs run state completed
        // and a non-blank answer. Sorting compares the stored answered-at text ordinally, so a
        // missing value sorts first. Node id breaks ties, which makes the order stable. Missing
        // question or timestamp becomes an empty string in the record.
        return upstream.Select(id => children[id])
            .Where(node =>
                string.Equals(
                    FirstNonEmpty(
                        TryGetNodeMetadata(
                            node,
                            "AutomationInferredKind"),
                        TryGetNodeMetadata(
                            node,
                            "AutomationNodeKind")),
                    "human-review",
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    TryGetNodeMetadata(
                        node,
                        "AutomationRunState"),
                    MediaGenerationStatusCompleted,
                    StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(
                    TryGetNodeMetadata(
                        node,
                        "AutomationHumanReviewAnswer")))
            .OrderBy(
                node =>
                    TryGetNodeMetadata(
                        node,
                        "AutomationHumanReviewAnsweredAtUtc"),
                StringComparer.Ordinal)
            .ThenBy(node => node.Id)
            .Select(node => new ConfirmedTaskDecision(
                node.Id,
                TryGetNodeMetadata(
                    node,
                    "AutomationHumanReviewQuestion") ??
                    string.Empty,
                TryGetNodeMetadata(
                    node,
                    "AutomationHumanReviewAnswer") ?? string.Empty,
                TryGetNodeMetadata(
                    node,
                    "AutomationHumanReviewAnsweredAtUtc") ??
                    string.Empty))
            .ToArray();
    }

    /// <summary>
    /// Renders the decisions as one text block separated by blank lines. The header states that the
    /// answers grant no permission to spend, publish or act externally. Returns an empty string
    /// when there are none, so callers can test Length.
    /// </summary>
    private string ConfirmedTaskDecisionContext(NodeModel? target)
    {
        var decisions = ReadConfirmedTaskDecisions(target);
        if (decisions.Count == 0) return string.Empty;
        return
            "Confirmed user decisions for this Task (newer than earlier " +
            "pending notes; use these answers when checking later work, but " +
            "they do not authorize spending, publishing or external actions " +
            "and do not prove that work is complete):\n" +
            string.Join("\n\n", decisions.Select(decision =>
                $"Review node: {decision.NodeId:D}\n" +
                $"Answered at UTC: {decision.AnsweredAtUtc}\n" +
                $"Question: {decision.Question}\n" +
                $"User answer: {decision.Answer}"));
    }

    /// <summary>
    /// Prefixes the prompt with the decision block and a blank line. With no decisions the prompt
    /// is returned unchanged.
    /// </summary>
    private string WithConfirmedTaskDecisions(NodeModel node, string prompt)
    {
        var context = ConfirmedTaskDecisionContext(node);
        return context.Length == 0 ? prompt : context + "\n\n" + prompt;
    }

    /// <summary>
    /// True only for a business-automation node whose normalized kind is external-action and whose
    /// outcome state is "waiting-action". The kind lookup uses ??, so an empty but present inferred
    /// kind is used instead of falling back to the declared kind.
    /// </summary>
    private bool IsCanvasTaskExternalActionWaiting(NodeModel? node)
    {
        if (node is null || !IsBusinessAutomationNode(node)) return false;
        var kind = NormalizeBusinessAutomationKind(
            TryGetNodeMetadata(node, "AutomationInferredKind") ??
            TryGetNodeMetadata(node, "AutomationNodeKind"));
        return kind == "external-action" &&
               CanvasTaskOutcomePolicy.State(node) == "waiting-action";
    }

    /// <summary>
    /// Builds the action scope from five metadata values; a missing key passes null. Whatever the
    /// policy does with bad values reaches the caller, and only GetTaskExternalAction catches
    /// exceptions from it.
    /// </summary>
    private static TaskExternalActionScope ExternalActionScope(NodeModel node)
    {
        return TaskExternalActionPolicy.Scope(
            node.Metadata.GetValueOrDefault(
                "AutomationExternalActionTarget"),
            node.Metadata.GetValueOrDefault(
                "AutomationExternalActionVerb"),
            node.Metadata.GetValueOrDefault(
                "AutomationExternalActionPayload"),
            node.Metadata.GetValueOrDefault(
                "AutomationExternalActionAmount"),
            node.Metadata.GetValueOrDefault(
                "AutomationExternalActionEvidence"));
    }

    /// <summary>
    /// Returns null when there is no bridge service or no journal file. A path rejected by
    /// TaskProducedFiles.SafePath throws IOException instead. Checking the ids and scope hash
    /// against the file content is left to TaskExternalActionPolicy.ReadJournal.
    /// </summary>
    private async Task<TaskExternalActionJournal?> ReadExternalActionJournalAsync(
        Guid rootId,
        Guid stepId,
        string scopeHash,
        string workspace,
        CancellationToken ct)
    {
        if (_bridgeService is null) return null;
        var relative = TaskExternalActionPolicy.JournalPath(rootId, stepId);
        if (!TaskProducedFiles.SafePath(relative, rootId))
            throw new IOException("The external action journal path is invalid.");
        // The workspace requirement is enforced both before the existence check and again after
        // the read. A failure there surfaces before any content is parsed.
        await RequireTaskFilesWorkspaceAsync(rootId, ct, workspace);
        // The workspace root is trimmed of trailing slashes or backslashes and joined with '/'.
        // This prevents a doubled separator before the relative journal path.
        var path = workspace.TrimEnd('/', '\\') + "/" + relative;
        if (!await _bridgeService.FileExistsAsync(path, ct))
            return null;
        var json = await _bridgeService.ReadFileAsync(path, ct);
        await RequireTaskFilesWorkspaceAsync(rootId, ct, workspace);
        return TaskExternalActionPolicy.ReadJournal(
            json ?? string.Empty,
            rootId,
            stepId,
            scopeHash);
    }

    /// <summary>
    /// Write-once journal store. An existing journal with the same outcome and receipt hash is
    /// returned as-is, which makes a repeated record call idempotent. An existing journal with any
    /// other outcome or receipt throws and is never overwritten.
    /// </summary>
    private async Task<TaskExternalActionJournal> WriteExternalActionJournalAsync(
        Guid rootId,
        Guid stepId,
        string scopeHash,
        string outcome,
        string receipt,
        string workspace,
        CancellationToken ct)
    {
        // The wanted journal is built first so its receipt hash can be compared with any existing
        // file. Its source is fixed to "user-reported".
        var wanted = TaskExternalActionPolicy.Journal(
            rootId,
            stepId,
            scopeHash,
            outcome,
            receipt,
            "user-reported");
        var existing = await ReadExternalActionJournalAsync(
                rootId,
                stepId,
                scopeHash,
                workspace,
                ct);
        if (existing is not null)
        {
            if (existing.Outcome == wanted.Outcome &&
                existing.ReceiptHash == wanted.ReceiptHash)
                return existing;
            throw new InvalidOperationException(
                "A different durable external-action receipt already exists. " +
                "It will not be overwritten or replayed.");
        }

        var bytes = Encoding.UTF8.GetBytes(
            CanvasBusinessPolicy.Serialize(wanted));
        // If the write fails with IOException, the journal is read again. A matching journal
        // counts as success. A conflicting one throws InvalidOperationException. If still no
        // journal exists, the original IOException is rethrown.
        try
        {
            await WriteNewTaskBytesAsync(
                    rootId,
                    workspace,
                    TaskExternalActionPolicy.JournalPath(rootId, stepId),
                    bytes,
                    ct);
            return wanted;
        }
        catch (IOException)
        {
            existing = await ReadExternalActionJournalAsync(
                    rootId,
                    stepId,
                    scopeHash,
                    workspace,
                    ct);
            if (existing is not null)
            {
                if (existing.Outcome == wanted.Outcome &&
                    existing.ReceiptHash == wanted.ReceiptHash)
                    return existing;
                throw new InvalidOperationException(
                    "A different durable external-action receipt appeared " +
                    "while recording. It will not be overwritten or replayed.");
            }
            throw;
        }
    }

    /// <summary>
    /// Copies a journal's outcome and receipt fields onto the node in place; the caller must save
    /// it afterwards. A completed outcome produces the handoff text as summary and output. Any
    /// other outcome is shown as uncertain, with an error telling the user not to repeat the
    /// action.
    /// </summary>
    private void ApplyExternalActionJournal(
        NodeModel node,
        TaskExternalActionScope scope,
        TaskExternalActionJournal journal)
    {
        var now = DateTime.UtcNow;
        // The handoff is built for every journal but used only on the completed branch.
        var handoff = TaskExternalActionPolicy.Handoff(
            scope,
            journal.Receipt,
            journal.Source);
        node.Metadata["AutomationExternalActionScopeHash"] =
            journal.ScopeHash;
        node.Metadata["AutomationExternalActionReceipt"] = journal.Receipt;
        node.Metadata["AutomationExternalActionReceiptHash"] =
            journal.ReceiptHash;
        node.Metadata["AutomationExternalActionReceiptSource"] =
            journal.Source;
        // Keeps whatever recorded-at timestamp the node already has, or an empty string. The
        // journal does not supply this value.
        node.Metadata["AutomationExternalActionRecordedAtUtc"] =
            node.Metadata.GetValueOrDefault(
                "AutomationExternalActionRecordedAtUtc") ?? string.Empty;
        node.Metadata["AutomationExternalActionOutcome"] = journal.Outcome;
        // Run state is set to the journal outcome itself. This moves the node out of
        // "waiting-action", and later waiting checks rely on that.
        node.Metadata["AutomationRunState"] = journal.Outcome;
        node.Metadata["AutomationLastRunStatus"] =
            journal.Outcome == MediaGenerationStatusCompleted
                ? "action-completed"
                : "uncertain";
        node.Metadata["AutomationLastRunStatusLabel"] =
            journal.Outcome == MediaGenerationStatusCompleted
                ? "External action restored from durable receipt"
                : "External action outcome uncertain";
        node.Metadata["AutomationLastRunError"] =
            journal.Outcome == MediaGenerationStatusCompleted
                ? string.Empty
                : "Do not repeat this external action automatically. Inspect the existing external system first.";
        node.Metadata["AutomationLastRunSummary"] =
            journal.Outcome == MediaGenerationStatusCompleted
                ? handoff
                : TaskExternalActionPolicy.UncertainBody(
                    scope,
                    journal.Receipt,
                    journal.Source);
        node.Metadata["AutomationLastOutput"] =
            journal.Outcome == MediaGenerationStatusCompleted
                ? handoff
                : string.Empty;
        node.Response = journal.Outcome == MediaGenerationStatusCompleted
            ? TaskExternalActionPolicy.CompletedBody(
                scope,
                journal.Receipt,
                journal.Source)
            : TaskExternalActionPolicy.UncertainBody(
                scope,
                journal.Receipt,
                journal.Source);
        node.IsLoading = false;
        node.UpdatedAt = now;
    }

    /// <summary>
    /// Replays existing journals onto this Task's external-action steps that are still waiting.
    /// This lets a receipt recorded earlier restore the step instead of asking for it again. Each
    /// step is re-checked against live state before and inside the mutation, because awaits let the
    /// board change between checks.
    /// </summary>
    private async Task ReconcileExternalActionJournalsAsync(
        Guid rootId,
        IReadOnlyList<NodeModel> nodes,
        CancellationToken ct)
    {
        // The kind is read from the passed node, but the waiting state is read from a fresh clone
        // in the live store. A stale passed-in copy therefore does not decide the state.
        var waiting = nodes.Where(node =>
                NormalizeBusinessAutomationKind(
                    TryGetNodeMetadata(
                        node,
                        "AutomationInferredKind") ??
                    TryGetNodeMetadata(
                        node,
                        "AutomationNodeKind")) == "external-action" &&
                CanvasTaskOutcomePolicy.State(GetNodeClone(node.Id)) ==
                "waiting-action")
            .ToArray();
        // Returns early when nothing is waiting or there is no bridge, so no workspace lookup
        // happens.
        if (waiting.Length == 0 || _bridgeService is null) return;
        // Prefers the production workspace of the current run owner, when one is set, when
        // resolving the Task files workspace.
        var workspace = await RequireTaskFilesWorkspaceAsync(
            rootId,
            ct,
            _canvasTaskRunOwner.Value?.ProductionWorkspace);
        foreach (var node in waiting)
        {
            ct.ThrowIfCancellationRequested();
            var live = GetNodeClone(node.Id);
            if (live is null ||
                TaskRootFor(live) != rootId ||
                !IsCanvasTaskExternalActionWaiting(live))
                continue;
            var scope = ExternalActionScope(live);
            var hash = TaskExternalActionPolicy.ScopeHash(
                rootId,
                live.Id,
                scope);
            // An IOException while reading one journal marks that step uncertain and continues
            // with the next step. Other exceptions end the whole reconciliation.
            TaskExternalActionJournal? journal;
            try
            {
                journal = await ReadExternalActionJournalAsync(
                        rootId,
                        live.Id,
                        hash,
                        workspace,
                        ct);
            }
            catch (IOException ex)
            {
                var reason = "A durable external-action journal exists but " +
                             "could not be verified. " +
                             ProductionSpacePolicy.Clip(ex.Message, 500);
                MarkExternalActionCheckpointUncertain(
                    rootId,
                    live.Id,
                    scope,
                    reason,
                    _canvasTaskRunOwner.Value?.Board ??
                    CaptureBoardMutationOwner(),
                    ex.Message);
                continue;
            }
            // No journal means the step stays waiting for a user-reported outcome.
            if (journal is null) continue;
            var board = _canvasTaskRunOwner.Value?.Board ??
                        CaptureBoardMutationOwner();
            // The mutation runs through the board owner and re-checks root and waiting state
            // inside it, so an already-applied or moved step is left alone. If the owner can no
            // longer mutate, reconciliation stops with OperationCanceledException.
            if (!TryExecuteBoardOwnerMutation(board, () =>
                {
                    var current = GetNodeClone(live.Id);
                    if (current is null || TaskRootFor(current) != rootId ||
                        !IsCanvasTaskExternalActionWaiting(current)) return;
                    ApplyExternalActionJournal(
                        current,
                        ExternalActionScope(current),
                        journal);
                    ReplaceNodeSnapshotWithoutUndo(
                        current,
                        true,
                        true,
                        true);
                }))
                throw new OperationCanceledException(ct);
        }
    }

    /// <summary>
    /// Caller must hold _lock. Stages the owning Task root's status in the locked store. Any status
    /// other than "running" is stored as "uncertain". The previous error is cleared only for
    /// "running". A missing root throws.
    /// </summary>
    private void StageExternalActionRootStatusLocked(Guid rootId, string status)
    {
        var root = GetNodeLocked(rootId)?.Clone();
        if (root is null)
            throw new InvalidOperationException(
                "The external action owning Task is missing.");
        var normalized = status == "running"
            ? "running"
            : "uncertain";
        root.Metadata["CanvasDirectorStatus"] = normalized;
        root.Metadata["AutomationRunState"] =
            normalized;
        root.Metadata["AutomationLastRunStatus"] =
            normalized;
        root.Metadata["AutomationLastRunStatusLabel"] =
            normalized == "running"
                ? "Running"
                : "External action outcome uncertain";
        if (normalized == "running")
            root.Metadata["AutomationLastRunError"] =
                string.Empty;
        root.UpdatedAt = DateTime.UtcNow;
        ReplaceNodeLocked(root);
    }

    /// <summary>
    /// Returns the open workspace folder after confirming that its saved workflow.json parses and
    /// names this rootId. Board ownership is re-checked after each await, and lost ownership
    /// becomes OperationCanceledException. A blank file or one over 240,000 characters is refused
    /// before parsing.
    /// </summary>
    private async Task<string> RequireExternalActionWorkflowWorkspaceAsync(
        Guid rootId,
        BoardMutationOwner board,
        CancellationToken ct)
    {
        if (_bridgeService is null)
            throw new IOException(
                "The local Task project is unavailable.");
        var info = await _bridgeService.GetWorkspaceAsync(ct);
        if (!IsBoardMutationOwnerCurrent(board))
            throw new OperationCanceledException(ct);
        var folder = info?.RootPath.TrimEnd('/', '\\') ?? string.Empty;
        if (folder.Length == 0)
            throw new IOException(
                "Reopen the original Task project before recording an " +
                "external action.");
        // The Task id is formatted with "N", which is 32 hex digits without hyphens, to form the
        // per-Task folder name.
        var workflowPath = folder + $"/.vellelin/tasks/{rootId:N}/workflow.json";
        var workflow = await _bridgeService.ReadFileAsync(workflowPath, ct);
        if (!IsBoardMutationOwnerCurrent(board))
            throw new OperationCanceledException(ct);
        if (string.IsNullOrWhiteSpace(workflow) || workflow.Length > 240_000)
            throw new IOException(
                "The saved Task workflow is unavailable. Do not repeat the " +
                "external action; reopen the original Task first.");
        try
        {
            // Missing properties throw KeyNotFoundException and a non-string rootId throws
            // InvalidOperationException; the catch wraps both, plus JsonException, in IOException.
            // The foreign-Task IOException raised inside the try is not matched by that filter and
            // passes through unchanged.
            using var document = JsonDocument.Parse(workflow);
            var saved = document.RootElement.GetProperty("task")
                .GetProperty("rootId")
                .GetString();
            if (!Guid.TryParse(saved, out var parsed) || parsed != rootId)
                throw new IOException(
                    "The saved Task workflow belongs to a different Task.");
        }
        catch (Exception ex) when (
            ex is JsonException or InvalidOperationException or
            KeyNotFoundException)
        {
            throw new IOException(
                "The saved Task workflow could not be verified. Do not " +
                "repeat the external action.",
                ex);
        }
        return folder;
    }

    /// <summary>
    /// Confirms that the saved workflow.json shows the step with the expected run state, receipt
    /// and outcome. Up to three reads are made, 100 ms apart. Only a "not saved yet" result or a
    /// parse or shape error is retried. A mismatched receipt or a foreign rootId fails at once.
    /// </summary>
    private async Task VerifyExternalActionWorkflowAsync(
        Guid rootId,
        Guid stepId,
        string expectedStatus,
        string receipt,
        string workspace,
        BoardMutationOwner board,
        CancellationToken ct)
    {
        // Any expected status other than "uncertain" is checked as completed.
        var normalizedExpected = expectedStatus == "uncertain"
            ? "uncertain"
            : MediaGenerationStatusCompleted;
        // Read in 4097-byte chunks with a running 240,000-character cap. One decoder carries its
        // state across chunks, so a multi-byte UTF-8 character split across two chunks decodes
        // correctly.
        var buffer = new byte[4097];
        // The char buffer is sized for the most characters one full byte chunk can decode into, so
        // GetChars never overflows it.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        var decoder = Encoding.UTF8.GetDecoder();
        var builder = new StringBuilder();
        var completed = false;
        for (var attempt = 1; attempt <= 3 && !completed; attempt++)
        {
            var path = workspace.TrimEnd('/', '\\') +
                       $"/.vellelin/tasks/{rootId:N}/workflow.json";
            // The whole file is read into memory and then streamed in chunks. Null bytes become an
            // empty stream, which later fails JSON parsing and is retried like other parse errors.
            using var stream = new MemoryStream(await _bridgeService!
                .ReadFileBytesAsync(path, ct)
                .ConfigureAwait(false) ?? []);
            // Ownership is checked after the await, before any parsing, so a board switch cancels
            // the verification.
            if (!IsBoardMutationOwnerCurrent(board))
                throw new OperationCanceledException(ct);
            // Builder and decoder are reset on each attempt, so no text or partial character from
            // a previous read leaks into the next one.
            builder.Clear();
            decoder.Reset();
            while (true)
            {
                var read = await stream.ReadAsync(buffer, 0, buffer.Length, ct)
                    .ConfigureAwait(false);
                if (read <= 0) break;
                if (builder.Length + read > 240_000)
                    throw new IOException(
                        "The saved Task workflow is unexpectedly large.");
                builder.Append(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
            }
            try
            {
                using var document = JsonDocument.Parse(builder.ToString());
                var task = document.RootElement.GetProperty("task");
                var saved = task.GetProperty("rootId").GetString();
                if (!Guid.TryParse(saved, out var parsed) || parsed != rootId)
                    throw new IOException(
                        "The saved Task workflow belongs to a different Task.");
                // Scans the saved nodes for the step id. Entries without an id are skipped. A
                // non-string id throws InvalidOperationException from GetString, which leads to a
                // retry.
                foreach (var node in task.GetProperty("nodes").EnumerateArray())
                {
                    if (!node.TryGetProperty("id", out var idElement) ||
                        !Guid.TryParse(idElement.GetString(), out var id) ||
                        id != stepId)
                        continue;
                    // A matching node with no metadata ends the scan with completed still false.
                    // The attempt then counts as not yet saved.
                    if (!node.TryGetProperty("metadata", out var metadata))
                        break;
                    // Local helper that returns a metadata value only when it is a JSON string.
                    // Missing keys and other value kinds give null.
                    string? value(string key) => metadata.TryGetProperty(
                        key,
                        out var item) && item.ValueKind == JsonValueKind.String
                        ? item.GetString()
                        : null;
                    // A run state that differs is treated as the workflow not yet being saved, so
                    // the scan stops and the read is retried.
                    if (!string.Equals(value("AutomationRunState"),
                            normalizedExpected,
                            StringComparison.OrdinalIgnoreCase))
                        break;
                    // Once the run state matches, the receipt must equal exactly (ordinal) and the
                    // outcome must match (case-insensitive). Otherwise IOException is thrown. The
                    // catch filters ignore IOException, so this failure is not retried.
                    if (!string.Equals(value("AutomationExternalActionReceipt"),
                            receipt,
                            StringComparison.Ordinal) ||
                        !string.Equals(
                            value("AutomationExternalActionOutcome"),
                            normalizedExpected,
                            StringComparison.OrdinalIgnoreCase))
                        throw new IOException(
                            "The durable workflow does not contain the " +
                            "verified external action state.");
                    completed = true;
                    break;
                }
                // After the third read, a step that is still absent or not updated fails with
                // IOException. That exception escapes both filters.
                if (!completed && attempt == 3)
                    throw new IOException(
                        "The durable workflow does not contain the verified " +
                        "external action state.");
                // On earlier attempts without a match, waits 100 ms before the next read.
                // Cancellation during the delay propagates.
                if (!completed)
                    await Task.Delay(100, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (
                !completed &&
                ex is JsonException or InvalidOperationException or
                KeyNotFoundException && attempt < 3)
            {
                // The filter reads as !completed && (ex is one of the three types) && attempt < 3.
                // Parse or shape errors on attempts 1 and 2 therefore wait and retry.
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (
                !completed &&
                ex is JsonException or InvalidOperationException or
                KeyNotFoundException)
            {
                // The same errors on the third attempt are wrapped in IOException.
                throw new IOException(
                    "The durable workflow could not be verified.",
                    ex);
            }
        }
    }

    /// <summary>
    /// Records on the step that an outcome was entered but could not be durably checkpointed. The
    /// receipt and its hash are stored under outcome "uncertain". Does nothing if the board owner
    /// is no longer current. The Task root is set to "uncertain" only when the mutation reports
    /// that it ran.
    /// </summary>
    private void MarkExternalActionCheckpointUncertain(
        Guid rootId,
        Guid stepId,
        TaskExternalActionScope scope,
        string receipt,
        BoardMutationOwner board,
        string reason)
    {
        if (!IsBoardMutationOwnerCurrent(board)) return;
        var now = DateTime.UtcNow;
        var done = TryExecuteBoardOwnerMutation(board, () =>
        {
            var node = GetNodeClone(stepId);
            // A step that vanished or moved to another Task is left unchanged inside the mutation.
            if (node is null || TaskRootFor(node) != rootId) return;
            node.Metadata["AutomationExternalActionReceipt"] = receipt;
            node.Metadata["AutomationExternalActionReceiptHash"] =
                TaskExternalActionPolicy.ReceiptHash(
                    "uncertain",
                    receipt);
            node.Metadata["AutomationExternalActionReceiptSource"] =
                "user-reported";
            // The timestamp uses round-trip "O" format with invariant culture, so it does not
            // depend on the user's locale.
            node.Metadata["AutomationExternalActionRecordedAtUtc"] =
                now.ToString("O", CultureInfo.InvariantCulture);
            node.Metadata["AutomationExternalActionOutcome"] =
                "uncertain";
            node.Metadata["AutomationRunState"] =
                "uncertain";
            node.Metadata["AutomationLastRunStatus"] =
                "uncertain";
            node.Metadata["AutomationLastRunStatusLabel"] =
                "External action checkpoint uncertain";
            node.Metadata["AutomationLastRunError"] =
                "The receipt could not be durably checkpointed. Do not repeat this external action; inspect the external system and save/reopen the Task first.";
            // The summary appends the checkpoint reason clipped to 500 characters. The response
            // body is the plain uncertain text without it.
            node.Metadata["AutomationLastRunSummary"] =
                TaskExternalActionPolicy.UncertainBody(
                    scope,
                    receipt,
                    "user-reported") +
                "\n\nCheckpoint problem: " +
                ProductionSpacePolicy.Clip(reason, 500);
            node.Metadata["AutomationLastOutput"] =
                string.Empty;
            node.Response = TaskExternalActionPolicy.UncertainBody(
                scope,
                receipt,
                "user-reported");
            node.IsLoading = false;
            node.UpdatedAt = now;
            ReplaceNodeSnapshotWithoutUndo(node, true, true, true);
        });
        if (done)
            SetCanvasTaskRootStatus(
                rootId,
                "uncertain");
    }

    /// <summary>
    /// Builds a read-only view of an external-action step, including the scope hash a caller must
    /// pass back when recording an outcome. Returns null for a missing node, a different kind, or a
    /// scope the policy rejects by throwing.
    /// </summary>
    public TaskExternalActionView? GetTaskExternalAction(Guid stepId)
    {
        var node = GetNodeClone(stepId);
        if (node is null) return null;
        var kind = NormalizeBusinessAutomationKind(
            TryGetNodeMetadata(node, "AutomationInferredKind") ??
            TryGetNodeMetadata(node, "AutomationNodeKind"));
        if (kind != "external-action")
            return null;
        // The TryParse result is ignored, so an unparsable parent id leaves rootId as Guid.Empty
        // in the view.
        Guid.TryParse(
            TryGetNodeMetadata(
                node,
                "AutomationParentTaskNodeId"),
            out var rootId);
        TaskExternalActionScope scope;
        try
        {
            scope = ExternalActionScope(node);
        }
        catch
        {
            return null;
        }
        return new TaskExternalActionView(
            rootId,
            stepId,
            scope.Target,
            scope.Action,
            scope.Payload,
            scope.Amount,
            scope.Evidence,
            TryGetNodeMetadata(node, "AutomationExternalActionScopeHash") ??
                string.Empty,
            TryGetNodeMetadata(node, "AutomationExternalActionReceipt") ??
                string.Empty,
            TryGetNodeMetadata(node, "AutomationExternalActionReceiptHash") ??
                string.Empty,
            TryGetNodeMetadata(node, "AutomationExternalActionReceiptSource") ??
                string.Empty,
            TryGetNodeMetadata(node, "AutomationExternalActionRecordedAtUtc") ??
                string.Empty,
            TryGetNodeMetadata(node, "AutomationExternalActionOutcome") ??
                string.Empty,
            CanvasTaskOutcomePolicy.State(node));
    }

    /// <summary>
    /// Parks a step in "waiting-action" without any AI request. Requires kind external-action and a
    /// non-empty owning Task id. The scope hash stored here is what the record path later compares
    /// against. All earlier receipt and outcome fields are cleared, so a restarted wait starts
    /// clean.
    /// </summary>
    private async Task MarkCanvasTaskExternalActionWaitingAsync(
        Guid nodeId,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var node = GetNodeClone(nodeId) ??
                   throw new InvalidOperationException(
                       "External action step is missing.");
        var kind = NormalizeBusinessAutomationKind(
            TryGetNodeMetadata(node, "AutomationInferredKind") ??
            TryGetNodeMetadata(node, "AutomationNodeKind"));
        if (kind != "external-action")
            throw new InvalidOperationException(
                "This Task step is not an external action.");
        if (!Guid.TryParse(
                TryGetNodeMetadata(
                    node,
                    "AutomationParentTaskNodeId"),
                out var rootId) ||
            rootId == Guid.Empty)
            throw new InvalidOperationException(
                "External action has no owning Task.");
        var scope = ExternalActionScope(node);
        // The hash covers root id, step id and the current scope. Editing the target, verb,
        // payload, amount or evidence afterwards changes the recomputed hash.
        var hash = TaskExternalActionPolicy.ScopeHash(rootId, nodeId, scope);
        node.Metadata["AutomationExternalActionScopeHash"] = hash;
        node.Metadata["AutomationExternalActionReceipt"] = string.Empty;
        node.Metadata["AutomationExternalActionReceiptHash"] = string.Empty;
        node.Metadata["AutomationExternalActionReceiptSource"] = string.Empty;
        node.Metadata["AutomationExternalActionRecordedAtUtc"] = string.Empty;
        node.Metadata["AutomationExternalActionOutcome"] = string.Empty;
        node.Metadata["AutomationRunState"] =
            "waiting-action";
        node.Metadata["AutomationLastRunStatus"] =
            "waiting-action";
        node.Metadata["AutomationLastRunStatusLabel"] =
            "External action required";
        node.Metadata["AutomationLastRunError"] =
            string.Empty;
        node.Metadata["AutomationLastRunSummary"] =
            "The reviewed external action has not been recorded as performed. No AI request is running.";
        node.Metadata["AutomationLastOutput"] =
            string.Empty;
        node.Response = TaskExternalActionPolicy.WaitingBody(scope);
        node.IsLoading = false;
        node.UpdatedAt = DateTime.UtcNow;
        // The snapshot replaces the node without an undo entry.
        ReplaceNodeSnapshotWithoutUndo(node, true, true, true);
        await LogToConsole(
                $"[CanvasTask] External action gate is waiting without an AI request: {nodeId:D}.");
    }

    /// <summary>
    /// Records that the user performed the action, with outcome completed. Returns the shared
    /// record method's result.
    /// </summary>
    public Task<bool> RecordCanvasTaskExternalActionCompletedAsync(
        Guid stepId,
        string receipt,
        string expectedScopeHash,
        CancellationToken ct = default)
    {
        return RecordCanvasTaskExternalActionOutcomeAsync(
            stepId,
            receipt,
            expectedScopeHash,
            MediaGenerationStatusCompleted,
            ct);
    }

    /// <summary>
    /// Records that the user is unsure whether the action happened, with outcome "uncertain".
    /// </summary>
    public Task<bool> RecordCanvasTaskExternalActionUncertainAsync(
        Guid stepId,
        string receipt,
        string expectedScopeHash,
        CancellationToken ct = default)
    {
        return RecordCanvasTaskExternalActionOutcomeAsync(
            stepId,
            receipt,
            expectedScopeHash,
            "uncertain",
            ct);
    }

    /// <summary>
    /// Records a user-reported outcome. The order is: check the reviewed hash, set the root to
    /// running, verify the workflow workspace, re-read the step, write the journal, apply it,
    /// verify the saved workflow, and finally approve the Task if completed. Returns true on full
    /// success. Returns false when the journal may exist but the step could not show it, and the
    /// step is then marked uncertain. All other failures throw after the root status is adjusted.
    /// </summary>
    private async Task<bool> RecordCanvasTaskExternalActionOutcomeAsync(
        Guid stepId,
        string receipt,
        string expectedScopeHash,
        string outcome,
        CancellationToken ct)
    {
        var node = GetNodeClone(stepId) ??
                   throw new InvalidOperationException(
                       "External action step is missing.");
        // Only a step in "waiting-action" may receive an outcome; anything else throws before the
        // root status is touched.
        if (!string.Equals(
                CanvasTaskOutcomePolicy.State(node),
                "waiting-action",
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Only a past external action waiting for a receipt may be " +
                "completed or marked uncertain.");
        if (!Guid.TryParse(
                TryGetNodeMetadata(
                    node,
                    "AutomationParentTaskNodeId"),
                out var rootId))
            throw new InvalidOperationException(
                "External action has no owning Task.");
        var scope = ExternalActionScope(node);
        var hash = TaskExternalActionPolicy.ScopeHash(rootId, stepId, scope);
        // expectedScopeHash is the hash the caller reviewed, for example from
        // GetTaskExternalAction. It is compared with a hash recomputed from current metadata, so
        // an action edited after review is refused.
        if (!string.Equals(expectedScopeHash, hash, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The external action changed after review. Inspect the " +
                "current durable card before recording an outcome.");
        // Anything other than completed, compared case-insensitively, is recorded as "uncertain".
        var normalizedOutcome = string.Equals(
                outcome,
                MediaGenerationStatusCompleted,
                StringComparison.OrdinalIgnoreCase)
            ? MediaGenerationStatusCompleted
            : "uncertain";
        // The board owner is captured once. Every later status change and mutation uses it, so a
        // board switch mid-flow surfaces as cancellation.
        var owner = _canvasTaskRunOwner.Value?.Board ?? CaptureBoardMutationOwner();
        SetCanvasTaskRootStatusForBoard(rootId,
            owner,
            "running");
        // The running status is also staged directly in the locked store, alongside the
        // board-level setter above.
        lock (_lock)
        {
            StageExternalActionRootStatusLocked(
                rootId,
                "running");
        }
        // restoreState is the root status used when the flow fails before any journal may exist.
        // It starts as waiting-action and becomes "uncertain" if the step's stored outcome was
        // already uncertain.
        var restoreState = "waiting-action";
        string? normalizedReceipt;
        var journalStarted = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            var workspace = await RequireExternalActionWorkflowWorkspaceAsync(
                    rootId,
                    owner,
                    ct)
                .ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            var freshStep = GetNodeClone(stepId);
            // The fresh step must still belong to the same root, still be waiting, and still carry
            // the hash that was recomputed above. Each failing check throws before any journal is
            // written.
            if (freshStep is null || TaskRootFor(freshStep) != rootId)
                throw new InvalidOperationException(
                    "The external action or its owning Task changed. Inspect the durable card before recording an outcome.");
            if (!string.Equals(
                    CanvasTaskOutcomePolicy.State(freshStep),
                    "waiting-action",
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The external action is no longer waiting. Inspect the durable card before recording an outcome.");
            if (!string.Equals(
                    TryGetNodeMetadata(
                        freshStep,
                        "AutomationExternalActionScopeHash"),
                    hash,
                    StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "The external action changed while recording. Inspect the current durable card before recording an outcome.");
            restoreState = TryGetNodeMetadata(
                freshStep,
                "AutomationExternalActionOutcome") ==
                               "uncertain"
                ? "uncertain"
                : "waiting-action";
            // The receipt is normalized by the policy and then reduced to one line by replacing CR
            // and LF with spaces. The journal and the later verification use this exact text.
            normalizedReceipt = TaskExternalActionPolicy.Receipt(
                    receipt)
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal);
            // Set before the write. From here on, any failure may leave a durable journal, so the
            // catch inspects node state instead of simply restoring the status.
            journalStarted = true;
            var journal = await WriteExternalActionJournalAsync(
                    rootId,
                    stepId,
                    hash,
                    normalizedOutcome,
                    normalizedReceipt,
                    workspace,
                    ct)
                .ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Inside the mutation, a step that is no longer waiting is left as-is and the call
            // still counts as done. A changed scope hash throws while the journal remains on disk.
            if (!TryExecuteBoardOwnerMutation(owner, () =>
                {
                    var current = GetNodeClone(stepId) ??
                                  throw new InvalidOperationException(
                                      "External action step is missing.");
                    if (!string.Equals(
                            CanvasTaskOutcomePolicy.State(current),
                            "waiting-action",
                            StringComparison.OrdinalIgnoreCase))
                        return;
                    if (!string.Equals(
                            TryGetNodeMetadata(
                                current,
                                "AutomationExternalActionScopeHash"),
                            hash,
                            StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "The external action changed while recording. The durable receipt left the action waiting for review.");
                    ApplyExternalActionJournal(current, scope, journal);
                    ReplaceNodeSnapshotWithoutUndo(current, true, true, true);
                }))
                throw new OperationCanceledException(ct);
            // Verification runs after the node is applied, to confirm the saved workflow now
            // carries the same receipt and outcome.
            await VerifyExternalActionWorkflowAsync(
                    rootId,
                    stepId,
                    normalizedOutcome,
                    normalizedReceipt,
                    workspace,
                    owner,
                    ct)
                .ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Short-circuit evaluation means an uncertain outcome never calls
            // ApproveCompletedTaskAsync. A completed outcome whose approval returns false leaves
            // the root "uncertain".
            var finalState =
                string.Equals(
                    normalizedOutcome,
                    MediaGenerationStatusCompleted,
                    StringComparison.OrdinalIgnoreCase) &&
                await ApproveCompletedTaskAsync(rootId, ct)
                    .ConfigureAwait(false)
                    ? MediaGenerationStatusCompleted
                    : "uncertain";
            SetCanvasTaskRootStatusForBoard(rootId, owner, finalState);
            // The ownership check comes after the final status is set. Losing the board at this
            // point still throws cancellation instead of returning true.
            if (!IsBoardMutationOwnerCurrent(owner))
                throw new OperationCanceledException(ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation restores the pre-record root status even if the journal was already
            // written, then rethrows.
            SetCanvasTaskRootStatusForBoard(rootId, owner, restoreState);
            throw;
        }
        catch (Exception ex)
        {
            // Before the journal step, nothing durable exists, so restoring the root status and
            // rethrowing is enough.
            if (!journalStarted)
            {
                SetCanvasTaskRootStatusForBoard(rootId, owner, restoreState);
                throw;
            }
            var fresh = GetNodeClone(stepId);
            // If the step vanished or moved to another Task, the exception is rethrown and no root
            // status is changed.
            if (fresh is null || TaskRootFor(fresh) != rootId) throw;
            // Checks whether the node already shows this outcome and this receipt, with the
            // single-line receipt clipped to 5000 characters before comparing.
            var alreadyPersisted =
                TryGetNodeMetadata(
                    fresh,
                    "AutomationExternalActionOutcome") == normalizedOutcome &&
                TryGetNodeMetadata(
                    fresh,
                    "AutomationExternalActionReceipt") ==
                    ProductionSpacePolicy.Clip(
                        TaskExternalActionPolicy.Receipt(receipt)
                            .Replace("\r", " ", StringComparison.Ordinal)
                            .Replace("\n", " ", StringComparison.Ordinal),
                        5000);
            // If the node does not show the outcome, the step is marked uncertain with the
            // exception type and message clipped to 1000 characters. The method then returns false
            // instead of throwing.
            if (!alreadyPersisted)
            {
                MarkExternalActionCheckpointUncertain(
                    rootId,
                    stepId,
                    scope,
                    TaskExternalActionPolicy.Receipt(receipt)
                        .Replace("\r", " ", StringComparison.Ordinal)
                        .Replace("\n", " ", StringComparison.Ordinal),
                    owner,
                    ProductionSpacePolicy.Clip(
                        $"The outcome was entered, but its durable workflow receipt could not be verified. {ex.GetType().Name}: {ex.Message}",
                        1000));
                return false;
            }
            // The node already shows the outcome but a later stage failed. Approval is still
            // attempted for a completed outcome, passing CancellationToken.None rather than ct.
            // The root status then follows that result before the exception is rethrown.
            var completed = normalizedOutcome ==
                            MediaGenerationStatusCompleted &&
                            await ApproveCompletedTaskAsync(
                                rootId,
                                CancellationToken.None)
                                .ConfigureAwait(false);
            SetCanvasTaskRootStatusForBoard(rootId,
                owner,
                completed
                    ? MediaGenerationStatusCompleted
                    : "uncertain");
            throw;
        }
    }

    // Public observation receipts are restored from a durable journal.
    private static TaskExternalObservationScope ExternalObservationScope(
        NodeModel node)
    {
        // Builds the public observation scope from the URL and the two text filters in metadata; a
        // missing key passes null.
        return TaskExternalObservationPolicy.Scope(
            node.Metadata.GetValueOrDefault(
                "AutomationExternalObserveUrl"),
            node.Metadata.GetValueOrDefault(
                "AutomationExternalObserveTitleContains"),
            node.Metadata.GetValueOrDefault(
                "AutomationExternalObserveDescriptionContains"));
    }

    /// <summary>
    /// Same pattern as the external-action journal read, applied to a public observation receipt.
    /// Returns null without a bridge service or without the file. A path rejected by SafePath
    /// throws IOException.
    /// </summary>
    private async Task<TaskExternalObservationJournal?>
        ReadExternalObservationJournalAsync(
            Guid rootId,
            Guid stepId,
            string scopeHash,
            string workspace,
            CancellationToken ct)
    {
        if (_bridgeService is null) return null;
        var relative = TaskExternalObservationPolicy.JournalPath(
            rootId,
            stepId);
        if (!TaskProducedFiles.SafePath(relative, rootId))
            throw new IOException(
                "The public observation receipt path is invalid.");
        // The Task workspace requirement is checked before the existence check and again after
        // reading.
        await RequireTaskFilesWorkspaceAsync(rootId, ct, workspace);
        var path = workspace.TrimEnd('/', '\\') + "/" + relative;
        if (!await _bridgeService.FileExistsAsync(path, ct))
            return null;
        var json = await _bridgeService.ReadFileAsync(path, ct);
        await RequireTaskFilesWorkspaceAsync(rootId, ct, workspace);
        // Null file content is passed as an empty string. Matching the root, step and scope hash
        // is left to the observation policy.
        return TaskExternalObservationPolicy.ReadJournal(
            json ?? string.Empty,
            rootId,
            stepId,
            scopeHash);
    }
}
