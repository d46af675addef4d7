/*
 * Loads one board by id, trying a single RPC snapshot first and falling back to REST reads. The
 * fallback fetches the board's metadata row, then its nodes, and reads nodes through the legacy
 * loader only if none come back. Each path logs its mode, node count and timings to the console.
 * Null means the session could not be prepared, the metadata read hit an expired token, or no
 * board row exists.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models.Supabase;
using ZalvoTo.Core.Interfaces;
using Newtonsoft.Json;
using Supabase;
using Microsoft.EntityFrameworkCore;
using Supabase.Gotrue;
using Supabase.Postgrest.Requests;
using Supabase.Postgrest.Responses;
using Supabase.Realtime.Interfaces;
using System.Threading.Channels;
using System.IO.Compression;
using Microsoft.JSInterop;
using Supabase.Postgrest.Interfaces;

namespace ZalvoTo.Web.Services
{
    public partial class CloudDatabaseService : IDatabaseService
    {
        public async Task<BoardModel?> LoadBoardAsync(Guid boardId)
        {
            var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // A false result from session preparation ends the load with null before any query
            // runs.
            if (!await EnsureSessionPreparedAsync(true))
            {
                return null;
            }

            // A non-null snapshot is returned as it is; null sends control to the REST fallback
            // below.
            var rpcSnapshot = await TryLoadBoardSnapshotViaRpcAsync(boardId);
            if (rpcSnapshot != null)
            {
                Console.WriteLine($"[CloudDatabaseService] LoadBoardAsync: mode=rpc nodes={rpcSnapshot.Nodes.Count} total={totalStopwatch.ElapsedMilliseconds}ms");
                return rpcSnapshot;
            }

            var metadataStopwatch = System.Diagnostics.Stopwatch.StartNew();
            ModeledResponse<BoardDto> metadataResponse;
            // Only exceptions accepted by IsExpiredJwtException are caught, so any other failure
            // of the metadata query propagates to the caller.
            try
            {
                metadataResponse = await _supabase
                    .From<BoardDto>()
                    .Select(BoardMetadataSelectColumns)
                    .Where(x => x.Id == boardId)
                    .Limit(1)
                    .Get();

                metadataStopwatch.Stop();
            }
            catch (Exception ex) when (IsExpiredJwtException(ex))
            {
                Console.WriteLine($"[CloudDatabaseService] LoadBoardAsync auth error: {ex.Message}");
                return null;
            }

            // Grouping by Id and keeping the row with the latest UpdatedAt picks one board, and an
            // empty response yields null.
            var dto = metadataResponse.Models
                .GroupBy(dto => dto.Id)
                .Select(group => group.OrderByDescending(dto => dto.UpdatedAt).First())
                .FirstOrDefault();
            if (dto == null)
            {
                return null;
            }

            var nodesStopwatch = System.Diagnostics.Stopwatch.StartNew();
            var nodes = await LoadBoardNodesAsync(dto.Id, true);
            nodesStopwatch.Stop();

            // The timer wraps the check as well as the call, so legacyFallback logs close to 0ms
            // when the legacy read is skipped.
            var fallbackStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The legacy result replaces the empty list even when it is also empty.
            if (nodes.Count == 0)
            {
                nodes = await LoadLegacyBoardNodesAsync(dto.Id, true);
            }
            fallbackStopwatch.Stop();

            var result = new BoardModel
            {
                Id = dto.Id,
                UserId = dto.UserId,
                Title = dto.Title,
                Description = dto.Description,
                Nodes = nodes,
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
            };
            Console.WriteLine($"[CloudDatabaseService] LoadBoardAsync: mode=rest-fallback nodes={result.Nodes.Count} metadata={metadataStopwatch.ElapsedMilliseconds}ms nodesRead={nodesStopwatch.ElapsedMilliseconds}ms legacyFallback={fallbackStopwatch.ElapsedMilliseconds}ms total={totalStopwatch.ElapsedMilliseconds}ms");
            return result;
        }
    }
}
