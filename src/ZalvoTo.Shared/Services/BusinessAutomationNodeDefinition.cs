namespace ZalvoTo.Shared.Services;

/// <summary>
/// One node type of a workflow graph: its key, texts, memo look, default body, pins and default
/// size. BusinessAutomationNodeCatalog holds them all.
/// </summary>
public sealed record BusinessAutomationNodeDefinition(
    string Key,
    string Title,
    string Description,
    string MemoColor,
    string MemoIcon,
    string DefaultBody,
    IReadOnlyList<BusinessAutomationPin> Inputs,
    IReadOnlyList<BusinessAutomationPin> Outputs,
    IReadOnlyList<BusinessAutomationPin> ResultPins,
    int Width,
    int Height);

/// <summary>A pin of a node type; Direction is "input", "output" or "result".</summary>
public sealed record BusinessAutomationPin(
    string Id,
    string Label,
    string Type,
    string Direction,
    string Contract);

/// <summary>
/// A stored link from one node's output pin to another node's input pin, kept as JSON on the
/// source node; node ids are Guid strings.
/// </summary>
public sealed record BusinessAutomationEdge(
    string Id,
    string SourceNodeId,
    string SourcePinId,
    string TargetNodeId,
    string TargetPinId,
    string DataType,
    string? Contract,
    DateTime CreatedAt);
