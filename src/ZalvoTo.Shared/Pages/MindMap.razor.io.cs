/*
 * Bridges the MindMap page and its JavaScript canvas: it starts or retries the canvas graphics,
 * runs the newsletter example action, exposes desktop-update hooks to JavaScript, recovers missing
 * media references on board nodes, checks whether a board load is still current, and shows or
 * hides the canvas when visibility changes. RetryCanvasGraphicsAsync sets _graphicsRetryRequested,
 * and the next InitializeCanvasGraphicsAsync call reads and clears it. Asset recovery chains from
 * RecoverBoardAssetReferencesAsync through TryGetRecoverableNodeAssetReferenceAsync to
 * TryResolveRecoverableAssetPathAsync, which fills a stem-to-path cache under a semaphore. Board
 * staleness checks compare the requested board and version with _boardLoadRenderVersion, which is
 * read with Interlocked.
 */
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using ZalvoTo.Shared.Services.CompanyCore;

namespace ZalvoTo.Shared.Pages
{
    public partial class MindMap : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Localized text shown when the canvas fails to start; null means no error, and
        /// RetryCanvasGraphicsAsync does nothing while it is null or empty.
        /// </summary>
        private string _graphicsStartupError;
        /// <summary>
        /// Set by RetryCanvasGraphicsAsync; the next InitializeCanvasGraphicsAsync call reads it to
        /// choose the retry entry point, then resets it.
        /// </summary>
        private bool _graphicsRetryRequested;
        /// <summary>
        /// The newsletter result text is tagged with _newsletterMessageOwner, and
        /// CurrentNewsletterMessage hides it once the state service reports a different view owner.
        /// </summary>
        private string? _newsletterMessage;
        private bool _newsletterMessageIsError;
        private MindMapStateService.NewsletterViewOwner _newsletterMessageOwner;
        /// <summary>
        /// Blocks OpenNewsletterExample from starting again while a previous run is still awaiting.
        /// </summary>
        private bool _newsletterBusy;

        /// <summary>
        /// JavaScript-callable; the answer comes straight from the state service.
        /// </summary>
        [JSInvokable]
        public ZalvoTo.Shared.Services.DesktopUpdateReadiness GetDesktopUpdateReadiness()
            => StateService.GetDesktopUpdateReadiness();

        /// <summary>
        /// JavaScript-callable; returns the state service's result for flushing boards before a
        /// desktop update.
        /// </summary>
        [JSInvokable]
        public Task<bool> FlushForDesktopUpdate()
            => StateService.FlushBoardsForTransitionAsync();

        /// <summary>
        /// A hold is identified by the client id and sequence pair, and the matching release passes
        /// the same pair.
        /// </summary>
        [JSInvokable]
        public bool BeginScheduledUpdateHold(string clientId, long sequence)
            => StateService.BeginScheduledUpdateHold(clientId, sequence);

        [JSInvokable]
        public void ReleaseScheduledUpdateHold(string clientId, long sequence)
            => StateService.ReleaseScheduledUpdateHold(clientId, sequence);

        [Inject] private AppLanguageService GraphicsLanguage { get; set; } = default!;

        /// <summary>
        /// Any language code starting with "ko" in any case, such as "ko-KR" or "KO", gets the
        /// Korean text; every other code gets English.
        /// </summary>
        private string GraphicsText(string en, string ko)
            => GraphicsLanguage.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

