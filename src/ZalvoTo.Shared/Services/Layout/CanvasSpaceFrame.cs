namespace ZalvoTo.Shared.Services.Layout;

/// <summary>Platform-neutral Canvas Frame geometry for business layout safety checks.</summary>
public sealed record CanvasSpaceFrame(Guid Id, double X, double Y, int Width, int Height, bool Movable = false);
