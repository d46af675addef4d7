namespace ZalvoTo.Shared.Services;

/// <summary>What is selected in the /code project graph: the node, its file path, label, kind and line range.</summary>
public sealed record ProjectGraphSelectionContext(
    string? NodeId,
    string? FilePath,
    string? Label,
    string? Kind,
    int? StartLine,
    int? EndLine,
    string? FileId);
