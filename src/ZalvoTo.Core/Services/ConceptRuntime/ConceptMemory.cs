using System.Collections.Generic;

namespace ZalvoTo.Core.Services.ConceptRuntime;

/// <summary>
/// Slot memory of one layer. Reads fall back to the parent chain; SetNearest writes to the nearest
/// memory in the chain that already holds the slot, or locally when none does.
/// </summary>
public sealed class ConceptMemory
{
    private readonly Dictionary<ulong, ConceptSlot> _slots = new();
    private readonly ConceptMemory? _parentMemory;

    public ConceptMemory(string name, ConceptMemory? parentMemory = null)
    {
        Name = name;
        _parentMemory = parentMemory;
    }

    public string Name { get; }

    public ConceptSlot? Get(ulong slot)
    {
        for (var memory = this; memory is not null; memory = memory._parentMemory)
        {
            if (memory._slots.TryGetValue(slot, out var found)) return found;
        }

        return null;
    }

    public void SetLocal(ulong slot, ulong typeId, object? value)
        => _slots[slot] = new ConceptSlot(typeId, value);

    public void SetNearest(ulong slot, ulong typeId, object? value)
    {
        for (var memory = this; memory is not null; memory = memory._parentMemory)
        {
            if (memory._slots.ContainsKey(slot))
            {
                memory.SetLocal(slot, typeId, value);
                return;
            }
        }

        SetLocal(slot, typeId, value);
    }

    /// <summary>
    /// This layer's own slots, without the parents'.
    /// </summary>
    public IEnumerable<KeyValuePair<ulong, ConceptSlot>> EnumerateLocalSlots() => _slots;
}

public sealed class ConceptSlot
{
    public ConceptSlot(ulong typeId, object? value)
    {
        TypeId = typeId;
        Value = value;
    }

    public ulong TypeId { get; }
    public object? Value { get; }
}
