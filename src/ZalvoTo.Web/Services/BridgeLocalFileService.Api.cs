/*
 * Implements the board operations exposed by the service: full and delta saves, loads, deletion,
 * reset and listing, plus the asset-path, SVG-repair and data-URL helpers they rely on. Saves,
 * delta saves and loads of one board wait on the same semaphore from BoardSaveLocks, and most of
 * them enter a canvas storage scope first so bridgeService targets that board's canvas bridge. A
 * full save or a successful load records the body's SHA-256 in _boardBodySha256, and delta writes
 * are refused until that hash exists. Loading reads the body, hydrates asset references, then
 * overlays the layout and delta files stamped with the same hash.
 */
using System.Collections.Concurrent;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using System.Collections.Generic;
using MessagePack;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Diagnostics;

namespace ZalvoTo.Web.Services;

public partial class BridgeLocalFileService
{
    /// <summary>
    /// Writes a complete board. Nodes are cloned and their inline and oversized content is moved
    /// into asset files, the result is serialized to MessagePack, the previous body is backed up,
    /// and the new body is written. The layout file is then rewritten and the delta file cleared.
    /// Any failure before the body write throws and leaves the stored board file as it was.
    /// </summary>
    public async Task SaveBoardAsync(BoardModel board, bool includeJsonMirror = false)
    {
        // The canvas workspace is prepared from the board's asset references before the scope is
        // entered, so when a workspace comes back every bridgeService call below goes to that
        // canvas bridge.
        var canvasStorage = await PrepareCanvasStorageAsync(board);
        using var canvasScope = EnterCanvasStorage(board.Id, canvasStorage);
        // BoardSaveLocks is static, so this one semaphore per board id serializes the save with
        // delta saves, layout saves and loads of the same board across every instance of the
        // service.
        var boardLock = BoardSaveLocks.GetOrAdd(board.Id, _ => new SemaphoreSlim(1, 1));
        await boardLock.WaitAsync();
        try
        {
            var sw = Stopwatch.StartNew();
            var timings = new List<(string label, long ms)>();

            var cloneSw = Stopwatch.StartNew();
            // Persistence works on the list returned by Clone; the later reassignments of Response
            // go to these objects.
            var nodesToSave = board.Nodes.Select(n => n.Clone()).ToList();
            cloneSw.Stop();
            timings.Add(("Clone", cloneSw.ElapsedMilliseconds));

            // These counts are taken before PrepareNodesForPersistenceAsync rewrites Response
            // values, and they are only printed in the slow-save log at the end.
            var blobCount = nodesToSave.Count(node => !string.IsNullOrEmpty(node.Response) && node.Response.StartsWith("blob:", StringComparison.OrdinalIgnoreCase));
            var dataUrlCount = nodesToSave.Count(node => !string.IsNullOrEmpty(node.Response) && node.Response.StartsWith("data:", StringComparison.OrdinalIgnoreCase));
            var largeTextCount = nodesToSave.Count(node => !string.IsNullOrEmpty(node.Response) && node.Response.Length > TextExternalizeThreshold);

            var processSw = Stopwatch.StartNew();
            await PrepareNodesForPersistenceAsync(nodesToSave);
            processSw.Stop();
            timings.Add(("ProcessNodes", processSw.ElapsedMilliseconds));

            var serializeSw = Stopwatch.StartNew();
            var boardFilePath = $"{BOARDS_PATH}/{board.Id}.msgpack";
            var msgpackBytes = MessagePackSerializer.Serialize(nodesToSave, msgpackOptions);
            serializeSw.Stop();
            // The label carries the body size in whole kilobytes through integer division, so 3000
            // bytes shows as 2KB.
            timings.Add(($"Serialize({msgpackBytes.Length / 1024}KB)", serializeSw.ElapsedMilliseconds));

            var backupSw = Stopwatch.StartNew();
            var backupPath = boardFilePath + ".bak";
            // A backup is made only when the current body deserializes as a node list, so .bak
            // keeps the last readable copy; a read that returns null throws before anything is
            // written.
            if (await bridgeService.FileExistsAsync(boardFilePath))
            {
                var existingBytes = await bridgeService.ReadFileBytesAsync(boardFilePath)
                    ?? throw new Exception(
                        "[BridgeLocalFileService] Could not read the current board before backup: " + boardFilePath);
                if (IsReadableBoardBody(existingBytes, msgpackOptions))
                {
                    // A failed copy throws before the new body is written, so the current file
                    // stays in place.
                    if (!await bridgeService.CopyFileAsync(boardFilePath, backupPath))
                    {
                        throw new Exception(
                            "[BridgeLocalFileService] Backup write failed; the current board was left unchanged: " + backupPath);
                    }
                }
                else
                {
                    // An unreadable body is copied aside under a name ending in a UTC timestamp in
                    // yyyyMMddHHmmss form instead of overwriting .bak. An empty body is not copied
                    // at all, and either way the save goes on to replace it.
                    var preservedPath = $"{boardFilePath}.unreadable-{DateTime.UtcNow:yyyyMMddHHmmss}";
                    if (existingBytes.Length > 0 &&
                        !await bridgeService.CopyFileAsync(boardFilePath, preservedPath))
                    {
                        throw new Exception(
                            "[BridgeLocalFileService] Could not preserve the unreadable board file; nothing was replaced: " + boardFilePath);
                    }
                    Console.WriteLine(
                        "[BridgeLocalFileService] Current board body is empty or unreadable; kept it as " +
                        preservedPath + " and left the existing backup unchanged.");
                }
            }
            backupSw.Stop();
            timings.Add(("Backup", backupSw.ElapsedMilliseconds));

            var writeSw = Stopwatch.StartNew();
            // The body is written only after the backup step succeeded; if this write reports
            // failure the method throws and _boardBodySha256 keeps its earlier value.
            var boardWritten = await bridgeService.WriteFileBytesAsync(boardFilePath, msgpackBytes);
            writeSw.Stop();
            timings.Add(("WriteBoard", writeSw.ElapsedMilliseconds));
            if (!boardWritten)
            {
                throw new Exception("[BridgeLocalFileService] Failed to save board: " + boardFilePath);
            }

            // The hash of the bytes just written is recorded before the layout write, because
            // WriteBoardLayoutFileAsync stamps the layout with this value and returns false when
            // none is recorded. TrySaveBoardDeltaAsync and SaveBoardLayoutAsync also key on it.
            var bodySha256 = Convert.ToHexString(SHA256.HashData(msgpackBytes));
            _boardBodySha256[board.Id] = bodySha256;

            if (includeJsonMirror)
            {
                var jsonMirrorSw = Stopwatch.StartNew();
                var jsonFilePath = $"{BOARDS_PATH}/{board.Id}.json";
                // The mirror holds the processed nodes, so its responses are asset paths rather
                // than inline content. LoadBoardNodesCoreAsync reads a .json body only when no
                // .msgpack body exists.
                var boardJson = JsonSerializer.Serialize(nodesToSave, jsonOptions);
                await bridgeService.WriteFileAsync(jsonFilePath, boardJson);
                jsonMirrorSw.Stop();
                timings.Add(("WriteJsonMirror", jsonMirrorSw.ElapsedMilliseconds));
            }

            var layoutSw = Stopwatch.StartNew();
            // Positions and sizes are taken from the nodes just saved; a failure here throws after
            // the new body is already on disk.
            var layout = CreateBoardLayoutSnapshot(nodesToSave);
            if (!await WriteBoardLayoutFileAsync(board.Id, layout))
            {
                throw new IOException(
                    "[BridgeLocalFileService] Failed to save board layout: " +
                    GetBoardLayoutPath(board.Id));
            }
            layoutSw.Stop();
            timings.Add(("WriteLayout", layoutSw.ElapsedMilliseconds));

            var clearDeltaSw = Stopwatch.StartNew();
            // The body now contains every change the delta held. Both the current and the legacy
            // delta paths are removed.
            await DeleteBoardDeltaFileAsync(board.Id);
            clearDeltaSw.Stop();
            timings.Add(("ClearDelta", clearDeltaSw.ElapsedMilliseconds));

            var legacyJsonPath = $"{LegacyBoardsPath}/{board.Id}.json";
            // A failure to remove the legacy JSON copy does not fail the save.
            try
            {
                await bridgeService.DeleteFileAsync(legacyJsonPath);
            }
            catch
            {
            }

            sw.Stop();
            // Timings and counts are logged only when the whole save took over 200 ms.
            if (sw.ElapsedMilliseconds > 200)
            {
                var breakdown = string.Join(", ", timings.Select(t => $"{t.label}={t.ms}ms"));
                Console.WriteLine($"[BridgeLocalFileService] Saved ({nodesToSave.Count} nodes): {breakdown} | TOTAL={sw.ElapsedMilliseconds}ms");
                if (blobCount > 0 || dataUrlCount > 0 || largeTextCount > 0)
                {
                    Console.WriteLine($"[BridgeLocalFileService]   Stats: blob={blobCount}, dataUrl={dataUrlCount}, largeText={largeTextCount}");
                }
            }
        }
        finally
        {
            boardLock.Release();
        }
    }

