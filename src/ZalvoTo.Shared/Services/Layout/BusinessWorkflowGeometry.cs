/*
 * Immutable records for sized workflow nodes and their placed X/Y positions, grouped with engine
 * and orientation strings.
 */
namespace ZalvoTo.Shared.Services.Layout;

/// <summary>
/// Area is optional and defaults to an empty string.
/// </summary>
public sealed record CanvasBusinessWorkflowNode(string Id, string[] After, int Width, int Height, string Kind, string Area = "");
public sealed record CanvasBusinessWorkflowPosition(string Id, double X, double Y, int Width, int Height);
public sealed record CanvasBusinessWorkflowGeometry(string Engine, string Orientation, CanvasBusinessWorkflowPosition[] Nodes);
