/*
 * Immutable record holding the revenue, subscription, credit and webhook-failure figures of one
 * snapshot; numeric properties without an initializer default to zero.
 */
namespace ZalvoTo.Core.Models;

public record RevenueCreditsSnapshotDto
{
    /// <summary>
    /// These defaults apply only when an object initializer leaves them unset, and init accessors
    /// keep them fixed after construction.
    /// </summary>
    public string BillingMode { get; init; } = "Simulation";
    public string CurrencyCode { get; init; } = "USD";
    /// <summary>
    /// At this default rate, 1000 points equal 1 USD.
    /// </summary>
    public decimal UsdPerPoint { get; init; } = 0.001m;
    public decimal SimulatedAiCostRatio { get; init; } = 0.55m;
    public decimal TotalRevenue { get; init; }
    public decimal RevenueToday { get; init; }
    public decimal Revenue7Days { get; init; }
    public decimal Revenue30Days { get; init; }
    public int PaidUsers { get; init; }
    public decimal Arppu { get; init; }
    public decimal RefundRate { get; init; }
    public int ActiveSubscriptions { get; init; }
    public int CreditPackSales { get; init; }
    public int CreditsGranted { get; init; }
    public int CreditsSpent { get; init; }
    public int UnusedCreditLiability { get; init; }
    public decimal SimulatedAiCostUsd { get; init; }
    public decimal EstimatedMarginUsd { get; init; }
    public int WebhookFailures24h { get; init; }
}
