/*
 * Every reader first finds the argument through TryGetValue, which tries the exact key and then a
 * case-insensitive scan, and then converts whatever form the value holds. GetInt and GetBool
 * handle typed forms directly and otherwise fall back to GetString and parse its text.
 * RequireString builds on GetString, and GetStringMap uses ToText for dictionary values. A missing
 * or null argument gives the caller's default, null or an empty map; only RequireString throws.
 */
using System.Globalization;
using System.Text.Json;

namespace ZalvoTo.Shared.System;

/// <summary>
/// Reads tool arguments parsed from a model reply. Values arrive as strings, numbers, booleans,
/// nested dictionaries or JsonElements; each reader accepts any of these forms.
/// </summary>
internal static class AdvancedToolJsonArgs
{
    public static string RequireString(Dictionary<string, object> arguments, string name)
    {
        // Throws for blank text as well as a missing argument, since GetString already turns
        // whitespace-only text into null.
        var value = GetString(arguments, name);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"'{name}' argument required");
        }

        return value;
    }

    public static string? GetString(Dictionary<string, object> arguments, string name)
    {
        if (!TryGetValue(arguments, name, out var value) || value == null)
        {
            return null;
        }

        // Non-string JSON keeps its raw text, so the number 5 reads as "5" and an object reads as
        // its JSON. Formattable values use the invariant culture, so 1.5 becomes "1.5" in any
        // locale.
        var text = value switch
        {
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString(),
            JsonElement { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
            JsonElement element => element.GetRawText(),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    public static int GetInt(Dictionary<string, object> arguments, string name, int defaultValue)
    {
        if (!TryGetValue(arguments, name, out var value) || value == null)
        {
            return defaultValue;
        }

        switch (value)
        {
            case int i:
                return i;
            case long l:
                // Out-of-range longs are clamped to the int range rather than wrapped.
                return (int)Math.Clamp(l, int.MinValue, int.MaxValue);
            case double d when !double.IsNaN(d):
                // Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4. NaN skips
                // this case, fails the text parse below and gives the default.
                return (int)Math.Clamp(Math.Round(d), int.MinValue, int.MaxValue);
            case JsonElement { ValueKind: JsonValueKind.Number } element:
                // A JSON number that is not an exact Int32, such as 7.6 or 1e12, is rounded and
                // clamped like a double.
                return element.TryGetInt32(out var parsed) ? parsed : (int)Math.Clamp(Math.Round(element.GetDouble()), int.MinValue, int.MaxValue);
        }

        var text = GetString(arguments, name);
        // Text must be a plain integer, so "3.0" or "1e3" give the default.
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
    }

    public static bool GetBool(Dictionary<string, object> arguments, string name, bool defaultValue)
    {
        if (!TryGetValue(arguments, name, out var value) || value == null)
        {
            return defaultValue;
        }

        switch (value)
        {
            case bool b:
                return b;
            case JsonElement { ValueKind: JsonValueKind.True }:
                return true;
            case JsonElement { ValueKind: JsonValueKind.False }:
                return false;
        }

        var text = GetString(arguments, name)?.Trim();
        // bool.TryParse ignores case, so "TRUE" works, but the words below are matched exactly, so
        // "Yes" gives the default. A JSON number 1 arrives as the raw text "1" and reads as true.
        if (bool.TryParse(text, out var parsed))
        {
            return parsed;
        }

        return text switch
        {
            "1" or "yes" or "y" => true,
            "0" or "no" or "n" => false,
            _ => defaultValue
        };
    }

    /// <summary>
    /// Reads an object argument as flat string pairs. A JSON text is parsed; nested values keep
    /// their JSON text. Returns an empty map when the argument is missing or not an object.
    /// </summary>
    public static Dictionary<string, string> GetStringMap(Dictionary<string, object> arguments, string name)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!TryGetValue(arguments, name, out var value) || value == null)
        {
            return map;
        }

        // Dictionaries pass straight through, with each value turned into text by ToText.
        if (value is IEnumerable<KeyValuePair<string, object?>> nullablePairs)
        {
            foreach (var pair in nullablePairs)
            {
                map[pair.Key] = ToText(pair.Value);
            }

            return map;
        }

        if (value is IEnumerable<KeyValuePair<string, object>> pairs)
        {
            foreach (var pair in pairs)
            {
                map[pair.Key] = ToText(pair.Value);
            }

            return map;
        }

        JsonElement element;
        if (value is JsonElement jsonElement)
        {
            element = jsonElement;
        }
        else
        {
            try
            {
                // Any other value is treated as JSON text, and text that is not JSON gives an
                // empty map.
                using var document = JsonDocument.Parse(value.ToString() ?? string.Empty);
                // Clone lets the element outlive the document, which is disposed at the end of
                // this block.
                element = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return map;
            }
        }

        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in element.EnumerateObject())
            {
                // Keys are compared ignoring case, so two keys that differ only in case keep the
                // later value.
                map[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString() ?? string.Empty
                    : property.Value.GetRawText();
            }
        }

        return map;
    }

    private static bool TryGetValue(Dictionary<string, object> arguments, string name, out object? value)
    {
        value = null;
        if (arguments == null)
        {
            return false;
        }

        // The exact match comes first. The linear case-insensitive scan runs only on a miss and
        // takes the first matching key in enumeration order.
        if (arguments.TryGetValue(name, out var direct))
        {
            value = direct;
            return true;
        }

        foreach (var pair in arguments)
        {
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }

        return false;
    }

    private static string ToText(object? value)
    {
        // Unlike GetString, blank text is kept as given, and unknown objects are serialized to
        // JSON, so a list becomes a JSON array.
        return value switch
        {
            null => string.Empty,
            string s => s,
            JsonElement { ValueKind: JsonValueKind.String } element => element.GetString() ?? string.Empty,
            JsonElement element => element.GetRawText(),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => JsonSerializer.Serialize(value)
        };
    }
}
