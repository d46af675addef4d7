/*
 * Handles several jobs for the Code Master state: it normalizes Project Graph selections, works
 * out which AI provider, endpoint, key and model to use from runtime settings, opens and closes
 * projects, debounces symbol-index refreshes, and runs the Project Graph AI annotation refresh.
 * The refresh path is as follows. It throttles repeat calls and serializes runs on
 * _aiAnalysisLock. It reads the graph snapshot under _projectLock, then tries the cache. Next it
 * requests a fresh AI snapshot or falls back to the previous or a heuristic one. It sanitizes the
 * result and publishes it with a delta, then may start background streaming tasks. Project root,
 * symbol index, change feed, annotation snapshot, the per-node annotation map and the
 * last-analysis time are all read and written under _projectLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json.Serialization;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public partial class CodeMasterStateService
{
    /// <summary>
    /// Returns null for a null selection or when no usable path remains; otherwise builds a
    /// trimmed, normalized copy of the selection.
    /// </summary>
    private static ProjectGraphSelectionContext? NormalizeProjectGraphSelection(ProjectGraphSelectionContext? selection)
    {
        if (selection == null)
        {
            return null;
        }

        // The path source falls back in order: FilePath, then FileId, then NodeId, so a selection
        // carrying only a node id still resolves to a path.
        var requestedPath = selection.FilePath;
        if (string.IsNullOrWhiteSpace(requestedPath) && !string.IsNullOrWhiteSpace(selection.FileId))
        {
            requestedPath = selection.FileId;
        }
        if (string.IsNullOrWhiteSpace(requestedPath) && !string.IsNullOrWhiteSpace(selection.NodeId))
        {
            requestedPath = selection.NodeId;
        }

        var normalizedPath = NormalizeGraphPath(requestedPath);
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return null;
        }

        // With no label given, the label is the file name of the normalized path, so "src/a/B.cs"
        // would get "B.cs".
        var normalizedLabel = string.IsNullOrWhiteSpace(selection.Label)
            ? Path.GetFileName(normalizedPath)
            : selection.Label.Trim();
        var normalizedKind = string.IsNullOrWhiteSpace(selection.Kind) ? "symbol" : selection.Kind.Trim().ToLowerInvariant();
        // Non-positive line numbers become null. The end line never precedes the start: start 10
        // and end 3 gives end 10, and start null with end 5 gives end max(5, 1) = 5.
        int? normalizedStartLine = selection.StartLine.HasValue && selection.StartLine.Value > 0 ? selection.StartLine.Value : null;
        int? normalizedEndLine = selection.EndLine.HasValue && selection.EndLine.Value > 0
            ? Math.Max(selection.EndLine.Value, normalizedStartLine ?? 1)
            : normalizedStartLine;

        // A blank NodeId is replaced by the normalized path, so the returned context always has a
        // node id. A blank FileId becomes null.
        return new ProjectGraphSelectionContext(
            string.IsNullOrWhiteSpace(selection.NodeId) ? normalizedPath : selection.NodeId.Trim(),
            normalizedPath,
            normalizedLabel,
            normalizedKind,
            normalizedStartLine,
            normalizedEndLine,
            string.IsNullOrWhiteSpace(selection.FileId) ? null : selection.FileId.Trim());
    }

    /// <summary>
    /// Reads a node metadata value holding a JSON string array and returns its non-blank items,
    /// trimmed and de-duplicated case-insensitively with the first spelling kept, so ["A", " a ",
    /// ""] gives ["A"]. Missing metadata, a JSON null and malformed JSON all yield an empty list
    /// instead of throwing.
    /// </summary>
    private static IReadOnlyList<string> ReadCodeNoteStringList(NodeModel node, string key)
    {
        var raw = TryGetMetadata(node, key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return Array.Empty<string>();
        }

        try
        {
            return (JsonSerializer.Deserialize<List<string>>(raw) ?? new List<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Produces a log-safe description of a key from its trimmed length and last four characters,
    /// so "abcdefgh" gives "len=8, tail=***efgh". A key shorter than four characters appears whole
    /// in the tail.
    /// </summary>
    private static string MaskKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "<empty>";
        var trimmed = key.Trim();
        var tail = trimmed.Length >= 4 ? trimmed[^4..] : trimmed;
        return $"len={trimmed.Length}, tail=***{tail}";
    }

    private static string NormalizeHttpBase(string? input, string defaultValue)
    {
        var raw = string.IsNullOrWhiteSpace(input) ? defaultValue : input.Trim();
        if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            raw = "http://" + raw;
        }

        return raw.TrimEnd('/');
    }

    private static string NormalizeChatCompletionsEndpoint(string? baseOrEndpoint)
    {
        var raw = (baseOrEndpoint ?? string.Empty).Trim();
        if (raw.Length == 0) return "https://openrouter.ai/api/v1/chat/completions";

        raw = raw.TrimEnd('/');
        if (raw.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
        {
            return raw;
        }
        if (raw.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
        {
            return raw + "/chat/completions";
        }
        return raw + "/v1/chat/completions";
    }

    private async Task<ResolvedAiConfig> ResolveAiConfigAsync()
    {
        var sdkSettings = _runtimeSettingsStore?.GetAiSettings();
        // While the SDK execution policy is active, it overrides whatever provider the settings
        // select.
        if (CodexSdkTextExecutionPolicy.IsActive)
        {
            return new ResolvedAiConfig(
                AiProvider.OpenAiCodex,
                "codex://typescript-sdk",
                string.Empty,
                CodexSdkTextExecutionPolicy.ResolveModel(sdkSettings),
                null,
                CodexSdkTextExecutionPolicy.ResolveReasoningEffort(sdkSettings));
        }

        var fallbackKey = _apiKey ?? string.Empty;
        // This key-based config is returned whenever settings are missing or resolution throws.
        // Its Error is set when no key exists, which sends the refresh down the setup-required
        // path.
        var fallback = new ResolvedAiConfig(
            AiProvider.BYOK,
            "https://openrouter.ai/api/v1/chat/completions",
            fallbackKey,
            "openai/gpt-oss-20b:free",
            string.IsNullOrWhiteSpace(fallbackKey) ? "OpenRouter API key is not configured." : null);

        try
        {
            var settings = _runtimeSettingsStore?.GetAiSettings();
            if (settings == null)
            {
                return fallback;
            }

            // Any provider not matched explicitly, the managed provider included, goes through
            // ResolveManagedConfigAsync.
            return settings.Provider switch
            {
                AiProvider.OpenAiCodex => new ResolvedAiConfig(
                    AiProvider.OpenAiCodex,
                    "codex://exec",
                    string.Empty,
                    AiSettings.ResolveCodexExecTextModel(settings.CodexTextModel)),
                AiProvider.GoogleGeminiCli => new ResolvedAiConfig(
                    AiProvider.GoogleGeminiCli,
                    "gemini://prompt",
                    string.Empty,
                    string.IsNullOrWhiteSpace(settings.GeminiTextModel) ? "gemini-3-flash-preview" : settings.GeminiTextModel),
                AiProvider.LocalOllama => new ResolvedAiConfig(
                    AiProvider.LocalOllama,
                    NormalizeChatCompletionsEndpoint(NormalizeHttpBase(settings.OllamaEndpoint, "http://localhost:11434")),
                    string.Empty,
                    string.IsNullOrWhiteSpace(settings.OllamaModel) ? "llama3" : settings.OllamaModel),
                AiProvider.BYOK => await ResolveByokConfigAsync(settings, fallback),
                _ => await ResolveManagedConfigAsync(settings, fallback, fallbackKey)
            };
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// A blank user key still returns a config carrying the model, but with Error set, so callers
    /// skip the AI request rather than send an unauthenticated one.
    /// </summary>
    private async Task<ResolvedAiConfig> ResolveByokConfigAsync(AiSettings settings, ResolvedAiConfig fallback)
    {
        var model = string.IsNullOrWhiteSpace(settings.ByokModel) ? "openai/gpt-oss-20b:free" : settings.ByokModel;
        var key = settings.UserApiKey ?? string.Empty;
        if (string.IsNullOrWhiteSpace(key))
        {
            return new ResolvedAiConfig(
                AiProvider.BYOK,
                "https://openrouter.ai/api/v1/chat/completions",
                string.Empty,
                model,
                "OpenRouter API key is not configured.");
        }

        // Only the masked form of the key is written to the console.
        await LogToConsole("Using API key from AiSettings. " + MaskKey(key));
        return new ResolvedAiConfig(
            AiProvider.BYOK,
            "https://openrouter.ai/api/v1/chat/completions",
            key,
            model,
            null,
            AiReasoningEffort.Normalize(settings.ByokReasoningEffort));
    }

    /// <summary>
    /// Resolution tries three sources in order: a gateway tied to the signed-in session, then the
    /// user's API key, then the service-wide fallback key. If none exists, the result carries an
    /// Error.
    /// </summary>
    private async Task<ResolvedAiConfig> ResolveManagedConfigAsync(AiSettings settings, ResolvedAiConfig fallback, string fallbackKey)
    {
        var model = string.IsNullOrWhiteSpace(settings.ManagedCloudTextModel) ? "openai/gpt-3.5-turbo" : settings.ManagedCloudTextModel;
        var reasoningEffort = AiReasoningEffort.Normalize(settings.ManagedCloudReasoningEffort);
        var managed = await SmartManagedAiGateway.TryResolveAiChatGatewayAsync(_authService, _supabaseUrl);
        if (managed != null)
        {
            return new ResolvedAiConfig(AiProvider.ManagedCloud, managed.ApiUrl, managed.ApiKey, model, null, reasoningEffort);
        }

        var managedFallbackKey = string.IsNullOrWhiteSpace(settings.UserApiKey) ? fallbackKey : settings.UserApiKey;
        if (string.IsNullOrWhiteSpace(managedFallbackKey))
        {
            // The `with` copy keeps the fallback's URL and empty key but reports the managed
            // provider, model and effort, so logs and status show the intended configuration.
            return fallback with
            {
                Provider = AiProvider.ManagedCloud,
                Model = model,
                ReasoningEffort = reasoningEffort,
                Error = "Smart Managed Cloud requires a signed-in session or a configured managed API key."
            };
        }

        return new ResolvedAiConfig(
            AiProvider.ManagedCloud,
            "https://openrouter.ai/api/v1/chat/completions",
            managedFallbackKey,
            model,
            null,
            reasoningEffort);
    }

    /// <summary>
    /// Applies only to the managed provider and returns null for all others. It mutates the request
    /// in place, replacing the requested model, output-token cap and reasoning effort with the
    /// plan's route.
    /// </summary>
    private SmartManagedAiGatewayPlan? ApplySmartManagedRouting(ResolvedAiConfig aiConfig, OpenRouterRequest request)
    {
        if (aiConfig.Provider != AiProvider.ManagedCloud)
        {
            return null;
        }

        // The plan is computed from the message contents, the configured effort and the originally
        // requested model, so it must run before request.Model is overwritten below.
        var plan = SmartManagedAiGateway.BuildPlan(
            request.Messages.Select(message => message.Content),
            aiConfig.ReasoningEffort,
            request.Model);
        request.Model = plan.Route.ModelId;
        request.MaxCompletionTokens = plan.Route.MaxOutputTokens;
        request.Reasoning = new OpenRouterReasoningConfig
        {
            Effort = plan.Route.ReasoningEffort
        };
        // Reservation and quote fields are added only when the URL targets the managed gateway;
        // the plain endpoint fallback gets only the routing changes.
        if (SmartManagedAiGateway.UsesAiChatGateway(aiConfig.ApiUrl))
        {
            request.ReservePoints = plan.ReserveHint.ReservePoints;
            request.ManagedWorkload = plan.Route.Workload.ToString();
            request.ManagedModelTier = plan.Route.Tier.ToString();
            request.ClientEstimatedInputTokens = plan.ReserveHint.EstimatedInputTokens;
            request.ClientReservedOutputTokens = plan.ReserveHint.ReservedOutputTokens;
            request.ClientQuoteBasis = plan.ReserveHint.BasisLabel;
        }

        return plan;
    }


    private async Task<InsightBundleRuntimeOptions> ResolveInsightBundleRuntimeOptionsAsync()
    {
        // Defaults are enabled, the class timeout constant, 2 retries and 3 deep retries. The same
        // defaults apply when settings are absent or reading them throws.
        var fallback = new InsightBundleRuntimeOptions(true, InsightBundleTimeoutMs, 2, 3);
        try
        {
            var settings = _runtimeSettingsStore?.GetAiSettings();
            if (settings == null)
            {
                return fallback;
            }

            return new InsightBundleRuntimeOptions(
                settings.CodeMasterInsightBundlesEnabled,
                ClampInsightSetting(settings.CodeMasterInsightBundleTimeoutMs, 5000, 60000, InsightBundleTimeoutMs),
                ClampInsightSetting(settings.CodeMasterInsightBundleRetryCount, 1, 4, 2),
                ClampInsightSetting(settings.CodeMasterInsightBundleRetryCountDeep, 1, 5, 3));
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Local CLI providers get a timeout of at least 60000 ms; a configured 20000 becomes 60000.
    /// Other providers keep the clamped value.
    /// </summary>
    private static InsightBundleRuntimeOptions AdjustInsightBundleRuntimeOptions(InsightBundleRuntimeOptions options, AiProvider provider)
    {
        if (!provider.IsLocalCliProvider()) return options;

        return options with { TimeoutMs = Math.Max(options.TimeoutMs, 60000) };
    }

    /// <summary>
    /// Non-positive values take the fallback, and the result is then clamped into [min, max]. With
    /// min 1, max 4 and fallback 2, a value of 0 gives 2, 9 gives 4 and 3 stays 3.
    /// </summary>
    private static int ClampInsightSetting(int value, int min, int max, int fallback)
    {
        var candidate = value <= 0 ? fallback : value;
        if (candidate < min) return min;
        if (candidate > max) return max;
        return candidate;
    }

    /// <summary>
    /// Returns false without a bridge or with a blank path. The symbol index is refreshed only
    /// after the bridge reports the project opened.
    /// </summary>
    public async Task<bool> OpenProjectAsync(string projectPath)
    {
        if (_bridgeService == null || string.IsNullOrWhiteSpace(projectPath))
        {
            return false;
        }

        var success = await _bridgeService.OpenProjectAsync(projectPath.Trim());
        if (!success)
        {
            return false;
        }

        await RefreshProjectSymbolsAsync();
        return true;
    }

    public async Task<bool> CloseProjectAsync()
    {
        // Pending debounced refreshes are cancelled first so a late refresh cannot repopulate the
        // symbol index after it is cleared below.
        CancelPendingProjectSymbolsRefresh();
        if (_bridgeService == null)
        {
            lock (_projectLock)
            {
                _projectRootPath = null;
                _projectSymbolIndex = null;
                _autoAiRefreshEnabled = false;
                _changeFeed.Clear();
                _aiAnnotationSnapshot = new();
                _aiAnnotationByNodeId.Clear();
                ClearGraphLookupLocked();
            }
            NotifyStateChanged();
            return true;
        }

        // Local state is cleared whatever the bridge returns; only the return value reflects the
        // bridge's close result.
        var closed = await _bridgeService.CloseProjectAsync();
        lock (_projectLock)
        {
            _projectRootPath = null;
            _projectSymbolIndex = null;
            _autoAiRefreshEnabled = false;
            _changeFeed.Clear();
            _aiAnnotationSnapshot = new();
            _aiAnnotationByNodeId.Clear();
            ClearGraphLookupLocked();
        }
        NotifyStateChanged();
        return closed;
    }

    /// <summary>
    /// The symbol index, root path and graph lookup are replaced together under one lock so readers
    /// never see them out of step. A null result from the bridge leaves the previous index in
    /// place.
    /// </summary>
    public async Task RefreshProjectSymbolsAsync()
    {
        if (_bridgeService == null)
        {
            return;
        }

        var symbols = await _bridgeService.GetProjectSymbolsAsync();
        if (symbols == null)
        {
            return;
        }

        lock (_projectLock)
        {
            _projectSymbolIndex = symbols;
            _projectRootPath = symbols.RootPath;
            RebuildGraphLookupLocked(symbols);
        }

        NotifyStateChanged();
    }

    /// <summary>
    /// Debounces refreshes: each call cancels the previous pending delay and starts a new one, so a
    /// burst of calls closer together than the window results in one refresh after the last call.
    /// </summary>
    private void QueueProjectSymbolsRefresh(TimeSpan? debounceWindow = null)
    {
        if (_bridgeService == null)
        {
            return;
        }

        var delay = debounceWindow ?? SymbolRefreshDebounceWindow;
        CancellationToken token;
        lock (_symbolRefreshDebounceLock)
        {
            _symbolRefreshDebounceCts?.Cancel();
            _symbolRefreshDebounceCts?.Dispose();
            _symbolRefreshDebounceCts = new CancellationTokenSource();
            token = _symbolRefreshDebounceCts.Token;
        }

        // The delayed refresh runs in the background. Cancellation by a newer call or by
        // CancelPendingProjectSymbolsRefresh ends it silently, and other errors are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, token);
                await RefreshProjectSymbolsAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                await LogToConsole("[CodeMaster] Symbol refresh debounce error: " + ex.Message);
            }
        });
    }

    private void CancelPendingProjectSymbolsRefresh()
    {
        lock (_symbolRefreshDebounceLock)
        {
            _symbolRefreshDebounceCts?.Cancel();
            _symbolRefreshDebounceCts?.Dispose();
            _symbolRefreshDebounceCts = null;
        }
    }


    /// <summary>
    /// Requests AI annotations for the Project Graph and stores the latest snapshot.
    /// Falls back to deterministic annotations when AI is unavailable.
    /// </summary>
    public async Task<ProjectAiAnnotationSnapshot> RefreshProjectAiAnnotationsAsync(string level = "standard", bool force = false)
    {
        // The current level is recorded even when the call is throttled and returns early.
        var normalizedLevel = NormalizeAiLevel(level);
        var now = DateTime.UtcNow;
        await LogToConsole($"[CodeMaster AI] RefreshProjectAiAnnotationsAsync called (level={normalizedLevel}, force={force})");

        ProjectAiAnnotationSnapshot baselineSnapshot;
        lock (_projectLock)
        {
            _currentAiLevel = normalizedLevel;
            baselineSnapshot = CloneAiSnapshot(_aiAnnotationSnapshot);
            // A quick pre-check before waiting on the semaphore. A non-forced call made 500 ms
            // after the last completed analysis returns a copy of the current snapshot.
            if (!force && (now - _lastAiAnalysisAtUtc) < TimeSpan.FromMilliseconds(800))
            {
                return CloneAiSnapshot(_aiAnnotationSnapshot);
            }
        }

        // Only one analysis runs at a time. Every return path below goes through the finally block
        // that releases the semaphore.
        await _aiAnalysisLock.WaitAsync();
        try
        {
            // Coalesce explosive UI updates (effect rebound / repeated auto-reset calls).
            if (!force)
            {
                lock (_projectLock)
                {
                    // A second check after acquiring the semaphore catches calls that queued
                    // behind a run which has just finished. The baseline is re-captured because
                    // that run may have replaced the snapshot.
                    if ((DateTime.UtcNow - _lastAiAnalysisAtUtc) < DuplicateAiRefreshCooldown)
                    {
                        return CloneAiSnapshot(_aiAnnotationSnapshot);
                    }
                    baselineSnapshot = CloneAiSnapshot(_aiAnnotationSnapshot);
                }
            }

            ProjectGraphSnapshot graphSnapshot;
            lock (_projectLock)
            {
                graphSnapshot = CurrentProjectGraphSnapshot;
            }

            // An empty graph skips provider resolution and caching and publishes a heuristic
            // snapshot with no annotations delta event.
            if (graphSnapshot.Nodes.Count == 0)
            {
                await LogToConsole("[CodeMaster AI] ⚠\uFE0F Graph has 0 nodes — skipping AI, using empty heuristic");
                var emptySnapshot = BuildHeuristicAiSnapshot(graphSnapshot, normalizedLevel, "No graph nodes to analyze.", false, GetPreferredOutputLanguageCode());
                emptySnapshot.InsightCards = CodeMasterInsightCardBuilder.NormalizeOrBuildInsightCards(
                    emptySnapshot,
                    graphSnapshot,
                    ChangeFeed);
                lock (_projectLock)
                {
                    _aiAnnotationSnapshot = emptySnapshot;
                    _aiAnnotationByNodeId.Clear();
                    _lastAiAnalysisAtUtc = DateTime.UtcNow;
                }
                NotifyStateChanged();
                return CloneAiSnapshot(emptySnapshot);
            }

            var aiConfig = await ResolveAiConfigAsync();
            await LogToConsole($"[CodeMaster AI] Provider={aiConfig.Provider}, Model={aiConfig.Model}, URL={aiConfig.ApiUrl}, HasKey={!string.IsNullOrWhiteSpace(aiConfig.ApiKey)}, Error={aiConfig.Error ?? "(none)"}");

            ProjectAiAnnotationSnapshot? aiResult = null;
            // The cache is consulted only on non-forced calls from non-local-CLI providers; local
            // CLI providers always regenerate.
            var useCachedSnapshot = !force && !aiConfig.Provider.IsLocalCliProvider();
            if (!force && aiConfig.Provider.IsLocalCliProvider())
            {
                await LogToConsole($"[CodeMaster AI] Local CLI provider detected ({aiConfig.Provider}): bypassing cached snapshot for fresh result.");
            }

            var cachedSnapshot = useCachedSnapshot
                ? await TryLoadAiSnapshotFromCacheAsync(graphSnapshot, normalizedLevel)
                : null;
            if (cachedSnapshot != null && !cachedSnapshot.IsHeuristic)
            {
                // Incrementing the stream version moves it past any version handed to streaming
                // tasks from earlier runs.
                Interlocked.Increment(ref _aiInsightStreamVersion);
                cachedSnapshot.InsightCards = CodeMasterInsightCardBuilder.NormalizeOrBuildInsightCards(
                    cachedSnapshot,
                    graphSnapshot,
                    ChangeFeed);
                // The previous snapshot is taken before the lock so the delta compares the old
                // published snapshot with the cached one.
                var previousSnapshot = CurrentProjectAiSnapshot;
                ProjectAiAnnotationDelta cachedDelta;
                lock (_projectLock)
                {
                    _aiAnnotationSnapshot = cachedSnapshot;
                    _aiAnnotationByNodeId.Clear();
                    foreach (var annotation in cachedSnapshot.Annotations)
                    {
                        if (!string.IsNullOrWhiteSpace(annotation.NodeId))
                        {
                            _aiAnnotationByNodeId[annotation.NodeId] = annotation;
                        }
                    }
                    _lastAiAnalysisAtUtc = DateTime.UtcNow;
                    cachedDelta = BuildAiDelta(previousSnapshot, cachedSnapshot);
                }

                OnProjectAiAnnotationDelta?.Invoke(cachedDelta);
                NotifyStateChanged();
                return CloneAiSnapshot(cachedSnapshot);
            }

            // Cached heuristic snapshots are never reused; they fall through to a fresh request.
            if (cachedSnapshot != null && cachedSnapshot.IsHeuristic)
            {
                await LogToConsole("[CodeMaster AI] Cached heuristic snapshot detected: bypassing cache and regenerating.");
            }

            object? aiContextPayload = null;
            string contextHash = string.Empty;
            var analysisVersion = Interlocked.Increment(ref _aiInsightStreamVersion);

            ProjectAiAnnotationSnapshot resolvedSnapshot;
            // A config error skips the AI request. A previous AI snapshot, if worth retaining, is
            // shown with SetupRequired set; otherwise a heuristic snapshot marked as
            // setup-required is built.
            if (!string.IsNullOrWhiteSpace(aiConfig.Error))
            {
                if (ShouldRetainPreviousAiSnapshot(baselineSnapshot))
                {
                    await LogToConsole("[CodeMaster AI] Config error → retaining last AI snapshot: " + aiConfig.Error);
                    resolvedSnapshot = CloneAiSnapshot(baselineSnapshot);
                    resolvedSnapshot.Level = normalizedLevel;
                    resolvedSnapshot.SetupRequired = true;
                    resolvedSnapshot.IsHeuristic = false;
                    resolvedSnapshot.Status = "AI setup required (" + aiConfig.Error + "). Showing previous AI result.";
                }
                else
                {
                    await LogToConsole("[CodeMaster AI] Config error → heuristic fallback: " + aiConfig.Error);
                    resolvedSnapshot = BuildHeuristicAiSnapshot(
                        graphSnapshot,
                        normalizedLevel,
                        "Setup required: " + aiConfig.Error,
                        true,
                        GetPreferredOutputLanguageCode());
                }
            }
            else
            {
                // The context hash is computed from the same payload sent to the AI, and both are
                // reused below to start the streaming follow-ups.
                aiContextPayload = await BuildAiContextPayloadAsync(graphSnapshot, normalizedLevel);
                contextHash = BuildAiContextHash(aiContextPayload);
                await LogToConsole($"[CodeMaster AI] Requesting AI snapshot (level={normalizedLevel}, nodes={graphSnapshot.Nodes.Count})...");
                aiResult = await RequestProjectAiSnapshotAsync(aiConfig, aiContextPayload, normalizedLevel, contextHash);
                if (aiResult != null)
                {
                    // A snapshot that fails the contract check is still used, because the
                    // SanitizeAiSnapshot call below repairs it; only a default status is added.
                    if (!IsSnapshotContractValid(aiResult))
                    {
                        await LogToConsole("[CodeMaster AI] ⚠\uFE0F Snapshot contract is partial. Continuing with sanitized AI snapshot.");
                        resolvedSnapshot = aiResult;
                        if (string.IsNullOrWhiteSpace(resolvedSnapshot.Status))
                        {
                            resolvedSnapshot.Status = "AI contract partial. Applied sanitization.";
                        }
                    }
                    else
                    {
                        await LogToConsole($"[CodeMaster AI] ✅ AI snapshot received: {aiResult.Annotations.Count} annotations");
                        resolvedSnapshot = aiResult;
                    }
                }
                else if (ShouldRetainPreviousAiSnapshot(baselineSnapshot))
                {
                    await LogToConsole("[CodeMaster AI] ⚠\uFE0F AI returned null → retaining previous AI snapshot");
                    resolvedSnapshot = CloneAiSnapshot(baselineSnapshot);
                    resolvedSnapshot.Level = normalizedLevel;
                    resolvedSnapshot.SetupRequired = false;
                    resolvedSnapshot.IsHeuristic = false;
                    resolvedSnapshot.Status = "AI response unavailable. Showing previous AI result.";
                }
                else
                {
                    await LogToConsole("[CodeMaster AI] ⚠\uFE0F AI returned null → heuristic fallback");
                    resolvedSnapshot = BuildHeuristicAiSnapshot(
                        graphSnapshot,
                        normalizedLevel,
                        "AI response unavailable. Using heuristic annotations.",
                        false,
                        GetPreferredOutputLanguageCode());
                }
            }

            var previous = CurrentProjectAiSnapshot;
            // Every path except the cached and empty-graph ones goes through sanitization.
            // Heuristic snapshots get freshly built insight cards, while AI snapshots keep their
            // own cards after normalization.
            var sanitizedSnapshot = SanitizeAiSnapshot(resolvedSnapshot, graphSnapshot, normalizedLevel, GetPreferredOutputLanguageCode());
            sanitizedSnapshot.InsightCards = sanitizedSnapshot.IsHeuristic
                ? CodeMasterInsightCardBuilder.NormalizeOrBuildInsightCards(sanitizedSnapshot, graphSnapshot, ChangeFeed)
                : NormalizePrimaryInsightCards(sanitizedSnapshot, graphSnapshot);

            await LogInsightCardQualityAsync("final-snapshot", sanitizedSnapshot.InsightCards);

            ProjectAiAnnotationDelta delta;

            // The snapshot, the per-node map, the timestamp and the delta are updated together
            // under the lock. Annotations with blank node ids are left out of the map, and a later
            // duplicate id overwrites an earlier one.
            lock (_projectLock)
            {
                _aiAnnotationSnapshot = sanitizedSnapshot;
                _aiAnnotationByNodeId.Clear();

                foreach (var annotation in sanitizedSnapshot.Annotations)
                {
                    if (!string.IsNullOrWhiteSpace(annotation.NodeId))
                    {
                        _aiAnnotationByNodeId[annotation.NodeId] = annotation;
                    }
                }

                _lastAiAnalysisAtUtc = DateTime.UtcNow;
                delta = BuildAiDelta(previous, sanitizedSnapshot);
            }

            // The cache is written before listeners are notified, so a refresh triggered by the
            // notification can already hit it.
            await SaveAiSnapshotToCacheAsync(graphSnapshot, sanitizedSnapshot);
            OnProjectAiAnnotationDelta?.Invoke(delta);
            NotifyStateChanged();
            // Follow-up streaming starts only for a genuine, non-heuristic AI result. Both streams
            // share one extended-context task so that context is built once.
            if (aiResult != null && !sanitizedSnapshot.IsHeuristic && aiContextPayload != null && !string.IsNullOrWhiteSpace(contextHash))
            {
                var extendedContextTask = BuildExtendedAiAnalysisContextJsonAsync(graphSnapshot, normalizedLevel, aiContextPayload);
                _ = StreamExpandedNarrativeAsync(aiConfig, graphSnapshot, normalizedLevel, contextHash, analysisVersion, extendedContextTask);
                _ = StreamBundledInsightCardsAsync(aiConfig, graphSnapshot, normalizedLevel, contextHash, analysisVersion, extendedContextTask);
            }
            return CloneAiSnapshot(sanitizedSnapshot);
        }
        finally
        {
            _aiAnalysisLock.Release();
        }
    }

    /// <summary>
    /// Counts change-feed entries no older than the window; a 5-minute window counts entries
    /// stamped within the last five minutes. Entries whose timestamps fail to parse are never
    /// counted.
    /// </summary>
    public int GetRecentChangeCount(TimeSpan window)
    {
        var threshold = DateTime.UtcNow - window;
        lock (_projectLock)
        {
            return _changeFeed.Count(e => TryParseBridgeTimestampUtc(e.Timestamp, out var ts) && ts >= threshold);
        }
    }
}
