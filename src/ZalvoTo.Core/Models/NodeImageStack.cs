namespace ZalvoTo.Core.Models;

/// <summary>
/// The images stacked on one image node (merged image nodes become variants of one stack).
/// </summary>
public class NodeImageStack
{
    public List<NodeImageVariant> Variants { get; set; } = new();

    public NodeImageStack Clone() => new()
    {
        Variants = (Variants ?? new()).Select(variant => variant.Clone()).ToList()
    };
}

public class NodeImageVariant
{
    public string? AssetId { get; set; }
    public NodeImageGeneration? Generation { get; set; }

    public NodeImageVariant Clone() => new()
    {
        AssetId = AssetId,
        Generation = Generation == null ? null : new NodeImageGeneration { RequestId = Generation.RequestId }
    };
}

/// <summary>How a variant was generated; RequestId ties it to the generation request.</summary>
public class NodeImageGeneration
{
    public string? RequestId { get; set; }
}