    /// <summary>
    /// Merges node upserts and deletes into the board's delta file and leaves the body untouched.
    /// It returns false without writing when no body hash is known, when a canvas-capable bridge
    /// has no workspace for this board, or when the merged delta would exceed
    /// MaxMergedDeltaNodeCount entries.
    /// </summary>
    public async Task<bool> TrySaveBoardDeltaAsync(
        BoardDeltaModel delta,
        bool includeJsonMirror = false)
    {
        // This only reads an existing canvas workspace; unlike a full save it never prepares one.
        var canvasStorage = await InspectCanvasStorageAsync(delta.BoardId);
        if (workspaceBridgeService is ICanvasWorkspaceBridge &&
            canvasStorage is null)
            return false;
        using var canvasScope = EnterCanvasStorage(delta.BoardId, canvasStorage);
        var boardLock = BoardSaveLocks.GetOrAdd(delta.BoardId, _ => new SemaphoreSlim(1, 1));
        await boardLock.WaitAsync();
        try
        {
            // The hash is present only after this instance loaded or fully saved the board;
            // without it the delta could not be tied to a body revision.
            if (!_boardBodySha256.TryGetValue(
                    delta.BoardId, out var bodySha256))
            {
                return false;
            }

            // A delta stamped with a different body hash comes back as null, so the merge starts
            // from an empty delta; an invalid delta file throws IOException.
            var existing = await LoadBoardDeltaAsync(
                delta.BoardId, bodySha256);
            // A null upsert list counts as empty, and the nodes are cloned before
            // PrepareNodesForPersistenceAsync reassigns their Response.
            var upserts =
                (delta.Upserts ?? new List<NodeModel>())
                .Select(node => node.Clone())
                .ToList();
            // Upserted nodes go through the same asset externalization as a full save, so the
            // delta file stores asset paths instead of inline data or long text.
            await PrepareNodesForPersistenceAsync(upserts);
            var merged = MergeBoardDelta(
                delta.BoardId,
                existing,
                upserts,
                delta.Deletes ?? new List<Guid>());
            // Example: an existing delta with 90 upserts plus a request adding 10 new upserted ids
            // gives 100 entries, over the limit of 96, so nothing is written and the previous
            // delta file stays as it was.
            if (merged.Upserts.Count + merged.Deletes.Count >
                MaxMergedDeltaNodeCount)
            {
                return false;
            }

            // The merged delta is stamped with the current body hash so a load of a different body
            // ignores it.
            merged.BaseBodySha256 = bodySha256;

            var deltaJson = JsonSerializer.Serialize(merged, jsonOptions);
            return await bridgeService.WriteFileAsync(
                GetBoardDeltaPath(delta.BoardId), deltaJson);
        }
        catch (Exception ex) when (ex is not IOException)
        {
            // An IOException, such as one from an invalid delta file or a failed asset write,
            // propagates to the caller; every other exception is logged and reported as false.
            Console.WriteLine($"[BridgeLocalFileService] Delta save failed: {ex.Message}");
            return false;
        }
        finally
        {
            boardLock.Release();
        }
    }

