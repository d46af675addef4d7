namespace ZalvoTo.Core.Services.ConceptRuntime;

/// <summary>
/// Process-wide kernel entry point. The host fills Registry once at start with
/// ZalvoTo.Kernel.Registry.KernelRegistry.RegisterAll(ConceptKernel.Registry); composites defined at
/// run time (Concept.DefineComposite) are added to the same registry.
/// </summary>
public static class ConceptKernel
{
    public static InMemoryConceptRegistry Registry { get; } = new();

    public static ulong Hash64(string signature) => ConceptHash.Hash64(signature);
}
