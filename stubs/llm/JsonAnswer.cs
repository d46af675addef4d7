// Stand-in for an LLM provider, which cannot be had here: the JSON answer. The shape comes from the
// request: a JSON Schema (from response_format, Ollama's format, or written into the prompt), else
// an example object written into the prompt, else the "key": hint pairs of a loosely written
// object. The values are filled from the prompt's own text; literals the prompt asks to echo
// (ids, versions, hashes: values without spaces) are kept as given. A schema's constraints are kept
// (pattern, enum, nullable types, item counts, lengths), and the structural rules that the prompt
// states about the answer's records are applied afterwards (StatedRules.cs).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Llm;

public static partial class JsonAnswer
{
    private static readonly JsonSerializerOptions Output = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The JSON shape named in the instructions: an explicit schema first, else the last object
    /// written in the messages (a schema, or an example to fill), else the loosely written keys.
    /// Null when the instructions name none.
    /// </summary>
    public static string? Build(JsonElement? explicitSchema, string instructions, PromptText content)
    {
        // A prompt that states its request on an "Objective:" line is answered from that line.
        content = ObjectiveContent(instructions) ?? content;
        var filler = new Filler(content, instructions);
        if (explicitSchema is { ValueKind: JsonValueKind.Object } schema)
            return ApplyStatedRules(filler.FromSchema(JsonNode.Parse(schema.GetRawText())!.AsObject(), null, "", 0), instructions, content)?.ToJsonString(Output);

        // The object the instructions point at: one shortly after a word such as "JSON", "schema"
        // or "keys" (objects elsewhere are data, not the answer's shape); the last schema among
        // them, else the last of them.
        var candidates = ObjectBlocks(instructions)
            .Where(b => ShapeCue().IsMatch(instructions[Math.Max(0, b.Start - 300)..b.Start]))
            .ToList();
        var block = candidates.LastOrDefault(b => IsSchemaText(b.Text));
        if (block.Text is null)
            block = candidates.LastOrDefault();
        if (block.Text is null)
            return null;
        // A shape written inside a named code fence is answered inside the same fence.
        var before = instructions[..block.Start].TrimEnd();
        var fenceLine = before[(before.LastIndexOf('\n') + 1)..].Trim();
        string Fenced(string? json) => json is null || !fenceLine.StartsWith("```", StringComparison.Ordinal)
            ? json! : $"{fenceLine}\n{json}\n```";
        try
        {
            if (JsonNode.Parse(block.Text) is JsonObject obj)
                return Fenced(LooksLikeSchema(obj)
                    ? ApplyStatedRules(filler.FromSchema(obj, obj, "", 0), instructions, content)?.ToJsonString(Output)
                    : filler.FromExample(obj, "", 0)?.ToJsonString(Output));
        }
        catch (JsonException)
        {
            // Written loosely, e.g. {"score": number 0..1}: read its "key": hint pairs below.
        }

        var result = new JsonObject();
        foreach (var match in LooseKeys().Matches(block.Text).ToList())
        {
            var key = match.Groups[1].Value;
            if (!result.ContainsKey(key))
                result[key] = filler.FromHint(key, match.Groups[2].Value.Trim(), result.Count);
        }

        return result.Count == 0 ? null : Fenced(result.ToJsonString(Output));
    }

    /// <summary>Each balanced {...} of the text with its start, outermost only, in order.</summary>
    public static IEnumerable<(int Start, string Text)> ObjectBlocks(string text)
    {
        var depth = 0;
        var start = -1;
        var inString = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                if (c == '\\') i++;
                else if (c == '"') inString = false;
                continue;
            }

