// Stand-in for the Edgar layout library: room outlines on the integer grid. Only the square
// outline that the layout service asks for is supported.
namespace Edgar.Geometry;

public sealed class PolygonGrid2D
{
    private PolygonGrid2D(int width, int height)
    {
        Width = width;
        Height = height;
    }

    internal int Width { get; }

    internal int Height { get; }

    public static PolygonGrid2D GetSquare(int size)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(size);
        return new PolygonGrid2D(size, size);
    }
}
