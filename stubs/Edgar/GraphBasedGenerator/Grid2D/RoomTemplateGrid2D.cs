// Stand-in for the Edgar layout library: one shape a room may take, with its doors.
using Edgar.Geometry;

namespace Edgar.GraphBasedGenerator.Grid2D;

public sealed class RoomTemplateGrid2D
{
    public RoomTemplateGrid2D(PolygonGrid2D outline, SimpleDoorModeGrid2D doors)
    {
        Outline = outline;
        Doors = doors;
    }

    internal PolygonGrid2D Outline { get; }

    internal SimpleDoorModeGrid2D Doors { get; }
}
