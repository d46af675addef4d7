namespace ZalvoTo.Core.Models;

/// <summary>
/// Managed AI requests of one workload, model tier, model and settlement status summed over a
/// period: the points reserved and settled, and the provider cost against the estimated revenue.
/// </summary>
public record ManagedAiMarginSummaryDto(
    string Workload,
    string ModelTier,
    string Model,
    string SettlementStatus,
    int RequestCount,
    int ReservedPoints,
    int FinalCostPoints,
    int RefundedPoints,
    int ExtraSpentPoints,
    int ShortfallPoints,
    decimal ProviderCostUsd,
    decimal EstimatedRevenueUsd,
    decimal EstimatedGrossMarginUsd
);
