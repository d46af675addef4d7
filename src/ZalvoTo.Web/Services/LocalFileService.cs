/*
 * Persists boards of nodes in the browser's origin private file system through the
 * `fileSystemHelper` script. Each board keeps a full node list, a separate layout file and a small
 * delta file of pending upserts and deletes. A full save clones the nodes and moves long text and
 * blob or data content into asset files. It then writes the node list and a fresh layout snapshot,
 * and deletes the delta last. A delta save merges into the stored delta and reports false once the
 * merged delta passes a size cap. A load reads the body, turns asset paths back into text or blob
 * URLs, and applies the layout and then the delta. Writes for one board are serialized by a
 * per-board semaphore.
 */
using System.Text;
using System.Text.Json;
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Collections.Concurrent;

namespace ZalvoTo.Web.Services;

/// <summary>
/// Local File Persistence Service - Browser OPFS Storage (.vellelin Structure)
/// </summary>
public class LocalFileService
{
    /// <summary>
    /// Static, so every instance of the service shares one semaphore per board id. Entries are
    /// added on the first save or layout write for a board, and nothing in this class removes them.
    /// Reads in LoadBoardNodesAsync do not take the lock.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, SemaphoreSlim> BoardSaveLocks = new();
    private readonly IJSRuntime _js;
    /// <summary>
    /// Responses whose string length is above this many UTF-16 characters go to a .txt asset
    /// instead of staying inline in the board JSON.
    /// </summary>
    private const int TextExternalizeThreshold = 5000;
    private const string DataRootPath = ".vellelin";
    private const string BoardsPath = ".vellelin/boards";
    private const string AssetsPath = ".vellelin/assets";
    /// <summary>
    /// The legacy roots are still read as fallbacks and deleted on board removal. "assets/..." is
    /// also the relative form stored in node Response values.
    /// </summary>
    private const string LegacyBoardsPath = "boards";
    private const string LegacyAssetsPath = "assets";
    /// <summary>
    /// Cap on upserts plus deletes in a merged delta. Above it, TrySaveBoardDeltaAsync returns
    /// false and leaves the delta file as it was.
    /// </summary>
    private const int MaxMergedDeltaNodeCount = 96;

    public LocalFileService(IJSRuntime js) => _js = js;

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, as Base64. Stored as ContentHash so a save can tell whether
    /// externalized text changed since it was loaded.
    /// </summary>
    private string ComputeHash(string content)
    {
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(content);
        return Convert.ToBase64String(sha256.ComputeHash(bytes));
    }

    /// <summary>
    /// Only the current-folder paths are ever written. The legacy paths are read as fallbacks and
    /// removed on delete.
    /// </summary>
    private static string GetBoardLayoutPath(Guid boardId) => $"{BoardsPath}/{boardId}.layout.json";
    private static string GetLegacyBoardLayoutPath(Guid boardId) => $"{LegacyBoardsPath}/{boardId}.layout.json";
    private static string GetBoardDeltaPath(Guid boardId) => $"{BoardsPath}/{boardId}.delta.json";
    private static string GetLegacyBoardDeltaPath(Guid boardId) => $"{LegacyBoardsPath}/{boardId}.delta.json";

    /// <summary>
    /// Copies only geometry and the expand state, one entry per node, so the layout file can change
    /// without rewriting the node list.
    /// </summary>
    private static List<NodeLayoutModel> CreateBoardLayoutSnapshot(IEnumerable<NodeModel> nodes)
    {
        return nodes.Select(node => new NodeLayoutModel
        {
            NodeId = node.Id,
            PositionX = node.PositionX,
            PositionY = node.PositionY,
            PositionZ = node.PositionZ,
            Width = node.Width,
            Height = node.Height,
            IsExpanded = node.IsExpanded,
            OriginalHeight = node.OriginalHeight
        }).ToList();
    }

