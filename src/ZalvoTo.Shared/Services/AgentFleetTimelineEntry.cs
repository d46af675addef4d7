namespace ZalvoTo.Shared.Services;

/// <summary>One line of an agent's timeline: when, what kind, what happened, and with which tool.</summary>
public sealed class AgentFleetTimelineEntry
{
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Category { get; set; } = "info";
    public string Message { get; set; } = string.Empty;
    public string? ToolName { get; set; }
    public Guid? MissionId { get; set; }
    public Guid? WorkItemId { get; set; }
}
