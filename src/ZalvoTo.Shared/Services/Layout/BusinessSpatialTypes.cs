/*
 * Immutable records carrying catalog areas, business profiles and caller-supplied layout hints
 * that the catalog validates.
 */
namespace ZalvoTo.Shared.Services.Layout;

public sealed record BusinessArea(string Id, string Title, string KoreanTitle, string[] Terms);
public sealed record BusinessSpatialProfile(string Id, string Title, string KoreanTitle, string Description, string KoreanDescription, string[] Areas);
public sealed record CanvasSpatialAnchor(string AreaId, double X, double Y);
public sealed record CanvasSpatialHints(string Style, CanvasSpatialAnchor[] Anchors);
