/*
 * Persists and loads boards in a Supabase backend for the signed-in user, keeping short-lived
 * in-memory caches of feature access, per-user board lists and app settings. Every write first
 * prepares the session, resolves the user from the board or the current session, and asks
 * EnsureBoardWriteAllowedAsync whether the board may be edited or created. Snapshot saves and
 * loads try a chain of RPC functions in order, dropping to the next one on any failure except an
 * expired JWT. After a successful write the board-list cache for that user is dropped, and the
 * feature-access cache is dropped too when a full save created a new board. Each cache has its own
 * lock object and a timestamp, and hands out copies so callers never share the cached instances.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models.Supabase;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Responses;
using System.IO.Compression;
using System.Text.Json;

namespace ZalvoTo.Web.Services;

public partial class CloudDatabaseService(Supabase.Client supabase, SupabaseSessionCoordinator? sessionCoordinator = null) : IDatabaseService
{
    private readonly Supabase.Client _supabase = supabase;
    private readonly SupabaseSessionCoordinator? _sessionCoordinator = sessionCoordinator;
    /// <summary>
    /// Not read anywhere in this part of the class.
    /// </summary>
    private const int UnlimitedBoardLimit = 999999;
    /// <summary>
    /// Lists board metadata columns only; no node content column is named.
    /// </summary>
    private const string BoardMetadataSelectColumns = "id,user_id,title,description,thumbnail_url,is_public,last_camera_x,last_camera_y,last_camera_z,last_cursor_x,last_cursor_y,camera_bookmarks,created_at,updated_at";
    /// <summary>
    /// The settings cache and its timestamp are read and written together under
    /// _appSettingsCacheGate; a default timestamp marks the empty state.
    /// </summary>
    private Dictionary<string, string>? _cachedAppSettings;
    private DateTime _cachedAppSettingsAtUtc;
    private AdminBasicCountsRpcRow? _cachedAdminBasicCounts;
    private DateTime _cachedAdminBasicCountsAtUtc;
    /// <summary>
    /// Holds a single user's snapshot at a time; a lookup for any other user misses.
    /// </summary>
    private CloudFeatureAccessSnapshot? _cachedCloudFeatureAccess;
    private DateTime _cachedCloudFeatureAccessAtUtc;
    private readonly object _appSettingsCacheGate = new();
    private readonly object _adminBasicCountsCacheGate = new();
    private readonly object _adminCreditTotalsCacheGate = new();
    private readonly object _cloudFeatureAccessCacheGate = new();
    private readonly object _cloudBoardListCacheGate = new();
    /// <summary>
    /// Credit totals are cached per hour count, each entry carrying the time it was stored.
    /// </summary>
    private readonly Dictionary<int, (AdminCreditTotalsRpcRow Totals, DateTime CachedAtUtc)> _cachedAdminCreditTotalsByHours = new();
    private readonly Dictionary<int, Task<AdminCreditTotalsRpcRow>> _pendingAdminCreditTotalsLoadsByHours = new();
    /// <summary>
    /// Board lists per user, metadata only; entries expire by CloudBoardListCacheDuration and are
    /// removed on any write by that user.
    /// </summary>
    private readonly Dictionary<Guid, (List<BoardModel> Boards, DateTime CachedAtUtc)> _cachedCloudBoardListsByUser = new();
    /// <summary>
    /// Nothing needs setting up, so this completes at once.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task SaveBoardAsync(BoardModel board, bool includeJsonMirror = false)
    {
        // The session is refreshed before any write; failure becomes a re-authentication error
        // instead of a request that would be rejected.
        if (!await EnsureSessionPreparedAsync(refreshFirst: true))
        {
            throw new InvalidOperationException(GetReauthenticationMessage());
        }

        // A board with an empty UserId takes the session user's id; a non-empty one is kept as is.
        var effectiveUserId = ResolveEffectiveUserId(board.UserId);
        if (effectiveUserId == Guid.Empty)
        {
            throw new InvalidOperationException("Cloud board save requires an authenticated Supabase user.");
        }

        // The board is stamped with the resolved id, so the caller's instance is changed too.
        board.UserId = effectiveUserId;
        // Throws when the write is denied; the returned snapshot also tells whether the board
        // already existed.
        var accessSnapshot = await EnsureBoardWriteAllowedAsync(effectiveUserId, board.Id);
        var wasExistingBoard = accessSnapshot.ExistingBoardIds.Contains(board.Id);

        // Without the mirror, the board goes through the compressed snapshot RPCs rather than a
        // table upsert.
        if (!includeJsonMirror)
        {
            await SaveBoardSnapshotWithoutJsonMirrorAsync(board);
            InvalidateCloudBoardListCache(effectiveUserId);
            // Only a newly created board changes the board count held in the feature-access
            // snapshot, so updates leave that cache alone.
            if (!wasExistingBoard)
            {
                InvalidateCloudFeatureAccessCache(effectiveUserId);
            }

            return;
        }

        // The mirror path writes the whole node list as JSON into the board row, then replaces the
        // node snapshot separately.
        var dto = new BoardDto
        {
            Id = board.Id,
            UserId = effectiveUserId,
            Title = board.Title,
            Description = board.Description,
            ContentJson = JsonSerializer.Serialize(board.Nodes),
            ThumbnailUrl = board.ThumbnailUrl,
            IsPublic = board.IsPublic,
            CreatedAt = board.CreatedAt,
            UpdatedAt = DateTime.UtcNow,
            LastCameraX = board.LastCameraX,
            LastCameraY = board.LastCameraY,
            LastCameraZ = board.LastCameraZ,
            LastCursorX = board.LastCursorX,
            LastCursorY = board.LastCursorY,
            CameraBookmarks = board.CameraBookmarks
        };

        try
        {
            // The upsert runs first so the board row exists before its node snapshot is replaced.
            await _supabase.From<BoardDto>().Upsert(dto);
            await TryReplaceBoardNodeSnapshotAsync(board.Id, board.Nodes);
            InvalidateCloudBoardListCache(effectiveUserId);
            if (!wasExistingBoard)
            {
                InvalidateCloudFeatureAccessCache(effectiveUserId);
            }
        }
        catch (Exception ex) when (IsExpiredJwtException(ex))
        {
            // Only expired-token errors are rewrapped with the re-authentication message; other
            // failures propagate unchanged.
            throw new InvalidOperationException(GetReauthenticationMessage(), ex);
        }
    }

    private async Task SaveBoardSnapshotWithoutJsonMirrorAsync(BoardModel board)
    {
        var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
        var prepareStopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Nodes are prepared and compressed once; the same payload feeds every RPC in the fallback
        // chain below.
        var nodes = PrepareCloudNodesForPersistence(board.Nodes);
        var snapshotPayload = CreateCompressedSnapshotPayload(nodes);
        prepareStopwatch.Stop();

        var cacheOnlyPayload = new Dictionary<string, object?>
        {
            ["p_board_id"] = board.Id,
            ["p_title"] = board.Title,
            ["p_description"] = board.Description,
            ["p_thumbnail_url"] = board.ThumbnailUrl,
            ["p_is_public"] = board.IsPublic,
            ["p_created_at"] = board.CreatedAt,
            ["p_updated_at"] = board.UpdatedAt == default ? DateTime.UtcNow : board.UpdatedAt,
            ["p_last_camera_x"] = board.LastCameraX,
            ["p_last_camera_y"] = board.LastCameraY,
            ["p_last_camera_z"] = board.LastCameraZ,
            ["p_last_cursor_x"] = board.LastCursorX,
            ["p_last_cursor_y"] = board.LastCursorY,
            ["p_camera_bookmarks"] = board.CameraBookmarks,
            ["p_nodes_brotli_base64"] = snapshotPayload.CompressedBase64,
            ["p_nodes_uncompressed_bytes"] = snapshotPayload.UncompressedBytes,
            ["p_nodes_compressed_bytes"] = snapshotPayload.CompressedBytes,
            ["p_nodes_hash"] = snapshotPayload.Hash,
            ["p_node_count"] = nodes.Count
        };

        // Copies the cache-only payload and adds the raw node element for the older RPCs.
        var compatiblePayload = new Dictionary<string, object?>(cacheOnlyPayload)
        {
            ["p_nodes"] = snapshotPayload.NodesElement,
            ["p_include_json_mirror"] = false
        };
        // The older RPCs take p_nodes instead of a node count, so that key is removed.
        compatiblePayload.Remove("p_node_count");

        var rpcStopwatch = System.Diagnostics.Stopwatch.StartNew();
        var savedWithCacheOnly = false;
        try
        {
            // First choice; on success the log line names this function.
            await ExecuteWithSessionRetryAsync(
                () => _supabase.Rpc("save_board_snapshot_cache_only", cacheOnlyPayload),
                "save_board_snapshot_cache_only");
            savedWithCacheOnly = true;
        }
        catch (Exception ex) when (!IsExpiredJwtException(ex))
        {
            Console.WriteLine("[CloudDatabaseService] save_board_snapshot_cache_only unavailable; using compatible snapshot RPC: " + ex.Message);
            try
            {
                await ExecuteWithSessionRetryAsync(
                    () => _supabase.Rpc("save_board_snapshot_compressed", compatiblePayload),
                    "save_board_snapshot_compressed");
            }
            catch (Exception compressedEx) when (!IsExpiredJwtException(compressedEx))
            {
                Console.WriteLine("[CloudDatabaseService] save_board_snapshot_compressed unavailable; using compatible snapshot RPC: " + compressedEx.Message);
                // The plain save_board_snapshot RPC receives only the uncompressed nodes, so all
                // four compression keys are removed before the last attempt.
                compatiblePayload.Remove("p_nodes_brotli_base64");
                compatiblePayload.Remove("p_nodes_uncompressed_bytes");
                compatiblePayload.Remove("p_nodes_compressed_bytes");
                compatiblePayload.Remove("p_nodes_hash");
                await ExecuteWithSessionRetryAsync(
                    () => _supabase.Rpc("save_board_snapshot", compatiblePayload),
                    "save_board_snapshot");
            }
        }
        rpcStopwatch.Stop();
        // Both fallback functions log under one label, so the line does not tell which of them
        // succeeded.
        Console.WriteLine($"[CloudDatabaseService] {(savedWithCacheOnly ? "save_board_snapshot_cache_only" : "save_board_snapshot_compatible")}: nodes={nodes.Count} json={snapshotPayload.UncompressedBytes}B gzip={snapshotPayload.CompressedBytes}B prepare={prepareStopwatch.ElapsedMilliseconds}ms rpc={rpcStopwatch.ElapsedMilliseconds}ms total={totalStopwatch.ElapsedMilliseconds}ms");
    }

    public async Task<bool> TrySaveBoardDeltaAsync(BoardDeltaModel delta, bool includeJsonMirror = false)
    {
        // A null delta or an empty board id returns false without any network call.
        if (delta is null || delta.BoardId == Guid.Empty)
        {
            return false;
        }

        if (!await EnsureSessionPreparedAsync(refreshFirst: true))
        {
            return false;
        }

        var authenticatedUserId = ResolveEffectiveUserId(Guid.Empty);
        if (authenticatedUserId == Guid.Empty)
        {
            return false;
        }

        // Sits outside the try, so a denied write throws instead of returning false.
        await EnsureBoardWriteAllowedAsync(authenticatedUserId, delta.BoardId);

        var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
        var prepareStopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Only the upserted nodes are prepared; deletions are sent as ids.
        var upserts = PrepareCloudNodesForPersistence(delta.Upserts);
        prepareStopwatch.Stop();
        var payload = new Dictionary<string, object?>
        {
            ["p_board_id"] = delta.BoardId,
            ["p_title"] = delta.Title,
            ["p_updated_at"] = delta.UpdatedAt,
            ["p_last_camera_x"] = delta.LastCameraX,
            ["p_last_camera_y"] = delta.LastCameraY,
            ["p_last_camera_z"] = delta.LastCameraZ,
            ["p_last_cursor_x"] = delta.LastCursorX,
            ["p_last_cursor_y"] = delta.LastCursorY,
            ["p_camera_bookmarks"] = delta.CameraBookmarks,
            ["p_upserts"] = ToJsonElement(upserts),
            ["p_deletes"] = ToJsonElement((delta.Deletes ?? []).Select(id => id.ToString("D")).ToList())
        };

        try
        {
            var rpcStopwatch = System.Diagnostics.Stopwatch.StartNew();
            await ExecuteWithSessionRetryAsync(
                () => _supabase.Rpc("save_board_delta", payload),
                "save_board_delta");
            rpcStopwatch.Stop();
            // Only the board-list cache is cleared here; the feature-access cache is left as is.
            InvalidateCloudBoardListCache(authenticatedUserId);
            Console.WriteLine($"[CloudDatabaseService] save_board_delta: upserts={upserts.Count} deletes={delta.Deletes?.Count ?? 0} prepare={prepareStopwatch.ElapsedMilliseconds}ms rpc={rpcStopwatch.ElapsedMilliseconds}ms total={totalStopwatch.ElapsedMilliseconds}ms");
            return true;
        }
        catch (Exception ex) when (IsExpiredJwtException(ex))
        {
            Console.WriteLine($"[CloudDatabaseService] TrySaveBoardDeltaAsync auth error: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] TrySaveBoardDeltaAsync failed: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> TrySaveBoardLayoutAsync(Guid boardId, IReadOnlyList<NodeLayoutModel> layout)
    {
        // An empty layout returns false rather than sending an RPC that would update nothing.
        if (boardId == Guid.Empty || layout is null || layout.Count == 0)
        {
            return false;
        }

        if (!await EnsureSessionPreparedAsync(refreshFirst: true))
        {
            return false;
        }

        var userId = ResolveEffectiveUserId(Guid.Empty);
        if (userId == Guid.Empty)
        {
            return false;
        }

        await EnsureBoardWriteAllowedAsync(userId, boardId);

        // Camera and cursor fields are sent as null, so this call carries only node layout.
        var payload = new Dictionary<string, object?>
        {
            ["p_board_id"] = boardId,
            ["p_last_camera_x"] = null,
            ["p_last_camera_y"] = null,
            ["p_last_camera_z"] = null,
            ["p_last_cursor_x"] = null,
            ["p_last_cursor_y"] = null,
            ["p_layout"] = ToJsonElement(layout)
        };

        try
        {
            var rpcStopwatch = System.Diagnostics.Stopwatch.StartNew();
            var result = await ExecuteWithSessionRetryAsync(
                () => _supabase.Rpc("save_board_layout", payload),
                "save_board_layout");
            rpcStopwatch.Stop();
            // The RPC content is read as the number of updated rows.
            var updated = ParseRpcInteger(result.Content);
            Console.WriteLine($"[CloudDatabaseService] save_board_layout: rows={layout.Count} updated={updated} rpc={rpcStopwatch.ElapsedMilliseconds}ms");
            // Succeeds only if at least one row per layout entry was updated; for example 5
            // entries with 4 updated returns false.
            return updated >= layout.Count;
        }
        catch (Exception ex) when (IsExpiredJwtException(ex))
        {
            Console.WriteLine($"[CloudDatabaseService] TrySaveBoardLayoutAsync auth error: {ex.Message}");
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CloudDatabaseService] TrySaveBoardLayoutAsync failed: {ex.Message}");
            return false;
        }
    }

    private Guid ResolveEffectiveUserId(Guid candidate)
    {
        if (candidate != Guid.Empty)
        {
            return candidate;
        }

        // Falls back to the session user; a missing session or an id that does not parse as a GUID
        // yields Guid.Empty.
        return Guid.TryParse(_supabase.Auth.CurrentSession?.User?.Id, out var id) ? id : Guid.Empty;
    }

    private async Task<CloudFeatureAccessSnapshot> EnsureBoardWriteAllowedAsync(Guid userId, Guid boardId)
    {
        // The cached snapshot is tried first to avoid a round trip on every save.
        var snapshot = await GetCloudFeatureAccessSnapshotAsync(userId);
        var isExistingBoard = snapshot.ExistingBoardIds.Contains(boardId);
        // A board missing from a cached snapshot may have been created since it was cached, so the
        // snapshot is rebuilt once without the cache before deciding.
        if (!isExistingBoard)
        {
            snapshot = await GetCloudFeatureAccessSnapshotAsync(userId, allowCached: false);
            isExistingBoard = snapshot.ExistingBoardIds.Contains(boardId);
        }

        // An existing board must be in the editable set; a new board needs CanCreateBoard.
        var allowed = isExistingBoard
            ? snapshot.EditableBoardIds.Contains(boardId)
            : snapshot.CanCreateBoard;

        if (!allowed)
        {
            // Uses the snapshot's own denial reason when it has one, else a generic message.
            throw new InvalidOperationException(snapshot.DenialReason ?? "Cloud board access is limited for this account.");
        }

        return snapshot;
    }

    private async Task<CloudFeatureAccessSnapshot> GetCloudFeatureAccessSnapshotAsync(Guid userId, bool allowCached = true)
    {
        // With allowCached false the cache is bypassed, but the fresh snapshot still replaces it.
        if (allowCached && TryGetCachedCloudFeatureAccess(userId, out var cachedSnapshot))
        {
            return cachedSnapshot;
        }

        var snapshot = await BuildCloudFeatureAccessSnapshotAsync(userId);
        CacheCloudFeatureAccessSnapshot(snapshot);
        return snapshot;
    }

    private bool TryGetCachedCloudFeatureAccess(Guid userId, out CloudFeatureAccessSnapshot snapshot)
    {
        lock (_cloudFeatureAccessCacheGate)
        {
            // A hit needs a snapshot for this exact user that is younger than
            // CloudFeatureAccessCacheDuration.
            if (_cachedCloudFeatureAccess is not null
                && _cachedCloudFeatureAccess.UserId == userId
                && DateTime.UtcNow - _cachedCloudFeatureAccessAtUtc < CloudFeatureAccessCacheDuration)
            {
                // Returns a copy so callers cannot change the cached id sets.
                snapshot = CloneCloudFeatureAccessSnapshot(_cachedCloudFeatureAccess);
                return true;
            }
        }

        // On a miss the out value is a signed-out snapshot, and only the false result tells the
        // caller to ignore it.
        snapshot = CreateSignedOutAccessSnapshot(null);
        return false;
    }

    private void CacheCloudFeatureAccessSnapshot(CloudFeatureAccessSnapshot snapshot)
    {
        // Snapshots without a user are not cached, so a signed-out state never displaces a real
        // one.
        if (snapshot.UserId == Guid.Empty)
        {
            return;
        }

        lock (_cloudFeatureAccessCacheGate)
        {
            _cachedCloudFeatureAccess = CloneCloudFeatureAccessSnapshot(snapshot);
            _cachedCloudFeatureAccessAtUtc = DateTime.UtcNow;
        }
    }

    private void InvalidateCloudFeatureAccessCache(Guid? userId = null)
    {
        lock (_cloudFeatureAccessCacheGate)
        {
            // With no user id the cache is always cleared; with one it is cleared only when
            // nothing is cached or the cached snapshot belongs to that user.
            if (userId is null || _cachedCloudFeatureAccess is null || _cachedCloudFeatureAccess.UserId == userId.Value)
            {
                _cachedCloudFeatureAccess = null;
                _cachedCloudFeatureAccessAtUtc = default;
            }
        }
    }

    private bool TryGetCachedCloudBoardList(Guid userId, out List<BoardModel> boards)
    {
        lock (_cloudBoardListCacheGate)
        {
            // A hit needs an entry for this user that is younger than CloudBoardListCacheDuration.
            if (_cachedCloudBoardListsByUser.TryGetValue(userId, out var cached)
                && DateTime.UtcNow - cached.CachedAtUtc < CloudBoardListCacheDuration)
            {
                // Returned as copies so changes by the caller do not reach the cache.
                boards = CloneBoardMetadataList(cached.Boards);
                return true;
            }
        }

        boards = [];
        return false;
    }

    private void CacheCloudBoardList(Guid userId, IReadOnlyList<BoardModel> boards)
    {
        // Lists for an empty user id are never cached.
        if (userId == Guid.Empty)
        {
            return;
        }

        lock (_cloudBoardListCacheGate)
        {
            _cachedCloudBoardListsByUser[userId] = (CloneBoardMetadataList(boards), DateTime.UtcNow);
        }
    }

    private void InvalidateCloudBoardListCache(Guid? userId = null)
    {
        lock (_cloudBoardListCacheGate)
        {
            // With a user id only that user's list is dropped; with none every cached list is
            // cleared.
            if (userId is { } cachedUserId)
            {
                _cachedCloudBoardListsByUser.Remove(cachedUserId);
                return;
            }

            _cachedCloudBoardListsByUser.Clear();
        }
    }

    private static List<BoardModel> CloneBoardMetadataList(IReadOnlyList<BoardModel> boards)
        => boards.Select(CloneBoardMetadata).ToList();

    /// <summary>
    /// Copies board metadata with an empty node list, so cached lists never carry node content.
    /// </summary>
    private static BoardModel CloneBoardMetadata(BoardModel source)
        => new()
        {
            Id = source.Id,
            UserId = source.UserId,
            Title = source.Title,
            Description = source.Description,
            Nodes = [],
            ThumbnailUrl = source.ThumbnailUrl,
            IsPublic = source.IsPublic,
            SyncedCloudBoardId = source.SyncedCloudBoardId,
            LastSyncedAt = source.LastSyncedAt,
            LastCloudCopyStatus = source.LastCloudCopyStatus,
            LastCameraX = source.LastCameraX,
            LastCameraY = source.LastCameraY,
            LastCameraZ = source.LastCameraZ,
            LastCursorX = source.LastCursorX,
            LastCursorY = source.LastCursorY,
            CameraBookmarks = source.CameraBookmarks,
            CreatedAt = source.CreatedAt,
            UpdatedAt = source.UpdatedAt
        };

    /// <summary>
    /// The id sets are rebuilt as new hash sets so the copy and the source can be changed
    /// independently.
    /// </summary>
    private static CloudFeatureAccessSnapshot CloneCloudFeatureAccessSnapshot(CloudFeatureAccessSnapshot source)
        => new()
        {
            UserId = source.UserId,
            PlanKey = source.PlanKey,
            EntitlementStatus = source.EntitlementStatus,
            CurrentBoardCount = source.CurrentBoardCount,
            CloudBoardLimit = source.CloudBoardLimit,
            LockedBoardCount = source.LockedBoardCount,
            CanCreateBoard = source.CanCreateBoard,
            CanUseManagedAi = source.CanUseManagedAi,
            CanGenerateImage = source.CanGenerateImage,
            CanUseContextPack = source.CanUseContextPack,
            DenialReason = source.DenialReason,
            ExistingBoardIds = source.ExistingBoardIds.ToHashSet(),
            EditableBoardIds = source.EditableBoardIds.ToHashSet()
        };

    private bool TryGetCachedAppSettings(out Dictionary<string, string> settings)
    {
        lock (_appSettingsCacheGate)
        {
            if (_cachedAppSettings is not null
                && DateTime.UtcNow - _cachedAppSettingsAtUtc < AppSettingsCacheDuration)
            {
                // Handed out as a fresh dictionary with ordinal key comparison, so callers may
                // change it freely.
                settings = new Dictionary<string, string>(_cachedAppSettings, StringComparer.Ordinal);
                return true;
            }
        }

        // On a miss an empty dictionary is returned along with false.
        settings = new Dictionary<string, string>();
        return false;
    }

    private void CacheAppSettings(Dictionary<string, string> settings)
    {
        lock (_appSettingsCacheGate)
        {
            // The caller's dictionary is copied, so later changes to it do not reach the cache.
            _cachedAppSettings = new Dictionary<string, string>(settings, StringComparer.Ordinal);
            _cachedAppSettingsAtUtc = DateTime.UtcNow;
        }
    }

    private void InvalidateAppSettingsCache()
    {
        lock (_appSettingsCacheGate)
        {
            _cachedAppSettings = null;
            _cachedAppSettingsAtUtc = default;
        }
    }

    /// <summary>
    /// Tries the compressed, fast and plain load functions in that order and returns the first
    /// non-null board, or null when none returns a row.
    /// </summary>
    private async Task<BoardModel?> TryLoadBoardSnapshotViaRpcAsync(Guid boardId)
        => await TryLoadBoardSnapshotViaRpcAsync(boardId, "load_board_snapshot_compressed")
           ?? await TryLoadBoardSnapshotViaRpcAsync(boardId, "load_board_snapshot_fast")
           ?? await TryLoadBoardSnapshotViaRpcAsync(boardId, "load_board_snapshot");

    private async Task<BoardModel?> TryLoadBoardSnapshotViaRpcAsync(Guid boardId, string functionName)
    {
        var payload = new Dictionary<string, object?>
        {
            ["p_board_id"] = boardId
        };
        var rpcStopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var response = await ExecuteWithSessionRetryAsync(
                () => _supabase.Rpc(functionName, payload),
                functionName);
            rpcStopwatch.Stop();
            var parseStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // Only the first row is used; an empty result makes this function return null so the
            // next fallback is tried.
            var row = DeserializeRpcRows<CloudBoardSnapshotRpcRow>(response.Content).FirstOrDefault();
            if (row is null)
            {
                return null;
            }

            // Mapping is timed as parsing, since node decompression and deserialization happen
            // inside it.
            var board = MapBoardSnapshotRpcRow(row);
            parseStopwatch.Stop();
            Console.WriteLine($"[CloudDatabaseService] {functionName}: nodes={board.Nodes.Count} snapshot={row.UsedSnapshotCache} legacy={row.UsedLegacyFallback} rows={row.NodeRowsStatus ?? "unknown"} compressed={row.NodesCompressedBytes}B rpc={rpcStopwatch.ElapsedMilliseconds}ms parse={parseStopwatch.ElapsedMilliseconds}ms");
            return board;
        }
        catch (Exception ex) when (!IsExpiredJwtException(ex))
        {
            Console.WriteLine($"[CloudDatabaseService] {functionName} unavailable; using next fallback: {ex.Message}");
            return null;
        }
    }

    private static BoardModel MapBoardSnapshotRpcRow(CloudBoardSnapshotRpcRow row)
    {
        // A missing creation time becomes the current UTC time, and a missing update time then
        // falls back to that same value.
        var createdAt = row.CreatedAt ?? DateTime.UtcNow;
        return new()
        {
            Id = row.Id,
            UserId = row.UserId,
            Title = string.IsNullOrWhiteSpace(row.Title) ? "Untitled Board" : row.Title!,
            Description = row.Description,
            Nodes = !string.IsNullOrWhiteSpace(row.NodesBrotliBase64)
                ? DeserializeCompressedNodes(row.NodesBrotliBase64!, row.Compression)
                : string.IsNullOrWhiteSpace(row.NodesJson) ? DeserializeNodes(row.Nodes) : DeserializeNodes(row.NodesJson),
            ThumbnailUrl = row.ThumbnailUrl,
            IsPublic = row.IsPublic ?? false,
            CreatedAt = createdAt,
            UpdatedAt = row.UpdatedAt ?? createdAt,
            LastCameraX = row.LastCameraX ?? 0,
            LastCameraY = row.LastCameraY ?? 0,
            LastCameraZ = row.LastCameraZ ?? 1200,
            LastCursorX = row.LastCursorX ?? 0,
            LastCursorY = row.LastCursorY ?? 0,
            CameraBookmarks = row.CameraBookmarks
        };
    }
}
