using System;

namespace ZalvoTo.Kernel.Store;

/// <summary>
/// SQLite INTEGER is signed 64-bit.
/// Mind ConceptId works in 64-bit hash space.
///
/// We safely map 64-bit unsigned ConceptId <-> SQL key using a bit reinterpretation.
/// This preserves uniqueness and stability.
/// </summary>
public static class ConceptIdSql
{
    public static long ToSqlKey(ulong hash64)
    {
        // Bit reinterpretation: values of 2^63 and above become negative, e.g. 0xFFFFFFFFFFFFFFFF
        // maps to -1.
        return unchecked((long)hash64);
    }

    public static ulong FromSqlKey(long key)
    {
        // Exact inverse of ToSqlKey, so any ulong round-trips unchanged.
        return unchecked((ulong)key);
    }

    public static long ToSqlKeyFromHex(string hex64)
    {
        // Validate first so that bad input fails with a FormatException that names the offending
        // text.
        if (!global::ZalvoTo.Core.Services.ConceptRuntime.ConceptId.IsValidHex64(hex64))
        {
            throw new FormatException($"Invalid hex64: '{hex64}'");
        }

        var h = global::ZalvoTo.Core.Services.ConceptRuntime.ConceptId.ParseHex64(hex64);
        return ToSqlKey(h);
    }
}
