/*
 * This partial MindMap component loads a board into the JavaScript canvas and takes files that
 * JavaScript streams back to it. OnBoardLoadedHandler resets the JS board and restores the camera.
 * It re-registers chunked text files and recovers asset references, then sends upper-layer nodes
 * nearest the camera first, and finally starts image loading in the background. It stamps each
 * load with a version from _boardLoadRenderVersion and checks for staleness after each await, so a
 * newer load can supersede an older one. The three JSInvokable ingest methods read streamed text
 * or image data and store it through StateService. They push previews to JS, and text longer than
 * 2000 characters is also handed to RagService in the background.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages;

public partial class MindMap : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The caller cannot await an async void handler, so this body catches its own exceptions. The
    /// staleness checks, rather than cancellation, stop a load that a newer call has overtaken.
    /// </summary>
    private async void OnBoardLoadedHandler(BoardModel board)
    {
        // A null board gives Guid.Empty and a node count of zero, so the check below returns
        // before any JS call or state change.
        var targetBoardId = board?.Id ?? Guid.Empty;
        var boardNodeCount = board?.Nodes?.Count ?? 0;
        // Each call takes the next version atomically. For example, load A gets 5 and a later load
        // B gets 6; from then on, A's checks pass version 5 and B's pass version 6 to
        // IsStaleBoardLoad and IsBoardLoadCurrent.
        var loadVersion = Interlocked.Increment(ref _boardLoadRenderVersion);
        var totalStopwatch = global::System.Diagnostics.Stopwatch.StartNew();
        long jsTransferElapsedMs = 0;

        Console.WriteLine($"[OnBoardLoadedHandler] Board loaded: {board?.Title}, Nodes: {boardNodeCount}, Version: {loadVersion}");

        // This return happens before _isBoardLoading is set, so an empty id leaves the loading
        // flag untouched.
        if (targetBoardId == Guid.Empty)
        {
            Console.WriteLine("[OnBoardLoadedHandler] Skipping board load because board id is empty.");
            return;
        }

        // _isBoardLoading is cleared only in the finally, and only when this load is still
        // current, so a superseded load never clears the flag of the load that replaced it.
        // loadingStateSet records that JS shows a loading state the finally must turn off.
        var resetApplied = false;
        _isBoardLoading = true;
        var loadingStateSet = false;
        try
        {
            await LogStartupTimingAsync("mindcanvas-board-load-start", new
            {
                boardId = targetBoardId.ToString(),
                nodeCount = boardNodeCount
            });

            await LogStartupTimingAsync("mindcanvas-board-js-load-start", new
            {
                boardId = targetBoardId.ToString(),
                nodeCount = boardNodeCount
            });

            // Every await can let another board load begin, so the version is checked again after
            // each group of JS calls.
            if (IsStaleBoardLoad(targetBoardId, loadVersion, "after startup timing"))
            {
                return;
            }

            // 新しいボードのレンダリング前に JS 側のノードと接続線をクリア
            if (IsStaleBoardLoad(targetBoardId, loadVersion, "before resetBoard"))
            {
                return;
            }

            try
            {
                try
                {
                    // If forceResetBoard throws, the fallback first sets the active board id and
                    // then calls resetBoard. Both return false when JS treats this board as stale.
                    resetApplied = await JS.InvokeAsync<bool>("mindMap.forceResetBoard", targetBoardId.ToString());
                    Console.WriteLine("[OnBoardLoadedHandler] JS forceResetBoard called.");
                }
                catch (Exception forceResetEx)
                {
                    Console.WriteLine($"[OnBoardLoadedHandler] JS forceResetBoard unavailable. Falling back to resetBoard: {forceResetEx.Message}");
                    await JS.InvokeVoidAsync("mindMap.setActiveBoardId", targetBoardId.ToString());
                    resetApplied = await JS.InvokeAsync<bool>("mindMap.resetBoard", targetBoardId.ToString());
                }

                if (!resetApplied)
                {
                    Console.WriteLine($"[OnBoardLoadedHandler] JS resetBoard skipped stale board {targetBoardId}.");
                    // Returning here still runs the finally. loadingStateSet is false, so only the
                    // completion steps for a current load run there.
                    return;
                }

                // The opened board's own saved view (the board left has saved its view before
                // this load); a board without one (Z of zero) gets the canvas's default view.
                await JS.InvokeVoidAsync("mindMap.setCameraState",
                    StateService.LastLoadedCameraX, StateService.LastLoadedCameraY, StateService.LastLoadedCameraZ,
                    StateService.LastLoadedCursorX, StateService.LastLoadedCursorY);
            }
            catch (Exception ex)
            {
                // A failed reset or camera call is only logged; the load carries on and still adds
                // nodes.
                Console.WriteLine($"[OnBoardLoadedHandler] Failed to reset JS board: {ex.Message}");
            }

            if (IsStaleBoardLoad(targetBoardId, loadVersion, "after resetBoard"))
            {
                return;
            }

            // The set is rebuilt below from the upper-layer nodes, so ids from the previous board
            // do not linger.
            renderedNodeIds.Clear();
            Console.WriteLine("[OnBoardLoadedHandler] renderedNodeIds cleared.");

            // Re-register any chunked text nodes with their persisted file paths
            // This allows lazy chunk loading to work after app restart
            if (TextChunkService != null && board?.Nodes != null)
            {
                // Only chunked nodes that have a stored source path qualify. They register
                // concurrently, and each one catches its own error, so one failure does not stop
                // the others. A missing file is only logged.
                var chunkedNodes = board.Nodes.Where(n => n.IsChunkedText && !string.IsNullOrEmpty(n.SourceFilePath));
                await Task.WhenAll(chunkedNodes.Select(async node =>
                {
                    try
                    {
                        if (File.Exists(node.SourceFilePath))
                        {
                            await TextChunkService.RegisterFileAsync(node.Id.ToString(), node.SourceFilePath!);
                            Console.WriteLine($"[MindMap] Re-registered chunked text node: {node.Id} from {node.SourceFilePath}");
                        }
                        else
                        {
                            Console.WriteLine($"[MindMap] Warning: Chunked text source file not found: {node.SourceFilePath}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[MindMap] Failed to re-register chunked node {node.Id}: {ex.Message}");
                    }
                }));
            }

            if (IsStaleBoardLoad(targetBoardId, loadVersion, "after chunk registration"))
            {
                return;
            }
            
            // A positive count of recovered nodes schedules a save, so the corrected references
            // reach storage.
            var recoveredAssetNodes = await RecoverBoardAssetReferencesAsync(board?.Nodes);
            if (recoveredAssetNodes > 0)
            {
                Console.WriteLine($"[OnBoardLoadedHandler] Recovered {recoveredAssetNodes} asset-backed nodes before JS load.");
                ScheduleMissingAssetBoardSave();
            }

            // JS/WebViewがまだ準備中でも、ボードを即表示してから画像をバックグラウンド復元する。
            Console.WriteLine($"[OnBoardLoadedHandler] BridgeService: {(BridgeService != null ? "injected" : "null")}, IsConnected: {BridgeService?.IsConnected}");
            Console.WriteLine("[OnBoardLoadedHandler] Image restoration deferred to background loading...");

            if (board?.Nodes != null && board.Nodes.Count > 0)
            {
                foreach (var node in board.Nodes)
                {
                    // In the native app, asset-backed nodes whose Response starts with
                    // AssetsPrefix are flagged as loading before they are converted and sent to JS
                    // below. IngestImageStream stores paths with this same prefix.
                    if (AppEnv.IsNativeApp
                        && IsAssetBackedNodeType(node.ContentType)
                        && !string.IsNullOrEmpty(node.Response)
                        && node.Response.StartsWith(AssetsPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        node.IsLoading = true;
                    }
                }
            }

            Console.WriteLine("[OnBoardLoadedHandler] Skipping Blazor template rendering (will render async after JS load)...");

            if (board?.Nodes != null && board.Nodes.Count > 0)
            {
                var jsAddStopwatch = global::System.Diagnostics.Stopwatch.StartNew();
                Console.WriteLine($"[OnBoardLoadedHandler] Adding {board.Nodes.Count} nodes directly to JS...");
                // Only nodes that CanvasLayerPolicy puts on the upper layer are recorded and sent
                // here; the rest never reach addNodesForBoard.
                foreach (var n in board.Nodes.Where(static node =>
                    CanvasLayerPolicy.UsesUpperLayer(node)))
                {
                    renderedNodeIds.Add(n.Id);
                }
                // The flag is set only after the JS call returns, so the finally clears a loading
                // state that was actually applied.
                await JS.InvokeVoidAsync("mindMap.setLoadingForBoard", targetBoardId.ToString(), true);
                loadingStateSet = true;

                // The camera position is copied into locals for the ordering lambda below.
                var cameraX = StateService.LastLoadedCameraX;
                var cameraY = StateService.LastLoadedCameraY;
                // Nodes are sorted by squared distance from the camera, which orders the same way
                // as true distance but needs no square root. With the camera at (0,0), a node at
                // (3,4) scores 25 and goes before a node at (10,0), which scores 100.
                var orderedNodes = board.Nodes
                    .Where(static node => CanvasLayerPolicy.UsesUpperLayer(node))
                    .OrderBy(node =>
                    {
                        var dx = node.PositionX - cameraX;
                        var dy = node.PositionY - cameraY;
                        return dx * dx + dy * dy;
                    })
                    .ToList();
                var chunkTimes = new List<(int Chunk, int Count, long Ms)>();
                // The first batch holds at most 150 nodes and everything else goes in one second
                // batch. For example, 400 nodes give batches of 150 and 250, 100 nodes give a
                // single batch, and zero nodes give none.
                const int firstBatchSize = 150;

                var batches = new List<List<NodeModel>>();
                if (orderedNodes.Count > 0)
                {
                    var firstCount = Math.Min(firstBatchSize, orderedNodes.Count);
                    batches.Add(orderedNodes.GetRange(0, firstCount));
                    var remainingCount = orderedNodes.Count - firstCount;
                    if (remainingCount > 0)
                    {
                        batches.Add(orderedNodes.GetRange(firstCount, remainingCount));
                    }
                }
                var totalTransferred = 0;

                for (var batchIndex = 0; batchIndex < batches.Count; batchIndex++)
                {
                    var chunkNum = batchIndex + 1;
                    var batch = batches[batchIndex];
                    // A newer load stops the loop before more nodes are sent for a board that is
                    // no longer wanted.
                    if (IsStaleBoardLoad(targetBoardId, loadVersion, $"before addNodes chunk {chunkNum}"))
                    {
                        return;
                    }

                    var chunk = ConvertNodesToJsObjects(batch);

                    var chunkStopwatch = global::System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        // A failed batch is logged and the loop moves on; its count is still added
                        // to totalTransferred.
                        await JS.InvokeVoidAsync("mindMap.addNodesForBoard", targetBoardId.ToString(), chunk);
                    }
                    catch (Exception batchEx)
                    {
                        Console.WriteLine($"[OnBoardLoadedHandler] Failed to add nodes chunk: {batchEx.Message}");
                    }

                    chunkStopwatch.Stop();
                    chunkTimes.Add((chunkNum, chunk.Count, chunkStopwatch.ElapsedMilliseconds));

                    totalTransferred += chunk.Count;
                    if (chunkNum == 1)
                    {
                        // Despite its name, remainingChunks is a node count. With 400 ordered
                        // nodes it is 400 - 150 = 250.
                        await LogStartupTimingAsync("mindcanvas-first-batch-added", new
                        {
                            boardId = targetBoardId.ToString(),
                            chunk = chunk.Count,
                            remainingChunks = Math.Max(0, orderedNodes.Count - totalTransferred),
                            ms = chunkStopwatch.ElapsedMilliseconds
                        });

                        // The interactive mark is logged only while this load is still current.
                        if (IsBoardLoadCurrent(targetBoardId, loadVersion))
                        {
                            var remainingChunks = Math.Max(0, orderedNodes.Count - totalTransferred);
                            await LogStartupTimingAsync("mindcanvas-interactive", new
                            {
                                boardId = targetBoardId.ToString(),
                                title = board?.Title,
                                transferredNodeCount = totalTransferred,
                                remainingNodeCount = remainingChunks,
                                ms = chunkStopwatch.ElapsedMilliseconds
                            });
                        }
                    }

                    if (IsStaleBoardLoad(targetBoardId, loadVersion, $"after addNodes chunk {chunkNum}"))
                    {
                        return;
                    }
                }

                jsAddStopwatch.Stop();
                // This time covers everything from the start of this block, including the loading
                // call, the sort and the batching, not just the addNodes calls.
                jsTransferElapsedMs = jsAddStopwatch.ElapsedMilliseconds;

                // Timing output for C# → JS transfer
                Console.WriteLine($"[⏱️ Timing] C# → JS node transfer:");
                foreach (var (chunk, count, ms) in chunkTimes)
                {
                    Console.WriteLine($"  • Chunk {chunk}: {count} nodes → {ms}ms");
                }
                // The total uses every board node, including nodes not sent because they are not
                // on the upper layer.
                Console.WriteLine($"  • TOTAL: {board.Nodes.Count} nodes in {jsAddStopwatch.ElapsedMilliseconds}ms");


                Console.WriteLine($"[OnBoardLoadedHandler] Added {board.Nodes.Count} nodes to JS in {jsAddStopwatch.ElapsedMilliseconds}ms, renderedNodeIds count: {renderedNodeIds.Count}");
                
                if (IsStaleBoardLoad(targetBoardId, loadVersion, "before setLoading false"))
                {
                    return;
                }

                // Clearing loadingStateSet after this call stops the finally from sending the same
                // reset a second time.
                await JS.InvokeVoidAsync("mindMap.setLoadingForBoard", targetBoardId.ToString(), false);
                loadingStateSet = false;

                if (!IsStaleBoardLoad(targetBoardId, loadVersion, "before image background load"))
                {
                    // Images load after the nodes are placed, in the same camera-distance order.
                    // The board id and version go along so that background loading can tell when
                    // it is stale.
                    LoadImagesInBackground(orderedNodes, targetBoardId, loadVersion);
                }
            }
            else if (!IsStaleBoardLoad(targetBoardId, loadVersion, "before empty board loading reset"))
            {
                // This branch runs when the board has no nodes. It only clears the JS loading
                // state, and only if no newer load has started.
                await JS.InvokeVoidAsync("mindMap.setLoadingForBoard", targetBoardId.ToString(), false);
                loadingStateSet = false;
                Console.WriteLine("[OnBoardLoadedHandler] Empty board loaded; JS loading state cleared.");
            }

            // The newsletter check runs detached on the thread pool and is not awaited. It starts
            // only if the load reaches this point without returning early.
            _ = Task.Run(CheckNewsletterFlagAndGenerateAsync);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[OnBoardLoadedHandler] Unexpected error: {ex.Message}");
        }
        finally
        {
            // The finally runs on every early return. It turns off a loading state that was left
            // on, for example after a stale check between the two setLoadingForBoard calls.
            if (loadingStateSet)
            {
                try
                {
                    await JS.InvokeVoidAsync("mindMap.setLoadingForBoard", targetBoardId.ToString(), false);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[OnBoardLoadedHandler] Failed to reset loading state: {ex.Message}");
                }
            }

            // Only the current load clears _isBoardLoading and tells JS the load is complete.
            if (IsBoardLoadCurrent(targetBoardId, loadVersion))
            {
                _isBoardLoading = false;
                try
                {
                    // The returned bool is ignored. Newsletter availability is refreshed only if
                    // the load is still current after this await.
                    await JS.InvokeAsync<bool>("mindMap.markBoardLoadCompleteForBoard", targetBoardId.ToString());
                    if (IsBoardLoadCurrent(targetBoardId, loadVersion))
                    {
                        await RefreshNewsletterAvailabilityAsync();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[OnBoardLoadedHandler] Failed to mark board load complete: {ex.Message}");
                }
            }

            totalStopwatch.Stop();
            Console.WriteLine($"[OnBoardLoadedHandler] Board loading complete. Total time: {totalStopwatch.ElapsedMilliseconds}ms");

            if (IsBoardLoadCurrent(targetBoardId, loadVersion))
            {
                // A superseded load logs no completion timing, so only the latest load's numbers
                // are reported.
                await LogStartupTimingAsync("mindcanvas-board-js-load-complete", new
                {
                    boardId = targetBoardId.ToString(),
                    title = board?.Title,
                    nodeCount = boardNodeCount,
                    ms = totalStopwatch.ElapsedMilliseconds,
                    jsTransferMs = jsTransferElapsedMs
                });

                // The first current load to finish sets the flag, and later loads skip the ready
                // timing.
                if (!_startupCanvasReadyLogged)
                {
                    _startupCanvasReadyLogged = true;
                    await LogMindCanvasReadyTimingAsync(new
                    {
                        boardId = targetBoardId.ToString(),
                        title = board?.Title,
                        nodeCount = boardNodeCount,
                        ms = totalStopwatch.ElapsedMilliseconds,
                        jsTransferMs = jsTransferElapsedMs
                    });
                }
            }
        }
    }

    /// <summary>
    /// This sends a named timing mark with optional details to JS and swallows any failure, so
    /// timing can never break the caller.
    /// </summary>
    private async Task LogStartupTimingAsync(string stage, object? details = null)
    {
        try
        {
            await JS.InvokeVoidAsync("zalvoToStartupTiming.mark", stage, details);
        }
        catch
        {
            // 起動計測ログはトーストや JS 配信へ進めない
        }
    }

    /// <summary>
    /// This logs canvas-ready timing to JS and swallows every exception, so diagnostics never
    /// interrupt the load.
    /// </summary>
    private async Task LogMindCanvasReadyTimingAsync(object? details = null)
    {
        try
        {
            await JS.InvokeVoidAsync("zalvoToStartupTiming.logMindCanvasReady", details);
        }
        catch
        {
            // MindCanvas ready logging is diagnostic only.
        }
    }

    /// <summary>
    /// JS calls this with a streamed text file. It reads up to 100 MB as UTF-8 and stores the full
    /// text in StateService. JS gets only a preview of at most 5000 characters, and content over
    /// 2000 characters is also sent to RAG in the background.
    /// </summary>
    [JSInvokable("IngestFileStreamDirectly")]
    public async Task IngestFileStreamDirectly(IJSStreamReference streamRef, string nodeId, string fileName)
    {
        Console.WriteLine($"[C#] Received text file stream: {fileName} (Node: {nodeId})");
        try
        {
            // 100 MB limit
            await using var stream = await streamRef.OpenReadStreamAsync(100 * 1024 * 1024);
            using var reader = new global::System.IO.StreamReader(stream, global::System.Text.Encoding.UTF8);

            // Efficiently read all text
            string fullContent = await reader.ReadToEndAsync();

            // Update State
            StateService.UpdateNodeContent(nodeId, fullContent);

            // Send Preview to JS
            const int previewLimit = 5000;
            // A 12,345-character file sends its first 5000 characters plus a note giving the total
            // of 12,345 characters. A 4,000-character file is sent whole.
            string previewContent = fullContent.Length <= previewLimit
                ? fullContent
                : fullContent.Substring(0, previewLimit) + $"\n\n... (UI truncated; total {fullContent.Length:N0} chars) ...";

            await JS.InvokeVoidAsync("mindMap.updateNodeContent", nodeId, previewContent);
            Console.WriteLine($"[C#] File processed: total {fullContent.Length:N0} chars, sent {previewContent.Length:N0} chars to view.");

            // Start RAG Ingestion in Background
            if (fullContent.Length > 2000)
            {
                // Run on background thread to prevent UI blocking
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The board id is read when the task runs, not when the file arrived. If
                        // no board is set, Guid.Empty is used.
                        var currentBoardId = StateService.CurrentBoardId ?? Guid.Empty;
                        if (!Guid.TryParse(nodeId, out var parsedNodeId))
                        {
                            Console.WriteLine($"[RAG] Invalid nodeId for ingestion: {nodeId}");
                            return;
                        }

                        // A temporary node carries only the id, the full text, and the file name
                        // as its prompt, which is what the ingestion call receives.
                        var node = new NodeModel
                        {
                            Id = parsedNodeId,
                            Response = fullContent,
                            Prompt = fileName, // fileName as title
                            IsAiEnabled = true // Assume ingestion means it's active
                        };
                        await RagService.IngestNodeAsync(node, currentBoardId);
                        Console.WriteLine($"[RAG] '{fileName}' (length: {fullContent.Length}) stored in vector DB.");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[RAG] Ingestion failed: {ex.Message}");
                    }
                });
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[MindMap] Stream Error: {ex.Message}");
            // Report error back to JS
            var errorMsg = $"❌ **Error reading file:** {ex.Message}";
            // On failure, the error text replaces the node's content in both state and JS.
            StateService.UpdateNodeContent(nodeId, errorMsg);
            await JS.InvokeVoidAsync("mindMap.updateNodeContent", nodeId, errorMsg);
        }
        finally
        {
            // The stream reference is disposed on every path through the try.
            if (streamRef != null)
            {
                await streamRef.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// This reads several streamed text files concurrently, applies all contents to state in one
    /// call, sends all previews to JS in one call, and then ingests large files into RAG one after
    /// another in the background.
    /// </summary>
    [JSInvokable("IngestMultipleTextFilesDirectly")]
    public async Task IngestMultipleTextFilesDirectly(TextFileStreamDto[] files)
    {
        if (files == null || files.Length == 0) return;

        Console.WriteLine($"[C#] 📥 Batch processing {files.Length} text files...");
        var stopwatch = global::System.Diagnostics.Stopwatch.StartNew();

        // Phase 1: Read all files in parallel
        var readTasks = files.Select(async fileDto =>
        {
            try
            {
                await using var stream = await fileDto.StreamRef.OpenReadStreamAsync(100 * 1024 * 1024);
                using var reader = new global::System.IO.StreamReader(stream, global::System.Text.Encoding.UTF8);
                string fullContent = await reader.ReadToEndAsync();
                
                // Prepare preview
                const int previewLimit = 5000;
                string previewContent = fullContent.Length <= previewLimit
                    ? fullContent
                    : fullContent.Substring(0, previewLimit) + $"\n\n... (UI truncated; total {fullContent.Length:N0} chars) ...";

                // Each read returns a tuple. A failed read still produces one, with the error text
                // as both content and preview, so that error text is stored like ordinary content.
                return (fileDto.NodeId, FullContent: fullContent, PreviewContent: previewContent, fileDto.FileName, Success: true);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[MindMap] Stream Error for {fileDto.FileName}: {ex.Message}");
                return (fileDto.NodeId, FullContent: $"❌ **Error reading file:** {ex.Message}", PreviewContent: $"❌ **Error reading file:** {ex.Message}", fileDto.FileName, Success: false);
            }
            finally
            {
                // Each file's stream is disposed in its own finally, whether or not its read
                // succeeded.
                await fileDto.StreamRef.DisposeAsync();
            }
        });

        var results = await Task.WhenAll(readTasks);
        
        var readTime = stopwatch.ElapsedMilliseconds;
        Console.WriteLine($"[C#] 📖 Read {results.Length} files in {readTime}ms");

        // Phase 2: Batch update state and JS
        var contentUpdates = new List<(Guid NodeId, string Content, string FileName)>();
        var jsUpdates = new List<(string NodeId, string Preview)>();
        
        foreach (var (nodeId, fullContent, previewContent, fileName, success) in results)
        {
            // Entries whose node id is not a GUID are dropped from both the state updates and the
            // JS updates.
            if (Guid.TryParse(nodeId, out var parsedNodeId))
            {
                contentUpdates.Add((parsedNodeId, fullContent, fileName));
                jsUpdates.Add((nodeId, previewContent));
            }
        }

        // Batch update state service
        await StateService.UpdateMultipleTextNodeContents(
            contentUpdates.Select(x => (x.NodeId, x.Content)).ToList()
        );
        
        var stateTime = stopwatch.ElapsedMilliseconds;
        Console.WriteLine($"[C#] 📝 State updated in {stateTime - readTime}ms");

        // Batch update JS (if available)
        if (jsUpdates.Count > 0)
        {
            try
            {
                // Serialize to JSON string first to avoid marshalling issues
                var jsonData = global::System.Text.Json.JsonSerializer.Serialize(
                    jsUpdates.Select(x => new { nodeId = x.NodeId, preview = x.Preview }).ToArray()
                );
                
                // The previews go to JS as one JSON array of nodeId and preview pairs.
                await JS.InvokeVoidAsync("mindMap.updateMultipleTextContentsJson", jsonData);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[C#] JS batch update failed, falling back to individual updates: {ex.Message}");
                // Fallback: individual updates
                foreach (var (nodeId, preview) in jsUpdates)
                {
                    // The fallback sends one call per node. An exception here is not caught and
                    // leaves the method before the background ingestion starts.
                    await JS.InvokeVoidAsync("mindMap.updateNodeContent", nodeId, preview);
                }
            }
        }

        stopwatch.Stop();
        Console.WriteLine($"[C#] ✅ Batch text processing complete. Total time: {stopwatch.ElapsedMilliseconds}ms for {files.Length} files");

        // Background RAG ingestion for large files only
        _ = Task.Run(async () =>
        {
            // Files are ingested one at a time, each with its own catch, so one failure does not
            // stop the rest. A 1,500-character file is skipped.
            foreach (var (nodeId, content, fileName) in contentUpdates)
            {
                if (content.Length > 2000)
                {
                    try
                    {
                        var currentBoardId = StateService.CurrentBoardId ?? Guid.Empty;
                        var tempNode = new NodeModel
                        {
                            Id = nodeId,
                            Response = content,
                            Prompt = fileName,
                            IsAiEnabled = true
                        };
                        await RagService.IngestNodeAsync(tempNode, currentBoardId);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[RAG] Ingestion failed for {fileName}: {ex.Message}");
                    }
                }
            }
        });
    }

    /// <summary>
    /// JS calls this with an image stream. It saves the image under a new GUID file name in a temp
    /// asset folder, asks JS for a blob URL from the saved file, and records the URL, the size and
    /// the file paths on the node.
    /// </summary>
    [JSInvokable("IngestImageStream")]
    public async Task IngestImageStream(IJSStreamReference streamRef, string nodeId, string fileName, int width, int height)
    {
        Console.WriteLine($"[C#] Received image stream: {fileName} (Node: {nodeId})");

        // An invalid id returns before the try, so the finally and its stream disposal do not run
        // for this case.
        if (!Guid.TryParse(nodeId, out var parsedId))
        {
            Console.WriteLine($"[MindMap] Invalid nodeId received for image stream: {nodeId}");
            return;
        }

        try
        {
            // 1. Resolve Target Path
            var assetFolder = Path.Combine(Path.GetTempPath(), "ZalvoTo_Assets");
            if (!Directory.Exists(assetFolder))
            {
                Directory.CreateDirectory(assetFolder);
            }

            // 2. Generate Unique Filename & Full Path
            var extension = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension))
                extension = ".png";

            // The lower-cased extension picks the MIME type, so ".JPG" maps to image/jpeg. Any
            // other extension, such as ".bmp", falls back to image/png. The stored file name keeps
            // the extension exactly as given.
            var mimeType = extension.ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                _ => "image/png"
            };

            var storedFileName = $"{Guid.NewGuid()}{extension}";
            var fullPath = Path.Combine(assetFolder, storedFileName);

            // 3. Stream and Save to Disk
            const long maxAllowedSize = 20 * 1024 * 1024; // 20 MB limit
            // The stream is limited to 20 MB; a read that goes past the limit fails and ends up in
            // the catch.
            await using var uploadStream = await streamRef.OpenReadStreamAsync(maxAllowedSize);
            
            // Write to disk
            await using (var fileStream = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await uploadStream.CopyToAsync(fileStream);
            }

            // Open a reader stream over the saved file for UI Blob creation
            await using var viewStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The saved file is streamed back to JS, which returns a blob URL. An empty URL is
            // treated as failure.
            using var viewStreamRef = new Microsoft.JSInterop.DotNetStreamReference(viewStream);

            var blobUrl = await JS.InvokeAsync<string>(
                "fileSystemHelper.createBlobUrlFromStream", 
                viewStreamRef, 
                mimeType
            );

            if (string.IsNullOrEmpty(blobUrl))
            {
                throw new InvalidOperationException("Blob URL creation failed.");
            }

            // Update node details with blob URL
            await StateService.UpdateNodeImageDetails(parsedId, blobUrl, width, height);

            // OriginalPath uses AssetsPrefix, which OnBoardLoadedHandler looks for when it flags
            // asset-backed nodes as loading.
            StateService.SetNodeMetadata(parsedId, "OriginalPath", AssetsPrefix + storedFileName);
            StateService.SetNodeMetadata(parsedId, "LocalFullPath", fullPath);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MindMap] Image Ingest Error: {ex.Message}");

            // Surface error in UI
            StateService.UpdateNodeContent(nodeId, $"❌ Upload Failed: {ex.Message}");
        }
        finally
        {
            if (streamRef != null)
            {
                await streamRef.DisposeAsync();
            }
        }
    }
}
