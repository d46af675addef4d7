/*
 * Runs browser checks and one bounded repair round for a local-code Task, in two phases each. A
 * browser plan proposal checks the provider, inputs, sizes and board owner, can read selected
 * sources through JS interop, and then plans inside an owned Task run that compares a hash stamp
 * again; the resulting ticket is redeemed once by token from _browserPlanTickets. A repair starts
 * from a candidate graph check and verified failed browser evidence, which produce a ten-minute
 * consent in _browserRepairConsents. Applying removes that consent and runs the repair under the
 * captured board owner and recovery stamp. RequireTaskBrowserRepairGraph later checks the saved
 * repair against hashes stored in metadata.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Returns null when no evidence was selected for this step. It throws when the saved
    /// selection's scope differs from the scope computed now, so evidence chosen for other
    /// requirements is never reused.
    /// </summary>
    private async Task<VerifiedBrowserEvidence> SelectedBrowserEvidenceAsync(
        NodeModel node,
        string directory,
        CancellationToken ct)
    {
        var root = TaskRootFor(node);
        // SingleOrDefault throws if more than one selection names the same step.
        var selection = BrowserEvidenceSelections(root).SingleOrDefault(r => r.StepId == node.Id);
        if (selection is null) return null;
        if (selection.Scope != BrowserEvidenceScope(root, node.Id))
            throw new IOException("The selected browser evidence belongs to different requirements. Review it again.");
        return await ReadVerifiedBrowserEvidenceAsync(
            root, node.Id, selection.ReportId, directory, ct, false, false);
    }
    /// <summary>
    /// Returns an empty string for null evidence so callers can append the result unconditionally.
    /// Only the source hash, files and checks are serialized into the prompt.
    /// </summary>
    private static string BrowserEvidencePrompt(VerifiedBrowserEvidence evidence)
        => evidence is null
            ? ""
            : "\nExplicitly selected browser observations, verified against the " +
              "current files:\n" + JsonSerializer.Serialize(new
              {
                  SourceHash = evidence.Result.SourceHash,
                  Files = evidence.Result.Files,
                  Observations = evidence.Result.Checks
              }, ProductionSpacePolicy.Json) +
              "\nOnly visible/text observations are acceptance evidence. For the " +
              "exact matching criterion, command may be its full browser:" +
              "<reportId>:<index> identifier. Quote what was actually observed. " +
              "Key/click/wait delivery, screenshot presence and a visible canvas " +
              "do not establish game behavior or visual quality. Keep all original requirements; " +
              "mark uncovered checks unverified. Never invent receipt identifiers.\n";
    /// <summary>
    /// Any change to the output graph, the automation instruction, the approved workspace metadata
    /// or the AI routing changes this hash. string.Concat treats missing metadata values as empty
    /// strings.
    /// </summary>
    private string BrowserPlanStamp(Guid root)
        => CanvasImageBatchPolicy.Hash(string.Concat(
            OutputRevisionGraphStamp(root),
            GetNodeClone(root)?.Metadata.GetValueOrDefault("AutomationInstruction"),
            GetNodeClone(root)?.Metadata.GetValueOrDefault(
                "TaskApprovedWorkspaceV1"),
            TaskAiRouting.Stamp(CurrentAiSettings)));
    public void DiscardTaskBrowserPlan(string token)
    {
        // Locking the collection serializes removal with the redeem path in
        // PrepareProposedTaskBrowserCheckAsync.
        lock (_browserPlanTickets) _browserPlanTickets.Remove(token);
    }
    public async Task<TaskBrowserPlanDraft> ProposeTaskBrowserPlanAsync(
        Guid rootId,
        Guid stepId,
        string directory,
        string entry,
        string[] files,
        string intent,
        CancellationToken ct = default,
        bool includeSelectedSources = false)
    {
        // Checks run cheapest first: busy state, provider, file list and intent, all before any
        // await.
        if (!CanCheckTaskInBrowser(rootId))
            throw new InvalidOperationException(
                "Stop the local code Task before asking for browser checks.");
        if (CurrentAiSettings.Provider != AiProvider.OpenAiCodex)
            throw new InvalidOperationException(
                "Choose Codex for this request-limited browser proposal. " +
                "No provider is selected automatically.");
        TaskBrowserPlanPolicy.Files(entry, files);
        // Copies the array so that later edits by the caller to the passed array cannot reach the
        // planning run.
        files = files.ToArray();
        // Whitespace-only intent is rejected as empty; 3001 characters or more is rejected as too
        // long.
        if (string.IsNullOrWhiteSpace(intent) || intent.Length > 3000)
            throw new InvalidOperationException("Describe what to check in 1–3000 characters.");
        // Owner and stamp are captured before the first await so the guard inside the owned run
        // can detect changes made while awaiting.
        var owner = CaptureBoardMutationOwner();
        var stamp = BrowserPlanStamp(rootId);
        var task = GetCanvasTaskPanelSnapshot(rootId);
        // The chosen step must be this Task's validate step and must not be running; several steps
        // with the same id would make SingleOrDefault throw.
        var validator = task.Steps.SingleOrDefault(
            s => s.Id == stepId && s.Kind == "validate" && s.Status != "running")
            ?? throw new InvalidOperationException("Choose this Task's validation step.");
        var project = await RequireLaunchWorkspaceAsync(rootId, owner, null, ct);
        // The directory is replaced by the checked recovery directory, and that value is used from
        // here on.
        directory = await CheckTaskRecoveryDirectoryAsync(
            rootId, owner, project, directory, ct);
        await VerifyRetryAllowanceAsync(rootId, owner, ct);
        // Each completed execute step contributes its title, instruction and result as one
        // delimited block of planning context.
        var sources = task.Steps.Where(
            s => s.Kind == "execute" && s.Status == "completed")
            .Select(s => $"\n--- USER REQUEST: {s.Title}\n{s.Instruction}\n--- RESULT: {s.Result}\n")
            .ToArray();
        // Limits are 48,000 characters for the request and 23,000 for all sources together. The
        // sum uses long to avoid overflow. For example, two 12,000-character results total 24,000,
        // so the request is rejected.
        if (task.Request.Length > 48_000 || sources.Sum(s => (long)s.Length) > 23_000)
            throw new InvalidOperationException(
                "The original goal or saved findings are too large to supply completely. " +
                "Narrow the browser review before sending.");
        ct.ThrowIfCancellationRequested();
        TaskBrowserSourceSnapshot sourceSnapshot = null;
        if (includeSelectedSources)
        {
            // A fresh id ties the JS reply to this request; the request hash lets the source read
            // be matched to the current goal.
            var sourceRequest = new TaskBrowserSourceRequest(
                Guid.NewGuid().ToString("N"), rootId.ToString("D"), stepId.ToString("D"),
                CanvasImageBatchPolicy.Hash(task.Request), directory, entry,
                files.ToArray(), TaskAiRouting.Snapshot(CurrentAiSettings).Planner.Model);
            sourceSnapshot = await _jsRuntime.InvokeAsync<TaskBrowserSourceSnapshot>(
                "velleLinDesktop.production.readBrowserSources", ct, sourceRequest);
            // After the interop await, cancellation and the files workspace are checked again
            // before the snapshot is used.
            ct.ThrowIfCancellationRequested();
            await RequireTaskFilesWorkspaceAsync(rootId, ct, project);
            ct.ThrowIfCancellationRequested();
            // A decline only counts when it echoes this request's id. A mismatched or missing
            // reply falls through to Verify.
            if (sourceSnapshot?.Status == "declined" &&
                sourceSnapshot.Id == sourceRequest.Id)
                return null;
            TaskBrowserSources.Verify(sourceRequest, sourceSnapshot);
        }
        // Failures inside the owned run are stored here rather than thrown there. They are
        // rethrown afterwards, wrapped with a clipped message.
        Exception failure = null;
        var plan = await RunOwnedCanvasTaskAsync<TaskBrowserPlanDraft>(rootId, ct, async cancel =>
        {
            // The allowance is checked again inside the run because it may have been used up after
            // the first check.
            try { await VerifyRetryAllowanceAsync(rootId, owner, cancel); }
            catch (Exception e) { failure = e; return null; }
            // The stamp taken before any awaits is compared again inside the owned run. A change
            // to the goal, the approved workspace, the output graph or the AI routing during
            // source reading rejects the proposal instead of planning against stale inputs.
            return (await ProposeCurrentTaskBrowserPlanAsync(rootId, stepId, project, owner, task.Request,
                validator.Instruction, directory, entry, files, intent, sources, sourceSnapshot, stamp,
                token =>
                {
                    // Guard passed to the planner: cancellation, a changed board owner or a
                    // changed stamp each abort the proposal.
                    token.ThrowIfCancellationRequested();
                    if (!IsBoardMutationOwnerCurrent(owner) || BrowserPlanStamp(rootId) != stamp)
                        throw new InvalidOperationException(
                            "Task changed while the browser plan was being prepared.");
                }, e => failure = e, cancel))!;
        }, null, true);
        // The wrapped message keeps at most 320 characters of the inner message and keeps the
        // inner exception as its cause.
        if (failure is not null)
            throw new InvalidOperationException(
                "No app files or Task results were changed. " +
                ProductionSpacePolicy.Clip(failure.Message, 320), failure);
        return plan;
    }
    public async Task<TaskBrowserRequest> PrepareProposedTaskBrowserCheckAsync(
        string token,
        CancellationToken ct = default)
    {
        BrowserPlanTicket ticket;
        // The ticket is removed under the lock before any await, so a token works only once; a
        // second or concurrent use throws.
        lock (_browserPlanTickets)
        {
            if (!_browserPlanTickets.Remove(token, out ticket))
                throw new InvalidOperationException(
                    "Browser proposal expired or was discarded. Review a new proposal.");
        }
        var draft = ticket.Draft;
        // The workspace is required again using the token from the ticket's project, so a changed
        // workspace stops the prepared check.
        await RequireLaunchWorkspaceAsync(
            draft.RootId, ticket.Board, ProjectLaunchPolicy.WorkspaceToken(ticket.Project), ct);
        return await PrepareTaskBrowserCheckAsync(draft.RootId, draft.StepId,
            draft.Directory, draft.Entry, draft.Files, draft.Actions, ct,
            draft.SourceHash);
    }
    /// <summary>
    /// Validates that a Task fits the one-round repair shape and returns its failed check, the
    /// completed step before it and the blocked output; anything else throws.
    /// </summary>
    private (CanvasTaskPanelStep Failed, CanvasTaskPanelStep Passed,
        CanvasTaskPanelStep FinalOutput) BrowserRepairCandidate(Guid root, string reportId)
    {
        var task = GetCanvasTaskPanelSnapshot(root) ??
            throw new IOException("Task is unavailable.");
        var node = GetNodeClone(root);
        // Refuses independent or completed Tasks, Tasks with more than 22 steps, Tasks that
        // already carry a repair or validation correction, isolated or preparation-only launches,
        // and Tasks with an image batch.
        if (IsIndependentTask(root) || task.Status == "completed" ||
            task.Steps.Count > 22 ||
            node.Metadata.ContainsKey("TaskBrowserRepairV1") ||
            node.Metadata.ContainsKey(TaskValidationCorrectionKey) ||
            IsIsolatedLaunch(node) || IsLaunchPreparationOnly(node) ||
            GetCanvasImageBatch(root) is not null)
            throw new InvalidOperationException(
                "This Task cannot add another browser repair. This first repair flow " +
                "supports one reviewed round on an ordinary local-code Task.");
        var report = GetTaskBrowserReports(root).SingleOrDefault(r => r.Id == reportId) ??
            throw new IOException("Choose the saved failed browser report.");
        // The report must be failed and must also be the last report saved for its step, so an
        // older failure cannot be repaired after a newer check.
        if (report.Status != "failed" ||
            GetTaskBrowserReports(root).LastOrDefault(r => r.StepId == report.StepId)?.Id != reportId)
            throw new IOException("Use the latest failed browser report, not an earlier observation.");
        var failed = task.Steps.SingleOrDefault(s =>
            s.Id == report.StepId && s.Kind == "validate" && s.Status == "validation-failed")
            ?? throw new IOException("The browser failure must belong to an unfinished validation step.");
        // The failed check must have exactly one predecessor, and that predecessor must be a
        // completed execute step; otherwise passed is null and the check below rejects it.
        var passed = failed.After.Count == 1
            ? task.Steps.SingleOrDefault(s =>
            s.Id == failed.After[0] && s.Kind == "execute" && s.Status == "completed")
            : null;
        var outputs = task.Steps.Where(s => s.Kind == "output").ToArray();
        // Also requires exactly one blocked output after the failed check, every other step
        // completed, no step other than the output depending on the failed check, and none of the
        // listed kinds present.
        if (passed is null || outputs.Length != 1 ||
            outputs[0].Status != "blocked" || !outputs[0].After.Contains(failed.Id) ||
            task.Steps.Any(s => s.Id != failed.Id && s.Id != outputs[0].Id &&
                s.Status != "completed") ||
            task.Steps.Any(s => s.Id != outputs[0].Id && s.After.Contains(failed.Id)) ||
            task.Steps.Any(s => s.Kind is
                { } k && k is "revise" or "image-generate" or "video-generate" or "human-review"))
            throw new InvalidOperationException(
                "This repair needs a completed implementation, one failed check and " +
                "its blocked final output. Existing repairs or mixed unfinished work " +
                "need separate review.");
        return (failed, passed, outputs[0]);
    }
    /// <summary>
    /// A probe for the UI. Any exception, including a busy Task, yields false instead of
    /// propagating.
    /// </summary>
    public bool CanReviewTaskBrowserRepair(Guid root, string report)
    {
        try
        {
            if (IsCanvasTaskBusy(root)) return false;
            BrowserRepairCandidate(root, report);
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// Returns null both when no repair exists and when the saved graph fails validation.
    /// </summary>
    public TaskBrowserRepairView GetTaskBrowserRepair(Guid root)
    {
        try
        {
            var state = RequireTaskBrowserRepairGraph(root);
            return state is null ? null : new TaskBrowserRepairView(
                state.ReviseId, state.RecheckId, state.Directory, state.Entry,
                state.Files.Select(f => f.Path).ToArray(), state.Actions,
                CanvasTaskOutcomePolicy.State(GetNodeClone(state.ReviseId)));
        }
        catch { return null; }
    }
    public void DiscardTaskBrowserRepair(string token)
    {
        lock (_browserRepairConsents) _browserRepairConsents.Remove(token);
    }
    private TaskBrowserRepairState RequireTaskBrowserRepairGraph(Guid root)
    {
        // Reads the saved repair state for this root from metadata and validates it against the
        // current steps.
        var state = TaskBrowserRepair.Read(GetNodeClone(root)?.Metadata
            .GetValueOrDefault("TaskBrowserRepairV1"), root);
        var task = GetCanvasTaskPanelSnapshot(root);
        if (state is null)
        {
            // Generated steps marked as repair steps without a saved state mean ownership was
            // lost; throwing here prevents a second repair from being created over them.
            if (GetCanvasTaskGeneratedChildNodes(root).Any(n => n.Metadata.ContainsKey(
                "TaskBrowserRepairStepV1")))
                throw new IOException("Browser repair ownership is missing. No request was repeated.");
            return null;
        }
        // Only an applied state whose goal hash still matches the current automation instruction
        // is accepted.
        if (state.Status != "applied" || task is null ||
            CanvasImageBatchPolicy.Hash(ResolveBusinessAutomationInstruction(
                GetNodeClone(root))) != state.GoalHash)
            throw new IOException("The browser repair graph was not fully saved or its goal changed. Review the saved work; no automatic replay is allowed.");
        var failed = task.Steps.SingleOrDefault(n => n.Id == state.FailedId);
        var passed = task.Steps.SingleOrDefault(n => n.Id == state.SourceId);
        var revise = task.Steps.SingleOrDefault(n => n.Id == state.ReviseId);
        var recheck = task.Steps.SingleOrDefault(n => n.Id == state.RecheckId);
        var output = task.Steps.SingleOrDefault(n => n.Id == state.OutputId);
        // Set equality ignores order and duplicates in After lists. The hashes prove that the
        // failure text, the source result and the revise instruction are unchanged. The recheck
        // must carry the same instruction hash as the original failed check, and both new steps
        // must keep their repair markers.
        if (failed?.Kind == "validate" && failed.Status == "validation-failed" &&
            passed?.Kind == "execute" && passed.Status == "completed" &&
            revise?.Kind == "revise" && recheck?.Kind == "validate" &&
            output?.Kind == "output" &&
            failed.After.ToHashSet().SetEquals(new[] { state.SourceId }) &&
            revise.After.ToHashSet().SetEquals(new[] { state.FailedId }) &&
            recheck.After.ToHashSet().SetEquals(new[] { state.ReviseId }) &&
            output.After.ToHashSet().SetEquals(state.OutputAfter) &&
            CanvasImageBatchPolicy.Hash(failed.Result) == state.OriginalResultHash &&
            CanvasImageBatchPolicy.Hash(failed.Instruction) == state.OriginalInstructionHash &&
            CanvasImageBatchPolicy.Hash(recheck.Instruction) == state.OriginalInstructionHash &&
            CanvasImageBatchPolicy.Hash(revise.Instruction) == state.ReviseInstructionHash &&
            CanvasImageBatchPolicy.Hash(passed.Result) == state.SourceResultHash &&
            GetNodeClone(state.ReviseId)?.Metadata.GetValueOrDefault(
                "TaskBrowserRepairStepV1") == "revise" &&
            GetNodeClone(state.RecheckId)?.Metadata.GetValueOrDefault(
                "TaskBrowserRepairStepV1") == "validate")
            return state;
        throw new IOException("The reviewed repair, original failure or unchanged recheck criteria differ. No work was repeated.");
    }
    private async Task RequireBrowserRepairAllowanceAsync(
        Guid root,
        BoardMutationOwner owner,
        CancellationToken ct)
    {
        // When the Task has no request allowance, only the general retry check applies.
        await VerifyRetryAllowanceAsync(root, owner, ct);
        if (!HasTaskRequestAllowance(root)) return;
        var state = (await ReadRequestUsageAsync(root, owner, ct)).State;
        // Uses the newest grant's limit and reserves three requests. With a limit of 10, eight
        // attempts give 11 > 10 and fail, while seven give exactly 10 and pass.
        if (state.Attempts.Count + 3 > state.Grants[^1].RequestLimit)
            throw new IOException("Keep at least three remaining requests for the repair, recheck and final output. Browser execution itself sends no AI request.");
    }
    public async Task<TaskBrowserRepairPreview> PrepareTaskBrowserRepairAsync(
        Guid root,
        string reportId,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Cancellation, busy state and provider are checked before any graph or file work.
        if (IsCanvasTaskBusy(root) || CurrentAiSettings.Provider != AiProvider.OpenAiCodex)
            throw new InvalidOperationException(
                "Stop this Task and select its Codex connection before reviewing a local repair.");
        var candidate = BrowserRepairCandidate(root, reportId);
        var board = CaptureBoardMutationOwner();
        // The recovery stamp is captured before the awaits below and compared again at the end and
        // during apply.
        var stamp = TaskRecoveryStamp(root);
        var project = await RequireLaunchWorkspaceAsync(root, board, null, ct);
        var source = GetNodeClone(candidate.Failed.Id);
        var directory = await ResolveApprovedTaskDirectoryAsync(
            source, [], ResolveBusinessAutomationInstruction(source), ct);
        if (string.IsNullOrWhiteSpace(directory))
            throw new IOException("Confirm the original local-code work folder first.");
        var evidence = await ReadVerifiedBrowserEvidenceAsync(
            root, candidate.Failed.Id, reportId, directory, ct, true);
        var function = TaskBrowserRepair.HasConcreteFailure(evidence.Result);
        // Only a concrete failed visible or text assertion qualifies; other failures stop here
        // before any allowance is checked.
        if (!function)
            throw new IOException("A concrete failed visible/text assertion is required. Browser, permission, network and cancelled checks are not code-repair proof.");
        if (evidence.Result.Files.Any(f => f.Bytes == 0))
            throw new IOException("This bounded repair requires nonempty snapshot files.");
        // Review the complete failed validator predicates; never ask that model
        // to diagnose a head+tail excerpt.
        var findings = JsonSerializer.Serialize(evidence.Result.Checks, ProductionSpacePolicy.Json);
        // The limit applies to the serialized JSON; oversized findings are rejected whole rather
        // than shortened.
        if (findings.Length > 18_000) throw new IOException(
            "The complete browser findings are too large for one repair. They were not truncated.");
        await RequireBrowserRepairAllowanceAsync(root, board, ct);
        await VerifyTaskRecoveryFilesAsync(root, project, ct);
        // All awaits are done, so owner, busy state and stamp are checked once more before the
        // consent is recorded.
        if (!IsBoardMutationOwnerCurrent(board) || IsCanvasTaskBusy(root) ||
            TaskRecoveryStamp(root) != stamp)
            throw new IOException("Task changed during repair review.");
        // The preview gets a random token, expires in ten minutes and records how many steps were
        // completed when it was made.
        var preview = new TaskBrowserRepairPreview(Guid.NewGuid().ToString("N"), root,
            candidate.Failed.Id, directory, evidence.Result.Entry,
            evidence.Result.Files.Select(f => f.Path).ToArray(),
            JsonSerializer.Serialize(evidence.Result.Steps, ProductionSpacePolicy.Json), findings,
            GetCanvasTaskPanelSnapshot(root).Steps.Count(s => s.Status == "completed"), DateTimeOffset.UtcNow.AddMinutes(10));
        lock (_browserRepairConsents)
        {
            // Expired consents are purged first, so only live reviews count toward the cap of
            // eight.
            foreach (var expired in _browserRepairConsents.Where(p => p.Value.View.ExpiresAt <
                DateTimeOffset.UtcNow).Select(p => p.Key).ToArray())
                _browserRepairConsents.Remove(expired);
            if (_browserRepairConsents.Count >= 8)
                throw new IOException("Close older repair reviews first.");
            // The stored view gets its own copy of the file array, so changes to the returned
            // preview's array do not alter the consent.
            _browserRepairConsents[preview.Token] = new BrowserRepairConsent(preview with
                { Files = preview.Files.ToArray() }, board, project, stamp,
                evidence.Result, evidence.Saved);
        }
        return preview;
    }
    public async Task<bool> ApplyTaskBrowserRepairAsync(string token, CancellationToken ct = default)
    {
        BrowserRepairConsent consent;
        // The consent is removed before the expiry and busy checks, so an expired token or one
        // refused because the Task is busy cannot be retried and needs a new review.
        lock (_browserRepairConsents)
            if (!_browserRepairConsents.Remove(token, out consent)) return false;
        var v = consent.View;
        if (v.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("Repair expired. Review a new repair.");
        if (IsCanvasTaskBusy(v.RootId)) return false;
        // The reviewed repair is applied inside the owned run; the consent's board owner and Task
        // stamp must still hold at each check, otherwise the repair would target a changed Task.
        return await RunOwnedCanvasTaskAsync(v.RootId, ct, cancel =>
        {
            // The provider is checked again inside the run because settings can change between
            // review and apply.
            if (CurrentAiSettings.Provider != AiProvider.OpenAiCodex)
                throw new InvalidOperationException(
                    "Select local Codex before creating a bounded repair plan.");
            return ApplyTaskBrowserRepairAsync(v, consent, () =>
            {
                // Guard called during apply: a changed board owner or recovery stamp stops the
                // repair with an IOException.
                if (!IsBoardMutationOwnerCurrent(consent.Board) || TaskRecoveryStamp(v.RootId) != consent.Stamp)
                    throw new IOException("Source files or Task changed. Run a new browser check first.");
            }, cancel);
        }, false, true);
    }
}
