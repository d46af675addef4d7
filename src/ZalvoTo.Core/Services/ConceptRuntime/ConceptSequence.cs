/*
 * Deserializes a JSON program into a literal table and an ordered instruction list, with slot and
 * concept ids carried as hex strings through two converters. FromJson registers both converters on
 * case-insensitive options, so every ulong and ulong? property read from JSON goes through them.
 * The runtime later verifies the result, stores each literal's Materialize value in its slot and
 * runs Atoms by index. A ConceptLiteral keeps its payload as a raw JsonElement until Materialize
 * turns it into a CLR value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoTo.Core.Services.ConceptRuntime;

public sealed class ConceptSequence
{
    [JsonPropertyName("literals")]
    public List<ConceptLiteral> Literals { get; set; } = new();

    /// <summary>
    /// The JSON key is "instructions", not "atoms". Matching is case-insensitive, so "Instructions"
    /// binds too.
    /// </summary>
    [JsonPropertyName("instructions")]
    public List<ConceptAtom> Atoms { get; set; } = new();

    /// <summary>
    /// Empty or whitespace input fails with ArgumentException before any parsing, while malformed
    /// JSON or bad hex surfaces as JsonException.
    /// </summary>
    public static ConceptSequence FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("IR JSON is empty.", nameof(json));

        var opt = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        opt.Converters.Add(new HexUlongJsonConverter());
        opt.Converters.Add(new HexNullableUlongJsonConverter());

        // A document consisting of the JSON literal null deserializes to null, which is turned
        // into a JsonException here.
        return JsonSerializer.Deserialize<ConceptSequence>(json, opt)
               ?? throw new JsonException("Failed to deserialize ConceptSequence.");
    }
}

public sealed class ConceptLiteral
{
    // Literal slot id (hex64 string in JSON). Must be in User Space.
    [JsonPropertyName("id")]
    [JsonConverter(typeof(HexUlongJsonConverter))]
    public ulong Slot { get; set; }

    // Literal type tag (semantic env):
    // null | bool | int | double | string | json
    public string Type { get; set; } = "json";

    // Raw literal payload (typically a small JSON value).
    public JsonElement Value { get; set; }

    /// <summary>
    /// The type tag selects the CLR type. Tags "json" and any unrecognized tag both return the
    /// JsonElement unchanged.
    /// </summary>
    public object? Materialize()
    {
        // Normalizes the tag so " Bool " and "BOOL" both match "bool".
        var t = Type.Trim().ToLowerInvariant();

        // "int" goes through GetInt64, so the number 3 yields a long 3L, while 3.5 under "int"
        // throws FormatException. A ValueKind that does not match the tag throws
        // InvalidOperationException.
        return t switch
        {
            "null" => null,
            "bool" => Value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? Value.GetBoolean()
                : throw new InvalidOperationException("Literal type 'bool' requires JSON true/false."),
            "int" => Value.ValueKind == JsonValueKind.Number
                ? Value.GetInt64()
                : throw new InvalidOperationException("Literal type 'int' requires JSON number."),
            "double" => Value.ValueKind == JsonValueKind.Number
                ? Value.GetDouble()
                : throw new InvalidOperationException("Literal type 'double' requires JSON number."),
            "string" => Value.ValueKind == JsonValueKind.String
                ? Value.GetString()
                : throw new InvalidOperationException("Literal type 'string' requires JSON string."),
            "json" => Value,
            _ => Value
        };
    }
}

/// <summary>
/// Reads and writes a non-nullable ulong as a hex string. A bare JSON number such as 5 is rejected.
/// </summary>
public sealed class HexUlongJsonConverter : JsonConverter<ulong>
{
    public override ulong Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("Expected hex string for ulong (e.g. 0x0000000000000000)");

        string? s = reader.GetString();
        if (s is null) throw new JsonException("Null string for hex ulong");

        // Only FormatException from ParseHex64 is rewrapped as JsonException, keeping the original
        // as the inner exception. Any other exception type propagates unchanged.
        try
        {
            return ConceptId.ParseHex64(s);
        }
        catch (FormatException ex)
        {
            throw new JsonException($"Invalid hex64 string: '{s}'. Expected 0x[0-9a-f]{{16}}.", ex);
        }
    }

    /// <summary>
    /// Writes a string token, matching the only token kind Read accepts.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ulong value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(ConceptId.ToHex64(value));
    }
}

/// <summary>
/// Nullable variant. Both a JSON null and an empty or whitespace string read as null, so "" means
/// the field is absent.
/// </summary>
public sealed class HexNullableUlongJsonConverter : JsonConverter<ulong?>
{
    public override ulong? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;

        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("Expected hex string or null for ulong? (e.g. 0x0000000000000000)");

        var s = reader.GetString();
        if (string.IsNullOrWhiteSpace(s)) return null;

        try
        {
            return ConceptId.ParseHex64(s);
        }
        catch (FormatException ex)
        {
            throw new JsonException($"Invalid hex64 string: '{s}'. Expected 0x[0-9a-f]{{16}}.", ex);
        }
    }

    /// <summary>
    /// Null is written as JSON null rather than an empty string.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ulong? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStringValue(ConceptId.ToHex64(value.Value));
    }
}
