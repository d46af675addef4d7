namespace ZalvoTo.Core.Models;

/// <summary>A loop of nodes on a board, kept with the board's nodes.</summary>
public class CycleModel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public List<Guid> NodeIds { get; set; } = new();

    public static CycleModel? Clone(CycleModel? cycle) => cycle == null ? null : new CycleModel
    {
        Id = cycle.Id,
        NodeIds = new List<Guid>(cycle.NodeIds ?? new())
    };
}
