/*
 * Nested row types that hold the JSON rows returned by the admin RPC calls made through the
 * Supabase client, and convert some of those rows into the DTOs the rest of the service hands out.
 * Each row property binds to a snake_case column through JsonPropertyName, which applies when
 * System.Text.Json reads the row. The ToDto and ToAggregate methods copy fields one to one. Along
 * the way they replace null or blank strings with fixed defaults, so callers never see null text
 * in those fields. The types share no state, and each conversion depends only on the row it is
 * called on, so they can run in any order.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Supabase;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared;
using ZalvoTo.Plugins.Concept;
using static Supabase.Postgrest.Constants;

namespace ZalvoTo.Web.Services;

public partial class CloudDatabaseService : IDatabaseService
{
    private sealed partial class AdminDashboardOverviewRpcRow
    {
        /// <summary>
        /// Builds the dashboard DTO from this row. A null, empty or whitespace billing mode becomes
        /// "Simulation" and a currency code of that kind becomes "USD"; for example, a currency of
        /// "  " yields "USD". A null Alerts becomes an empty collection, so the DTO always carries
        /// a non-null list and consumers can iterate it without a null check. All numeric fields
        /// are copied unchanged.
        /// </summary>
        public AdminDashboardOverviewDto ToDto() => new()
        {
            BillingMode = string.IsNullOrWhiteSpace(BillingMode) ? "Simulation" : BillingMode!,
            CurrencyCode = string.IsNullOrWhiteSpace(CurrencyCode) ? "USD" : CurrencyCode!,
            UsdPerPoint = UsdPerPoint,
            Dau = Dau,
            Wau = Wau,
            ActivationRate = ActivationRate,
            AiUsageRate = AiUsageRate,
            PaidConversionRate = PaidConversionRate,
            D1RetentionRate = D1RetentionRate,
            D7RetentionRate = D7RetentionRate,
            AvgPointsSpentPerUser = AvgPointsSpentPerUser,
            AiCostEstimateUsd = AiCostEstimateUsd,
            GrossMarginEstimateUsd = GrossMarginEstimateUsd,
            RevenueToday = RevenueToday,
            Revenue7Days = Revenue7Days,
            Revenue30Days = Revenue30Days,
            TotalRevenue = TotalRevenue,
            PaidUsers = PaidUsers,
            ActiveUsersToday = ActiveUsersToday,
            SignupsToday = SignupsToday,
            PointsSpentUsers = PointsSpentUsers,
            TotalCreditBalance = TotalCreditBalance,
            TodayCreditsGranted = TodayCreditsGranted,
            TodayCreditsSpent = TodayCreditsSpent,
            WebhookFailures24h = WebhookFailures24h,
            AiFailures24h = AiFailures24h,
            SaveFailures24h = SaveFailures24h,
            Alerts = Alerts ?? []
        };
    }

    /// <summary>
    /// Revenue and credit snapshot row: a single set of money and credit figures that ToDto copies
    /// into RevenueCreditsSnapshotDto.
    /// </summary>
    private sealed class AdminRevenueCreditsSnapshotRpcRow
    {
        /// <summary>
        /// Nullable so that a missing or null mode can reach ToDto, where it is replaced by
        /// "Simulation".
        /// </summary>
        [JsonPropertyName("billing_mode")] public string? BillingMode { get; set; }
        [JsonPropertyName("currency_code")] public string? CurrencyCode { get; set; }
        /// <summary>
        /// Money and ratio fields are decimal, so fractional JSON numbers keep their exact decimal
        /// digits; a key absent from the JSON leaves the default of 0.
        /// </summary>
        [JsonPropertyName("usd_per_point")] public decimal UsdPerPoint { get; set; }
        [JsonPropertyName("simulated_ai_cost_ratio")] public decimal SimulatedAiCostRatio { get; set; }
        [JsonPropertyName("total_revenue")] public decimal TotalRevenue { get; set; }
        [JsonPropertyName("revenue_today")] public decimal RevenueToday { get; set; }
        [JsonPropertyName("revenue_7_days")] public decimal Revenue7Days { get; set; }
        [JsonPropertyName("revenue_30_days")] public decimal Revenue30Days { get; set; }
        /// <summary>
        /// Count fields are int, so a JSON value for these keys has to be a whole number within int
        /// range to bind.
        /// </summary>
        [JsonPropertyName("paid_users")] public int PaidUsers { get; set; }
        [JsonPropertyName("arppu")] public decimal Arppu { get; set; }
        [JsonPropertyName("refund_rate")] public decimal RefundRate { get; set; }
        [JsonPropertyName("active_subscriptions")] public int ActiveSubscriptions { get; set; }
        [JsonPropertyName("credit_pack_sales")] public int CreditPackSales { get; set; }
        [JsonPropertyName("credits_granted")] public int CreditsGranted { get; set; }
        [JsonPropertyName("credits_spent")] public int CreditsSpent { get; set; }
        [JsonPropertyName("unused_credit_liability")] public int UnusedCreditLiability { get; set; }
        [JsonPropertyName("simulated_ai_cost_usd")] public decimal SimulatedAiCostUsd { get; set; }
        [JsonPropertyName("estimated_margin_usd")] public decimal EstimatedMarginUsd { get; set; }
        [JsonPropertyName("webhook_failures_24h")] public int WebhookFailures24h { get; set; }

        /// <summary>
        /// Defaults the two string fields exactly as the dashboard row does: whitespace or null
        /// mode becomes "Simulation" and currency becomes "USD". Every other field is copied as-is,
        /// so an absent JSON key reaches the DTO as 0.
        /// </summary>
        public RevenueCreditsSnapshotDto ToDto() => new()
        {
            BillingMode = string.IsNullOrWhiteSpace(BillingMode) ? "Simulation" : BillingMode!,
            CurrencyCode = string.IsNullOrWhiteSpace(CurrencyCode) ? "USD" : CurrencyCode!,
            UsdPerPoint = UsdPerPoint,
            SimulatedAiCostRatio = SimulatedAiCostRatio,
            TotalRevenue = TotalRevenue,
            RevenueToday = RevenueToday,
            Revenue7Days = Revenue7Days,
            Revenue30Days = Revenue30Days,
            PaidUsers = PaidUsers,
            Arppu = Arppu,
            RefundRate = RefundRate,
            ActiveSubscriptions = ActiveSubscriptions,
            CreditPackSales = CreditPackSales,
            CreditsGranted = CreditsGranted,
            CreditsSpent = CreditsSpent,
            UnusedCreditLiability = UnusedCreditLiability,
            SimulatedAiCostUsd = SimulatedAiCostUsd,
            EstimatedMarginUsd = EstimatedMarginUsd,
            WebhookFailures24h = WebhookFailures24h
        };
    }

    /// <summary>
    /// One funnel stage per row. The strings stay nullable, and there is no conversion method here,
    /// so no default is applied to StageKey or Label in this type.
    /// </summary>
    private sealed class AdminFunnelStageRpcRow
    {
        [JsonPropertyName("stage_key")] public string? StageKey { get; set; }
        [JsonPropertyName("label")] public string? Label { get; set; }
        [JsonPropertyName("user_count")] public int UserCount { get; set; }
        /// <summary>
        /// Decimal rate as sent by the RPC; no scaling or rounding is done here.
        /// </summary>
        [JsonPropertyName("conversion_rate")] public decimal ConversionRate { get; set; }
        [JsonPropertyName("drop_off_count")] public int DropOffCount { get; set; }
    }

    /// <summary>
    /// Billing control snapshot row covering webhook health, plan and entitlement counts, wallet
    /// movement, refunds and board limits. It is converted by ToDto below.
    /// </summary>
    private sealed class AdminBillingControlSnapshotRpcRow
    {
        [JsonPropertyName("billing_mode")] public string? BillingMode { get; set; }
        [JsonPropertyName("currency_code")] public string? CurrencyCode { get; set; }
        [JsonPropertyName("dodo_webhook_received_24h")] public int DodoWebhookReceived24h { get; set; }
        [JsonPropertyName("dodo_webhook_failed_24h")] public int DodoWebhookFailed24h { get; set; }
        [JsonPropertyName("dodo_webhook_pending_count")] public int DodoWebhookPendingCount { get; set; }
        /// <summary>
        /// Stays null when the JSON value is null or the key is absent, and ToDto passes it on
        /// unchanged rather than substituting a date.
        /// </summary>
        [JsonPropertyName("dodo_last_success_at")] public DateTime? DodoLastSuccessAt { get; set; }
        [JsonPropertyName("pro_active_users")] public int ProActiveUsers { get; set; }
        [JsonPropertyName("founder_users")] public int FounderUsers { get; set; }
        [JsonPropertyName("credit_only_users")] public int CreditOnlyUsers { get; set; }
        [JsonPropertyName("active_entitlements")] public int ActiveEntitlements { get; set; }
        [JsonPropertyName("grace_entitlements")] public int GraceEntitlements { get; set; }
        [JsonPropertyName("suspended_entitlements")] public int SuspendedEntitlements { get; set; }
        [JsonPropertyName("revoked_entitlements")] public int RevokedEntitlements { get; set; }
        /// <summary>
        /// Wallet and credit figures are int, unlike the decimal money fields in the revenue row.
        /// </summary>
        [JsonPropertyName("total_wallet_balance")] public int TotalWalletBalance { get; set; }
        [JsonPropertyName("credits_granted_today")] public int CreditsGrantedToday { get; set; }
        [JsonPropertyName("credits_spent_today")] public int CreditsSpentToday { get; set; }
        [JsonPropertyName("negative_balance_users")] public int NegativeBalanceUsers { get; set; }
        [JsonPropertyName("refunds_today")] public int RefundsToday { get; set; }
        [JsonPropertyName("revocations_completed_today")] public int RevocationsCompletedToday { get; set; }
        [JsonPropertyName("revocation_failures_today")] public int RevocationFailuresToday { get; set; }
        [JsonPropertyName("manual_reviews_open")] public int ManualReviewsOpen { get; set; }
        [JsonPropertyName("free_users_over_board_limit")] public int FreeUsersOverBoardLimit { get; set; }
        [JsonPropertyName("locked_boards")] public int LockedBoards { get; set; }
        [JsonPropertyName("board_create_blocked_today")] public int BoardCreateBlockedToday { get; set; }
        [JsonPropertyName("pro_users_with_unlimited_boards")] public int ProUsersWithUnlimitedBoards { get; set; }
        [JsonPropertyName("users_near_free_limit")] public int UsersNearFreeLimit { get; set; }

        /// <summary>
        /// Same string defaults as the other snapshot rows ("Simulation" and "USD"). Every count
        /// and the nullable timestamp are copied without change, so a zero in the row stays zero in
        /// the DTO.
        /// </summary>
        public BillingControlSnapshotDto ToDto() => new()
        {
            BillingMode = string.IsNullOrWhiteSpace(BillingMode) ? "Simulation" : BillingMode!,
            CurrencyCode = string.IsNullOrWhiteSpace(CurrencyCode) ? "USD" : CurrencyCode!,
            DodoWebhookReceived24h = DodoWebhookReceived24h,
            DodoWebhookFailed24h = DodoWebhookFailed24h,
            DodoWebhookPendingCount = DodoWebhookPendingCount,
            DodoLastSuccessAt = DodoLastSuccessAt,
            ProActiveUsers = ProActiveUsers,
            FounderUsers = FounderUsers,
            CreditOnlyUsers = CreditOnlyUsers,
            ActiveEntitlements = ActiveEntitlements,
            GraceEntitlements = GraceEntitlements,
            SuspendedEntitlements = SuspendedEntitlements,
            RevokedEntitlements = RevokedEntitlements,
            TotalWalletBalance = TotalWalletBalance,
            CreditsGrantedToday = CreditsGrantedToday,
            CreditsSpentToday = CreditsSpentToday,
            NegativeBalanceUsers = NegativeBalanceUsers,
            RefundsToday = RefundsToday,
            RevocationsCompletedToday = RevocationsCompletedToday,
            RevocationFailuresToday = RevocationFailuresToday,
            ManualReviewsOpen = ManualReviewsOpen,
            FreeUsersOverBoardLimit = FreeUsersOverBoardLimit,
            LockedBoards = LockedBoards,
            BoardCreateBlockedToday = BoardCreateBlockedToday,
            ProUsersWithUnlimitedBoards = ProUsersWithUnlimitedBoards,
            UsersNearFreeLimit = UsersNearFreeLimit
        };
    }

    /// <summary>
    /// Per-user entitlement row that joins plan, status, board limits and capability flags, plus
    /// the user's email.
    /// </summary>
    private sealed class AdminEntitlementRpcRow
    {
        [JsonPropertyName("user_id")] public Guid UserId { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("plan_key")] public string? PlanKey { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("source")] public string? Source { get; set; }
        [JsonPropertyName("source_ref")] public string? SourceRef { get; set; }
        /// <summary>
        /// StartsAt and UpdatedAt are non-nullable, so an absent key leaves DateTime.MinValue
        /// instead of null; only EndsAt can express an open end.
        /// </summary>
        [JsonPropertyName("starts_at")] public DateTime StartsAt { get; set; }
        [JsonPropertyName("ends_at")] public DateTime? EndsAt { get; set; }
        [JsonPropertyName("cloud_board_limit")] public int CloudBoardLimit { get; set; }
        [JsonPropertyName("current_boards")] public int CurrentBoards { get; set; }
        [JsonPropertyName("locked_boards")] public int LockedBoards { get; set; }
        [JsonPropertyName("can_create_board")] public bool CanCreateBoard { get; set; }
        [JsonPropertyName("can_save_board")] public bool CanSaveBoard { get; set; }
        [JsonPropertyName("can_use_managed_ai")] public bool CanUseManagedAi { get; set; }
        [JsonPropertyName("can_generate_image")] public bool CanGenerateImage { get; set; }
        [JsonPropertyName("context_pack_access")] public string? ContextPackAccess { get; set; }
        /// <summary>
        /// Capabilities arrive as raw JSON text and are kept as a string; nothing here parses them.
        /// </summary>
        [JsonPropertyName("capabilities_json")] public string? CapabilitiesJson { get; set; }
        [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Positional construction, so argument order must match the EntitlementDto constructor
        /// parameter order; swapping two string arguments would still compile but put values in the
        /// wrong fields. Null strings get defaults: Email becomes "unknown", PlanKey becomes
        /// "free", Status becomes "active", Source becomes "profile_fallback", ContextPackAccess
        /// becomes "basic" and CapabilitiesJson becomes "{}". SourceRef alone stays nullable.
        /// </summary>
        public EntitlementDto ToDto() => new(
            UserId,
            Email ?? "unknown",
            PlanKey ?? "free",
            Status ?? "active",
            Source ?? "profile_fallback",
            SourceRef,
            StartsAt,
            EndsAt,
            CloudBoardLimit,
            CurrentBoards,
            LockedBoards,
            CanCreateBoard,
            CanSaveBoard,
            CanUseManagedAi,
            CanGenerateImage,
            ContextPackAccess ?? "basic",
            CapabilitiesJson ?? "{}",
            UpdatedAt);
    }

    /// <summary>
    /// Per-user feature-limit row showing how many cloud boards a user has against their limit and
    /// which actions are allowed.
    /// </summary>
    private sealed class AdminFeatureLimitStatusRpcRow
    {
        [JsonPropertyName("user_id")] public Guid UserId { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("plan_key")] public string? PlanKey { get; set; }
        [JsonPropertyName("entitlement_status")] public string? EntitlementStatus { get; set; }
        [JsonPropertyName("cloud_board_count")] public int CloudBoardCount { get; set; }
        [JsonPropertyName("cloud_board_limit")] public int CloudBoardLimit { get; set; }
        [JsonPropertyName("locked_board_count")] public int LockedBoardCount { get; set; }
        [JsonPropertyName("can_create_board")] public bool CanCreateBoard { get; set; }
        [JsonPropertyName("can_save_board")] public bool CanSaveBoard { get; set; }
        [JsonPropertyName("can_use_managed_ai")] public bool CanUseManagedAi { get; set; }
        [JsonPropertyName("can_generate_image")] public bool CanGenerateImage { get; set; }
        /// <summary>
        /// Null when the JSON value is null or the key is absent; ToDto passes it through
        /// unchanged.
        /// </summary>
        [JsonPropertyName("last_blocked_at")] public DateTime? LastBlockedAt { get; set; }

        /// <summary>
        /// Positional, so the order must follow the FeatureLimitStatusDto constructor. Uses the
        /// same fallbacks as the entitlement row: a null Email gives "unknown", a null PlanKey
        /// gives "free" and a null EntitlementStatus gives "active". Counts and flags are copied as
        /// they are.
        /// </summary>
        public FeatureLimitStatusDto ToDto() => new(
            UserId,
            Email ?? "unknown",
            PlanKey ?? "free",
            EntitlementStatus ?? "active",
            CloudBoardCount,
            CloudBoardLimit,
            LockedBoardCount,
            CanCreateBoard,
            CanSaveBoard,
            CanUseManagedAi,
            CanGenerateImage,
            LastBlockedAt);
    }

    /// <summary>
    /// Four credit and webhook totals in a single row; the fields are int and default to 0 when
    /// absent.
    /// </summary>
    private sealed class AdminCreditTotalsRpcRow
    {
        [JsonPropertyName("total_credit_balance")] public int TotalCreditBalance { get; set; }
        [JsonPropertyName("today_credits_granted")] public int TodayCreditsGranted { get; set; }
        [JsonPropertyName("today_credits_spent")] public int TodayCreditsSpent { get; set; }
        [JsonPropertyName("webhook_failed_count")] public int WebhookFailedCount { get; set; }
    }

    /// <summary>
    /// Heavy-user row with activity counts per user. There is no conversion here, so Email may be
    /// null.
    /// </summary>
    private sealed class AdminHeavyUserRpcRow
    {
        [JsonPropertyName("user_id")] public Guid UserId { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("nodes_count")] public int NodesCount { get; set; }
        [JsonPropertyName("boards_count")] public int BoardsCount { get; set; }
        [JsonPropertyName("ai_usage_count")] public int AiUsageCount { get; set; }
        /// <summary>
        /// Non-nullable, so a missing value reads as DateTime.MinValue rather than null.
        /// </summary>
        [JsonPropertyName("last_active_at")] public DateTime LastActiveAt { get; set; }
    }

    /// <summary>
    /// One retention point per row, for a cohort and a week number.
    /// </summary>
    private sealed class AdminCohortRetentionRpcRow
    {
        /// <summary>
        /// The cohort month is kept as text exactly as the RPC returns it; it is not parsed into a
        /// date here.
        /// </summary>
        [JsonPropertyName("cohort_month")] public string? CohortMonth { get; set; }
        [JsonPropertyName("week")] public int Week { get; set; }
        [JsonPropertyName("retention_rate")] public decimal RetentionRate { get; set; }
    }

    /// <summary>
    /// One credit ledger entry per row, with the user's email joined in.
    /// </summary>
    private sealed class AdminRecentCreditLedgerRpcRow
    {
        /// <summary>
        /// The id is long rather than int, so ledger ids above int's range still fit.
        /// </summary>
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("user_id")] public Guid UserId { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        /// <summary>
        /// A signed int, so the same field holds both positive and negative changes.
        /// </summary>
        [JsonPropertyName("delta")] public int Delta { get; set; }
        [JsonPropertyName("reason")] public string? Reason { get; set; }
        [JsonPropertyName("provider")] public string? Provider { get; set; }
        [JsonPropertyName("provider_ref")] public string? ProviderRef { get; set; }
        [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// One aggregate per combination of workload, model tier, model and settlement status returned
    /// by the RPC. Point counts are int and USD figures are decimal.
    /// </summary>
    private sealed class AdminManagedAiMarginSummaryRpcRow
    {
        [JsonPropertyName("workload")] public string? Workload { get; set; }
        [JsonPropertyName("model_tier")] public string? ModelTier { get; set; }
        [JsonPropertyName("model")] public string? Model { get; set; }
        [JsonPropertyName("settlement_status")] public string? SettlementStatus { get; set; }
        [JsonPropertyName("request_count")] public int RequestCount { get; set; }
        [JsonPropertyName("reserved_points")] public int ReservedPoints { get; set; }
        [JsonPropertyName("final_cost_points")] public int FinalCostPoints { get; set; }
        [JsonPropertyName("refunded_points")] public int RefundedPoints { get; set; }
        [JsonPropertyName("extra_spent_points")] public int ExtraSpentPoints { get; set; }
        [JsonPropertyName("shortfall_points")] public int ShortfallPoints { get; set; }
        [JsonPropertyName("provider_cost_usd")] public decimal ProviderCostUsd { get; set; }
        [JsonPropertyName("estimated_revenue_usd")] public decimal EstimatedRevenueUsd { get; set; }
        /// <summary>
        /// Taken as computed by the RPC; this type does not derive it from the revenue and cost
        /// fields.
        /// </summary>
        [JsonPropertyName("estimated_gross_margin_usd")] public decimal EstimatedGrossMarginUsd { get; set; }
    }

    /// <summary>
    /// One refund per row, with the credit effects tied to that refund.
    /// </summary>
    private sealed class AdminRefundReviewRpcRow
    {
        [JsonPropertyName("refund_id")] public string? RefundId { get; set; }
        [JsonPropertyName("payment_id")] public string? PaymentId { get; set; }
        /// <summary>
        /// Nullable, unlike the user ids in the other rows, so a refund row can carry no linked
        /// user.
        /// </summary>
        [JsonPropertyName("user_id")] public Guid? UserId { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        /// <summary>
        /// Decimal amount alongside its own Currency string; no conversion between currencies is
        /// done here.
        /// </summary>
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
        [JsonPropertyName("currency")] public string? Currency { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("credits_granted")] public int CreditsGranted { get; set; }
        [JsonPropertyName("credits_spent")] public int CreditsSpent { get; set; }
        [JsonPropertyName("credits_revoked")] public int CreditsRevoked { get; set; }
        [JsonPropertyName("revocation_status")] public string? RevocationStatus { get; set; }
        /// <summary>
        /// A flag copied from the RPC; nothing in this type derives it from the other fields.
        /// </summary>
        [JsonPropertyName("requires_manual_review")] public bool RequiresManualReview { get; set; }
        [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Per-user activity totals across visits, wallet, payments, boards, AI use and errors.
    /// </summary>
    private sealed class AdminUserActivitySummaryRpcRow
    {
        [JsonPropertyName("user_id")] public Guid UserId { get; set; }
        /// <summary>
        /// Both timestamps are nullable, so a user with no recorded activity or visit keeps null
        /// here instead of a sentinel date.
        /// </summary>
        [JsonPropertyName("last_active_at")] public DateTime? LastActiveAt { get; set; }
        [JsonPropertyName("last_visit_at")] public DateTime? LastVisitAt { get; set; }
        [JsonPropertyName("country")] public string? Country { get; set; }
        [JsonPropertyName("referrer")] public string? Referrer { get; set; }
        [JsonPropertyName("wallet_balance")] public int WalletBalance { get; set; }
        [JsonPropertyName("total_credits_granted")] public int TotalCreditsGranted { get; set; }
        [JsonPropertyName("total_credits_spent")] public int TotalCreditsSpent { get; set; }
        [JsonPropertyName("total_payments_usd")] public decimal TotalPaymentsUsd { get; set; }
        [JsonPropertyName("refund_count")] public int RefundCount { get; set; }
        [JsonPropertyName("active_boards")] public int ActiveBoards { get; set; }
        [JsonPropertyName("ai_asks")] public int AiAsks { get; set; }
        [JsonPropertyName("image_generations")] public int ImageGenerations { get; set; }
        [JsonPropertyName("error_count")] public int ErrorCount { get; set; }
        [JsonPropertyName("ai_failure_count")] public int AiFailureCount { get; set; }
        [JsonPropertyName("visit_count")] public int VisitCount { get; set; }
        [JsonPropertyName("paid_payment_count")] public int PaidPaymentCount { get; set; }

        /// <summary>
        /// Creates a row for the given user with every other field at its default: null timestamps
        /// and strings, and 0 for every count and amount.
        /// </summary>
        public static AdminUserActivitySummaryRpcRow Empty(Guid userId) => new()
        {
            UserId = userId
        };
    }

    /// <summary>
    /// One timeline event per row.
    /// </summary>
    private sealed class AdminUserTimelineRpcRow
    {
        [JsonPropertyName("event_at")] public DateTime EventAt { get; set; }
        [JsonPropertyName("event_type")] public string? EventType { get; set; }
        [JsonPropertyName("description")] public string? Description { get; set; }
        [JsonPropertyName("detail")] public string? Detail { get; set; }

        /// <summary>
        /// Null EventType and Description become empty strings, while Detail is passed on as null.
        /// For example, a row with only event_at set yields an event with that time, two empty
        /// strings and a null detail.
        /// </summary>
        public UserTimelineEventDto ToDto() => new(
            EventAt,
            EventType ?? string.Empty,
            Description ?? string.Empty,
            Detail);
    }

    /// <summary>
    /// Board statistics for a single user. The row has no user id column, so ToAggregate has to be
    /// given the id.
    /// </summary>
    private sealed class AdminUserBoardStatsRpcRow
    {
        [JsonPropertyName("boards_count")] public int BoardsCount { get; set; }
        [JsonPropertyName("total_nodes")] public int TotalNodes { get; set; }
        [JsonPropertyName("text_nodes")] public int TextNodes { get; set; }
        [JsonPropertyName("image_nodes")] public int ImageNodes { get; set; }
        [JsonPropertyName("ai_result_nodes")] public int AiResultNodes { get; set; }
        [JsonPropertyName("clipboard_pastes")] public int ClipboardPastes { get; set; }
        [JsonPropertyName("last_board_updated_at")] public DateTime? LastBoardUpdatedAt { get; set; }

        /// <summary>
        /// Fills in the supplied userId and copies the counts. A null LastBoardUpdatedAt becomes
        /// DateTime.MinValue, so the aggregate always holds a concrete date and "no boards updated"
        /// reads as the earliest possible time.
        /// </summary>
        public UserBoardAggregate ToAggregate(Guid userId) => new()
        {
            UserId = userId,
            BoardsCount = BoardsCount,
            TotalNodes = TotalNodes,
            TextNodes = TextNodes,
            ImageNodes = ImageNodes,
            AiResultNodes = AiResultNodes,
            ClipboardPastes = ClipboardPastes,
            LastBoardUpdatedAt = LastBoardUpdatedAt ?? DateTime.MinValue
        };
    }

    private sealed partial class AdminUserBoardSummaryRpcRow
    {
        /// <summary>
        /// One board per row, identified by its id, with its title and node counts.
        /// </summary>
        [JsonPropertyName("board_id")] public Guid BoardId { get; set; }
        /// <summary>
        /// Nullable, and there is no default applied in this type, so a board without a title
        /// arrives here as null.
        /// </summary>
        [JsonPropertyName("title")] public string? Title { get; set; }
        [JsonPropertyName("total_nodes")] public int TotalNodes { get; set; }
        [JsonPropertyName("text_nodes")] public int TextNodes { get; set; }
    }
}
