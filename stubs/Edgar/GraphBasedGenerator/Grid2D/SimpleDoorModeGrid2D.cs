// Stand-in for the Edgar layout library: doors of a given length anywhere along a room's sides,
// keeping cornerDistance cells away from each corner.
namespace Edgar.GraphBasedGenerator.Grid2D;

public sealed class SimpleDoorModeGrid2D
{
    public SimpleDoorModeGrid2D(int doorLength, int cornerDistance)
    {
        DoorLength = doorLength;
        CornerDistance = cornerDistance;
    }

    internal int DoorLength { get; }

    internal int CornerDistance { get; }
}
