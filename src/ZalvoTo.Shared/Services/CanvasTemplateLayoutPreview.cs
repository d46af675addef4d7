/*
 * Immutable preview that pairs space frames before and after a template layout, with links, titles
 * by id, protected ids and an expiry time.
 */
namespace ZalvoTo.Shared.Services;

using ZalvoTo.Shared.Services.Layout;

public sealed record CanvasTemplateLayoutPreview(
    string Token,
    string TemplateId,
    CanvasSpaceFrame[] Before,
    CanvasSpaceFrame[] After,
    CanvasLayoutLink[] Links,
    Dictionary<Guid, string> Titles,
    Guid[] ProtectedIds,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Defaults to "open" unless an initializer sets it.
    /// </summary>
    public string SpatialStyle { get; init; } = "open";

    public BusinessSpatialArea[] Areas { get; init; } = Array.Empty<BusinessSpatialArea>();
}
