/*
 * Defines the immutable records a projection returns and the service that builds them. Project
 * cleans and ranks the snapshot's nodes, keeps the first limit of them, groups those into lanes,
 * and resolves each kept node's edges against every snapshot node by id. The counts let the
 * overlay say how much of the graph was left out. The service keeps no state beyond static tables,
 * so one instance can serve any number of calls.
 */
namespace ZalvoTo.Shared.Services.CompanyCore;

/// <summary>
/// One end of an edge, resolved to the other node's id, shown title and type.
/// </summary>
public sealed record CompanyGraphConnection(string NodeId, string NodeTitle, string NodeType);

public sealed record CompanyGraphProjectedNode(
    string Id,
    string Type,
    string Title,
    string? Subtitle,
    string? Status,
    double Progress,
    IReadOnlyList<CompanyGraphConnection> Incoming,
    IReadOnlyList<CompanyGraphConnection> Outgoing);

public sealed record CompanyGraphLane(string Key, string Label, IReadOnlyList<CompanyGraphProjectedNode> Nodes);

public sealed record CompanyGraphProjection(
    IReadOnlyList<CompanyGraphLane> Lanes,
    int TotalNodeCount,
    int SelectedNodeCount,
    int SelectedEdgeCount);

/// <summary>
/// Turns a company snapshot into lanes for the focus overlay: goals, missions, work, agents,
/// approvals, artifacts, then everything else. At most <c>limit</c> nodes are kept, taken lane by
/// lane with live (running, pending) nodes first; each kept node lists its incoming and outgoing
/// links by title.
/// </summary>
public sealed class CompanyGraphProjectionService
{
    /// <summary>
    /// Array position is the lane's sort order, and matching also tries lanes in this order. A type
    /// "ApprovalTask" therefore lands in Work, because "task" is checked before "approval".
    /// </summary>
    private static readonly (string Key, string Label, string[] TypeWords)[] LaneDefinitions =
    [
        ("goal", "Goals", ["company", "goal", "objective"]),
        ("mission", "Missions", ["mission"]),
        ("work", "Work", ["work", "task"]),
        ("agent", "Agents", ["agent"]),
        ("approval", "Approvals", ["approval"]),
        ("artifact", "Artifacts", ["artifact", "asset"])
    ];

    /// <summary>
    /// Entries are lowercase with no spaces, because IsLive normalises statuses to that form before
    /// comparing.
    /// </summary>
    private static readonly string[] LiveStatuses = ["running", "active", "pending", "queued", "waitingforapproval", "requested"];

    public CompanyGraphProjection Project(CompanyCoreSnapshot snapshot, int limit)
    {
        // Null nodes and nodes with a blank Id are dropped, so every later lookup has a usable
        // key.
        var nodes = (snapshot?.Nodes ?? []).Where(node => node != null && !string.IsNullOrWhiteSpace(node.Id)).ToList();
        var edges = snapshot?.Edges ?? [];
        // For duplicate Ids the first node wins as the link target, but every duplicate still
        // takes part in ordering.
        var byId = nodes.GroupBy(node => node.Id, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        // Sorts by lane, then live before idle, then snapshot order. A running agent therefore
        // comes before an idle agent, and both come after every mission. A negative limit keeps
        // nothing.
        var ordered = nodes
            .Select((node, index) => (Node: node, Index: index, Lane: LaneIndex(node.Type)))
            .OrderBy(item => item.Lane)
            .ThenBy(item => IsLive(item.Node.Status) ? 0 : 1)
            .ThenBy(item => item.Index)
            .Take(Math.Max(0, limit))
            .ToList();
        // Duplicates collapse here, so SelectedNodeCount counts distinct Ids.
        var selectedIds = new HashSet<string>(ordered.Select(item => item.Node.Id), StringComparer.Ordinal);

        // Looks up every snapshot node, not only the kept ones, so a connection can name a node
        // that is not shown. An unknown Id gives null, and OfType then filters it out.
        CompanyGraphConnection? Link(string id)
            => byId.TryGetValue(id, out var other) ? new CompanyGraphConnection(other.Id, TitleOf(other), other.Type) : null;

        var lanes = ordered
            .GroupBy(item => item.Lane)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                // Index LaneDefinitions.Length means no type word matched, and those nodes go to
                // the "Other" lane.
                var (key, label) = group.Key < LaneDefinitions.Length
                    ? (LaneDefinitions[group.Key].Key, LaneDefinitions[group.Key].Label)
                    : ("other", "Other");
                // Progress is clamped for display: NaN becomes 0, 1.4 becomes 1 and -0.2 becomes
                // 0.
                var laneNodes = group.Select(item => new CompanyGraphProjectedNode(
                        item.Node.Id,
                        item.Node.Type,
                        TitleOf(item.Node),
                        item.Node.Subtitle,
                        item.Node.Status,
                        Math.Clamp(double.IsNaN(item.Node.Progress) ? 0d : item.Node.Progress, 0d, 1d),
                        edges.Where(edge => edge.To == item.Node.Id).Select(edge => Link(edge.From)).OfType<CompanyGraphConnection>().ToList(),
                        edges.Where(edge => edge.From == item.Node.Id).Select(edge => Link(edge.To)).OfType<CompanyGraphConnection>().ToList()))
                    .ToList();
                return new CompanyGraphLane(key, label, laneNodes);
            })
            .ToList();

        // Counts only edges whose two ends were both kept.
        var selectedEdges = edges.Count(edge => selectedIds.Contains(edge.From) && selectedIds.Contains(edge.To));
        // TotalNodeCount counts the nodes left after filtering, before limit is applied.
        return new CompanyGraphProjection(lanes, nodes.Count, selectedIds.Count, selectedEdges);
    }

    private static int LaneIndex(string? type)
    {
        var lower = (type ?? string.Empty).ToLowerInvariant();
        for (var i = 0; i < LaneDefinitions.Length; i++)
        {
            // A case-insensitive substring test, because the type was lowercased: "WorkItem"
            // contains "work" and so goes to lane 2.
            if (LaneDefinitions[i].TypeWords.Any(word => lower.Contains(word, StringComparison.Ordinal)))
            {
                return i;
            }
        }

        return LaneDefinitions.Length;
    }

    private static bool IsLive(string? status)
        => LiveStatuses.Contains((status ?? string.Empty).Replace(" ", string.Empty).ToLowerInvariant());

    /// <summary>
    /// A blank title falls back to the node type, so every lane entry has visible text.
    /// </summary>
    private static string TitleOf(CompanyCoreNodeDto node)
        => string.IsNullOrWhiteSpace(node.Title) ? node.Type : node.Title;
}
