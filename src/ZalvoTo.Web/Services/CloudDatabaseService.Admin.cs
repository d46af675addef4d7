/*
 * Serves the admin dashboard and account checks against Supabase: most reads call named Postgres
 * RPCs through shared row, single-row and scalar helpers, passing p_days or p_limit, and map the
 * rows to DTOs. Other methods read or insert tables directly through _supabase.From. Most public
 * methods log failures to the console and return an empty list, zero or a default DTO.
 * GetPaymentEventsAsync, GetEntitlementsAsync and GetFeatureLimitStatusAsync have no catch, so
 * their exceptions reach the caller. EnsureSessionPreparedAsync, ExecuteWithSessionRetryAsync and
 * the two exception classifiers decide when a Supabase session is refreshed and an operation
 * retried.
 */
#nullable enable

using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models.Supabase;
using Supabase;
using Supabase.Postgrest.Exceptions;
using System.Linq;
using System.Text.Json.Serialization;

namespace ZalvoTo.Web.Services;

public partial class CloudDatabaseService : IDatabaseService
{
    /// <summary>
    /// Country rows come from the RPC and are filtered again here; the day window is fixed at 30
    /// whatever limit is passed.
    /// </summary>
    public async Task<List<CountryStatDto>> GetCountryStatsAsync(int limit = 10)
    {
        try
        {
            var rpcRows = await ExecuteRpcRowsAsync<AdminCountryStatRpcRow>(
                "admin_get_country_stats",
                new Dictionary<string, object?>
                {
                    ["p_limit"] = limit,
                    ["p_days"] = 30
                },
                nameof(GetCountryStatsAsync));

            // Blank countries are dropped before Take, so the result can be shorter than limit. If
            // the RPC yields 10 rows and one has a blank country, 9 come back. The filter is also
            // what makes the Country! in the projection safe.
            return rpcRows
                .Where(x => !string.IsNullOrWhiteSpace(x.Country))
                .OrderByDescending(x => x.VisitCount)
                .Take(limit)
                .Select(x => new CountryStatDto(x.Country!, x.VisitCount, x.UniqueUsers))
                .ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetCountryStatsAsync error: {ex.Message}");
            return new List<CountryStatDto>();
        }
    }

    public async Task<decimal> GetTotalRevenueAsync()
    {
        try
        {
            // Revenue and today's signups both come from the same basic-counts helper. Each passes
            // its own name as the operation label, and a null result becomes zero.
            var counts = await GetAdminBasicCountsAsync(nameof(GetTotalRevenueAsync));
            return counts?.TotalRevenue ?? 0m;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetTotalRevenueAsync error: {ex.Message}");
            return 0m;
        }
    }

