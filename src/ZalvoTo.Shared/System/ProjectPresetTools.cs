/*
 * Exposes workspace tools for an agent: reading a line range, searching text across files,
 * patching a file in place, and running build, test or diagnostics commands. Every tool reads its
 * arguments from a dictionary through AdvancedToolJsonArgs and does its file or shell work only
 * through the injected IWorkspaceToolBackend. Each ExecuteAsync catches any exception and returns
 * a JSON envelope from ToolEnvelopeJson.Failure instead of throwing, so callers always get Success
 * or Failure text. The three command tools share one pipeline in ProjectPresetCommandTool: probe
 * the working directory, pick or check a command, screen it, run it, then summarise its output.
 */
namespace ZalvoTo.Shared.System;

/// <summary>
/// Returns a slice of one file's lines, 1-based and inclusive, with the range clamped to the file
/// and the text capped in length.
/// </summary>
internal sealed class ReadFileRangeTool(IWorkspaceToolBackend backend) : ZalvoTo.Core.Interfaces.IAgentTool
{
    public string Name => "ReadFileRange";
    public string Description => "Read only a specific line range from a file. Args: path (string, required), startLine (int, required), endLine (int, required), maxChars (int, optional, default: 12000).";
    public bool RequiresApproval => false;

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        try
        {
            var rawPath = AdvancedToolJsonArgs.RequireString(arguments, "path");
            var startLine = Math.Max(1, AdvancedToolJsonArgs.GetInt(arguments, "startLine", 1));
            var endLine = Math.Max(startLine, AdvancedToolJsonArgs.GetInt(arguments, "endLine", startLine));
            // maxChars defaults to 12000 and is held to 500..24000, so a request for 100 still
            // returns up to 500 characters.
            var maxChars = Math.Clamp(AdvancedToolJsonArgs.GetInt(arguments, "maxChars", 12000), 500, 24000);

            var resolvedPath = backend.ResolveFilePath(rawPath);
            var content = await backend.ReadTextAsync(resolvedPath, cancellationToken);
            // A null result from ReadTextAsync ends with a not-found Failure whose hint points to
            // SearchInFiles for locating the file.
            if (content == null)
            {
                return ToolEnvelopeJson.Failure("파일을 찾지 못했습니다: " + rawPath, null, null, null,
                    "path를 다시 확인하거나 SearchInFiles로 위치를 먼저 찾으세요.");
            }

            // Text goes through NormalizeText before it is split on '\n', so line numbers count
            // lines of that normalized form.
            var lines = AdvancedWorkspaceToolHelpers.NormalizeText(content).Split('\n');
            var startIndex = Math.Min(lines.Length, startLine);
            var endIndex = Math.Min(lines.Length, endLine);
            if (lines.Length == 0)
            {
                startIndex = 0;
                endIndex = 0;
            }

            // Skip uses startIndex - 1 because the array is 0-based, and Take gets endIndex -
            // startIndex + 1 lines, so 3..5 takes three lines starting at index 2.
            var selected = startIndex == 0
                ? Array.Empty<string>()
                : lines.Skip(startIndex - 1).Take(Math.Max(0, endIndex - startIndex + 1)).ToArray();
            var text = string.Join("\n", selected);
            // The cut is made after joining, so truncated says whether the joined range exceeded
            // maxChars; the marker is added after the cut, so the returned text can run slightly
            // past maxChars.
            var truncated = text.Length > maxChars;
            if (truncated)
            {
                text = text[..maxChars].TrimEnd() + "\n... [truncated]";
            }

            var displayPath = backend.ToDisplayPath(resolvedPath);
            return ToolEnvelopeJson.Success(
                $"파일 구간을 읽었습니다 · {displayPath}:{startIndex}-{endIndex}",
                new
                {
                    path = displayPath,
                    startLine = startIndex,
                    endLine = endIndex,
                    totalLines = lines.Length,
                    truncated,
                    text
                },
                new[] { displayPath },
                confidence: 0.08);
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, becomes a Failure whose message is passed
            // through NormalizeMemoryValue with a limit of 240.
            return ToolEnvelopeJson.Failure(
                "파일 구간 읽기 실패 · " + AdvancedWorkspaceToolHelpers.NormalizeMemoryValue(ex.Message, 240),
                null, null, null,
                "path와 line 범위를 확인하세요.");
        }
    }
}

