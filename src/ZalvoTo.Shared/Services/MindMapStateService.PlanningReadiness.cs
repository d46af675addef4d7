/*
 * Retries a recovered Task after the user consents, builds a planning readiness snapshot, and
 * checks that the live workspace is still the expected folder. RetryTaskRecoveryAsync claims a
 * one-time consent by token and passes planning consents on. Otherwise it re-checks the board
 * owner, the recovery stamp and the provider around a chain of awaited verifications, then runs
 * the Task as an owned run. GetTaskPlanningReadinessAsync reads the current run owner, caches the
 * model catalog on it, and probes the code worker, the work folder and the web capture status.
 * After each await it calls EnsureCanvasTaskRunCurrent so a superseded run stops. Catalog, folder
 * and web capture probe failures other than requested cancellation are caught and reported as
 * unverified text rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// A token can be used only once because the consent is removed when it is claimed; an
        /// unknown or already used token returns false without any checks.
        /// </summary>
        public async Task<bool> RetryTaskRecoveryAsync(string token, CancellationToken ct = default)
        {
            RecoveryConsent consent;
            // The lock keeps two concurrent retries with the same token from both claiming the
            // consent.
            lock (_taskRecoveryConsents)
            {
                if (!_taskRecoveryConsents.Remove(token, out consent))
                    return false;
            }
            // Planning consents go to ApplyPlanningRetryAsync and skip every check below.
            if (consent.View.Planning)
                return await ApplyPlanningRetryAsync(consent, ct);
            var p = consent.View;
            EnsureRecoveryViewCurrent();
            // A Task that is already running makes the retry return false rather than throw.
            if (IsCanvasTaskBusy(p.RootId))
                return false;
            NodeModel? ledger = GetNodeClone(p.RootId);
            // Isolation counts only when the metadata value is exactly "true"; a missing node or
            // key gives false.
            bool isolated = ledger?.Metadata.GetValueOrDefault("TaskIsolatedLaunchV1") == "true";
            await RequireLaunchWorkspaceAsync(p.RootId, consent.Board,
                ProjectLaunchPolicy.WorkspaceToken(p.Project), ct);
            // The folder check applies only to file-changing recoveries that were not launched
            // isolated.
            if (p.ChangesFiles && !isolated)
                await CheckTaskRecoveryDirectoryAsync(p.RootId, consent.Board, p.Project, p.Directory, ct);
            await VerifyCarriedInputsAsync(p.RootId, ct);
            await VerifyRetryAllowanceAsync(p.RootId, consent.Board, ct);
            await VerifyTaskRecoveryFilesAsync(p.RootId, p.Project, ct);
            // This is checked again because each verification above awaits, and the owner, stamp
            // or provider may have changed meanwhile.
            EnsureRecoveryViewCurrent();
            // The reviewed retry runs as one owned run: it checks the consent again, records the
            // reviewed folder, queues the steps the user agreed to retry and runs the Task's graph;
            // a duplicate run reports false.
            return await RunOwnedCanvasTaskAsync(p.RootId, ct, runCt =>
                RunCanvasTaskAsync(p, consent, isolated, () => EnsureRecoveryConsentCurrent(p, consent, ct), runCt), false, true);

            // Throws InvalidOperationException; it reads the captured consent and view, so it
            // always compares against what the user saw.
            void EnsureRecoveryViewCurrent()
            {
                // Compares the board owner, the Task's recovery stamp and the AI connection with
                // the ones captured when consent was shown, so any change to the root's task state
                // since then aborts the retry rather than acting on stale choices.
                if (!IsBoardMutationOwnerCurrent(consent.Board) || TaskRecoveryStamp(p.RootId) != consent.Stamp ||
                    CurrentAiSettings.Provider != consent.Provider)
                    throw new InvalidOperationException("The recovery view is no longer current.");
            }
        }

        /// <summary>
        /// The objective is used only to resolve a working directory when no approval for this root
        /// is stored.
        /// </summary>
        internal async Task<TaskPlanningReadiness> GetTaskPlanningReadinessAsync(string objective,
            CancellationToken ct = default)
        {
            var owner = _canvasTaskRunOwner.Value;
            // Without an owner the snapshot is fixed text. Both worker flags are true and the
            // folder flag is false; the media flags still come from release policy.
            if (owner == null)
                return new TaskPlanningReadiness(
                    "No live Task owner.", "No live Task owner.",
                    "No reviewed local workspace.", "",
                    "No Task-owned search route was checked.",
                    "Media readiness was not checked.",
                    "No account-linked action is authorized by planning text.",
                    true, true, false,
                    VelleLinReleasePolicy.ImageGenerationEnabled,
                    VelleLinReleasePolicy.VideoGenerationEnabled);
            EnsureCanvasTaskRunCurrent(ct);
            // The catalog is cached on the owner, so later calls in the same run skip the fetch; a
            // failed fetch leaves it null and the next call tries again.
            TaskAiModelCatalog? catalog = owner.ModelCatalog;
            if (catalog == null)
            {
                // The catalog is stored only after the run is confirmed current, so a superseded
                // run does not cache it.
                try { catalog = await GetTaskModelCatalogAsync(ct); EnsureCanvasTaskRunCurrent(ct); owner.ModelCatalog = catalog; }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { /* shown as unverified below */ }
            }
            EnsureCanvasTaskRunCurrent(ct);
            string textStatus;
            if (owner.Provider == AiProvider.OpenAiCodex)
            {
                // A catalog counts as usable only when it is verified and non-empty; anything else
                // is reported as unverified.
                if (catalog?.Verified == true && catalog.Models is { Count: > 0 })
                {
                    // Only InvalidOperationException is read as a missing frozen model; other
                    // exceptions propagate.
                    try { TaskAiRouting.ValidateCatalog(owner.TextModels, catalog); textStatus = "Codex Task models are listed by the connected runtime."; }
                    catch (InvalidOperationException) { textStatus = "Codex is selected, but one or more frozen Task models are not currently listed. Planning/execution must stop for settings review rather than substitute a model."; }
                }
                else textStatus = "Codex is selected; the model catalog is currently unverified. No substitute model is authorized.";
            }
            else if (owner.Provider == AiProvider.ManagedCloud)
                textStatus = "VelleLin AI text reasoning is selected. Availability is confirmed only when its normal request is reserved; this snapshot made no request.";
            else textStatus = "The selected text provider is not a supported execution route for this release.";
            bool workerNeedsModelChoice = false;
            string workerStatus;
            if (owner.CodeExecutor.IsClaude)
            {
                TaskCodeWorkerStatus claude = await GetTaskCodeWorkerStatusAsync(ct);
                EnsureCanvasTaskRunCurrent(ct);
                // An unready Claude worker sets the flag, because it cannot be planned as
                // executable.
                workerNeedsModelChoice = !claude.Ready;
                workerStatus = claude.Ready
                    ? "Claude Agent local code worker reports ready; each actual command/request still uses its existing approval and cost limits."
                    : "Claude Agent local code worker is not ready. Do not plan it as already executable; no Codex/provider substitution is authorized.";
            }
            else
            {
                var worker = TaskAiRouting.Resolve(owner.TextModels, "worker");
                // The match is case-insensitive, and a null catalog gives false.
                bool has = catalog?.Models.Any(m => string.Equals(m.Id, worker.Model, StringComparison.OrdinalIgnoreCase)) == true;
                // This flag is set only for a verified, non-empty catalog that lacks the model.
                // For example, a verified catalog listing A and B with worker model C gives true,
                // but an unverified catalog gives false even though has is false.
                workerNeedsModelChoice = catalog?.Verified == true && catalog.Models is { Count: > 0 } && !has;
                workerStatus = catalog?.Verified == true && catalog.Models is { Count: > 0 }
                    ? has ? $"Codex local workspace worker uses the frozen Task Worker model {worker.Model} ({worker.Effort}), listed by the connected runtime."
                        : $"Codex local workspace worker model {worker.Model} is not currently listed. File-changing work must stop for settings/runtime review."
                    : $"Codex local workspace worker is frozen to the Task Worker model {worker.Model} ({worker.Effort}); runtime catalog health is unverified and no fallback worker is implied.";
            }
            NodeModel? root = GetNodeClone(owner.RootId);
            TaskWorkspaceApproval? approval = TaskRecovery.ReadApproval(root?.Metadata.GetValueOrDefault("TaskApprovedWorkspaceV1"));
            // A stored approval is used only when its RootId matches the owner's root. Otherwise
            // the directory is resolved from the root node with no context sources; a missing root
            // gives an empty path.
            string selectedDirectory = approval?.RootId == owner.RootId ? approval.Directory
                : root is null ? ""
                    : ResolveCanvasTaskWorkingDirectory(root,
                        Array.Empty<BusinessAutomationContextSource>(), objective);
            // This guards against a null result and trims the path, so a whitespace-only path
            // takes the no-folder branch.
            selectedDirectory = (selectedDirectory ?? "").Trim();
            bool folderNeededForFiles = false;
            string folderStatus;
            if (selectedDirectory.Length == 0)
                folderStatus = "No local code folder is resolved before planning. A file-changing execute/revise step can only pause for the existing folder-review flow; no files or commands are authorized yet.";
            else
            {
                bool folderExists = false;
                // A missing bridge service counts as not existing, and non-cancellation errors
                // leave the result false.
                try { folderExists = _bridgeService is not null && await _bridgeService.DirectoryExistsAsync(selectedDirectory, ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { /* treated as not confirmed below */ }
                EnsureCanvasTaskRunCurrent(ct);
                // The files flag is true only when the folder is confirmed to exist.
                folderNeededForFiles = folderExists;
                // The wording depends first on whether an approval record was read, then on
                // whether the folder exists.
                folderStatus = approval is not null ? folderExists ? "Previously reviewed local work folder exists and will still be revalidated before writes." : "Previously reviewed local work folder is no longer confirmed to exist. Stop for folder review before writes."
                    : folderExists ? "A local folder is explicitly named or supplied by a selected reference and currently exists; runtime checks still apply before writes."
                    : "A local folder is named/supplied but is not currently confirmed to exist. Do not claim file work can run.";
            }
            // The search status is fixed text per provider; nothing is probed.
            string searchStatus = owner.Provider == AiProvider.OpenAiCodex
                ? "A Codex web-search child may request live search under its existing network/search policy. No query was run by this readiness check."
                : "The existing bridge/direct search route may be used by a web-search child; provider health is checked only when that search runs. No query was run here.";
            bool imageAvailable = VelleLinReleasePolicy.ImageGenerationEnabled;
            bool videoAvailable = VelleLinReleasePolicy.VideoGenerationEnabled;
            // The four combinations of the two release flags each get their own wording.
            string mediaStatus = imageAvailable && videoAvailable
                ? "Image and video routes are enabled but remain separately review/cost gated; a plan or prompt is not a generated asset."
                : imageAvailable
                    ? "Image generation is enabled with its existing review/cost gates; video generation is unavailable."
                    : videoAvailable
                        ? "Video generation is enabled with its existing review/cost gates; image generation is unavailable."
                        : "Image and video generation are unavailable in this release.";
            TaskPublicWebObservationStatus? publicWebStatus = null;
            try
            {
                // Asks the page's web capture script for its status; any failure other than
                // requested cancellation leaves this null, which reads as not ready.
                publicWebStatus = await _jsRuntime.InvokeAsync<TaskPublicWebObservationStatus>(
                    "ZalvoToWebCapture.status", ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { /* treated as not ready below */ }
            EnsureCanvasTaskRunCurrent(ct);
            bool publicWebAvailable = publicWebStatus?.Ready == true;
            string trustStatus = "No email, account signup/change, external publish/deploy, customer message, payment, advertising or spend permission is granted by this readiness snapshot. "
                + (publicWebAvailable
                    ? "Read-only public HTTPS observation is ready through the existing signed-in Web Capture route; it grants no action permission."
                    : "Public HTTPS observation is not currently ready; do not treat a planned check as verified evidence.");
            // workerNeedsModelChoice is passed for two consecutive positional parameters, and
            // public observation is passed by name.
            return new TaskPlanningReadiness(
                textStatus, workerStatus, folderStatus, selectedDirectory, searchStatus,
                mediaStatus, trustStatus, workerNeedsModelChoice,
                workerNeedsModelChoice, folderNeededForFiles,
                VelleLinReleasePolicy.ImageGenerationEnabled,
                VelleLinReleasePolicy.VideoGenerationEnabled,
                PublicObservationAvailable: publicWebAvailable);
        }

        private async Task EnsureLiveTaskWorkspaceAsync(string folder, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            BridgeWorkspaceInfo? workspace = _bridgeService is null
                ? null
                : await _bridgeService.GetWorkspaceAsync(ct);
            // Trailing slashes and backslashes are trimmed on both sides, so "C:\proj\" matches
            // "C:\proj". The comparison is otherwise exact and case-sensitive, and a missing
            // bridge or workspace also throws.
            if (workspace?.RootPath.TrimEnd('/', '\\') != folder.TrimEnd('/', '\\'))
                throw new IOException("The project folder changed. Open its memory again; no other folder was used.");
        }
    }
}
