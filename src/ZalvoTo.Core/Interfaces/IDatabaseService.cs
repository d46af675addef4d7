/*
 * Declares the persistence contract behind boards, vector documents, admin analytics, goals,
 * payments, credits and error logs. Board writes come as full saves plus delta and layout
 * variants, and the Try methods return a bool success flag. Period analytics take a day window or
 * row limit with defaults such as 30 days or 10 to 50 rows.
 */
using ZalvoTo.Core.Models;

namespace ZalvoTo.Core.Interfaces;

public interface IDatabaseService
{
    Task SaveBoardAsync(BoardModel board, bool includeJsonMirror = false);
    /// <summary>
    /// The default implementation returns false without touching storage, so implementers that
    /// don't override it report that the thumbnail was not updated.
    /// </summary>
    public Task<bool> TryUpdateBoardThumbnailAsync(Guid boardId, string thumbnailUrl) => Task.FromResult(false);
    /// <summary>
    /// Returns a bool so the caller learns whether the delta write took effect.
    /// </summary>
    Task<bool> TrySaveBoardDeltaAsync(BoardDeltaModel delta, bool includeJsonMirror = false);
    Task<bool> TrySaveBoardLayoutAsync(Guid boardId, IReadOnlyList<NodeLayoutModel> layout);
    /// <summary>
    /// Stores the last camera coordinates and the last cursor coordinates for a board as separate
    /// values.
    /// </summary>
    Task UpdateBoardViewStateAsync(Guid boardId, double lastCameraX, double lastCameraY, double lastCameraZ,
        double lastCursorX, double lastCursorY);
    Task<BoardModel?> LoadBoardAsync(Guid boardId);
    Task<List<BoardModel>> GetBoardsAsync(Guid userId);
    Task DeleteBoardAsync(Guid boardId);
    Task InitializeAsync();
    Task ResetAllDataAsync();
    Task UpdateBoardTitleAsync(Guid boardId, string newTitle);

    // Vector Search
    Task SaveVectorAsync(Guid boardId, string nodeId, string content, byte[] embeddingBlob);
    Task<List<VectorDocument>> GetVectorsByBoardAsync(Guid boardId);
    Task DeleteVectorAsync(Guid documentId);
    /// <summary>
    /// Null means no vector document is stored for that node id.
    /// </summary>
    Task<Guid?> GetVectorIdByNodeAsync(string nodeId);
    Task<VectorDocument?> GetVectorDocumentAsync(Guid id);
    Task AddVectorDocumentsBatchAsync(List<VectorDocument> docs);
    Task DeleteVectorsByNodeIdAsync(string nodeId);

    // Admin Settings & Analytics
    Task<Dictionary<string, string>> GetAppSettingsAsync();
    Task UpsertSettingAsync(string key, string value, string adminEmail);
    Task<AdminAccessDto?> GetAdminAccessAsync(string email);
    Task<int> GetLtdUserCountAsync();
    Task<int> GetTotalUserCountAsync();
    /// <summary>
    /// The days argument sets the look-back window and is 30 unless the caller passes another
    /// value.
    /// </summary>
    Task<List<DailyStatDto>> GetDailySignupsAsync(int days = 30);
    Task<List<DailyRevenueDto>> GetDailyRevenueAsync(int days = 30);
    Task<List<ReferrerStatDto>> GetReferrerStatsAsync(int limit = 10);
    Task<List<CountryStatDto>> GetCountryStatsAsync(int limit = 10);
    Task<decimal> GetTotalRevenueAsync();
    Task<int> GetTodaySignupCountAsync();
    Task<AdminDashboardOverviewDto> GetAdminDashboardOverviewAsync(int days = 30);
    Task<RevenueCreditsSnapshotDto> GetRevenueCreditsSnapshotAsync(int days = 30);
    Task<List<FunnelStageDto>> GetUserFunnelAsync(int days = 30);
    /// <summary>
    /// One string carries either an email or a user id, and the implementer decides which it is.
    /// </summary>
    Task<UserExplorerDto> GetUserExplorerAsync(string emailOrUserId);
    Task<BillingControlSnapshotDto> GetBillingControlSnapshotAsync(int days = 30);
    Task<List<PaymentEventDto>> GetPaymentEventsAsync(int limit = 50, string? provider = null);
    Task<List<EntitlementDto>> GetEntitlementsAsync(int limit = 50);
    Task<List<RefundReviewDto>> GetRefundReviewsAsync(int limit = 50);
    Task<List<FeatureLimitStatusDto>> GetFeatureLimitStatusAsync(int limit = 50);
    Task LogVisitAsync(string path, string referrer, string sessionId, string country, string deviceType);
    Task LogAuditAsync(string adminEmail, string action, string targetKey, string? oldValue, string? newValue);
    Task<List<AuditLogDto>> GetRecentAuditLogsAsync(int limit = 20);

    // Goal Tracker
    Task<List<GoalDto>> GetActiveGoalsAsync();
    Task CreateGoalAsync(GoalDto goal);
    Task UpdateGoalProgressAsync(Guid goalId, decimal currentValue);

    // Revenue & Payment
    Task RecordPaymentAsync(PaymentDto payment);
    Task<List<PaymentDto>> GetRecentPaymentsAsync(int limit = 20);
    Task<decimal> GetRefundRateAsync(int days = 30);

    // Credit & Webhook
    Task<int> GetTotalCreditBalanceAsync();
    Task<int> GetTodayCreditsGrantedAsync();
    Task<int> GetTodayCreditsSpentAsync();
    Task<int> GetWebhookFailedCountAsync(int hours = 24);
    Task<List<WebhookEventDto>> GetRecentWebhookEventsAsync(int limit = 20);
    Task<List<CreditLedgerEntryDto>> GetRecentCreditLedgerAsync(int limit = 20);
    Task<List<ManagedAiMarginSummaryDto>> GetManagedAiMarginSummaryAsync(int days = 30);
    Task<UserCreditLookupDto?> FindUserCreditAsync(string emailOrUserId);

    // Intelligence & Proxy Analytics
    Task<List<HeavyUserDto>> GetHeavyUsersAsync(int limit = 10);
    Task<List<CohortDataDto>> GetCohortRetentionAsync(int months = 6);
    /// <summary>
    /// A null result means there is no anomaly alert to report.
    /// </summary>
    Task<AnomalyAlertDto?> CheckAnomaliesAsync();

    // Error Logging
    Task LogErrorAsync(string? userId, string errorType, string message, string? stackTrace, string? pageUrl);
}
