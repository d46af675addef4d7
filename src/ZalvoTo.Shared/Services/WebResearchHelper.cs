/*
 * SearchAsync fetches one results page for the query and walks each result anchor found by
 * ResultRegex. It resolves each link through ResolveResultUrl, takes a snippet from the text after
 * the link, and stops at maxResults distinct URLs. FetchPageAsync hands the URL to
 * BrowserAutomationHelper and only cuts and repackages what comes back. CleanText turns captured
 * HTML fragments into single-line plain text. A failed search throws instead of returning null.
 */
using System.Net;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Web search and page reading without the bridge: a search runs against DuckDuckGo's HTML
/// results page, and a page is read through the in-app browser helper and cut to maxChars.
/// </summary>
public static class WebResearchHelper
{
    private const string SearchEndpoint = "https://html.duckduckgo.com/html/?q=";
    /// <summary>
    /// Each match spans one result anchor. Href and title come from the anchor, and rest runs
    /// lazily up to the next result anchor or the end of the page, so a snippet found in rest
    /// belongs to that result.
    /// </summary>
    private static readonly Regex ResultRegex = new(
        "<a[^>]*class=\"[^\"]*result__a[^\"]*\"[^>]*href=\"(?<href>[^\"]+)\"[^>]*>(?<title>.*?)</a>(?<rest>.*?)(?=<a[^>]*class=\"[^\"]*result__a|$)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex SnippetRegex = new("class=\"[^\"]*result__snippet[^\"]*\"[^>]*>(?<text>.*?)</(a|div|td)>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex TagRegex = new("<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex SpaceRegex = new("\\s+", RegexOptions.Compiled);

    public static async Task<BridgeWebSearchResult> SearchAsync(HttpClient httpClient, string query, int maxResults, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        var trimmed = (query ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Query is required.", nameof(query));
        }

        // The query is escaped as one data string, so spaces and '&' in it stay part of the query.
        using var request = new HttpRequestMessage(HttpMethod.Get, SearchEndpoint + Uri.EscapeDataString(trimmed));
        request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 ZalvoTo/1.0");
        using var response = await httpClient.SendAsync(request, cancellationToken);
        // A non-success status throws HttpRequestException here rather than yielding an empty
        // result.
        response.EnsureSuccessStatusCode();
        var html = await response.Content.ReadAsStringAsync(cancellationToken);

        var items = new List<BridgeWebSearchItem>();
        foreach (Match match in ResultRegex.Matches(html))
        {
            var url = ResolveResultUrl(match.Groups["href"].Value);
            // Unresolvable links are skipped, and URLs are compared ignoring case, so only the
            // first of each duplicate counts toward maxResults.
            if (url == null || items.Any(item => string.Equals(item.Url, url, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var snippet = SnippetRegex.Match(match.Groups["rest"].Value);
            items.Add(new BridgeWebSearchItem
            {
                Title = CleanText(match.Groups["title"].Value),
                Url = url,
                Snippet = snippet.Success ? CleanText(snippet.Groups["text"].Value) : string.Empty
            });
            // A maxResults below 1 still yields one result.
            if (items.Count >= Math.Max(1, maxResults))
            {
                break;
            }
        }

        return new BridgeWebSearchResult
        {
            Query = trimmed,
            Source = "duckduckgo",
            RetrievedAt = DateTimeOffset.UtcNow.ToString("O"),
            Items = items
        };
    }

    public static async Task<BridgeWebPageResult?> FetchPageAsync(HttpClient httpClient, string url, int maxChars, CancellationToken cancellationToken = default)
    {
        var page = await BrowserAutomationHelper.OpenAsync(httpClient, url, cancellationToken);
        var content = page.ReadableText ?? string.Empty;
        // A maxChars below 1 is treated as 1, and Truncated is true only when text was actually
        // cut.
        var limit = Math.Max(1, maxChars);
        var truncated = content.Length > limit;
        return new BridgeWebPageResult
        {
            Url = page.Url,
            Title = page.Title,
            Source = Uri.TryCreate(page.Url, UriKind.Absolute, out var uri) ? uri.Host : string.Empty,
            ContentType = page.ContentType,
            Truncated = truncated,
            RetrievedAt = page.RetrievedAt.ToString("O"),
            Content = truncated ? content[..limit] : content
        };
    }

    /// <summary>Result links go through a redirect that carries the target in "uddg"; direct links pass as they are.</summary>
    private static string? ResolveResultUrl(string href)
    {
        // The href is HTML-decoded first because '&amp;' between query parameters would otherwise
        // hide the uddg pair from the split below.
        var decoded = WebUtility.HtmlDecode(href ?? string.Empty);
        if (decoded.StartsWith("//", StringComparison.Ordinal))
        {
            decoded = "https:" + decoded;
        }

        if (!Uri.TryCreate(decoded, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // Split('=', 2) keeps any '=' inside the value, so 'uddg=' followed by an escaped target
        // yields that target unescaped. A link without uddg is used as it is.
        var target = uri.Query.TrimStart('?').Split('&')
            .Select(part => part.Split('=', 2))
            .Where(pair => pair.Length == 2 && pair[0] == "uddg")
            .Select(pair => Uri.UnescapeDataString(pair[1]))
            .FirstOrDefault();
        var result = target ?? decoded;
        // Only absolute http and https results are returned; other schemes give null.
        return Uri.TryCreate(result, UriKind.Absolute, out var resolved) && (resolved.Scheme == Uri.UriSchemeHttp || resolved.Scheme == Uri.UriSchemeHttps)
            ? resolved.ToString()
            : null;
    }

    /// <summary>
    /// Tags become spaces before decoding, so encoded text such as '&amp;lt;b&amp;gt;' survives as
    /// a literal '&lt;b&gt;' instead of being stripped as a tag. Runs of white space then collapse
    /// to one space.
    /// </summary>
    private static string CleanText(string html)
        => SpaceRegex.Replace(WebUtility.HtmlDecode(TagRegex.Replace(html ?? string.Empty, " ")), " ").Trim();
}
