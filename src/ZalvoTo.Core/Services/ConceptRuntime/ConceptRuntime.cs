using System;
using System.Collections.Generic;

namespace ZalvoTo.Core.Services.ConceptRuntime;

/// <summary>
/// Runs verified sequences on a stack of layers. The root layer sits at the bottom and RETURN never
/// pops it; only Reset replaces it.
/// </summary>
public sealed class ConceptRuntime
{
    // =========================================================================
    // Fixed memory layout (deterministic, verifier-enforced)
    // =========================================================================
    // Parameters are mapped to fixed slot ids ParamBase + index so users can
    // compute src/dst ids without runtime discovery.
    private const ulong ParamBase = 0x8000_0000UL;
    /// <summary>
    /// Matches ConceptVerifier.MaxParams, so params occupy ParamBase through ParamBase + 15.
    /// </summary>
    private const int MaxParams = 16;

    private readonly IConceptRegistry _registry;
    private readonly ConceptVerifier _verifier;

    /// <summary>
    /// Not readonly because Reset swaps in a fresh root memory.
    /// </summary>
    private ConceptMemory _rootMemory;
    private readonly Stack<MindLayer> _stack = new();

    public ConceptRuntime(IConceptRegistry registry, ConceptVerifier verifier)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));

        _rootMemory = new ConceptMemory("root");
        _stack.Push(new MindLayer(_rootMemory, null, null));
    }

    public MindLayer CurrentLayer => _stack.Peek();
    public ConceptMemory CurrentMemory => CurrentLayer.Memory;
    public ConceptMemory RootMemory => _rootMemory;

    /// <summary>
    /// Drops every layer and all root contents. The registry and verifier are kept.
    /// </summary>
    public void Reset()
    {
        _stack.Clear();
        _rootMemory = new ConceptMemory("root");
        _stack.Push(new MindLayer(_rootMemory, null, null));
    }

    /// <summary>
    /// Verification throws before any literal is loaded, so a rejected sequence leaves memory
    /// untouched. It runs in whatever layer is current, normally root.
    /// </summary>
    public void Execute(ConceptSequence seq)
    {
        if (seq is null) throw new ArgumentNullException(nameof(seq));

        // Verify the IR before running (slot spaces, arg counts, registry refs).
        _verifier.Verify(seq, _registry);

        // Deterministically preload literals into the current layer's memory.
        PreloadLiteralsIntoCurrentMemory(seq);

        ExecuteAtoms(seq.Atoms);
    }

    // =========================================================================
    // Core
    // =========================================================================

    private void ExecuteAtoms(List<ConceptAtom> atoms)
    {
        // Index-based loop so JUMP / JUMP_IF_FALSE can redirect the
        // instruction pointer.
        for (int ip = 0; ip < atoms.Count; )
        {
            var atom = atoms[ip];

            // Default next instruction pointer; actions may override for JUMP
            // or JUMP_IF_FALSE branches.
            int nextIp = ip + 1;

            ExecuteAtom(atom, atoms.Count, ref nextIp);

            // If RETURN was requested, unwind the current layer (or stop at root).
            while (CurrentLayer.IsReturnRequested)
            {
                // Only the root layer is left. Clearing the flag lets the next Execute run
                // normally.
                if (_stack.Count == 1)
                {
                    // Root "return" ends the sequence quietly.
                    CurrentLayer.IsReturnRequested = false;
                    CurrentLayer.ReturnSrcSlot = null;
                    return;
                }

                // Pops the layer that issued RETURN and stops this atom list. ExecuteComposite
                // then finds its layer gone and does not pop again, and the caller resumes at its
                // next atom.
                UnwindCurrentLayer();
                return;
            }

            ip = nextIp;
        }
    }

    private void ExecuteAtom(ConceptAtom atom, int atomsCount, ref int nextIp)
    {
        switch (atom.Action)
        {
            case ConceptAction.Set:
                ExecSet(atom);
                break;

            case ConceptAction.Call:
                ExecCall(atom);
                break;

            case ConceptAction.Flow:
                ExecFlow(atom);
                break;

            case ConceptAction.Return:
                ExecReturn(atom);
                break;

            case ConceptAction.Jump:
                ExecJump(atom, atomsCount, ref nextIp);
                break;

            case ConceptAction.JumpIfFalse:
                ExecJumpIfFalse(atom, atomsCount, ref nextIp);
                break;

            default:
                throw new InvalidOperationException($"Unknown action: {atom.Action}");
        }
    }

    private void ExecSet(ConceptAtom atom)
    {
        if (atom.DstSlot is null || atom.SrcSlot is null)
            throw new InvalidOperationException("SET requires dst and src.");

        // A missing src slot copies null with type id 0.
        var src = CurrentMemory.Get(atom.SrcSlot.Value);

        // NearestSet semantics propagate up the parent chain.
        CurrentMemory.SetNearest(atom.DstSlot.Value, src?.TypeId ?? 0UL, src?.Value);
    }

    private void ExecCall(ConceptAtom atom)
    {
        if (atom.TargetId is null) throw new InvalidOperationException("CALL requires targetId.");

        // Prefer native if present, else composite.
        if (_registry.TryGetNative(atom.TargetId.Value, out var native))
        {
            var args = ResolveArgs(atom.Args);
            var result = native(args);

            if (atom.DstSlot is not null)
            {
                // Native results carry type id 0. Without a dst the result is discarded.
                CurrentMemory.SetNearest(atom.DstSlot.Value, 0UL, result);
            }

            return;
        }

        // Reached only when no native is registered under this id. A native shadows a composite
        // with the same id.
        if (_registry.TryGetComposite(atom.TargetId.Value, out var composite))
        {
            ExecuteComposite(atom.TargetId.Value, composite, atom.Args, atom.DstSlot);
            return;
        }

        throw new InvalidOperationException("CALL target not found: " + ConceptId.ToHex64(atom.TargetId.Value));
    }

    private void ExecFlow(ConceptAtom atom)
    {
        if (atom.TargetId is null) throw new InvalidOperationException("FLOW requires targetId.");

        // Unlike CALL, FLOW never runs a native. An id registered only as native passes the
        // verifier's Exists check but fails here.
        if (!_registry.TryGetComposite(atom.TargetId.Value, out var composite))
            throw new InvalidOperationException("FLOW target is not a composite concept: " + ConceptId.ToHex64(atom.TargetId.Value));

        ExecuteComposite(atom.TargetId.Value, composite, atom.Args, atom.DstSlot);
    }

    private void ExecuteComposite(ulong targetId, ConceptSequence composite, List<ulong> argSlots, ulong? callerDstSlot)
    {
        // Verify callee on demand.
        _verifier.Verify(composite, _registry);

        // The callee is re-verified on every call, recursion included. This count check repeats
        // the verifier's per-atom limit at run time.
        if (argSlots.Count > MaxParams)
            throw new InvalidOperationException($"Composite args exceed MaxParams({MaxParams}).");

        // Resolve args in the CALLER memory BEFORE switching to callee layer.
        var resolvedArgs = ResolveArgs(argSlots);

        // Create callee layer (ParentMemory chain enables NearestSet writes).
        var calleeMemory = new ConceptMemory(
            "flow_" + ConceptId.ToHex64(targetId),
            parentMemory: CurrentMemory);

        // ParentMemory is the caller's memory, captured before the push changes CurrentMemory.
        var layer = new MindLayer(calleeMemory, CurrentMemory, callerDstSlot);
        _stack.Push(layer);

        try
        {
            // Deterministic: preload literals into callee layer memory.
            PreloadLiteralsIntoCurrentMemory(composite);

            // Map params into callee memory at fixed param slot ids.
            for (int i = 0; i < resolvedArgs.Count; i++)
            {
                // Params are written after literals, so an arg overrides a literal at the same slot.
                // Example: the third arg (i = 2) lands at 0x8000_0002.
                ulong paramSlot = ParamBase + (ulong)i;
                CurrentMemory.SetLocal(paramSlot, 0UL, resolvedArgs[i]);
            }

            ExecuteAtoms(composite.Atoms);
        }
        catch
        {
            // Drop this callee layer so the caller resumes in its own memory.
            if (_stack.Count > 1 && ReferenceEquals(_stack.Peek(), layer))
                _stack.Pop();
            throw;
        }

        // If RETURN unwound past us (or we were popped), we're done.
        if (_stack.Count == 0)
            throw new InvalidOperationException("Runtime stack became empty during composite execution.");

        // If RETURN ran, UnwindCurrentLayer already popped this layer. Falling off the end without
        // RETURN pops normally and leaves the caller's dst slot unchanged.
        if (!ReferenceEquals(_stack.Peek(), layer))
            return;

        // A pending return request is left for the caller to unwind.
        if (_stack.Peek().IsReturnRequested)
            return;

        // Normal completion: pop back to caller.
        _stack.Pop();
    }

    private void ExecJump(ConceptAtom atom, int atomsCount, ref int nextIp)
    {
        if (atom.JumpTo is null) throw new InvalidOperationException("JUMP requires jumpTo.");

        // The verifier only rejects negatives. The upper bound depends on the running atom list,
        // so it is checked here. The index is absolute, so 0 restarts the list.
        int target = atom.JumpTo.Value;
        // Absolute instruction index.
        if (target < 0 || target >= atomsCount)
            throw new InvalidOperationException($"JUMP jumpTo out of range: {target} (atoms={atomsCount})");

        nextIp = target;
    }

    private void ExecJumpIfFalse(ConceptAtom atom, int atomsCount, ref int nextIp)
    {
        if (atom.SrcSlot is null) throw new InvalidOperationException("JUMP_IF_FALSE requires srcSlot.");
        if (atom.JumpTo is null) throw new InvalidOperationException("JUMP_IF_FALSE requires jumpTo.");

        int target = atom.JumpTo.Value;
        // The range is checked before the condition is read, so a bad target throws even when the
        // branch would not be taken.
        if (target < 0 || target >= atomsCount)
            throw new InvalidOperationException($"JUMP_IF_FALSE jumpTo out of range: {target} (atoms={atomsCount})");

        var src = CurrentMemory.Get(atom.SrcSlot.Value);
        bool cond = ToBool(src?.Value);
        if (!cond)
        {
            nextIp = target;
        }
    }

    /// <summary>
    /// Examples: null, 0, "false" and "maybe" are false; 2 and "True" are true. A JsonElement (a
    /// "json" literal) cannot be converted, so even JSON true counts as false.
    /// </summary>
    private static bool ToBool(object? value)
    {
        if (value is null) return false;
        if (value is bool b) return b;

        // Fall back to Convert.ToBoolean; anything that can't be converted is falsey.
        try
        {
            return Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return false;
        }
    }

    private void ExecReturn(ConceptAtom atom)
    {
        // RETURN sets a flag on the current layer, requesting unwinding of the
        // call stack until we reach the caller's next instruction.
        CurrentLayer.IsReturnRequested = true;
        // A null SrcSlot means RETURN without a value, and the caller's dst is then left as is.
        CurrentLayer.ReturnSrcSlot = atom.SrcSlot;
    }

    private void UnwindCurrentLayer()
    {
        // This method pops ONE layer due to RETURN and writes to caller if
        // configured.
        var layer = _stack.Peek();

        object? retVal = null;
        // The value is read before the pop, while the callee memory is still on the layer.
        bool hasRetVal = layer.ReturnSrcSlot is not null;

        if (hasRetVal)
        {
            ulong retSrc = layer.ReturnSrcSlot!.Value;
            retVal = layer.Memory.Get(retSrc)?.Value;
        }

        _stack.Pop();

        if (layer.CallerDstSlot is not null && hasRetVal)
        {
            if (layer.ParentMemory is null) return;

            // Write directly into caller's ParentMemory chain to preserve NearestSet.
            layer.ParentMemory.SetNearest(layer.CallerDstSlot.Value, 0UL, retVal);
        }

        // Clear return flag on caller (it may continue executing).
        var caller = _stack.Peek();
        caller.IsReturnRequested = false;
        caller.ReturnSrcSlot = null;
    }

    // =========================================================================
    // Literals + args
    // =========================================================================

    private void PreloadLiteralsIntoCurrentMemory(ConceptSequence seq)
    {
        foreach (var lit in seq.Literals)
        {
            // Literals are stored with type id 0. A later literal with the same slot overwrites an
            // earlier one, and a Materialize failure stops preloading partway.
            CurrentMemory.SetLocal(lit.Slot, 0UL, lit.Materialize());
        }
    }

    /// <summary>
    /// Reads from whatever memory is current, so it must run before a callee layer is pushed.
    /// Missing slots become null, and order and count match argSlots.
    /// </summary>
    private List<object?> ResolveArgs(List<ulong> argSlots)
    {
        var list = new List<object?>(argSlots.Count);
        foreach (var s in argSlots)
        {
            var slot = CurrentMemory.Get(s);
            list.Add(slot?.Value);
        }
        return list;
    }
}
