/*
 * Holds the shapes for checking a task against its goal: completion criteria tied to steps, the
 * saved review state with its missing items and output hash, and observed check outcomes.
 */
namespace ZalvoTo.Shared.Services;

public sealed record TaskCompletionCriterion(Guid StepId, string Title, string Instruction);
public sealed class TaskGoalReviewState
{
    /// <summary>
    /// A review starts as "unverified" until a check records another status.
    /// </summary>
    public string Status { get; set; } = "unverified";
    public Guid OutputStepId { get; set; }
    public DateTimeOffset CheckedAt { get; set; }
    public List<string> Missing { get; set; } = [];
    public string Summary { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string OutputHash { get; set; } = "";
}
/// <summary>
/// ExitCode is nullable, and CommandId defaults to an empty string when not given.
/// </summary>
public sealed record TaskObservedCheck(string Criterion, bool Passed, string Evidence,
    string Command, int? ExitCode, bool Observed, string CommandId = "");
