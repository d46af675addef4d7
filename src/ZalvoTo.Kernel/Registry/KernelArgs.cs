/*
 * Reads loosely typed call arguments by position and converts them to the type the caller needs.
 * Every getter goes through Get, which turns an out-of-range index into null. The scalar getters
 * map a null or unconvertible value to the caller's fallback instead of throwing. GetList and
 * GetDict throw instead, because no fallback collection is offered.
 */
using System;
using System.Collections.Generic;

namespace ZalvoTo.Kernel.Registry;

internal static class KernelArgs
{
    /// <summary>
    /// Any index below zero or at or past Count yields null, so callers can probe optional trailing
    /// arguments without a bounds check. A null entry stored in the list also comes back as null,
    /// so the two cases look the same.
    /// </summary>
    public static object? Get(IReadOnlyList<object> args, int index)
    {
        if (index < 0 || index >= args.Count)
            return null;
        return args[index];
    }

    public static double GetDouble(IReadOnlyList<object> args, int index, double fallback = 0.0)
    {
        var v = Get(args, index);
        if (v == null) return fallback;
        // InvariantCulture makes a string such as "1.5" parse the same way on every machine. Any
        // conversion exception, such as a FormatException for "abc", is caught and turned into the
        // fallback.
        try { return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }

    public static long GetInt64(IReadOnlyList<object> args, int index, long fallback = 0)
    {
        var v = Get(args, index);
        if (v == null) return fallback;
        try { return Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }

    public static int GetInt32(IReadOnlyList<object> args, int index, int fallback = 0)
    {
        var v = Get(args, index);
        if (v == null) return fallback;
        // A value outside the int range fails to convert. For example, the long 3000000000 throws
        // OverflowException, which is caught, so the fallback is returned rather than a truncated
        // number.
        try { return Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }

    public static bool GetBool(IReadOnlyList<object> args, int index, bool fallback = false)
    {
        var v = Get(args, index);
        if (v == null) return fallback;
        // Numeric values convert too: any non-zero number gives true. Strings must read "true" or
        // "false", ignoring case; anything else gives the fallback.
        try { return Convert.ToBoolean(v, System.Globalization.CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }

    public static string GetString(IReadOnlyList<object> args, int index, string fallback = "")
    {
        var v = Get(args, index);
        // Any non-null value is accepted through ToString, so a number 5 becomes "5". The fallback
        // is used only for a missing or null entry, or a ToString that returns null. A stored
        // empty string comes back as "".
        return v?.ToString() ?? fallback;
    }

    public static List<object> GetList(IReadOnlyList<object> args, int index)
    {
        var v = Get(args, index);
        // The type test is exact. A List<string> or an array does not match and ends in the
        // exception below, just as a missing index does.
        if (v is List<object> list)
            return list;

        throw new InvalidOperationException("Argument is not a List<object>.");
    }

    public static Dictionary<string, object> GetDict(IReadOnlyList<object> args, int index)
    {
        var v = Get(args, index);
        if (v is Dictionary<string, object> dict)
            return dict;

        throw new InvalidOperationException("Argument is not a Dictionary<string,object>.");
    }
}
