/*
 * Starts paid checkouts and reports price data, returning early or throwing when
 * VelleLinReleasePolicy.PaidOffersEnabled is false. The constructor resolves fallback price ids
 * and the provider once, from configuration first and then the product profile. Each call then
 * reads live app settings through IDatabaseService, and those settings win over the fallbacks.
 * OpenCheckoutAsync and OpenCreditTopUpCheckoutAsync choose a catalog id, and
 * CreateSecureCheckoutAsync posts it with the user's bearer token to a Supabase function. A Dodo
 * result is opened by full-page navigation, and a Paddle transaction id goes to Paddle.js through
 * IJSRuntime; GetCurrentPricingInfoAsync turns the same settings into a PricingInfo.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Models.Supabase;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using Supabase;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZalvoTo.Shared.Services
{
    public class PricingService
    {
        private readonly IJSRuntime _jsRuntime;
        private readonly string _paddleToken;
        private readonly IDatabaseService _databaseService;
        private readonly AppProductProfileService _productProfileService;
        private readonly IAuthService? _authService;
        private readonly Client? _supabase;
        private readonly string _supabaseUrl;
        /// <summary>
        /// True only when the config value parses as a boolean true, so a missing or malformed
        /// value keeps the client-side Paddle fallback off.
        /// </summary>
        private readonly bool _allowClientCheckoutFallback;
        private readonly NavigationManager? _navigation;
        /// <summary>
        /// One HttpClient per service instance, used only for the Supabase function calls in
        /// CreateSecureCheckoutAsync.
        /// </summary>
        private readonly HttpClient _httpClient = new();
        private readonly string _defaultDodoStandardCatalogId;
        private readonly string _defaultDodoEarlyCatalogId;
        private readonly string _defaultDodoLtdCatalogId;
        /// <summary>
        /// Trimmed but not lowercased here; ResolveCheckoutProvider lowercases it when it is used.
        /// </summary>
        private readonly string _defaultCheckoutProvider;
        private readonly string _configuredDodoReturnUrl;
        private readonly string _defaultPaddleStandardPriceId;
        private readonly string _defaultPaddleEarlyPriceId;
        private readonly string _defaultPaddleLtdPriceId;

        public PricingService(
            IJSRuntime jsRuntime, 
            IConfiguration config, 
            AppProductProfileService productProfileService,
            IDatabaseService databaseService,
            IAuthService? authService = null,
            Client? supabase = null,
            NavigationManager? navigation = null)
        {
            _jsRuntime = jsRuntime;
            _productProfileService = productProfileService;
            _paddleToken = config["Paddle:ClientToken"] ?? "";
            // Each stage id comes from configuration, then the product profile; a blank or
            // whitespace value is skipped and the winner is trimmed.
            _defaultPaddleStandardPriceId = FirstNonEmpty(
                config["Paddle:ProMonthlyPriceId"],
                _productProfileService.GetPaddlePriceIdForStage("STANDARD"));
            // Early and LTD ids fall back to the standard id as a last step, so with nothing
            // configured for EARLY, the early id equals the standard id (or "" if that is blank
            // too).
            _defaultPaddleEarlyPriceId = FirstNonEmpty(
                config["Paddle:EarlyPriceId"],
                _productProfileService.GetPaddlePriceIdForStage("EARLY"),
                _defaultPaddleStandardPriceId);
            _defaultPaddleLtdPriceId = FirstNonEmpty(
                config["Paddle:LtdPriceId"],
                _productProfileService.GetPaddlePriceIdForStage("LTD"),
                _defaultPaddleStandardPriceId);
            _defaultDodoStandardCatalogId = FirstNonEmpty(
                config["DodoPayments:StandardPriceId"],
                _productProfileService.GetDodoPriceIdForStage("STANDARD"));
            _defaultDodoEarlyCatalogId = FirstNonEmpty(
                config["DodoPayments:EarlyPriceId"],
                _productProfileService.GetDodoPriceIdForStage("EARLY"),
                _defaultDodoStandardCatalogId);
            _defaultDodoLtdCatalogId = FirstNonEmpty(
                config["DodoPayments:LtdPriceId"],
                _productProfileService.GetDodoPriceIdForStage("LTD"),
                _defaultDodoStandardCatalogId);
            // A null config key falls through to the profile, then "dodo"; an empty string config
            // value is kept here and turned into "dodo" later by ResolveCheckoutProvider.
            _defaultCheckoutProvider = (config["Payments:Provider"] ?? _productProfileService.PrimaryCheckoutProvider ?? "dodo").Trim();
            _configuredDodoReturnUrl = config["DodoPayments:ReturnUrl"] ?? "";
            _databaseService = databaseService;
            _authService = authService;
            _supabase = supabase;
            _supabaseUrl = (config["Supabase:Url"] ?? "").TrimEnd('/');
            _allowClientCheckoutFallback = bool.TryParse(config["Paddle:AllowClientCheckoutFallback"], out var allowFallback) && allowFallback;
            _navigation = navigation;
        }

        /// <summary>
        /// Passes the Paddle client token to Paddle.js, which the Paddle.Checkout.open calls below
        /// rely on; it does nothing without a token or when paid offers are off.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (!VelleLinReleasePolicy.PaidOffersEnabled)
            {
                return;
            }

            if (!string.IsNullOrEmpty(_paddleToken))
            {
                await _jsRuntime.InvokeVoidAsync("Paddle.Initialize", new { token = _paddleToken });
            }
        }

        public async Task OpenCheckoutAsync(string userEmail, string userId)
        {
            // This check runs outside the try, so the NotSupportedException reaches the caller
            // instead of turning into an alert.
            if (!VelleLinReleasePolicy.PaidOffersEnabled)
            {
                throw new NotSupportedException("Paid offers are not available in this release.");
            }

            try
            {
                var settings = await _databaseService.GetAppSettingsAsync();
                // Stage names are compared case-sensitively below, so any value other than exactly
                // "CLOSED", "LTD" or "EARLY" is priced as STANDARD.
                var currentStage = settings.GetValueOrDefault("current_price_stage", "STANDARD");
                var checkoutProvider = ResolveCheckoutProvider(settings);

                if (currentStage == "CLOSED")
                {
                    await _jsRuntime.InvokeVoidAsync("alert", "Sales are currently closed. Please try again later.");
                    return;
                }

                string catalogId;

                if (currentStage == "LTD")
                {
                    var sold = await _databaseService.GetLtdUserCountAsync();
                    var limitStr = settings.GetValueOrDefault("ltd_limit", "100");
                    // A missing or non-numeric "ltd_limit" becomes 100.
                    var limit = int.TryParse(limitStr, out var l) ? l : 100;

                    // With limit 100 and 100 sold, the buyer gets the EARLY catalog id and an
                    // alert; with 95 sold, the LTD id is used and 5 remaining is logged because it
                    // is at most 10.
                    if (sold >= limit)
                    {
                        catalogId = ResolveCatalogId(settings, checkoutProvider, "EARLY");
                        await _jsRuntime.InvokeVoidAsync("alert", "LTD is sold out. Switching to Early Bird pricing.");
                    }
                    else
                    {
                        catalogId = ResolveCatalogId(settings, checkoutProvider, "LTD");
                        var remaining = limit - sold;
                        if (remaining <= 10)
                        {
                            Console.WriteLine($"[PricingService] LTD Remaining: {remaining}");
                        }
                    }
                }
                else if (currentStage == "EARLY")
                {
                    catalogId = ResolveCatalogId(settings, checkoutProvider, "EARLY");
                }
                else
                {
                    catalogId = ResolveCatalogId(settings, checkoutProvider, "STANDARD");
                }

                // An empty id means neither settings, configuration nor the profile gave a price
                // for the chosen stage and provider.
                if (string.IsNullOrEmpty(catalogId))
                {
                    await _jsRuntime.InvokeVoidAsync("alert", "Price configuration missing. Please contact support.");
                    return;
                }

                // A null result covers a missing Supabase URL or auth service, no access token, a
                // failed request, an exception, or a Paddle response without transaction_id.
                var secureCheckout = await CreateSecureCheckoutAsync(checkoutProvider, catalogId, userEmail, userId, currentStage);
                if (secureCheckout != null)
                {
                    if (secureCheckout.Provider == CheckoutProvider.Dodo)
                    {
                        // A Dodo result is built even when the response had no checkout_url, so
                        // that case is caught here.
                        if (string.IsNullOrWhiteSpace(secureCheckout.CheckoutUrl))
                        {
                            await _jsRuntime.InvokeVoidAsync("alert", "Checkout URL is missing. Please try again.");
                            return;
                        }

                        // Thrown inside the try, so the catch below logs it and shows the generic
                        // checkout alert.
                        if (_navigation == null)
                        {
                            throw new InvalidOperationException("NavigationManager is required for Dodo checkout redirects.");
                        }

                        // forceLoad leaves the Blazor app and loads the external checkout page in
                        // the browser.
                        _navigation.NavigateTo(secureCheckout.CheckoutUrl, forceLoad: true);
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(secureCheckout.TransactionId))
                    {
                        await _jsRuntime.InvokeVoidAsync("Paddle.Checkout.open", new { transactionId = secureCheckout.TransactionId });
                        return;
                    }
                }

                // True when a server-side checkout was possible at all, so reaching this line with
                // it set means that attempt failed.
                var hasSecureCheckoutContext =
                    (_authService != null && !string.IsNullOrWhiteSpace(_supabaseUrl)) ||
                    _supabase != null;

                // The client-side checkout below runs only when the provider is not "dodo", no
                // auth-and-URL pair or Supabase client is present, and the config flag is true;
                // any one of these aborts with an alert.
                if (checkoutProvider == "dodo" || hasSecureCheckoutContext || !_allowClientCheckoutFallback)
                {
                    Console.WriteLine("[PricingService] Secure checkout required; aborting client-side checkout fallback.");
                    await _jsRuntime.InvokeVoidAsync("alert", "Unable to initialize secure checkout. Please sign in again and retry.");
                    return;
                }

                // Opens Paddle.js directly with the price id and email, so the user id is not
                // passed on this path.
                var items = new[] { new { priceId = catalogId, quantity = 1 } };
                var customData = new { email = userEmail };

                await _jsRuntime.InvokeVoidAsync("Paddle.Checkout.open", new
                {
                    items = items,
                    customer = customData
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PricingService] OpenCheckoutAsync error: {ex.Message}");
                await _jsRuntime.InvokeVoidAsync("alert", "An error occurred while opening checkout.");
            }
        }

        /// <summary>
        /// Always uses the Dodo function with stage "TOPUP" and never uses the client-side
        /// fallback; unlike OpenCheckoutAsync there is no try/catch, so exceptions reach the
        /// caller.
        /// </summary>
        public async Task OpenCreditTopUpCheckoutAsync(string priceId, string userEmail, string userId)
        {
            if (!VelleLinReleasePolicy.PaidOffersEnabled)
            {
                throw new NotSupportedException("Paid offers are not available in this release.");
            }

            if (string.IsNullOrWhiteSpace(priceId))
            {
                await _jsRuntime.InvokeVoidAsync("alert", "Credit package configuration is missing.");
                return;
            }

            var secureCheckout = await CreateSecureCheckoutAsync(
                "dodo",
                priceId.Trim(),
                userEmail,
                userId,
                "TOPUP",
                packageKind: "topup",
                planKey: "credits",
                entitlementKind: "credits");

            // Any null result, non-Dodo provider or blank URL ends in the alert below.
            if (secureCheckout?.Provider == CheckoutProvider.Dodo && !string.IsNullOrWhiteSpace(secureCheckout.CheckoutUrl))
            {
                if (_navigation == null)
                {
                    throw new InvalidOperationException("NavigationManager is required for Dodo checkout redirects.");
                }

                _navigation.NavigateTo(secureCheckout.CheckoutUrl, forceLoad: true);
                return;
            }

            await _jsRuntime.InvokeVoidAsync("alert", "Unable to initialize secure credit checkout. Please sign in again and retry.");
        }

        /// <summary>
        /// Returns null instead of throwing for every failure inside the try; GetAccessTokenAsync
        /// runs before it, so an exception from that call reaches the caller.
        /// </summary>
        private async Task<CheckoutSessionResult?> CreateSecureCheckoutAsync(
            string checkoutProvider,
            string catalogId,
            string userEmail,
            string userId,
            string currentStage,
            string? packageKind = null,
            string? planKey = null,
            string? entitlementKind = null)
        {
            if (string.IsNullOrWhiteSpace(_supabaseUrl) || _authService == null)
            {
                return null;
            }

            var accessToken = await _authService.GetAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return null;
            }

            try
            {
                // Any provider string other than "dodo" is sent to the Paddle transaction
                // function.
                var endpoint = checkoutProvider == "dodo" ? "dodo-create-checkout" : "paddle-create-transaction";
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{_supabaseUrl}/functions/v1/{endpoint}");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                if (checkoutProvider == "dodo")
                {
                    // The package, plan, entitlement and stage values are sent both as top-level
                    // fields and inside metadata, together with the user id and the profile slug
                    // as "source"; null optional values are sent as nulls.
                    request.Content = JsonContent.Create(new
                    {
                        catalog_id = catalogId,
                        quantity = 1,
                        customer_email = userEmail,
                        return_url = ResolveDodoReturnUrl(),
                        sale_kind = "first_party",
                        package_kind = packageKind,
                        plan_key = planKey,
                        entitlement_kind = entitlementKind,
                        price_stage = currentStage,
                        metadata = new Dictionary<string, string?>
                        {
                            ["user_id"] = userId,
                            ["source"] = _productProfileService.Slug,
                            ["sale_kind"] = "first_party",
                            ["package_kind"] = packageKind,
                            ["plan_key"] = planKey,
                            ["entitlement_kind"] = entitlementKind,
                            ["price_stage"] = currentStage
                        }
                    });
                }
                else
                {
                    // The Paddle request carries only the catalog id, quantity and email.
                    request.Content = JsonContent.Create(new
                    {
                        catalog_id = catalogId,
                        quantity = 1,
                        customer_email = userEmail
                    });
                }

                var response = await _httpClient.SendAsync(request);

                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    // The status code and response body are written to the console before
                    // returning null.
                    Console.WriteLine($"[PricingService] {endpoint} failed: {(int)response.StatusCode} {errorBody}");
                    return null;
                }

                var payload = await response.Content.ReadFromJsonAsync<JsonElement>();
                if (checkoutProvider == "dodo")
                {
                    return new CheckoutSessionResult
                    {
                        Provider = CheckoutProvider.Dodo,
                        CheckoutUrl = payload.TryGetProperty("checkout_url", out var urlEl) ? urlEl.GetString() : null,
                        SessionId = payload.TryGetProperty("session_id", out var sessionIdEl) ? sessionIdEl.GetString() : null
                    };
                }

                // A Paddle payload without transaction_id falls through to the final null return.
                if (payload.TryGetProperty("transaction_id", out var txIdEl))
                {
                    return new CheckoutSessionResult
                    {
                        Provider = CheckoutProvider.Paddle,
                        TransactionId = txIdEl.GetString()
                    };
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PricingService] CreateSecureCheckoutAsync error: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// A key that is present but blank yields "dodo" rather than the configured default; for
        /// example a settings value " Paddle " becomes "paddle".
        /// </summary>
        private string ResolveCheckoutProvider(IReadOnlyDictionary<string, string> settings)
        {
            var provider = settings.GetValueOrDefault("payments_provider", _defaultCheckoutProvider);
            return string.IsNullOrWhiteSpace(provider) ? "dodo" : provider.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Dodo ids are read from "billing_price_id_*" keys and Paddle ids from "price_id_*" keys;
        /// a blank setting falls back to the id resolved in the constructor, and an unknown stage
        /// is treated as STANDARD.
        /// </summary>
        private string ResolveCatalogId(IReadOnlyDictionary<string, string> settings, string checkoutProvider, string stage)
        {
            if (checkoutProvider == "dodo")
            {
                return stage switch
                {
                    "LTD" => FirstNonEmpty(settings.GetValueOrDefault("billing_price_id_ltd"), _defaultDodoLtdCatalogId),
                    "EARLY" => FirstNonEmpty(settings.GetValueOrDefault("billing_price_id_early"), _defaultDodoEarlyCatalogId),
                    _ => FirstNonEmpty(settings.GetValueOrDefault("billing_price_id_standard"), _defaultDodoStandardCatalogId)
                };
            }

            return stage switch
            {
                "LTD" => FirstNonEmpty(settings.GetValueOrDefault("price_id_ltd"), _defaultPaddleLtdPriceId),
                "EARLY" => FirstNonEmpty(settings.GetValueOrDefault("price_id_early"), _defaultPaddleEarlyPriceId),
                _ => FirstNonEmpty(settings.GetValueOrDefault("price_id_standard"), _defaultPaddleStandardPriceId)
            };
        }

        /// <summary>
        /// Order is the configured return URL, then the app's base URI, then null when neither is
        /// available.
        /// </summary>
        private string? ResolveDodoReturnUrl()
        {
            if (!string.IsNullOrWhiteSpace(_configuredDodoReturnUrl))
            {
                return _configuredDodoReturnUrl;
            }

            if (_navigation == null || string.IsNullOrWhiteSpace(_navigation.BaseUri))
            {
                return null;
            }

            return _navigation.BaseUri;
        }

        /// <summary>
        /// With allowCloudLookup false, no database call is made and every field takes the default
        /// written in its parse call, with LtdSold at 0.
        /// </summary>
        public async Task<PricingInfo> GetCurrentPricingInfoAsync(bool allowCloudLookup = true)
        {
            var settings = allowCloudLookup
                ? await _databaseService.GetAppSettingsAsync()
                : new Dictionary<string, string>();
            var currentStage = settings.GetValueOrDefault("current_price_stage", "STANDARD");
            // Each numeric or boolean setting that is missing or fails to parse uses the same
            // value as its default string, such as 100 for ltd_limit.
            var ltdLimit = int.TryParse(settings.GetValueOrDefault("ltd_limit", "100"), out var l) ? l : 100;
            var ltdSold = 0;
            // The sold count is looked up case-insensitively, but only for the LTD stage, so other
            // stages report 0 sold.
            if (allowCloudLookup && string.Equals(currentStage, "LTD", StringComparison.OrdinalIgnoreCase))
            {
                ltdSold = await _databaseService.GetLtdUserCountAsync();
            }
            var freeCloudBoardLimit = int.TryParse(settings.GetValueOrDefault("free_cloud_board_limit", "2"), out var freeLimit) ? freeLimit : 2;
            var proMonthlyIncludedCredits = int.TryParse(settings.GetValueOrDefault("pro_monthly_included_credits", "10000"), out var monthlyCredits) ? monthlyCredits : 10000;
            // Decimal values are parsed with the invariant culture, so a value like "1.7" reads
            // the same under every culture.
            var proMonthlyPriceUsd = decimal.TryParse(settings.GetValueOrDefault("pro_monthly_price_usd", "12"), NumberStyles.Number, CultureInfo.InvariantCulture, out var monthlyPrice) ? monthlyPrice : 12m;
            var proAnnualPriceUsd = decimal.TryParse(settings.GetValueOrDefault("pro_annual_price_usd", "96"), NumberStyles.Number, CultureInfo.InvariantCulture, out var annualPrice) ? annualPrice : 96m;
            var ltdPriceUsd = decimal.TryParse(settings.GetValueOrDefault("ltd_price_usd", "149"), NumberStyles.Number, CultureInfo.InvariantCulture, out var ltdPrice) ? ltdPrice : 149m;
            var managedAiMarkupMultiplier = decimal.TryParse(settings.GetValueOrDefault("managed_ai_markup_multiplier", "1.7"), NumberStyles.Number, CultureInfo.InvariantCulture, out var markup) ? markup : 1.7m;
            // Only a value that parses as true enables the feature; a present but malformed value
            // disables it instead of using the default.
            var localModeFreeEnabled = bool.TryParse(settings.GetValueOrDefault("local_mode_free_enabled", "true"), out var localMode) && localMode;
            var byokFreeEnabled = bool.TryParse(settings.GetValueOrDefault("byok_free_enabled", "true"), out var byok) && byok;

            // LtdRemaining is clamped at zero, so limit 100 with 120 sold gives 0 rather than -20;
            // the top-up packs come from BuildDefaultCreditTopUpPacks, not from settings.
            return new PricingInfo
            {
                CurrentStage = currentStage,
                LtdLimit = ltdLimit,
                LtdSold = ltdSold,
                LtdRemaining = Math.Max(0, ltdLimit - ltdSold),
                IsLtdAvailable = (currentStage == "LTD") && (ltdSold < ltdLimit),
                IsClosed = currentStage == "CLOSED",
                FreeCloudBoardLimit = freeCloudBoardLimit,
                ProMonthlyIncludedCredits = proMonthlyIncludedCredits,
                ProMonthlyPriceUsd = proMonthlyPriceUsd,
                ProAnnualPriceUsd = proAnnualPriceUsd,
                LtdPriceUsd = ltdPriceUsd,
                ManagedAiMarkupMultiplier = managedAiMarkupMultiplier,
                LocalModeFreeEnabled = localModeFreeEnabled,
                ByokFreeEnabled = byokFreeEnabled,
                CreditTopUpPacks = BuildDefaultCreditTopUpPacks()
            };
        }

        /// <summary>
        /// Returns false when no Supabase client was injected or when the query throws.
        /// </summary>
        public async Task<bool> IsProUserAsync(Guid userId)
        {
            try
            {
                if (_supabase != null)
                {
                    var profile = await _supabase.From<ProfileDto>()
                        .Where(x => x.Id == userId)
                        .Single();
                        
                    // A lifetime flag or a subscription status of exactly "active" counts as pro.
                    return profile?.IsLifetime == true || profile?.SubscriptionStatus == "active";
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed, or "" when none
        /// qualifies; for example (null, " ", " pri_x ") gives "pri_x".
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The four packs are fixed in code.
        /// </summary>
        private static IReadOnlyList<CreditTopUpPack> BuildDefaultCreditTopUpPacks()
        {
            return new[]
            {
                new CreditTopUpPack("dodo_credits_5_v1", "5,000P", 5m, 5000, 0),
                new CreditTopUpPack("dodo_credits_10_v1", "11,000P", 10m, 11000, 1000),
                new CreditTopUpPack("dodo_credits_25_v1", "30,000P", 25m, 30000, 5000),
                new CreditTopUpPack("dodo_credits_50_v1", "65,000P", 50m, 65000, 15000),
            };
        }
    }

    /// <summary>
    /// The property defaults match the fallback values used in GetCurrentPricingInfoAsync, except
    /// CreditTopUpPacks, which starts empty.
    /// </summary>
    public class PricingInfo
    {
        public string CurrentStage { get; set; } = "STANDARD";
        public int LtdLimit { get; set; }
        public int LtdSold { get; set; }
        public int LtdRemaining { get; set; }
        public bool IsLtdAvailable { get; set; }
        public bool IsClosed { get; set; }
        public int FreeCloudBoardLimit { get; set; } = 2;
        public int ProMonthlyIncludedCredits { get; set; } = 10000;
        public decimal ProMonthlyPriceUsd { get; set; } = 12m;
        public decimal ProAnnualPriceUsd { get; set; } = 96m;
        public decimal LtdPriceUsd { get; set; } = 149m;
        public decimal ManagedAiMarkupMultiplier { get; set; } = 1.7m;
        public bool LocalModeFreeEnabled { get; set; } = true;
        public bool ByokFreeEnabled { get; set; } = true;
        public IReadOnlyList<CreditTopUpPack> CreditTopUpPacks { get; set; } = Array.Empty<CreditTopUpPack>();
    }
}
