/*
 * Handles three calls into the mind-map page: the signal that a board has finished loading, pushes
 * of node state to the JS canvas, and native file drops. OnBoardLoaded records the current board
 * id and load version when it starts. After each await it checks them again, so a newer load can
 * cancel an older one. It then clears the JS canvas, renders the board, and starts a delayed
 * template render without awaiting it. SyncNodeStates and RemoveNodes send state only for nodes on
 * the upper layer, and requeue the ids while JS is not ready or the page is hidden.
 * HandleNativeDropAsync turns dropped paths into nodes laid out from left to right, records them
 * with undo, and then sends them to JS.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Kernel = ZalvoTo.Kernel;

namespace ZalvoTo.Shared.Pages
{
    public partial class MindMap : ComponentBase, IAsyncDisposable
    {
        [JSInvokable]
        public async Task OnBoardLoaded()
        {
            // The id and version are captured once at entry. Every later staleness check compares
            // against this pair, not against whatever the state service holds after an await.
            var targetBoardId = StateService.CurrentBoardId;
            var loadVersion = StateService.CurrentBoardLoadVersion;

            // Returns true once IsBoardLoadCurrent rejects the captured pair, which means another
            // load began in the meantime. It logs the stage name so the log shows where the older
            // load stopped.
            bool IsStaleBoardLoad(string stage)
            {
                var isStale = !IsBoardLoadCurrent(targetBoardId, loadVersion);
                if (isStale)
                {
                    Console.WriteLine($"[OnBoardLoadedHandler] Skipping stale board load at {stage}. Expected={targetBoardId}, Current={StateService.CurrentBoardId}, Target={StateService.CurrentBoardLoadTargetId}, Version={loadVersion}, Latest={Interlocked.Read(ref _boardLoadRenderVersion)}");
                }
                return isStale;
            }

            async Task RenderHiddenTemplatesAsync()
            {
                // After the 100 ms pause, staleness is checked again, because a new board load may
                // have started during the delay.
                await Task.Delay(100);
                if (IsStaleBoardLoad("before hidden template render"))
                    return;

                // A re-render is requested only when the hidden-template flag is set. Otherwise
                // the delayed task does nothing after its check.
                if (_renderHiddenTemplates)
                {
                    await InvokeAsync(StateHasChanged);
                    Console.WriteLine("[OnBoardLoadedHandler] Blazor templates rendered asynchronously.");
                }
            }

            Kernel.LoggingService.Log("[OnBoardLoaded] ENTER");
            var totalSw = Stopwatch.StartNew();

            // The early returns below happen before the try block, so none of them reset the dirty
            // state or write the completion log.
            if (_dotNetRef == null)
            {
                Kernel.LoggingService.Log("[OnBoardLoadedHandler] Skip: _dotNetRef null");
                return;
            }
            if (JS == null)
            {
                Kernel.LoggingService.Log("[OnBoardLoadedHandler] Skip: JS null");
                return;
            }

            // An empty id means no board load has set a target yet, so there is nothing to render.
            if (targetBoardId == Guid.Empty)
            {
                Kernel.LoggingService.Log($"[OnBoardLoadedHandler] Skip: board load is not initialized yet. Current={StateService.CurrentBoardId}, Target={StateService.CurrentBoardLoadTargetId}, Version={loadVersion}");
                return;
            }

            Kernel.LoggingService.Log($"[OnBoardLoadedHandler] ENTER board={targetBoardId} version={loadVersion}");
            var renderedNodes = 0;
            var renderedEdges = 0;

            try
            {
                // A missing BridgeService only skips the JS container setup and the clearing
                // calls. Rendering below still runs.
                if (BridgeService == null)
                {
                    Kernel.LoggingService.Log("[OnBoardLoadedHandler] Skip: BridgeService is unavailable.");
                }
                else
                {
                    // 1. Bridge container
                    await JS.InvokeVoidAsync("ensureBridgeSubContainer");

                    // 2. Clear existing UI state
                    await JS.InvokeVoidAsync("clearAllNodes");
                    await JS.InvokeVoidAsync("clearAllEdges");
                }

                // The JS calls above yield control, so the load is checked again before the costly
                // render.
                if (IsStaleBoardLoad("before edge rendering"))
                {
                    return;
                }

                (renderedNodes, renderedEdges) = await RenderRenderableUiFastAsync(targetBoardId, loadVersion);

                // This task is not awaited, so the handler finishes without waiting for the
                // template render. Errors inside it are not caught by the catch below.
                _ = RenderHiddenTemplatesAsync();
            }
            catch (Exception ex)
            {
                Kernel.LoggingService.Log($"[OnBoardLoadedHandler] Failed to initialize UI: {ex.Message}");
                Console.WriteLine($"[OnBoardLoadedHandler] Failed to initialize UI on board load: {ex.Message}");
                // A failure returns before ResetDirty, so the dirty state stays as it was.
                return;
            }

            // The dirty flag is cleared only after a successful render. The board that was just
            // loaded therefore does not count as unsaved work.
            _autoSaveService.ResetDirty();
            ZalvoTo.Kernel.LoggingService.Log($"[BOARDLOAD] TOTAL after_blazor={((int)totalSw.Elapsed.TotalMilliseconds)}ms MarkDown={renderedNodeIds.Count} Board={targetBoardId} N={renderedNodes} E={renderedEdges}");
            Console.WriteLine($"[OnBoardLoaded] Complete | Nodes={renderedNodes}, Edges={renderedEdges}");
        }

        public async Task SyncNodeStates(IReadOnlyList<Guid> nodeIds)
        {
            // A null or empty list returns at once and is not requeued.
            if (nodeIds == null || nodeIds.Count == 0) return;

            // The work runs through InvokeAsync on the component's dispatcher. When JS is not
            // ready or the page is hidden, the ids are requeued and a pending sync is scheduled,
            // so the state can be sent later.
            await InvokeAsync(async () =>
            {
                if (!_jsRuntimeInitialized || !IsVisible)
                {
                    RequeueNodeStateSyncIds(nodeIds);
                    SchedulePendingNodeStateSync();
                    return;
                }

                // GetNodeClone is called for each id, and only nodes that CanvasLayerPolicy places
                // on the upper layer are kept.
                var visibleNodeIds = nodeIds
                    .Where(id => CanvasLayerPolicy.UsesUpperLayer(StateService.GetNodeClone(id)))
                    .ToArray();
                var states = StateService.GetNodeSyncStates(visibleNodeIds);
                // If no upper-layer node is left, no JS call is made.
                if (states.Count == 0) return;
                await JS.InvokeVoidAsync("mindMap.syncNodeStates", states);
            });
        }

        public async Task RemoveNodes(IReadOnlyList<Guid> nodeIds)
        {
            if (nodeIds == null || nodeIds.Count == 0) return;

            await InvokeAsync(async () =>
            {
                if (!_jsRuntimeInitialized || !IsVisible)
                {
                    // Here the ids are requeued, but unlike SyncNodeStates no pending sync is
                    // scheduled.
                    RequeueNodeStateSyncIds(nodeIds);
                    return;
                }

                var visibleNodeIds = nodeIds
                    .Where(id => CanvasLayerPolicy.UsesUpperLayer(StateService.GetNodeClone(id)))
                    .ToArray();
                var states = StateService.GetNodeSyncStates(visibleNodeIds);
                if (states.Count == 0) return;
                await JS.InvokeVoidAsync("mindMap.syncNodeStates", states);
            });
        }

        /// <summary>네이티브 드래그-드롭 핸들러 (WebView2 파일 드롭, JS에서 호출)</summary>
        [JSInvokable]
        public async Task HandleNativeDropAsync(string[] filePaths, double dropX, double dropY)
        {
            // filePaths is read without a null check, so the array must be supplied.
            Console.WriteLine($"[MindMap] Native drop: {filePaths.Length} files at ({dropX}, {dropY})");

            // screenToWorld(dropX, dropY) — result = [worldX, worldY].
            var worldPoint = await JS.InvokeAsync<double[]>("mindMap.screenToWorld", dropX, dropY);
            // If JS returns fewer than two values, the missing coordinate falls back to 0.
            var worldX = (worldPoint.Length > 0 ? worldPoint[0] : 0);
            var worldY = (worldPoint.Length > 1 ? worldPoint[1] : 0);

            var createdNodes = new List<NodeModel>();
            var i = 0;

            foreach (var filePath in filePaths)
            {
                var fileName = Path.GetFileName(filePath);
                // The extension is lower-cased, so ".PNG" matches "image". A path with no
                // extension gives an empty string and maps to null.
                var extension = Path.GetExtension(filePath).ToLowerInvariant();
                var nodeType = extension switch
                {
                    ".jpg" or ".jpeg" or ".png" or ".gif" or ".webp" or ".bmp" or ".svg" => "image",
                    ".mp4" or ".webm" or ".mov" or ".ogv" => "video",
                    ".pdf" => "pdf",
                    ".csv" => "csv-table",
                    ".txt" or ".md" or ".json" or ".xml" => "text",
                    _ => null
                };

                if (nodeType == null)
                {
                    // A path with an unmapped extension becomes a 200x100 directory node only if
                    // it is an existing directory; any other such path is skipped. The node is
                    // centred horizontally on worldX, and worldX then moves 230 to the right,
                    // which is the width plus a 30 gap. Directory nodes are not added to
                    // renderedNodeIds.
                    if (Directory.Exists(filePath))
                    {
                        var dirNode = new NodeModel
                        {
                            ContentType = "directory",
                            Prompt = fileName,
                            PositionX = worldX - 100,
                            PositionY = worldY + 50,
                            Width = 200,
                            Height = 100,
                            IsLoading = false
                        };
                        worldX += 230;
                        createdNodes.Add(dirNode);
                        i++;
                    }
                    else
                    {
                        Console.WriteLine($"[MindMap] Unsupported file type: {extension}");
                    }
                    continue;
                }

                // The default size is 400x300. PDF and text nodes keep the 400 width, and images
                // keep the 300 height when measurement returns fewer than two numbers.
                int nodeW = 400, nodeH = 300;
                string response = "";
                Dictionary<string, string>? metadata = null;

                if (nodeType == "image")
                {
                    // The image is copied into the asset folder under a new Guid name that keeps
                    // its extension. Two drops of the same file name therefore never overwrite
                    // each other.
                    var assetDir = WorkspaceService.GetAssetPath("");
                    var assetFileName = $"{Guid.NewGuid()}{extension}";
                    var destPath = Path.Combine(assetDir, assetFileName);
                    
                    try
                    {
                        File.Copy(filePath, destPath, true);
                        response = "https://localassets/" + Uri.EscapeDataString(assetFileName);
                        
                        // The size is measured in JS from the copied asset's URL, so the copy has
                        // to succeed first.
                        var measurement = await JS.InvokeAsync<int[]>("mindMap.measureImageSize", response);
                        if (measurement.Length >= 2)
                        {
                            var w = measurement[0];
                            var h = measurement[1];
                            // Height follows the aspect ratio at width 400. For example, 1600x900
                            // gives a ratio of 0.5625, then 225, then 22.5 / 10, which Math.Round
                            // rounds to even as 22, giving 220. A zero dimension falls back to
                            // 0.75, which gives 300.
                            var ratio = w > 0 && h > 0 ? (double)h / w : 0.75;
                            nodeW = 400;
                            // 가독성 높은 10px 배수로 정밀하게 보정
                            nodeH = ((int)Math.Round(nodeW * ratio / 10.0)) * 10;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[MindMap] Failed to copy image: {ex.Message}");
                        // A failed copy or measurement skips the file completely, and worldX does
                        // not move.
                        continue;
                    }
                }
                else if (nodeType == "video")
                {
                    // A video is not copied. The node references the original file through its
                    // absolute file URI, and the metadata records the path, size and last write
                    // time in UTC.
                    var fullPath = Path.GetFullPath(filePath);
                    response = new Uri(fullPath).AbsoluteUri;
                    nodeW = 470;
                    nodeH = 264; // 16:9 스테이지 높이
                    metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["assetKind"] = "video",
                        ["sourceKind"] = "local-path",
                        ["videoMode"] = "local_native_path",
                        ["storageScope"] = "original_file",
                        ["persistPolicy"] = "reference_only",
                        ["LocalFullPath"] = fullPath,
                        ["OriginalUrl"] = response,
                        ["fileName"] = fileName,
                        ["fileSize"] = new FileInfo(fullPath).Length.ToString(),
                        ["fileLastModified"] = File.GetLastWriteTimeUtc(fullPath).ToString("O")
                    };
                }
                else if (nodeType == "pdf")
                {
                    var assetDir = WorkspaceService.GetAssetPath("");
                    var assetFileName = $"{Guid.NewGuid()}{extension}";
                    var destPath = Path.Combine(assetDir, assetFileName);
                    try
                    {
                        // The PDF is copied under a Guid name, like images, and becomes a 400-wide
                        // node 56 high.
                        File.Copy(filePath, destPath, true);
                        response = "https://localassets/" + Uri.EscapeDataString(assetFileName);
                        nodeH = 56;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[MindMap] Failed to copy PDF: {ex.Message}");
                        continue;
                    }
                }
                else if (nodeType == "csv-table")
                {
                    try
                    {
                        // The whole CSV text becomes the node's response, shown in a fixed 720x420
                        // card.
                        response = await File.ReadAllTextAsync(filePath);
                        
                        nodeW = 720;
                        nodeH = 420;
                        
                        // 표 정보 분석을 통한 노드 설명 및 컬럼 수 제어
                        var firstLine = response.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None).FirstOrDefault(line => !string.IsNullOrWhiteSpace(line)) ?? string.Empty;
                        var lineCount = response.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None).Count(line => !string.IsNullOrWhiteSpace(line));
                        
                        metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["assetKind"] = "csv",
                            ["fileName"] = fileName,
                            ["fileSize"] = new FileInfo(filePath).Length.ToString(),
                            ["fileMime"] = "text/csv",
                            ["fileLastModified"] = File.GetLastWriteTimeUtc(filePath).ToString("O"),
                            ["CsvDelimiter"] = ",",
                            ["CsvRowCount"] = Math.Max(0, lineCount - 1).ToString(),
                            ["CsvColumnCount"] = string.IsNullOrEmpty(firstLine) ? "0" : firstLine.Split(',').Length.ToString()
                        };
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[MindMap] Failed to read CSV file: {ex.Message}");
                        continue;
                    }
                }
                else if (nodeType == "text")
                {
                    try
                    {
                        // The height grows by 1 for every 50 characters above a 200 base, up to
                        // 600. For example, 5000 characters gives 300, and 20000 or more gives
                        // 600.
                        response = await File.ReadAllTextAsync(filePath);
                        
                        // 텍스트 길이에 따른 가변적 카드 높이 연산
                        nodeH = Math.Min(600, 200 + (response.Length / 50));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[MindMap] Failed to read text file: {ex.Message}");
                        continue;
                    }
                }

                // X is centred on the drop point using integer halving, and Y is offset down by
                // half the height. For example, a 400x300 node at world point (1000, 500) goes to
                // (800, 650).
                var node = new NodeModel
                {
                    ContentType = nodeType,
                    Response = response,
                    Prompt = fileName,
                    PositionX = worldX - nodeW / 2,
                    PositionY = worldY + nodeH / 2,
                    Width = nodeW,
                    Height = nodeH,
                    IsLoading = false,
                    Metadata = metadata ?? new Dictionary<string, string>(StringComparer.Ordinal)
                };

                // The next file is placed to the right of this one, with a 30-unit gap, so a
                // multi-file drop forms a row.
                worldX += nodeW + 30; // 노드 간격을 두고 다음 드롭 배치 위치 이동
                createdNodes.Add(node);
                renderedNodeIds.Add(node.Id);
                i++;
            }

            if (createdNodes.Count > 0)
            {
                // All created nodes go to state in one batch under a single undo entry before they
                // are sent to JS. An empty drop makes no state change and no JS call.
                StateService.AddNodesSyncWithUndo(createdNodes, "Add dropped files");

                var jsNodes = createdNodes.Select(node => CreateJsAddNodePayload(node, false)).ToList();
                await JS.InvokeVoidAsync("mindMap.addNodes", jsNodes);

                Console.WriteLine($"[MindMap] Added {createdNodes.Count} nodes via native drop");
            }
        }

    }
}