    /// <summary>
    /// Loads under the board's save lock so a concurrent save cannot replace the body mid-read.
    /// </summary>
    public async Task<List<NodeModel>> LoadBoardNodesAsync(Guid boardId)
    {
        var boardLock = BoardSaveLocks.GetOrAdd(
            boardId, _ => new SemaphoreSlim(1, 1));
        await boardLock.WaitAsync();
        try
        {
            // A reopen must read the current disk revision.
            _boardBodySha256.TryRemove(boardId, out _);
            // The core records the new hash only after a complete load, so a failed load leaves
            // the board without a hash and later delta and layout saves return false.
            return await LoadBoardNodesCoreAsync(boardId);
        }
        finally
        {
            boardLock.Release();
        }
    }

    /// <summary>
    /// Reads the body, turns stored asset references back into content or bridge URLs, and overlays
    /// the layout and delta files that match the body's hash.
    /// </summary>
    private async Task<List<NodeModel>> LoadBoardNodesCoreAsync(Guid boardId)
    {
        var canvasStorage = await InspectCanvasStorageAsync(boardId);
        using var canvasScope = EnterCanvasStorage(boardId, canvasStorage);
        var sw = Stopwatch.StartNew();
        var boardPath = $"{BOARDS_PATH}/{boardId}.msgpack";
        var legacyBoardPath = $"{LegacyBoardsPath}/{boardId}.msgpack";
        var jsonPath = $"{BOARDS_PATH}/{boardId}.json";
        var legacyJsonPath = $"{LegacyBoardsPath}/{boardId}.json";
        string? sourcePath = null;
        var format = "";
        var bodySha256 = string.Empty;

        // The first file found wins, checked in this order: current MessagePack, legacy
        // MessagePack, current JSON, legacy JSON.
        if (await bridgeService.FileExistsAsync(boardPath)) { sourcePath = boardPath; format = "MessagePack"; }
        else if (await bridgeService.FileExistsAsync(legacyBoardPath)) { sourcePath = legacyBoardPath; format = "MessagePack (legacy)"; }
        else if (await bridgeService.FileExistsAsync(jsonPath)) { sourcePath = jsonPath; format = "JSON (migration)"; }
        else if (await bridgeService.FileExistsAsync(legacyJsonPath)) { sourcePath = legacyJsonPath; format = "JSON (legacy migration)"; }
        else
        {
            Console.WriteLine($"[BridgeLocalFileService] Board file not found: {boardPath}, {legacyBoardPath}, {jsonPath}, {legacyJsonPath}");
            // A board with no file loads as empty and no hash is recorded, so delta and layout
            // saves return false until a full save writes a body.
            return new List<NodeModel>();
        }

        var readSw = Stopwatch.StartNew();
        var bodyBytes = await bridgeService.ReadFileBytesAsync(sourcePath);
        readSw.Stop();
        var readMs = readSw.ElapsedMilliseconds;

        // A null read and an empty file are both errors rather than an empty board, so a damaged
        // file is never taken for a board with no nodes.
        if (bodyBytes == null)
        {
            throw new IOException(
                "The board file could not be read. Nothing was changed: " + sourcePath);
        }
        if (bodyBytes.Length == 0)
        {
            throw new IOException(
                "The board file is empty or damaged. Nothing was changed; its .bak backup may hold the last good copy: " +
                sourcePath);
        }
        // The hash covers the raw file bytes, including any BOM, and must equal the BaseBodySha256
        // stamped in the layout and delta files for them to apply.
        bodySha256 = Convert.ToHexString(SHA256.HashData(bodyBytes));

        var deserializeSw = Stopwatch.StartNew();
        List<NodeModel>? nodes;
        // The format follows the file extension chosen above, not the file content.
        if (sourcePath.EndsWith(".msgpack", StringComparison.OrdinalIgnoreCase))
        {
            nodes = MessagePackSerializer.Deserialize<List<NodeModel>>(
                bodyBytes, msgpackOptions);
            if (nodes is null)
                throw new IOException(
                    "The board file does not contain a node list: " +
                    sourcePath);
        }
        else
        {
            // Strip only the exact UTF-8 BOM.
            var payloadOffset = bodyBytes.AsSpan().StartsWith(Encoding.UTF8.Preamble)
                ? Encoding.UTF8.Preamble.Length
                : 0;
            nodes = JsonSerializer.Deserialize<List<NodeModel>>(
                bodyBytes.AsSpan(payloadOffset),
                jsonOptions);
            if (nodes is null)
                throw new IOException(
                    "The board file does not contain a node list: " +
                    sourcePath);
            Console.WriteLine("[BridgeLocalFileService] Loaded from JSON - will be saved as MessagePack on next save.");
        }
        deserializeSw.Stop();
        var deserializeMs = deserializeSw.ElapsedMilliseconds;

        try
        {
            var hydrateSw = Stopwatch.StartNew();
            await HydrateLoadedNodesAsync(nodes);
            hydrateSw.Stop();

            var layoutBodySha = bodySha256;
            // A layout file stamped with another body's hash yields an empty list and is ignored;
            // a bare JSON array without a hash always applies.
            var layout = await LoadBoardLayoutForBodyAsync(boardId, layoutBodySha);
            ApplyBoardLayout(nodes, layout);

            var deltaSw = Stopwatch.StartNew();
            // Delta upserts replace whole nodes, so they are applied after the layout and keep
            // their own positions, which SaveBoardLayoutAsync keeps in step. They are cloned and
            // hydrated first so their asset paths become URLs like those of the body's nodes.
            var delta = await LoadBoardDeltaAsync(boardId, bodySha256);
            if (delta?.Upserts?.Count > 0 || delta?.Deletes?.Count > 0)
            {
                delta.Upserts = (delta.Upserts ?? new List<NodeModel>())
                    .Select(node => node.Clone())
                    .ToList();
                await HydrateLoadedNodesAsync(delta.Upserts);
                ApplyBoardDelta(nodes, delta);
            }
            deltaSw.Stop();

            sw.Stop();
            Console.WriteLine($"[BridgeLocalFileService] Loaded {nodes.Count} nodes ({format}): " +
                              $"Read={readMs}ms, Deserialize={deserializeMs}ms, Hydrate={hydrateSw.ElapsedMilliseconds}ms, " +
                              $"Delta={deltaSw.ElapsedMilliseconds}ms | TOTAL={sw.ElapsedMilliseconds}ms");

            // The hash is recorded only after every step succeeded.
            _boardBodySha256[boardId] = bodySha256;
            return nodes;
        }
        catch (Exception ex) when (ex is not IOException)
        {
            // Any non-IO exception from hydration, layout or delta handling is rethrown as
            // IOException with the original as its inner exception.
            throw new IOException(
                "The board could not be fully loaded. Nothing was changed: " +
                ex.Message, ex);
        }
    }

