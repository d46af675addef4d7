// Stand-in for the Edgar layout library: the level graph, rooms and the connections between them.
namespace Edgar.GraphBasedGenerator.Grid2D;

public sealed class LevelDescriptionGrid2D<TRoom>
    where TRoom : notnull
{
    private readonly Dictionary<TRoom, RoomDescriptionGrid2D> _descriptions = new();
    private readonly List<TRoom> _rooms = new();
    private readonly List<(TRoom First, TRoom Second)> _connections = new();

    internal IReadOnlyList<TRoom> Rooms => _rooms;

    internal IReadOnlyList<(TRoom First, TRoom Second)> Connections => _connections;

    internal RoomDescriptionGrid2D DescriptionOf(TRoom room) => _descriptions[room];

    public void AddRoom(TRoom room, RoomDescriptionGrid2D roomDescription)
    {
        // Adding the same room twice throws, as Dictionary.Add does.
        _descriptions.Add(room, roomDescription);
        _rooms.Add(room);
    }

    public void AddConnection(TRoom room1, TRoom room2)
    {
        if (!_descriptions.ContainsKey(room1) || !_descriptions.ContainsKey(room2))
        {
            throw new ArgumentException("Both rooms must be added before they are connected.");
        }

        _connections.Add((room1, room2));
    }
}
