/*
 * Loads and saves a board's nodes through Supabase and caches two admin RPC summaries. Node reads
 * come either from the board row's ContentJson or from per-node rows, where each node's JSON is
 * overlaid with layout columns from its row. Node writes clone and normalize each node, then send
 * the whole set as one snapshot RPC. The admin counts and credit totals sit behind lock-guarded,
 * time-limited caches that hand out copies, and concurrent credit-total loads for the same window
 * share one task. The generic RPC helpers turn a response body into typed rows, one row or a
 * scalar.
 */
using System.Linq.Expressions;
using System.IO;
using System.IO.Compression;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models.Supabase;
using ZalvoTo.Plugins.Business;
using Supabase.Postgrest;
using Supabase.Postgrest.Exceptions;
using Supabase.Postgrest.Responses;

namespace ZalvoTo.Web.Services
{
    public partial class CloudDatabaseService : IDatabaseService
    {
        /// <summary>
        /// Reads nodes from the board row's ContentJson. A missing board yields an empty list, and
        /// so does any exception from the query or from DeserializeNodes, which is logged and not
        /// rethrown.
        /// </summary>
        private async Task<List<NodeModel>> LoadLegacyBoardNodesAsync(Guid boardId, bool sessionAlreadyPrepared = false)
        {
            try
            {
                var response = await ExecuteWithSessionRetryAsync(
                    () => _supabase.From<BoardDto>().Where(x => x.Id == boardId).Get(),
                    "LoadLegacyBoardNodesAsync",
                    requireSession: true,
                    sessionAlreadyPrepared);
                var board = response.Models.FirstOrDefault();
                return board == null
                    ? new List<NodeModel>()
                    : DeserializeNodes(board.ContentJson);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CloudDatabaseService] Legacy board node fallback unavailable for {boardId}: {ex.Message}");
                return new List<NodeModel>();
            }
        }

        /// <summary>
        /// Builds the board's node list from its per-node rows. A failed query, an empty result, a
        /// row whose JSON throws or deserializes to null each produce no node rather than an error.
        /// </summary>
        private async Task<List<NodeModel>> LoadBoardNodesAsync(Guid boardId, bool sessionAlreadyPrepared = false)
        {
            ModeledResponse<BoardNodeDto> response;
            try
            {
                response = await ExecuteWithSessionRetryAsync(
                    () => _supabase.From<BoardNodeDto>()
                        .Where(x => x.BoardId == boardId)
                        .Get(),
                    "LoadBoardNodesAsync",
                    requireSession: true,
                    sessionAlreadyPrepared);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CloudDatabaseService] Board node rows unavailable for {boardId}: {ex.Message}");
                return new List<NodeModel>();
            }

            if (response.Models.Count == 0)
            {
                return new List<NodeModel>();
            }

            var nodes = new List<NodeModel>();
            var seenNodeIds = new HashSet<Guid>();

            // Deleted rows and rows with blank JSON are dropped before de-duplication, so they
            // never hide a usable row for the same node. Rows are ordered by CreatedAt, then
            // UpdatedAt, and for each NodeId the most recently updated row is kept, in the place of
            // the node's earliest-created row.
            foreach (var overlay in response.Models
                         .Where(x => !x.IsDeleted && !string.IsNullOrWhiteSpace(x.NodeJson))
                         .OrderBy(x => x.CreatedAt)
                         .ThenBy(x => x.UpdatedAt)
                         .GroupBy(x => x.NodeId)
                         .Select(group => group.OrderByDescending(x => x.UpdatedAt).First()))
            {
                // Lets each NodeId add at most one node to the result.
                if (!seenNodeIds.Add(overlay.NodeId))
                {
                    continue;
                }

                NodeModel? node;
                try
                {
                    node = System.Text.Json.JsonSerializer.Deserialize<NodeModel>(overlay.NodeJson);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[CloudDatabaseService] Failed to deserialize node row {overlay.NodeId}: {ex.Message}");
                    continue;
                }

                if (node == null)
                {
                    continue;
                }

                // The row's layout columns override whatever layout the node JSON carried.
                ApplyOverlayLayout(node, overlay);
                nodes.Add(node);
            }

