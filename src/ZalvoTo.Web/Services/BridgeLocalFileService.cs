/*
 * Holds the shared state and core steps of board persistence over an IBridgeService: per-board
 * locks, the body-hash cache, the layout and delta file formats, and the conversions between live
 * nodes and stored nodes. File calls go through bridgeService, which an AsyncLocal scope points at
 * a per-canvas bridge while a canvas board is handled. Layout and delta files record the SHA-256
 * of the body they were written against, and loading ignores them when it differs. Saving moves
 * inline data and long text into asset files; loading reads that text back, repairs raster-named
 * SVG files, and turns asset paths into bridge URLs.
 */
using System.Collections.Concurrent;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using System.Collections.Generic;
using MessagePack;
using MessagePack.Resolvers;
using Microsoft.Extensions.Configuration;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Diagnostics;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Bridge-based file service.
/// Persists boards to local .vellelin/boards/*.msgpack and .vellelin/assets/** via Bridge API (port 5147).
/// </summary>
public partial class BridgeLocalFileService
{
    /// <summary>
    /// The bridge passed to the constructor; canvas support is detected by testing it for
    /// ICanvasWorkspaceBridge.
    /// </summary>
    private readonly IBridgeService workspaceBridgeService;
    /// <summary>
    /// AsyncLocal keeps the canvas context per async flow, so concurrent operations on different
    /// boards each see only their own scope.
    /// </summary>
    private readonly AsyncLocal<CanvasStorageContext> _canvasStorage = new();
    /// <summary>
    /// File reads and writes go through this property, so they target the canvas bridge inside an
    /// EnterCanvasStorage scope and the workspace bridge outside one.
    /// </summary>
    private IBridgeService bridgeService =>
        _canvasStorage.Value?.Bridge ?? workspaceBridgeService;

    /// <summary>
    /// Sets the context to this board's canvas bridge only when info is non-null and the bridge
    /// supports canvases, otherwise explicitly to null, which hides any outer scope. Disposing the
    /// returned lease restores the context that was active before, so scopes nest.
    /// </summary>
    private IDisposable EnterCanvasStorage(Guid boardId,
        CanvasWorkspaceInfo? info)
    {
        var previous = _canvasStorage.Value;
        _canvasStorage.Value = info is not null &&
                               workspaceBridgeService is
                                   ICanvasWorkspaceBridge canvasBridge
            ? new CanvasStorageContext(boardId,
                canvasBridge.ForCanvas(boardId, "storage"))
            : null;
        return new ScopeLease(() => _canvasStorage.Value = previous);
    }

    /// <summary>
    /// Returns null without a canvas-capable bridge, which makes EnterCanvasStorage clear the
    /// context.
    /// </summary>
    private Task<CanvasWorkspaceInfo?> InspectCanvasStorageAsync(Guid id) =>
        workspaceBridgeService is ICanvasWorkspaceBridge b
            ? b.ReadCanvasWorkspaceAsync(id)
            : Task.FromResult<CanvasWorkspaceInfo?>(null);

    /// <summary>
    /// Gathers asset references shorter than 4096 characters, meaning asset paths or loopback URLs
    /// under /assets/, and the ids of nodes with metadata keys starting with Automation or Task,
    /// then passes them with the title, or "Canvas" when null, to PrepareCanvasWorkspaceAsync.
    /// </summary>
    private async Task<CanvasWorkspaceInfo?> PrepareCanvasStorageAsync(
        BoardModel board)
    {
        if (workspaceBridgeService is not ICanvasWorkspaceBridge bridge)
            return null;
        var paths = board.Nodes.SelectMany(n =>
        {
            string?[] values =
            [
                n.Response,
                n.Metadata?.GetValueOrDefault("OriginalPath"),
                n.Metadata?.GetValueOrDefault("originalPath"),
                n.Metadata?.GetValueOrDefault("OriginalUrl"),
                n.Metadata?.GetValueOrDefault("ThumbnailUrl")
            ];
            return values;
        }).Where(s => !string.IsNullOrWhiteSpace(s) &&
                      s!.Length < 4096 &&
                      (IsAssetPath(s) ||
                       (Uri.TryCreate(s, UriKind.Absolute, out var u) &&
                        u.IsLoopback &&
                        u.AbsolutePath.StartsWith("/assets/",
                            StringComparison.Ordinal))))
            .Select(s => s!).Distinct(StringComparer.Ordinal).ToArray();
        var automations = board.Nodes
            .Where(n => n.Metadata != null &&
                        n.Metadata.Keys.Any(k =>
                            k.StartsWith("Automation", StringComparison.Ordinal) ||
                            k.StartsWith("Task", StringComparison.Ordinal)))
            .Select(n => n.Id).Distinct().ToArray();
        return await bridge.PrepareCanvasWorkspaceAsync(board.Id,
            board.Title ?? "Canvas", paths, automations);
    }

    /// <summary>
    /// Example with context id X: "assets/img/a.png" becomes "assets/canvas/X/img/a.png", a path
    /// already under X's prefix is kept, and a path under another canvas throws IOException.
    /// Outside a canvas scope the normalized path is returned.
    /// </summary>
    private string CanvasAssetReference(string path)
    {
        var normalized = NormalizeAssetRelativePath(path);
        var context = _canvasStorage.Value;
        if (context is null)
            return normalized;
        var ownPrefix = $"assets/canvas/{context.Id:D}/";
        if (normalized.StartsWith("assets/canvas/", StringComparison.Ordinal))
        {
            if (!normalized.StartsWith(ownPrefix, StringComparison.Ordinal))
                throw new IOException(
                    "A Canvas cannot link another Canvas's files. Create an independent copy instead.");
            return normalized;
        }
        return ownPrefix + normalized["assets/".Length..];
    }

