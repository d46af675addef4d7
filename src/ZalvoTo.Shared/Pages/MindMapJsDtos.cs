using Microsoft.JSInterop;
using ZalvoTo.Shared.Services.Layout;

namespace ZalvoTo.Shared.Pages;

// Payloads the canvas script sends to and receives from the MindMap page.

/// <summary>A copied node pasted back onto the canvas; it gets a new id.</summary>
public sealed class PasteNodeDto
{
    public string ContentType { get; set; } = "text";
    public string? Prompt { get; set; }
    public string? Response { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double PositionZ { get; set; }
    public bool IsAiEnabled { get; set; } = true;
    public bool IsWordWrap { get; set; } = true;
    public bool IsChunkedText { get; set; }
    public int TotalLineCount { get; set; }
    public string? SourceFilePath { get; set; }
    public double ScrollOffset { get; set; }
    public double MaxScroll { get; set; }
    public bool IsExpanded { get; set; } = true;
    public int OriginalHeight { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
}

/// <summary>A file dropped on the canvas; TempId is the script's id until the node gets its own.</summary>
public sealed class FileNodeDto
{
    public string TempId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = "file";
    public string? Response { get; set; }
    public bool IsLoading { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsChunkedText { get; set; }
    public int TotalLineCount { get; set; }
    public string? SourceFilePath { get; set; }
    public Dictionary<string, string?>? Metadata { get; set; }
}

/// <summary>A text file the script streams to an existing node.</summary>
public sealed class TextFileStreamDto
{
    public string NodeId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public IJSStreamReference StreamRef { get; set; } = default!;
}

/// <summary>
/// The values the script showed for a node when it was deleted; null fields keep the state
/// service's values.
/// </summary>
public sealed record DeleteNodeSnapshotDto(string NodeId, string? Content, string? Prompt, string? ContentType);

/// <summary>A node's new frame, in either direction between the page and the script.</summary>
public sealed record MultiNodePositionUpdate(string NodeId, double X, double Y, double Width, double Height);

public sealed class ApplyTidyLayoutRequestDto
{
    public List<string> NodeIds { get; set; } = new();
    public TidyLayoutOptions? Options { get; set; }
}

public sealed class MergeImageStacksRequestDto
{
    public List<string> NodeIds { get; set; } = new();
}

/// <summary>Where a dropped image or PDF was stored, and the size its node gets.</summary>
public sealed record ImageSaveResult(bool Success, string Url, int Width, int Height, string? StoragePath, string? DisplayUrl);