    /// <summary>
    /// Reads from the data-root location first and falls back to the legacy location when that read
    /// is null or empty; the legacy result is returned as is, so it may also be null or empty.
    /// </summary>
    public async Task<byte[]?> ReadAssetBytesAsync(string relativePath)
    {
        var currentPath = ToCurrentAssetStoragePath(relativePath);
        var bytes = await bridgeService.ReadFileBytesAsync(currentPath);
        if (bytes is { Length: > 0 })
        {
            return bytes;
        }

        var legacyPath = ToLegacyAssetStoragePath(relativePath);
        if (string.Equals(currentPath, legacyPath, StringComparison.OrdinalIgnoreCase))
        {
            return bytes;
        }

        return await bridgeService.ReadFileBytesAsync(legacyPath);
    }

    public async Task DeleteBoardFileAsync(Guid boardId)
    {
        // A board with a canvas workspace is refused before any file is touched, so its folder and
        // files stay intact.
        if (await InspectCanvasStorageAsync(boardId) is not null)
            throw new IOException(
                "This Canvas contains an independent business folder. Folder deletion is not enabled yet; no code or Canvas state was deleted.");
        // The cached hash is dropped first, so later delta and layout saves for this id return
        // false.
        _boardBodySha256.TryRemove(boardId, out _);
        var boardPath = $"{BOARDS_PATH}/{boardId}.msgpack";
        var jsonPath = $"{BOARDS_PATH}/{boardId}.json";
        var layoutPath = GetBoardLayoutPath(boardId);
        var deltaPath = GetBoardDeltaPath(boardId);
        var legacyMsgpackPath = $"{LegacyBoardsPath}/{boardId}.msgpack";
        var legacyJsonPath = $"{LegacyBoardsPath}/{boardId}.json";
        var legacyLayoutPath = GetLegacyBoardLayoutPath(boardId);
        var legacyDeltaPath = GetLegacyBoardDeltaPath(boardId);

        // Each delete is awaited before the results are combined, so all eight paths are attempted
        // even after one succeeds. Asset files are not removed here.
        var msgpackDeleted = await bridgeService.DeleteFileAsync(boardPath);
        var jsonDeleted = await bridgeService.DeleteFileAsync(jsonPath);
        var layoutDeleted = await bridgeService.DeleteFileAsync(layoutPath);
        var deltaDeleted = await bridgeService.DeleteFileAsync(deltaPath);
        var legacyMsgpackDeleted = await bridgeService.DeleteFileAsync(legacyMsgpackPath);
        var legacyJsonDeleted = await bridgeService.DeleteFileAsync(legacyJsonPath);
        var legacyLayoutDeleted = await bridgeService.DeleteFileAsync(legacyLayoutPath);
        var legacyDeltaDeleted = await bridgeService.DeleteFileAsync(legacyDeltaPath);
        var anyDeleted = msgpackDeleted ||
                         jsonDeleted ||
                         layoutDeleted ||
                         deltaDeleted ||
                         legacyMsgpackDeleted ||
                         legacyJsonDeleted ||
                         legacyLayoutDeleted ||
                         legacyDeltaDeleted;
        if (anyDeleted)
        {
            Console.WriteLine($"[BridgeLocalFileService] Deleted board files for: {boardId}");
        }
    }

