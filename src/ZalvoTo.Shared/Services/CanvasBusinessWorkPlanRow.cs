/*
 * Immutable work-plan row with title, status, counts, a start flag and an optional run identifier.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasBusinessWorkPlanRow(
    Guid Id,
    string Title,
    string Status,
    int Total,
    int Completed,
    int Active,
    bool CanStart,
    string HoldReason,
    Guid? RunId);
