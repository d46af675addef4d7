using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvoTo.Core.Services.ConceptRuntime;

/// <summary>
/// One IR instruction: {"op":"CALL","target":"0x..." or "$signature","args":[...],"dstSlot":"0x...","srcSlot":"0x...","jumpTo":3}.
/// Slot ids and args are hex strings (ConceptSequence.FromJson adds the hex converters).
/// </summary>
public sealed class ConceptAtom
{
    [JsonPropertyName("op")]
    [JsonConverter(typeof(ConceptActionJsonConverter))]
    public ConceptAction Action { get; set; }

    /// <summary>
    /// CALL/FLOW target: a hex id, or "$" followed by a canonical signature, which is hashed with
    /// ConceptHash.Hash64 (the id the kernel registers that signature under).
    /// </summary>
    [JsonPropertyName("target")]
    [JsonConverter(typeof(ConceptTargetJsonConverter))]
    public ulong? TargetId { get; set; }

    public List<ulong> Args { get; set; } = new();

    public ulong? DstSlot { get; set; }

    public ulong? SrcSlot { get; set; }

    /// <summary>
    /// Absolute instruction index for JUMP and JUMP_IF_FALSE.
    /// </summary>
    public int? JumpTo { get; set; }
}

/// <summary>
/// Reads "op" as a name (SET, CALL, FLOW, RETURN, JUMP, JUMP_IF_FALSE; case, '_' and '-' ignored)
/// or as the enum's number; writes the upper-case name.
/// </summary>
public sealed class ConceptActionJsonConverter : JsonConverter<ConceptAction>
{
    public override ConceptAction Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number
            && reader.TryGetInt32(out var n)
            && Enum.IsDefined(typeof(ConceptAction), n))
        {
            return (ConceptAction)n;
        }

        if (reader.TokenType == JsonTokenType.String)
        {
            var s = (reader.GetString() ?? string.Empty).Trim().Replace("_", string.Empty).Replace("-", string.Empty);
            if (Enum.TryParse<ConceptAction>(s, ignoreCase: true, out var action) && !int.TryParse(s, out _))
            {
                return action;
            }
        }

        throw new JsonException("Unknown op. Expected SET, CALL, FLOW, RETURN, JUMP or JUMP_IF_FALSE.");
    }

    public override void Write(Utf8JsonWriter writer, ConceptAction value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value == ConceptAction.JumpIfFalse ? "JUMP_IF_FALSE" : value.ToString().ToUpperInvariant());
    }
}

/// <summary>
/// Reads a CALL/FLOW target: null, a hex64 string, or "$signature".
/// </summary>
public sealed class ConceptTargetJsonConverter : JsonConverter<ulong?>
{
    public override ulong? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;

        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("Expected hex string or $signature for target.");

        var s = reader.GetString();
        if (string.IsNullOrWhiteSpace(s)) return null;

        if (s.StartsWith('$'))
        {
            var signature = s.Substring(1);
            if (string.IsNullOrWhiteSpace(signature)) throw new JsonException("Empty $signature target.");
            return ConceptHash.Hash64(signature);
        }

        try
        {
            return ConceptId.ParseHex64(s);
        }
        catch (FormatException ex)
        {
            throw new JsonException($"Invalid target: '{s}'. Expected 0x[0-9a-f]{{16}} or $signature.", ex);
        }
    }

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
