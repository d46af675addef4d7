namespace ZalvoTo.Shared.Services.Layout;

/// <summary>One point of a routed edge path, in canvas coordinates (Y up).</summary>
public readonly record struct LayoutPoint(double X, double Y);
