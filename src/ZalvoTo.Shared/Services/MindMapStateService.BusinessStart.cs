/*
 * Turns a reviewed business run into a short-lived ticket, starts it once, and can import its idea
 * output as candidate notes on the Canvas. StoreBusinessTicket freezes the response language,
 * validates limits and prompt size, and stores the run under a random token.
 * StartCanvasBusinessAsync consumes that token and re-checks settings, workspace, source and
 * candidate revisions, the previous result, the browser observation and board ownership. It then
 * creates and runs the root Task, and collects ideas when the run completes. While a business run
 * owns a Task, the request-scope method restricts its model requests. The allowance methods decide
 * whether a run stopped for lack of request allowance and prepare a reviewed limit increase under
 * a 15-minute ticket.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services.UndoRedo;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{

    /// <summary>
    /// The language is frozen and appended to the prompt before validation, so the 48,000-character
    /// limit counts the appended text too. Any validation failure throws before a ticket exists.
    /// The returned preview is built from the same frozen run that is stored.
    /// </summary>
    private CanvasBusinessPreview StoreBusinessTicket(
        CanvasBusinessRun r, BoardMutationOwner owner)
    {
        // The language comes from the goal alone, not from the assembled prompt.
        var language = BusinessLanguageCode(r.Goal);
        r = r with
        {
            OutputLanguage = language,
            Prompt = r.Prompt +
                "\n\nFrozen response language: " + language +
                ". Write descriptive values in this language unless the original business " +
                "goal explicitly requests another language. Determine user intent from " +
                "that original goal, not generated labels or earlier worker output."
        };
        TaskRequestUsagePolicy.ValidateLimits(new(r.MaxRequests, r.Minutes));
        CanvasBusinessPolicy.Text(r.Prompt, 48_000, "Business assignment");
        // The "N" format gives 32 hex digits with no hyphens; this string is the only handle the
        // caller gets back.
        var token = Guid.NewGuid().ToString("N");
        lock (_lock)
        {
            // Expired tickets are purged first. ToArray collects the keys before removal, because
            // removing entries while enumerating the collection would throw.
            foreach (var key in _canvasBusinessTickets
                .Where(x => x.Value.Expires < DateTime.UtcNow).Select(x => x.Key).ToArray())
                _canvasBusinessTickets.Remove(key);
            // When eight tickets remain after the purge, the first key enumerated is dropped, so
            // the count after Add never exceeds eight.
            if (_canvasBusinessTickets.Count >= 8)
                _canvasBusinessTickets.Remove(_canvasBusinessTickets.Keys.First());
            _canvasBusinessTickets.Add(token, new(
                r, owner, BusinessSettingsStamp(), DateTime.UtcNow.AddMinutes(10)));
        }
        // This snapshot only labels the preview. Start compares the settings stamp stored in the
        // ticket, not these models.
        var selection = TaskAiRouting.Snapshot(CurrentAiSettings);
        return new(token, r.Phase, r.Goal, r.Scope, r.Prompt, r.Sources,
            r.MaxRequests, r.Minutes,
            "Codex · plan " + selection.Planner.Model +
            " / work " + selection.Worker.Model +
            " / review " + selection.Reviewer.Model +
            " · output " + r.OutputLanguage);
    }

    /// <summary>Start a previously reviewed business phase. The browser token grants no budget,
    /// record, model or workspace authority; AI catalog remains authoritative.</summary>
    public async Task<Guid> StartCanvasBusinessAsync(
        string token, CancellationToken ct = default)
    {
        BusinessTicket ticket;
        lock (_lock)
        {
            // Remove takes the ticket out under the lock, so a token can start at most once. An
            // unknown or reused token yields Guid.Empty instead of an exception. An expired or
            // rejected ticket is also gone, so any retry needs a fresh review.
            if (!_canvasBusinessTickets.Remove(token, out var found))
                return Guid.Empty;
            ticket = found;
        }
        var r = ticket.Run;
        // Readiness is checked again after each await, because the board owner can change while
        // the method is suspended.
        RequireBusinessReady(ticket.Owner);
        if (ticket.Expires < DateTime.UtcNow ||
            ticket.Settings != BusinessSettingsStamp())
            throw new InvalidOperationException(
                "The business review expired or models changed. Review again; no request was sent.");
        // The workspace is resolved again and must match the one recorded at review time.
        if (await BusinessWorkspaceAsync(ct) != r.Workspace)
            throw new InvalidOperationException("The project folder changed. Review again.");
        RequireBusinessReady(ticket.Owner);
        // The settings stamp is compared a second time because it may change during the workspace
        // await above.
        if (ticket.Settings != BusinessSettingsStamp())
            throw new InvalidOperationException("Models changed during review.");
        // Only the ideas phase pins source notes. Each source must still exist with the reviewed
        // revision.
        if (r.Phase == "ideas")
            foreach (var source in r.Sources)
            {
                var current = GetNodeClone(source.NodeId);
                if (current is null ||
                    CanvasBusinessPolicy.Revision(current) != source.Revision)
                    throw new InvalidOperationException(
                        "A selected note changed. Review the current input again.");
            }
        if (r.CandidateId is { } candidateId)
        {
            var current = GetNodeClone(candidateId);
            if (current is null ||
                CanvasBusinessPolicy.Revision(current) != r.CandidateRevision)
                throw new InvalidOperationException("The selected candidate changed during review.");
        }
        // The previous Task result must still hash to the reviewed value and must not be running.
        if (r.ResultTaskId is { } resultId)
        {
            var current = GetNodeClone(resultId);
            if (current is null ||
                ReadBusinessResultSnapshot(current).ResultHash != r.ResultRevision ||
                IsCanvasTaskBusy(resultId))
                throw new InvalidOperationException(
                    "The previous Task result changed. Review its latest result.");
        }
        await VerifyBusinessBrowserObservationAsync(r, ct);
        RequireBusinessReady(ticket.Owner);
        if (r.CandidateId is { } reviewedCandidate)
        {
            // A node whose stored run matches the candidate, phase, both revisions and browser
            // observation means this exact work was already started. Its id is returned instead of
            // starting a second run. This applies only when a candidate is set.
            var duplicateBeforeRun = AllNodes.FirstOrDefault(n =>
                n.Metadata.ContainsKey("CanvasBusinessRunV1") &&
                CanvasBusinessPolicy.ReadRun(n) is { } stored &&
                stored.CandidateId == reviewedCandidate &&
                stored.Phase == r.Phase &&
                stored.CandidateRevision == r.CandidateRevision &&
                stored.ResultRevision == r.ResultRevision &&
                stored.BrowserObservation == r.BrowserObservation);
            if (duplicateBeforeRun is not null) return duplicateBeforeRun.Id;
        }

        // The root is created at the origin, and PlaceBusinessNodes then moves it beside existing
        // nodes. Its id is the reviewed RootId, which is the same id the request scope uses for
        // its working folder.
        var root = CreateBusinessAutomationNode(
            BusinessAutomationNodeCatalog.Resolve("ai-task"),
            CanvasBusinessPolicy.Title(r.Phase, r.Goal), r.Prompt, 0, 0, DateTime.UtcNow);
        root.Id = r.RootId;
        root.Metadata["AutomationNodeRole"] = "root";
        root.Metadata["AutomationInstruction"] = r.Prompt;
        root.Metadata["CanvasTaskUserRequest"] = r.Prompt;
        // Later duplicate checks, kind checks and idea collection all read this serialized run.
        root.Metadata["CanvasBusinessRunV1"] = CanvasBusinessPolicy.Serialize(r);
        root.Metadata["TaskPreparationOnlyV1"] = "true";
        PlaceBusinessNodes([root]);
        var duplicate = Guid.Empty;
        // The duplicate search is repeated against _allNodes inside the owner mutation, because a
        // matching node may have been added since the first check. A match sets duplicate and
        // skips the add. A rejected mutation throws OperationCanceledException.
        if (!TryExecuteBoardOwnerMutation(ticket.Owner, () =>
        {
            if (r.CandidateId is { } cid)
            {
                var existing = _allNodes.FirstOrDefault(n =>
                    n.Metadata.ContainsKey("CanvasBusinessRunV1") &&
                    CanvasBusinessPolicy.ReadRun(n) is { } stored &&
                    stored.CandidateId == cid &&
                    stored.Phase == r.Phase &&
                    stored.CandidateRevision == r.CandidateRevision &&
                    stored.ResultRevision == r.ResultRevision &&
                    stored.BrowserObservation == r.BrowserObservation);
                if (existing is not null)
                { duplicate = existing.Id; return; }
            }
            AddNodesSyncWithUndo([root], "Prepare business Task");
            NotifyStateChanged();
        })) throw new OperationCanceledException("Canvas changed.");
        if (duplicate != Guid.Empty) return duplicate;

        // No source node ids are passed, and both preflights are left unapproved. The reviewed
        // request and time limits go through as the run's limits.
        await RunOwnedCanvasTaskAsync(root.Id, ct, runCt =>
            ConfigureAndRunCanvasTaskAsync(
                root.Id, r.Prompt, Array.Empty<Guid>(), runCt,
                createProductionRun: true, sourceRelationshipsPreflightApproved: false,
                automaticTaskPreflightApproved: false,
                requestLimits: new(r.MaxRequests, r.Minutes)));
        // Ideas are collected automatically only while the same owner holds the board and the root
        // ended completed. The candidate count is discarded here.
        if (IsBoardMutationOwnerCurrent(ticket.Owner) &&
            r.Phase == "ideas" &&
            CanvasTaskOutcomePolicy.State(GetNodeClone(root.Id)) ==
                MediaGenerationStatusCompleted)
            await CollectCanvasBusinessIdeasAsync(root.Id, ct);
        return root.Id;
    }

    /// <summary>
    /// Imports at most once per output. The hash of AutomationLastOutput is recorded on the root,
    /// so a repeat call with the same output returns 0, and a changed output throws rather than
    /// overwriting candidates. On success it returns the number of candidate notes added.
    /// </summary>
    public async Task<int> CollectCanvasBusinessIdeasAsync(
        Guid rootId, CancellationToken ct = default)
    {
        var owner = CaptureBoardMutationOwner();
        RequireBusinessReady(owner);
        var root = GetNodeClone(rootId) ??
            throw new InvalidOperationException("The original proposal Task is missing.");
        var run = CanvasBusinessPolicy.ReadRun(root) ??
            throw new InvalidOperationException("Not a business proposal Task.");
        // A board with no id is compared as Guid.Empty.
        if (run.Phase != "ideas" ||
            run.BoardId != (owner.BoardId ?? Guid.Empty))
            throw new InvalidOperationException("The proposal belongs to a different Canvas.");
        if (IsCanvasTaskBusy(rootId) ||
            CanvasTaskOutcomePolicy.State(root) != MediaGenerationStatusCompleted)
            throw new InvalidOperationException(
                "The proposal Task must finish its checks before adding candidates.");
        // A missing output becomes an empty string, so a hash is still produced.
        var output = root.Metadata.GetValueOrDefault("AutomationLastOutput") ?? "";
        var hash = CanvasBusinessPolicy.Hash(output);
        if (root.Metadata.TryGetValue("CanvasBusinessImportedV1", out var imported))
        {
            if (imported != hash)
                throw new InvalidOperationException(
                    "The original result changed after import. Existing candidates were not overwritten.");
            return 0;
        }
        var batch = CanvasBusinessPolicy.ParseIdeas(output, run);
        // Each candidate records the root id, its index within the batch, and the output hash it
        // came from. The hash of its body is stored next to it.
        var nodes = batch.Candidates.Select((idea, index) =>
        {
            var body = CanvasBusinessPolicy.CandidateBody(idea);
            var candidate = new CanvasBusinessCandidate(
                1, root.Id, index, hash, idea, DateTime.UtcNow);
            return new NodeModel
            {
                Id = Guid.NewGuid(), ContentType = "text",
                Prompt = idea.Title, Response = body, Width = 460, Height = 540,
                CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow,
                Metadata = new()
                {
                    ["CanvasBusinessCandidateV1"] =
                        CanvasBusinessPolicy.Serialize(candidate),
                    ["CanvasBusinessBodyHashV1"] = CanvasBusinessPolicy.Hash(body)
                }
            };
        }).ToArray();
        // Positions are assigned before the mutation, from a snapshot taken under _lock.
        PlaceBusinessNodes(nodes);
        ct.ThrowIfCancellationRequested();
        if (!TryExecuteBoardOwnerMutation(owner, () =>
        {
            // The root is re-read inside the mutation. If its result revision changed or an import
            // marker appeared since the outside check, a concurrent change or import happened, and
            // the whole mutation throws.
            var current = GetNodeClone(rootId);
            if (CanvasBusinessPolicy.ResultRevision(current) != CanvasBusinessPolicy.ResultRevision(root) ||
                current.Metadata.ContainsKey("CanvasBusinessImportedV1"))
                throw new InvalidOperationException("The result was already imported or changed.");
            // One undo group covers both the new candidates and the import marker, so undoing
            // removes them together.
            using (_undoRedo.BeginGroup("Add business candidates"))
            {
                AddNodesSyncWithUndo(nodes, "Business candidates");
                var importedRoot = current.Clone();
                importedRoot.Metadata["CanvasBusinessImportedV1"] = hash;
                _undoRedo.ExecuteCommand(new Services.UndoRedo.Commands.UpdateNodeSnapshotCommand(
                    this, current, importedRoot, "Link business candidates"));
            }
            NotifyStateChanged();
        })) throw new OperationCanceledException("Canvas changed.");
        await PersistProductionBoardOnSettleAsync(rootId, owner);
        return nodes.Length;
    }

    /// <summary>
    /// The right edge is the largest PositionX + max(Width, 1), with non-finite X counted as 0; an
    /// empty board gives -120. Nodes start 120 to the right of that edge, in two columns 540 apart
    /// and rows 650 apart. For an edge of 1000: i=0 → (1120, 0), i=1 → (1660, 0), i=2 → (1120,
    /// 650).
    /// </summary>
    private void PlaceBusinessNodes(IReadOnlyList<NodeModel> nodes)
    {
        double left;
        lock (_lock)
            left = _allNodes.Count == 0 ? -120 :
                _allNodes.Max(n => double.IsFinite(n.PositionX)
                    ? n.PositionX + Math.Max(n.Width, 1) : 0);
        // Placement is refused once the edge passes 1,000,000.
        if (left > 1_000_000)
            throw new InvalidOperationException(
                "This Canvas is too wide. Use a new board for another business group.");
        for (var i = 0; i < nodes.Count; i++)
        {
            nodes[i].PositionX = left + 120 + (i % 2) * 540;
            nodes[i].PositionY = (i / 2) * 650;
        }
    }

    /// <summary>
    /// The run comes from the current Task run owner, or failing that from the root node's
    /// metadata. Production rules apply when either the owner or the root carries production data.
    /// In both checks the inferred kind is preferred over the declared kind, and both checks can
    /// apply to the same node.
    /// </summary>
    private void RequireCanvasBusinessKind(NodeModel node)
    {
        var rootId = TaskRootFor(node);
        var run = _canvasTaskRunOwner.Value?.BusinessRun ??
            CanvasBusinessPolicy.ReadRun(GetNodeClone(rootId));
        if (_canvasTaskRunOwner.Value?.BusinessProduction is not null ||
                  GetNodeClone(rootId)?.Metadata.ContainsKey(
                      "CanvasBusinessProductionV1") == true)
            CanvasBusinessProductionPolicy.RequireKind(
                NormalizeBusinessAutomationKind(
                    node.Metadata.GetValueOrDefault("AutomationInferredKind") ??
                    node.Metadata.GetValueOrDefault("AutomationNodeKind")));
        if (run is null) return;
        CanvasBusinessPolicy.RequireKind(run, NormalizeBusinessAutomationKind(
            node.Metadata.GetValueOrDefault("AutomationInferredKind") ??
            node.Metadata.GetValueOrDefault("AutomationNodeKind")));
    }

    /// <summary>
    /// Acts only while the current Task run owner carries a business run; otherwise the request is
    /// left unchanged. The kind check runs first, so a disallowed kind throws before any field is
    /// changed.
    /// </summary>
    private void ApplyCanvasBusinessRequestScope(BridgeCodexRunRequest request)
    {
        var run = _canvasTaskRunOwner.Value?.BusinessRun;
        if (run is null) return;
        CanvasBusinessPolicy.RequireKind(run, request.NodeKind ?? "");
        request.Sandbox = "read_only";
        request.SandboxMode = "read-only";
        request.ApprovalPolicy = "never";
        request.ThreadId = null;
        request.NetworkAccessEnabled = false;
        // Live search needs both conditions. Scope "web" with kind "web-search" gives live; scope
        // "web" with kind "validate" gives disabled.
        request.WebSearchMode = run.Scope == "web" &&
            request.NodeKind == "web-search" ? "live" : "disabled";
                  // The working folder is the run's produced-files folder under the reviewed
                  // workspace, joined with "/".
                  request.WorkingDir = run.Workspace + "/" +
                      TaskProducedFiles.RootFolder(run.RootId);
        request.WorkingDirectory = request.WorkingDir;
        // Planner requests do not get the frozen assignment text.
        if (request.NodeKind != "graph-planner")
            request.Prompt +=
                "\n\nFrozen original business assignment and constraints " +
                "(complete; no new permissions):\n" + run.Prompt;
        request.Prompt += "\n\nBusiness hypothesis work, not confirmed demand or income. " +
            "No source edits, images, deployments, customer messages, account changes or spending. " +
                      "Use supplied material unless a reviewed web-research scope is explicitly present. " +
                      "Work only with the supplied text and the explicitly allowed public search. " +
                      "No private file inspection or commands are requested. " +
            "Preserve the required result format.";
        // The acceptance goal is added only for ideas runs, and not to planner requests.
        if (run.Phase == "ideas" && request.NodeKind != "graph-planner")
            request.Prompt += "\n\nCandidate acceptance (separate from execution protocol):\n" +
                CanvasBusinessPolicy.CompletionGoal(run);
        if (!string.IsNullOrEmpty(run.OutputLanguage))
            request.Prompt += "\nFrozen response language: " + run.OutputLanguage +
                ". Use it unless the original business goal explicitly requests another language; generated labels and previous workers do not change this selection.";
        // Validators are told to return only their own report format, not the candidate block they
        // are checking.
        if (request.NodeKind == "validate")
            request.Prompt += "\nValidation response format: return ONLY the existing " +
                "passed/summary/checks JSON report. The business candidate block is " +
                "the artifact being checked, not this validator's response format. " +
                "Keep concrete findings concise; do not copy the whole candidate artifact or supplied references into the report. " +
                "The original draft is already saved and is passed independently to correction/final delivery. " +
                "Reject actual unmet original requirements without adding new acceptance requirements.";
    }

    /// <summary>
    /// Other exception types are not caught and propagate to the caller. Single throws
    /// InvalidOperationException when the run id is absent, which maps to false.
    /// </summary>
    public bool CanReviewCanvasBusinessAllowance(Guid proposalId, Guid runId)
    {
        try
        {
            ReadBusinessAllowanceHold(proposalId, runId);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException) { return false; }
    }

    /// <summary>
    /// Succeeds only when the budget exists, belongs to this proposal and has nothing reserved, and
    /// some block failed with allowance exhaustion before starting. The proposal and its
    /// continuation members must also have no active occurrences and no running or waiting runs.
    /// Each unstarted skipped or failed block must pass the work-seed check.
    /// </summary>
    private (TaskBusinessProgram program, TaskBusinessProgramRuntime runtime,
        TaskBusinessProgramRun run, CanvasBusinessExecutionBudget budget, string settledStamp)
        ReadBusinessAllowanceHold(Guid proposalId, Guid runId, bool withStamp = false)
    {
        var program = GetTaskBusinessProgram(proposalId)
            ?? throw new InvalidOperationException("The original business was removed.");
        var runtime = ReadOrCreateTaskBusinessProgramRuntime(program);
        var run = runtime.Runs.Single(r => r.Id == runId);
        ReadRecoveredCanvasBusinessWork(program, runtime, run);
        var budget = ReadCanvasBusinessExecutionBudget(proposalId)
            ?? throw new InvalidOperationException("The business request record is missing.");
        if (budget.RootProposalId != proposalId || budget.Reserved != 0 ||
            !run.Blocks.Any(b => b.Status == "failed" &&
                b.Error == BusinessAllowanceExhausted &&
                UnstartedAllowanceWork(runtime, run, b)))
            throw new InvalidOperationException("Choose the original business stopped before work could obtain its request allowance.");
        var relatedProposalIds = ReadCanvasContinuationMembers(proposalId).Append(proposalId).ToArray();
        if (relatedProposalIds.Any(id => GetActiveTaskBusinessProgramOccurrenceCount(id) != 0 ||
            GetTaskBusinessProgramRuns(id).Any(r => r.Status is "running" or "waiting-event" or "waiting-decision")))
            throw new InvalidOperationException("Wait for related business work to settle before changing its shared limit.");
        foreach (var block in run.Blocks.Where(b =>
            b.Status is "skipped" or "failed" &&
            UnstartedAllowanceWork(runtime, run, b)))
            RequireCanvasBusinessWorkSeed(block.BlockId, proposalId, true);
        // The stamp hashes the related proposal nodes, the program block nodes and the budget
        // together. It is an empty string unless requested.
        var stamp = withStamp
            ? CanvasBusinessPolicy.Hash(JsonSerializer.Serialize(new
            {
                proposals = relatedProposalIds.Select(id => GetNodeClone(id)),
                blocks = program.Blocks.Select(b => GetNodeClone(b.Id)),
                budget
            }, CanvasWorkspaceRevisionPolicy.Json))
            : "";
        return (program, runtime, run, budget, stamp);
    }

    /// <summary>
    /// Returns false when the block has a reservation, occurrence ids or a usage record, or when
    /// its node carries an occurrence id. A missing node also counts as started, through the ??
    /// true.
    /// </summary>
    private bool UnstartedAllowanceWork(
        TaskBusinessProgramRuntime runtime,
        TaskBusinessProgramRun run,
        TaskBusinessProgramRunBlockState block)
    {
        if (block.RequestReservation != 0 || block.OccurrenceIds.Count != 0 ||
            (GetNodeClone(block.BlockId)?.Metadata
                .ContainsKey("TaskBusinessProgramOccurrenceId") ?? true) ||
            GetTaskRequestUsage(block.BlockId) is not null)
            return false;
        var occurrences = runtime.Occurrences
            .Where(o => o.ProgramRunId == run.Id && o.BlockId == block.BlockId)
            .ToArray();
        // Otherwise the block counts as unstarted if it has no occurrences in this run. It also
        // counts as unstarted if it failed from exhaustion and each occurrence is a placeholder
        // failure with no Task root, an empty result and that exact error text.
        return occurrences.Length == 0 ||
            (block.Status == "failed" &&
            block.Error == BusinessAllowanceExhausted &&
            occurrences.All(o => o.TaskRootId == Guid.Empty &&
                o.Status == "failed" && o.Result == "" &&
                o.Error == "The Program Run work occurrence did not complete."));
    }

    /// <summary>
    /// Holds a single pending allowance ticket, so a new call replaces any earlier one.
    /// </summary>
    public CanvasBusinessAllowanceReview PrepareCanvasBusinessAllowance(
        Guid proposalId, Guid runId, int additional)
    {
        EnsureDesktopTaskAdmission();
        var owner = CaptureBoardMutationOwner();
        if (!owner.IsSettled)
            throw new OperationCanceledException("Wait for the original Canvas to load.");
        // The settled stamp is captured here so the snapshot can be compared before any later
        // change is applied.
        var hold = ReadBusinessAllowanceHold(proposalId, runId, true);
        // Example: a limit of 400 plus 128 gives 528, above 512, so it is rejected. Remaining 0
        // plus an addition of 4 gives 4, which passes.
        if (additional < 4 || additional > 128 ||
            hold.run.MaxRequests + additional > 512 ||
            hold.budget.Remaining + additional < 4)
            throw new InvalidOperationException(
                "Add 4–128 requests, with a total limit of at most 512.");
        var review = new CanvasBusinessAllowanceReview(
            Guid.NewGuid(), proposalId, runId, hold.budget.Used,
            hold.run.MaxRequests, hold.run.MaxRequests + additional);
        _businessAllowanceTicket = new(
            review, owner, hold.settledStamp, DateTimeOffset.UtcNow.AddMinutes(15));
        return review;
    }
}
