/*
 * Registers every catalog primitive with the in-memory registry, keyed by ConceptHash.Hash64 of
 * its signature.
 */
using ZalvoTo.Core.Services.ConceptRuntime;
using ZalvoTo.Kernel.Manifest;

namespace ZalvoTo.Kernel.Registry;

public static class KernelRegistry
{
    public static void RegisterAll(InMemoryConceptRegistry registry)
    {
        if (registry is null)
        {
            throw new ArgumentNullException(nameof(registry));
        }

        foreach (var def in KernelPrimitiveCatalog.Definitions)
        {
            var conceptId = ConceptHash.Hash64(def.Signature);
            // Each closure captures its own def, and every call dispatches by that signature.
            registry.RegisterNative(conceptId, args => KernelNativeDispatch.Invoke(def.Signature, args));
        }
    }
}
