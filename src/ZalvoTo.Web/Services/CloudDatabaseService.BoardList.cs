/*
 * Deletes and lists a user's boards and looks up a user's credits through the shared Supabase
 * client. Delete and list first require EnsureSessionPreparedAsync to succeed and resolve the
 * acting user with ResolveEffectiveUserId. They also share a per-user board-list cache: listing
 * fills it and deletion clears it, along with the feature-access cache. An expired JWT becomes a
 * reauthentication error on delete but an empty list on read. The credit lookup finds a profile by
 * id or email, adds the wallet balance, and returns null on any failure.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models.Supabase;
using Supabase;
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;
using Supabase.Postgrest;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Responses;
using System.Text.Json;
using System.Linq.Expressions;

namespace ZalvoTo.Web.Services;

/// <summary>
/// IDatabaseService implementation that pushes board data to Supabase Cloud.
/// Used in WASM mode for the Universal Mind Map Viewer.
/// </summary>
public partial class CloudDatabaseService : IDatabaseService
{
    // -------------------------------------------------------
    // Boards
    // -------------------------------------------------------
    public async Task DeleteBoardAsync(Guid boardId)
    {
        if (!await EnsureSessionPreparedAsync(true))
            throw new InvalidOperationException(GetReauthenticationMessage());

        // Guid.Empty is passed in, so the user comes from the helper alone. If it still resolves
        // to Guid.Empty, null is passed to both cache invalidators below.
        var effectiveUserId = ResolveEffectiveUserId(Guid.Empty);

        try
        {
            await _supabase.From<BoardDto>()
                .Where(x => x.Id == boardId)
                .Delete();

            // Both caches are cleared only after the delete call returns, so a delete that throws
            // leaves them as they were.
            InvalidateCloudFeatureAccessCache(effectiveUserId == Guid.Empty ? null : effectiveUserId);
            InvalidateCloudBoardListCache(effectiveUserId == Guid.Empty ? null : effectiveUserId);
        }
        catch (Exception ex) when (IsExpiredJwtException(ex))
        {
            // Only expired-JWT errors are turned into the reauthentication message; any other
            // exception propagates unchanged.
            throw new InvalidOperationException(GetReauthenticationMessage(), ex);
        }
    }

    // -------------------------------------------------------
    // Usage & Credits Admin (Metrics Control Center)
    // -------------------------------------------------------
    public async Task<UserCreditLookupDto?> FindUserCreditAsync(string emailOrUserId)
    {
        // Blank or whitespace-only input returns null before any query is sent.
        if (string.IsNullOrWhiteSpace(emailOrUserId)) return null;

        var normalized = emailOrUserId.Trim();

        try
        {
            ProfileDto? profile = null;

            // Check if input is a GUID (User ID)
            if (Guid.TryParse(normalized, out var userId))
            {
                // Input that parses as a GUID is matched against the profile id; anything else,
                // such as an email address, falls to the email branch.
                var profRes = await _supabase.From<ProfileDto>()
                    .Where(x => x.Id == userId)
                    .Single();
                profile = profRes;
            }
            else
            {
                // Find by email
                var profRes = await _supabase.From<ProfileDto>()
                    .Where(x => x.Email == normalized)
                    .Limit(1)
                    .Get();
                // Limit(1) with FirstOrDefault keeps the first matching profile, or null when no
                // row matches.
                profile = profRes.Models.FirstOrDefault();
            }

            if (profile == null) return null;

            // Fetch wallet balance
            int balance = 0;
            try
            {
                // The wallet read has its own try, so a missing wallet or a failed read gives a
                // balance of 0 instead of failing the whole lookup.
                var walletRes = await _supabase.From<CreditWalletSupabaseDto>()
                    .Where(x => x.UserId == profile.Id)
                    .Single();
                balance = walletRes?.Balance ?? 0;
            }
            catch
            {
                // No wallet yet means balance is 0
                balance = 0;
            }

            // A profile with a null email is reported as "unknown".
            return new UserCreditLookupDto(
                profile.Id,
                profile.Email ?? "unknown",
                balance,
                profile.PlanType,
                profile.IsLifetime,
                profile.SubscriptionStatus);
        }
        catch (Exception ex)
        {
            // Every other error is logged and returned as null, so callers cannot tell a failure
            // from a user who was not found.
            Console.WriteLine($"[CloudDatabaseService] FindUserCreditAsync error: {ex.Message}");
            return null;
        }
    }
    // -------------------------------------------------------
    // Boards
    // -------------------------------------------------------
    public async Task<List<BoardModel>> GetBoardsAsync(Guid userId)
    {
        // Unlike delete, an unprepared session gives an empty list rather than an exception.
        if (!await EnsureSessionPreparedAsync(true))
            return new List<BoardModel>();

        var effectiveUserId = ResolveEffectiveUserId(userId);

        if (effectiveUserId == Guid.Empty)
            return new List<BoardModel>();

        // A cache hit returns before any query runs.
        if (TryGetCachedCloudBoardList(effectiveUserId, out var cachedBoards))
            return cachedBoards;

        ModeledResponse<BoardDto> response;

        try
        {
            // Only the metadata columns are selected, so Nodes stays empty until a board is
            // opened.
            response = await _supabase.From<BoardDto>()
                .Select(BoardMetadataSelectColumns)
                .Where(x => x.UserId == effectiveUserId)
                .Get();
        }
        catch (Exception ex) when (IsExpiredJwtException(ex))
        {
            Console.WriteLine($"[CloudDatabaseService] GetBoardsAsync auth error: {ex.Message}");
            return new List<BoardModel>();
        }

        // Rows that share an Id collapse to the one with the latest UpdatedAt. For example, two
        // rows for one board updated at 10:00 and 11:00 keep the 11:00 row. The result is then
        // sorted newest first.
        var mappedBoards = response.Models
            .GroupBy(dto => dto.Id)
            .Select(group => group.OrderByDescending(dto => dto.UpdatedAt).First())
            .Select(dto => new BoardModel
            {
                Id = dto.Id,
                UserId = dto.UserId,
                Title = dto.Title,
                Description = dto.Description,
                Nodes = new(), // Details fetched on open
                ThumbnailUrl = dto.ThumbnailUrl,
                IsPublic = dto.IsPublic,
                CreatedAt = dto.CreatedAt,
                UpdatedAt = dto.UpdatedAt,
                LastCameraX = dto.LastCameraX,
                LastCameraY = dto.LastCameraY,
                LastCameraZ = dto.LastCameraZ,
                LastCursorX = dto.LastCursorX,
                LastCursorY = dto.LastCursorY,
                CameraBookmarks = dto.CameraBookmarks
            })
            .OrderByDescending(b => b.UpdatedAt)
            .ToList();

        CacheCloudBoardList(effectiveUserId, mappedBoards);
        // The cache holds mappedBoards, and the caller gets the list from CloneBoardMetadataList
        // rather than that cached instance.
        return CloneBoardMetadataList(mappedBoards);
    }
}
