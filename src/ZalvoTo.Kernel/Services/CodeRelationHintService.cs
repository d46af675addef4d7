using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Kernel.Services;

/// <summary>
/// Symbol names of a code graph, and the files the index marks as external.
/// </summary>
public sealed class CodeRelationHintIndex
{
    internal Dictionary<string, List<string>> NodeIdsBySymbol { get; } = new(StringComparer.Ordinal);
    internal HashSet<string> ExternalPaths { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Adds "references" edges the parser did not emit: a symbol whose signature or members name
/// another symbol of the graph (a name only one node holds) is linked to it. CodeMasterStateService
/// calls it by reflection.
/// </summary>
public static class CodeRelationHintService
{
    private const string ReferencesEdgeType = "references";
    private static readonly Regex Identifier = new(@"[A-Za-z_][A-Za-z0-9_]*", RegexOptions.Compiled);

    public static CodeRelationHintIndex BuildIndex(ProjectGraphNode[] nodes, ProjectFileSymbolInfo[] rows)
    {
        var index = new CodeRelationHintIndex();
        foreach (var node in nodes)
        {
            var name = node?.SymbolName?.Trim();
            if (node is null || string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(node.Id)) continue;

            if (!index.NodeIdsBySymbol.TryGetValue(name, out var ids))
            {
                index.NodeIdsBySymbol[name] = ids = new List<string>();
            }

            ids.Add(node.Id);
        }

        foreach (var row in rows)
        {
            if (row is { IsExternal: true } && !string.IsNullOrWhiteSpace(row.Path))
            {
                index.ExternalPaths.Add(NormalizePath(row.Path));
            }
        }

        return index;
    }

    /// <summary>
    /// Only nodes under scopePath (all when empty) get hints, at most maxEdges in all; nodes of
    /// external files take part only when includeExternal is set. Edges already present in either
    /// direction are not repeated.
    /// </summary>
    public static void EnrichGraph(
        List<ProjectGraphNode> nodes,
        List<ProjectGraphEdge> edges,
        CodeRelationHintIndex index,
        string scopePath,
        int maxEdges,
        bool includeExternal)
    {
        var scope = NormalizePath(scopePath ?? string.Empty);
        var nodeById = nodes.Where(n => n != null && !string.IsNullOrWhiteSpace(n.Id))
            .GroupBy(n => n.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var linked = new HashSet<string>(
            edges.Where(e => e != null).SelectMany(e => new[] { e.From + "\n" + e.To, e.To + "\n" + e.From }),
            StringComparer.Ordinal);

        bool IsExternal(ProjectGraphNode node) => !includeExternal && index.ExternalPaths.Contains(NormalizePath(node.FilePath ?? string.Empty));

        var added = 0;
        foreach (var node in nodeById.Values)
        {
            if (added >= maxEdges) return;
            if (IsExternal(node)) continue;
            if (scope.Length > 0 && !NormalizePath(node.FilePath ?? string.Empty).StartsWith(scope, StringComparison.OrdinalIgnoreCase)) continue;

            var text = string.Join(" ", new[] { node.Signature ?? string.Empty }.Concat(node.Members ?? new List<string>()));
            foreach (var name in Identifier.Matches(text).Select(m => m.Value).Distinct(StringComparer.Ordinal))
            {
                if (!index.NodeIdsBySymbol.TryGetValue(name, out var targets) || targets.Count != 1) continue;

                var targetId = targets[0];
                if (targetId == node.Id || !nodeById.TryGetValue(targetId, out var target) || IsExternal(target)) continue;
                if (!linked.Add(node.Id + "\n" + targetId)) continue;
                linked.Add(targetId + "\n" + node.Id);

                edges.Add(new ProjectGraphEdge { Id = $"hint:{node.Id}->{targetId}", From = node.Id, To = targetId, Type = ReferencesEdgeType });
                if (++added >= maxEdges) return;
            }
        }
    }

    private static string NormalizePath(string path) => path.Replace('\\', '/').Trim();
}