            if (c == '"' && depth > 0) inString = true;
            else if (c == '{') { if (depth++ == 0) start = i; }
            else if (c == '}' && depth > 0 && --depth == 0) yield return (start, text[start..(i + 1)]);
        }
    }

    /// <summary>The string values of a JSON text that read as sentences (two words or more), in order.</summary>
    public static IEnumerable<string> Sentences(string json)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch (JsonException) { yield break; }
        var pending = new Stack<JsonNode?>([root]);
        while (pending.Count > 0)
            switch (pending.Pop())
            {
                case JsonObject obj: foreach (var (_, v) in obj.Reverse()) pending.Push(v); break;
                case JsonArray list: foreach (var v in list.Reverse()) pending.Push(v); break;
                case JsonValue v when v.GetValueKind() == JsonValueKind.String && v.ToString().Trim().Contains(' '):
                    yield return v.ToString().Trim();
                    break;
            }
    }

    private static bool IsSchemaText(string text)
    {
        try { return JsonNode.Parse(text) is JsonObject obj && LooksLikeSchema(obj); }
        catch (JsonException) { return false; }
    }

    private static bool LooksLikeSchema(JsonObject obj) =>
        obj["properties"] is JsonObject ||
        (obj["type"] is JsonValue type && type.ToString() is "object" or "array") ||
        obj["$schema"] is not null || obj["anyOf"] is not null || obj["oneOf"] is not null;

    private sealed class Filler(PromptText content, string instructions)
    {
        private readonly List<string> _ids = Sources(instructions).Select(s => s.Id).ToList();

        private const int MaxDepth = 12;

        public JsonNode? FromSchema(JsonObject schema, JsonObject? root, string key, int index)
        {
            root ??= schema;
            if (schema["$ref"]?.ToString() is { } reference && Resolve(root, reference) is { } target)
                return FromSchema(target, root, key, index);
            if (schema.ContainsKey("const"))
                return schema["const"]?.DeepClone();
            // An option the request names, else the first.
            if (schema["enum"] is JsonArray options && options.Count > 0)
                return (options.FirstOrDefault(o => o is JsonValue v && v.ToString() is { Length: > 0 } word &&
                           Regex.IsMatch(content.Text, $@"(?<![\w-]){Regex.Escape(word)}(?![\w-])", RegexOptions.IgnoreCase)) ?? options[0])?.DeepClone();
            foreach (var choice in new[] { "anyOf", "oneOf" })
            {
                if (schema[choice] is JsonArray branches && branches.Count > 0)
                {
                    var branch = branches.OfType<JsonObject>().FirstOrDefault(b => b["type"]?.ToString() != "null") ?? branches[0] as JsonObject;
                    if (branch is not null)
                        return FromSchema(Merge(schema, branch, choice), root, key, index);
                }
            }

            if (schema["allOf"] is JsonArray parts)
            {
                var merged = Merge(schema, new JsonObject(), "allOf");
                foreach (var part in parts.OfType<JsonObject>())
                    merged = Merge(merged, part, "allOf");
                return FromSchema(merged, root, key, index);
            }

            // A nullable value is null where the prompt writes it so ("attachment:null unless ...").
            var name = key.Split('.').Last();
            var nullable = schema["type"] is JsonArray kinds && kinds.Any(t => t?.ToString() == "null");
            if (nullable && name.Length > 0 && Said(name, "null") && !Said(name, "{"))
                return null;
            var type = schema["type"] switch
            {
                JsonArray types => types.Select(t => t?.ToString()).FirstOrDefault(t => t != "null") ?? "null",
                JsonNode t => t.ToString(),
                null => schema["properties"] is not null ? "object" : schema["items"] is not null ? "array" : "string"
            };
            if (Depth(key) > MaxDepth)
                return type switch { "object" => new JsonObject(), "array" => new JsonArray(), _ => null };

            switch (type)
            {
                case "object":
                {
                    var result = new JsonObject();
                    if (schema["properties"] is JsonObject properties)
                    {
                        var i = 0;
                        foreach (var (property, propertySchema) in properties)
                        {
                            if (propertySchema is JsonObject ps)
                                result[property] = FromSchema(ps, root, Join(key, property), index + i++);
                        }
                    }

                    return result;
                }
                case "array":
                {
                    // One item a point of the request (up to three), within the schema's counts; none
                    // where the prompt says to return the array empty ("codeProjects: [] when ...").
                    var min = Int(schema["minItems"]) ?? 0;
                    var max = Int(schema["maxItems"]) ?? 3;
                    var wanted = min == 0 && name.Length > 0 && Said(name, "[]") ? 0 : Math.Min(3, Math.Max(1, content.Sentences.Count));
                    var count = Math.Clamp(wanted, min, Math.Max(min, max));
                    var items = new JsonArray();
                    var itemSchema = schema["items"] as JsonObject ?? new JsonObject { ["type"] = "string" };
                    for (var i = 0; i < count; i++)
                        items.Add(FromSchema(itemSchema, root, Join(key, "[]"), index + i));
                    return items;
                }
                case "integer":
                case "number":
                {
                    var minimum = Num(schema["minimum"]) ?? Num(schema["exclusiveMinimum"]);
                    var maximum = Num(schema["maximum"]) ?? Num(schema["exclusiveMaximum"]);
                    double value = (minimum, maximum) switch
                    {
                        ({ } lo, { } hi) => lo + (hi - lo) / 2,
                        ({ } lo, null) => lo + 1,
                        (null, { } hi) => Math.Min(1, hi),
                        _ => 1
                    };
                    return type == "integer" ? JsonValue.Create((long)Math.Round(value)) : JsonValue.Create(value);
                }
                case "boolean":
                    return JsonValue.Create(true);
                case "null":
                    return null;
                default:
                {
                    var description = schema["description"]?.ToString() ?? "";
                    var minLength = Int(schema["minLength"]) ?? 0;
                    var maxLength = Int(schema["maxLength"]) ?? int.MaxValue;
                    var pattern = schema["pattern"]?.ToString();
                    // An optional key "or empty" is left empty when the pattern allows it.
                    if (minLength == 0 && description.Contains("or empty", StringComparison.OrdinalIgnoreCase) &&
                        (pattern is null || PatternText.Conform(pattern, "", 0) == ""))
                        return JsonValue.Create("");
                    var text = Text(key, index, schema["format"]?.ToString() ?? description);
                    if (pattern is not null)
                    {
                        // A key-like pattern is filled from one of the request's words, not a sentence.
                        var seed = text.Contains(' ') && content.Keywords.Count > 0 ? content.Keywords[index % content.Keywords.Count].ToLowerInvariant() : text;
                        return JsonValue.Create(PatternText.Conform(pattern, seed, maxLength) ?? "");
                    }

                    if (text.Length > maxLength)
                        text = PromptText.Clip(text, maxLength);
                    while (text.Length < minLength) text += (text.Length == 0 ? "" : " ") + (content.Keywords.FirstOrDefault() ?? "text");
                    if (text.Length > maxLength)
                        text = text[..maxLength];
                    return JsonValue.Create(text);
                }
            }
        }

        public JsonNode? FromExample(JsonNode? example, string key, int index)
        {
            switch (example)
            {
                case JsonObject obj:
                {
                    var result = new JsonObject();
                    var i = 0;
                    foreach (var (name, value) in obj)
                        result[name] = FromExample(value, Join(key, name), index + i++);
                    return result;
                }
                case JsonArray array when array.Count == 0:
                    return new JsonArray();
                case JsonArray array:
                {
                    // Arrays of echoed literals stay as written; others get an item per point.
                    if (array.All(v => v is JsonValue lit && IsLiteral(lit)))
                        return array.DeepClone();
                    var items = new JsonArray();
                    var count = Math.Max(array.Count, Math.Min(3, Math.Max(1, content.Sentences.Count)));
                    for (var i = 0; i < count; i++)
                        items.Add(FromExample(array[Math.Min(i, array.Count - 1)], Join(key, "[]"), index + i));
                    return items;
                }
                case JsonValue value when value.GetValueKind() == JsonValueKind.String:
                {
                    var text = value.ToString();
                    if (IsLiteral(value))
                        return JsonValue.Create(text);
                    if (EnumHint().Match(text) is { Success: true } choice)
                        return JsonValue.Create(choice.Groups[1].Value.Trim());
                    return JsonValue.Create(Text(key, index, text));
                }
                default:
                    return example?.DeepClone();
            }
        }

        /// <summary>A value from a loose hint such as `number 0..1`, `"pass"|"fail"`, `[...]` or `short text`.</summary>
        public JsonNode? FromHint(string key, string hint, int index)
        {
            if (QuotedOption().Match(hint) is { Success: true } option)
                return JsonValue.Create(option.Groups[1].Value);
            if (hint.StartsWith('['))
                return new JsonArray(JsonValue.Create(content.Point(index)), JsonValue.Create(content.Point(index + 1)));
            if (hint.Contains("number", StringComparison.OrdinalIgnoreCase) || hint.Contains("integer", StringComparison.OrdinalIgnoreCase) ||
                double.TryParse(hint, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                var range = RangeHint().Match(hint);
                if (range.Success)
                {
                    var lo = double.Parse(range.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    var hi = double.Parse(range.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                    return JsonValue.Create(lo + (hi - lo) / 2);
                }

                return double.TryParse(hint, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n)
                    ? JsonValue.Create(n)
                    : JsonValue.Create(1);
            }

            if (hint is "true" or "false" || hint.Contains("bool", StringComparison.OrdinalIgnoreCase))
                return JsonValue.Create(true);
            return JsonValue.Create(Text(key, index, hint));
        }

        /// <summary>Text for a field, chosen by the field's name and its hint.</summary>
        private string Text(string key, int index, string? hint)
        {
            var raw = key.Split('.').Last().Replace("[]", "");
            var name = raw.ToLowerInvariant();
            var h = (hint ?? "").ToLowerInvariant();
            if (h.Contains("date-time") || h.Contains("datetime") || h.Contains("iso-8601") ||
                raw.EndsWith("At", StringComparison.Ordinal) || name.EndsWith("_at") || name.Contains("date") || name.Contains("timestamp"))
                return DateTimeOffset.UtcNow.ToString("O");
            // An id names a record the prompt supplies; with none supplied it stays empty.
            if (h is "uuid" || name is "id" || raw.EndsWith("Id", StringComparison.Ordinal) || name.EndsWith("_id"))
                return _ids.Count > 0 ? _ids[index % _ids.Count] : "";
            if (h is "uri" or "url" || name.Contains("url"))
                return "";
            if (name.Contains("title") || name.Contains("name") || name.Contains("label") || name.Contains("heading"))
                return index == 0 ? content.Title() : PromptText.Clip(content.Point(index), 60);
            // A body is a complete short text of the request, not one sentence of it.
            if (name is "content" or "body" or "markdown")
                return content.Compose();
            if (name.Contains("summary") || name.Contains("description") || name.Contains("overview") || name.Contains("answer") || name.Contains("narrative"))
                return index == 0 ? content.Summary() : content.Point(index);
            if (name.Contains("keyword") || name.Contains("tag") || name.Contains("term"))
                return content.Keywords.Count > 0 ? content.Keywords[index % content.Keywords.Count] : content.Title();
            return content.Point(index);
        }

        /// <summary>Whether the prompt writes the property with this value, as in `name: []` or `name:null`.</summary>
        private bool Said(string name, string value) =>
            Regex.IsMatch(instructions, $@"(?<![\w-]){Regex.Escape(name)}""?\s*:\s*{Regex.Escape(value)}");

        /// <summary>A string to echo: no spaces, not a placeholder such as "..." or "string".</summary>
        private static bool IsLiteral(JsonValue value) =>
            value.GetValueKind() != JsonValueKind.String ||
            value.ToString() is { Length: > 0 } s && !s.Contains(' ') && !s.Contains("...") && !s.Contains('…') && !s.Contains('|') &&
            s is not ("string" or "text" or "str" or "value");

        private static JsonObject Merge(JsonObject outer, JsonObject inner, string without)
        {
            var merged = new JsonObject();
            foreach (var (k, v) in outer)
                if (k != without) merged[k] = v?.DeepClone();
            foreach (var (k, v) in inner)
            {
                if (k == "properties" && merged["properties"] is JsonObject existing && v is JsonObject added)
                    foreach (var (pk, pv) in added) existing[pk] = pv?.DeepClone();
                else
                    merged[k] = v?.DeepClone();
            }

            return merged;
        }

        private static JsonObject? Resolve(JsonObject root, string reference)
        {
            if (!reference.StartsWith("#/", StringComparison.Ordinal))
                return null;
            JsonNode? node = root;
            foreach (var part in reference[2..].Split('/'))
                node = node?[part.Replace("~1", "/").Replace("~0", "~")];
            return node as JsonObject;
        }

        private static int Depth(string key) => key.Count(c => c == '.');

        private static string Join(string key, string name) => key.Length == 0 ? name : key + "." + name;

        private static int? Int(JsonNode? node) => node is JsonValue v && v.TryGetValue<double>(out var d) ? (int)d : null;

        private static double? Num(JsonNode? node) => node is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
    }

    [GeneratedRegex(@"json|schema|keys|shape|format|structure", RegexOptions.IgnoreCase)]
    private static partial Regex ShapeCue();

    [GeneratedRegex("\"([A-Za-z_][\\w-]*)\"\\s*:\\s*([^,}\\n]+)")]
    private static partial Regex LooseKeys();

    [GeneratedRegex("\"([^\"]+)\"")]
    private static partial Regex QuotedOption();

    [GeneratedRegex(@"(-?\d+(?:\.\d+)?)\s*(?:\.\.|to|-)\s*(-?\d+(?:\.\d+)?)")]
    private static partial Regex RangeHint();

    [GeneratedRegex(@"^\s*([^|]+?)\s*\|")]
    private static partial Regex EnumHint();
}
