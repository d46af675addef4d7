/*
 * Handles the JavaScript-to-Blazor callbacks for the mind map canvas. It saves dropped images,
 * declines to copy dropped videos, builds nodes from dragged desktop files, resolves and repairs
 * asset URLs, and mirrors selection, deletion, type changes and toggles that start on the JS side.
 * Most entry points take a string node id, parse it as a Guid and return quietly when that fails.
 * The work then goes through StateService, with renderedNodeIds kept in step with the canvas and
 * mindMap.* JS functions called back when the canvas itself must change. The asset lookups edit a
 * cloned node, write the repaired clone back without undo, and then schedule a board save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages
{
    public partial class MindMap : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// App-local video background copy is intentionally disabled. Videos stay
        /// as local references and are not copied into assets or cloud storage.
        /// </summary>
        [JSInvokable("SaveVideoStreamBackground")]
        public async Task SaveVideoStreamBackground(IJSStreamReference streamRef, string nodeId, string fileName)
        {
            // The id check sits before the try block, so the finally that disposes the stream
            // would not run here; the stream is disposed by hand before returning.
            if (!Guid.TryParse(nodeId, out var nodeGuid))
            {
                // Only a log line is written for a bad id; no metadata is set and no error reaches
                // the JS caller.
                Console.WriteLine($"[MindMap] Invalid nodeId for video background save: {nodeId}");
                await streamRef.DisposeAsync();
                return;
            }

            try
            {
                // The stream's bytes are never read. Three metadata entries on the node record
                // that no copy was made, why, and that the node keeps only a reference.
                StateService.SetNodeMetadata(nodeGuid, "VideoCopySkipped", bool.TrueString);
                StateService.SetNodeMetadata(nodeGuid, "VideoCopySkipReason", "local_reference_required");
                StateService.SetNodeMetadata(nodeGuid, "persistPolicy", "reference_only");
                Console.WriteLine($"[MindMap] Video background copy skipped for local reference workflow: {fileName}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MindMap] Video background copy skip error: {ex.Message}");
            }
            finally
            {
                // Runs on every path past the id check, including when a SetNodeMetadata call
                // throws, so the browser-side stream reference is released.
                await streamRef.DisposeAsync();
            }
        }

        /// <summary>
        /// Store the saved path as the video node's original path and response reference.
        /// </summary>
        private void UpdateSavedVideoNodeReference(Guid nodeId, string assetPath)
        {
            // The path goes into both OriginalPath metadata and the response reference, so code
            // that reads either one sees the same saved location.
            StateService.SetNodeMetadata(nodeId, "OriginalPath", assetPath);
            StateService.UpdateNodeResponseReference(nodeId, assetPath);
        }

        /// <summary>
        /// Save image/PDF stream on Blazor side (bypass JSON limit)
        /// </summary>
        [JSInvokable("SaveImageAndGetInfo")]
        public async Task<ImageSaveResult> SaveImageAndGetInfo(IJSStreamReference streamRef, string fileName)
        {
            try
            {
                // Generate random filename (preserve extension)
                var extension = Path.GetExtension(fileName);
                // Names without an extension are stored as ".png", which also selects the
                // image/png MIME type in the cloud branch below.
                if (string.IsNullOrEmpty(extension)) extension = ".png";
                // Only the extension of the dropped name is kept. The Guid name means two drops of
                // the same file name never overwrite each other.
                var storedFileName = $"{Guid.NewGuid()}{extension}";

                // Read stream
                const long maxImageSize = 20 * 1024 * 1024; // 20MB
                // Streams over the 20 MB limit throw here, and the outer catch turns that into a
                // failed result with default size.
                await using var uploadStream = await streamRef.OpenReadStreamAsync(maxImageSize);
                using var memoryStream = new MemoryStream();
                await uploadStream.CopyToAsync(memoryStream);
                // The whole file is held in memory because both the header parse and whichever
                // storage branch runs need the full byte array.
                var imageBytes = memoryStream.ToArray();

                // [v259] Calculate actual image dimensions
                int finalWidth = 470;
                // These defaults stay in place whenever the header cannot be read, for example for
                // PDF, SVG or any format the parser does not recognise, giving 470x352.
                int finalHeight = 352;
                try
                {
                    // A (0, 0) result means unknown size, so the defaults above are kept.
                    var (imgW, imgH) = GetImageDimensionsFromHeader(imageBytes);
                    if (imgW > 0 && imgH > 0)
                    {
                        // width 470 (fixed)
                        // height follows the aspect ratio
                        double ratio = (double)imgH / imgW;
                        // Width is fixed at 470 and height follows the aspect ratio: a 1000x500
                        // image gives ratio 0.5 and height 235, which the grid snap below turns
                        // into 230.
                        finalHeight = (int)Math.Round(470 * ratio);

                        // Maximum height cap (prevent node from being too tall)
                        if (finalHeight > 4000) finalHeight = 4000;

                        // Minimum size guarantee
                        finalWidth = Math.Max(100, finalWidth);
                        // The 100 floor protects very wide images: 1000x50 gives 470*0.05 = 23.5,
                        // which Math.Round turns into 24 and this line raises to 100.
                        finalHeight = Math.Max(100, finalHeight);

                        // Round to nice numbers (snap to grid)
                        finalWidth = (finalWidth / 10) * 10;
                        // Integer division rounds down to a multiple of 10, so 235 becomes 230;
                        // the 4000 cap and the fixed width of 470 are already multiples and stay
                        // as they are.
                        finalHeight = (finalHeight / 10) * 10;
                    }
                }
                catch (Exception emEx)
                {
                    Console.WriteLine($"[MindMap] Image measure error: {emEx.Message}");
                    // Only the height is reset, because the width is still 470 unless the whole
                    // block above ran without error.
                    finalHeight = 352; // Fallback
                }


                // Save to storage (Bridge connection -> Bridge, Cloud -> Cloud, Local -> Local)
                string assetUrl = "";
                // Each branch fills three values: assetUrl is what the caller shows as the node's
                // content, storagePath is where the bytes went, and displayUrl is what a browser
                // can load.
                string? storagePath = null;
                string? displayUrl = null;

                // Priority: Bridge -> Cloud -> Local
                if (!AppEnv.IsNativeApp &&
                    BridgeService != null && BridgeService.IsConnected)
                {
                    // In the bridge branch one relative "assets/"-prefixed path serves as the URL,
                    // the storage path and the display URL.
                    var assetPath = AssetsPrefix + storedFileName;
                    var bridgeSuccess = await BridgeService.WriteFileBytesAsync(assetPath, imageBytes);
                    if (bridgeSuccess)
                    {
                        assetUrl = assetPath;  // e.g. "assets/{guid}.jpg"
                        storagePath = assetPath;
                        displayUrl = assetPath;
                        Console.WriteLine($"[MindMap] DnD saved: {fileName} -> {assetPath} ({finalWidth}x{finalHeight})");
                    }
                    else
                    {
                        Console.WriteLine($"[MindMap] Bridge save failed: {fileName}");
                        // A failed bridge write ends the call with a failure result; it does not
                        // fall back to cloud or local storage. The finally block still disposes
                        // the stream.
                        return new ImageSaveResult(false, "", finalWidth, finalHeight, null, null);
                    }
                }
                else if (!AppEnv.IsNativeApp && StorageService != null)
                {
                    await SyncAuthTokenToJsAsync();
                    // Upload to Cloud (Supabase)
                    var mimeType = extension.ToLowerInvariant() switch
                    {
                        ".png" => "image/png",
                        ".jpg" or ".jpeg" => "image/jpeg",
                        ".gif" => "image/gif",
                        ".webp" => "image/webp",
                        ".bmp" => "image/bmp",
                        ".svg" => "image/svg+xml",
                        ".pdf" => "application/pdf",
                        _ => "application/octet-stream"
                    };

                    // The MIME type above is chosen from the lowercased extension, so ".JPG" maps
                    // to image/jpeg and any unlisted extension is sent as
                    // application/octet-stream.
                    await using var uploadMemoryStream = new MemoryStream(imageBytes);
                    // Unlike the other branches, the upload result supplies a separate storage
                    // path and display URL, and assetUrl takes the display URL rather than a
                    // relative assets path.
                    var uploadResult = await StorageService.UploadFileAsync(uploadMemoryStream, storedFileName, mimeType);
                    storagePath = uploadResult.StoragePath;
                    displayUrl = uploadResult.DisplayUrl;
                    assetUrl = displayUrl;
                    Console.WriteLine($"[MindMap] DnD uploaded to cloud: {fileName} -> {storagePath}");
                }
                else
                {
                    // Save to local folder
                    var assetsFolder = Path.Combine(Path.GetTempPath(), "ZalvoTo_Assets");
                    // This branch runs in the native app, or when neither a connected bridge nor a
                    // storage service is available. Files go into a ZalvoTo_Assets folder under
                    // the OS temp directory, which is created on first use.
                    if (!Directory.Exists(assetsFolder)) Directory.CreateDirectory(assetsFolder);
                    var assetPath = Path.Combine(assetsFolder, storedFileName);
                    await File.WriteAllBytesAsync(assetPath, imageBytes);
                    // assets/ relative path
                    assetUrl = AssetsPrefix + storedFileName;
                    storagePath = assetUrl;
                    displayUrl = assetUrl;
                    Console.WriteLine($"[MindMap] DnD saved locally: {fileName} -> {assetPath} ({finalWidth}x{finalHeight})");
                }

                // Success carries the snapped width and height so the caller can size the new node
                // without decoding the image itself.
                return new ImageSaveResult(true, assetUrl, finalWidth, finalHeight, storagePath, displayUrl);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MindMap] SaveImageAndGetInfo error: {ex.Message}");
                // Any exception in reading, measuring or storing ends here with a failure and a
                // fixed 470x350 size.
                return new ImageSaveResult(false, "", 470, 350, null, null);
            }
            finally
            {
                // [Stream Leak Fix] Always explicitly dispose browser reference stream on Blazor side
                await streamRef.DisposeAsync();
            }
        }

        /// <summary>
        /// Lightweight image width/height parsing from byte array (reads only header, does not load full image)
        /// </summary>
        private static (int Width, int Height) GetImageDimensionsFromHeader(byte[] bytes)
        {
            // Anything shorter than 24 bytes cannot hold the PNG fields read below, so it is
            // reported as unknown size.
            if (bytes == null || bytes.Length < 24) return (0, 0);

            // 1. PNG (Signature: 89 50 4E 47)
            // IHDR chunk always at 16~24 bytes
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
            {
                // PNG stores width and height as 4-byte big-endian integers. The first byte is
                // shifted into the top position and the last byte is the lowest.
                int w = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
                int h = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
                return (w, h);
            }

            // 2. GIF (Signature: GIF8)
            // width, height at 6~9 bytes (Little Endian)
            if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38)
            {
                // GIF uses 2-byte little-endian values, so the low byte comes first: bytes 6 and 7
                // holding 0x20 and 0x03 give a width of 800.
                int w = bytes[6] | (bytes[7] << 8);
                int h = bytes[8] | (bytes[9] << 8);
                return (w, h);
            }

            // 3. BMP (Signature: 42 4D)
            // Width at 18~21, Height at 22~25 (Little Endian)
            if (bytes[0] == 0x42 && bytes[1] == 0x4D && bytes.Length >= 26)
            {
                int w = bytes[18] | (bytes[19] << 8) | (bytes[20] << 16) | (bytes[21] << 24);
                // BMP height can be stored as a negative number for top-down images, so Math.Abs
                // keeps only its size.
                int h = Math.Abs(bytes[22] | (bytes[23] << 8) | (bytes[24] << 16) | (bytes[25] << 24));
                return (w, h);
            }

            // 4. JPEG (Signature: FF D8 FF)
            if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
            {
                // Scanning starts right after the 2-byte start-of-image marker. The loop bound
                // leaves room to read up to offset+8 without going past the end of the array.
                int offset = 2;
                while (offset < bytes.Length - 9)
                {
                    if (bytes[offset] != 0xFF)
                    {
                        // A byte that is not a marker prefix is stepped over one at a time until
                        // the next prefix byte appears.
                        offset++;
                        continue;
                    }

                    byte marker = bytes[offset + 1];
                    // SOF0 ~ SOF3 (C0, C1, C2, C3) markers contain dimensions
                    if (marker >= 0xC0 && marker <= 0xC3)
                    {
                        // In a start-of-frame segment the marker is followed by a 2-byte length
                        // and a 1-byte precision, then height and then width, both big-endian;
                        // that is why h is read before w.
                        int h = (bytes[offset + 5] << 8) | bytes[offset + 6];
                        int w = (bytes[offset + 7] << 8) | bytes[offset + 8];
                        return (w, h);
                    }

                    // Offset calculation when marker is not SOF
                    if (marker == 0xD8 || marker == 0xD9 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                    {
                        // These markers stand alone with no length field, so only the 2 marker
                        // bytes are skipped.
                        offset += 2;
                    }
                    else
                    {
                        // The segment length counts its own 2 bytes but not the marker, so adding
                        // 2 + segLen lands on the next marker. A length of 16 at offset 2 moves
                        // the scan to offset 20.
                        int segLen = (bytes[offset + 2] << 8) | bytes[offset + 3];
                        offset += 2 + segLen;
                    }
                }
            }

            // 5. WebP (Signature: RIFF .... WEBPVP8 )
            if (bytes.Length >= 30 &&
                bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 && // RIFF
                bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50) // WEBP
            {
                // Case 1: VP8 (Lossy)
                if (bytes[12] == 0x56 && bytes[13] == 0x50 && bytes[14] == 0x38 && bytes[15] == 0x20)
                {
                    // Width/Height start at offset 26, masked to 14 bits
                    int width = ((bytes[26] | (bytes[27] << 8)) & 0x3FFF);
                    // The VP8 frame header is read at the offsets given above. Each value is
                    // little-endian, and the top two bits are dropped by the 14-bit mask.
                    int height = ((bytes[28] | (bytes[29] << 8)) & 0x3FFF);
                    return (width, height);
                }
                // Case 2: VP8L (Lossless)
                else if (bytes[12] == 0x56 && bytes[13] == 0x50 && bytes[14] == 0x38 && bytes[15] == 0x4C && bytes.Length >= 25)
                {
                    // VP8L Signature (0x2F) is at index 20, each dimension info is packed into 14-bit
                    var b21 = bytes[21];
                    // The 14-bit width-minus-one and 14-bit height-minus-one values are packed one
                    // after the other, starting at the lowest bit of b21.
                    var b22 = bytes[22];
                    var b23 = bytes[23];
                    var b24 = bytes[24];

                    // Width uses all of b21 and the low 6 bits of b22, plus one: b21 = 0xFF and
                    // b22 = 0x01 give (1 << 8) | 255 = 511, so the width is 512.
                    int width = 1 + (((b22 & 0x3F) << 8) | b21);
                    // Height continues from the top 2 bits of b22, then all of b23, then the low 4
                    // bits of b24, plus one.
                    int height = 1 + (((b24 & 0x0F) << 10) | (b23 << 2) | ((b22 & 0xC0) >> 6));
                    return (width, height);
                }
            }

            // A JPEG without a readable start-of-frame segment also ends up here after falling
            // through the WebP check.
            return (0, 0); // Unable to read
        }

        /// <summary>
        /// [v245 / consolidated v256] Bulk node creation called from JS when dragging files from PC desktop
        /// </summary>
        [JSInvokable]
        public async Task<Dictionary<string, string>> AddFileNodesFromJs(List<FileNodeDto> fileNodes)
        {
            // The count is logged before the null check, so an empty or null drop still leaves a
            // trace.
            Console.WriteLine($"[MindMap.AddFileNodesFromJs] ENTER - Received {fileNodes?.Count ?? 0} nodes");
            if (fileNodes == null || !fileNodes.Any())
                return new Dictionary<string, string>();

            // Maps each JS-side temporary id to the new node's Guid string so the caller can
            // rename its placeholder elements. If a TempId repeats, the later node replaces the
            // earlier entry, but both nodes are still created.
            var idMap = new Dictionary<string, string>();
            // Null entries are skipped and get no idMap entry. The Select is lazy, so the idMap
            // and renderedNodeIds updates inside it only happen when ToList runs.
            var createdNodes = fileNodes
                .Where(dto => dto != null)
                .Select(dto =>
                {
                    var node = new NodeModel
                    {
                        ContentType = dto.ContentType,
                        Response = dto.Response ?? string.Empty,
                        Prompt = dto.FileName,
                        IsLoading = dto.IsLoading,
                        PositionX = dto.X,
                        PositionY = dto.Y,
                        PositionZ = 0,
                        Width = dto.Width,
                        Height = dto.Height,
                        IsChunkedText = dto.IsChunkedText,
                        TotalLineCount = dto.TotalLineCount,
                        SourceFilePath = dto.SourceFilePath
                    };

                    if (dto.Metadata != null)
                    {
                        // A case-insensitive dictionary is created only when the node has none; an
                        // existing dictionary keeps whatever comparer it already has.
                        node.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var kvp in dto.Metadata)
                        {
                            // Blank keys are dropped and null values are stored as empty strings.
                            // With the case-insensitive comparer, a later key that differs only in
                            // case overwrites an earlier one.
                            if (string.IsNullOrWhiteSpace(kvp.Key))
                            {
                                continue;
                            }

                            node.Metadata[kvp.Key] = kvp.Value ?? string.Empty;
                        }
                    }

                    if (!string.IsNullOrEmpty(node.Response) && IsAssetBackedNodeType(node.ContentType))
                    {
                        // An asset-backed node that already has a response is treated as loaded,
                        // whatever loading flag JS sent.
                        node.IsLoading = false;
                    }

                    if (string.Equals(node.ContentType, "video", StringComparison.OrdinalIgnoreCase))
                    {
                        node.Metadata ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        // The reference is sorted by its form and the first matching branch wins;
                        // a reference that matches none of them, such as a plain path, gets only
                        // assetKind.
                        node.Metadata["assetKind"] = "video";

                        var reference = node.Response?.Trim() ?? string.Empty;
                        if (reference.StartsWith("vellelin-local-file://", StringComparison.OrdinalIgnoreCase) ||
                            node.Metadata.ContainsKey("localFileId") ||
                            node.Metadata.ContainsKey("localBridgeFileId"))
                        {
                            // TryAdd keeps any value JS already supplied. A localBridgeFileId
                            // entry takes priority and selects the local-path and
                            // local_bridge_stream values; localFileReference is always overwritten
                            // with the trimmed reference.
                            node.Metadata.TryAdd("sourceKind", node.Metadata.ContainsKey("localBridgeFileId") ? "local-path" : "local-file");
                            node.Metadata.TryAdd("videoMode", node.Metadata.ContainsKey("localBridgeFileId") ? "local_bridge_stream" : "local_handle");
                            node.Metadata.TryAdd("storageScope", "original_file");
                            node.Metadata.TryAdd("persistPolicy", "reference_only");
                            node.Metadata["localFileReference"] = reference;
                        }
                        else if (reference.StartsWith(AssetsPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // Assets-prefixed videos overwrite any incoming values, and the
                            // native-app flag decides between local and bridge storage.
                            node.Metadata["videoMode"] = AppEnv.IsNativeApp ? "local_native" : "local_bridge";
                            node.Metadata["storageScope"] = AppEnv.IsNativeApp ? "local" : "bridge";
                            node.Metadata["persistPolicy"] = "local_only";
                        }
                        else if (reference.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) ||
                                 reference.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                        {
                            // Blob and data URLs only live for the browser session, so the node is
                            // marked as not saved.
                            node.Metadata["videoMode"] = "session_blob";
                            node.Metadata["storageScope"] = "session";
                            node.Metadata["persistPolicy"] = "not_saved";
                        }
                        else if (Uri.TryCreate(reference, UriKind.Absolute, out var parsedReference) &&
                                 (string.Equals(parsedReference.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                                  string.Equals(parsedReference.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
                        {
                            node.Metadata["videoMode"] = "external_url";
                            node.Metadata["storageScope"] = "external";
                            node.Metadata["persistPolicy"] = "reference_only";
                        }
                    }

                    // Each node is added to renderedNodeIds as the list is built, before the nodes
                    // are added to state.
                    idMap[dto.TempId] = node.Id.ToString();
                    renderedNodeIds.Add(node.Id);
                    return (Node: node, TempId: dto.TempId);
                })
                .ToList();

            // All created nodes go in through one call, which records them as a single "Add file
            // nodes" undo action.
            StateService.AddNodesSyncWithUndo(createdNodes.Select(x => x.Node).ToList(), "Add file nodes");

            // Re-register chunked text nodes
            foreach (var (node, tempId) in createdNodes)
            {
                // Chunked text files are registered under the final node Guid, so this must run
                // after the nodes exist. A failure is logged and the remaining nodes are still
                // registered.
                if (node.IsChunkedText && !string.IsNullOrEmpty(node.SourceFilePath) && TextChunkService != null)
                {
                    try
                    {
                        await TextChunkService.RegisterFileAsync(node.Id.ToString(), node.SourceFilePath);
                        Console.WriteLine($"[MindMap] Re-registered chunked node: {tempId} -> {node.Id}");
                    }
                    catch (Exception regEx)
                    {
                        Console.WriteLine($"[MindMap] Failed to re-register chunked node: {regEx.Message}");
                    }
                }
            }

            // The returned map contains only entries for the non-null DTOs.
            return idMap;
        }

        /// <summary>
        /// Select node from JS → Update Blazor's SelectedNode (suppress DOM manipulation)
        /// </summary>
        [JSInvokable]
        public void SelectNodeInBlazor(string? nodeId)
        {
            // An empty id clears the selection. An id that does not parse leaves the selection
            // unchanged, but the next render is still suppressed.
            if (string.IsNullOrEmpty(nodeId))
            {
                StateService.SelectNode(null, clearAiPreview: true);
            }
            else if (Guid.TryParse(nodeId, out var guid))
            {
                StateService.SelectNode(guid, clearAiPreview: true);
            }
            // The flag is set on every path so the selection change does not trigger a re-render
            // that would redo DOM work JS has already done.
            _suppressNextRender = true;
        }

        /// <summary>
        /// [v236 / v261] WebGL switching request from JS.
        /// </summary>
        [JSInvokable]
        public async Task RequestSwitchToWebGL(string nodeId)
        {
            if (!Guid.TryParse(nodeId, out var guid))
                return;

            // The switch is only forwarded for a node that is not the current selection; the
            // selected node is left in its present mode.
            if (StateService.SelectedNode == null || StateService.SelectedNode.Id != guid)
            {
                await JS.InvokeVoidAsync("mindMap.switchToWebGL", nodeId);
            }
        }

        /// <summary>
        /// [v198] Return the resolved display URL for an asset-backed node (e.g. private bucket assets)
        /// </summary>
        [JSInvokable]
        public async Task<string> ResolveNodeAssetUrl(string nodeId)
        {
            if (!Guid.TryParse(nodeId, out var guid))
                return string.Empty;

            // The node is a clone, so any repair made below only takes effect through
            // ReplaceNodeSnapshotWithoutUndo.
            var node = StateService.GetNodeClone(guid);
            if (node == null || !IsAssetBackedNodeType(node.ContentType))
                return string.Empty;

            // Recovery runs first so the URL lookup below uses the repaired reference rather than
            // the broken one.
            var recoveredReference = await TryGetRecoverableNodeAssetReferenceAsync(node);
            if (!string.IsNullOrWhiteSpace(recoveredReference) &&
                ApplyRecoveredNodeAssetReference(node, recoveredReference))
            {
                // The repaired node is written back without an undo entry, a change event or a
                // dirty flag; the save is scheduled separately instead.
                StateService.ReplaceNodeSnapshotWithoutUndo(node, raiseChangeEvent: false, markBoardDirty: false, clearSelection: true);
                ScheduleMissingAssetBoardSave();
            }

            // When nothing resolves, the recorded missing URL is returned only if it looks like a
            // direct URL; otherwise the caller gets an empty string.
            var resolved = await NodeAssetReferenceHelper.ResolveDisplayUrlAsync(node, StorageService);
            if (!string.IsNullOrWhiteSpace(resolved))
                return resolved;

            var missingUrl = GetMissingAssetUrl(node);
            return NodeAssetReferenceHelper.LooksLikeDirectUrl(missingUrl) ? missingUrl : string.Empty;
        }

        /// <summary>
        /// Same recovery steps as ResolveNodeAssetUrl, but it tries the render URL first, then the
        /// display URL, then the recorded missing URL.
        /// </summary>
        [JSInvokable]
        public async Task<string> ResolveNodePreviewAssetUrl(string nodeId)
        {
            if (!Guid.TryParse(nodeId, out var guid))
                return string.Empty;

            var node = StateService.GetNodeClone(guid);
            if (node == null || !IsAssetBackedNodeType(node.ContentType))
                return string.Empty;

            var recoveredReference = await TryGetRecoverableNodeAssetReferenceAsync(node);
            if (!string.IsNullOrWhiteSpace(recoveredReference) &&
                ApplyRecoveredNodeAssetReference(node, recoveredReference))
            {
                StateService.ReplaceNodeSnapshotWithoutUndo(node, raiseChangeEvent: false, markBoardDirty: false, clearSelection: true);
                ScheduleMissingAssetBoardSave();
            }

            var previewResolved = await NodeAssetReferenceHelper.ResolveRenderUrlAsync(node, StorageService);
            if (!string.IsNullOrWhiteSpace(previewResolved))
                return previewResolved;

            var fallbackResolved = await NodeAssetReferenceHelper.ResolveDisplayUrlAsync(node, StorageService);
            if (!string.IsNullOrWhiteSpace(fallbackResolved))
                return fallbackResolved;

            var missingUrl = GetMissingAssetUrl(node);
            return NodeAssetReferenceHelper.LooksLikeDirectUrl(missingUrl) ? missingUrl : string.Empty;
        }

        /// <summary>
        /// Records that the canvas failed to load a node's asset, tries to recover a working
        /// reference, and updates error metadata. The same node and asset key is handled only once
        /// while the key stays in _missingAssetReportKeys.
        /// </summary>
        [JSInvokable]
        public async Task ReportMissingNodeAsset(string nodeId, string? missingUrl = null)
        {
            if (!Guid.TryParse(nodeId, out var guid))
                return;

            // The key joins the Guid in N format with the normalized URL, so a second report for
            // the same node and asset is dropped before any work is done.
            var reportKey = $"{guid:N}:{NormalizeMissingAssetReportKey(missingUrl)}";
            if (!_missingAssetReportKeys.Add(reportKey))
                return;

            try
            {
                var node = StateService.GetNodeClone(guid);
                if (node == null || !IsAssetBackedNodeType(node.ContentType))
                    return;

                // A dictionary created here uses the default case-sensitive comparer, which is one
                // reason both spellings of the thumbnail key are removed below.
                node.Metadata ??= new Dictionary<string, string>();
                var metadata = node.Metadata;
                var changed = false;
                var normalizedMissingUrl = missingUrl?.Trim() ?? string.Empty;
                // The reported URL is passed along so recovery can take into account which
                // reference actually failed.
                var recoveredReference = await TryGetRecoverableNodeAssetReferenceAsync(node, normalizedMissingUrl);
                if (!string.IsNullOrWhiteSpace(recoveredReference))
                {
                    changed |= ApplyRecoveredNodeAssetReference(node, recoveredReference);
                }

                // A broken thumbnail only clears the thumbnail metadata; the main reference is
                // left as it is.
                if (IsThumbnailAssetReference(normalizedMissingUrl))
                {
                    changed |= RemoveMetadataValue(metadata, "ThumbnailUrl");
                    changed |= RemoveMetadataValue(metadata, "thumbnailUrl");
                }

                if (!string.IsNullOrWhiteSpace(normalizedMissingUrl))
                {
                    changed |= SetMetadataValue(metadata, "MissingAssetUrl", normalizedMissingUrl);
                }

                // The failure label is set only when nothing was recovered, and a successful
                // recovery clears any earlier label.
                if (string.IsNullOrWhiteSpace(recoveredReference))
                {
                    changed |= SetMetadataValue(metadata, "ImageGenerationError", ResolveMediaLoadFailureLabel(node.ContentType));
                }
                else
                {
                    changed |= RemoveMetadataValue(metadata, "ImageGenerationError");
                }

                // If no metadata actually changed, the node is not written back and no save is
                // scheduled.
                if (!changed)
                    return;

                StateService.ReplaceNodeSnapshotWithoutUndo(node, raiseChangeEvent: false, markBoardDirty: false, clearSelection: true);
                ScheduleMissingAssetBoardSave();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MindMap] ReportMissingNodeAsset failed for {nodeId}: {ex.Message}");
            }
        }

        private static string NormalizeMissingAssetReportKey(string? value)
        {
            var raw = value?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw))
                return "missing";

            var withoutQuery = raw.Split(new[] { '?', '#' })[0];
            var lower = withoutQuery.ToLowerInvariant();
            // Thumbnails are checked first because every thumbnail path also contains "/assets/"
            // and would otherwise be classed as an original.
            if (lower.Contains("/assets/thumbs/", StringComparison.Ordinal))
            {
                // The index found in the lowercased copy is used on the original-case string, and
                // only the last path segment after the marker is kept.
                var thumbFile = withoutQuery[(lower.LastIndexOf("/assets/thumbs/", StringComparison.Ordinal) + "/assets/thumbs/".Length)..]
                    .Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .LastOrDefault() ?? string.Empty;
                var thumbDot = thumbFile.LastIndexOf('.');
                // The check dot > 0 means a name that starts with a dot keeps its whole text
                // instead of becoming empty.
                var thumbAssetId = thumbDot > 0 ? thumbFile[..thumbDot] : thumbFile;
                return "thumbnail:" + thumbAssetId.ToLowerInvariant();
            }

            if (lower.Contains("/assets/", StringComparison.Ordinal))
            {
                var file = withoutQuery[(lower.LastIndexOf("/assets/", StringComparison.Ordinal) + "/assets/".Length)..]
                    .Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .LastOrDefault() ?? string.Empty;
                var dot = file.LastIndexOf('.');
                var assetId = dot > 0 ? file[..dot] : file;
                return "original:" + assetId.ToLowerInvariant();
            }

            return lower;
        }

        // ------------------------------------------------------------
        // [v197 New] Additional [JSInvokable] methods for JS → Blazor synchronization
        // ------------------------------------------------------------

        /// <summary>
        /// Delete the currently selected node (called from mindMap.js)
        /// </summary>
        [JSInvokable]
        public async Task DeleteSelectedNodeFromJs()
        {
            // Does nothing when no node is selected.
            if (StateService.SelectedNode == null) return;
            var guid = StateService.SelectedNode.Id;
            StateService.DeleteNode(guid);
            renderedNodeIds.Remove(guid);
            // State is updated before the canvas is told to remove the element.
            await JS.InvokeVoidAsync("mindMap.removeNode", guid.ToString());
        }

        /// <summary>
        /// [v198] Single node deleted on the JS side (mindMap.js deleteSelectedNode) - notify Blazor so its state is updated
        /// </summary>
        [JSInvokable]
        public async Task DeleteSingleNodeFromJs(string nodeId, string? currentContent = null)
        {
            // Original path kept as thin JSInterop wrapper only. Actual delete logic is centralized in DeleteSingleNodeSnapshotFromJs.
            await DeleteSingleNodeSnapshotFromJs(new DeleteNodeSnapshotDto(nodeId, currentContent, null, null));
        }

        /// <summary>
        /// [v198] Multiple selected nodes deleted at once on the JS side - notify Blazor
        /// </summary>
        [JSInvokable]
        public async Task DeleteMultipleNodesFromJs(List<string>? nodeIds)
        {
            // A null list yields null snapshots, and the callee returns at once for null.
            var snapshots = nodeIds?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => new DeleteNodeSnapshotDto(id, null, null, null))
                .ToList();

            await DeleteMultipleNodeSnapshotsFromJs(snapshots);
        }

        /// <summary>
        /// Snapshot-based single node deletion. If JS sends current DOM values for a node, those values override
        /// Blazor state before delete, so file/prompt and type stay together in the same undo action.
        /// </summary>
        [JSInvokable]
        public async Task DeleteSingleNodeSnapshotFromJs(DeleteNodeSnapshotDto? snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.NodeId)) return;
            if (!Guid.TryParse(snapshot.NodeId, out var nodeId)) return;

            // The DOM values are applied before the delete so the undo action restores the node
            // with what JS last showed.
            ApplyDeleteSnapshot(snapshot);

            StateService.DeleteNode(nodeId);
            renderedNodeIds.Remove(nodeId);
            await JS.InvokeVoidAsync("mindMap.removeNode", snapshot.NodeId);
        }

        /// <summary>
        /// Snapshot-based multi-node deletion. This is used by Delete/Backspace after an Undo/Redo relayout,
        /// because the canvas may be visually correct while Blazor's selected nodes are stale or empty.
        /// </summary>
        [JSInvokable]
        public async Task DeleteMultipleNodeSnapshotsFromJs(List<DeleteNodeSnapshotDto>? snapshots)
        {
            // Does nothing for a null or empty list.
            if (snapshots == null || snapshots.Count == 0) return;

            var guids = new List<Guid>();
            foreach (var snapshot in snapshots)
            {
                if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.NodeId)) continue;

                // The snapshot is applied before the id is parsed; ids that do not parse are left
                // out of the delete list.
                ApplyDeleteSnapshot(snapshot);

                if (Guid.TryParse(snapshot.NodeId, out var guid))
                    guids.Add(guid);
            }

            // Duplicate ids are removed so each node is deleted once, within a single DeleteNodes
            // call.
            guids = guids.Distinct().ToList();
            if (!guids.Any()) return;

            StateService.DeleteNodes(guids);
            foreach (var guid in guids)
                renderedNodeIds.Remove(guid);

            // One JS call removes all the elements together.
            await JS.InvokeVoidAsync("mindMap.removeNodes", guids.Select(guid => guid.ToString()).ToList());
        }

        /// <summary>
        /// [v198] Turn empty text node into note type - called from mindMap.js when user starts typing
        /// </summary>
        [JSInvokable]
        public async Task ConvertToNoteNode(string nodeId)
        {
            if (!Guid.TryParse(nodeId, out var guid)) return;
            var node = StateService.GetNodeClone(guid);
            // Only nodes whose type is exactly "text" are converted. If the conversion fails, JS
            // is not told and the node keeps its type.
            if (node == null || node.ContentType != "text") return;
            if (!StateService.ConvertNodeContentType(guid, "note")) return;
            Console.WriteLine($"[MindMap] Converting node {nodeId} from text to note");
            await JS.InvokeVoidAsync("mindMap.updateNodeContentType", nodeId, "note");
        }

        /// <summary>
        /// Switch a note/code node to CSS3D mode for editing
        /// </summary>
        [JSInvokable]
        public async Task EnterEditMode(string nodeId)
        {
            if (!Guid.TryParse(nodeId, out var guid)) return;
            var node = StateService.GetNodeClone(guid);
            // Only note and code nodes switch to CSS3D editing; other types are ignored.
            if (node == null || (node.ContentType != "note" && node.ContentType != "code")) return;
            Console.WriteLine($"[MindMap] Entering edit mode for node {nodeId}");
            await JS.InvokeVoidAsync("mindMap.switchToCss3D", nodeId);
        }

        /// <summary>
        /// [v201 / v263] Toggle per-node AI state called from JS side.
        /// </summary>
        [JSInvokable]
        public void ToggleNodeAi(string nodeId)
        {
            // The raw string id is passed straight through, so any parsing is left to
            // StateService.
            StateService.ToggleNodeAi(nodeId);
        }

        /// <summary>
        /// [v201 / v263] Toggle per-node word wrap mode called from JS side.
        /// </summary>
        [JSInvokable]
        public void ToggleNodeWordWrap(string nodeId)
        {
            if (!Guid.TryParse(nodeId, out var guid)) return;
            // Logs only when the toggle reports success, reading a fresh clone so the log shows
            // the new wrap value.
            if (StateService.ToggleNodeWordWrap(guid))
            {
                var node = StateService.GetNodeClone(guid);
                Console.WriteLine($"[MindMap] Word wrap toggled for {nodeId}: {node?.IsWordWrap}");
            }
        }
    }
}
