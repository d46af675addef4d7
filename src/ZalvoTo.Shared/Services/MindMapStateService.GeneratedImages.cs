using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Output revision hand-off and the helpers the revision, recovery and image pieces call.
/// </summary>
public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// The approved revision that ApplyTaskOutputRevisionAsync hands to TryReviseOutputAsync inside
    /// the Task's owned run; guarded by <see cref="_stateSyncLock"/>.
    /// </summary>
    private TaskOutputRevisionPreview? _outputRevisionPreview;
    private OutputRevisionApproval? _outputRevisionApproval;

    /// <summary>
    /// Takes the handed-over approval for this root once. Null when none is pending, it belongs to
    /// another root or board owner, or its preview expired.
    /// </summary>
    private OutputRevisionApproval? AcceptOutputRevision(Guid rootId, BoardMutationOwner owner)
    {
        lock (_stateSyncLock)
        {
            var approval = _outputRevisionApproval;
            _outputRevisionApproval = null;
            _outputRevisionPreview = null;
            if (approval == null || approval.Preview.RootId != rootId || approval.Board != owner ||
                approval.Preview.ExpiresAt <= DateTimeOffset.UtcNow)
                return null;
            return approval;
        }
    }

    /// <summary>
    /// The Task, the selected step and its one saved document behind a Production artifact. The
    /// step must belong to the Task and be a document kind.
    /// </summary>
    private (CanvasTaskPanelSnapshot Task, NodeModel Node, TaskProducedFile Source) ResolveRevisionDocument(Guid rootId, string artifactId)
    {
        var task = GetCanvasTaskPanelSnapshot(rootId)
            ?? throw new InvalidOperationException("This Task is no longer available.");
        var artifact = GetProductionSpaceSnapshot(rootId)?.Artifacts.FirstOrDefault(a => a.Id == artifactId);
        if (artifact == null || !Guid.TryParse(artifact.SourceId, out var sourceId))
            throw new InvalidOperationException("That result is no longer available.");
        var step = task.Steps.SingleOrDefault(s => s.Id == sourceId);
        var node = GetNodeClone(sourceId);
        if (step == null || node == null || !TaskOutputRevision.IsDocumentKind(step.Kind))
            throw new InvalidOperationException("Select a completed document of this Task.");
        var documents = TaskProducedFiles.Read(node.Metadata.GetValueOrDefault(TaskProducedFiles.FilesKey), rootId, node.Id)
            .Where(file => file.Kind == "document").Take(2).ToArray();
        if (documents.Length != 1)
            throw new InvalidOperationException("This result has no single saved document to revise.");
        return (task, node, documents[0]);
    }

    /// <summary>The tools a run reported, once each, comma separated.</summary>
    private static string FormatBusinessAutomationToolList(IEnumerable<string> tools) =>
        string.Join(", ", tools.Where(tool => !string.IsNullOrWhiteSpace(tool)).Select(tool => tool.Trim())
            .Distinct(StringComparer.Ordinal));

    /// <summary>True while the image is still held for recovery in this browser session.</summary>
    private bool TryClaimPersonalRecovery(Guid id)
    {
        lock (_lock)
            return _recoverablePersonalImages.Any(image => image.Info.Id == id);
    }

    /// <summary>Width of a generated image on the canvas; the height follows the image's aspect.</summary>
    private const int GeneratedImageCanvasWidth = 300;

    /// <summary>
    /// An image node waiting for its generated picture, sized on the canvas to the requested
    /// "WxH" aspect (square when the size cannot be read).
    /// </summary>
    private static NodeModel CreateGeneratedImagePlaceholderNode(string title, string size)
    {
        var (width, height) = NormalizeGeneratedImageDimensions(0, 0, size);
        return new NodeModel
        {
            ContentType = "image",
            Prompt = title ?? "",
            IsLoading = true,
            IsAiEnabled = false,
            Width = GeneratedImageCanvasWidth,
            Height = Math.Max(1, (int)Math.Round(GeneratedImageCanvasWidth * (double)height / width)),
            Metadata = new Dictionary<string, string> { ["RequestedImageSize"] = size ?? "" },
        };
    }

    /// <summary>
    /// The image's pixel size: the given width and height when both are positive, else the
    /// requested "WxH" size, else the default request size.
    /// </summary>
    private static (int Width, int Height) NormalizeGeneratedImageDimensions(int width, int height, string? size)
    {
        if (width > 0 && height > 0) return (width, height);
        foreach (var candidate in new[] { size, DefaultGeneratedImageRequestSize })
        {
            var parts = (candidate ?? "").Split('x', 'X');
            if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h) && w > 0 && h > 0)
                return (w, h);
        }
        return (1024, 1024);
    }

    /// <summary>
    /// Saves a generated image into the open project's assets folder through the bridge. Returns
    /// the written file path, the asset path ("assets/" + file name) and what the canvas shows:
    /// the asset path once saved. Without a project folder, or when the write fails, only the data
    /// URL is returned and the image lives in the board alone.
    /// </summary>
    private async Task<(string StoredPath, string AssetPath, string DisplayPath)> PersistGeneratedImageAsync(
        string fileName, byte[] bytes, string mimeType, string dataUrl, CancellationToken ct)
    {
        var workspace = await _bridgeService.GetWorkspaceAsync(ct);
        var assets = workspace?.AssetsPath?.Replace('\\', '/').TrimEnd('/') ?? "";
        if (assets.Length == 0 || fileName.Contains('/') || fileName.Contains('\\'))
            return ("", "", dataUrl);
        var stored = assets + "/" + fileName;
        if (!await _bridgeService.WriteFileBytesAsync(stored, bytes, ct))
            return ("", "", dataUrl);
        return (stored, "assets/" + fileName, "assets/" + fileName);
    }

    /// <summary>
    /// Puts the generated picture on its image node: the stored asset (or the data URL), the
    /// prompt, the pixel and requested sizes, and a canvas height matching the picture's aspect.
    /// A node removed meanwhile is left alone.
    /// </summary>
    private Task ApplyGeneratedImageResultAsync(Guid nodeId, string storedPath, string assetPath, string displayPath,
        string prompt, string? revisedPrompt, int pixelWidth, int pixelHeight, int requestedWidth, int requestedHeight)
    {
        var node = GetNodeClone(nodeId);
        if (node == null) return Task.CompletedTask;
        node.ContentType = "image";
        node.Response = displayPath;
        node.IsLoading = false;
        if (assetPath.Length > 0) node.Metadata["OriginalPath"] = assetPath;
        if (NodeAssetReferenceHelper.LooksLikeDirectUrl(displayPath)) node.Metadata["OriginalUrl"] = displayPath;
        if (storedPath.Length > 0) node.Metadata["StoredFilePath"] = storedPath;
        node.Metadata["ImageGenerationPrompt"] = prompt ?? "";
        if (!string.IsNullOrWhiteSpace(revisedPrompt)) node.Metadata["ImageGenerationRevisedPrompt"] = revisedPrompt;
        node.Metadata["ImagePixelSize"] = $"{pixelWidth}x{pixelHeight}";
        node.Metadata["RequestedImageSize"] = $"{requestedWidth}x{requestedHeight}";
        if (pixelWidth > 0 && pixelHeight > 0)
            node.Height = Math.Max(1, (int)Math.Round(Math.Max(1, node.Width) * (double)pixelHeight / pixelWidth));
        node.UpdatedAt = DateTime.UtcNow;
        ReplaceNodeSnapshotWithoutUndo(node);
        return Task.CompletedTask;
    }

    private GenerationImageRetention CreateGenerationImageRetention(Guid boardId) => new(this, boardId);

    /// <summary>
    /// Keeps the images of one personal generation for Image recovery while the board it started
    /// on stays open, and notes a cancellation that arrives while the answer is read.
    /// </summary>
    private sealed class GenerationImageRetention(MindMapStateService service, Guid boardId)
    {
        private HttpRequestMessage? _request;
        private GenerationImageGuard? _guard;
        public bool WasCancellationRequested { get; private set; }

        /// <summary>One request per retention, and only while its board is still open.</summary>
        public bool TryRegister(HttpRequestMessage request)
        {
            if (_request != null || service.CurrentBoardId != boardId) return false;
            _request = request;
            return true;
        }

        /// <summary>
        /// Watches the caller's token while the answer is read: a cancellation is recorded and
        /// reported as a lost connection. alreadyCancelled reports it at once.
        /// </summary>
        public Task<GenerationImageGuard> CreateCancellationGuardAsync(HttpResponseMessage response, CancellationToken ct,
            Action<bool> connectionChanged, bool alreadyCancelled)
        {
            if (alreadyCancelled) { WasCancellationRequested = true; connectionChanged(false); }
            _guard = new GenerationImageGuard(ct.Register(() => { WasCancellationRequested = true; connectionChanged(false); }));
            return Task.FromResult(_guard);
        }

        /// <summary>Adds each returned image to Image recovery; refused once the board changed.</summary>
        public bool Commit(ResponsesImageResults results)
        {
            if (_request == null || service.CurrentBoardId != boardId) return false;
            if (_guard != null) _guard.ResponseJson = results.Json;
            var title = service.CurrentBoardTitle ?? "";
            var index = 0;
            foreach (var image in results.Images.Where(image => image.Bytes.Length > 0))
                service.RecoverPersonalImage(new RecoverableImage(new PersonalImageRecovery(Guid.NewGuid(), title,
                    $"image-{++index}.{image.MimeType.Split('/')[1]}", ""), image.MimeType, image.Bytes));
            return true;
        }
    }

    /// <summary>The token watch of one answer, and the answer's JSON once it was read.</summary>
    private sealed class GenerationImageGuard(CancellationTokenRegistration registration) : IDisposable
    {
        public string? ResponseJson { get; set; }
        public void Dispose() => registration.Dispose();
    }
}
