/*
 * Holds the data for a task flow and its steps, an activity snapshot record, text and status
 * display rules, matching of reported shell commands to logged ones, and dependency ordering of
 * steps. `CanvasTaskCommandEvidence` reduces shell wrappers (pwsh, powershell, bash, sh with
 * -Command, -lc or -c) to their quoted body, so a reported command can be compared with a logged
 * `BridgeCodexCommandLog` as text. `Resolve` picks the log either by receipt id or by that
 * comparison. `CanvasTaskDependencies` orders ids in rounds and collects transitive predecessors.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

public sealed class CanvasTaskFlow
{
    public List<CanvasTaskFlowStep> Steps { get; set; } = new();
    public int TextRequests { get; set; }
    public string Authorization { get; set; } = "";
    public string ChangeSummary { get; set; } = "";
}

public sealed class CanvasTaskFlowStep
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Instruction { get; set; } = "";
    public List<string> After { get; set; } = new();
    public List<string> Items { get; set; } = new();
    public List<string> ReferenceItems { get; set; } = new();
    public string Status { get; set; } = "pending";
    public string Result { get; set; } = "";
    public string Approval { get; set; } = "";
    public string Error { get; set; } = "";
}

public sealed record CanvasTaskActivitySnapshot(
    string BoardId,
    long Epoch,
    bool Settled,
    bool Quiet,
    bool Korean,
    CanvasTaskActivityGroup[] Groups,
    int OmittedRoots,
    int Unplaced)
{
    /// <summary>
    /// Defaults to an empty array, so a snapshot built without setting it still has an array to
    /// enumerate.
    /// </summary>
    public CanvasExpandedTaskWorkflow[] Workflows { get; init; } = Array.Empty<CanvasExpandedTaskWorkflow>();
}

public static class CanvasTaskActivityPolicy
{
    public const int MaxRoots = 24;
    public const int MaxItemsPerRoot = 128;
    public const int MaxOnCanvas = 1024;
    public const int MaxTextLength = 400;
    public const int MaxBusinessTextLength = 1600;

    /// <summary>
    /// Only the two policy lengths are accepted. Longer text is cut at a text element boundary, so
    /// surrogate pairs and combining sequences stay whole, and an ellipsis is added. For 401 ASCII
    /// characters with a limit of 400, `end` stops at 399 and the result is 399 characters plus
    /// "…", 400 in all.
    /// </summary>
    public static string PreviewText(string text, int maxLength = MaxTextLength)
    {
        if (maxLength != MaxTextLength && maxLength != MaxBusinessTextLength)
        {
            throw new ArgumentOutOfRangeException(nameof(maxLength));
        }
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        if (text.Length <= maxLength)
        {
            return text;
        }

        var boundaries = StringInfo.GetTextElementEnumerator(text);
        var end = 0;
        while (boundaries.MoveNext())
        {
            var next = boundaries.ElementIndex + boundaries.GetTextElement().Length;
            // Keeps one character free for the ellipsis, so the result never exceeds `maxLength`.
            if (next > maxLength - 1)
            {
                break;
            }
            end = next;
        }
        return text[..end] + "…";
    }

    /// <summary>
    /// When not busy, "running", "planning" or "starting" become "paused". Otherwise the status is
    /// kept, and null becomes "unknown". So ("running", false) gives "paused", ("running", true)
    /// gives "running", and (null, false) gives "unknown".
    /// </summary>
    public static string ObservedStatus(string status, bool busy)
        => !busy && status is "running" or "planning" or "starting" ? "paused" : status ?? "unknown";
}

internal static class CanvasTaskCommandEvidence
{
    /// <summary>
    /// The shell is either a bare name or a quoted path ending in one. `\k&lt;q&gt;` requires the
    /// body to close with the same quote that opened it, but the body itself may still contain that
    /// quote.
    /// </summary>
    private static readonly Regex ShellInvocation = new(
        "^(?<shell>\"[^\"\\r\\n]*[\\\\/](?:pwsh|powershell|bash|sh)(?:\\.exe)?\"|(?:pwsh|powershell|bash|sh)(?:\\.exe)?)" +
        "\\s+(?:(?:-NoProfile|-NonInteractive|-NoLogo)\\s+)*(?:-Command|-lc|-c)\\s+(?<q>['\"])(?<body>[\\s\\S]*)\\k<q>$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures everything after the command flag, starting at a quote, for `LiteralBody` to parse.
    /// Singleline lets it span lines.
    /// </summary>
    private static readonly Regex LiteralInvocation = new(
        "^(?:\"[^\"\\r\\n]*[\\\\/](?:pwsh|powershell|bash|sh)(?:\\.exe)?\"|(?:pwsh|powershell|bash|sh)(?:\\.exe)?)" +
        "\\s+(?:(?:-NoProfile|-NonInteractive|-NoLogo)\\s+)*(?:-Command|-lc|-c)\\s+(?<word>['\"].*)$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// One to 200 characters, starting with a letter or digit.
    /// </summary>
    private static readonly Regex ReceiptId = new("^[A-Za-z0-9][A-Za-z0-9._:-]{0,199}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads `word` as adjacent quoted segments that are joined together, so `'echo a'"b"` gives
    /// "echo ab". It returns null for anything it cannot take literally: an unquoted character
    /// between segments, an unclosed quote, or a NUL.
    /// </summary>
    private static string LiteralBody(string value)
    {
        var match = LiteralInvocation.Match(value);
        if (!match.Success)
        {
            return null;
        }
        var word = match.Groups["word"].Value;
        var body = new StringBuilder();
        var offset = 0;
        var previousQuote = '\0';
        while (offset < word.Length)
        {
            var quote = word[offset++];
            // Because `&&` binds tighter than `||`, this rejects a non-quote, or a segment using
            // the same quote kind as the one just before it (so `'a''b'` fails).
            if (quote != '\'' && quote != '"' || quote == previousQuote)
            {
                return null;
            }
            previousQuote = quote;
            var closed = false;
            while (offset < word.Length)
            {
                var character = word[offset++];
                if (character == quote)
                {
                    closed = true;
                    break;
                }
                if (character == 0)
                {
                    return null;
                }
                if (quote == '"')
                {
                    // These characters can be expanded by the shell inside double quotes, so the
                    // text is not treated as a literal.
                    if (character is '$' or '`')
                    {
                        return null;
                    }
                    // Only `\\` and `\"` are decoded; the backslash is dropped and the next
                    // character is kept.
                    if (character == '\\')
                    {
                        if (offset == word.Length || word[offset] != '\\' && word[offset] != '"')
                        {
                            return null;
                        }
                        character = word[offset++];
                    }
                }
                body.Append(character);
            }
            if (!closed)
            {
                return null;
            }
        }
        return body.ToString().Trim();
    }

    /// <summary>
    /// Null becomes "". Input over 32,000 characters and commands without a shell wrapper are
    /// returned trimmed. A literal parse is tried first. If it fails, the raw regex body is used,
    /// unless the body contains its own delimiter.
    /// </summary>
    internal static string Normalize(string command)
    {
        var trimmed = (command ?? "").Trim();
        if (trimmed.Length > 32_000)
        {
            return trimmed;
        }
        var literal = LiteralBody(trimmed);
        if (literal is not null)
        {
            return literal;
        }
        var match = ShellInvocation.Match(trimmed);
        if (!match.Success)
        {
            return trimmed;
        }
        var body = match.Groups["body"].Value;
        // For `pwsh -Command "a "b" c"`, the literal parse fails at `b` and the body contains `"`,
        // so the whole trimmed command is returned.
        return body.Contains(match.Groups["q"].Value, StringComparison.Ordinal) ? trimmed : body.Trim();
    }

    /// <summary>
    /// Gives an alternative form only for double-quoted pwsh or powershell calls with no inner
    /// quote, collapsing `\\` to `\`. For `pwsh -Command "cd C:\\a\b"`, `LiteralBody` rejects `\b`,
    /// but this returns `cd C:\a\b`. It returns null when nothing changes.
    /// </summary>
    private static string PowerShellDisplayBody(string observed)
    {
        var trimmed = (observed ?? "").Trim();
        if (trimmed.Length > 32_000)
        {
            return null;
        }
        var match = ShellInvocation.Match(trimmed);
        if (!match.Success || match.Groups["q"].Value != "\"")
        {
            return null;
        }
        // The optional `"?` allows for the closing quote of a quoted shell path.
        if (!Regex.IsMatch(
            match.Groups["shell"].Value,
            "(?:^|[\\\\/])(?:pwsh|powershell)(?:\\.exe)?\"?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(30)))
        {
            return null;
        }
        var body = match.Groups["body"].Value;
        if (body.Contains('"', StringComparison.Ordinal))
        {
            return null;
        }
        var display = body.Replace("\\\\", "\\", StringComparison.Ordinal).Trim();
        return display != body.Trim() ? display : null;
    }

    /// <summary>
    /// With a receipt id, the reported command is ignored. Every log with that id must record the
    /// same command (null counts as ""), and the last one is returned; otherwise the result is
    /// null. Without an id, the last log whose command `Matches` the reported text is returned.
    /// </summary>
    internal static BridgeCodexCommandLog Resolve(
        IReadOnlyList<BridgeCodexCommandLog> commands,
        string commandId,
        string reportedCommand)
    {
        if (commands is null || commands.Count == 0)
        {
            return null;
        }
        var receipt = (commandId ?? "").Trim();
        if (receipt.Length > 0)
        {
            if (!ReceiptId.IsMatch(receipt))
            {
                return null;
            }
            var claimed = commands.Where(log => string.Equals(log.Id, receipt, StringComparison.Ordinal)).ToArray();
            if (claimed.Length == 0)
            {
                return null;
            }
            var recordedCommand = claimed[0].Command ?? "";
            return claimed.Any(log => !string.Equals(log.Command ?? "", recordedCommand, StringComparison.Ordinal)) ? null : claimed[^1];
        }
        var reported = (reportedCommand ?? "").Trim();
        return reported.Length == 0
            ? null
            : commands.LastOrDefault(log => Matches(log.Command, reported));
    }

    /// <summary>
    /// Both sides are normalized. As a fallback, only the observed side is also tried in its
    /// PowerShell display form.
    /// </summary>
    public static bool Matches(string observed, string reported)
    {
        var expected = Normalize(reported);
        if (string.Equals(Normalize(observed), expected, StringComparison.Ordinal))
        {
            return true;
        }
        var canonicalShell = PowerShellDisplayBody(observed);
        return canonicalShell is not null && string.Equals(canonicalShell, expected, StringComparison.Ordinal);
    }
}

internal static class CanvasTaskDependencies
{
    /// <summary>
    /// Lazy, and it indexes `predecessors`, so every pending id needs an entry.
    /// </summary>
    public static IEnumerable<T> Ready<T>(IEnumerable<T> pending, IReadOnlyDictionary<T, HashSet<T>> predecessors, Func<T, T, bool> canSupply)
        => pending.Where(id => predecessors[id].All(parent => canSupply(parent, id)));

    /// <summary>
    /// Orders ids in rounds. Each round takes every id whose predecessors are all done, sorted
    /// ordinally. For {a:[], b:[a], c:[a], d:[b,c]}, the order is a, b, c, d. A round with no ready
    /// id means there is a cycle.
    /// </summary>
    public static IReadOnlyList<string> Order(IReadOnlyDictionary<string, HashSet<string>> predecessors)
    {
        if (predecessors.Any(p => p.Value.Contains(p.Key) || p.Value.Any(id => !predecessors.ContainsKey(id))))
        {
            throw new InvalidOperationException("The workflow contains a missing or self-referencing dependency.");
        }
        var pending = predecessors.Keys.ToHashSet(StringComparer.Ordinal);
        var done = new HashSet<string>(StringComparer.Ordinal);
        var order = new List<string>();
        while (pending.Count > 0)
        {
            // `ToArray` materializes the round before the loop below removes items from `pending`,
            // which the lazy query is still reading.
            var ready = Ready(pending, predecessors, (parent, _) => done.Contains(parent))
                .OrderBy(x => x, StringComparer.Ordinal).ToArray();
            if (ready.Length == 0)
            {
                throw new InvalidOperationException("The workflow contains a dependency cycle.");
            }
            foreach (var id in ready)
            {
                pending.Remove(id);
                done.Add(id);
                order.Add(id);
            }
        }
        return order;
    }

    /// <summary>
    /// A depth-first walk over predecessors. `result.Add` stops repeat visits, so shared ancestors
    /// and cycles still terminate. For d in the example above, the result is {a, b, c}. A missing
    /// id or parent key throws.
    /// </summary>
    public static HashSet<string> Ancestors(string id, IReadOnlyDictionary<string, HashSet<string>> predecessors)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Stack<string>(predecessors[id]);
        while (pending.TryPop(out var parent))
        {
            if (result.Add(parent))
            {
                foreach (var q in predecessors[parent])
                {
                    pending.Push(q);
                }
            }
        }
        return result;
    }
}
