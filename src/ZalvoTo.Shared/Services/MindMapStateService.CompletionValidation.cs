/*
 * Runs a task's validation step and, when its recorded checks fail and repair is permitted, drives
 * a bounded loop that asks for a revision of the isolated page and then validates it again.
 * Progress lives in one loaded completion record: reports by step, repair attempts, call count,
 * deadline and a user-facing notice. That record is saved after each state change, so an
 * interrupted run leaves a readable trail. Every round first confirms that protected files and the
 * site are unchanged. A guard value is set around each revise or revalidate call and restored
 * afterwards.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using Markdig;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using ZalvoTo.Kernel;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    private async Task<BusinessAutomationExecutionResult> ExecuteTaskCompletionIfNeededAsync(
        NodeModel node, string kind, string instruction,
        IReadOnlyList<string> inbound, DateTime ranAt, CancellationToken ct)
    {
        // Any kind other than "validate" goes straight to the isolated launch-site runner, so only
        // validation steps can lead to repairs.
        if (kind != "validate") return await ExecuteIsolatedLaunchSiteAsync(node, kind, instruction, inbound, ranAt, ct);
        var root = TaskRootFor(node);
        var loaded = await LoadTaskCompletionAsync(root, ct);
        // With no saved completion record, or no criterion naming this step, the step runs as a
        // plain validation and nothing is recorded here.
        if (loaded is null || !loaded.Criteria.Any(c => c.StepId == node.Id))
            return await ExecuteIsolatedLaunchSiteAsync(node, kind, instruction, inbound, ranAt, ct);
        // The owner is read before the run; repair later needs its RunId to match the saved
        // AuthorizedRun.
        var owner = _canvasTaskRunOwner.Value;
        var original = node.Clone();
        // The board owner is kept so the catch block saves only while this board mutation owner is
        // still current.
        var board = owner?.Board ?? CaptureBoardMutationOwner();
        var reference = OutputRevisionReferenceStamp(root);
        // The current request is compared later with the saved Goal; a changed request blocks
        // repair.
        var goal = GetCanvasTaskPanelSnapshot(root).Request;
        var folder = await RequireTaskFilesWorkspaceAsync(root, ct);
        var first = await ExecuteIsolatedLaunchSiteAsync(node, kind, instruction + CompletionContext(root), inbound, ranAt, ct);
        ct.ThrowIfCancellationRequested();
        // Without a verification report the first result is returned unchanged and the record is
        // not touched.
        if (first.Verification is not { } report) return first;
        // The report is saved before any repair decision, so a passing or non-repairable outcome
        // is kept even when no repair follows.
        loaded.Reports[node.Id] = report;
        loaded.Notice = report.Passed
            ? "Recorded local checks passed. Other product requirements may still need human confirmation."
            : "Recorded checks did not all pass.";
        await SaveTaskCompletionAsync(loaded, ct);
        if (report.Passed) return first;
        var panel = GetCanvasTaskPanelSnapshot(root);
        var descendants = TaskOutputRevision.Descendants(node.Id, panel.Steps);
        // A downstream step of kind "revise" means the workflow already repairs itself, and this
        // loop is not added.
        var workflowHasRepairStep = panel.Steps.Any(s => descendants.Contains(s.Id)
            && s.Kind == "revise");
        // Repair needs all of these: saved consent, the authorized run, the Codex provider, no
        // revise step downstream, the isolated-launch flag on the root, and no fixed-flow flag on
        // this node.
        var canRepair = loaded.RepairAllowed
            && owner is not null && owner.RunId == loaded.AuthorizedRun
            && CurrentAiSettings.Provider == AiProvider.OpenAiCodex
            && !workflowHasRepairStep
            && GetNodeClone(root)?.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") == "true"
            && !GetNodeClone(node.Id).Metadata.ContainsKey("TaskRevisionFixedFlowV1");
        if (!canRepair
            || loaded.Goal != goal
            || !loaded.Criteria.Any(c => c.StepId == node.Id)
            || !report.Repairable)
        {
            // The notice reports the first blocking reason in this order; the last text covers
            // every remaining case, such as a run mismatch, another provider, a flag or a changed
            // goal.
            loaded.Notice = workflowHasRepairStep
                ? "The existing workflow already includes its own repair step; no extra repair loop was added."
                : !loaded.RepairAllowed
                    ? "Automatic repairs were not selected. Review the failed checks before taking further action."
                    : !report.Repairable
                        ? "The report lacks complete observed evidence or is inconsistent. No guessed repair was started."
                        : "The original repair allowance does not authorize this later run or changed scope. Review remaining work explicitly.";
            await SaveTaskCompletionAsync(loaded, ct);
            return first;
        }
        // Files outside the site folder are captured once and re-verified around every revise and
        // recheck, so changes outside the page stop the loop.
        var initialFiles = GetTaskProducedFiles(root).Concat(GetTaskSubagentFiles(root)).Where(file =>
            !file.Path.StartsWith(TaskProducedFiles.SiteFolder(root) + "/", StringComparison.Ordinal)).ToArray();
        // A saved deadline is reused, so later runs cannot extend the time budget. If it has
        // already passed, the linked source is cancelled at once, and an entered round throws into
        // the general catch.
        var timeLimit = loaded.Deadline ?? DateTimeOffset.UtcNow.AddMinutes(MindCanvasAgentReportHeightSafety);
        loaded.Deadline ??= timeLimit;
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var linkedLimit = loaded.Deadline!.Value - DateTimeOffset.UtcNow;
        if (linkedLimit > TimeSpan.Zero) operation.CancelAfter(linkedLimit); else operation.Cancel();
        var operationToken = operation.Token;
        TaskRepairAttempt? activeRepair = null;
        try
        {
            // TaskCompletion.CanStartRound decides whether another round may begin, given the
            // record and the current time.
            while (TaskCompletion.CanStartRound(loaded, DateTimeOffset.UtcNow))
            {
                operationToken.ThrowIfCancellationRequested();
                // Provider and consent are checked again in each round, because they can change
                // while a round is running.
                if (CurrentAiSettings.Provider != AiProvider.OpenAiCodex
                    || GetNodeClone(root)?.Metadata.GetValueOrDefault("TaskLocalRepairConsentV1") != "true")
                    throw new InvalidOperationException("The repair scope or AI selection was changed.");
                foreach (var file in initialFiles)
                    await VerifyTaskFileAsync(file, folder, operationToken);
                await CheckRevisionSiteAsync(root, node.Id, folder, operationToken);
                var reviewedFiles = await ScanLaunchSiteAsync(root, node.Id, folder, operationToken);
                // The scanned site must hash to the value in the failing report; the repair should
                // only act on the page that was checked.
                if (TaskCompletion.SiteHash(reviewedFiles) != first.Verification!.SiteHash)
                    throw new IOException("The site changed after its check; no repair was started.");
                // The failure text is clipped to 7,900 characters and becomes both the saved
                // reason and the revise prompt.
                activeRepair = new TaskRepairAttempt
                {
                    StepId = node.Id,
                    Before = first.Verification!,
                    Reason = ProductionSpacePolicy.Clip(first.Verification!.Failures, 7_900)
                };
                activeRepair.BeforeFile = await PublishSitePreviewSnapshotForRepairAsync(
                    this, node, root, folder, EnsureCanvasTaskRunCurrent, activeRepair, operationToken);
                // Single throws when there is no index.html or more than one; the exception lands
                // in the general catch.
                activeRepair.BeforeHash = reviewedFiles
                    .Single(f => f.Path.EndsWith("/index.html", StringComparison.OrdinalIgnoreCase)).Sha256;
                // The attempt is saved as "running" before the revise call, so an interruption
                // later shows it as "uncertain" and not as done.
                loaded.Repairs.Add(activeRepair);
                activeRepair.FixStatus = "running";
                loaded.UsedCalls++;
                loaded.Notice = "Repairing only observed defects in the isolated page. Existing checks and images are protected.";
                await SaveTaskCompletionAsync(loaded, operationToken);
                operationToken.ThrowIfCancellationRequested();
                // The previous guard is restored in each finally, so the guard for this call does
                // not leak past it.
                var previousGuard = _siteRepairGuard.Value;
                try
                {
                    _siteRepairGuard.Value = new SiteRepairGuard(root, node.Id, reviewedFiles, report, true, instruction);
                    await ExecuteIsolatedLaunchSiteAsync(node, "revise", "Fix the observed local check failures only.\n" + activeRepair.Reason,
                        inbound, DateTime.UtcNow, operationToken);
                }
                finally { _siteRepairGuard.Value = previousGuard; }
                operationToken.ThrowIfCancellationRequested();
                foreach (var file in initialFiles)
                    await VerifyTaskFileAsync(file, folder, operationToken);
                var afterFiles = await ScanLaunchSiteAsync(root, node.Id, folder, operationToken);
                activeRepair.AfterFile = await PublishSitePreviewSnapshotForRepairAsync(
                    this, node, root, folder, EnsureCanvasTaskRunCurrent, activeRepair, operationToken);
                activeRepair.AfterHash = afterFiles
                    .Single(f => f.Path.EndsWith("/index.html", StringComparison.OrdinalIgnoreCase)).Sha256;
                // Identical files before and after mean the revise changed nothing; the attempt is
                // blocked and no recheck is spent.
                if (SameSiteFiles(reviewedFiles, afterFiles))
                {
                    activeRepair.FixStatus = MediaGenerationStatusFailed; activeRepair.CheckStatus = "blocked";
                    loaded.Notice = activeRepair.Notice =
                        "The repair returned the same files. No repeat check or further repair was started.";
                    await SaveTaskCompletionAsync(loaded, operationToken);
                    break;
                }
                activeRepair.FixStatus = MediaGenerationStatusCompleted; activeRepair.CheckStatus = "running";
                // UsedCalls counts both the revise and the recheck, so one full round adds two.
                loaded.UsedCalls++;
                await SaveTaskCompletionAsync(loaded, operationToken);
                try
                {
                    _siteRepairGuard.Value = new SiteRepairGuard(root, node.Id, afterFiles, report, false, instruction);
                    // The revalidation result replaces first, so later returns and guidance use
                    // the newest report.
                    first = await ExecuteIsolatedLaunchSiteAsync(node, "validate", instruction + CompletionContext(root), inbound,
                        DateTime.UtcNow, operationToken);
                }
                finally { _siteRepairGuard.Value = previousGuard; }
                operationToken.ThrowIfCancellationRequested();
                foreach (var file in initialFiles)
                    await VerifyTaskFileAsync(file, folder, operationToken);
                // A recheck with no report throws, and the general catch marks the attempt
                // "uncertain".
                var recheck = first.Verification ?? throw new IOException("No recheck evidence was recorded.");
                activeRepair.After = recheck;
                activeRepair.CheckStatus = recheck.Passed ? MediaGenerationStatusCompleted : MediaGenerationStatusFailed;
                loaded.Reports[node.Id] = recheck;
                if (recheck.Passed)
                {
                    loaded.Notice = "The observed defects were repaired and the same recorded checks passed. This does not prove untested visual or business requirements.";
                    await SaveTaskCompletionAsync(loaded, operationToken);
                    // A passing recheck returns at once, with the notice appended to both the
                    // summary and the handoff text.
                    return first with { Summary = first.Summary + "\n\n" + loaded.Notice,
                        HandoffOutput = first.HandoffOutput + "\n\n" + loaded.Notice };
                }
                // Failed-check counts are compared: 3 failures before and 3 after stops the loop;
                // 3 before and 2 after allows another round if CanStartRound permits it.
                var before = activeRepair.Before.Checks.Count(c => !c.Passed);
                var after = recheck.Checks.Count(c => !c.Passed);
                if (!recheck.Repairable || after >= before)
                {
                    activeRepair.Notice = loaded.Notice = recheck.Repairable
                        ? "The recheck did not reduce the failed conditions. Stopped rather than repeating the same failure."
                        : "The new check report is incomplete or changed its criteria. Stop for review; no weaker check is accepted.";
                    await SaveTaskCompletionAsync(loaded, operationToken); break;
                }
                loaded.Notice = "Some observed issues remain; another repair is allowed only within the saved count/time limit.";
                await SaveTaskCompletionAsync(loaded, operationToken);
            }
            // After the loop, a passed deadline or the 4-call or 2-repair limit replaces the
            // notice; otherwise the notice from the break stays.
            if (loaded.Deadline is { } deadline && deadline <= DateTimeOffset.UtcNow)
                loaded.Notice = "The repair time limit was reached. No further repair request was sent.";
            else if (loaded.UsedCalls >= 4 || loaded.Repairs.Count >= 2)
                loaded.Notice = "The approved repair limit was reached. Completed files and reports are kept; remaining failures need your review.";
            await SaveTaskCompletionAsync(loaded, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Attempts still "running" become "uncertain", and a queued check becomes "blocked".
            // The outcome cannot be confirmed, so nothing is replayed.
            if (activeRepair is not null)
            {
                if (activeRepair.FixStatus == "running") activeRepair.FixStatus = "uncertain";
                if (activeRepair.CheckStatus == "running") activeRepair.CheckStatus = "uncertain";
                else if (activeRepair.CheckStatus == MediaGenerationStatusQueued) activeRepair.CheckStatus = "blocked";
                activeRepair.Notice = "The last repair/check is not confirmed. No automatic replay is permitted.";
            }
            loaded.Notice = operation.IsCancellationRequested
                ? "The repair time limit was reached. A started command may need confirmation; no automatic replay was scheduled."
                : "Repair stopped because file ownership, evidence or execution could not be confirmed. Existing saved page versions are kept; inspect before continuing.";
            var message = ex.Message;
            await LogToConsole($"[TaskCompletion] {message}");
            // The save runs only while this board owner is current, and any save failure is
            // swallowed so the error result is still returned.
            if (IsBoardMutationOwnerCurrent(board)) try { await SaveTaskCompletionAsync(loaded, ct); } catch { }
        }
        // Every path that gets here failed validation; the result carries the last report stored
        // for this step and not the last run's report.
        var guidance = "Validation not completed\n" + loaded.Notice + "\n\nLast confirmed report:\n"
            + (first.Verification?.Summary ?? first.Summary);
        return first with { Status = "validation-failed", StatusLabel = "Review remaining checks",
            Summary = guidance, HandoffOutput = guidance, ErrorMessage = loaded.Notice,
            Verification = loaded.Reports.GetValueOrDefault(node.Id) };
    }
}
