using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Business workflow graph helpers: what a workflow node is, its kind, pins and stored links, and
/// the execution result and prompt sections the runners build from them.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    private const string MediaGenerationStatusRunning = "running";
    private const string MediaGenerationStatusMetadataKey = "MediaGenerationStatus";

    /// <summary>A workflow node carries the business automation semantic type (or, in older boards, only a node kind).</summary>
    private static bool IsBusinessAutomationNode(NodeModel? node)
    {
        if (node?.Metadata is null) return false;
        var semantic = node.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.SemanticType);
        return string.Equals(semantic, BusinessAutomationNodeKeys.SemanticTypeValue, StringComparison.Ordinal)
            || string.IsNullOrEmpty(semantic) && node.Metadata.ContainsKey(BusinessAutomationNodeKeys.NodeKind);
    }

    /// <summary>An "ai-task" workflow node that is not itself a generated step of another Task.</summary>
    internal static bool IsBusinessAutomationRootAiTaskNode(NodeModel? node) =>
        IsBusinessAutomationNode(node)
        && NormalizeBusinessAutomationKind(node!.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.NodeKind)) == "ai-task"
        && !IsBusinessAutomationGeneratedTaskChild(node);

    /// <summary>A step that a Task generated: it names its parent Task by id.</summary>
    private static bool IsBusinessAutomationGeneratedTaskChild(NodeModel? node) =>
        Guid.TryParse(node?.Metadata?.GetValueOrDefault(BusinessAutomationNodeKeys.ParentTaskNodeId), out var parent)
        && parent != Guid.Empty;

    private static bool IsBusinessAutomationGeneratedChildOf(NodeModel? node, Guid parentTaskNodeId) =>
        Guid.TryParse(node?.Metadata?.GetValueOrDefault(BusinessAutomationNodeKeys.ParentTaskNodeId), out var parent)
        && parent == parentTaskNodeId;

    /// <summary>The catalog key of a kind; blank and unknown kinds are "ai-task".</summary>
    private static string NormalizeBusinessAutomationKind(string? kind) =>
        BusinessAutomationNodeCatalog.Resolve(kind ?? "").Key;

    /// <summary>The instruction a workflow node runs with: its stored instruction, else its title text.</summary>
    private static string ResolveBusinessAutomationInstruction(NodeModel? node)
    {
        if (node is null) return "";
        var stored = node.Metadata?.GetValueOrDefault(BusinessAutomationNodeKeys.Instruction);
        return (string.IsNullOrWhiteSpace(stored) ? node.Prompt ?? "" : stored).Trim();
    }

    /// <summary>Every stored link of the open board; each node keeps its outgoing links. Call under <see cref="_lock"/>.</summary>
    private List<BusinessAutomationEdge> GetBusinessAutomationEdgesLocked()
    {
        var edges = new List<BusinessAutomationEdge>();
        foreach (var node in _allNodes)
        {
            var raw = node.Metadata?.GetValueOrDefault(BusinessAutomationNodeKeys.OutgoingEdgesJson);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            edges.AddRange(BusinessAutomationNodeCatalog.DeserializeEdges(raw));
        }
        return edges;
    }

    /// <summary>A link into a context or evidence pin carries support, not work order.</summary>
    private static bool IsBusinessAutomationContextEdge(BusinessAutomationEdge edge) =>
        string.Equals(edge.DataType, "BusinessContext", StringComparison.OrdinalIgnoreCase)
        || edge.TargetPinId is { } pin && (pin.Equals("context", StringComparison.OrdinalIgnoreCase)
            || pin.Equals("evidence", StringComparison.OrdinalIgnoreCase));

    private static bool IsBusinessAutomationWorkerEdge(BusinessAutomationEdge edge) =>
        string.Equals(edge.DataType, "WorkerTarget", StringComparison.OrdinalIgnoreCase)
        || string.Equals(edge.TargetPinId, "worker", StringComparison.OrdinalIgnoreCase);

    /// <summary>A link that orders work: neither context nor worker target.</summary>
    private static bool IsBusinessAutomationFlowEdge(BusinessAutomationEdge edge) =>
        !IsBusinessAutomationContextEdge(edge) && !IsBusinessAutomationWorkerEdge(edge);

    private static bool IsBusinessAutomationContextPin(BusinessAutomationPin pin) =>
        string.Equals(pin.Type, "BusinessContext", StringComparison.OrdinalIgnoreCase);

    private static bool IsBusinessAutomationWorkerPin(BusinessAutomationPin pin) =>
        string.Equals(pin.Type, "WorkerTarget", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A pin of the node by id from its stored pin list (metadataKey: AutomationInputPins,
    /// AutomationOutputPins or AutomationResultPins), else from its kind's catalog definition.
    /// </summary>
    private static BusinessAutomationPin? GetBusinessAutomationPin(NodeModel? node, string pinId, string metadataKey)
    {
        if (node is null) return null;
        IReadOnlyList<BusinessAutomationPin> pins = BusinessAutomationNodeCatalog.DeserializePins(node.Metadata?.GetValueOrDefault(metadataKey));
        if (pins.Count == 0)
        {
            var definition = BusinessAutomationNodeCatalog.Resolve(node.Metadata?.GetValueOrDefault(BusinessAutomationNodeKeys.NodeKind) ?? "");
            pins = metadataKey switch
            {
                BusinessAutomationNodeKeys.InputPinsJson => definition.Inputs,
                BusinessAutomationNodeKeys.ResultPinsJson => definition.ResultPins,
                _ => definition.Outputs.Concat(definition.ResultPins).ToArray(),
            };
        }
        return pins.FirstOrDefault(pin => string.Equals(pin.Id, pinId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether an output of one type may feed an input of the other: equal types always; context
    /// inputs take anything; text and final-output inputs take any text-like result.
    /// </summary>
    private static bool BusinessAutomationPinTypesCompatible(string? sourceType, string? targetType)
    {
        if (string.IsNullOrWhiteSpace(sourceType) || string.IsNullOrWhiteSpace(targetType)) return false;
        if (string.Equals(sourceType, targetType, StringComparison.OrdinalIgnoreCase)) return true;
        static bool TextLike(string type) => type.ToLowerInvariant() is "text" or "searchresult" or "runresult" or "finaloutput";
        return targetType.ToLowerInvariant() switch
        {
            "businesscontext" => true,
            "text" or "finaloutput" => TextLike(sourceType),
            // A generic step's input takes any upstream result except support-only links.
            "taskresult" => !sourceType.Equals("BusinessContext", StringComparison.OrdinalIgnoreCase)
                && !sourceType.Equals("WorkerTarget", StringComparison.OrdinalIgnoreCase),
            _ => false,
        };
    }

    /// <summary>
    /// A new workflow memo node of the given type at (x, y): title as its text, the instruction as
    /// its body, and the type's pins, look and an empty link and run history.
    /// </summary>
    private static NodeModel CreateBusinessAutomationNode(BusinessAutomationNodeDefinition definition, string title,
        string instruction, double x, double y, DateTime now)
    {
        var node = new NodeModel
        {
            Id = Guid.NewGuid(),
            ContentType = "memo",
            Prompt = string.IsNullOrWhiteSpace(title) ? definition.Title : title.Trim(),
            Response = instruction ?? "",
            PositionX = NumberOrZero(x),
            PositionY = NumberOrZero(y),
            Width = definition.Width,
            Height = definition.Height,
            OriginalHeight = definition.Height,
            CreatedAt = now,
            UpdatedAt = now,
        };
        var m = node.Metadata;
        m[BusinessAutomationNodeKeys.SemanticType] = BusinessAutomationNodeKeys.SemanticTypeValue;
        m[BusinessAutomationNodeKeys.NodeKind] = definition.Key;
        m[BusinessAutomationNodeKeys.DisplayLabel] = definition.Title;
        m[BusinessAutomationNodeKeys.Description] = definition.Description;
        m[BusinessAutomationNodeKeys.GraphSchemaVersion] = "1";
        m[BusinessAutomationNodeKeys.Instruction] = instruction ?? "";
        m[BusinessAutomationNodeKeys.InputPinsJson] = BusinessAutomationNodeCatalog.SerializePins(definition.Inputs);
        m[BusinessAutomationNodeKeys.OutputPinsJson] = BusinessAutomationNodeCatalog.SerializePins(definition.Outputs);
        m[BusinessAutomationNodeKeys.ResultPinsJson] = BusinessAutomationNodeCatalog.SerializePins(definition.ResultPins);
        m[BusinessAutomationNodeKeys.OutgoingEdgesJson] = BusinessAutomationNodeCatalog.EmptyEdgesJson;
        m[BusinessAutomationNodeKeys.RunHistoryJson] = BusinessAutomationNodeCatalog.EmptyRunHistoryJson;
        m[BusinessAutomationNodeKeys.RunState] = "idle";
        m["MemoColor"] = definition.MemoColor;
        m["MemoIcon"] = definition.MemoIcon;
        return node;
    }

    /// <summary>The result a runner hands back; the handoff is what downstream steps read.</summary>
    private static BusinessAutomationExecutionResult BuildBusinessAutomationExecutionResult(
        string summary,
        string status,
        string statusLabel,
        string sourceMode,
        int evidenceCount,
        bool isFallback,
        bool isPartial,
        string errorMessage,
        IEnumerable<string>? toolsUsed,
        string toolWarnings,
        string handoffOutput,
        BusinessAutomationCodexMetadata? codexMetadata = null) =>
        new(summary ?? "",
            string.IsNullOrWhiteSpace(handoffOutput) ? summary ?? "" : handoffOutput,
            string.IsNullOrWhiteSpace(status) ? MediaGenerationStatusFailed : status.Trim(),
            statusLabel ?? "",
            sourceMode ?? "",
            Math.Max(0, evidenceCount),
            isFallback,
            isPartial,
            errorMessage ?? "",
            (toolsUsed ?? []).Where(tool => !string.IsNullOrWhiteSpace(tool)).Distinct(StringComparer.Ordinal).ToArray(),
            toolWarnings ?? "",
            codexMetadata);

    /// <summary>The upstream results for a prompt, numbered; each clipped to maxChars (0: 6,000) and at most maxInputs.</summary>
    private static string FormatBusinessAutomationInputs(IReadOnlyList<string>? inputs, int maxChars, int maxInputs)
    {
        var items = (inputs ?? []).Where(input => !string.IsNullOrWhiteSpace(input)).ToList();
        if (items.Count == 0) return "(none)";
        var limit = maxChars > 0 ? maxChars : 6_000;
        var take = maxInputs > 0 ? Math.Min(maxInputs, items.Count) : items.Count;
        var builder = new StringBuilder();
        for (var i = 0; i < take; i++)
            builder.Append("Input ").Append(i + 1).Append(":\n").Append(ProductionSpacePolicy.Clip(items[i].Trim(), limit)).Append("\n\n");
        if (items.Count > take) builder.Append('(').Append(items.Count - take).Append(" more upstream results not included)\n");
        return builder.ToString().TrimEnd();
    }

    /// <summary>The attached context records for a prompt, each with its title, type and excerpt.</summary>
    private static string FormatBusinessAutomationContextSources(IReadOnlyList<BusinessAutomationContextSource>? sources)
    {
        if (sources is null || sources.Count == 0) return "(none)";
        var builder = new StringBuilder();
        foreach (var source in sources)
        {
            builder.Append("- ").Append(string.IsNullOrWhiteSpace(source.Title) ? "Untitled" : source.Title.Trim())
                .Append(" (").Append(source.ContentType).Append(", node ").Append(source.NodeId).Append(')')
                .Append(source.Truncated ? " [excerpt truncated]" : "").Append(":\n")
                .Append(source.Excerpt.Trim()).Append("\n\n");
        }
        return builder.ToString().TrimEnd();
    }

    private static string TrimBusinessAutomationText(string? text, int maxLength) =>
        ProductionSpacePolicy.Clip((text ?? "").Trim(), Math.Max(1, maxLength));

    private static readonly Regex BusinessAutomationEvidenceUrlPattern =
        new(@"https?://[^\s<>""'\)\]]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>How many distinct http(s) links the text cites.</summary>
    private static int CountBusinessAutomationEvidenceUrls(string? text) =>
        string.IsNullOrEmpty(text) ? 0 : BusinessAutomationEvidenceUrlPattern.Matches(text)
            .Select(match => match.Value.TrimEnd('.', ',', ';', ':')).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    private static int CountBusinessAutomationEvidenceUrls(IEnumerable<string?> texts) =>
        texts.Where(text => !string.IsNullOrEmpty(text))
            .SelectMany(text => BusinessAutomationEvidenceUrlPattern.Matches(text!).Select(match => match.Value.TrimEnd('.', ',', ';', ':')))
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();

    private static string BuildImageDataUrl(byte[] bytes, string contentType) =>
        $"data:{(string.IsNullOrWhiteSpace(contentType) ? "image/png" : contentType)};base64,{Convert.ToBase64String(bytes)}";

    /// <summary>
    /// A hash of the Task's graph: its root and generated steps (text, instruction, kind and
    /// output) and the links between them. A review compares it to tell whether the graph moved.
    /// </summary>
    private string OutputRevisionGraphStamp(Guid rootId)
    {
        lock (_lock)
        {
            var members = _allNodes.Where(node => node.Id == rootId || IsBusinessAutomationGeneratedChildOf(node, rootId))
                .OrderBy(node => node.Id).ToList();
            var ids = members.Select(node => node.Id.ToString("D")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var edges = GetBusinessAutomationEdgesLocked()
                .Where(edge => ids.Contains(edge.SourceNodeId) && ids.Contains(edge.TargetNodeId))
                .Select(edge => $"{edge.SourceNodeId}:{edge.SourcePinId}>{edge.TargetNodeId}:{edge.TargetPinId}")
                .OrderBy(edge => edge, StringComparer.Ordinal).ToArray();
            var nodes = members.Select(node => new
            {
                Id = node.Id.ToString("D"),
                node.Prompt,
                Instruction = node.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.Instruction),
                Kind = node.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.NodeKind),
                Output = node.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.LastOutput),
            });
            return CanvasImageBatchPolicy.Hash(JsonSerializer.Serialize(new { Nodes = nodes, Edges = edges }));
        }
    }

    /// <summary>
    /// Adds a new workflow node of the kind (its catalog title and default body) to the right of
    /// the board's content, as one undo step, and returns its id.
    /// </summary>
    private async Task<Guid> AddBusinessAutomationNodeWithIdAsync(string kind)
    {
        var definition = BusinessAutomationNodeCatalog.Resolve(kind ?? "");
        var node = CreateBusinessAutomationNode(definition, definition.Title, definition.DefaultBody, 0d, 0d, DateTime.UtcNow);
        PlaceBusinessNodes([node]);
        await AddNodeAsync(node);
        return GetNodeClone(node.Id) is null ? Guid.Empty : node.Id;
    }

    /// <summary>
    /// Links a source step's output pin to a target step's input pin and stores the link on the
    /// source. Null with the reason when either step or pin is missing, the types do not fit, the
    /// link would join a step to itself, or the same link exists.
    /// </summary>
    private BusinessAutomationEdge? CreateBusinessAutomationEdge(Guid sourceId, string sourcePinId, Guid targetId, string targetPinId, out string error)
    {
        error = "";
        if (sourceId == targetId) { error = "A step cannot feed itself."; return null; }
        var source = GetNodeClone(sourceId);
        var target = GetNodeClone(targetId);
        if (source is null || target is null) { error = "A linked step was removed."; return null; }
        var sourcePin = GetBusinessAutomationPin(source, NormalizeAutomationPinId(sourcePinId), BusinessAutomationNodeKeys.OutputPinsJson)
            ?? GetBusinessAutomationPin(source, NormalizeAutomationPinId(sourcePinId), BusinessAutomationNodeKeys.ResultPinsJson)
            // Any record can lend its content as context, whatever its own pins are.
            ?? (NormalizeAutomationPinId(targetPinId) == "context" ? new BusinessAutomationPin(NormalizeAutomationPinId(sourcePinId), "Context", "BusinessContext", "output", "") : null);
        var targetPin = GetBusinessAutomationPin(target, NormalizeAutomationPinId(targetPinId), BusinessAutomationNodeKeys.InputPinsJson);
        if (sourcePin is null || targetPin is null) { error = $"The pins {sourcePinId} -> {targetPinId} do not exist on these steps."; return null; }
        if (!BusinessAutomationPinTypesCompatible(sourcePin.Type, targetPin.Type)) { error = $"A {sourcePin.Type} result cannot feed a {targetPin.Type} input."; return null; }
        var edges = BusinessAutomationNodeCatalog.DeserializeEdges(source.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.OutgoingEdgesJson)).ToList();
        var targetKey = targetId.ToString("D");
        if (edges.Any(edge => edge.TargetNodeId == targetKey && edge.SourcePinId == sourcePin.Id && edge.TargetPinId == targetPin.Id))
        { error = "These steps are already linked."; return null; }
        var created = new BusinessAutomationEdge(Guid.NewGuid().ToString("N"), sourceId.ToString("D"), sourcePin.Id, targetKey, targetPin.Id,
            sourcePin.Type, BuildBusinessAutomationEdgeContract(sourcePin, targetPin), DateTime.UtcNow);
        edges.Add(created);
        source.Metadata[BusinessAutomationNodeKeys.OutgoingEdgesJson] = BusinessAutomationNodeCatalog.SerializeEdges(edges);
        source.UpdatedAt = DateTime.UtcNow;
        ReplaceNodeSnapshotWithoutUndo(source, true, true);
        return created;
    }

    /// <summary>Removes a stored link by id from whichever step holds it.</summary>
    private bool DeleteBusinessAutomationEdge(string edgeId, out BusinessAutomationEdge? removed, out string error)
    {
        removed = null;
        error = "";
        NodeModel? holder = null;
        List<BusinessAutomationEdge>? edges = null;
        lock (_lock)
        {
            foreach (var node in _allNodes)
            {
                var list = BusinessAutomationNodeCatalog.DeserializeEdges(node.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.OutgoingEdgesJson)).ToList();
                var match = list.FirstOrDefault(edge => string.Equals(edge.Id, edgeId, StringComparison.Ordinal));
                if (match is null) continue;
                removed = match;
                list.Remove(match);
                edges = list;
                holder = node.Clone();
                break;
            }
        }
        if (holder is null || edges is null) { error = "The link no longer exists."; return false; }
        holder.Metadata[BusinessAutomationNodeKeys.OutgoingEdgesJson] = BusinessAutomationNodeCatalog.SerializeEdges(edges);
        holder.UpdatedAt = DateTime.UtcNow;
        ReplaceNodeSnapshotWithoutUndo(holder, true, true);
        return true;
    }
}
