using ZalvoTo.Core.Models;
using System.Text.Json;

namespace ZalvoTo.Shared.Services.Layout;

/// <summary>
/// Placement stamp recorded for a node laid out with a Canvas layout.
/// </summary>
/// <param name="TemplateId">The visible Canvas layout chosen for this node.</param>
/// <param name="X">Node tile x-position inside the Space.</param>
/// <param name="Y">Node tile y-position inside the Space.</param>
/// <param name="Width">Node tile width.</param>
/// <param name="Height">Node tile height.</param>
public sealed record CanvasTemplatePlacement(
    string TemplateId,
    double X,
    double Y,
    int Width,
    int Height,
    string Area = "",
    string Space = "",
    string Style = "open");

/// <summary>
/// A small collection of understandable Canvas layout images.
/// </summary>
public static class CanvasLayoutTemplates
{
    /// <summary>Preferred default for new or unspecialized workflow spaces.</summary>
    public const string DefaultId = "business-auto";

    /// <summary>Metadata key carrying the reusable placement contract.</summary>
    public const string PlacementKey = "CanvasTemplatePlacementV1";

    /// <summary>The visible Canvas images available to a user.</summary>
    public static IReadOnlyList<CanvasLayoutTemplate> All { get; } = Array.AsReadOnly(new CanvasLayoutTemplate[]
    {
        new("balanced", "Balanced board", "균형 보드",
            "Compact rows for notes, assets and work.", "자료와 작업을 균형 있게 모읍니다.", "grid"),
        new("flow-right", "Left to right", "왼쪽에서 오른쪽",
            "Connected work advances across columns.", "연결된 작업을 왼쪽에서 오른쪽으로 펼칩니다.", "horizontal"),
        new("flow-down", "Top to bottom", "위에서 아래로",
            "Follow the work down the board.", "연결된 작업을 위에서 아래로 펼칩니다.", "vertical"),
        new("lanes", "Work lanes", "업무별 줄",
            "Separate preparation, creation and operations.", "준비·제작·운영을 서로 다른 줄에 모읍니다.", "lanes"),
        new("strategy", "Strategy board", "전략 보드",
            "A lead item above supporting work areas.", "중심 항목 아래에 업무 영역을 나눕니다.", "strategy"),
        new("hub", "Central hub", "중심에서 펼치기",
            "A lead item surrounded by related work.", "중심 항목 주위로 관련 자료와 작업을 펼칩니다.", "hub")
    });

    /// <summary>
    /// Category-neutral profiles that share area and collapse semantics with business and workflow layout.
    /// </summary>
    public static IReadOnlyList<CanvasLayoutTemplate> Business { get; } = Array.AsReadOnly(
        BusinessSpatialCatalog.Profiles
            .Select(p => new CanvasLayoutTemplate(
                p.Id,
                p.Title,
                p.KoreanTitle,
                p.Description,
                p.KoreanDescription,
                "business"))
            .ToArray());

    /// <summary>Returns one chosen Canvas layout.</summary>
    public static CanvasLayoutTemplate Get(string id)
    {
        // Workflow styles, business profiles and the visible images share one id space;
        // SingleOrDefault throws if an id appears in more than one list, so ids must stay unique
        // across all three.
        return CanvasWorkflowStyles.All.Concat(Business).Concat(All)
                   .SingleOrDefault(t => t.Id == id)
               ?? throw new InvalidOperationException("Choose one of the available Canvas layout images.");
    }

    /// <summary>Creates a metadata placement stamp in the current schema-compatible format.</summary>
    public static string Stamp(
        string templateId,
        CanvasSpaceFrame frame,
        string area = "",
        string space = "",
        string style = "open")
    {
        // Keep an unsupported identifier visible through the same explicit error path.
        Get(templateId);
        return JsonSerializer.Serialize(
            new CanvasTemplatePlacement(templateId, frame.X, frame.Y, frame.Width, frame.Height, area, space, style));
    }

    /// <summary>Reads an imported or restored template stamp.</summary>
    public static CanvasTemplatePlacement? ReadPlacement(NodeModel node)
    {
        var raw = node.Metadata?.GetValueOrDefault(PlacementKey);
        if (raw is null)
        {
            return null;
        }

        try
        {
            // Stamps over 1024 characters count as unreadable, so oversized metadata never reaches
            // the deserializer.
            if (raw.Length > 1024)
            {
                return null;
            }

            var placement = JsonSerializer.Deserialize<CanvasTemplatePlacement>(raw);
            // A stamp is usable only if its template id still resolves and its geometry is finite
            // and positive; anything else is treated like no stamp at all.
            return placement is not null
                   && CanvasWorkflowStyles.All.Concat(Business).Concat(All).Any(t =>
                       t.Id == placement.TemplateId)
                   && double.IsFinite(placement.X)
                   && double.IsFinite(placement.Y)
                   && placement.Width > 0
                   && placement.Height > 0
                ? placement
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Compares the placement stamp to the current node geometry.
    /// </summary>
    public static bool WasManuallyPlaced(NodeModel node)
    {
        // A node that never received a stamp is not considered hand-placed, so automatic layout
        // may still move it.
        if (node.Metadata?.ContainsKey(PlacementKey) != true)
        {
            return false;
        }

        var placement = ReadPlacement(node);
        // An unreadable stamp counts as a hand placement, so a node carrying a damaged stamp is
        // left where it is rather than moved automatically.
        return placement is null
               || Math.Abs(placement.X - node.PositionX) > 0.1
               || Math.Abs(placement.Y - node.PositionY) > 0.1
               || placement.Width != node.Width
               || placement.Height != node.Height;
    }

    /// <summary>
    /// Returns whether the node was moved by hand or explicitly locked against automatic layout.
    /// </summary>
    public static bool IsLayoutLocked(NodeModel node) =>
        WasManuallyPlaced(node)
        || string.Equals(
            node.Metadata?.GetValueOrDefault("CanvasDirectorLayoutLocked"),
            "true",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Chooses one of three vertical layout lanes for a direct CRUD item.</summary>
    public static int Lane(CanvasLayoutItem item)
    {
        // Lowercasing leaves Korean text unchanged, so the Korean keywords match as written.
        var text = $"{item.Kind} {item.Title}".ToLowerInvariant();
        // The operations keywords are tested before the planning ones, so a title matching both,
        // such as "launch plan", goes to lane 2.
        if (new[] { "market", "support", "customer", "launch", "event", "repeat", "운영", "마케팅", "고객", "출시", "홍보", "대기", "반복" }
            .Any(text.Contains))
        {
            return 2;
        }

        // Keyword matching is a plain substring test on the lowercased kind and title, so "analy"
        // matches both "analysis" and "analytics".
        if (new[] { "research", "analy", "goal", "brief", "world", "plan", "조사", "분석", "목표", "기획", "세계관", "설정" }
            .Any(text.Contains))
        {
            return 0;
        }

        // Anything matching neither list lands in the middle production lane.
        return 1;
    }
}