/// <summary>
/// Walks the directory tree breadth-first from path and records every line that contains query,
/// until the hit limit or file limit stops it.
/// </summary>
internal sealed class SearchInFilesTool(IWorkspaceToolBackend backend) : ZalvoTo.Core.Interfaces.IAgentTool
{
    public string Name => "SearchInFiles";
    public string Description => "Search text across workspace files. Args: query (string, required), path (string, optional), glob (string, optional, default: *), caseSensitive (bool, optional, default: false), maxHits (int, optional, default: 20), maxFiles (int, optional, default: 80).";
    public bool RequiresApproval => false;

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        try
        {
            var query = AdvancedToolJsonArgs.RequireString(arguments, "query");
            var rawPath = AdvancedToolJsonArgs.GetString(arguments, "path");
            var glob = AdvancedToolJsonArgs.GetString(arguments, "glob") ?? "*";
            var caseSensitive = AdvancedToolJsonArgs.GetBool(arguments, "caseSensitive", false);
            // maxHits is held to 1..80 and maxFiles to 1..240, whatever the caller passes.
            var maxHits = Math.Clamp(AdvancedToolJsonArgs.GetInt(arguments, "maxHits", 20), 1, 80);
            var maxFiles = Math.Clamp(AdvancedToolJsonArgs.GetInt(arguments, "maxFiles", 80), 1, 240);
            // Comparison is ordinal either way; caseSensitive only switches between exact and
            // ordinal case-insensitive matching.
            var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var hits = new List<object>();
            // Keyed by display path while ignoring case, so a file with several hits counts once
            // in matchedFiles and in the touched-file list.
            var touchedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var scannedFiles = 0;
            var truncated = false;

            // A blank or whitespace path is passed as null to ResolveDirectoryPath, and the result
            // then reports the path as '.'.
            var rootDirectory = string.IsNullOrWhiteSpace(rawPath)
                ? backend.ResolveDirectoryPath(null)
                : backend.ResolveDirectoryPath(rawPath);
            var queue = new Queue<string>();
            queue.Enqueue(rootDirectory);

            // The hit and file limits are tested before each directory is listed; while going
            // through one directory's entries only the hit limit ends the loop.
            while (queue.Count > 0 && hits.Count < maxHits && scannedFiles < maxFiles)
            {
                // Cancellation is checked once per directory; the exception it raises is turned
                // into a Failure by the catch below.
                cancellationToken.ThrowIfCancellationRequested();
                var currentDirectory = queue.Dequeue();
                var entries = await backend.ListDirectoryAsync(currentDirectory, cancellationToken);
                foreach (var entry in entries)
                {
                    if (entry.IsDirectory)
                    {
                        // Directories named by ShouldSkipDirectory are neither searched nor
                        // queued, so everything beneath them is pruned as well.
                        if (!AdvancedWorkspaceToolHelpers.ShouldSkipDirectory(entry.Name))
                        {
                            queue.Enqueue(backend.CombinePath(currentDirectory, entry.Name));
                        }

                        continue;
                    }

                    var filePath = backend.CombinePath(currentDirectory, entry.Name);
                    var displayPath = backend.ToDisplayPath(filePath);
                    // The glob is tested against both the display path and the bare name; files
                    // whose Size exceeds 512000 are skipped and, like non-matching files, do not
                    // count toward maxFiles.
                    if (!AdvancedWorkspaceToolHelpers.MatchesGlob(glob, displayPath, entry.Name) || entry.Size > 512000)
                    {
                        continue;
                    }

                    scannedFiles++;
                    var content = await backend.ReadTextAsync(filePath, cancellationToken);
                    // Empty or whitespace-only files still count as scanned but yield no hits.
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        continue;
                    }

                    var lines = AdvancedWorkspaceToolHelpers.NormalizeText(content).Split('\n');
                    // Reported line numbers are index + 1; this loop also stops once maxHits is
                    // reached, so a file may contribute only some of its matches.
                    for (var index = 0; index < lines.Length && hits.Count < maxHits; index++)
                    {
                        var line = lines[index];
                        if (line.IndexOf(query, comparison) < 0)
                        {
                            continue;
                        }

                        touchedFiles.Add(displayPath);
                        hits.Add(new
                        {
                            file = displayPath,
                            line = index + 1,
                            preview = AdvancedWorkspaceToolHelpers.NormalizeMemoryValue(line, 220)
                        });
                    }

                    // truncated is set only when the hit limit stops the search; reaching maxFiles
                    // or running out of directories leaves it false.
                    if (hits.Count >= maxHits)
                    {
                        truncated = true;
                        break;
                    }
                }
            }