        /// <summary>
        /// Returns true only when JavaScript accepts the queued start and then reports ready. Every
        /// other outcome returns false, and a disconnected circuit returns false without setting an
        /// error or re-rendering.
        /// </summary>
        private async Task<bool> InitializeCanvasGraphicsAsync()
        {
            // The flag is cleared before the first await, so a retry requested while this call is
            // waiting stays set for the following call.
            bool retry = _graphicsRetryRequested;
            _graphicsRetryRequested = false;
            try
            {
                // Passes the viewport element id, this component's .NET reference and a newly
                // created reference to the state service, so JavaScript can call back into both.
                bool queued = await JS.InvokeAsync<bool>(
                    retry ? "mindMap.retryInitialization" : "mindMap.queueInit",
                    "mind-map-viewport", dotNetHelper, DotNetObjectReference.Create(StateService));
                // If disposal began during the interop call, the method stops without touching the
                // error text or rendering.
                if (_isDisposing) return false;

                if (queued)
                    queued = await JS.InvokeAsync<bool>("mindMap.isReady");

                if (queued)
                {
                    _graphicsStartupError = null;
                    // After a successful retry the set of rendered node ids is emptied, so node
                    // tracking starts over for the reinitialized canvas.
                    if (retry) renderedNodeIds.Clear();
                    return true;
                }

                // Reached when either JavaScript call returned false; this text says records are
                // kept, whereas the exception path below uses different wording.
                _graphicsStartupError = GraphicsText(
                    "Graphics could not be initialized. Your records are still preserved. Retry the Canvas display without restarting any work.",
                    "그래픽을 시작하지 못했습니다. 기록은 보존되어 있습니다. 업무를 다시 실행하지 않고 화면만 다시 준비할 수 있습니다.");
                Console.WriteLine("[MindMap] Graphics unavailable; initialization NOT marked ready.");
            }
            catch (JSDisconnectedException) { return false; }
            catch (Exception ex)
            {
                Console.WriteLine("[MindMap] Graphics initialization failed: " + ex.Message);
                _graphicsStartupError = GraphicsText(
                    "The Canvas display could not start. Saved records and running work were not reset.",
                    "캔버스 화면을 시작하지 못했습니다. 저장 기록과 실행 중인 업무를 초기화하지 않았습니다.");
            }

            // Only the failure paths reach this line, and it re-renders so the error text becomes
            // visible.
            if (!_isDisposing) await InvokeAsync(StateHasChanged);
            return false;
        }

