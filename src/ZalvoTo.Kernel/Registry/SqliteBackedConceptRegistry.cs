/*
 * Resolves concept ids by checking the native registry first and then loading composites from the
 * concept store. A composite's JSON body is parsed into a ConceptSequence and cached by id. The
 * lock guards only the cache, while the store read and the parse run outside it. Two threads that
 * miss at the same moment may both parse, and the later write replaces the earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalvoTo.Core.Services.ConceptRuntime;
using ZalvoTo.Kernel.Store;

namespace ZalvoTo.Kernel.Registry;

/// <summary>
/// Kernel registry that delegates native resolution to an inner registry and resolves composite signatures from SQLite.
/// </summary>
public sealed class SqliteBackedConceptRegistry : IConceptRegistry
{
    private readonly IConceptRegistry _nativeRegistry;
    private readonly IConceptStore _store;
    private readonly object _gate = new();
    private readonly Dictionary<ulong, ConceptSequence> _compositeCache = new();

    public SqliteBackedConceptRegistry(IConceptRegistry nativeRegistry, IConceptStore store)
    {
        _nativeRegistry = nativeRegistry ?? throw new ArgumentNullException(nameof(nativeRegistry));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public bool Exists(ulong conceptId)
    {
        // Because natives are checked first, a native id never causes a store read.
        if (_nativeRegistry.Exists(conceptId))
        {
            return true;
        }

        return TryGetComposite(conceptId, out _);
    }

    public bool TryGetNative(ulong conceptId, out Func<IReadOnlyList<object>, object> native)
        => _nativeRegistry.TryGetNative(conceptId, out native);

    public bool TryGetComposite(ulong conceptId, out ConceptSequence composite)
    {
        lock (_gate)
        {
            if (_compositeCache.TryGetValue(conceptId, out composite!))
            {
                return true;
            }
        }

        var key = ConceptIdSql.ToSqlKey(conceptId);
        if (!_store.TryGet(key, out var concept))
        {
            composite = null!;
            return false;
        }

        // A blank body counts as "not a composite" and is not cached, so every call asks the store
        // again.
        if (string.IsNullOrWhiteSpace(concept.Body))
        {
            composite = null!;
            return false;
        }

        try
        {
            composite = ConceptSequence.FromJson(concept.Body);
        }
        catch (Exception ex)
        {
            // A malformed body throws rather than returning false, so Exists can throw too, and
            // nothing is cached for that id.
            throw new InvalidOperationException(
                $"Failed to parse composite body for concept {ConceptId.ToHex64(conceptId)} (signature='{concept.Signature}').",
                ex);
        }

        lock (_gate)
        {
            _compositeCache[conceptId] = composite;
        }

        return true;
    }
}
