/*
 * Defines two plain data shapes for evidence: a save request holding caller-supplied fields plus
 * an optional relative directory, and a stored record that repeats those fields and adds an id, a
 * path, a SHA-256 text field and a capture timestamp.
 */
using System.Text.Json.Nodes;

namespace ZalvoTo.Shared.Services;

public sealed class EvidenceSaveRequest
{
    public string Kind { get; set; } = "evidence";
    public string? Title { get; set; }
    public string? Query { get; set; }
    public string? SourceUrl { get; set; }
    public string? SourcePath { get; set; }
    public string? Excerpt { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Keys compare case-insensitively, so "Source" and "source" are one entry; assigning a new
    /// dictionary replaces this comparer with whatever that dictionary uses.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? RelativeDirectory { get; set; }
    public StructuredExtractionResult? Structured { get; set; }
}

public sealed class EvidenceRecord
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "evidence";
    public string? Title { get; set; }
    public string? Query { get; set; }
    public string? SourceUrl { get; set; }
    public string? SourcePath { get; set; }
    public string? Excerpt { get; set; }
    public string? Notes { get; set; }
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Defaults to the UTC instant the object is constructed, in round-trip "O" format, unless a
    /// caller overwrites it.
    /// </summary>
    public string CapturedAtUtc { get; set; } = DateTime.UtcNow.ToString("O");
    public Dictionary<string, string> Metadata { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public StructuredExtractionResult? Structured { get; set; }
}
