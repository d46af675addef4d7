/*
 * Fetches files over HTTP, pulls dates, prices, links and ranked fact lines out of text, files or
 * web pages, and saves JSON evidence records under a relative cache folder. Every write first goes
 * through BuildRelativeDirectory and CombineRelative to get a forward-slash relative path. That
 * path then reaches either the bridge service or the local disk beneath the current directory. The
 * bridge is used whenever one was supplied, for reads, writes, directory creation and page
 * fetching alike. Extraction is a pure pipeline: NormalizeContent, then BuildSignalLines, then
 * SelectFacts, then BuildSummary, with the regex scans run alongside.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Common external I/O broker for Blazor and native frontends.
/// Keeps downloads, evidence capture, and lightweight structured extraction in one place.
/// </summary>
public sealed class ExternalToolBroker
{
    /// <summary>
    /// Default root for generated directories; BuildRelativeDirectory nests any path that does not
    /// already start with .ai/ beneath it.
    /// </summary>
    private const string ExternalRoot = ".ai/external";
    private readonly HttpClient _httpClient;
    /// <summary>
    /// When non-null, every read, write, directory creation and page fetch goes through this
    /// service instead of the local file system and WebResearchHelper.
    /// </summary>
    private readonly IBridgeService? _bridgeService;
    private static readonly Regex HtmlTagRegex = new("<[^>]+>", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The \1 backreference makes the closing tag match the opening one, and Singleline with the
    /// lazy .*? removes each element's whole multi-line body, such as inline script code.
    /// </summary>
    private static readonly Regex HtmlScriptRegex = new("<(script|style|noscript|svg)[^>]*>.*?</\\1>", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Closing block tags and br tags mark line boundaries; NormalizeContent turns them into
    /// newlines before other tags are stripped.
    /// </summary>
    private static readonly Regex HtmlBreakRegex = new("</(p|div|section|article|li|ul|ol|h1|h2|h3|h4|h5|h6|tr|table|blockquote)>|<br\\s*/?>", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex UrlRegex = new("https?://[^\\s\\)\\]\\}\"'>]+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Two shapes: a currency symbol before a number, optionally preceded by a code, as in
    /// "$1,299.99" or "USD $20"; or a number followed by a code or period word, as in "20 USD" or
    /// "15 /mo".
    /// </summary>
    private static readonly Regex PriceRegex = new("(?:(?:USD|KRW|EUR|GBP|JPY)\\s*)?[$€£¥₩]\\s?\\d[\\d,]*(?:\\.\\d+)?|\\b\\d[\\d,]*(?:\\.\\d+)?\\s?(?:USD|KRW|EUR|GBP|JPY|달러|원|만원|per month|/mo|monthly)\\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex IsoDateRegex = new("\\b\\d{4}-\\d{2}-\\d{2}\\b", RegexOptions.Compiled);
    private static readonly Regex SlashDateRegex = new("\\b\\d{4}/\\d{1,2}/\\d{1,2}\\b", RegexOptions.Compiled);
    /// <summary>
    /// Matches a month name or abbreviation, a one- or two-digit day, a comma and a four-digit
    /// year, case-insensitively.
    /// </summary>
    private static readonly Regex TextDateRegex = new("\\b(?:jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)[a-z]*\\s+\\d{1,2},\\s+\\d{4}\\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex MultiSpaceRegex = new("[ \\t]{2,}", RegexOptions.Compiled);
    private static readonly Regex MultiBreakRegex = new("(\\r?\\n){3,}", RegexOptions.Compiled);
    /// <summary>
    /// Any run of characters outside letters, digits, dot, underscore and hyphen; callers replace
    /// each run with a single hyphen.
    /// </summary>
    private static readonly Regex SafeSegmentRegex = new("[^a-zA-Z0-9._-]+", RegexOptions.Compiled);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Only the HTTP client is required; without a bridge, files land under the process's current
    /// directory.
    /// </summary>
    public ExternalToolBroker(HttpClient httpClient, IBridgeService? bridgeService = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _bridgeService = bridgeService;
    }

    public async Task<ExternalDownloadResult> DownloadFileAsync(
        string url,
        string? fileName = null,
        string? relativeDirectory = null,
        CancellationToken cancellationToken = default)
    {
        if (!TryCreateHttpUri(url, out var uri))
        {
            throw new InvalidOperationException("Only absolute http/https URLs are supported.");
        }

        // Each call builds its own request so the default headers are added per request rather
        // than to the shared client.
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        ApplyDefaultHeaders(request);
        // ResponseHeadersRead returns once headers arrive, but the body is still buffered fully in
        // memory by ReadAsByteArrayAsync, so size is bounded only by available memory.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        var contentType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
        var relativeDir = BuildRelativeDirectory(relativeDirectory, "downloads");
        var targetFileName = BuildTargetFileName(fileName, response, uri, contentType);
        // The UTC second-resolution prefix keeps repeated downloads of the same name apart, e.g. a
        // name like report.pdf becomes yyyyMMdd-HHmmss-report.pdf in the dated downloads folder.
        var timestampedFileName = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{targetFileName}";
        var relativePath = CombineRelative(relativeDir, timestampedFileName);

        await EnsureRelativeDirectoryExistsAsync(relativeDir, cancellationToken);
        await WriteBytesAsync(relativePath, bytes, cancellationToken);

        // The SHA-256 is taken over the exact bytes written, so a caller can verify the stored
        // file against it.
        return new ExternalDownloadResult
        {
            Url = uri.ToString(),
            FileName = timestampedFileName,
            Path = relativePath,
            ContentType = contentType,
            SizeBytes = bytes.Length,
            Sha256 = ComputeSha256(bytes),
            RetrievedAtUtc = DateTime.UtcNow.ToString("O")
        };
    }

    public async Task<StructuredExtractionResult> ExtractStructuredAsync(
        string? text = null,
        string? path = null,
        string? url = null,
        string? schema = null,
        int maxFacts = 8,
        CancellationToken cancellationToken = default)
    {
        var normalizedSchema = NormalizeSchema(schema);
        var sourceType = "text";
        string? title = null;
        string? sourceUrl = null;
        string? sourcePath = null;
        string content;

        // Sources are tried in order text, path, url; whitespace-only values count as absent, and
        // the first usable one wins.
        if (!string.IsNullOrWhiteSpace(text))
        {
            content = text;
        }
        else if (!string.IsNullOrWhiteSpace(path))
        {
            content = await ReadTextAsync(path, cancellationToken)
                ?? throw new InvalidOperationException($"Could not read text from '{path}'.");
            sourceType = "file";
            sourcePath = path;
        }
        else if (!string.IsNullOrWhiteSpace(url))
        {
            // The same 16000 argument is passed to both fetchers, so bridge and direct fetches are
            // limited alike.
            var page = _bridgeService is null
                ? await WebResearchHelper.FetchPageAsync(_httpClient, url, 16000, cancellationToken)
                : await _bridgeService.FetchWebPageAsync(url, 16000, cancellationToken);
            if (page is null)
            {
                throw new InvalidOperationException($"Could not fetch '{url}'.");
            }

            // A fetched page with null content still proceeds, producing an empty result rather
            // than an error.
            content = page.Content ?? string.Empty;
            sourceType = "web";
            sourceUrl = page.Url;
            title = page.Title;
        }
        else
        {
            throw new InvalidOperationException("One of 'text', 'path', or 'url' is required.");
        }

        var normalized = NormalizeContent(content);
        var lines = BuildSignalLines(normalized);
        var facts = SelectFacts(lines, normalizedSchema, maxFacts);
        var dates = ExtractMatches(normalized, IsoDateRegex, SlashDateRegex, TextDateRegex);
        // Links are scanned on the raw content, not the normalized text, because tag stripping
        // removes href attributes; trailing punctuation is trimmed, duplicates dropped
        // case-insensitively, and at most 10 kept.
        var links = UrlRegex.Matches(content)
            .Select(match => match.Value.TrimEnd('.', ',', ';', ')'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();
        // Prices come from normalized text so entities like &#36; are decoded first; internal
        // whitespace collapses to one space before de-duplication, capped at 8.
        var prices = PriceRegex.Matches(normalized)
            .Select(match => MultiSpaceRegex.Replace(match.Value.Trim(), " "))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();

        var summary = BuildSummary(lines, facts, normalizedSchema);
        return new StructuredExtractionResult
        {
            Schema = normalizedSchema,
            SourceType = sourceType,
            SourceUrl = sourceUrl,
            SourcePath = sourcePath,
            Title = string.IsNullOrWhiteSpace(title) ? GuessTitle(lines) : title,
            Summary = summary,
            Facts = facts,
            Dates = dates,
            Links = links,
            Prices = prices,
            CharCount = normalized.Length,
            ExtractedAtUtc = DateTime.UtcNow.ToString("O")
        };
    }

    public async Task<EvidenceRecord> SaveEvidenceAsync(
        EvidenceSaveRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));

        var now = DateTime.UtcNow;
        // This fallback chain only names the file; record.Title below keeps just the explicit or
        // structured title, so it may stay null.
        var title = request.Title ?? request.Structured?.Title ?? request.Query ?? request.SourceUrl ?? request.SourcePath ?? request.Kind ?? "evidence";
        var record = new EvidenceRecord
        {
            Id = $"evidence-{now:yyyyMMddHHmmss}-{Guid.NewGuid():N}".Substring(0, 30),
            Kind = string.IsNullOrWhiteSpace(request.Kind) ? "evidence" : request.Kind!.Trim(),
            Title = request.Title ?? request.Structured?.Title,
            Query = request.Query,
            SourceUrl = request.SourceUrl ?? request.Structured?.SourceUrl,
            SourcePath = request.SourcePath ?? request.Structured?.SourcePath,
            Excerpt = request.Excerpt ?? request.Structured?.Summary,
            Notes = request.Notes,
            CapturedAtUtc = now.ToString("O"),
            Structured = request.Structured,
            Metadata = new Dictionary<string, string>(request.Metadata ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
        };

        if (!record.Metadata.ContainsKey("kind"))
        {
            record.Metadata["kind"] = record.Kind;
        }
        if (!string.IsNullOrWhiteSpace(record.SourceUrl))
        {
            // sourceHost is always overwritten; a non-http value such as a file path is stored
            // unchanged.
            record.Metadata["sourceHost"] = TryCreateHttpUri(record.SourceUrl, out var parsed) ? parsed.Host : record.SourceUrl;
        }

        var directory = BuildRelativeDirectory(request.RelativeDirectory, "evidence");
        // The title becomes a slug of at most 56 characters, e.g. "Q3 Pricing Notes" gives
        // q3-pricing-notes, ending in the six GUID characters.
        var fileName = $"{now:yyyyMMdd-HHmmss}-{Slugify(title, 56)}-{record.Id[^6..]}.json";
        var relativePath = CombineRelative(directory, fileName);

        // The hash is taken over a serialization made before Sha256 and Path are assigned; the
        // second serialization carries both, so the written JSON contains the hash of its own
        // earlier form.
        var json = JsonSerializer.Serialize(record, JsonOptions);
        record.Sha256 = ComputeSha256(Encoding.UTF8.GetBytes(json));
        record.Path = relativePath;
        json = JsonSerializer.Serialize(record, JsonOptions);

        await EnsureRelativeDirectoryExistsAsync(directory, cancellationToken);
        await WriteTextAsync(relativePath, json, cancellationToken);
        return record;
    }

    private async Task EnsureRelativeDirectoryExistsAsync(string relativeDirectory, CancellationToken cancellationToken)
    {
        if (_bridgeService is not null)
        {
            // Any result of the bridge call is not checked here; a failed write later reports
            // through WriteTextAsync or WriteBytesAsync.
            await _bridgeService.CreateDirectoryAsync(relativeDirectory, cancellationToken);
            return;
        }

        Directory.CreateDirectory(ResolveLocalPath(relativeDirectory));
    }

    private async Task WriteBytesAsync(string relativePath, byte[] bytes, CancellationToken cancellationToken)
    {
        if (_bridgeService is not null)
        {
            // A false return from the bridge becomes an exception so callers see one failure mode
            // for both back ends.
            if (!await _bridgeService.WriteFileBytesAsync(relativePath, bytes, cancellationToken))
            {
                throw new InvalidOperationException($"Failed to write '{relativePath}' through the bridge.");
            }
            return;
        }

        var localPath = ResolveLocalPath(relativePath);
        // The parent is created again here so a direct call still works without
        // EnsureRelativeDirectoryExistsAsync.
        var directory = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
        await File.WriteAllBytesAsync(localPath, bytes, cancellationToken);
    }

    private async Task WriteTextAsync(string relativePath, string content, CancellationToken cancellationToken)
    {
        if (_bridgeService is not null)
        {
            if (!await _bridgeService.WriteFileAsync(relativePath, content, cancellationToken))
            {
                throw new InvalidOperationException($"Failed to write '{relativePath}' through the bridge.");
            }
            return;
        }

        var localPath = ResolveLocalPath(relativePath);
        var directory = Path.GetDirectoryName(localPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
        await File.WriteAllTextAsync(localPath, content, cancellationToken);
    }

    private async Task<string?> ReadTextAsync(string path, CancellationToken cancellationToken)
    {
        if (_bridgeService is not null)
        {
            // The path is first tried as given, with backslashes turned to slashes; only if that
            // returns null is it retried against the workspace root.
            var relativePath = NormalizeRelativePath(path);
            var content = await _bridgeService.ReadFileAsync(relativePath, cancellationToken);
            if (content is not null) return content;

            var workspace = await _bridgeService.GetWorkspaceAsync(cancellationToken);
            // Rooted paths skip the workspace retry, since combining with a root would not change
            // them.
            if (workspace is not null && !Path.IsPathRooted(path))
            {
                var workspaceRelativePath = Path.Combine(workspace.RootPath ?? string.Empty, path.Replace('/', Path.DirectorySeparatorChar));
                return await _bridgeService.ReadFileAsync(workspaceRelativePath, cancellationToken);
            }

            return null;
        }

        // Rooted paths are read as given; relative ones resolve against ResolveBaseDirectory. A
        // missing file returns null, which ExtractStructuredAsync turns into an exception.
        var localPath = Path.IsPathRooted(path) ? path : ResolveLocalPath(path);
        return File.Exists(localPath)
            ? await File.ReadAllTextAsync(localPath, cancellationToken)
            : null;
    }

    private static string BuildRelativeDirectory(string? relativeDirectory, string fallbackLeaf)
    {
        // With no directory given this yields .ai/external/<leaf>/ followed by the UTC day as
        // yyyyMMdd; "reports/q1" becomes .ai/external/reports/q1, while ".ai/notes" stays as is.
        var normalized = string.IsNullOrWhiteSpace(relativeDirectory)
            ? CombineRelative(ExternalRoot, fallbackLeaf, DateTime.UtcNow.ToString("yyyyMMdd"))
            : NormalizeRelativePath(relativeDirectory);

        if (!normalized.StartsWith(".ai/", StringComparison.OrdinalIgnoreCase))
        {
            normalized = CombineRelative(ExternalRoot, normalized);
        }

        ValidateRelativePath(normalized);
        return normalized;
    }

    private static void ValidateRelativePath(string path)
    {
        // Only whole segments equal to ".." are rejected, after trimming, so " .. " fails while
        // "..." or "a..b" passes.
        foreach (var segment in NormalizeRelativePath(path).Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (segment.Equals("..", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Relative paths may not escape the external evidence cache.");
            }
        }
    }

    private static string BuildTargetFileName(string? explicitFileName, HttpResponseMessage response, Uri uri, string contentType)
    {
        var title = explicitFileName;
        if (string.IsNullOrWhiteSpace(title))
        {
            // FileNameStar, the RFC 5987 form, is preferred; the plain filename may arrive quoted,
            // hence the Trim.
            title = response.Content.Headers.ContentDisposition?.FileNameStar
                    ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
        }
        if (string.IsNullOrWhiteSpace(title))
        {
            title = Path.GetFileName(uri.LocalPath);
        }
        if (string.IsNullOrWhiteSpace(title))
        {
            title = "download";
        }

        // The final fallback guards against sanitizing leaving nothing, though SanitizeFileName
        // already substitutes "download".
        var safe = SanitizeFileName(title, contentType);
        return string.IsNullOrWhiteSpace(safe) ? "download.bin" : safe;
    }

    private static string SanitizeFileName(string fileName, string contentType)
    {
        // GetFileName drops any directory part, so a header value with slashes cannot add folders.
        var candidate = Path.GetFileName(fileName).Trim();
        if (string.IsNullOrWhiteSpace(candidate))
        {
            candidate = "download";
        }

        var extension = Path.GetExtension(candidate);
        var baseName = Path.GetFileNameWithoutExtension(candidate);
        // "My Report (v2)" becomes My-Report-v2: each disallowed run turns into one hyphen, then
        // edge hyphens and dots are trimmed.
        baseName = SafeSegmentRegex.Replace(baseName, "-").Trim('-', '.');
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "download";
        }

        if (string.IsNullOrWhiteSpace(extension))
        {
            // The guess depends only on the content type, so an extensionless URL serving
            // text/html gets .html.
            extension = GuessExtension(contentType);
        }

        if (!string.IsNullOrWhiteSpace(extension) && !extension.StartsWith(".", StringComparison.Ordinal))
        {
            extension = "." + extension;
        }

        // Only the base name is capped at 72 characters; the extension is appended after the cut.
        return $"{baseName[..Math.Min(baseName.Length, 72)]}{extension}";
    }

    /// <summary>
    /// The media type is compared lower-cased; any type not listed falls back to .bin.
    /// </summary>
    private static string GuessExtension(string contentType) => (contentType ?? string.Empty).ToLowerInvariant() switch
    {
        "text/html" => ".html",
        "text/plain" => ".txt",
        "application/json" => ".json",
        "application/pdf" => ".pdf",
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/webp" => ".webp",
        "application/zip" => ".zip",
        _ => ".bin"
    };

    private static string NormalizeSchema(string? schema)
    {
        // Unknown or null schemas fall back to facts, so downstream code only sees these five
        // values.
        var value = (schema ?? "facts").Trim().ToLowerInvariant();
        return value switch
        {
            "pricing" => "pricing",
            "release_notes" => "release_notes",
            "links" => "links",
            "summary" => "summary",
            _ => "facts"
        };
    }

    private static string NormalizeContent(string rawContent)
    {
        if (string.IsNullOrWhiteSpace(rawContent)) return string.Empty;

        var content = rawContent;
        // Script, style, noscript and svg bodies go first so their code does not survive as text;
        // block ends become newlines before the generic tag strip; entities are decoded last so a
        // decoded "&lt;" is not removed as a tag.
        if (LooksLikeHtml(content))
        {
            content = HtmlScriptRegex.Replace(content, " ");
            content = HtmlBreakRegex.Replace(content, "\n");
            content = HtmlTagRegex.Replace(content, " ");
            content = WebUtility.HtmlDecode(content);
        }

        content = content.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        content = MultiSpaceRegex.Replace(content, " ");
        content = MultiBreakRegex.Replace(content, "\n\n");
        return content.Trim();
    }

    /// <summary>
    /// Any angle-bracket pair counts, so plain text such as "x &lt;y&gt; z" is also treated as
    /// markup and that span removed.
    /// </summary>
    private static bool LooksLikeHtml(string text) =>
        text.Contains("<html", StringComparison.OrdinalIgnoreCase)
        || text.Contains("<body", StringComparison.OrdinalIgnoreCase)
        || HtmlTagRegex.IsMatch(text);

    private static List<string> BuildSignalLines(string normalizedContent)
    {
        // Keeps lines of at least 20 characters after trimming bullets, dropping case-insensitive
        // duplicates and keeping at most 120.
        var lines = normalizedContent
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Trim(' ', '\t', '-', '•', '·'))
            .Select(line => MultiSpaceRegex.Replace(line, " "))
            .Where(line => line.Length >= 20)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(120)
            .ToList();

        // When every line is shorter than 20 characters, splitting on sentence ends instead can
        // join several short lines into one segment long enough to keep; such segments may contain
        // newlines.
        if (lines.Count == 0)
        {
            lines = normalizedContent
                .Split(new[] { ". ", "! ", "? " }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(line => MultiSpaceRegex.Replace(line.Trim(), " "))
                .Where(line => line.Length >= 20)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(120)
                .ToList();
        }

        return lines;
    }

    private static List<string> SelectFacts(List<string> lines, string schema, int maxFacts)
    {
        if (lines.Count == 0) return new List<string>();
        // maxFacts is clamped, so 0 becomes 1 and 50 becomes 12.
        var take = Math.Clamp(maxFacts, 1, 12);

        IEnumerable<string> ranked = lines;
        if (schema.Equals("pricing", StringComparison.OrdinalIgnoreCase))
        {
            // LINQ ordering is stable and true sorts before false when descending, so
            // price-bearing lines lead, then lines with pricing words, each group keeping document
            // order.
            ranked = lines
                .OrderByDescending(line => PriceRegex.IsMatch(line))
                .ThenByDescending(line => ContainsAny(line, "price", "pricing", "plan", "billing", "subscription", "cost", "요금", "가격"));
        }
        else if (schema.Equals("release_notes", StringComparison.OrdinalIgnoreCase))
        {
            ranked = lines
                .OrderByDescending(line => ContainsAny(line, "release", "version", "added", "changed", "fixed", "security", "deprecated", "출시", "변경", "수정", "보안"))
                .ThenByDescending(line => IsoDateRegex.IsMatch(line) || SlashDateRegex.IsMatch(line) || TextDateRegex.IsMatch(line));
        }
        else if (schema.Equals("links", StringComparison.OrdinalIgnoreCase))
        {
            // The facts and summary schemas skip ranking and keep document order.
            ranked = lines.OrderByDescending(line => UrlRegex.IsMatch(line));
        }

        return ranked
            .Select(line => line.Trim())
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(take)
            .ToList();
    }

    private static string BuildSummary(List<string> lines, List<string> facts, string schema)
    {
        // The summary schema joins two facts, the others three; the joined text is capped at 420
        // characters.
        var summaryLines = facts.Take(schema.Equals("summary", StringComparison.OrdinalIgnoreCase) ? 2 : 3).ToList();
        if (summaryLines.Count == 0)
        {
            summaryLines = lines.Take(2).ToList();
        }

        return string.Join(" ", summaryLines).Trim().Truncate(420);
    }

    private static string? GuessTitle(List<string> lines) =>
        lines.FirstOrDefault(line => line.Length is >= 8 and <= 120);

    private static List<string> ExtractMatches(string content, params Regex[] regexes)
    {
        var matches = new List<string>();
        foreach (var regex in regexes)
        {
            // Results are ordered by regex, so ISO dates come first, then slash dates, then text
            // dates, before the cap of 10.
            matches.AddRange(regex.Matches(content).Select(match => match.Value.Trim()));
        }

        return matches
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();
    }

    private static bool ContainsAny(string text, params string[] terms) =>
        terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    private static string ComputeSha256(byte[] bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static void ApplyDefaultHeaders(HttpRequestMessage request)
    {
        // TryAddWithoutValidation adds the raw values without the typed header parser checking
        // their format.
        request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 ZalvoTo/1.0");
        request.Headers.TryAddWithoutValidation("Accept-Language", "en-US,en;q=0.9,ko;q=0.8");
    }

    /// <summary>
    /// Relative URLs and other schemes such as ftp are rejected.
    /// </summary>
    private static bool TryCreateHttpUri(string url, out Uri uri) =>
        Uri.TryCreate(url, UriKind.Absolute, out uri!)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Blank segments are skipped and each is split on slashes and rejoined, so ("a\\b/", "c")
    /// gives a/b/c and doubled slashes collapse.
    /// </summary>
    private static string CombineRelative(params string[] segments) =>
        string.Join("/", segments
            .Where(segment => !string.IsNullOrWhiteSpace(segment))
            .Select(segment => NormalizeRelativePath(segment))
            .SelectMany(segment => segment.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)));

    private static string NormalizeRelativePath(string path) =>
        path.Replace('\\', '/').Trim();

    private static string Slugify(string value, int maxLength = 48)
    {
        // Lower-cases, turns disallowed runs into hyphens and trims edges; an empty result becomes
        // "evidence", and a cut at maxLength drops any trailing hyphen.
        var normalized = SafeSegmentRegex.Replace((value ?? "evidence").ToLowerInvariant(), "-").Trim('-', '.');
        if (string.IsNullOrWhiteSpace(normalized)) normalized = "evidence";
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength].TrimEnd('-');
    }

    private static string ResolveBaseDirectory()
    {
        try
        {
            // Falls back to the application base directory if reading the current directory
            // throws.
            return Directory.GetCurrentDirectory();
        }
        catch
        {
            return AppContext.BaseDirectory;
        }
    }

    private static string ResolveLocalPath(string relativePath) =>
        Path.GetFullPath(Path.Combine(ResolveBaseDirectory(), NormalizeRelativePath(relativePath).Replace('/', Path.DirectorySeparatorChar)));
}

internal static class ExternalToolBrokerStringExtensions
{
    public static string Truncate(this string value, int maxLength)
    {
        // The result never exceeds maxLength: 420 keeps 417 characters, right-trimmed, plus "...";
        // with maxLength below 3 only "..." remains.
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength) return value;
        return value[..Math.Max(0, maxLength - 3)].TrimEnd() + "...";
    }
}
