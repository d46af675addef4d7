/*
 * Resumes a recorded text-validation correction for a Task, and reads image and video results from
 * ImageRouter responses. Recovery loads the correction state saved in the root Task's metadata and
 * checks it against the workspace checkpoint file, the current goal and draft hashes, the
 * referenced nodes and the flow edges. It then re-adds missing correction nodes, marks the state
 * applied, or releases a blocked output. Any failure other than cancellation flags the Task for
 * review and rethrows instead of retrying. The two workspace helpers check that the open project
 * folder matches the one the run expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Returns quietly when the root Task has no saved correction. Every later check throws, so
        /// a correction is only advanced when all recorded facts still hold.
        /// </summary>
        private async Task RecoverTaskValidationCorrectionAsync(Guid rootId, CancellationToken ct)
        {
            var json = GetNodeClone(rootId)?.Metadata.GetValueOrDefault(TaskValidationCorrectionKey);
            if (json == null)
                return;
            // This throw sits outside the try block, so a missing run owner does not mark the Task
            // for review.
            var run = _canvasTaskRunOwner.Value
                ?? throw new IOException("Task correction recovery needs its original run owner.");
            try
            {
                var state = ReadTaskValidationCorrection(json, rootId)
                    ?? throw new IOException("The saved Task correction is missing.");
                var root = GetNodeClone(rootId) ?? throw new IOException("The original Task disappeared.");
                // A goal edited after the correction was recorded no longer matches its stored
                // hash, so the correction is abandoned.
                if (CanvasImageBatchPolicy.Hash(ResolveBusinessAutomationInstruction(root)) != state.GoalHash)
                    throw new IOException("The original Task goal changed after correction was recorded.");
                var workspace = await RequireTaskFilesWorkspaceAsync(rootId, ct, run.ProductionWorkspace);
                var checkpoint = await ReadTaskCheckpointAsync(rootId, workspace, TaskValidationCorrectionFile, ct);
                // Builds the exact JSON that a completed save would hold. Comparing it with the
                // checkpoint detects a checkpoint file already advanced to "applied" while the
                // metadata still says "requested".
                var applied = state with { Status = "applied", Revision = 2 };
                var appliedJson = JsonSerializer.Serialize(applied, ProductionSpacePolicy.Json);
                // Example: the metadata holds status "requested" and the checkpoint equals
                // appliedJson, so alreadyApplied is true. Any other mismatch with the metadata
                // JSON throws below.
                var alreadyApplied = checkpoint != json && state.Status == "requested" && checkpoint == appliedJson;
                if (checkpoint != json && !alreadyApplied)
                    throw new IOException("The saved correction checkpoint differs from the Task. No request was repeated.");

                var source = GetNodeClone(state.SourceId)
                    ?? throw new IOException("The original draft is missing.");
                var failedCheck = GetNodeClone(state.FailedCheckId)
                    ?? throw new IOException("The failed validation is missing.");
                // Revise, recheck and output may be absent here. Output is required just below,
                // while revise and recheck may be rebuilt.
                var revise = GetNodeClone(state.ReviseId);
                var recheck = GetNodeClone(state.RecheckId);
                var output = GetNodeClone(state.OutputId);
                var draft = await ReadVerifiedCorrectionDraftAsync(rootId, source, ct);
                // The draft, the failed check and the output must be unchanged and under this
                // root. A missing AutomationLastOutput is hashed as the empty string.
                if (CanvasTaskOutcomePolicy.State(source) != MediaGenerationStatusCompleted ||
                    CanvasTaskOutcomePolicy.State(failedCheck) != "validation-failed" ||
                    CanvasImageBatchPolicy.Hash(draft) != state.SourceHash ||
                    CanvasImageBatchPolicy.Hash(failedCheck.Metadata.GetValueOrDefault("AutomationLastOutput") ?? "") != state.FeedbackHash ||
                    output == null ||
                    TaskRootFor(source) != rootId ||
                    TaskRootFor(failedCheck) != rootId ||
                    TaskRootFor(output) != rootId)
                {
                    throw new IOException("The recorded text correction's original results changed.");
                }

                // The graph is only rebuilt when the request is unconfirmed and neither correction
                // node exists. If just one exists, the step check below throws.
                if (state.Status == "requested" && !alreadyApplied && revise == null && recheck == null)
                {
                    await RestoreUnaddedTaskValidationCorrectionGraphAsync(state, source, failedCheck, output, run, ct);
                    // Re-read the nodes because the restore may have created them.
                    revise = GetNodeClone(state.ReviseId);
                    recheck = GetNodeClone(state.RecheckId);
                    output = GetNodeClone(state.OutputId);
                }

                // A null node yields a null step value, so missing nodes fail this check.
                if (revise?.Metadata.GetValueOrDefault(TaskValidationCorrectionStepKey) != "revise" ||
                    recheck?.Metadata.GetValueOrDefault(TaskValidationCorrectionStepKey) != "validate" ||
                    TaskRootFor(revise) != rootId ||
                    TaskRootFor(recheck) != rootId)
                {
                    throw new IOException("The recorded text correction is incomplete or its original results changed.");
                }

                List<BusinessAutomationEdge> edges;
                // Snapshot the flow edges under the lock so Connected reads a stable list.
                lock (_lock)
                    edges = GetBusinessAutomationEdgesLocked().Where(IsBusinessAutomationFlowEdge).ToList();

                // Edge endpoints are stored as strings, so ids are compared in "D" format.
                bool Connected(Guid from, Guid to) =>
                    edges.Any(edge => edge.SourceNodeId == from.ToString("D") && edge.TargetNodeId == to.ToString("D"));

                // Source and failed check must feed revise, revise must feed recheck, and recheck
                // must feed output. No direct edge from the superseded draft or the failed check
                // to the output may remain.
                if (!Connected(state.SourceId, state.ReviseId) ||
                    !Connected(state.FailedCheckId, state.ReviseId) ||
                    !Connected(state.ReviseId, state.RecheckId) ||
                    !Connected(state.RecheckId, state.OutputId) ||
                    Connected(state.FailedCheckId, state.OutputId) ||
                    Connected(state.SourceId, state.OutputId))
                {
                    throw new IOException("The saved text correction connections are incomplete or still include the superseded draft.");
                }

                if (state.Status == "requested")
                {
                    // An outcome of completed, failed or "partial" means the node already
                    // executed.
                    bool HasRun(string? outcome) =>
                        outcome == MediaGenerationStatusCompleted ||
                        outcome == MediaGenerationStatusFailed ||
                        outcome == "partial";

                    // While still "requested", a run outcome on either node means the request may
                    // have been sent, so recovery stops rather than repeat it.
                    if (HasRun(CanvasTaskOutcomePolicy.State(revise)) || HasRun(CanvasTaskOutcomePolicy.State(recheck)))
                        throw new IOException("An unconfirmed correction request may already have run. Review it before continuing.");

                    if (alreadyApplied)
                    {
                        // Only the metadata is behind the checkpoint here, so it is overwritten
                        // with the applied JSON. A false mutation result is treated as
                        // cancellation.
                        if (!TryExecuteBoardOwnerMutation(run.Board, () => WriteTaskValidationCorrectionLocked(rootId, appliedJson)))
                            throw new OperationCanceledException(ct);
                        await CheckpointIndependentExecutionAsync(ct);
                    }
                    else
                    {
                        // Normal path: persist the applied state, passing the previously read JSON
                        // alongside it.
                        await SaveTaskValidationCorrectionAsync(applied, json, run, ct);
                    }
                }

                // This also runs on later recoveries whose state is already "applied", so a
                // still-blocked output is released then too.
                if (CanvasTaskOutcomePolicy.State(output) == "blocked")
                {
                    if (!TryExecuteBoardOwnerMutation(run.Board, () => ReleaseTaskValidationCorrectionOutputLocked(rootId, state)))
                        throw new OperationCanceledException(ct);
                    await CheckpointProductionSpaceAsync(ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through without flagging the Task.
                throw;
            }
            catch (Exception ex)
            {
                // The reason is clipped to 250 characters before it is added to the review
                // message. The exception is still rethrown.
                MarkTaskValidationCorrectionReviewNeeded(
                    rootId,
                    run,
                    "The saved text correction is incomplete or changed. No request was repeated; review this Task: " +
                        ProductionSpacePolicy.Clip(ex.Message, 250));
                throw;
            }
        }

        /// <summary>
        /// Throws when there is no bridge service or the root path is blank. Trailing separators
        /// are trimmed on both sides, so "/work/app/" matches "/work/app". The comparison is
        /// otherwise an exact string match.
        /// </summary>
        private async Task<string> RequireScheduledTaskWorkspaceAsync(string? expected, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var workspace = _bridgeService == null ? null : await _bridgeService.GetWorkspaceAsync(ct);
            var rootPath = workspace?.RootPath.TrimEnd('/', '\\');
            if (string.IsNullOrWhiteSpace(rootPath) || expected != null && rootPath != expected.TrimEnd('/', '\\'))
                throw new IOException("Open the original project folder to read or start its scheduled Tasks. No work was moved.");
            return rootPath;
        }

        /// <summary>
        /// Run currency is checked before and after the await, because the run may change while the
        /// workspace is fetched.
        /// </summary>
        private async Task<string> RequireTaskFilesWorkspaceAsync(Guid rootId, CancellationToken ct, string? expected = null)
        {
            EnsureCanvasTaskRunCurrent(ct);
            if (_bridgeService == null || GetNodeClone(rootId) == null)
                throw new InvalidOperationException("The local Task project is unavailable.");
            var workspace = await _bridgeService.GetWorkspaceAsync(ct);
            EnsureCanvasTaskRunCurrent(ct);
            var rootPath = workspace?.RootPath.TrimEnd('/', '\\') ?? "";
            // The expected folder falls back to the run owner's workspace. If both are null, any
            // non-empty root path is accepted.
            var owned = expected ?? _canvasTaskRunOwner.Value?.ProductionWorkspace;
            if (rootPath.Length == 0 ||
                owned != null && ProjectLaunchPolicy.WorkspaceToken(rootPath) != ProjectLaunchPolicy.WorkspaceToken(owned))
            {
                throw new InvalidOperationException("The original Task project folder changed. No new work was started.");
            }
            return rootPath;
        }

        /// <summary>
        /// Inline base64 takes precedence over a URL. The base64 MIME type comes only from the
        /// output format, while a download also offers the response content type.
        /// </summary>
        private async Task<(byte[] Data, string MimeType)> ReadImageRouterImageAsync(
            ImageRouterImageData imageData,
            string outputFormat,
            CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(imageData.B64Json))
            {
                // Invalid base64 makes Convert.FromBase64String throw a FormatException.
                return (
                    Convert.FromBase64String(imageData.B64Json.Trim()),
                    NormalizeImageMimeType(null, outputFormat));
            }

            if (!string.IsNullOrWhiteSpace(imageData.Url))
            {
                using var downloadResponse = await _httpClient.SendAsync(
                    new HttpRequestMessage(HttpMethod.Get, imageData.Url),
                    cancellationToken);

                // A non-success status throws before the body is read.
                downloadResponse.EnsureSuccessStatusCode();

                return (
                    await downloadResponse.Content.ReadAsByteArrayAsync(),
                    NormalizeImageMimeType(downloadResponse.Content.Headers.ContentType?.MediaType, outputFormat));
            }

            throw new InvalidOperationException("ImageRouter response did not include image data.");
        }

        /// <summary>
        /// Returns the bytes, the MIME type and a displayable source. For base64 input that source
        /// is a data URL, and for URL input it is the trimmed URL itself.
        /// </summary>
        private async Task<(byte[] Data, string MimeType, string DataUrl)> ReadImageRouterVideoAsync(
            ImageRouterVideoData videoData,
            CancellationToken cancellationToken)
        {
            if (!string.IsNullOrWhiteSpace(videoData.B64Json))
            {
                var bytes = Convert.FromBase64String(videoData.B64Json.Trim());
                var mimeType = NormalizeVideoMimeType(null);
                // The data URL re-encodes the decoded bytes rather than reusing the trimmed input
                // string.
                var dataUrl = $"data:{mimeType};base64,{Convert.ToBase64String(bytes)}";

                return (bytes, mimeType, dataUrl);
            }

            if (!string.IsNullOrWhiteSpace(videoData.Url))
            {
                using var downloadResponse = await _httpClient.SendAsync(
                    new HttpRequestMessage(HttpMethod.Get, videoData.Url),
                    cancellationToken);

                downloadResponse.EnsureSuccessStatusCode();

                var data = await downloadResponse.Content.ReadAsByteArrayAsync();
                var mimeType = NormalizeVideoMimeType(downloadResponse.Content.Headers.ContentType?.MediaType);

                // The third value is the remote URL, not a data URL, so callers receive different
                // kinds of link depending on the response shape.
                return (
                    data,
                    mimeType,
                    videoData.Url.Trim());
            }

            // Reached when the response carries neither base64 data nor a URL.
            throw new InvalidOperationException("ImageRouter response did not include video data.");
        }
    }
}
