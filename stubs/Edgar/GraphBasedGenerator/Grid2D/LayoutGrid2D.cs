// Stand-in for the Edgar layout library: a generated layout, one placed room per level room.
using Edgar.Geometry;

namespace Edgar.GraphBasedGenerator.Grid2D;

public sealed class LayoutGrid2D<TRoom>
{
    internal LayoutGrid2D(List<LayoutRoomGrid2D<TRoom>> rooms)
    {
        Rooms = rooms;
    }

    public List<LayoutRoomGrid2D<TRoom>> Rooms { get; }
}

public sealed class LayoutRoomGrid2D<TRoom>
{
    internal LayoutRoomGrid2D(TRoom room, Vector2Int position)
    {
        Room = room;
        Position = position;
    }

    public TRoom Room { get; }

    /// <summary>The room's lowest-left grid cell corner.</summary>
    public Vector2Int Position { get; }
}
