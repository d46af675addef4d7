// Stand-in for the Edgar layout library: the templates a room may use. This stand-in lays out a
// corridor room like any other room.
namespace Edgar.GraphBasedGenerator.Grid2D;

public sealed class RoomDescriptionGrid2D
{
    public RoomDescriptionGrid2D(bool isCorridor, List<RoomTemplateGrid2D> roomTemplates)
    {
        IsCorridor = isCorridor;
        RoomTemplates = roomTemplates.ToList();
    }

    internal bool IsCorridor { get; }

    internal IReadOnlyList<RoomTemplateGrid2D> RoomTemplates { get; }
}
