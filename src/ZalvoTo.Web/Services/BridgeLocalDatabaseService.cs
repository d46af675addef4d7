/*
 * Stores boards in a local folder through a bridge HTTP service. Board content goes through
 * BridgeLocalFileService, while an in-memory dictionary of per-board metadata is mirrored to one
 * JSON list file. Every public board method first calls EnsureBridgeReadyAsync, which connects the
 * bridge, initializes the file service once, and loads the list when asked: from the current path,
 * from a legacy path, or by scanning board files. All list writes go through
 * TryPersistMetadataCacheAsync. It skips content whose SHA-256 hash was already written, waits
 * until two seconds after the last successful write, and lets a newer snapshot replace a pending
 * one. While the list failed to load, saves that would overwrite it are refused; the remaining
 * interface members return empty or fixed values.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using System.Text.Json;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Bridge-based implementation of IDatabaseService.
/// Uses Local Bridge Agent (HTTP API) to store data in .vellelin/ folder.
/// </summary>
public class BridgeLocalDatabaseService : IDatabaseService
{
    /// <summary>
    /// Used directly for connection checks and for reading and writing the metadata list file;
    /// board content goes through _fileService instead.
    /// </summary>
    private readonly IBridgeService _bridgeService;
    /// <summary>
    /// Created once in the constructor over the same bridge, so both services share one connection
    /// state.
    /// </summary>
    private readonly BridgeLocalFileService _fileService;
    
    private const string DataRootPath = ".vellelin";
    private const string BOARDS_PATH = ".vellelin/boards";
    /// <summary>
    /// The current location of the board list. Every write goes here, including a list first read
    /// from the legacy path.
    /// </summary>
    private const string METADATA_FILE = ".vellelin/boards/_metadata.json";
    /// <summary>
    /// Read only when the current list file does not exist. Its content is then rewritten to
    /// METADATA_FILE, and this file is left in place.
    /// </summary>
    private const string LegacyMetadataFile = "boards/_metadata.json";
    
    /// <summary>
    /// Set only after the file service's InitializeAsync returns without throwing, so a failed
    /// initialization is retried on the next call.
    /// </summary>
    private bool _fileServiceInitialized = false;
    /// <summary>
    /// True only after the list was read, rebuilt or reset. ThrowIfMetadataNotLoaded and
    /// TryPersistMetadataCacheAsync check it so a partial cache never replaces the file.
    /// </summary>
    private bool _metadataLoaded = false;
    /// <summary>
    /// Minimum spacing between list writes. For example, if the last write was 0.5 s ago, the next
    /// one waits 1.5 s.
    /// </summary>
    private static readonly TimeSpan MetadataCacheSaveDebounce = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Held around the actual file write, so two scheduled saves never write at the same time.
    /// </summary>
    private readonly SemaphoreSlim _metadataWriteLock = new(1, 1);
    /// <summary>
    /// Guards the scheduled JSON, hash, cancellation source and pending task, which are always
    /// replaced together.
    /// </summary>
    private readonly object _metadataSaveScheduleLock = new();
    /// <summary>
    /// Cancelled whenever a newer snapshot is scheduled, which makes the older delayed save end
    /// with a null result.
    /// </summary>
    private CancellationTokenSource? _metadataSaveCts;
    /// <summary>
    /// Starts as a completed task so it always holds a valid task for waiters to compare against.
    /// </summary>
    private Task<bool?> _pendingMetadataSaveTask = Task.FromResult<bool?>(true);
    /// <summary>
    /// Appended to the exception message thrown while the list is not loaded.
    /// </summary>
    private string? _metadataLoadError;
    /// <summary>
    /// Hash of the last JSON actually written. A snapshot with the same hash is treated as already
    /// saved.
    /// </summary>
    private string? _lastMetadataCacheHash;
    /// <summary>
    /// The newest snapshot waiting to be written. The pending save reads these two fields when it
    /// runs, so it writes whatever is newest at that moment.
    /// </summary>
    private string? _scheduledMetadataCacheHash;
    private string? _scheduledMetadataCacheJson;
    /// <summary>
    /// MinValue means nothing has been written yet, so the first save has no delay.
    /// </summary>
    private DateTime _lastMetadataCacheSaveAtUtc = DateTime.MinValue;

    // In-memory metadata cache (rebuilt from bridge files on startup)
    private Dictionary<Guid, BoardMetadata> _metadataCache = new();

    // ========== CONSTRUCTOR ==========

    public BridgeLocalDatabaseService(
        IBridgeService bridgeService,
        string? bridgeBaseUrl = null,
        Microsoft.Extensions.Configuration.IConfiguration? configuration = null)
    {
        _bridgeService = bridgeService;
        // The optional URL and configuration are passed straight to the file service; this class
        // only uses the bridge service itself.
        _fileService = new BridgeLocalFileService(bridgeService, bridgeBaseUrl, configuration);
    }

    // ========== INITIALIZATION ==========

    public async Task InitializeAsync()
    {
        // A failure is only logged. Later calls try to connect again through the same helper.
        if (!await EnsureBridgeReadyAsync(loadMetadata: true))
        {
            Console.WriteLine("[BridgeLocalDatabaseService] ⚠️ Bridge not connected. Local storage will not work.");
            return;
        }

        Console.WriteLine("[BridgeLocalDatabaseService] Initialized successfully.");
    }

    // ========== BOARD STORAGE ==========

    public async Task SaveBoardAsync(BoardModel board, bool includeJsonMirror = false)
    {
        // The list must be loaded so the existing CreatedAt of this board can be kept.
        if (!await EnsureBridgeReadyAsync(loadMetadata: true))
        {
            throw new InvalidOperationException("[BridgeLocalDatabaseService] Bridge is not connected.");
        }

        // EnsureBridgeReadyAsync still returns true when loading the list failed, because
        // LoadMetadataCacheAsync catches its own errors. This check stops the save before anything
        // is written.
        ThrowIfMetadataNotLoaded();

        var totalSw = System.Diagnostics.Stopwatch.StartNew();
        var fileSw = System.Diagnostics.Stopwatch.StartNew();
        // The board file is written before the list. If the list save below throws, the board
        // content is already on disk.
        await _fileService.SaveBoardAsync(board, includeJsonMirror);
        fileSw.Stop();

        var existingMetadata = _metadataCache.TryGetValue(board.Id, out var current) ? current : null;
        // The entry is rebuilt from the board. CreatedAt keeps the cached value when present, and
        // UpdatedAt is the save time rather than board.UpdatedAt.
        _metadataCache[board.Id] = new BoardMetadata
        {
            Id = board.Id,
            UserId = board.UserId,
            Title = board.Title,
            Description = board.Description,
            ThumbnailUrl = board.ThumbnailUrl,
            IsPublic = board.IsPublic,
            CreatedAt = NormalizeCreatedAt(existingMetadata?.CreatedAt ?? board.CreatedAt, board.UpdatedAt),
            SyncedCloudBoardId = board.SyncedCloudBoardId,
            LastSyncedAt = board.LastSyncedAt,
            LastCloudCopyStatus = board.LastCloudCopyStatus,
            UpdatedAt = DateTime.UtcNow,
            LastCameraX = board.LastCameraX,
            LastCameraY = board.LastCameraY,
            LastCameraZ = board.LastCameraZ,
            LastCursorX = board.LastCursorX,
            LastCursorY = board.LastCursorY,
            CameraBookmarks = board.CameraBookmarks
        };
        var metaSw = System.Diagnostics.Stopwatch.StartNew();
        // This may wait up to the two-second debounce and throws IOException if the list could not
        // be written.
        await SaveMetadataCacheAsync();
        metaSw.Stop();
        totalSw.Stop();

        System.Console.WriteLine($"[BridgeLocalDatabaseService] SaveBoard: File={fileSw.ElapsedMilliseconds}ms, Meta={metaSw.ElapsedMilliseconds}ms, Total={totalSw.ElapsedMilliseconds}ms");
    }

    public async Task<bool> TrySaveBoardDeltaAsync(BoardDeltaModel delta, bool includeJsonMirror = false)
    {
        if (!await EnsureBridgeReadyAsync(loadMetadata: true))
        {
            return false;
        }

        // Unlike the bridge check above, a list that failed to load throws here instead of
        // returning false.
        ThrowIfMetadataNotLoaded();

        var saved = await _fileService.TrySaveBoardDeltaAsync(delta, includeJsonMirror);
        // When the file service declines the delta, the cache is left unchanged.
        if (!saved)
        {
            return false;
        }

        var existingMetadata = _metadataCache.TryGetValue(delta.BoardId, out var current) ? current : null;
        // Fields that a delta does not carry are taken from the cached entry. A board with no
        // entry gets Guid.Empty as its user and the delta time as CreatedAt, and null bookmarks
        // keep the previous ones.
        _metadataCache[delta.BoardId] = new BoardMetadata
        {
            Id = delta.BoardId,
            UserId = existingMetadata?.UserId ?? Guid.Empty,
            Title = delta.Title,
            Description = existingMetadata?.Description,
            ThumbnailUrl = existingMetadata?.ThumbnailUrl,
            IsPublic = existingMetadata?.IsPublic ?? false,
            CreatedAt = existingMetadata != null ? NormalizeCreatedAt(existingMetadata.CreatedAt, delta.UpdatedAt) : delta.UpdatedAt,
            SyncedCloudBoardId = existingMetadata?.SyncedCloudBoardId,
            LastSyncedAt = existingMetadata?.LastSyncedAt,
            LastCloudCopyStatus = existingMetadata?.LastCloudCopyStatus,
            UpdatedAt = delta.UpdatedAt,
            LastCameraX = delta.LastCameraX,
            LastCameraY = delta.LastCameraY,
            LastCameraZ = delta.LastCameraZ,
            LastCursorX = delta.LastCursorX,
            LastCursorY = delta.LastCursorY,
            CameraBookmarks = delta.CameraBookmarks ?? existingMetadata?.CameraBookmarks
        };
        await SaveMetadataCacheAsync();
        return true;
    }

    public async Task<bool> TrySaveBoardLayoutAsync(Guid boardId, IReadOnlyList<NodeLayoutModel> layout)
    {
        // A layout touches only board files, so the list is not loaded for it.
        if (!await EnsureBridgeReadyAsync(loadMetadata: false))
        {
            return false;
        }

        return await _fileService.SaveBoardLayoutAsync(boardId, layout);
    }

    public async Task<BoardModel?> LoadBoardAsync(Guid boardId)
    {
        if (!await EnsureBridgeReadyAsync(loadMetadata: true))
        {
            return null;
        }

        var totalSw = System.Diagnostics.Stopwatch.StartNew();
        // Boards missing from the list are still looked up as files, so a stale list does not hide
        // them.
        var hasMeta = _metadataCache.TryGetValue(boardId, out var metadata);
        if (!hasMeta)
        {
            Console.WriteLine($"[BridgeLocalDatabaseService] Board {boardId} not in metadata cache.");
            // Try fallback: load file directly (board may exist as file without cache entry)
            // This happens if metadata cache is stale/corrupted.
        }

        var nodes = await _fileService.LoadBoardNodesAsync(boardId);
        
        // If no metadata AND no nodes, board doesn't exist
        if (nodes.Count == 0 && metadata == null)
        {
            return null;
        }

        totalSw.Stop();
        Console.WriteLine($"[BridgeLocalDatabaseService] LoadBoard: {nodes.Count} nodes in {totalSw.ElapsedMilliseconds}ms");

        // Without a list entry, the defaults match BoardMetadata's: the title "Untitled Board" and
        // camera Z 1200.
        return new BoardModel
        {
            Id = boardId,
            UserId = metadata?.UserId ?? Guid.Empty,
            Title = metadata?.Title ?? "Untitled Board",
            Description = metadata?.Description,
            Nodes = nodes,
            ThumbnailUrl = metadata?.ThumbnailUrl,
            IsPublic = metadata?.IsPublic ?? false,
            CreatedAt = metadata != null ? NormalizeCreatedAt(metadata.CreatedAt, metadata.UpdatedAt) : DateTime.UtcNow,
            SyncedCloudBoardId = NormalizeSyncedCloudBoardId(metadata?.SyncedCloudBoardId),
            LastSyncedAt = metadata?.LastSyncedAt,
            LastCloudCopyStatus = metadata?.LastCloudCopyStatus,
            UpdatedAt = metadata?.UpdatedAt ?? DateTime.UtcNow,
            LastCameraX = metadata?.LastCameraX ?? 0.0,
            LastCameraY = metadata?.LastCameraY ?? 0.0,
            LastCameraZ = metadata?.LastCameraZ ?? 1200.0,
            LastCursorX = metadata?.LastCursorX ?? 0.0,
            LastCursorY = metadata?.LastCursorY ?? 0.0,
            CameraBookmarks = metadata?.CameraBookmarks
        };
    }

    public async Task<List<BoardModel>> GetBoardsAsync(Guid userId)
    {
        if (!await EnsureBridgeReadyAsync(loadMetadata: true))
        {
            return [];
        }

        // Reload the cache if it is empty
        if (_metadataCache.Count == 0)
        {
            await LoadMetadataCacheAsync();
        }

        // Return all boards from the metadata cache, newest first
        return _metadataCache.Values
            .OrderByDescending(m => m.UpdatedAt)
            .Select(m => new BoardModel
            {
                Id = m.Id,
                UserId = m.UserId,
                Title = m.Title,
                Description = m.Description,
                Nodes = [],
                ThumbnailUrl = m.ThumbnailUrl,
                IsPublic = m.IsPublic,
                CreatedAt = NormalizeCreatedAt(m.CreatedAt, m.UpdatedAt),
                SyncedCloudBoardId = NormalizeSyncedCloudBoardId(m.SyncedCloudBoardId),
                LastSyncedAt = m.LastSyncedAt,
                LastCloudCopyStatus = m.LastCloudCopyStatus,
                UpdatedAt = m.UpdatedAt,
                LastCameraX = m.LastCameraX,
                LastCameraY = m.LastCameraY,
                LastCameraZ = m.LastCameraZ,
                LastCursorX = m.LastCursorX,
                LastCursorY = m.LastCursorY,
                CameraBookmarks = m.CameraBookmarks
            })
            .ToList();
    }

    public async Task DeleteBoardAsync(Guid boardId)
    {
        // The list is not loaded here. SaveMetadataCacheAsync below throws IOException unless an
        // earlier call loaded it.
        if (!await EnsureBridgeReadyAsync(loadMetadata: false))
        {
            throw new InvalidOperationException("[BridgeLocalDatabaseService] Bridge is not connected.");
        }

        // The file is removed before the list entry, so a failing delete leaves both in place.
        await _fileService.DeleteBoardFileAsync(boardId);
        _metadataCache.Remove(boardId);
        await SaveMetadataCacheAsync();

        Console.WriteLine($"[BridgeLocalDatabaseService] Deleted board: {boardId}");
    }

    public async Task UpdateBoardTitleAsync(Guid boardId, string newTitle)
    {
        if (!await EnsureBridgeReadyAsync(loadMetadata: true))
        {
            throw new InvalidOperationException("[BridgeLocalDatabaseService] Bridge is not connected.");
        }

        // An unknown id is ignored silently. The entry is changed in place, so the cache keeps the
        // new title even if the save throws.
        if (_metadataCache.TryGetValue(boardId, out var metadata))
        {
            metadata.Title = newTitle;
            metadata.UpdatedAt = DateTime.UtcNow;
            await SaveMetadataCacheAsync();
            Console.WriteLine($"[BridgeLocalDatabaseService] Board {boardId} renamed to '{newTitle}'");
        }
    }

    public async Task UpdateBoardViewStateAsync(Guid boardId, double lastCameraX, double lastCameraY, double lastCameraZ, double lastCursorX, double lastCursorY)
    {
        if (!await EnsureBridgeReadyAsync(loadMetadata: true))
        {
            throw new InvalidOperationException("[BridgeLocalDatabaseService] Bridge is not connected.");
        }

        if (_metadataCache.TryGetValue(boardId, out var metadata))
        {
            metadata.LastCameraX = lastCameraX;
            metadata.LastCameraY = lastCameraY;
            metadata.LastCameraZ = lastCameraZ;
            metadata.LastCursorX = lastCursorX;
            metadata.LastCursorY = lastCursorY;
            // Persist failures are ignored here. UpdatedAt is not changed, so moving the camera
            // does not reorder the board list.
            await TryPersistMetadataCacheAsync(requireLoaded: true);
        }
    }

    public async Task<bool> TryUpdateBoardThumbnailAsync(Guid boardId, string? thumbnailUrl)
    {
        if (!await EnsureBridgeReadyAsync(loadMetadata: true) ||
            !_metadataCache.TryGetValue(boardId, out var metadata))
        {
            return false;
        }

        // An identical URL reports success without scheduling a write.
        if (string.Equals(metadata.ThumbnailUrl, thumbnailUrl, StringComparison.Ordinal))
        {
            return true;
        }

        metadata.ThumbnailUrl = thumbnailUrl;
        return await TryPersistMetadataCacheAsync(requireLoaded: true);
    }

    public async Task ResetAllDataAsync()
    {
        if (!await EnsureBridgeReadyAsync(loadMetadata: false))
        {
            throw new InvalidOperationException("[BridgeLocalDatabaseService] Bridge is not connected.");
        }

        await _fileService.ResetAllFilesAsync();
        _metadataCache.Clear();
        // Marks the empty cache as loaded so later saves are allowed. The list file is not written
        // here; the next persist writes the current cache.
        _metadataLoaded = true;
        Console.WriteLine("[BridgeLocalDatabaseService] All data reset.");
    }

    public async Task<byte[]?> ReadAssetBytesAsync(string relativePath)
    {
        if (!await EnsureBridgeReadyAsync(loadMetadata: false))
        {
            return null;
        }

        return await _fileService.ReadAssetBytesAsync(relativePath);
    }

    // ========== PRIVATE HELPERS ==========

    private async Task<bool> EnsureBridgeReadyAsync(bool loadMetadata)
    {
        try
        {
            // The bridge reconnects only when it reports itself disconnected.
            if (!_bridgeService.IsConnected)
            {
                var connected = await _bridgeService.ConnectAsync();
                if (!connected)
                {
                    return false;
                }
            }

            // Initialize file service on first use
            if (!_fileServiceInitialized)
            {
                await _fileService.InitializeAsync();
                _fileServiceInitialized = true;
            }

            // While the list is not loaded, each call that asks for it tries again.
            if (loadMetadata && !_metadataLoaded)
            {
                await LoadMetadataCacheAsync();
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including one from connecting or from file service initialization,
            // makes the caller see an unready bridge.
            Console.WriteLine($"[BridgeLocalDatabaseService] EnsureBridgeReadyAsync failed: {ex.Message}");
            return false;
        }
    }

    private async Task LoadMetadataCacheAsync()
    {
        try
        {
            // Order of sources: the current list file, then the legacy list, then a rebuild from
            // board files.
            if (await _bridgeService.FileExistsAsync(METADATA_FILE))
            {
                var metadataJson = await _bridgeService.ReadFileAsync(METADATA_FILE);
                // A blank file is an error rather than an empty list, so it cannot lead to an
                // empty list overwriting it.
                if (string.IsNullOrWhiteSpace(metadataJson))
                {
                    throw new IOException("The board list (_metadata.json) exists but is empty or could not be read.");
                }

                var metadata = JsonSerializer.Deserialize<List<BoardMetadata>>(metadataJson)
                    ?? throw new IOException("The board list (_metadata.json) could not be parsed.");
                // ToDictionary throws on duplicate ids. The catch below then leaves the list not
                // loaded.
                _metadataCache = metadata.ToDictionary(m => m.Id);

                // Adds boards that exist as files but are missing from the list. This runs before
                // _metadataLoaded is set, which is why the merge persists with requireLoaded
                // false.
                var changed = await MergeMetadataWithBoardFilesAsync();
                _metadataLoaded = true;
                Console.WriteLine($"[BridgeLocalDatabaseService] Loaded {_metadataCache.Count} boards from metadata cache.");
                if (changed)
                {
                    Console.WriteLine("[BridgeLocalDatabaseService] Metadata cache was expanded from board files.");
                }
                return;
            }

            if (await _bridgeService.FileExistsAsync(LegacyMetadataFile))
            {
                var metadataJson = await _bridgeService.ReadFileAsync(LegacyMetadataFile);
                if (string.IsNullOrWhiteSpace(metadataJson))
                {
                    throw new IOException("The legacy board list exists but is empty or could not be read.");
                }

                var metadata = JsonSerializer.Deserialize<List<BoardMetadata>>(metadataJson)
                    ?? throw new IOException("The legacy board list could not be parsed.");
                _metadataCache = metadata.ToDictionary(m => m.Id);

                var changed = await MergeMetadataWithBoardFilesAsync();
                _metadataLoaded = true;
                Console.WriteLine($"[BridgeLocalDatabaseService] Loaded {_metadataCache.Count} boards from legacy metadata cache.");
                if (changed)
                {
                    Console.WriteLine("[BridgeLocalDatabaseService] Legacy metadata cache was expanded from board files.");
                }

                // Writes the legacy content to METADATA_FILE, so the next load takes the first
                // branch.
                await TryPersistMetadataCacheAsync(requireLoaded: true);
                return;
            }

            // No metadata file: rebuild it from the board files.
            await RebuildMetadataCacheAsync();
            // Set only after the rebuild, which persists with requireLoaded false for that reason.
            _metadataLoaded = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BridgeLocalDatabaseService] Failed to load metadata: {ex.Message}");
            _metadataLoadError = ex.Message;
            // Saves keep throwing with this message until a later call loads the list.
            _metadataLoaded = false;
        }
    }

    /// <summary>
    /// Rebuilds metadata cache by scanning all .json and .msgpack files in boards/ directory.
    /// </summary>
    private async Task RebuildMetadataCacheAsync()
    {
        Console.WriteLine("[BridgeLocalDatabaseService] Rebuilding metadata cache from board files...");
        // Starts from an empty dictionary; the rebuilt list holds only what the scan finds.
        _metadataCache = new Dictionary<Guid, BoardMetadata>();

        var boardFiles = await _fileService.GetBoardFilesAsync();
        foreach (var file in boardFiles)
        {
            try
            {
                var fileName = file.Name;
                if (fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                    fileName.EndsWith(".msgpack", StringComparison.OrdinalIgnoreCase))
                {
                    // Skip metadata file itself
                    if (fileName.Equals("_metadata.json", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var idString = fileName;
                    if (idString.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                        idString = idString[..^5]; // .json
                    else if (idString.EndsWith(".msgpack", StringComparison.OrdinalIgnoreCase))
                        idString = idString[..^8]; // .msgpack


                    // File names that are not GUIDs are skipped.
                    if (Guid.TryParse(idString, out var boardId))
                    {
                        _metadataCache[boardId] = new BoardMetadata
                        {
                            Id = boardId,
                            Title = "Untitled Board",
                            CreatedAt = DateTime.TryParse(file.Modified, out var createdAt) ? createdAt : DateTime.UtcNow,
                            UpdatedAt = DateTime.TryParse(file.Modified, out var updatedAt) ? updatedAt : DateTime.UtcNow
                        };
                    }
                }
            }
            catch
            {
                // Ignore malformed file names
            }
        }

        // The result is ignored; a failed write is retried on the next persist, because the hash
        // is recorded only on success.
        await TryPersistMetadataCacheAsync(requireLoaded: false);
        Console.WriteLine($"[BridgeLocalDatabaseService] Rebuilt metadata for {_metadataCache.Count} boards.");
    }

    private async Task<bool> MergeMetadataWithBoardFilesAsync()
    {
        var boardFiles = await _fileService.GetBoardFilesAsync();
        // Holds one timestamp per board id. When both a .json and a .msgpack file exist, the later
        // one wins; for example, 10:00 and 10:05 give 10:05.
        var filesById = new Dictionary<Guid, DateTime>();

        foreach (var file in boardFiles)
        {
            var fileName = file.Name;
            if (fileName.Equals("_metadata.json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var idString = fileName;
            if (idString.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                idString = idString[..^5];
            }
            else if (idString.EndsWith(".msgpack", StringComparison.OrdinalIgnoreCase))
            {
                idString = idString[..^8];
            }
            else
            {
                continue;
            }

            if (!Guid.TryParse(idString, out var boardId))
            {
                continue;
            }

            var timestamp = DateTime.TryParse(file.Modified, out var fileTime) ? fileTime : DateTime.UtcNow;
            if (!filesById.TryGetValue(boardId, out var existingTime) || timestamp > existingTime)
            {
                filesById[boardId] = timestamp;
            }
        }

        var changed = false;
        foreach (var pair in filesById)
        {
            // Existing entries keep all their data; the files only add boards that are not listed.
            if (_metadataCache.ContainsKey(pair.Key))
            {
                continue;
            }

            // Added boards get the title "Recovered Board" and the file time as both timestamps.
            _metadataCache[pair.Key] = new BoardMetadata
            {
                Id = pair.Key,
                Title = "Recovered Board",
                CreatedAt = pair.Value,
                UpdatedAt = pair.Value
            };
            changed = true;
        }

        if (changed)
        {
            await TryPersistMetadataCacheAsync(requireLoaded: false);
        }

        return changed;
    }

    private TimeSpan GetMetadataCacheSaveDelay(DateTime nowUtc)
    {
        // For example, a last write 0.5 s ago gives a 1.5 s delay, and one 3 s ago gives zero.
        if (_lastMetadataCacheSaveAtUtc == DateTime.MinValue)
        {
            return TimeSpan.Zero;
        }

        var elapsed = nowUtc - _lastMetadataCacheSaveAtUtc;
        return elapsed >= MetadataCacheSaveDebounce
            ? TimeSpan.Zero
            : MetadataCacheSaveDebounce - elapsed;
    }

    private static string ComputeMetadataCacheHash(string json)
    {
        // The hex SHA-256 of the UTF-8 JSON, used only to compare snapshots.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// Returns true when written or when nothing needs writing, false on a failed write, and null
    /// when a newer schedule cancelled it.
    /// </summary>
    private async Task<bool?> PersistScheduledMetadataCacheAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            if (delay > TimeSpan.Zero)
            {
                // The delay is cancelled when TryPersistMetadataCacheAsync schedules a newer
                // snapshot.
                await Task.Delay(delay, cancellationToken);
            }

            await _metadataWriteLock.WaitAsync(cancellationToken);
            try
            {
                // Reads the fields at write time rather than at scheduling time, so it always
                // writes the newest scheduled snapshot.
                var json = _scheduledMetadataCacheJson;
                var hash = _scheduledMetadataCacheHash;
                if (string.IsNullOrWhiteSpace(json) || string.IsNullOrWhiteSpace(hash))
                {
                    return true;
                }

                // Another save already wrote this exact content.
                if (string.Equals(hash, _lastMetadataCacheHash, StringComparison.Ordinal))
                {
                    return true;
                }

                var sw = System.Diagnostics.Stopwatch.StartNew();
                var saved = await _bridgeService.WriteFileAsync(METADATA_FILE, json);
                sw.Stop();

                if (!saved)
                {
                    Console.WriteLine("[BridgeLocalDatabaseService] SaveMetadataCache: write was refused.");
                    return false;
                }

                // Hash and time are updated only after a successful write, so unwritten content is
                // not skipped later.
                _lastMetadataCacheHash = hash;
                _lastMetadataCacheSaveAtUtc = DateTime.UtcNow;
                if (sw.ElapsedMilliseconds > 50)
                {
                    Console.WriteLine($"[BridgeLocalDatabaseService] SaveMetadataCache: {sw.ElapsedMilliseconds}ms");
                }

                return true;
            }
            finally
            {
                _metadataWriteLock.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // Null tells TryPersistMetadataCacheAsync to wait on the newer pending task instead.
            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BridgeLocalDatabaseService] Failed to save metadata: {ex.Message}");
            return false;
        }
    }

    private void ThrowIfMetadataNotLoaded()
    {
        if (!_metadataLoaded)
        {
            // TrimEnd drops the trailing space when no load error was recorded.
            throw new IOException(("The board list could not be read, so it was not overwritten. Nothing was saved. " + _metadataLoadError).TrimEnd());
        }
    }

    private async Task SaveMetadataCacheAsync()
    {
        ThrowIfMetadataNotLoaded();

        // Turns a false result, including one caused by repeated replacement, into an IOException.
        if (!await TryPersistMetadataCacheAsync(requireLoaded: true))
        {
            throw new IOException("The board list (_metadata.json) could not be saved. Please retry.");
        }
    }

    private async Task<bool> TryPersistMetadataCacheAsync(bool requireLoaded)
    {
        // Only the load and rebuild paths pass false, because they run before _metadataLoaded is
        // set.
        if (requireLoaded && !_metadataLoaded)
        {
            return false;
        }

        // Sorting by Id makes equal content give equal JSON and equal hashes, whatever the
        // dictionary order.
        var json = JsonSerializer.Serialize(_metadataCache.Values.OrderBy(x => x.Id).ToList(), new JsonSerializerOptions { WriteIndented = true });
        var jsonHash = ComputeMetadataCacheHash(json);
        if (string.Equals(jsonHash, _lastMetadataCacheHash, StringComparison.Ordinal))
        {
            return true;
        }

        Task<bool?> scheduledTask;
        // Stores the snapshot, cancels and disposes the previous save, and starts a new save with
        // the remaining debounce delay, all as one step under the lock.
        lock (_metadataSaveScheduleLock)
        {
            _scheduledMetadataCacheJson = json;
            _scheduledMetadataCacheHash = jsonHash;
            _metadataSaveCts?.Cancel();
            _metadataSaveCts?.Dispose();
            _metadataSaveCts = new CancellationTokenSource();
            var localToken = _metadataSaveCts.Token;
            var delay = GetMetadataCacheSaveDelay(DateTime.UtcNow);
            _pendingMetadataSaveTask = PersistScheduledMetadataCacheAsync(delay, localToken);
            scheduledTask = _pendingMetadataSaveTask;
        }

        // A null outcome means a newer save replaced this one. Because each snapshot serializes
        // the whole cache, the newer save also covers this caller's change, so the loop follows
        // it. For example, if save T1 is cancelled by T2, this caller returns T2's result. A null
        // from the task that is still pending returns false, and 64 attempts bound the wait.
        for (var attempt = 0; attempt < 64; attempt++)
        {
            var outcome = await scheduledTask;
            if (outcome is bool savedResult)
            {
                return savedResult;
            }

            lock (_metadataSaveScheduleLock)
            {
                if (ReferenceEquals(scheduledTask, _pendingMetadataSaveTask))
                {
                    return false;
                }

                scheduledTask = _pendingMetadataSaveTask;
            }
        }

        return false;
    }

    // ========== VECTOR & SETTINGS (stub implementations) ==========

    public Task SaveVectorAsync(Guid boardId, string nodeId, string content, byte[] embeddingBlob)
    {
        // Vector storage not implemented in bridge mode
        return Task.CompletedTask;
    }

    /// <summary>
    /// Vector storage is not kept in this mode: reads return empty lists or null, and writes
    /// complete without storing anything.
    /// </summary>
    public Task<List<VectorDocument>> GetVectorsByBoardAsync(Guid boardId)
    {
        return Task.FromResult(new List<VectorDocument>());
    }

    public Task DeleteVectorAsync(Guid documentId)
    {
        return Task.CompletedTask;
    }

    public Task<Guid?> GetVectorIdByNodeAsync(string nodeId)
    {
        return Task.FromResult<Guid?>(null);
    }

    public Task<VectorDocument?> GetVectorDocumentAsync(Guid id)
    {
        return Task.FromResult<VectorDocument?>(null);
    }

    public Task AddVectorDocumentsBatchAsync(List<VectorDocument> docs)
    {
        return Task.CompletedTask;
    }

    public Task DeleteVectorsByNodeIdAsync(string nodeId)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns fixed settings; nothing is read from local storage.
    /// </summary>
    public Task<Dictionary<string, string>> GetAppSettingsAsync()
    {
        return Task.FromResult(new Dictionary<string, string>
        {
            ["ltd_limit"] = "100",
            ["current_price_stage"] = "LTD",
            ["payments_provider"] = "dodo",
            ["price_id_ltd"] = "",
            ["price_id_early"] = "",
            ["price_id_standard"] = "",
            ["product_id_ltd"] = "",
            ["product_id_early"] = "",
            ["product_id_standard"] = "",
            ["creator_payout_hold_days"] = "14",
            ["creator_payout_minimum_amount"] = "50"
        });
    }

    public Task UpsertSettingAsync(string key, string value, string adminEmail)
    {
        // The value is discarded; only a log line is written.
        Console.WriteLine("[BridgeLocalDatabaseService] UpsertSettingAsync is not supported in bridge mode.");
        return Task.CompletedTask;
    }

    public Task<AdminAccessDto> GetAdminAccessAsync(string email)
    {
        // Any email gets an access result with true and the role "owner". A blank email becomes
        // "local@localhost", and other emails are trimmed.
        return Task.FromResult(new AdminAccessDto(
            string.IsNullOrWhiteSpace(email) ? "local@localhost" : email.Trim(),
            true,
            "owner",
            "Bridge local development mode"));
    }

    /// <summary>
    /// All admin statistics in this mode are zero, empty, null or a new default object.
    /// </summary>
    public Task<int> GetLtdUserCountAsync()
    {
        return Task.FromResult(0);
    }

    public Task<int> GetTotalUserCountAsync()
    {
        return Task.FromResult(0);
    }

    public Task<List<DailyStatDto>> GetDailySignupsAsync(int days = 30)
    {
        return Task.FromResult(new List<DailyStatDto>());
    }

    public Task<List<DailyRevenueDto>> GetDailyRevenueAsync(int days = 30)
    {
        return Task.FromResult(new List<DailyRevenueDto>());
    }

    public Task<List<ReferrerStatDto>> GetReferrerStatsAsync(int limit = 10)
    {
        return Task.FromResult(new List<ReferrerStatDto>());
    }

    public Task<List<CountryStatDto>> GetCountryStatsAsync(int limit = 10)
    {
        return Task.FromResult(new List<CountryStatDto>());
    }

    public Task<decimal> GetTotalRevenueAsync()
    {
        return Task.FromResult(0m);
    }

    public Task<int> GetTodaySignupCountAsync()
    {
        return Task.FromResult(0);
    }

    public Task<AdminDashboardOverviewDto> GetAdminDashboardOverviewAsync(int days = 30)
    {
        return Task.FromResult(new AdminDashboardOverviewDto());
    }

    public Task<RevenueCreditsSnapshotDto> GetRevenueCreditsSnapshotAsync(int days = 30)
    {
        return Task.FromResult(new RevenueCreditsSnapshotDto());
    }

    public Task<List<FunnelStageDto>> GetUserFunnelAsync(int days = 30)
    {
        return Task.FromResult(new List<FunnelStageDto>());
    }

    public Task<UserExplorerDto?> GetUserExplorerAsync(string emailOrUserId)
    {
        return Task.FromResult<UserExplorerDto?>(null);
    }

    public Task<BillingControlSnapshotDto> GetBillingControlSnapshotAsync(int days = 30)
    {
        return Task.FromResult(new BillingControlSnapshotDto());
    }

    public Task<List<PaymentEventDto>> GetPaymentEventsAsync(int limit = 50, string? provider = null)
    {
        return Task.FromResult(new List<PaymentEventDto>());
    }

    public Task<List<EntitlementDto>> GetEntitlementsAsync(int limit = 50)
    {
        return Task.FromResult(new List<EntitlementDto>());
    }

    public Task<List<RefundReviewDto>> GetRefundReviewsAsync(int limit = 50)
    {
        return Task.FromResult(new List<RefundReviewDto>());
    }

    public Task<List<FeatureLimitStatusDto>> GetFeatureLimitStatusAsync(int limit = 50)
    {
        return Task.FromResult(new List<FeatureLimitStatusDto>());
    }

    public Task LogVisitAsync(string path, string? referrer, string sessionId, string? country, string? deviceType)
    {
        return Task.CompletedTask;
    }

    public Task LogAuditAsync(string adminEmail, string action, string targetKey, string? oldValue, string? newValue)
    {
        return Task.CompletedTask;
    }

    public Task<List<AuditLogDto>> GetRecentAuditLogsAsync(int limit = 20)
    {
        return Task.FromResult(new List<AuditLogDto>());
    }

    // ========== GOALS & PAYMENTS (Stub implementations) ==========

    public Task<List<GoalDto>> GetActiveGoalsAsync()
    {
        // Goals, payments, credits and webhooks are also empty here; writes complete without
        // storing anything.
        return Task.FromResult(new List<GoalDto>());
    }

    public Task CreateGoalAsync(GoalDto goal)
    {
        return Task.CompletedTask;
    }

    public Task UpdateGoalProgressAsync(Guid goalId, decimal currentValue)
    {
        return Task.CompletedTask;
    }

    public Task RecordPaymentAsync(PaymentDto payment)
    {
        return Task.CompletedTask;
    }

    public Task<List<PaymentDto>> GetRecentPaymentsAsync(int limit = 20)
    {
        return Task.FromResult(new List<PaymentDto>());
    }

    public Task<decimal> GetRefundRateAsync(int days = 30)
    {
        return Task.FromResult(0m);
    }

    public Task<int> GetTotalCreditBalanceAsync()
    {
        return Task.FromResult(0);
    }

    public Task<int> GetTodayCreditsGrantedAsync()
    {
        return Task.FromResult(0);
    }

    public Task<int> GetTodayCreditsSpentAsync()
    {
        return Task.FromResult(0);
    }

    public Task<int> GetWebhookFailedCountAsync(int hours = 24)
    {
        return Task.FromResult(0);
    }

    public Task<List<WebhookEventDto>> GetRecentWebhookEventsAsync(int limit = 20)
    {
        return Task.FromResult(new List<WebhookEventDto>());
    }

    public Task<List<CreditLedgerEntryDto>> GetRecentCreditLedgerAsync(int limit = 20)
    {
        return Task.FromResult(new List<CreditLedgerEntryDto>());
    }

    public Task<List<ManagedAiMarginSummaryDto>> GetManagedAiMarginSummaryAsync(int days = 30)
    {
        return Task.FromResult(new List<ManagedAiMarginSummaryDto>());
    }

    public Task<UserCreditLookupDto?> FindUserCreditAsync(string emailOrUserId)
    {
        return Task.FromResult<UserCreditLookupDto?>(null);
    }

    public Task<List<HeavyUserDto>> GetHeavyUsersAsync(int limit = 10)
    {
        return Task.FromResult(new List<HeavyUserDto>());
    }

    public Task<List<CohortDataDto>> GetCohortRetentionAsync(int months = 6)
    {
        return Task.FromResult(new List<CohortDataDto>());
    }

    public Task<AnomalyAlertDto?> CheckAnomaliesAsync()
    {
        return Task.FromResult<AnomalyAlertDto?>(null);
    }

    public Task LogErrorAsync(string? userId, string errorType, string message, string? stackTrace, string? pageUrl)
    {
        // Errors are discarded.
        return Task.CompletedTask;
    }

    // ========== METADATA HELPERS ==========

    private static DateTime NormalizeCreatedAt(DateTime createdAt, DateTime fallback)
    {
        // default(DateTime) is year 1, so a missing or zero value falls back. If the fallback is
        // also before 2000, the current UTC time is used.
        if (createdAt.Year >= 2000)
        {
            return createdAt;
        }

        if (fallback.Year < 2000)
        {
            return DateTime.UtcNow;
        }

        return fallback;
    }

    private static Guid? NormalizeSyncedCloudBoardId(Guid? syncedCloudBoardId)
    {
        // Guid.Empty is treated the same as not synced and becomes null.
        return syncedCloudBoardId is { } id && id != Guid.Empty ? id : null;
    }

    /// <summary>
    /// One entry of the JSON list file; its property names define the file format. Properties
    /// missing from the JSON keep these initializer values when deserialized.
    /// </summary>
    private class BoardMetadata
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Title { get; set; } = "Untitled Board";
        public string? Description { get; set; }
        public string? ThumbnailUrl { get; set; }
        public bool IsPublic { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public Guid? SyncedCloudBoardId { get; set; }
        public DateTime? LastSyncedAt { get; set; }
        public string? LastCloudCopyStatus { get; set; }
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public double LastCameraX { get; set; }
        public double LastCameraY { get; set; }
        /// <summary>
        /// Matches the 1200.0 default that LoadBoardAsync uses when a board has no entry.
        /// </summary>
        public double LastCameraZ { get; set; } = 1200.0;
        public double LastCursorX { get; set; }
        public double LastCursorY { get; set; }
        public string? CameraBookmarks { get; set; }
    }
}
