/*
 * Mutable DTOs carrying one view of the execution canvas. The payload lists the agent nodes and
 * the current selection. Each node bundles everything its card shows, from labels and tooltips to
 * console lines, feed items and results. Strings start empty and lists start empty, so only the
 * members declared nullable can arrive as null.
 */
namespace ZalvoTo.Shared.Services;

// What ExecutionProjectionMapper hands to the execution canvas script: one node per agent with
// its labels, console lines, scope feed, results and next step.

public readonly record struct ExecutionCanvasPoint(double X, double Y);

public sealed class ExecutionAgentCanvasPayload
{
    public string? SelectedAgentId { get; set; }
    public List<string> SelectedAgentIds { get; set; } = [];
    public List<ExecutionAgentCanvasNode> Agents { get; set; } = [];
    public List<ExecutionAgentCanvasLabel> Labels { get; set; } = [];
}

/// <summary>A label of the execution canvas; the mapper sends none yet.</summary>
public sealed class ExecutionAgentCanvasLabel
{
}

public sealed class ExecutionAgentCanvasNode
{
    public string Id { get; set; } = string.Empty;
    public double WorldX { get; set; }
    public double WorldY { get; set; }
    public string StateClass { get; set; } = string.Empty;
    public string RoleClass { get; set; } = string.Empty;
    public string RoleLabel { get; set; } = string.Empty;
    public string RoleIcon { get; set; } = string.Empty;
    public bool IsSelected { get; set; }
    public string Name { get; set; } = string.Empty;
    public string StateText { get; set; } = string.Empty;
    public string GoalLabel { get; set; } = string.Empty;
    public string GoalTooltip { get; set; } = string.Empty;
    public string ActivityLabel { get; set; } = string.Empty;
    public string ActivityTooltip { get; set; } = string.Empty;
    public List<string> ActivityLogs { get; set; } = [];
    public string ProgressLabel { get; set; } = string.Empty;
    public string ProgressTooltip { get; set; } = string.Empty;
    public double ProgressValue { get; set; }
    public List<string> ConsoleMetrics { get; set; } = [];
    public List<string> ConsoleLines { get; set; } = [];
    public string RunPauseIcon { get; set; } = string.Empty;
    public string RunPauseTooltip { get; set; } = string.Empty;
    public string? MissionId { get; set; }
    public string? MissionState { get; set; }
    public string? WorkItemId { get; set; }
    public string? WorkItemTitle { get; set; }
    public string? WorkItemState { get; set; }
    public string NextStepLabel { get; set; } = string.Empty;
    public string NextStepInstruction { get; set; } = string.Empty;
    public string NextStepTooltip { get; set; } = string.Empty;
    public bool AutoContinueEnabled { get; set; }
    public List<ExecutionAgentCanvasFeedItem> ScopeFeedItems { get; set; } = [];
    public List<ExecutionAgentCanvasResultItem> ResultItems { get; set; } = [];
}

public sealed class ExecutionAgentCanvasFeedItem
{
    /// <summary>
    /// Defaults to "info", unlike result items, whose Kind starts empty.
    /// </summary>
    public string Kind { get; set; } = "info";
    public string Text { get; set; } = string.Empty;
    public string Tooltip { get; set; } = string.Empty;
}

public sealed class ExecutionAgentCanvasResultItem
{
    public string Kind { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    /// <summary>
    /// The only nullable text of a result item, so items without a file carry null here.
    /// </summary>
    public string? Path { get; set; }
    public string Preview { get; set; } = string.Empty;
    public string Tooltip { get; set; } = string.Empty;
}

/// <summary>
/// Groups the three next-step texts as one object; nodes carry the same texts flattened into
/// NextStepLabel, NextStepInstruction and NextStepTooltip.
/// </summary>
public sealed class ExecutionAgentCanvasNextStep
{
    public string Summary { get; set; } = string.Empty;
    public string Instruction { get; set; } = string.Empty;
    public string Tooltip { get; set; } = string.Empty;
}
