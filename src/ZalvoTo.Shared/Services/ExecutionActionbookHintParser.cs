/*
 * TryParse normalises line endings and finds the first "Tool: " line, then requires an Actionbook
 * tool. It locates the args object by brace matching, reads it into a case-insensitive string map,
 * and takes the first line after it as guidance. Shorten keeps each part on a single line. Missing
 * pieces only thin the hint: null comes only from a blank goal, no Tool line, or a tool not ending
 * in ".Actionbook".
 */
using System.Text.Json;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Reads the "Recommended first browser/code pass" block that MissionSkillCatalogService puts into
/// a work item goal ("Tool: Browser.Actionbook" or "Tool: Code.Actionbook", then "Args:" and an
/// indented JSON object) and turns it into a short rail line and a tooltip.
/// </summary>
public static class ExecutionActionbookHintParser
{
    public sealed record ActionbookHint(string Tool, string RailText, string Tooltip)
    {
        /// <summary>
        /// Another name for RailText, the same string.
        /// </summary>
        public string SummaryText => RailText;
    }

    public static ActionbookHint? TryParse(string? goal)
    {
        if (string.IsNullOrWhiteSpace(goal))
        {
            return null;
        }

        // Line endings are normalised first so the later '\n' searches work on CRLF text too.
        var text = goal.Replace("\r\n", "\n", StringComparison.Ordinal);
        var toolIndex = text.IndexOf("Tool: ", StringComparison.Ordinal);
        if (toolIndex < 0)
        {
            return null;
        }

        var toolLineEnd = text.IndexOf('\n', toolIndex);
        // Skips the six characters of "Tool: ". For "Tool: Browser.Actionbook\nArgs:" this gives
        // "Browser.Actionbook"; with no newline, the rest of the text is taken.
        var tool = (toolLineEnd < 0 ? text[(toolIndex + 6)..] : text[(toolIndex + 6)..toolLineEnd]).Trim();
        if (!tool.EndsWith(".Actionbook", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Takes the first '{' anywhere after the Tool line. It does not look for the "Args:"
        // label.
        var argsStart = text.IndexOf('{', toolIndex);
        var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var guidance = string.Empty;
        if (argsStart >= 0)
        {
            var argsEnd = FindObjectEnd(text, argsStart);
            if (argsEnd > argsStart)
            {
                try
                {
                    using var document = JsonDocument.Parse(text[argsStart..(argsEnd + 1)]);
                    foreach (var property in document.RootElement.EnumerateObject())
                    {
                        // Strings are unescaped and other values keep their JSON text, so 5 reads
                        // "5" and {"a":1} stays as written. If keys differ only in case, the last
                        // one wins.
                        arguments[property.Name] = property.Value.ValueKind == JsonValueKind.String
                            ? property.Value.GetString() ?? string.Empty
                            : property.Value.GetRawText();
                    }
                }
                catch (JsonException)
                {
                    // A broken args block still yields a hint naming the tool.
                }

                // Computed even if the JSON failed to parse: the first non-empty line after the
                // closing brace, trimmed.
                guidance = text[(argsEnd + 1)..].Trim().Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? string.Empty;
            }
        }

        var template = arguments.GetValueOrDefault("template");
        // Prefers url, then query, then objective as the thing the rail shows the tool acting on.
        var target = arguments.GetValueOrDefault("url")
                     ?? arguments.GetValueOrDefault("query")
                     ?? arguments.GetValueOrDefault("objective");
        // Blank parts are skipped. Tool "Browser.Actionbook", template "search" and query "cats"
        // give "Browser.Actionbook · search · cats".
        var rail = string.Join(" · ", new[] { tool, template, Shorten(target, 80) }.Where(part => !string.IsNullOrWhiteSpace(part)));
        var tooltipLines = new List<string> { tool };
        tooltipLines.AddRange(arguments.Select(pair => $"{pair.Key}: {Shorten(pair.Value, 160)}"));
        if (!string.IsNullOrWhiteSpace(guidance))
        {
            tooltipLines.Add(guidance);
        }

        return new ActionbookHint(tool, rail, string.Join("\n", tooltipLines));
    }

    /// <summary>
    /// Returns the index of the '}' that closes the '{' at start, or -1 if the text ends first.
    /// Braces inside JSON strings are ignored.
    /// </summary>
    private static int FindObjectEnd(string text, int start)
    {
        var depth = 0;
        var inString = false;
        for (var i = start; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                if (c == '\\')
                {
                    // Skips the escaped character, so \" inside a string does not end the string.
                    i++;
                }
                else if (c == '"')
                {
                    inString = false;
                }

                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    break;
                case '{':
                    depth++;
                    break;
                case '}':
                    // Depth reaches 0 only at the brace that matches the opening one, because
                    // start's '{' raised depth to 1.
                    if (--depth == 0)
                    {
                        return i;
                    }

                    break;
            }
        }

        return -1;
    }

    private static string Shorten(string? value, int maxLength)
    {
        var single = (value ?? string.Empty).Replace('\n', ' ').Trim();
        // Output never exceeds maxLength: a 100-character value at 80 becomes 79 characters plus
        // "…".
        return single.Length <= maxLength ? single : single[..(maxLength - 1)] + "…";
    }
}
