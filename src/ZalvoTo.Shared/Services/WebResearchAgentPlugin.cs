/*
 * Bundles ten agent tools for web search, page fetching, file download, structured extraction,
 * evidence saving and a compact text browser into one plugin. Each tool reads loosely typed
 * arguments through the shared static helpers. It then calls the optional IBridgeService, or, when
 * there is none, falls back to local helpers that use the HttpClient. The five browser tools share
 * one in-memory BrowserSessionStore, so a session opened by one tool is visible to the others. The
 * three file-oriented tools share one ExternalToolBroker. Results come back as indented JSON text,
 * and caught failures come back as strings that start with "Error".
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Plugin entry point. It owns the tool list and the prompt text that tells the model how to chain
/// the tools, and it is switched off only for the PureLLM execution mode.
/// </summary>
public sealed class WebResearchAgentPlugin : IAgentPlugin
{
    /// <summary>
    /// Built once in the constructor and handed out unchanged by GetTools, so every caller sees the
    /// same tool instances and the state they share.
    /// </summary>
    private readonly IReadOnlyList<IAgentTool> _tools;
    /// <summary>
    /// The single session store shared by every browser tool. Each browser call prefers the bridge,
    /// so the store is only consulted when no bridge service is supplied.
    /// </summary>
    private readonly BrowserSessionStore _browserSessionStore = new();

    public WebResearchAgentPlugin(HttpClient httpClient, IBridgeService? bridgeService = null)
    {
        // One broker is shared by Download.File, Extract.Structured and Evidence.Save. Those three
        // always go through it, whether or not a bridge exists, and they call the bridge directly
        // only for trace events.
        var externalBroker = new ExternalToolBroker(httpClient, bridgeService);

        // GetTools reports the tools in this order. Every tool that takes the store receives this
        // same instance.
        _tools = new IAgentTool[]
        {
            new WebSearchTool(httpClient, bridgeService),
            new WebFetchPageTool(httpClient, bridgeService),
            new DownloadFileTool(externalBroker, bridgeService),
            new ExtractStructuredTool(externalBroker, bridgeService),
            new EvidenceSaveTool(externalBroker, bridgeService),
            new BrowserActionbookTool(httpClient, bridgeService, _browserSessionStore),
            new BrowserOpenTool(httpClient, bridgeService, _browserSessionStore),
            new BrowserSnapshotTool(bridgeService, _browserSessionStore),
            new BrowserExtractTool(bridgeService, _browserSessionStore),
            new BrowserActTool(httpClient, bridgeService, _browserSessionStore)
        };
    }

    public string PluginId => "WebResearch";
    public string DisplayName => "Web Research";
    public int PromptPriority => 150;

    /// <summary>
    /// There is nothing to prepare, because the tools are fully built in the constructor, so
    /// initialization completes at once.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public IEnumerable<IAgentTool> GetTools() => _tools;

    /// <summary>
    /// The tool names in this text mirror the Name properties below, so renaming a tool means
    /// editing this text to keep them in step.
    /// </summary>
    public string GetPromptFragment()
        => """
Web research and compact browser tools are available when enabled:
- Web.Search: search the public web by query and return ranked titles, URLs, and snippets.
- Web.FetchPage: fetch a specific URL and extract readable text from the page.
- Download.File: download a reusable external file into the shared evidence cache under .ai/external.
- Extract.Structured: turn raw text, a saved file, or a fetched page into summary/facts/dates/links/pricing fields.
- Evidence.Save: persist a citation-ready evidence record with source URL, excerpt, metadata, and structured extraction.
- Browser.Actionbook: run a low-token browser workflow for common templates such as market, landing, pricing, docs, search, form, or login.
- Browser.Open: open a URL into a compact browser session with ref ids.
- Browser.Snapshot: get a low-token snapshot of headings, links, buttons, inputs, and a short readable summary.
- Browser.Extract: extract targeted scopes such as main, hero, headings, links, pricing, faq, cta, or forms.
- Browser.Act: follow a link ref, click a button ref, type into an input ref, or navigate/submit without dumping the full page again.

For factual or market/external tasks, use this flow by default:
1. Web.Search to discover candidates.
2. Web.FetchPage or Browser.Actionbook on the strongest URL, depending on whether the page needs interaction.
3. Extract.Structured to condense the evidence into facts, dates, links, or pricing.
4. Evidence.Save to persist the source, excerpt, and structured facts once the page matters to the mission.
5. Use Download.File only when you need a reusable asset such as a PDF, release artifact, image, or source bundle.
6. Fall back to Browser.Open / Browser.Snapshot / Browser.Extract / Browser.Act only when you need manual control.

Prefer Browser.Actionbook and Browser.Snapshot/Extract over dumping raw page text. Use Web.FetchPage when a direct readable fetch is sufficient, then Extract.Structured before you save evidence.
Keep raw browsing in working memory, but save durable evidence records with URLs and timestamps whenever a source materially informs the mission.
""";

    /// <summary>
    /// The plugin is active in every mode except PureLLM, compared case-insensitively. A null mode
    /// string is not equal to PureLLM, so the plugin stays active for it.
    /// </summary>
    public bool IsActiveForMode(string executionMode)
        => !string.Equals(executionMode, "PureLLM", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the value's ToString form, so the number 5 becomes "5" and a JsonElement string
    /// yields its unquoted text. A missing key and a null value both give null.
    /// </summary>
    private static string? TryGetString(IReadOnlyDictionary<string, object> arguments, string key)
    {
        if (!arguments.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        return value.ToString();
    }

    /// <summary>
    /// Coerces numeric arguments of several runtime types to int and falls back to parsing the text
    /// form. Fractional numbers are truncated, so 3.9 becomes 3. A JsonElement number matches none
    /// of the typed cases and is parsed from its raw text, so 5 parses but 5.0 does not and yields
    /// defaultValue.
    /// </summary>
    private static int TryGetInt(IReadOnlyDictionary<string, object> arguments, string key, int defaultValue)
    {
        if (!arguments.TryGetValue(key, out var value) || value is null)
        {
            return defaultValue;
        }

        return value switch
        {
            int intValue => intValue,
            long longValue => (int)longValue,
            double doubleValue => (int)doubleValue,
            float floatValue => (int)floatValue,
            _ => int.TryParse(value.ToString(), out var parsed) ? parsed : defaultValue
        };
    }

    /// <summary>
    /// Accepts real booleans, strings that bool.TryParse understands regardless of case such as
    /// "True", and JsonElement true or false literals. Anything else gives defaultValue, including
    /// "yes", the number 1, or a JsonElement holding the string "true".
    /// </summary>
    private static bool TryGetBool(IReadOnlyDictionary<string, object> arguments, string key, bool defaultValue)
    {
        if (!arguments.TryGetValue(key, out var value) || value is null)
        {
            return defaultValue;
        }

        return value switch
        {
            bool boolValue => boolValue,
            string stringValue when bool.TryParse(stringValue, out var parsed) => parsed,
            JsonElement jsonElement when jsonElement.ValueKind == JsonValueKind.True => true,
            JsonElement jsonElement when jsonElement.ValueKind == JsonValueKind.False => false,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Flattens an object argument into a case-insensitive string map. It tries shapes in order: a
    /// JSON object, then read-only and mutable object dictionaries, then a string dictionary. Any
    /// other shape yields an empty map rather than null. A Dictionary&lt;string, object&gt; is
    /// caught by the read-only branch first, because it implements both interfaces.
    /// </summary>
    private static Dictionary<string, string> TryGetStringMap(IReadOnlyDictionary<string, object> arguments, string key)
    {
        if (!arguments.TryGetValue(key, out var value) || value is null)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // Nested values keep their JSON text, so {"a":{"b":1}} stores a as {"b":1}. Keys that
        // differ only in case overwrite each other here, and the later one wins.
        if (value is JsonElement jsonElement && jsonElement.ValueKind == JsonValueKind.Object)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in jsonElement.EnumerateObject())
            {
                map[property.Name] = property.Value.ToString();
            }

            return map;
        }

        // Null values become empty strings. ToDictionary throws ArgumentException if two keys
        // collide under the case-insensitive comparer, unlike the JSON branch above.
        if (value is IReadOnlyDictionary<string, object> readOnlyMap)
        {
            return readOnlyMap.ToDictionary(
                item => item.Key,
                item => item.Value?.ToString() ?? string.Empty,
                StringComparer.OrdinalIgnoreCase);
        }

        if (value is IDictionary<string, object> mutableMap)
        {
            return mutableMap.ToDictionary(
                item => item.Key,
                item => item.Value?.ToString() ?? string.Empty,
                StringComparer.OrdinalIgnoreCase);
        }

        // A Dictionary<string, string> reaches only this branch. The dictionary interfaces are not
        // covariant, so the earlier object-valued checks do not match it.
        if (value is IDictionary<string, string> stringMap)
        {
            return new Dictionary<string, string>(stringMap, StringComparer.OrdinalIgnoreCase);
        }

        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rebuilds a StructuredExtractionResult from whatever shape the argument arrived in. Any
    /// deserialization failure is swallowed and reported as null, so a malformed structured
    /// argument is dropped instead of failing the call.
    /// </summary>
    private static StructuredExtractionResult? TryGetStructuredExtraction(IReadOnlyDictionary<string, object> arguments, string key)
    {
        if (!arguments.TryGetValue(key, out var value) || value is null)
        {
            return null;
        }

        try
        {
            // The last case round-trips an arbitrary object through JSON text. A whitespace-only
            // string skips the string case and lands there. It serializes to a JSON string
            // literal, which cannot bind to the result type, so the catch returns null.
            return value switch
            {
                StructuredExtractionResult structured => structured,
                JsonElement jsonElement => JsonSerializer.Deserialize<StructuredExtractionResult>(jsonElement.GetRawText()),
                string serialized when !string.IsNullOrWhiteSpace(serialized) => JsonSerializer.Deserialize<StructuredExtractionResult>(serialized),
                _ => JsonSerializer.Deserialize<StructuredExtractionResult>(JsonSerializer.Serialize(value))
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Picks the first argument that is neither null nor whitespace, or returns empty when none is.
    /// It is called with path, url and "inline-text", so the trace label prefers a file path, then
    /// a URL, then the literal fallback.
    /// </summary>
    private static string FirstNonEmptyForTool(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    /// <summary>
    /// Sends one trace event through the bridge when one is present and otherwise does nothing. Any
    /// exception from the bridge is swallowed, cancellation included, so tracing never changes a
    /// tool's result.
    /// </summary>
    private static async Task TraceToolAsync(
        IBridgeService? bridgeService,
        string toolName,
        string stage,
        string summary,
        IReadOnlyDictionary<string, string>? details,
        CancellationToken cancellationToken)
    {
        if (bridgeService is null)
        {
            return;
        }

        try
        {
            await bridgeService.LogToolTraceAsync(toolName, stage, summary, details, cancellationToken);
        }
        catch
        {
            // Trace telemetry is best-effort.
        }
    }

    /// <summary>
    /// Reduces text to its first non-empty trimmed line and caps it at maxLength characters,
    /// counting a trailing ellipsis. With the default 120, a 150-character line keeps its first 117
    /// characters, with trailing spaces trimmed, plus "...". Null becomes an empty string.
    /// </summary>
    private static string SummarizeForTrace(string? value, int maxLength = 120)
    {
        var text = (value ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? string.Empty;

        if (text.Length <= maxLength)
        {
            return text;
        }

        // Math.Max guards against a maxLength below 3, where the slice would otherwise get a
        // negative length. Such a call returns just "...".
        return text[..Math.Max(0, maxLength - 3)].TrimEnd() + "...";
    }

    /// <summary>
    /// Runs a search through the bridge or, without one, through WebResearchHelper, and renders the
    /// ranked results as JSON.
    /// </summary>
    private sealed class WebSearchTool : IAgentTool
    {
        private readonly HttpClient _httpClient;
        private readonly IBridgeService? _bridgeService;

        public WebSearchTool(HttpClient httpClient, IBridgeService? bridgeService)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _bridgeService = bridgeService;
        }

        public string Name => "Web.Search";
        public string Description => "Search the public web. Args: query (string, required), maxResults (int, optional, default: 5).";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            var query = TryGetString(arguments, "query");
            if (string.IsNullOrWhiteSpace(query))
            {
                return "Error: 'query' argument required";
            }

            // maxResults is kept within 1 to 8. A request for 20 asks for 8, and 0 or a negative
            // number asks for 1. The reported count reflects the items the backend actually
            // returned.
            var maxResults = Math.Clamp(TryGetInt(arguments, "maxResults", 5), 1, 8);

            try
            {
                // Without a bridge, the local helper searches with the shared HttpClient. With a
                // bridge, the bridge handles the search alone.
                var search = _bridgeService is null
                    ? await WebResearchHelper.SearchAsync(_httpClient, query, maxResults, cancellationToken)
                    : await _bridgeService.SearchWebAsync(query, maxResults, cancellationToken);

                // The order field numbers results from 1 in the backend's ranking, which matches
                // the 1-based resultIndex used by Browser.Actionbook.
                return JsonSerializer.Serialize(new
                {
                    query = search.Query,
                    source = search.Source,
                    count = search.Items.Count,
                    retrievedAt = search.RetrievedAt,
                    results = search.Items.Select((item, index) => new
                    {
                        order = index + 1,
                        title = item.Title,
                        url = item.Url,
                        snippet = item.Snippet
                    })
                }, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                // Any exception becomes an error string carrying only its message, so the agent
                // sees the failure as tool output.
                return $"Error searching web: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Fetches one URL as readable text through the bridge or WebResearchHelper. A null page from
    /// either path is reported as an error that names the URL.
    /// </summary>
    private sealed class WebFetchPageTool : IAgentTool
    {
        private readonly HttpClient _httpClient;
        private readonly IBridgeService? _bridgeService;

        public WebFetchPageTool(HttpClient httpClient, IBridgeService? bridgeService)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _bridgeService = bridgeService;
        }

        public string Name => "Web.FetchPage";
        public string Description => "Fetch a web page and extract readable text. Args: url (string, required), maxChars (int, optional, default: 12000).";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            var url = TryGetString(arguments, "url");
            if (string.IsNullOrWhiteSpace(url))
            {
                return "Error: 'url' argument required";
            }

            // maxChars is forced into the range 1,000 to 20,000 before the fetch. A value of 500
            // is raised to 1,000 and 50,000 is lowered to 20,000. The page's truncated flag is
            // passed through unchanged.
            var maxChars = Math.Clamp(TryGetInt(arguments, "maxChars", 12_000), 1_000, 20_000);

            try
            {
                var page = _bridgeService is null
                    ? await WebResearchHelper.FetchPageAsync(_httpClient, url, maxChars, cancellationToken)
                    : await _bridgeService.FetchWebPageAsync(url, maxChars, cancellationToken);

                if (page is null)
                {
                    return $"Error: Failed to fetch page: {url}";
                }

                return JsonSerializer.Serialize(new
                {
                    url = page.Url,
                    title = page.Title,
                    source = page.Source,
                    contentType = page.ContentType,
                    truncated = page.Truncated,
                    retrievedAt = page.RetrievedAt,
                    content = page.Content
                }, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                return $"Error fetching page: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Downloads through the shared broker and brackets the work with start, complete and error
    /// trace events. fileName and relativeDirectory are passed on as given, null included.
    /// </summary>
    private sealed class DownloadFileTool : IAgentTool
    {
        private readonly ExternalToolBroker _externalBroker;
        private readonly IBridgeService? _bridgeService;

        public DownloadFileTool(ExternalToolBroker externalBroker, IBridgeService? bridgeService)
        {
            _externalBroker = externalBroker ?? throw new ArgumentNullException(nameof(externalBroker));
            _bridgeService = bridgeService;
        }

        public string Name => "Download.File";
        public string Description => "Download an external file into the shared evidence cache. Args: url (string, required), fileName (string, optional), relativeDirectory (string, optional).";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            var url = TryGetString(arguments, "url");
            if (string.IsNullOrWhiteSpace(url))
            {
                return "Error: 'url' argument required";
            }

            var fileName = TryGetString(arguments, "fileName");
            var relativeDirectory = TryGetString(arguments, "relativeDirectory");

            // The start trace is sent before the try block. TraceToolAsync swallows its own
            // errors, so a failed trace cannot skip the download.
            await TraceToolAsync(
                _bridgeService,
                Name,
                "start",
                SummarizeForTrace(url),
                new Dictionary<string, string>
                {
                    ["url"] = url
                },
                cancellationToken);

            try
            {
                var result = await _externalBroker.DownloadFileAsync(url, fileName, relativeDirectory, cancellationToken);
                // The completion trace uses the stored file name as its summary and records the
                // path and the size in bytes as details.
                await TraceToolAsync(
                    _bridgeService,
                    Name,
                    "complete",
                    result.FileName,
                    new Dictionary<string, string>
                    {
                        ["path"] = result.Path,
                        ["bytes"] = result.SizeBytes.ToString()
                    },
                    cancellationToken);

                return JsonSerializer.Serialize(new
                {
                    url = result.Url,
                    fileName = result.FileName,
                    path = result.Path,
                    contentType = result.ContentType,
                    sizeBytes = result.SizeBytes,
                    sha256 = result.Sha256,
                    retrievedAt = result.RetrievedAtUtc
                }, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                // On failure, only the first line of the message, at most 120 characters, goes to
                // the trace. The full message is returned to the caller.
                await TraceToolAsync(
                    _bridgeService,
                    Name,
                    "error",
                    SummarizeForTrace(ex.Message),
                    new Dictionary<string, string>
                    {
                        ["url"] = url
                    },
                    cancellationToken);
                return $"Error downloading file: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Condenses inline text, a saved file or a URL into structured fields through the shared
    /// broker, with start, complete and error traces around the call.
    /// </summary>
    private sealed class ExtractStructuredTool : IAgentTool
    {
        private readonly ExternalToolBroker _externalBroker;
        private readonly IBridgeService? _bridgeService;

        public ExtractStructuredTool(ExternalToolBroker externalBroker, IBridgeService? bridgeService)
        {
            _externalBroker = externalBroker ?? throw new ArgumentNullException(nameof(externalBroker));
            _bridgeService = bridgeService;
        }

        public string Name => "Extract.Structured";
        public string Description => "Extract structured facts from text, a saved file, or a URL. Args: text (string, optional), path (string, optional), url (string, optional), schema (string, optional: summary|facts|pricing|release_notes|links), maxFacts (int, optional, default: 8).";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            var text = TryGetString(arguments, "text");
            var path = TryGetString(arguments, "path");
            var url = TryGetString(arguments, "url");
            var schema = TryGetString(arguments, "schema");
            // maxFacts is held to 1 through 12, so a request for 20 becomes 12 and one for 0
            // becomes 1.
            var maxFacts = Math.Clamp(TryGetInt(arguments, "maxFacts", 8), 1, 12);

            // At least one of text, path or url must be non-blank. When several are given, all
            // three are handed to the broker unchanged.
            if (string.IsNullOrWhiteSpace(text) && string.IsNullOrWhiteSpace(path) && string.IsNullOrWhiteSpace(url))
            {
                return "Error: one of 'text', 'path', or 'url' argument required";
            }

            // The trace labels the source by path, then url, then "inline-text". It shows "facts"
            // when no schema was given, although the broker itself receives the null schema.
            await TraceToolAsync(
                _bridgeService,
                Name,
                "start",
                SummarizeForTrace(schema),
                new Dictionary<string, string>
                {
                    ["source"] = FirstNonEmptyForTool(path, url, "inline-text"),
                    ["schema"] = schema ?? "facts"
                },
                cancellationToken);

            try
            {
                var result = await _externalBroker.ExtractStructuredAsync(text, path, url, schema, maxFacts, cancellationToken);
                // Only the counts of facts, dates and links are traced, not their contents. The
                // summary is cut to its first line.
                await TraceToolAsync(
                    _bridgeService,
                    Name,
                    "complete",
                    SummarizeForTrace(result.Summary),
                    new Dictionary<string, string>
                    {
                        ["facts"] = result.Facts.Count.ToString(),
                        ["dates"] = result.Dates.Count.ToString(),
                        ["links"] = result.Links.Count.ToString()
                    },
                    cancellationToken);

                return JsonSerializer.Serialize(new
                {
                    schema = result.Schema,
                    sourceType = result.SourceType,
                    sourceUrl = result.SourceUrl,
                    sourcePath = result.SourcePath,
                    title = result.Title,
                    summary = result.Summary,
                    facts = result.Facts,
                    dates = result.Dates,
                    links = result.Links,
                    prices = result.Prices,
                    charCount = result.CharCount,
                    extractedAtUtc = result.ExtractedAtUtc
                }, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                // The error trace carries no details map, only the shortened message.
                await TraceToolAsync(
                    _bridgeService,
                    Name,
                    "error",
                    SummarizeForTrace(ex.Message),
                    null,
                    cancellationToken);
                return $"Error extracting structured data: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Builds an EvidenceSaveRequest from optional arguments and persists it through the broker. No
    /// argument is checked here, so even an empty argument set reaches the broker.
    /// </summary>
    private sealed class EvidenceSaveTool : IAgentTool
    {
        private readonly ExternalToolBroker _externalBroker;
        private readonly IBridgeService? _bridgeService;

        public EvidenceSaveTool(ExternalToolBroker externalBroker, IBridgeService? bridgeService)
        {
            _externalBroker = externalBroker ?? throw new ArgumentNullException(nameof(externalBroker));
            _bridgeService = bridgeService;
        }

        public string Name => "Evidence.Save";
        public string Description => "Persist a source-backed evidence record in the shared cache. Args: title (string, optional), kind (string, optional), query (string, optional), sourceUrl (string, optional), sourcePath (string, optional), excerpt (string, optional), notes (string, optional), relativeDirectory (string, optional), structured (object, optional), metadata (object, optional).";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            // Kind falls back to "evidence" only when the argument is missing or null, so an empty
            // string passes through as empty. Structured and Metadata use the tolerant helpers. A
            // malformed structured value becomes null and an unusable metadata value becomes an
            // empty map.
            var request = new EvidenceSaveRequest
            {
                Title = TryGetString(arguments, "title"),
                Kind = TryGetString(arguments, "kind") ?? "evidence",
                Query = TryGetString(arguments, "query"),
                SourceUrl = TryGetString(arguments, "sourceUrl"),
                SourcePath = TryGetString(arguments, "sourcePath"),
                Excerpt = TryGetString(arguments, "excerpt"),
                Notes = TryGetString(arguments, "notes"),
                RelativeDirectory = TryGetString(arguments, "relativeDirectory"),
                Structured = TryGetStructuredExtraction(arguments, "structured"),
                Metadata = TryGetStringMap(arguments, "metadata")
            };

            // The summary prefers the title, then the source URL, then the source path. It chains
            // them with ??, so an empty title is not skipped.
            await TraceToolAsync(
                _bridgeService,
                Name,
                "start",
                SummarizeForTrace(request.Title ?? request.SourceUrl ?? request.SourcePath),
                new Dictionary<string, string>
                {
                    ["kind"] = request.Kind
                },
                cancellationToken);

            try
            {
                var record = await _externalBroker.SaveEvidenceAsync(request, cancellationToken);
                // The completion trace summary uses the saved record's title or, when that is
                // null, its excerpt.
                await TraceToolAsync(
                    _bridgeService,
                    Name,
                    "complete",
                    SummarizeForTrace(record.Title ?? record.Excerpt),
                    new Dictionary<string, string>
                    {
                        ["path"] = record.Path,
                        ["kind"] = record.Kind
                    },
                    cancellationToken);

                // Echoes the record returned by the broker, not the request. This exposes fields
                // the request lacks, such as id, path, sha256 and capture time.
                return JsonSerializer.Serialize(new
                {
                    id = record.Id,
                    kind = record.Kind,
                    title = record.Title,
                    query = record.Query,
                    sourceUrl = record.SourceUrl,
                    sourcePath = record.SourcePath,
                    excerpt = record.Excerpt,
                    notes = record.Notes,
                    path = record.Path,
                    sha256 = record.Sha256,
                    capturedAtUtc = record.CapturedAtUtc,
                    metadata = record.Metadata,
                    structured = record.Structured
                }, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                await TraceToolAsync(
                    _bridgeService,
                    Name,
                    "error",
                    SummarizeForTrace(ex.Message),
                    null,
                    cancellationToken);
                return $"Error saving evidence: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Opens a URL as a new browser session, through the bridge when present or the shared store
    /// otherwise. The returned JSON carries the session id that the other browser tools accept. In
    /// the store path, the new session also becomes the current one used when sessionId is omitted.
    /// </summary>
    private sealed class BrowserOpenTool : IAgentTool
    {
        private readonly HttpClient _httpClient;
        private readonly IBridgeService? _bridgeService;
        private readonly BrowserSessionStore _browserSessionStore;

        public BrowserOpenTool(HttpClient httpClient, IBridgeService? bridgeService, BrowserSessionStore browserSessionStore)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _bridgeService = bridgeService;
            _browserSessionStore = browserSessionStore;
        }

        public string Name => "Browser.Open";
        public string Description => "Open a browser session for a URL and build compact refs. Args: url (string, required).";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            var url = TryGetString(arguments, "url");
            if (string.IsNullOrWhiteSpace(url))
            {
                return "Error: 'url' argument required";
            }

            try
            {
                var result = _bridgeService is null
                    ? await _browserSessionStore.OpenAsync(_httpClient, url, cancellationToken)
                    : await _bridgeService.OpenBrowserPageAsync(url, cancellationToken);

                return JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                return $"Error opening browser session: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Runs a whole browser workflow in one call. It resolves a URL, opens it, fills fields,
    /// follows a link and submits, then snapshots and extracts the scopes its template names. Each
    /// step goes through small wrappers that pick the bridge or the shared store, and steps emit
    /// trace events.
    /// </summary>
    private sealed class BrowserActionbookTool : IAgentTool
    {
        private readonly HttpClient _httpClient;
        private readonly IBridgeService? _bridgeService;
        private readonly BrowserSessionStore _browserSessionStore;

        public BrowserActionbookTool(HttpClient httpClient, IBridgeService? bridgeService, BrowserSessionStore browserSessionStore)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _bridgeService = bridgeService;
            _browserSessionStore = browserSessionStore;
        }

        public string Name => "Browser.Actionbook";
        public string Description => "Run a compact browser workflow. Args: url (string, optional when query is provided), query (string, optional), template (string, optional: market|landing|pricing|docs|search|form|login), resultIndex (int, optional), targetDomain (string, optional), fields (object, optional), followRef (string, optional), followText (string, optional), submit (bool, optional), submitRef (string, optional), submitUrl (string, optional), includeSnapshot (bool, optional, default: true), maxChars (int, optional, default: 2200).";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            var url = TryGetString(arguments, "url");
            // The template is normalized before use, so aliases and casing collapse to one name.
            // That name drives both the scope selection and the default submit text.
            var template = NormalizeTemplate(TryGetString(arguments, "template"));
            var query = TryGetString(arguments, "query");
            // resultIndex is 1-based and capped at 8. Searches here ask for only five results, so
            // SelectSearchResultUrl clamps it again against the actual count.
            var resultIndex = Math.Clamp(TryGetInt(arguments, "resultIndex", 1), 1, 8);
            var targetDomain = TryGetString(arguments, "targetDomain");
            var fields = TryGetStringMap(arguments, "fields");
            var followRef = TryGetString(arguments, "followRef");
            var followText = TryGetString(arguments, "followText");
            var submit = TryGetBool(arguments, "submit", false);
            var submitRef = TryGetString(arguments, "submitRef");
            var submitUrl = TryGetString(arguments, "submitUrl");
            var includeSnapshot = TryGetBool(arguments, "includeSnapshot", true);
            // maxChars is held to 800 to 6,000 and applies to each extracted scope separately.
            var maxChars = Math.Clamp(TryGetInt(arguments, "maxChars", 2200), 800, 6000);
            // snapshotMaxChars defaults to maxChars plus 400, capped at 2,600, and the result is
            // then held to 1,000 to 5,000. With the default 2,200 this gives 2,600, and with
            // maxChars 800 it gives 1,200. An explicit 10,000 becomes 5,000.
            var snapshotChars = Math.Clamp(TryGetInt(arguments, "snapshotMaxChars", Math.Min(maxChars + 400, 2600)), 1_000, 5_000);
            // The scopes are fixed by the template up front, and unknown templates get the market
            // list.
            var scopes = ResolveScopes(template);

            // This validation comes before any trace or network call, so a rejected request emits
            // no trace at all.
            if (string.IsNullOrWhiteSpace(url) && string.IsNullOrWhiteSpace(query))
            {
                return "Error: either 'url' or 'query' argument required";
            }

            try
            {
                await TraceToolAsync(
                    _bridgeService,
                    Name,
                    "start",
                    "Starting compact browser workflow.",
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["template"] = template,
                        ["query"] = SummarizeForTrace(query, 100),
                        ["url"] = SummarizeForTrace(url, 100),
                        ["targetDomain"] = targetDomain ?? string.Empty
                    },
                    cancellationToken);

                // searchResult stays null unless a search ran, and in that case the payload's
                // search field is null too.
                BridgeWebSearchResult? searchResult = null;
                // Without a URL, the query's search results choose the target. With both a URL and
                // the search template, the search only adds context and the given URL is still
                // opened.
                if (string.IsNullOrWhiteSpace(url))
                {
                    searchResult = await SearchAsync(query!, cancellationToken);
                    url = SelectSearchResultUrl(searchResult, resultIndex, targetDomain);
                    await TraceToolAsync(
                        _bridgeService,
                        Name,
                        "step",
                        "Resolved target URL from search.",
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["query"] = SummarizeForTrace(query, 100),
                            ["selectedUrl"] = SummarizeForTrace(url, 100),
                            ["results"] = searchResult.Items.Count.ToString()
                        },
                        cancellationToken);
                }
                else if (template == "search" && !string.IsNullOrWhiteSpace(query))
                {
                    searchResult = await SearchAsync(query!, cancellationToken);
                    await TraceToolAsync(
                        _bridgeService,
                        Name,
                        "step",
                        "Collected search context before browser open.",
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["query"] = SummarizeForTrace(query, 100),
                            ["results"] = searchResult.Items.Count.ToString()
                        },
                        cancellationToken);
                }

                // A search with no results leaves url empty. In that case the workflow ends here
                // with an error, before any browser session is created.
                if (string.IsNullOrWhiteSpace(url))
                {
                    await TraceToolAsync(
                        _bridgeService,
                        Name,
                        "fail",
                        "No URL could be resolved for the actionbook.",
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["template"] = template,
                            ["query"] = SummarizeForTrace(query, 100)
                        },
                        cancellationToken);
                    return "Error: no URL could be resolved for the actionbook.";
                }

                // actionLog collects one readable line per step, unmatched fields included, and is
                // returned as the payload's actions list.
                var actionLog = new List<string>();
                // url is known to be non-blank here. Every later step works on the session id
                // returned by this open, not on the current-session fallback.
                var openResult = await OpenBrowserAsync(url!, cancellationToken);
                actionLog.Add($"Opened {openResult.Url}");
                await TraceToolAsync(
                    _bridgeService,
                    Name,
                    "step",
                    "Opened browser session.",
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["session"] = openResult.SessionId,
                        ["url"] = SummarizeForTrace(openResult.Url, 100),
                        ["title"] = SummarizeForTrace(openResult.Title, 80)
                    },
                    cancellationToken);

                // Field filling reads the forms scope, parses its bracketed input refs and types
                // each value into the best matching input. A field with no match is logged and
                // skipped rather than failing the workflow.
                if (fields.Count > 0)
                {
                    var formsContent = await ExtractAsync(openResult.SessionId, "forms", maxChars, cancellationToken);
                    var descriptors = ParseInputDescriptors(formsContent?.Content);
                    foreach (var field in fields)
                    {
                        var inputRef = ResolveInputRef(descriptors, field.Key);
                        if (string.IsNullOrWhiteSpace(inputRef))
                        {
                            actionLog.Add($"No input matched field '{field.Key}'.");
                            continue;
                        }

                        // When the action returns null, as it does for a missing session, a
                        // generic message stands in for it in the log.
                        var actionResult = await ActAsync(openResult.SessionId, "type", inputRef, null, field.Value, cancellationToken);
                        actionLog.Add(actionResult?.Message ?? $"Stored value for {inputRef}.");
                    }

                    // The trace lists at most the first six field names.
                    await TraceToolAsync(
                        _bridgeService,
                        Name,
                        "step",
                        "Filled browser form fields.",
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["session"] = openResult.SessionId,
                            ["fields"] = string.Join(", ", fields.Keys.Take(6))
                        },
                        cancellationToken);
                }

                // followText is used only when no followRef was given. A fresh snapshot is
                // searched for the first ref line whose text contains it.
                if (string.IsNullOrWhiteSpace(followRef) && !string.IsNullOrWhiteSpace(followText))
                {
                    var followSnapshot = await SnapshotAsync(openResult.SessionId, snapshotChars, cancellationToken);
                    followRef = ResolveFollowRef(followSnapshot?.Snapshot, followText);
                }

                // A follow is always issued as a click, whether the ref names a link or a button.
                if (!string.IsNullOrWhiteSpace(followRef))
                {
                    var actionResult = await ActAsync(openResult.SessionId, "click", followRef, null, null, cancellationToken);
                    actionLog.Add(actionResult?.Message ?? $"Clicked {followRef}.");
                    await TraceToolAsync(
                        _bridgeService,
                        Name,
                        "step",
                        "Followed browser reference.",
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["session"] = openResult.SessionId,
                            ["followRef"] = followRef,
                            ["result"] = SummarizeForTrace(actionResult?.Message, 100)
                        },
                        cancellationToken);
                }

                // Without an explicit submitRef, a snapshot is scanned for a ref whose text
                // contains "search" for the search template, or "sign in" otherwise. submitUrl is
                // passed along as well, and in the store path an explicit submitUrl takes
                // precedence over the ref.
                if (submit)
                {
                    var submitRefResolved = submitRef;
                    if (string.IsNullOrWhiteSpace(submitRefResolved))
                    {
                        var submitSnapshot = await SnapshotAsync(openResult.SessionId, snapshotChars, cancellationToken);
                        submitRefResolved = ResolveFollowRef(submitSnapshot?.Snapshot, template == "search" ? "search" : "sign in");
                    }

                    var actionResult = await ActAsync(
                        openResult.SessionId,
                        "submit",
                        submitRefResolved,
                        submitUrl,
                        null,
                        cancellationToken);
                    actionLog.Add(actionResult?.Message ?? $"Submitted current browser session.");
                    await TraceToolAsync(
                        _bridgeService,
                        Name,
                        "step",
                        "Submitted browser session.",
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ["session"] = openResult.SessionId,
                            ["submitRef"] = submitRefResolved ?? string.Empty,
                            ["submitUrl"] = SummarizeForTrace(submitUrl, 100)
                        },
                        cancellationToken);
                }

                // The snapshot is taken after every action, so it shows whichever page the session
                // ended on.
                BridgeBrowserSnapshotResult? snapshot = null;
                if (includeSnapshot)
                {
                    snapshot = await SnapshotAsync(openResult.SessionId, snapshotChars, cancellationToken);
                }

                // Scopes whose extraction is null or blank are left out, so the sections map can
                // have fewer entries than the scopes list.
                var sections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var scope in scopes)
                {
                    var extracted = await ExtractAsync(openResult.SessionId, scope, maxChars, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(extracted?.Content))
                    {
                        sections[scope] = extracted.Content;
                    }
                }

                // scopes lists every scope that was requested, while sections holds only those
                // that produced content.
                var payload = new
                {
                    template,
                    query,
                    sessionId = openResult.SessionId,
                    url = openResult.Url,
                    title = openResult.Title,
                    scopes = scopes,
                    search = searchResult is null ? null : new
                    {
                        query = searchResult.Query,
                        source = searchResult.Source,
                        results = searchResult.Items.Select((item, index) => new
                        {
                            order = index + 1,
                            title = item.Title,
                            url = item.Url,
                            snippet = item.Snippet
                        }).ToList()
                    },
                    actions = actionLog,
                    snapshot = snapshot?.Snapshot,
                    sections
                };

                // The done trace lists the names of the sections that produced content, so an
                // empty list means every extraction came back blank.
                await TraceToolAsync(
                    _bridgeService,
                    Name,
                    "done",
                    $"Completed browser workflow with {sections.Count} extracted section(s).",
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["session"] = openResult.SessionId,
                        ["url"] = SummarizeForTrace(openResult.Url, 100),
                        ["template"] = template,
                        ["sections"] = string.Join(", ", sections.Keys)
                    },
                    cancellationToken);
                return JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                // Any exception after the start trace ends the workflow with a fail trace. It
                // carries the raw message and the URL as resolved so far, which may come from the
                // search.
                await TraceToolAsync(
                    _bridgeService,
                    Name,
                    "fail",
                    ex.Message,
                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["template"] = template,
                        ["query"] = SummarizeForTrace(query, 100),
                        ["url"] = SummarizeForTrace(url, 100)
                    },
                    cancellationToken);
                return $"Error running browser actionbook: {ex.Message}";
            }
        }

        /// <summary>
        /// Holds a form input's ref id plus the comma-separated descriptive tokens parsed from its
        /// line in the forms extract.
        /// </summary>
        private sealed record InputDescriptor(string RefId, IReadOnlyList<string> Tokens);

        /// <summary>
        /// Trims and lower-cases the template, defaulting to "market" when it is blank, then maps
        /// known aliases, so " Landing-Page " becomes "landing". Unrecognized names such as "blog"
        /// pass through unchanged.
        /// </summary>
        private static string NormalizeTemplate(string? template)
        {
            var normalized = string.IsNullOrWhiteSpace(template)
                ? "market"
                : template.Trim().ToLowerInvariant();

            return normalized switch
            {
                "landing-page" or "landing-page-growth" => "landing",
                "market-research" => "market",
                "search-results" or "followup-search" => "search",
                "login-form" => "login",
                "form-fill" => "form",
                _ => normalized
            };
        }

        /// <summary>
        /// Maps a normalized template to the scopes extracted at the end of the workflow. Anything
        /// not listed, including "market" and unknown names, gets hero, headings, pricing and faq.
        /// </summary>
        private static IReadOnlyList<string> ResolveScopes(string template)
        {
            return template switch
            {
                "landing" => new[] { "hero", "cta", "pricing", "faq", "headings" },
                "pricing" => new[] { "hero", "pricing", "faq", "cta" },
                "docs" => new[] { "headings", "faq", "forms", "main" },
                "search" => new[] { "hero", "headings", "links", "cta" },
                "form" => new[] { "forms", "hero", "cta", "main" },
                "login" => new[] { "forms", "hero", "cta", "main" },
                _ => new[] { "hero", "headings", "pricing", "faq" }
            };
        }

        /// <summary>
        /// Always asks for five results, whatever resultIndex says.
        /// </summary>
        private async Task<BridgeWebSearchResult?> SearchAsync(string query, CancellationToken cancellationToken)
        {
            return _bridgeService is null
                ? await WebResearchHelper.SearchAsync(_httpClient, query, 5, cancellationToken)
                : await _bridgeService.SearchWebAsync(query, 5, cancellationToken);
        }

        /// <summary>
        /// Opens through the bridge when one is present. Otherwise the store records a new session
        /// and makes it current.
        /// </summary>
        private async Task<BridgeBrowserOpenResult?> OpenBrowserAsync(string url, CancellationToken cancellationToken)
        {
            return _bridgeService is null
                ? await _browserSessionStore.OpenAsync(_httpClient, url, cancellationToken)
                : await _bridgeService.OpenBrowserPageAsync(url, cancellationToken);
        }

        /// <summary>
        /// In this wrapper and the next, the store calls are synchronous and their values are used
        /// directly; only the bridge branch is awaited.
        /// </summary>
        private async Task<BridgeBrowserSnapshotResult?> SnapshotAsync(string sessionId, int maxChars, CancellationToken cancellationToken)
        {
            return _bridgeService is null
                ? _browserSessionStore.GetSnapshot(sessionId, maxChars)
                : await _bridgeService.GetBrowserSnapshotAsync(sessionId, maxChars, cancellationToken);
        }

        private async Task<BridgeBrowserExtractResult?> ExtractAsync(string sessionId, string scope, int maxChars, CancellationToken cancellationToken)
        {
            return _bridgeService is null
                ? _browserSessionStore.Extract(sessionId, scope, maxChars)
                : await _bridgeService.ExtractBrowserContentAsync(sessionId, scope, maxChars, cancellationToken);
        }

        /// <summary>
        /// Every action in the workflow goes through here. In the calls above, url is set only by
        /// submit and value only by type.
        /// </summary>
        private async Task<BridgeBrowserActionResult?> ActAsync(
            string sessionId,
            string action,
            string? refId,
            string? url,
            string? value,
            CancellationToken cancellationToken)
        {
            return _bridgeService is null
                ? await _browserSessionStore.ActAsync(_httpClient, sessionId, action, refId, url, value, cancellationToken)
                : await _bridgeService.ActBrowserAsync(sessionId, action, refId, url, value, cancellationToken);
        }

        /// <summary>
        /// Picks a result URL. When targetDomain is set, the first result whose URL contains it,
        /// compared without case, wins regardless of resultIndex. Otherwise resultIndex is clamped
        /// to the list, so with five results and resultIndex 7 the fifth URL is chosen. An empty
        /// list gives null.
        /// </summary>
        private static string? SelectSearchResultUrl(BridgeWebSearchResult searchResult, int resultIndex, string? targetDomain)
        {
            if (searchResult is null || searchResult.Items.Count == 0)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(targetDomain))
            {
                var matched = searchResult.Items.FirstOrDefault(item => item.Url.Contains(targetDomain, StringComparison.OrdinalIgnoreCase));
                if (matched is not null)
                {
                    return matched.Url;
                }
            }

            var index = Math.Clamp(resultIndex, 1, searchResult.Items.Count) - 1;
            return searchResult.Items[index].Url;
        }

        /// <summary>
        /// Behaves like the outer TryGetStringMap. Name lookup inside this class resolves to this
        /// nested version.
        /// </summary>
        private static Dictionary<string, string> TryGetStringMap(IReadOnlyDictionary<string, object> arguments, string key)
        {
            if (!arguments.TryGetValue(key, out var value) || value is null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            if (value is JsonElement jsonElement && jsonElement.ValueKind == JsonValueKind.Object)
            {
                var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in jsonElement.EnumerateObject())
                {
                    map[property.Name] = property.Value.ToString();
                }

                return map;
            }

            if (value is IReadOnlyDictionary<string, object> readOnlyMap)
            {
                return readOnlyMap.ToDictionary(
                    item => item.Key,
                    item => item.Value?.ToString() ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase);
            }

            if (value is IDictionary<string, object> mutableMap)
            {
                return mutableMap.ToDictionary(
                    item => item.Key,
                    item => item.Value?.ToString() ?? string.Empty,
                    StringComparer.OrdinalIgnoreCase);
            }

            if (value is IDictionary<string, string> stringMap)
            {
                return new Dictionary<string, string>(stringMap, StringComparer.OrdinalIgnoreCase);
            }

            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses lines of the form "[ref] ... (token, token)" from the forms extract. For example,
        /// "[i2] input (email, Email address)" gives ref "i2" with the tokens "email" and "Email
        /// address". Lines that do not start with "[" are skipped.
        /// </summary>
        private static List<InputDescriptor> ParseInputDescriptors(string? formsContent)
        {
            var descriptors = new List<InputDescriptor>();
            if (string.IsNullOrWhiteSpace(formsContent))
            {
                return descriptors;
            }

            foreach (var line in formsContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!line.StartsWith("[", StringComparison.Ordinal))
                {
                    continue;
                }

                var closingIndex = line.IndexOf(']');
                // Skips lines with no closing bracket, where IndexOf gives -1, and lines with an
                // empty ref such as "[]".
                if (closingIndex <= 1)
                {
                    continue;
                }

                var refId = line[1..closingIndex];
                // Tokens come from the first "(" after the ref up to the last ")" on the line, so
                // inner parentheses stay in the token text. A line without parentheses yields a
                // descriptor with no tokens, which can never match a field.
                var openParen = line.IndexOf('(', closingIndex);
                var closeParen = line.LastIndexOf(')');
                var tokens = new List<string>();
                if (openParen > closingIndex && closeParen > openParen)
                {
                    tokens.AddRange(line[(openParen + 1)..closeParen].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
                }

                descriptors.Add(new InputDescriptor(refId, tokens));
            }

            return descriptors;
        }

        /// <summary>
        /// Finds the input for a field key in two passes across all descriptors: first an exact
        /// token match, then a containment match. The key "email" matches the token "Email"
        /// exactly. Failing that, it matches "Email address" by containment. Within each pass, the
        /// first descriptor in document order wins.
        /// </summary>
        private static string? ResolveInputRef(IReadOnlyList<InputDescriptor> descriptors, string fieldKey)
        {
            var normalizedKey = NormalizeLookup(fieldKey);
            if (string.IsNullOrWhiteSpace(normalizedKey))
            {
                return null;
            }

            var exact = descriptors.FirstOrDefault(item => item.Tokens.Any(token => NormalizeLookup(token) == normalizedKey));
            if (exact is not null)
            {
                return exact.RefId;
            }

            // Containment runs both ways, so the key "email address" also matches the token
            // "email".
            var fuzzy = descriptors.FirstOrDefault(item => item.Tokens.Any(token =>
                NormalizeLookup(token).Contains(normalizedKey, StringComparison.OrdinalIgnoreCase)
                || normalizedKey.Contains(NormalizeLookup(token), StringComparison.OrdinalIgnoreCase)));
            return fuzzy?.RefId;
        }

        /// <summary>
        /// Scans snapshot lines of the form "- [ref] text" and returns the ref of the first line
        /// whose text after the bracket contains followText, compared without case. For example, "-
        /// [l4] Pricing plans" with followText "pricing" gives "l4". No match gives null.
        /// </summary>
        private static string? ResolveFollowRef(string? snapshot, string followText)
        {
            if (string.IsNullOrWhiteSpace(snapshot) || string.IsNullOrWhiteSpace(followText))
            {
                return null;
            }

            var normalizedNeedle = NormalizeLookup(followText);
            foreach (var line in snapshot.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!line.StartsWith("- [", StringComparison.Ordinal))
                {
                    continue;
                }

                var start = line.IndexOf('[');
                var end = line.IndexOf(']');
                if (start < 0 || end <= start + 1)
                {
                    continue;
                }

                var refId = line[(start + 1)..end];
                if (NormalizeLookup(line[(end + 1)..]).Contains(normalizedNeedle, StringComparison.OrdinalIgnoreCase))
                {
                    return refId;
                }
            }

            return null;
        }

        /// <summary>
        /// Trims and lower-cases with the invariant culture, so lookups compare the same way
        /// everywhere. Null or whitespace becomes empty.
        /// </summary>
        private static string NormalizeLookup(string? value)
            => string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Returns the compact snapshot of a session. Without a sessionId, the store path uses its
    /// current session, which is the one most recently opened or navigated.
    /// </summary>
    private sealed class BrowserSnapshotTool : IAgentTool
    {
        private readonly IBridgeService? _bridgeService;
        private readonly BrowserSessionStore _browserSessionStore;

        public BrowserSnapshotTool(IBridgeService? bridgeService, BrowserSessionStore browserSessionStore)
        {
            _bridgeService = bridgeService;
            _browserSessionStore = browserSessionStore;
        }

        public string Name => "Browser.Snapshot";
        public string Description => "Get a compact browser snapshot. Args: sessionId (string, optional), maxChars (int, optional, default: 4000).";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            var sessionId = TryGetString(arguments, "sessionId");
            // maxChars is held to 1,000 to 8,000.
            var maxChars = Math.Clamp(TryGetInt(arguments, "maxChars", 4000), 1000, 8000);

            try
            {
                var result = _bridgeService is null
                    ? _browserSessionStore.GetSnapshot(sessionId, maxChars)
                    : await _bridgeService.GetBrowserSnapshotAsync(sessionId, maxChars, cancellationToken);

                // A null result means no session matched, neither the given id nor the current
                // one.
                if (result is null)
                {
                    return "Error: No active browser session found.";
                }

                return JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                return $"Error building browser snapshot: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Extracts one named scope from a session, and a missing scope argument means "main". The
    /// scope text is passed on as given.
    /// </summary>
    private sealed class BrowserExtractTool : IAgentTool
    {
        private readonly IBridgeService? _bridgeService;
        private readonly BrowserSessionStore _browserSessionStore;

        public BrowserExtractTool(IBridgeService? bridgeService, BrowserSessionStore browserSessionStore)
        {
            _bridgeService = bridgeService;
            _browserSessionStore = browserSessionStore;
        }

        public string Name => "Browser.Extract";
        public string Description => "Extract targeted browser content. Args: sessionId (string, optional), scope (string, optional: main|hero|headings|links|forms|cta|pricing|faq), maxChars (int, optional, default: 6000).";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            var sessionId = TryGetString(arguments, "sessionId");
            var scope = TryGetString(arguments, "scope") ?? "main";
            // maxChars is held to 1,000 to 12,000.
            var maxChars = Math.Clamp(TryGetInt(arguments, "maxChars", 6000), 1000, 12000);

            try
            {
                var result = _bridgeService is null
                    ? _browserSessionStore.Extract(sessionId, scope, maxChars)
                    : await _bridgeService.ExtractBrowserContentAsync(sessionId, scope, maxChars, cancellationToken);

                if (result is null)
                {
                    return "Error: No active browser session found.";
                }

                return JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                return $"Error extracting browser content: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Performs one action against a session, defaulting to click when the action is missing. The
    /// store path also treats a blank action as click and lower-cases the rest, while the bridge
    /// receives the text as given.
    /// </summary>
    private sealed class BrowserActTool : IAgentTool
    {
        private readonly HttpClient _httpClient;
        private readonly IBridgeService? _bridgeService;
        private readonly BrowserSessionStore _browserSessionStore;

        public BrowserActTool(HttpClient httpClient, IBridgeService? bridgeService, BrowserSessionStore browserSessionStore)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _bridgeService = bridgeService;
            _browserSessionStore = browserSessionStore;
        }

        public string Name => "Browser.Act";
        public string Description => "Perform a compact browser action. Args: sessionId (string, optional), action (string: click|type|navigate|submit), refId (string, optional), url (string, optional), value (string, optional for type).";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            var sessionId = TryGetString(arguments, "sessionId");
            var action = TryGetString(arguments, "action") ?? "click";
            var refId = TryGetString(arguments, "refId");
            var url = TryGetString(arguments, "url");
            var value = TryGetString(arguments, "value");

            try
            {
                var result = _bridgeService is null
                    ? await _browserSessionStore.ActAsync(_httpClient, sessionId, action, refId, url, value, cancellationToken)
                    : await _bridgeService.ActBrowserAsync(sessionId, action, refId, url, value, cancellationToken);

                if (result is null)
                {
                    return "Error: No active browser session found.";
                }

                return JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
            }
            catch (Exception ex)
            {
                return $"Error performing browser action: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// An in-memory fallback browser keyed by session id, where each entry holds the latest page
    /// for its session. Actions that navigate replace the page under the same id. Calls without an
    /// explicit id use CurrentSessionId, which points at the session most recently opened or
    /// navigated.
    /// </summary>
    private sealed class BrowserSessionStore
    {
        /// <summary>
        /// Session ids are compared case-insensitively, so "Browser-1" finds "browser-1".
        /// </summary>
        private readonly Dictionary<string, BrowserAutomationPage> _pages = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The counter for session ids. It is incremented with Interlocked, so ids run browser-1,
        /// browser-2 and so on in open order.
        /// </summary>
        private int _sequence;

        public string? CurrentSessionId { get; private set; }

        /// <summary>
        /// The page is fetched before an id is taken, so a failed open throws without consuming a
        /// number or changing the current session.
        /// </summary>
        public async Task<BridgeBrowserOpenResult> OpenAsync(HttpClient httpClient, string url, CancellationToken cancellationToken)
        {
            var page = await BrowserAutomationHelper.OpenAsync(httpClient, url, cancellationToken);
            var sessionId = $"browser-{Interlocked.Increment(ref _sequence)}";
            // A fresh id leaves earlier sessions in place, so they stay reachable by their
            // explicit ids.
            _pages[sessionId] = page;
            CurrentSessionId = sessionId;
            return BrowserAutomationHelper.BuildOpenResult(sessionId, page);
        }

        /// <summary>
        /// Returns null when the resolved id is unknown or when there is no current session.
        /// Extract follows the same rule.
        /// </summary>
        public BridgeBrowserSnapshotResult? GetSnapshot(string? sessionId, int maxChars)
        {
            var resolvedSessionId = ResolveSessionId(sessionId);
            if (resolvedSessionId is null || !_pages.TryGetValue(resolvedSessionId, out var page))
            {
                return null;
            }

            return BrowserAutomationHelper.BuildSnapshotResult(resolvedSessionId, page, maxChars);
        }

        public BridgeBrowserExtractResult? Extract(string? sessionId, string scope, int maxChars)
        {
            var resolvedSessionId = ResolveSessionId(sessionId);
            if (resolvedSessionId is null || !_pages.TryGetValue(resolvedSessionId, out var page))
            {
                return null;
            }

            return BrowserAutomationHelper.BuildExtractResult(resolvedSessionId, page, scope, maxChars);
        }

        /// <summary>
        /// Applies one action to a session's page. Links, targeted buttons and explicit URLs lead
        /// to navigation, where the destination is fetched and replaces the page under the same id.
        /// Typing only records a value on the current page. A click on a button with no target
        /// reports success without navigating.
        /// </summary>
        public async Task<BridgeBrowserActionResult?> ActAsync(
            HttpClient httpClient,
            string? sessionId,
            string action,
            string? refId,
            string? url,
            string? value,
            CancellationToken cancellationToken)
        {
            var resolvedSessionId = ResolveSessionId(sessionId);
            if (resolvedSessionId is null || !_pages.TryGetValue(resolvedSessionId, out var page))
            {
                return null;
            }

            var normalizedAction = string.IsNullOrWhiteSpace(action) ? "click" : action.Trim().ToLowerInvariant();
            string? destination = null;
            string? successMessage = null;

            switch (normalizedAction)
            {
                case "navigate":
                    destination = url;
                    successMessage = "Navigated to the requested URL.";
                    break;
                // Links are checked before buttons, so when the helper resolves the ref as a link,
                // the button lookup is not tried.
                case "click":
                    if (BrowserAutomationHelper.TryResolveLink(page, refId, out destination))
                    {
                        successMessage = $"Followed link ref '{refId}'.";
                        break;
                    }

                    if (BrowserAutomationHelper.TryResolveButton(page, refId, out var button))
                    {
                        if (!string.IsNullOrWhiteSpace(button.ActionUrl))
                        {
                            destination = button.ActionUrl;
                            successMessage = $"Followed button ref '{refId}'.";
                            break;
                        }

                        // A button with no action URL returns Success true with the unchanged
                        // page, and a message says that nothing navigated.
                        return new BridgeBrowserActionResult
                        {
                            Success = true,
                            SessionId = resolvedSessionId,
                            Action = normalizedAction,
                            RefId = refId,
                            Url = page.Url,
                            Title = page.Title,
                            Message = $"Clicked button ref '{refId}', but no navigable target was detected in the static browser session.",
                            RetrievedAt = page.RetrievedAt.ToString("O")
                        };
                    }

                    return new BridgeBrowserActionResult
                    {
                        Success = false,
                        SessionId = resolvedSessionId,
                        Action = normalizedAction,
                        RefId = refId,
                        Url = page.Url,
                        Title = page.Title,
                        Message = $"Ref '{refId}' was not found in the current browser session.",
                        RetrievedAt = page.RetrievedAt.ToString("O")
                    };

                // Typing checks the input ref first. An unknown ref returns a failure and no value
                // is set.
                case "type":
                    if (!BrowserAutomationHelper.TryResolveInput(page, refId, out _))
                    {
                        return new BridgeBrowserActionResult
                        {
                            Success = false,
                            SessionId = resolvedSessionId,
                            Action = normalizedAction,
                            RefId = refId,
                            Url = page.Url,
                            Title = page.Title,
                            Message = $"Input ref '{refId}' was not found in the current browser session.",
                            RetrievedAt = page.RetrievedAt.ToString("O")
                        };
                    }

                    // Stores the value on the page object now held for this session. Nothing is
                    // fetched, so the page's URL and retrieval time stay as they were.
                    BrowserAutomationHelper.SetInputValue(page, refId, value);
                    return new BridgeBrowserActionResult
                    {
                        Success = true,
                        SessionId = resolvedSessionId,
                        Action = normalizedAction,
                        RefId = refId,
                        Url = page.Url,
                        Title = page.Title,
                        Message = $"Stored value for input ref '{refId}'.",
                        RetrievedAt = page.RetrievedAt.ToString("O")
                    };

                // An explicit url wins. Only when it is blank is the ref tried as a button, and
                // then its ActionUrl is used.
                case "submit":
                    destination = url;
                    if (string.IsNullOrWhiteSpace(destination) && BrowserAutomationHelper.TryResolveButton(page, refId, out var submitButton))
                    {
                        destination = submitButton?.ActionUrl;
                    }

                    if (string.IsNullOrWhiteSpace(destination))
                    {
                        return new BridgeBrowserActionResult
                        {
                            Success = false,
                            SessionId = resolvedSessionId,
                            Action = normalizedAction,
                            RefId = refId,
                            Url = page.Url,
                            Title = page.Title,
                            Message = "Submit requires an explicit URL or a button ref with a detectable target.",
                            RetrievedAt = page.RetrievedAt.ToString("O")
                        };
                    }

                    successMessage = "Submitted the current browser session.";
                    break;
                // Any other action, such as "scroll", returns a failure that names the normalized
                // action.
                default:
                    return new BridgeBrowserActionResult
                    {
                        Success = false,
                        SessionId = resolvedSessionId,
                        Action = normalizedAction,
                        RefId = refId,
                        Url = page.Url,
                        Title = page.Title,
                        Message = $"Unsupported browser action: {normalizedAction}",
                        RetrievedAt = page.RetrievedAt.ToString("O")
                    };
            }

            // Reached by navigate, by link or targeted-button clicks and by submit. A navigate
            // with a blank url fails here.
            if (string.IsNullOrWhiteSpace(destination))
            {
                return new BridgeBrowserActionResult
                {
                    Success = false,
                    SessionId = resolvedSessionId,
                    Action = normalizedAction,
                    RefId = refId,
                    Url = page.Url,
                    Title = page.Title,
                    Message = "Target URL is required.",
                    RetrievedAt = page.RetrievedAt.ToString("O")
                };
            }

            // If the fetch throws, the exception leaves before the page is replaced, so the
            // session keeps its previous page.
            var navigated = await BrowserAutomationHelper.OpenAsync(httpClient, destination, cancellationToken);
            _pages[resolvedSessionId] = navigated;
            // The acted-on session becomes current even when it was named explicitly.
            CurrentSessionId = resolvedSessionId;

            return new BridgeBrowserActionResult
            {
                Success = true,
                SessionId = resolvedSessionId,
                Action = normalizedAction,
                RefId = refId,
                Url = navigated.Url,
                Title = navigated.Title,
                Message = successMessage,
                RetrievedAt = navigated.RetrievedAt.ToString("O")
            };
        }

        /// <summary>
        /// An explicit id is returned as is, even when it is unknown, so it never falls back to the
        /// current session. Only a null or blank id does.
        /// </summary>
        private string? ResolveSessionId(string? sessionId)
        {
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                return sessionId;
            }

            return CurrentSessionId;
        }

    }
}
