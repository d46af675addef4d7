namespace ZalvoTo.Shared.Services.Layout;

/// <summary>
/// The condensed shape of a directed graph: links that cross between strongly connected
/// components, each node's longest-path rank, its component, and the smallest node of every
/// cycle. Entries are the nodes a flow starts from: rank-zero nodes, one per cyclic source
/// component (its smallest node).
/// </summary>
public sealed record DirectedTopology(
    IReadOnlySet<(int FromIndex, int ToIndex)> ComponentEdges,
    IReadOnlyDictionary<int, int> RankByNode,
    IReadOnlyDictionary<int, int> ComponentByNode,
    IReadOnlySet<int> CyclicComponentKeys)
{
    public IReadOnlySet<int> EntryIndices { get; } = RankByNode
        .Where(pair => pair.Value == 0)
        .GroupBy(pair => ComponentByNode[pair.Key])
        .Select(group => group.Min(pair => pair.Key))
        .ToHashSet();
}
