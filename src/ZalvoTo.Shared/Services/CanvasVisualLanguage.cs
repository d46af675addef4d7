/*
 * Checks, resolves, stores and sizes a canvas's presentation elements, and describes media nodes
 * for them. Resolve runs Validate against the caller's source keys, then replaces each key with
 * the node's ID and current revision to build a version 1 document. Serialize caps that document's
 * JSON. Read restores it from the owner's metadata only when the applied marker is also present,
 * and re-runs the shape checks and Validate. Size and GallerySize turn text line counts and media
 * proportions into pixel boxes. CanvasVisualMedia derives the media kind, state and hash stamp
 * that Describe copies into a row.
 */
using System.Text.Json;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>An immutable visual read by the chosen model vision tool.</summary>
public sealed record CanvasVisualSnapshot(
    string BoardId,
    long Epoch,
    bool Settled,
    bool Korean,
    CanvasVisualElement[] Elements,
    int Unavailable);

/// <summary>
/// Strict visual presentations. They are part of one reviewed plan and
/// revision; the client never chooses layout, semantics or detail level.
/// </summary>
public static class CanvasVisualLanguage
{
    public const string MetadataKey = "CanvasVisualLanguageV1";
    public const int MaxPerProposal = 12;
    public const int MaxOnBoard = 96;
    public const int MaxStoredChars = 64_000;

    public static readonly string[] Kinds =
    [
        "heading", "annotation", "items", "records", "progress", "gallery",
    ];

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits, hyphens or underscores; null and empty both fail.
    /// </summary>
    public static bool Key(string? value) =>
        value is { Length: > 0 and <= 64 }
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// Null always fails, and tab, LF and CR are the only control characters allowed; with nonempty
    /// set, whitespace-only text also fails.
    /// </summary>
    static bool Text(string? value, int limit, bool nonempty = false) =>
        value is not null
        && value.Length <= limit
        && (!nonempty || !string.IsNullOrWhiteSpace(value))
        && !value.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r');