    public async Task ResetAllFilesAsync()
    {
        // Reset is refused while any canvas workspace exists, before any directory is touched.
        if (workspaceBridgeService is ICanvasWorkspaceBridge canvases &&
            (await canvases.ListCanvasWorkspacesAsync()).Count > 0)
        {
            throw new IOException(
                "Workspace reset cannot erase independent Canvas projects. No folders were deleted.");
        }
        // Clearing every cached hash means no board accepts delta or layout saves until it is
        // saved or loaded again.
        _boardBodySha256.Clear();
        await bridgeService.DeleteDirectoryAsync(DataRootPath, recursive: true);
        await bridgeService.DeleteDirectoryAsync(LegacyBoardsPath, recursive: true);
        await bridgeService.DeleteDirectoryAsync(LegacyAssetsPath, recursive: true);

        // The data root and its subfolders are recreated; because the root was deleted above,
        // EnsureProjectManifestAsync then writes a manifest with a fresh project id.
        await bridgeService.CreateDirectoryAsync(DataRootPath);
        await bridgeService.DeleteDirectoryAsync(BOARDS_PATH, recursive: true);
        await bridgeService.DeleteDirectoryAsync(ASSETS_PATH, recursive: true);
        await bridgeService.CreateDirectoryAsync(BOARDS_PATH);
        await bridgeService.CreateDirectoryAsync(ASSETS_PATH);
        await bridgeService.CreateDirectoryAsync(".vellelin/assets/thumbs");
        await bridgeService.CreateDirectoryAsync(".vellelin/.ai");
        await bridgeService.CreateDirectoryAsync(".vellelin/runs");
        await bridgeService.CreateDirectoryAsync(".vellelin/index");
        await bridgeService.CreateDirectoryAsync(".vellelin/cache");
        await bridgeService.CreateDirectoryAsync(".vellelin/logs");
        await bridgeService.CreateDirectoryAsync(".vellelin/tmp");
        await bridgeService.CreateDirectoryAsync(".vellelin/locks");

        await EnsureProjectManifestAsync();

        Console.WriteLine("[BridgeLocalFileService] All files reset (.vellelin + legacy cleanup).");
    }

    /// <summary>
    /// Lists board body files. Current-folder entries win over legacy ones with the same name,
    /// compared case-insensitively, and each canvas workspace adds an entry named after its id with
    /// a .msgpack suffix.
    /// </summary>
    public async Task<List<BridgeFileInfo>> GetBoardFilesAsync()
    {
        var merged = new Dictionary<string, BridgeFileInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in (await bridgeService.ListDirectoryAsync(BOARDS_PATH))
            .Where(f => f.IsFile && IsBoardDataFileName(f.Name)))
        {
            merged[file.Name] = file;
        }

