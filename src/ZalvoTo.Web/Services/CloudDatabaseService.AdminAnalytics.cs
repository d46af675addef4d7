/*
 * Serves the admin analytics screens with data read from Supabase, either through table queries
 * built on `_supabase` or through the named RPC helpers `ExecuteRpcRowsAsync` and
 * `ExecuteSingleRpcRowAsync`. Each public read catches every exception, logs it to the console and
 * returns an empty list or null, so the admin pages still render when a query fails. The private
 * helpers work from raw profile, board and entitlement rows. They decode board node JSON, count
 * node categories per owner, turn those counts and activity figures into user tags, and resolve a
 * user's plan, limits and capabilities.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models.Supabase;
using ZalvoTo.Core.Models;
using Supabase.Postgrest;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using Microsoft.JSInterop;

using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace ZalvoTo.Web.Services;

public partial class CloudDatabaseService : IDatabaseService
{
    /// <summary>
    /// Reads the newest webhook events from the generic payment webhook table, or from the
    /// `PaddleEventSupabaseDto` table if that read throws. `limit` goes straight to the query, and
    /// both sources map to the same `WebhookEventDto` shape.
    /// </summary>
    public async Task<List<WebhookEventDto>> GetRecentWebhookEventsAsync(int limit = 20)
    {
        try
        {
            var response = await _supabase
                .From<PaymentWebhookEventSupabaseDto>()
                .Order(x => x.ReceivedAt, Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(limit)
                .Get();

            return response.Models.Select(x => new WebhookEventDto(
                x.EventId,
                x.EventType,
                x.ProcessingStatus,
                x.ProcessingError,
                x.ReceivedAt,
                x.ProcessedAt)).ToList();
        }
        catch (Exception ex)
        {
            // The catch only logs and falls through to the second query. A successful but empty
            // first read returns at once, so only an exception triggers the fallback table.
            Console.WriteLine($"[CloudDatabaseService] GetRecentWebhookEventsAsync generic read failed: {ex.Message}");
        }

        try
        {
            var fallbackResponse = await _supabase
                .From<PaddleEventSupabaseDto>()
                .Order(x => x.ReceivedAt, Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(limit)
                .Get();

            return fallbackResponse.Models.Select(x => new WebhookEventDto(
                x.EventId,
                x.EventType,
                x.ProcessingStatus,
                x.ProcessingError,
                x.ReceivedAt,
                x.ProcessedAt)).ToList();
        }
        catch (Exception ex)
        {
            // Both reads failed. An empty list is returned here, so callers cannot tell "no
            // events" apart from "events unavailable".
            Console.WriteLine($"[CloudDatabaseService] GetRecentWebhookEventsAsync fallback error: {ex.Message}");
            return new List<WebhookEventDto>();
        }
    }

    /// <summary>
    /// Calls the `admin_get_recent_credit_ledger` RPC with `p_limit`. A null email becomes
    /// "unknown" and a null reason becomes an empty string, while `Provider` and `ProviderRef` pass
    /// through unchanged, nulls included.
    /// </summary>
    public async Task<List<CreditLedgerEntryDto>> GetRecentCreditLedgerAsync(int limit = 20)
    {
        try
        {
            var parameters = new Dictionary<string, object>
            {
                ["p_limit"] = limit
            };

            var rpcResult = await ExecuteRpcRowsAsync<AdminRecentCreditLedgerRpcRow>(
                "admin_get_recent_credit_ledger",
                parameters,
                nameof(GetRecentCreditLedgerAsync));

            return rpcResult.Select(x => new CreditLedgerEntryDto(
                x.Id,
                x.UserId,
                x.Email ?? "unknown",
                x.Delta,
                x.Reason ?? string.Empty,
                x.Provider,
                x.ProviderRef,
                x.CreatedAt)).ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetRecentCreditLedgerAsync error: {ex.Message}");
            return new List<CreditLedgerEntryDto>();
        }
    }

    /// <summary>
    /// Calls `admin_get_managed_ai_margin_summary` with `p_days`. Null workload, tier and model
    /// labels become "unknown" and a null settlement status becomes "pending". Point and USD
    /// figures are copied without any recalculation.
    /// </summary>
    public async Task<List<ManagedAiMarginSummaryDto>> GetManagedAiMarginSummaryAsync(int days = 30)
    {
        try
        {
            var parameters = new Dictionary<string, object>
            {
                ["p_days"] = days
            };

            var rpcResult = await ExecuteRpcRowsAsync<AdminManagedAiMarginSummaryRpcRow>(
                "admin_get_managed_ai_margin_summary",
                parameters,
                nameof(GetManagedAiMarginSummaryAsync));

            return rpcResult.Select(x => new ManagedAiMarginSummaryDto(
                x.Workload ?? "unknown",
                x.ModelTier ?? "unknown",
                x.Model ?? "unknown",
                x.SettlementStatus ?? "pending",
                x.RequestCount,
                x.ReservedPoints,
                x.FinalCostPoints,
                x.RefundedPoints,
                x.ExtraSpentPoints,
                x.ShortfallPoints,
                x.ProviderCostUsd,
                x.EstimatedRevenueUsd,
                x.EstimatedGrossMarginUsd)).ToList();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] GetManagedAiMarginSummaryAsync error: {ex.Message}");
            return new List<ManagedAiMarginSummaryDto>();
        }
    }

    /// <summary>
    /// Calls `admin_get_heavy_users` with `p_limit`. The row order from the RPC is kept, and only a
    /// null email is replaced, with "unknown".
    /// </summary>
    public async Task<List<HeavyUserDto>> GetHeavyUsersAsync(int limit = 10)
    {
        try
        {
            var parameters = new Dictionary<string, object>
            {
                ["p_limit"] = limit
            };
            var rpcResult = await ExecuteRpcRowsAsync<AdminHeavyUserRpcRow>(
                "admin_get_heavy_users",
                parameters,
                nameof(GetHeavyUsersAsync));

            return rpcResult.Select(x => new HeavyUserDto(
                x.UserId,
                x.Email ?? "unknown",
                x.NodesCount,
                x.BoardsCount,
                x.AiUsageCount,
                x.LastActiveAt)).ToList();
        }
        catch (Exception ex)
        {
             Console.WriteLine($"[CloudDatabaseService] GetHeavyUsersAsync error: {ex.Message}");
             return new List<HeavyUserDto>();
        }
    }

    /// <summary>
    /// Rows are re-sorted here by cohort month as a string, then by week. A null cohort month sorts
    /// ahead of all others under the default string comparer and is then emitted as an empty
    /// string. For example, rows (B,0), (A,1), (A,0) come out as A0, A1, B0.
    /// </summary>
    public async Task<List<CohortDataDto>> GetCohortRetentionAsync(int months = 6)
    {
        try
        {
            var parameters = new Dictionary<string, object>
            {
                ["p_months"] = months
            };

            var rpcResult = await ExecuteRpcRowsAsync<AdminCohortRetentionRpcRow>(
                "admin_get_cohort_retention",
                parameters,
                nameof(GetCohortRetentionAsync));

            return rpcResult
                .OrderBy(x => x.CohortMonth)
                .ThenBy(x => x.Week)
                .Select(x => new CohortDataDto(x.CohortMonth ?? string.Empty, x.Week, x.RetentionRate)).ToList();
        }
        catch (Exception ex)
        {
             Console.WriteLine($"[CloudDatabaseService] GetCohortRetentionAsync error: {ex.Message}");
             return new List<CohortDataDto>();
        }
    }

    /// <summary>
    /// Calls `admin_check_anomaly` with no parameters. A missing row and a failed call both yield
    /// null, so null means "nothing to show" to the caller either way.
    /// </summary>
    public async Task<AnomalyAlertDto?> CheckAnomaliesAsync()
    {
        try
        {
            var rpcResult = await ExecuteSingleRpcRowAsync<AdminAnomalyAlertRpcRow>(
                "admin_check_anomaly",
                new Dictionary<string, object>(),
                nameof(CheckAnomaliesAsync));

            return rpcResult?.ToDto();
        }
        catch (Exception ex)
        {
             Console.WriteLine($"[CloudDatabaseService] CheckAnomaliesAsync error: {ex.Message}");
             return null;
        }
    }

    /// <summary>
    /// Writes one error log row with a fresh id and the current UTC time. A `userId` that is null
    /// or not a valid GUID is stored as a null user. Insert failures are only logged, so reporting
    /// an error never throws back into the code that reported it.
    /// </summary>
    public async Task LogErrorAsync(string? userId, string errorType, string message, string? stackTrace, string? pageUrl)
    {
         try
         {
             await _supabase.From<ZalvoTo.Shared.Models.Supabase.ErrorLogDto>().Insert(new ZalvoTo.Shared.Models.Supabase.ErrorLogDto
             {
                 Id = Guid.NewGuid(),
                 UserId = Guid.TryParse(userId, out var uid) ? uid : null,
                 ErrorType = errorType,
                 Message = message,
                 StackTrace = stackTrace,
                 PageUrl = pageUrl,
                 CreatedAt = DateTime.UtcNow
             });
         }
         catch (Exception ex)
         {
             Console.WriteLine($"[CloudDatabaseService] LogErrorAsync error: {ex.Message}");
         }
    }

    /// <summary>
    /// Groups boards by owner, creating an empty aggregate the first time an owner is seen. It then
    /// adds each board and each decoded node to that owner's counts. Boards whose content fails to
    /// decode add to `BoardsCount` but contribute zero nodes.
    /// </summary>
    private static Dictionary<Guid, UserBoardAggregate> BuildBoardStats(IEnumerable<BoardDto> boards)
    {
        var result = new Dictionary<Guid, UserBoardAggregate>();

        foreach (var board in boards)
        {
            if (!result.TryGetValue(board.UserId, out var aggregate))
            {
                aggregate = UserBoardAggregate.Empty(board.UserId);
                result[board.UserId] = aggregate;
            }

            aggregate.BoardsCount++;
            // Keeps the latest `UpdatedAt` seen across all of the owner's boards.
            if (board.UpdatedAt > aggregate.LastBoardUpdatedAt)
            {
                aggregate.LastBoardUpdatedAt = board.UpdatedAt;
            }

            foreach (var node in DeserializeNodes(board.ContentJson))
            {
                aggregate.TotalNodes++;

                // Content type is trimmed and lower-cased. Text categories need an exact match,
                // but image only needs a substring. The checks are independent, so one node can
                // add to several counters: for example, "ai-image" counts as an image node and,
                // through `IsLikelyAiResult`, as an AI result node.
                var contentType = (node.ContentType ?? string.Empty).Trim().ToLowerInvariant();
                if (contentType is "text" or "note" or "memo" or "code")
                {
                    aggregate.TextNodes++;
                }

                if (contentType.Contains("image", StringComparison.OrdinalIgnoreCase))
                {
                    aggregate.ImageNodes++;
                }

                if (IsLikelyAiResult(node))
                {
                    aggregate.AiResultNodes++;
                }

                if (IsClipboardNode(node))
                {
                    aggregate.ClipboardPastes++;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Blank input, malformed JSON and JSON `null` all return an empty list. Bad board content
    /// therefore lowers node counts instead of aborting the whole aggregation.
    /// </summary>
    private static List<NodeModel> DeserializeNodes(string? contentJson)
    {
        if (string.IsNullOrWhiteSpace(contentJson))
        {
            return new List<NodeModel>();
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<NodeModel>>(contentJson) ?? new List<NodeModel>();
        }
        catch
        {
            return new List<NodeModel>();
        }
    }

    /// <summary>
    /// A JSON string value holds node JSON as text, so it is unwrapped and passed to the string
    /// overload. Null and undefined values give an empty list, as do objects, numbers and booleans;
    /// only arrays are deserialized directly.
    /// </summary>
    private static List<NodeModel> DeserializeNodes(JsonElement nodesJson)
    {
        if (nodesJson.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return new List<NodeModel>();
        }

        if (nodesJson.ValueKind == JsonValueKind.String)
        {
            return DeserializeNodes(nodesJson.GetString());
        }

        if (nodesJson.ValueKind != JsonValueKind.Array)
        {
            return new List<NodeModel>();
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<NodeModel>>(nodesJson.GetRawText()) ?? new List<NodeModel>();
        }
        catch
        {
            return new List<NodeModel>();
        }
    }

    /// <summary>
    /// Decodes only when the compression tag is "gzip-base64", compared case-insensitively. Any
    /// other tag, including null, or a blank payload gives an empty list.
    /// </summary>
    private static List<NodeModel> DeserializeCompressedNodes(string? base64, string? compression)
    {
        if (string.IsNullOrWhiteSpace(base64) ||
            !string.Equals(compression, "gzip-base64", StringComparison.OrdinalIgnoreCase))
        {
            return new List<NodeModel>();
        }

        try
        {
            // The payload is base64-decoded, fully decompressed into memory and then parsed as a
            // node list. Bad base64, a corrupt gzip stream and invalid JSON all land in the catch
            // below and return an empty list.
            var compressedBytes = Convert.FromBase64String(base64);
            using var compressedStream = new MemoryStream(compressedBytes);
            using var gzip = new GZipStream(compressedStream, CompressionMode.Decompress);
            using var jsonStream = new MemoryStream();
            gzip.CopyTo(jsonStream);

            return JsonSerializer.Deserialize<List<NodeModel>>(jsonStream.ToArray()) ?? new List<NodeModel>();
        }
        catch
        {
            return new List<NodeModel>();
        }
    }

    /// <summary>
    /// Returns true if "ai" appears as a case-insensitive substring of the content type or of any
    /// metadata key or value. The match is broad: a content type of "detail" contains "ai" and
    /// counts. Failing that, a node counts only when both `Prompt` and `Response` are non-blank.
    /// </summary>
    private static bool IsLikelyAiResult(NodeModel node)
    {
        if ((node.ContentType ?? string.Empty).Contains("ai", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (node.Metadata != null &&
            (node.Metadata.Keys.Any(key => key.Contains("ai", StringComparison.OrdinalIgnoreCase)) ||
             node.Metadata.Values.Any(value => value.Contains("ai", StringComparison.OrdinalIgnoreCase))))
        {
            return true;
        }

        return !string.IsNullOrWhiteSpace(node.Prompt) &&
               !string.IsNullOrWhiteSpace(node.Response);
    }

    /// <summary>
    /// Null or empty metadata is never treated as a paste. Otherwise any key or value containing
    /// "clipboard" or "paste", ignoring case, marks the node.
    /// </summary>
    private static bool IsClipboardNode(NodeModel node)
    {
        if (node.Metadata == null || node.Metadata.Count == 0)
        {
            return false;
        }

        return node.Metadata.Keys.Any(key =>
                   key.Contains("clipboard", StringComparison.OrdinalIgnoreCase) ||
                   key.Contains("paste", StringComparison.OrdinalIgnoreCase)) ||
               node.Metadata.Values.Any(value =>
                   value.Contains("clipboard", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("paste", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each rule is checked separately, so a user can get any number of tags, including none. The
    /// result is a plain list of display labels in a fixed order.
    /// </summary>
    private static List<string> BuildUserTags(ProfileDto profile, UserBoardAggregate boardStats, AdminUserActivitySummaryRpcRow activity)
    {
        var tags = new List<string>();

        // A missing `CreatedAt` is treated as now, so a profile with no creation date is always
        // tagged "New user".
        if ((profile.CreatedAt ?? DateTime.UtcNow) >= DateTime.UtcNow.AddDays(-7))
        {
            tags.Add("New user");
        }

        // "Activated" and "Power user" overlap. One board with 30 nodes gets both tags, while
        // three boards with no nodes get only "Power user".
        if (boardStats.BoardsCount > 0 && boardStats.TotalNodes >= 10)
        {
            tags.Add("Activated");
        }

        if (boardStats.BoardsCount >= 3 || boardStats.TotalNodes >= 30)
        {
            tags.Add("Power user");
        }

        if (activity.AiAsks >= 5)
        {
            tags.Add("AI-heavy");
        }

        if (activity.TotalCreditsSpent >= 250)
        {
            tags.Add("Credit-heavy");
        }

        // Needs at least 3 visits, 2 boards and 3 AI asks, and no paid payments, all at the same
        // time. Paying once removes this tag for good.
        if (activity.VisitCount >= 3 &&
            boardStats.BoardsCount >= 2 &&
            activity.AiAsks >= 3 &&
            activity.PaidPaymentCount == 0)
        {
            tags.Add("Payment-ready");
        }

        // A user with no recorded visit is never tagged "At-risk"; only a last visit 14 or more
        // days ago counts.
        if (activity.LastVisitAt.HasValue && activity.LastVisitAt.Value <= DateTime.UtcNow.AddDays(-14))
        {
            tags.Add("At-risk");
        }

        if (activity.ErrorCount > 0 || activity.AiFailureCount > 0)
        {
            tags.Add("Possible bug victim");
        }

        if (activity.RefundCount > 0)
        {
            tags.Add("Refund risk");
        }

        return tags;
    }

    /// <summary>
    /// Builds the newest-first, limited query, then adds a provider equality filter only when
    /// `provider` is not blank. Any failure returns an empty list, so callers see no events rather
    /// than an error.
    /// </summary>
    private async Task<List<PaymentWebhookEventSupabaseDto>> TryGetPaymentWebhookEventsAsync(int limit, string? provider)
    {
        try
        {
            var query = _supabase
                .From<PaymentWebhookEventSupabaseDto>()
                .Order(x => x.ReceivedAt, Supabase.Postgrest.Constants.Ordering.Descending)
                .Limit(limit);

            if (!string.IsNullOrWhiteSpace(provider))
            {
                query = query.Where(x => x.Provider == provider);
            }

            var response = await query.Get();
            return response.Models;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] TryGetPaymentWebhookEventsAsync unavailable: {ex.Message}");
            return new List<PaymentWebhookEventSupabaseDto>();
        }
    }

    /// <summary>
    /// Reads the user's entitlement rows through `ExecuteWithSessionRetryAsync` and takes the first
    /// one. Any exception becomes null, which `BuildEntitlementDto` accepts and treats as "no row",
    /// falling back to profile fields.
    /// </summary>
    private async Task<EntitlementSupabaseDto?> TryGetEntitlementForUserAsync(Guid userId)
    {
        try
        {
            var response = await ExecuteWithSessionRetryAsync(
                () => _supabase.From<EntitlementSupabaseDto>()
                    .Where(x => x.UserId == userId)
                    .Get(),
                nameof(TryGetEntitlementForUserAsync),
                allowMutation: true,
                treatRowLevelSecurityAsSessionIssue: false);

            return response.Models.FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Entitlement row fields win over profile fields wherever both exist. The plan key falls back
    /// from the row, to the profile plan type, to "ltd" for lifetime profiles, and otherwise to
    /// "free". Board limits drive the flags. For example, a limit of 3 with 5 boards gives 2 locked
    /// boards, and both creating and saving are refused. An unlimited limit gives 0 locked boards
    /// and always allows creation.
    /// </summary>
    private static EntitlementDto BuildEntitlementDto(
        ProfileDto profile,
        EntitlementSupabaseDto? row,
        UserBoardAggregate boardStats,
        Dictionary<string, string> settings)
    {
        var planKey = row?.PlanKey ?? profile.PlanType ?? (profile.IsLifetime ? "ltd" : "free");
        var normalizedPlanKey = NormalizePlanKey(planKey);
        var normalizedStatus = NormalizeEntitlementStatus(row?.Status, profile, normalizedPlanKey);
        var capabilitiesJson = row?.CapabilitiesJson;
        var cloudBoardLimit = ResolveCloudBoardLimit(normalizedPlanKey, normalizedStatus, capabilitiesJson, settings);
        var lockedBoards = cloudBoardLimit >= UnlimitedBoardLimit
            ? 0
            : Math.Max(0, boardStats.BoardsCount - cloudBoardLimit);
        var canCreateBoard = cloudBoardLimit >= UnlimitedBoardLimit || boardStats.BoardsCount < cloudBoardLimit;
        var canSaveBoard = lockedBoards == 0;
        var canUseManagedAi = ResolveManagedAiCapability(normalizedPlanKey, normalizedStatus, capabilitiesJson);
        var canGenerateImage = ResolveImageCapability(normalizedPlanKey, normalizedStatus, capabilitiesJson);
        var contextPackAccess = ResolveContextPackAccess(normalizedPlanKey, normalizedStatus, capabilitiesJson);

        // `SourceRef` falls back to the subscription id, then to the customer id. The start date
        // falls back to the first paid date, then the creation date, then the current UTC time;
        // the end date chain can end in null. Stored capabilities JSON is kept as-is, and is built
        // from the resolved values only when it is blank.
        return new EntitlementDto(
            profile.Id,
            profile.Email ?? "unknown",
            normalizedPlanKey,
            normalizedStatus,
            string.IsNullOrWhiteSpace(row?.Source) ? DeriveEntitlementSource(profile, normalizedPlanKey) : row!.Source!,
            !string.IsNullOrWhiteSpace(row?.SourceRef) ? row!.SourceRef! : (!string.IsNullOrWhiteSpace(profile.SubscriptionId) ? profile.SubscriptionId! : profile.CustomerId!),
            row?.StartsAt ?? profile.FirstPaidAt ?? profile.CreatedAt ?? DateTime.UtcNow,
            row?.EndsAt ?? profile.CurrentPeriodEndsAt ?? profile.TrialEndsAt ?? profile.NextBillDate,
            cloudBoardLimit,
            boardStats.BoardsCount,
            lockedBoards,
            canCreateBoard,
            canSaveBoard,
            canUseManagedAi,
            canGenerateImage,
            contextPackAccess,
            string.IsNullOrWhiteSpace(capabilitiesJson)
                ? BuildCapabilitiesJson(cloudBoardLimit, canUseManagedAi, canGenerateImage, contextPackAccess)
                : capabilitiesJson!,
            row?.UpdatedAt ?? profile.UpdatedAt);
    }

    /// <summary>
    /// Copies the board and capability fields of an already-built entitlement into the feature
    /// limit shape. The final argument is always null here.
    /// </summary>
    private static FeatureLimitStatusDto MapFeatureLimitStatus(EntitlementDto entitlement)
    {
        return new FeatureLimitStatusDto(
            entitlement.UserId,
            entitlement.Email,
            entitlement.PlanKey,
            entitlement.Status,
            entitlement.CurrentBoards,
            entitlement.CloudBoardLimit,
            entitlement.LockedBoards,
            entitlement.CanCreateBoard,
            entitlement.CanSaveBoard,
            entitlement.CanUseManagedAi,
            entitlement.CanGenerateImage,
            null);
    }
}