    /// <summary>
    /// Runs only inside a canvas scope, on save and on load. A loopback /assets/ URL in an image,
    /// pdf or video Response becomes an asset path, preferring OriginalPath. Asset paths in
    /// Response and OriginalPath then move under this canvas's prefix, and loopback asset URLs in
    /// OriginalUrl and ThumbnailUrl are removed; hydration sets them again for asset-backed nodes.
    /// </summary>
    private void LocalizeSavedAssetReferences(NodeModel node)
    {
        if (_canvasStorage.Value is null)
            return;
        node.Metadata ??= new();
        if (IsAssetBackedNodeType(node.ContentType) &&
            Uri.TryCreate(node.Response, UriKind.Absolute, out var uri) &&
            uri.IsLoopback && uri.AbsolutePath.StartsWith("/assets/",
                StringComparison.Ordinal))
        {
            var original = node.Metadata.GetValueOrDefault("OriginalPath");
            node.Response = IsAssetPath(original ?? "") ? original!
                : Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
        }
        if (IsAssetPath(node.Response ?? ""))
            node.Response = CanvasAssetReference(node.Response!);
        foreach (var key in new[] { "OriginalPath", "originalPath" })
        {
            if (node.Metadata.TryGetValue(key, out var value) &&
                IsAssetPath(value))
                node.Metadata[key] = CanvasAssetReference(value);
        }
        foreach (var key in new[] { "OriginalUrl", "originalUrl",
                                    "ThumbnailUrl", "thumbnailUrl" })
        {
            if (node.Metadata.TryGetValue(key, out var url) &&
                Uri.TryCreate(url, UriKind.Absolute, out var urlUri) &&
                urlUri.IsLoopback &&
                urlUri.AbsolutePath.StartsWith("/assets/", StringComparison.Ordinal))
                node.Metadata.Remove(key);
        }
    }

    /// <summary>
    /// Each segment is escaped separately so slashes survive: "img\my pic.png" gives the assets
    /// base URL followed by /img/my%20pic.png.
    /// </summary>
    private string AssetDisplayUrl(string fileName) =>
        $"{_bridgeAssetsUrl}/{string.Join('/', fileName.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString))}";

    /// <summary>
    /// A write that reports false becomes IOException, which the save methods let through, so a
    /// save fails instead of storing a reference to a file that was not written.
    /// </summary>
    private static async Task RequireAssetWriteAsync(Task<bool> write)
    {
        if (!await write)
        {
            throw new IOException(
                "A Canvas asset could not be saved. The board was not replaced with a missing-file reference.");
        }
    }

