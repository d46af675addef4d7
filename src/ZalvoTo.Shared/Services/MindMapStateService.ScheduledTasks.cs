/*
 * Keeps a review-then-confirm flow for retrying a canvas task's planning and for one-time
 * scheduled text tasks. Each preview captures the board owner, settings stamps and reference
 * hashes, then stores them under a random token with a 15-minute expiry. The confirm step removes
 * the token and checks that nothing changed before it acts. A periodic tick walks the scheduled
 * sessions in the current folder. It either holds a session for review when a start was missed or
 * is overdue, or claims and starts it. The journal is saved in the claimed state before any AI
 * request is sent.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using System.Text.Json;
using ZalvoTo.Shared.Models;
using System.Net.Http.Headers;
using System.Net.Mail;
using Microsoft.JSInterop;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Builds a single-use retry preview. The board owner, recovery stamp and provider are captured
    /// before the awaits and compared again afterwards, so a change during workspace lookup or
    /// verification rejects the preview instead of storing stale consent.
    /// </summary>
    private async Task<TaskRecoveryPreview> PreparePlanningRetryAsync(Guid rootId, CancellationToken ct)
    {
        var board = CaptureBoardMutationOwner();
        var stamp = TaskRecoveryStamp(rootId);
        var provider = CurrentAiSettings.Provider;
        var project = await RequireLaunchWorkspaceAsync(rootId, board, null, ct);
        await VerifyPlanningRetryAsync(rootId, board, project, ct);
        if (!IsBoardMutationOwnerCurrent(board) || stamp != TaskRecoveryStamp(rootId) || provider != CurrentAiSettings.Provider || !CanRetryTaskPlanning(rootId))
            throw new InvalidOperationException("The request or connection changed. Review the retry again.");
        // The preview carries an empty output path, no revision steps and a count of zero; only
        // the root, project and 15-minute expiry matter for a planning retry.
        var preview = new TaskRecoveryPreview(Guid.NewGuid().ToString("N"), rootId, "", project, false, false, 0,
            Array.Empty<TaskOutputRevisionStep>(), DateTimeOffset.UtcNow.AddMinutes(15), true);
        lock (_taskRecoveryConsents)
        {
            // Expired consents are pruned before the cap is tested, so the 24-entry limit counts
            // only live previews.
            foreach (var expired in _taskRecoveryConsents.Where(x => x.Value.View.ExpiresAt < DateTimeOffset.UtcNow).Select(x => x.Key).ToArray())
                _taskRecoveryConsents.Remove(expired);
            if (_taskRecoveryConsents.Count >= 24) throw new InvalidOperationException("Close older retry previews first.");
            _taskRecoveryConsents[preview.Token] = new RecoveryConsent(preview, board, stamp, provider);
        }
        return preview;
    }

    /// <summary>
    /// Runs a previously reviewed planning retry. Verification is repeated because the project or
    /// board may have changed since the preview was issued.
    /// </summary>
    private async Task<bool> ApplyPlanningRetryAsync(RecoveryConsent consent, CancellationToken ct)
    {
        var p = consent.View;
        if (p.RootId == Guid.Empty || IsCanvasTaskBusy(p.RootId)) return false;
        await VerifyPlanningRetryAsync(p.RootId, consent.Board, p.Project, ct);
        // The retry reuses the request last shown in the task panel, or an empty string if there
        // is no snapshot. It passes no references. Success means the configured run returned a
        // non-null result.
        return await RunOwnedCanvasTaskAsync(p.RootId, ct, async taskCt =>
            await ConfigureAndRunCanvasTaskAsync(p.RootId, GetCanvasTaskPanelSnapshot(p.RootId)?.Request ?? "", Array.Empty<Guid>(), taskCt, false, true, true) is not null,
            default!, true);
    }
    private void WakeTaskAfterReview(Guid rootId) => WakeTaskAfterGate(rootId);
    /// <summary>
    /// Signals the scheduler and then queues at most one deferred review resume per active run. The
    /// ReviewWakeQueued flag is tested and set under _lock, so concurrent wakes start only one
    /// continuation.
    /// </summary>
    private void WakeTaskAfterGate(Guid rootId)
    {
        SignalTaskSchedule(rootId);
        CanvasTaskRunOwner run;
        lock (_lock) { run = _canvasTaskRuns.GetValueOrDefault(rootId); if (run == null || run.ReviewWakeQueued) return; run.ReviewWakeQueued = true; }
        // Fire-and-forget: this method returns before the run settles, and the continuation
        // reports its own errors.
        _ = ResumeMissedReviewAfterSettleAsync(run);
    }
    /// <summary>
    /// Waits for the run to settle, then resumes the task only if the same board owner is current,
    /// nothing is busy and the root's instruction still equals the run's objective.
    /// </summary>
    private async Task ResumeMissedReviewAfterSettleAsync(CanvasTaskRunOwner run)
    {
        try
        {
            if (!await run.Settled.Task || !IsBoardMutationOwnerCurrent(run.Board) || IsCanvasTaskBusy(run.RootId)) return;
            var root = GetNodeClone(run.RootId);
            if (root == null || ResolveBusinessAutomationInstruction(root) != run.Objective) return;
            var children = GetCanvasTaskGeneratedChildNodes(run.RootId);
            var states = children.ToDictionary(n => n.Id, n => CanvasTaskOutcomePolicy.State(n));
            // Edges are copied under _lock so the later scan works on a stable list.
            List<BusinessAutomationEdge> edges; lock (_lock) edges = GetBusinessAutomationEdgesLocked().Where(IsBusinessAutomationFlowEdge).ToList();
            // Resumes when any blocked or queued child has all incoming flow edges from sibling
            // children completed. A child with no such edges qualifies, because All over an empty
            // set is true. Example: B is blocked and A→B with A completed, so the task resumes.
            if (children.Any(n => (states[n.Id] == "blocked" || states[n.Id] == MediaGenerationStatusQueued) &&
                edges.Where(e => e.TargetNodeId == n.Id.ToString("D") && Guid.TryParse(e.SourceNodeId, out var src) && states.ContainsKey(src)).All(e => states[Guid.Parse(e.SourceNodeId)] == MediaGenerationStatusCompleted)))
                await ResumeCanvasTaskAsync(run.RootId);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { await LogToConsole("[CanvasTask] Review continuation was not started: " + ex.Message); }
    }
    /// <summary>
    /// Validates a scheduled text request and stores its approval without scheduling anything. The
    /// board owner, references and model stamp are snapshotted first and rechecked after the
    /// folder, memory and index reads.
    /// </summary>
    public async Task<ScheduledTaskPreview> PrepareScheduledTextAsync(string goal, DateTimeOffset dueAt, string timeZoneLabel,
        IEnumerable<Guid> references = null, CancellationToken ct = default)
    {
        EnsureScheduledAdmission();
        // Scheduling is refused in the independent runner process and for any provider other than
        // OpenAiCodex.
        if (_independentTextRunner || CurrentAiSettings.Provider != AiProvider.OpenAiCodex)
            throw new InvalidOperationException("Use the local Codex connection to schedule supplied-text work. No provider is selected for you.");
        goal = (goal ?? "").Trim();
        // After trimming, a goal of 0 or 12,001 characters is rejected. So is any goal that the
        // image batch policy treats as a media request.
        if (goal.Length is < 1 or > 12000 || CanvasImageBatchPolicy.IsRequest(goal))
            throw new InvalidOperationException("Schedule a supplied-text task of at most 12,000 characters. Media and external actions are not included.");
        var now = _scheduleClock.GetUtcNow();
        ScheduledTaskPolicy.ValidateDue(now, dueAt, timeZoneLabel);
        var owner = CaptureBoardMutationOwner();
        var refs = IndependentReferenceSnapshots(references);
        var models = TaskAiRouting.Snapshot(CurrentAiSettings);
        var stamp = TaskAiRouting.Stamp(CurrentAiSettings);
        var folder = await RequireScheduleFolderAsync(null, ct);
        var memory = await ReadProjectMemorySeedAsync(folder, ct);
        if ((await ReadScheduleIndexAsync(folder, ct)).Item1.Items.Count >= TaskFinalHandoffMaxInputs)
            throw new InvalidOperationException("The saved schedule list is full. Review existing schedules before adding another.");
        // The reference hash is recomputed from the same ids, so an edit to any referenced node
        // between snapshot and check is detected.
        if (!IsBoardMutationOwnerCurrent(owner) || stamp != TaskAiRouting.Stamp(CurrentAiSettings) ||
            IndependentProductionPolicy.ReferenceHash(refs) != IndependentProductionPolicy.ReferenceHash(IndependentReferenceSnapshots(refs.Select(n => n.Id))))
            throw new InvalidOperationException("The source board, references or models changed. Review the schedule again.");
        // The due time is stored in UTC, and the expiry is based on the schedule clock rather than
        // wall time.
        var preview = new ScheduledTaskPreview(Guid.NewGuid().ToString("N"), goal, folder, dueAt.ToUniversalTime(),
            timeZoneLabel, refs.Count, models, memory, now.AddMinutes(15));
        lock (_scheduleApprovals)
        {
            // Approvals at exactly their expiry instant are treated as expired here.
            foreach (var expired in _scheduleApprovals.Where(p => p.Value.View.ExpiresAt <= now).Select(p => p.Key).ToArray())
                _scheduleApprovals.Remove(expired);
            if (_scheduleApprovals.Count >= 16) throw new InvalidOperationException("Close older schedule previews first.");
            _scheduleApprovals.Add(preview.Token, new ScheduleApproval(preview, owner, refs.Select(n => n.Id).ToArray(),
                IndependentProductionPolicy.ReferenceHash(refs), stamp));
        }
        return preview;
    }
    /// <summary>
    /// The null guard is needed because Dictionary.Remove throws on a null key.
    /// </summary>
    public void CancelScheduledPreview(string token)
    {
        if (token != null) lock (_scheduleApprovals) _scheduleApprovals.Remove(token);
    }
    /// <summary>
    /// Turns an approved preview into a persisted scheduled task. The token is removed before any
    /// check, so it is single-use even when a later check throws.
    /// </summary>
    public async Task<Guid> ConfirmScheduledTextAsync(string token, CancellationToken ct = default)
    {
        ScheduleApproval approval;
        lock (_scheduleApprovals)
        {
            if (!_scheduleApprovals.Remove(token, out approval))
                throw new InvalidOperationException("Review this schedule again before confirming it.");
        }
        EnsureScheduledAdmission();
        // _independentAdmission serialises this with the tick, start-now and cancel paths, so the
        // pending count and journal writes can't interleave.
        await _independentAdmission.WaitAsync(ct);
        try
        {
            var now = _scheduleClock.GetUtcNow();
            ScheduledTaskPolicy.ValidateDue(now, approval.View.DueAt, approval.View.TimeZoneLabel);
            // Due time, expiry, board owner, model stamp and reference hash are all checked again
            // after waiting for admission.
            if (approval.View.ExpiresAt <= now || !IsBoardMutationOwnerCurrent(approval.Board) ||
                approval.ModelsStamp != TaskAiRouting.Stamp(CurrentAiSettings) ||
                approval.ReferenceHash != IndependentProductionPolicy.ReferenceHash(IndependentReferenceSnapshots(approval.References)))
                throw new InvalidOperationException("The reviewed schedule, source or model settings changed. Nothing was scheduled.");
            await RequireScheduleFolderAsync(approval.View.Workspace, ct);
            await RefreshScheduledTasksAsync(ct);
            // The pending limit is counted after a refresh, so schedules saved on disk but not yet
            // loaded are included.
            if (IndependentTasks.Count(s => ScheduledTaskPolicy.Pending(s.Record.Schedule)) >= 8)
                throw new InvalidOperationException("Eight one-time schedules are already waiting. Cancel or finish one before adding another.");
            // The grant's StartBy is DueAt plus the queue window. The tick holds the session for
            // review instead of starting it once StartBy has passed.
            var schedule = new ScheduledTaskState(new ScheduledTaskGrant(Guid.NewGuid(), now, approval.View.DueAt,
                approval.View.DueAt + ScheduledTaskPolicy.QueueWindow, approval.View.TimeZoneLabel), "scheduled", Guid.Empty, null, "");
            var scheduled = new ScheduledTaskSeed(schedule, ProjectLaunchPolicy.WorkspaceToken(approval.View.Workspace), approval.ReferenceHash);
            return await StartIndependentTextTaskAsync(approval.View.Goal, approval.References, null, approval.View.Models, approval.View.Memory, scheduled, ct);
        }
        finally { _independentAdmission.Release(); }
    }

    /// <summary>
    /// Periodic scheduler pulse. WaitAsync(0) on _schedulePulseGate makes overlapping ticks return
    /// at once instead of queueing behind each other.
    /// </summary>
    public async Task TickScheduledTasksAsync(CancellationToken ct = default)
    {
        if (_independentTextRunner || DesktopTaskExitPending || ScheduledTasksHeldForUpdate || _bridgeService == null ||
            !await _schedulePulseGate.WaitAsync(0, ct)) return;
        try
        {
            var now = _scheduleClock.GetUtcNow();
            var folder = await RequireScheduleFolderAsync(null, ct);
            // A changed folder is reloaded at most once every 30 seconds.
            if (_scheduleLoadedFolder != folder && now >= _scheduleNextLoad)
            {
                _scheduleNextLoad = now.AddSeconds(30);
                await RefreshScheduledTasksAsync(ct);
            }
            // Trailing slashes are trimmed from the workspace so paths match the folder. Blocked
            // sessions are skipped until something clears ScheduleBlocked. Sessions run in
            // due-time order.
            foreach (var session in IndependentTasks.Where(s => s.Workspace.TrimEnd('/', '\\') == folder && s.Record.Schedule?.State == "scheduled" && !s.ScheduleBlocked)
                         .OrderBy(s => s.Record.Schedule.Grant.DueAt))
            {
                ct.ThrowIfCancellationRequested();
                if (DesktopTaskExitPending || ScheduledTasksHeldForUpdate) return;
                now = _scheduleClock.GetUtcNow();
                var schedule = session.Record.Schedule;
                var elapsed = now - session.ScheduleLastObserved;
                // A start counts as missed when the session isn't armed or the clock went back
                // more than two seconds. It also counts when the due time has passed and the gap
                // since the last observation exceeds MaxPulseGap. Example: last observed 10:00:05,
                // now 10:00:01, elapsed −4s, so missed.
                var missedObservation = !session.ScheduleArmed || elapsed < TimeSpan.FromSeconds(-2) ||
                    (now >= schedule.Grant.DueAt && elapsed > ScheduledTaskPolicy.MaxPulseGap);
                // The observation time is updated before any branch, so the next tick measures its
                // gap from this one.
                session.ScheduleLastObserved = now;
                if (missedObservation || now > schedule.Grant.StartBy)
                {
                    // Admission is tried without waiting. If it is busy, the session stays
                    // scheduled and is considered again on a later tick.
                    if (await _independentAdmission.WaitAsync(0, ct))
                    {

                        try
                        {
                            // Returning inside the try still runs both finally blocks, which
                            // release admission and the pulse gate.
                            if (ScheduledTasksHeldForUpdate) return;
                            await HoldScheduledTaskAsync(session, missedObservation
                                ? "The time was missed after a restart, pause, project switch or clock change. Review before starting; no automatic request was sent."
                                : "No execution slot became available within ten minutes of the scheduled time. Review before starting.", ct);
                            continue;
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            BlockScheduledSession(session, ex);
                            continue;
                        }
                        finally { _independentAdmission.Release(); }
                    }
                }
                else if (now >= schedule.Grant.DueAt)
                {
                    // The start is deferred, not failed, when no host slot is free or two
                    // independent sessions are already active or incomplete.
                    if (_independentHostSlots.CurrentCount == 0 || IndependentTasks.Count(s => s.Runtime.ActiveCanvasTasks.Count > 0 || !s.Completion.IsCompleted) >= 2)
                    {
                        session.Notice = "Scheduled time reached. Waiting for one of the two independent execution slots; no AI request has started.";
                        continue;
                    }

                    if (await _independentAdmission.WaitAsync(0, ct))
                    {
                        try
                        {
                            if (ScheduledTasksHeldForUpdate) return;
                            await ClaimAndStartScheduledTaskAsync(session, ct);
                            continue;
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            BlockScheduledSession(session, ex);
                            continue;
                        }
                        finally { _independentAdmission.Release(); }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { ScheduledTasksNotice = ProductionSpacePolicy.Clip(ex.Message, 500); }
        finally { _schedulePulseGate.Release(); }
    }

    /// <summary>
    /// Stops one session from being retried by the tick. Only in-memory fields change here; nothing
    /// is written to the journal.
    /// </summary>
    private void BlockScheduledSession(IndependentTaskSession session, Exception e)
    {
        session.ScheduleArmed = false;
        session.ScheduleBlocked = true;
        session.Notice = "The scheduled start was stopped for review. " + ProductionSpacePolicy.Clip(e.Message, 800);
        IndependentTasksChanged?.Invoke();
    }
    /// <summary>
    /// Moves a still-scheduled session to needs-review, marks the root as waiting for the user and
    /// saves the journal. A session already in another state is left untouched.
    /// </summary>
    private async Task HoldScheduledTaskAsync(IndependentTaskSession session, string reason, CancellationToken ct)
    {
        await VerifyScheduledSessionAsync(session, ct);
        if (session.Record.Schedule?.State != "scheduled") return;
        session.ScheduleArmed = false;
        session.Record.Schedule = session.Record.Schedule with { State = "needs-review", Reason = reason };
        session.Notice = reason;
        session.Runtime.SetCanvasTaskRootStatus(session.Record.RootId, "waiting-user");
        await SaveIndependentJournalAsync(session, ct);
        IndependentTasksChanged?.Invoke();
    }
    /// <summary>
    /// Claims and starts a pending session. Callers here hold _independentAdmission. The update
    /// hold is checked both before and after the awaited verification, because an update may begin
    /// during it.
    /// </summary>
    private async Task ClaimAndStartScheduledTaskAsync(IndependentTaskSession session, CancellationToken ct)
    {
        EnsureScheduledAdmission();
        if (ScheduledTasksHeldForUpdate) throw new InvalidOperationException("An update is saving this project. No scheduled start was claimed.");
        await VerifyScheduledSessionAsync(session, ct);
        if (ScheduledTasksHeldForUpdate) throw new InvalidOperationException("An update is saving this project. No scheduled start was claimed.");
        if (!ScheduledTaskPolicy.Pending(session.Record.Schedule) || !session.Completion.IsCompleted || session.Runtime.IsCanvasTaskBusy(session.Record.RootId))
            throw new InvalidOperationException("This scheduled start was already claimed, cancelled or is running.");
        if (_independentHostSlots.CurrentCount == 0)
            throw new InvalidOperationException("Two Tasks are running. Review starting again when one finishes.");
        var now = _scheduleClock.GetUtcNow();
        var claim = Guid.NewGuid();
        session.ScheduleArmed = false;
        // The claim id and time are written and saved before the run is created, so a restart
        // finds the session claimed rather than scheduled and won't start it twice.
        session.Record.Schedule = session.Record.Schedule with { State = "claimed", ClaimId = claim, ClaimedAt = now, Reason = "" };
        session.Notice = "This one-time start is being saved before any AI request.";
        await SaveIndependentJournalAsync(session, ct);
        await VerifyScheduledSessionAsync(session, ct);
        EnsureScheduledAdmission();
        session.Runtime._scheduleClaimAuthorized = claim;
        var rootId = session.Record.RootId;
        // The run uses CancellationToken.None, so cancelling the tick or the confirm call doesn't
        // stop an already started task. Requests are limited to 12 plus the prototype auto-repair
        // minutes.
        session.Completion = RunIndependentOperationAsync(session, () => session.Runtime.RunOwnedCanvasTaskAsync(rootId, CancellationToken.None,
            token => session.Runtime.ConfigureAndRunCanvasTaskAsync(rootId, session.Record.Goal, session.Record.ReferenceIds.ToArray(), token, false, false, false, new TaskRequestLimits(12, PrototypeAutoRepairMinutes))));
        IndependentTasksChanged?.Invoke();
    }

    /// <summary>
    /// Builds a review for starting a pending schedule early. It records a hash of the last saved
    /// journal and the schedule fingerprint, so confirm can detect any later change.
    /// </summary>
    public async Task<ScheduledStartReview> PrepareScheduledStartNowAsync(Guid rootId, CancellationToken ct = default)
    {
        EnsureScheduledAdmission();
        var session = GetIndependentTask(rootId) ?? throw new InvalidOperationException("Open the scheduled Task first.");
        await VerifyScheduledSessionAsync(session, ct);
        if (!ScheduledTaskPolicy.Pending(session.Record.Schedule))
            throw new InvalidOperationException("This one-time start is no longer waiting. Inspect existing work instead.");
        var now = _scheduleClock.GetUtcNow();
        var review = new ScheduledStartReview(Guid.NewGuid().ToString("N"), rootId, session.Record.Goal, session.Workspace,
            session.Record.Schedule.Grant.DueAt, session.Record.Models, session.Runtime.GetTaskProjectMemory(rootId), now.AddMinutes(15));
        lock (_scheduledNowApprovals)
        {
            foreach (var expired in _scheduledNowApprovals.Where(x => x.Value.View.ExpiresAt <= now).Select(x => x.Key).ToArray())
                _scheduledNowApprovals.Remove(expired);
            if (_scheduledNowApprovals.Count >= 16) throw new InvalidOperationException("Close older start reviews first.");
            _scheduledNowApprovals.Add(review.Token, new(review, CanvasImageBatchPolicy.Hash(session.LastSaved), session.ScheduleFingerprint));
        }
        return review;
    }
    /// <summary>
    /// Returns false for an unknown or already used token instead of throwing. A removed token
    /// can't be confirmed twice.
    /// </summary>
    public async Task<bool> ConfirmScheduledStartNowAsync(string token, CancellationToken ct = default)
    {
        ScheduledNowApproval approval;
        lock (_scheduledNowApprovals) if (!_scheduledNowApprovals.Remove(token, out approval)) return false;
        await _independentAdmission.WaitAsync(ct);
        try
        {
            var session = GetIndependentTask(approval.View.RootId) ?? throw new InvalidOperationException("The scheduled Task is no longer open.");
            // A session that has never been saved is rejected. The remaining pending, busy and
            // slot checks happen inside ClaimAndStartScheduledTaskAsync.
            if (approval.View.ExpiresAt <= _scheduleClock.GetUtcNow() || session.LastSaved == null ||
                approval.SavedHash != CanvasImageBatchPolicy.Hash(session.LastSaved) || session.ScheduleFingerprint != approval.Fingerprint)
                throw new InvalidOperationException("The schedule changed after review. Review it again before starting.");
            await ClaimAndStartScheduledTaskAsync(session, ct);
            return true;
        }
        finally { _independentAdmission.Release(); }
    }
    /// <summary>
    /// Cancels a schedule that hasn't started. Admission is checked again after the wait, because
    /// the wait may be long and the state can change meanwhile.
    /// </summary>
    public async Task CancelScheduledTaskAsync(Guid rootId, CancellationToken ct = default)
    {
        EnsureScheduledAdmission();
        await _independentAdmission.WaitAsync(ct);
        try
        {
            EnsureScheduledAdmission();
            var session = GetIndependentTask(rootId) ?? throw new InvalidOperationException("Open the scheduled Task first.");
            await VerifyScheduledSessionAsync(session, ct);
            if (!ScheduledTaskPolicy.Pending(session.Record.Schedule))
                throw new InvalidOperationException("This start is no longer pending. Use Stop this Task for active work.");
            session.ScheduleArmed = false;
            // The reason is also used as the notice, so the UI and the saved journal show the same
            // text.
            session.Record.Schedule = session.Record.Schedule with { State = "cancelled", Reason = "Cancelled by you before starting. No AI request was sent by this schedule." };
            session.Notice = session.Record.Schedule.Reason;
            session.Runtime.SetCanvasTaskRootStatus(rootId, "cancelled");
            await SaveIndependentJournalAsync(session, ct);
            IndependentTasksChanged?.Invoke();
        }
        finally { _independentAdmission.Release(); }
    }
    /// <summary>
    /// Volatile.Read gives a fresh value of the counter, which other threads may change. Any count
    /// above zero means a schedule write is in progress.
    /// </summary>
    public bool HasScheduleWrite => Volatile.Read(ref _scheduleWrites) > 0;
}
