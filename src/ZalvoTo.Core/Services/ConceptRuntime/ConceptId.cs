using System;
using System.Globalization;

namespace ZalvoTo.Core.Services.ConceptRuntime;

/// <summary>
/// Text form of 64-bit concept ids and slot ids: "0x" + 16 hex digits (lowercase when written).
/// Slots below 0x0000000080000000 are User Space; from there up is Kernel Space (params).
/// </summary>
public static class ConceptId
{
    private const ulong KernelSpaceStart = 0x8000_0000UL;

    public static bool IsUserSlot(ulong slot) => slot < KernelSpaceStart;

    public static string ToHex64(ulong id) => "0x" + id.ToString("x16", CultureInfo.InvariantCulture);

    public static bool IsValidHex64(string? text)
    {
        if (text is null) return false;
        var s = text.Trim();
        if (s.Length != 18 || s[0] != '0' || (s[1] != 'x' && s[1] != 'X')) return false;
        for (int i = 2; i < s.Length; i++)
        {
            if (!Uri.IsHexDigit(s[i])) return false;
        }

        return true;
    }

    /// <summary>
    /// Throws ArgumentNullException for null and FormatException for anything but 0x + 16 hex digits.
    /// </summary>
    public static ulong ParseHex64(string text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        if (!IsValidHex64(text)) throw new FormatException($"Invalid hex64: '{text}'. Expected 0x[0-9a-f]{{16}}.");

        return ulong.Parse(text.Trim().AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
    }
}
