namespace ZalvoTo.Core.Services.ConceptRuntime;

/// <summary>
/// One call frame. ParentMemory is null only for the root layer, and callee layers point at the
/// caller's memory.
/// </summary>
public sealed class MindLayer
{
    public MindLayer(ConceptMemory memory, ConceptMemory? parentMemory, ulong? callerDstSlot)
    {
        Memory = memory;
        ParentMemory = parentMemory;
        CallerDstSlot = callerDstSlot;
    }

    public ConceptMemory Memory { get; }
    public ConceptMemory? ParentMemory { get; }

    // When a callee layer RETURNs, it writes into the caller's ParentMemory.
    // This preserves NearestSet semantics (it does not stop at the caller).
    public ulong? CallerDstSlot { get; }

    // Unwind flag: once set, the current layer stops executing further atoms and
    // returns to its caller.
    public bool IsReturnRequested { get; set; }
    /// <summary>
    /// Null means RETURN carried no value, so nothing is written to CallerDstSlot.
    /// </summary>
    public ulong? ReturnSrcSlot { get; set; }
}
