/*
 * Handles images for the mind map state. One method hands a recoverable image's stored bytes to a
 * browser download through a JS module; the other produces one item of a mixed image batch. That
 * item is generated either by the Codex runner or by the VelleLin executor, switching to Codex
 * when the executor asks for it. The result is size-checked, reshaped by a JS module to the exact
 * spec, hashed and written to the task's files. With an independent production set, the item only
 * gets a file record; otherwise the image is also persisted, added to the board as a node and
 * arranged beside the job node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;
using ZalvoTo.Core.Models;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// Downloads a recoverable image to the device from its in-memory bytes.
        public async Task DownloadRecoveredImageAsync(Guid id)
        {
            RecoverableImage? recovered;
            // Only the lookup runs under _lock; the found entry's bytes are used after the lock is
            // released.
            lock (_lock)
            {
                recovered = _recoverablePersonalImages.FirstOrDefault(item => item.Info.Id == id);
            }
            // An unknown id downloads nothing and raises no error.
            if (recovered is null) return;
            // The stream is read-only, and leaveOpen false lets disposing the reference also
            // dispose the stream.
            using var reference = new DotNetStreamReference(new MemoryStream(recovered.Bytes, writable: false), leaveOpen: false);
            await using var module = await _jsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/ZalvoTo.Shared/js/image-generation-settings.mjs");
            await module.InvokeVoidAsync("downloadRecoveredImage", recovered.Info.FileName, recovered.MimeType, reference);
        }

        /// Generates, validates and stores one item of a mixed image batch.
        private async Task GenerateMixedImageItemAsync(
            MixedImageJob state,
            MixedImageItem item,
            NodeModel job,
            IReadOnlyList<CodexImageReference> refs,
            CancellationToken ct)
        {
            // Runs first, before any prompt is built or request sent.
            RequireUsageProvider();
            CanvasImageBatchItem spec = item.Spec;
            string prompt = $"VELLELIN_MIXED_IMAGE_V1\nCreate ONE static image. Item: {spec.Key}. Purpose: {spec.Name}.\nArt direction: {state.Style}\nInstruction: {spec.Prompt}\nRevision: {item.Feedback}\nRequired size: {spec.Width} x {spec.Height}; pixelArt={spec.PixelArt}; transparent={spec.Transparent}. Do not draw checkerboards to imitate transparency.\nUse supplied image references only as visual input.";
            // Picks the request size from the aspect ratio. A 1600x900 spec gives "1152x864"
            // because 1600 > 1125, a 900x1600 spec gives "864x1152", and a 1000x900 spec, within
            // 1.25 either way, uses the default size.
            string size = spec.Width > spec.Height * 1.25 ? "1152x864" : spec.Height > spec.Width * 1.25 ? "864x1152" : DefaultGeneratedImageRequestSize;
            // Codex draws the item through the bridge; the job node carries the dispatched request.
            Task<CodexImageGenerationResult> GenerateOpenAiCodexImageResultAsync() =>
                CodexSdkImageRunner.RunAsync(prompt, _bridgeService, _canvasTaskRunOwner.Value?.ProductionWorkspace,
                    ResolveCodexImageGenerationModel(), size, ResolveCodexImageQuality(), ct, refs,
                    refs.Count > 0 ? "edit" : "generate", (q, t) => DispatchTaskCodexImageAsync(job, q, t));
            CodexImageGenerationResult result;
            // Codex goes straight to the bridge runner; any other provider goes through the
            // VelleLin executor below.
            if (CurrentTaskAiProvider == AiProvider.OpenAiCodex)
                result = await GenerateOpenAiCodexImageResultAsync();
            else
            {
                // Without an executor the item fails at once and no request is made.
                if (_calsaVex is null) { item.Status = MediaGenerationStatusFailed; item.Error = "VelleLin AI is not available. Nothing was sent."; return; }
                try
                {
                    // References go as data URLs with size "auto". The attempt id is passed along,
                    // and the created request id is recorded against the job node.
                    JsonElement response = await _calsaVex.ExecuteAsync(
                        new
                        {
                            kind = "image",
                            model = "vellelin/image",
                            prompt,
                            size = "auto",
                            images = refs.Select(r => BuildImageDataUrl(r.ImageBytes, r.MimeType)).ToArray()
                        },
                        ManagedScope(job.Id), "image", ct, attemptId: item.AttemptId, onRequestCreated: id => RecordManagedRequest(_canvasTaskRunOwner.Value?.Board, job.Id, id));
                    var imageResponse = JsonSerializer.Deserialize<ImageRouterImageGenerationResponse>(response);
                    // An empty data list throws here, and that exception is not caught in this
                    // method.
                    var imageData = imageResponse?.Data?.FirstOrDefault() ?? throw new CalsaVexException("empty_result");
                    var (imageBytes, mimeType) = await ReadImageRouterImageAsync(imageData, "png", ct);
                    result = new(true, imageBytes, "", mimeType);
                }
                catch (UseCodexRequestedException)
                {
                    // Before retrying with Codex, the run must still be current, and its provider
                    // is switched to Codex.
                    EnsureCanvasTaskRunCurrent(ct);
                    if (_canvasTaskRunOwner.Value is { } codexRun) codexRun.Provider = AiProvider.OpenAiCodex;
                    result = await GenerateOpenAiCodexImageResultAsync();
                }
            }
            await RequireTaskFilesWorkspaceAsync(state.RootId, ct, state.Workspace);
            // Only results of 1 to 20,000,000 bytes go on; an empty image or a 25 MB image fails
            // here.
            if (!result.Success || result.ImageBytes.Length is < 1 or > 20_000_000)
            {
                string resultError = result.Error ?? "";
                // An error mentioning e.g. "timed out" or "network" marks the item uncertain
                // rather than failed, since the request may still have completed.
                bool uncertain = Regex.IsMatch(resultError, "timeout|timed.out|cancel|network|connection|uncertain", RegexOptions.IgnoreCase);
                item.Status = uncertain ? "uncertain" : MediaGenerationStatusFailed;
                item.Error = uncertain ? "The request may have finished. Check it before approving another request." : "The provider returned no usable image. Retry is not automatic.";
                await LogToConsole("[MixedImages] " + resultError);
                return;
            }
            await using IJSObjectReference processor = await _jsRuntime.InvokeAsync<IJSObjectReference>(
                "import", ct, "./_content/ZalvoTo.Shared/js/canvas-image-batch-media.js?v=20260918-task-production-v1");
            // The module gets the image as base64 plus the spec, and returns the processed image
            // with its measured size and transparency flag.
            BatchPreparedImage prepared = await processor.InvokeAsync<BatchPreparedImage>("prepare",
                ct, Convert.ToBase64String(result.ImageBytes), result.MimeType ?? "image/png", spec.Width, spec.Height, spec.PixelArt, spec.Transparent);
            // The prepared image must match the spec exactly. For example, a 64x64 transparent
            // spec fails if the result is 64x64 but has no transparency.
            if (!prepared.HasContent || prepared.Width != spec.Width || prepared.Height != spec.Height
                || (spec.Transparent && !prepared.HasTransparency))
            {
                item.Status = MediaGenerationStatusFailed; item.Error = "The returned image did not pass size/content/transparency checks."; return;
            }
            byte[] finalBytes = Convert.FromBase64String(prepared.Base64);
            string finalSha = CanvasImageBatchPolicy.Hash(finalBytes);
            string key = TaskProducedFiles.RootFolder(state.RootId);
            // The attempt id in the file name keeps each attempt's file separate under the job's
            // media folder.
            string relative = key + $"/media-{job.Id:N}/{spec.Key}-{item.AttemptId:N}.png";
            await WriteNewTaskBytesAsync(state.RootId, state.Workspace, relative, finalBytes, ct);
            await RequireTaskFilesWorkspaceAsync(state.RootId, ct, state.Workspace);
            // In independent production the item ends with a file record whose node id is the
            // attempt id, and no board node is created.
            if (_independentProduction is not null)
            {
                item.File = new TaskProducedFile(item.AttemptId.ToString("N"), state.RootId, job.Id, item.AttemptId, "image",
                    spec.Name, relative, finalSha, finalBytes.LongLength, spec.Width, spec.Height);
                item.Status = "ready"; item.Error = "";
                return;
            }
            string url = BuildImageDataUrl(finalBytes, "image/png");
            var (persistedPath, persistedUrl, persistedMimeType) = await PersistGeneratedImageAsync(
                $"mixed-{item.AttemptId:N}.png", finalBytes, "image/png", url, ct);
            await RequireTaskFilesWorkspaceAsync(state.RootId, ct, state.Workspace);

            var image = CreateGeneratedImagePlaceholderNode(spec.Name, size);
            // The node takes the attempt id, so the file record below refers to the same id in
            // both branches.
            image.Id = item.AttemptId;
            image.Metadata["TaskImageRoot"] = state.RootId.ToString("D"); image.Metadata["TaskImageStep"] = job.Id.ToString("D");
            image.Metadata["TaskImageItem"] = spec.Key;
            image.Metadata["TaskImageSha256"] = finalSha;
            var owner = CaptureBoardMutationOwner();
            // If the board owner captured here can no longer be mutated, the item is abandoned as
            // a cancellation.
            if (!TryExecuteBoardOwnerMutation(owner, () => _allNodes.Add(image))) throw new OperationCanceledException(ct);
            (var normalizedWidth, var normalizedHeight) = NormalizeGeneratedImageDimensions(spec.Width, spec.Height, size);
            await ApplyGeneratedImageResultAsync(image.Id, persistedPath, persistedUrl, persistedMimeType,
                spec.Prompt, null, normalizedWidth, normalizedHeight, spec.Width, spec.Height);
            EnsureCanvasTaskRunCurrent(ct);
            // The item's index in the batch sets its position relative to the job node.
            ArrangeCanvasTaskGeneratedImage(job, image, state.Items.IndexOf(item));
            item.File = new TaskProducedFile(item.AttemptId.ToString("N"), state.RootId, job.Id, image.Id, "image",
                spec.Name, relative, finalSha, finalBytes.LongLength, spec.Width, spec.Height);
            // The item is marked ready only after its node is added, filled and arranged.
            item.Status = "ready"; item.Error = "";
        }
    }
}
