using System.Globalization;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services.CompanyCore;

/// <summary>A note's CompanyCore binding as read from its "CompanyCore.*" metadata.</summary>
public sealed record CompanyBindingView(
    string? CompanyId,
    string? RunId,
    string? BoardId,
    string? ExecutionMode,
    bool SubAgentsEnabled,
    string? Status,
    int PendingApprovalCount,
    int RunningAgentCount,
    int WorkItemCount,
    int ArtifactCount,
    int GrowthResultCount,
    int RevenueResultCount,
    string? LastSnapshotAt,
    string? LastMessage)
{
    public int GrowthRevenueCount => GrowthResultCount + RevenueResultCount;
}

/// <summary>Reads the CompanyCore binding that CompanyNodeBindingService writes into note metadata.</summary>
public static class CompanyBindingMetadata
{
    private const string Prefix = "CompanyCore.";

    public static CompanyBindingView Read(NodeModel? node)
    {
        string? Get(string key)
            => node?.Metadata != null && node.Metadata.TryGetValue(Prefix + key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
        int Count(string key)
            => int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? Math.Max(0, value) : 0;

        return new CompanyBindingView(
            Get("CompanyId"),
            Get("RunId"),
            Get("BoardId"),
            Get("ExecutionMode"),
            // Sub-agents stay on unless the binding says otherwise.
            !bool.TryParse(Get("SubAgentsEnabled"), out var subAgents) || subAgents,
            Get("Status"),
            Count("PendingApprovalCount"),
            Count("RunningAgentCount"),
            Count("WorkItemCount"),
            Count("ArtifactCount"),
            Count("GrowthResultCount"),
            Count("RevenueResultCount"),
            Get("LastSnapshotAt"),
            Get("LastMessage"));
    }

    /// <summary>All CompanyCore keys and values of the note in one string, to tell when the binding changed.</summary>
    public static string Signature(NodeModel? node)
    {
        if (node?.Metadata == null)
        {
            return string.Empty;
        }

        return string.Join(";", node.Metadata
            .Where(pair => pair.Key.StartsWith(Prefix, StringComparison.Ordinal))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => pair.Key + "=" + pair.Value));
    }
}
