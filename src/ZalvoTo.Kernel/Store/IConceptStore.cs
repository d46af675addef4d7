namespace ZalvoTo.Kernel.Store;

/// <summary>
/// Read side of the concept library that the SQLite-backed registry resolves composites from.
/// </summary>
public interface IConceptStore
{
    bool TryGet(long id, out ConceptConcept result);
}