    /// <summary>
    /// Nodes without a matching layout entry keep their own values.
    /// </summary>
    private static void ApplyBoardLayout(IReadOnlyList<NodeModel> nodes, IReadOnlyList<NodeLayoutModel> layout)
    {
        if (nodes.Count == 0 || layout.Count == 0)
        {
            return;
        }

        // ToDictionary throws if the layout holds a NodeId twice. In LoadBoardNodesAsync that
        // ArgumentException is wrapped as an IOException.
        var layoutByNodeId = layout.ToDictionary(item => item.NodeId);
        foreach (var node in nodes)
        {
            if (!layoutByNodeId.TryGetValue(node.Id, out var nodeLayout))
            {
                continue;
            }

            node.PositionX = nodeLayout.PositionX;
            node.PositionY = nodeLayout.PositionY;
            node.PositionZ = nodeLayout.PositionZ;
            node.Width = nodeLayout.Width;
            node.Height = nodeLayout.Height;
            node.IsExpanded = nodeLayout.IsExpanded;
            node.OriginalHeight = nodeLayout.OriginalHeight;
        }
    }

    /// <summary>
    /// Existing entries lose nulls and empty ids and keep only the last entry per id. Patch entries
    /// then replace by id. Example: existing A@(0,0), B@(5,5) with patch B@(9,9), C gives A@(0,0),
    /// B@(9,9), C.
    /// </summary>
    private static List<NodeLayoutModel> MergeBoardLayout(
        IReadOnlyList<NodeLayoutModel>? existing,
        IReadOnlyList<NodeLayoutModel>? patch)
    {
        var merged = (existing ?? Array.Empty<NodeLayoutModel>())
            .Where(item => item != null && item.NodeId != Guid.Empty)
            .GroupBy(item => item.NodeId)
            .ToDictionary(group => group.Key, group => group.Last());

        foreach (var layoutItem in patch ?? Array.Empty<NodeLayoutModel>())
        {
            if (layoutItem == null || layoutItem.NodeId == Guid.Empty)
            {
                continue;
            }

            merged[layoutItem.NodeId] = layoutItem;
        }

        return merged.Values.ToList();
    }

    /// <summary>
    /// Deletes run before upserts, so a node that is both deleted and upserted ends up present.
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
            // Walks backward so RemoveAt never shifts an index that is still to be visited.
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

        // Built after the deletions so the stored indexes match the shortened list. An upsert
        // replaces the node at its index or is appended.
        var indexLookup = nodes
            .Select((node, index) => (node.Id, index))
            .ToDictionary(pair => pair.Id, pair => pair.index);

