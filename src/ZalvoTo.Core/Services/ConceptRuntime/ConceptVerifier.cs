/*
 * Checks a sequence statically before ConceptRuntime executes it: literal slots and destination
 * slots must pass ConceptId.IsUserSlot, each atom must carry the fields its action needs, and
 * CALL/FLOW targets must exist in the registry. The first violation throws
 * ConceptVerificationException and ends the check. The runtime calls Verify on the top-level
 * sequence and again on each composite just before entering it. Jump targets are only checked for
 * being non-negative here; the upper bound against the atom count is enforced when the jump runs.
 */
using System;

namespace ZalvoTo.Core.Services.ConceptRuntime;

public sealed class ConceptVerifier
{
    /// <summary>
    /// Same value of 16 as the runtime's own limit, which it checks again before a composite call.
    /// An atom with 17 args fails here.
    /// </summary>
    public const int MaxParams = 16;

    /// <summary>
    /// Null arguments throw ArgumentNullException rather than a verification exception. Literals
    /// are checked before atoms, so a bad literal is reported first.
    /// </summary>
    public void Verify(ConceptSequence seq, IConceptRegistry registry)
    {
        if (seq is null) throw new ArgumentNullException(nameof(seq));
        if (registry is null) throw new ArgumentNullException(nameof(registry));

        foreach (var lit in seq.Literals)
        {
            if (!ConceptId.IsUserSlot(lit.Slot))
                throw new ConceptVerificationException("Literal slot " + ConceptId.ToHex64(lit.Slot) + " is in Kernel Space. AccessViolation.");
        }

        foreach (var atom in seq.Atoms)
        {
            VerifyAtom(atom, registry);
        }
    }

    private static void VerifyAtom(ConceptAtom atom, IConceptRegistry registry)
    {
        if (atom is null) throw new ConceptVerificationException("Atom is null.");

        // Applies to every action, not just CALL and FLOW.
        if (atom.Args.Count > MaxParams)
            throw new ConceptVerificationException($"Args.Count exceeds MaxParams({MaxParams}).");

        // This destination check runs for all actions before the per-action switch.
        if (atom.DstSlot is not null && !ConceptId.IsUserSlot(atom.DstSlot.Value))
            throw new ConceptVerificationException("DstSlot " + ConceptId.ToHex64(atom.DstSlot.Value) + " is in Kernel Space. AccessViolation.");

        switch (atom.Action)
        {
            case ConceptAction.Set:
                if (atom.DstSlot is null) throw new ConceptVerificationException("SET requires dst.");
                if (atom.SrcSlot is null) throw new ConceptVerificationException("SET requires src.");
                break;

            // Exists accepts either a native or a composite id. At run time CALL prefers the
            // native entry if both exist.
            case ConceptAction.Call:
                if (atom.TargetId is null) throw new ConceptVerificationException("CALL requires targetId.");
                if (!registry.Exists(atom.TargetId.Value))
                    throw new ConceptVerificationException("CALL target not found in registry: " + ConceptId.ToHex64(atom.TargetId.Value));
                break;

            // A native-only id passes this check, but the runtime's FLOW then throws
            // InvalidOperationException because FLOW needs a composite.
            case ConceptAction.Flow:
                if (atom.TargetId is null) throw new ConceptVerificationException("FLOW requires targetId.");
                if (!registry.Exists(atom.TargetId.Value))
                    throw new ConceptVerificationException("FLOW target not found in registry: " + ConceptId.ToHex64(atom.TargetId.Value));
                break;

            case ConceptAction.Return:
                // SrcSlot is optional.
                break;

            // For example, jumpTo 10 in a five-atom sequence passes here but throws when the jump
            // executes.
            case ConceptAction.Jump:
                if (atom.JumpTo is null) throw new ConceptVerificationException("JUMP requires jumpTo.");
                if (atom.JumpTo.Value < 0) throw new ConceptVerificationException("JUMP jumpTo must be >= 0.");
                break;

            // Unlike SET, the condition slot's space is checked here as well as its presence.
            case ConceptAction.JumpIfFalse:
                if (atom.SrcSlot is null) throw new ConceptVerificationException("JUMP_IF_FALSE requires srcSlot (condition slot).");
                if (!ConceptId.IsUserSlot(atom.SrcSlot.Value)) throw new ConceptVerificationException("SrcSlot " + ConceptId.ToHex64(atom.SrcSlot.Value) + " is in Kernel Space. AccessViolation.");
                if (atom.JumpTo is null) throw new ConceptVerificationException("JUMP_IF_FALSE requires jumpTo.");
                if (atom.JumpTo.Value < 0) throw new ConceptVerificationException("JUMP_IF_FALSE jumpTo must be >= 0.");
                break;

            default:
                throw new ConceptVerificationException($"Unknown action: {atom.Action}");
        }
    }
}

/// <summary>
/// Lets callers tell verification failures apart from the runtime's InvalidOperationException
/// errors.
/// </summary>
public sealed class ConceptVerificationException : Exception
{
    public ConceptVerificationException(string message) : base(message) { }
}
