using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// What a Task step hands on: its cleaned answer, the tools its run record lists, how a failed
/// agent answer is told apart, and the node-level helpers the runners share (search index,
/// add-undo refresh, subtree order, image route).
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>The error a business block records when its reviewed allowance has no request left.</summary>
    private const string BusinessAllowanceExhausted =
        "The reviewed business allowance has no requests left. Review a new allowance to continue; nothing was sent.";

    private const int BusinessAutomationOutputMaxChars = 48_000;

    /// <summary>Image and video nodes keep their media as an uploaded asset URL.</summary>
    private static bool IsAssetBackedContentType(string? contentType) =>
        string.Equals(contentType, "image", StringComparison.OrdinalIgnoreCase)
        || string.Equals(contentType, "video", StringComparison.OrdinalIgnoreCase)
        || string.Equals(contentType, "audio", StringComparison.OrdinalIgnoreCase);

    private readonly NodeSearchIndex _nodeSearchIndex = new();
    private bool _nodeSearchIndexDirty = true;

    /// <summary>Re-indexes one node for canvas search. Call under <see cref="_lock"/>.</summary>
    private void QueueSearchWorkerUpsertLocked(NodeModel node)
    {
        if (_nodeSearchIndexDirty) return;
        _nodeSearchIndex.Upsert(node);
    }

    /// <summary>Marks the whole search index stale; the next search rebuilds it. Call under <see cref="_lock"/>.</summary>
    private void MarkNodeSearchIndexDirtyLocked() => _nodeSearchIndexDirty = true;

    /// <summary>Undoing an add restores the node as it is now (final URL and size), not the loading placeholder.</summary>
    private void RefreshAddUndoSnapshot(Guid nodeId)
    {
        var node = GetNodeClone(nodeId);
        if (node != null) _undoRedo.TryRefreshAddSnapshot(nodeId, node);
    }

    /// <summary>The tools a step's run record lists: its own, plus the upstream and context inputs it read.</summary>
    private static IReadOnlyList<string> BuildBusinessAutomationRunToolsUsed<TContext>(
        IEnumerable<string>? tools,
        IReadOnlyCollection<string>? inboundSummaries,
        IReadOnlyCollection<TContext>? contextSources)
    {
        var list = (tools ?? []).Where(tool => !string.IsNullOrWhiteSpace(tool)).Select(tool => tool.Trim()).ToList();
        if (inboundSummaries is { Count: > 0 }) list.Add("Task.UpstreamResults");
        if (contextSources is { Count: > 0 }) list.Add("Task.AttachedContext");
        return list.Distinct(StringComparer.Ordinal).Take(32).ToArray();
    }

    private static readonly Regex HostProtocolLine = new(@"^\s*[A-Z][A-Z0-9_]{6,}_V\d+\s*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The answer as the user gets it: without a wrapping markdown fence and without host
    /// protocol marker lines that the request carried.
    /// </summary>
    private static string SanitizeBusinessAutomationUserOutput(string? text)
    {
        var value = (text ?? "").Replace("\r\n", "\n").Trim();
        if (value.StartsWith("```", StringComparison.Ordinal) && value.EndsWith("```", StringComparison.Ordinal) && value.Length >= 6)
        {
            var firstBreak = value.IndexOf('\n');
            value = firstBreak < 0 ? "" : value[(firstBreak + 1)..^3];
        }
        return string.Join("\n", value.Split('\n').Where(line => !HostProtocolLine.IsMatch(line))).Trim();
    }

    /// <summary>True when the answer only reports that the agent could not do the work.</summary>
    private static bool IsBusinessAutomationAgentFailureOutput(string? text)
    {
        var value = (text ?? "").TrimStart().ToLowerInvariant();
        if (value.Length == 0) return true;
        string[] openings =
        [
            "error:", "failed:", "failure:", "i cannot", "i can't", "i am unable", "i'm unable", "i was unable",
            "unable to complete", "as an ai", "sorry, i can", "i do not have access", "i don't have access",
            "오류:", "실패:", "죄송하지만", "수행할 수 없", "할 수 없습니다",
        ];
        return openings.Any(opening => value.StartsWith(opening, StringComparison.Ordinal));
    }

    /// <summary>
    /// A step's stored output: line ends normalised, blank runs collapsed and the length bounded;
    /// an empty answer becomes a note of when the step ran without text.
    /// </summary>
    private static string NormalizeBusinessAutomationOutput(NodeModel? node, string? executionKind, string? text, DateTime ranAtUtc)
    {
        var value = Regex.Replace((text ?? "").Replace("\r\n", "\n").Trim(), "\n{3,}", "\n\n");
        if (value.Length == 0)
            return $"{(string.IsNullOrWhiteSpace(node?.Prompt) ? executionKind ?? "Task step" : node!.Prompt.Trim())} ran at {ranAtUtc:u} without a text result.";
        return value.Length <= BusinessAutomationOutputMaxChars ? value : value[..BusinessAutomationOutputMaxChars];
    }

    /// <summary>The step's name as shown in handoffs: its title, else its kind's catalog title.</summary>
    private static string TaskStepDisplayName(NodeModel node) =>
        string.IsNullOrWhiteSpace(node.Prompt)
            ? BusinessAutomationNodeCatalog.Resolve(node.Metadata.GetValueOrDefault(BusinessAutomationNodeKeys.NodeKind) ?? "").Title
            : node.Prompt.Trim();

    /// <summary>The Task root and every step generated under it (steps of steps too), root first, then by creation.</summary>
    private List<NodeModel> CollectSubtreeOrdered(Guid rootId)
    {
        lock (_lock)
        {
            var result = new List<NodeModel>();
            var root = GetNodeLocked(rootId);
            if (root is null) return result;
            result.Add(root.Clone());
            var frontier = new Queue<Guid>([rootId]);
            var seen = new HashSet<Guid> { rootId };
            while (frontier.Count > 0)
            {
                var parent = frontier.Dequeue();
                foreach (var child in _allNodes.Where(node => IsBusinessAutomationGeneratedChildOf(node, parent))
                             .OrderBy(node => node.CreatedAt).ThenBy(node => node.Id))
                {
                    if (!seen.Add(child.Id)) continue;
                    result.Add(child.Clone());
                    frontier.Enqueue(child.Id);
                }
            }
            return result;
        }
    }

    /// <summary>Image options for Codex image work; a blank model lets Codex use its own image model.</summary>
    private OpenAiImageOptions _codexImageOptions = new();

    /// <summary>The image settings applied in the layout's ImageGenerationSettings for Codex image work.</summary>
    public void SetCodexImageOptions(OpenAiImageOptions options) => _codexImageOptions = options;

    private string ResolveCodexImageGenerationModel() => _codexImageOptions.ImageModel.Trim();

    private string ResolveCodexImageQuality() =>
        string.IsNullOrWhiteSpace(_codexImageOptions.Quality) ? "auto" : _codexImageOptions.Quality.Trim();
}