        foreach (var upsert in delta.Upserts)
        {
            if (indexLookup.TryGetValue(upsert.Id, out var nodeIndex))
            {
                nodes[nodeIndex] = upsert;
            }
            else
            {
                nodes.Add(upsert);
            }
        }
    }

    /// <summary>
    /// Folds one call's changes into the stored delta. Ids deleted now drop their pending upserts,
    /// upserts given now override earlier ones, and the delete set is the union minus any id still
    /// upserted.
    /// </summary>
    private static BoardDeltaModel MergeBoardDelta(
        Guid boardId,
        BoardDeltaModel? existing,
        IReadOnlyList<NodeModel>? upserts,
        IReadOnlyList<Guid>? deletes)
    {
        // The loaded delta object is mutated and returned, not copied.
        var merged = existing ?? new BoardDeltaModel { BoardId = boardId };

        // Example: stored upserts {A} and deletes {B}, call upserts {B} and deletes {A}. A is
        // removed and B is added, deletes become {B, A}, then B is dropped, giving upserts {B} and
        // deletes {A}.
        var upsertById = (merged.Upserts ?? new List<NodeModel>())
            .ToDictionary(node => node.Id, node => node);

        foreach (var nodeId in deletes ?? Array.Empty<Guid>())
        {
            upsertById.Remove(nodeId);
        }

        foreach (var node in upserts ?? Array.Empty<NodeModel>())
        {
            upsertById[node.Id] = node;
        }

        var deleteIds = new HashSet<Guid>(merged.Deletes ?? new List<Guid>());
        foreach (var nodeId in deletes ?? Array.Empty<Guid>())
        {
            deleteIds.Add(nodeId);
        }

        foreach (var keptId in upsertById.Keys)
        {
            deleteIds.Remove(keptId);
        }

        merged.Upserts = upsertById.Values.ToList();
        merged.Deletes = deleteIds.ToList();
        merged.UpdatedAt = DateTime.UtcNow;
        return merged;
    }

    /// <summary>
    /// On load a delta upsert replaces the whole node after the layout file is applied. Without
    /// this step, a pending upsert would put back its stale geometry over a newer layout.
    /// </summary>
    private static void ApplyLayoutToDelta(BoardDeltaModel? delta, IReadOnlyList<NodeLayoutModel>? layout)
    {
        if (delta?.Upserts == null || delta.Upserts.Count == 0 || layout == null || layout.Count == 0)
        {
            return;
        }

        var layoutByNodeId = layout.ToDictionary(item => item.NodeId);
        foreach (var node in delta.Upserts)
        {
            if (!layoutByNodeId.TryGetValue(node.Id, out var nodeLayout))
            {
                continue;
            }

            node.PositionX = nodeLayout.PositionX;
            node.PositionY = nodeLayout.PositionY;
            node.PositionZ = nodeLayout.PositionZ;
            node.Width = nodeLayout.Width;
            node.Height = nodeLayout.Height;
            node.IsExpanded = nodeLayout.IsExpanded;
            node.OriginalHeight = nodeLayout.OriginalHeight;
        }

        delta.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Overwrites the whole layout file. A null layout is written as an empty JSON array.
    /// </summary>
    private async Task SaveBoardLayoutCoreAsync(Guid boardId, IReadOnlyList<NodeLayoutModel>? layout)
    {
        var layoutJson = JsonSerializer.Serialize(layout ?? Array.Empty<NodeLayoutModel>());
        await _js.InvokeVoidAsync("fileSystemHelper.saveToOpfs", GetBoardLayoutPath(boardId), Encoding.UTF8.GetBytes(layoutJson));
    }

    /// <summary>
    /// Reads, merges and writes under the board lock, so a patch for a few nodes keeps the stored
    /// entries of all others.
    /// </summary>
    public async Task SaveBoardLayoutAsync(Guid boardId, IReadOnlyList<NodeLayoutModel>? layout)
    {
        var boardLock = BoardSaveLocks.GetOrAdd(boardId, _ => new SemaphoreSlim(1, 1));
        await boardLock.WaitAsync();
        try
        {
            var mergedLayout = MergeBoardLayout(await LoadBoardLayoutAsync(boardId), layout);
            await SaveBoardLayoutCoreAsync(boardId, mergedLayout);

            var delta = await LoadBoardDeltaAsync(boardId);
            // The delta file is rewritten only when it has pending upserts. Deletes alone carry no
            // geometry.
            if (delta?.Upserts?.Count > 0)
            {
                // Only the patch is applied here, so only the upserts for patched nodes change.
                ApplyLayoutToDelta(delta, layout);
                var deltaJson = JsonSerializer.Serialize(delta, new JsonSerializerOptions { WriteIndented = false });
                await _js.InvokeVoidAsync("fileSystemHelper.saveToOpfs", GetBoardDeltaPath(boardId), Encoding.UTF8.GetBytes(deltaJson));
            }
        }
        finally
        {
            boardLock.Release();
        }
    }

    /// <summary>
    /// Never returns null. A missing, empty or unparsable file all give an empty list.
    /// </summary>
    public async Task<List<NodeLayoutModel>> LoadBoardLayoutAsync(Guid boardId)
    {
        var bytes = await LoadBytesWithFallbackAsync(GetBoardLayoutPath(boardId), GetLegacyBoardLayoutPath(boardId));
        if (bytes == null || bytes.Length == 0)
        {
            return new List<NodeLayoutModel>();
        }

        try
        {
            var json = Encoding.UTF8.GetString(bytes);
            return JsonSerializer.Deserialize<List<NodeLayoutModel>>(json) ?? new List<NodeLayoutModel>();
        }
        catch
        {
            return new List<NodeLayoutModel>();
        }
    }

    /// <summary>
    /// Null means no usable delta, whether the file is missing, empty or unparsable.
    /// </summary>
    private async Task<BoardDeltaModel?> LoadBoardDeltaAsync(Guid boardId)
    {
        var bytes = await LoadBytesWithFallbackAsync(GetBoardDeltaPath(boardId), GetLegacyBoardDeltaPath(boardId));
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        try
        {
            var json = Encoding.UTF8.GetString(bytes);
            return JsonSerializer.Deserialize<BoardDeltaModel>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Removes both locations. The helper's boolean result is ignored.
    /// </summary>
    private async Task DeleteBoardDeltaAsync(Guid boardId)
    {
        await _js.InvokeAsync<bool>("fileSystemHelper.deleteFromOpfs", GetBoardDeltaPath(boardId));
        await _js.InvokeAsync<bool>("fileSystemHelper.deleteFromOpfs", GetLegacyBoardDeltaPath(boardId));
    }

    /// <summary>
    /// Rewrites the given nodes in place. Both callers pass clones, so live nodes keep their inline
    /// text and blob URLs.
    /// </summary>
    private async Task PrepareNodesForPersistenceAsync(List<NodeModel> nodesToSave)
    {
        var saveTasks = new List<Task>();

        foreach (var node in nodesToSave)
        {
            if (string.IsNullOrEmpty(node.Response))
            {
                continue;
            }

            node.Metadata ??= new Dictionary<string, string>();

            // Already an asset path: only normalized, nothing is written.
            if (IsAssetPath(node.Response))
            {
                node.Response = NormalizeAssetRelativePath(node.Response);
                continue;
            }

            // A blob or data URL that came from an asset maps back to its OriginalPath without
            // copying the file again.
            if (node.Response.StartsWith("blob:") || node.Response.StartsWith("data:"))
            {
                if (node.Metadata.TryGetValue("OriginalPath", out var originalPath) && !string.IsNullOrEmpty(originalPath))
                {
                    node.Response = NormalizeAssetRelativePath(originalPath);
                    continue;
                }

                // A new capture gets a random name, .pdf when ContentType is "pdf" and .png
                // otherwise.
                var extension = node.ContentType == "pdf" ? ".pdf" : ".png";
                var fileName = $"{Guid.NewGuid()}{extension}";
                // Response stores the relative "assets/..." form, while the bytes go under
                // .vellelin/assets.
                var relativePath = $"{LegacyAssetsPath}/{fileName}";
                var storagePath = ToCurrentAssetStoragePath(relativePath);
                // The script call starts here and is awaited with the others at the end, so asset
                // writes run concurrently.
                saveTasks.Add(_js.InvokeVoidAsync("fileSystemHelper.saveAssetFromUrlToOpfs", node.Response, storagePath).AsTask());
                node.Response = relativePath;
                continue;
            }

            if (node.Response.Length > TextExternalizeThreshold)
            {
                var contentHash = ComputeHash(node.Response);
                // Same hash and a known OriginalPath mean the text is unchanged since load, so the
                // asset is not rewritten.
                if (node.Metadata.TryGetValue("ContentHash", out var oldHash) &&
                    oldHash == contentHash &&
                    node.Metadata.TryGetValue("OriginalPath", out var existingPath))
                {
                    node.Response = NormalizeAssetRelativePath(existingPath);
                    continue;
                }

                // Changed text reuses only the file name of OriginalPath and overwrites that
                // asset. Path.GetFileName drops folders, so "assets/sub/x.txt" is written as
                // "assets/x.txt".
                var fileName = node.Metadata.TryGetValue("OriginalPath", out var originalPath)
                    ? Path.GetFileName(originalPath)
                    : $"{Guid.NewGuid()}.txt";
                var targetPath = $"{LegacyAssetsPath}/{fileName}";
                var storagePath = ToCurrentAssetStoragePath(targetPath);
                var bytes = Encoding.UTF8.GetBytes(node.Response);
                saveTasks.Add(_js.InvokeVoidAsync("fileSystemHelper.saveToOpfs", storagePath, bytes).AsTask());
                node.Response = targetPath;
                // Recorded so the next save of unchanged text can skip the write.
                node.Metadata["OriginalPath"] = targetPath;
                node.Metadata["ContentHash"] = contentHash;
                node.Metadata["IsExternalText"] = "true";
            }
        }

        if (saveTasks.Count > 0)
        {
            // If any asset write throws, SaveBoardAsync stops here, before the board body is
            // written.
            await Task.WhenAll(saveTasks);
        }
    }

    /// <summary>
    /// Reverses PrepareNodesForPersistenceAsync for every node at once. Plain text and non-asset
    /// responses are left as they are.
    /// </summary>
    private async Task HydrateLoadedNodesAsync(List<NodeModel> nodes)
    {
        await Task.WhenAll(nodes.Select(async node =>
        {
            if (string.IsNullOrEmpty(node.Response) || !IsAssetPath(node.Response))
            {
                return;
            }

            node.Metadata ??= new Dictionary<string, string>();
            var relativePath = NormalizeAssetRelativePath(node.Response);

            // The .txt extension alone decides between inline text and a blob URL.
            if (relativePath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var bytes = await LoadBytesWithFallbackAsync(ToCurrentAssetStoragePath(relativePath), ToLegacyAssetStoragePath(relativePath));
                    if (bytes is { Length: > 0 })
                    {
                        var textContent = Encoding.UTF8.GetString(bytes);
                        node.Response = textContent;
                        node.Metadata["OriginalPath"] = relativePath;
                        // OriginalPath and the hash let the next save recognise unchanged text and
                        // skip rewriting it.
                        node.Metadata["ContentHash"] = ComputeHash(textContent);
                    }
                    else
                    {
                        // The script answers a failed read as missing too, so the path is kept for
                        // the next save and load.
                        node.Response = relativePath;
                    }
                }
                catch
                {
                    // An exception also keeps the relative path, like a missing file.
                    node.Response = relativePath;
                }
                return;
            }

            // An existing OriginalPath is kept. The save path later maps the blob URL back to it
            // instead of copying the file again.
            if (!node.Metadata.ContainsKey("OriginalPath"))
            {
                node.Metadata["OriginalPath"] = relativePath;
            }

            var blobUrl = await LoadBlobUrlWithFallbackAsync(ToCurrentAssetStoragePath(relativePath), ToLegacyAssetStoragePath(relativePath));
            if (!string.IsNullOrEmpty(blobUrl))
            {
                node.Response = blobUrl;
            }
            else
            {
                // A missing file empties Response and appends a marker to Prompt. A later save
                // then stores the empty Response, because empty responses are skipped.
                node.Response = string.Empty;
                node.Prompt += " (File Not Found)";
            }
        }));
    }

    /// <summary>
    /// Writes the project manifest only when none exists, so repeated calls leave the first one in
    /// place, including its random Id.
    /// </summary>
    public async Task InitializeAsync()
    {
        var manifestPath = ".vellelin/project.json";
        if (await _js.InvokeAsync<bool>("fileSystemHelper.existsInOpfs", manifestPath))
        {
            return;
        }

        var project = new { Id = Guid.NewGuid(), Version = 1, CreatedAt = DateTime.UtcNow, Name = "VelleLin" };
        var json = JsonSerializer.Serialize(project, new JsonSerializerOptions { WriteIndented = true });
        await _js.InvokeVoidAsync("fileSystemHelper.saveToOpfs", manifestPath, Encoding.UTF8.GetBytes(json));
    }

    public async Task SaveBoardAsync(BoardModel board)
    {
        var boardLock = BoardSaveLocks.GetOrAdd(board.Id, _ => new SemaphoreSlim(1, 1));
        await boardLock.WaitAsync();
        try
        {
            var sw = Stopwatch.StartNew();
            // Clones keep the persistence rewrite in PrepareNodesForPersistenceAsync away from the
            // board's live nodes.
            var nodesToSave = board.Nodes.Select(n => n.Clone()).ToList();

            await PrepareNodesForPersistenceAsync(nodesToSave);

            var boardPath = $"{BoardsPath}/{board.Id}.json";
            var json = JsonSerializer.Serialize(nodesToSave, new JsonSerializerOptions { WriteIndented = false });
            var bytes = Encoding.UTF8.GetBytes(json);
            // The body is always written to the current folder. A legacy body stays but is no
            // longer read, because the current file is found first.
            await _js.InvokeVoidAsync("fileSystemHelper.saveToOpfs", boardPath, bytes);
            // The layout is rebuilt from the saved nodes and replaces any layout merged earlier.
            await SaveBoardLayoutCoreAsync(board.Id, CreateBoardLayoutSnapshot(nodesToSave));
            // The delta is deleted last. If an earlier write throws, the old delta survives and is
            // applied again on load.
            await DeleteBoardDeltaAsync(board.Id);

            sw.Stop();
            // Only saves slower than 200 ms are logged.
            if (sw.ElapsedMilliseconds > 200)
            {
                Console.WriteLine($"[LocalFileService] Saved to OPFS ({nodesToSave.Count} nodes) in {sw.ElapsedMilliseconds}ms");
            }
        }
        finally
        {
            boardLock.Release();
        }
    }

    public async Task<bool> TrySaveBoardDeltaAsync(BoardDeltaModel delta, bool includeJsonMirror = false)
    {
        var boardLock = BoardSaveLocks.GetOrAdd(delta.BoardId, _ => new SemaphoreSlim(1, 1));
        await boardLock.WaitAsync();
        try
        {
            // Prepared on clones, the same way as a full save. Asset files written here remain
            // even if the cap check then returns false.
            var upserts = (delta.Upserts ?? new List<NodeModel>()).Select(node => node.Clone()).ToList();
            await PrepareNodesForPersistenceAsync(upserts);

            var existingDelta = await LoadBoardDeltaAsync(delta.BoardId);
            var mergedDelta = MergeBoardDelta(delta.BoardId, existingDelta, upserts, delta.Deletes ?? new List<Guid>());
            // Counted after merging. Example: a stored delta with 90 upserts plus 7 new distinct
            // upserts gives 97, which is over 96, so the call returns false and nothing is
            // written.
            if (mergedDelta.Upserts.Count + mergedDelta.Deletes.Count > MaxMergedDeltaNodeCount)
            {
                return false;
            }

            var deltaJson = JsonSerializer.Serialize(mergedDelta, new JsonSerializerOptions { WriteIndented = false });
            await _js.InvokeVoidAsync(
                "fileSystemHelper.saveToOpfs",
                GetBoardDeltaPath(delta.BoardId),
                Encoding.UTF8.GetBytes(deltaJson));

            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including asset writes and duplicate ids in the stored delta, is logged
            // and reported as false.
            Console.WriteLine($"[LocalFileService] Delta save failed: {ex.Message}");
            return false;
        }
        finally
        {
            boardLock.Release();
        }
    }

    public async Task<List<NodeModel>> LoadBoardNodesAsync(Guid boardId)
    {
        var boardPath = $"{BoardsPath}/{boardId}.json";
        var legacyPath = $"{LegacyBoardsPath}/{boardId}.json";

        try
        {
            // The legacy body is tried only when the current one is absent. An unreadable existing
            // file throws instead.
            var bytes = await ReadBoardBodyAsync(boardPath) ?? await ReadBoardBodyAsync(legacyPath);
            if (bytes is null)
            {
                // No body anywhere means a board that was never saved, so the result is an empty
                // list.
                return new List<NodeModel>();
            }

            if (bytes.Length == 0)
            {
                // A zero-length body is treated as damage, not as an empty board.
                throw new IOException($"The OPFS board file is empty: {boardId}");
            }

            // Invalid UTF-8 throws here instead of being replaced, and is then wrapped as an
            // IOException below.
            var utf8 = new UTF8Encoding(false, true);
            var json = utf8.GetString(bytes).Trim();

            // Content that is not raw JSON is read as Base64 text.
            if (!json.StartsWith('[') && !json.StartsWith('{'))
            {
                // Text that is not valid Base64 throws a FormatException, which becomes an
                // IOException below.
                var data = Convert.FromBase64String(json);
                json = utf8.GetString(data);
            }

            var nodes = JsonSerializer.Deserialize<List<NodeModel>>(json)
                ?? throw new IOException($"The OPFS board file does not contain a node list: {boardId}");
            // Order matters. Layout is applied over the body, then delta upserts replace whole
            // nodes and deletes remove them.
            await HydrateLoadedNodesAsync(nodes);
            var layout = await LoadBoardLayoutAsync(boardId);
            ApplyBoardLayout(nodes, layout);
            var delta = await LoadBoardDeltaAsync(boardId);
            if (delta?.Upserts?.Count > 0 || delta?.Deletes?.Count > 0)
            {
                // Stored delta upserts hold "assets/" paths too, so they are hydrated before they
                // replace nodes.
                var hydratedUpserts = (delta.Upserts ?? new List<NodeModel>()).Select(node => node.Clone()).ToList();
                await HydrateLoadedNodesAsync(hydratedUpserts);
                delta.Upserts = hydratedUpserts;
                ApplyBoardDelta(nodes, delta);
            }
            Console.WriteLine($"[LocalFileService] Loaded {nodes.Count} nodes from OPFS.");
            return nodes;
        }
        catch (Exception ex) when (ex is not IOException)
        {
            // Non-IO failures, such as JSON or script errors, are wrapped with the board id.
            // IOExceptions pass through unchanged.
            throw new IOException($"The board could not be loaded from OPFS: {boardId}", ex);
        }
    }

    private async Task<byte[]?> ReadBoardBodyAsync(string path)
    {
        var bytes = await _js.InvokeAsync<byte[]?>("fileSystemHelper.loadFromOpfs", path);
        // Null from the load while the file still exists means the read failed. This throws so the
        // board is not shown as empty.
        if (bytes is null && await _js.InvokeAsync<bool>("fileSystemHelper.existsInOpfs", path))
        {
            throw new IOException($"The OPFS board file could not be read: {path}");
        }

        return bytes;
    }

    public async Task<byte[]?> ReadAssetBytesAsync(string relativePath)
    {
        // Accepts the relative, root-prefixed or backslash form of a path, and reads the current
        // location before the legacy one.
        var normalized = NormalizeAssetRelativePath(relativePath);
        return await LoadBytesWithFallbackAsync(ToCurrentAssetStoragePath(normalized), ToLegacyAssetStoragePath(normalized));
    }

    public async Task DeleteBoardFileAsync(Guid boardId)
    {
        // Removes the body, layout and delta in both locations. Asset files are left in place.
        var path = $"{BoardsPath}/{boardId}.json";
        var legacyPath = $"{LegacyBoardsPath}/{boardId}.json";
        var layoutPath = GetBoardLayoutPath(boardId);
        var legacyLayoutPath = GetLegacyBoardLayoutPath(boardId);
        var deltaPath = GetBoardDeltaPath(boardId);
        var legacyDeltaPath = GetLegacyBoardDeltaPath(boardId);
        await _js.InvokeAsync<bool>("fileSystemHelper.deleteFromOpfs", path);
        await _js.InvokeAsync<bool>("fileSystemHelper.deleteFromOpfs", legacyPath);
        await _js.InvokeAsync<bool>("fileSystemHelper.deleteFromOpfs", layoutPath);
        await _js.InvokeAsync<bool>("fileSystemHelper.deleteFromOpfs", legacyLayoutPath);
        await _js.InvokeAsync<bool>("fileSystemHelper.deleteFromOpfs", deltaPath);
        await _js.InvokeAsync<bool>("fileSystemHelper.deleteFromOpfs", legacyDeltaPath);
    }

    public async Task ResetAllFilesAsync()
    {
        // The whole reset is done by the script helper.
        await _js.InvokeVoidAsync("fileSystemHelper.resetOpfs");
    }

    private static bool IsAssetPath(string? pathValue)
    {
        // Backslashes become slashes and leading slashes are dropped, and the match ignores case.
        // "\assets\x.png" and ".VELLELIN/assets/x.png" both count.
        var normalized = (pathValue ?? string.Empty).Replace('\\', '/').TrimStart('/');
        return normalized.StartsWith($"{LegacyAssetsPath}/", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith($"{AssetsPath}/", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeAssetRelativePath(string? pathValue)
    {
        var normalized = (pathValue ?? string.Empty).Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return $"{LegacyAssetsPath}/";
        }

        // Paths carrying the data root are cut back to the relative form first, so
        // ".vellelin/assets/x.png" and "assets/x.png" normalize to the same "assets/x.png".
        if (normalized.StartsWith($"{DataRootPath}/", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[(DataRootPath.Length + 1)..];
        }

        var payload = normalized.StartsWith($"{LegacyAssetsPath}/", StringComparison.OrdinalIgnoreCase)
            ? normalized[$"{LegacyAssetsPath}/".Length..]
            : normalized;

        // "." and ".." segments are dropped, not resolved. "assets/a/../b.png" becomes
        // "assets/a/b.png", and "img/x.png" becomes "assets/img/x.png".
        var segments = payload
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(segment => !string.Equals(segment, ".", StringComparison.Ordinal) &&
                !string.Equals(segment, "..", StringComparison.Ordinal))
            .ToArray();

        if (segments.Length == 0)
        {
            // A path with no file segments collapses to the bare "assets/" folder.
            return $"{LegacyAssetsPath}/";
        }

        return $"{LegacyAssetsPath}/{string.Join('/', segments)}";
    }
    private static string ToCurrentAssetStoragePath(string? pathValue)
    {
        var normalized = NormalizeAssetRelativePath(pathValue);
        // NormalizeAssetRelativePath always returns a value starting with "assets/", so cutting
        // that prefix never throws; e.g. ".vellelin/assets/a/b.png" becomes "a/b.png" and then
        // ".vellelin/assets/a/b.png" again.
        var payload = normalized[$"{LegacyAssetsPath}/".Length..];
        return $"{AssetsPath}/{payload}";
    }

    private static string ToLegacyAssetStoragePath(string? pathValue)
    {
        // The legacy storage path is the normalized relative path itself, e.g. "\assets\x.png"
        // becomes "assets/x.png".
        var normalized = NormalizeAssetRelativePath(pathValue);
        var payload = normalized[$"{LegacyAssetsPath}/".Length..];
        return $"{LegacyAssetsPath}/{payload}";
    }

    private async Task<byte[]?> LoadBytesWithFallbackAsync(string primaryPath, string fallbackPath)
    {
        // A null or zero-length primary result falls through to the fallback.
        var bytes = await _js.InvokeAsync<byte[]?>("fileSystemHelper.loadFromOpfs", primaryPath);
        if (bytes is { Length: > 0 })
        {
            return bytes;
        }

        // When both paths are the same, the second read is skipped.
        if (string.Equals(primaryPath, fallbackPath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The fallback result is returned as it is, so it may be null or empty.
        return await _js.InvokeAsync<byte[]?>("fileSystemHelper.loadFromOpfs", fallbackPath);
    }

    private async Task<string?> LoadBlobUrlWithFallbackAsync(string primaryPath, string fallbackPath)
    {
        // Same order as LoadBytesWithFallbackAsync, but for blob URLs. A null or empty URL counts
        // as a miss.
        var primaryUrl = await _js.InvokeAsync<string?>("fileSystemHelper.loadAssetAsBlobUrl", primaryPath);
        if (!string.IsNullOrEmpty(primaryUrl))
        {
            return primaryUrl;
        }

        if (string.Equals(primaryPath, fallbackPath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return await _js.InvokeAsync<string?>("fileSystemHelper.loadAssetAsBlobUrl", fallbackPath);
    }
}
