/*
 * Loads every admin dashboard dataset in one pass. It starts all database queries at once, waits
 * for them together, then copies the results into component fields and derives the ltd_limit and
 * price stage values from app settings. A loading flag brackets the work, with a render before and
 * after. Any failure is written to the server console and the browser console instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace ZalvoTo.Plugins.Admin.Pages
{
    public partial class Dashboard : ComponentBase
    {
        private async Task LoadDashboardDataAsync()
        {
            // The flag is set and a render requested before any query starts, so the view can
            // reflect loading while the queries run.
            _isLoading = true;
            StateHasChanged();

            try
            {
                // Load current app settings for defaults (e.g., LTD limit)
                var settingsTask = DatabaseService.GetAppSettingsAsync();
                // None of these calls is awaited here, so all queries run concurrently. The total
                // wait is roughly that of the slowest query, not the sum of all of them.
                var overviewTask = DatabaseService.GetAdminDashboardOverviewAsync(days: 30);
                var billingControlTask = DatabaseService.GetBillingControlSnapshotAsync(days: 30);
                var revenueCreditsTask = DatabaseService.GetRevenueCreditsSnapshotAsync(days: 30);
                var signupsTask = DatabaseService.GetDailySignupsAsync(days: 30);
                var dailyRevenueTask = DatabaseService.GetDailyRevenueAsync(days: 30);
                var referrerStatsTask = DatabaseService.GetReferrerStatsAsync(limit: 10);
                var countryStatsTask = DatabaseService.GetCountryStatsAsync(limit: 10);
                var heavyUsersTask = DatabaseService.GetHeavyUsersAsync(limit: 10);
                var goalsTask = DatabaseService.GetActiveGoalsAsync();
                var auditLogsTask = DatabaseService.GetRecentAuditLogsAsync(limit: 20);
                var webhookEventsTask = DatabaseService.GetRecentWebhookEventsAsync(limit: 20);
                var creditLedgerTask = DatabaseService.GetRecentCreditLedgerAsync(limit: 20);
                var managedAiMarginsTask = DatabaseService.GetManagedAiMarginSummaryAsync(days: 30);
                var recentPaymentsTask = DatabaseService.GetRecentPaymentsAsync(limit: 20);
                var billingEventsTask = DatabaseService.GetPaymentEventsAsync(limit: 25, provider: "dodo");
                var entitlementsTask = DatabaseService.GetEntitlementsAsync(limit: 25);
                var refundReviewsTask = DatabaseService.GetRefundReviewsAsync(limit: 25);
                var featureLimitsTask = DatabaseService.GetFeatureLimitStatusAsync(limit: 25);
                var funnelStagesTask = DatabaseService.GetUserFunnelAsync(days: 30);
                var cohortDataTask = DatabaseService.GetCohortRetentionAsync(months: 6);

                // If any task faults, WhenAll throws and control jumps to the catch. None of the
                // fields below is then reassigned, so the dashboard keeps whatever the previous
                // load stored.
                await Task.WhenAll(
                    settingsTask,
                    overviewTask,
                    billingControlTask,
                    revenueCreditsTask,
                    signupsTask,
                    dailyRevenueTask,
                    referrerStatsTask,
                    countryStatsTask,
                    heavyUsersTask,
                    goalsTask,
                    auditLogsTask,
                    webhookEventsTask,
                    creditLedgerTask,
                    managedAiMarginsTask,
                    recentPaymentsTask,
                    billingEventsTask,
                    entitlementsTask,
                    refundReviewsTask,
                    featureLimitsTask,
                    funnelStagesTask,
                    cohortDataTask);

                // Every task has already completed at this point, so these awaits only unwrap the
                // results.
                var settingsDict = await settingsTask;
                _overview = await overviewTask;
                _billingControl = await billingControlTask;
                _revenueCredits = await revenueCreditsTask;
                _signupData = await signupsTask;
                _dailyRevenue = await dailyRevenueTask;
                _referrerStats = await referrerStatsTask;
                _countryStats = await countryStatsTask;
                _heavyUsers = await heavyUsersTask;
                _goals = await goalsTask;
                _auditLogs = await auditLogsTask;
                _webhookEvents = await webhookEventsTask;
                _creditLedger = await creditLedgerTask;
                _managedAiMargins = await managedAiMarginsTask;
                _recentPayments = await recentPaymentsTask;
                _billingEvents = await billingEventsTask;
                _entitlements = await entitlementsTask;
                _refundReviews = await refundReviewsTask;
                _featureLimits = await featureLimitsTask;
                _funnelStages = await funnelStagesTask;
                _cohortData = await cohortDataTask;

                // A missing key yields "100" and parses to 100. A present but unparsable value
                // such as "abc" also ends at 100, while "250" gives 250.
                _ltdLimit = int.TryParse(settingsDict.GetValueOrDefault("ltd_limit", "100"), out var ltd) ? ltd : 100;
                // The editable limit starts equal to the saved one, so the input shows the current
                // value.
                _newLtdLimit = _ltdLimit;
                // Falls back to "STANDARD" only when the key is absent; a stored empty string is
                // kept as is.
                _newPriceStage = settingsDict.GetValueOrDefault("current_price_stage", "STANDARD");

                // Uses local time and is set only on success, so after a failure it still shows
                // the last successful load.
                _lastUpdated = DateTime.Now;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                Console.WriteLine($"[AdminDashboard] LoadDashboardDataAsync error: {ex.Message}");
                await JS.InvokeVoidAsync("console.error", $"Admin dashboard load failed: {ex.Message}");
            }
            finally
            {
                // The finally block runs on both success and failure, so the loading flag is
                // always cleared and the scroll reset is always requested before the final render.
                _isLoading = false;
                _pendingScrollReset = true;
                StateHasChanged();
            }
        }
    }
}