            // No hits still returns Success with an empty hit list, not a Failure.
            return ToolEnvelopeJson.Success(
                hits.Count == 0 ? "검색 결과 없음 · '" + query + "'" : $"검색 완료 · {hits.Count}건 · '{query}'",
                new
                {
                    query,
                    path = string.IsNullOrWhiteSpace(rawPath) ? "." : rawPath,
                    glob,
                    totalHits = hits.Count,
                    matchedFiles = touchedFiles.Count,
                    scannedFiles,
                    truncated,
                    hits
                },
                touchedFiles,
                confidence: 0.22);
        }
        catch (Exception ex)
        {
            return ToolEnvelopeJson.Failure(
                "검색 실패 · " + AdvancedWorkspaceToolHelpers.NormalizeMemoryValue(ex.Message, 240),
                null, null, null,
                "query와 path/glob을 더 좁혀 다시 시도하세요.");
        }
    }
}

/// <summary>
/// Edits one file by exact text matches or by a line-range replacement, and writes only when the
/// result differs from what was read.
/// </summary>
internal sealed class ApplyPatchTool(IWorkspaceToolBackend backend) : ZalvoTo.Core.Interfaces.IAgentTool
{
    public string Name => "ApplyPatch";
    public string Description => "Apply a focused text patch inside a file. Args: path (string, required), operation (string, required: replace|replace_range|insert_before|insert_after|append|prepend), target (string, optional for text-targeted ops), content (string, required), startLine/endLine (int, required for replace_range), occurrence (int, optional, default: 1), all (bool, optional), allowCreate (bool, optional).";
    public bool RequiresApproval => false;

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        try
        {
            var rawPath = AdvancedToolJsonArgs.RequireString(arguments, "path");
            // operation is trimmed and lower-cased, so ' Replace ' selects the replace case.
            var operation = AdvancedToolJsonArgs.RequireString(arguments, "operation").Trim().ToLowerInvariant();
            // content is required for every operation, replacements included.
            var content = AdvancedToolJsonArgs.RequireString(arguments, "content");
            var allowCreate = AdvancedToolJsonArgs.GetBool(arguments, "allowCreate", false);
            var resolvedPath = backend.ResolveFilePath(rawPath);
            var existing = await backend.ReadTextAsync(resolvedPath, cancellationToken);
            // A missing file is allowed only with allowCreate or for append and prepend; it then
            // counts as empty text, so append and prepend write content alone while the
            // target-based operations find nothing and fail.
            if (existing == null)
            {
                if (!allowCreate && operation is not ("append" or "prepend"))
                {
                    return ToolEnvelopeJson.Failure(
                        "패치 실패 · 파일이 없습니다: " + rawPath,
                        null, null, null,
                        "allowCreate=true를 주거나 먼저 파일을 생성하세요.");
                }

                existing = string.Empty;
            }

            // occurrence is 1-based and raised to at least 1; replace ignores it when all is true.
            var occurrence = Math.Max(1, AdvancedToolJsonArgs.GetInt(arguments, "occurrence", 1));
            var applyToAll = AdvancedToolJsonArgs.GetBool(arguments, "all", false);
            // The newline style is taken from the original text and used by append, prepend and
            // replace_range.
            var newline = AdvancedWorkspaceToolHelpers.DetectNewLine(existing);
            var updatedContent = existing;
            var appliedChanges = 0;

            switch (operation)
            {
                case "replace":
                {
                    var target = AdvancedToolJsonArgs.RequireString(arguments, "target");
                    if (applyToAll)
                    {
                        // Regex.Escape makes this a literal match count; both it and the ordinal
                        // Replace match non-overlapping from left to right, so appliedChanges
                        // equals the replacements made, e.g. target 'aa' in 'aaaa' gives 2.
                        appliedChanges = global::System.Text.RegularExpressions.Regex.Matches(
                            updatedContent,
                            global::System.Text.RegularExpressions.Regex.Escape(target)).Count;
                        if (appliedChanges == 0)
                        {
                            return ToolEnvelopeJson.Failure(
                                "패치 실패 · 대상 문자열을 찾지 못했습니다: " + target,
                                null, new[] { backend.ToDisplayPath(resolvedPath) }, null,
                                "SearchInFiles나 ReadFileRange로 정확한 target을 다시 확인하세요.");
                        }

                        updatedContent = updatedContent.Replace(target, content, StringComparison.Ordinal);
                    }
                    else
                    {
                        // Only the chosen occurrence is spliced out, replacing exactly
                        // target.Length characters from its index.
                        var index = FindNthOccurrence(updatedContent, target, occurrence);
                        if (index < 0)
                        {
                            return ToolEnvelopeJson.Failure(
                                $"패치 실패 · {occurrence}번째 대상 문자열을 찾지 못했습니다.",
                                null, new[] { backend.ToDisplayPath(resolvedPath) }, null,
                                "occurrence를 조정하거나 target을 더 정확히 지정하세요.");
                        }

                        updatedContent = string.Concat(
                            updatedContent.AsSpan(0, index),
                            content,
                            updatedContent.AsSpan(index + target.Length));
                        appliedChanges = 1;
                    }

                    break;
                }
                case "insert_before":
                case "insert_after":
                {
                    var target = AdvancedToolJsonArgs.RequireString(arguments, "target");
                    var index = FindNthOccurrence(updatedContent, target, occurrence);
                    if (index < 0)
                    {
                        return ToolEnvelopeJson.Failure(
                            "패치 실패 · 삽입 기준 문자열을 찾지 못했습니다.",
                            null, new[] { backend.ToDisplayPath(resolvedPath) }, null,
                            "target을 줄이거나 ReadFileRange로 문맥을 확인하세요.");
                    }

                    // insert_after puts content right after the matched text, not after its line:
                    // target 'foo' in 'foo bar' with content 'X' gives 'fooX bar'.
                    var insertAt = operation == "insert_before" ? index : index + target.Length;
                    updatedContent = updatedContent[..insertAt] + content + updatedContent[insertAt..];
                    appliedChanges = 1;
                    break;
                }
                case "append":
                {
                    // A newline goes between old text and content only when the old text does not
                    // already end with one; with '\n' style, 'a\nb' plus 'c' becomes 'a\nb\nc'.
                    updatedContent = string.IsNullOrEmpty(updatedContent)
                        ? content
                        : updatedContent.EndsWith(newline, StringComparison.Ordinal)
                            ? updatedContent + content
                            : updatedContent + newline + content;
                    appliedChanges = 1;
                    break;
                }
                case "prepend":
                {
                    // The separating newline is added after content unless content already ends
                    // with one, and prepending to empty text writes content unchanged.
                    updatedContent = string.IsNullOrEmpty(updatedContent)
                        ? content
                        : content + (content.EndsWith(newline, StringComparison.Ordinal) ? string.Empty : newline) + updatedContent;
                    appliedChanges = 1;
                    break;
                }
                case "replace_range":
                {
                    var startLine = Math.Max(1, AdvancedToolJsonArgs.GetInt(arguments, "startLine", 1));
                    var endLine = Math.Max(startLine, AdvancedToolJsonArgs.GetInt(arguments, "endLine", startLine));
                    // Lines come from normalized text split on '\n' and are joined back below with
                    // the detected newline, so the whole file is rewritten in that one newline
                    // style.
                    var lines = AdvancedWorkspaceToolHelpers.NormalizeText(updatedContent).Split('\n').ToList();

                    // Padding with empty lines lets RemoveRange work past the end: for 'x\ny' with
                    // startLine 4, endLine 4 and content 'z', the list becomes x, y, '', '' and
                    // the result is 'x\ny\n\nz'.
                    while (lines.Count < endLine)
                    {
                        lines.Add(string.Empty);
                    }

                    var replacementLines = AdvancedWorkspaceToolHelpers.NormalizeText(content).Split('\n');
                    // startLine - 1 turns the line number into a 0-based index; the whole
                    // inclusive range is removed before the replacement lines go in at the same
                    // spot.
                    lines.RemoveRange(startLine - 1, endLine - startLine + 1);
                    lines.InsertRange(startLine - 1, replacementLines);
                    updatedContent = string.Join(newline, lines);
                    // Here appliedChanges counts the replacement lines, not ranges.
                    appliedChanges = replacementLines.Length;
                    break;
                }
                default:
                    return ToolEnvelopeJson.Failure(
                        "패치 실패 · 지원하지 않는 operation입니다: " + operation,
                        null, null, null,
                        "replace, replace_range, insert_before, insert_after, append, prepend 중 하나를 사용하세요.");
            }

            // An edit that changes nothing, such as replacing text with itself, is reported as a
            // Failure and nothing is written.
            if (string.Equals(updatedContent, existing, StringComparison.Ordinal))
            {
                return ToolEnvelopeJson.Failure(
                    "패치 결과가 기존 내용과 동일합니다.",
                    null, new[] { backend.ToDisplayPath(resolvedPath) }, null,
                    "target이나 replacement 내용을 다시 확인하세요.");
            }

            // The write happens only after every check has passed; if it throws, the catch returns
            // a Failure.
            await backend.WriteTextAsync(resolvedPath, updatedContent, cancellationToken);
            var displayPath = backend.ToDisplayPath(resolvedPath);
            return ToolEnvelopeJson.Success(
                "패치 적용 완료 · " + displayPath,
                new
                {
                    path = displayPath,
                    operation,
                    appliedChanges,
                    beforeLength = existing.Length,
                    afterLength = updatedContent.Length,
                    preview = AdvancedWorkspaceToolHelpers.TrimPreview(updatedContent, 500)
                },
                new[] { displayPath },
                confidence: 0.16);
        }
        catch (Exception ex)
        {
            return ToolEnvelopeJson.Failure(
                "패치 적용 실패 · " + AdvancedWorkspaceToolHelpers.NormalizeMemoryValue(ex.Message, 240),
                null, null, null,
                "path와 operation/target 인자를 다시 확인하세요.");
        }
    }

    /// <summary>
    /// Finds where the occurrence-th non-overlapping ordinal match starts, or -1 for empty text,
    /// empty target, occurrence below 1 or too few matches. Each search resumes after the previous
    /// match, so in 'abab ab' the third 'ab' is at 5, while in 'aaa' no second 'aa' is found.
    /// </summary>
    private static int FindNthOccurrence(string text, string target, int occurrence)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(target) || occurrence <= 0)
        {
            return -1;
        }

        var searchStart = 0;
        var matchIndex = -1;
        for (var i = 0; i < occurrence; i++)
        {
            matchIndex = text.IndexOf(target, searchStart, StringComparison.Ordinal);
            if (matchIndex < 0)
            {
                return -1;
            }

            searchStart = matchIndex + target.Length;
        }

        return matchIndex;
    }
}

