/*
 * Result records: titled areas with bounds and member node ids, alongside node frames.
 */
namespace ZalvoTo.Shared.Services.Layout;

public sealed record BusinessSpatialArea(string Id, string Title, string KoreanTitle,
    double X, double Y, double Width, double Height, Guid[] Nodes);
public sealed record BusinessSpatialPlan(CanvasSpaceFrame[] Frames, BusinessSpatialArea[] Areas);