        private Task RetryCanvasGraphicsAsync()
        {
            // A retry is ignored while disposing, while JavaScript runtime setup is still running,
            // or when no startup error is on screen.
            if (_isDisposing || _jsRuntimeInitializationInProgress ||
                string.IsNullOrEmpty(_graphicsStartupError))
            {
                return Task.CompletedTask;
            }

            // Clearing the error hides the message right away, and the flag makes the next
            // initialization use the retry entry point.
            _graphicsStartupError = null;
            _graphicsRetryRequested = true;
            return InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// A message belongs to the view owner that was active when OpenNewsletterExample began;
        /// once the owner changes, the message reads as null.
        /// </summary>
        private string CurrentNewsletterMessage =>
            _newsletterMessageOwner == StateService.CurrentNewsletterViewOwner
                ? _newsletterMessage
                : null;

        /// <summary>
        /// Maps to "ready" when no message is visible, otherwise to "error" or "complete" depending
        /// on how the last run ended.
        /// </summary>
        private string NewsletterMessageState =>
            CurrentNewsletterMessage is null ? "ready" :
            _newsletterMessageIsError ? "error" : "complete";

        private async Task RefreshNewsletterAvailabilityAsync()
        {
            // The owner is captured before switching to the renderer's context; the render is
            // skipped if the owner changed in between, or if the canvas is hidden, not initialized
            // or loading a board.
            var owner = StateService.CurrentNewsletterViewOwner;
            await InvokeAsync(() =>
            {
                if (IsVisible && _jsRuntimeInitialized && !_isBoardLoading &&
                    owner == StateService.CurrentNewsletterViewOwner)
                    StateHasChanged();
            });
        }

        private async Task OpenNewsletterExample()
        {
            // Does nothing while a run is in progress, a board is loading, or the JavaScript
            // runtime is not initialized.
            if (_newsletterBusy || _isBoardLoading || !_jsRuntimeInitialized) return;
            _newsletterBusy = true;
            // The owner is recorded before the await, so a result that arrives after the view
            // owner has changed is dropped instead of being shown on the wrong view.
            var owner = StateService.CurrentNewsletterViewOwner;
            _newsletterMessageOwner = owner;
            _newsletterMessage = null;
            _newsletterMessageIsError = false;
            try
            {
                // The callback marks each node the example adds as rendered and refreshes the
                // _cachedNodes snapshot from the service's full node list.
                var result = await StateService.OpenNewsletterExampleAsync(nodes =>
                {
                    foreach (var node in nodes)
                        renderedNodeIds.Add(node.Id);
                    _cachedNodes = StateService.AllNodes.ToList();
                });
                if (StateService.CurrentNewsletterViewOwner == owner)
                    _newsletterMessage = result;
            }
            catch
            {
                // The error text is stored only if the view owner is unchanged; any exception
                // leads to the same fixed message.
                if (StateService.CurrentNewsletterViewOwner == owner)
                {
                    _newsletterMessageIsError = true;
                    _newsletterMessage =
                        "Example could not finish displaying. Existing memos and save status are preserved; do not add it again.";
                }
            }
            finally
            {
                // Runs on success and on failure, so a thrown exception cannot leave the action
                // blocked.
                _newsletterBusy = false;
            }
        }

#pragma warning disable CS8618

        [Inject] public IJSRuntime JS { get; set; } = default!;
        [Inject] public MindMapStateService StateService { get; set; } = default!;
        [Inject] public PluginManager PluginManager { get; set; } = default!;
        [Inject] public IPluginEventHandler PluginEventHandler { get; set; } = default!;
        [Inject] public LocalRagService RagService { get; set; } = default!;
        [Inject] public IWorkspaceService WorkspaceService { get; set; } = default!;
        [Inject] public IAppEnvironment AppEnv { get; set; } = default!;
        [Inject] public IAuthService AuthService { get; set; } = default!;
        [Inject] public TextChunkService TextChunkService { get; set; } = default!;
        [Inject] public IBridgeService BridgeService { get; set; } = default!;
        /// <summary>
        /// Used for optional lookups that return null when a service is not registered.
        /// </summary>
        [Inject] public IServiceProvider Services { get; set; } = default!;
        [Inject] public CompanyNodeBindingService CompanyNodeBinding { get; set; } = default!;
        [Inject] public CanvasTemplateCardService CanvasTemplateCardService { get; set; } = default!;
        [Inject] public RemoteFleetCanvasService RemoteFleetCanvasService { get; set; } = default!;

#pragma warning restore CS8618
        /// <summary>
        /// Resolved once in OnInitialized with an "as" cast, so it stays null when no
        /// IStorageService is registered.
        /// </summary>
        private IStorageService? StorageService { get; set; }

        /// <summary>
        /// Looked up again on every access, and null when the registry service is not registered.
        /// </summary>
        private IRemoteFleetRegistryService? RemoteFleetRegistryService => Services.GetService<IRemoteFleetRegistryService>();

        private bool _isPdfDialogVisible = false;
        private bool _isDirectorySettingsVisible = false;
        private NodeModel? _selectedDirectoryNode = null;
        /// <summary>
        /// Every path returned by asset recovery starts with this prefix, whichever folder the file
        /// was found in.
        /// </summary>
        private const string AssetsPrefix = "assets/";
        /// <summary>
        /// Volatile, so threads other than the render thread see the latest loading state.
        /// </summary>
        private volatile bool _isBoardLoading = false;
        /// <summary>
        /// Board-load generation counter; it is read with Interlocked.Read, and a load whose
        /// captured version differs from it is treated as stale.
        /// </summary>
        private long _boardLoadRenderVersion = 0;
        private bool _renderHiddenTemplates = false;
        private bool _suppressNextRender = false;
        private bool _jsRuntimeInitializationInProgress = false;
        /// <summary>
        /// The cancellation source of the pending debounced save; ScheduleMissingAssetBoardSave
        /// swaps it under _missingAssetSaveSync.
        /// </summary>
        private CancellationTokenSource? _missingAssetSaveCts;
        private DotNetObjectReference<MindMap>? dotNetHelper;
        /// <summary>
        /// Volatile, because the disposing flag is checked after awaits and from background work.
        /// </summary>
        private volatile bool _isDisposing = false;
        private bool _isInitialized = false;
        private bool _jsRuntimeInitialized = false;
        private bool _startupCanvasReadyLogged = false;
        /// <summary>
        /// Camera position saved when the canvas is hidden and restored when it is shown again.
        /// </summary>
        private ZalvoTo.Shared.Pages.MindMap.MindMapCameraState? _lastVisibleCameraState;
        private const int NodeStateSyncDebounceMilliseconds = 120;
        private bool _nodeStateSyncScheduled = false;
        private bool _nodeStateSyncDisposed = false;

        /// <summary>
        /// Case-insensitive match on "image", "pdf" or "video"; null or any other type returns
        /// false.
        /// </summary>
        private static bool IsAssetBackedNodeType(string? contentType)
        {
            return string.Equals(contentType, "image", StringComparison.OrdinalIgnoreCase)
                || string.Equals(contentType, "pdf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(contentType, "video", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The extension is lowercased before matching, so "Clip.MOV" maps to video/quicktime.
        /// ".m4v" maps to video/mp4, and any unknown or missing extension maps to
        /// application/octet-stream.
        /// </summary>
        private static string ResolveAssetMimeType(string fileName)
        {
            return Path.GetExtension(fileName).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                ".bmp" => "image/bmp",
                ".svg" => "image/svg+xml",
                ".png" => "image/png",
                ".mp4" => "video/mp4",
                ".webm" => "video/webm",
                ".mov" => "video/quicktime",
                ".ogv" => "video/ogg",
                ".m4v" => "video/mp4",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// Every type other than "video", including null and "pdf", gets the image label.
        /// </summary>
        private static string ResolveMediaLoadFailureLabel(string? contentType)
        {
            return string.Equals(contentType, "video", StringComparison.OrdinalIgnoreCase)
                ? "Video Load Failed"
                : "Image Load Failed";
        }

        /// <summary>
        /// A null value becomes empty and returns false; the folder match ignores case.
        /// </summary>
        private static bool IsThumbnailAssetReference(string? value)
        {
            var normalized = value?.Trim() ?? string.Empty;
            return normalized.Contains("/assets/thumbs/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The extension is trimmed and lowercased, so " .PNG" is accepted; null returns false.
        /// </summary>
        private static bool IsRecoverableAssetExtension(string? extension)
        {
            return extension?.Trim().ToLowerInvariant() is
                ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp" or ".svg"
                or ".mp4" or ".webm" or ".mov" or ".ogv" or ".pdf";
        }

        private static string ExtractAssetStem(string? value)
        {
            var raw = value?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var normalized = raw.Split('?', '#')[0];
            var lower = normalized.ToLowerInvariant();
            string fileName;

            // Both folder branches take the last non-empty segment after the final occurrence of
            // their folder marker, so nested subfolders are skipped.
            if (lower.Contains("/assets/thumbs/", StringComparison.Ordinal))
            {
                var start = lower.LastIndexOf("/assets/thumbs/", StringComparison.Ordinal) + "/assets/thumbs/".Length;
                fileName = normalized[start..].Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
            }
            else if (lower.Contains("/assets/", StringComparison.Ordinal))
            {
                var start = lower.LastIndexOf("/assets/", StringComparison.Ordinal) + "/assets/".Length;
                fileName = normalized[start..].Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? string.Empty;
            }
            else
            {
                // A reference without an assets folder, such as "C:\\pics\\a.png" or "a.png",
                // falls back to the plain file name.
                fileName = Path.GetFileName(normalized);
            }

            // Requiring dotIndex > 0 keeps a name that begins with its only dot, such as ".png",
            // whole instead of turning it into an empty stem.
            var dotIndex = fileName.LastIndexOf('.');
            return (dotIndex > 0 ? fileName[..dotIndex] : fileName).Trim();
        }

        /// <summary>
        /// Never returns null: a missing dictionary, a missing key or a null value all give an
        /// empty string.
        /// </summary>
        private static string GetMissingAssetUrl(NodeModel node)
        {
            if (node.Metadata == null)
                return string.Empty;

            return node.Metadata.TryGetValue("MissingAssetUrl", out var value)
                ? value?.Trim() ?? string.Empty
                : string.Empty;
        }

        private static string GetOriginalAssetUrl(NodeModel node)
        {
            if (node.Metadata == null)
                return string.Empty;

            // "OriginalUrl" wins over the lowercase "originalUrl" key, and a blank value under
            // either key counts as absent.
            return node.Metadata.TryGetValue("OriginalUrl", out var value) && !string.IsNullOrWhiteSpace(value)
                ? value.Trim()
                : node.Metadata.TryGetValue("originalUrl", out var lower) && !string.IsNullOrWhiteSpace(lower)
                    ? lower.Trim()
                    : string.Empty;
        }

        /// <summary>
        /// Returns true only when the dictionary actually changed. A blank value removes the key
        /// and returns true only if the key existed; a value equal to the stored one after trimming
        /// returns false.
        /// </summary>
        private static bool SetMetadataValue(
            IDictionary<string, string> metadata,
            string key,
            string? value)
        {
            var normalized = value?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalized))
                return metadata.Remove(key);
            if (metadata.TryGetValue(key, out var existing) &&
                string.Equals(existing, normalized, StringComparison.Ordinal))
            {
                return false;
            }
            metadata[key] = normalized;
            return true;
        }

        /// <summary>
        /// Returns whether the key was present, so callers can OR the result into their change
        /// flag.
        /// </summary>
        private static bool RemoveMetadataValue(
            IDictionary<string, string> metadata,
            string key)
        {
            return metadata.Remove(key);
        }

        /// <summary>
        /// Returns true when anything changed. The reference becomes the node's Response; a direct
        /// URL is stored under both casings of the OriginalUrl key and any OriginalPath is removed,
        /// while any other reference is stored as OriginalPath and both URL keys are removed. Any
        /// image generation error is cleared as well.
        /// </summary>
        private bool ApplyRecoveredNodeAssetReference(NodeModel node, string assetReference)
        {
            var normalized = assetReference?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            node.Metadata ??= new Dictionary<string, string>();
            var metadata = node.Metadata;
            var changed = false;

            if (!string.Equals(node.Response, normalized, StringComparison.Ordinal))
            {
                node.Response = normalized;
                changed = true;
            }

            if (NodeAssetReferenceHelper.LooksLikeDirectUrl(normalized))
            {
                changed |= SetMetadataValue(metadata, "OriginalUrl", normalized);
                changed |= SetMetadataValue(metadata, "originalUrl", normalized);
                changed |= RemoveMetadataValue(metadata, "OriginalPath");
            }
            else
            {
                changed |= SetMetadataValue(metadata, "OriginalPath", normalized);
                changed |= RemoveMetadataValue(metadata, "OriginalUrl");
                changed |= RemoveMetadataValue(metadata, "originalUrl");
            }

            changed |= RemoveMetadataValue(metadata, "ImageGenerationError");
            return changed;
        }

        /// <summary>
        /// Debounces board saves. Each call cancels the previous pending save, and the new one
        /// waits 450 ms. For example, three calls 100 ms apart lead to a single save about 450 ms
        /// after the third call.
        /// </summary>
        private void ScheduleMissingAssetBoardSave()
        {
            CancellationTokenSource? previousCts;
            CancellationTokenSource currentCts;
            // Only the field swap happens inside the lock; the old source is cancelled and
            // disposed outside it.
            lock (_missingAssetSaveSync)
            {
                previousCts = _missingAssetSaveCts;
                currentCts = new CancellationTokenSource();
                _missingAssetSaveCts = currentCts;
            }
            previousCts?.Cancel();
            previousCts?.Dispose();

            var currentToken = currentCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(450), currentToken);
                    currentToken.ThrowIfCancellationRequested();

                    // Another call may have replaced the source after the delay ended but before
                    // cancellation was seen; in that case this task returns without saving.
                    if (_missingAssetSaveCts != currentCts)
                        return;

                    await StateService.SaveCurrentBoardAsync();
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MindMap] Scheduled missing-asset recovery save failed: {ex.Message}");
                }
                finally
                {
                    // Only the task whose source is still current clears the field and disposes
                    // its source; a superseded source was already disposed by the call that
                    // replaced it.
                    if (_missingAssetSaveCts == currentCts)
                    {
                        CancellationTokenSource? expectedCts = currentCts;
                        _missingAssetSaveCts = null;
                        expectedCts.Dispose();
                    }
                }
            });
        }

        private async Task<string> TryResolveRecoverableAssetPathAsync(string? assetReference)
        {
            var stem = ExtractAssetStem(assetReference);
            if (string.IsNullOrWhiteSpace(stem))
                return string.Empty;

            // Cache hit without taking the semaphore.
            if (_recoverableAssetPathByStem.TryGetValue(stem, out var cachedPath))
                return cachedPath;

            if (BridgeService == null)
                return string.Empty;

            await _assetRecoveryIndexSemaphore.WaitAsync();
            try
            {
                // Checked again after entering, because another caller may have filled the cache
                // while this one was waiting.
                if (_recoverableAssetPathByStem.TryGetValue(stem, out cachedPath))
                    return cachedPath;

                // Exact probes per extension run first so a single file lookup can succeed before
                // falling back to listing whole folders; ".vellelin/assets" is tried before
                // "assets" for each extension.
                foreach (var extension in RecoverableAssetExtensions)
                {
                    var fileName = $"{stem}{extension}";
                    foreach (var folder in new[] { ".vellelin/assets", "assets" })
                    {
                        try
                        {
                            // A probe that throws is ignored, and the next folder or extension is
                            // tried.
                            if (await BridgeService.FileExistsAsync($"{folder}/{fileName}"))
                            {
                                // The returned path always uses the "assets/" prefix, even when
                                // the file was found under ".vellelin/assets".
                                cachedPath = $"{AssetsPrefix}{fileName}";
                                _recoverableAssetPathByStem[stem] = cachedPath;
                                return cachedPath;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // If no exact probe succeeds, both folders are listed and every recoverable file
                // is indexed by stem. Because "assets" is listed second, its file replaces a
                // ".vellelin/assets" file with the same stem.
                foreach (var folder in new[] { ".vellelin/assets", "assets" })
                {
                    List<BridgeFileInfo> files;
                    try
                    {
                        files = await BridgeService.ListDirectoryAsync(folder);
                    }
                    catch
                    {
                        // A folder that cannot be listed is skipped, not treated as a failure of
                        // the whole lookup.
                        continue;
                    }

                    foreach (var file in files)
                    {
                        if (file?.IsFile != true || string.IsNullOrWhiteSpace(file.Name))
                            continue;

                        if (!IsRecoverableAssetExtension(Path.GetExtension(file.Name)))
                            continue;

                        var fileStem = Path.GetFileNameWithoutExtension(file.Name)?.Trim();
                        if (string.IsNullOrWhiteSpace(fileStem))
                            continue;

                        // Files with other stems are indexed too, so later lookups for those stems
                        // hit the cache.
                        _recoverableAssetPathByStem[fileStem] = $"{AssetsPrefix}{file.Name}";
                    }
                }

                // A miss is not cached, so the same stem repeats the probes and listings on its
                // next lookup.
                return _recoverableAssetPathByStem.TryGetValue(stem, out cachedPath)
                    ? cachedPath
                    : string.Empty;
            }
            finally
            {
                _assetRecoveryIndexSemaphore.Release();
            }
        }

        private async Task<string> TryGetRecoverableNodeAssetReferenceAsync(NodeModel node, string? candidateReference = null)
        {
            // Sources are tried in order: the stable asset path, a non-thumbnail original URL, a
            // Response that is a non-thumbnail direct URL, then a stem match in the asset folders,
            // and finally the missing URL itself if it is a direct URL.
            var stableAssetPath = NodeAssetReferenceHelper.GetStableAssetPath(node);
            if (!string.IsNullOrWhiteSpace(stableAssetPath))
                return stableAssetPath;

            var originalUrl = GetOriginalAssetUrl(node);
            if (!string.IsNullOrWhiteSpace(originalUrl) && !IsThumbnailAssetReference(originalUrl))
                return originalUrl;

            var response = node.Response?.Trim() ?? string.Empty;
            if (NodeAssetReferenceHelper.LooksLikeDirectUrl(response) && !IsThumbnailAssetReference(response))
                return response;

            // A non-blank candidate reference takes precedence over the node's MissingAssetUrl
            // metadata.
            var missingAssetUrl = !string.IsNullOrWhiteSpace(candidateReference)
                ? candidateReference!
                : GetMissingAssetUrl(node);
            var recoveredPath = await TryResolveRecoverableAssetPathAsync(missingAssetUrl);
            if (!string.IsNullOrWhiteSpace(recoveredPath))
                return recoveredPath;

            return NodeAssetReferenceHelper.LooksLikeDirectUrl(missingAssetUrl) ? missingAssetUrl : string.Empty;
        }

        /// <summary>
        /// Returns how many image, pdf or video nodes were changed; nodes are edited in place and a
        /// null or empty list returns 0.
        /// </summary>
        private async Task<int> RecoverBoardAssetReferencesAsync(IReadOnlyList<NodeModel>? nodes)
        {
            if (nodes == null || nodes.Count == 0)
                return 0;

            var recoveredCount = 0;
            foreach (var node in nodes)
            {
                if (!IsAssetBackedNodeType(node.ContentType))
                    continue;

                node.Metadata ??= new Dictionary<string, string>();
                var metadata = node.Metadata;
                var missingAssetUrl = GetMissingAssetUrl(node);
                var hadGenerationError = metadata.TryGetValue("ImageGenerationError", out var generationError) &&
                    !string.IsNullOrWhiteSpace(generationError);
                // A node that already has a Response and no generation error is left untouched.
                if (!string.IsNullOrWhiteSpace(node.Response) && !hadGenerationError)
                    continue;

                var changed = false;
                var recoveredReference = await TryGetRecoverableNodeAssetReferenceAsync(
                    node,
                    missingAssetUrl);
                if (!string.IsNullOrWhiteSpace(recoveredReference))
                {
                    changed |= ApplyRecoveredNodeAssetReference(node, recoveredReference);
                }
                else if (!string.IsNullOrWhiteSpace(missingAssetUrl) &&
                         !string.Equals(node.Response, missingAssetUrl, StringComparison.Ordinal))
                {
                    node.Response = missingAssetUrl;
                    changed = true;
                }

                // A thumbnail-style missing URL is also stored as the thumbnail under both key
                // casings.
                if (IsThumbnailAssetReference(missingAssetUrl))
                {
                    changed |= SetMetadataValue(metadata, "ThumbnailUrl", missingAssetUrl);
                    changed |= SetMetadataValue(metadata, "thumbnailUrl", missingAssetUrl);
                }

                // The generation error is cleared whether or not a reference was recovered.
                changed |= RemoveMetadataValue(metadata, "ImageGenerationError");
                if (changed)
                    recoveredCount++;
            }

            return recoveredCount;
        }

        /// <summary>
        /// Current only when the version matches the latest counter and the board is the one being
        /// loaded, or the current board when no load is pending; an empty board id is never
        /// current.
        /// </summary>
        private bool IsBoardLoadCurrent(Guid boardId, long loadVersion)
        {
            if (boardId == Guid.Empty)
                return false;

            var targetBoardId = StateService.CurrentBoardLoadTargetId ?? StateService.CurrentBoardId;
            return loadVersion == Interlocked.Read(ref _boardLoadRenderVersion) &&
                   targetBoardId == boardId;
        }

        private bool IsAssetLoadContextCurrent(
            Guid? expectedBoardId,
            long? expectedLoadVersion,
            string stage = "asset-load",
            Guid? nodeId = null,
            bool logWhenStale = false)
        {
            // With no expected board there is nothing to compare, so the context counts as
            // current; a null version skips the version check and compares boards only.
            if (expectedBoardId == null || expectedBoardId == Guid.Empty)
                return true;

            var activeBoardId = StateService.CurrentBoardLoadTargetId ?? StateService.CurrentBoardId;
            var activeVersion = Interlocked.Read(ref _boardLoadRenderVersion);
            var boardMatches = activeBoardId == expectedBoardId.Value;
            var versionMatches = !expectedLoadVersion.HasValue || expectedLoadVersion.Value == activeVersion;
            var isCurrent = boardMatches && versionMatches;

            if (!isCurrent && logWhenStale)
            {
                Console.WriteLine(
                    $"[MindMap] Skipping stale asset mutation at {stage}. " +
                    $"Node={nodeId?.ToString() ?? "n/a"}, " +
                    $"ExpectedBoard={expectedBoardId}, ActiveBoard={activeBoardId}, " +
                    $"ExpectedVersion={(expectedLoadVersion?.ToString() ?? "n/a")}, " +
                    $"LatestVersion={activeVersion}");
            }

            return isCurrent;
        }

        protected override void OnInitialized()
        {
            // Takes the node snapshot and subscribes to state events before any render, and
            // creates the .NET reference that canvas initialization later passes to JavaScript.
            _cachedNodes = StateService.AllNodes.ToList();
            StateService.OnChange += OnStateChange;
            StateService.OnNodeStatesSyncRequested += OnNodeStatesSyncRequested;
            StateService.OnNodeStatesImmediateSyncRequested += OnNodeStatesImmediateSyncRequested;
            StateService.OnBoardLoaded += OnBoardLoadedHandler;
            dotNetHelper = DotNetObjectReference.Create(this);

            // The "as" cast leaves the property null when storage is not registered.
            StorageService = Services.GetService(typeof(IStorageService)) as IStorageService;

            if (PluginEventHandler != null)
            {
                PluginEventHandler.OnPluginButtonClicked += HandlePluginButtonClicked;
            }
        }

        protected override async Task OnParametersSetAsync()
        {
            // Acts only after both initializations are done and only when visibility actually
            // changed.
            if (_isInitialized && _jsRuntimeInitialized && IsVisible != _previousIsVisible)
            {
                // Visibility is recorded before the JavaScript calls, so if they fail, the same
                // toggle is not attempted again on the next parameter update.
                _previousIsVisible = IsVisible;
                try
                {
                    if (IsVisible)
                    {
                        await JS.InvokeVoidAsync("mindMap.show");
                        if (_lastVisibleCameraState is not null)
                        {
                            await JS.InvokeVoidAsync("mindMap.setCameraState",
                                _lastVisibleCameraState.X, _lastVisibleCameraState.Y, _lastVisibleCameraState.Z,
                                _lastVisibleCameraState.CursorX, _lastVisibleCameraState.CursorY);
                        }
                        // Node state syncs queued while the canvas was hidden are scheduled once
                        // it is visible again.
                        SchedulePendingNodeStateSync();
                    }
                    else
                    {
                        try
                        {
                            // A failed camera read is ignored, the previously saved camera is
                            // kept, and the canvas is still hidden.
                            var camera = await JS.InvokeAsync<MindMap.MindMapCameraState>("mindMap.getCameraState");
                            if (camera is not null) _lastVisibleCameraState = camera;
                        }
                        catch { }
                        await JS.InvokeVoidAsync("mindMap.hide");
                    }
                }
                catch (JSDisconnectedException) { }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MindMap] Visibility toggle error: {ex.Message}");
                }
            }
        }
    }
}