/// <summary>
/// Shared runner for build, test and diagnostics: subclasses supply a mode word for failure tags,
/// the allowed override prefixes and how a command is inferred from the probed project, and this
/// class does the rest.
/// </summary>
internal abstract class ProjectPresetCommandTool : ZalvoTo.Core.Interfaces.IAgentTool
{
    private readonly IWorkspaceToolBackend _backend;
    private readonly string _name;
    private readonly string _description;
    private readonly string _label;

    protected ProjectPresetCommandTool(
        IWorkspaceToolBackend backend,
        string name,
        string description,
        string label)
    {
        _backend = backend;
        _name = name;
        _description = description;
        _label = label;
    }

    public string Name => _name;
    public string Description => _description;
    public bool RequiresApproval => false;

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        try
        {
            // workingDir goes to ResolveDirectoryPath even when absent, leaving the default
            // directory to the backend.
            var rawWorkingDir = AdvancedToolJsonArgs.GetString(arguments, "workingDir");
            var workingDir = _backend.ResolveDirectoryPath(rawWorkingDir);
            var customCommand = AdvancedToolJsonArgs.GetString(arguments, "command");
            // timeoutMs defaults to 120000 within 1000..300000; maxChars, applied separately to
            // stdout and stderr, defaults to 2600 within 400..12000.
            var timeoutMs = Math.Clamp(AdvancedToolJsonArgs.GetInt(arguments, "timeoutMs", 120000), 1000, 300000);
            var maxChars = Math.Clamp(AdvancedToolJsonArgs.GetInt(arguments, "maxChars", 2600), 400, 12000);
            // The project is probed even when a command is given, because its detected kind
            // appears in every result and is passed to the retry hint.
            var probe = await AdvancedWorkspaceToolHelpers.ProbeProjectAsync(_backend, workingDir, cancellationToken);
            var projectKind = probe.ProjectKind;

            string? command;
            if (!string.IsNullOrWhiteSpace(customCommand))
            {
                command = customCommand.Trim();
                // An override must contain no shell control characters and must start with one of
                // the subclass's allowed prefixes; inferred commands skip both checks, since they
                // come from the subclass's own fixed table.
                if (ContainsShellControlCharacters(command) || !IsAllowedOverrideCommand(command))
                {
                    return ToolEnvelopeJson.Failure(
                        _label + " 거부 · 허용된 프리셋 명령이 아닙니다.",
                        new
                        {
                            command,
                            workingDir = _backend.ToDisplayPath(workingDir)
                        },
                        null,
                        new[] { "command_not_whitelisted" },
                        "command를 생략해 자동 추론을 쓰거나, 빌드/테스트/진단용 프리셋 명령만 사용하세요.");
                }
            }
            else
            {
                // Without an override the subclass picks a command from the probe; a null or blank
                // answer ends in a Failure that names the detected kind.
                command = await InferCommandAsync(probe, cancellationToken);
                if (string.IsNullOrWhiteSpace(command))
                {
                    return ToolEnvelopeJson.Failure(
                        _label + " 실패 · 작업 디렉터리에서 적절한 명령을 추론하지 못했습니다.",
                        new
                        {
                            workingDir = _backend.ToDisplayPath(workingDir),
                            detectedKind = projectKind
                        },
                        null,
                        null,
                        "workingDir를 더 구체적으로 주거나 command에 허용된 프리셋 명령을 직접 지정하세요.");
                }
            }

            // Overrides and inferred commands alike pass through this pattern check before
            // anything runs.
            if (AdvancedWorkspaceToolHelpers.ContainsDangerousCommandPattern(command))
            {
                return ToolEnvelopeJson.Failure(
                    _label + " 거부 · 위험한 명령 패턴이 감지되었습니다.",
                    new { command },
                    null,
                    new[] { "dangerous_command" });
            }

            // The outcome is judged by execution.Success; diagnostics holds up to 16 lines chosen
            // by ExtractDiagnosticLines.
            var execution = await _backend.ExecuteShellAsync(command, workingDir, timeoutMs, cancellationToken);
            var diagnostics = AdvancedWorkspaceToolHelpers.ExtractDiagnosticLines(execution, 16);
            var summary = AdvancedWorkspaceToolHelpers.BuildCommandSummary(_label, execution, diagnostics);
            var stdout = AdvancedWorkspaceToolHelpers.TrimPreview(execution.Stdout, maxChars);
            var stderr = AdvancedWorkspaceToolHelpers.TrimPreview(execution.Stderr, maxChars);

            // A failed run is tagged ToolMode + '_failed', e.g. 'build_failed', only when its exit
            // code is nonzero; a failed run with exit code 0 carries no tags.
            return execution.Success
                ? ToolEnvelopeJson.Success(
                    summary,
                    new
                    {
                        command,
                        workingDir = _backend.ToDisplayPath(workingDir),
                        detectedKind = projectKind,
                        exitCode = execution.ExitCode,
                        diagnostics,
                        stdout,
                        stderr
                    },
                    confidence: 0.4)
                : ToolEnvelopeJson.Failure(
                    summary,
                    new
                    {
                        command,
                        workingDir = _backend.ToDisplayPath(workingDir),
                        detectedKind = projectKind,
                        exitCode = execution.ExitCode,
                        diagnostics,
                        stdout,
                        stderr,
                        error = execution.Error
                    },
                    null,
                    execution.ExitCode == 0 ? Array.Empty<string>() : new[] { ToolMode + "_failed" },
                    BuildRetryHint(projectKind),
                    0.4);
        }
        catch (Exception ex)
        {
            return ToolEnvelopeJson.Failure(
                _label + " 실패 · " + AdvancedWorkspaceToolHelpers.NormalizeMemoryValue(ex.Message, 240),
                null, null, null,
                "workingDir 또는 command를 다시 확인하세요.");
        }
    }

    protected abstract string ToolMode { get; }
    protected abstract bool IsAllowedOverrideCommand(string command);
    protected abstract Task<string?> InferCommandAsync(ProjectProbeResult probe, CancellationToken cancellationToken);

    /// <summary>
    /// Subclasses may override this for a kind-specific hint; the default points at the label's log
    /// and at the search and read tools.
    /// </summary>
    protected virtual string BuildRetryHint(string projectKind)
    {
        return _label + " 로그를 보고 workingDir를 좁히거나 SearchInFiles와 ReadFileRange로 문제 구간을 먼저 확인하세요.";
    }

    /// <summary>
    /// The allow-list only checks how a command starts, so this test rejects any override
    /// containing separators, pipes, backticks, '$', redirection, line breaks or a null character.
    /// </summary>
    private static bool ContainsShellControlCharacters(string command)
    {
        return command.IndexOfAny(new[] { ';', '&', '|', '`', '$', '<', '>', '\r', '\n', '\0' }) >= 0;
    }
}

