namespace ZalvoTo.Shared.Models;

/// <summary>
/// The user's Task settings: the model and reasoning level of each role, used only when Custom is
/// on, and the backend that runs local code work.
/// </summary>
public sealed class TaskAiSettings
{
    public bool Custom { get; set; }
    public string PlannerModel { get; set; } = string.Empty;
    public string PlannerEffort { get; set; } = "high";
    public string WorkerModel { get; set; } = string.Empty;
    public string WorkerEffort { get; set; } = "high";
    public string ReviewerModel { get; set; } = string.Empty;
    public string ReviewerEffort { get; set; } = "high";
    public string CodeExecutor { get; set; } = TaskCodeExecutorPolicy.Codex;

    public TaskAiSettings Copy() => (TaskAiSettings)MemberwiseClone();
}

/// <summary>One role's model and reasoning level.</summary>
public sealed record TaskAiChoice(string Model, string Effort);