        foreach (var file in (await bridgeService.ListDirectoryAsync(LegacyBoardsPath))
            .Where(f => f.IsFile && IsBoardDataFileName(f.Name)))
        {
            if (!merged.ContainsKey(file.Name))
            {
                merged[file.Name] = file;
            }
        }

        if (workspaceBridgeService is ICanvasWorkspaceBridge canvases)
        {
            foreach (var canvas in await canvases.ListCanvasWorkspacesAsync())
            {
                // Format D renders the id like the default Guid formatting used in board file
                // names, so a canvas entry replaces the matching file entry.
                var name = $"{canvas.CanvasId:D}.msgpack";
                merged[name] = new BridgeFileInfo { Name = name, IsFile = true };
            }
        }

        return merged.Values.ToList();
    }

    /// <summary>
    /// Always returns a path starting with "assets/". A leading data root and "assets/" are
    /// stripped, and "." and ".." segments are dropped. Examples: ".vellelin\assets\..\img\a.png"
    /// gives "assets/img/a.png", and "" or "/" gives "assets/".
    /// </summary>
    private static string NormalizeAssetRelativePath(string pathValue)
    {
        var normalized = (pathValue ?? string.Empty).Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "assets/";
        }

        if (normalized.StartsWith($"{DataRootPath}/", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[(DataRootPath.Length + 1)..];
        }

        if (normalized.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized["assets/".Length..];
        }

        // Example: "assets/assets/x.png" loses only one "assets/" prefix and yields
        // "assets/assets/x.png"; "a/../b.png" yields "assets/a/b.png", since dot segments are
        // dropped rather than resolved.
        var segments = normalized
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(segment => !string.Equals(segment, ".", StringComparison.Ordinal) &&
                              !string.Equals(segment, "..", StringComparison.Ordinal))
            .ToArray();

        if (segments.Length == 0)
        {
            return "assets/";
        }

        return "assets/" + string.Join('/', segments);
    }

    /// <summary>
    /// Accepts "assets/..." or ".vellelin/assets/..." in any case, after turning backslashes into
    /// slashes and dropping leading slashes.
    /// </summary>
    private static bool IsAssetPath(string pathValue)
    {
        var normalized = (pathValue ?? string.Empty).Replace('\\', '/').TrimStart('/');
        return normalized.StartsWith("assets/", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith($"{DataRootPath}/assets/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only image, pdf and video nodes get their asset paths turned into bridge URLs on load.
    /// </summary>
    private static bool IsAssetBackedNodeType(string? contentType) =>
        string.Equals(contentType, "image", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(contentType, "pdf", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(contentType, "video", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True means the node shows the original asset instead of a .jpg thumbnail: always inside a
    /// canvas scope, and otherwise for .svg and .gif files and for nodes the helper reports as
    /// animated GIFs.
    /// </summary>
    private bool ShouldHydrateImageFromOriginal(string fileName, NodeModel? node = null) =>
        _canvasStorage.Value is not null ||
        string.Equals(Path.GetExtension(fileName), ".svg", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Path.GetExtension(fileName), ".gif", StringComparison.OrdinalIgnoreCase) ||
        NodeAssetReferenceHelper.IsAnimatedGifImageNode(node);

    /// <summary>
    /// Only the last path segment is used, so "img\cat.jpg" checks for "cat.jpg"; the data-root
    /// thumbs folder is checked before the legacy one, and a blank name counts as missing.
    /// </summary>
    private async Task<bool> ThumbnailAssetExistsAsync(string thumbnailFileName)
    {
        if (string.IsNullOrWhiteSpace(thumbnailFileName))
        {
            return false;
        }

        var normalizedFileName = thumbnailFileName.Trim()
            .Replace('\\', '/')
            .Split('/')
            .LastOrDefault() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedFileName))
        {
            return false;
        }

        var exists = await bridgeService.FileExistsAsync($"{DataRootPath}/assets/thumbs/{normalizedFileName}");
        if (!exists)
        {
            exists = await bridgeService.FileExistsAsync($"assets/thumbs/{normalizedFileName}");
        }

        return exists;
    }

    /// <summary>
    /// Example: "img/a.png" and "assets/img/a.png" both map to img/a.png under the data root's
    /// assets folder, while the legacy variant below maps them to "assets/img/a.png".
    /// </summary>
    private static string ToCurrentAssetStoragePath(string pathValue)
    {
        var assetName = NormalizeAssetRelativePath(pathValue)["assets/".Length..];
        return $"{DataRootPath}/assets/{assetName}";
    }

    private static string ToLegacyAssetStoragePath(string pathValue)
    {
        var assetName = NormalizeAssetRelativePath(pathValue)["assets/".Length..];
        return $"assets/{assetName}";
    }

    /// <summary>
    /// Any non-null text from the data-root path is returned, even when empty; only null moves on
    /// to the legacy path. IO and access errors come back as null from ReadAssetTextAsync.
    /// </summary>
    private async Task<string?> ReadAssetTextWithFallbackAsync(string relativePath)
    {
        var currentPath = ToCurrentAssetStoragePath(relativePath);
        var currentText = await ReadAssetTextAsync(currentPath);
        if (currentText is not null)
        {
            return currentText;
        }

        var legacyPath = ToLegacyAssetStoragePath(relativePath);
        if (string.Equals(currentPath, legacyPath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return await ReadAssetTextAsync(legacyPath);
    }

    /// <summary>
    /// Unlike ReadAssetBytesAsync, an empty legacy file comes back as null, which
    /// LooksLikeSvgContent treats as not SVG.
    /// </summary>
    private async Task<byte[]?> ReadAssetBytesWithFallbackAsync(string relativePath)
    {
        var currentPath = ToCurrentAssetStoragePath(relativePath);
        var currentBytes = await bridgeService.ReadFileBytesAsync(currentPath);
        if (currentBytes is { Length: > 0 })
        {
            return currentBytes;
        }

        var legacyPath = ToLegacyAssetStoragePath(relativePath);
        if (string.Equals(currentPath, legacyPath, StringComparison.OrdinalIgnoreCase))
        {
            return currentBytes;
        }

        var legacyBytes = await bridgeService.ReadFileBytesAsync(legacyPath);
        return legacyBytes is { Length: > 0 } ? legacyBytes : null;
    }

    private async Task<Dictionary<string, string>> LoadSvgRepairMapAsync()
    {
        // MergeSvgRepairMapUpdatesAsync takes the same lock, so a load never reads the map file in
        // the middle of a merge's read-modify-write.
        await _svgRepairMapLock.WaitAsync();
        try
        {
            return await LoadSvgRepairMapCoreAsync();
        }
        finally
        {
            _svgRepairMapLock.Release();
        }
    }

    /// <summary>
    /// Any failure is logged and the map is returned with whatever was collected, usually nothing,
    /// so a missing or damaged map only means repairs are checked again. Keys and values are
    /// normalized and blank entries dropped.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadSvgRepairMapCoreAsync()
    {
        var svgRepairMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!await bridgeService.FileExistsAsync(SvgRepairMapPath))
            {
                return svgRepairMap;
            }

            var mapJson = await bridgeService.ReadFileAsync(SvgRepairMapPath);
            if (string.IsNullOrWhiteSpace(mapJson))
            {
                return svgRepairMap;
            }

            var loadedMap = JsonSerializer.Deserialize<Dictionary<string, string>>(mapJson, jsonOptions)
                           ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in loadedMap)
            {
                if (string.IsNullOrWhiteSpace(entry.Key) || string.IsNullOrWhiteSpace(entry.Value))
                {
                    continue;
                }

                svgRepairMap[NormalizeAssetRelativePath(entry.Key)] = NormalizeAssetRelativePath(entry.Value);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BridgeLocalFileService] Failed to load SVG repair map: {ex.Message}");
        }

        return svgRepairMap;
    }

    private async Task MergeSvgRepairMapUpdatesAsync(IReadOnlyDictionary<string, string> updates)
    {
        if (updates.Count == 0)
        {
            return;
        }

        // The map is re-read under the lock and the updates laid over it, so merges from different
        // loads keep each other's entries; failures are logged rather than thrown.
        await _svgRepairMapLock.WaitAsync();
        try
        {
            var svgRepairMap = await LoadSvgRepairMapCoreAsync();
            foreach (var entry in updates)
            {
                svgRepairMap[NormalizeAssetRelativePath(entry.Key)] = NormalizeAssetRelativePath(entry.Value);
            }

            var mapJson = JsonSerializer.Serialize(svgRepairMap, jsonOptions);
            await bridgeService.WriteFileAsync(SvgRepairMapPath, mapJson);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BridgeLocalFileService] Failed to persist SVG repair map: {ex.Message}");
        }
        finally
        {
            _svgRepairMapLock.Release();
        }
    }

    /// <summary>
    /// RepairMislabeledSvgAssetAsync returns the normalized path even when nothing was repaired, so
    /// identity mappings are recorded too and a later load finds every checked path in the map
    /// without re-reading its bytes.
    /// </summary>
    private async Task<string> ResolveAndTrackImageRepairPathAsync(
        string normalizedRelativePath,
        IDictionary<string, string> svgRepairMap,
        ConcurrentDictionary<string, string> newSvgRepairMappings)
    {
        var repairedPath = await RepairMislabeledSvgAssetAsync(normalizedRelativePath);
        if (!string.IsNullOrWhiteSpace(repairedPath))
        {
            svgRepairMap[normalizedRelativePath] = repairedPath;
            newSvgRepairMappings[normalizedRelativePath] = repairedPath;
        }

        return repairedPath;
    }

    /// <summary>
    /// Example: "assets/img/a.png" whose bytes are SVG markup yields "assets/img/a.svg", and a copy
    /// is written under that name unless a non-empty file already exists there. The original file
    /// stays in place; non-raster names and non-SVG content return the normalized input.
    /// </summary>
    private async Task<string> RepairMislabeledSvgAssetAsync(string relativePath)
    {
        var normalizedRelativePath = NormalizeAssetRelativePath(relativePath);
        if (!IsRasterImageExtension(Path.GetExtension(normalizedRelativePath)))
        {
            return normalizedRelativePath;
        }

        var bytes = await ReadAssetBytesWithFallbackAsync(normalizedRelativePath);
        if (!LooksLikeSvgContent(bytes))
        {
            return normalizedRelativePath;
        }

        var repairedRelativePath = NormalizeAssetRelativePath(Path.ChangeExtension(normalizedRelativePath, ".svg"));
        var repairedStoragePath = ToCurrentAssetStoragePath(repairedRelativePath);
        var existingRepairedBytes = await bridgeService.ReadFileBytesAsync(repairedStoragePath);
        if (existingRepairedBytes == null || existingRepairedBytes.Length == 0)
        {
            // bytes is non-null here because LooksLikeSvgContent returns true only for a non-empty
            // array.
            await bridgeService.WriteFileBytesAsync(repairedStoragePath, bytes!);
        }

        return repairedRelativePath;
    }

    private static bool IsRasterImageExtension(string? extension)
    {
        var normalizedExtension = extension?.Trim().ToLowerInvariant();
        return normalizedExtension is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp";
    }

    /// <summary>
    /// Only the first 256 bytes are decoded, after trimming a BOM and leading whitespace; an XML
    /// prolog counts only when "&lt;svg" appears within that header.
    /// </summary>
    private static bool LooksLikeSvgContent(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return false;
        }

        var headerLength = Math.Min(bytes.Length, 256);
        var header = Encoding.UTF8
            .GetString(bytes, 0, headerLength)
            .TrimStart('\uFEFF', ' ', '\t', '\r', '\n');

        return header.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) ||
               (header.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) &&
                header.Contains("<svg", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The MIME type decides first and the node content type is the fallback. Example: "IMAGE/JPEG
    /// " gives ".jpg", an unknown MIME on a video node gives ".mp4", and neither known gives
    /// ".bin".
    /// </summary>
    private static string ResolveInlineAssetExtension(string? contentType, string? mimeType)
    {
        return (mimeType ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "application/pdf" => ".pdf",
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/gif" => ".gif",
            "image/bmp" => ".bmp",
            "image/svg+xml" => ".svg",
            "image/webp" => ".webp",
            "video/mp4" => ".mp4",
            "video/webm" => ".webm",
            "video/quicktime" => ".mov",
            "video/ogg" => ".ogv",
            _ => (contentType ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "pdf" => ".pdf",
                "video" => ".mp4",
                "image" => ".png",
                _ => ".bin"
            }
        };
    }

    /// <summary>
    /// Example: "data:image/png;base64,..." gives "image/png"; without a semicolon the comma ends
    /// the type, and a type that would be empty gives null.
    /// </summary>
    private static string? GetDataUrlMimeType(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return null;
        var semicolon = value.IndexOf(';');
        if (semicolon <= "data:".Length) semicolon = value.IndexOf(',');
        return semicolon <= "data:".Length ? null : value["data:".Length..semicolon].Trim();
    }

    /// <summary>
    /// Creates project.json if missing.
    /// </summary>
    private async Task EnsureProjectManifestAsync()
    {
        try
        {
            // An existing manifest is kept as is. Any failure is only logged, so callers continue
            // without a manifest.
            var hasManifest = await bridgeService.FileExistsAsync(ProjectManifestPath);
            if (hasManifest)
                return;

            // Each new manifest gets a fresh random ProjectId.
            var manifest = new
            {
                ProjectId = Guid.NewGuid(),
                SchemaVersion = 1,
                CreatedAt = DateTime.UtcNow,
                Name = "VelleLin"
            };
            var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true });
            await bridgeService.WriteFileAsync(ProjectManifestPath, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BridgeLocalFileService] EnsureProjectManifestAsync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Fails when the comma is missing, first or last, so an empty payload fails, or when base64
    /// decoding throws. A base64 flag anywhere in the metadata selects base64 decoding.
    /// </summary>
    private static bool TryParseDataUrl(string dataUrl, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        var commaIndex = dataUrl.IndexOf(',');
        if (commaIndex <= 0 || commaIndex >= dataUrl.Length - 1)
        {
            return false;
        }

        var metadata = dataUrl[..commaIndex];
        var payload = dataUrl[(commaIndex + 1)..];
        var isBase64 = metadata.Contains(";base64", StringComparison.OrdinalIgnoreCase);

        try
        {
            if (isBase64)
            {
                bytes = Convert.FromBase64String(payload);
                return true;
            }

            // Non-base64 data URLs are percent-encoded text; save their decoded bytes.
            bytes = System.Text.Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
