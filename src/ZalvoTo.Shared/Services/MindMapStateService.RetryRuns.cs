/*
 * Carries out two kinds of approved retry for a canvas Task, checking again before each stage that
 * the review consent and the run are still current. RunCanvasTaskAsync resumes a Task that already
 * has generated steps: it verifies the workspace, code correction and directory, resets every
 * unfinished step to queued, and runs the graph in parallel. ConfirmCanvasTaskAsync handles a Task
 * with no workflow yet: it plans either an image batch or a set of generated steps, then runs and
 * finalizes them. Both report failure by throwing, so reaching the end means the run completed and
 * the root result was recorded.
 */
using System.Text.Json;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// The consent callback is invoked again after each group of awaited checks, so a change
        /// that happens during an await stops the retry before any node is modified.
        /// </summary>
        private async Task<bool> RunCanvasTaskAsync(
            TaskRecoveryPreview p, RecoveryConsent consent, bool isolated, Action ensureConsentCurrent,
            CancellationToken cancellation)
        {
            ensureConsentCurrent();
            EnsureCanvasTaskRunCurrent(cancellation);
            await RequireTaskFilesWorkspaceAsync(p.RootId, cancellation, p.Project);
            await VerifyTaskRecoveryFilesAsync(p.RootId, p.Project, cancellation);
            ensureConsentCurrent();

            // Isolated runs skip the directory check and do not record an approved workspace on
            // the root.
            if (p.ChangesFiles && !isolated)
            {
                await CheckTaskRecoveryDirectoryAsync(
                    p.RootId, consent.Board, p.Project, p.Directory, cancellation);
                ensureConsentCurrent();

                var approved = GetNodeClone(p.RootId);
                // The approval records the root, project, directory and a hash of the panel's
                // current request, serialized with the production-space JSON options.
                approved.Metadata["TaskApprovedWorkspaceV1"] = JsonSerializer.Serialize(new TaskWorkspaceApproval(
                    p.RootId, p.Project, p.Directory,
                    CanvasImageBatchPolicy.Hash(GetCanvasTaskPanelSnapshot(p.RootId).Request)), ProductionSpacePolicy.Json);
                ReplaceNodeSnapshotWithoutUndo(approved, false, true, true);
            }

            if (consent.CodeCorrection is not null)
                await AppendReviewedCodeCorrectionAsync(consent.CodeCorrection, cancellation);
            await VerifyCodeCorrectionAsync(p.RootId, cancellation);

            foreach (var step in p.Steps)
            {
                EnsureCanvasTaskRunCurrent(cancellation);
                // If a step has been removed since the preview, the retry is treated as cancelled.
                var currentStep = GetNodeClone(step.Id) ?? throw new OperationCanceledException(cancellation);
                // Completed steps are skipped, so the retry only re-runs steps that have not
                // finished.
                if (CanvasTaskOutcomePolicy.State(currentStep) == MediaGenerationStatusCompleted)
                    continue;
                currentStep.Metadata["AutomationRunState"] = MediaGenerationStatusQueued;
                currentStep.Metadata["AutomationLastRunStatus"] = "not-run";
                currentStep.Metadata["AutomationLastRunIsPartial"] = "false";
                currentStep.Metadata["AutomationLastRunError"] = "";
                // Steps that carry subagent data are marked as approved to resume.
                if (currentStep.Metadata.ContainsKey("TaskSubagentsV1"))
                    currentStep.Metadata["TaskSubagentsResumeApproved"] = "true";
                // For file-changing steps, the stored thread id and owner node id are cleared.
                if (step.ChangesFiles)
                {
                    currentStep.Metadata["AutomationLastCodexThreadId"] = "";
                    currentStep.Metadata["AutomationLastCodexOwnerNodeId"] = "";
                }
                // The earlier human-review answer and its timestamp are cleared, so the review has
                // to be answered again.
                if (step.Kind == "human-review")
                {
                    currentStep.Metadata["AutomationHumanReviewAnswer"] = "";
                    currentStep.Metadata["AutomationHumanReviewAnsweredAtUtc"] = "";
                }
                ReplaceNodeSnapshotWithoutUndo(currentStep, true, true, true);
            }
            SetCanvasTaskRootStatus(p.RootId, "running");
            // The reset step states are checkpointed before execution starts.
            await CheckpointProductionSpaceAsync(cancellation);
            // The child nodes are read again after the reset instead of reusing the preview's step
            // list.
            var generatedSteps = GetCanvasTaskGeneratedChildNodes(p.RootId);
            var execution = await RunGeneratedBusinessAutomationGraphParallelAsync(
                p.RootId, generatedSteps, cancellation);
            EnsureCanvasTaskRunCurrent(cancellation);
            FinalizeCanvasTaskRootResult(p.RootId, ResolveCanvasTaskRootStatus(execution), generatedSteps);
            return true;
        }

        /// <summary>
        /// Consent remains valid only while the preview has not expired, the board's mutation owner
        /// is still current, the recovery stamp matches, and the AI provider has not changed.
        /// </summary>
        private void EnsureRecoveryConsentCurrent(
            TaskRecoveryPreview p, RecoveryConsent consent, CancellationToken reviewToken)
        {
            reviewToken.ThrowIfCancellationRequested();
            if (p.ExpiresAt < DateTimeOffset.UtcNow || !IsBoardMutationOwnerCurrent(consent.Board) ||
                TaskRecoveryStamp(p.RootId) != consent.Stamp || CurrentAiSettings.Provider != consent.Provider)
                throw new InvalidOperationException("The Task, references or AI connection changed. Review the retry again.");
        }

        private async Task<bool> ConfirmCanvasTaskAsync(
            TaskRecoveryPreview p, RecoveryConsent consent, CancellationToken reviewToken, CancellationToken ct)
        {
            EnsureRecoveryConsentCurrent(p, consent, reviewToken);
            EnsureCanvasTaskRunCurrent(ct);
            await RequireTaskFilesWorkspaceAsync(p.RootId, ct, p.Project);
            await VerifyCarriedInputsAsync(p.RootId, ct);
            await VerifyRetryAllowanceAsync(p.RootId, consent.Board, ct);
            EnsureRecoveryConsentCurrent(p, consent, reviewToken);
            // Planning is only allowed on a Task that has neither generated steps nor an image
            // batch.
            if (GetCanvasTaskGeneratedChildNodes(p.RootId).Count > 0 ||
                GetCanvasImageBatch(p.RootId) is not null)
                throw new InvalidOperationException("The Task already acquired a workflow.");
            // The clone is taken before the status change and launch capture, so the flags below
            // are read from the Task's state before planning.
            var original = GetNodeClone(p.RootId);
            SetCanvasTaskRootStatus(p.RootId, "planning");
            await CaptureProjectLaunchContextAsync(p.RootId, ct);
            // The image-batch path is taken only when the launch is not isolated, previous files
            // are not required, and the instruction is an image-batch request. That path returns
            // after planning and does not run the graph here.
            if (original.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") != "true" &&
                original.Metadata.GetValueOrDefault("TaskPreviousFilesRequiredV1") != "true" &&
                CanvasImageBatchPolicy.IsRequest(ResolveBusinessAutomationInstruction(original)))
            {
                await PlanCanvasImageBatchAsync(p.RootId,
                    ResolveBusinessAutomationInstruction(original),
                    ResolveCanvasTaskReferenceNodeIds(original, Array.Empty<BusinessAutomationContextSource>()).ToArray(), ct);
                return true;
            }
            var steps = await GenerateBusinessAutomationGraphFromNodeAsync(p.RootId, ct);
            EnsureCanvasTaskRunCurrent(ct);
            if (steps.Count == 0)
                throw new InvalidOperationException(
                    "Planning did not create an executable workflow. The original Task is kept for another review.");
            await InitializeTaskCompletionAsync(p.RootId, steps,
                original.Metadata.GetValueOrDefault("TaskLocalRepairConsentV1") == "true", ct);
            SetCanvasTaskRootStatus(p.RootId, "running");
            var execution = await RunGeneratedBusinessAutomationGraphParallelAsync(p.RootId, steps, ct);
            EnsureCanvasTaskRunCurrent(ct);
            FinalizeCanvasTaskRootResult(p.RootId, ResolveCanvasTaskRootStatus(execution), steps);
            return true;
        }
    }
}