    /// <summary>
    /// Throws on the first broken rule and returns nothing; known is the set of source keys an
    /// element may reference.
    /// </summary>
    public static void Validate(CanvasVisualDraft[]? elements, IReadOnlySet<string> known)
    {
        if (elements is null || elements.Length > MaxPerProposal)
            throw new InvalidOperationException("A Canvas revision can contain at most 12 presentation elements.");
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var anchors = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in elements)
        {
            // Items must be a non-null array even for kinds that carry none, and Sources must hold
            // 1 to 16 distinct keys, each in known.
            if (element is null || !Key(element.Key) || !keys.Add(element.Key)
                || !Kinds.Contains(element.Kind) || !Text(element.Title, MaxOnBoard, true)
                || !Text(element.Text, 600) || element.Items is not { Length: <= 8 }
                || element.Items.Any(item => !Text(item, MaxOnBoard, true))
                || element.Sources is not { Length: >= 1 and <= 16 }
                || element.Sources.Distinct(StringComparer.Ordinal).Count() != element.Sources.Length
                || element.Sources.Any(s => s is null || !known.Contains(s)))
                throw new InvalidOperationException("Invalid Canvas presentation or a reference outside the reviewed sources.");
            // The anchor is the first source plus the kind, so "a:heading" twice fails, while
            // "a:heading" and "a:items" pass.
            if (!anchors.Add(element.Sources[0] + ":" + element.Kind))
                throw new InvalidOperationException("Use one presentation element of each kind per anchor.");
            // The items kind needs at least one item and every other kind needs none; only
            // annotation and items may carry body text.
            if ((element.Kind == "items") != (element.Items.Length > 0)
                || ((element.Kind is "heading" or "records" or "progress" or "gallery")
                    && element.Text.Length > 0))
                throw new InvalidOperationException("Presentation text and items do not match the chosen kind.");
        }
    }

    public static CanvasVisualDocument Resolve(
        Guid proposalId,
        CanvasVisualDraft[] drafts,
        IReadOnlyDictionary<string, Guid> ids,
        Func<Guid, NodeModel?> read)
    {
        // Validation uses the dictionary's own keys, so each lookup at ids[key] below finds an
        // entry.
        Validate(drafts, ids.Keys.ToHashSet(StringComparer.Ordinal));
        var definitions = drafts.Select(e => new CanvasVisualDefinition(
            e.Key,
            e.Kind,
            e.Title,
            e.Text,
            e.Items.ToArray(),
            e.Sources.Select(key =>
            {
                var id = ids[key];
                // A single missing source aborts the whole resolve rather than dropping that
                // reference.
                var node = read(id) ?? throw new InvalidOperationException("A presentation source was removed.");
                return new CanvasVisualReference(id, CanvasWorkspaceRevisionPolicy.Revision(node));
            }).ToArray())).ToArray();
        // Version 1 is the only version Read accepts.
        return new(1, proposalId, DateTimeOffset.UtcNow, definitions);
    }

    public static string Serialize(CanvasVisualDocument document)
    {
        // Uses the same serializer options that Read uses to parse the stored text.
        var json = JsonSerializer.Serialize(document, CanvasWorkspaceRevisionPolicy.Json);
        if (json.Length > MaxStoredChars)
            throw new InvalidOperationException("Canvas presentation exceeds its storage limit.");
        return json;
    }

    public static CanvasVisualDocument? Read(NodeModel owner)
    {
        // Missing metadata, an absent or over-long value, or a missing applied marker all yield
        // null rather than an error.
        if (owner.Metadata?.GetValueOrDefault(MetadataKey) is not { Length: <= MaxStoredChars } json
            || !owner.Metadata.ContainsKey("CanvasWorkspaceAppliedV1"))
            return null;
        try
        {
            var document = JsonSerializer.Deserialize<CanvasVisualDocument>(
                json, CanvasWorkspaceRevisionPolicy.Json);
            // Null elements and null sources are rejected here because the draft rebuild below
            // reads e.Sources directly.
            if (document is null || document.Version != 1 || document.ProposalId != owner.Id
                || document.Elements is null || document.Elements.Length > MaxPerProposal
                || document.Elements.Any(e => e is null || e.Sources is null
                    || e.Sources.Any(s => s is null || s.NodeId == Guid.Empty
                        || s.Revision is not { Length: > 0 and <= 128 })))
                return null;
            // The known set is exactly the referenced IDs, so the membership check always passes
            // and Validate enforces only the other rules.
            var ids = document.Elements.SelectMany(e => e.Sources).Select(s => s.NodeId.ToString("D")).ToHashSet();
            Validate(document.Elements.Select(e => new CanvasVisualDraft(
                e.Key,
                e.Kind,
                e.Title,
                e.Text,
                e.Items,
                e.Sources.Select(s => s.NodeId.ToString("D")).ToArray())).ToArray(), ids);
            return document;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or ArgumentException)
        {
            // Only parse and validation failures become null; other exception types propagate.
            return null;
        }
    }

    /// <summary>
    /// Width is fixed at 720; a 20-character title makes 2 lines (128), a 45-character annotation
    /// makes 3 lines (132), so the height is 240 + 128 + 132 = 500.
    /// </summary>
    public static (int W, int H) Size(CanvasVisualDefinition e)
    {
        var lines = Lines(e.Title, 12) * 64;
        var body = e.Kind switch
        {
            "annotation" => Lines(e.Text, 20) * 44,
            "items" => (e.Text.Length > 0 ? Lines(e.Text, 20) * 44 + 16 : 0)
                + e.Items.Sum(item => Lines(item, 20) * 44 + 16),
            "records" => e.Sources.Length * 100,
            "progress" => 260,
            _ => 0,
        };
        return (720, 240 + lines + body);
    }

    /// <summary>
    /// Drops CR, splits on LF, and gives each line at least one row, so "abc\n" counts 1 + 1 = 2.
    /// </summary>
    internal static int Lines(string text, int chars) =>
        text.Replace("\r", "").Split('\n').Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length / (double)chars)));
}

