/*
 * Builds a retry preview for a failed Task and checks whether a site-text edit is still pending.
 * PrepareTaskRecoveryCoreAsync picks the steps to rerun. A saved text correction, a verified
 * browser repair or a code correction graph can each narrow that set. It then checks the folder,
 * provider, allowance and files, makes sure the Task did not change meanwhile, and stores the
 * preview under a fresh token in _taskRecoveryConsents. ReadPendingSiteTextAsync is one of those
 * checks: it blocks a retry while a saved site edit is unsettled.
 */
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Collections.Generic;
using ZalvoTo.Shared.Models;
using Microsoft.JSInterop;
using Supabase;
using Supabase.Gotrue;


namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// Only prepares and registers a preview; planning retries are handed off before any step
    /// selection happens.
    /// </summary>
    private async Task<TaskRecoveryPreview> PrepareTaskRecoveryCoreAsync(Guid rootId, string? directory, CancellationToken ct)
    {
        if (CanRetryTaskPlanning(rootId))
            return await PreparePlanningRetryAsync(rootId, ct);
        if (!HasTaskRecovery(rootId))
            throw new InvalidOperationException("This Task has no supported failed step to retry. Media retries use their own controls.");
        // The owner and the stamp are taken before the first await, so the later checks can detect
        // any change made while this method awaited.
        var captured = CaptureBoardMutationOwner();
        var taskBefore = TaskRecoveryStamp(rootId);
        var task = GetCanvasTaskPanelSnapshot(rootId); var correction = ReadTaskValidationCorrection(GetNodeClone(rootId)?.Metadata.GetValueOrDefault(TaskValidationCorrectionKey), rootId);
        // Later same-revision passes update the tracked TaskState, but validation checks follow the
        // first effect. Unioning durable historical checks lets an impossible repair be blocked.
        var repaired = CanvasTaskOutcomePolicy.RepairedValidationIds(task.Steps);
        repaired.UnionWith(LocalRepairHistoricalChecks(rootId));
        // A step waiting for its work folder is retried too, in the folder chosen for it.
        var steps = task.Steps.Where(s => s.Status is CanvasTaskOutcomePolicy.Failed or MediaGenerationStatusCanceled || WaitsForFolder(s.Id, s.Status)).ToArray();
        bool WaitsForFolder(Guid id, string status) => status != MediaGenerationStatusCompleted && TaskRecovery.MissingWorkspace(GetNodeClone(id));
        // A check's related output is the output step that waits on it.
        Guid RelatedOutput(Guid checkId) => task.Steps.FirstOrDefault(o => o.Kind == "output" && o.After.Contains(checkId))?.Id ?? Guid.Empty;
        // A failed check also marks the output step that waits on it; for example, failed check V
        // with output O gives {V, O}. A check with no such output adds Guid.Empty, which matches
        // no step.
        var affected = steps.SelectMany(s => s.Kind == "validate"
            ? new[] { s.Id, RelatedOutput(s.Id) }
            : (IEnumerable<Guid>)[s.Id]).ToHashSet();
        // Steps tied to a failed step stay in the retry: a check or a human review is pulled in
        // only when no correction is saved, and a check only when no repair answered it yet. Either way its related output must be affected and its own status must be
        // settled, not running.
        var retryable = task.Steps.Where(s => affected.Contains(s.Id) || (s.Status is not MediaGenerationStatusCompleted and not CanvasTaskOutcomePolicy.Failed and not MediaGenerationStatusCanceled and not MediaGenerationStatusRunning
            && ((s.Kind == "validate" && correction is null && !repaired.Contains(s.Id) && affected.Contains(RelatedOutput(s.Id)))
                || (s.Kind == "human-review" && correction is null && affected.Contains(RelatedOutput(s.Id)))))).ToArray();
        // A saved text correction replaces the selection with its own revise, recheck and output
        // steps, leaving out the ones already completed.
        if (correction is not null)
        {
            var correctionIds = new[] { correction.ReviseId, correction.RecheckId, correction.OutputId };
            var hasRevise = task.Steps.Any(s => s.Id == correction.ReviseId);
            var hasRecheck = task.Steps.Any(s => s.Id == correction.RecheckId);
            // Rules for the graph: the output step must exist, revise and recheck must both exist
            // or both be absent, and when both are absent the status must still be "requested".
            if (task.Steps.All(s => s.Id != correction.OutputId) || hasRevise != hasRecheck || !hasRevise && correction.Status != "requested")
                throw new IOException("The saved text correction graph is incomplete. Review it before sending another request.");
            retryable = task.Steps.Where(step => correctionIds.Contains(step.Id) && step.Status != MediaGenerationStatusCompleted).ToArray();
        }
        // A verified browser repair overrides any earlier selection; First throws if one of its
        // ids is not among the Task's steps.
        var browserRepair = await VerifiedBrowserRepairStateAsync(rootId, ct);
        if (browserRepair is not null)
        {
            var repairIds = new[] { browserRepair.ReviseId, browserRepair.RecheckId, browserRepair.OutputId };
            retryable = repairIds.Select(id => task.Steps.First(s => s.Id == id)).Where(s => s.Status != MediaGenerationStatusCompleted).ToArray();
        }
        var codeCorrection = RequireCodeCorrectionGraph(rootId);
        // It is checked last, so a code correction graph overrides both the text correction and
        // the browser repair selections.
        if (codeCorrection is not null)
        {
            await VerifyCodeCorrectionAsync(rootId, ct);
            retryable = new[] { codeCorrection.Revise, codeCorrection.Recheck, codeCorrection.Output }
                .Select(id => task.Steps.First(s => s.Id == id)).Where(s => s.Status != MediaGenerationStatusCompleted).ToArray();
        }
        // Human review passes even though it is not a safe retry kind; any other unsafe kind
        // blocks the whole retry.
        if (retryable.Any(s => !TaskRecovery.SafeRetryKind(s.Kind) && s.Kind != "human-review"))
            throw new InvalidOperationException("This retry also affects image/video production. Review and retry that media using its own controls first.");
        // Producer steps, the two named file kinds and steps waiting for a folder all run on the
        // local machine.
        var needsLocalWork = retryable.Any(s => s.Kind.StartsWith("producer:") || s.Kind is "visual-dependencies" or "business-core-files" || WaitsForFolder(s.Id, s.Status));
        if (needsLocalWork && CurrentAiSettings.Provider != AiProvider.OpenAiCodex)
            throw new InvalidOperationException("These local implementation/check steps require Codex. Select Codex before continuing.");
        var workspace = await RequireLaunchWorkspaceAsync(rootId, captured, null, ct);
        await VerifyCarriedInputsAsync(rootId, ct);
        await VerifyRetryAllowanceAsync(rootId, captured, ct);
        if (await ReadPendingSiteTextAsync(rootId, workspace, ct) is not null)
            throw new InvalidOperationException("Open Preview website → Review saved edit to finish this scoped change before retrying other work.");
        // Folder precedence is the caller's directory, then the correction's directory, then the
        // workspace. The result is empty when there is no local work and no code correction.
        var recoveryDirectory = needsLocalWork || codeCorrection is not null
            ? await CheckTaskRecoveryDirectoryAsync(rootId, captured, workspace, directory ?? codeCorrection?.Directory ?? workspace, ct)
            : "";
        // Folders are compared by their workspace token, so two spellings of the same folder are
        // accepted.
        if (codeCorrection is not null && ProjectLaunchPolicy.WorkspaceToken(recoveryDirectory) != ProjectLaunchPolicy.WorkspaceToken(codeCorrection.Directory))
            throw new IOException("Continue this correction in its originally reviewed folder.");
        if (needsLocalWork && browserRepair is not null && ProjectLaunchPolicy.WorkspaceToken(recoveryDirectory) != ProjectLaunchPolicy.WorkspaceToken(browserRepair.Directory))
            throw new IOException("This repair must continue in its originally reviewed app folder.");
        // Isolated launches always run in the Task's own site folder under the workspace,
        // overriding any folder chosen above.
        if (GetNodeClone(rootId)?.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") == "true")
        {
            if (needsLocalWork)
                await CheckRevisionSiteAsync(rootId, retryable[0].Id, workspace, ct);
            recoveryDirectory = workspace + "/" + TaskProducedFiles.SiteFolder(rootId);
        }
        await VerifyTaskRecoveryFilesAsync(rootId, workspace, ct);
        // This is the first of two staleness checks, made after the awaited verifications above.
        if (!IsBoardMutationOwnerCurrent(captured) || TaskRecoveryStamp(rootId) != taskBefore || IsCanvasTaskBusy(rootId))
            throw new InvalidOperationException("The Task changed. Review the remaining work again.");
        // Build the whole correction proposal before its consent is published.
        CodeCorrection? proposal = null;
        // The proposal records hashes of the request, the analysis result and the check result. It
        // also gets two new step ids, for the revise and recheck steps.
        if (CodeCorrectionCandidate(rootId) is { } candidate)
        {
            await RequireCodeCorrectionAllowanceAsync(rootId, captured, ct);
            var (analysis, check, output) = candidate;
            proposal = new CodeCorrection(rootId,
                analysis.Id, check.Id, output.Id,
                Guid.NewGuid(), Guid.NewGuid(), workspace, recoveryDirectory,
                CanvasImageBatchPolicy.Hash(task.Request), CanvasImageBatchPolicy.Hash(analysis.Result), CanvasImageBatchPolicy.Hash(check.Result), ResolveBusinessAutomationInstruction(GetNodeClone(check.Id)), output.After.ToArray(), "requested");
        }
        // The preview expires after 15 minutes. Its count covers the completed steps, and each
        // step's flag is true only for execute, revise and validate kinds.
        var preview = new TaskRecoveryPreview(Guid.NewGuid().ToString("N"), rootId, recoveryDirectory,
            workspace, TaskNeedsWorkspace(rootId), needsLocalWork, task.Steps.Count(s => s.Status == MediaGenerationStatusCompleted), retryable.Select(s => new TaskOutputRevisionStep(s.Id, s.Title, s.Kind, s.Kind is "execute" or "revise" or "validate")).ToArray(), DateTimeOffset.UtcNow.AddMinutes(15), false, false);
        // With a proposal, the preview lists exactly three steps (correct, recheck, output) and
        // adds one to the preserved count.
        if (proposal is { } correctionProposal)
            preview = preview with
            { CorrectsValidation = true, Preserved = task.Steps.Count(s => s.Status == MediaGenerationStatusCompleted) + 1, Steps = [new(correctionProposal.Revise, "Correct the failed local work", "revise", true), new(correctionProposal.Recheck, "Recheck the corrected local work", "validate", true), new(correctionProposal.Output, task.Steps.Single(s => s.Id == correctionProposal.Output).Title, "output", false)] };
        // This second check runs just before the consent is published, since building the proposal
        // also awaited.
        if (!IsBoardMutationOwnerCurrent(captured) || TaskRecoveryStamp(rootId) != taskBefore || IsCanvasTaskBusy(rootId)) throw new InvalidOperationException("The Task changed while preparing its correction. Review it again.");
        lock (_taskRecoveryConsents)
        {
            // Expired previews are removed first, so they do not count toward the limit of 24 open
            // previews.
            foreach (var key in _taskRecoveryConsents.Where(p => p.Value.View.ExpiresAt < DateTimeOffset.UtcNow).Select(p => p.Key).ToArray()) _taskRecoveryConsents.Remove(key);
            if (_taskRecoveryConsents.Count >= 24) throw new InvalidOperationException("Close older previews before preparing another retry.");
            // The view is stored with the captured owner, the stamp, the provider and the
            // proposal, keyed by the preview token.
            _taskRecoveryConsents[preview.Token] = new(preview, captured, taskBefore, CurrentAiSettings.Provider, proposal);
        }
        return preview;
    }
    /// <summary>
    /// Returns the recorded change while it is unsettled or the node still carries the pending
    /// marker, and null when there is nothing to finish.
    /// </summary>
    private async Task<TaskSiteTextChange?> ReadPendingSiteTextAsync(Guid root, string folder, CancellationToken ct)
    {
        var json = await ReadTaskCheckpointAsync(root, folder, "site-text-operation.json", ct);
        var pending = GetNodeClone(root)?.Metadata.GetValueOrDefault("TaskSiteTextPendingV1");
        // With no checkpoint file but a pending marker, it throws rather than treating the edit as
        // done, so no edit is repeated.
        if (json is null)
        {
            if (!string.IsNullOrEmpty(pending))
                throw new IOException("The pending site-edit checkpoint is missing. No edit was repeated.");
            return null;
        }
        using var document = JsonDocument.Parse(json);
        var record = document.RootElement;
        // The checkpoint must be a JSON object with integer version 1 and a boolean settled field;
        // anything else is rejected.
        if (record.ValueKind != JsonValueKind.Object ||
            !record.TryGetProperty("version", out var version) || !version.TryGetInt32(out var number) || number != 1 ||
            !record.TryGetProperty("settled", out var settled) ||
            settled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new IOException("The saved site-edit checkpoint has an unsupported format.");
        var change = JsonSerializer.Deserialize<TaskSiteTextChange>(record.GetProperty("change"), ProductionSpacePolicy.Json)
            ?? throw new IOException("Site edit record is unreadable.");
        TaskSiteText.Validate(change);
        // A change recorded for a different root is refused, even when it is valid on its own.
        if (change.RootId != root)
            throw new IOException("Site edit belongs to another Task.");
        // Returns null only when settled is true and no marker remains. For example, settled true
        // with the marker still set returns the change, which blocks the retry.
        return settled.ValueKind == JsonValueKind.True && string.IsNullOrEmpty(pending) ? null : change;
    }
}