    /// <summary>
    /// Null, empty or failing deserialization all count as unreadable; SaveBoardAsync uses this to
    /// choose between refreshing .bak and preserving the file aside.
    /// </summary>
    internal static bool IsReadableBoardBody(byte[]? bytes, MessagePackSerializerOptions options)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return false;
        }

        try
        {
            return MessagePackSerializer.Deserialize<List<NodeModel>>(bytes, options) != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Per instance: board id to the uppercase hex SHA-256 of the body this instance last loaded or
    /// wrote. Delta and layout writes require an entry, and a load removes it first.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _boardBodySha256 = new();
    /// <summary>
    /// Static and never emptied: one semaphore per board id, shared by every instance.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim>
        BoardSaveLocks = new();
    private readonly SemaphoreSlim _initializeLock = new(1, 1);
    private readonly SemaphoreSlim _svgRepairMapLock = new(1, 1);
    /// <summary>
    /// Property names match case-insensitively on read; output is compact on write.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new()
    {
        WriteIndented = false, PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// The contractless resolver lets the models serialize without MessagePack attributes.
    /// </summary>
    private static readonly MessagePackSerializerOptions msgpackOptions =
        MessagePackSerializerOptions.Standard.WithResolver(
            ContractlessStandardResolver.Instance);
    /// <summary>
    /// Compared against string Length, so the unit is UTF-16 code units, not bytes.
    /// </summary>
    private const int TextExternalizeThreshold = 5000;
    private const string DataRootPath = ".vellelin";
    private const string DefaultBridgeBaseUrl = "http://127.0.0.1:5147";
    private const string BOARDS_PATH = ".vellelin/boards";
    private const string ASSETS_PATH = ".vellelin/assets";
    private const string SvgRepairMapPath = ".vellelin/assets/_svg-repair-map.json";
    private const string LegacyBoardsPath = "boards";
    private const string LegacyAssetsPath = "assets";
    private const string ProjectManifestPath = ".vellelin/project.json";
    /// <summary>
    /// Upper bound on upserts plus deletes in one delta file; beyond it TrySaveBoardDeltaAsync
    /// writes nothing and returns false.
    /// </summary>
    private const int MaxMergedDeltaNodeCount = 96;
    private readonly string _bridgeAssetsUrl;
    private readonly string _bridgeThumbsUrl;
    /// <summary>
    /// Shared by concurrent InitializeAsync callers and cleared on failure so a later call retries.
    /// </summary>
    private Task? _initializeTask;
    /// <summary>
    /// volatile lets InitializeAsync check the flag without taking the lock.
    /// </summary>
    private volatile bool _initialized;

    /// <summary>
    /// The asset and thumbnail URLs used by hydration derive from the resolved base URL after its
    /// trailing slash is trimmed.
    /// </summary>
    public BridgeLocalFileService(IBridgeService bridgeService, string? bridgeBaseUrl = null, IConfiguration? config = null)
    {
        this.workspaceBridgeService = bridgeService;
        var baseUrl = ResolveBridgeBaseUrl(bridgeBaseUrl, config).TrimEnd('/');
        _bridgeAssetsUrl = $"{baseUrl}/assets";
        _bridgeThumbsUrl = $"{baseUrl}/assets/thumbs";
    }

    /// <summary>
    /// An explicit non-blank argument wins, then the Bridge:Url setting, then the default.
    /// </summary>
    private static string ResolveBridgeBaseUrl(string? bridgeBaseUrl, IConfiguration? config)
    {
        if (!string.IsNullOrWhiteSpace(bridgeBaseUrl))
        {
            return bridgeBaseUrl;
        }

        var configuredBridgeUrl = config?["Bridge:Url"];
        return string.IsNullOrWhiteSpace(configuredBridgeUrl) ? DefaultBridgeBaseUrl : configuredBridgeUrl;
    }

    /// <summary>
    /// Returns base64, the same encoding PrepareNodesForPersistenceAsync uses for ContentHash, so
    /// both sources of that value share one form.
    /// </summary>
    private static string ComputeHash(string content)
    {
        using (SHA256 sha256 = SHA256.Create())
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content);
            byte[] hash = sha256.ComputeHash(bytes);
            return Convert.ToBase64String(hash);
        }
    }

    private static string GetBoardLayoutPath(Guid boardId) => $"{BOARDS_PATH}/{boardId}.layout.json";
    private static string GetLegacyBoardLayoutPath(Guid boardId) => $"{LegacyBoardsPath}/{boardId}.layout.json";
    private static string GetBoardDeltaPath(Guid boardId) => $"{BOARDS_PATH}/{boardId}.delta.json";
    private static string GetLegacyBoardDeltaPath(Guid boardId) => $"{LegacyBoardsPath}/{boardId}.delta.json";

    /// <summary>
    /// The on-disk delta: the shared model plus the hash of the body it was built against.
    /// </summary>
    private sealed class BoardDeltaFile : BoardDeltaModel
    {
        public string BaseBodySha256 { get; set; } = null!;
    }

    /// <summary>
    /// A null stored hash, as in a layout written as a bare array, matches any body; otherwise the
    /// hex strings must be equal ignoring case.
    /// </summary>
    private static bool MatchesBoardBody(string? storedSha256, string bodySha256) =>
        storedSha256 is null || string.Equals(storedSha256, bodySha256,
            StringComparison.OrdinalIgnoreCase);
    private sealed class BoardLayoutFile
    {
        public string BaseBodySha256 { get; init; } = null!;
        public List<NodeLayoutModel> Nodes { get; init; } = null!;
    }

    /// <summary>
    /// Captures position, size and expansion for every node; SaveBoardAsync writes this beside the
    /// body.
    /// </summary>
    private static List<NodeLayoutModel> CreateBoardLayoutSnapshot(IEnumerable<NodeModel> nodes)
    {
        return nodes
            .Select(node => new NodeLayoutModel
            {
                NodeId = node.Id,
                PositionX = node.PositionX,
                PositionY = node.PositionY,
                PositionZ = node.PositionZ,
                Width = node.Width,
                Height = node.Height,
                IsExpanded = node.IsExpanded,
                OriginalHeight = node.OriginalHeight
            })
            .ToList();
    }

    /// <summary>
    /// Overwrites layout fields only on nodes whose id appears in layout; others keep their body
    /// values. Ids in layout must be unique, since ToDictionary throws on a repeated key.
    /// </summary>
    private static void ApplyBoardLayout(IReadOnlyList<NodeModel> nodes, IReadOnlyList<NodeLayoutModel> layout)
    {
        if (nodes.Count == 0 || layout.Count == 0)
        {
            return;
        }

        var layoutById = layout.ToDictionary(item => item.NodeId);

        foreach (var node in nodes)
        {
            if (!layoutById.TryGetValue(node.Id, out var item))
            {
                continue;
            }

            node.PositionX = item.PositionX;
            node.PositionY = item.PositionY;
            node.PositionZ = item.PositionZ;
            node.Width = item.Width;
            node.Height = item.Height;
            node.IsExpanded = item.IsExpanded;
            node.OriginalHeight = item.OriginalHeight;
        }
    }

    /// <summary>
    /// Existing entries are kept with the last one per id winning, then patch entries replace by
    /// id; null entries and empty ids are dropped from both. Example: existing {A at 0,0; B} plus
    /// patch {A at 5,5} gives A at 5,5 and B unchanged.
    /// </summary>
    private static List<NodeLayoutModel> MergeBoardLayout(
        IReadOnlyList<NodeLayoutModel>? existing,
        IReadOnlyList<NodeLayoutModel>? patch)
    {
        var merged = (existing ?? Array.Empty<NodeLayoutModel>())
            .Where(item => item != null && item.NodeId != Guid.Empty)
            .GroupBy(item => item.NodeId)
            .ToDictionary(group => group.Key, group => group.Last());

        foreach (var item in (patch ?? Array.Empty<NodeLayoutModel>()))
        {
            if (item == null || item.NodeId == Guid.Empty)
            {
                continue;
            }

            merged[item.NodeId] = item;
        }

        return merged.Values.ToList();
    }

    /// <summary>
    /// Deletes run first, scanning backwards so RemoveAt does not shift items still to be visited;
    /// then each upsert replaces the node with its id in place or is appended. Node ids must be
    /// unique, since the index map is built with ToDictionary.
    /// </summary>
    private static void ApplyBoardDelta(IList<NodeModel> nodes, BoardDeltaModel? delta)
    {
        if (delta == null)
        {
            return;
        }

        var deleteIds = new HashSet<Guid>(delta.Deletes ?? new List<Guid>());
        if (deleteIds.Count > 0)
        {
            for (var index = nodes.Count - 1; index >= 0; index--)
            {
                if (deleteIds.Contains(nodes[index].Id))
                {
                    nodes.RemoveAt(index);
                }
            }
        }

        if (delta.Upserts == null || delta.Upserts.Count == 0)
        {
            return;
        }

        var indexById = nodes
            .Select((node, index) => new { node.Id, index })
            .ToDictionary(pair => pair.Id, pair => pair.index);

        foreach (var node in delta.Upserts)
        {
            if (indexById.TryGetValue(node.Id, out var index))
            {
                nodes[index] = node;
            }
            else
            {
                nodes.Add(node);
            }
        }
    }

    /// <summary>
    /// Example: existing upserts {A, B} and deletes {C}, new deletes {B} and upserts {C}. B leaves
    /// the upserts and C joins them, giving {A, C}; deletes become {C, B} minus the upserted ids,
    /// giving {B}. No id ends up both upserted and deleted, and the existing object is modified and
    /// returned.
    /// </summary>
    private static BoardDeltaFile MergeBoardDelta(
        Guid boardId,
        BoardDeltaFile? existing,
        IReadOnlyList<NodeModel>? upserts,
        IReadOnlyList<Guid>? deletes)
    {
        var merged = existing ?? new BoardDeltaFile { BoardId = boardId };
        var mergedUpserts = (merged.Upserts ?? new List<NodeModel>())
            .ToDictionary(node => node.Id, node => node);
        foreach (var deleteId in deletes ?? Array.Empty<Guid>())
        {
            mergedUpserts.Remove(deleteId);
        }

        foreach (var node in upserts ?? Array.Empty<NodeModel>())
        {
            mergedUpserts[node.Id] = node;
        }

        var mergedDeletes = new HashSet<Guid>(merged.Deletes ?? new List<Guid>());
        foreach (var deleteId in deletes ?? Array.Empty<Guid>())
        {
            mergedDeletes.Add(deleteId);
        }

        foreach (var upsertId in mergedUpserts.Keys)
        {
            mergedDeletes.Remove(upsertId);
        }

        merged.Upserts = mergedUpserts.Values.ToList();
        merged.Deletes = mergedDeletes.ToList();
        merged.UpdatedAt = DateTime.UtcNow;
        return merged;
    }

    /// <summary>
    /// Upserts replace whole nodes on load, so layout changes are copied into them too; otherwise
    /// the stored upsert would bring back the old position.
    /// </summary>
    private static void ApplyLayoutToDelta(BoardDeltaModel? delta, IReadOnlyList<NodeLayoutModel> layout)
    {
        if (delta?.Upserts == null || delta.Upserts.Count == 0 || layout == null || layout.Count == 0)
        {
            return;
        }

        var layoutById = layout.ToDictionary(item => item.NodeId);
        foreach (var node in delta.Upserts)
        {
            if (!layoutById.TryGetValue(node.Id, out var item))
            {
                continue;
            }

            node.PositionX = item.PositionX;
            node.PositionY = item.PositionY;
            node.PositionZ = item.PositionZ;
            node.Width = item.Width;
            node.Height = item.Height;
            node.IsExpanded = item.IsExpanded;
            node.OriginalHeight = item.OriginalHeight;
        }

        delta.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns false without writing when no body hash is recorded; otherwise stamps the layout
    /// with that hash.
    /// </summary>
    private async Task<bool> WriteBoardLayoutFileAsync(
        Guid boardId,
        List<NodeLayoutModel> layout)
    {
        if (!_boardBodySha256.TryGetValue(boardId, out var bodySha256))
        {
            return false;
        }

        var existingJson = JsonSerializer.Serialize(
            new BoardLayoutFile { BaseBodySha256 = bodySha256, Nodes = layout },
            jsonOptions);
        return await bridgeService.WriteFileAsync(
            GetBoardLayoutPath(boardId), existingJson);
    }

    /// <summary>
    /// Merges a partial layout into the layout file without rewriting the body. Returns false when
    /// a canvas-capable bridge has no workspace for the board, when no body hash is recorded, or
    /// when the layout write fails.
    /// </summary>
    public async Task<bool> SaveBoardLayoutAsync(
        Guid boardId,
        IReadOnlyList<NodeLayoutModel> layout)
    {
        var canvasStorage = await InspectCanvasStorageAsync(boardId);
        if (workspaceBridgeService is ICanvasWorkspaceBridge &&
            canvasStorage is null)
            return false;
        using var canvasScope = EnterCanvasStorage(boardId, canvasStorage);
        var boardLock = BoardSaveLocks.GetOrAdd(boardId, _ => new SemaphoreSlim(1, 1));
        await boardLock.WaitAsync();
        try
        {
            if (!_boardBodySha256.TryGetValue(boardId, out var bodySha256))
            {
                return false;
            }

            var existingLayout = await LoadBoardLayoutAsync(boardId);
            var existingDelta = await LoadBoardDeltaAsync(boardId, bodySha256);
            // Incoming entries replace stored ones by id; nodes absent from the patch keep their
            // stored layout.
            var mergedLayout = MergeBoardLayout(existingLayout, layout);
            if (!await WriteBoardLayoutFileAsync(boardId, mergedLayout))
            {
                return false;
            }

            // Only the patch, not the merged layout, is copied into the delta's upserts. A failed
            // delta write is logged and the method still returns true, as the layout file was
            // written.
            if (existingDelta?.Upserts?.Count > 0)
            {
                ApplyLayoutToDelta(existingDelta, layout);
                existingDelta.BaseBodySha256 = bodySha256;
                var deltaJson = JsonSerializer.Serialize(existingDelta, jsonOptions);
                if (!await bridgeService.WriteFileAsync(
                    GetBoardDeltaPath(boardId), deltaJson))
                {
                    Console.WriteLine(
                        $"[BridgeLocalFileService] Delta layout sync failed for board: {boardId}");
                }
            }
            return true;
        }
        catch (Exception ex) when (ex is not IOException)
        {
            // An IOException, for example from an invalid layout or delta file, propagates; other
            // exceptions are logged and reported as false.
            Console.WriteLine($"[BridgeLocalFileService] Layout save failed: {ex.Message}");
            return false;
        }
        finally
        {
            boardLock.Release();
        }
    }

    /// <summary>
    /// The indexer throws when no hash is recorded, so callers check _boardBodySha256 first, as
    /// SaveBoardLayoutAsync does.
    /// </summary>
    private async Task<List<NodeLayoutModel>> LoadBoardLayoutAsync(Guid boardId)
    {
        return await LoadBoardLayoutForBodyAsync(
            boardId, _boardBodySha256[boardId]);
    }

    /// <summary>
    /// The current path is preferred over the legacy one. Text starting with '[' is a bare array
    /// without a hash and always applies; an object carries BaseBodySha256, and a mismatch returns
    /// an empty list. A missing file gives an empty list, an unreadable or invalid one throws
    /// IOException.
    /// </summary>
    private async Task<List<NodeLayoutModel>> LoadBoardLayoutForBodyAsync(
        Guid boardId, string bodySha256)
    {
        var currentBoardLayoutPath = GetBoardLayoutPath(boardId);
        var legacyBoardLayoutPath = GetLegacyBoardLayoutPath(boardId);
        var sourcePath = await bridgeService.FileExistsAsync(currentBoardLayoutPath)
            ? currentBoardLayoutPath
            : await bridgeService.FileExistsAsync(legacyBoardLayoutPath)
                ? legacyBoardLayoutPath
                : null;
        if (string.IsNullOrEmpty(sourcePath))
        {
            return new List<NodeLayoutModel>();
        }

        try
        {
            var layoutJson = await bridgeService.ReadFileAsync(sourcePath)
                ?? throw new IOException("The board layout could not be read: " + sourcePath);
            List<NodeLayoutModel>? layout;
            string? layoutBaseSha256 = null;
            if (layoutJson.TrimStart().StartsWith("[", StringComparison.Ordinal))
            {
                layout = JsonSerializer.Deserialize<List<NodeLayoutModel>>(
                    layoutJson, jsonOptions);
            }
            else
            {
                var layoutFile =
                    JsonSerializer.Deserialize<BoardLayoutFile>(
                        layoutJson, jsonOptions);
                layout = layoutFile?.Nodes;
                layoutBaseSha256 = layoutFile?.BaseBodySha256;
            }
            if (layout == null ||
                layout.Any(node => node == null))
                throw new IOException("The board layout is invalid: " + sourcePath);
            return MatchesBoardBody(layoutBaseSha256, bodySha256)
                ? layout : new List<NodeLayoutModel>();
        }
        catch (Exception ex) when (ex is not IOException)
        {
            throw new IOException(
                "The board layout could not be loaded: " + sourcePath, ex);
        }
    }

    /// <summary>
    /// Returns null when no file exists or when the file's hash belongs to another body. A file
    /// naming another board, missing either list or holding a null upsert throws IOException, as
    /// does any deserialization error.
    /// </summary>
    private async Task<BoardDeltaFile?> LoadBoardDeltaAsync(
        Guid boardId, string bodySha256)
    {
        var deltaPath = GetBoardDeltaPath(boardId);
        var legacyDeltaPath = GetLegacyBoardDeltaPath(boardId);
        var sourcePath = await bridgeService.FileExistsAsync(deltaPath)
            ? deltaPath
            : await bridgeService.FileExistsAsync(legacyDeltaPath)
                ? legacyDeltaPath
                : null;
        if (string.IsNullOrEmpty(sourcePath))
        {
            return null;
        }

        try
        {
            var deltaJson = await bridgeService.ReadFileAsync(sourcePath)
                ?? throw new IOException("The board delta could not be read: " + sourcePath);
            var delta = JsonSerializer.Deserialize<BoardDeltaFile>(deltaJson, jsonOptions);
            if (delta == null || delta.BoardId != boardId ||
                delta.Upserts == null || delta.Deletes == null ||
                delta.Upserts.Any(node => node == null))
            {
                throw new IOException("The board delta is invalid: " + sourcePath);
            }
            return MatchesBoardBody(delta.BaseBodySha256, bodySha256)
                ? delta : null;
        }
        catch (Exception ex) when (ex is not IOException)
        {
            throw new IOException(
                "The board delta could not be loaded: " + sourcePath, ex);
        }
    }

    /// <summary>
    /// Both locations are tried; true if either delete reported success.
    /// </summary>
    private async Task<bool> DeleteBoardDeltaFileAsync(Guid boardId)
    {
        var deletedCurrent = await bridgeService.DeleteFileAsync(
            GetBoardDeltaPath(boardId));
        var deletedLegacy = await bridgeService.DeleteFileAsync(
            GetLegacyBoardDeltaPath(boardId));
        return deletedCurrent || deletedLegacy;
    }

    /// <summary>
    /// Used when listing boards, so side files with .json endings are not counted as boards.
    /// </summary>
    private static bool IsBoardDataFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Only msgpack and json board files are board data.
        if (name.EndsWith(".layout.json", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".delta.json", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "_metadata.json", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return name.EndsWith(".msgpack", StringComparison.OrdinalIgnoreCase) ||
               name.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rewrites each node for storage. Asset paths are normalized; blob or data URLs are replaced
    /// by OriginalPath when set, otherwise a parseable data URL is written to a new asset file; a
    /// Response over 5000 characters moves to a text asset named by its SHA-256. Asset writes run
    /// concurrently and are awaited at the end, so a failed write throws before the caller
    /// serializes the body.
    /// </summary>
    private async Task PrepareNodesForPersistenceAsync(List<NodeModel> nodesToSave)
    {
        var assetWrites = new List<Task>();
        var extractedTextByPath = new HashSet<string>(StringComparer.Ordinal);

        foreach (var node in nodesToSave)
        {
            LocalizeSavedAssetReferences(node);
            if (string.IsNullOrEmpty(node.Response))
            {
                continue;
            }

            node.Metadata ??= new Dictionary<string, string>();

            if (IsAssetPath(node.Response))
            {
                node.Response = NormalizeAssetRelativePath(node.Response);
                // Keeping a .txt path clears the AssetRefreshState flag that
                // HydrateLoadedNodesAsync sets when it could not read the text.
                if (node.Response.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                {
                    node.Metadata.Remove("AssetRefreshState");
                }
                continue;
            }

            if (node.Response.StartsWith("blob:") ||
                node.Response.StartsWith("data:"))
            {
                if (node.Metadata.TryGetValue("OriginalPath", out var originalPath) &&
                    !string.IsNullOrEmpty(originalPath))
                {
                    // The blob or data content itself is not saved; the node is stored pointing at
                    // the existing asset. A blob URL without OriginalPath is kept as is, as is a
                    // data URL that fails to parse.
                    node.Response = NormalizeAssetRelativePath(originalPath);
                }
                else if (node.Response.StartsWith("data:") &&
                         TryParseDataUrl(node.Response, out var dataUrlBytes))
                {
                    string? extension = ResolveInlineAssetExtension(node.ContentType, GetDataUrlMimeType(node.Response));
                    // Each conversion writes a new file under a random name, and both Response and
                    // OriginalPath then point at it.
                    var fileName = $"{Guid.NewGuid()}{extension}";
                    var relativePath = CanvasAssetReference(
                        $"assets/{fileName}");
                    var assetStoragePath = ToCurrentAssetStoragePath(relativePath);
                    assetWrites.Add(RequireAssetWriteAsync(
                        bridgeService.WriteFileBytesAsync(assetStoragePath, dataUrlBytes)));
                    node.Response = relativePath;
                    node.Metadata["OriginalPath"] = relativePath;
                }
                continue;
            }

            if (node.Response.Length > TextExternalizeThreshold)
            {
                // Example: a 6000-character Response becomes "assets/text-<64 hex chars>.txt",
                // under the canvas prefix inside a canvas scope, with ContentHash holding the same
                // digest in base64. Identical texts share one path and are queued for writing once
                // per save.
                var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(node.Response));
                var hashHex = Convert.ToHexString(bytes);
                var textPath = CanvasAssetReference("assets/text-" + hashHex + ".txt");
                if (extractedTextByPath.Add(textPath))
                {
                    var assetStoragePath = ToCurrentAssetStoragePath(textPath);
                    assetWrites.Add(WriteTextAssetIfMissingAsync(
                        assetStoragePath, node.Response));
                }
                node.Response = textPath;
                node.Metadata["OriginalPath"] = textPath;
                node.Metadata["ContentHash"] = Convert.ToBase64String(bytes);
                node.Metadata["IsExternalText"] = "true";
            }
        }

        if (assetWrites.Count > 0)
        {
            await Task.WhenAll(assetWrites);
        }
    }

    /// <summary>
    /// Text assets are named by content hash, so an existing file already holds the same text and
    /// is not rewritten.
    /// </summary>
    private async Task WriteTextAssetIfMissingAsync(string storagePath, string content)
    {
        if (await bridgeService.FileExistsAsync(storagePath))
        {
            return;
        }

        await RequireAssetWriteAsync(bridgeService.WriteFileAsync(storagePath, content));
    }

    /// <summary>
    /// Reverses the storage form after a load, in order: canvas localization, queuing text reads
    /// and image repair checks, awaiting the text reads, awaiting the repairs and saving new repair
    /// mappings, then turning asset paths of image, pdf and video nodes into bridge URLs. Nodes
    /// carrying ContentHash, including every rehydrated text node, skip the URL step.
    /// </summary>
    private async Task HydrateLoadedNodesAsync(List<NodeModel> nodes)
    {
        foreach (var node in nodes)
        {
            LocalizeSavedAssetReferences(node);
        }

        var hydrateStopwatch = Stopwatch.StartNew();
        var textLoadTasks = new List<(NodeModel node, string relativePath, Task<string?> loadTask)>();
        var imagePathRepairTasks = new Dictionary<string, Task<string>>(StringComparer.OrdinalIgnoreCase);
        var resolvedImagePaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var svgRepairMap = await LoadSvgRepairMapAsync();
        var newSvgRepairMappings = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var cachedImageRepairHits = 0;

        long collectElapsedMs = 0;
        long textReadElapsedMs = 0;
        long textHydrateElapsedMs = 0;
        long imageRepairElapsedMs = 0;
        long assetMapElapsedMs = 0;
        var hydratedImageThumbnailCount = 0;
        var hydratedImageOriginalCount = 0;
        var skippedNonAssetNodeCount = 0;
        var assetBackedNodeCount = 0;

        var stageStopwatch = Stopwatch.StartNew();
        foreach (var node in nodes)
        {
            node.Metadata ??= new Dictionary<string, string>();

            // .txt asset paths are read back whatever the node's content type.
            if (!string.IsNullOrEmpty(node.Response) &&
                IsAssetPath(node.Response) &&
                node.Response.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                var relativePath = node.Response;
                var loadTask = ReadAssetTextWithFallbackAsync(relativePath);
                textLoadTasks.Add((node, relativePath, loadTask));
            }

            if (!string.Equals(node.ContentType, "image", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // For image nodes still holding a blob or data URL, the repair check runs on
            // OriginalPath instead.
            if ((node.Response?.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) ?? false) ||
                (node.Response?.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ?? false))
            {
                if (node.Metadata.TryGetValue("OriginalPath", out var originalPath) &&
                    !string.IsNullOrWhiteSpace(originalPath))
                {
                    AddImageRepairTask(originalPath);
                }

                continue;
            }

            if (!string.IsNullOrEmpty(node.Response) &&
                IsAssetPath(node.Response) &&
                !node.Response.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                AddImageRepairTask(node.Response);
            }
        }

        collectElapsedMs = stageStopwatch.ElapsedMilliseconds;

        if (textLoadTasks.Count > 0)
        {
            stageStopwatch.Restart();
            await Task.WhenAll(textLoadTasks.Select(t => t.loadTask));
            textReadElapsedMs = stageStopwatch.ElapsedMilliseconds;

            stageStopwatch.Restart();
            foreach (var (node, relativePath, loadTask) in textLoadTasks)
            {
                // The tasks have already completed, so this await only takes the result.
                var rehydratedContent = await loadTask;
                if (!string.IsNullOrEmpty(rehydratedContent))
                {
                    // For .txt assets, Response holds the full text.
                    node.Response = rehydratedContent;
                    node.Metadata.Remove("AssetRefreshState");
                    node.Metadata["OriginalPath"] = NormalizeAssetRelativePath(relativePath);
                    // An existing ContentHash is kept; only a missing or blank one is computed
                    // from the text.
                    if (!node.Metadata.TryGetValue("ContentHash", out var cachedHash) || string.IsNullOrWhiteSpace(cachedHash))
                    {
                        node.Metadata["ContentHash"] = ComputeHash(rehydratedContent);
                    }
                }
                else
                {
                    // On a failed or empty read the node keeps its asset path and is flagged, so
                    // the next save stores the path unchanged.
                    node.Metadata["AssetRefreshState"] = "failed";
                    Console.WriteLine($"[BridgeLocalFileService] External text could not be read: {relativePath}");
                }
            }
            textHydrateElapsedMs = stageStopwatch.ElapsedMilliseconds;
        }

        if (imagePathRepairTasks.Count > 0)
        {
            stageStopwatch.Restart();
            await Task.WhenAll(imagePathRepairTasks.Values);
            foreach (var (originalPath, repairedPathTask) in imagePathRepairTasks)
            {
                // Result does not block here because WhenAll above has completed every task.
                resolvedImagePaths[originalPath] = repairedPathTask.Result;
            }
            imageRepairElapsedMs = stageStopwatch.ElapsedMilliseconds;
        }

        if (newSvgRepairMappings.Count > 0)
        {
            // New mappings are written back so later loads find them in the map and skip the byte
            // checks.
            await MergeSvgRepairMapUpdatesAsync(newSvgRepairMappings);
        }

        stageStopwatch.Restart();
        foreach (var node in nodes)
        {
            if (node.Metadata.ContainsKey("ContentHash") || string.IsNullOrEmpty(node.Response))
            {
                continue;
            }

            if (!IsAssetBackedNodeType(node.ContentType))
            {
                skippedNonAssetNodeCount++;
                continue;
            }

            assetBackedNodeCount++;

            var response = node.Response!;
            // Image and pdf nodes still holding a blob or data URL are pointed at their
            // OriginalPath asset; without one, Response is cleared to an empty string. Video nodes
            // with such URLs fall through and keep them.
            if ((node.ContentType == "image" || node.ContentType == "pdf") &&
                (response.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) ||
                 response.StartsWith("data:", StringComparison.OrdinalIgnoreCase)))
            {
                if (node.Metadata.TryGetValue("OriginalPath", out var blobOriginalPath) &&
                    !string.IsNullOrEmpty(blobOriginalPath))
                {
                    var normalizedAssetPath = NormalizeAssetRelativePath(blobOriginalPath);
                    if (string.Equals(node.ContentType, "image", StringComparison.OrdinalIgnoreCase))
                    {
                        if (resolvedImagePaths.TryGetValue(normalizedAssetPath, out var repairedBlobPath))
                        {
                            normalizedAssetPath = repairedBlobPath;
                        }
                        else
                        {
                            normalizedAssetPath = await RepairMislabeledSvgAssetAsync(normalizedAssetPath);
                        }

                        node.Metadata["OriginalPath"] = normalizedAssetPath;
                    }

                    // Removes the 7-character "assets/" prefix so the display URL is relative to
                    // the assets base URL.
                    var assetRelativePath = normalizedAssetPath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase)
                        ? normalizedAssetPath[7..]
                        : normalizedAssetPath;
                    var assetUrl = AssetDisplayUrl(assetRelativePath);

                    node.Metadata["OriginalUrl"] = assetUrl;
                    node.Metadata["originalUrl"] = assetUrl;
                    if (node.ContentType == "image")
                    {
                        // Thumbnails are looked up by base name with a .jpg extension:
                        // "img/cat.png" looks for thumbs/cat.jpg.
                        var thumbnailFileName = Path.GetFileNameWithoutExtension(assetRelativePath) + ".jpg";
                        var shouldFallbackToOriginal = ShouldHydrateImageFromOriginal(assetRelativePath, node);
                        if (!shouldFallbackToOriginal)
                        {
                            // The existence check runs only when the file type or canvas scope
                            // does not already force the original.
                            shouldFallbackToOriginal = !await ThumbnailAssetExistsAsync(thumbnailFileName);
                        }

                        if (shouldFallbackToOriginal)
                        {
                            node.Response = assetUrl;
                            node.Metadata.Remove("ThumbnailUrl");
                            node.Metadata.Remove("thumbnailUrl");
                            hydratedImageOriginalCount++;
                        }
                        else
                        {
                            // Only the file name is escaped, since thumbnails sit directly in the
                            // thumbs folder.
                            var thumbnailUrl = _bridgeThumbsUrl + "/" + Uri.EscapeDataString(thumbnailFileName);
                            node.Response = thumbnailUrl;
                            node.Metadata["ThumbnailUrl"] = thumbnailUrl;
                            node.Metadata["thumbnailUrl"] = thumbnailUrl;
                            hydratedImageThumbnailCount++;
                        }
                    }
                    else
                    {
                        node.Response = assetUrl;
                    }

                    continue;
                }

                node.Response = "";
                continue;
            }

            // The same URL mapping for a Response that is itself a non-text asset path; the
            // repaired path, which may now end in .svg, becomes OriginalPath.
            if (IsAssetPath(response) && !response.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                var normalizedAssetPath = NormalizeAssetRelativePath(response);
                if (string.Equals(node.ContentType, "image", StringComparison.OrdinalIgnoreCase))
                {
                    if (resolvedImagePaths.TryGetValue(normalizedAssetPath, out var repairedAssetPath))
                    {
                        normalizedAssetPath = repairedAssetPath;
                    }
                    else
                    {
                        normalizedAssetPath = await RepairMislabeledSvgAssetAsync(normalizedAssetPath);
                    }
                }

                node.Metadata["OriginalPath"] = normalizedAssetPath;
                // Every path here starts with "assets/", because NormalizeAssetRelativePath, the
                // repair map values and the repair all return normalized paths.
                var assetRelativePath = normalizedAssetPath[7..];
                var assetUrl = AssetDisplayUrl(assetRelativePath);

                node.Metadata["OriginalUrl"] = assetUrl;
                node.Metadata["originalUrl"] = assetUrl;
                if (node.ContentType == "image")
                {
                    var thumbnailFileName = Path.GetFileNameWithoutExtension(assetRelativePath) + ".jpg";
                    var shouldFallbackToOriginal = ShouldHydrateImageFromOriginal(assetRelativePath, node);
                    if (!shouldFallbackToOriginal)
                    {
                        shouldFallbackToOriginal = !await ThumbnailAssetExistsAsync(thumbnailFileName);
                    }

                    if (shouldFallbackToOriginal)
                    {
                        node.Response = assetUrl;
                        node.Metadata.Remove("ThumbnailUrl");
                        node.Metadata.Remove("thumbnailUrl");
                        hydratedImageOriginalCount++;
                    }
                    else
                    {
                        var thumbnailUrl = _bridgeThumbsUrl + "/" + Uri.EscapeDataString(thumbnailFileName);
                        node.Response = thumbnailUrl;
                        node.Metadata["ThumbnailUrl"] = thumbnailUrl;
                        node.Metadata["thumbnailUrl"] = thumbnailUrl;
                        hydratedImageThumbnailCount++;
                    }
                }
                else
                {
                    node.Response = assetUrl;
                }
            }
        }
        assetMapElapsedMs = stageStopwatch.ElapsedMilliseconds;
        hydrateStopwatch.Stop();
        Console.WriteLine(
            $"[BridgeLocalFileService] HydrateLoadedNodesAsync: nodes={nodes.Count}, textAssets={textLoadTasks.Count}, imageRepairs={imagePathRepairTasks.Count}, repairCacheHits={cachedImageRepairHits}, newRepairMappings={newSvgRepairMappings.Count}, assetBackedNodes={assetBackedNodeCount}, skippedNonAssetNodes={skippedNonAssetNodeCount}, imageThumbs={hydratedImageThumbnailCount}, imageOriginals={hydratedImageOriginalCount}, collect={collectElapsedMs}ms, textRead={textReadElapsedMs}ms, textHydrate={textHydrateElapsedMs}ms, imageRepairWait={imageRepairElapsedMs}ms, assetUrlMap={assetMapElapsedMs}ms, elapsed={hydrateStopwatch.ElapsedMilliseconds}ms");

        // Starts at most one repair per normalized path: a repair-map hit gives a completed task,
        // otherwise the repair runs and records its result.
        Task<string> AddImageRepairTask(string relativePath)
        {
            var normalizedRelativePath = NormalizeAssetRelativePath(relativePath);

            if (!imagePathRepairTasks.TryGetValue(normalizedRelativePath, out var repairTask))
            {
                if (svgRepairMap.TryGetValue(normalizedRelativePath, out var cachedRepairedPath))
                {
                    Interlocked.Increment(ref cachedImageRepairHits);
                    repairTask = Task.FromResult(cachedRepairedPath);
                }
                else
                {
                    repairTask = ResolveAndTrackImageRepairPathAsync(
                        normalizedRelativePath,
                        svgRepairMap,
                        newSvgRepairMappings);
                }

                imagePathRepairTasks[normalizedRelativePath] = repairTask;
            }

            return repairTask;
        }
    }

    /// <summary>
    /// Only IO and access errors become null; other exceptions reach the caller.
    /// </summary>
    private async Task<string?> ReadAssetTextAsync(string relativePath)
    {
        try
        {
            return await bridgeService.ReadFileAsync(relativePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[BridgeLocalFileService] External text read failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Double-checked start: the flag skips the lock once set, the lock ensures a single
    /// InitializeCoreAsync task, and callers await it outside the lock. On failure the task is
    /// cleared, unless a newer one replaced it, so the next call retries, and each awaiting caller
    /// rethrows the exception.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
            return;

        await _initializeLock.WaitAsync();
        Task initializeTask;
        try
        {
            if (_initialized)
                return;

            _initializeTask ??= InitializeCoreAsync();
            initializeTask = _initializeTask;
        }
        finally
        {
            _initializeLock.Release();
        }

        try
        {
            await initializeTask;
        }
        catch
        {
            await _initializeLock.WaitAsync();
            try
            {
                if (!_initialized && ReferenceEquals(_initializeTask, initializeTask))
                    _initializeTask = null;
            }
            finally
            {
                _initializeLock.Release();
            }

            throw;
        }
    }

    private async Task InitializeCoreAsync()
    {
        var stopwatch = Stopwatch.StartNew();

        // An existing manifest is taken to mean the directory tree exists, and no directories are
        // created.
        var manifestExists = await bridgeService.FileExistsAsync(ProjectManifestPath);
        if (manifestExists)
        {
            _initialized = true;
            Console.WriteLine($"[BridgeLocalFileService] Initialized .vellelin workspace directories in {stopwatch.ElapsedMilliseconds}ms (manifest fast-path).");
            return;
        }

        // The root is created before the parallel subfolder calls, and thumbs only after assets
        // exists.
        await bridgeService.CreateDirectoryAsync(DataRootPath);
        Task<bool>[] workspaceDirectoryTasks =
        [
            bridgeService.CreateDirectoryAsync(BOARDS_PATH),
            bridgeService.CreateDirectoryAsync(ASSETS_PATH),
            bridgeService.CreateDirectoryAsync(".vellelin/.ai"),
            bridgeService.CreateDirectoryAsync(".vellelin/runs"),
            bridgeService.CreateDirectoryAsync(".vellelin/index"),
            bridgeService.CreateDirectoryAsync(".vellelin/cache"),
            bridgeService.CreateDirectoryAsync(".vellelin/logs"),
            bridgeService.CreateDirectoryAsync(".vellelin/tmp"),
            bridgeService.CreateDirectoryAsync(".vellelin/locks")
        ];
        await Task.WhenAll(workspaceDirectoryTasks);
        await bridgeService.CreateDirectoryAsync(".vellelin/assets/thumbs");

        // The manifest is written last, so a run that throws before this point takes the slow path
        // again next time.
        await EnsureProjectManifestAsync();

        _initialized = true;
        Console.WriteLine($"[BridgeLocalFileService] Initialized .vellelin workspace directories in {stopwatch.ElapsedMilliseconds}ms.");
    }

    /// <summary>
    /// Board id plus the bridge that file calls use inside its scope.
    /// </summary>
    private sealed record CanvasStorageContext(Guid Id, IBridgeService Bridge);

    private sealed class ScopeLease : IDisposable
    {
        private Action? _release;

        public ScopeLease(Action release)
        {
            _release = release;
        }

        public void Dispose()
        {
            // Exchange makes the restore run at most once, even if Dispose is called twice.
            Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }
}