/// <summary>
/// Build preset: overrides must start with a known build command, and inference maps each project
/// kind to one build command.
/// </summary>
internal sealed class RunBuildTool(IWorkspaceToolBackend backend)
    : ProjectPresetCommandTool(
        backend,
        "RunBuild",
        "Run a safe build preset for the current project. Args: workingDir (string, optional), command (string, optional if it matches an allowed build prefix), timeoutMs (int, optional), maxChars (int, optional).",
        "빌드")
{
    protected override string ToolMode => "build";

    protected override bool IsAllowedOverrideCommand(string command)
    {
        // Matching is prefix-only and ignores case, so 'DOTNET BUILD -c Release' passes while
        // 'dotnet publish' does not.
        return StartsWithAny(command,
            "dotnet build",
            "npm run build",
            "pnpm build",
            "pnpm run build",
            "yarn build",
            "cargo build",
            "go build",
            "python -m compileall");
    }

    protected override Task<string?> InferCommandAsync(ProjectProbeResult probe, CancellationToken cancellationToken)
    {
        // Kinds outside this table yield null, which the base class reports as a failure to infer
        // a command.
        var command = probe.ProjectKind switch
        {
            "dotnet" => "dotnet build --nologo -v minimal",
            "pnpm" => "pnpm build",
            "yarn" => "yarn build",
            "npm" => "npm run build",
            "cargo" => "cargo build",
            "go" => "go build ./...",
            "python" => "python -m compileall .",
            _ => null
        };

        return Task.FromResult(command);
    }

    /// <summary>
    /// True when value starts with any prefix, compared ordinally and ignoring case; each preset
    /// class keeps its own identical copy.
    /// </summary>
    private static bool StartsWithAny(string value, params string[] prefixes)
    {
        return prefixes.Any(prefix => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Test preset with the same shape as the build preset; for Python both 'pytest' and 'python -m
/// pytest' are accepted as overrides, and inference picks the latter.
/// </summary>
internal sealed class RunTestsTool(IWorkspaceToolBackend backend)
    : ProjectPresetCommandTool(
        backend,
        "RunTests",
        "Run a safe test preset for the current project. Args: workingDir (string, optional), command (string, optional if it matches an allowed test prefix), timeoutMs (int, optional), maxChars (int, optional).",
        "테스트")
{
    protected override string ToolMode => "tests";

    protected override bool IsAllowedOverrideCommand(string command)
    {
        return StartsWithAny(command,
            "dotnet test",
            "npm test",
            "pnpm test",
            "pnpm run test",
            "yarn test",
            "cargo test",
            "go test",
            "pytest",
            "python -m pytest");
    }

    protected override Task<string?> InferCommandAsync(ProjectProbeResult probe, CancellationToken cancellationToken)
    {
        // Unknown kinds yield null, and the base class fails before running anything.
        var command = probe.ProjectKind switch
        {
            "dotnet" => "dotnet test --nologo -v minimal",
            "pnpm" => "pnpm test",
            "yarn" => "yarn test",
            "npm" => "npm test",
            "cargo" => "cargo test",
            "go" => "go test ./...",
            "python" => "python -m pytest",
            _ => null
        };

        return Task.FromResult(command);
    }

    private static bool StartsWithAny(string value, params string[] prefixes)
    {
        return prefixes.Any(prefix => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Diagnostics preset that reuses build or test commands where a project kind has no dedicated
/// check, such as dotnet build for dotnet and go test for Go.
/// </summary>
internal sealed class GetDiagnosticsTool(IWorkspaceToolBackend backend)
    : ProjectPresetCommandTool(
        backend,
        "GetDiagnostics",
        "Run a safe diagnostics preset for the current project. Args: workingDir (string, optional), command (string, optional if it matches an allowed diagnostics prefix), timeoutMs (int, optional), maxChars (int, optional).",
        "진단")
{
    protected override string ToolMode => "diagnostics";

    protected override bool IsAllowedOverrideCommand(string command)
    {
        // Prefixes like 'dotnet build', 'go test' and 'pytest' are shared with the build and test
        // tools, so the same override runs under either tool.
        return StartsWithAny(command,
            "dotnet build",
            "dotnet format --verify-no-changes",
            "npm run lint",
            "pnpm lint",
            "pnpm run lint",
            "yarn lint",
            "cargo check",
            "go test",
            "ruff check",
            "pytest",
            "python -m pytest");
    }

    protected override Task<string?> InferCommandAsync(ProjectProbeResult probe, CancellationToken cancellationToken)
    {
        // Arm order matters: the guarded arm comes first and its when clause covers all three
        // package managers; an npm project whose scripts lack 'lint' falls to the next arm and
        // gets 'npm run build'.
        var command = probe.ProjectKind switch
        {
            "dotnet" => "dotnet build --nologo -v minimal",
            "pnpm" or "yarn" or "npm" when probe.PackageScripts.ContainsKey("lint") => probe.ProjectKind switch
            {
                "pnpm" => "pnpm lint",
                "yarn" => "yarn lint",
                _ => "npm run lint"
            },
            "pnpm" or "yarn" or "npm" => probe.ProjectKind switch
            {
                "pnpm" => "pnpm build",
                "yarn" => "yarn build",
                _ => "npm run build"
            },
            "cargo" => "cargo check",
            "go" => "go test ./...",
            "python" => "python -m pytest",
            _ => null
        };

        return Task.FromResult(command);
    }

    /// <summary>
    /// Same ordinal, case-insensitive prefix test as in the build and test presets.
    /// </summary>
    private static bool StartsWithAny(string value, params string[] prefixes)
    {
        return prefixes.Any(prefix => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}
