/*
 * Immutable value for one prepared work item: status, step counts, optional result, and related
 * plan, execution and after titles.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasPreparedWorkRow(
    Guid Id, string Title, string Status, string StatusLabel, bool Busy, bool CanStart, string? HoldReason,
    int Steps, int CompletedSteps, string? Result)
{
    public Guid? BusinessPlanId { get; init; }

    public Guid ExecutionId { get; init; }

    /// <summary>
    /// Empty, not null, unless an initializer sets it.
    /// </summary>
    public string[] AfterTitles { get; init; } = Array.Empty<string>();
}
