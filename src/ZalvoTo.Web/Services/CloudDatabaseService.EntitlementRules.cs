/*
 * Holds the entitlement rules and data shapes behind the cloud database service. Plan keys and
 * profile subscription states are reduced to lowercase plan and status strings. Those strings,
 * plus an optional capabilities JSON and a settings dictionary, decide board limits, AI, image and
 * context-pack access. Stored payment webhook rows become DTOs, and any column that is empty is
 * filled from several candidate paths in the raw JSON body. The JSON helpers at the end return
 * null on missing, malformed or mistyped input, so every caller's own fallback decides the result.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Models.Supabase;
using Supabase;
using System.Buffers;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Supabase.Postgrest.Constants;

namespace ZalvoTo.Web.Services
{
    // 雲端資料庫服務實作
    public partial class CloudDatabaseService : IDatabaseService
    {
        /// <summary>
        /// Fixed spans shared by every instance because they are static: 60 seconds for settings,
        /// 30 for the admin counts, credit totals and feature access, and 10 for the board list.
        /// </summary>
        private static readonly TimeSpan AppSettingsCacheDuration = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan AdminBasicCountsCacheDuration = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan AdminCreditTotalsCacheDuration = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan CloudFeatureAccessCacheDuration = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan CloudBoardListCacheDuration = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Web defaults apply camel-case naming, but the JsonPropertyName attributes on the row
        /// classes override it. AllowReadingFromString lets a quoted value such as "42" fill an int
        /// or decimal property.
        /// </summary>
        private static readonly JsonSerializerOptions RpcJsonOptions = new(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };

        /// <summary>
        /// Result of a feature-access check for one user. Every default grants access (plan "free",
        /// status "active", limit UnlimitedBoardLimit, all Can* flags true), so a snapshot built
        /// with only UserId set permits everything.
        /// </summary>
        public sealed class CloudFeatureAccessSnapshot
        {
            public Guid UserId { get; init; }
            public string PlanKey { get; init; } = "free";
            public string EntitlementStatus { get; init; } = "active";
            public int CurrentBoardCount { get; init; }
            public int CloudBoardLimit { get; init; } = UnlimitedBoardLimit;
            public int LockedBoardCount { get; init; }
            public bool CanCreateBoard { get; init; } = true;
            public bool CanUseManagedAi { get; init; } = true;
            public bool CanGenerateImage { get; init; } = true;
            public bool CanUseContextPack { get; init; } = true;
            /// <summary>
            /// Sets compared by board id; the defaults are empty sets, never null.
            /// </summary>
            public HashSet<Guid> ExistingBoardIds { get; init; } = new();
            public HashSet<Guid> EditableBoardIds { get; init; } = new();
            public string? DenialReason { get; init; }
        }

        /// <summary>
        /// One board row returned by a snapshot RPC, with snake_case names fixed by the attributes.
        /// </summary>
        private sealed class CloudBoardSnapshotRpcRow
        {
            [JsonPropertyName("id")]
            public Guid Id { get; set; }

            [JsonPropertyName("user_id")]
            public Guid UserId { get; set; }

            [JsonPropertyName("title")]
            public string? Title { get; set; }

            [JsonPropertyName("description")]
            public string? Description { get; set; }

            [JsonPropertyName("thumbnail_url")]
            public string? ThumbnailUrl { get; set; }

            [JsonPropertyName("is_public")]
            public bool? IsPublic { get; set; }

            [JsonPropertyName("last_camera_x")]
            public double? LastCameraX { get; set; }

            [JsonPropertyName("last_camera_y")]
            public double? LastCameraY { get; set; }

            [JsonPropertyName("last_camera_z")]
            public double? LastCameraZ { get; set; }

            [JsonPropertyName("last_cursor_x")]
            public double? LastCursorX { get; set; }

            [JsonPropertyName("last_cursor_y")]
            public double? LastCursorY { get; set; }

            [JsonPropertyName("camera_bookmarks")]
            public string? CameraBookmarks { get; set; }

            [JsonPropertyName("created_at")]
            public DateTime? CreatedAt { get; set; }

            [JsonPropertyName("updated_at")]
            public DateTime? UpdatedAt { get; set; }

            /// <summary>
            /// Left unset when the property is absent, which leaves ValueKind as Undefined rather
            /// than Null.
            /// </summary>
            [JsonPropertyName("nodes")]
            public JsonElement Nodes { get; set; }

            /// <summary>
            /// Nodes can come back in three forms: this JSON text, the element above, or the base64
            /// text below with a compression label. The byte counts and hash describe that payload.
            /// </summary>
            [JsonPropertyName("nodes_json")]
            public string? NodesJson { get; set; }

            [JsonPropertyName("nodes_brotli_base64")]
            public string? NodesBrotliBase64 { get; set; }

            [JsonPropertyName("compression")]
            public string? Compression { get; set; }

            [JsonPropertyName("node_count")]
            public int NodeCount { get; set; }

            [JsonPropertyName("nodes_uncompressed_bytes")]
            public int NodesUncompressedBytes { get; set; }

            [JsonPropertyName("nodes_compressed_bytes")]
            public int NodesCompressedBytes { get; set; }

            [JsonPropertyName("nodes_hash")]
            public string? NodesHash { get; set; }

            /// <summary>
            /// These flags and the status fields default to false or null when the RPC omits them.
            /// </summary>
            [JsonPropertyName("used_snapshot_cache")]
            public bool UsedSnapshotCache { get; set; }

            [JsonPropertyName("used_legacy_fallback")]
            public bool UsedLegacyFallback { get; set; }

            [JsonPropertyName("node_rows_status")]
            public string? NodeRowsStatus { get; set; }

            [JsonPropertyName("node_rows_built_at")]
            public DateTime? NodeRowsBuiltAt { get; set; }
        }

        /// <summary>
        /// Init-only bundle of a nodes element with its base64 compressed form, hash and byte
        /// sizes. Both strings default to empty rather than null.
        /// </summary>
        private sealed class CompressedBoardSnapshotPayload
        {
            public JsonElement NodesElement { get; init; }
            public string CompressedBase64 { get; init; } = string.Empty;
            public string Hash { get; init; } = string.Empty;
            public int UncompressedBytes { get; init; }
            public int CompressedBytes { get; init; }
        }

        /// <summary>
        /// Raw feature-access row from the RPC. Any flag missing from the JSON deserializes to
        /// false and any count to 0, the opposite of the permissive defaults in
        /// CloudFeatureAccessSnapshot.
        /// </summary>
        private sealed class CloudFeatureAccessRpcRow
        {
            [JsonPropertyName("user_id")]
            public Guid UserId { get; set; }

            [JsonPropertyName("plan_key")]
            public string? PlanKey { get; set; }

            [JsonPropertyName("entitlement_status")]
            public string? EntitlementStatus { get; set; }

            [JsonPropertyName("current_board_count")]
            public int CurrentBoardCount { get; set; }

            [JsonPropertyName("cloud_board_limit")]
            public int CloudBoardLimit { get; set; }

            [JsonPropertyName("locked_board_count")]
            public int LockedBoardCount { get; set; }

            [JsonPropertyName("can_create_board")]
            public bool CanCreateBoard { get; set; }

            [JsonPropertyName("can_use_managed_ai")]
            public bool CanUseManagedAi { get; set; }

            [JsonPropertyName("can_generate_image")]
            public bool CanGenerateImage { get; set; }

            [JsonPropertyName("can_use_context_pack")]
            public bool CanUseContextPack { get; set; }

            /// <summary>
            /// Nullable lists. A missing or null array stays null here, so code copying them into
            /// the snapshot's sets has to handle null.
            /// </summary>
            [JsonPropertyName("existing_board_ids")]
            public List<Guid>? ExistingBoardIds { get; set; }

            [JsonPropertyName("editable_board_ids")]
            public List<Guid>? EditableBoardIds { get; set; }
        }

        /// <summary>
        /// Summary counts for the admin view. A total_revenue sent as a quoted string still parses
        /// because of AllowReadingFromString.
        /// </summary>
        private sealed class AdminBasicCountsRpcRow
        {
            [JsonPropertyName("total_users")]
            public int TotalUsers { get; set; }

            [JsonPropertyName("ltd_users")]
            public int LtdUsers { get; set; }

            [JsonPropertyName("today_signups")]
            public int TodaySignups { get; set; }

            [JsonPropertyName("total_revenue")]
            public decimal TotalRevenue { get; set; }
        }

        /// <summary>
        /// One row per day of signups. Dates bind to DateOnly, so no time-of-day part is carried.
        /// </summary>
        private sealed class AdminDailySignupRpcRow
        {
            [JsonPropertyName("date")]
            public DateOnly Date { get; set; }

            [JsonPropertyName("count")]
            public int Count { get; set; }
        }

        /// <summary>
        /// Daily revenue total plus the number of transactions behind it.
        /// </summary>
        private sealed class AdminDailyRevenueRpcRow
        {
            [JsonPropertyName("date")]
            public DateOnly Date { get; set; }

            [JsonPropertyName("revenue")]
            public decimal Revenue { get; set; }

            [JsonPropertyName("transaction_count")]
            public int TransactionCount { get; set; }
        }

        /// <summary>
        /// Visit count for one referrer value. Referrer may be null.
        /// </summary>
        private sealed class AdminReferrerStatRpcRow
        {
            [JsonPropertyName("referrer")]
            public string? Referrer { get; set; }

            [JsonPropertyName("visit_count")]
            public int VisitCount { get; set; }
        }

        /// <summary>
        /// Visits and distinct users for one country value.
        /// </summary>
        private sealed class AdminCountryStatRpcRow
        {
            [JsonPropertyName("country")]
            public string? Country { get; set; }

            [JsonPropertyName("visit_count")]
            public int VisitCount { get; set; }

            [JsonPropertyName("unique_users")]
            public int UniqueUsers { get; set; }
        }

        private sealed partial class AdminDashboardOverviewRpcRow
        {
            /// <summary>
            /// Overview row: billing mode and currency, then rates, revenue and credit figures,
            /// then 24-hour failure counts, and finally the alert list. The list starts empty when
            /// the property is absent.
            /// </summary>
            [JsonPropertyName("billing_mode")]
            public string? BillingMode { get; set; }

            [JsonPropertyName("currency_code")]
            public string? CurrencyCode { get; set; }

            /// <summary>
            /// Same conversion factor that EstimateCreditsGranted divides by.
            /// </summary>
            [JsonPropertyName("usd_per_point")]
            public decimal UsdPerPoint { get; set; }

            [JsonPropertyName("dau")]
            public int Dau { get; set; }

            [JsonPropertyName("wau")]
            public int Wau { get; set; }

            [JsonPropertyName("activation_rate")]
            public decimal ActivationRate { get; set; }

            [JsonPropertyName("ai_usage_rate")]
            public decimal AiUsageRate { get; set; }

            [JsonPropertyName("paid_conversion_rate")]
            public decimal PaidConversionRate { get; set; }

            [JsonPropertyName("d1_retention_rate")]
            public decimal D1RetentionRate { get; set; }

            [JsonPropertyName("d7_retention_rate")]
            public decimal D7RetentionRate { get; set; }

            [JsonPropertyName("avg_points_spent_per_user")]
            public decimal AvgPointsSpentPerUser { get; set; }

            [JsonPropertyName("ai_cost_estimate_usd")]
            public decimal AiCostEstimateUsd { get; set; }

            [JsonPropertyName("gross_margin_estimate_usd")]
            public decimal GrossMarginEstimateUsd { get; set; }

            [JsonPropertyName("revenue_today")]
            public decimal RevenueToday { get; set; }

            [JsonPropertyName("revenue_7_days")]
            public decimal Revenue7Days { get; set; }

            [JsonPropertyName("revenue_30_days")]
            public decimal Revenue30Days { get; set; }

            [JsonPropertyName("total_revenue")]
            public decimal TotalRevenue { get; set; }

            [JsonPropertyName("paid_users")]
            public int PaidUsers { get; set; }

            [JsonPropertyName("active_users_today")]
            public int ActiveUsersToday { get; set; }

            [JsonPropertyName("signups_today")]
            public int SignupsToday { get; set; }

            [JsonPropertyName("points_spent_users")]
            public int PointsSpentUsers { get; set; }

            [JsonPropertyName("total_credit_balance")]
            public int TotalCreditBalance { get; set; }

            [JsonPropertyName("today_credits_granted")]
            public int TodayCreditsGranted { get; set; }

            [JsonPropertyName("today_credits_spent")]
            public int TodayCreditsSpent { get; set; }

            [JsonPropertyName("webhook_failures_24h")]
            public int WebhookFailures24h { get; set; }

            [JsonPropertyName("ai_failures_24h")]
            public int AiFailures24h { get; set; }

            [JsonPropertyName("save_failures_24h")]
            public int SaveFailures24h { get; set; }

            [JsonPropertyName("alerts")]
            public List<AnomalyAlertDto> Alerts { get; set; } = new();
        }

        /// <summary>
        /// Each field prefers the stored column and falls back to the JSON body. The body is
        /// searched at several paths in order, and the first path that exists wins. If the body is
        /// blank or not valid JSON, root is null and every fallback yields null, so only the final
        /// defaults apply.
        /// </summary>
        private static PaymentEventDto MapPaymentEvent(PaymentWebhookEventSupabaseDto row)
        {
            using JsonDocument? document = TryParseJson(row.Body);
            // All reads finish inside the using scope. A JsonElement is no longer usable once its
            // document is disposed.
            JsonElement? root = document?.RootElement;

            string eventType = row.EventType ?? string.Empty;
            // Example: with no RelatedUserId and a body of
            // {"data":{"metadata":{"user_id":"..."}}}, the first path misses and the second one
            // matches. Text that is not a GUID gives null.
            Guid? userId = row.RelatedUserId ?? ParseGuid(ReadJsonString(root, "metadata.user_id", "data.metadata.user_id", "user_id", "data.user_id"));
            // Whitespace-only column values count as missing, so the body lookup still runs.
            string? email = !string.IsNullOrWhiteSpace(row.Email) ? row.Email : ReadJsonString(root, "email", "data.email", "customer.email", "data.customer.email", "metadata.email", "data.metadata.email");
            string? paymentId = !string.IsNullOrWhiteSpace(row.RelatedPaymentId) ? row.RelatedPaymentId : ReadJsonString(root, "payment_id", "data.payment_id", "payment.id", "data.id", "entity_id");
            string? subscriptionId = !string.IsNullOrWhiteSpace(row.RelatedSubscriptionId) ? row.RelatedSubscriptionId : ReadJsonString(root, "subscription_id", "data.subscription_id", "subscription.id", "data.subscription.id");
            decimal? amount = row.Amount ?? ReadJsonDecimal(root, "amount", "data.amount", "total_amount", "data.total_amount");
            string? currency = !string.IsNullOrWhiteSpace(row.Currency) ? row.Currency : ReadJsonString(root, "currency", "data.currency");
            string? planKey = !string.IsNullOrWhiteSpace(row.PlanKey) ? row.PlanKey : ReadJsonString(root, "plan_key", "metadata.plan_key", "data.metadata.plan_key", "price_stage", "data.metadata.price_stage");
            // Missing from both column and body, or not an integer, gives 0.
            int creditsDelta = row.CreditsDelta ?? ReadJsonInt(root, "credits_delta", "metadata.credits_delta", "data.metadata.credits_delta") ?? 0;
            // Without an explicit flag, the event type alone decides. A payment success,
            // subscription, refund or dispute event counts as applied.
            bool wasApplied = row.EntitlementUpdated ?? ReadJsonBool(root, "entitlement_updated", "metadata.entitlement_updated", "data.metadata.entitlement_updated") ?? EventLikelyTouchesEntitlement(eventType);
            // Because || binds tighter than ??, the last fallback is the whole refund-or-dispute
            // test. For example, "refund.succeeded" with no column or body flag needs review.
            bool needsManualReview = row.ReviewRequired ?? ReadJsonBool(root, "review_required", "metadata.review_required", "data.metadata.review_required") ?? eventType.Contains("refund", StringComparison.OrdinalIgnoreCase) || eventType.Contains("dispute", StringComparison.OrdinalIgnoreCase);

            return new PaymentEventDto(
                row.EventId,
                row.Provider,
                eventType,
                row.ProcessingStatus,
                row.ProcessingError,
                row.ReceivedAt,
                row.ProcessedAt,
                userId,
                email,
                paymentId,
                subscriptionId,
                amount,
                currency,
                planKey,
                wasApplied,
                creditsDelta,
                needsManualReview);
        }

        /// <summary>
        /// Trims and lowercases, then folds "standard" and "early" into "pro". Empty or whitespace
        /// input gives "free". Example: "  Early " becomes "pro", and "Team" becomes "team".
        /// </summary>
        private static string NormalizePlanKey(string planKey)
        {
            if (string.IsNullOrWhiteSpace(planKey))
            {
                return "free";
            }

            string normalized = planKey.Trim().ToLowerInvariant();
            return normalized switch
            {
                "standard" => "pro",
                "early" => "pro",
                _ => normalized
            };
        }

        /// <summary>
        /// Order matters. An explicit status wins, lowercased. A lifetime profile is always
        /// "active". Otherwise the subscription status is mapped.
        /// </summary>
        private static string NormalizeEntitlementStatus(string explicitStatus, ZalvoTo.Shared.Models.Supabase.ProfileDto profile, string planKey)
        {
            if (!string.IsNullOrWhiteSpace(explicitStatus))
            {
                return explicitStatus.Trim().ToLowerInvariant();
            }

            if (profile.IsLifetime)
            {
                return "active";
            }

            string subscriptionStatus = profile.SubscriptionStatus?.Trim().ToLowerInvariant() ?? string.Empty;
            // Example: "past_due" gives "grace". "expired" gives "revoked" for a pro-like plan but
            // "active" for free or credit plans. An unknown or empty status is "active" only for
            // the exact plan "free".
            return subscriptionStatus switch
            {
                "active" or "trialing" or "renewed" => "active",
                "past_due" or "on_hold" => "grace",
                "failed" => "suspended",
                "expired" or "cancelled" => IsProLikePlan(planKey) ? "revoked" : "active",
                _ => string.Equals(planKey, "free", StringComparison.OrdinalIgnoreCase) ? "active" : "revoked"
            };
        }

        /// <summary>
        /// Checks run in priority order. Lifetime or "ltd" gives a payment label, then a present
        /// subscription id gives the subscription label, then a plan key containing "credit" gives
        /// the payment label. Anything else is "profile_fallback". A credit plan that also has a
        /// subscription id therefore reports the subscription label.
        /// </summary>
        private static string DeriveEntitlementSource(ZalvoTo.Shared.Models.Supabase.ProfileDto profile, string planKey)
        {
            if (profile.IsLifetime || string.Equals(planKey, "ltd", StringComparison.OrdinalIgnoreCase))
            {
                return "dodo_payment";
            }

            if (!string.IsNullOrWhiteSpace(profile.SubscriptionId))
            {
                return "dodo_subscription";
            }

            if (planKey.Contains("credit", StringComparison.OrdinalIgnoreCase))
            {
                return "dodo_payment";
            }

            return "profile_fallback";
        }

        /// <summary>
        /// An explicit max_cloud_boards in the capabilities JSON wins regardless of plan or status.
        /// Otherwise pro-like plans in active or grace use the pro setting, defaulting to
        /// UnlimitedBoardLimit. Everyone else uses free_cloud_board_limit, defaulting to 3.
        /// </summary>
        private static int ResolveCloudBoardLimit(string planKey, string status, string rawCapabilities, Dictionary<string, string> settings)
        {
            int? capabilityValue = ReadCapabilityInt(rawCapabilities, "max_cloud_boards");
            if (capabilityValue.HasValue)
            {
                return capabilityValue.Value;
            }

            // Status is compared exactly, so it must already be lowercase, as
            // NormalizeEntitlementStatus returns it.
            if (IsProLikePlan(planKey) && (status == "active" || status == "grace"))
            {
                return GetIntSetting(settings, "pro_cloud_board_limit", UnlimitedBoardLimit);
            }

            return GetIntSetting(settings, "free_cloud_board_limit", 3);
        }

        /// <summary>
        /// An explicit managed_ai_enabled boolean wins. Otherwise only a pro-like plan in "active"
        /// qualifies, so "grace" loses managed AI while keeping the pro board limit.
        /// </summary>
        private static bool ResolveManagedAiCapability(string planKey, string status, string rawCapabilities)
        {
            bool? capability = ReadCapabilityBool(rawCapabilities, "managed_ai_enabled");
            if (capability.HasValue)
            {
                return capability.Value;
            }

            return IsProLikePlan(planKey) && string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same rule as managed AI, keyed on image_generation_enabled. Grace status is excluded
        /// here too.
        /// </summary>
        private static bool ResolveImageCapability(string planKey, string status, string rawCapabilities)
        {
            bool? capability = ReadCapabilityBool(rawCapabilities, "image_generation_enabled");
            if (capability.HasValue)
            {
                return capability.Value;
            }

            return IsProLikePlan(planKey) && string.Equals(status, "active", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any non-blank context_pack_enabled value is returned as text. A JSON true comes back as
        /// "true", not "full". Without one, pro-like plans in active or grace get "full" and all
        /// others get "basic".
        /// </summary>
        private static string ResolveContextPackAccess(string planKey, string status, string rawCapabilities)
        {
            string capability = ReadCapabilityString(rawCapabilities, "context_pack_enabled");
            if (!string.IsNullOrWhiteSpace(capability))
            {
                return capability;
            }

            return IsProLikePlan(planKey) && (status == "active" || status == "grace") ? "full" : "basic";
        }

        /// <summary>
        /// Writes the same four keys the Resolve* methods read. Feeding this output back in as
        /// rawCapabilities reproduces the same limit, flags and access string.
        /// </summary>
        private static string BuildCapabilitiesJson(int cloudBoardLimit, bool canUseManagedAi, bool canGenerateImage, string contextPackAccess)
        {
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["max_cloud_boards"] = cloudBoardLimit,
                ["managed_ai_enabled"] = canUseManagedAi,
                ["image_generation_enabled"] = canGenerateImage,
                ["context_pack_enabled"] = contextPackAccess
            });
        }

        /// <summary>
        /// Normalizes first, so "standard" and "early" count as pro. Any key containing "credit" is
        /// excluded before the name check. Example: "Founder" is true, and "pro_credits" is false.
        /// </summary>
        private static bool IsProLikePlan(string planKey)
        {
            if (string.IsNullOrWhiteSpace(planKey))
            {
                return false;
            }

            string normalized = NormalizePlanKey(planKey);
            if (normalized.Contains("credit", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return normalized is "pro" or "founder" or "ltd" or "team" or "enterprise";
        }

        /// <summary>
        /// Case- and whitespace-insensitive. " Partially_Refunded" is true, and "refund_pending" is
        /// false.
        /// </summary>
        private static bool IsRefundedStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            string normalized = status.Trim().ToLowerInvariant();
            return normalized == "refunded" || normalized == "partially_refunded";
        }

        /// <summary>
        /// Converts a payment amount to points, rounding halves away from zero. Example: 10 / 0.01
        /// gives 1000, and 0.025 / 0.01 = 2.5 gives 3. A zero or negative input gives 0, which also
        /// avoids dividing by zero.
        /// </summary>
        private static int EstimateCreditsGranted(decimal amountUsd, decimal usdPerPoint)
        {
            if (amountUsd <= 0 || usdPerPoint <= 0)
            {
                return 0;
            }

            return (int)Math.Round(amountUsd / usdPerPoint, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Parses with invariant culture. A missing key or a non-integer value such as "5.5" or ""
        /// falls back to defaultValue.
        /// </summary>
        private static int GetIntSetting(Dictionary<string, string> settings, string key, int defaultValue)
        {
            return settings.TryGetValue(key, out string? value) && int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed)
                ? parsed
                : defaultValue;
        }

        /// <summary>
        /// Each capability read parses the JSON again. Malformed or empty JSON gives null, so the
        /// caller's plan-based rule applies.
        /// </summary>
        private static bool? ReadCapabilityBool(string rawCapabilities, string key)
        {
            using JsonDocument? document = TryParseJson(rawCapabilities);
            return ReadJsonBool(document?.RootElement, key);
        }

        private static int? ReadCapabilityInt(string rawCapabilities, string key)
        {
            using JsonDocument? document = TryParseJson(rawCapabilities);
            return ReadJsonInt(document?.RootElement, key);
        }

        private static string ReadCapabilityString(string rawCapabilities, string key)
        {
            using JsonDocument? document = TryParseJson(rawCapabilities);
            return ReadJsonString(document?.RootElement, key);
        }

        /// <summary>
        /// Returns null instead of throwing for blank or invalid JSON. A non-null result is owned
        /// by the caller, who must dispose it; every caller here does so with a using declaration.
        /// </summary>
        private static JsonDocument? TryParseJson(string? rawJson)
        {
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                return null;
            }

            try
            {
                return JsonDocument.Parse(rawJson);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns a found value into text. Numbers keep their raw form (12.50 stays "12.50"), and
        /// booleans become "true" or "false". Objects, arrays and JSON null give null.
        /// </summary>
        private static string? ReadJsonString(JsonElement? root, params string[] paths)
        {
            JsonElement? element = ReadJsonElement(root, paths);
            if (element == null)
            {
                return null;
            }

            return element.Value.ValueKind switch
            {
                JsonValueKind.String => element.Value.GetString(),
                JsonValueKind.Number => element.Value.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null
            };
        }

        /// <summary>
        /// Accepts a JSON integer or a quoted integer such as "7". A fraction such as 7.5, or a
        /// value outside the Int32 range, gives null.
        /// </summary>
        private static int? ReadJsonInt(JsonElement? root, params string[] paths)
        {
            JsonElement? element = ReadJsonElement(root, paths);
            if (element == null)
            {
                return null;
            }

            if (element.Value.ValueKind == JsonValueKind.Number && element.Value.TryGetInt32(out int intValue))
            {
                return intValue;
            }

            if (element.Value.ValueKind == JsonValueKind.String && int.TryParse(element.Value.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsedValue))
            {
                return parsedValue;
            }

            return null;
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string parsed with invariant culture, so "19.99"
        /// works but "19,99" does not.
        /// </summary>
        private static decimal? ReadJsonDecimal(JsonElement? root, params string[] paths)
        {
            JsonElement? element = ReadJsonElement(root, paths);
            if (element == null)
            {
                return null;
            }

            if (element.Value.ValueKind == JsonValueKind.Number && element.Value.TryGetDecimal(out decimal decimalValue))
            {
                return decimalValue;
            }

            if (element.Value.ValueKind == JsonValueKind.String && decimal.TryParse(element.Value.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal parsedValue))
            {
                return parsedValue;
            }

            return null;
        }

        /// <summary>
        /// Strings such as "true" or "False" are parsed. Numbers like 1 or 0 are not treated as
        /// booleans and give null.
        /// </summary>
        private static bool? ReadJsonBool(JsonElement? root, params string[] paths)
        {
            JsonElement? element = ReadJsonElement(root, paths);
            if (element == null)
            {
                return null;
            }

            return element.Value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String when bool.TryParse(element.Value.GetString(), out bool parsedValue) => parsedValue,
                _ => null
            };
        }

        /// <summary>
        /// Tries the paths in order and stops at the first one that exists. An existing path with
        /// an unusable kind, such as null, still ends the search, and later paths are not
        /// consulted.
        /// </summary>
        private static JsonElement? ReadJsonElement(JsonElement? root, params string[] paths)
        {
            if (!root.HasValue)
            {
                return null;
            }

            foreach (string path in paths)
            {
                if (TryReadJsonPath(root.Value, path, out JsonElement value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks dot-separated property names from the root. Example: "data.metadata.user_id" steps
        /// into data, then metadata, then user_id. Each step requires an object, so arrays cannot
        /// be indexed and a path through a string fails.
        /// </summary>
        private static bool TryReadJsonPath(JsonElement current, string path, out JsonElement value)
        {
            value = current;
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // Empty segments are dropped and the rest trimmed, so "data..id" behaves like
            // "data.id".
            string[] segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (string segment in segments)
            {
                if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(segment, out value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Null, empty or non-GUID text gives null instead of throwing.
        /// </summary>
        private static Guid? ParseGuid(string? raw)
        {
            return Guid.TryParse(raw, out Guid parsed) ? parsed : null;
        }

        /// <summary>
        /// Substring matches, case-insensitive. "subscription.renewed" and "payment.succeeded"
        /// match, but "payment.failed" does not.
        /// </summary>
        private static bool EventLikelyTouchesEntitlement(string eventType)
        {
            return eventType.Contains("payment.succeeded", StringComparison.OrdinalIgnoreCase) ||
                   eventType.Contains("subscription", StringComparison.OrdinalIgnoreCase) ||
                   eventType.Contains("refund", StringComparison.OrdinalIgnoreCase) ||
                   eventType.Contains("dispute", StringComparison.OrdinalIgnoreCase);
        }
    }
}
