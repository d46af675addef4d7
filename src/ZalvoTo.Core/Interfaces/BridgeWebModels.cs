/*
 * Plain data carriers for the results the bridge hands back: a shell command's outcome, a web
 * search with its hits, a fetched page's text, and the steps of a browser session. The four
 * browser results all carry SessionId, so the id from an open result is the one that later
 * snapshot, extract and action results report for the same session. Timestamps such as RetrievedAt
 * and OpenedAt are held as strings. Every string starts empty rather than null, except Error and
 * RefId, which stay null until they are set.
 */
namespace ZalvoTo.Core.Interfaces;

/// <summary>Outcome of one shell command run by the bridge.</summary>
public sealed class BridgeShellResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Nullable, so a command that produced no exit code can be told apart from one that exited
    /// with 0. Success is a separate flag and is not derived from this value.
    /// </summary>
    public int? ExitCode { get; set; }
    public string Stdout { get; set; } = string.Empty;
    public string Stderr { get; set; } = string.Empty;
    /// <summary>
    /// Null when no error is reported, unlike Stdout and Stderr, which default to empty strings.
    /// </summary>
    public string? Error { get; set; }
}

/// <summary>
/// One search call, with Query and Source recording what was asked and where it was asked.
/// </summary>
public sealed class BridgeWebSearchResult
{
    public string Query { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string RetrievedAt { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a search with no hits still has Items to enumerate.
    /// </summary>
    public List<BridgeWebSearchItem> Items { get; set; } = [];
}

public sealed class BridgeWebSearchItem
{
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Snippet { get; set; } = string.Empty;
}

/// <summary>Readable text of one fetched page; Truncated tells that Content was cut to the limit.</summary>
public sealed class BridgeWebPageResult
{
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public bool Truncated { get; set; }
    public string RetrievedAt { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}

/// <summary>A browser session opened on a page, with counts of what the page offers.</summary>
public sealed class BridgeBrowserOpenResult
{
    public string SessionId { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    /// <summary>
    /// These counts describe the page when it was opened. A snapshot result carries its own counts
    /// for the page as it is at snapshot time.
    /// </summary>
    public int LinkCount { get; set; }
    public int ButtonCount { get; set; }
    public int InputCount { get; set; }
    public int HeadingCount { get; set; }
    public string OpenedAt { get; set; } = string.Empty;
}

public sealed class BridgeBrowserSnapshotResult
{
    public string SessionId { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Snapshot { get; set; } = string.Empty;
    /// <summary>
    /// True when Snapshot was cut short; the element counts are separate fields and are not part of
    /// the snapshot text.
    /// </summary>
    public bool Truncated { get; set; }
    public int LinkCount { get; set; }
    public int ButtonCount { get; set; }
    public int InputCount { get; set; }
    public int HeadingCount { get; set; }
    public string RetrievedAt { get; set; } = string.Empty;
}

public sealed class BridgeBrowserExtractResult
{
    public string SessionId { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public bool Truncated { get; set; }
    public string RetrievedAt { get; set; } = string.Empty;
}

/// <summary>Outcome of a click, follow or fill in a browser session; Message says what happened.</summary>
public sealed class BridgeBrowserActionResult
{
    public bool Success { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an action built without a reference id leaves it null while the other strings
    /// start empty.
    /// </summary>
    public string? RefId { get; set; }
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string RetrievedAt { get; set; } = string.Empty;
}
