/*
 * Immutable positional record giving one board's node counts by kind and its update time.
 */
namespace ZalvoTo.Core.Models;

public record UserBoardSummaryDto(
    Guid BoardId,
    string Title,
    int TotalNodes,
    int TextNodes,
    int ImageNodes,
    int AiResultNodes,
    DateTime UpdatedAt);
