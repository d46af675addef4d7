/*
 * Reads and writes a user's cloud board and feature access data, board metadata, app settings and
 * admin statistics through a Supabase client. The feature access snapshot comes from one server
 * RPC when it returns a row for the requested user; otherwise it is rebuilt on the client from
 * settings, profile, boards and entitlement, queried in parallel. Board writes first confirm a
 * prepared session and a resolved user, then check write permission before sending any update.
 * Settings reads go through a cache, and changing a setting clears both that cache and the feature
 * access cache. Admin statistics methods log failures and return zero or empty lists instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalvoTo.Shared.Models.Supabase;

namespace ZalvoTo.Web.Services
{
    public partial class CloudDatabaseService : ZalvoTo.Core.Interfaces.IDatabaseService
    {
        /// <summary>
        /// Builds the access snapshot for userId in two stages. An expired-JWT error in either
        /// stage returns a signed-out snapshot carrying the re-authentication message. Other errors
        /// in the client fallback stage are not caught and reach the caller.
        /// </summary>
        private async Task<CloudFeatureAccessSnapshot> BuildCloudFeatureAccessSnapshotAsync(Guid userId)
        {
            if (!await EnsureSessionPreparedAsync(true))
            {
                return CreateSignedOutAccessSnapshot(GetReauthenticationMessage());
            }

            try
            {
                // The RPC takes no parameters, so the row it returns is checked against userId
                // below before it is used.
                var rpcRow = await ExecuteSingleRpcRowAsync<CloudFeatureAccessRpcRow>(
                    "get_cloud_feature_access_snapshot",
                    new Dictionary<string, object>(),
                    nameof(BuildCloudFeatureAccessSnapshotAsync),
                    allowReauthRetry: true);

                // A null row or one for a different user skips the mapping and falls through to
                // the client-side fallback below, just as an RPC failure does.
                if (rpcRow != null && rpcRow.UserId == userId)
                {
                    return MapCloudFeatureAccessSnapshot(rpcRow);
                }
            }
            catch (Exception ex) when (IsExpiredJwtException(ex))
            {
                Console.WriteLine($"[CloudDatabaseService] {nameof(BuildCloudFeatureAccessSnapshotAsync)} auth error: {ex.Message}");
                return CreateSignedOutAccessSnapshot(GetReauthenticationMessage());
            }
            catch (Exception ex)
            {
                // Any error that is not an expired JWT is only logged, so the fallback stage still
                // runs.
                Console.WriteLine($"[CloudDatabaseService] Cloud feature access RPC unavailable, using fallback: {ex.Message}");
            }

            try
            {
                // The four reads start before any is awaited, so they run concurrently. WhenAll
                // waits for all of them, and the awaits that follow only read results that are
                // already complete.
                var settingsTask = GetAppSettingsAsync();
                var profileTask = ExecuteWithSessionRetryAsync(
                    () => _supabase.From<ProfileDto>().Where(x => x.Id == userId).Get(),
                    nameof(BuildCloudFeatureAccessSnapshotAsync) + ".profile",
                    true,
                    true);
                var boardsTask = ExecuteWithSessionRetryAsync(
                    () => _supabase.From<BoardDto>().Where(x => x.UserId == userId).Get(),
                    nameof(BuildCloudFeatureAccessSnapshotAsync) + ".boards",
                    true,
                    true);
                var entitlementTask = TryGetEntitlementForUserAsync(userId);

                await Task.WhenAll(settingsTask, profileTask, boardsTask, entitlementTask);

                var settings = await settingsTask;
                // When no profile row exists, a FREE-plan placeholder with the requested id lets
                // the entitlement calculation continue.
                var profile = (await profileTask).Models.FirstOrDefault() ?? new ProfileDto
                {
                    Id = userId,
                    Email = "unknown",
                    PlanType = "FREE",
                    UpdatedAt = DateTime.UtcNow
                };
                // Rows that share a board Id are collapsed to one, keeping the row with the latest
                // UpdatedAt. Board counts and editable sets then treat each board once.
                var boards = (await boardsTask).Models
                    .GroupBy(x => x.Id)
                    .Select(group => group
                        .OrderByDescending(item => item.UpdatedAt)
                        .First())
                    .ToList();
                var entitlement = await entitlementTask;
                var boardStats = BuildBoardStats(boards);
                // The user may have no aggregate entry, for example when they own no boards. In
                // that case an empty aggregate for userId is used, so BuildEntitlementDto always
                // receives a value.
                boardStats.TryGetValue(userId, out var aggregate);
                aggregate ??= UserBoardAggregate.Empty(userId);

                var dto = BuildEntitlementDto(profile, entitlement, aggregate, settings);
                var existingBoardIds = boards.Select(x => x.Id).ToHashSet();
                // An unlimited plan makes every board editable. Otherwise the most recently
                // updated boards win, with ties going to the older CreatedAt. For example, with a
                // limit of 3 and 5 boards, the 3 newest are editable and the other 2 are not. The
                // limit is clamped at 0 before Take.
                var editableBoardIds = dto.CloudBoardLimit >= UnlimitedBoardLimit
                    ? boards.Select(x => x.Id).ToHashSet()
                    : boards
                        .OrderByDescending(x => x.UpdatedAt)
                        .ThenBy(x => x.CreatedAt)
                        .Take(Math.Max(0, dto.CloudBoardLimit))
                        .Select(x => x.Id)
                        .ToHashSet();

                // The message is null whenever creation is allowed. With locked boards it says how
                // many boards are "editable", otherwise how many are "available", and the plan key
                // is upper-cased.
                var denialReason = dto.CanCreateBoard
                    ? null
                    : dto.LockedBoards > 0
                        ? $"Cloud board limit reached. {FormatBoardLimit(dto.CloudBoardLimit)} boards are editable on the {dto.PlanKey.ToUpperInvariant()} plan."
                        : $"Cloud board limit reached. {FormatBoardLimit(dto.CloudBoardLimit)} boards are available on the {dto.PlanKey.ToUpperInvariant()} plan.";

                return new CloudFeatureAccessSnapshot
                {
                    UserId = userId,
                    PlanKey = dto.PlanKey,
                    EntitlementStatus = dto.Status,
                    CurrentBoardCount = dto.CurrentBoards,
                    CloudBoardLimit = dto.CloudBoardLimit,
                    LockedBoardCount = dto.LockedBoards,
                    CanCreateBoard = dto.CanCreateBoard,
                    CanUseManagedAi = dto.CanUseManagedAi,
                    CanGenerateImage = dto.CanGenerateImage,
                    CanUseContextPack = !string.Equals(dto.ContextPackAccess, "disabled", StringComparison.OrdinalIgnoreCase),
                    DenialReason = denialReason,
                    ExistingBoardIds = existingBoardIds,
                    EditableBoardIds = editableBoardIds
                };
            }
            catch (Exception ex) when (IsExpiredJwtException(ex))
            {
                Console.WriteLine($"[CloudDatabaseService] {nameof(BuildCloudFeatureAccessSnapshotAsync)} auth error: {ex.Message}");
                return CreateSignedOutAccessSnapshot(GetReauthenticationMessage());
            }
        }

        /// <summary>
        /// Converts the RPC row into a snapshot. Null id lists become empty sets, a null plan key
        /// becomes "free" and a null status becomes "active". The denial message is built the same
        /// way as in the fallback path, so callers get matching text from either source.
        /// </summary>
        private static CloudFeatureAccessSnapshot MapCloudFeatureAccessSnapshot(CloudFeatureAccessRpcRow row)
        {
            var existingBoardIds = (row.ExistingBoardIds ?? new List<Guid>()).ToHashSet();
            var editableBoardIds = (row.EditableBoardIds ?? new List<Guid>()).ToHashSet();
            var denialReason = row.CanCreateBoard
                ? null
                : row.LockedBoardCount > 0
                    ? $"Cloud board limit reached. {FormatBoardLimit(row.CloudBoardLimit)} boards are editable on the {(row.PlanKey ?? "free").ToUpperInvariant()} plan."
                    : $"Cloud board limit reached. {FormatBoardLimit(row.CloudBoardLimit)} boards are available on the {(row.PlanKey ?? "free").ToUpperInvariant()} plan.";

            return new CloudFeatureAccessSnapshot
            {
                UserId = row.UserId,
                PlanKey = row.PlanKey ?? "free",
                EntitlementStatus = row.EntitlementStatus ?? "active",
                CurrentBoardCount = row.CurrentBoardCount,
                CloudBoardLimit = row.CloudBoardLimit,
                LockedBoardCount = row.LockedBoardCount,
                CanCreateBoard = row.CanCreateBoard,
                CanUseManagedAi = row.CanUseManagedAi,
                CanGenerateImage = row.CanGenerateImage,
                CanUseContextPack = row.CanUseContextPack,
                DenialReason = denialReason,
                ExistingBoardIds = existingBoardIds,
                EditableBoardIds = editableBoardIds
            };
        }

        /// <summary>
        /// Limits at or above UnlimitedBoardLimit print as "Unlimited". Others use N0 with the
        /// current culture, so 1000 prints as "1,000" under en-US.
        /// </summary>
        private static string FormatBoardLimit(int limit) => limit >= UnlimitedBoardLimit ? "Unlimited" : limit.ToString("N0");

        /// <summary>
        /// Order matters here: session, then resolved user, then the write-permission check, then
        /// the RPC. A failing check stops the method before anything is sent.
        /// </summary>
        public async Task UpdateBoardTitleAsync(Guid boardId, string newTitle)
        {
            if (!await EnsureSessionPreparedAsync(true))
            {
                throw new InvalidOperationException(GetReauthenticationMessage());
            }

            var effectiveUserId = ResolveEffectiveUserId(Guid.Empty);
            // An empty Guid from ResolveEffectiveUserId counts as having no user, and the method
            // throws instead of sending an unattributed update.
            if (effectiveUserId == Guid.Empty)
            {
                throw new InvalidOperationException("Cloud board update requires an authenticated Supabase user.");
            }

            await EnsureBoardWriteAllowedAsync(effectiveUserId, boardId);

            // The timestamp comes from the client clock in UTC and is passed to the RPC as a
            // parameter.
            var payload = new Dictionary<string, object>
            {
                ["p_board_id"] = boardId,
                ["p_title"] = newTitle,
                ["p_updated_at"] = DateTime.UtcNow
            };

            try
            {
                await ExecuteWithSessionRetryAsync(
                    () => _supabase.Rpc("update_board_title", payload),
                    "update_board_title",
                    true,
                    false);
                // The board list cache is cleared only after the RPC succeeds, so a failed update
                // leaves cached titles as they were.
                InvalidateCloudBoardListCache(effectiveUserId);
            }
            catch (Exception ex) when (IsExpiredJwtException(ex))
            {
                // An expired JWT is turned into an InvalidOperationException carrying the
                // re-authentication message. The original exception is kept as the inner
                // exception.
                throw new InvalidOperationException(GetReauthenticationMessage(), ex);
            }
        }

        /// <summary>
        /// Follows the same guard order as the title update and sends camera and cursor coordinates
        /// through an RPC. The board list cache is not cleared after this call.
        /// </summary>
        public async Task UpdateBoardViewStateAsync(Guid boardId, double lastCameraX, double lastCameraY, double lastCameraZ, double lastCursorX, double lastCursorY)
        {
            if (!await EnsureSessionPreparedAsync(true))
            {
                throw new InvalidOperationException(GetReauthenticationMessage());
            }

            var effectiveUserId = ResolveEffectiveUserId(Guid.Empty);
            if (effectiveUserId == Guid.Empty)
            {
                throw new InvalidOperationException("Cloud board update requires an authenticated Supabase user.");
            }

            await EnsureBoardWriteAllowedAsync(effectiveUserId, boardId);

            var payload = new Dictionary<string, object>
            {
                ["p_board_id"] = boardId,
                ["p_last_camera_x"] = lastCameraX,
                ["p_last_camera_y"] = lastCameraY,
                ["p_last_camera_z"] = lastCameraZ,
                ["p_last_cursor_x"] = lastCursorX,
                ["p_last_cursor_y"] = lastCursorY,
                ["p_updated_at"] = DateTime.UtcNow
            };

            try
            {
                await ExecuteWithSessionRetryAsync(
                    () => _supabase.Rpc("update_board_view_state", payload),
                    "update_board_view_state",
                    true,
                    false);
            }
            catch (Exception ex) when (IsExpiredJwtException(ex))
            {
                throw new InvalidOperationException(GetReauthenticationMessage(), ex);
            }
        }

        /// <summary>
        /// Unlike the other board updates, a missing session or user returns false instead of
        /// throwing. An expired JWT during the update still throws.
        /// </summary>
        public async Task<bool> TryUpdateBoardThumbnailAsync(Guid boardId, string thumbnailUrl)
        {
            if (!await EnsureSessionPreparedAsync(true))
            {
                return false;
            }

            var effectiveUserId = ResolveEffectiveUserId(Guid.Empty);
            if (effectiveUserId == Guid.Empty)
            {
                return false;
            }

            await EnsureBoardWriteAllowedAsync(effectiveUserId, boardId);

            try
            {
                // Updates the board row directly through the table API instead of an RPC, setting
                // the thumbnail and the UpdatedAt timestamp in one update.
                await ExecuteWithSessionRetryAsync(
                    () => _supabase.From<BoardDto>()
                        .Where(x => x.Id == boardId)
                        .Set(x => x.ThumbnailUrl, thumbnailUrl)
                        .Set(x => x.UpdatedAt, DateTime.UtcNow)
                        .Update(),
                    "update_board_thumbnail",
                    true,
                    true);
                InvalidateCloudBoardListCache(effectiveUserId);
                return true;
            }
            catch (Exception ex) when (IsExpiredJwtException(ex))
            {
                throw new InvalidOperationException(GetReauthenticationMessage(), ex);
            }
        }

        /// <summary>
        /// Resolves the current user before fetching the snapshot. A session that cannot be
        /// prepared yields a snapshot with the re-authentication message, while an unresolved user
        /// yields one with no message.
        /// </summary>
        public async Task<CloudFeatureAccessSnapshot> GetCurrentUserCloudFeatureAccessAsync()
        {
            if (!await EnsureSessionPreparedAsync(true))
            {
                return CreateSignedOutAccessSnapshot(GetReauthenticationMessage());
            }

            var targetUserId = ResolveEffectiveUserId(Guid.Empty);
            if (targetUserId == Guid.Empty)
            {
                return CreateSignedOutAccessSnapshot(null);
            }

            return await GetCloudFeatureAccessSnapshotAsync(targetUserId, true);
        }

        public Task ResetAllDataAsync()
        {
            Console.WriteLine("[CloudDatabaseService] ResetAllDataAsync called but ignored.");
            return Task.CompletedTask;
        }

        public Task SaveVectorAsync(Guid boardId, string nodeId, string content, byte[] embeddingBlob)
        {
            Console.WriteLine("[CloudDatabaseService] SaveVectorAsync - Cloud vector storage not implemented, use LocalVectorStore instead.");
            return Task.CompletedTask;
        }

        public Task<List<ZalvoTo.Core.Models.VectorDocument>> GetVectorsByBoardAsync(Guid boardId)
        {
            Console.WriteLine("[CloudDatabaseService] GetVectorsByBoardAsync - Cloud vector storage not implemented, use LocalVectorStore instead.");
            return Task.FromResult(new List<ZalvoTo.Core.Models.VectorDocument>());
        }

        public Task DeleteVectorAsync(Guid documentId)
        {
            Console.WriteLine("[CloudDatabaseService] DeleteVectorAsync - Cloud vector storage not implemented.");
            return Task.CompletedTask;
        }

        public Task<Guid?> GetVectorIdByNodeAsync(string nodeId)
        {
            return Task.FromResult<Guid?>(null);
        }

        public Task DeleteVectorsByNodeIdAsync(string nodeId)
        {
            Console.WriteLine("[CloudDatabaseService] DeleteVectorsByNodeIdAsync - Cloud vector storage not implemented.");
            return Task.CompletedTask;
        }

        public Task<ZalvoTo.Core.Models.VectorDocument> GetVectorDocumentAsync(Guid id)
        {
            return Task.FromResult<ZalvoTo.Core.Models.VectorDocument>(null);
        }

        public Task AddVectorDocumentsBatchAsync(List<ZalvoTo.Core.Models.VectorDocument> docs)
        {
            Console.WriteLine("[CloudDatabaseService] AddVectorDocumentsBatchAsync - Cloud vector storage not implemented.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// The cache is checked first. A failed fetch is not cached, so the next call tries the
        /// server again.
        /// </summary>
        public async Task<Dictionary<string, string>> GetAppSettingsAsync()
        {
            if (TryGetCachedAppSettings(out var cachedSettings))
            {
                return cachedSettings;
            }

            try
            {
                var resp = await ExecuteWithSessionRetryAsync(
                    () => _supabase.From<AppSettingDto>().Get(),
                    nameof(GetAppSettingsAsync),
                    false,
                    false);
                // Null values are stored as empty strings. Duplicate keys make ToDictionary throw,
                // and the catch below then returns an empty dictionary.
                var dict = resp.Models.ToDictionary(x => x.Key, x => x.Value ?? "");
                CacheAppSettings(dict);
                return dict;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CloudDatabaseService] GetAppSettingsAsync error: {ex.Message}");
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Records the previous value for the audit log, upserts the new one, and clears the caches
        /// that depend on settings.
        /// </summary>
        public async Task UpsertSettingAsync(string key, string value, string adminEmail)
        {
            try
            {
                string oldValue = null;
                // If the old value cannot be read, for example because the key does not exist yet,
                // oldValue stays null and the upsert goes ahead.
                try
                {
                    var existing = await _supabase.From<AppSettingDto>().Where(x => x.Key == key).Single();
                    oldValue = existing?.Value;
                }
                catch {}

                await _supabase.From<AppSettingDto>().Upsert(new AppSettingDto
                {
                    Key = key,
                    Value = value,
                    UpdatedAt = DateTime.UtcNow
                });
                // Access snapshots are derived from settings, so the feature access cache is
                // cleared as well, with null passed instead of a specific user id.
                InvalidateAppSettingsCache();
                InvalidateCloudFeatureAccessCache(null);

                // The audit entry is written after the upsert. If logging fails, the error is
                // rethrown even though the setting has already changed.
                await LogAuditAsync(adminEmail, "UPDATE_SETTING", key, oldValue, value);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CloudDatabaseService] UpsertSettingAsync error: {ex.Message}");
                throw;
            }
        }

        public async Task<int> GetLtdUserCountAsync()
        {
            try
            {
                var counts = await GetAdminBasicCountsAsync(nameof(GetLtdUserCountAsync));
                // A null counts result and any exception both produce 0, so callers cannot tell
                // them apart from a real zero.
                return counts?.LtdUsers ?? 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CloudDatabaseService] GetLtdUserCountAsync error: {ex.Message}");
                return 0;
            }
        }

        public async Task<int> GetTotalUserCountAsync()
        {
            try
            {
                var counts = await GetAdminBasicCountsAsync(nameof(GetTotalUserCountAsync));
                return counts?.TotalUsers ?? 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CloudDatabaseService] GetTotalUserCountAsync error: {ex.Message}");
                return 0;
            }
        }

        public async Task<List<ZalvoTo.Core.Models.DailyStatDto>> GetDailySignupsAsync(int days = 30)
        {
            try
            {
                var rows = await ExecuteRpcRowsAsync<AdminDailySignupRpcRow>(
                    "admin_get_daily_signups",
                    new Dictionary<string, object> { ["p_days"] = days },
                    nameof(GetDailySignupsAsync),
                    allowReauthRetry: false);

                // Rows are sorted ascending by date on the client, whatever order the RPC returns
                // them in.
                return rows
                    .OrderBy(x => x.Date)
                    .Select(x => new ZalvoTo.Core.Models.DailyStatDto(x.Date, x.Count))
                    .ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CloudDatabaseService] GetDailySignupsAsync error: {ex.Message}");
                return new List<ZalvoTo.Core.Models.DailyStatDto>();
            }
        }

        public async Task<List<ZalvoTo.Core.Models.DailyRevenueDto>> GetDailyRevenueAsync(int days = 30)
        {
            try
            {
                var rows = await ExecuteRpcRowsAsync<AdminDailyRevenueRpcRow>(
                    "admin_get_daily_revenue",
                    new Dictionary<string, object> { ["p_days"] = days },
                    nameof(GetDailyRevenueAsync),
                    allowReauthRetry: false);

                return rows
                    .OrderBy(x => x.Date)
                    .Select(x => new ZalvoTo.Core.Models.DailyRevenueDto(x.Date, x.Revenue, x.TransactionCount))
                    .ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CloudDatabaseService] GetDailyRevenueAsync error: {ex.Message}");
                return new List<ZalvoTo.Core.Models.DailyRevenueDto>();
            }
        }

        public async Task<List<ZalvoTo.Core.Models.ReferrerStatDto>> GetReferrerStatsAsync(int limit = 10)
        {
            try
            {
                // The window is fixed at 30 days; only the row limit comes from the caller.
                var rows = await ExecuteRpcRowsAsync<AdminReferrerStatRpcRow>(
                    "admin_get_referrer_stats",
                    new Dictionary<string, object>
                    {
                        ["p_limit"] = limit,
                        ["p_days"] = 30
                    },
                    nameof(GetReferrerStatsAsync),
                    allowReauthRetry: false);

                // Sorting and Take are applied again on the client, so at most limit rows come
                // back, highest visit count first. A null referrer is reported as "direct".
                return rows
                    .OrderByDescending(x => x.VisitCount)
                    .Take(limit)
                    .Select(x => new ZalvoTo.Core.Models.ReferrerStatDto(x.Referrer ?? "direct", x.VisitCount))
                    .ToList();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CloudDatabaseService] GetReferrerStatsAsync error: {ex.Message}");
                return new List<ZalvoTo.Core.Models.ReferrerStatDto>();
            }
        }
    }
}
