/*
 * Checks browser-check proposals and the static files they target before anything runs. File tests
 * one relative path, and Files applies it to a whole set that has an HTML entry. ValidateSteps
 * bounds each action and the plan as a whole. Read takes the raw proposal JSON, enforces its
 * top-level shape and the rule that observation follows action, and returns the summary, the steps
 * and the unverified notes. Describe turns stored step JSON into display lines, and the rules are
 * reported as InvalidOperationException messages meant for the user.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Summary, Actions and Unverified match the tuple that Read returns, with Actions holding the step
/// array as JSON text; SourceHash defaults to an empty string when it is not given.
/// </summary>
public sealed record TaskBrowserPlanDraft(string Token, Guid RootId, Guid StepId, string Directory,
    string Entry, string[] Files, string Summary, string Actions, string[] Unverified, string RecordPath,
    DateTimeOffset ExpiresAt, string SourceHash = "");

internal static class TaskBrowserPlanPolicy
{
    internal const string Kind = "browser-check-proposal";
    /// <summary>
    /// JSON Schema for the proposal shape: six step kinds, each an object with exactly its own
    /// fields. It carries no lengths, counts or ranges, so those limits live in ValidateSteps and
    /// Read.
    /// </summary>
    internal const string Schema = """
        {"type":"object","additionalProperties":false,"properties":{
          "summary":{"type":"string"},"unverified":{"type":"array","items":{"type":"string"}},
          "steps":{"type":"array","items":{"anyOf":[
            {"type":"object","additionalProperties":false,"properties":{"kind":{"type":"string","enum":["visible"]},"selector":{"type":"string"}},"required":["kind","selector"]},
            {"type":"object","additionalProperties":false,"properties":{"kind":{"type":"string","enum":["text"]},"selector":{"type":"string"},"text":{"type":"string"}},"required":["kind","selector","text"]},
            {"type":"object","additionalProperties":false,"properties":{"kind":{"type":"string","enum":["fill"]},"selector":{"type":"string"},"text":{"type":"string"}},"required":["kind","selector","text"]},
            {"type":"object","additionalProperties":false,"properties":{"kind":{"type":"string","enum":["click"]},"selector":{"type":"string"}},"required":["kind","selector"]},
            {"type":"object","additionalProperties":false,"properties":{"kind":{"type":"string","enum":["key"]},"key":{"type":"string","enum":["ArrowLeft","ArrowRight","ArrowUp","ArrowDown","Space","Enter","Escape"]}},"required":["kind","key"]},
            {"type":"object","additionalProperties":false,"properties":{"kind":{"type":"string","enum":["wait"]},"ms":{"type":"integer"}},"required":["kind","ms"]}
          ]}}},"required":["summary","unverified","steps"]}
        """;
    /// <summary>
    /// Matched case-insensitively against the text after a path's last dot.
    /// </summary>
    private static readonly string[] Extensions = ["html", "js", "mjs", "css", "png", "jpg", "jpeg", "webp", "svg"];

    /// <summary>
    /// Accepts only when entry is itself a valid .html file listed in files (exact case), and every
    /// name is valid and unique ignoring case; for example ["index.html","Index.html"] fails the
    /// uniqueness test even though both names pass File.
    /// </summary>
    internal static void Files(string entry, string[] files)
    {
        if (files is { Length: >= 1 and <= 40 } && File(entry) &&
            entry.EndsWith(".html", StringComparison.OrdinalIgnoreCase) && files.Contains(entry, StringComparer.Ordinal) &&
            files.All(File) && files.Distinct(StringComparer.OrdinalIgnoreCase).Count() == files.Length) return;
        throw new InvalidOperationException("Choose an entry HTML and 1–40 unique, plain relative static filenames in the same folder.");
    }

    /// <summary>
    /// Path rules: 1–200 chars from a fixed ASCII set, a first char that is not a dot, slash or
    /// hyphen, and at most five slash-separated segments. No segment may be empty, ".", "..", start
    /// or end with a dot, or be a device name such as "nul" or "com1.js", and the extension must be
    /// allowed; "img/logo.png" passes, while "a//b.js" and "a/../b.js" fail.
    /// </summary>
    internal static bool File(string? value) => value is { Length: > 0 and <= 200 }
        && Regex.IsMatch(value, @"^[A-Za-z0-9_][A-Za-z0-9_./-]*$", RegexOptions.CultureInvariant)
        && value.Split('/').Length <= 5
        && value.Split('/').All(p => p.Length > 0 && p != "." && p != ".." && !p.StartsWith('.') && !p.EndsWith('.') &&
               !Regex.IsMatch(p, @"^(con|prn|aux|nul|com[0-9]|lpt[0-9])(?:\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) &&
        Extensions.Contains(value.Split('.').Last(), StringComparer.OrdinalIgnoreCase);

    internal static void ValidateSteps(JsonElement[] steps)
    {
        // Plan size bound: 1–24 steps.
        if (steps.Length is < 1 or > 24) throw new InvalidOperationException("Provide 1–24 browser actions/checks.");
        int assertions = 0; int waitMs = 0;
        foreach (var step in steps)
        {
            if (step.ValueKind != JsonValueKind.Object || !step.TryGetProperty("kind", out var kindProp) || kindProp.ValueKind != JsonValueKind.String)
                throw new InvalidOperationException("Each browser action needs a supported kind.");
            string kind = kindProp.GetString()!;
            // Field sets per kind; an unknown kind maps to an empty set, which the next check
            // rejects.
            string[] expected = kind switch { "visible" or "click" => ["kind", "selector"], "text" or "fill" => ["kind", "selector", "text"], "key" => ["kind", "key"], "wait" => ["kind", "ms"], _ => [] };
            var actual = step.EnumerateObject().Select(p => p.Name).ToArray();
            // Comparing sorted names rejects missing, extra and repeated fields alike; a click
            // with "selector" twice yields three names against two expected.
            if (expected.Length == 0 || !actual.Order().SequenceEqual(expected.Order()))
                throw new InvalidOperationException("Unsupported or duplicate action fields. Scripts and URLs are not browser checks.");
            // Text also requires the selector to be 1–180 chars and not all whitespace.
            if (kind is "visible" or "text" or "click" or "fill" && Text(step, "selector", 180).IndexOfAny(['\0', '\r', '\n']) >= 0)
                throw new InvalidOperationException("Use a single bounded CSS selector.");
            // An empty string is allowed here as an "expect empty text" check; any other value
            // must pass Text's 1–250 non-blank rule.
            if (kind == "text" && (step.GetProperty("text").ValueKind != JsonValueKind.String ||
                step.GetProperty("text").GetString() != ""))
                Text(step, "text", 250);
            if (kind == "fill")
            {
                // Unlike text checks, fill input may be empty or whitespace, but it must be a
                // string of at most 250 chars on one line; a non-string becomes null and fails the
                // length pattern.
                var fillValue = step.GetProperty("text").ValueKind == JsonValueKind.String ? step.GetProperty("text").GetString() : null;
                if (fillValue is not { Length: <= 250 } || fillValue.IndexOfAny(['\0', '\r', '\n']) >= 0)
                    throw new InvalidOperationException("Use up to 250 characters of non-secret, single-line test input.");
            }
            // Only visible and text count as observable assertions.
            if (kind is "visible" or "text") assertions++;
            if (kind == "key" && !new[] { "ArrowLeft", "ArrowRight", "ArrowUp", "ArrowDown", "Space", "Enter", "Escape" }.Contains(Text(step, "key", 20)))
                throw new InvalidOperationException("Unsupported key.");
            if (kind == "wait")
            {
                // Each wait must fit an Int32 and lie in 0–1000; the values add up for the
                // plan-wide cap.
                if (!step.GetProperty("ms").TryGetInt32(out int ms) || ms is < 0 or > 1000) throw new InvalidOperationException("A wait must be 0–1000 ms.");
                waitMs += ms;
            }
        }
        // Seven 1000 ms waits total 7000 and fail, as does a plan made only of clicks and keys.
        if (assertions == 0 || waitMs > 6000) throw new InvalidOperationException("Include an observable assertion and no more than six seconds of waits.");
    }

    /// <summary>
    /// Returns the property only if it is a string of 1..max chars that is not all whitespace; a
    /// missing property makes GetProperty throw KeyNotFoundException before this check.
    /// </summary>
    private static string Text(JsonElement root, string name, int max)
    {
        var value = root.GetProperty(name);
        return value.ValueKind == JsonValueKind.String && value.GetString() is { Length: >= 1 } text && text.Length <= max && !string.IsNullOrWhiteSpace(text) ? text : throw new InvalidOperationException("Browser plan field is missing or too large: " + name);
    }

    internal static (string Summary, string Actions, string[] Unverified) Read(string json)
    {
        // The size cap counts UTF-16 chars before parsing.
        if (json.Length > 18_000) throw new InvalidOperationException("The proposed checks are too large.");
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Sorting the names means the root must hold exactly these three keys, once each; extra
        // keys such as folders or commands are refused.
        if (root.ValueKind != JsonValueKind.Object || !root.EnumerateObject().Select(p => p.Name).Order().SequenceEqual(["steps", "summary", "unverified"]))
            throw new InvalidOperationException("The AI must propose checks only, not folders, permissions or execution instructions.");
        var summary = Text(root, "summary", 700);
        var steps = TaskBrowserChecks.ParseSteps(root.GetProperty("steps").GetRawText());
        // Index of the last step that acts on the page; it is -1 when the plan only observes or
        // waits, which skips the ordering rule.
        int lastEffect = Array.FindLastIndex(steps, s => s.GetProperty("kind").GetString() is "click" or "key" or "fill");
        // [fill, click, text] passes, while [visible, click, wait] fails because nothing checks
        // the click's result.
        if (lastEffect >= 0 && !steps.Skip(lastEffect + 1).Any(s => s.GetProperty("kind").GetString() is "visible" or "text"))
            throw new InvalidOperationException("A proposed input, click or key needs a subsequent observable check, not just input delivery.");
        var u = root.GetProperty("unverified");
        if (u.ValueKind != JsonValueKind.Array || u.GetArrayLength() > 12) throw new InvalidOperationException("List at most 12 unverified conditions.");
        // Non-string entries throw instead of being skipped.
        var unverified = u.EnumerateArray().Select(p => p.ValueKind == JsonValueKind.String ? p.GetString()! : throw new InvalidOperationException("Invalid unverified condition.")).ToArray();
        if (unverified.Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 500)) throw new InvalidOperationException("An unverified condition is empty or too long.");
        // Steps are serialized again with the shared options rather than returned as the caller's
        // original text.
        return (summary, JsonSerializer.Serialize(steps, ProductionSpacePolicy.Json), unverified);
    }

    public static IReadOnlyList<string> Describe(string json)
    {
        try
        {
            // Unknown kinds fall to the wait branch; fill input is JSON-encoded so it shows quoted
            // and escaped.
            return TaskBrowserChecks.ParseSteps(json).Select(s => s.GetProperty("kind").GetString() switch {
                "visible" => "Check visible: " + s.GetProperty("selector").GetString(),
                "text" => s.GetProperty("text").GetString() is "" ? "Check empty text: " + s.GetProperty("selector").GetString() : "Check text: " + s.GetProperty("selector").GetString() + " → " + s.GetProperty("text").GetString(),
                "fill" => "Fill test input: " + s.GetProperty("selector").GetString() + " → " + JsonSerializer.Serialize(s.GetProperty("text").GetString()),
                "click" => "Click: " + s.GetProperty("selector").GetString(),
                "key" => "Press: " + s.GetProperty("key").GetString(),
                _ => "Wait: " + s.GetProperty("ms").GetInt32() + " ms"
            }).ToArray();
        }
        catch
        {
            // Any parse or shape failure yields an empty list instead of an exception.
            return [];
        }
    }
}
