/*
 * Fetches a web page over HTTP and turns it into a page model holding the title, readable text,
 * headings, links, buttons and inputs, each element tagged with a sequence reference id such as
 * "link-3". All parsing is done with regular expressions over the raw markup, not a DOM. OpenAsync
 * builds the page once; BuildOpenResult, BuildSnapshotResult and BuildExtractResult then render
 * that same page into bridge result objects with capped text. The TryResolve methods look elements
 * up by those reference ids. SetInputValue writes into the page's InputValues map, which
 * FormatInputLine prefers over the value attribute read from the HTML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

public static class BrowserAutomationHelper
{
    /// <summary>
    /// The backreference \1 makes the closing tag match the opening name, and the lazy .*? with
    /// Singleline stops at the first such closing tag, even across lines.
    /// </summary>
    private static readonly Regex ScriptStyleRegex = new("<(script|style|noscript|svg)[^>]*>.*?</\\1>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// Matches the closing tags of block elements plus every br form; ExtractReadableText turns
    /// these into paragraph or line breaks.
    /// </summary>
    private static readonly Regex BlockBreakRegex = new("</(p|div|section|article|li|ul|ol|h1|h2|h3|h4|h5|h6|tr|table|blockquote|header|footer|nav|main)>|<br\\s*/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TagRegex = new("<[^>]+>", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex TitleRegex = new("<title[^>]*>(?<value>.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// \k&lt;level&gt; ties the closing tag to the opening level, so "&lt;h2&gt;x&lt;/h2&gt;"
    /// matches but "&lt;h2&gt;x&lt;/h3&gt;" does not.
    /// </summary>
    private static readonly Regex HeadingRegex = new("<h(?<level>[1-6])[^>]*>(?<text>.*?)</h\\k<level>>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// Only quoted href values match; since the value stops at either quote character, an href
    /// containing the other quote is cut short.
    /// </summary>
    private static readonly Regex LinkRegex = new("<a\\b(?<attrs>[^>]*)href\\s*=\\s*[\"'](?<href>[^\"']+)[\"'][^>]*>(?<text>.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex ButtonRegex = new("<button\\b(?<attrs>[^>]*)>(?<text>.*?)</button>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex InputRegex = new("<input\\b(?<attrs>[^>]*)/?>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    /// <summary>
    /// Captures only quoted name="value" pairs, so bare attributes such as "disabled" or unquoted
    /// values never appear in ParseAttributes output.
    /// </summary>
    private static readonly Regex AttributeRegex = new("(?<name>[A-Za-z_:][-A-Za-z0-9_:.]*)\\s*=\\s*[\"'](?<value>[^\"']*)[\"']", RegexOptions.Compiled);
    /// <summary>
    /// Finds a navigation target inside an onclick handler, e.g. location.href='/x' or
    /// window.location="/y", and captures it as url.
    /// </summary>
    private static readonly Regex OnClickLocationRegex = new("(?:location(?:\\.href)?|window\\.location)\\s*=\\s*[\"'](?<url>[^\"']+)[\"']", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MultiSpaceRegex = new("[ \\t]{2,}", RegexOptions.Compiled);
    private static readonly Regex MultiBreakRegex = new("(\\r?\\n){3,}", RegexOptions.Compiled);

    public static async Task<BrowserAutomationPage> OpenAsync(HttpClient httpClient, string url, CancellationToken cancellationToken = default)
    {
        if (httpClient is null)
        {
            throw new ArgumentNullException(nameof(httpClient));
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            throw new ArgumentException("URL is required.", nameof(url));
        }

        Uri absolute;
        // Relative URLs, ftp and file schemes all fail here, since only an absolute http or https
        // address can serve as the base for resolving page links.
        if (!Uri.TryCreate(url, UriKind.Absolute, out absolute) || (absolute.Scheme != Uri.UriSchemeHttp && absolute.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("Only absolute http/https URLs are supported.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, absolute);
        // TryAddWithoutValidation adds the headers as given, without header format checks.
        request.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 ZalvoTo/1.0");
        request.Headers.TryAddWithoutValidation("Accept-Language", "en-US,en;q=0.9,ko;q=0.8");

        using var response = await httpClient.SendAsync(request, cancellationToken);
        // Non-success status codes throw here, before the body is read.
        response.EnsureSuccessStatusCode();

        var html = await response.Content.ReadAsStringAsync(cancellationToken);
        // A response with no Content-Type header is treated as text/plain, so HTML detection then
        // rests on sniffing the body for "<html" or "<body".
        var contentType = response.Content.Headers.ContentType?.MediaType ?? "text/plain";
        // Example: an application/json body with no such tags counts as non-HTML, so the title
        // becomes the URL, the readable text is the whitespace-normalized raw body and every
        // element list is empty.
        var looksLikeHtml = contentType.Contains("html", StringComparison.OrdinalIgnoreCase)
            || html.Contains("<html", StringComparison.OrdinalIgnoreCase)
            || html.Contains("<body", StringComparison.OrdinalIgnoreCase);
        var title = looksLikeHtml ? ExtractTitle(html) : absolute.ToString();
        var readableText = looksLikeHtml ? ExtractReadableText(html) : NormalizeWhitespace(html);
        var headings = looksLikeHtml ? ExtractHeadings(html).ToList() : new List<BrowserAutomationHeading>();
        var links = looksLikeHtml ? ExtractLinks(html, absolute).ToList() : new List<BrowserAutomationLink>();
        var buttons = looksLikeHtml ? ExtractButtons(html, absolute).ToList() : new List<BrowserAutomationButton>();
        var inputs = looksLikeHtml ? ExtractInputs(html).ToList() : new List<BrowserAutomationInput>();
        // Seeds InputValues from value attributes. Reference ids come from an incrementing counter
        // and are unique, so ToDictionary cannot hit a duplicate key.
        var inputValues = inputs
            .Where(item => !string.IsNullOrWhiteSpace(item.Value))
            .ToDictionary(item => item.RefId, item => item.Value ?? string.Empty, StringComparer.OrdinalIgnoreCase);

        return new BrowserAutomationPage
        {
            Url = absolute.ToString(),
            Title = string.IsNullOrWhiteSpace(title) ? absolute.Host : title,
            Html = html,
            ReadableText = readableText,
            ContentType = contentType,
            RetrievedAt = DateTimeOffset.UtcNow,
            Headings = headings,
            Links = links,
            Buttons = buttons,
            Inputs = inputs,
            InputValues = inputValues
        };
    }

    /// <summary>
    /// Reports only counts and metadata, not content; the timestamp uses the round-trip "O" format.
    /// </summary>
    public static BridgeBrowserOpenResult BuildOpenResult(string sessionId, BrowserAutomationPage page)
    {
        return new BridgeBrowserOpenResult
        {
            SessionId = sessionId,
            Url = page.Url,
            Title = page.Title,
            ContentType = page.ContentType,
            LinkCount = page.Links.Count,
            ButtonCount = page.Buttons.Count,
            InputCount = page.Inputs.Count,
            HeadingCount = page.Headings.Count,
            OpenedAt = page.RetrievedAt.ToString("O")
        };
    }

    public static BridgeBrowserSnapshotResult BuildSnapshotResult(string sessionId, BrowserAutomationPage page, int maxChars = 4000)
    {
        // Example: maxChars 500 becomes 1000 and 20000 becomes 8000.
        var limit = Math.Clamp(maxChars, 1000, 8000);
        var lines = new List<string>
        {
            $"Page: {page.Title}",
            $"URL: {page.Url}"
        };

        if (page.Headings.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add("Headings:");
            // These per-section display caps (12, 16, 10, 10) sit below the extraction caps (24
            // headings, 40 links, 24 buttons, 24 inputs), so the counts in the result can exceed
            // the lines shown.
            foreach (var item in page.Headings.Take(12))
            {
                lines.Add($"- [{item.RefId}] {item.Level.ToUpperInvariant()} {item.Text}");
            }
        }

        if (page.Links.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add("Links:");
            foreach (var item in page.Links.Take(16))
            {
                lines.Add($"- [{item.RefId}] {item.Text} -> {item.Url}");
            }
        }

        if (page.Buttons.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add("Buttons:");
            foreach (var item in page.Buttons.Take(10))
            {
                lines.Add(string.IsNullOrWhiteSpace(item.ActionUrl) ? $"- [{item.RefId}] {item.Text}" : $"- [{item.RefId}] {item.Text} -> {item.ActionUrl}");
            }
        }

        if (page.Inputs.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add("Inputs:");
            foreach (var item in page.Inputs.Take(10))
            {
                lines.Add(FormatInputLine(page, item));
            }
        }

        var summary = page.ReadableText;
        if (!string.IsNullOrWhiteSpace(summary))
        {
            lines.Add(string.Empty);
            lines.Add("Readable Summary:");
            // The summary is cut at 1200 characters before the whole snapshot is capped, so with a
            // 1000 limit the snapshot cap cuts it again.
            lines.Add(summary.Length > 1200 ? summary[..1200] + "\n... [summary truncated]" : summary);
        }

        var snapshot = string.Join(Environment.NewLine, lines);
        var truncated = false;
        if (snapshot.Length > limit)
        {
            // The marker is appended after cutting, so the final snapshot is longer than the limit
            // by the marker's length.
            snapshot = snapshot[..limit] + "\n... [snapshot truncated]";
            truncated = true;
        }

        return new BridgeBrowserSnapshotResult
        {
            SessionId = sessionId,
            Url = page.Url,
            Title = page.Title,
            Snapshot = snapshot,
            Truncated = truncated,
            LinkCount = page.Links.Count,
            ButtonCount = page.Buttons.Count,
            InputCount = page.Inputs.Count,
            HeadingCount = page.Headings.Count,
            RetrievedAt = page.RetrievedAt.ToString("O")
        };
    }

    public static BridgeBrowserExtractResult BuildExtractResult(string sessionId, BrowserAutomationPage page, string scope, int maxChars = 6000)
    {
        // A null or blank scope becomes "main"; "main" and any unknown scope fall to the default
        // arm and return the full readable text.
        var normalizedScope = string.IsNullOrWhiteSpace(scope) ? "main" : scope.Trim().ToLowerInvariant();
        var limit = Math.Clamp(maxChars, 1000, 12000);
        string content = normalizedScope switch
        {
            "hero" => ExtractHero(page),
            "headings" => string.Join(Environment.NewLine, page.Headings.Select(item => $"[{item.RefId}] {item.Level.ToUpperInvariant()} {item.Text}")),
            "links" => string.Join(Environment.NewLine, page.Links.Select(item => $"[{item.RefId}] {item.Text} -> {item.Url}")),
            "forms" => string.Join(Environment.NewLine, page.Inputs.Select(item => FormatInputLine(page, item))),
            "cta" => ExtractCallToAction(page),
            "pricing" => ExtractKeywordBlocks(page.ReadableText, new[] { "$", "price", "pricing", "plan", "monthly", "annual", "subscription", "free trial", "starter", "pro", "enterprise", "요금", "가격", "플랜" }),
            "faq" => ExtractKeywordBlocks(page.ReadableText, new[] { "faq", "question", "questions", "support", "help", "how", "why", "what", "자주 묻는", "질문", "도움말" }),
            _ => page.ReadableText
        };

        if (string.IsNullOrWhiteSpace(content))
        {
            // Only hero and cta get a real fallback: hero takes the first heading of any level and
            // the first paragraph over 20 characters, while cta lists every button without
            // filtering. Other scopes get the fixed message.
            content = normalizedScope switch
            {
                "hero" => BuildHeroFallback(page),
                "cta" => string.Join(Environment.NewLine, page.Buttons.Select(item => $"[{item.RefId}] {item.Text}")),
                _ => "No content extracted for the requested scope."
            };
        }

        var truncated = false;
        if (content.Length > limit)
        {
            content = content[..limit] + "\n... [extract truncated]";
            truncated = true;
        }

        return new BridgeBrowserExtractResult
        {
            SessionId = sessionId,
            Url = page.Url,
            Title = page.Title,
            Scope = normalizedScope,
            Content = content,
            Truncated = truncated,
            RetrievedAt = page.RetrievedAt.ToString("O")
        };
    }

    public static bool TryResolveLink(BrowserAutomationPage page, string refId, out string? url)
    {
        // Lookup is case-insensitive and takes the first match; a link whose Url is blank still
        // makes TryResolveLink return false.
        var link = page.Links.FirstOrDefault(item => string.Equals(item.RefId, refId, StringComparison.OrdinalIgnoreCase));
        url = link?.Url;
        return !string.IsNullOrWhiteSpace(url);
    }

    public static bool TryResolveButton(BrowserAutomationPage page, string refId, out BrowserAutomationButton? button)
    {
        button = page.Buttons.FirstOrDefault(item => string.Equals(item.RefId, refId, StringComparison.OrdinalIgnoreCase));
        return button is not null;
    }

    public static bool TryResolveInput(BrowserAutomationPage page, string refId, out BrowserAutomationInput? input)
    {
        input = page.Inputs.FirstOrDefault(item => string.Equals(item.RefId, refId, StringComparison.OrdinalIgnoreCase));
        return input is not null;
    }

    public static void SetInputValue(BrowserAutomationPage page, string refId, string value)
    {
        // The ref id is not checked against Inputs, and an existing entry is overwritten. A null
        // value is stored as empty, which FormatInputLine then shows as no value, hiding any value
        // from the HTML.
        page.InputValues[refId] = value ?? string.Empty;
    }

    private static IEnumerable<BrowserAutomationHeading> ExtractHeadings(string html)
    {
        var items = new List<BrowserAutomationHeading>();
        // The index advances only for kept headings, so ids stay contiguous. The RefId is a
        // sequence id, not the tag level: if the first heading is an <h2>, its RefId is "h1" and
        // its Level is "h2".
        var index = 1;

        foreach (Match match in HeadingRegex.Matches(html))
        {
            // Headings whose text is empty after stripping inner tags, such as image-only
            // headings, are skipped and use no id.
            var text = CleanupInlineHtml(match.Groups["text"].Value);
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            items.Add(new BrowserAutomationHeading($"h{index}", $"h{match.Groups["level"].Value}", text));
            index++;

            if (items.Count >= 24)
            {
                break;
            }
        }

        return items;
    }

    private static IEnumerable<BrowserAutomationLink> ExtractLinks(string html, Uri baseUri)
    {
        var items = new List<BrowserAutomationLink>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = 1;

        foreach (Match match in LinkRegex.Matches(html))
        {
            // Decoding first turns "&amp;" in a query string into "&" before the URL is resolved.
            var href = WebUtility.HtmlDecode(match.Groups["href"].Value).Trim();
            if (string.IsNullOrWhiteSpace(href) ||
                href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
                href.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!Uri.TryCreate(baseUri, href, out var uri))
            {
                continue;
            }

            var text = CleanupInlineHtml(match.Groups["text"].Value);
            if (string.IsNullOrWhiteSpace(text))
            {
                // Links with no readable text, such as image links, are labelled with the target
                // host.
                text = uri.Host;
            }

            var normalized = uri.ToString();
            // Duplicates are compared on the resolved string, ignoring case, and are skipped
            // before the index advances, so ids stay contiguous.
            if (!seen.Add(normalized))
            {
                continue;
            }

            items.Add(new BrowserAutomationLink($"link-{index}", text, normalized));
            index++;

            if (items.Count >= 40)
            {
                break;
            }
        }

        return items;
    }

    private static IEnumerable<BrowserAutomationButton> ExtractButtons(string html, Uri baseUri)
    {
        var items = new List<BrowserAutomationButton>();
        var index = 1;

        foreach (Match match in ButtonRegex.Matches(html))
        {
            var attrs = ParseAttributes(match.Groups["attrs"].Value);
            var text = CleanupInlineHtml(match.Groups["text"].Value);
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Type is kept only when present; a button with no type attribute gets null.
            var type = attrs.TryGetValue("type", out var buttonType) ? buttonType : null;
            var actionUrl = ResolveActionUrl(baseUri, attrs);

            items.Add(new BrowserAutomationButton($"button-{index}", text, actionUrl, type));
            index++;

            if (items.Count >= 24)
            {
                break;
            }
        }

        return items;
    }

    private static IEnumerable<BrowserAutomationInput> ExtractInputs(string html)
    {
        var items = new List<BrowserAutomationInput>();
        var index = 1;

        // Every input type is kept, including hidden ones, and inputs get ids in document order
        // whether or not they have a name.
        foreach (Match match in InputRegex.Matches(html))
        {
            var attrs = ParseAttributes(match.Groups["attrs"].Value);
            var type = attrs.TryGetValue("type", out var inputType) ? inputType : null;
            var name = attrs.TryGetValue("name", out var inputName) ? inputName : null;
            var placeholder = attrs.TryGetValue("placeholder", out var inputPlaceholder) ? inputPlaceholder : null;
            var value = attrs.TryGetValue("value", out var inputValue) ? inputValue : null;

            items.Add(new BrowserAutomationInput($"input-{index}", name, type, placeholder, value));
            index++;

            if (items.Count >= 24)
            {
                break;
            }
        }

        return items;
    }

    private static Dictionary<string, string> ParseAttributes(string? attrs)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in AttributeRegex.Matches(attrs ?? string.Empty))
        {
            // The indexer overwrites earlier entries, so when an attribute repeats, the last
            // occurrence wins; names compare ignoring case.
            values[match.Groups["name"].Value] = WebUtility.HtmlDecode(match.Groups["value"].Value);
        }

        return values;
    }

    private static string ExtractCallToAction(BrowserAutomationPage page)
    {
        var items = new List<string>();
        // Buttons are listed before links. Distinct then drops only lines that are identical
        // ignoring case, which in practice means repeated buttons with the same id-free text do
        // not collapse, since every line carries its ref id.
        foreach (var button in page.Buttons)
        {
            if (LooksLikeCallToAction(button.Text))
            {
                items.Add($"[{button.RefId}] {button.Text}");
            }
        }

        foreach (var link in page.Links)
        {
            if (LooksLikeCallToAction(link.Text))
            {
                items.Add($"[{link.RefId}] {link.Text} -> {link.Url}");
            }
        }

        return string.Join(Environment.NewLine, items.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    private static string ExtractHero(BrowserAutomationPage page)
    {
        var parts = new List<string>();

        // At most three h1 or h2 headings, in document order.
        var headings = page.Headings
            .Where(item => string.Equals(item.Level, "h1", StringComparison.OrdinalIgnoreCase) || string.Equals(item.Level, "h2", StringComparison.OrdinalIgnoreCase))
            .Take(3)
            .Select(item => $"[{item.RefId}] {item.Level.ToUpperInvariant()} {item.Text}");
        parts.AddRange(headings);

        // Splitting on "\n\n" follows the paragraph breaks ExtractReadableText inserts at closing
        // block tags; fragments of 20 characters or fewer, such as menu labels, are dropped.
        var paragraphs = page.ReadableText
            .Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(paragraph => paragraph.Length > 20)
            .Take(3);
        parts.AddRange(paragraphs);

        var cta = ExtractCallToAction(page);
        if (!string.IsNullOrWhiteSpace(cta))
        {
            parts.Add("CTA:");
            parts.Add(cta);
        }

        // Blank parts are dropped and the rest are separated by a blank line.
        return string.Join(Environment.NewLine + Environment.NewLine, parts.Where(line => !string.IsNullOrWhiteSpace(line)));
    }

    private static string BuildHeroFallback(BrowserAutomationPage page)
    {
        var parts = new List<string>();
        var firstHeading = page.Headings.FirstOrDefault();
        if (firstHeading is not null)
        {
            parts.Add($"[{firstHeading.RefId}] {firstHeading.Level.ToUpperInvariant()} {firstHeading.Text}");
        }

        var firstParagraph = page.ReadableText
            .Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(paragraph => paragraph.Length > 20);
        if (!string.IsNullOrWhiteSpace(firstParagraph))
        {
            parts.Add(firstParagraph);
        }

        return string.Join(Environment.NewLine + Environment.NewLine, parts);
    }

    private static bool LooksLikeCallToAction(string? text)
    {
        // Invariant lowercasing leaves the Korean keywords unchanged. Matching is by substring, so
        // "try" also matches "country" and "start" matches "restart".
        var normalized = (text ?? string.Empty).ToLowerInvariant();
        return normalized.Contains("start")
            || normalized.Contains("sign up")
            || normalized.Contains("try")
            || normalized.Contains("book")
            || normalized.Contains("demo")
            || normalized.Contains("contact")
            || normalized.Contains("buy")
            || normalized.Contains("learn more")
            || normalized.Contains("시작")
            || normalized.Contains("가입")
            || normalized.Contains("문의")
            || normalized.Contains("신청");
    }

    private static string ExtractKeywordBlocks(string text, IReadOnlyList<string> keywords)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Uses the same paragraph split and 20-character floor as ExtractHero; at most ten
        // matching paragraphs are returned, in document order.
        var lines = text.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(paragraph => paragraph.Length > 20)
            .ToList();

        var matches = lines
            .Where(paragraph => keywords.Any(keyword => paragraph.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            .Take(10)
            .ToList();

        return string.Join(Environment.NewLine + Environment.NewLine, matches);
    }

    private static string FormatInputLine(BrowserAutomationPage page, BrowserAutomationInput input)
    {
        // A value set through SetInputValue takes precedence over the value attribute, even when
        // it is empty.
        var currentValue = page.InputValues.TryGetValue(input.RefId, out var value) ? value : input.Value;
        var details = string.Join(", ", new[]
        {
            input.Name,
            input.Type,
            input.Placeholder,
            string.IsNullOrWhiteSpace(currentValue) ? null : $"value={TruncateInline(currentValue, 60)}"
        }.Where(value => !string.IsNullOrWhiteSpace(value)));

        return string.IsNullOrWhiteSpace(details)
            ? $"[{input.RefId}] input"
            : $"[{input.RefId}] input ({details})";
    }

    private static string? ResolveActionUrl(Uri baseUri, IReadOnlyDictionary<string, string> attrs)
    {
        // Checked in order formaction, data-href, onclick; an attribute that is present but does
        // not resolve falls through to the next one.
        if (attrs.TryGetValue("formaction", out var formAction) && TryResolveUrl(baseUri, formAction, out var formActionUrl))
        {
            return formActionUrl;
        }

        if (attrs.TryGetValue("data-href", out var dataHref) && TryResolveUrl(baseUri, dataHref, out var dataHrefUrl))
        {
            return dataHrefUrl;
        }

        if (attrs.TryGetValue("onclick", out var onClick))
        {
            var match = OnClickLocationRegex.Match(onClick);
            if (match.Success && TryResolveUrl(baseUri, match.Groups["url"].Value, out var onClickUrl))
            {
                return onClickUrl;
            }
        }

        return null;
    }

    private static bool TryResolveUrl(Uri baseUri, string? candidate, out string? resolvedUrl)
    {
        resolvedUrl = null;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        // Uri.TryCreate with a base lets an absolute candidate replace the base entirely, while a
        // relative one is joined to it.
        if (!Uri.TryCreate(baseUri, candidate.Trim(), out var uri))
        {
            return false;
        }

        resolvedUrl = uri.ToString();
        return true;
    }

    private static string TruncateInline(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
        {
            return value ?? string.Empty;
        }

        // Example: a 75-character value with maxLength 60 becomes its first 60 characters plus
        // "...", 63 in all.
        return value[..maxLength] + "...";
    }

    private static string ExtractTitle(string html)
    {
        // Only the first title element is used.
        var match = TitleRegex.Match(html ?? string.Empty);
        if (!match.Success)
        {
            return string.Empty;
        }

        return CleanupInlineHtml(match.Groups["value"].Value);
    }

    private static string ExtractReadableText(string html)
    {
        // The order matters. Script, style, noscript and svg bodies are dropped before tags are
        // stripped, so their contents never reach the text. Closing block tags become paragraph
        // breaks and "<br>" becomes a line break before TagRegex erases all tags. Entities are decoded last so that an encoded
        // "&lt;b&gt;" stays as text and is not stripped as a tag.
        var value = ScriptStyleRegex.Replace(html ?? string.Empty, " ");
        // Closing block tags become a blank line so paragraphs split on "\n\n"; br becomes a
        // single newline, which keeps the line inside its paragraph.
        value = BlockBreakRegex.Replace(value, match => match.Value.StartsWith("</", StringComparison.Ordinal) ? "\n\n" : "\n");
        // Tags become a space rather than nothing, so words in adjacent inline elements do not run
        // together.
        value = TagRegex.Replace(value, " ");
        value = WebUtility.HtmlDecode(value);
        return NormalizeWhitespace(value);
    }

    private static string CleanupInlineHtml(string? html)
    {
        // Same tag stripping, decoding and whitespace cleanup as ExtractReadableText, but with no
        // block breaks or script removal, for short inline fragments like link and heading text.
        return NormalizeWhitespace(WebUtility.HtmlDecode(TagRegex.Replace(html ?? string.Empty, " ")));
    }

    private static string NormalizeWhitespace(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Dropping carriage returns turns Windows line endings into bare "\n", which the next
        // patterns rely on.
        var normalized = value.Replace("\r", string.Empty);
        normalized = MultiSpaceRegex.Replace(normalized, " ");
        // Removes spaces around line breaks; after the previous step, "a  \n   b" has become "a \n
        // b", and here it becomes "a\nb".
        normalized = Regex.Replace(normalized, " *\\n *", "\n");
        // Runs of three or more newlines collapse to one blank line, so paragraphs are never
        // separated by more than "\n\n".
        normalized = MultiBreakRegex.Replace(normalized, "\n\n");
        return normalized.Trim();
    }
}
