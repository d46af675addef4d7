/*
 * Immutable records capturing a board's node layout at one epoch.
 */
namespace ZalvoTo.Shared.Services;

public sealed record CanvasGrowthNode(
    Guid Id,
    double X,
    double Y,
    int Width,
    int Height,
    string Space,
    string Area,
    string Status,
    bool Automated,
    bool AutoPositioned);

/// <summary>
/// Record equality compares the Nodes array by reference, not by its elements.
/// </summary>
public sealed record CanvasGrowthSnapshot(
    string BoardId,
    long Epoch,
    bool Settled,
    bool Quiet,
    CanvasGrowthNode[] Nodes);
