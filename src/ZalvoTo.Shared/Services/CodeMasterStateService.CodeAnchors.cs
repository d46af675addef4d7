/*
 * Shapes source snippets and file metadata into anonymous payload objects, picks labelled anchor
 * lines from raw file text, and derives cluster scopes, titles and string ids from paths for a
 * code-map view. Anchor building labels each line with TryBuildCodeAnchorLabel, spreads the
 * matches evenly over the free slots and pads any remaining slots with evenly spaced non-blank
 * lines. Scope derivation runs ordered keyword rules over the normalized path and then falls back
 * to folder position. MapScopeToFeatureTitle and BuildClusterId turn a resulting scope into a
 * display title and an id. RequestProjectAiSnapshotAsync builds a JSON-only system prompt whose
 * size targets depend on the analysis level, sends the serialized context and hands the reply to a
 * parser. RequestAiJsonCompletionAsync runs one completion through a local CLI runner or an HTTP
 * chat endpoint and reduces every failure to an empty string.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models;
using Microsoft.Extensions.Configuration;

namespace ZalvoTo.Shared.Services;

public partial class CodeMasterStateService
{
    /// <summary>
    /// Builds the anonymous object that is serialized into the AI context for one code snippet.
    /// Every field has a non-null default, so a missing snippet or missing property still produces
    /// a complete object.
    /// </summary>
    private static object MapAiCodeSnippetContextForPayload(AiCodeSnippetContext snippet)
    {
        // Lines are 1-based and the range cannot be inverted. StartLine 0 with no EndLine gives
        // 1..1, and StartLine 10 with EndLine 4 gives 10..10.
        var safeStart = Math.Max(1, snippet?.StartLine ?? 1);
        var safeEnd = Math.Max(safeStart, snippet?.EndLine ?? safeStart);
        return new
        {
            fileId = BuildFileId(snippet?.Path),
            path = snippet?.Path ?? string.Empty,
            language = snippet?.Language ?? string.Empty,
            symbol = snippet?.FocusSymbol ?? string.Empty,
            startLine = safeStart,
            endLine = safeEnd,
            code = snippet?.Code ?? string.Empty
        };
    }

    /// <summary>
    /// Performs the same null-safe mapping for a whole or partial source file that carries
    /// ownership and change metadata. The line range is clamped as for snippets, counts are floored
    /// at 0, and only the first six focus symbols are kept.
    /// </summary>
    private static object MapAiSourceFileContextForPayload(AiExpandedSourceFileContext context)
    {
        var safeStart = Math.Max(1, context?.StartLine ?? 1);
        var safeEnd = Math.Max(safeStart, context?.EndLine ?? safeStart);
        return new
        {
            fileId = BuildFileId(context?.Path),
            path = context?.Path ?? string.Empty,
            language = context?.Language ?? string.Empty,
            ownership = context?.Ownership ?? string.Empty,
            origin = context?.Origin ?? string.Empty,
            packageManager = context?.PackageManager ?? string.Empty,
            manifestPath = context?.ManifestPath ?? string.Empty,
            isGitTracked = context?.IsGitTracked ?? false,
            modifiedAt = context?.ModifiedAt ?? string.Empty,
            contentMode = context?.ContentMode ?? string.Empty,
            changeCount = Math.Max(0, context?.ChangeCount ?? 0),
            totalLines = Math.Max(0, context?.TotalLines ?? 0),
            startLine = safeStart,
            endLine = safeEnd,
            focusSymbols = (context?.FocusSymbols ?? new List<string>()).Take(6).ToList(),
            code = context?.Code ?? string.Empty
        };
    }

    /// <summary>
    /// Picks up to maxCount 1-based anchor lines from a file's text, each labelled by the
    /// declaration or control statement found there, and returns them sorted by line. Null or empty
    /// input, or a non-positive maxCount, yields an empty list.
    /// </summary>
    private static List<SymbolAnchor> BuildCodeAnchors(string[] lines, int maxCount)
    {
        var anchors = new List<SymbolAnchor>();
        if (lines == null || lines.Length == 0 || maxCount <= 0)
        {
            return anchors;
        }

        // seenLines lets each line appear at most once across the file-start anchor, the
        // declaration candidates and the padding. A later source that hits a line already taken
        // adds nothing.
        var seenLines = new HashSet<int>();
        void AddAnchor(int line, string label)
        {
            // The line is clamped into [1, lines.Length] before the duplicate check. A blank label
            // falls back to "segment @L<line>".
            var safeLine = Math.Max(1, Math.Min(lines.Length, line));
            if (!seenLines.Add(safeLine))
            {
                return;
            }
            anchors.Add(new SymbolAnchor(string.IsNullOrWhiteSpace(label) ? $"segment @L{safeLine}" : label.Trim(), safeLine));
        }

        AddAnchor(1, "(file-start)");

        var candidates = new List<SymbolAnchor>();
        for (var index = 0; index < lines.Length; index++)
        {
            // Each line is trimmed before matching, and index + 1 converts to the 1-based
            // numbering used everywhere else.
            if (TryBuildCodeAnchorLabel(lines[index].Trim(), out var label))
            {
                candidates.Add(new SymbolAnchor(label, index + 1));
            }
        }

        if (candidates.Count > 0)
        {
            var remaining = Math.Max(0, maxCount - anchors.Count);
            if (remaining > 0)
            {
                if (candidates.Count <= remaining)
                {
                    foreach (var candidate in candidates)
                    {
                        AddAnchor(candidate.Line, candidate.Name);
                    }
                }
                else
                {
                    // With more candidates than slots, this picks evenly spaced ones that include
                    // the first and the last. Example: remaining 4 and 10 candidates give ratios
                    // 0, 1/3, 2/3 and 1, which select indexes 0, 3, 6 and 9. With one slot the
                    // ratio is 0, so only the first candidate is used.
                    for (var step = 0; step < remaining; step++)
                    {
                        var ratio = remaining == 1 ? 0d : (double)step / (remaining - 1);
                        var candidateIndex = (int)Math.Round(ratio * (candidates.Count - 1));
                        var candidate = candidates[Math.Max(0, Math.Min(candidates.Count - 1, candidateIndex))];
                        AddAnchor(candidate.Line, candidate.Name);
                    }
                }
            }
        }

        if (anchors.Count < maxCount)
        {
            var stride = Math.Max(1, lines.Length / (maxCount + 1));
            var line = stride;
            while (line <= lines.Length && anchors.Count < maxCount)
            {
                var meaningfulLine = FindNextMeaningfulLine(lines, line);
                AddAnchor(meaningfulLine, $"segment @L{meaningfulLine}");
                line += stride;
            }
        }

        // Anchors are inserted from several sources, so the list is sorted by line here, and Take
        // applies the final cap on the count.
        return anchors
            .OrderBy(anchor => anchor.Line)
            .Take(maxCount)
            .ToList();
    }

    private static int FindNextMeaningfulLine(string[] lines, int startLine)
    {
        if (lines == null || lines.Length == 0)
        {
            return 1;
        }

        for (var index = Math.Max(0, startLine - 1); index < lines.Length; index++)
        {
            if (!string.IsNullOrWhiteSpace(lines[index]))
            {
                return index + 1;
            }
        }

        return Math.Max(1, Math.Min(lines.Length, startLine));
    }

    private static bool TryBuildCodeAnchorLabel(string trimmed, out string label)
    {
        label = string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        if (trimmed.StartsWith("//", StringComparison.Ordinal) ||
            trimmed.StartsWith("/*", StringComparison.Ordinal) ||
            trimmed.StartsWith("*", StringComparison.Ordinal))
        {
            return false;
        }

        // Matches type-like keywords from several languages. "public class Foo : Bar" gives "class
        // Foo", and an "export class" line also matches here, before the export rule is reached.
        var typeMatch = Regex.Match(trimmed, @"\b(class|interface|struct|enum|namespace|module|type)\s+([A-Za-z_][A-Za-z0-9_]*)");
        if (typeMatch.Success)
        {
            label = typeMatch.Groups[1].Value + " " + typeMatch.Groups[2].Value;
            return true;
        }

        // "def run(self):" gives "def run()". An "export function App" line also matches here as
        // "function App()", so the export branch below only labels exported const, let and var.
        var functionMatch = Regex.Match(trimmed, @"\b(function|def|fn)\s+([A-Za-z_][A-Za-z0-9_]*)");
        if (functionMatch.Success)
        {
            label = functionMatch.Groups[1].Value + " " + functionMatch.Groups[2].Value + "()";
            return true;
        }

        // Matches modifiers or whitespace, a type-like token, a name and an opening parenthesis.
        // For example, "public async Task<int> LoadAsync(" gives "method LoadAsync()".
        var methodMatch = Regex.Match(trimmed, @"(?:public|private|protected|internal|static|async|virtual|override|sealed|partial|\s)+[\w<>\[\],\.\?]+\s+([A-Za-z_][A-Za-z0-9_]*)\s*\(");
        if (methodMatch.Success)
        {
            label = "method " + methodMatch.Groups[1].Value + "()";
            return true;
        }

        // "export const store = ..." gives "export store".
        var exportMatch = Regex.Match(trimmed, @"\bexport\s+(?:default\s+)?(?:class|function|const|let|var)\s+([A-Za-z_][A-Za-z0-9_]*)");
        if (exportMatch.Success)
        {
            label = "export " + exportMatch.Groups[1].Value;
            return true;
        }

        // Control statements are labelled by their own text, cut to 72 characters. The keyword
        // must be followed by a space, so "if(" is not matched.
        if (trimmed.StartsWith("if ", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("for ", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("while ", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("switch ", StringComparison.OrdinalIgnoreCase))
        {
            label = TrimExcerpt(trimmed, 72);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Maps a file path or group name to a cluster scope such as "src/auth". Keyword rules on the
    /// whole path are tried first. Otherwise the folder after a leading "src", or after
    /// "&lt;root&gt;/src", is used. "src/core" is returned for empty input or when the chosen
    /// segment looks like a file name.
    /// </summary>
    private static string DeriveClusterScope(string rawPathOrGroup)
    {
        var normalized = NormalizeGraphPath(rawPathOrGroup).Trim('/');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "src/core";
        }

        // Example: "src/auth/login.ts" returns "src/auth" from the keyword rules.
        var functionalScope = InferFunctionalScopeFromText(normalized);
        if (!string.IsNullOrWhiteSpace(functionalScope))
        {
            return functionalScope;
        }

        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return "src/core";
        }

        // Example: "src/utils/strings.cs" has no keyword hit and gives "src/utils", while
        // "src/main.cpp" gives "src/core" because "main.cpp" looks like a file.
        if (string.Equals(segments[0], "src", StringComparison.OrdinalIgnoreCase))
        {
            if (segments.Length >= 2)
            {
                return LooksLikeFileSegment(segments[1]) ? "src/core" : "src/" + segments[1];
            }
            return "src/core";
        }

        // Handles a nested source root. Example: "app/src/engine/x.cs" gives "src/engine".
        if (segments.Length >= 2 && string.Equals(segments[1], "src", StringComparison.OrdinalIgnoreCase))
        {
            if (segments.Length >= 3)
            {
                return LooksLikeFileSegment(segments[2]) ? "src/core" : "src/" + segments[2];
            }
            return "src/core";
        }

        // Any other path uses its first segment. Example: "tools/gen.py" gives "tools".
        return LooksLikeFileSegment(segments[0]) ? "src/core" : segments[0];
    }

    /// <summary>
    /// Returns true for a single name ending in a dot and a 1-8 character alphanumeric extension,
    /// such as "main.cpp". "utils" and ".github" give false, as does any value containing a slash
    /// or whitespace.
    /// </summary>
    private static bool LooksLikeFileSegment(string segment)
    {
        var value = (segment ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return Regex.IsMatch(value, @"^[^/\s]+\.[a-z0-9]{1,8}$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Returns a fixed functional scope when the path contains any listed word, or an empty string
    /// when none match. Matching is unanchored and case-insensitive, so words are found inside
    /// longer names. The rules run in order: "vendor/renderer" hits the dependency rule before the
    /// rendering one and returns "external/dependencies".
    /// </summary>
    private static string InferFunctionalScopeFromText(string rawText)
    {
        var text = NormalizeGraphPath(rawText);
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        if (Regex.IsMatch(text, "(vcpkg|nuget|npm|pnpm|yarn|cmake|build|dependency|dependencies|third_party|vendor|external|package|packages|submodule)", RegexOptions.IgnoreCase))
        {
            return "external/dependencies";
        }
        if (Regex.IsMatch(text, "(canvas|render|renderer|shader|texture|draw|paint|gpu|d3d|directx|opengl)", RegexOptions.IgnoreCase))
        {
            return "src/rendering";
        }
        if (Regex.IsMatch(text, "(input|interaction|mouse|keyboard|event|gesture|drag|drop|pointer|click)", RegexOptions.IgnoreCase))
        {
            return "src/interaction";
        }
        if (Regex.IsMatch(text, "(media|video|audio|decode|encoder|codec|stream|playback|player)", RegexOptions.IgnoreCase))
        {
            return "src/media";
        }
        // The UI rule needs "/ui/", "_ui" or "ui_" rather than a bare "ui", so ordinary words such
        // as "required" do not trigger it.
        if (Regex.IsMatch(text, "(imgui|/ui/|_ui|ui_|widget|panel|layout|view|window|component|frontend|screen)", RegexOptions.IgnoreCase))
        {
            return "src/ui";
        }
        if (Regex.IsMatch(text, "(auth|jwt|token|login|logout|register|session|password)", RegexOptions.IgnoreCase))
        {
            return "src/auth";
        }
        if (Regex.IsMatch(text, "(db|database|sql|query|repository|orm|migration)", RegexOptions.IgnoreCase))
        {
            return "src/db";
        }
        if (Regex.IsMatch(text, "(api|route|routing|gateway|endpoint|controller|http|grpc)", RegexOptions.IgnoreCase))
        {
            return "src/api";
        }

        return string.Empty;
    }

    /// <summary>
    /// Turns a scope into a feature-card title through ordered, case-insensitive substring checks.
    /// Each scope that InferFunctionalScopeFromText returns maps to its own title; for example,
    /// "external/dependencies" becomes "Build &amp; Dependencies" and "src/db" becomes "DB
    /// Connector". An empty or unmatched scope becomes "Core Runtime".
    /// </summary>
    private static string MapScopeToFeatureTitle(string scope)
    {
        var normalized = NormalizeGraphPath(scope).Trim('/');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "Core Runtime";
        }

        bool Has(string token) => normalized.Contains(token, StringComparison.OrdinalIgnoreCase);

        if (Has("depend") || Has("vendor") || Has("external") || Has("vcpkg") || Has("package") || Has("build"))
        {
            return "Build & Dependencies";
        }
        if (Has("render") || Has("canvas") || Has("shader"))
        {
            return "Rendering / Canvas Core";
        }
        if (Has("interaction") || Has("input") || Has("event"))
        {
            return "Interaction / Input";
        }
        if (Has("media") || Has("video") || Has("audio") || Has("codec"))
        {
            return "Media Pipeline";
        }
        // Wrapping the scope in slashes lets "ui" match as a whole segment at either end, so both
        // "src/ui" and "ui" qualify.
        if (Has("imgui") || ("/" + normalized + "/").Contains("/ui/", StringComparison.OrdinalIgnoreCase) || Has("ui_") || Has("_ui") || Has("widget") || Has("panel") || Has("view"))
        {
            return "UI Layer";
        }
        if (Has("auth") || Has("token") || Has("login"))
        {
            return "User Auth";
        }
        if (Has("db") || Has("database") || Has("sql") || Has("orm"))
        {
            return "DB Connector";
        }
        if (Has("api") || Has("route") || Has("gateway") || Has("endpoint"))
        {
            return "API Gateway";
        }

        return "Core Runtime";
    }

    /// <summary>
    /// Builds a lowercase id slug. Letters and digits are kept, "/", "-", "_" and "." become "-",
    /// other characters are dropped, and dashes at the ends are trimmed. Example: "src/Auth_v2"
    /// gives "cluster-src-auth-v2". An empty scope, or one with no usable characters, gives
    /// "cluster-src".
    /// </summary>
    private static string BuildClusterId(string scope)
    {
        var normalized = NormalizeGraphPath(scope).Trim('/').ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "cluster-src";
        }

        var builder = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(ch);
            }
            else if (ch == '/' || ch == '-' || ch == '_' || ch == '.')
            {
                builder.Append('-');
            }
        }

        var slug = builder.ToString().Trim('-');
        return string.IsNullOrWhiteSpace(slug) ? "cluster-src" : "cluster-" + slug;
    }

    /// <summary>
    /// Prefixes the normalized path with "file:", the same fileId form that the prompt's evidence
    /// contract asks for. Every blank path shares the single id "file:(unknown)".
    /// </summary>
    private static string BuildFileId(string path)
    {
        var normalized = NormalizeGraphPath(path);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "file:(unknown)";
        }

        return "file:" + normalized;
    }

    /// <summary>
    /// Clamps a range to 1-based positions, with the end line never before the start line. Columns
    /// are only floored at 1, so the end column may still be less than the start column.
    /// </summary>
    private static SourceRange BuildSourceRange(int startLine, int startCol, int endLine, int endCol)
    {
        var safeStartLine = Math.Max(1, startLine);
        var safeStartCol = Math.Max(1, startCol);
        var safeEndLine = Math.Max(safeStartLine, endLine);
        var safeEndCol = Math.Max(1, endCol);
        return new SourceRange
        {
            Start = new SourcePosition { Line = safeStartLine, Col = safeStartCol },
            End = new SourcePosition { Line = safeEndLine, Col = safeEndCol }
        };
    }

    /// <summary>
    /// Trims text and shortens it to at most maxChars characters, the last of which is an ellipsis.
    /// Example: maxChars 72 keeps the first 71 characters, drops trailing spaces from them and
    /// appends "…".
    /// </summary>
    private static string TrimExcerpt(string text, int maxChars)
    {
        var value = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (value.Length <= maxChars)
        {
            return value;
        }

        return value.Substring(0, Math.Max(0, maxChars - 1)).TrimEnd() + "…";
    }

    /// <summary>
    /// Normalizes one token. A trailing "()" is removed and only letters, digits, "_", "-" and "."
    /// are kept. A result shorter than three characters becomes empty. Example: "get()" gives
    /// "get", but "id()" gives an empty string.
    /// </summary>
    private static string NormalizeKeyword(string text)
    {
        var value = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (value.EndsWith("()", StringComparison.Ordinal))
        {
            value = value.Substring(0, value.Length - 2);
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.')
            {
                builder.Append(ch);
            }
        }

        var keyword = builder.ToString();
        return keyword.Length < 3 ? string.Empty : keyword;
    }

    /// <summary>
    /// Returns up to maxCount of the most frequent identifiers with three or more characters, ties
    /// broken alphabetically, after common language words are dropped. Blank code or a non-positive
    /// maxCount gives an empty list.
    /// </summary>
    private static IEnumerable<string> ExtractCodeKeywords(string code, int maxCount)
    {
        var empty = new List<string>();
        if (string.IsNullOrWhiteSpace(code) || maxCount <= 0)
        {
            return empty;
        }

        // Counting is case-insensitive, so "Foo" and "foo" share one entry. The stored key keeps
        // the casing seen first, because assigning through the indexer does not replace an
        // existing key.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in Regex.Matches(code, "[A-Za-z_][A-Za-z0-9_]{2,}"))
        {
            var keyword = NormalizeKeyword(match.Value);
            if (string.IsNullOrWhiteSpace(keyword) || IsCommonKeyword(keyword))
            {
                continue;
            }

            counts[keyword] = counts.TryGetValue(keyword, out var count) ? count + 1 : 1;
        }

        return counts
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Take(maxCount)
            .Select(pair => pair.Key)
            .ToList();
    }

    /// <summary>
    /// Checks for an exact, case-sensitive match against a fixed set of language words. A blank
    /// token also counts as common, so it is skipped.
    /// </summary>
    private static bool IsCommonKeyword(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return true;
        }

        switch (token)
        {
            case "class":
            case "await":
            case "const":
            case "while":
            case "using":
            case "false":
            case "async":
            case "catch":
            case "throw":
            case "break":
            case "public":
            case "string":
            case "return":
            case "switch":
            case "static":
            case "private":
            case "protected":
            case "namespace":
            case "internal":
            case "readonly":
            case "continue":
            case "function":
            case "void":
            case "bool":
            case "else":
            case "case":
            case "this":
            case "true":
            case "null":
            case "int":
            case "var":
            case "let":
            case "for":
            case "new":
            case "try":
            case "if":
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Builds a JSON-only prompt for the feature-map view, sends the serialized project context
    /// with a level-dependent timeout and parses the reply into a snapshot. A blank reply or a
    /// failed parse yields null.
    /// </summary>
    private async Task<ProjectAiAnnotationSnapshot?> RequestProjectAiSnapshotAsync(
        ResolvedAiConfig aiConfig,
        object aiContextPayload,
        string level,
        string contextHash)
    {
        // "deep" asks for 8-14 highlights and detail items with 4-6 summary sentences. "standard"
        // asks for 6-12 with 3-4 sentences, and any other normalized level asks for 3-7 with 2-3.
        var normalizedLevel = NormalizeAiLevel(level);
        var minHighlights = normalizedLevel == "deep" ? 8 : normalizedLevel == "standard" ? 6 : 3;
        var maxHighlights = normalizedLevel == "deep" ? 14 : normalizedLevel == "standard" ? 12 : 7;
        var minDetailItems = normalizedLevel == "deep" ? 8 : normalizedLevel == "standard" ? 6 : 3;
        var maxDetailItems = normalizedLevel == "deep" ? 14 : normalizedLevel == "standard" ? 12 : 7;
        var summarySentenceHint = normalizedLevel == "deep" ? "4~6" : normalizedLevel == "standard" ? "3~4" : "2~3";
        var outputLanguage = GetPreferredOutputLanguageCode();

        // The system prompt fixes the output keys and echoes the context hash, schema version,
        // prompt-pack version and output language. It also spells out the feature-card and
        // annotation contracts, with evidence ranges in the same line and col shape that
        // BuildSourceRange produces.
        var systemPrompt =
            "You are CodeMap AI.\n" +
            "Return ONLY valid JSON. No markdown. No commentary.\n" +
            "Use provided facts/evidence only. Do not invent files, ranges, or changes.\n" +
            BuildAiLanguageInstruction() + "\n\n" +
            $"Output language: {outputLanguage}\n" +
            $"Schema version: {CodeMapSchemaVersion}\n" +
            $"Prompt pack version: {CodeMapPromptPackVersion}\n\n" +
            "Required top-level output keys:\n" +
            "{\n" +
            "  \"viewId\": \"feature_map\",\n" +
            $"  \"schemaVersion\": \"{CodeMapSchemaVersion}\",\n" +
            $"  \"promptPackVersion\": \"{CodeMapPromptPackVersion}\",\n" +
            $"  \"contextHash\": \"{contextHash}\",\n" +
            "  \"generatedAt\": \"ISO-8601 datetime\",\n" +
            $"  \"outputLanguage\": \"{outputLanguage}\",\n" +
            "  \"level\": \"lite|standard|deep\",\n" +
            "  \"narrative\": \"string\",\n" +
            "  \"keyNodeIds\": [\"...\"] ,\n" +
            "  \"featureCards\": [ ... ],\n" +
            "  \"annotations\": [ ... ]\n" +
            "}\n\n" +
            "featureCards item contract:\n" +
            "{\n" +
            "  \"featureId\": \"feature:stable-id\",\n" +
            "  \"title\": \"short feature title\",\n" +
            "  \"scopePath\": \"src/auth/*\",\n" +
            $"  \"summary\": \"{summarySentenceHint} sentences, precise technical explanation (responsibility, collaboration, impact)\",\n" +
            $"  \"highlights\": [\"{minHighlights}~{maxHighlights} concrete implementation bullets\"],\n" +
            $"  \"detailItems\": [\"{minDetailItems}~{maxDetailItems} detailed sub-capabilities, control-flow steps, or operational behaviors\"],\n" +
            "  \"nodeIds\": [\"graph-node-id if confidently known, otherwise empty\"],\n" +
            "  \"status\": \"active|stable|hotspot\",\n" +
            "  \"icon\": \"material icon or short emoji\",\n" +
            "  \"confidence\": 0.0,\n" +
            "  \"evidence\": [\n" +
            "    {\n" +
            "      \"id\": \"evc:*\",\n" +
            "      \"kind\": \"code|diff|log|doc\",\n" +
            "      \"fileId\": \"file:repo/path.ext\",\n" +
            "      \"filePath\": \"repo/path.ext\",\n" +
            "      \"range\": {\n" +
            "        \"start\": { \"line\": 1, \"col\": 1 },\n" +
            "        \"end\": { \"line\": 20, \"col\": 1 }\n" +
            "      },\n" +
            "      \"note\": \"why relevant\",\n" +
            "      \"excerpt\": \"optional <=200 chars\"\n" +
            "    }\n" +
            "  ]\n" +
            "}\n\n" +
            "annotations item contract:\n" +
            "{\n" +
            "  \"nodeId\": \"graph-node-id\",\n" +
            "  \"summary\": \"1 line\",\n" +
            "  \"keywords\": [\"k1\", \"k2\", \"k3\"],\n" +
            "  \"domain\": \"domain cluster\",\n" +
            "  \"confidence\": 0.0,\n" +
            "  \"featureTag\": \"emoji + category\",\n" +
            "  \"flowRole\": \"Source|Transform|Sink|Hub|Leaf\",\n" +
            "  \"changeRisk\": \"short note\",\n" +
            "  \"depNote\": \"short note\",\n" +
            "  \"hotspotReason\": \"optional\",\n" +
            "  \"evidence\": [same evidence contract as above, at least 1 if confidence >= 0.4]\n" +
            "}\n\n" +
            "Rules:\n" +
            "- This context intentionally contains raw source excerpts, file paths, ownership, and recent changes; it does not contain AST/symbol dumps.\n" +
            "- clusters, codeSnippets, and files are the primary signals for featureCards.\n" +
            "- Prefer evidenceCandidates ids from clusters/codeSnippets.\n" +
            "- If evidence is weak, lower confidence and explicitly mention uncertainty.\n" +
            "- keyNodeIds max 7. Leave keyNodeIds empty when stable graph binding is unclear; the server will infer file-level node ids from evidence.\n" +
            $"- featureCards count {(normalizedLevel == "deep" ? "4~10" : "3~8")}.\n" +
            $"- For this run (level={normalizedLevel}), each feature card MUST include at least {minHighlights} highlights and {minDetailItems} detailItems when evidence exists.\n" +
            "- Do not emit insightCards in the primary response. Insight cards are generated by separate bundle requests.\n" +
            "- Avoid generic titles: src/core/utils unless truly supported by evidence.\n" +
            "- Never use a file name or path as featureCards.title (e.g., Canvas.cpp, src/foo/bar).\n" +
            "- Merge file-level candidates into subsystem feature titles (e.g., Rendering / Input / Media / UI / Dependencies).\n" +
            "- Treat first-party/workspace code as the primary subject. External/package-managed/generated code may appear only as supporting context.\n" +
            "- summary/highlights/detailItems may use direct file, class, function, and subsystem names when helpful, but derive them from raw source evidence.\n" +
            "- Prefer precise technical language over marketing or product language.\n" +
            "- highlight/detailItems lines should describe concrete responsibilities, state transitions, control flow, coupling, or failure points, not identifier dumps.\n" +
            "- highlights must describe actual implementation details from code evidence.\n" +
            "- Never use raw counters or metric phrases as highlights (e.g., classes: N, symbols: N, changes: N).";

        // Null members of the context payload are omitted from the JSON instead of being written
        // as null.
        var payloadJson = JsonSerializer.Serialize(aiContextPayload, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });

        // The user prompt carries the level as passed in, while the system prompt and the timeout
        // use the normalized level.
        var userPrompt =
            $"AI level: {level}\n" +
            $"ContextHash: {contextHash}\n\n" +
            "Project context JSON:\n" +
            payloadJson;
        var primaryTimeoutMs = GetPrimaryAiRequestTimeoutMs(normalizedLevel, aiConfig.Provider);
        await LogToConsole($"[CodeMaster AI] Primary request timeout: {primaryTimeoutMs}ms");
        var primaryContent = await RequestAiJsonCompletionWithTimeoutAsync(
            aiConfig,
            systemPrompt,
            userPrompt,
            "VelleLin CodeMaster AI (" + normalizedLevel + ")",
            primaryTimeoutMs);

        if (string.IsNullOrWhiteSpace(primaryContent))
        {
            return null;
        }

        await LogToConsole($"[CodeMaster AI] Raw AI response length: {primaryContent.Length} chars");

        // The parser receives the raw reply together with this run's level, hash, provider, model
        // and output language code.
        var parsed = ParseAiSnapshotFromText(
            primaryContent,
            level,
            contextHash,
            aiConfig.Provider,
            aiConfig.Model,
            GetPreferredOutputLanguageCode());

        if (parsed == null)
        {
            return null;
        }

        return parsed;
    }

    /// <summary>
    /// Runs one completion and returns the reply text. Any failure is logged and returned as an
    /// empty string instead of being thrown.
    /// </summary>
    private async Task<string> RequestAiJsonCompletionAsync(
        ResolvedAiConfig aiConfig,
        string systemPrompt,
        string userPrompt,
        string requestName)
    {
        try
        {
            // A local CLI provider takes a single text, so the system and user parts are joined
            // under "[System]" and "[User]" markers, and the configured model is passed through.
            if (AiProviderExtensions.IsLocalCliProvider(aiConfig.Provider))
            {
                var cliPrompt = "[System]\n" + systemPrompt + "\n\n[User]\n" + userPrompt;
                var cliResult = await LocalCliPromptRunner.RunPromptAsync(
                    aiConfig.Provider,
                    cliPrompt,
                    _bridgeService,
                    model: aiConfig.Model);
                if (!cliResult.Success)
                {
                    await LogToConsole($"[CodeMaster AI] {requestName} local CLI error: {cliResult.Error}");
                    return string.Empty;
                }
                return cliResult.Output ?? string.Empty;
            }

            // For other providers, builds a non-streaming chat request with one system and one
            // user message, capped at the "medium" output token budget. ApplySmartManagedRouting
            // runs on the request before it is serialized.
            var request = new OpenRouterRequest
            {
                Model = aiConfig.Model,
                Messages = new List<OpenRouterMessage>
                {
                    new() { Role = "system", Content = systemPrompt },
                    new() { Role = "user", Content = userPrompt }
                },
                MaxCompletionTokens = TextBillingProfile.GetDefaultOutputTokenBudget("medium"),
                Stream = false
            };
            ApplySmartManagedRouting(aiConfig, request);

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, aiConfig.ApiUrl);
            // The Bearer header is added only when an API key is set, so a keyless endpoint
            // receives no Authorization header.
            if (!string.IsNullOrWhiteSpace(aiConfig.ApiKey))
            {
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", aiConfig.ApiKey);
            }
            httpRequest.Headers.Add("HTTP-Referer", "http://localhost");
            httpRequest.Headers.Add("X-Title", "VelleLin CodeMaster");
            httpRequest.Content = JsonContent.Create(request, options: new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            });

            await LogToConsole($"[CodeMaster AI] {requestName} request sent (provider={aiConfig.Provider}, model={request.Model})");

            // The whole body is read before the status check, so a failure can be logged with its
            // text. Only the first 320 characters are logged, with newlines flattened to spaces.
            using var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseContentRead);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                var snippet = string.IsNullOrWhiteSpace(body)
                    ? "(empty)"
                    : body.Substring(0, Math.Min(320, body.Length)).Replace('\n', ' ');
                await LogToConsole($"[CodeMaster AI] {requestName} failed: {(int)response.StatusCode} {response.StatusCode} {snippet}");
                return string.Empty;
            }

            // When no message content can be extracted, the raw body is returned unchanged for the
            // caller's parser.
            var content = TryExtractAiMessageContent(body);
            if (!string.IsNullOrWhiteSpace(content))
            {
                return content;
            }

            return body ?? string.Empty;
        }
        catch (Exception ex)
        {
            // Any exception, including a send or read failure, becomes a logged empty result.
            await LogToConsole($"[CodeMaster AI] {requestName} exception: {ex.Message}");
            return string.Empty;
        }
    }
}
