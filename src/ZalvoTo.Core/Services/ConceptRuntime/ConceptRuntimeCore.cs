/*
 * Declares concept runtime action kinds and a registry that resolves ulong concept ids to native
 * functions or composite sequences.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ZalvoTo.Core.Services.ConceptRuntime
{
    public enum ConceptAction
    {
        Set,
        Call,
        Flow,
        Return,
        Jump,
        JumpIfFalse
    }

    public interface IConceptRegistry
    {
        bool Exists(ulong conceptId);
        bool TryGetNative(ulong conceptId, out Func<IReadOnlyList<object?>, object?> native);
        bool TryGetComposite(ulong conceptId, out ConceptSequence composite);
    }
}
