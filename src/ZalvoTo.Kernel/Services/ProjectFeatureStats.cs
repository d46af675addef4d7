using System.Collections.Generic;

namespace ZalvoTo.Kernel.Services;

/// <summary>
/// Size of one graph node's code, keyed by node id in the map CodeGraphBuilder reads.
/// </summary>
public sealed class LocMetrics
{
    public int Lines { get; set; }
    public long Bytes { get; set; }
}

/// <summary>
/// One feature (a source folder) of the code graph, as CodeGraphBuilder counts it.
/// </summary>
public sealed class ProjectFeatureStats
{
    public string FeatureId { get; set; } = "";
    public string Name { get; set; } = "";
    public string ScopePath { get; set; } = "";
    public List<string> NodeIds { get; set; } = new();
    public int CodeFiles { get; set; }
    public int FunctionCount { get; set; }
    public int OtherSymbolCount { get; set; }

    /// <summary>
    /// Links between two nodes of this feature.
    /// </summary>
    public int InternalDependencies { get; set; }

    /// <summary>
    /// Links from this feature to other features.
    /// </summary>
    public int ExternalDependencies { get; set; }

    /// <summary>
    /// Links from other features into this one (what a change here can reach).
    /// </summary>
    public int DownstreamImpact { get; set; }

    public int HighRiskFunctions { get; set; }

    /// <summary>
    /// 0..100, 100 for a feature with no long functions that is not oversized.
    /// </summary>
    public double QualityScore { get; set; }
}