/// <summary>Reference visual data; no media bytes are exported.</summary>
public static class CanvasVisualMedia
{
    /// <summary>
    /// Matches case-insensitively; a null or any other content type gives an empty string, meaning
    /// not media.
    /// </summary>
    public static string Kind(NodeModel node) => node.ContentType?.ToLowerInvariant() switch
    {
        "image" => "image",
        "video" => "video",
        _ => "",
    };

    /// <summary>
    /// Yields "media-image", "media-video" or "text".
    /// </summary>
    public static string SourceKind(NodeModel node) => Kind(node) is { Length: > 0 } kind
        ? $"media-{kind}" : "text";

    public static string Description(NodeModel node) =>
        $"[Selected {Kind(node)} reference. Display size {node.Width} x {node.Height}."
        + " Only this title, type and reference ID are supplied. Media contents were NOT viewed or sent to the planner. Use in spatial visuals only; do not infer subjects or create work from these opaque contents.]";

    /// <summary>
    /// Failure takes precedence over pending, and pending over ready; ready needs a non-blank
    /// Response.
    /// </summary>
    public static string State(NodeModel node)
    {
        // The status is lowercased, but AssetRefreshState must equal "failed" exactly.
        var status = node.Metadata?.GetValueOrDefault("MediaGenerationStatus")?.ToLowerInvariant();
        if ((status is "failed" or "cancelled")
            || node.Metadata?.GetValueOrDefault("AssetRefreshState") == "failed")
            return "failed";
        if (node.IsLoading || status is "queued" or "rendering" or "running") return "pending";
        return !string.IsNullOrWhiteSpace(node.Response) ? "ready" : "unavailable";
    }

    /// <summary>A compact non-secret refresh token for local/remote media.</summary>
    public static string Stamp(NodeModel node) => CanvasBusinessPolicy.Hash(JsonSerializer.Serialize(new
    {
        node.Id,
        node.Prompt,
        node.ContentType,
        node.Response,
        node.Width,
        node.Height,
        Original = node.Metadata?.GetValueOrDefault("OriginalPath"),
        Link = node.Metadata?.GetValueOrDefault("OriginalUrl"),
        Preview = node.Metadata?.GetValueOrDefault("ThumbnailUrl") ?? node.Metadata?.GetValueOrDefault("thumbnailUrl"),
    }));

    /// <summary>
    /// Non-media nodes get an empty state and version, while the width and height are clamped to 1
    /// to 20000 for every node.
    /// </summary>
    public static CanvasVisualRow Describe(CanvasVisualRow row, NodeModel node) => row with
    {
        MediaKind = Kind(node),
        MediaState = Kind(node).Length > 0 ? State(node) : "",
        MediaVersion = Kind(node).Length > 0 ? Stamp(node) : "",
        MediaWidth = Math.Clamp(node.Width, 1, 20_000),
        MediaHeight = Math.Clamp(node.Height, 1, 20_000),
    };

    /// <summary>A single gallery or ordinary record tile height for a row.</summary>
    public static int TileHeight(CanvasVisualRow row) =>
        (int)Math.Ceiling(Math.Clamp(460d * Math.Max(1, row.MediaHeight) / Math.Max(1, row.MediaWidth), 200, 600)) + 144;

    /// <summary>
    /// The title wraps at 16 characters per line; with a one-line title the base is 324, and a 1000
    /// x 500 tile adds 460 * 0.5 = 230 + 144 = 374, plus 28.
    /// </summary>
    public static (int W, int H) GallerySize(string title, IReadOnlyList<CanvasVisualRow> rows)
    {
        var lines = title.Replace("\r", "").Split('\n').Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length / 16.0)));
        var h = 260 + lines * 64;
        // Rows are laid out in pairs, each pair adding its taller tile; an odd last row forms a
        // pair of one.
        for (var i = 0; i < rows.Count; i += 2)
            h += rows.Skip(i).Take(2).Max(TileHeight) + 28;
        return (1000, h);
    }
}
