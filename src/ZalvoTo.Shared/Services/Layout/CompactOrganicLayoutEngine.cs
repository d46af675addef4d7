/*
 * Plain records for a compact layout: sized items by index, edges between item indexes, resulting
 * positions and rectangular obstacles.
 */
namespace ZalvoTo.Shared.Services.Layout;

public sealed record CompactOrganicLayoutItem(
    int Index, double Width, double Height);
public sealed record CompactOrganicLayoutEdge(
    int FromIndex, int ToIndex);
public sealed record CompactOrganicLayoutPosition(double X, double Y);
public sealed record CompactOrganicLayoutObstacle(
    double X, double Y, double Width, double Height);
