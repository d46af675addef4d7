using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Plugins.Admin.Pages
{
    public partial class Dashboard : ComponentBase
    {
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private IAuthService AuthService { get; set; } = default!;
        [Inject] private IDatabaseService DatabaseService { get; set; } = default!;

        /// <summary>
        /// Each Key is the value SetActiveTab stores in _activeTab, so it must stay unique.
        /// </summary>
        private readonly (string Key, string Label, string Icon)[] _tabs =
        {
            ("overview", "개요", "fa-solid fa-gauge-high"),
            ("billing", "결제 제어", "fa-solid fa-tower-broadcast"),
            ("entitlements", "권한", "fa-solid fa-id-card"),
            ("dodo", "Dodo 이벤트", "fa-solid fa-plug-circle-check"),
            ("refunds", "환불 및 회수", "fa-solid fa-rotate-left"),
            ("credits", "크레딧 운영", "fa-solid fa-wallet"),
            ("limits", "기능 제한", "fa-solid fa-lock"),
            ("funnel", "사용자 퍼널", "fa-solid fa-filter-circle-dollar"),
            ("explorer", "사용자 탐색기", "fa-solid fa-user-group"),
            ("audit", "감사 로그", "fa-solid fa-shield-halved")
        };

        private bool _pendingScrollReset = true;
        private string _activeTab = "overview";
        private string _userExplorerQuery = string.Empty;
        private DateTime _lastUpdated = DateTime.Now;

        private int _ltdLimit = 100;
        private int _newLtdLimit = 100;
        private string _newPriceStage = "STANDARD";

        private AdminAccessDto _adminAccess = new AdminAccessDto(string.Empty, false, "none", null);
        private AdminDashboardOverviewDto _overview = new();
        private BillingControlSnapshotDto _billingControl = new();
        private RevenueCreditsSnapshotDto _revenueCredits = new();
        private List<DailyStatDto> _signupData = new();
        private List<DailyRevenueDto> _dailyRevenue = new();
        private List<ReferrerStatDto> _referrerStats = new();
        private List<CountryStatDto> _countryStats = new();
        private List<HeavyUserDto> _heavyUsers = new();
        private List<GoalDto> _goals = new();
        private List<AuditLogDto> _auditLogs = new();
        private List<WebhookEventDto> _webhookEvents = new();
        private List<CreditLedgerEntryDto> _creditLedger = new();
        private List<ManagedAiMarginSummaryDto> _managedAiMargins = new();
        private List<PaymentDto> _recentPayments = new();
        private List<PaymentEventDto> _billingEvents = new();
        private List<EntitlementDto> _entitlements = new();
        private List<RefundReviewDto> _refundReviews = new();
        private List<FeatureLimitStatusDto> _featureLimits = new();
        private List<FunnelStageDto> _funnelStages = new();
        private List<CohortDataDto> _cohortData = new();

        private bool _isAdmin;
        private bool _isSaving;
        private bool _isSearchingUser;
        private bool _hasSearchedUser;
        private string? _accessDeniedMessage;
        private UserExplorerDto? _userExplorer;

        protected override async Task OnInitializedAsync()
        {
            await ResolveAdminAccessAsync();
            // Dashboard data is fetched only after admin access is confirmed. Non-admins keep the
            // empty defaults.
            if (_isAdmin)
                await LoadDashboardDataAsync();
        }

        /// <summary>
        /// firstRender is ignored. The reset is driven only by _pendingScrollReset, so it runs once
        /// after the first render where JS interop succeeds.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!_pendingScrollReset)
                return;

            try
            {
                // The flag is cleared before the awaits so renders that happen while the JS calls
                // are pending don't start a second reset. The catch sets it back so a later render
                // retries, for example when JS interop isn't available yet.
                _pendingScrollReset = false;
                await JS.InvokeVoidAsync("scrollTo", 0, 0);
                await JS.InvokeVoidAsync("eval", "document.documentElement.scrollTop = 0; document.body.scrollTop = 0; document.querySelector('main')?.scrollTo?.(0, 0);");
            }
            catch
            {
                _pendingScrollReset = true;
            }
        }

        private async Task ResolveAdminAccessAsync()
        {
            try
            {
                var auth = await AuthService.GetCurrentUserAsync();
                // An empty or blank email still goes to the allow-list lookup. The denial message
                // below then asks the user to sign in instead of naming the account.
                _adminAccess = await DatabaseService.GetAdminAccessAsync(auth.Email);
                _isAdmin = _adminAccess.IsAllowed;
                _accessDeniedMessage = _isAdmin
                    ? null
                    : string.IsNullOrWhiteSpace(auth.Email)
                        ? "관리자 대시보드를 열기 전에 먼저 로그인해 주세요."
                        : $"'{auth.Email}' 계정은 관리자 허용 목록에 없습니다.";
            }
            catch (Exception ex)
            {
                // On any lookup failure the access record is reset, so a partly resolved result
                // can never leave _isAdmin true.
                _adminAccess = new AdminAccessDto(string.Empty, false, "none", null);
                _isAdmin = false;
                _accessDeniedMessage = $"관리자 접근 권한을 확인하지 못했습니다. {ex.Message}";
            }
        }

#if DASHBOARD_OLDER_LOADER // Older version of LoadDashboardDataAsync (Dashboard.DataLoading.razor.cs); kept out.
        private async Task LoadDashboardDataAsync()
        {
            try
            {
                var settings = await DatabaseService.GetSettingsAsync();
                _overview = await DatabaseService.GetAdminDashboardOverviewAsync(30);
                _billingControl = await DatabaseService.GetBillingControlSnapshotAsync();
                _revenueCredits = await DatabaseService.GetRevenueCreditsSnapshotAsync();
                _signupData = await DatabaseService.GetDailySignupsAsync(30);
                _dailyRevenue = await DatabaseService.GetDailyRevenueAsync(30);
                _referrerStats = await DatabaseService.GetReferrerStatsAsync();
                _countryStats = await DatabaseService.GetCountryStatsAsync();
                _heavyUsers = await DatabaseService.GetHeavyUsersAsync();
                _goals = await DatabaseService.GetGoalsAsync();
                _auditLogs = await DatabaseService.GetAuditLogsAsync(20);
                _webhookEvents = await DatabaseService.GetWebhookEventsAsync(10);
                _creditLedger = await DatabaseService.GetCreditLedgerEntriesAsync(12);
                _managedAiMargins = await DatabaseService.GetManagedAiMarginSummaryAsync();
                _recentPayments = await DatabaseService.GetRecentPaymentsAsync(12);
                _billingEvents = await DatabaseService.GetBillingEventsAsync(12);
                _entitlements = await DatabaseService.GetEntitlementsAsync(12);
                _refundReviews = await DatabaseService.GetRefundReviewsAsync(12);
                _featureLimits = await DatabaseService.GetFeatureLimitsAsync();
                _funnelStages = await DatabaseService.GetFunnelStagesAsync(30);
                _cohortData = await DatabaseService.GetCohortDataAsync(12);

                // The limit is overwritten only when the stored value parses as an int. A missing
                // or malformed setting leaves the previous value, which is 100 on first load.
                if (settings.TryGetValue("ltd_limit", out var savedLimit) && int.TryParse(savedLimit, out var parsedLimit))
                {
                    _ltdLimit = parsedLimit;
                    _newLtdLimit = parsedLimit;
                }

                // A missing stage setting keeps "STANDARD" or whatever was last loaded.
                if (settings.TryGetValue("current_price_stage", out var stage))
                    _newPriceStage = stage;

                _lastUpdated = DateTime.Now;
            }
            finally
            {
                // StateHasChanged runs in finally so the UI re-renders even when one of the loads
                // throws. The exception still propagates to the caller, and fields assigned before
                // the failure keep their new values.
                StateHasChanged();
            }
        }
#endif

        private async Task SearchUserExplorerAsync()
        {
            // A blank query clears the previous result but still counts as a search, so the "no
            // result" state can show.
            if (string.IsNullOrWhiteSpace(_userExplorerQuery))
            {
                _userExplorer = null;
                _hasSearchedUser = true;
                return;
            }

            _isSearchingUser = true;
            StateHasChanged();
            try
            {
                // The query is trimmed before lookup, while the blank check above already treats
                // whitespace-only input as empty.
                _userExplorer = await DatabaseService.GetUserExplorerAsync(_userExplorerQuery.Trim());
                _hasSearchedUser = true;
            }
            finally
            {
                _isSearchingUser = false;
                StateHasChanged();
            }
        }

        private async Task SaveSettingsAsync()
        {
            _isSaving = true;
            StateHasChanged();
            try
            {
                // Both settings are written one after the other. If the second write fails, the
                // limit is already saved and the catch reports a single error.
                await DatabaseService.UpsertSettingAsync("ltd_limit", _newLtdLimit.ToString(), _adminAccess.Email);
                await DatabaseService.UpsertSettingAsync("current_price_stage", _newPriceStage, _adminAccess.Email);
                // This sets the limit locally before the reload. The reload then replaces it with
                // the stored value if that parses.
                _ltdLimit = _newLtdLimit;
                await LoadDashboardDataAsync();
                await JS.InvokeVoidAsync("alert", "설정을 저장했습니다.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[AdminDashboard] SaveSettingsAsync error: {ex.Message}");
                await JS.InvokeVoidAsync("alert", "설정을 저장하는 중 오류가 발생했습니다.");
            }
            finally
            {
                _isSaving = false;
                StateHasChanged();
            }
        }

        private async Task EmergencyCloseAsync()
        {
            // Nothing is written unless the browser confirm dialog returns true.
            var ok = await JS.InvokeAsync<bool>("confirm", "정말로 판매를 중지하시겠습니까?\n\n모든 결제가 즉시 차단됩니다.");
            if (!ok)
                return;

            // The dropdown value is set first so the page shows CLOSED even if the stored stage
            // can't be read back. Failures from the write or the reload are not caught here.
            _newPriceStage = "CLOSED";
            await DatabaseService.UpsertSettingAsync("current_price_stage", "CLOSED", _adminAccess.Email);
            await LoadDashboardDataAsync();
        }

        private void SetActiveTab(string key) => _activeTab = key;
        private void GoHome() => Navigation.NavigateTo("/", forceLoad: false);

        /// <summary>
        /// Shows at most one decimal, so 12.0 becomes "12%" and 12.34 becomes "12.3%".
        /// </summary>
        private string FormatPercent(decimal value) => $"{value:0.#}%";
        /// <summary>
        /// Zero counts as non-negative and shows as "+0P".
        /// </summary>
        private string FormatPoints(int delta) => delta < 0 ? $"{delta:N0}P" : $"+{delta:N0}P";
        private string FormatCurrency(decimal? amount, string currency)
        {
            if (amount is null)
                return "-";

            // An empty currency falls back to the billing snapshot's code. Any other code is
            // upper-cased.
            var code = string.IsNullOrWhiteSpace(currency)
                ? _billingControl.CurrencyCode
                : currency.ToUpperInvariant();
            return $"${amount.Value:N2} {code}";
        }
        /// <summary>
        /// Limits of 999999 or more display as unlimited.
        /// </summary>
        private string FormatBoardLimit(int limit) => limit >= 999999 ? "무제한" : limit.ToString("N0");
        private string FormatCapability(bool enabled) => enabled ? "허용" : "차단";
        private string FormatDate(DateTime? value) => value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "-";

        private string GetStageConversion(string stageKey)
        {
            // Stage keys match case-insensitively. With duplicate keys, the first match wins.
            var stage = _funnelStages.FirstOrDefault(x => string.Equals(x.StageKey, stageKey, StringComparison.OrdinalIgnoreCase));
            return stage is null ? "-" : FormatPercent(stage.ConversionRate);
        }

        private string GetRelativeConversion(string stageKey, string baseStageKey)
        {
            var stage = _funnelStages.FirstOrDefault(x => string.Equals(x.StageKey, stageKey, StringComparison.OrdinalIgnoreCase));
            var baseStage = _funnelStages.FirstOrDefault(x => string.Equals(x.StageKey, baseStageKey, StringComparison.OrdinalIgnoreCase));
            if (stage is null || baseStage is null || baseStage.UserCount <= 0)
                return "-";

            // The rate is relative to the base stage's user count, rounded to one decimal. For
            // example, 45 users against a base of 300 gives 15.0%. A base of zero or less returns
            // "-" to avoid dividing by zero.
            var value = Math.Round((decimal)stage.UserCount / baseStage.UserCount * 100m, 1);
            return FormatPercent(value);
        }

        private string TruncateEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return "알 수 없음";

            // Emails of 28 characters or fewer are shown whole.
            if (email.Length <= 28)
                return email;

            var at = email.IndexOf('@');
            // When the local part is 1 to 18 characters, the domain is replaced with "@...".
            // Otherwise the first 25 characters plus "..." are shown, always 28 characters in
            // total.
            if (at > 0 && at <= 18)
                return email.Substring(0, at) + "@...";

            return email[..25] + "...";
        }

        private string GetCountryFlag(string? countryCode)
        {
            // Only two-letter codes map to a flag pair. Blank, null or other lengths get the white
            // flag.
            if (string.IsNullOrWhiteSpace(countryCode) || countryCode.Length != 2)
                return "🏳️";

            // 127462 is U+1F1E6, Unicode regional indicator "A". Adding each letter's distance
            // from 'A' gives the regional indicator pair that renders as a flag, so "kr" becomes
            // U+1F1F0 U+1F1F7.
            const int offset = 127462;
            var first = char.ConvertFromUtf32(char.ToUpper(countryCode[0]) - 'A' + offset);
            var second = char.ConvertFromUtf32(char.ToUpper(countryCode[1]) - 'A' + offset);
            return first + second;
        }
    }
}
