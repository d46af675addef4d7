/*
 * Holds native delegates and composite sequences in two dictionaries keyed by concept id.
 * Registering an id again replaces the earlier entry of that kind. One id may sit in both
 * dictionaries, so Exists reports true and CALL in the runtime picks the native entry first. On a
 * miss, the Try methods return false and a null out value.
 */
using System;
using System.Collections.Generic;

namespace ZalvoTo.Core.Services.ConceptRuntime;

public sealed class InMemoryConceptRegistry : IConceptRegistry
{
    private readonly Dictionary<ulong, Func<IReadOnlyList<object?>, object?>> _native = new();
    private readonly Dictionary<ulong, ConceptSequence> _composite = new();

    public bool Exists(ulong conceptId) => _native.ContainsKey(conceptId) || _composite.ContainsKey(conceptId);

    public bool TryGetNative(ulong conceptId, out Func<IReadOnlyList<object?>, object?> native)
        => _native.TryGetValue(conceptId, out native!);

    public bool TryGetComposite(ulong conceptId, out ConceptSequence composite)
        => _composite.TryGetValue(conceptId, out composite!);

    public void RegisterNative(ulong conceptId, Func<IReadOnlyList<object?>, object?> native)
        => _native[conceptId] = native;

    public void RegisterComposite(ulong conceptId, ConceptSequence seq)
        => _composite[conceptId] = seq;
}
