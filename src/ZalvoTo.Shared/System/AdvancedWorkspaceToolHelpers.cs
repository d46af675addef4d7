/*
 * Stateless helpers that the workspace tools combine. The text normalizers serve previews, memory
 * values and diagnostics. Directory and glob filters serve file walks, with each pattern compiled
 * by GlobToRegex. A command screen and a project probe come before build, test and diagnostics
 * runs, whose output ExtractDiagnosticLines and BuildCommandSummary condense. The node memory file
 * is meant to be handled by LoadMemoryAsync, then UpsertMemoryValue on its lists, then
 * SaveMemoryAsync, and all file access goes through IWorkspaceToolBackend.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.System;

/// <summary>
/// Text, path, project and memory helpers shared by the workspace tools (ReadFileRange,
/// SearchInFiles, ApplyPatch, the build/test/diagnostics presets, RecordArtifact, NodeMemory).
/// </summary>
internal static class AdvancedWorkspaceToolHelpers
{
    /// <summary>
    /// Same patterns the shell tool refuses; a preset or override command holding one is refused.
    /// </summary>
    private static readonly string[] DangerousPatterns =
    [
        "rm -rf", "del /s", "format", "shutdown", "reboot", "mkfs", "dd if=", ":(){",
        "wget ", "curl ", "| sh", "|sh", "| bash", "|bash", "chmod 777", "chown root"
    ];

    /// <summary>
    /// Tested against a single directory name, ignoring case.
    /// </summary>
    private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".svn", ".hg", ".vs", ".idea", ".vscode", "node_modules", "bin", "obj", "dist",
        "target", "__pycache__", ".venv", "venv", ".next", ".nuget", "packages"
    };

    /// <summary>
    /// These are matched as case-insensitive substrings. Lines that only report zero errors or
    /// warnings are dropped later in ExtractDiagnosticLines.
    /// </summary>
    private static readonly string[] DiagnosticMarkers =
    [
        "error", "warning", "failed", "fail:", "exception", "panic", "traceback", "assert"
    ];

    /// <summary>
    /// Reading ignores property-name case, so files whose names differ only in case still load;
    /// writing is indented.
    /// </summary>
    private static readonly JsonSerializerOptions MemoryReadOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions MemoryWriteOptions = new() { WriteIndented = true };

    /// <summary>Turns CRLF and lone CR line ends into LF.</summary>
    public static string NormalizeText(string? text)
    {
        // CRLF is replaced before lone CR, because the reverse order would turn each CRLF into two
        // line ends. 'a\r\nb\rc' becomes 'a\nb\nc'.
        return (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }

    /// <summary>The line end a file already uses: CRLF when it holds one, else LF.</summary>
    public static string DetectNewLine(string? text)
    {
        // A single CRLF anywhere makes a mixed file count as CRLF.
        return (text ?? string.Empty).Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
    }

    /// <summary>
    /// One trimmed line with runs of white space collapsed, cut to maxLength characters with an
    /// ellipsis in the last place.
    /// </summary>
    public static string NormalizeMemoryValue(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Keeps maxLength - 1 characters so the ellipsis fits within maxLength. With maxLength 5,
        // 'abc defg' cuts to 'abc ', loses the trailing space and becomes 'abc…'.
        var collapsed = Regex.Replace(value, @"\s+", " ").Trim();
        return collapsed.Length <= maxLength
            ? collapsed
            : collapsed[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
    }

    /// <summary>Keeps the first maxChars characters of a text and marks the cut.</summary>
    public static string TrimPreview(string? text, int maxChars)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Unlike NormalizeMemoryValue, line breaks are kept, and the truncation marker is added on
        // top of maxChars.
        var normalized = NormalizeText(text).Trim();
        return normalized.Length <= maxChars
            ? normalized
            : normalized[..maxChars].TrimEnd() + "\n... [truncated]";
    }

    public static bool ShouldSkipDirectory(string? name)
    {
        // Blank names also count as skipped.
        return string.IsNullOrWhiteSpace(name) || SkippedDirectories.Contains(name);
    }

    /// <summary>
    /// Matches a glob ("*", "*.cs", "src/**/*.ts", several joined by ';' or ',') against the file
    /// name, or against the workspace-relative path when a pattern holds a slash.
    /// </summary>
    public static bool MatchesGlob(string? glob, string displayPath, string fileName)
    {
        if (string.IsNullOrWhiteSpace(glob))
        {
            return true;
        }

        // TrimStart removes every leading '.' and '/', so './src/a.cs' compares as 'src/a.cs'.
        var path = (displayPath ?? string.Empty).Replace('\\', '/').TrimStart('.', '/');
        foreach (var rawPattern in glob.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pattern = rawPattern.Replace('\\', '/');
            // Match-all patterns return at once, and otherwise the first matching pattern in the
            // list returns true.
            if (pattern is "*" or "**" or "**/*")
            {
                return true;
            }

            // A pattern without a slash tests only the file name, so '*.cs' matches 'src/a.cs'. A
            // leading './' is dropped from the pattern to line it up with the trimmed path.
            var target = pattern.Contains('/') ? path : fileName;
            if (GlobToRegex(pattern.StartsWith("./", StringComparison.Ordinal) ? pattern[2..] : pattern).IsMatch(target ?? string.Empty))
            {
                return true;
            }
        }

        return false;
    }

    public static bool ContainsDangerousCommandPattern(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        // The patterns are plain lower-case substrings tested anywhere in the lowered command, so
        // 'CURL x' matches 'curl '.
        var lower = command.ToLowerInvariant();
        return DangerousPatterns.Any(pattern => lower.Contains(pattern, StringComparison.Ordinal));
    }

    /// <summary>
    /// Finds the project kind from the marker files of the working directory (a .sln/.slnx/.csproj,
    /// package.json with its lock file, Cargo.toml, go.mod, pyproject/requirements/setup.py).
    /// </summary>
    public static async Task<ProjectProbeResult> ProbeProjectAsync(IWorkspaceToolBackend backend, string workingDir, CancellationToken cancellationToken)
    {
        // Only file entries returned for workingDir count; directory entries are ignored.
        var entries = await backend.ListDirectoryAsync(workingDir, cancellationToken);
        var names = new HashSet<string>(entries.Where(entry => !entry.IsDirectory).Select(entry => entry.Name), StringComparer.OrdinalIgnoreCase);

        // The checks run in a fixed order. A folder with both a .csproj and a package.json is
        // reported as dotnet, and pnpm-lock.yaml wins over yarn.lock.
        if (names.Any(name => name.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".fsproj", StringComparison.OrdinalIgnoreCase)))
        {
            return new ProjectProbeResult { ProjectKind = "dotnet" };
        }

        if (names.Contains("package.json"))
        {
            var kind = names.Contains("pnpm-lock.yaml") ? "pnpm" : names.Contains("yarn.lock") ? "yarn" : "npm";
            var scripts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var packageJson = await backend.ReadTextAsync(backend.CombinePath(workingDir, "package.json"), cancellationToken);
            if (!string.IsNullOrWhiteSpace(packageJson))
            {
                try
                {
                    using var document = JsonDocument.Parse(packageJson);
                    if (document.RootElement.ValueKind == JsonValueKind.Object
                        && document.RootElement.TryGetProperty("scripts", out var scriptsElement)
                        && scriptsElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var script in scriptsElement.EnumerateObject())
                        {
                            // Non-string script values keep their raw JSON text.
                            scripts[script.Name] = script.Value.ValueKind == JsonValueKind.String ? script.Value.GetString() ?? string.Empty : script.Value.GetRawText();
                        }
                    }
                }
                catch (JsonException)
                {
                    // An unreadable package.json still marks a Node project, without scripts.
                }
            }

            return new ProjectProbeResult { ProjectKind = kind, PackageScripts = scripts };
        }

        if (names.Contains("Cargo.toml"))
        {
            return new ProjectProbeResult { ProjectKind = "cargo" };
        }

        if (names.Contains("go.mod"))
        {
            return new ProjectProbeResult { ProjectKind = "go" };
        }

        if (names.Contains("pyproject.toml") || names.Contains("requirements.txt") || names.Contains("setup.py"))
        {
            return new ProjectProbeResult { ProjectKind = "python" };
        }

        // No marker matched, so the result keeps its default fields.
        return new ProjectProbeResult();
    }

    /// <summary>
    /// The distinct lines of stderr then stdout that name an error, warning or failure, at most
    /// maxLines of them.
    /// </summary>
    public static List<string> ExtractDiagnosticLines(BridgeShellResult execution, int maxLines)
    {
        // Stderr lines come first, so with a small maxLines its diagnostics take priority over
        // stdout.
        return NormalizeText(execution?.Stderr).Split('\n')
            .Concat(NormalizeText(execution?.Stdout).Split('\n'))
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .Where(line => DiagnosticMarkers.Any(marker => line.Contains(marker, StringComparison.OrdinalIgnoreCase)))
            .Where(line => !Regex.IsMatch(line, @"\b0 (error|warning)\(?s?\)?", RegexOptions.IgnoreCase))
            .Select(line => NormalizeMemoryValue(line, 260))
            .Distinct(StringComparer.Ordinal)
            .Take(Math.Max(0, maxLines))
            .ToList();
    }

    public static string BuildCommandSummary(string label, BridgeShellResult execution, IReadOnlyCollection<string> diagnostics)
    {
        // The summary is the label, a success or failure word, and the exit code ('?' when there
        // is none). The diagnostic count follows when it is nonzero, and on failure the error cut
        // to 160 characters comes last.
        var exit = execution.ExitCode?.ToString() ?? "?";
        var builder = new StringBuilder(label);
        builder.Append(execution.Success ? " 성공" : " 실패");
        builder.Append(" · exit ").Append(exit);
        if (diagnostics.Count > 0)
        {
            builder.Append(" · 진단 ").Append(diagnostics.Count).Append("건");
        }

        if (!execution.Success && !string.IsNullOrWhiteSpace(execution.Error))
        {
            builder.Append(" · ").Append(NormalizeMemoryValue(execution.Error, 160));
        }

        return builder.ToString();
    }

    /// <summary>A lower-case ASCII slug of letters, digits and dashes, at most 48 characters.</summary>
    public static string Slugify(string? value, string fallback)
    {
        var builder = new StringBuilder();
        foreach (var ch in (value ?? string.Empty).Trim().ToLowerInvariant())
        {
            // Only ASCII letters and digits are kept. Any run of other characters, including
            // non-ASCII letters, becomes one dash, and none is added before the first kept
            // character. 'Fix: API v2!' gives 'fix-api-v2'.
            if (ch is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                builder.Append(ch);
            }
            else if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }

            // The cap is checked after each append, and a trailing dash is trimmed below, so the
            // slug can end up shorter than 48.
            if (builder.Length >= 48)
            {
                break;
            }
        }

        var slug = builder.ToString().Trim('-');
        // Input without ASCII letters or digits gives the fallback.
        return slug.Length == 0 ? fallback : slug;
    }

    /// <summary>Reads the node memory file; a missing or unreadable file gives an empty memory.</summary>
    public static async Task<NodeMemoryState> LoadMemoryAsync(IWorkspaceToolBackend backend, string resolvedPath, CancellationToken cancellationToken)
    {
        if (!await backend.FileExistsAsync(resolvedPath, cancellationToken))
        {
            return new NodeMemoryState();
        }

        var raw = await backend.ReadTextAsync(resolvedPath, cancellationToken);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new NodeMemoryState();
        }

        NodeMemoryState? memory;
        try
        {
            // A malformed file or a literal JSON null gives no state, and the code below replaces
            // it with an empty memory.
            memory = JsonSerializer.Deserialize<NodeMemoryState>(raw, MemoryReadOptions);
        }
        catch (JsonException)
        {
            memory = null;
        }

        // Every text and list is made non-null, so callers can add to them without checks even
        // when the file lacked some fields.
        memory ??= new NodeMemoryState();
        memory.Mission ??= string.Empty;
        memory.CurrentIntent ??= string.Empty;
        memory.Facts ??= [];
        memory.OpenLoops ??= [];
        memory.Blockers ??= [];
        memory.TouchedFiles ??= [];
        memory.ArtifactRefs ??= [];
        memory.FailurePatterns ??= [];
        memory.Decisions ??= [];
        memory.WorkingMemory ??= [];
        return memory;
    }

    public static async Task SaveMemoryAsync(IWorkspaceToolBackend backend, string resolvedPath, NodeMemoryState memory, CancellationToken cancellationToken)
    {
        // The timestamp is written into the caller's memory object before it is serialized.
        memory.UpdatedAtUtc = DateTime.UtcNow.ToString("O");
        // Either separator style is accepted. A path with no separator, or only a leading one,
        // skips directory creation.
        var slash = Math.Max(resolvedPath.LastIndexOf('/'), resolvedPath.LastIndexOf('\\'));
        if (slash > 0)
        {
            await backend.CreateDirectoryAsync(resolvedPath[..slash], cancellationToken);
        }

        // A false return from the backend becomes an IOException naming the display path.
        if (!await backend.WriteTextAsync(resolvedPath, JsonSerializer.Serialize(memory, MemoryWriteOptions), cancellationToken))
        {
            throw new IOException("노드 메모리 파일을 쓰지 못했습니다: " + backend.ToDisplayPath(resolvedPath));
        }
    }

    /// <summary>
    /// Puts the value first in the list, dropping an equal entry (ignoring case), and keeps at
    /// most maxItems entries, so the newest memory survives the cap.
    /// </summary>
    public static void UpsertMemoryValue(List<string> items, string value, int maxItems)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Blank entries are removed too. With items ['b', 'A'], value 'a' and maxItems 2, 'A' is
        // dropped and 'a' goes first, giving ['a', 'b'].
        items.RemoveAll(item => string.IsNullOrWhiteSpace(item) || string.Equals(item, value, StringComparison.OrdinalIgnoreCase));
        items.Insert(0, value);
        if (items.Count > maxItems)
        {
            items.RemoveRange(maxItems, items.Count - maxItems);
        }
    }

    private static Regex GlobToRegex(string pattern)
    {
        var builder = new StringBuilder("^");
        for (var i = 0; i < pattern.Length; i++)
        {
            var ch = pattern[i];
            if (ch == '*')
            {
                if (i + 1 < pattern.Length && pattern[i + 1] == '*')
                {
                    i++;
                    if (i + 1 < pattern.Length && pattern[i + 1] == '/')
                    {
                        i++;
                        builder.Append("(?:.*/)?");
                    }
                    else
                    {
                        builder.Append(".*");
                    }
                }
                else
                {
                    // A single '*' stops at '/', and so does '?', so '*.cs' never matches across
                    // directories.
                    builder.Append("[^/]*");
                }
            }
            else if (ch == '?')
            {
                builder.Append("[^/]");
            }
            else
            {
                // Everything else is escaped, so the '.' in '*.cs' means a literal dot.
                builder.Append(Regex.Escape(ch.ToString()));
            }
        }

        builder.Append('$');
        return new Regex(builder.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
