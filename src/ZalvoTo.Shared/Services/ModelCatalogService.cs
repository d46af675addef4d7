/*
 * Builds the lists of selectable text, image and video models for each AI provider. It pulls live
 * listings from OpenRouter, ImageRouter, a local Ollama server, the Gemini API or the bridge
 * runtime status, and substitutes built-in fallback lists when a listing is unavailable or empty.
 * Public Get methods first consult VelleLinReleasePolicy flags, which can swap in a
 * CalsaVexCatalog list, force the Codex path or return nothing, and then dispatch to a
 * per-provider loader. Every loader goes through GetOrCreateAsync, which keeps one time-limited
 * entry per cache key in a shared concurrent dictionary. Refresh methods evict the matching key
 * before delegating, so the key strings built in the loaders, in GetTextModelCacheKey and in the
 * refresh methods must stay identical.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The cache lives in the instance, so lists are shared only among callers of the same instance.
/// Network, bridge and parse failures inside loaders are absorbed either by the loader itself or by
/// GetOrCreateAsync rather than reaching the caller.
/// </summary>
public sealed class ModelCatalogService
{
    /// <summary>
    /// Freshness window for the OpenRouter, ImageRouter and Gemini listings; after one minute the
    /// next read refetches.
    /// </summary>
    private static readonly TimeSpan ExternalCacheTtl = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Ollama lists are kept only 30 seconds, keyed per normalized endpoint, so a model added to
    /// the local server appears in the list within that window.
    /// </summary>
    private static readonly TimeSpan OllamaCacheTtl = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The Codex list, built from the bridge runtime status, stays cached for 15 minutes;
    /// RefreshTextModelsAsync is the way to bypass it sooner.
    /// </summary>
    private static readonly TimeSpan CodexCatalogCacheTtl = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Static Codex list used when the bridge reports no available models or no bridge is
    /// configured; every entry is flagged IsFallback. GetCodexCandidateModelsAsync copies it with
    /// ToList before inserting the runtime model, so this shared list is not mutated.
    /// </summary>
    private static readonly IReadOnlyList<ModelCatalogOption> CodexCandidateModels =
    [
        new ModelCatalogOption
        {
            Id = "gpt-5.6-sol",
            Label = "OpenAI Codex - GPT-5.6-SOL",
            DisplayName = "OpenAI Codex - GPT-5.6-SOL",
            Provider = "codex",
            Mode = "text",
            SupportsReasoning = true,
            IsFallback = true
        },
        new ModelCatalogOption
        {
            Id = "gpt-5.6-terra",
            Label = "OpenAI Codex - GPT-5.6-TERRA",
            DisplayName = "OpenAI Codex - GPT-5.6-TERRA",
            Provider = "codex",
            Mode = "text",
            SupportsReasoning = true,
            IsFallback = true
        },
        new ModelCatalogOption
        {
            Id = "gpt-5.6-luna",
            Label = "OpenAI Codex - GPT-5.6-LUNA",
            DisplayName = "OpenAI Codex - GPT-5.6-LUNA",
            Provider = "codex",
            Mode = "text",
            SupportsReasoning = true,
            IsFallback = true
        },
        new ModelCatalogOption
        {
            Id = "gpt-5.5",
            Label = "OpenAI Codex - GPT-5.5",
            DisplayName = "OpenAI Codex - GPT-5.5",
            Provider = "codex",
            Mode = "text",
            SupportsReasoning = true,
            IsFallback = true
        },
        new ModelCatalogOption
        {
            Id = "gpt-5.4",
            Label = "OpenAI Codex - GPT-5.4",
            DisplayName = "OpenAI Codex - GPT-5.4",
            Provider = "codex",
            Mode = "text",
            SupportsReasoning = true,
            IsFallback = true
        },
        new ModelCatalogOption
        {
            Id = "gpt-5.4-mini",
            Label = "OpenAI Codex - GPT-5.4-Mini",
            DisplayName = "OpenAI Codex - GPT-5.4-Mini",
            Provider = "codex",
            Mode = "text",
            SupportsReasoning = true,
            IsFallback = true
        },
        new ModelCatalogOption
        {
            Id = "gpt-5.3-codex-spark",
            Label = "OpenAI Codex - GPT-5.3-Codex-Spark",
            DisplayName = "OpenAI Codex - GPT-5.3-Codex-Spark",
            Provider = "codex",
            Mode = "text",
            SupportsReasoning = true,
            IsFallback = true
        }
    ];

    /// <summary>
    /// Gemini list returned when no API key is set, the request fails, or the response yields no
    /// usable gemini- models; unlike the other fallback lists, these entries do not set IsFallback.
    /// </summary>
    private static readonly IReadOnlyList<ModelCatalogOption> GeminiFallbackModels =
    [
        new ModelCatalogOption { Id = "gemini-3-flash-preview", Label = "Gemini 3 Flash Preview", DisplayName = "Gemini 3 Flash Preview", Provider = "gemini-cli", Mode = "text", SupportsReasoning = false },
        new ModelCatalogOption { Id = "gemini-3-pro-preview", Label = "Gemini 3 Pro Preview", DisplayName = "Gemini 3 Pro Preview", Provider = "gemini-cli", Mode = "text", SupportsReasoning = false },
        new ModelCatalogOption { Id = "gemini-2.5-flash", Label = "Gemini 2.5 Flash", DisplayName = "Gemini 2.5 Flash", Provider = "gemini-cli", Mode = "text", SupportsReasoning = false },
        new ModelCatalogOption { Id = "gemini-2.5-pro", Label = "Gemini 2.5 Pro", DisplayName = "Gemini 2.5 Pro", Provider = "gemini-cli", Mode = "text", SupportsReasoning = false },
        new ModelCatalogOption { Id = "gemini-2.5-flash-lite-preview-06-17", Label = "Gemini 2.5 Flash Lite Preview", DisplayName = "Gemini 2.5 Flash Lite Preview", Provider = "gemini-cli", Mode = "text", SupportsReasoning = false }
    ];

    /// <summary>
    /// OpenRouter list returned when the model listing cannot be fetched or parsed or yields no
    /// text chat models; it is then cached like a live result for ExternalCacheTtl.
    /// </summary>
    private static readonly IReadOnlyList<ModelCatalogOption> OpenRouterFallbackModels =
    [
        new ModelCatalogOption { Id = "openrouter/auto", Label = "OpenRouter · Auto Router", DisplayName = "Auto Router", Provider = "openrouter", Mode = "text", SupportsReasoning = false, IsFallback = true },
        new ModelCatalogOption { Id = "openai/gpt-chat-latest", Label = "OpenAI · GPT Chat Latest", DisplayName = "GPT Chat Latest", Provider = "openrouter", Mode = "text", SupportsReasoning = false, IsFallback = true },
        new ModelCatalogOption { Id = "anthropic/claude-sonnet-4.5", Label = "Anthropic · Claude Sonnet 4.5", DisplayName = "Claude Sonnet 4.5", Provider = "openrouter", Mode = "text", SupportsReasoning = true, IsFallback = true },
        new ModelCatalogOption { Id = "google/gemini-2.5-pro", Label = "Google · Gemini 2.5 Pro", DisplayName = "Gemini 2.5 Pro", Provider = "openrouter", Mode = "text", SupportsReasoning = true, IsFallback = true },
        new ModelCatalogOption { Id = "google/gemini-2.5-flash", Label = "Google · Gemini 2.5 Flash", DisplayName = "Gemini 2.5 Flash", Provider = "openrouter", Mode = "text", SupportsReasoning = false, IsFallback = true }
    ];

    /// <summary>
    /// Single image fallback used in the browser and when ImageRouter returns no usable entries;
    /// its Capabilities are resolved once at type initialization with no image or mask input and
    /// the same sizes as SupportedSizes.
    /// </summary>
    private static readonly IReadOnlyList<ModelCatalogOption> ImageRouterImageFallbackModels =
    [
        new ModelCatalogOption
        {
            Id = "Tongyi-MAI/Z-Image-Turbo:free",
            Label = "Tongyi-MAI/Z-Image-Turbo:free",
            DisplayName = "Z-Image Turbo",
            Provider = "imagerouter",
            Mode = "image",
            IsFallback = true,
            SupportedSizes = ["1024x1024", "1024x1536", "1536x1024"],
            Capabilities = ImageRouterModelCapabilityResolver.Resolve("Tongyi-MAI/Z-Image-Turbo:free", "image", false, false, ["1024x1024", "1024x1536", "1536x1024"], [])
        }
    ];

    /// <summary>
    /// Video counterpart of the image fallback, chosen by GetImageRouterFallbackModels when
    /// outputType is "video"; the sizes and seconds passed to the resolver mirror SupportedSizes
    /// and SupportedSeconds.
    /// </summary>
    private static readonly IReadOnlyList<ModelCatalogOption> ImageRouterVideoFallbackModels =
    [
        new ModelCatalogOption
        {
            Id = "google/veo-2",
            Label = "google/veo-2",
            DisplayName = "Veo 2",
            Provider = "imagerouter",
            Mode = "video",
            IsFallback = true,
            SupportedSizes = ["auto"],
            SupportedSeconds = ["5", "8"],
            Capabilities = ImageRouterModelCapabilityResolver.Resolve("google/veo-2", "video", false, false, ["auto"], ["5", "8"])
        }
    ];

    private readonly HttpClient _httpClient;
    private readonly IBridgeService? _bridgeService;
    /// <summary>
    /// Holds one entry per source: "codex:text", "openrouter:text", "gemini-cli:text",
    /// "imagerouter:image", "imagerouter:video" and "ollama:" plus the normalized API base. A
    /// concurrent dictionary lets parallel callers read and write entries without locking.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();

    /// <summary>
    /// The bridge service is optional; without it the Codex path skips runtime status entirely and
    /// serves CodexCandidateModels.
    /// </summary>
    public ModelCatalogService(HttpClient httpClient, IBridgeService? bridgeService = null)
    {
        _httpClient = httpClient;
        _bridgeService = bridgeService;
    }

    /// <summary>
    /// The order of checks matters: the CalsaVex catalog wins only for ManagedCloud, then
    /// ForceCodexProvider overrides whatever provider was passed, and only then does the switch
    /// run. ManagedCloud with the points flag off, and any other unlisted provider, falls to the
    /// OpenRouter branch. ollamaEndpoint is read only on the Ollama branch.
    /// </summary>
    public Task<IReadOnlyList<ModelCatalogOption>> GetTextModelsAsync(
        AiProvider provider,
        string? ollamaEndpoint,
        CancellationToken cancellationToken = default)
    {
        if (VelleLinReleasePolicy.CalsaVexPointsEnabled && provider == AiProvider.ManagedCloud)
        {
            return Task.FromResult<IReadOnlyList<ModelCatalogOption>>(CalsaVexCatalog.For("text"));
        }

        if (VelleLinReleasePolicy.ForceCodexProvider)
        {
            return GetCodexTextModelsAsync(cancellationToken);
        }

        return provider switch
        {
            AiProvider.LocalOllama => GetOllamaModelsAsync(ollamaEndpoint, cancellationToken),
            AiProvider.OpenAiCodex => GetCodexTextModelsAsync(cancellationToken),
            AiProvider.GoogleGeminiCli => GetGeminiTextModelsAsync(cancellationToken),
            _ => GetOpenRouterTextModelsAsync(cancellationToken)
        };
    }

    public Task<IReadOnlyList<ModelCatalogOption>> RefreshTextModelsAsync(
        AiProvider provider,
        string? ollamaEndpoint,
        CancellationToken cancellationToken = default)
    {
        // The key is computed with the same ForceCodexProvider override that GetTextModelsAsync
        // applies, so the evicted entry is the one a later read would use; with the flag on, a
        // LocalOllama refresh evicts "codex:text", not the Ollama entry.
        var cacheKey = GetTextModelCacheKey(
            VelleLinReleasePolicy.ForceCodexProvider ? AiProvider.OpenAiCodex : provider,
            ollamaEndpoint);
        // Eviction happens before the branches, including the CalsaVex branch that never reads the
        // cache. With the entry gone, GetOrCreateAsync has no stale list to fall back on, so an
        // Ollama refresh that fails yields an empty list rather than the previous one; the other
        // text loaders absorb their own failures and return fallbacks.
        _cache.TryRemove(cacheKey, out _);

        if (VelleLinReleasePolicy.CalsaVexPointsEnabled && provider == AiProvider.ManagedCloud)
        {
            return Task.FromResult<IReadOnlyList<ModelCatalogOption>>(CalsaVexCatalog.For("text"));
        }

        if (VelleLinReleasePolicy.ForceCodexProvider)
        {
            // Only the Codex branches pass forceBridgeRefresh, which makes the bridge use
            // RefreshRuntimeStatusAsync instead of GetRuntimeStatusAsync; the other providers are
            // refreshed purely by the cache eviction above.
            return GetCodexTextModelsAsync(cancellationToken, forceBridgeRefresh: true);
        }

        return provider switch
        {
            AiProvider.LocalOllama => GetOllamaModelsAsync(ollamaEndpoint, cancellationToken),
            AiProvider.OpenAiCodex => GetCodexTextModelsAsync(cancellationToken, forceBridgeRefresh: true),
            AiProvider.GoogleGeminiCli => GetGeminiTextModelsAsync(cancellationToken),
            _ => GetOpenRouterTextModelsAsync(cancellationToken)
        };
    }

    public Task<IReadOnlyList<ModelCatalogOption>> GetImageModelsAsync(CancellationToken cancellationToken = default)
    {
        // The CalsaVex flag alone decides here, regardless of provider. Otherwise ImageRouter is
        // queried only when image generation is enabled and Codex is not forced. The empty array
        // in the disabled case bypasses the cache.
        if (VelleLinReleasePolicy.CalsaVexPointsEnabled)
            return Task.FromResult<IReadOnlyList<ModelCatalogOption>>(CalsaVexCatalog.For("image"));
        return VelleLinReleasePolicy.ImageGenerationEnabled && !VelleLinReleasePolicy.ForceCodexProvider
            ? GetImageRouterModelsAsync("image", cancellationToken)
            : Task.FromResult<IReadOnlyList<ModelCatalogOption>>(Array.Empty<ModelCatalogOption>());
    }

    public Task<IReadOnlyList<ModelCatalogOption>> GetVideoModelsAsync(CancellationToken cancellationToken = default)
    {
        if (VelleLinReleasePolicy.CalsaVexPointsEnabled)
            return Task.FromResult<IReadOnlyList<ModelCatalogOption>>(CalsaVexCatalog.For("video"));
        // Unlike images, video listing does not consult ForceCodexProvider; only the generation
        // flag gates the ImageRouter call.
        return VelleLinReleasePolicy.VideoGenerationEnabled
            ? GetImageRouterModelsAsync("video", cancellationToken)
            : Task.FromResult<IReadOnlyList<ModelCatalogOption>>(Array.Empty<ModelCatalogOption>());
    }

    public Task<IReadOnlyList<ModelCatalogOption>> RefreshImageModelsAsync(CancellationToken cancellationToken = default)
    {
        // The literal must match "imagerouter:" + outputType as built in
        // GetImageRouterModelsAsync; if the two drift apart, the refresh would serve the cached
        // list without reloading it.
        _cache.TryRemove("imagerouter:image", out _);
        return GetImageModelsAsync(cancellationToken);
    }

    public Task<IReadOnlyList<ModelCatalogOption>> RefreshVideoModelsAsync(CancellationToken cancellationToken = default)
    {
        // Same key contract as the image refresh, for outputType "video".
        _cache.TryRemove("imagerouter:video", out _);
        return GetVideoModelsAsync(cancellationToken);
    }

    /// <summary>
    /// Cached under the single key "codex:text" regardless of forceBridgeRefresh. Within one load
    /// the bridge can be asked twice: first for its available-models list and, if that gives
    /// nothing, again for the exec model used to extend the candidate list.
    /// </summary>
    private Task<IReadOnlyList<ModelCatalogOption>> GetCodexTextModelsAsync(CancellationToken cancellationToken, bool forceBridgeRefresh = false)
    {
        return GetOrCreateAsync(
            "codex:text",
            CodexCatalogCacheTtl,
            async ct =>
            {
                var resolvedModels = await GetCodexAvailableModelCatalogAsync(ct, forceBridgeRefresh);
                // A non-empty bridge catalog replaces the static candidates completely; only an
                // empty result, a missing bridge or a bridge error falls through.
                if (resolvedModels.Count > 0)
                {
                    return resolvedModels;
                }

                var candidateSnapshot = await GetCodexCandidateModelsAsync(ct, forceBridgeRefresh);
                // Only the Models list of the snapshot is returned and cached.
                return candidateSnapshot.Models;
            },
            cancellationToken);
    }

    /// <summary>
    /// Fetches the public model listing without an authorization header. Any exception, including
    /// HTTP errors and malformed JSON, is caught here and turns into OpenRouterFallbackModels, so
    /// this factory never throws and GetOrCreateAsync caches the fallback for a minute.
    /// </summary>
    private Task<IReadOnlyList<ModelCatalogOption>> GetOpenRouterTextModelsAsync(CancellationToken cancellationToken)
    {
        return GetOrCreateAsync(
            "openrouter:text",
            ExternalCacheTtl,
            async ct =>
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, "https://openrouter.ai/api/v1/models");
                    using var response = await _httpClient.SendAsync(request, ct);
                    response.EnsureSuccessStatusCode();
                    await using var stream = await response.Content.ReadAsStreamAsync(ct);
                    using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);

                    // Expects an object with a "data" array; any other shape is treated as no
                    // listing.
                    if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                    {
                        return OpenRouterFallbackModels;
                    }

                    var models = new List<ModelCatalogOption>();
                    foreach (var item in data.EnumerateArray())
                    {
                        var id = GetString(item, "id");
                        // Entries without an id, or whose modalities fail SupportsTextChatModel,
                        // are skipped.
                        if (string.IsNullOrWhiteSpace(id) || !SupportsTextChatModel(item))
                        {
                            continue;
                        }

                        var name = GetString(item, "name");
                        // Reasoning support means "reasoning" appears in the supported_parameters
                        // array, compared case-insensitively.
                        var supportsReasoning = ContainsString(item, "supported_parameters", "reasoning");

                        models.Add(new ModelCatalogOption
                        {
                            Id = id,
                            Label = BuildDisplayLabel(name, id),
                            DisplayName = string.IsNullOrWhiteSpace(name) ? id : name.Trim(),
                            Provider = "openrouter",
                            Mode = "text",
                            SupportsReasoning = supportsReasoning,
                            VendorPricing = GetOpenRouterPricing(item)
                        });
                    }

                    // Duplicate ids, compared case-insensitively, keep the first entry in response
                    // order; the result is then sorted by label, so "Claude (anthropic/x)" sorts
                    // before "GPT (openai/y)".
                    var ordered = models
                        .GroupBy(option => option.Id, StringComparer.OrdinalIgnoreCase)
                        .Select(group => group.First())
                        .OrderBy(option => option.Label, StringComparer.OrdinalIgnoreCase)
                        .ToArray();

                    // An empty result after filtering also yields the fallback list.
                    return ordered.Length == 0 ? OpenRouterFallbackModels : ordered;
                }
                catch
                {
                    return OpenRouterFallbackModels;
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Cached per output type, so images and videos expire independently. There is no try/catch
    /// here: HTTP or JSON failures propagate to GetOrCreateAsync, which returns the previous list
    /// or an empty one. The built-in fallback is used only in the browser or for an empty parsed
    /// result.
    /// </summary>
    private Task<IReadOnlyList<ModelCatalogOption>> GetImageRouterModelsAsync(string outputType, CancellationToken cancellationToken)
    {
        return GetOrCreateAsync(
            "imagerouter:" + outputType,
            ExternalCacheTtl,
            async ct =>
            {
                // In a browser runtime no request is made; the fallback list is returned and
                // cached like a live result.
                if (OperatingSystem.IsBrowser())
                {
                    return GetImageRouterFallbackModels(outputType);
                }

                // The outputType is URL-escaped, at most 200 models are requested, and only the
                // name, price and inputs fields are asked for.
                var query = $"https://api.imagerouter.io/v2/models?outputType={Uri.EscapeDataString(outputType)}&limit=200&fields=name,price,inputs";
                using var request = new HttpRequestMessage(HttpMethod.Get, query);
                using var response = await _httpClient.SendAsync(request, ct);
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);

                // Accepts either a bare JSON array or an object with a "data" array; any other
                // shape gives no entries and thus the fallback list.
                var data = document.RootElement.ValueKind == JsonValueKind.Array
                    ? document.RootElement.EnumerateArray().ToArray()
                    : document.RootElement.TryGetProperty("data", out var arrayValue) && arrayValue.ValueKind == JsonValueKind.Array
                        ? arrayValue.EnumerateArray().ToArray()
                        : [];

                // Null results mark entries without an id; they are dropped before deduplication
                // by case-insensitive id and sorting by label, which here equals the id.
                var models = data
                    .Select(item =>
                    {
                        var id = GetString(item, "id");
                        if (string.IsNullOrWhiteSpace(id))
                        {
                            return null;
                        }

                        var name = GetString(item, "name");
                        // Label is always the raw id, while DisplayName is the trimmed name and is
                        // an empty string when the entry has none. Sizes and seconds are read from
                        // the same inputs object for both the option and the capability resolver,
                        // and the image and mask flags come from inputs.image and inputs.mask via
                        // GetBoolean.
                        return new ModelCatalogOption
                        {
                            Id = id,
                            Label = id,
                            DisplayName = name,
                            Provider = "imagerouter",
                            Mode = outputType,
                            SupportedSizes = GetStringArray(item, "inputs", "size"),
                            SupportedSeconds = GetStringArray(item, "inputs", "seconds"),
                            Capabilities = ImageRouterModelCapabilityResolver.Resolve(
                                id,
                                outputType,
                                supportsImageInput: GetBoolean(item, "inputs", "image"),
                                supportsMaskInput: GetBoolean(item, "inputs", "mask"),
                                supportedSizes: GetStringArray(item, "inputs", "size"),
                                supportedSeconds: GetStringArray(item, "inputs", "seconds")),
                            VendorPricing = GetImageRouterPricing(item)
                        };
                    })
                    .Where(option => option is not null)
                    .Cast<ModelCatalogOption>()
                    .GroupBy(option => option.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(option => option.Label, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // A response with no usable entries falls back to the static list for this output
                // type.
                return models.Length == 0 ? GetImageRouterFallbackModels(outputType) : models;
            },
            cancellationToken);
    }

    /// <summary>
    /// Any output type other than "video", in any letter case, gets the image fallback.
    /// </summary>
    private static IReadOnlyList<ModelCatalogOption> GetImageRouterFallbackModels(string outputType)
    {
        return string.Equals(outputType, "video", StringComparison.OrdinalIgnoreCase)
            ? ImageRouterVideoFallbackModels
            : ImageRouterImageFallbackModels;
    }

    private Task<IReadOnlyList<ModelCatalogOption>> GetOllamaModelsAsync(string? ollamaEndpoint, CancellationToken cancellationToken)
    {
        // The endpoint is normalized before building the key, so different spellings of one server
        // share a cache entry: "X/v1" and "X/api/" both become "X/api".
        var baseUrl = NormalizeOllamaApiBase(ollamaEndpoint);
        return GetOrCreateAsync(
            "ollama:" + baseUrl,
            OllamaCacheTtl,
            async ct =>
            {
                // Requests "/tags" under the API base. An unreachable server or HTTP error
                // propagates, so GetOrCreateAsync returns the last cached list for that base, or
                // an empty one.
                using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/tags");
                using var response = await _httpClient.SendAsync(request, ct);
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);

                // A response without a "models" array yields an empty list, which is cached for
                // OllamaCacheTtl like any other result.
                if (!document.RootElement.TryGetProperty("models", out var models) || models.ValueKind != JsonValueKind.Array)
                {
                    return [];
                }

                return models.EnumerateArray()
                    .Select(item =>
                    {
                        // Each model's name serves as id, label and display name; blank names are
                        // dropped and duplicates are removed case-insensitively.
                        var name = GetString(item, "name");
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            return null;
                        }

                        return new ModelCatalogOption
                        {
                            Id = name,
                            Label = name,
                            DisplayName = name,
                            Provider = "ollama",
                            Mode = "text"
                        };
                    })
                    .Where(option => option is not null)
                    .Cast<ModelCatalogOption>()
                    .GroupBy(option => option.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(option => option.Label, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            },
            cancellationToken);
    }

    private Task<IReadOnlyList<ModelCatalogOption>> GetGeminiTextModelsAsync(CancellationToken cancellationToken)
    {
        return GetOrCreateAsync(
            "gemini-cli:text",
            ExternalCacheTtl,
            async ct =>
            {
                try
                {
                    // With neither key variable set, the fallback list is returned without any
                    // request and is cached for ExternalCacheTtl, so setting a key takes effect
                    // only after that window or after a refresh.
                    var apiKey = ResolveGeminiApiKey();
                    if (string.IsNullOrWhiteSpace(apiKey))
                    {
                        return GeminiFallbackModels;
                    }

                    using var request = new HttpRequestMessage(HttpMethod.Get, "https://generativelanguage.googleapis.com/v1beta/models?pageSize=1000");
                    // The key is sent in the x-goog-api-key header rather than in the query
                    // string.
                    request.Headers.Add("x-goog-api-key", apiKey);

                    using var response = await _httpClient.SendAsync(request, ct);
                    response.EnsureSuccessStatusCode();
                    await using var stream = await response.Content.ReadAsStreamAsync(ct);
                    using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);

                    if (!document.RootElement.TryGetProperty("models", out var models) || models.ValueKind != JsonValueKind.Array)
                    {
                        return GeminiFallbackModels;
                    }

                    // Sorting on a boolean in descending order puts "gemini-3-flash-preview" first
                    // when present, then the rest by label.
                    var ordered = models.EnumerateArray()
                        .Select(item =>
                        {
                            var name = GetString(item, "name");
                            if (string.IsNullOrWhiteSpace(name))
                            {
                                return null;
                            }

                            // Only models listing generateContent among supportedGenerationMethods
                            // are kept.
                            if (!ContainsString(item, "supportedGenerationMethods", "generateContent"))
                            {
                                return null;
                            }

                            // Strips the "models/" resource prefix, so "models/gemini-2.5-pro"
                            // becomes "gemini-2.5-pro"; ids that then don't start with "gemini-",
                            // such as "models/embedding-001", are dropped.
                            var normalizedId = name.StartsWith("models/", StringComparison.OrdinalIgnoreCase)
                                ? name["models/".Length..]
                                : name;
                            if (!normalizedId.StartsWith("gemini-", StringComparison.OrdinalIgnoreCase))
                            {
                                return null;
                            }

                            var displayName = GetString(item, "displayName");
                            return new ModelCatalogOption
                            {
                                Id = normalizedId,
                                Label = BuildDisplayLabel(displayName, normalizedId),
                                DisplayName = string.IsNullOrWhiteSpace(displayName) ? normalizedId : displayName.Trim(),
                                Provider = "gemini-cli",
                                Mode = "text",
                                SupportsReasoning = false
                            };
                        })
                        .Where(option => option is not null)
                        .Cast<ModelCatalogOption>()
                        .GroupBy(option => option.Id, StringComparer.OrdinalIgnoreCase)
                        .Select(group => group.First())
                        .OrderByDescending(option => string.Equals(option.Id, "gemini-3-flash-preview", StringComparison.OrdinalIgnoreCase))
                        .ThenBy(option => option.Label, StringComparer.OrdinalIgnoreCase)
                        .ToArray();

                    return ordered.Length == 0 ? GeminiFallbackModels : ordered;
                }
                catch
                {
                    // Any failure, including a rejected key, gives the static Gemini list, and
                    // that list is then cached for ExternalCacheTtl.
                    return GeminiFallbackModels;
                }
            },
            cancellationToken);
    }

    /// <summary>
    /// Must produce the same keys the loaders use; the Ollama key goes through
    /// NormalizeOllamaApiBase exactly as in GetOllamaModelsAsync.
    /// </summary>
    private static string GetTextModelCacheKey(AiProvider provider, string? ollamaEndpoint)
    {
        return provider switch
        {
            AiProvider.LocalOllama => "ollama:" + NormalizeOllamaApiBase(ollamaEndpoint),
            AiProvider.OpenAiCodex => "codex:text",
            AiProvider.GoogleGeminiCli => "gemini-cli:text",
            _ => "openrouter:text"
        };
    }

    /// <summary>
    /// Returns null when no bridge is configured; forceRefresh selects RefreshRuntimeStatusAsync
    /// over GetRuntimeStatusAsync. Exceptions from the bridge propagate to the two callers, both of
    /// which catch them.
    /// </summary>
    private async Task<BridgeRuntimeStatus?> GetBridgeRuntimeStatusAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        return _bridgeService is null
            ? null
            : forceRefresh
                ? await _bridgeService.RefreshRuntimeStatusAsync(cancellationToken)
                : await _bridgeService.GetRuntimeStatusAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the static candidates plus, when the bridge reports an exec model that isn't already
    /// listed, that model at the front. The snapshot also carries the normalized runtime model,
    /// which is null when there is no bridge or the status call throws.
    /// </summary>
    private async Task<CodexCandidateSnapshot> GetCodexCandidateModelsAsync(
        CancellationToken cancellationToken,
        bool forceBridgeRefresh = false)
    {
        // Works on a copy of the static list, so Insert at the front doesn't change
        // CodexCandidateModels for later calls.
        var candidates = CodexCandidateModels.ToList();
        if (_bridgeService is null)
        {
            return new CodexCandidateSnapshot(candidates, null);
        }

        string? runtimeModel = null;
        try
        {
            var runtimeStatus = await GetBridgeRuntimeStatusAsync(forceBridgeRefresh, cancellationToken);
            // A missing status or exec model goes to AiSettings.NormalizeCodexTextModel with an
            // empty fallback; a blank result means nothing is inserted.
            runtimeModel = AiSettings.NormalizeCodexTextModel(runtimeStatus?.ExecModel, string.Empty);
            // The comparison is case-insensitive: an exec model "GPT-5.5" matches the existing
            // "gpt-5.5" and adds nothing, while an unlisted "gpt-5.7" is inserted first with
            // IsFallback set.
            if (!string.IsNullOrWhiteSpace(runtimeModel) &&
                !candidates.Any(option => string.Equals(option.Id, runtimeModel, StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Insert(0, BuildCodexTextModelOption(runtimeModel));
            }
        }
        catch
        {
            // Keep the static fallback list if the bridge runtime status is unavailable.
        }

        return new CodexCandidateSnapshot(candidates, runtimeModel);
    }

    /// <summary>
    /// Returns the bridge's available models as options, or an empty list when there is no bridge,
    /// the status is null, or the call throws. The empty result is what tells
    /// GetCodexTextModelsAsync to fall back to the candidates.
    /// </summary>
    private async Task<IReadOnlyList<ModelCatalogOption>> GetCodexAvailableModelCatalogAsync(
        CancellationToken cancellationToken,
        bool forceBridgeRefresh = false)
    {
        if (_bridgeService is null)
        {
            return Array.Empty<ModelCatalogOption>();
        }

        try
        {
            var runtimeStatus = await GetBridgeRuntimeStatusAsync(forceBridgeRefresh, cancellationToken);
            return BuildCodexTextModelOptions(runtimeStatus?.AvailableModels);
        }
        catch
        {
            return Array.Empty<ModelCatalogOption>();
        }
    }

    /// <summary>
    /// Sorts by ascending Priority and then by id, and groups on the trimmed id case-insensitively.
    /// GroupBy keeps first-seen order, so each surviving entry is the lowest-Priority duplicate and
    /// the output stays in priority order. For example, {"GPT-5.5 ", 1} and {"gpt-5.5", 2} collapse
    /// to the Priority 1 entry.
    /// </summary>
    private static IReadOnlyList<ModelCatalogOption> BuildCodexTextModelOptions(IEnumerable<BridgeCodexModelInfo>? models)
    {
        if (models is null)
        {
            return Array.Empty<ModelCatalogOption>();
        }

        return models
            .Where(model => !string.IsNullOrWhiteSpace(model.Id))
            .OrderBy(model => model.Priority)
            .ThenBy(model => model.Id, StringComparer.OrdinalIgnoreCase)
            .GroupBy(model => model.Id.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Select(model =>
            {
                // Ids are normalized after deduplication, and a blank normalized id drops the
                // entry. When the bridge gives no display name, BuildCodexModelLabel supplies it.
                var id = AiSettings.NormalizeCodexTextModel(model.Id, string.Empty);
                if (string.IsNullOrWhiteSpace(id))
                {
                    return null;
                }

                var displayName = string.IsNullOrWhiteSpace(model.DisplayName)
                    ? BuildCodexModelLabel(id)
                    : model.DisplayName.Trim();

                return new ModelCatalogOption
                {
                    Id = id,
                    Label = "OpenAI Codex - " + displayName,
                    DisplayName = displayName,
                    Provider = "codex",
                    Mode = "text",
                    SupportsReasoning = true
                };
            })
            .Where(option => option is not null)
            .Cast<ModelCatalogOption>()
            .ToArray();
    }

    /// <summary>
    /// Builds the option for a runtime exec model absent from the candidates; Label and DisplayName
    /// are the same generated text, and the option is flagged IsFallback like the static list.
    /// </summary>
    private static ModelCatalogOption BuildCodexTextModelOption(string id)
    {
        var displayName = BuildCodexModelLabel(id);
        return new ModelCatalogOption
        {
            Id = id,
            Label = displayName,
            DisplayName = displayName,
            Provider = "codex",
            Mode = "text",
            SupportsReasoning = true,
            IsFallback = true
        };
    }

    /// <summary>
    /// Upper-cases everything after a "gpt-" prefix, so "gpt-5.4-mini" gives "OpenAI Codex -
    /// GPT-5.4-MINI". Other ids keep their case, so "o3" gives "OpenAI Codex - o3".
    /// </summary>
    private static string BuildCodexModelLabel(string id)
    {
        if (!id.StartsWith("gpt-", StringComparison.OrdinalIgnoreCase))
        {
            return "OpenAI Codex - " + id;
        }

        var suffix = id[4..];
        return "OpenAI Codex - GPT-" + suffix.ToUpperInvariant();
    }

    /// <summary>
    /// A hit requires an entry whose expiry is still in the future. Expired entries stay in the
    /// dictionary until overwritten or evicted and serve as the stale value on failure. Concurrent
    /// misses on the same key each run the factory, and the last one to finish overwrites the
    /// entry.
    /// </summary>
    private async Task<IReadOnlyList<ModelCatalogOption>> GetOrCreateAsync(
        string cacheKey,
        TimeSpan ttl,
        Func<CancellationToken, Task<IReadOnlyList<ModelCatalogOption>>> factory,
        CancellationToken cancellationToken)
    {
        if (_cache.TryGetValue(cacheKey, out var cached) && cached.ExpiresUtc > DateTimeOffset.UtcNow)
        {
            return cached.Options;
        }

        try
        {
            var options = await factory(cancellationToken);
            // Every successful result is stored, including empty lists and fallbacks, stamped with
            // the current time plus ttl; a load finishing at time T with OllamaCacheTtl expires at
            // T + 30 s.
            _cache[cacheKey] = new CacheEntry(options, DateTimeOffset.UtcNow.Add(ttl));
            return options;
        }
        catch
        {
            // Failures are not cached, so the next call retries the factory; meanwhile the caller
            // gets the expired list if one exists, otherwise an empty array.
            return cached?.Options ?? Array.Empty<ModelCatalogOption>();
        }
    }

    /// <summary>
    /// Checks, in order, architecture.input_modalities, the top-level input_modalities and the
    /// "modality" string. For a modality such as "text+image-&gt;text", only the part before
    /// "-&gt;" is searched.
    /// </summary>
    private static bool SupportsTextInput(JsonElement item)
    {
        if (item.TryGetProperty("architecture", out var architecture) &&
            ContainsString(architecture, "input_modalities", "text"))
        {
            return true;
        }

        if (ContainsString(item, "input_modalities", "text"))
        {
            return true;
        }

        var modality = GetString(item, "modality");
        var inputSide = InputSide(modality);
        if (inputSide.Length > 0)
        {
            return ContainsAnyToken(inputSide, "text");
        }

        // When there is no input side, as in "text" or "->text", the whole string is searched by
        // substring, so "->text" still passes.
        return ContainsAnyToken(modality, "text");
    }

    /// <summary>
    /// Only explicit output_modalities arrays count here; the modality string is not consulted for
    /// text output.
    /// </summary>
    private static bool SupportsTextOutput(JsonElement item)
    {
        if (item.TryGetProperty("architecture", out var architecture) &&
            ContainsString(architecture, "output_modalities", "text"))
        {
            return true;
        }

        return ContainsString(item, "output_modalities", "text");
    }

    /// <summary>
    /// All three checks must hold. An item with output_modalities ["text","image"] passes
    /// SupportsTextOutput but HasMediaOutputModality rejects it, so multimodal generators are left
    /// out of the chat list.
    /// </summary>
    private static bool SupportsTextChatModel(JsonElement item)
    {
        return SupportsTextInput(item) && SupportsTextOutput(item) && !HasMediaOutputModality(item);
    }

    /// <summary>
    /// The item itself is checked first; architecture is consulted only when it is a JSON object.
    /// </summary>
    private static bool HasMediaOutputModality(JsonElement item)
    {
        if (HasMediaOutputModalityInElement(item))
        {
            return true;
        }

        return item.TryGetProperty("architecture", out var architecture) &&
            architecture.ValueKind == JsonValueKind.Object &&
            HasMediaOutputModalityInElement(architecture);
    }

    /// <summary>
    /// Media output means an image, video or audio entry in output_modalities, or one of those
    /// words in the output side of "modality"; "text-&gt;text+image" has the output side
    /// "text+image" and counts as media.
    /// </summary>
    private static bool HasMediaOutputModalityInElement(JsonElement item)
    {
        return ContainsAnyString(item, "output_modalities", "image", "video", "audio") ||
            ContainsAnyToken(OutputSide(GetString(item, "modality")), "image", "video", "audio");
    }

    /// <summary>
    /// Returns the trimmed text after the first "-&gt;", or empty when there is no arrow or nothing
    /// follows it, as in "text-&gt;".
    /// </summary>
    private static string OutputSide(string? modality)
    {
        var normalized = (modality ?? string.Empty).Trim();
        var split = normalized.IndexOf("->", StringComparison.Ordinal);
        return split < 0 || split >= normalized.Length - 2 ? string.Empty : normalized[(split + 2)..].Trim();
    }

    /// <summary>
    /// Returns the trimmed text before the first "-&gt;", or empty when there is no arrow or the
    /// arrow sits at the start, as in "-&gt;text".
    /// </summary>
    private static string InputSide(string? modality)
    {
        var normalized = (modality ?? string.Empty).Trim();
        var split = normalized.IndexOf("->", StringComparison.Ordinal);
        return split <= 0 ? string.Empty : normalized[..split].Trim();
    }

    /// <summary>
    /// Exact, case-insensitive match on any element of an array property; a missing property or a
    /// non-array gives false.
    /// </summary>
    private static bool ContainsString(JsonElement item, string propertyName, string expected)
    {
        if (!item.TryGetProperty(propertyName, out var values) || values.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var value in values.EnumerateArray())
        {
            if (string.Equals(value.GetString(), expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Works like ContainsString but accepts several candidates and skips non-string elements
    /// instead of reading them.
    /// </summary>
    private static bool ContainsAnyString(JsonElement item, string propertyName, params string[] expected)
    {
        if (!item.TryGetProperty(propertyName, out var values) || values.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var value in values.EnumerateArray())
        {
            var text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            if (text is null)
            {
                continue;
            }

            foreach (var candidate in expected)
            {
                if (string.Equals(text, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Matches by substring, not whole words, so "text+image" matches "image"; a null or blank
    /// value never matches.
    /// </summary>
    private static bool ContainsAnyToken(string? value, params string[] expected)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (var candidate in expected)
        {
            if (value.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Missing, non-string or null properties all read as an empty string, and strings are trimmed,
    /// so callers only need IsNullOrWhiteSpace checks.
    /// </summary>
    private static string GetString(JsonElement item, string propertyName)
    {
        return item.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Reads item[objectProperty][arrayProperty]. Strings are trimmed, numbers are kept as raw JSON
    /// text, other kinds and blanks are dropped, and duplicates are removed case-insensitively in
    /// first-seen order. For example, [5, "5", "auto", null] gives ["5", "auto"]. A missing or
    /// wrongly typed level yields an empty array.
    /// </summary>
    private static IReadOnlyList<string> GetStringArray(JsonElement item, string objectPropertyName, string arrayPropertyName)
    {
        if (!item.TryGetProperty(objectPropertyName, out var objectValue)
            || objectValue.ValueKind != JsonValueKind.Object
            || !objectValue.TryGetProperty(arrayPropertyName, out var arrayValue)
            || arrayValue.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        return arrayValue.EnumerateArray()
            .Select(entry => entry.ValueKind switch
            {
                JsonValueKind.String => entry.GetString()?.Trim(),
                JsonValueKind.Number => entry.GetRawText().Trim(),
                _ => null
            })
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()!;
    }

    /// <summary>
    /// Returns true only for a JSON true or a string that bool.TryParse reads as true, such as
    /// "True". Missing values, numbers and unparseable strings all read as false.
    /// </summary>
    private static bool GetBoolean(JsonElement item, string objectPropertyName, string propertyName)
    {
        if (!item.TryGetProperty(objectPropertyName, out var objectValue)
            || objectValue.ValueKind != JsonValueKind.Object
            || !objectValue.TryGetProperty(propertyName, out var boolValue))
        {
            return false;
        }

        return boolValue.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(boolValue.GetString(), out var parsed) => parsed,
            _ => false
        };
    }

    /// <summary>
    /// GEMINI_API_KEY takes precedence over GOOGLE_API_KEY; blank values are skipped, the result is
    /// trimmed, and null is returned when neither is set.
    /// </summary>
    private static string? ResolveGeminiApiKey()
    {
        foreach (var candidate in new[]
        {
            Environment.GetEnvironmentVariable("GEMINI_API_KEY"),
            Environment.GetEnvironmentVariable("GOOGLE_API_KEY")
        })
        {
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the prompt, completion and request prices from the "pricing" object. Returns null when
    /// the object is missing or none of the three parses, so a model with partial pricing still
    /// gets a snapshot with the missing parts null. FetchedAt marks parse time, so a cached entry
    /// keeps its original stamp until reloaded.
    /// </summary>
    private static VendorPricingSnapshot? GetOpenRouterPricing(JsonElement item)
    {
        if (!item.TryGetProperty("pricing", out var pricingValue) || pricingValue.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var prompt = GetDecimal(pricingValue, "prompt");
        var completion = GetDecimal(pricingValue, "completion");
        var request = GetDecimal(pricingValue, "request");

        if (prompt is null && completion is null && request is null)
        {
            return null;
        }

        return new VendorPricingSnapshot
        {
            PromptUsdPerToken = prompt,
            CompletionUsdPerToken = completion,
            RequestUsd = request,
            Source = "openrouter",
            FetchedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Same approach for ImageRouter's "price" object, reading min, average and max.
    /// </summary>
    private static VendorPricingSnapshot? GetImageRouterPricing(JsonElement item)
    {
        if (!item.TryGetProperty("price", out var priceValue) || priceValue.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var min = GetDecimal(priceValue, "min");
        var average = GetDecimal(priceValue, "average");
        var max = GetDecimal(priceValue, "max");

        if (min is null && average is null && max is null)
        {
            return null;
        }

        return new VendorPricingSnapshot
        {
            MinUsd = min,
            AverageUsd = average,
            MaxUsd = max,
            Source = "imagerouter",
            FetchedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Accepts JSON numbers or numeric strings. Strings are parsed with NumberStyles.Any in the
    /// invariant culture, so both "0.000003" and "1e-6" parse. Numbers outside the decimal range
    /// make GetDecimal throw, which is caught and becomes null, as do other kinds such as null or
    /// objects.
    /// </summary>
    private static decimal? GetDecimal(JsonElement item, string propertyName)
    {
        if (!item.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        try
        {
            return value.ValueKind switch
            {
                JsonValueKind.String when decimal.TryParse(value.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) => parsed,
                JsonValueKind.Number => value.GetDecimal(),
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Combines name and id unless they match: "Claude Sonnet 4.5" with
    /// "anthropic/claude-sonnet-4.5" gives "Claude Sonnet 4.5 (anthropic/claude-sonnet-4.5)". A
    /// blank name, or one equal to the id ignoring case, gives just the id.
    /// </summary>
    private static string BuildDisplayLabel(string? name, string id)
    {
        return string.IsNullOrWhiteSpace(name) || string.Equals(name.Trim(), id.Trim(), StringComparison.OrdinalIgnoreCase)
            ? id
            : name.Trim() + " (" + id.Trim() + ")";
    }

    /// <summary>
    /// Turns the accepted endpoint forms into an API base ending in "/api". A blank value uses the
    /// built-in local default, trailing slashes are removed, and at most one of
    /// "/v1/chat/completions", "/v1" or "/api" is stripped before "/api" is appended. For example,
    /// "X/v1/chat/completions/" and "X/api" both give "X/api".
    /// </summary>
    private static string NormalizeOllamaApiBase(string? endpoint)
    {
        var normalized = string.IsNullOrWhiteSpace(endpoint)
            ? "http://localhost:11434"
            : endpoint.Trim();

        normalized = normalized.TrimEnd('/');
        if (normalized.EndsWith("/v1/chat/completions", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^"/v1/chat/completions".Length];
        }
        else if (normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^"/v1".Length];
        }
        else if (normalized.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[..^"/api".Length];
        }

        return normalized + "/api";
    }

    /// <summary>
    /// Pairs the options with their absolute expiry; entries are replaced whole, never mutated.
    /// </summary>
    private sealed record CacheEntry(IReadOnlyList<ModelCatalogOption> Options, DateTimeOffset ExpiresUtc);
    /// <summary>
    /// Holds the candidate list together with the normalized runtime exec model it was built with,
    /// which is null when unknown.
    /// </summary>
    private sealed record CodexCandidateSnapshot(
        IReadOnlyList<ModelCatalogOption> Models,
        string? RuntimeModel);
}
