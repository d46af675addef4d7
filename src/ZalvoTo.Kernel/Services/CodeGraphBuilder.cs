/*
 * Builds per-folder feature statistics from a code graph in three passes. Nodes are grouped by the
 * folder part of their file path, edges are counted against the features at their two ends, and
 * then file counts and a quality score are settled for each feature. Three side dictionaries keyed
 * by the feature object carry state between passes: the node-to-feature map used by the edge pass,
 * the distinct file paths, and the oversized-function count, which is not stored on the feature.
 * The result is ordered by node count, largest first, then by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Kernel.Services;

/// <summary>
/// Groups a project's code graph into features (one per source folder) and counts their size,
/// links and long functions. CodeMasterStateService calls it by reflection.
/// </summary>
public static class CodeGraphBuilder
{
    private const string Uncategorized = "Uncategorized";

    /// <summary>
    /// A function is high-risk above highRiskFunctionLines lines and oversized above
    /// functionMaxLines; each costs 10 quality points. A feature with more than
    /// largeFeatureFunctions functions across more than largeFeatureUnits files loses 10 more.
    /// </summary>
    public static List<ProjectFeatureStats> ComputeFeatureStatsFromNodes(
        ProjectGraphNode[] nodes,
        ProjectGraphEdge[] edges,
        Dictionary<string, LocMetrics> locs,
        int functionMaxLines,
        int highRiskFunctionLines,
        int largeFeatureFunctions,
        int largeFeatureUnits)
    {
        // Scope keys ignore case, so "src/App" and "src/app" fall into one feature. Node ids, in
        // contrast, are matched exactly.
        var features = new Dictionary<string, ProjectFeatureStats>(StringComparer.OrdinalIgnoreCase);
        var featureByNode = new Dictionary<string, ProjectFeatureStats>(StringComparer.Ordinal);
        var filesByFeature = new Dictionary<ProjectFeatureStats, HashSet<string>>();
        var oversized = new Dictionary<ProjectFeatureStats, int>();

        foreach (var node in nodes)
        {
            if (node is null || string.IsNullOrWhiteSpace(node.Id)) continue;

            var path = (node.FilePath ?? string.Empty).Replace('\\', '/').Trim();
            var slash = path.LastIndexOf('/');
            // For "src/app/main.cs" the scope is "src/app". A bare file name, or a path whose only
            // slash comes first such as "/x.cs", gets the empty scope and lands in Uncategorized.
            var scope = slash > 0 ? path.Substring(0, slash) : string.Empty;
            if (!features.TryGetValue(scope, out var feature))
            {
                feature = new ProjectFeatureStats
                {
                    FeatureId = "feature:" + (scope.Length == 0 ? Uncategorized.ToLowerInvariant() : scope.ToLowerInvariant()),
                    Name = scope.Length == 0 ? Uncategorized : scope.Substring(scope.LastIndexOf('/') + 1),
                    ScopePath = scope
                };
                features[scope] = feature;
                filesByFeature[feature] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                oversized[feature] = 0;
            }

            feature.NodeIds.Add(node.Id);
            // If a node id appears twice, the later node's feature wins for the edge pass, while
            // both features keep the id in NodeIds.
            featureByNode[node.Id] = feature;
            if (path.Length > 0) filesByFeature[feature].Add(path);

            var type = (node.Kind ?? string.Empty).Trim().ToLowerInvariant();
            if (type is "function" or "method")
            {
                feature.FunctionCount++;
                // A function with no LOC entry counts as one line, so it is high-risk or oversized
                // only if a threshold is below 1.
                var lines = locs.TryGetValue(node.Id, out var loc) ? loc.Lines : 1;
                if (lines > highRiskFunctionLines) feature.HighRiskFunctions++;
                if (lines > functionMaxLines) oversized[feature]++;
            }
            else if (type is not ("file" or "folder" or "directory"))
            {
                // File, folder and directory nodes count toward neither functions nor other
                // symbols, but they are still listed in NodeIds.
                feature.OtherSymbolCount++;
            }
        }

        foreach (var edge in edges)
        {
            // An edge is skipped if either end is not a known node, so edges that reach outside
            // the node set add nothing.
            if (edge is null
                || !featureByNode.TryGetValue(edge.From ?? string.Empty, out var from)
                || !featureByNode.TryGetValue(edge.To ?? string.Empty, out var to))
            {
                continue;
            }

            if (ReferenceEquals(from, to))
            {
                from.InternalDependencies++;
            }
            else
            {
                from.ExternalDependencies++;
                to.DownstreamImpact++;
            }
        }

        foreach (var feature in features.Values)
        {
            feature.CodeFiles = filesByFeature[feature].Count;
            var large = feature.FunctionCount > largeFeatureFunctions && feature.CodeFiles > largeFeatureUnits;
            // Example: 2 high-risk functions and 1 oversized function in a large feature give
            // 10*(2+1)+10 = 40, for a score of 60. A function over both limits is counted twice.
            var penalty = 10 * (feature.HighRiskFunctions + oversized[feature]) + (large ? 10 : 0);
            // With eleven or more penalties the score floors at 0 instead of going negative.
            feature.QualityScore = Math.Clamp(100 - penalty, 0, 100);
        }

        return features.Values
            .OrderByDescending(f => f.NodeIds.Count)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
