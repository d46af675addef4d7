namespace ZalvoTo.Core.Models;

/// <summary>Position, size and expansion of one node, saved apart from its content.</summary>
public class NodeLayoutModel
{
    public Guid NodeId { get; set; }
    public double PositionX { get; set; }
    public double PositionY { get; set; }
    public double PositionZ { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool IsExpanded { get; set; } = true;
    public int OriginalHeight { get; set; }
}
