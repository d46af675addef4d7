/*
 * Lists short, plain-text elements inside a static page's body and splices new wording into
 * exactly one of them. Blocks scans the HTML with a tag stack and records each eligible element's
 * trimmed content as an offset and length, keyed by a hash of the whole page. Replace re-runs
 * Blocks and requires the chosen block to still match exactly, so any change to the page
 * invalidates earlier selections. Replacement is the one wording check that Replace, ReadReply and
 * Validate all pass through, and Validate also checks a saved change's ids, counts and file
 * manifest.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net;
namespace ZalvoTo.Shared.Services;

/// <summary>
/// Pure, bounded operations for a user-requested wording change on one preserved static page.
/// No browser, network, filesystem, or credential access occurs here.
/// </summary>
public static class TaskSiteText
{
    public const string PendingKey = "TaskSiteTextPendingV1";
    public const string HistoryKey = "TaskSiteTextHistoryV1";
    public const string OperationFile = "site-text-operation.json";
    /// <summary>
    /// JSON schema for the only reply shape ReadReply accepts: an object whose single required
    /// property is the string text.
    /// </summary>
    public const string DraftSchema = "{\"type\":\"object\",\"additionalProperties\":false,\"properties\":{\"text\":{\"type\":\"string\"}},\"required\":[\"text\"]}";
    /// <summary>
    /// Only these tags can yield blocks, and only when nothing else opens between their open and
    /// close tags.
    /// </summary>
    private static readonly HashSet<string> Editable = new(
        "h1 h2 h3 h4 h5 h6 p button a li label figcaption small span strong em".Split(' '), StringComparer.Ordinal);
    // Elements whose content must not be treated as ordinary HTML content.
    private static readonly HashSet<string> Raw = new(
        "script style textarea title xmp iframe noembed noframes noscript template svg math select".Split(' '), StringComparer.Ordinal);
    /// <summary>
    /// Void tags never get a frame because they have no close tag, but they still mark their parent
    /// as having children.
    /// </summary>
    private static readonly HashSet<string> Void = new(
        "area base br col embed hr img input link meta param source track wbr".Split(' '), StringComparer.Ordinal);
    /// <summary>
    /// One open element on the scan stack.
    /// </summary>
    private sealed class Frame
    {
        public string Tag = "";
        /// <summary>
        /// Index just past the opening tag's '&gt;', where the element's content starts.
        /// </summary>
        public int Content;
        /// <summary>
        /// True when this element or any ancestor is hidden, inert, aria-hidden or contenteditable.
        /// </summary>
        public bool Blocked;
        /// <summary>
        /// Set once any tag opens inside, so an element holding a br or a span is never offered for
        /// editing.
        /// </summary>
        public bool Children;

        public Frame(string tag, int content, bool blocked) => (Tag, Content, Blocked)
            = (tag, content, blocked);
    }

    /// <summary>Verbatim visible content of short text elements inside the page body.</summary>
    public static IReadOnlyList<TaskSiteTextBlock> Blocks(string html)
    {
        if (html.Length is < 1 or > 1_000_000) throw new InvalidOperationException("Site HTML is too large or empty.");
        var blocks = new List<TaskSiteTextBlock>();
        var stack = new Stack<Frame>();
        // Because this page hash is part of every block key, changing any byte of the page changes
        // all keys.
        var source = CanvasImageBatchPolicy.Hash(global::System.Text.Encoding.UTF8.GetBytes(html));
        int i = 0, tags = 0;
        while (i < html.Length)
        {
            int open = html.IndexOf('<', i);
            if (open < 0) break;
            // Every '<' counts toward this budget, including comment starts and stray '<'
            // characters.
            if (++tags > 16_000) throw new InvalidOperationException("The page is too complex for a scoped text edit.");
            if (html.AsSpan(open).StartsWith("<!--", StringComparison.Ordinal))
            {
                int close = html.IndexOf("-->", open + 4, StringComparison.Ordinal);
                // An unterminated comment stops the scan, and the blocks found so far are still
                // returned.
                if (close < 0) break;
                i = close + 3;
                continue;
            }
            int name = open + 1;
            bool closing = name < html.Length && html[name] == '/';
            if (closing) name++;
            if (name >= html.Length) break;
            int start = name;
            while (name < html.Length && (char.IsAsciiLetterOrDigit(html[name]) || html[name] is '-' or ':')) name++;
            // A '<' not followed by a name, as in "a < b", is passed over as text without marking
            // the parent as having children.
            if (name == start) { i = open + 1; continue; }
            string tag = html[start..name].ToLowerInvariant();
            char quote = '\0';
            int end = name;
            // Quote tracking keeps a '>' inside a quoted attribute value from ending the tag.
            for (; end < html.Length; end++)
            {
                char c = html[end];
                if (quote != 0) { if (c == quote) quote = '\0'; continue; }
                if (c is '"' or '\'') quote = c;
                else if (c == '>') break;
            }
            if (end >= html.Length) break;
            i = end + 1;
            if (closing)
            {
                // A mismatched close clears the whole stack, so nothing more is collected until a
                // new body element is opened.
                if (stack.Count == 0 || stack.Peek().Tag != tag) { stack.Clear(); continue; }
                Frame f = stack.Pop();
                if (Editable.Contains(tag) && !f.Blocked && !f.Children
                    && stack.Any(d => d.Tag == "body"))
                {
                    // For "<p>  Hi  </p>", s skips the two leading spaces and e stops before the
                    // trailing ones, giving a span of length 2 over "Hi".
                    int s = f.Content, e = open;
                    while (s < e && char.IsWhiteSpace(html[s])) s++;
                    while (e > s && char.IsWhiteSpace(html[e - 1])) e--;
                    int length = e - s;
                    // The '<' check rejects spans holding a stray '<' that never became a tag.
                    if (length >= 1 && length <= 6_000 && html.AsSpan(s, e - s).IndexOf('<') < 0)
                    {
                        string text = global::System.Net.WebUtility.HtmlDecode(html[s..e]);
                        if (!string.IsNullOrWhiteSpace(text) && text.Length is <= 2_000
                            && !ProjectLaunchPolicy.ContainsSecret(text) && blocks.Count < 160)
                        {
                            // Offset, trimmed length and tag go into the key along with the page
                            // hash, and the key is the first 24 characters of that hash.
                            string key = CanvasImageBatchPolicy.Hash($"{source}:{s}:{length}:{tag}")[..24];
                            blocks.Add(new TaskSiteTextBlock(key, tag, text, s, length));
                        }
                    }
                }
            }
            else
            {
                if (stack.Count > 0) stack.Peek().Children = true;
                if (!Void.Contains(tag))
                {
                    if (Raw.Contains(tag))
                    {
                        // The close must be followed by '>', '/' or whitespace, so for "style" a
                        // "</styles" does not count as its end.
                        int close = html.IndexOf("</" + tag, end + 1, StringComparison.OrdinalIgnoreCase);
                        while (close >= 0)
                        {
                            int next = close + tag.Length + 2;
                            if (next < html.Length && (html[next] is '>' or '/' || char.IsWhiteSpace(html[next]))) break;
                            close = html.IndexOf("</" + tag, next, StringComparison.OrdinalIgnoreCase);
                        }
                        // These elements can nest their own tag, so the first matching close would
                        // end too early. The close that balances nested opens of the same tag is used instead.
                        if (tag is "template" or "svg" or "math")
                            close = MatchingClose(html, tag, end + 1);
                        // A missing close (-1) stops the scan, because the rest of the page is raw
                        // content.
                        if (close < end) break;
                        // Scanning resumes after the close tag's '>', so nothing inside a raw
                        // element is parsed or pushed.
                        int decoded = html.IndexOf('>', close);
                        if (decoded < 0) break;
                        i = decoded + 1;
                    }
                    else
                    {
                        if (stack.Count >= 160) throw new InvalidOperationException("The page nesting is too deep.");
                        string attributes = html[name..end];
                        // Inherits Blocked from any ancestor. If the regex runs past 60 ms it
                        // throws RegexMatchTimeoutException, which ends the whole call.
                        bool blocked = stack.Any(d => d.Blocked) || Regex.IsMatch(attributes,
                            "(?:^|\\s)(?:hidden|inert)(?:\\s|=|$)|aria-hidden\\s*=\\s*['\"]?true|contenteditable\\s*=", RegexOptions.IgnoreCase,
                            TimeSpan.FromMilliseconds(60));
                        stack.Push(new Frame(tag, i, blocked));
                    }
                }
            }
        }
        // Sorted by offset, matching the order the blocks appear in the page.
        return blocks.OrderBy(b => b.Start).ToArray();
    }

    // Finds the close that matches an element which can nest its own tag, counting nested opens.
    private static int MatchingClose(string html, string tag, int from)
    {
        int depth = 1;
        while (true)
        {
            // Each pass handles whichever comes first: a nested open raises the depth, and a close
            // lowers it.
            int close = FindTag(html, "</" + tag, from), open = FindTag(html, "<" + tag, from);
            if (close < 0) return -1;
            if (open >= 0 && open < close)
            {
                int gt = html.IndexOf('>', open);
                if (gt < 0) return -1;
                // A self-closing open such as "<svg/>" has no matching close, so it does not raise
                // the depth.
                if (html[gt - 1] != '/') depth++;
                from = gt + 1;
                continue;
            }
            if (--depth == 0) return close;
            from = close + tag.Length + 2;
        }
    }

    private static int FindTag(string html, string token, int from)
    {
        for (int at = html.IndexOf(token, from, StringComparison.OrdinalIgnoreCase); at >= 0;
            at = html.IndexOf(token, at + token.Length, StringComparison.OrdinalIgnoreCase))
        {
            int next = at + token.Length;
            // Requires a boundary after the token, so "<svg" does not match "<svgx"; a token at
            // the very end of the string never matches.
            if (next < html.Length && (html[next] is '>' or '/' || char.IsWhiteSpace(html[next]))) return at;
        }
        return -1;
    }

    /// <summary>Exact user wording to place in exactly one original text node. Whitespace is trimmed and
    /// markup, controls, leaked secrets, and empty/oversized text are rejected.</summary>
    public static string Replacement(string? value)
    {
        // Null becomes empty and is then rejected by the length check.
        var text = (value ?? "").Trim();
        const string markupStart = "\u003C", markupEnd = "\u003E";
        int keyboardMarker = '(', markerSeparator = ';', markerTerminator = ')';
        // Besides markup and control characters (tab, LF and CR allowed), text that starts with
        // '(', ends with ')' and contains ';' is rejected.
        if (text.Length is < 1 or > 2_000 || ProjectLaunchPolicy.ContainsSecret(text)
            || text.Contains(markupStart) || text.Contains(markupEnd)
            || text.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r')
            || (text[0] == keyboardMarker && text[^1] == markerTerminator && text.Contains(((char)keyboardMarker).ToString())
                && text.Contains(((char)markerSeparator).ToString())))
            throw new InvalidOperationException("Use plain wording of 1–2,000 characters, without access keys or control characters.");
        return text;
    }

    /// <summary>Deterministically substitutes one selected block's encoded visible text.</summary>
    public static string Replace(string html, TaskSiteTextBlock block, string text)
    {
        // Re-parses the current page and compares the whole record, so tag, text, offset and
        // length must all be unchanged, not just the key.
        var current = Blocks(html).SingleOrDefault(b => b.Key == block.Key);
        if (current != block) throw new InvalidOperationException("The selected wording no longer matches the original page.");
        text = Replacement(text);
        if (text == current.Text) throw new InvalidOperationException("The proposed wording is unchanged.");
        // For Start 10 and Length 5, the page keeps characters 0–9, gets the encoded wording, then
        // continues from character 15.
        return html[..current.Start] + WebUtility.HtmlEncode(text) + html[(current.Start + current.Length)..];
    }

    /// <summary>Parses the model reply. Only {"text":"..."} is accepted.</summary>
    public static string ReadReply(string response)
    {
        // The length cap is applied before parsing. Malformed JSON makes JsonDocument.Parse throw.
        if (response.Length > 14_000) throw new InvalidOperationException("The proposed text is too large.");
        using var document = JsonDocument.Parse(response);
        // Accepts only an object with exactly one property, text, holding a string. Extra
        // properties or a non-string value are rejected.
        if (document.RootElement.ValueKind != JsonValueKind.Object || document.RootElement.EnumerateObject().Count() != 1
            || !document.RootElement.TryGetProperty("text", out var value) || value.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("The model did not return one plain-text proposal.");
        return Replacement(value.GetString());
    }

    /// <summary>
    /// The "N" format writes the change id as 32 hex digits with no hyphens.
    /// </summary>
    public static string HistoryFolder(Guid root, Guid change) => $"{TaskProducedFiles.RootFolder(root)}/site-history/{change:N}";

    public static void Validate(TaskSiteTextChange c)
    {
        // ScopeHash must be 64 characters, and Affected must hold 1–24 distinct entries.
        if (c.Id == Guid.Empty || c.RootId == Guid.Empty || c.WriterId == Guid.Empty || c.ScopeHash.Length != 64
            || c.Feedback.Length > 2_000 || c.Affected.Count is < 1 or > 24 || c.Affected.Distinct().Count() != c.Affected.Count
            || c.SiteBefore.Count is < 1 or > 128 || c.Preserved.Count > 128)
            throw new InvalidOperationException("The saved site edit is invalid.");
        // Passes the combined manifest of site files, preserved files and both versions to
        // TaskProducedFiles.Read, serialized with ProductionSpacePolicy.Json.
        TaskProducedFiles.Read(JsonSerializer.Serialize(c.SiteBefore.Concat(c.Preserved).Append(c.Before).Append(c.After), ProductionSpacePolicy.Json), c.RootId);
        if (c.Before.Path != HistoryFolder(c.RootId, c.Id) + "/before.html" || c.After.Path != HistoryFolder(c.RootId, c.Id) + "/after.html"
            || c.Before.Bytes > 1_000_000 || c.After.Bytes > 1_000_000 || c.Before.StepId != c.WriterId || c.After.StepId != c.WriterId)
            throw new InvalidOperationException("The saved versions do not belong to this edit.");
        // Every SiteBefore file must be under the site folder and no Preserved file may be.
        // Exactly one SiteBefore entry must be index.html with the same hash and size as Before.
        if (c.SiteBefore.Any(f => !f.Path.StartsWith(TaskProducedFiles.SiteFolder(c.RootId) + "/", StringComparison.Ordinal))
            || c.Preserved.Any(f => f.Path.StartsWith(TaskProducedFiles.SiteFolder(c.RootId) + "/", StringComparison.Ordinal))
            || c.SiteBefore.Count(f => f.Path == TaskProducedFiles.SiteFolder(c.RootId) + "/index.html"
                && f.Sha256 == c.Before.Sha256 && f.Bytes == c.Before.Bytes) != 1)
            throw new InvalidOperationException("The saved change's source manifest is not its original site.");
        // The saved proposal must still pass the same wording rules as a fresh reply.
        Replacement(c.ProposedText);
    }
}

/// <summary>
/// State and optional text shown for one side of a staged file.
/// </summary>
public sealed record TaskStagedFilePreview(string State, string? Text);
public sealed record TaskStagedFileView(string Path, string Operation, int Bytes, TaskStagedFilePreview Before, TaskStagedFilePreview After, bool SnapshotRead = false);
