/*
 * Streams live canvas planning drafts into per-step sessions, records timing when a draft ends,
 * projects prepared follow-up work into rows, and prepares AI-proposed revisions of a business
 * Program definition. Draft sessions sit in _canvasDraftSessions under _lock.
 * RecordCanvasDraftProgress updates them, ReadCanvasPlanningDrafts copies them out, and
 * FinishCanvasPlanningDraft removes one and stamps its timing onto the root node. Program
 * revisions capture the board owner, the edit-permission generation and a fingerprint of the
 * source at the start. ReadCanvasProgramRevisionSource and RequireCanvasProgramRevisionSource
 * recheck these at each stage, and the finished preview is kept as an expiring ticket keyed by a
 * random token.
 */
using System.Text.Json;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using Microsoft.AspNetCore.Components.Forms;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.Content;
using System.IO.Compression;
using System.Linq;
using Supabase;
using Supabase.Postgrest;
using Supabase.Postgrest.Responses;
using Supabase.Gotrue;
using Client = Supabase.Client;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : ZalvoTo.Core.Interfaces.IMindMapService
{
    /// <summary>
    /// Progress is ignored unless it carries a draft, its progress id matches both the request id
    /// and the session's request, the session is not cancelled, and the session's board owner is
    /// still current. The locks are taken in the same order as in ReadCanvasPlanningDrafts,
    /// _boardOwnershipLock then _lock. On the normal path the change event is raised only after
    /// both locks are released.
    /// </summary>
    void RecordCanvasDraftProgress(Guid stepId, string requestId, BridgeCodexProgress progress)
    {
        lock (_boardOwnershipLock) lock (_lock)
        {
            if (progress?.CanvasDraft is null || progress.ProgressId != requestId
                || !_canvasDraftSessions.TryGetValue(stepId, out var session)
                || session.RequestId != requestId || session.Cancellation.IsCancellationRequested
                || !IsBoardMutationOwnerCurrent(session.Board)) return;
            // If the session's sources no longer validate, the shown items are cleared and
            // listeners are told, but no revision counters move.
            try { RequireCanvasWorkspaceSources(session.Board, session.Permission, session.Sources); }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException)
            {
                session.Items = [];
                CanvasPlanningDraftChanged?.Invoke();
                return;
            }
            var draft = progress.CanvasDraft;
            // Supported is set once any draft reaches this point, even if its revision is then
            // dropped as stale.
            session.Supported = true;
            // Transport revisions must strictly increase. With TransportRevision 3, a draft at 3
            // is dropped and a draft at 5 is taken. session.Revision counts only accepted updates,
            // so readers see 1, 2, 3 regardless of gaps in transport numbers.
            if (draft.Revision <= session.TransportRevision || draft.Revision < 0) return;
            session.TransportRevision = draft.Revision;
            session.Revision++;
            session.Updates++;
            // The first output time is kept only once and is shifted by DispatchOffset. For
            // example, an offset of 200 and a draft value of 150 store 350.
            if (draft.FirstOutputMs is >= 0)
                session.FirstOutputMs ??= session.DispatchOffset + draft.FirstOutputMs.Value;
            try
            {
                // A rejected draft reads as empty. An empty result falls back to the seed items
                // when the session has a seed.
                var read = draft.Rejected
                    ? []
                    : CanvasPlanningDraftPolicy.Read(draft.Text, session.Sources);
                session.Items = read.Length == 0 && session.HasSeed
                    ? session.SeedItems : read;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
            {
                // Unparseable draft text keeps the seed items, or shows nothing when there is no
                // seed, instead of failing the stream.
                session.Items = session.HasSeed ? session.SeedItems : [];
            }
            // FirstItemMs marks the first time any item was shown, measured on the session clock.
            if (session.Items.Length > 0)
                session.FirstItemMs ??= session.Clock.ElapsedMilliseconds;
        }
        CanvasPlanningDraftChanged?.Invoke();
    }

    /// <summary>
    /// Removing the session under _lock makes a second finish for the same root return without
    /// doing anything. Timing is written only if the board owner is still current and the root node
    /// still exists. The outcome is "validated-proposal" on success, otherwise "interrupted".
    /// </summary>
    void FinishCanvasPlanningDraft(Guid rootId, bool success)
    {
        CanvasDraftSession? session;
        lock (_lock) if (!_canvasDraftSessions.Remove(rootId, out session)) return;
        session.Clock.Stop();
        if (IsBoardMutationOwnerCurrent(session.Board)
            && GetNodeClone(rootId) is { } root)
        {
            root.Metadata[CanvasPlanningTimingKey] = JsonSerializer.Serialize(
                new CanvasPlanningTiming(
                    session.Clock.ElapsedMilliseconds,
                    session.FirstOutputMs,
                    session.FirstItemMs, session.Updates,
                    session.Items.Length, session.Supported,
                    success ? "validated-proposal" : "interrupted")
                    { Staged = session.Staged,
                        CompletedPasses = session.CompletedPasses,
                        SeedReadyMs = session.SeedReadyMs },
                CanvasWorkspaceRevisionPolicy.Json);
            // The timing metadata is written back without adding an undo entry.
            ReplaceNodeSnapshotWithoutUndo(
                root, false, true, true);
        }
        // Listeners are notified even when the timing could not be written, so a finished draft
        // disappears from ReadCanvasPlanningDrafts.
        CanvasPlanningDraftChanged?.Invoke();
    }

    /// <summary>
    /// Returns only sessions that are not cancelled, whose board owner is current, whose root task
    /// is still busy and whose sources still validate.
    /// </summary>
    public CanvasPlanningDraft[] ReadCanvasPlanningDrafts()
    {
        lock (_boardOwnershipLock) lock (_lock)
        {
            var result = new List<CanvasPlanningDraft>();
            foreach (var session in _canvasDraftSessions.Values)
            {
                if (session.Cancellation.IsCancellationRequested
                    || !IsBoardMutationOwnerCurrent(session.Board)
                    || !IsCanvasTaskBusy(session.RootId)) continue;
                try { RequireCanvasWorkspaceSources(session.Board, session.Permission, session.Sources); }
                catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException) { continue; }
                // Each item's Sources array is copied with ToArray, so callers never hold the
                // session's own arrays.
                result.Add(new CanvasPlanningDraft(session.RootId, session.Revision,
                    session.Items.Select(i => i with { Sources = i.Sources.ToArray() }).ToArray(),
                    session.Clock.ElapsedMilliseconds, session.FirstOutputMs, session.FirstItemMs,
                    session.Supported)
                { Staged = session.Staged, CompletedPasses = session.CompletedPasses, SeedReadyMs = session.SeedReadyMs });
            }
            return result.ToArray();
        }
    }

    /// <summary>
    /// A task counts as prepared when its node carries the follow-up seed metadata.
    /// </summary>
    public bool IsCanvasWorkspacePreparedTask(Guid id)
        => GetNodeClone(id)?.Metadata.ContainsKey("CanvasWorkspaceFollowUpV1") == true;

    /// <summary>
    /// Builds one row per prepared follow-up root, optionally scoped to one business plan. The
    /// board owner is captured first and checked again at the end, so a projection built while the
    /// board changed is discarded.
    /// </summary>
    public CanvasPreparedWorkRow[] ReadCanvasPreparedWork(Guid? planId = null)
    {
        var capturedOwner = CaptureBoardMutationOwner();
        // An unsettled board owner makes this point-in-time projection stale.
        // Return no rows.
        if (!capturedOwner.IsSettled) return [];
        // A null set means no plan filter. If the plan has no program, the set is empty and no
        // roots match.
        HashSet<Guid>? scopedTasks = null;
        if (planId is { } scopedPlanId)
        {
            try
            {
                scopedTasks = GetTaskBusinessProgram(scopedPlanId)?.Blocks
                    .Select(b => b.Id).ToHashSet() ?? [];
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            { // Unreadable program data yields no rows.
              return []; }
        }
        // Occurrence roots are excluded. Ordering by creation time and then id keeps the 128-row
        // cap stable between calls.
        var roots = AllNodes
            .Where(n => n.Metadata.ContainsKey("CanvasWorkspaceFollowUpV1")
                && !TaskBusinessProgramRuntimePolicy.IsOccurrenceRoot(n)
                && (scopedTasks == null || scopedTasks.Contains(n.Id)))
            .OrderBy(n => n.CreatedAt).ThenBy(n => n.Id).Take(128).ToArray();
        var result = new List<CanvasPreparedWorkRow>();
        foreach (var root in roots)
        {
            // When a root has an operation execution, its panel is read from the execution task.
            // Otherwise the root's own panel is used, and step counts and the result are reported
            // as zero and empty.
            var executionId = HasCanvasOperationExecution(root.Id)
                ? ResolveCanvasOperationTask(root.Id) : Guid.Empty;
            var panel = GetCanvasTaskPanelSnapshot(executionId == Guid.Empty
                ? root.Id : executionId);
            if (panel is null) continue;
            var rootStatus = ReadCanvasOperationWorkStatus(root.Id);
            // A status stored on the root overrides the panel status. The label uses the panel's
            // label unless the root status differs from it.
            var status = rootStatus ?? panel.Status;
            // Busy is only reported for roots that have an execution.
            var busy = executionId != Guid.Empty && panel.Busy;
            string reason = "";
            var alreadyStartedByAi = root.Metadata.ContainsKey(
                CanvasFollowUpStartedKey);
            Guid? businessPlanId = null;
            string[] afterTitles = [];
            try
            {
                var seed = JsonSerializer.Deserialize<CanvasFollowUpSeed>(
                    root.Metadata["CanvasWorkspaceFollowUpV1"],
                    CanvasWorkspaceRevisionPolicy.Json);
                if (seed is not null && IsCanvasBusinessWorkProgram(seed.ProposalId))
                {
                    businessPlanId = seed.ProposalId;
                    // Predecessor titles come from program edges that point at this root. A node
                    // that no longer exists is shown as "Removed predecessor".
                    afterTitles = GetTaskBusinessProgram(seed.ProposalId)!.Edges
                        .Where(e => e.ToId == root.Id)
                        .Select(e => GetNodeClone(e.FromId)?.Prompt
                            ?? "Removed predecessor").ToArray();
                }
                // Start checks run only for roots not yet started by the AI and not busy. The
                // first failing check sets the reason, in this order: assignment-changed,
                // review-missing, source-changed, code-project-changed, linked-business-work. A
                // seed with no sources or more than 24 sources counts as a changed assignment.
                // Deserialization or lookup errors anywhere above become review-invalid.
                if (!alreadyStartedByAi && !busy)
                {
                // Re-resolve the current review and source identities on each
                // panel refresh.
                if (seed is null || seed.Sources is null || seed.Sources.Length > 24
                    || ResolveBusinessAutomationInstruction(root) != seed.Request) reason = "assignment-changed";
                else if (GetNodeClone(seed.ProposalId)?.Metadata.ContainsKey("CanvasWorkspaceAppliedV1") != true)
                    reason = "review-missing";
                else if (seed.Sources.Any(s => s is null || GetNodeClone(s.Id) is not { } source
                    || CanvasBusinessContinuationPolicy.ReferenceRevision(source, s.Kind) != s.Revision))
                    reason = "source-changed";
                else
                {
                    try { GetCanvasTaskCodeProject(root.Id); }
                    catch (Exception ex) when (ex is InvalidOperationException or JsonException)
                    { reason = "code-project-changed"; }
                    if (reason.Length == 0)
                        try { EnsureCanvasWorkIndependentStart(root.Id, seed.ProposalId); }
                        catch (InvalidOperationException) { reason = "linked-business-work"; }
                }
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            { reason = "review-invalid"; }
            // A row is startable only when it is not started, not busy, has no root status and has
            // an empty reason.
            result.Add(new CanvasPreparedWorkRow(root.Id, root.Prompt ?? panel.Title, status,
                rootStatus is null || rootStatus == panel.Status
                    ? panel.StatusLabel : rootStatus, busy,
                !alreadyStartedByAi && !busy && rootStatus is null
                    && reason.Length == 0, reason, executionId == Guid.Empty ? 0
                    : panel.Steps.Count, executionId == Guid.Empty ? 0
                    : panel.Steps.Count(s => s.Status == MediaGenerationStatusCompleted),
                executionId == Guid.Empty ? "" : panel.Result)
                { BusinessPlanId = businessPlanId, AfterTitles = afterTitles,
                  ExecutionId = executionId });
        }
        // If the board owner changed while rows were being built, the whole result is dropped.
        if (!IsBoardMutationOwnerCurrent(capturedOwner)) return [];
        // The final plan filter uses the seed's plan id. A scoped task whose seed names another
        // proposal, or one that is not a business program, is dropped here.
        return result.Where(r => !planId.HasValue
            || r.BusinessPlanId == planId).ToArray();
    }

    /// <summary>
    /// Returns the single selected business Program definition, or
    /// Guid.Empty when none or more than one is selected.
    /// </summary>
    public Guid GetCanvasProgramRevisionTarget(IEnumerable<Guid> selected)
    {
        // Distinct makes a repeated id count once. Take(2) stops scanning as soon as a second
        // program shows that the selection is ambiguous.
        var selectedPrograms = selected.Distinct()
            .Select(GetNodeClone)
            .Where(n => n is not null && IsBusinessAutomationRootAiTaskNode(n)
                && !IsCanvasTaskPanelOnlyNode(n!)
                && n!.Metadata.ContainsKey("TaskBusinessProgramV1"))
            .Select(n => n!.Id).Take(2).ToArray();
        return selectedPrograms.Length == 1 ? selectedPrograms[0] : Guid.Empty;
    }

    /// <summary>
    /// Any InvalidOperationException from reading the source, such as a removed node, an occurrence
    /// or a missing Program, reads as not revisable.
    /// </summary>
    public bool CanAiReviseCanvasProgram(Guid rootId)
    {
        try { return ReadCanvasProgramRevisionSource(rootId).Editable; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Validates that the root is an original business Program with a definition. The result of
    /// TaskBusinessProgramPolicy.Read is discarded; the call serves only to let an invalid
    /// definition throw. The fingerprint hashes the author marker, the candidate and the resolved
    /// instruction together, so a change to any of them invalidates a prepared revision. Editing is
    /// allowed for AI-authored roots or when user-record editing is enabled.
    /// </summary>
    CanvasProgramRevisionSource ReadCanvasProgramRevisionSource(Guid rootId)
    {
        var root = GetNodeClone(rootId) ?? throw new InvalidOperationException("The selected business definition was removed.");
        if (!IsBusinessAutomationRootAiTaskNode(root) || IsCanvasTaskPanelOnlyNode(root))
            throw new InvalidOperationException("Select the original business Program, not an execution occurrence.");
        var definition = root.Metadata.GetValueOrDefault("TaskBusinessProgramV1")
            ?? throw new InvalidOperationException("Create a Program on this Task before revising its definition.");
        TaskBusinessProgramPolicy.Read(definition, rootId);
        var fingerprint = CanvasBusinessPolicy.Hash(JsonSerializer.Serialize(new { task = root.Metadata.GetValueOrDefault("CanvasWorkspaceAuthorV1"), candidate = root.Metadata.GetValueOrDefault("CanvasBusinessCandidateV1"), instruction = ResolveBusinessAutomationInstruction(root) }, CanvasProgramRevisionPolicy.Json));
        return new CanvasProgramRevisionSource(rootId, root.Prompt ?? "Program", definition,
            CanvasBusinessPolicy.Hash(definition), fingerprint,
            CanvasWorkspaceRevisionPolicy.IsAiAuthored(root) || CanvasUserRecordEditingEnabled);
    }

    /// <summary>
    /// Rechecks the reference sources under the captured owner and permission, then rereads the
    /// Program. The fingerprint, ownership and editability must match the snapshot taken when the
    /// revision began. A non-editable source is refused even if unchanged.
    /// </summary>
    void RequireCanvasProgramRevisionSource(BoardMutationOwner board,
        long permission, CanvasProgramRevisionSource source,
        CanvasWorkspaceSource[] references)
    {
        RequireCanvasWorkspaceSources(board, permission, references);
        var current = ReadCanvasProgramRevisionSource(source.RootId);
        if (current.Fingerprint != source.Fingerprint
            || current.Ownership != source.Ownership
            || current.Editable != source.Editable)
            throw new InvalidOperationException("The business definition or editing permission changed. Prepare a new revision.");
        if (!current.Editable)
            throw new InvalidOperationException("The business definition is protected. Enable Edit user records to revise it.");
    }

    public async Task<CanvasProgramRevisionPreview> ProposeCanvasProgramRevisionAsync(
        Guid rootId, string request,
        IEnumerable<Guid>? selectedReferences = null,
        CancellationToken ct = default)
    {
        // The request is checked against a 6000-character limit before any board state is read.
        request = CanvasBusinessPolicy.Text(request, 6000, "Business flow change request");
        var board = CaptureBoardMutationOwner();
        RequireBusinessReady(board);
        long permission;
        // The edit-permission generation is read under _lock so every later check compares against
        // one consistent value.
        lock (_lock) permission = _canvasUserEditGeneration;
        var settings = BusinessSettingsStamp();
        var source = ReadCanvasProgramRevisionSource(rootId);
        var references = ReadCanvasWorkspaceSources((selectedReferences ?? [])
            .Where(id => id != rootId));
        RequireCanvasProgramRevisionSource(board, permission, source, references);
        // The size guard runs before any node is created. For example, a 100,000-character
        // definition plus one reference with 15,000 characters of content and a 5,100-character
        // title totals 120,100 and throws.
        if (source.Definition.Length + references.Sum(r => r.Content.Length
            + r.Title.Length) > 120_000)
            throw new InvalidOperationException(
                "This focused Program edit exceeds 120,000 input characters. No input was truncated or sent.");
        var prompt = CanvasProgramRevisionPolicy.Prompt(request, source, references);
        // Preparation-only root; its metadata holds the revision draft.
        var audit = CreateBusinessAutomationNode(
            BusinessAutomationNodeCatalog.Resolve("ai-task"),
            ContainsKoreanText(request) ? "사업 흐름 수정안" : "Business flow revision",
            prompt, 0, 0, DateTime.UtcNow);
        audit.Metadata["AutomationNodeRole"] = "root";
        audit.Metadata["AutomationInstruction"] = prompt;
        audit.Metadata["CanvasTaskUserRequest"] = prompt;
        audit.Metadata["CanvasWorkspaceProposalV1"] = "program-drafting";
        audit.Metadata["CanvasProgramRevisionV1"] = rootId.ToString("D");
        audit.Metadata["CanvasWorkspaceAuthorV1"] = "ai";
        audit.Metadata["TaskPreparationOnlyV1"] = "true";
        audit.Metadata[TaskPlanAdditionalTextOnlyKey] = "true";
        PlaceBusinessNodes([audit]);
        // The source is rechecked inside the owner mutation. If the mutation does not run, the
        // node is never added and the call ends as cancelled.
        if (!TryExecuteBoardOwnerMutation(board, () =>
        {
            RequireCanvasProgramRevisionSource(board, permission, source, references);
            AddNodesSyncWithUndo([audit], "Prepare business flow revision");
            NotifyStateChanged(true, null, DirtyChangeKind.Content);
        })) throw new OperationCanceledException("The Canvas changed.");
        // A null result from the owned task runner means the revision task never started.
        var plan = await RunOwnedCanvasTaskAsync(audit.Id, ct, async token =>
        {
            RequireCanvasProgramRevisionSource(
                board, permission, source, references);
            if (settings != BusinessSettingsStamp()) throw new InvalidOperationException("AI settings changed. Review again.");
            await InitializeTaskRequestAllowanceAsync(
                audit.Id, new TaskRequestLimits(3, 10), token);
            var result = await WithTaskTextRoleAsync("planner", () =>
                ExecuteBusinessAutomationSelectedProviderAsync(GetNodeClone(audit.Id), "canvas-program-revision", prompt, token, "{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"summary\",\"goal\",\"blockChanges\"],\"properties\":{\n  \"summary\":{\"type\":\"string\"},\"goal\":{\"type\":\"string\"},\n  \"blockChanges\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"additionalProperties\":false,\"required\":[\"blockId\",\"title\",\"instruction\"],\"properties\":{\"blockId\":{\"type\":\"string\"},\"title\":{\"type\":\"string\"},\"instruction\":{\"type\":\"string\"}}}}\n}}",
                    "Propose a focused business definition edit from supplied text only. Preserve all execution controls and permissions. Do not use tools or modify files. Return only the required JSON.", "read_only", false, "disabled"));
            // After the AI call returns, the run, the source and the AI settings are all rechecked
            // before anything is written, so a stale answer is never stored.
            EnsureCanvasTaskRunCurrent(token);
            RequireCanvasProgramRevisionSource(
                board, permission, source, references);
            if (settings != BusinessSettingsStamp()) throw new InvalidOperationException("AI settings changed during revision.");
            var parsed = CanvasProgramRevisionPolicy.Parse(result.Text ?? "", source);
            var latest = GetNodeClone(audit.Id)!;
            // The parsed plan replaces the "program-drafting" marker on the preparation node.
            latest.Metadata["CanvasWorkspaceProposalV1"] = JsonSerializer.Serialize(parsed, CanvasProgramRevisionPolicy.Json);
            latest.Metadata["AutomationLastOutput"] = parsed.Summary;
            ReplaceNodeSnapshotWithoutUndo(latest, true, true, true);
            SetCanvasTaskRootStatus(audit.Id, MediaGenerationStatusCompleted);
            return parsed;
        }, null, true) ?? throw new InvalidOperationException("The Program revision did not start.");
        RequireCanvasProgramRevisionSource(board, permission, source, references);
        // The count passed after impact is the number of blocks the plan leaves untouched. For
        // example, 8 blocks with 3 impacted gives 5.
        var impact = CanvasProgramRevisionPolicy.Impact(source, plan);
        var preview = new CanvasProgramRevisionPreview(Guid.NewGuid().ToString("N"), audit.Id,
            request, source, references, plan, impact,
            TaskBusinessProgramPolicy.Read(source.Definition, rootId).Blocks.Count - impact.Length,
            DateTimeOffset.UtcNow.AddMinutes(15));
        var json = JsonSerializer.Serialize(preview, CanvasProgramRevisionPolicy.Json);
        lock (_lock)
        {
            // Expired tickets are pruned by deserializing each stored preview to read its expiry.
            foreach (var expired in _canvasProgramTickets.Where(p =>
                JsonSerializer.Deserialize<CanvasProgramRevisionPreview>(p.Value.PreviewJson,
                    CanvasProgramRevisionPolicy.Json)!.ExpiresAt < DateTimeOffset.UtcNow).Select(p => p.Key).ToArray())
                _canvasProgramTickets.Remove(expired);
            // At most 16 live tickets are held at once.
            if (_canvasProgramTickets.Count >= 16)
                // Pending previews are never evicted.
                throw new InvalidOperationException("Close older business-flow previews before creating another.");
            _canvasProgramTickets.Add(preview.Token,
                new CanvasProgramTicket(json, board, permission, settings));
        }
        // The caller receives a fresh copy deserialized from the stored JSON, not the object held
        // by the ticket.
        return JsonSerializer.Deserialize<CanvasProgramRevisionPreview>(json,
            CanvasProgramRevisionPolicy.Json)!;
    }
}
