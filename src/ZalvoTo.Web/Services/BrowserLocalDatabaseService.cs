/*
 * Keeps boards in the browser's Origin Private File System, using LocalFileService for board
 * contents and JS interop for a single JSON file of per-board metadata that is held in memory as a
 * dictionary. Initialization loads that file, trying the current path and then the legacy path. It
 * then scans both board directories, plus the last active board id from localStorage, and adds
 * placeholder entries for board files that have no metadata. Write methods change the dictionary
 * first and then call SaveMetadataCacheAsync. That method serializes the dictionary, skips content
 * already written by comparing SHA-256 hashes, and delays disk writes to keep them about two
 * seconds apart; a newer request cancels a pending one. The admin, analytics, billing, settings
 * and vector members return empty, zero or fixed values.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using Microsoft.JSInterop;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Board methods that read or change _metadataCache call InitializeAsync first, so the cache is
/// loaded and merged with discovered board files before it is used.
/// </summary>
public sealed class BrowserLocalDatabaseService : IDatabaseService
{
    /// <summary>
    /// GetMetadataCacheSaveDelay subtracts the time since the last successful metadata write from
    /// this value, so a new write waits out the rest of the two seconds.
    /// </summary>
    private static readonly TimeSpan MetadataCacheSaveDebounce = TimeSpan.FromSeconds(2);
    private const string DataRootPath = ".vellelin";
    /// <summary>
    /// Current locations, which reads try first; metadata writes go only to MetadataFile.
    /// </summary>
    private const string BoardsPath = ".vellelin/boards";
    private const string MetadataFile = ".vellelin/boards/_metadata.json";
    /// <summary>
    /// Older locations, read when the current metadata file is missing or empty and scanned for
    /// board files alongside the current directory.
    /// </summary>
    private const string LegacyBoardsPath = "boards";
    private const string LegacyMetadataFile = "boards/_metadata.json";
    private const string StorageModeKey = "MindCanvas.ProjectStorageMode.v1";
    private readonly IJSRuntime _jsRuntime;
    private readonly LocalFileService _fileService;
    /// <summary>
    /// Set at the end of the first InitializeAsync so later calls skip file service setup, loading
    /// and merging.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Separate from _initialized because HasMeaningfulProjectDataAsync loads the cache without
    /// marking the service initialized; ResetAllDataAsync clears it so the next load reads the
    /// files again.
    /// </summary>
    private bool _metadataLoaded;
    /// <summary>
    /// Lets one metadata write at a time run inside PersistScheduledMetadataCacheAsync.
    /// </summary>
    private readonly SemaphoreSlim _metadataLock = new(1, 1);
    /// <summary>
    /// Guards the swap of the scheduled JSON, hash and cancellation source so a request never sees
    /// a half-replaced schedule.
    /// </summary>
    private readonly object _metadataSaveScheduleLock = new();
    private Dictionary<Guid, BoardMetadata> _metadataCache = new();
    private CancellationTokenSource? _metadataSaveCts;
    private Task _pendingMetadataSaveTask = Task.CompletedTask;
    /// <summary>
    /// MinValue means nothing has been written yet, which makes the first save run with no delay.
    /// </summary>
    private DateTime _lastMetadataCacheSaveAtUtc = DateTime.MinValue;
    /// <summary>
    /// Hash of the JSON last written to disk; a save with the same hash does nothing.
    /// </summary>
    private string? _lastMetadataCacheHash;
    /// <summary>
    /// The newest requested snapshot. A delayed write reads these fields when it runs, not when it
    /// was scheduled, so it writes whatever was requested last.
    /// </summary>
    private string? _scheduledMetadataCacheHash;
    private string? _scheduledMetadataCacheJson;

    public BrowserLocalDatabaseService(IJSRuntime jsRuntime, LocalFileService fileService)
    {
        _jsRuntime = jsRuntime;
        _fileService = fileService;
    }

    /// <summary>
    /// Returns false without OPFS. With allowEmptyProject, OPFS alone is enough; otherwise the
    /// project must also hold data that HasMeaningfulProjectDataAsync accepts.
    /// </summary>
    public async Task<bool> IsAvailableAsync(bool allowEmptyProject = false)
    {
        if (!await IsOpfsAvailableAsync())
        {
            return false;
        }

        if (allowEmptyProject)
        {
            return true;
        }

        return await HasMeaningfulProjectDataAsync();
    }

    /// <summary>
    /// Loads and merges metadata, which may write placeholder entries. A board counts if it has at
    /// least one node or metadata a user would see. It does not set _initialized, and a later
    /// InitializeAsync merges again, which only adds ids still missing.
    /// </summary>
    public async Task<bool> HasMeaningfulProjectDataAsync()
    {
        if (!await IsOpfsAvailableAsync())
        {
            return false;
        }

        await _fileService.InitializeAsync();
        await LoadMetadataCacheAsync();
        await MergeMetadataWithBoardFilesAsync();

        // Reads the nodes of each board in turn until one qualifies, so with many empty boards
        // this reads many files.
        foreach (var metadata in _metadataCache.Values)
        {
            if ((await _fileService.LoadBoardNodesAsync(metadata.Id)).Count > 0 || HasUserVisibleMetadata(metadata))
            {
                return true;
            }
        }

        // The last active board counts here only when the cache lacks it but its file exists, and
        // then only by its node count.
        var lastBoardId = await LoadLastActiveBoardIdAsync();
        if (lastBoardId.HasValue && !_metadataCache.ContainsKey(lastBoardId.Value) && await BoardFileExistsAsync(lastBoardId.Value))
        {
            return (await _fileService.LoadBoardNodesAsync(lastBoardId.Value)).Count > 0;
        }

        return false;
    }

    /// <summary>
    /// Order matters: the file service is set up before any read, and the metadata file is loaded
    /// before the merge, so loaded entries are kept and only missing ids get placeholders.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        await _fileService.InitializeAsync();
        await LoadMetadataCacheAsync();
        await MergeMetadataWithBoardFilesAsync();
        _initialized = true;
    }

    /// <summary>
    /// The board file is written before its metadata. The new entry replaces the old one. Blank
    /// titles and null optional fields fall back to the previous entry's values, while IsPublic,
    /// camera and cursor values come from the board as given.
    /// </summary>
    public async Task SaveBoardAsync(BoardModel board, bool includeJsonMirror = false)
    {
        await InitializeAsync();
        // Measures the file write plus the metadata save, including any debounce wait, for the
        // console log below.
        var sw = Stopwatch.StartNew();
        await _fileService.SaveBoardAsync(board);
        
        var now = DateTime.UtcNow;
        _metadataCache.TryGetValue(board.Id, out var existingMetadata);
        // Example: a title of "  " with a stored title "Plan" keeps "Plan", and with no stored
        // entry it becomes "Untitled Board". A CreatedAt of default(DateTime), year 1, fails
        // NormalizeCreatedAt's year check and takes the stored CreatedAt or now.
        _metadataCache[board.Id] = new BoardMetadata
        {
            Id = board.Id,
            UserId = board.UserId,
            Title = string.IsNullOrWhiteSpace(board.Title) ? existingMetadata?.Title ?? "Untitled Board" : board.Title,
            Description = board.Description ?? existingMetadata?.Description,
            ThumbnailUrl = board.ThumbnailUrl ?? existingMetadata?.ThumbnailUrl,
            IsPublic = board.IsPublic,
            CreatedAt = NormalizeCreatedAt(board.CreatedAt, existingMetadata?.CreatedAt ?? now),
            SyncedCloudBoardId = board.SyncedCloudBoardId ?? existingMetadata?.SyncedCloudBoardId,
            LastSyncedAt = board.LastSyncedAt ?? existingMetadata?.LastSyncedAt,
            LastCloudCopyStatus = board.LastCloudCopyStatus ?? existingMetadata?.LastCloudCopyStatus,
            UpdatedAt = now,
            LastCameraX = board.LastCameraX,
            LastCameraY = board.LastCameraY,
            LastCameraZ = board.LastCameraZ,
            LastCursorX = board.LastCursorX,
            LastCursorY = board.LastCursorY,
            CameraBookmarks = board.CameraBookmarks ?? existingMetadata?.CameraBookmarks
        };
            
        // Awaits the scheduled write, so this call can wait up to the two-second debounce; if a
        // newer save supersedes it, it returns early without error.
        await SaveMetadataCacheAsync();
        sw.Stop();
        Console.WriteLine($"[BrowserLocalDatabaseService] SaveBoard: {board.Id} in {sw.ElapsedMilliseconds}ms");
    }

    /// <summary>
    /// Returns false and leaves metadata untouched when the file service does not accept the delta.
    /// Fields the delta lacks are copied from the stored entry; a board with no entry gets an empty
    /// UserId and IsPublic false.
    /// </summary>
    public async Task<bool> TrySaveBoardDeltaAsync(BoardDeltaModel delta, bool includeJsonMirror = false)
    {
        await InitializeAsync();
        if (!await _fileService.TrySaveBoardDeltaAsync(delta, includeJsonMirror))
        {
            return false;
        }

        _metadataCache.TryGetValue(delta.BoardId, out var existingMetadata);
        // An unset delta timestamp is replaced by the current time so the board still sorts as
        // recently changed.
        var updatedAt = delta.UpdatedAt == default ? DateTime.UtcNow : delta.UpdatedAt;
        // A new entry uses updatedAt as its creation time; an existing one keeps its CreatedAt
        // unless NormalizeCreatedAt rejects it.
        _metadataCache[delta.BoardId] = new BoardMetadata
        {
            Id = delta.BoardId,
            UserId = existingMetadata?.UserId ?? Guid.Empty,
            Title = string.IsNullOrWhiteSpace(delta.Title) ? existingMetadata?.Title ?? "Untitled Board" : delta.Title,
            Description = existingMetadata?.Description,
            ThumbnailUrl = existingMetadata?.ThumbnailUrl,
            IsPublic = existingMetadata?.IsPublic ?? false,
            CreatedAt = existingMetadata == null ? updatedAt : NormalizeCreatedAt(existingMetadata.CreatedAt, updatedAt),
            SyncedCloudBoardId = existingMetadata?.SyncedCloudBoardId,
            LastSyncedAt = existingMetadata?.LastSyncedAt,
            LastCloudCopyStatus = existingMetadata?.LastCloudCopyStatus,
            UpdatedAt = updatedAt,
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

    /// <summary>
    /// Layout goes straight to the file service and does not touch metadata; the result is true
    /// unless that call throws.
    /// </summary>
    public async Task<bool> TrySaveBoardLayoutAsync(Guid boardId, IReadOnlyList<NodeLayoutModel> layout)
    {
        await InitializeAsync();
        await _fileService.SaveBoardLayoutAsync(boardId, layout);
        return true;
    }

    /// <summary>
    /// For an unknown id a "Recovered Board" entry is created, so view state is kept even before
    /// the board itself is saved. Known entries are changed in place.
    /// </summary>
    public async Task UpdateBoardViewStateAsync(Guid boardId, double lastCameraX, double lastCameraY, double lastCameraZ, double lastCursorX, double lastCursorY)
    {
        await InitializeAsync();

        if (!_metadataCache.TryGetValue(boardId, out var metadata))
        {
            metadata = new BoardMetadata
            {
                Id = boardId,
                Title = "Recovered Board",
                CreatedAt = DateTime.UtcNow
            };
        }

        metadata.LastCameraX = lastCameraX;
        metadata.LastCameraY = lastCameraY;
        metadata.LastCameraZ = lastCameraZ;
        metadata.LastCursorX = lastCursorX;
        metadata.LastCursorY = lastCursorY;
        metadata.UpdatedAt = DateTime.UtcNow;
        // Needed only when the entry was just created; for a stored entry it reassigns the same
        // object.
        _metadataCache[boardId] = metadata;
        await SaveMetadataCacheAsync();
    }

    /// <summary>
    /// Unlike the title and view-state updates, an unknown id returns false and creates nothing. An
    /// identical URL returns true without a save. UpdatedAt is not changed, so list order stays the
    /// same.
    /// </summary>
    public async Task<bool> TryUpdateBoardThumbnailAsync(Guid boardId, string thumbnailUrl)
    {
        await InitializeAsync();

        if (!_metadataCache.TryGetValue(boardId, out var metadata))
        {
            return false;
        }

        if (string.Equals(metadata.ThumbnailUrl, thumbnailUrl, StringComparison.Ordinal))
        {
            return true;
        }

        metadata.ThumbnailUrl = thumbnailUrl;
        _metadataCache[boardId] = metadata;
        await SaveMetadataCacheAsync();
        return true;
    }

    /// <summary>
    /// Returns null only when the board has neither nodes nor metadata. Nodes without metadata give
    /// a "Recovered Board" with zero camera and cursor values and a camera Z of 1200, matching
    /// BoardMetadata's default.
    /// </summary>
    public async Task<BoardModel?> LoadBoardAsync(Guid boardId)
    {
        await InitializeAsync();
        _metadataCache.TryGetValue(boardId, out var metadata);
        var nodes = await _fileService.LoadBoardNodesAsync(boardId);
        if (nodes.Count == 0 && metadata == null)
        {
            return null;
        }

        return new BoardModel
        {
            Id = boardId,
            UserId = metadata?.UserId ?? Guid.Empty,
            Title = metadata?.Title ?? "Recovered Board",
            Description = metadata?.Description,
            Nodes = nodes,
            ThumbnailUrl = metadata?.ThumbnailUrl,
            IsPublic = metadata?.IsPublic ?? false,
            SyncedCloudBoardId = metadata?.SyncedCloudBoardId,
            LastSyncedAt = metadata?.LastSyncedAt,
            LastCloudCopyStatus = metadata?.LastCloudCopyStatus,
            CreatedAt = metadata == null ? DateTime.UtcNow : NormalizeCreatedAt(metadata.CreatedAt, metadata.UpdatedAt),
            UpdatedAt = metadata?.UpdatedAt ?? DateTime.UtcNow,
            LastCameraX = metadata?.LastCameraX ?? 0,
            LastCameraY = metadata?.LastCameraY ?? 0,
            LastCameraZ = metadata?.LastCameraZ ?? 1200,
            LastCursorX = metadata?.LastCursorX ?? 0,
            LastCursorY = metadata?.LastCursorY ?? 0,
            CameraBookmarks = metadata?.CameraBookmarks
        };
    }

    /// <summary>
    /// The userId argument is not used as a filter: every cached entry is returned, newest
    /// UpdatedAt first. Nodes are left empty, so no board file is read.
    /// </summary>
    public async Task<List<BoardModel>> GetBoardsAsync(Guid userId)
    {
        await InitializeAsync();
        return _metadataCache.Values
            .OrderByDescending(metadata => metadata.UpdatedAt)
            .Select(metadata => new BoardModel
            {
                Id = metadata.Id,
                UserId = metadata.UserId,
                Title = metadata.Title,
                Description = metadata.Description,
                Nodes = new List<NodeModel>(),
                ThumbnailUrl = metadata.ThumbnailUrl,
                IsPublic = metadata.IsPublic,
                SyncedCloudBoardId = metadata.SyncedCloudBoardId,
                LastSyncedAt = metadata.LastSyncedAt,
                LastCloudCopyStatus = metadata.LastCloudCopyStatus,
                CreatedAt = NormalizeCreatedAt(metadata.CreatedAt, metadata.UpdatedAt),
                UpdatedAt = metadata.UpdatedAt,
                LastCameraX = metadata.LastCameraX,
                LastCameraY = metadata.LastCameraY,
                LastCameraZ = metadata.LastCameraZ,
                LastCursorX = metadata.LastCursorX,
                LastCursorY = metadata.LastCursorY,
                CameraBookmarks = metadata.CameraBookmarks
            })
            .ToList();
    }

    /// <summary>
    /// Deletes the file before dropping the cache entry, then saves metadata without it.
    /// </summary>
    public async Task DeleteBoardAsync(Guid boardId)
    {
        await InitializeAsync();
        await _fileService.DeleteBoardFileAsync(boardId);
        _metadataCache.Remove(boardId);
        await SaveMetadataCacheAsync();
    }

    /// <summary>
    /// Clears the in-memory cache and its loaded flag before removing the files, so the next load
    /// rereads storage.
    /// </summary>
    public async Task ResetAllDataAsync()
    {
        _metadataCache.Clear();
        _metadataLoaded = false;
        await _fileService.ResetAllFilesAsync();
    }

    /// <summary>
    /// An unknown id gets a new entry; a blank or whitespace title becomes "Untitled Board".
    /// </summary>
    public async Task UpdateBoardTitleAsync(Guid boardId, string newTitle)
    {
        await InitializeAsync();

        if (!_metadataCache.TryGetValue(boardId, out var metadata))
        {
            metadata = new BoardMetadata
            {
                Id = boardId,
                CreatedAt = DateTime.UtcNow
            };
        }

        metadata.Title = string.IsNullOrWhiteSpace(newTitle) ? "Untitled Board" : newTitle;
        metadata.UpdatedAt = DateTime.UtcNow;
        _metadataCache[boardId] = metadata;
        await SaveMetadataCacheAsync();
    }

    /// <summary>
    /// Passes straight through to the file service and does not initialize metadata.
    /// </summary>
    public async Task<byte[]?> ReadAssetBytesAsync(string relativePath)
    {
        return await _fileService.ReadAssetBytesAsync(relativePath);
    }

    private async Task<bool> HasExistingProjectDataAsync()
    {
        if (await ExistsInOpfsAsync(MetadataFile) || await ExistsInOpfsAsync(LegacyMetadataFile))
        {
            return true;
        }

        var lastBoardId = await LoadLastActiveBoardIdAsync();
        if (lastBoardId.HasValue && await BoardFileExistsAsync(lastBoardId.Value))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any description, thumbnail, sync data, copy status or bookmarks counts, but whitespace-only
    /// strings do not. Otherwise the trimmed title must differ, ignoring case, from the three
    /// placeholder titles. Example: " untitled board " gives false and "Ideas" gives true.
    /// </summary>
    private static bool HasUserVisibleMetadata(BoardMetadata metadata)
    {
        if (!string.IsNullOrWhiteSpace(metadata.Description) ||
            !string.IsNullOrWhiteSpace(metadata.ThumbnailUrl) ||
            metadata.SyncedCloudBoardId.HasValue ||
            metadata.LastSyncedAt.HasValue ||
            !string.IsNullOrWhiteSpace(metadata.LastCloudCopyStatus) ||
            !string.IsNullOrWhiteSpace(metadata.CameraBookmarks))
        {
            return true;
        }

        var normalizedTitle = (metadata.Title ?? string.Empty).Trim();
        return !string.IsNullOrWhiteSpace(normalizedTitle) &&
               !string.Equals(normalizedTitle, "Untitled", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(normalizedTitle, "Untitled Board", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(normalizedTitle, "Recovered Board", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs once per load cycle. If a file lists the same Id more than once, only the entry with
    /// the newest UpdatedAt is kept: 10:00 and 11:00 keep the 11:00 entry. A parse failure logs the
    /// error and empties the cache.
    /// </summary>
    private async Task LoadMetadataCacheAsync()
    {
        if (_metadataLoaded)
        {
            return;
        }

        var json = await LoadBytesWithFallbackAsync(MetadataFile, LegacyMetadataFile);
        // A missing or empty file leaves the current dictionary as it is.
        if (json is { Length: > 0 })
        {
            try
            {
                var items = JsonSerializer.Deserialize<List<BoardMetadata>>(Encoding.UTF8.GetString(json)) ?? [];
                _metadataCache = items
                    .GroupBy(item => item.Id)
                    .Select(group => group
                        .OrderByDescending(item => item.UpdatedAt)
                        .First())
                    .ToDictionary(item => item.Id);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[BrowserLocalDatabaseService] Failed to load metadata: {ex.Message}");
                _metadataCache = new Dictionary<Guid, BoardMetadata>();
            }
        }

        // Also set after a parse failure, so a broken file is not parsed again until
        // ResetAllDataAsync.
        _metadataLoaded = true;
    }

    /// <summary>
    /// Collects board ids from both directories, keeping the later modified time when an id appears
    /// in both. The last active board is added with the current time if its file exists and it was
    /// not found by the scan. Only ids missing from the cache get placeholders, and the file is
    /// saved only when something was added.
    /// </summary>
    private async Task MergeMetadataWithBoardFilesAsync()
    {
        var discovered = new Dictionary<Guid, DateTime>();
        await DiscoverBoardFilesAsync(BoardsPath, discovered);
        await DiscoverBoardFilesAsync(LegacyBoardsPath, discovered);

        var lastBoardId = await LoadLastActiveBoardIdAsync();
        if (lastBoardId.HasValue && await BoardFileExistsAsync(lastBoardId.Value))
        {
            discovered.TryAdd(lastBoardId.Value, DateTime.UtcNow);
        }

        var changed = false;
        foreach (var (id, updatedAt) in discovered)
        {
            if (!_metadataCache.ContainsKey(id))
            {
                _metadataCache[id] = new BoardMetadata
                {
                    Id = id,
                    Title = "Recovered Board",
                    CreatedAt = updatedAt,
                    UpdatedAt = updatedAt
                };
                changed = true;
            }
        }

        if (changed)
        {
            await SaveMetadataCacheAsync();
            // The count logged is the total number of entries, not the number just added.
            Console.WriteLine($"[BrowserLocalDatabaseService] Recovered {_metadataCache.Count} board metadata entries from OPFS.");
        }
    }

    /// <summary>
    /// Keeps entries that are files named {guid}.json, skipping the metadata file and any name that
    /// does not parse as a Guid. Repeated ids keep the later timestamp.
    /// </summary>
    private async Task DiscoverBoardFilesAsync(string directoryPath, Dictionary<Guid, DateTime> discovered)
    {
        // A null listing from JS is treated as an empty directory.
        var entries = await _jsRuntime.InvokeAsync<List<OpfsEntry>>("fileSystemHelper.listOpfsDirectory", directoryPath) ?? [];
        foreach (var entry in entries)
        {
            if (!string.Equals(entry.Kind, "file", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entry.Name, "_metadata.json", StringComparison.OrdinalIgnoreCase) ||
                !entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Drops the five characters of ".json" to leave the candidate id.
            var idText = entry.Name[..^".json".Length];
            if (!Guid.TryParse(idText, out var id))
            {
                continue;
            }

            // A parsed time is converted to UTC to match the UtcNow-based stamps elsewhere; a
            // missing or unparsable time becomes now.
            var updatedAt = DateTime.TryParse(entry.Modified, out var parsedModified)
                ? parsedModified.ToUniversalTime()
                : DateTime.UtcNow;

            if (!discovered.TryGetValue(id, out var existing) || updatedAt > existing)
            {
                discovered[id] = updatedAt;
            }
        }
    }

    /// <summary>
    /// Zero before any write or once two seconds have passed; otherwise the remainder. Example: a
    /// write 0.5 s ago gives 1.5 s.
    /// </summary>
    private TimeSpan GetMetadataCacheSaveDelay(DateTime nowUtc)
    {
        if (_lastMetadataCacheSaveAtUtc == DateTime.MinValue)
        {
            return TimeSpan.Zero;
        }

        var elapsed = nowUtc - _lastMetadataCacheSaveAtUtc;
        return elapsed >= MetadataCacheSaveDebounce
            ? TimeSpan.Zero
            : MetadataCacheSaveDebounce - elapsed;
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 JSON, used only to tell whether content changed.
    /// </summary>
    private static string ComputeMetadataCacheHash(string json)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// After the delay it takes the write lock and writes the newest scheduled snapshot, unless
    /// that matches what was last written. Cancellation ends it quietly. Other errors are logged
    /// and not rethrown, and the last hash stays unchanged, so a later save of the same content
    /// tries again.
    /// </summary>
    private async Task PersistScheduledMetadataCacheAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        try
        {
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellationToken);
            }

            // Passing the token means a request superseded while waiting for the lock also stops
            // here.
            await _metadataLock.WaitAsync(cancellationToken);
            try
            {
                var json = _scheduledMetadataCacheJson;
                var hash = _scheduledMetadataCacheHash;
                if (string.IsNullOrWhiteSpace(json) ||
                    string.IsNullOrWhiteSpace(hash) ||
                    string.Equals(hash, _lastMetadataCacheHash, StringComparison.Ordinal))
                {
                    return;
                }

                // The token is not passed here, so once the write has started, cancelling it does
                // not stop it.
                await _jsRuntime.InvokeVoidAsync("fileSystemHelper.saveToOpfs", MetadataFile, Encoding.UTF8.GetBytes(json));
                // Recorded only after the write succeeds, so failed writes neither block retries
                // nor reset the debounce.
                _lastMetadataCacheHash = hash;
                _lastMetadataCacheSaveAtUtc = DateTime.UtcNow;
            }
            finally
            {
                _metadataLock.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // A newer save request superseded this one.
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrowserLocalDatabaseService] Failed to save metadata: {ex.Message}");
        }
    }

    /// <summary>
    /// Entries are sorted by Id before serializing, so the same content gives the same JSON and
    /// hash whatever the dictionary order. Unchanged content returns at once; otherwise the
    /// previous pending write is cancelled and a new one is scheduled and awaited.
    /// </summary>
    private async Task SaveMetadataCacheAsync()
    {
        var json = JsonSerializer.Serialize(_metadataCache.Values
            .OrderBy(x => x.Id)
            .ToList(), new JsonSerializerOptions { WriteIndented = true });
        var hash = ComputeMetadataCacheHash(json);

        if (string.Equals(hash, _lastMetadataCacheHash, StringComparison.Ordinal))
        {
            return;
        }

        Task scheduledTask;
        lock (_metadataSaveScheduleLock)
        {
            _scheduledMetadataCacheJson = json;
            _scheduledMetadataCacheHash = hash;

            // Cancel comes before Dispose so the older task stops during its delay or lock wait; a
            // fresh source is then created for the new request.
            _metadataSaveCts?.Cancel();
            _metadataSaveCts?.Dispose();
            _metadataSaveCts = new CancellationTokenSource();

            var cts = _metadataSaveCts;
            // The delay is computed when the write is scheduled, from the last completed write.
            var delay = GetMetadataCacheSaveDelay(DateTime.UtcNow);
            _pendingMetadataSaveTask = PersistScheduledMetadataCacheAsync(delay, cts.Token);
            scheduledTask = _pendingMetadataSaveTask;
        }

        try
        {
            // Cancellation is already handled inside the task; this catch also covers it in case
            // it reaches here.
            await scheduledTask;
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Reads the "LastActiveBoardId" key from localStorage; interop errors or text that is not a
    /// Guid give null.
    /// </summary>
    private async Task<Guid?> LoadLastActiveBoardIdAsync()
    {
        try
        {
            var boardIdText = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", "LastActiveBoardId");
            return Guid.TryParse(boardIdText, out var boardId) ? boardId : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Checks the current directory first and the legacy one only if that fails.
    /// </summary>
    private async Task<bool> BoardFileExistsAsync(Guid boardId)
    {
        return await ExistsInOpfsAsync($"{BoardsPath}/{boardId}.json") ||
               await ExistsInOpfsAsync($"{LegacyBoardsPath}/{boardId}.json");
    }

    /// <summary>
    /// Any interop error, for example a missing helper, is treated as no OPFS.
    /// </summary>
    private async Task<bool> IsOpfsAvailableAsync()
    {
        try
        {
            return await _jsRuntime.InvokeAsync<bool>("fileSystemHelper.isOpfsAvailable");
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Errors count as not found, so callers never see exceptions from this check.
    /// </summary>
    private async Task<bool> ExistsInOpfsAsync(string path)
    {
        try
        {
            return await _jsRuntime.InvokeAsync<bool>("fileSystemHelper.existsInOpfs", path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// An empty array counts as missing, just like null. The fallback is skipped when both paths
    /// are the same, ignoring case.
    /// </summary>
    private async Task<byte[]?> LoadBytesWithFallbackAsync(string primaryPath, string fallbackPath)
    {
        var data = await LoadBytesAsync(primaryPath);
        if (data is { Length: > 0 })
        {
            return data;
        }

        return string.Equals(primaryPath, fallbackPath, StringComparison.OrdinalIgnoreCase)
            ? null
            : await LoadBytesAsync(fallbackPath);
    }

    /// <summary>
    /// Read errors give null, which callers treat the same as a missing file.
    /// </summary>
    private async Task<byte[]?> LoadBytesAsync(string path)
    {
        try
        {
            return await _jsRuntime.InvokeAsync<byte[]>("fileSystemHelper.loadFromOpfs", path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// One element of the metadata JSON array. Property initializers fill fields missing from older
    /// files when deserializing, such as a camera Z of 1200.
    /// </summary>
    private sealed class BoardMetadata
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string Title { get; set; } = "Untitled Board";
        public string? Description { get; set; }
        public string? ThumbnailUrl { get; set; }
        public bool IsPublic { get; set; }
        public Guid? SyncedCloudBoardId { get; set; }
        public DateTime? LastSyncedAt { get; set; }
        public string? LastCloudCopyStatus { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
        public double LastCameraX { get; set; }
        public double LastCameraY { get; set; }
        public double LastCameraZ { get; set; } = 1200;
        public double LastCursorX { get; set; }
        public double LastCursorY { get; set; }
        public string? CameraBookmarks { get; set; }
    }

    /// <summary>
    /// Shape of the items returned by the directory listing helper; Kind is compared with "file"
    /// and Modified is parsed as a date string.
    /// </summary>
    private sealed class OpfsEntry
    {
        public string Name { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public string? Modified { get; set; }
    }

    /// <summary>
    /// Years before 2000 count as unset: default(DateTime), year 1, takes the fallback, and if the
    /// fallback is also before 2000 the current UTC time is used.
    /// </summary>
    private static DateTime NormalizeCreatedAt(DateTime createdAt, DateTime fallback)
    {
        if (createdAt.Year >= 2000)
        {
            return createdAt;
        }

        return fallback.Year >= 2000 ? fallback : DateTime.UtcNow;
    }

    /// <summary>
    /// These members keep no data in browser-local mode: writes complete at once, and reads return
    /// empty lists, zero, null or new empty DTOs.
    /// </summary>
    public Task SaveVectorAsync(Guid boardId, string nodeId, string content, byte[] embeddingBlob) => Task.CompletedTask;
    public Task<List<VectorDocument>> GetVectorsByBoardAsync(Guid boardId) => Task.FromResult(new List<VectorDocument>());
    public Task DeleteVectorAsync(Guid documentId) => Task.CompletedTask;
    public Task<Guid?> GetVectorIdByNodeAsync(string nodeId) => Task.FromResult<Guid?>(null);
    public Task<VectorDocument?> GetVectorDocumentAsync(Guid id) => Task.FromResult<VectorDocument?>(null);
    public Task AddVectorDocumentsBatchAsync(List<VectorDocument> docs) => Task.CompletedTask;
    public Task DeleteVectorsByNodeIdAsync(string nodeId) => Task.CompletedTask;
    public Task<Dictionary<string, string>> GetAppSettingsAsync() => Task.FromResult(new Dictionary<string, string>());
    public Task UpsertSettingAsync(string key, string value, string adminEmail) => Task.CompletedTask;
    /// <summary>
    /// Returns an access grant with the owner role for any email given; a blank email is replaced
    /// by a fixed local value and others are trimmed.
    /// </summary>
    public Task<AdminAccessDto?> GetAdminAccessAsync(string email) => Task.FromResult<AdminAccessDto?>(new AdminAccessDto(
        string.IsNullOrWhiteSpace(email) ? "local@localhost" : email.Trim(),
        true,
        "owner",
        "Browser local development mode"));
    public Task<int> GetLtdUserCountAsync() => Task.FromResult(0);
    public Task<int> GetTotalUserCountAsync() => Task.FromResult(0);
    public Task<List<DailyStatDto>> GetDailySignupsAsync(int days = 30) => Task.FromResult(new List<DailyStatDto>());
    public Task<List<DailyRevenueDto>> GetDailyRevenueAsync(int days = 30) => Task.FromResult(new List<DailyRevenueDto>());
    public Task<List<ReferrerStatDto>> GetReferrerStatsAsync(int limit = 10) => Task.FromResult(new List<ReferrerStatDto>());
    public Task<List<CountryStatDto>> GetCountryStatsAsync(int limit = 10) => Task.FromResult(new List<CountryStatDto>());
    public Task<decimal> GetTotalRevenueAsync() => Task.FromResult(0m);
    public Task<int> GetTodaySignupCountAsync() => Task.FromResult(0);
    public Task<AdminDashboardOverviewDto> GetAdminDashboardOverviewAsync(int days = 30) => Task.FromResult(new AdminDashboardOverviewDto());
    public Task<RevenueCreditsSnapshotDto> GetRevenueCreditsSnapshotAsync(int days = 30) => Task.FromResult(new RevenueCreditsSnapshotDto());
    public Task<List<FunnelStageDto>> GetUserFunnelAsync(int days = 30) => Task.FromResult(new List<FunnelStageDto>());
    public Task<UserExplorerDto?> GetUserExplorerAsync(string emailOrUserId) => Task.FromResult<UserExplorerDto?>(null);
    public Task<BillingControlSnapshotDto> GetBillingControlSnapshotAsync(int days = 30) => Task.FromResult(new BillingControlSnapshotDto());
    public Task<List<PaymentEventDto>> GetPaymentEventsAsync(int limit = 50, string? provider = null) => Task.FromResult(new List<PaymentEventDto>());
    public Task<List<EntitlementDto>> GetEntitlementsAsync(int limit = 50) => Task.FromResult(new List<EntitlementDto>());
    public Task<List<RefundReviewDto>> GetRefundReviewsAsync(int limit = 50) => Task.FromResult(new List<RefundReviewDto>());
    public Task<List<FeatureLimitStatusDto>> GetFeatureLimitStatusAsync(int limit = 50) => Task.FromResult(new List<FeatureLimitStatusDto>());
    public Task LogVisitAsync(string path, string referrer, string sessionId, string country, string deviceType) => Task.CompletedTask;
    public Task LogAuditAsync(string adminEmail, string action, string targetKey, string oldValue, string newValue) => Task.CompletedTask;
    public Task<List<AuditLogDto>> GetRecentAuditLogsAsync(int limit = 20) => Task.FromResult(new List<AuditLogDto>());
    public Task<List<GoalDto>> GetActiveGoalsAsync() => Task.FromResult(new List<GoalDto>());
    public Task CreateGoalAsync(GoalDto goal) => Task.CompletedTask;
    public Task UpdateGoalProgressAsync(Guid goalId, decimal currentValue) => Task.CompletedTask;
    public Task RecordPaymentAsync(PaymentDto payment) => Task.CompletedTask;
    public Task<List<PaymentDto>> GetRecentPaymentsAsync(int limit = 20) => Task.FromResult(new List<PaymentDto>());
    public Task<decimal> GetRefundRateAsync(int days = 30) => Task.FromResult(0m);
    public Task<int> GetTotalCreditBalanceAsync() => Task.FromResult(0);
    public Task<int> GetTodayCreditsGrantedAsync() => Task.FromResult(0);
    public Task<int> GetTodayCreditsSpentAsync() => Task.FromResult(0);
    public Task<int> GetWebhookFailedCountAsync(int hours = 24) => Task.FromResult(0);
    public Task<List<WebhookEventDto>> GetRecentWebhookEventsAsync(int limit = 20) => Task.FromResult(new List<WebhookEventDto>());
    public Task<List<CreditLedgerEntryDto>> GetRecentCreditLedgerAsync(int limit = 20) => Task.FromResult(new List<CreditLedgerEntryDto>());
    public Task<List<ManagedAiMarginSummaryDto>> GetManagedAiMarginSummaryAsync(int days = 30) => Task.FromResult(new List<ManagedAiMarginSummaryDto>());
    public Task<UserCreditLookupDto?> FindUserCreditAsync(string emailOrUserId) => Task.FromResult<UserCreditLookupDto?>(null);
    public Task<List<HeavyUserDto>> GetHeavyUsersAsync(int limit = 10) => Task.FromResult(new List<HeavyUserDto>());
    public Task<List<CohortDataDto>> GetCohortRetentionAsync(int months = 6) => Task.FromResult(new List<CohortDataDto>());
    public Task<AnomalyAlertDto?> CheckAnomaliesAsync() => Task.FromResult<AnomalyAlertDto?>(null);
    public Task LogErrorAsync(string? userId, string errorType, string message, string? stackTrace, string? pageUrl) => Task.CompletedTask;
}
