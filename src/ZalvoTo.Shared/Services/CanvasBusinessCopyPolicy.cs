/*
 * Builds a private board for a different Canvas in the same workspace from a source board. The
 * node tree is flattened by id, and only nodes without an AutomationParentTaskNodeId are copied,
 * each under a fresh id. Asset and file references are rewritten into the target Canvas. Task-like
 * nodes become plain text notes that carry their request, and only presentation metadata plus copy
 * markers survive. A second pass runs after every copy exists and rebuilds children, automation
 * edges and visual-language sources from copied nodes only.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>Copies a reviewed business only when every included live reference is copied too.</summary>
public static class CanvasBusinessCopyPolicy
{
    /// <summary>
    /// Case-insensitive, so "OriginalPath" and "originalPath" match the same keys; task and
    /// automation state is not on this list and is dropped.
    /// </summary>
    private static readonly HashSet<string> PresentationKeys = new(StringComparer.OrdinalIgnoreCase) {
        "MemoColor","MemoIcon","MemoStyle","MemoFontSize","MemoFontFamily","MemoTextAlign",
        "TextColor","BackgroundColor","FontSize","FontFamily","TextAlign","BorderColor",
        "OriginalPath","originalPath","IsUserCreated",
        "CanvasWorkspaceAuthorV1","CanvasBusinessAreaV1",
        "CanvasBusinessSubgroupV1",
        "CanvasBusinessSpaceV1",
        "CanvasDirectorLayoutLocked","CanvasDirectorLayoutMode","CanvasDirectorLayoutSeed",
        "CanvasDirectorLayoutVersion","CanvasDirectorLayoutHintJson" };
    internal static bool IsCopiedPresentationKey(string key) => PresentationKeys.Contains(key);

    public static BoardModel Copy(BoardModel source, CanvasWorkspaceInfo sourceFolder,
        CanvasWorkspaceInfo targetFolder, string title)
    {
        // The source board must be the source folder's Canvas, the target must be a different
        // Canvas, and both folders must share one workspace token.
        if (source.Id != sourceFolder.CanvasId || source.Id == targetFolder.CanvasId ||
            sourceFolder.WorkspaceToken != targetFolder.WorkspaceToken)
            throw new InvalidOperationException("The original Canvas or copy destination changed.");
        var all = new Dictionary<Guid, NodeModel>();
        // Reference equality visits each node instance once; a second instance with an id already
        // seen is walked but not stored, because TryAdd keeps the first.
        var seen = new HashSet<NodeModel>(ReferenceEqualityComparer.Instance);
        void Record(IEnumerable<NodeModel> list, int depth) {
            // Depth over 64, an empty id, or reaching 10,000 stored nodes throws; the count is
            // checked before adding.
            if (depth > 64) throw new IOException("Canvas nesting is too deep to copy safely.");
            foreach (var item in list) {
                if (!seen.Add(item)) continue;
                if (item.Id == Guid.Empty || all.Count >= 10_000)
                    throw new IOException("Invalid or oversized Canvas copy.");
                all.TryAdd(item.Id, item);
                Record(item.Children, depth + 1);
            }
        }
        Record(source.Nodes, 0);
        // Drawn from the whole flattened tree, so nested nodes are included too, not only
        // top-level ones.
        var roots = all.Values.Where(n =>
            string.IsNullOrWhiteSpace(n.Metadata.GetValueOrDefault("AutomationParentTaskNodeId"))).ToArray();
        var ids = roots.ToDictionary(n => n.Id, _ => Guid.NewGuid()); var copies = new Dictionary<Guid, NodeModel>();
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        string? AssetId(string? value) {
            if (string.IsNullOrEmpty(value)) return value;
            var prefix = $"assets/canvas/{source.Id:D}/";
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsLoopback &&
                uri.AbsolutePath.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase))
                value = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return $"assets/canvas/{targetFolder.CanvasId:D}/{value[prefix.Length..]}";
            if (value.StartsWith("assets/canvas/", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Another Canvas asset cannot be shared by a business copy.");
            // Strips the seven-character "assets/" prefix before re-rooting under the target
            // Canvas.
            if (value.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
                return $"assets/canvas/{targetFolder.CanvasId:D}/{value[7..]}";
            // Paths under the source root move under the target root with forward slashes; any
            // other value is returned unchanged.
            var oldRoot = sourceFolder.RootPath.Replace('\\', '/').TrimEnd('/') + "/";
            var nativeValue = value.Replace('\\', '/');
            if (nativeValue.StartsWith(oldRoot, StringComparison.OrdinalIgnoreCase))
                return targetFolder.RootPath.TrimEnd('/') + "/" + nativeValue[oldRoot.Length..];
            return value;
        }
        string MetadataValue(KeyValuePair<string, string> kv) =>
            kv.Key.Equals("OriginalPath", StringComparison.OrdinalIgnoreCase) ? AssetId(kv.Value)! : kv.Value;
        foreach (var it in roots) {
            // A node counts as task-like if it has AutomationNodeKind, any key starting with
            // "Task" (case-sensitive), the follow-up marker, or a directory, workflow or task
            // content type.
            var visibleText = it.Metadata.ContainsKey("AutomationNodeKind") ||
                it.Metadata.Any(k => k.Key.StartsWith("Task", StringComparison.Ordinal) ||
                    k.Key == "CanvasWorkspaceFollowUpV1") ||
                it.ContentType is "directory" or "workflow" or "task";
            var request = it.Metadata.GetValueOrDefault("CanvasTaskUserRequest") ??
                it.Metadata.GetValueOrDefault("AutomationInstruction");
            var response = it.Response;
            // Example: request "A" and response "B" give "A\n\n---\nB"; an empty response gives
            // just "A"; an identical request adds nothing.
            if (visibleText && !string.IsNullOrWhiteSpace(request) &&
                !string.Equals(request, response, StringComparison.Ordinal))
                response = request + (string.IsNullOrWhiteSpace(response) ? "" : "\n\n---\n" + response);
            // Task-like copies lose chunking and their source file path; ParentId is kept only
            // when the parent was also copied, otherwise it is null.
            var copy = new NodeModel {
                Id = ids[it.Id], ContentType = visibleText ? "text" : it.ContentType, Prompt = it.Prompt,
                Response = AssetId(response), PositionX = it.PositionX, PositionY = it.PositionY,
                PositionZ = it.PositionZ, Width = it.Width, Height = it.Height,
                IsExpanded = it.IsExpanded, OriginalHeight = it.OriginalHeight, IsLoading = false,
                IsAiEnabled = it.IsAiEnabled, IsWordWrap = it.IsWordWrap,
                IsChunkedText = !visibleText && it.IsChunkedText, TotalLineCount = it.TotalLineCount,
                SourceFilePath = visibleText ? null : AssetId(it.SourceFilePath),
                CreatedAt = it.CreatedAt, UpdatedAt = it.UpdatedAt,
                ParentId = it.ParentId.HasValue && ids.TryGetValue(it.ParentId.Value, out var parent)
                    ? parent : null, ImageStack = it.ImageStack?.Clone(),
                Metadata = it.Metadata.Where(kv => PresentationKeys.Contains(kv.Key)).
                    ToDictionary(kv => kv.Key, MetadataValue)
            };
            // After rewriting, a source file must lie under the target root or the target Canvas
            // assets, so an external file path throws.
            if (!string.IsNullOrWhiteSpace(copy.SourceFilePath) &&
                !copy.SourceFilePath.Replace('\\', '/').StartsWith(
                    targetFolder.RootPath.Replace('\\', '/') + "/", StringComparison.OrdinalIgnoreCase) &&
                !copy.SourceFilePath.StartsWith($"assets/canvas/{targetFolder.CanvasId:D}/",
                    StringComparison.OrdinalIgnoreCase))
                throw new IOException("Import the externally linked document into the original Canvas before copying it.");
            copy.Metadata["CanvasCopiedFromV1"] = it.Id.ToString("D");
            if (visibleText) copy.Metadata["CanvasCopyRequiresNewTaskV1"] = "true";
            // Each variant's asset is re-rooted, and its generation request id is cleared.
            if (copy.ImageStack != null) foreach (var variant in copy.ImageStack.Variants) {
                variant.AssetId = AssetId(variant.AssetId);
                if (variant.Generation != null) variant.Generation.RequestId = null;
            }
            CanvasCopiedWorkflowPolicy.Attach(it, copy);
            copies.Add(it.Id, copy);
        }
        // Runs after the first pass because links must resolve to copies that already exist.
        foreach (var it in roots) {
            var copy = copies[it.Id];
            // Children that were not copied, such as nodes with a parent-task id, are dropped.
            copy.Children = it.Children.Where(c => copies.ContainsKey(c.Id)).Select(c => copies[c.Id]).ToList();
            // An edge survives only if both endpoints were copied; it gets a new edge id and
            // remapped endpoints, and null JSON yields no edges.
            if (it.Metadata.TryGetValue("AutomationOutgoingEdges", out var edges))
                copy.Metadata["AutomationOutgoingEdges"] = BusinessAutomationNodeCatalog.SerializeEdges(
                    (JsonSerializer.Deserialize<BusinessAutomationEdge[]>(edges, web) ?? Array.Empty<BusinessAutomationEdge>()).Where(e =>
                        Guid.TryParse(e.SourceNodeId, out var source) && ids.ContainsKey(source) &&
                        Guid.TryParse(e.TargetNodeId, out var target) && ids.ContainsKey(target))
                        .Select(e => e with { Id = Guid.NewGuid().ToString("D"),
                            SourceNodeId = ids[Guid.Parse(e.SourceNodeId)].ToString("D"),
                            TargetNodeId = ids[Guid.Parse(e.TargetNodeId)].ToString("D") }));
            // ProposalId maps to the new id when it named a copied node, otherwise to this copy's
            // id; sources on uncopied nodes are dropped and revisions are recomputed from the
            // copies.
            if (it.Metadata.TryGetValue("CanvasVisualLanguageV1", out var visual)) {
                var doc = JsonSerializer.Deserialize<CanvasVisualDocument>(visual, web);
                if (doc != null) copy.Metadata["CanvasVisualLanguageV1"] = JsonSerializer.Serialize(doc with {
                    ProposalId = ids.GetValueOrDefault(doc.ProposalId, copy.Id),
                    Elements = doc.Elements.Select(e => e with { Sources = e.Sources.Where(s =>
                        copies.ContainsKey(s.NodeId)).Select(s => new CanvasVisualReference(
                            ids[s.NodeId], CanvasWorkspaceRevisionPolicy.Revision(copies[s.NodeId]))).ToArray() }).ToArray() }, web);
            }
        }
        // Top-level nodes are filtered to copied ones, and the thumbnail goes through the same
        // asset rewriting.
        return new BoardModel { Id = targetFolder.CanvasId, Title = title, Description = source.Description,
            UserId = source.UserId,
            Nodes = source.Nodes.Where(n => copies.ContainsKey(n.Id)).Select(n => copies[n.Id]).ToList(),
            LastCameraX = source.LastCameraX, LastCameraY = source.LastCameraY,
            LastCameraZ = source.LastCameraZ, LastCursorX = source.LastCursorX,
            LastCursorY = source.LastCursorY, CameraBookmarks = source.CameraBookmarks,
            ThumbnailUrl = AssetId(source.ThumbnailUrl), IsPublic = false,
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
    }
}