    public async Task<int> GetTodaySignupCountAsync()
    {
        try
        {
            // A null counts row gives 0, so a caller cannot tell "no data" from "no signups".
            var counts = await GetAdminBasicCountsAsync(nameof(GetTodaySignupCountAsync));
            return counts?.TodaySignups ?? 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetTodaySignupCountAsync error: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// Returns whether the caller may proceed. Without a coordinator, an authenticated user is
    /// required only when ResolveEffectiveUserId(Guid.Empty) yields a non-empty id. Otherwise it
    /// returns true. With refreshFirst, a session that expires within two minutes is refreshed
    /// before the caller goes on, instead of in the background.
    /// </summary>
    private async Task<bool> EnsureSessionPreparedAsync(bool requireAuthenticatedUser = false, bool refreshFirst = false)
    {
        if (_sessionCoordinator is null)
        {
            return requireAuthenticatedUser
                ? ResolveEffectiveUserId(Guid.Empty) != Guid.Empty
                : true;
        }

        try
        {
            var session = _supabase.Auth.CurrentSession;
            // Refresh happens only for a usable session that is close to expiry. A session
            // expiring 90 seconds from now is refreshed here, while one expiring in 5 minutes is
            // left to EnsureSessionAsync. The refresh result is ignored because EnsureSessionAsync
            // decides the return value.
            if (refreshFirst && AuthSessionProbe.IsUsable(session) && AuthSessionProbe.Expiry(session) <= DateTimeOffset.UtcNow.AddMinutes(2))
            {
                await _sessionCoordinator.RefreshSessionAsync(requireAuthenticatedUser);
            }

            return await _sessionCoordinator.EnsureSessionAsync(requireAuthenticatedUser);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] Failed to prepare Supabase session: {ex.Message}");
            // When preparation throws, callers that do not need a signed-in user still proceed,
            // and those that do are refused.
            return !requireAuthenticatedUser;
        }
    }

    /// <summary>
    /// Runs the operation and, on an expired-token error, refreshes the session and runs it exactly
    /// once more. A failure on the second attempt propagates unchanged, so an operation is never
    /// run more than twice. allowMutation false leaves the session as it is (no refresh, no retry);
    /// treatRowLevelSecurityAsSessionIssue false lets a row-level security denial propagate
    /// instead of being retried as an expired session.
    /// </summary>
    private async Task<T> ExecuteWithSessionRetryAsync<T>(
        Func<Task<T>> operation,
        string operationName,
        bool requireSession = true,
        bool sessionAlreadyPrepared = false,
        bool allowMutation = true,
        bool treatRowLevelSecurityAsSessionIssue = true)
    {
        // Callers that already ran EnsureSessionPreparedAsync pass sessionAlreadyPrepared to avoid
        // a second preparation round trip.
        var hasPreparedSession = sessionAlreadyPrepared;

        // Preparation uses requireSession as the authenticated-user requirement and never asks for
        // an up-front refresh.
        if (!hasPreparedSession && !await EnsureSessionPreparedAsync(requireSession))
        {
            // A refused preparation surfaces as InvalidOperationException carrying the sign-in
            // message, before the operation has run at all.
            throw new InvalidOperationException(GetReauthenticationMessage());
        }

        try
        {
            // The exception filter below runs before the stack unwinds, so an exception that fails
            // it propagates unchanged. This covers every error when no coordinator exists.
            return await operation();
        }
        catch (Exception ex) when (allowMutation && _sessionCoordinator is not null &&
                                   (IsExpiredJwtException(ex) || (treatRowLevelSecurityAsSessionIssue && IsRowLevelSecurityDenial(ex))))
        {
            Console.WriteLine($"[CloudDatabaseService] {operationName} auth error; refreshing Supabase session and retrying once: {ex.Message}");

            if (!await _sessionCoordinator.RefreshSessionAsync(requireSession))
            {
                // The original database exception is kept as the inner exception, so its details
                // survive when the refresh fails.
                throw new InvalidOperationException(GetReauthenticationMessage(), ex);
            }

            // The second attempt sits outside the try, so its exceptions are not caught here
            // again.
            return await operation();
        }
    }

    private static bool IsExpiredJwtException(Exception ex)
    {
        // Only Postgrest errors are classified, so network or serialization exceptions never
        // trigger a refresh and retry.
        if (ex is not PostgrestException pex)
        {
            return false;
        }

        // Null Message or Content is replaced by an empty string so the Contains checks below
        // cannot throw.
        var message = pex.Message ?? string.Empty;
        var content = pex.Content ?? string.Empty;

        // A 401 status is enough on its own. Otherwise any of the listed texts in either the
        // message or the response body counts, compared without regard to case.
        return pex.StatusCode == 401 ||
               message.Contains("JWT expired", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("\"PGRST303\"", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("\"code\":\"PGRST303\"", StringComparison.OrdinalIgnoreCase) ||
               content.Contains("JWT expired", StringComparison.OrdinalIgnoreCase) ||
               content.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase) ||
               content.Contains("\"PGRST303\"", StringComparison.OrdinalIgnoreCase) ||
               content.Contains("\"code\":\"PGRST303\"", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A row-level security denial (SQL state 42501) is what a request sent with a stale or
    /// anonymous token meets on a user-owned table.
    /// </summary>
    private static bool IsRowLevelSecurityDenial(Exception ex)
    {
        if (ex is not PostgrestException pex)
        {
            return false;
        }

        // Message and Content are joined into one string so a single search covers both.
        // Interpolating a null part yields an empty segment.
        var text = $"{pex.Message}\n{pex.Content}";
        // The SQL state is matched exactly, while the descriptive text is matched without regard
        // to case.
        return text.Contains("42501", StringComparison.Ordinal) ||
               text.Contains("row-level security", StringComparison.OrdinalIgnoreCase);
    }

    private static string GetReauthenticationMessage()
    {
        return "Your cloud session expired. Please sign in again.";
    }

    private static CloudFeatureAccessSnapshot CreateSignedOutAccessSnapshot(string? denialReason = null)
    {
        // Every capability is false and the board limit is 0. The default reason applies only when
        // the caller passes null.
        return new CloudFeatureAccessSnapshot
        {
            UserId = Guid.Empty,
            CanCreateBoard = false,
            CanUseManagedAi = false,
            CanGenerateImage = false,
            CanUseContextPack = false,
            CloudBoardLimit = 0,
            DenialReason = denialReason ?? "Sign in to use cloud projects."
        };
    }

    public async Task<AdminDashboardOverviewDto> GetAdminDashboardOverviewAsync(int days = 30)
    {
        try
        {
            var result = await ExecuteSingleRpcRowAsync<AdminDashboardOverviewRpcRow>(
                "admin_get_launch_overview",
                new Dictionary<string, object?>
                {
                    ["p_days"] = days
                },
                nameof(GetAdminDashboardOverviewAsync));

            // A missing row becomes a default DTO, the same value the catch returns, so an empty
            // result and a failure look alike to the caller.
            return result?.ToDto() ?? new AdminDashboardOverviewDto();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetAdminDashboardOverviewAsync error: {ex.Message}");
            return new AdminDashboardOverviewDto();
        }
    }

    public async Task<RevenueCreditsSnapshotDto> GetRevenueCreditsSnapshotAsync(int days = 30)
    {
        try
        {
            var result = await ExecuteSingleRpcRowAsync<AdminRevenueCreditsSnapshotRpcRow>(
                "admin_get_revenue_credits_snapshot",
                new Dictionary<string, object?>
                {
                    ["p_days"] = days
                },
                nameof(GetRevenueCreditsSnapshotAsync));

            // Like the overview, a null row and a thrown error both yield a freshly constructed
            // snapshot.
            return result?.ToDto() ?? new RevenueCreditsSnapshotDto();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetRevenueCreditsSnapshotAsync error: {ex.Message}");
            return new RevenueCreditsSnapshotDto();
        }
    }

    public async Task<List<FunnelStageDto>> GetUserFunnelAsync(int days = 30)
    {
        try
        {
            var rpcRows = await ExecuteRpcRowsAsync<AdminFunnelStageRpcRow>(
                "admin_get_user_funnel",
                new Dictionary<string, object?>
                {
                    ["p_days"] = days
                },
                nameof(GetUserFunnelAsync));

            // Stages keep the order the RPC returns; nothing is sorted here. Null keys and labels
            // become empty strings, while counts and rates pass through unchanged.
            return rpcRows
                .Select(x => new FunnelStageDto(
                    x.StageKey ?? string.Empty,
                    x.Label ?? string.Empty,
                    x.UserCount,
                    x.ConversionRate,
                    x.DropOffCount))
                .ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetUserFunnelAsync error: {ex.Message}");
            return new List<FunnelStageDto>();
        }
    }

    public async Task<BillingControlSnapshotDto> GetBillingControlSnapshotAsync(int days = 30)
    {
        try
        {
            var result = await ExecuteSingleRpcRowAsync<AdminBillingControlSnapshotRpcRow>(
                "admin_get_billing_control_snapshot",
                new Dictionary<string, object?>
                {
                    ["p_days"] = days
                },
                nameof(GetBillingControlSnapshotAsync));

            // A null row and a failure both give a default billing snapshot.
            return result?.ToDto() ?? new BillingControlSnapshotDto();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetBillingControlSnapshotAsync error: {ex.Message}");
            return new BillingControlSnapshotDto();
        }
    }

    public async Task<List<PaymentEventDto>> GetPaymentEventsAsync(int limit = 50, string? provider = null)
    {
        // provider is forwarded to the fetch helper for filtering. The sort and the limit are
        // applied again here, so the output is newest-first by ReceivedAt and at most limit long,
        // whatever order the helper returns.
        var events = await TryGetPaymentWebhookEventsAsync(limit, provider);
        return events.OrderByDescending(x => x.ReceivedAt)
            .Take(limit)
            .Select(MapPaymentEvent)
            .ToList();
    }

    public async Task<List<EntitlementDto>> GetEntitlementsAsync(int limit = 50)
    {
        // With no try/catch, an RPC failure propagates to the caller instead of producing an empty
        // list.
        var rpcRows = await ExecuteRpcRowsAsync<AdminEntitlementRpcRow>(
            "admin_get_entitlements",
            new Dictionary<string, object?>
            {
                ["p_limit"] = limit
            },
            nameof(GetEntitlementsAsync));

        return rpcRows
            .Select(x => x.ToDto())
            .ToList();
    }

    public async Task<List<RefundReviewDto>> GetRefundReviewsAsync(int limit = 50)
    {
        try
        {
            var rows = await ExecuteRpcRowsAsync<AdminRefundReviewRpcRow>(
                "admin_get_refund_reviews",
                new Dictionary<string, object?>
                {
                    ["p_limit"] = limit
                },
                nameof(GetRefundReviewsAsync));

            // Missing text gets defaults: currency "USD", status and revocation status "pending",
            // and empty strings for the ids. UserId and Email pass through, possibly null.
            return rows.Select(row => new RefundReviewDto(
                row.RefundId ?? string.Empty,
                row.PaymentId ?? string.Empty,
                row.UserId,
                row.Email,
                row.Amount,
                row.Currency ?? "USD",
                row.Status ?? "pending",
                row.CreditsGranted,
                row.CreditsSpent,
                row.CreditsRevoked,
                row.RevocationStatus ?? "pending",
                row.RequiresManualReview,
                row.CreatedAt))
                .ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetRefundReviewsAsync error: {ex.Message}");
            return new List<RefundReviewDto>();
        }
    }

    public async Task<List<FeatureLimitStatusDto>> GetFeatureLimitStatusAsync(int limit = 50)
    {
        // Like GetEntitlementsAsync, failures here are not caught and reach the caller.
        var rpcRows = await ExecuteRpcRowsAsync<AdminFeatureLimitStatusRpcRow>(
            "admin_get_feature_limit_status",
            new Dictionary<string, object?>
            {
                ["p_limit"] = limit
            },
            nameof(GetFeatureLimitStatusAsync));

        return rpcRows
            .Select(x => x.ToDto())
            .ToList();
    }

    public async Task LogVisitAsync(string path, string? referrer, string? sessionId, string? country, string? deviceType)
    {
        try
        {
            // The row id and UTC timestamp are generated client-side. Any insert error is caught
            // below, so a failed visit log never reaches the caller.
            await _supabase.From<VisitLogDto>().Insert(new VisitLogDto
            {
                Id = Guid.NewGuid(),
                Path = path,
                Referrer = referrer,
                SessionId = sessionId,
                Country = country,
                DeviceType = deviceType,
                CreatedAt = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] LogVisitAsync error: {ex.Message}");
        }
    }

    public async Task LogAuditAsync(string adminEmail, string action, string? targetKey, string? oldValue, string? newValue)
    {
        try
        {
            // Audit entries are insert-only here. A failed insert is logged to the console and
            // otherwise lost, so the calling admin action still completes.
            await _supabase.From<AuditLogSupabaseDto>().Insert(new AuditLogSupabaseDto
            {
                Id = Guid.NewGuid(),
                AdminEmail = adminEmail,
                Action = action,
                TargetKey = targetKey,
                OldValue = oldValue,
                NewValue = newValue,
                CreatedAt = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] LogAuditAsync error: {ex.Message}");
        }
    }

    public async Task<List<AuditLogDto>> GetRecentAuditLogsAsync(int limit = 20)
    {
        try
        {
            // Ordering and the limit are applied server-side, so only the newest limit entries are
            // transferred.
            var response = await _supabase.From<AuditLogSupabaseDto>()
                .Order(x => x.CreatedAt, Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(limit)
                .Get();

            return response.Models.Select(x => new AuditLogDto(x.Id, x.AdminEmail, x.Action, x.TargetKey, x.OldValue, x.NewValue, x.CreatedAt)).ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetRecentAuditLogsAsync error: {ex.Message}");
            return new List<AuditLogDto>();
        }
    }

    public async Task<List<GoalDto>> GetActiveGoalsAsync()
    {
        try
        {
            // Only active goals are fetched, in no particular order since no Order clause is
            // applied.
            var response = await _supabase.From<GoalSupabaseDto>()
                .Where(x => x.IsActive == true)
                .Get();

            // The stored deadline is cut to its date, dropping any time of day. A null deadline
            // stays null.
            return response.Models.Select(x => new GoalDto(x.Id, x.Name, x.TargetType, x.TargetValue, x.CurrentValue, x.Deadline is null ? null : DateOnly.FromDateTime(x.Deadline.Value), x.IsActive)).ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetActiveGoalsAsync error: {ex.Message}");
            return new List<GoalDto>();
        }
    }

    public async Task CreateGoalAsync(GoalDto goal)
    {
        try
        {
            var dto = new GoalSupabaseDto
            {
                Id = goal.Id ?? Guid.NewGuid(),
                Name = goal.Name,
                TargetType = goal.TargetType,
                TargetValue = goal.TargetValue,
                CurrentValue = goal.CurrentValue,
                Deadline = goal.Deadline?.ToDateTime(TimeOnly.MinValue),
                IsActive = goal.IsActive,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            await _supabase.From<GoalSupabaseDto>().Insert(dto);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] CreateGoalAsync error: {ex.Message}");
        }
    }

    public async Task UpdateGoalProgressAsync(Guid goalId, decimal currentValue)
    {
        try
        {
            // The narrower update model lets the statement set just the progress value and the
            // update time, leaving other goal columns alone.
            var updateTable = _supabase.From<GoalProgressUpdateDto>();
            // The filter compares the id column against the Guid's string form. Errors are logged
            // and swallowed, so the caller cannot tell whether a row changed.
            await updateTable
                .Filter("id", Supabase.Postgrest.Constants.Operator.Equals, goalId.ToString())
                .Set(x => x.CurrentValue, currentValue)
                .Set(x => x.UpdatedAt, DateTime.UtcNow)
                .Update();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] UpdateGoalProgressAsync error: {ex.Message}");
        }
    }

    public async Task RecordPaymentAsync(PaymentDto payment)
    {
        try
        {
            await _supabase.From<PaymentSupabaseDto>().Insert(new PaymentSupabaseDto
            {
                Id = payment.Id,
                UserId = payment.UserId,
                Email = payment.Email,
                Amount = payment.Amount,
                Currency = payment.Currency,
                Status = payment.Status,
                Provider = payment.Provider ?? "manual",
                PlanType = payment.PlanType,
                RefundReason = payment.RefundReason,
                Country = payment.Country,
                CreatedAt = payment.CreatedAt
            });
            // Both invalidations run only after Insert returns normally; a thrown insert skips
            // them through the catch.
            InvalidateAdminBasicCountsCache();
            InvalidateAdminCreditTotalsCache();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] RecordPaymentAsync error: {ex.Message}");
        }
    }

    public async Task<List<PaymentDto>> GetRecentPaymentsAsync(int limit = 20)
    {
        try
        {
            var response = await _supabase.From<PaymentSupabaseDto>()
                .Order(x => x.CreatedAt, Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(limit)
                .Get();

            // Rows map positionally into PaymentDto, whose constructor takes Provider last, unlike
            // the insert above.
            return response.Models.Select(x => new PaymentDto(x.Id, x.UserId, x.Email, x.Amount, x.Currency, x.Status, x.PlanType, x.RefundReason, x.Country, x.CreatedAt, x.Provider)).ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetRecentPaymentsAsync error: {ex.Message}");
            return new List<PaymentDto>();
        }
    }

    public async Task<decimal> GetRefundRateAsync(int days = 30)
    {
        try
        {
            // A thrown RPC error returns 0, which looks the same to callers as a real zero refund
            // rate.
            return await ExecuteRpcScalarAsync<decimal>(
                "admin_get_refund_rate",
                new Dictionary<string, object?>
                {
                    ["p_days"] = days
                },
                nameof(GetRefundRateAsync));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetRefundRateAsync error: {ex.Message}");
            return 0m;
        }
    }

    public async Task<AdminAccessDto> GetAdminAccessAsync(string email)
    {
        var normalized = (email ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new AdminAccessDto(string.Empty, false, "none", "No signed-in email.");
        }

        try
        {
            // The match is an exact equality on the normalized email, and only the first matching
            // row is used.
            var response = await _supabase.From<AdminAllowlistSupabaseDto>()
                .Where(x => x.Email == normalized)
                .Get();

            var admin = response.Models.FirstOrDefault();
            if (admin is not null)
            {
                return new AdminAccessDto(
                    normalized,
                    true,
                    string.IsNullOrWhiteSpace(admin.Role) ? "admin" : admin.Role!,
                    admin.Note);
            }
        }
        catch (Exception ex)
        {
            // A lookup error is only logged; execution falls through to the not-allowlisted
            // result, so a failure denies access in the same way as a missing entry.
            Console.WriteLine($"[CloudDatabaseService] GetAdminAccessAsync error: {ex.Message}");
        }

        return new AdminAccessDto(normalized, false, "none", "Email is not allowlisted.");
    }

    public async Task<int> GetTotalCreditBalanceAsync()
    {
        try
        {
            // The four credit and webhook figures share one totals helper, and a null totals row
            // becomes zero.
            var totals = await GetAdminCreditTotalsAsync(nameof(GetTotalCreditBalanceAsync));
            return totals?.TotalCreditBalance ?? 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetTotalCreditBalanceAsync error: {ex.Message}");
            return 0;
        }
    }

    public async Task<int> GetTodayCreditsGrantedAsync()
    {
        try
        {
            var totals = await GetAdminCreditTotalsAsync(nameof(GetTodayCreditsGrantedAsync));
            return totals?.TodayCreditsGranted ?? 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetTodayCreditsGrantedAsync error: {ex.Message}");
            return 0;
        }
    }

    public async Task<int> GetTodayCreditsSpentAsync()
    {
        try
        {
            var totals = await GetAdminCreditTotalsAsync(nameof(GetTodayCreditsSpentAsync));
            return totals?.TodayCreditsSpent ?? 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetTodayCreditsSpentAsync error: {ex.Message}");
            return 0;
        }
    }

    public async Task<int> GetWebhookFailedCountAsync(int hours = 24)
    {
        try
        {
            // Only the webhook count passes a window, in hours (default 24), to the totals helper;
            // the other credit figures use its default.
            var totals = await GetAdminCreditTotalsAsync(nameof(GetWebhookFailedCountAsync), hours);
            return totals?.WebhookFailedCount ?? 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetWebhookFailedCountAsync error: {ex.Message}");
            return 0;
        }
    }
}
