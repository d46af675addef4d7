/*
 * Immutable record of dashboard figures (usage counts, rates, revenue, credit movements, recent
 * failure counts and alerts), set only through initializers or with-expressions; nothing here
 * computes or checks them.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoTo.Core.Models;

public record AdminDashboardOverviewDto
{
    /// <summary>
    /// These defaults apply whenever an initializer omits them, so an unset overview reads
    /// "Simulation", "USD" and 0.001.
    /// </summary>
    public string BillingMode { get; init; } = "Simulation";
    public string CurrencyCode { get; init; } = "USD";
    public decimal UsdPerPoint { get; init; } = 0.001m;
    public int Dau { get; init; }
    public int Wau { get; init; }
    /// <summary>
    /// No range is enforced on rates; any decimal, negative or above one, is kept as given.
    /// </summary>
    public decimal ActivationRate { get; init; }
    public decimal AiUsageRate { get; init; }
    public decimal PaidConversionRate { get; init; }
    public decimal D1RetentionRate { get; init; }
    public decimal D7RetentionRate { get; init; }
    public decimal AvgPointsSpentPerUser { get; init; }
    public decimal AiCostEstimateUsd { get; init; }
    public decimal GrossMarginEstimateUsd { get; init; }
    public decimal RevenueToday { get; init; }
    public decimal Revenue7Days { get; init; }
    public decimal Revenue30Days { get; init; }
    public decimal TotalRevenue { get; init; }
    public int PaidUsers { get; init; }
    public int ActiveUsersToday { get; init; }
    public int SignupsToday { get; init; }
    public int PointsSpentUsers { get; init; }
    public int TotalCreditBalance { get; init; }
    public int TodayCreditsGranted { get; init; }
    public int TodayCreditsSpent { get; init; }
    public int WebhookFailures24h { get; init; }
    public int AiFailures24h { get; init; }
    public int SaveFailures24h { get; init; }
    /// <summary>
    /// Each instance starts with its own empty list, so an unset Alerts can be enumerated without a
    /// null check.
    /// </summary>
    public List<AnomalyAlertDto> Alerts { get; init; } = new();
}
