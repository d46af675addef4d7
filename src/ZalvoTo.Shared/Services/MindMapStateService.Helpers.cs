using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>Small value helpers the node, task and layout pieces share.</summary>
public partial class MindMapStateService : IMindMapService
{
    private const string MediaGenerationStatusQueued = "queued";

    /// <summary>The first value that is not null, empty or blank; "" when none is.</summary>
    private static string FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;

    /// <summary>The value, or 0 for NaN and infinities (positions read from the canvas).</summary>
    private static double NumberOrZero(double value) => double.IsFinite(value) ? value : 0d;

    /// <summary>True when the text holds a Hangul syllable or jamo.</summary>
    private static bool ContainsKoreanText(string? text) =>
        !string.IsNullOrEmpty(text) && text.Any(c =>
            c is >= '\uAC00' and <= '\uD7A3' or >= '\u1100' and <= '\u11FF' or >= '\u3130' and <= '\u318F');
}
