/*
 * Immutable results of two workspace tools. Init-only properties mean each result is filled once
 * when it is created and only read afterwards. Strings default to empty and lists to empty lists.
 */
namespace ZalvoTo.Shared.Services;

/// <summary>A file the Download.File tool saved into the workspace.</summary>
public sealed class ExternalDownloadResult
{
    public string Url { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public string ContentType { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    /// <summary>
    /// Kept as text rather than a parsed date, so its format is whatever the producer wrote.
    /// </summary>
    public string RetrievedAtUtc { get; init; } = string.Empty;
}

/// <summary>What Extract.Structured pulled out of a text, file or web page.</summary>
public sealed class StructuredExtractionResult
{
    public string Schema { get; init; } = string.Empty;
    public string SourceType { get; init; } = string.Empty;
    public string? SourceUrl { get; init; }
    public string? SourcePath { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public List<string> Facts { get; init; } = [];
    public List<string> Dates { get; init; } = [];
    public List<string> Links { get; init; } = [];
    public List<string> Prices { get; init; } = [];
    public int CharCount { get; init; }
    /// <summary>
    /// A string like RetrievedAtUtc, not a DateTime value.
    /// </summary>
    public string ExtractedAtUtc { get; init; } = string.Empty;
}
