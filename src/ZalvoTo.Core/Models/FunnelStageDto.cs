/*
 * Immutable positional record for one funnel stage's user count, conversion rate and drop-off.
 */
namespace ZalvoTo.Core.Models;

public record FunnelStageDto(
    string StageKey,
    string Label,
    int UserCount,
    decimal ConversionRate,
    int DropOffCount);
