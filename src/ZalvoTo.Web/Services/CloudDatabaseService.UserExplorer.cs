/*
 * Builds one admin view of a single user from an input that may be either a GUID user id or an
 * email address. Once the profile is found, it starts four database RPCs, the app-settings read
 * and the entitlement lookup at the same time, and waits for all of them. It then merges the
 * results into one UserExplorerDto, using BuildEntitlementDto for access limits and BuildUserTags
 * for labels. Blank input, an unknown user and any thrown exception all end in the same null
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models.Supabase;

namespace ZalvoTo.Web.Services
{
    public partial class CloudDatabaseService : IDatabaseService
    {
        /// <summary>
        /// Callers get null in three different cases: the input was blank, no profile matched, or
        /// an error was thrown. They cannot tell these cases apart.
        /// </summary>
        public async Task<UserExplorerDto?> GetUserExplorerAsync(string emailOrUserId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(emailOrUserId)) return null;
                var normalized = emailOrUserId.Trim();
                ProfileDto? targetProfile = null;

                if (Guid.TryParse(normalized, out var requestedUserId))
                {
                    var profileById = await _supabase
                        .From<ProfileDto>()
                        .Where(x => x.Id == requestedUserId)
                        .Single();
                    targetProfile = profileById;
                }
                else
                {
                    // Limit(1) with FirstOrDefault returns null when no profile has this email.
                    // When several profiles match, it takes the first row returned.
                    targetProfile = (await _supabase
                        .From<ProfileDto>()
                        .Where(x => x.Email == normalized)
                        .Limit(1)
                        .Get()).Models.FirstOrDefault();
                }

                if (targetProfile == null) return null;

                // These tasks are started without being awaited, so the RPCs run concurrently.
                // Each one is keyed by the resolved profile id, not by the raw input.
                var statsTask = ExecuteSingleRpcRowAsync<AdminUserBoardStatsRpcRow>(
                    "admin_get_user_board_stats",
                    new Dictionary<string, object?>
                    {
                        ["p_user_id"] = targetProfile.Id
                    });

                var boardsTask = ExecuteRpcRowsAsync<AdminUserBoardSummaryRpcRow>(
                    "admin_get_user_board_summaries",
                    new Dictionary<string, object?>
                    {
                        ["p_user_id"] = targetProfile.Id
                    });

                var activityTask = ExecuteSingleRpcRowAsync<AdminUserActivitySummaryRpcRow>(
                    "admin_get_user_activity_summary",
                    new Dictionary<string, object?>
                    {
                        ["p_user_id"] = targetProfile.Id
                    });

                // The timeline RPC is asked for at most 40 events, so older history is not shown
                // here.
                var timelineTask = ExecuteRpcRowsAsync<AdminUserTimelineRpcRow>(
                    "admin_get_user_timeline",
                    new Dictionary<string, object?>
                    {
                        ["p_user_id"] = targetProfile.Id,
                        ["p_limit"] = 40
                    });

                var settingsTask = GetAppSettingsAsync();
                var entitlementTask = TryGetEntitlementForUserAsync(targetProfile.Id);

                // WhenAll throws if any of the six tasks fails, and the catch below turns that
                // into null. The awaits that follow only read results that are already complete.
                await Task.WhenAll(statsTask, boardsTask, activityTask, timelineTask, settingsTask, entitlementTask);

                var boardsRpc = await boardsTask;
                var defaultConfigsRaw = await settingsTask;
                var explicitEntitlement = await entitlementTask;

                // If the stats or activity RPC returns no row, the zeroed Empty placeholders for
                // this user are used instead. This keeps the field reads below from dealing with
                // missing data.
                var stats = (await statsTask)?.ToAggregate(targetProfile.Id) ?? UserBoardAggregate.Empty(targetProfile.Id);
                var activity = (await activityTask) ?? AdminUserActivitySummaryRpcRow.Empty(targetProfile.Id);

                var boardSummaries = boardsRpc
                    .Select(x => x.ToDto())
                    .ToList();

                var timelineEvents = (await timelineTask)
                    .Select(x => x.ToDto())
                    .ToList();

                // The entitlement is derived from four inputs: the profile, the explicit
                // entitlement lookup, the board stats and the raw default settings. Its board
                // limit, locked-board count and permission flags feed the DTO below.
                var entitlement = BuildEntitlementDto(targetProfile, explicitEntitlement, stats, defaultConfigsRaw);
                var userTags = BuildUserTags(targetProfile, stats, activity);

                // Email falls back to "unknown" when the profile has none. AverageBoardSize is
                // rounded to two places; for example, 25 nodes over 4 boards gives 6.25, and zero
                // boards gives 0 so there is no division by zero. CanUseContextPack is true for
                // any ContextPackAccess value other than "none", compared without regard to case,
                // and that includes a null value.
                var details = new UserExplorerDto
                {
                    UserId = targetProfile.Id,
                    Email = targetProfile.Email ?? "unknown",
                    FullName = targetProfile.FullName,
                    CreatedAt = targetProfile.CreatedAt,
                    LastActiveAt = activity.LastActiveAt,
                    Country = activity.Country,
                    Referrer = activity.Referrer,
                    PlanType = targetProfile.PlanType,
                    SubscriptionStatus = targetProfile.SubscriptionStatus,
                    BillingProvider = targetProfile.BillingProvider,
                    CustomerId = targetProfile.CustomerId,
                    EntitlementPlanKey = entitlement.PlanKey,
                    EntitlementStatus = entitlement.Status,
                    EntitlementSource = entitlement.Source,
                    EntitlementSourceRef = entitlement.SourceRef,
                    EntitlementStartsAt = entitlement.StartsAt,
                    EntitlementEndsAt = entitlement.EndsAt,
                    EntitlementCapabilitiesJson = entitlement.CapabilitiesJson,
                    IsLifetime = targetProfile.IsLifetime,
                    WalletBalance = activity.WalletBalance,
                    TotalCreditsGranted = activity.TotalCreditsGranted,
                    TotalCreditsSpent = activity.TotalCreditsSpent,
                    TotalPaymentsUsd = activity.TotalPaymentsUsd,
                    RefundCount = activity.RefundCount,
                    BoardsCreated = stats.BoardsCount,
                    ActiveBoards = activity.ActiveBoards,
                    TotalNodes = stats.TotalNodes,
                    TextNodes = stats.TextNodes,
                    ImageNodes = stats.ImageNodes,
                    ClipboardPastes = stats.ClipboardPastes,
                    AiAsks = activity.AiAsks,
                    ImageGenerations = activity.ImageGenerations,
                    AiResultNodes = stats.AiResultNodes,
                    AverageBoardSize = stats.BoardsCount > 0 ? Math.Round((decimal)stats.TotalNodes / stats.BoardsCount, 2) : 0m,
                    CloudBoardCount = stats.BoardsCount,
                    CloudBoardLimit = entitlement.CloudBoardLimit,
                    LockedBoardCount = entitlement.LockedBoards,
                    CanCreateBoard = entitlement.CanCreateBoard,
                    CanSaveBoard = entitlement.CanSaveBoard,
                    CanUseManagedAi = entitlement.CanUseManagedAi,
                    CanGenerateImage = entitlement.CanGenerateImage,
                    CanUseContextPack = !string.Equals(entitlement.ContextPackAccess, "none", StringComparison.OrdinalIgnoreCase),
                    Tags = userTags,
                    Boards = boardSummaries,
                    Timeline = timelineEvents
                };

                return details;
            }
            catch (Exception ex)
            {
                // Only the exception message is written to the console, without the stack trace,
                // and the exception is not rethrown.
                Console.WriteLine($"[CloudDatabaseService] GetUserExplorerAsync error: {ex.Message}");
                return null;
            }
        }
    }
}
