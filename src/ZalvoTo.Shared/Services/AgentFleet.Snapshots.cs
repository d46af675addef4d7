using System.Text.Json.Serialization;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// The mission-control row view of an agent snapshot: each column is read from the snapshot's own
/// fields, so it never drifts from them and is not serialized a second time.
/// </summary>
public sealed partial class AgentFleetAgentSnapshot
{
    [JsonIgnore] public int Version => 1;
    [JsonIgnore] public List<string> Capabilities => string.IsNullOrWhiteSpace(ModelId) ? [Role.ToString()] : [Role.ToString(), ModelId];
    [JsonIgnore] public string Status => IsArchived ? "Archived" : State.ToString();
    [JsonIgnore] public string? ResidencyNode => null;
    [JsonIgnore] public string? ResidencyMode => IsRunning ? "running" : "resident";
    [JsonIgnore] public string? WorkerId => Id == Guid.Empty ? null : Id.ToString("N");
    [JsonIgnore] public string? WorkerCode => string.IsNullOrWhiteSpace(Name) ? null : Name;
    [JsonIgnore] public string? WorkerStatus => string.IsNullOrWhiteSpace(ActivityLine) ? StateText : ActivityLine;
    [JsonIgnore] public Guid? CurrentExecutionId => CurrentWorkItemId;
    [JsonIgnore] public DateTime? LastHeartbeatUtc => MissionControlService.ParseUtc(LastHeartbeatAtUtc);
    [JsonIgnore] public DateTime? LastSeenUtc => MissionControlService.ParseUtc(LastHeartbeatAtUtc) ?? MissionControlService.ParseUtc(Budget?.LastUpdatedAtUtc);
    [JsonIgnore] public DateTime? LastTaskStartedUtc => null;
    [JsonIgnore] public DateTime? LastTaskCompletedUtc => MissionControlService.ParseUtc(Budget?.LastUpdatedAtUtc);
    [JsonIgnore] public string? LastModelUsed => string.IsNullOrWhiteSpace(ModelId) ? null : ModelId;
    [JsonIgnore] public string? LastEnvironmentUsed => string.IsNullOrWhiteSpace(ProviderLabel) ? null : ProviderLabel;
    [JsonIgnore] public string? LastError => State == AgentFleetState.Failed && !string.IsNullOrWhiteSpace(LastResult) ? LastResult : null;
    [JsonIgnore] public int TotalMissionsCompleted => CompletedRunCount;
    [JsonIgnore] public int TotalMissionsFailed => FailedRunCount;
    [JsonIgnore] public int TotalIssuesCreated => 0;
    [JsonIgnore] public int TotalIssuesResolved => 0;
    [JsonIgnore] public int TotalIntegrationsDetected => 0;
    [JsonIgnore] public int TotalIntegrationsImplemented => 0;
    [JsonIgnore] public int TotalWorkItemsCompleted => CompletedRunCount;
    [JsonIgnore] public int TotalWorkItemsFailed => FailedRunCount;
    [JsonIgnore] public decimal TotalBurnEstimate => Budget?.EstimatedCostUsd ?? 0m;
    /// <summary>Success rate as a percentage, 0 before any run finished.</summary>
    [JsonIgnore] public double FleetScore => Math.Round(SuccessRate * 100, 1);
    [JsonIgnore] public double SuccessRate => CompletedRunCount + FailedRunCount == 0 ? 0 : (double)CompletedRunCount / (CompletedRunCount + FailedRunCount);
}

/// <summary>
/// The channel view of a mailbox message: which agent kind it serves, its namespaces and how deep
/// its command and event queues stand, all read from the message's own fields.
/// </summary>
public sealed partial class AgentFleetMailboxSnapshot
{
    [JsonIgnore] public string AgentKind => Kind.ToString();
    [JsonIgnore] public string CommandNamespace => $"agents/{AgentId:N}/commands";
    [JsonIgnore] public string EventNamespace => $"agents/{AgentId:N}/events";
    [JsonIgnore] public string ArtifactNamespace => $"agents/{AgentId:N}/artifacts";
    [JsonIgnore] public int CommandDepth => ProcessedAtUtc is null ? 1 : 0;
    [JsonIgnore] public int EventDepth => ProcessedAtUtc is not null && !string.IsNullOrWhiteSpace(Outcome) ? 1 : 0;
    [JsonIgnore] public int PublishedCommands => Sequence;
    [JsonIgnore] public int PublishedEvents => ProcessedAtUtc is null ? 0 : 1;
    [JsonIgnore] public string? BlockedStateSummary => Kind == AgentMailboxKind.Blocker ? Summary : null;
    [JsonIgnore] public string LastActivityIso => ProcessedAtUtc ?? LeasedAtUtc ?? CreatedAtUtc;
}
