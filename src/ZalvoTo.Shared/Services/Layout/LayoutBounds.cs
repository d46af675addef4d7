namespace ZalvoTo.Shared.Services.Layout;

/// <summary>A box in Y-up canvas coordinates: Top is the larger Y, Bottom the smaller.</summary>
public readonly record struct LayoutBounds(double Left, double Right, double Top, double Bottom)
{
    public double Width => Right - Left;
    public double Height => Top - Bottom;
    public double Area => Width * Height;
}
