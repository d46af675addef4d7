/*
 * Keeps boards and vector documents in a SQLite database inside the browser's WebAssembly file
 * system, with node content stored separately through LocalFileService and only board metadata
 * kept in the Boards table. The WASM file system does not survive a page reload, so
 * InitializeAsync restores knowledge.db from an IndexedDB copy before any context opens it, and
 * each board-changing method ends with PersistDatabaseAsync, which checkpoints the WAL and writes
 * the whole file back to IndexedDB. Every public method creates its own short-lived context from
 * the factory, so no tracked entities are shared between calls. The remaining IDatabaseService
 * members (settings, admin, billing and analytics) return fixed or empty values without touching
 * the database or the file service.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Implements IDatabaseService for the local, in-browser mode. Board writes go to the file service
/// first and to SQLite second, and every board method looks rows up by Guid with FindAsync.
/// </summary>
public class LocalDatabaseService : IDatabaseService
{
    /// <summary>
    /// A new context is created and disposed in every method, so entities never carry over from one
    /// call to the next.
    /// </summary>
    private readonly IDbContextFactory<LocalDbContext> _contextFactory;
    private readonly IJSRuntime _js;
    private readonly LocalFileService _fileService;
    /// <summary>
    /// A relative path in the WASM file system. The same string is used as the IndexedDB key for
    /// the backup and as the download file name on export.
    /// </summary>
    private const string InternalDbName = "knowledge.db";

    public LocalDatabaseService(
        IDbContextFactory<LocalDbContext> contextFactory,
        IJSRuntime js,
        LocalFileService fileService)
    {
        _contextFactory = contextFactory;
        _js = js;
        _fileService = fileService;
    }

    public async Task InitializeAsync()
    {
        // Ensure file service is ready
        await _fileService.InitializeAsync();

        // [Fallback] IndexedDB에 저장된 knowledge.db가 있으면 WASM VFS에 복원
        // (WASM 파일시스템이 휘발성이므로 새로고침 시 DB가 사라지는 문제 해결)
        try
        {
            // The restore runs only when the file is missing, which after a reload means the
            // volatile file system started empty. An existing file is never overwritten by the
            // older IndexedDB copy.
            var exists = File.Exists(InternalDbName);
            if (!exists)
            {
                var idbBytes = await _js.InvokeAsync<byte[]>("fileSystemHelper.loadFromIndexedDB", InternalDbName);
                // A null or zero-length result means no backup exists, and EnsureCreatedAsync
                // below then builds an empty database.
                if (idbBytes != null && idbBytes.Length > 0)
                {
                    await File.WriteAllBytesAsync(InternalDbName, idbBytes);
                    Console.WriteLine("[LocalDatabaseService] Restored knowledge.db from IndexedDB.");
                }
            }
        }
        catch (Exception ex)
        {
            // A failed restore is only logged and startup continues, so the app can come up with a
            // fresh empty database while the IndexedDB copy stays unchanged until the next
            // PersistDatabaseAsync replaces it.
            Console.WriteLine($"[LocalDatabaseService] DB restore skipped: {ex.Message}");
        }

        // The context is opened only after the restore step so that EF sees the restored file
        // rather than creating a new one first.
        using var context = await _contextFactory.CreateDbContextAsync();
        // EnsureCreatedAsync does nothing to an existing database, so columns added to the model
        // after a file was first created are not added here. EnsureBoardSchemaUpgradedAsync
        // handles those.
        await context.Database.EnsureCreatedAsync();
        await EnsureBoardSchemaUpgradedAsync(context);

        // Use WAL mode and NORMAL synchronous to reduce blocking and I/O stalls in WASM/OPFS
        await context.Database.ExecuteSqlRawAsync("PRAGMA journal_mode = WAL;");
        // journal_mode = WAL is stored in the database file itself. Because of WAL mode,
        // PersistDatabaseAsync and the export must checkpoint before reading the .db bytes.
        await context.Database.ExecuteSqlRawAsync("PRAGMA synchronous = NORMAL;");
    }

    /// <summary>
    /// Writes the full board, meaning nodes through the file service and metadata as a Boards row,
    /// and then backs up the database. includeJsonMirror is not read by this method.
    /// </summary>
    public async Task SaveBoardAsync(ZalvoTo.Core.Models.BoardModel board, bool includeJsonMirror = false)
    {
        var totalSw = System.Diagnostics.Stopwatch.StartNew();
        
        // [IMPORTANT] Save nodes/links to JSON file FIRST
        var fileSw = System.Diagnostics.Stopwatch.StartNew();
        // The file write comes first. If the SQLite step fails afterwards, the file already holds
        // the new nodes while the row keeps the old metadata.
        await _fileService.SaveBoardAsync(board);
        fileSw.Stop();
        Console.WriteLine($"[Time] LocalDatabaseService.SaveBoardAsync - File Operation: {fileSw.ElapsedMilliseconds}ms");

        // Then update database metadata
        var dbSw = System.Diagnostics.Stopwatch.StartNew();
        using var context = await _contextFactory.CreateDbContextAsync();
        // Whether an insert or an update happens depends only on whether a row with board.Id
        // already exists.
        var existing = await context.Boards.FindAsync(board.Id);
        if (existing == null)
        {
            // ContentJson is always saved empty, because node content is loaded from the file
            // service in LoadBoardAsync and never from this column.
            existing = new LocalBoardEntity
            {
                Id = board.Id,
                UserId = board.UserId,
                Title = board.Title,
                Description = board.Description,
                ThumbnailUrl = board.ThumbnailUrl,
                IsPublic = board.IsPublic,
                ContentJson = string.Empty,
                CreatedAt = NormalizeCreatedAt(board.CreatedAt, board.UpdatedAt),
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
            // For a new row, a CreatedAt before year 2000 falls back to board.UpdatedAt, and then
            // to the current time if that is also before 2000.
            context.Boards.Add(existing);
        }
        else
        {
            existing.UserId = board.UserId;
            existing.Title = board.Title;
            existing.Description = board.Description;
            existing.ThumbnailUrl = board.ThumbnailUrl;
            existing.IsPublic = board.IsPublic;
            existing.ContentJson = string.Empty;
            // On update, a usable incoming CreatedAt wins. Otherwise the stored CreatedAt is kept,
            // as long as it is itself from year 2000 or later.
            existing.CreatedAt = NormalizeCreatedAt(board.CreatedAt, existing.CreatedAt);
            existing.SyncedCloudBoardId = board.SyncedCloudBoardId;
            existing.LastSyncedAt = board.LastSyncedAt;
            existing.LastCloudCopyStatus = board.LastCloudCopyStatus;
            // UpdatedAt is stamped with the server clock rather than copied from board.UpdatedAt,
            // and GetBoardsAsync sorts on this value.
            existing.UpdatedAt = DateTime.UtcNow;
            existing.LastCameraX = board.LastCameraX;
            existing.LastCameraY = board.LastCameraY;
            existing.LastCameraZ = board.LastCameraZ;
            existing.LastCursorX = board.LastCursorX;
            existing.LastCursorY = board.LastCursorY;
            existing.CameraBookmarks = board.CameraBookmarks;
            context.Boards.Update(existing);
        }

        await context.SaveChangesAsync();
        dbSw.Stop();
        Console.WriteLine($"[Time] LocalDatabaseService.SaveBoardAsync - DB Operation: {dbSw.ElapsedMilliseconds}ms");

        // The backup runs after SaveChangesAsync, so the checkpoint includes this write. Backup
        // errors are swallowed inside PersistDatabaseAsync, so this method still completes if the
        // backup fails.
        await PersistDatabaseAsync(context);

        totalSw.Stop();
        Console.WriteLine($"[Time] LocalDatabaseService.SaveBoardAsync - TOTAL: {totalSw.ElapsedMilliseconds}ms");
    }

    /// <summary>
    /// Saves a partial change through the file service and then updates the row's view and title
    /// fields. It returns false, without touching SQLite, when the file service reports that it did
    /// not save.
    /// </summary>
    public async Task<bool> TrySaveBoardDeltaAsync(BoardDeltaModel delta, bool includeJsonMirror = false)
    {
        var fileSaved = await _fileService.TrySaveBoardDeltaAsync(delta, includeJsonMirror);
        if (!fileSaved)
        {
            // Caller may still fall back to the DB path when JSON is unavailable.
            return false;
        }

        using var context = await _contextFactory.CreateDbContextAsync();
        var existing = await context.Boards.FindAsync(delta.BoardId);
        if (existing == null)
        {
            // A row created from a delta only gets the fields the delta carries. UserId,
            // Description, ThumbnailUrl, IsPublic and the sync fields keep their entity defaults
            // until a full SaveBoardAsync.
            existing = new LocalBoardEntity
            {
                Id = delta.BoardId,
                Title = delta.Title,
                ContentJson = string.Empty,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = delta.UpdatedAt,
                LastCameraX = delta.LastCameraX,
                LastCameraY = delta.LastCameraY,
                LastCameraZ = delta.LastCameraZ,
                LastCursorX = delta.LastCursorX,
                LastCursorY = delta.LastCursorY,
                CameraBookmarks = delta.CameraBookmarks
            };
            context.Boards.Add(existing);
        }
        else
        {
            existing.Title = delta.Title;
            // Unlike SaveBoardAsync, the delta's own UpdatedAt is stored as given.
            existing.UpdatedAt = delta.UpdatedAt;
            existing.LastCameraX = delta.LastCameraX;
            existing.LastCameraY = delta.LastCameraY;
            existing.LastCameraZ = delta.LastCameraZ;
            existing.LastCursorX = delta.LastCursorX;
            existing.LastCursorY = delta.LastCursorY;
            // A null CameraBookmarks in the delta keeps the stored bookmarks, while Title and the
            // camera and cursor values are always overwritten.
            existing.CameraBookmarks = delta.CameraBookmarks ?? existing.CameraBookmarks;
            context.Boards.Update(existing);
        }

        await context.SaveChangesAsync();
        await PersistDatabaseAsync(context);
        return true;
    }

    /// <summary>
    /// Layout goes only to the file service, and no database row or backup is involved. The result
    /// is always true, and a failure in the file service surfaces as an exception.
    /// </summary>
    public async Task<bool> TrySaveBoardLayoutAsync(Guid boardId, IReadOnlyList<NodeLayoutModel> layout)
    {
        await _fileService.SaveBoardLayoutAsync(boardId, layout);
        return true;
    }

    /// <summary>
    /// The Boards row decides whether the board exists. If there is no row, the method returns null
    /// without reading the file, even if node data is still stored on disk.
    /// </summary>
    public async Task<BoardModel?> LoadBoardAsync(Guid boardId)
    {
        var totalSw = System.Diagnostics.Stopwatch.StartNew();
        var dbSw = System.Diagnostics.Stopwatch.StartNew();
        using var context = await _contextFactory.CreateDbContextAsync();
        var entity = await context.Boards.FindAsync(boardId);
        dbSw.Stop();
        Console.WriteLine($"[Time] LocalDatabaseService.LoadBoardAsync - DB Read: {dbSw.ElapsedMilliseconds}ms");
        
        if (entity == null) return null;

        var fileSw = System.Diagnostics.Stopwatch.StartNew();
        // Nodes come only from the file service, and the row supplies everything else.
        var nodes = await _fileService.LoadBoardNodesAsync(boardId);
        fileSw.Stop();
        Console.WriteLine($"[Time] LocalDatabaseService.LoadBoardAsync - File Load: {fileSw.ElapsedMilliseconds}ms");
        
        totalSw.Stop();
        Console.WriteLine($"[Time] LocalDatabaseService.LoadBoardAsync - TOTAL: {totalSw.ElapsedMilliseconds}ms");

        return new ZalvoTo.Core.Models.BoardModel
        {
            Id = entity.Id,
            UserId = entity.UserId,
            Title = entity.Title,
            Description = entity.Description,
            Nodes = nodes,
            ThumbnailUrl = entity.ThumbnailUrl,
            IsPublic = entity.IsPublic,
            CreatedAt = NormalizeCreatedAt(entity.CreatedAt, entity.UpdatedAt),
            SyncedCloudBoardId = NormalizeSyncedCloudBoardId(entity.SyncedCloudBoardId),
            LastSyncedAt = entity.LastSyncedAt,
            LastCloudCopyStatus = entity.LastCloudCopyStatus,
            UpdatedAt = entity.UpdatedAt,
            LastCameraX = entity.LastCameraX,
            LastCameraY = entity.LastCameraY,
            LastCameraZ = entity.LastCameraZ,
            LastCursorX = entity.LastCursorX,
            LastCursorY = entity.LastCursorY,
            CameraBookmarks = entity.CameraBookmarks
        };
    }

    /// <summary>
    /// Lists board summaries, most recently updated first. Sorting happens in SQL before the
    /// projection.
    /// </summary>
    public async Task<List<BoardModel>> GetBoardsAsync(Guid userId)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        var rows = await context.Boards
            .AsNoTracking()
            .OrderByDescending(b => b.UpdatedAt)
            .Select(b => new
            {
                b.Id,
                b.UserId,
                b.Title,
                b.Description,
                b.ThumbnailUrl,
                b.IsPublic,
                b.CreatedAt,
                b.SyncedCloudBoardId,
                b.LastSyncedAt,
                b.LastCloudCopyStatus,
                b.UpdatedAt,
                b.LastCameraX,
                b.LastCameraY,
                b.LastCameraZ,
                b.LastCursorX,
                b.LastCursorY,
                b.CameraBookmarks
            })
            .ToListAsync();

        return rows.Select(b => new BoardModel
            {
                Id = b.Id,
                UserId = b.UserId,
                Title = b.Title,
                Description = b.Description,
                Nodes = new List<NodeModel>(),
                ThumbnailUrl = b.ThumbnailUrl,
                IsPublic = b.IsPublic,
                CreatedAt = NormalizeCreatedAt(b.CreatedAt, b.UpdatedAt),
                SyncedCloudBoardId = NormalizeSyncedCloudBoardId(b.SyncedCloudBoardId),
                LastSyncedAt = b.LastSyncedAt,
                LastCloudCopyStatus = b.LastCloudCopyStatus,
                UpdatedAt = b.UpdatedAt,
                LastCameraX = b.LastCameraX,
                LastCameraY = b.LastCameraY,
                LastCameraZ = b.LastCameraZ,
                LastCursorX = b.LastCursorX,
                LastCursorY = b.LastCursorY,
                CameraBookmarks = b.CameraBookmarks
            }).ToList();
    }


    /// <summary>
    /// The board file is removed before the row. If the row is already gone, the file is still
    /// deleted and the backup still runs.
    /// </summary>
    public async Task DeleteBoardAsync(Guid boardId)
    {
        await _fileService.DeleteBoardFileAsync(boardId);
        using var context = await _contextFactory.CreateDbContextAsync();
        var entity = await context.Boards.FindAsync(boardId);
        if (entity != null)
        {
            context.Boards.Remove(entity);
            await context.SaveChangesAsync();
        }
        await PersistDatabaseAsync(context);
    }

    /// <summary>
    /// When no row matches, the method silently does nothing, with no backup and no log line.
    /// </summary>
    public async Task UpdateBoardTitleAsync(Guid boardId, string newTitle)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        var entity = await context.Boards.FindAsync(boardId);
        if (entity != null)
        {
            entity.Title = newTitle;
            entity.UpdatedAt = DateTime.UtcNow;
            context.Boards.Update(entity);
            await context.SaveChangesAsync();
            await PersistDatabaseAsync(context);
            Console.WriteLine($"[LocalDatabaseService] Board {boardId} renamed to '{newTitle}'");
        }
    }

    /// <summary>
    /// Only the camera and cursor fields change. UpdatedAt is left alone, so moving the view does
    /// not reorder the GetBoardsAsync list.
    /// </summary>
    public async Task UpdateBoardViewStateAsync(
        Guid boardId,
        double lastCameraX,
        double lastCameraY,
        double lastCameraZ,
        double lastCursorX,
        double lastCursorY)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        var entity = await context.Boards.FindAsync(boardId);
        if (entity == null) return;

        entity.LastCameraX = lastCameraX;
        entity.LastCameraY = lastCameraY;
        entity.LastCameraZ = lastCameraZ;
        entity.LastCursorX = lastCursorX;
        entity.LastCursorY = lastCursorY;
        context.Boards.Update(entity);
        await context.SaveChangesAsync();
        await PersistDatabaseAsync(context);
    }

    /// <summary>
    /// Returns false only when the board row is missing. An unchanged URL under ordinal comparison
    /// returns true with no write and no backup, and UpdatedAt is never touched.
    /// </summary>
    public async Task<bool> TryUpdateBoardThumbnailAsync(Guid boardId, string thumbnailUrl)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        var entity = await context.Boards.FindAsync(boardId);
        if (entity == null) return false;
        if (string.Equals(entity.ThumbnailUrl, thumbnailUrl, StringComparison.Ordinal)) return true;

        entity.ThumbnailUrl = thumbnailUrl;
        context.Boards.Update(entity);
        await context.SaveChangesAsync();
        await PersistDatabaseAsync(context);
        return true;
    }

    public async Task<byte[]?> ReadAssetBytesAsync(string relativePath)
    {
        // The file service's initialization runs first, so this path does not depend on
        // InitializeAsync having run on this service.
        await _fileService.InitializeAsync();
        return await _fileService.ReadAssetBytesAsync(relativePath);
    }

    /// <summary>
    /// Upserts a vector by NodeId alone. None of the vector methods call PersistDatabaseAsync, so
    /// these rows reach the IndexedDB copy only when a later board method backs up the database.
    /// </summary>
    public async Task SaveVectorAsync(Guid boardId, string nodeId, string content, byte[] embeddingBlob)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        
        // Use nodeId as unique key to prevent duplicates
        var existing = await context.VectorDocuments.FirstOrDefaultAsync(v => v.NodeId == nodeId);
        
        if (existing != null)
        {
            // Update existing record
            existing.Content = content;
            existing.EmbeddingBlob = embeddingBlob;
            context.VectorDocuments.Update(existing);
        }
        else
        {
            // Add new record
            var doc = new VectorDocument
            {
                Id = Guid.NewGuid(),
                BoardId = boardId,
                NodeId = nodeId,
                Content = content,
                EmbeddingBlob = embeddingBlob
            };
            context.VectorDocuments.Add(doc);
        }
        
        await context.SaveChangesAsync();
    }

    public async Task<List<VectorDocument>> GetVectorsByBoardAsync(Guid boardId)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        // Returns an empty list when the board has no vectors.
        return await context.VectorDocuments.Where(v => v.BoardId == boardId).ToListAsync();
    }

    public async Task DeleteVectorAsync(Guid documentId)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        var entity = await context.VectorDocuments.FindAsync(documentId);
        if (entity != null)
        {
            context.VectorDocuments.Remove(entity);
            await context.SaveChangesAsync();
        }
    }

    public async Task<Guid?> GetVectorIdByNodeAsync(string nodeId)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        var doc = await context.VectorDocuments.FirstOrDefaultAsync(v => v.NodeId == nodeId);
        return doc?.Id;
    }

    public async Task<VectorDocument?> GetVectorDocumentAsync(Guid id)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        return await context.VectorDocuments.FindAsync(id);
    }

    public async Task AddVectorDocumentsBatchAsync(List<VectorDocument> docs)
    {
        // A null or empty list returns before any context is created.
        if (docs == null || !docs.Any()) return;
        using var context = await _contextFactory.CreateDbContextAsync();
        
        // 배치 삽입 시 ChangeTracker 오버헤드 줄이기
        context.ChangeTracker.AutoDetectChangesEnabled = false;
        // AddRangeAsync marks each document as Added explicitly, so turning off automatic change
        // detection does not stop SaveChangesAsync from inserting them. Ids on the documents are
        // used as supplied.
        await context.VectorDocuments.AddRangeAsync(docs);
        await context.SaveChangesAsync();
    }

    public async Task AddVectorDocumentAsync(VectorDocument doc)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        context.VectorDocuments.Add(doc);
        await context.SaveChangesAsync();
    }

    public async Task DeleteVectorDocumentAsync(Guid id)
    {
        // Delegates to DeleteVectorAsync, so an unknown id is ignored in the same way.
        await DeleteVectorAsync(id);
    }

    public async Task DeleteVectorsByNodeIdAsync(string nodeId)
    {
        // A blank or whitespace NodeId is ignored. Otherwise every row with that NodeId is
        // removed, across all boards.
        if (string.IsNullOrWhiteSpace(nodeId)) return;
        using var context = await _contextFactory.CreateDbContextAsync();
        var docs = await context.VectorDocuments.Where(v => v.NodeId == nodeId).ToListAsync();
        if (docs.Any())
        {
            context.VectorDocuments.RemoveRange(docs);
            await context.SaveChangesAsync();
            Console.WriteLine($"[LocalDatabaseService] Deleted {docs.Count} vector documents for node {nodeId}");
        }
    }

    /// <summary>
    /// Offers the database for download. The FULL checkpoint first folds the WAL into the main
    /// file, because the bytes read below come only from the .db file.
    /// </summary>
    public async Task ExportDatabaseToLocalFileAsync()
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        // 1. WAL 데이터 강제 체크포인트 (모든 변경사항을 메인 .db 파일에 반영)
        await context.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(FULL);");

        // 2. WASM VFS(File API) 내의 knowledge.db 직접 읽기
        if (File.Exists(InternalDbName))
        {
            var bytes = await File.ReadAllBytesAsync(InternalDbName);
            
            // 3. 브라우저 다운로드 팝업 호출 (앵커 태그 방식)
            await _js.InvokeVoidAsync("fileSystemHelper.saveDataToLocalDisk", bytes, InternalDbName);
        }
        else
        {
            // A missing file is only logged, and no download is started.
            Console.WriteLine("[LocalDatabaseService] DB file 'knowledge.db' not found in VFS.");
        }
    }

    public async Task ImportDatabaseFromLocalFileAsync()
    {
        // 파일 선택창을 열고 OPFS에 덮어씌운 후 새로고침 수행
        var success = await _js.InvokeAsync<bool>("fileSystemHelper.importDatabaseToOpfs", InternalDbName);
        if (success)
        {
            // A full page reload restarts the app instead of continuing with contexts that were
            // opened against the previous file.
            await _js.InvokeVoidAsync("location.reload");
        }
    }

    /// <summary>
    /// Wipes the database and all files. The order of steps matters: a fresh schema first, then the
    /// files, then a backup that overwrites the IndexedDB copy.
    /// </summary>
    public async Task ResetAllDataAsync()
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        
        // 1. Drop and recreate DB schema (Clears all rows)
        await context.Database.EnsureDeletedAsync();
        
        // 2. Recreate tables
        await context.Database.EnsureCreatedAsync();
        
        // 3. [Optimization] 다시 생성된 DB에도 성능 PRAGMA 적용
        await context.Database.ExecuteSqlRawAsync("PRAGMA journal_mode = WAL;");
        await context.Database.ExecuteSqlRawAsync("PRAGMA synchronous = NORMAL;");
        
        // 4. Clear all physical files and index entirely
        await _fileService.ResetAllFilesAsync();

        // 5. Replace the IndexedDB copy with the freshly created empty database
        await PersistDatabaseAsync(context);

        Console.WriteLine($"[LocalDatabaseService] All data (DB + Files) has been nuked. 💣");
    }

    /// <summary>
    /// Backs up the whole database file to IndexedDB. It is called after each board write so that a
    /// reload can restore the latest state.
    /// </summary>
    private async Task PersistDatabaseAsync(LocalDbContext context)
    {
        try
        {
            // 1. WAL 변경사항을 메인 .db 파일로 강제 합병
            await context.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(FULL);");

            // 2. VFS(File API)에 있는 knowledge.db를 IndexedDB에 백업 (새로고침 시 복원용)
            if (File.Exists(InternalDbName))
            {
                var bytes = await File.ReadAllBytesAsync(InternalDbName);
                await _js.InvokeVoidAsync("fileSystemHelper.saveToIndexedDB", InternalDbName, bytes);
            }
        }
        catch (Exception dbEx)
        {
            // Errors are logged and not rethrown, so callers never see a backup failure. The
            // committed data stays in the WASM file, and the IndexedDB copy keeps its previous
            // contents.
            Console.WriteLine($"[LocalDatabaseService] PersistDatabaseAsync failed: {dbEx.Message}");
        }
    }

    /// <summary>
    /// Treats any CreatedAt before year 2000 as unusable. For example, a row whose CreatedAt came
    /// from the column upgrade default has a year below 2000, so it falls back to the second
    /// argument, or to the current UTC time if that is also before 2000.
    /// </summary>
    private static DateTime NormalizeCreatedAt(DateTime createdAt, DateTime fallback)
    {
        if (createdAt.Year >= 2000)
        {
            return createdAt;
        }

        // For legacy rows whose CreatedAt is corrupted/empty, keep relative timeline sane.
        return fallback.Year >= 2000 ? fallback : DateTime.UtcNow;
    }

    /// <summary>
    /// Both null and Guid.Empty come out as null, so a column filled by its upgrade default reads
    /// as having no cloud link.
    /// </summary>
    private static Guid? NormalizeSyncedCloudBoardId(Guid? syncedCloudBoardId)
    {
        return syncedCloudBoardId.HasValue && syncedCloudBoardId.Value != Guid.Empty
            ? syncedCloudBoardId
            : null;
    }

    /// <summary>
    /// Brings older Boards and VectorDocuments tables up to the current model by adding missing
    /// columns in place. Columns that already exist are never changed, so running this at every
    /// startup is harmless.
    /// </summary>
    private static async Task EnsureBoardSchemaUpgradedAsync(LocalDbContext context)
    {
        var connection = context.Database.GetDbConnection();
        // The connection is opened explicitly so that the raw commands below can run on it.
        await connection.OpenAsync();

        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "PRAGMA table_info(\"Boards\");";
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Column 1 of each table_info row is the column name. The set ignores case because
                // SQLite column names are case-insensitive.
                columns.Add(reader.GetString(1));
            }
        }

        // SQLite allows a NOT NULL column to be added to an existing table only when it has a
        // default, and that default fills every existing row. Adding the name to the set makes a
        // second call for the same column a no-op.
        async Task EnsureColumnAsync(string name, string type, string defaultValue)
        {
            if (columns.Contains(name)) return;
            using var alter = connection.CreateCommand();
            // The name, type and default are interpolated directly into the SQL, and this is only
            // ever called with the constant values below.
            alter.CommandText = $"ALTER TABLE \"Boards\" ADD COLUMN \"{name}\" {type} NOT NULL DEFAULT {defaultValue};";
            await alter.ExecuteNonQueryAsync();
            columns.Add(name);
        }

        // Existing tables created before these columns need to be upgraded in place.
        await EnsureColumnAsync("LastCameraX", "REAL", "0");
        await EnsureColumnAsync("LastCameraY", "REAL", "0");
        // LastCameraZ gets a different default from the other camera and cursor columns. Existing
        // rows take this value.
        await EnsureColumnAsync("LastCameraZ", "REAL", "1200");
        await EnsureColumnAsync("LastCursorX", "REAL", "0");
        await EnsureColumnAsync("LastCursorY", "REAL", "0");
        await EnsureColumnAsync("UserId", "TEXT", "'00000000-0000-0000-0000-000000000000'");
        await EnsureColumnAsync("IsPublic", "INTEGER", "0");
        // This default dates from before year 2000, so NormalizeCreatedAt replaces it when these
        // rows are read or saved.
        await EnsureColumnAsync("CreatedAt", "TEXT", "'1970-01-01T00:00:00Z'");
        await EnsureColumnAsync("SyncedCloudBoardId", "TEXT", "'00000000-0000-0000-0000-000000000000'");

        if (!columns.Contains("CameraBookmarks"))
        {
            using var alter = connection.CreateCommand();
            // These nullable TEXT columns are added without a default, so existing rows get NULL.
            alter.CommandText = "ALTER TABLE \"Boards\" ADD COLUMN \"CameraBookmarks\" TEXT;";
            await alter.ExecuteNonQueryAsync();
            columns.Add("CameraBookmarks");
        }

        if (!columns.Contains("Description"))
        {
            using var alter = connection.CreateCommand();
            alter.CommandText = "ALTER TABLE \"Boards\" ADD COLUMN \"Description\" TEXT;";
            await alter.ExecuteNonQueryAsync();
            columns.Add("Description");
        }

        if (!columns.Contains("ThumbnailUrl"))
        {
            using var alter = connection.CreateCommand();
            alter.CommandText = "ALTER TABLE \"Boards\" ADD COLUMN \"ThumbnailUrl\" TEXT;";
            await alter.ExecuteNonQueryAsync();
            columns.Add("ThumbnailUrl");
        }

        if (!columns.Contains("LastSyncedAt"))
        {
            using var alter = connection.CreateCommand();
            alter.CommandText = "ALTER TABLE \"Boards\" ADD COLUMN \"LastSyncedAt\" TEXT;";
            await alter.ExecuteNonQueryAsync();
            columns.Add("LastSyncedAt");
        }

        if (!columns.Contains("LastCloudCopyStatus"))
        {
            using var alter = connection.CreateCommand();
            alter.CommandText = "ALTER TABLE \"Boards\" ADD COLUMN \"LastCloudCopyStatus\" TEXT;";
            await alter.ExecuteNonQueryAsync();
            columns.Add("LastCloudCopyStatus");
        }

        // VectorDocuments Schema Migration
        var vectorColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = connection.CreateCommand())
        {
            // table_info returns no rows if the table does not exist, in which case the ALTER
            // below runs against that table.
            cmd.CommandText = "PRAGMA table_info(\"VectorDocuments\");";
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync()) vectorColumns.Add(reader.GetString(1));
        }

        if (!vectorColumns.Contains("SourceFileName"))
        {
            using var alterCmd = connection.CreateCommand();
            // Existing vector rows get an empty SourceFileName so that the NOT NULL constraint
            // holds.
            alterCmd.CommandText = "ALTER TABLE \"VectorDocuments\" ADD COLUMN \"SourceFileName\" TEXT NOT NULL DEFAULT ''";
            await alterCmd.ExecuteNonQueryAsync();
            Console.WriteLine("[Migration] 'SourceFileName' column added.");
        }
    }

    /// <summary>
    /// A new dictionary is built on every call, so changes made by one caller do not reach another.
    /// The values never come from storage.
    /// </summary>
    public Task<Dictionary<string, string>> GetAppSettingsAsync()
    {
        return Task.FromResult(new Dictionary<string, string> {
            ["ltd_limit"] = "100",
            ["current_price_stage"] = "LTD",
            
            // Billing provider routing
            ["payments_provider"] = "dodo",

            // Dodo price IDs
            ["price_id_ltd"] = "",
            ["price_id_early"] = "",
            ["price_id_standard"] = "",

            // Dodo product catalog IDs
            ["product_id_ltd"] = "",
            ["product_id_early"] = "",
            ["product_id_standard"] = "",

            // Creator payout policy
            ["creator_payout_hold_days"] = "14",
            ["creator_payout_minimum_amount"] = "50"
        });
    }

    public Task UpsertSettingAsync(string key, string value, string adminEmail)
    {
        // Values are only logged here and not stored, so GetAppSettingsAsync keeps returning the
        // same values after an upsert.
        Console.WriteLine("[LocalDatabaseService] UpsertSettingAsync is not supported locally.");
        return Task.CompletedTask;
    }

    public Task<AdminAccessDto> GetAdminAccessAsync(string email)
    {
        // A blank email becomes local@localhost, and any other email is trimmed. The other three
        // arguments are the same constants for every caller.
        return Task.FromResult(
            new AdminAccessDto(
                string.IsNullOrWhiteSpace(email) ? "local@localhost" : email.Trim(),
                true,
                "owner",
                "Local development mode"));
    }

    /// <summary>
    /// This and the count and revenue queries that follow return zero directly, and nothing is read
    /// from SQLite.
    /// </summary>
    public Task<int> GetLtdUserCountAsync() 
    {
        return Task.FromResult(0);
    }

    public Task<int> GetTotalUserCountAsync() 
    {
        return Task.FromResult(0);
    }

    /// <summary>
    /// The list-returning statistics methods each return a new empty list, so callers can add to it
    /// without affecting later calls.
    /// </summary>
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

    /// <summary>
    /// Returns null for any input, so a lookup never finds a user in local mode.
    /// </summary>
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

    /// <summary>
    /// The logging and write methods from here on complete at once, and nothing is stored.
    /// </summary>
    public Task LogVisitAsync(string path, string referrer, string sessionId, string country, string deviceType)
    {
        return Task.CompletedTask;
    }

    public Task LogAuditAsync(string adminEmail, string action, string targetKey, string oldValue, string newValue)
    {
        return Task.CompletedTask;
    }

    public Task<List<AuditLogDto>> GetRecentAuditLogsAsync(int limit = 20)
    {
        return Task.FromResult(new List<AuditLogDto>());
    }

    public Task<List<GoalDto>> GetActiveGoalsAsync()
    {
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

    /// <summary>
    /// Returns null for any email or user id.
    /// </summary>
    public Task<UserCreditLookupDto?> FindUserCreditAsync(string emailOrUserId)
    {
        return Task.FromResult<UserCreditLookupDto?>(null);
    }

    // ==========================================
    // Frontier Admin Features
    // ==========================================

    public Task<List<HeavyUserDto>> GetHeavyUsersAsync(int limit = 10)
    {
        return Task.FromResult(new List<HeavyUserDto>());
    }

    public Task<List<CohortDataDto>> GetCohortRetentionAsync(int months = 6)
    {
        return Task.FromResult(new List<CohortDataDto>());
    }

    public Task<AnomalyAlertDto> CheckAnomaliesAsync()
    {
        // The task's result is null, so callers receive null from CheckAnomaliesAsync even though
        // the signature is not nullable.
        return Task.FromResult<AnomalyAlertDto?>(null!);
    }

    public Task LogErrorAsync(string userId, string errorType, string message, string stackTrace, string pageUrl)
    {
        // Completes at once without recording the error anywhere.
        return Task.CompletedTask;
    }
}
