/*
 * Implements the kernel's native primitives as static functions that each take a positional
 * argument list and return a boxed result. They cover double and long arithmetic and comparison,
 * boolean logic, ordinal string operations, parsing and conversion, mutable lists and
 * ordinal-keyed dictionaries, UTC time, hashing, JSON conversion, randomness and introspection.
 * Every function reads its inputs by index through KernelArgs accessors. Division by zero yields
 * NaN or 0, out-of-range list reads yield null and failed number or bool parses yield null; empty
 * input to the JSON, time-parsing and signature functions throws instead. List and dictionary
 * operations mutate the container passed in and return that same instance, and SystemOps reads
 * KernelPrimitiveCatalog to list signatures.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using ZalvoTo.Core.Services.ConceptRuntime;
using ZalvoTo.Kernel.Manifest;

namespace ZalvoTo.Kernel.Registry;

internal static class MathDouble
{
    public static object Add(IReadOnlyList<object?> args) => KernelArgs.GetDouble(args, 0) + KernelArgs.GetDouble(args, 1);
    public static object Sub(IReadOnlyList<object?> args) => KernelArgs.GetDouble(args, 0) - KernelArgs.GetDouble(args, 1);
    public static object Mul(IReadOnlyList<object?> args) => KernelArgs.GetDouble(args, 0) * KernelArgs.GetDouble(args, 1);
    public static object Div(IReadOnlyList<object?> args)
    {
        var a = KernelArgs.GetDouble(args, 0);
        var b = KernelArgs.GetDouble(args, 1);
        // A zero divisor yields NaN rather than the infinity IEEE division would give, so 1 / 0
        // returns NaN, not +∞.
        return b == 0 ? double.NaN : a / b;
    }
    public static object Mod(IReadOnlyList<object?> args)
    {
        var a = KernelArgs.GetDouble(args, 0);
        var b = KernelArgs.GetDouble(args, 1);
        // The remainder keeps the dividend's sign: -7 % 3 is -1 and 7 % -3 is 1; a zero divisor
        // returns NaN.
        return b == 0 ? double.NaN : a % b;
    }
    public static object Abs(IReadOnlyList<object?> args) => Math.Abs(KernelArgs.GetDouble(args, 0));
    public static object Min(IReadOnlyList<object?> args) => Math.Min(KernelArgs.GetDouble(args, 0), KernelArgs.GetDouble(args, 1));
    public static object Max(IReadOnlyList<object?> args) => Math.Max(KernelArgs.GetDouble(args, 0), KernelArgs.GetDouble(args, 1));
    public static object Pow(IReadOnlyList<object?> args) => Math.Pow(KernelArgs.GetDouble(args, 0), KernelArgs.GetDouble(args, 1));
    public static object Sqrt(IReadOnlyList<object?> args) => Math.Sqrt(KernelArgs.GetDouble(args, 0));
    public static object Clamp(IReadOnlyList<object?> args)
    {
        var x = KernelArgs.GetDouble(args, 0);
        var lo = KernelArgs.GetDouble(args, 1);
        var hi = KernelArgs.GetDouble(args, 2);
        // Swapping reversed bounds makes their order irrelevant: Clamp(15, 10, 0) becomes lo 0, hi
        // 10 and returns 10.
        if (lo > hi)
        {
            (lo, hi) = (hi, lo);
        }

        // A NaN x fails both comparisons and is returned unchanged as NaN.
        return x < lo ? lo : x > hi ? hi : x;
    }

    /// <summary>
    /// Math.Round without a mode rounds midpoints to even: 2.5 gives 2, 3.5 gives 4 and -2.5 gives
    /// -2.
    /// </summary>
    public static object Round(IReadOnlyList<object?> args) => Math.Round(KernelArgs.GetDouble(args, 0));
    public static object Floor(IReadOnlyList<object?> args) => Math.Floor(KernelArgs.GetDouble(args, 0));
    public static object Ceiling(IReadOnlyList<object?> args) => Math.Ceiling(KernelArgs.GetDouble(args, 0));
}

internal static class MathInt64
{
    public static object Add(IReadOnlyList<object?> args) => KernelArgs.GetInt64(args, 0) + KernelArgs.GetInt64(args, 1);
    public static object Sub(IReadOnlyList<object?> args) => KernelArgs.GetInt64(args, 0) - KernelArgs.GetInt64(args, 1);
    public static object Mul(IReadOnlyList<object?> args) => KernelArgs.GetInt64(args, 0) * KernelArgs.GetInt64(args, 1);
    public static object Div(IReadOnlyList<object?> args)
    {
        var a = KernelArgs.GetInt64(args, 0);
        var b = KernelArgs.GetInt64(args, 1);
        // A zero divisor returns 0 instead of throwing DivideByZeroException; other quotients
        // truncate toward zero, so -7 / 2 is -3.
        return b == 0 ? 0L : a / b;
    }
    public static object Mod(IReadOnlyList<object?> args)
    {
        var a = KernelArgs.GetInt64(args, 0);
        var b = KernelArgs.GetInt64(args, 1);
        // The remainder takes the dividend's sign (-7 % 3 is -1); as with Div, a zero divisor
        // returns 0, which a caller cannot tell apart from a genuine zero result.
        return b == 0 ? 0L : a % b;
    }
    public static object Abs(IReadOnlyList<object?> args) => Math.Abs(KernelArgs.GetInt64(args, 0));
    public static object Min(IReadOnlyList<object?> args) => Math.Min(KernelArgs.GetInt64(args, 0), KernelArgs.GetInt64(args, 1));
    public static object Max(IReadOnlyList<object?> args) => Math.Max(KernelArgs.GetInt64(args, 0), KernelArgs.GetInt64(args, 1));
    public static object Clamp(IReadOnlyList<object?> args)
    {
        var x = KernelArgs.GetInt64(args, 0);
        var lo = KernelArgs.GetInt64(args, 1);
        var hi = KernelArgs.GetInt64(args, 2);
        // Reversed bounds are swapped as in the double version, so Clamp(-5, 10, 0) returns 0.
        if (lo > hi)
        {
            (lo, hi) = (hi, lo);
        }

        return x < lo ? lo : x > hi ? hi : x;
    }
}

internal static class CompareDouble
{
    /// <summary>
    /// IEEE comparison: NaN is unequal to everything including itself, so Eq(NaN, NaN) is false,
    /// Ne(NaN, NaN) is true and every ordered comparison with NaN is false.
    /// </summary>
    public static object Eq(IReadOnlyList<object?> args) => KernelArgs.GetDouble(args, 0) == KernelArgs.GetDouble(args, 1);
    public static object Ne(IReadOnlyList<object?> args) => KernelArgs.GetDouble(args, 0) != KernelArgs.GetDouble(args, 1);
    public static object Gt(IReadOnlyList<object?> args) => KernelArgs.GetDouble(args, 0) > KernelArgs.GetDouble(args, 1);
    public static object Ge(IReadOnlyList<object?> args) => KernelArgs.GetDouble(args, 0) >= KernelArgs.GetDouble(args, 1);
    public static object Lt(IReadOnlyList<object?> args) => KernelArgs.GetDouble(args, 0) < KernelArgs.GetDouble(args, 1);
    public static object Le(IReadOnlyList<object?> args) => KernelArgs.GetDouble(args, 0) <= KernelArgs.GetDouble(args, 1);
}

internal static class CompareInt64
{
    public static object Eq(IReadOnlyList<object?> args) => KernelArgs.GetInt64(args, 0) == KernelArgs.GetInt64(args, 1);
    public static object Ne(IReadOnlyList<object?> args) => KernelArgs.GetInt64(args, 0) != KernelArgs.GetInt64(args, 1);
    public static object Gt(IReadOnlyList<object?> args) => KernelArgs.GetInt64(args, 0) > KernelArgs.GetInt64(args, 1);
    public static object Ge(IReadOnlyList<object?> args) => KernelArgs.GetInt64(args, 0) >= KernelArgs.GetInt64(args, 1);
    public static object Lt(IReadOnlyList<object?> args) => KernelArgs.GetInt64(args, 0) < KernelArgs.GetInt64(args, 1);
    public static object Le(IReadOnlyList<object?> args) => KernelArgs.GetInt64(args, 0) <= KernelArgs.GetInt64(args, 1);
}

internal static class CompareString
{
    /// <summary>
    /// Ordinal, case-sensitive equality; if both accessors return null, string.Equals reports them
    /// equal, while null and an empty string differ.
    /// </summary>
    public static object Eq(IReadOnlyList<object?> args) => string.Equals(KernelArgs.GetString(args, 0), KernelArgs.GetString(args, 1), StringComparison.Ordinal);
    public static object Ne(IReadOnlyList<object?> args) => !string.Equals(KernelArgs.GetString(args, 0), KernelArgs.GetString(args, 1), StringComparison.Ordinal);
}

internal static class Logic
{
    public static object Not(IReadOnlyList<object?> args) => !KernelArgs.GetBool(args, 0);
    /// <summary>
    /// &amp;&amp; and || skip the second GetBool call once the first argument decides the result,
    /// so the second argument is not read in that case.
    /// </summary>
    public static object And(IReadOnlyList<object?> args) => KernelArgs.GetBool(args, 0) && KernelArgs.GetBool(args, 1);
    public static object Or(IReadOnlyList<object?> args) => KernelArgs.GetBool(args, 0) || KernelArgs.GetBool(args, 1);
    public static object Xor(IReadOnlyList<object?> args) => KernelArgs.GetBool(args, 0) ^ KernelArgs.GetBool(args, 1);

    /// <summary>
    /// If/else: returns the then-branch (arg1) when cond (arg0) is true, else the else-branch (arg2).
    /// This op only selects between already supplied values — no short-circuit.
    /// </summary>
    public static object IfElse(IReadOnlyList<object?> args) => KernelArgs.GetBool(args, 0) ? KernelArgs.Get(args, 1) : KernelArgs.Get(args, 2);
    /// <summary>
    /// Tests the raw value against null only; false, 0 and an empty string all count as not null.
    /// </summary>
    public static object IsNull(IReadOnlyList<object?> args) => KernelArgs.Get(args, 0) == null;
}

internal static class StringOps
{
    /// <summary>
    /// Null operands become empty strings, so concatenating null and "a" gives "a".
    /// </summary>
    public static object Concat(IReadOnlyList<object?> args) => (KernelArgs.GetString(args, 0) ?? string.Empty) + (KernelArgs.GetString(args, 1) ?? string.Empty);
    /// <summary>
    /// Boxes an int count of UTF-16 code units, unlike ListOps.Count and DictOps.Count, which box a
    /// long.
    /// </summary>
    public static object Length(IReadOnlyList<object?> args) => KernelArgs.GetString(args, 0).Length;
    public static object Substring(IReadOnlyList<object?> args)
    {
        var s = KernelArgs.GetString(args, 0);
        var start = KernelArgs.GetInt32(args, 1);
        var length = KernelArgs.GetInt32(args, 2);
        // Out-of-range arguments are clamped rather than thrown: "hello" with start -2 and length
        // 3 starts at 0 and yields "hel"; start 5 gives an empty string.
        if (start < 0)
        {
            start = 0;
        }

        if (start > s.Length)
        {
            return string.Empty;
        }

        if (length < 0)
        {
            length = 0;
        }

        // Comparing against the remaining length avoids int overflow for very large lengths, so
        // they are clamped to the tail.
        if (length > s.Length - start)
        {
            length = s.Length - start;
        }

        return s.Substring(start, length);
    }
    /// <summary>
    /// The ordinal search returns an int: -1 when the needle is absent and 0 for an empty needle.
    /// </summary>
    public static object IndexOf(IReadOnlyList<object?> args) => KernelArgs.GetString(args, 0).IndexOf(KernelArgs.GetString(args, 1), StringComparison.Ordinal);
    public static object Contains(IReadOnlyList<object?> args) => KernelArgs.GetString(args, 0).Contains(KernelArgs.GetString(args, 1), StringComparison.Ordinal);
    public static object StartsWith(IReadOnlyList<object?> args) => KernelArgs.GetString(args, 0).StartsWith(KernelArgs.GetString(args, 1), StringComparison.Ordinal);
    public static object EndsWith(IReadOnlyList<object?> args) => KernelArgs.GetString(args, 0).EndsWith(KernelArgs.GetString(args, 1), StringComparison.Ordinal);
    public static object Trim(IReadOnlyList<object?> args) => KernelArgs.GetString(args, 0).Trim();
    /// <summary>
    /// Invariant casing makes ToLower and ToUpper give the same result regardless of the machine's
    /// culture.
    /// </summary>
    public static object ToLower(IReadOnlyList<object?> args) => KernelArgs.GetString(args, 0).ToLowerInvariant();
    public static object ToUpper(IReadOnlyList<object?> args) => KernelArgs.GetString(args, 0).ToUpperInvariant();
    /// <summary>
    /// Every ordinal occurrence is replaced; an empty search string makes string.Replace throw
    /// ArgumentException.
    /// </summary>
    public static object Replace(IReadOnlyList<object?> args) => KernelArgs.GetString(args, 0).Replace(KernelArgs.GetString(args, 1), KernelArgs.GetString(args, 2), StringComparison.Ordinal);
    /// <summary>
    /// Split a string by an ordinal separator into a list of strings. Empty entries are kept.
    /// </summary>
    public static object Split(IReadOnlyList<object?> args)
    {
        var s = KernelArgs.GetString(args, 0);
        var separator = KernelArgs.GetString(args, 1);
        // Adjacent or edge separators produce empty strings: "a,,b" split on "," gives "a", "" and
        // "b".
        var parts = s.Split(new[] { separator }, StringSplitOptions.None);
        // The parts are copied into a List<object?>, the same list type ListOps.Create builds.
        var result = new List<object?>(parts.Length);
        foreach (var p in parts)
        {
            result.Add(p);
        }

        return result;
    }
    /// <summary>
    /// Join a list of values with a separator. Elements are stringified using their
    /// natural ToString() — null elements contribute an empty string between separators.
    /// </summary>
    public static object Join(IReadOnlyList<object?> args)
    {
        var separator = KernelArgs.GetString(args, 0);
        var list = KernelArgs.GetList(args, 1);
        var strings = new string[list.Count];
        for (var i = 0; i < list.Count; i++)
        {
            // Each element's own ToString is used, which for doubles and DateTimes follows the
            // current culture rather than the invariant one.
            strings[i] = list[i]?.ToString() ?? string.Empty;
        }

        return string.Join(separator, strings);
    }
    /// <summary>
    /// Generic stringifier: takes a value of any kernel-supported type and returns its
    /// natural ToString() form; null becomes empty string.
    /// </summary>
    public static object ToString(IReadOnlyList<object?> args)
    {
        var value = KernelArgs.Get(args, 0);
        // Uses the same culture-dependent ToString as Join, unlike the invariant formatting in
        // TimeOps.
        return value?.ToString() ?? string.Empty;
    }
}

internal static class ConvertOps
{
    public static object ToDouble(IReadOnlyList<object?> args) => KernelArgs.GetDouble(args, 0);
    public static object ToInt64(IReadOnlyList<object?> args) => KernelArgs.GetInt64(args, 0);
    /// <summary>
    /// Failure returns null instead of throwing. Float plus AllowThousands accepts "1,234.5" as
    /// 1234.5 and exponents such as "1e3", with '.' fixed as the decimal point by the invariant
    /// culture.
    /// </summary>
    public static object? ParseDouble(IReadOnlyList<object?> args) => double.TryParse(KernelArgs.GetString(args, 0), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// The Integer style allows surrounding whitespace and a leading sign but no separators or
    /// decimals, so "1,234", "1.0" and values beyond the long range return null.
    /// </summary>
    public static object? ParseInt64(IReadOnlyList<object?> args) => long.TryParse(KernelArgs.GetString(args, 0), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any letter case, with surrounding whitespace; "1"
    /// and "yes" return null.
    /// </summary>
    public static object? ParseBool(IReadOnlyList<object?> args) => bool.TryParse(KernelArgs.GetString(args, 0), out var v) ? v : null;
    public static object ToBool(IReadOnlyList<object?> args) => KernelArgs.GetBool(args, 0);
}

internal static class ListOps
{
    public static object Create(IReadOnlyList<object?> args) => new List<object?>();
    public static object Add(IReadOnlyList<object?> args)
    {
        // Mutates the list passed in and returns that same instance, so every holder of it sees
        // the new element.
        var list = KernelArgs.GetList(args, 0);
        list.Add(KernelArgs.Get(args, 1));
        return list;
    }

    public static object GetAt(IReadOnlyList<object?> args)
    {
        var list = KernelArgs.GetList(args, 0);
        var index = KernelArgs.GetInt32(args, 1);
        // Out-of-range indices return null, so a missing element and a stored null look the same.
        return index < 0 || index >= list.Count ? null! : list[index]!;
    }

    public static object SetAt(IReadOnlyList<object?> args)
    {
        var list = KernelArgs.GetList(args, 0);
        var index = KernelArgs.GetInt32(args, 1);
        var value = KernelArgs.Get(args, 2);
        // Negative indices write to slot 0; indices past the end first pad with nulls, so on [a],
        // setting x at index 3 yields [a, null, null, x].
        if (index < 0)
        {
            index = 0;
        }

        while (list.Count <= index) list.Add(null);
        list[index] = value;
        return list;
    }

    /// <summary>
    /// The count is widened to long, the integer type that MathInt64 and CompareInt64 operate on.
    /// </summary>
    public static object Count(IReadOnlyList<object?> args) => (long)KernelArgs.GetList(args, 0).Count;
    public static object Concat(IReadOnlyList<object?> args)
    {
        var a = KernelArgs.GetList(args, 0);
        var b = KernelArgs.GetList(args, 1);
        // Builds a new list and leaves a and b unchanged; the elements themselves are shared, not
        // copied.
        var result = new List<object?>(a.Count + b.Count);
        result.AddRange(a);
        result.AddRange(b);
        return result;
    }
}

internal static class DictOps
{
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive, so "Key" and "key" are separate entries.
    /// </summary>
    public static object Create(IReadOnlyList<object?> args) => new Dictionary<string, object?>(StringComparer.Ordinal);
    public static object Set(IReadOnlyList<object?> args)
    {
        var dict = KernelArgs.GetDict(args, 0);
        var key = KernelArgs.GetString(args, 1);
        var value = KernelArgs.Get(args, 2);
        // Indexer assignment adds a new key or overwrites an existing one, then returns the same
        // dictionary.
        dict[key] = value;
        return dict;
    }

    public static object Get(IReadOnlyList<object?> args)
    {
        var dict = KernelArgs.GetDict(args, 0);
        var key = KernelArgs.GetString(args, 1);
        // A missing key returns null, exactly like a stored null; ContainsKey tells the two apart.
        return dict.TryGetValue(key, out var value) ? value! : null!;
    }

    public static object ContainsKey(IReadOnlyList<object?> args)
    {
        var dict = KernelArgs.GetDict(args, 0);
        var key = KernelArgs.GetString(args, 1);
        return dict.ContainsKey(key);
    }

    public static object Count(IReadOnlyList<object?> args) => (long)KernelArgs.GetDict(args, 0).Count;
    public static object Remove(IReadOnlyList<object?> args)
    {
        var dict = KernelArgs.GetDict(args, 0);
        var key = KernelArgs.GetString(args, 1);
        // Returns true only if the key was present and has been removed.
        return dict.Remove(key);
    }
}

internal static class TimeOps
{
    /// <summary>
    /// Return the current UTC timestamp as a <see cref="DateTime"/>.
    /// </summary>
    public static object UtcNow(IReadOnlyList<object?> args) => DateTime.UtcNow;

    /// <summary>
    /// Return the current UTC timestamp as an ISO 8601 round-trip ("O") string.
    /// </summary>
    public static object Now(IReadOnlyList<object?> args) => DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Add delta days to a datetime. Arg0 is a <see cref="DateTime"/>; arg1 is a double (days).
    /// Negative deltas subtract days. A non-DateTime arg0 is treated as <see cref="DateTime.MinValue"/>.
    /// </summary>
    public static object AddDays(IReadOnlyList<object?> args)
    {
        // A string, such as the output of Now or ToIso8601, is not a DateTime and also takes this
        // fallback, so it has to go through ParseIso8601 first.
        if (KernelArgs.Get(args, 0) is not DateTime timestamp)
        {
            timestamp = default;
        }

        var days = KernelArgs.GetDouble(args, 1);
        // Fractional days count, so 1.5 adds 36 hours. A result below MinValue or above MaxValue
        // makes AddDays throw ArgumentOutOfRangeException, as any negative delta on the fallback
        // value does.
        return timestamp.AddDays(days);
    }

    /// <summary>
    /// Serialize a <see cref="DateTime"/> to its ISO 8601 round-trip ("O") form.
    /// </summary>
    public static object ToIso8601(IReadOnlyList<object?> args)
    {
        if (KernelArgs.Get(args, 0) is not DateTime timestamp)
        {
            timestamp = default;
        }

        // The "O" format's suffix follows the value's Kind: UTC values end in Z, while the default
        // fallback has Kind Unspecified and gets no zone suffix.
        return timestamp.ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parse an ISO 8601-shaped UTC datetime string.
    /// </summary>
    public static object ParseIso8601(IReadOnlyList<object?> args)
    {
        var text = KernelArgs.GetString(args, 0);
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Time.ParseIso8601 expects a non-empty ISO8601 string");
        }

        // AssumeUniversal treats text without an offset as UTC, and text with an offset is
        // converted: 12:00 at +02:00 returns 10:00 with Kind Utc.
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal | DateTimeStyles.RoundtripKind, out var parsed))
        {
            return parsed.UtcDateTime;
        }

        throw new FormatException($"Invalid ISO8601 datetime: '{text}'");
    }
}

internal static class HashOps
{
    public static object Sha256(IReadOnlyList<object?> args)
    {
        var s = KernelArgs.GetString(args, 0);
        // The UTF-8 bytes are hashed, and the 32-byte digest is returned as 64 lowercase hex
        // characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(s));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

internal static class JsonOps
{
    /// <summary>
    /// WriteIndented false makes Stringify emit compact single-line JSON.
    /// </summary>
    private static readonly JsonSerializerOptions DefaultSerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
    };

    public static object Parse(IReadOnlyList<object?> args)
    {
        var jsonString = KernelArgs.GetString(args, 0);
        // Empty or whitespace-only text is rejected up front; any other malformed JSON makes
        // JsonDocument.Parse throw JsonException.
        if (string.IsNullOrWhiteSpace(jsonString))
        {
            throw new ArgumentException("Json.Parse expects a non-empty JSON string");
        }

        // The document is disposed on return. JsonToKernelValue copies every value into new
        // dictionaries, lists and strings first, so nothing returned still refers to it.
        using var document = JsonDocument.Parse(jsonString);
        // A top-level JSON null comes back as null despite the non-nullable return type.
        return JsonToKernelValue(document.RootElement)!;
    }

    public static object Stringify(IReadOnlyList<object?> args)
    {
        var value = KernelArgs.Get(args, 0);
        // Serializing through object uses the runtime type, so kernel dictionaries become JSON
        // objects and lists become arrays.
        return JsonSerializer.Serialize(value, DefaultSerializerOptions);
    }

    /// <summary>
    /// Recursively maps objects to ordinal Dictionary&lt;string, object?&gt; and arrays to
    /// List&lt;object?&gt;, while strings, booleans and null map directly.
    /// </summary>
    private static object? JsonToKernelValue(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                var dict = new Dictionary<string, object?>(StringComparer.Ordinal);
                foreach (var property in el.EnumerateObject())
                {
                    // With duplicate property names the last value wins, because the indexer
                    // overwrites.
                    dict[property.Name] = JsonToKernelValue(property.Value);
                }

                return dict;
            case JsonValueKind.Array:
                var list = new List<object?>();
                foreach (var item in el.EnumerateArray())
                {
                    list.Add(JsonToKernelValue(item));
                }

                return list;
            case JsonValueKind.String:
                return el.GetString();
            case JsonValueKind.Number:
                // Numbers try long, then decimal, then double: 42 becomes long 42, 1.5 becomes
                // decimal 1.5m rather than double, and values beyond decimal's range fall through
                // to double.
                if (el.TryGetInt64(out var l))
                {
                    return l;
                }

                if (el.TryGetDecimal(out var d))
                {
                    return d;
                }

                return el.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
                return null;
            default:
                return null;
        }
    }
}

internal static class CoreOps
{
    /// <summary>
    /// Returns a uniform double in [0, 1) from the thread-safe shared generator; it is unseeded, so
    /// results differ between runs.
    /// </summary>
    public static object Random(IReadOnlyList<object?> args) => System.Random.Shared.NextDouble();
}

internal static class SystemOps
{
    /// <summary>
    /// Return every registered kernel primitive's canonical signature string as a
    /// sorted list. The order is Ordinal so the result is identical across machines
    /// and reruns.
    /// </summary>
    public static object GetManifest(IReadOnlyList<object?> args)
    {
        var result = new List<object?>(KernelPrimitiveCatalog.Definitions.Count);
        foreach (var def in KernelPrimitiveCatalog.Definitions)
        {
            result.Add(def.Signature);
        }

        // Sorts ordinally by each entry's ToString, so uppercase sorts before lowercase: "Z" comes
        // before "a".
        result.Sort((a, b) => StringComparer.Ordinal.Compare(a?.ToString(), b?.ToString()));
        return result;
    }

    /// <summary>
    /// Compute the kernel's canonical hex concept ID for the given signature string.
    /// Refuse to compute an id for an empty input.
    /// </summary>
    public static object SignatureToId(IReadOnlyList<object?> args)
    {
        var signature = KernelArgs.GetString(args, 0);
        if (string.IsNullOrWhiteSpace(signature))
        {
            throw new ArgumentException("System.SignatureToId expects a non-empty signature string");
        }

        // The ID is the first 8 digest bytes read as a little-endian ulong, printed as 0x plus 16
        // lowercase hex digits. A digest starting 01 02 03 04 05 06 07 08 gives
        // 0x0807060504030201, byte-reversed relative to HashOps' hex.
        var bytes = Encoding.UTF8.GetBytes(signature);
        var digest = SHA256.HashData(bytes);
        var value = BinaryPrimitives.ReadUInt64LittleEndian(digest.AsSpan(0, 8));
        return $"0x{value:x16}";
    }
}

internal static class DebugOps
{
    public static object Print(IReadOnlyList<object?> args)
    {
        var value = KernelArgs.Get(args, 0);
        // Only formats the value and returns it; nothing in this method writes to a console or
        // log.
        return value?.ToString() ?? string.Empty;
    }
    public static object TypeOf(IReadOnlyList<object?> args)
    {
        var value = KernelArgs.Get(args, 0);
        // Returns the runtime type's full name, such as System.Int64 for a ParseInt64 result; null
        // yields the literal "<null>".
        return value?.GetType().FullName ?? "<null>";
    }
}
