using System.Text.Json.Serialization;

namespace ZalvoTo.Core.Interfaces;

/// <summary>
/// The names the feature statistics read a node by: Type is Kind, StartLine is Line and FileName
/// the last part of FilePath, so only EndLine, Size, Language and Metadata carry data of their own.
/// </summary>
public partial class ProjectGraphNode
{
    [JsonIgnore]
    public string Type { get => Kind; set => Kind = value; }
    [JsonIgnore]
    public string? FileName => string.IsNullOrEmpty(FilePath) ? null : Path.GetFileName(FilePath);
    [JsonIgnore]
    public int StartLine => Line;
    public int EndLine { get; set; }
    /// <summary>Size of the node's source in bytes; 0 when the bridge did not measure it.</summary>
    public int Size { get; set; }
    public string? Language { get; set; }
    /// <summary>Per-node metrics such as "HotspotScore" and "CyclomaticComplexity".</summary>
    public Dictionary<string, object>? Metadata { get; set; }
}

public partial class ProjectFileSymbolInfo
{
    /// <summary>Id of the file's graph node.</summary>
    public string? FileId { get; set; }
    [JsonIgnore]
    public string FileName => System.IO.Path.GetFileName(Path ?? string.Empty);
}
