/*
 * Runs a prompt through the gemini command-line tool and wraps the outcome in a CodexRunResult
 * tagged as Gemini. RunPromptAsync picks a route. With a bridge service, the prompt goes into a
 * temp file under the working directory, and a generated PowerShell script runs gemini through the
 * bridge shell and writes the answer to another temp file, which is read back. Without a bridge,
 * and outside the browser, gemini starts as a local process with the prompt as an argument. Both
 * routes return failures as result messages, pass error text through BuildFriendlyError, and strip
 * a leading BOM and whitespace from successful output.
 */
using System.Diagnostics;
using System.Text;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Gemini CLI 실행기 (Bridge 또는 로컬 프로세스)
/// </summary>
internal static class GeminiCliRunner
{
    /// <summary>
    /// Relative to the working directory: the script and command use it as a shell-relative path,
    /// and file calls combine it with the normalized working directory.
    /// </summary>
    private const string TempDir = ".ai/gemini";
    /// <summary>
    /// 480,000 ms is eight minutes, used as both the bridge shell timeout and the local process
    /// cancel-after delay.
    /// </summary>
    private const int DefaultTimeoutMs = 480_000;

    /// <summary>
    /// A blank prompt is rejected before any route is chosen, and a supplied bridge takes
    /// precedence even when running in the browser.
    /// </summary>
    public static async Task<CodexRunResult> RunPromptAsync(
        string prompt,
        IBridgeService? bridgeService,
        string? workingDir = null,
        string? model = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return new CodexRunResult(false, string.Empty, "Prompt is empty.", CodexProviderKind.Gemini);
        }

        if (bridgeService != null)
        {
            return await RunViaBridgeAsync(prompt, bridgeService, workingDir, model, cancellationToken);
        }

        if (OperatingSystem.IsBrowser())
        {
            return new CodexRunResult(false, string.Empty, "Gemini CLI provider requires local bridge connectivity in browser mode.", CodexProviderKind.Gemini);
        }

