/*
 * Plain settable classes that CompanyCoreBridgeClient fills from JSON using web defaults, so
 * camelCase names on the wire match these properties without attributes. Non-nullable strings
 * start empty and lists start as empty lists, so a field the bridge leaves out reads as "" or []
 * rather than null. Nullable members hold values the bridge may omit. Snapshot nodes and edges
 * feed CompanyGraphProjectionService, and the Id properties are the values the client escapes into
 * its routes.
 */
using System.Text.Json;

namespace ZalvoTo.Shared.Services.CompanyCore;

// The JSON shapes of the bridge's CompanyCore API (camelCase on the wire).

public sealed class CompanyCoreHealth
{
    public string Status { get; set; } = string.Empty;
    public string? Version { get; set; }
}

public sealed class CompanyCoreCompany
{
    /// <summary>
    /// The value CompanyCoreBridgeClient's company routes take as companyId.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

public sealed class CompanyCoreRunJob
{
    public string Id { get; set; } = string.Empty;
    public string CompanyId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>What a create-and-run call returns: the company and the run job it started.</summary>
public sealed class CompanyCoreRunEnvelope
{
    /// <summary>
    /// Either member may be missing from the reply, so both stay nullable.
    /// </summary>
    public CompanyCoreCompany? Company { get; set; }
    public CompanyCoreRunJob? Job { get; set; }
}

public sealed class CompanyCorePopulation
{
    public int TotalAgents { get; set; }
    public int ActiveAgents { get; set; }
}

public sealed class CompanyCoreNodeDto
{
    /// <summary>
    /// The projection drops nodes whose Id is blank, and it matches edges against this Id with
    /// ordinal, case-sensitive comparison.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// The projection picks a lane by substring match on the lowercased value, and shows it as the
    /// title when Title is blank.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    /// <summary>
    /// Compared by the projection against its live list after spaces are removed and the value is
    /// lowercased.
    /// </summary>
    public string? Status { get; set; }
    /// <summary>A fraction from 0 to 1.</summary>
    public double Progress { get; set; }
}

public sealed class CompanyCoreEdgeDto
{
    /// <summary>
    /// Node Ids. The projection silently drops connections to an Id that no node has.
    /// </summary>
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string? Type { get; set; }
}

/// <summary>A company's state: its goal, counts and the graph of its missions, work items and agents.</summary>
public sealed class CompanyCoreSnapshot
{
    public string CompanyId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string TopGoal { get; set; } = string.Empty;
    public string? ExecutionMode { get; set; }
    public int RunningAgentCount { get; set; }
    public int ActiveMissionCount { get; set; }
    public int WaitingApprovalCount { get; set; }
    public CompanyCorePopulation? Population { get; set; }
    /// <summary>
    /// The reply may omit the graph; the empty defaults then give the projection nothing to lay
    /// out.
    /// </summary>
    public List<CompanyCoreNodeDto> Nodes { get; set; } = [];
    public List<CompanyCoreEdgeDto> Edges { get; set; } = [];
}

public sealed class CompanyCoreApproval
{
    /// <summary>
    /// Passed to the approvals/{id}/approve and approvals/{id}/reject routes.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string CompanyId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? ToolName { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string? RiskLevel { get; set; }
    public string? ExpectedImpact { get; set; }
    public string? Status { get; set; }
}

/// <summary>What approving did: whether the approved tool run happened, and the runtime's message.</summary>
public sealed class CompanyCoreApprovalExecutionResult
{
    public bool Executed { get; set; }
    public string? Message { get; set; }
}

public sealed class CompanyCoreArtifact
{
    /// <summary>
    /// Passed to GetArtifactContentAsync's artifacts/{id}/content route.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string CompanyId { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string? Path { get; set; }
    /// <summary>
    /// Reads as default(DateTimeOffset) when the bridge leaves it out.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
}

public sealed class CompanyCoreArtifactContent
{
    public CompanyCoreArtifact? Artifact { get; set; }
    public bool HasContent { get; set; }
    public string? Content { get; set; }
    public string? Message { get; set; }
}

public sealed class CompanyCorePublishingJob
{
    /// <summary>
    /// Used in the publishing/{jobId}/published route that marks this job published.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? Channel { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? ExternalUrl { get; set; }
}

public sealed class CompanyCorePublishingSummary
{
    /// <summary>
    /// The client replaces an empty reply with new(), so callers always get at least this empty
    /// list.
    /// </summary>
    public List<CompanyCorePublishingJob> Jobs { get; set; } = [];
}

public sealed class CompanyCoreChannelSignal
{
    public string? Community { get; set; }
    public string Text { get; set; } = string.Empty;
    public string? Url { get; set; }
    public string? DetectedPain { get; set; }
    public double Relevance { get; set; }
}

/// <summary>Growth validation results; items without a typed shape stay raw JSON objects.</summary>
public sealed class CompanyCoreGrowthSummary
{
    /// <summary>
    /// Raw elements keep whatever fields the bridge sends, and readers must probe them with
    /// TryGetProperty.
    /// </summary>
    public List<JsonElement> Experiments { get; set; } = [];
    public List<CompanyCoreChannelSignal> Signals { get; set; } = [];
    public List<JsonElement> Assets { get; set; } = [];
    public List<JsonElement> Metrics { get; set; } = [];
    public List<JsonElement> Decisions { get; set; } = [];
    public List<JsonElement> PainClusters { get; set; } = [];
    public List<JsonElement> MessageVariants { get; set; } = [];
    public List<JsonElement> DemoScenarios { get; set; } = [];
}

public sealed class CompanyCoreRevenueDecision
{
    public string Decision { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public double Score { get; set; }
    public List<string> NextExperimentIdeas { get; set; } = [];
}

public sealed class CompanyCoreRevenueSummary
{
    public List<JsonElement> Experiments { get; set; } = [];
    public List<JsonElement> Metrics { get; set; } = [];
    public List<CompanyCoreRevenueDecision> Decisions { get; set; } = [];
    public List<JsonElement> SocialSignals { get; set; } = [];
    public List<JsonElement> ViralPatterns { get; set; } = [];
    public List<JsonElement> ContentAssets { get; set; } = [];
}

public sealed class CompanyCoreReflection
{
    public string? Scope { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string? RuleUpdate { get; set; }
}

public sealed class CompanyCoreReflectionSummary
{
    /// <summary>
    /// Empty for an empty reply as well, because the client substitutes new().
    /// </summary>
    public List<CompanyCoreReflection> Reflections { get; set; } = [];
}
