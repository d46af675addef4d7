namespace ZalvoTo.Shared.Services;

/// <summary>A planned link from one Canvas node to another, with the kind of link.</summary>
public sealed record CanvasTopologyPlan(Guid SourceId, Guid TargetId, string Kind);

/// <summary>
/// Plans Canvas link changes before the nodes they join are inserted, so the insert and the link
/// are applied together as one change.
/// </summary>
public static class CanvasTopologyExtractor
{
    public static CanvasTopologyPlan PlanCreateLink(Guid sourceId, Guid targetId, string kind)
    {
        if (sourceId == Guid.Empty || targetId == Guid.Empty || sourceId == targetId)
            throw new InvalidOperationException("A link needs two different nodes.");
        return new CanvasTopologyPlan(sourceId, targetId, kind);
    }
}