        return await RunViaLocalProcessAsync(prompt, workingDir, model, cancellationToken);
    }

    private static async Task<CodexRunResult> RunViaBridgeAsync(
        string prompt,
        IBridgeService bridgeService,
        string? workingDir,
        string? model,
        CancellationToken cancellationToken)
    {
        // The "N" format gives 32 hex digits without hyphens, so concurrent runs write distinct
        // file names in the shared temp folder.
        var runId = Guid.NewGuid().ToString("N");
        var normalizedWorkingDir = BridgeCliPathHelper.NormalizeWorkingDirectory(workingDir);
        // These relative paths go inside the script and command, which run with
        // normalizedWorkingDir as the current directory, so they must point at the same files as
        // the combined paths below.
        var inputShellPath = $"{TempDir}/{runId}.prompt.txt";
        var scriptShellPath = $"{TempDir}/{runId}.run.ps1";
        var outputShellPath = $"{TempDir}/{runId}.output.txt";
        var tempDir = BridgeCliPathHelper.Combine(normalizedWorkingDir, TempDir);
        var inputPath = BridgeCliPathHelper.Combine(normalizedWorkingDir, inputShellPath);
        var scriptPath = BridgeCliPathHelper.Combine(normalizedWorkingDir, scriptShellPath);
        var outputPath = BridgeCliPathHelper.Combine(normalizedWorkingDir, outputShellPath);

        try
        {
            // The folder must exist before the two writes below.
            await bridgeService.CreateDirectoryAsync(tempDir, cancellationToken);

            if (!await bridgeService.WriteFileAsync(inputPath, prompt, cancellationToken))
            {
                return new CodexRunResult(false, string.Empty, "Failed to write Gemini input file.", CodexProviderKind.Gemini);
            }

            var script = BuildBridgeScript(inputShellPath, outputShellPath, model);
            if (!await bridgeService.WriteFileAsync(scriptPath, script, cancellationToken))
            {
                return new CodexRunResult(false, string.Empty, "Failed to write Gemini bridge script.", CodexProviderKind.Gemini);
            }

            // The relative script path resolves because normalizedWorkingDir is passed as the
            // shell's working directory, and Bypass lets the generated unsigned script run.
            var command = $"powershell -NoProfile -ExecutionPolicy Bypass -File {scriptShellPath}";
            var shell = await bridgeService.ExecuteShellAsync(command, normalizedWorkingDir, DefaultTimeoutMs, cancellationToken);
            if (!shell.Success)
            {
                // The bridge's own error is preferred, then stderr, then stdout, as the text
                // BuildFriendlyError inspects.
                return new CodexRunResult(false, string.Empty, BuildFriendlyError(shell.Error, shell.Stderr, shell.Stdout), CodexProviderKind.Gemini);
            }

            // The output file is preferred; a missing or blank file falls back to console text,
            // e.g. stdout "  " and stderr "hint" gives "hint".
            var output = await bridgeService.ReadFileAsync(outputPath, cancellationToken) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(output))
            {
                output = FirstNonEmpty(shell.Stdout, shell.Stderr);
            }

            if (string.IsNullOrWhiteSpace(output))
            {
                return new CodexRunResult(false, string.Empty, "Gemini CLI returned an empty response.", CodexProviderKind.Gemini);
            }

            return new CodexRunResult(true, NormalizeCliOutput(output), string.Empty, CodexProviderKind.Gemini);
        }
        catch (Exception ex)
        {
            // Also catches cancellation from the bridge calls, returning its message rather than
            // throwing.
            return new CodexRunResult(false, string.Empty, ex.Message, CodexProviderKind.Gemini);
        }
        finally
        {
            // Runs on every return path, including early failures; only the three files are
            // removed, the temp folder stays.
            await TryDeleteBridgeTempFileAsync(bridgeService, inputPath);
            await TryDeleteBridgeTempFileAsync(bridgeService, scriptPath);
            await TryDeleteBridgeTempFileAsync(bridgeService, outputPath);
        }
    }

    private static async Task<CodexRunResult> RunViaLocalProcessAsync(
        string prompt,
        string? workingDir,
        string? model,
        CancellationToken cancellationToken)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "gemini",
                WorkingDirectory = string.IsNullOrWhiteSpace(workingDir) ? Directory.GetCurrentDirectory() : workingDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // ArgumentList passes the whole prompt as one argument, so spaces and quotes need no
            // manual escaping.
            process.StartInfo.ArgumentList.Add("-p");
            process.StartInfo.ArgumentList.Add(prompt);
            if (!string.IsNullOrWhiteSpace(model))
            {
                process.StartInfo.ArgumentList.Add("-m");
                process.StartInfo.ArgumentList.Add(model.Trim());
            }

            if (!process.Start())
            {
                return new CodexRunResult(false, string.Empty, "Failed to start Gemini CLI process.", CodexProviderKind.Gemini);
            }

            // The linked token fires on caller cancellation or after eight minutes, and both reach
            // the OperationCanceledException handler, so a caller cancellation is also reported as
            // a timeout.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(DefaultTimeoutMs);

            // Both streams are read before waiting for exit so a full pipe buffer cannot stall the
            // child process.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(timeoutCts.Token);
            await process.WaitForExitAsync(timeoutCts.Token);
            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            if (process.ExitCode != 0)
            {
                // On a nonzero exit, stderr is preferred over stdout as the error text.
                return new CodexRunResult(false, string.Empty, BuildFriendlyError(stderr, stdout), CodexProviderKind.Gemini);
            }

            // On success stdout wins; stderr is used only when stdout is blank.
            var output = FirstNonEmpty(stdout, stderr);
            if (string.IsNullOrWhiteSpace(output))
            {
                return new CodexRunResult(false, string.Empty, "Gemini CLI returned an empty response.", CodexProviderKind.Gemini);
            }

            return new CodexRunResult(true, NormalizeCliOutput(output), string.Empty, CodexProviderKind.Gemini);
        }
        catch (OperationCanceledException)
        {
            return new CodexRunResult(false, string.Empty, "Gemini CLI command timed out.", CodexProviderKind.Gemini);
        }
        catch (Exception ex)
        {
            return new CodexRunResult(false, string.Empty, BuildFriendlyError(ex.Message), CodexProviderKind.Gemini);
        }
    }

    /// <summary>
    /// PowerShell escapes a single quote inside a single-quoted string by doubling it, e.g. it's
    /// becomes it''s; null becomes an empty string.
    /// </summary>
    private static string EscapePowerShellSingleQuoted(string value)
    {
        return (value ?? string.Empty).Replace("'", "''", StringComparison.Ordinal);
    }

    /// <summary>
    /// The prompt itself is never embedded in the script; the script reads it from the input file,
    /// so only the paths and the model name need escaping.
    /// </summary>
    private static string BuildBridgeScript(string inputPath, string outputPath, string? model)
    {
        var escapedInput = EscapePowerShellSingleQuoted(inputPath);
        var escapedOutput = EscapePowerShellSingleQuoted(outputPath);
        var escapedModel = EscapePowerShellSingleQuoted(model?.Trim() ?? string.Empty);
        var hasModel = !string.IsNullOrWhiteSpace(model);

        // The script stops on errors, tries to switch the console code page to UTF-8, sets
        // BOM-less UTF-8 for console input and output, and splats the arguments into gemini. It
        // then joins array output, which PowerShell produces one element per line, with newlines,
        // and writes the text without a BOM.
        return $@"$ErrorActionPreference = 'Stop'
try {{ chcp.com 65001 > $null }} catch {{ }}
$utf8 = New-Object System.Text.UTF8Encoding($false)
[Console]::InputEncoding = $utf8
[Console]::OutputEncoding = $utf8
$OutputEncoding = $utf8
$prompt = Get-Content -Raw -LiteralPath '{escapedInput}' -Encoding utf8
$args = @('-p', $prompt)
if ({(hasModel ? "$true" : "$false")}) {{
    $args += @('-m', '{escapedModel}')
}}
$output = & gemini @args
if ($null -eq $output) {{
    $text = ''
}} elseif ($output -is [System.Array]) {{
    $text = [string]::Join([Environment]::NewLine, [string[]]$output)
}} else {{
    $text = [string]$output
}}
[System.IO.File]::WriteAllText('{escapedOutput}', $text, $utf8)
";
    }

    /// <summary>
    /// The first non-blank value decides; the not-installed check runs before the auth check, e.g.
    /// "bash: gemini: command not found" yields the install hint.
    /// </summary>
    private static string BuildFriendlyError(params string[] values)
    {
        var text = FirstNonEmpty(values);
        if (LooksGeminiNotInstalled(text))
        {
            return "Gemini CLI not found. Install with `npm install -g @google/gemini-cli`.";
        }

        if (LooksGeminiAuthMissing(text))
        {
            return "Gemini CLI authentication is required. Run `gemini` once and sign in with Google, or set `GEMINI_API_KEY`.";
        }

        return string.IsNullOrWhiteSpace(text) ? "Gemini CLI command failed." : text!;
    }

    /// <summary>
    /// Matches shell messages for a missing executable, case-insensitively.
    /// </summary>
    private static bool LooksGeminiNotInstalled(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return text.IndexOf("not recognized as an internal or external command", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("command not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("cannot find the file specified", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Broad case-insensitive substrings: any text containing "login" or "authentication" counts as
    /// missing sign-in.
    /// </summary>
    private static bool LooksGeminiAuthMissing(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return text.IndexOf("GEMINI_API_KEY", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("sign in with google", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("authentication", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf("login", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string when all are null or blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A leading U+FEFF is not treated as whitespace by Trim, so it is stripped explicitly first.
    /// </summary>
    private static string NormalizeCliOutput(string? value)
    {
        return (value ?? string.Empty)
            .TrimStart('\uFEFF')
            .Trim();
    }

    /// <summary>
    /// Best effort: every exception is swallowed so cleanup in the finally block cannot replace the
    /// result, and no token is passed so deletion still runs after cancellation.
    /// </summary>
    private static async Task TryDeleteBridgeTempFileAsync(IBridgeService bridgeService, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            await bridgeService.DeleteFileAsync(path);
        }
        catch
        {
        }
    }
}