            return nodes;
        }

        /// <summary>
        /// Copies position, size and expansion state from the row onto the node. UpdatedAt only
        /// moves forward: a row stamped later than the node's JSON replaces it, and an earlier row
        /// leaves it unchanged.
        /// </summary>
        private static void ApplyOverlayLayout(NodeModel node, BoardNodeDto overlay)
        {
            node.PositionX = overlay.PositionX;
            node.PositionY = overlay.PositionY;
            node.PositionZ = overlay.PositionZ;
            node.Width = overlay.Width;
            node.Height = overlay.Height;
            node.IsExpanded = overlay.IsExpanded;
            node.OriginalHeight = overlay.OriginalHeight;

            if (overlay.UpdatedAt > node.UpdatedAt)
            {
                node.UpdatedAt = overlay.UpdatedAt;
            }
        }

        /// <summary>
        /// Sends the normalized node list as a JSON value in p_nodes to the
        /// replace_board_nodes_snapshot RPC. It reports true once that call returns, and false,
        /// after logging, on any exception.
        /// </summary>
        private async Task<bool> TryReplaceBoardNodeSnapshotAsync(Guid boardId, IReadOnlyList<NodeModel> nodes)
        {
            try
            {
                var persistedNodes = PrepareCloudNodesForPersistence(nodes);
                var payload = new Dictionary<string, object>
                {
                    ["p_board_id"] = boardId,
                    ["p_nodes"] = ToJsonElement(persistedNodes)
                };

                await ExecuteWithSessionRetryAsync(
                    () => _supabase.Rpc("replace_board_nodes_snapshot", payload),
                    "replace_board_nodes_snapshot",
                    requireSession: true,
                    sessionAlreadyPrepared: false);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[CloudDatabaseService] Failed to replace board node snapshot for {boardId}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A null input gives an empty list. Normalization is applied to each node's Clone()
        /// result, not directly to the node passed in.
        /// </summary>
        private static List<NodeModel> PrepareCloudNodesForPersistence(IEnumerable<NodeModel> nodes)
        {
            return (nodes ?? Enumerable.Empty<NodeModel>())
                .Select(node =>
                {
                    var persisted = node.Clone();
                    NormalizeCloudNodeForPersistence(persisted);
                    return persisted;
                })
                .ToList();
        }

        /// <summary>
        /// Leaves the node as it is unless it has an asset-backed content type, a non-blank
        /// Response and a Metadata "OriginalPath" starting with "assets/" (any case).
        /// </summary>
        private static void NormalizeCloudNodeForPersistence(NodeModel node)
        {
            if (!IsAssetBackedContentType(node.ContentType)
                || string.IsNullOrWhiteSpace(node.Response)
                || node.Metadata == null
                || !node.Metadata.TryGetValue("OriginalPath", out var originalPath)
                || string.IsNullOrWhiteSpace(originalPath)
                || !originalPath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A Response that is a URL-like value (http, https, blob: or data:) is swapped for the
            // stored asset path. For example, a "blob:" Response with OriginalPath "assets/a.png"
            // is saved as "assets/a.png". Any other Response is kept.
            if (node.Response.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || node.Response.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || node.Response.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                || node.Response.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                node.Response = originalPath;
            }
        }

        /// <summary>
        /// Compares after trimming and lower-casing, and null counts as empty. "Image/PNG" matches
        /// through "image", "pdf", "video" and "audio" match only exactly, and "video/mp4" matches
        /// by prefix. "application/pdf" does not match.
        /// </summary>
        private static bool IsAssetBackedContentType(string? contentType)
        {
            var normalized = (contentType ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized.Contains("image", StringComparison.Ordinal)
                || normalized == "pdf"
                || normalized == "video"
                || normalized == "audio")
            {
                return true;
            }

            return normalized.StartsWith("video/", StringComparison.Ordinal)
                   || normalized.StartsWith("audio/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns any value into a JsonElement by serializing it and parsing the text back.
        /// </summary>
        private static System.Text.Json.JsonElement ToJsonElement<T>(T value)
        {
            var json = System.Text.Json.JsonSerializer.Serialize(value);
            using var document = System.Text.Json.JsonDocument.Parse(json);
            // Clone detaches the element from the document, which is disposed when the method
            // returns.
            return document.RootElement.Clone();
        }

        /// <summary>
        /// Produces the node list as a JsonElement, as gzip bytes in Base64, as both byte counts,
        /// and as a lowercase hex SHA-256 of the uncompressed UTF-8 JSON, which is 64 characters.
        /// </summary>
        private static CompressedBoardSnapshotPayload CreateCompressedSnapshotPayload(IReadOnlyList<NodeModel> nodes)
        {
            var json = System.Text.Json.JsonSerializer.Serialize(nodes);
            var uncompressedBytes = System.Text.Encoding.UTF8.GetBytes(json);

            using var compressedStream = new MemoryStream();
            // The gzip stream is disposed at the end of this block so its remaining output is
            // written before ToArray. leaveOpen keeps the memory stream usable after that.
            using (var gzipStream = new GZipStream(compressedStream, CompressionLevel.Optimal, leaveOpen: true))
            {
                gzipStream.Write(uncompressedBytes, 0, uncompressedBytes.Length);
            }

            var compressedBytes = compressedStream.ToArray();
            using var document = System.Text.Json.JsonDocument.Parse(json);

            return new CompressedBoardSnapshotPayload
            {
                NodesElement = document.RootElement.Clone(),
                CompressedBase64 = Convert.ToBase64String(compressedBytes),
                UncompressedBytes = uncompressedBytes.Length,
                CompressedBytes = compressedBytes.Length,
                Hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(uncompressedBytes)).ToLowerInvariant()
            };
        }

        /// <summary>
        /// Reads an integer from an RPC body in any of several shapes. "42" and "\"42\"" parse
        /// directly, a JSON number is read as is, "[5]" gives 5, and "[{\"n\":7}]" gives the first
        /// numeric property, 7. Blank, unparsable or any other shape gives 0.
        /// </summary>
        private static int ParseRpcInteger(string? content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return 0;
            }

            if (int.TryParse(content.Trim().Trim('"'), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var directValue))
            {
                return directValue;
            }

            try
            {
                using var document = System.Text.Json.JsonDocument.Parse(content);
                var root = document.RootElement;
                if (root.ValueKind == System.Text.Json.JsonValueKind.Number && root.TryGetInt32(out var numericValue))
                {
                    return numericValue;
                }

                if (root.ValueKind == System.Text.Json.JsonValueKind.Array && root.GetArrayLength() > 0)
                {
                    var firstRow = root[0];
                    if (firstRow.ValueKind == System.Text.Json.JsonValueKind.Number && firstRow.TryGetInt32(out var firstNumericValue))
                    {
                        return firstNumericValue;
                    }

                    if (firstRow.ValueKind == System.Text.Json.JsonValueKind.Object)
                    {
                        foreach (var property in firstRow.EnumerateObject())
                        {
                            if (property.Value.ValueKind == System.Text.Json.JsonValueKind.Number
                                && property.Value.TryGetInt32(out var propertyNumericValue))
                            {
                                return propertyNumericValue;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// A result served from the cache does not call the RPC. A null RPC result is not cached,
        /// so the next call tries the RPC again.
        /// </summary>
        private async Task<AdminBasicCountsRpcRow?> GetAdminBasicCountsAsync(string operationName)
        {
            if (TryGetCachedAdminBasicCounts(out var cachedCounts))
            {
                return cachedCounts;
            }

            var counts = await ExecuteSingleRpcRowAsync<AdminBasicCountsRpcRow>(
                "admin_get_basic_counts",
                new Dictionary<string, object>(),
                operationName);
            if (counts != null)
            {
                CacheAdminBasicCounts(counts);
            }

            return counts;
        }

        /// <summary>
        /// A cached entry counts only while its age is under AdminBasicCountsCacheDuration. Callers
        /// always get a copy, so changing it cannot alter the cache.
        /// </summary>
        private bool TryGetCachedAdminBasicCounts(out AdminBasicCountsRpcRow? counts)
        {
            lock (_adminBasicCountsCacheGate)
            {
                if (_cachedAdminBasicCounts != null && DateTime.UtcNow - _cachedAdminBasicCountsAtUtc < AdminBasicCountsCacheDuration)
                {
                    counts = CloneAdminBasicCounts(_cachedAdminBasicCounts);
                    return true;
                }
            }

            counts = null;
            return false;
        }

        private void CacheAdminBasicCounts(AdminBasicCountsRpcRow counts)
        {
            lock (_adminBasicCountsCacheGate)
            {
                _cachedAdminBasicCounts = CloneAdminBasicCounts(counts);
                _cachedAdminBasicCountsAtUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Resetting the timestamp together with the value means no stale entry passes the age
        /// check.
        /// </summary>
        private void InvalidateAdminBasicCountsCache()
        {
            lock (_adminBasicCountsCacheGate)
            {
                _cachedAdminBasicCounts = null;
                _cachedAdminBasicCountsAtUtc = default;
            }
        }

        private static AdminBasicCountsRpcRow CloneAdminBasicCounts(AdminBasicCountsRpcRow source)
        {
            return new AdminBasicCountsRpcRow
            {
                TotalUsers = source.TotalUsers,
                LtdUsers = source.LtdUsers,
                TodaySignups = source.TodaySignups,
                TotalRevenue = source.TotalRevenue
            };
        }

        /// <summary>
        /// Each hours value has its own cache entry, and values below 1 are raised to 1. For
        /// example, hours 0 or -5 both use key 1 and send p_hours 1. Concurrent callers for the
        /// same key await one shared load, and that load runs with the operationName of the caller
        /// that started it.
        /// </summary>
        private async Task<AdminCreditTotalsRpcRow?> GetAdminCreditTotalsAsync(string operationName, int hours = 24)
        {
            var cacheKey = Math.Max(1, hours);
            if (TryGetCachedAdminCreditTotals(cacheKey, out var cachedTotals))
            {
                return cachedTotals;
            }

            Task<AdminCreditTotalsRpcRow?> loadTask;
            // The cache is checked again under the lock, because another caller may have stored
            // totals after the check above.
            lock (_adminCreditTotalsCacheGate)
            {
                if (_cachedAdminCreditTotalsByHours.TryGetValue(cacheKey, out var cachedEntry)
                    && DateTime.UtcNow - cachedEntry.CachedAtUtc < AdminCreditTotalsCacheDuration)
                {
                    return CloneAdminCreditTotals(cachedEntry.Totals);
                }

                if (_pendingAdminCreditTotalsLoadsByHours.TryGetValue(cacheKey, out var pendingLoad))
                {
                    loadTask = pendingLoad;
                }
                else
                {
                    loadTask = LoadAdminCreditTotalsAsync(operationName, cacheKey);
                    _pendingAdminCreditTotalsLoadsByHours[cacheKey] = loadTask;
                }
            }

            // An exception from the shared load reaches every caller awaiting it. The finally
            // block still clears the pending entry, so a later call starts a new load.
            try
            {
                var totals = await loadTask;
                if (totals != null)
                {
                    CacheAdminCreditTotals(cacheKey, totals);
                    return CloneAdminCreditTotals(totals);
                }

                return null;
            }
            finally
            {
                lock (_adminCreditTotalsCacheGate)
                {
                    // Only this task's own entry is removed. If an invalidation cleared this load
                    // and a newer load was registered, that newer one stays in place.
                    if (_pendingAdminCreditTotalsLoadsByHours.TryGetValue(cacheKey, out var currentLoad) && ReferenceEquals(currentLoad, loadTask))
                    {
                        _pendingAdminCreditTotalsLoadsByHours.Remove(cacheKey);
                    }
                }
            }
        }

        private Task<AdminCreditTotalsRpcRow?> LoadAdminCreditTotalsAsync(string operationName, int hours)
        {
            return ExecuteSingleRpcRowAsync<AdminCreditTotalsRpcRow>(
                "admin_get_credit_totals",
                new Dictionary<string, object> { ["p_hours"] = hours },
                operationName);
        }

        private bool TryGetCachedAdminCreditTotals(int hours, out AdminCreditTotalsRpcRow? totals)
        {
            lock (_adminCreditTotalsCacheGate)
            {
                if (_cachedAdminCreditTotalsByHours.TryGetValue(hours, out var cachedEntry)
                    && DateTime.UtcNow - cachedEntry.CachedAtUtc < AdminCreditTotalsCacheDuration)
                {
                    totals = CloneAdminCreditTotals(cachedEntry.Totals);
                    return true;
                }
            }

            totals = null;
            return false;
        }

        private void CacheAdminCreditTotals(int hours, AdminCreditTotalsRpcRow totals)
        {
            lock (_adminCreditTotalsCacheGate)
            {
                _cachedAdminCreditTotalsByHours[hours] = (CloneAdminCreditTotals(totals), DateTime.UtcNow);
            }
        }

        /// <summary>
        /// Clears stored totals and forgets pending loads, so the next request for any window
        /// starts a new load.
        /// </summary>
        private void InvalidateAdminCreditTotalsCache()
        {
            lock (_adminCreditTotalsCacheGate)
            {
                _cachedAdminCreditTotalsByHours.Clear();
                _pendingAdminCreditTotalsLoadsByHours.Clear();
            }
        }

        private static AdminCreditTotalsRpcRow CloneAdminCreditTotals(AdminCreditTotalsRpcRow source)
        {
            return new AdminCreditTotalsRpcRow
            {
                TotalCreditBalance = source.TotalCreditBalance,
                TodayCreditsGranted = source.TodayCreditsGranted,
                TodayCreditsSpent = source.TodayCreditsSpent,
                WebhookFailedCount = source.WebhookFailedCount
            };
        }

        /// <summary>
        /// Returns the first row from ExecuteRpcRowsAsync, or the default of T when no rows come
        /// back.
        /// </summary>
        private async Task<T?> ExecuteSingleRpcRowAsync<T>(
            string functionName,
            Dictionary<string, object?> payload,
            string? operationName = null,
            bool sessionAlreadyPrepared = false,
            bool allowReauthRetry = true)
        {
            var rows = await ExecuteRpcRowsAsync<T>(functionName, payload, operationName, sessionAlreadyPrepared, allowReauthRetry);
            return rows.FirstOrDefault();
        }

        private async Task<List<T>> ExecuteRpcRowsAsync<T>(
            string functionName,
            Dictionary<string, object?> payload,
            string? operationName = null,
            bool sessionAlreadyPrepared = false,
            bool allowReauthRetry = true)
        {
            // Without an operation name the log lines name the RPC itself.
            var response = await ExecuteWithSessionRetryAsync(
                () => _supabase.Rpc(functionName, payload),
                operationName ?? functionName,
                requireSession: true,
                sessionAlreadyPrepared,
                allowMutation: allowReauthRetry);

            // The raw body is parsed here by DeserializeRpcRows.
            return DeserializeRpcRows<T>(response.Content);
        }

        /// <summary>
        /// A blank body returns the default of T. Otherwise the whole body is deserialized as T
        /// with RpcJsonOptions.
        /// </summary>
        private async Task<T?> ExecuteRpcScalarAsync<T>(
            string functionName,
            Dictionary<string, object> payload,
            string operationName,
            bool sessionAlreadyPrepared = false)
        {
            var response = await ExecuteWithSessionRetryAsync(
                () => _supabase.Rpc(functionName, payload),
                operationName,
                requireSession: true,
                sessionAlreadyPrepared);

            if (string.IsNullOrWhiteSpace(response.Content))
            {
                return default;
            }

            return System.Text.Json.JsonSerializer.Deserialize<T>(response.Content, RpcJsonOptions);
        }

        /// <summary>
        /// A JSON array becomes a list, a single object becomes a one-item list (empty if it
        /// deserializes to null), and a bare scalar, null or blank body becomes an empty list.
        /// Malformed JSON throws from JsonDocument.Parse, because this method does not catch it.
        /// </summary>
        private static List<T> DeserializeRpcRows<T>(string? content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return new List<T>();
            }

            using var document = System.Text.Json.JsonDocument.Parse(content);
            return document.RootElement.ValueKind switch
            {
                System.Text.Json.JsonValueKind.Array => System.Text.Json.JsonSerializer.Deserialize<List<T>>(content, RpcJsonOptions) ?? new List<T>(),
                System.Text.Json.JsonValueKind.Object => new List<T?> { System.Text.Json.JsonSerializer.Deserialize<T>(content, RpcJsonOptions) }
                    .Where(item => item != null)
                    .ToList()!,
                _ => new List<T>()
            };
        }
    }
}
