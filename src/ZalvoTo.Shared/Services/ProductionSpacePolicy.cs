/*
 * Turns client-supplied production-scene data into bounded values. NormalizeLayout parses a layout
 * JSON and keeps only entries whose ids are in the caller's allowed set. It clamps every
 * coordinate through Number and re-serializes a fixed shape with the shared Json options. The
 * other helpers clip text, filter preview strings to a few accepted forms, and reduce storage keys
 * to letters, digits, underscore and hyphen. Apart from the read-only Json options, no state is
 * kept between calls.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

/// <summary>Headless production-space representation and validation without UI/runtime state.</summary>
public static class ProductionSpacePolicy
{
    /// <summary>
    /// Metadata key names. IsPresentationMetadata matches all four plus one further literal, so a
    /// new presentation key must be added to that check too.
    /// </summary>
    public const string LayoutKey = "ProductionSceneLayoutV1", OutputKey = "ProductionOutputFolder", SaveNoticeKey = "ProductionSaveNotice", WorkTraceKey = "TaskWorkTraceV1";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. NormalizeLayout writes its
    /// result with these options, so the lowercase anonymous-type members appear unchanged.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Metadata carrying only presentation state, not execution checkpoints or business data.</summary>
    public static bool IsPresentationMetadata(string key) => key is LayoutKey or OutputKey or SaveNoticeKey or WorkTraceKey || key == "TaskBusinessProgramLayoutV1";

    /// <summary>Component names attached to a step of the given kind.</summary>
    public static IReadOnlyList<string> Components(string kind) => kind switch
    {
        "human-review" => ["Transform", "Dependency", "HumanReview", "Progress"], "image-generate" or "video-generate" => ["Transform", "Dependency", "MediaProduction", "ArtifactOutput", "Cost", "Progress"],
        "execute" => ["Transform", "Dependency", "WorkspaceExecutor", "Evidence", "ArtifactOutput", "Progress"], "validate" => ["Transform", "Dependency", "Validator", "Evidence", "Progress"],
        "export" or "output" => ["Transform", "Dependency", "ArtifactOutput", "Evidence", "Progress"], _ => ["Transform", "Dependency", "TextExecutor", "ArtifactOutput", "Cost", "Progress"] };

    /// <summary>Filters, limits, and clamps browser/user layout without authored defaults.</summary>
    public static string NormalizeLayout(string json, IReadOnlySet<string> allowedIds, double coordinateLimit = 50000, int maximumPositions = 128)
    {
        // The limit can only widen from the default: values below 50000 are raised to it, and
        // values above 100000000 are lowered.
        coordinateLimit = Math.Clamp(coordinateLimit, 50000, 100000000);
        maximumPositions = Math.Clamp(maximumPositions, 1, 512);
        // Length is checked before parsing, so oversized input is rejected without building a
        // document; malformed JSON still throws from Parse.
        if (json.Length > 65536) throw new ArgumentException("Layout is too large.");
        using var raw = JsonDocument.Parse(json); var root = raw.RootElement; if (root.ValueKind != JsonValueKind.Object) throw new ArgumentException("Invalid layout.");
        var positions = new Dictionary<string, object?>();
        // Take runs before the allowed-id filter, so ids outside allowedIds still use up the
        // maximumPositions budget. A later duplicate name overwrites the earlier entry.
        if (root.TryGetProperty("positions", out var values) && values.ValueKind == JsonValueKind.Object)
            foreach (var value in values.EnumerateObject().Take(maximumPositions)) if (allowedIds.Contains(value.Name) && value.Value.ValueKind == JsonValueKind.Object)
                    positions[value.Name] = new { x = Number(value.Value, "x", 0, -coordinateLimit, coordinateLimit), y = Number(value.Value, "y", 0, -coordinateLimit, coordinateLimit), z = Number(value.Value, "z", 0, -400, 400) };
        // Without a camera object, the camera x, y and z are read from the root object itself.
        var camera = root.TryGetProperty("camera", out var nested) && nested.ValueKind == JsonValueKind.Object ? nested : root;
        string selected = root.TryGetProperty("selected", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() ?? "" : "";
        // Only the integer 1 turns visual rules on; 2, 1.5, true or a string all yield 0.
        int rules = root.TryGetProperty("visualRules", out var ruleValue) && ruleValue.ValueKind == JsonValueKind.Number && ruleValue.TryGetInt32(out int ruleInt) && ruleInt == 1 ? 1 : 0;
        bool allActivity = root.TryGetProperty("allActivity", out var activityValue) && activityValue.ValueKind == JsonValueKind.True;
        // The first maximumPositions array items are taken, and non-strings, ids outside
        // allowedIds and repeats are then dropped.
        var expandedOwners = root.TryGetProperty("expandedOwners", out var ownersValue) && ownersValue.ValueKind == JsonValueKind.Array ? ownersValue.EnumerateArray().Take(maximumPositions).Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()).Where(allowedIds.Contains).Distinct().ToArray() : Array.Empty<string>();
        var motifs = new Dictionary<string, string>();
        if (root.TryGetProperty("workMotifs", out var motifValues) && motifValues.ValueKind == JsonValueKind.Object)
            foreach (var value in motifValues.EnumerateObject().Take(maximumPositions))
                if (allowedIds.Contains(value.Name) && value.Value.ValueKind == JsonValueKind.String && value.Value.GetString() is "ribbon" or "column" or "side-tree" or "arc" or "fan" or "terrace" or "cascade" or "area") motifs[value.Name] = value.Value.GetString()!;
        // Any value other than exactly "horizontal" becomes "vertical".
        string orientation = root.TryGetProperty("orientation", out var o) && o.ValueKind == JsonValueKind.String && o.GetString() is "horizontal" ? "horizontal" : "vertical";
        // Camera z defaults to 2200 with a floor of 650. Its ceiling is 16000 at the default
        // limit, otherwise twice the limit capped at 100000000; for example, a limit of 200000
        // gives 400000. A selected id outside allowedIds becomes empty.
        return JsonSerializer.Serialize(new { version = 1, positions, orientation, visualRules = rules, allActivity, expandedOwners, workMotifs = motifs, camera = new { x = Number(camera, "x", 0, -coordinateLimit, coordinateLimit), y = Number(camera, "y", 0, -coordinateLimit, coordinateLimit), z = Number(camera, "z", 2200, 650, coordinateLimit > 50000 ? Math.Min(100000000, coordinateLimit * 2) : 16000) }, selected = allowedIds.Contains(selected) ? selected : "" }, Json);
    }
    /// <summary>
    /// Missing, non-numeric or non-finite values return fallback without clamping; others are
    /// clamped, so x of 90000 with a limit of 50000 becomes 50000.
    /// </summary>
    internal static double Number(JsonElement item, string key, double fallback, double min, double max) => item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number) ? Math.Clamp(number, min, max) : fallback;

    /// <summary>Caps durable/display text to a fixed character budget.</summary>
    public static string Clip(string text, int maximum = 16000) => string.IsNullOrEmpty(text) ? "" : text.Length > maximum ? text[..maximum] + "…" : text;

    /// <summary>Allows only image data, local/HTTPS, or this origin's artifact streams.</summary>
    public static string SafePreview(string? value)
    {
        // Blank input or anything over 8,000,000 characters yields an empty string.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 8_000_000) return "";
        if (value.StartsWith("data:image/png;base64,", StringComparison.Ordinal) || value.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal) || value.StartsWith("data:image/webp;base64,", StringComparison.Ordinal) || value.StartsWith("blob:", StringComparison.Ordinal)) return value;
        // Any absolute https URL passes; plain http passes only for loopback hosts.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || (uri.Scheme == "http" && uri.IsLoopback))) return value;
        // Otherwise only relative paths starting with /api/file/ are kept.
        return value.StartsWith("/api/file/", StringComparison.Ordinal) ? value : "";
    }

    /// <summary>Allows only safe adjacent storage names to reconstruct one run/image key.</summary>
    public static string FileKey(string key) { key = Regex.Replace(key, @"[^a-zA-Z0-9_-]", ""); return key[..Math.Min(48, key.Length)]; }
}
