using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

public partial class MindMapStateService : IMindMapService
{
    /// <summary>
    /// One Canvas Task as its panel shows it: the request, the machine status ("completed",
    /// "running", ...) with its display label, the result, whether a run is active, and its steps.
    /// </summary>
    public sealed record CanvasTaskPanelSnapshot(
        Guid RootId,
        string Title,
        string Request,
        string Status,
        string StatusLabel,
        string Result,
        bool Busy,
        IReadOnlyList<CanvasTaskPanelStep> Steps);

    /// <summary>One generated step of a Canvas Task; After lists the steps it runs after.</summary>
    public sealed record CanvasTaskPanelStep(
        Guid Id,
        string Title,
        string Kind,
        string Status,
        string Instruction,
        string Result,
        string Error,
        IReadOnlyList<Guid> After);

    /// <summary>A node's new position and size from the canvas, applied as one undo step.</summary>
    public sealed record NodeLayoutUpdateDto(Guid NodeId, double X, double Y, double Width, double Height);

    /// <summary>The image node that kept the stack, the nodes folded into it and how many variants it gained.</summary>
    public sealed record MergeImageStackResult(Guid PrimaryNodeId, IReadOnlyList<Guid> RemovedNodeIds, int AddedVariants);
}
