/*
 * Checks the PDF and image nodes a user selected for a Chat request before anything is sent. Both
 * helpers save the board, reload it from the database, and compare each selected node in the
 * caller's snapshot with a live clone and with the persisted copy. They then read the backing
 * asset files through the workspace bridge and check their sizes, and for PDFs their SHA-256
 * hashes, against the recorded values. EnsureChatReplyOwned is called again after each await. Any
 * mismatch throws InvalidOperationException with a user-facing message, so a request goes out only
 * after every check passes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Services;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class MindMapStateService : IMindMapService
    {
        /// <summary>
        /// Accepts up to four selected PDF nodes. If none are selected it returns the snapshot
        /// unchanged; otherwise it returns clones of every node taken after the save, not only the
        /// selected ones.
        /// </summary>
        private async Task<List<NodeModel>> ExpandSelectedPdfDocumentsAsync(
            IReadOnlyCollection<Guid> selectedIds,
            List<NodeModel> snapshot,
            ChatReplyOwner owner)
        {
            // A null selection counts as empty, and the set drops duplicate ids.
            var ids = (selectedIds ?? Array.Empty<Guid>()).ToHashSet();
            var pdfs = snapshot.Where(n => ids.Contains(n.Id) && n.ContentType == "pdf").ToArray();
            if (pdfs.Length == 0)
                return snapshot;
            if (pdfs.Length > 4)
                throw new InvalidOperationException("Select at most four PDF documents.");
            // The PDF text is captured before saving so that every later read is compared with
            // what the user actually selected.
            var originalTexts = pdfs.ToDictionary(n => n.Id, CanvasPdfText.Read);
            EnsureChatReplyOwned(owner);

            var board = owner.Board;
            if (board.BoardId is not { } canvasId)
                throw new InvalidOperationException("Open a Canvas before selecting documents.");
            // A failed save aborts the request, so nothing is sent from an unsaved board.
            if (!await SaveBoardCoreAsync(null, null, false, false, BoardPersistTrigger.AutoSave, true, null))
                throw new InvalidOperationException("The selected Chat documents were not saved. Nothing was sent.");
            EnsureChatReplyOwned(owner);

            var savedBoard = await _databaseService.LoadBoardAsync(canvasId);
            EnsureChatReplyOwned(owner);
            // A null board has a null Id, so a missing board also fails this check.
            if (savedBoard?.Id != canvasId)
                throw new InvalidOperationException("The saved document Canvas could not be verified.");
            List<NodeModel> savedNodes;
            // The clone is taken under _lock so the checks below work on one stable copy of
            // _allNodes from after the save.
            lock (_lock) { savedNodes = _allNodes.Select(n => n.Clone()).ToList(); }

            // Every selected node is checked here, not only PDFs. Type, prompt and AI flag must
            // match the snapshot in both the live and the persisted copy.
            foreach (var original in snapshot.Where(n => ids.Contains(n.Id)))
            {
                var local = savedNodes.SingleOrDefault(n => n.Id == original.Id);
                var persisted = savedBoard.Nodes.SingleOrDefault(n => n.Id == original.Id);
                if (local is null
                    || persisted is null
                    || local.ContentType != original.ContentType
                    || persisted.ContentType != original.ContentType
                    || local.Prompt != original.Prompt
                    || persisted.Prompt != original.Prompt
                    || local.IsAiEnabled != original.IsAiEnabled
                    || persisted.IsAiEnabled != original.IsAiEnabled)
                    throw new InvalidOperationException("The selected documents changed or were not saved.");
                // originalTexts holds only PDF entries, so this branch is PDF-only. Images compare
                // asset paths, and other nodes compare Response.
                if (originalTexts.TryGetValue(original.Id, out var sent))
                {
                    // Identical text is required in both the local snapshot and
                    // the saved board.
                    if (CanvasPdfText.Read(local) != sent
                        || CanvasPdfText.Read(persisted) != sent)
                        throw new InvalidOperationException(
                            "The selected PDF text changed before sending.");
                }
                else if (original.ContentType == "image")
                {
                    if (CanvasChatImagePolicy.AssetPath(local, canvasId)
                        != CanvasChatImagePolicy.AssetPath(persisted, canvasId))
                        throw new InvalidOperationException("The selected image was not saved with the documents.");
                }
                else if (local.Response != original.Response
                    || persisted.Response != original.Response)
                    throw new InvalidOperationException("The selected document content changed before sending.");
            }

            // Reading PDF files needs a bridge that implements ICanvasWorkspaceBridge and a
            // workspace for this canvas.
            if (_workspaceBridgeService is not ICanvasWorkspaceBridge workspaceBridge)
                throw new InvalidOperationException("The selected PDFs have no saved local Canvas folder.");
            if (await workspaceBridge.ReadCanvasWorkspaceAsync(
                canvasId,
                owner.Cancellation.Token) is null)
                throw new InvalidOperationException("The selected PDFs have no saved local Canvas folder.");
            EnsureChatReplyOwned(owner);

            var bridge = workspaceBridge.ForCanvas(canvasId, "task");
            // The asset folder is listed once, and that listing is reused for each PDF.
            var assets = await bridge.ListDirectoryAsync(".canvas/assets", owner.Cancellation.Token);
            EnsureChatReplyOwned(owner);
            foreach (var original in pdfs)
            {
                // Single cannot miss here: each PDF is also a selected snapshot node, and the loop
                // above already threw if any of those was absent.
                var saved = savedNodes.Single(n => n.Id == original.Id);
                var persisted = savedBoard.Nodes.Single(n => n.Id == original.Id);
                var path = CanvasPdfText.AssetPath(saved, canvasId);
                var text = originalTexts[original.Id];
                // A file missing from the listing yields a null size, which never equals
                // SourceBytes and so fails the check.
                if (CanvasPdfText.AssetPath(persisted, canvasId) != path
                    || assets.SingleOrDefault(file => file.Name == path)?.Size
                        != text.SourceBytes)
                    throw new InvalidOperationException("The saved PDF file could not be confirmed.");
                var bytes = await bridge.ReadFileBytesAsync(
                    path,
                    owner.Cancellation.Token);
                EnsureChatReplyOwned(owner);
                // The live node is fetched again after the file read, because it may have been
                // edited during the await. It must still be an AI-enabled PDF with the same
                // prompt, path and text.
                var current = GetNodeClone(original.Id);
                // For example, a file whose length matches the recorded SourceBytes but whose hash
                // differs from SourceSha256 still fails.
                if (bytes == null || bytes.Length != text.SourceBytes
                    || CanvasPdfText.Sha(bytes) != text.SourceSha256
                    || current?.ContentType != "pdf"
                    || current.Prompt != original.Prompt
                    || !current.IsAiEnabled
                    || CanvasPdfText.AssetPath(current, canvasId) != path
                    || CanvasPdfText.Read(current) != text)
                    throw new InvalidOperationException("The selected PDF changed while preparing Chat.");
            }
            // The saved clones are returned instead of the caller's snapshot.
            return savedNodes;
        }

        /// <summary>
        /// Checks up to four selected image nodes and returns their described payloads. If none are
        /// selected it returns an empty list.
        /// </summary>
        private async Task<List<BridgeCanvasChatImage>> PrepareSelectedCanvasChatImagesAsync(
            IReadOnlyCollection<Guid> selectedIds,
            List<NodeModel> snapshot,
            ChatReplyOwner owner)
        {
            // Guid.Empty and duplicate ids are dropped before matching.
            var ids = (selectedIds ?? Array.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToArray();
            var images = snapshot.Where(n => ids.Contains(n.Id) && n.ContentType == "image").ToArray();
            if (images.Length == 0)
                return new List<BridgeCanvasChatImage>();
            if (images.Length > 4)
                throw new InvalidOperationException("Select at most four Chat images.");
            EnsureChatReplyOwned(owner);

            var board = owner.Board;
            if (board.BoardId is not { } canvasId)
                throw new InvalidOperationException("Open a Canvas before attaching images.");
            if (!await SaveBoardCoreAsync(null, null, false, false, BoardPersistTrigger.AutoSave, true, null))
                throw new InvalidOperationException("The selected Chat materials were not saved. Nothing was sent.");
            EnsureChatReplyOwned(owner);
            var savedBoard = await _databaseService.LoadBoardAsync(canvasId);
            EnsureChatReplyOwned(owner);
            if (savedBoard?.Id != canvasId)
                throw new InvalidOperationException("The saved Chat Canvas could not be verified.");
            // Unlike the PDF path, the live copy is compared on Response for every type. Image
            // asset paths are compared between the persisted copy and the snapshot.
            foreach (var original in snapshot.Where(n => ids.Contains(n.Id)))
            {
                var local = GetNodeClone(original.Id);
                var persisted = savedBoard.Nodes.SingleOrDefault(n => n.Id == original.Id);
                if (local is null || persisted is null
                    || local.ContentType != original.ContentType
                    || local.Prompt != original.Prompt
                    || local.Response != original.Response
                    || persisted.Prompt != original.Prompt
                    || persisted.ContentType != original.ContentType
                    || (original.ContentType == "image"
                        ? CanvasChatImagePolicy.AssetPath(persisted, canvasId)
                            != CanvasChatImagePolicy.AssetPath(original, canvasId)
                        : persisted.Response != original.Response))
                {
                    throw new InvalidOperationException(
                        "The selected Chat materials changed or their saved content was not confirmed.");
                }
            }

            // This path also needs _bridgeService to report IsConnected. The asset listing below
            // goes through _bridgeService, not a per-canvas bridge.
            if (_bridgeService?.IsConnected != true ||
                _workspaceBridgeService is not ICanvasWorkspaceBridge workspaceBridge ||
                await workspaceBridge.ReadCanvasWorkspaceAsync(
                    canvasId,
                    owner.Cancellation.Token) is null)
            {
                throw new InvalidOperationException(
                    "The selected images have no saved local Canvas folder.");
            }
            EnsureChatReplyOwned(owner);

            var assets = await _bridgeService.ListDirectoryAsync(
                ".canvas/assets",
                owner.Cancellation.Token);
            EnsureChatReplyOwned(owner);
            var result = new List<BridgeCanvasChatImage>();
            long total = 0;
            // Each image is checked in selection order, and the running byte total is checked
            // after each one is added.
            foreach (var node in images)
            {
                EnsureChatReplyOwned(owner);
                // The path comes from the snapshot node and must still match the live node's path.
                var path = CanvasChatImagePolicy.AssetPath(node, canvasId);
                var persisted = GetNodeClone(node.Id);
                if (persisted is null
                    || CanvasChatImagePolicy.AssetPath(persisted, canvasId) != path)
                    throw new InvalidOperationException(
                        "A selected Chat image changed before sending. Select it again.");
                var file = assets.SingleOrDefault(f => f.Name == path);
                // Each file must be between 1 byte and 4 MiB (4,194,304 bytes) as listed.
                if (file is null || file.Size < 1
                    || file.Size > 4L * 1024 * 1024)
                    throw new InvalidOperationException(
                        "A selected Chat image is missing or exceeds 4 MiB.");
                // Only NodeId and StoragePath carry data. The display URL and MIME type are
                // placeholders.
                var selected = new SelectedMediaAsset
                {
                    NodeId = node.Id,
                    StoragePath = path,
                    DisplayUrl = string.Empty,
                    MimeType = "application/octet-stream"
                };
                var resolved = await ResolveSelectedMediaBytesAsync(
                    selected,
                    owner.Cancellation.Token);
                // Only the first tuple element, the bytes, is used.
                var bytes = resolved.Item1;
                EnsureChatReplyOwned(owner);
                // A length different from the listed size means the file changed between listing
                // and reading.
                if (bytes.Length != file.Size)
                    throw new InvalidOperationException("A selected Chat image changed while reading.");
                var item = CanvasChatImagePolicy.Describe(node.Id, path, bytes);
                // The total uses ByteLength from Describe. For example, with 3 MiB per image the
                // third image makes 9 MiB, which is over the 8 MiB limit and throws. Two 4 MiB
                // images make exactly 8 MiB and pass.
                total += item.ByteLength;
                if (total > 8L * 1024 * 1024)
                    throw new InvalidOperationException("Chat images together must be at most 8 MiB.");
                result.Add(item);
            }
            return result;
        }
    }
}
