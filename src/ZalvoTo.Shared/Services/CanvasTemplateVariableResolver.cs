/*
 * Turns a canvas template's declared inputs into a value map and fills {{name}} placeholders in
 * text. Callers first normalize raw input values, which trims each declared key's value and
 * applies its default. BuildReplacements then adds launcher, option and timestamp variables to
 * those values. ApplyReplacements runs on each text, and FindUnresolvedVariables reports any
 * placeholders still left. Every map built here compares keys case-insensitively, and the only
 * shared state is a compiled regex.
 */
using System.Text.RegularExpressions;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public sealed class CanvasTemplateVariableResolver
{
    /// <summary>
    /// Matches {{name}} with optional inner whitespace, where the name is letters, digits,
    /// underscores or hyphens, so "{{ a-b }}" yields "a-b".
    /// </summary>
    private static readonly Regex VariableRegex = new(
        @"\{\{\s*(?<name>[\w\-]+)\s*\}\}",
        RegexOptions.Compiled);

    /// <summary>
    /// Precedence is a non-blank DefaultValue, then the first option's value for "select" inputs if
    /// it is non-blank, else an empty string; later options are never tried.
    /// </summary>
    public string GetDefaultInputValue(CanvasTemplateInputManifest input)
    {
        if (!string.IsNullOrWhiteSpace(input.DefaultValue))
        {
            return input.DefaultValue;
        }

        if (string.Equals(input.Type, "select", StringComparison.OrdinalIgnoreCase))
        {
            var firstOption = input.Options.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstOption?.Value))
            {
                return firstOption.Value;
            }
        }

        return string.Empty;
    }

    public IReadOnlyDictionary<string, string> NormalizeInputValues(
        CanvasTemplateManifest template,
        IReadOnlyDictionary<string, string>? inputValues)
    {
        var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Only declared inputs with a non-blank key are emitted, so extra entries in inputValues
        // are dropped, and a key declared twice keeps the last input's value.
        foreach (var input in template.Inputs)
        {
            if (string.IsNullOrWhiteSpace(input.Key))
            {
                continue;
            }

            var resolvedValue = string.Empty;
            // Whether this lookup ignores case depends on the comparer of the dictionary the
            // caller passed.
            if (inputValues is not null &&
                inputValues.TryGetValue(input.Key, out var providedValue))
            {
                resolvedValue = providedValue?.Trim() ?? string.Empty;
            }

            // A value that is missing, null or blank after trimming falls back to the input's
            // default.
            if (string.IsNullOrWhiteSpace(resolvedValue))
            {
                resolvedValue = GetDefaultInputValue(input);
            }

            normalized[input.Key] = resolvedValue;
        }

        return normalized;
    }

    public IReadOnlyDictionary<string, string> BuildReplacements(
        CanvasLauncherManifest launcher,
        CanvasTemplateOptionManifest? option,
        CanvasTemplateManifest template,
        IReadOnlyDictionary<string, string> inputValues)
    {
        var now = DateTime.Now;
        // With no option, the option label and description fall back to the launcher's, so
        // optionLabel and selectionLabel always hold the same text.
        var selectionLabel = option?.Label ?? launcher.Label;
        var optionDescription = option?.Description ?? launcher.Description;
        var replacements = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["launcherId"] = launcher.Id,
            ["launcherLabel"] = launcher.Label,
            ["launcherDescription"] = launcher.Description,
            ["optionId"] = option?.Id ?? string.Empty,
            ["optionLabel"] = selectionLabel,
            ["optionDescription"] = optionDescription,
            ["selectionLabel"] = selectionLabel,
            ["timestampShort"] = now.ToString("MM.dd HH:mm")
        };

        // Input keys are written after the built-ins, so an input keyed "LauncherId" replaces the
        // built-in value because keys compare case-insensitively.
        foreach (var input in template.Inputs)
        {
            if (string.IsNullOrWhiteSpace(input.Key))
            {
                continue;
            }

            // A declared key absent from inputValues gets an empty string instead of leaving its
            // placeholder in the text.
            inputValues.TryGetValue(input.Key, out var value);
            replacements[input.Key] = value ?? string.Empty;
        }

        return replacements;
    }

    public string ApplyReplacements(
        string? value,
        IReadOnlyDictionary<string, string> replacements)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var resolved = value;
        // Pairs are applied one after another, so a value that itself contains {{otherKey}} can be
        // rewritten by a later pair, depending on enumeration order.
        foreach (var replacement in replacements)
        {
            // The interpolated literal yields the exact token, e.g. key "optionId" gives
            // "{{optionId}}"; a spaced form like "{{ optionId }}" is not matched here but is still
            // reported by FindUnresolvedVariables.
            resolved = resolved.Replace(
                $"{{{{{replacement.Key}}}}}",
                replacement.Value ?? string.Empty,
                StringComparison.OrdinalIgnoreCase);
        }

        return resolved;
    }

    public IReadOnlyList<string> FindUnresolvedVariables(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        var matches = VariableRegex.Matches(value);
        // Names are deduplicated ignoring case and keep their first spelling, so "{{Name}} {{ name
        // }}" returns ["Name"].
        return matches
            .Select(match => match.Groups["name"].Value)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
