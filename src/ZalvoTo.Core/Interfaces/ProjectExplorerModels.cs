/*
 * Plain data shapes for a project code map: a symbol index per file, a node-and-edge graph with
 * full snapshots and incremental deltas, and AI annotation snapshots and deltas that refer to
 * graph nodes by id. A JSON converter lets integer fields also accept numeric strings and null.
 * Strings are mostly initialized to "" and lists to empty, but several optional fields start as
 * null, so readers should check before use.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoTo.Core.Interfaces;

/// <summary>Reads numeric `int` values and decimal JSON strings; null reads as -1.</summary>
public sealed class FlexibleInt32Converter : JsonConverter<int>
{
    /// <summary>
    /// Numbers must fit Int32, so 3000000000 or 1.5 fails TryGetInt32 and throws; strings use
    /// NumberStyles.Integer with the invariant culture, so " -7 " gives -7 while "4.2" or ""
    /// throws. A null that reads as -1 is then indistinguishable from a literal -1.
    /// </summary>
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Number when reader.TryGetInt32(out int value) => value,
            JsonTokenType.String when int.TryParse(reader.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) => value,
            JsonTokenType.Null => -1,
            _ => throw new JsonException("Expected an integer or numeric string.")
        };

    /// <summary>
    /// Output is always a JSON number, so a value read from "42" writes back as 42, and a null read
    /// writes back as -1.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) => writer.WriteNumberValue(value);
}

/// <summary>
/// TotalFiles and TotalSymbols are stored apart from Files; nothing here keeps the counts equal to
/// the list contents.
/// </summary>
public class ProjectSymbolIndex
{
    public string RootPath { get; set; }
    public string OpenedAt { get; set; }
    public int TotalFiles { get; set; }
    public int TotalSymbols { get; set; }
    public List<ProjectFileSymbolInfo> Files { get; set; } = [];
    public List<ProjectGraphNode> Nodes { get; set; } = [];
    public List<ProjectGraphEdge> Edges { get; set; } = [];
    public ProjectGraphLayoutHint LayoutHint { get; set; } = new();
}

public partial class ProjectFileSymbolInfo
{
    public string Path { get; set; } = "";
    public string Language { get; set; } = "";
    public string ParseEngine { get; set; } = "";
    /// <summary>
    /// UpdatedAt and ModifiedAt are free-form strings with no initializer, so they stay null until
    /// set and any date parsing is left to readers.
    /// </summary>
    public string UpdatedAt { get; set; }
    public string ModifiedAt { get; set; }
    public string Ownership { get; set; } = "";
    public string Origin { get; set; } = "";
    public bool IsGenerated { get; set; }
    public bool IsExternal { get; set; }
    public string PackageManager { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    public bool IsGitTracked { get; set; }
    public List<SymbolInfo> Symbols { get; set; } = [];
}

public partial class ProjectGraphNode
{
    public string Id { get; set; } = "";
    /// <summary>
    /// FileId, ParentId and the symbol fields start null, unlike Id, Kind, Label and Group, which
    /// start as "".
    /// </summary>
    public string FileId { get; set; }
    public string ParentId { get; set; }
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string Group { get; set; } = "";
    public string FilePath { get; set; }
    public string SymbolName { get; set; }
    public string SymbolKind { get; set; }
    /// <summary>
    /// Line defaults to 0 here, while SourcePosition starts at 1.
    /// </summary>
    public int Line { get; set; }
    public string Signature { get; set; }
    public string DocComment { get; set; }
    public List<string> Members { get; set; } = [];
}

/// <summary>
/// All lists start empty, so a delta with no changes serializes as empty arrays rather than nulls.
/// </summary>
public class ProjectGraphDelta
{
    public List<ProjectGraphNode> UpdatedNodes { get; set; } = [];
    public List<ProjectGraphNode> AddedNodes { get; set; } = [];
    public List<string> RemovedNodeIds { get; set; } = [];
    public List<ProjectGraphEdge> AddedEdges { get; set; } = [];
    public List<string> RemovedEdgeIds { get; set; } = [];
}

/// <summary>
/// Carries the same Nodes, Edges and LayoutHint shape as ProjectSymbolIndex but without the
/// per-file listing or totals.
/// </summary>
public class ProjectGraphSnapshot
{
    public List<ProjectGraphNode> Nodes { get; set; } = [];
    public List<ProjectGraphEdge> Edges { get; set; } = [];
    public ProjectGraphLayoutHint LayoutHint { get; set; } = new();
}

public class SourcePosition
{
    /// <summary>
    /// Both coordinates default to 1, a one-based position.
    /// </summary>
    public int Line { get; set; } = 1;
    public int Col { get; set; } = 1;
}

public class AiModelMeta
{
    public string Provider { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>
/// Holds both File and FileId/FilePath, and both Range and StartLine/EndLine; nothing here ties the
/// pairs together, so each may be filled independently.
/// </summary>
public class AiEvidence
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "code";
    public string File { get; set; } = "";
    public string FileId { get; set; }
    public string FilePath { get; set; }
    public SourceRange Range { get; set; }
    public string SymbolId { get; set; }
    public string QualifiedName { get; set; }
    public string Excerpt { get; set; }
    public string Note { get; set; }
    public string Reason { get; set; } = "";
    public int StartLine { get; set; }
    public int EndLine { get; set; }
}

public class ProjectAiAnnotation
{
    public string NodeId { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> Keywords { get; set; } = [];
    public string Domain { get; set; } = "";
    public List<AiEvidence> Evidence { get; set; } = [];
    public double Confidence { get; set; }
    public string FeatureTag { get; set; } = "";
    public string FlowRole { get; set; } = "";
    public string ChangeRisk { get; set; } = "";
    public string DepNote { get; set; } = "";
    public string HotspotReason { get; set; } = "";
}

public class ProjectAiAnnotationSnapshot
{
    /// <summary>
    /// A new snapshot already carries these view, schema, prompt-pack, language and level labels
    /// unless a caller overwrites them.
    /// </summary>
    public string ViewId { get; set; } = "feature_map";
    public string SchemaVersion { get; set; } = "codemap.view@1.0.0";
    public string PromptPackVersion { get; set; } = "codemap.prompts@1.2.0";
    public string ContextHash { get; set; } = "";
    public string GeneratedAt { get; set; } = "";
    public string OutputLanguage { get; set; } = "ko-KR";
    public string Level { get; set; } = "standard";
    /// <summary>
    /// Model has no initializer and stays null until set.
    /// </summary>
    public AiModelMeta Model { get; set; }
    public bool SetupRequired { get; set; }
    public bool IsHeuristic { get; set; }
    public string Narrative { get; set; } = "";
    public List<string> KeyNodeIds { get; set; } = [];
    public List<ProjectAiAnnotation> Annotations { get; set; } = [];
    public List<ProjectAiFeatureCard> FeatureCards { get; set; } = [];
    public List<ProjectAiInsightCard> InsightCards { get; set; } = [];
    public string Status { get; set; } = "";
}

public class ProjectAiAnnotationDelta
{
    public string ViewId { get; set; } = "feature_map";
    public string SchemaVersion { get; set; } = "codemap.view@1.0.0";
    public string PromptPackVersion { get; set; } = "codemap.prompts@1.2.0";
    public string ContextHash { get; set; } = "";
    public string GeneratedAt { get; set; } = "";
    public string OutputLanguage { get; set; } = "ko-KR";
    public string Level { get; set; } = "standard";
    public AiModelMeta Model { get; set; }
    /// <summary>
    /// Narrative and Status start null here but "" in the snapshot, so an unset value can be told
    /// apart from an empty one.
    /// </summary>
    public string Narrative { get; set; }
    public List<ProjectAiAnnotation> UpdatedAnnotations { get; set; } = [];
    /// <summary>
    /// Node ids whose annotations are dropped, kept separate from UpdatedAnnotations.
    /// </summary>
    public List<string> RemovedNodeIds { get; set; } = [];
    public List<string> KeyNodeIds { get; set; } = [];
    public bool SetupRequired { get; set; }
    public List<ProjectAiFeatureCard> FeatureCards { get; set; } = [];
    public List<ProjectAiInsightCard> InsightCards { get; set; } = [];
    public string Status { get; set; }
    public bool IsHeuristic { get; set; }
}
