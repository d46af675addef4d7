/*
 * Runs one command line through the platform shell, cmd.exe on Windows and /bin/bash elsewhere,
 * inside a workspace directory, and returns its output as text. ExecuteAsync reads the "command"
 * and optional "workingDir" arguments and refuses commands containing any DangerousPatterns entry.
 * It resolves the working directory through ResolveShellWorkingDirectory, then starts the process
 * and waits up to 30 seconds or until the token is cancelled. Output, a nonzero exit code, and
 * each refusal or failure come back as one string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.System
{
    /// <summary>
    /// Execute shell commands with safety checks.
    /// Dangerous commands are blocked or require approval.
    /// </summary>
    public class ShellExecutionTool : IAgentTool
    {
        private readonly string _workingDirectory;
        private readonly LogService log = LogService.Instance;

        // Commands that are always blocked for safety
        // NOTE: Pure string blacklisting is NOT a complete security solution - 
        // users should be running in sandboxed environments
        private static readonly string[] DangerousPatterns = new[]
        {
            "rm -rf",
            "del /s",
            "format",
            "shutdown",
            "reboot",
            "mkfs",
            "dd if=",
            ":(){",
            "wget ",
            "curl ",
            "| sh",
            "|sh",
            "| bash",
            "|bash",
            "chmod 777",
            "chown root"
        };

        public ShellExecutionTool(string workingDirectory)
        {
            _workingDirectory = workingDirectory ?? throw new ArgumentNullException(nameof(workingDirectory));
        }

        public string Name => "ExecuteShell";
        public string Description => "Execute a shell command. Args: command (string), workingDir (string, optional, relative to current agent workspace)";
        public bool RequiresApproval => true; // Shell commands always need approval

        public async Task<string> ExecuteAsync(
            Dictionary<string, object> arguments,
            CancellationToken cancellationToken = default)
        {
            if (!arguments.TryGetValue("command", out var commandArg) || commandArg == null)
            {
                log.Warning("ToolSystem", "ExecuteShell: 'command' argument missing");
                return "Error: 'command' argument required";
            }

            string command = commandArg.ToString() ?? "";
            string? workingDir = null;
            if (arguments.TryGetValue("workingDir", out var workingDirArg) && workingDirArg != null)
                workingDir = workingDirArg.ToString();

            // Logs at most the first 50 characters, and appends "..." even when the command is
            // shorter.
            log.Info("ToolSystem", $"ExecuteShell: {command.Substring(0, Math.Min(command.Length, 50))}...");

            // Safety check
            string lowerCommand = command.ToLowerInvariant();
            // Matching is a plain substring test on the lowercased command, and the first hit in
            // array order is reported. For example, "Curl x" matches "curl ", and "git log
            // --format=%H" matches "format".
            foreach (var pattern in DangerousPatterns)
            {
                if (lowerCommand.Contains(pattern))
                {
                    log.Warning("ToolSystem", "Dangerous command blocked", $"Pattern={pattern}, Command={command}");
                    return $"Error: Dangerous command pattern detected: {pattern}";
                }
            }

            try
            {
                // This call sits inside the try, so the InvalidOperationException it throws for a
                // directory outside the workspace becomes an "Error: ..." reply.
                string? resolvedWorkingDirectory = ResolveShellWorkingDirectory(_workingDirectory, workingDir);
                var startInfo = new ProcessStartInfo
                {
                    FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/bash",
                    WorkingDirectory = resolvedWorkingDirectory,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                if (OperatingSystem.IsWindows())
                {
                    // With /c, cmd.exe runs the rest of the argument string as a command and then
                    // exits.
                    startInfo.Arguments = $"/c {command}";
                }
                else
                {
                    // ArgumentList passes "-c" and the whole command as two separate arguments, so
                    // bash receives the command text as one unit and parses it itself.
                    startInfo.ArgumentList.Add("-c");
                    startInfo.ArgumentList.Add(command);
                }

                var startTime = DateTime.Now;
                using var process = Process.Start(startInfo);
                // Process.Start can return null when no new process was started, so that case is
                // reported as an error.
                if (process == null)
                {
                    log.Error("ToolSystem", "Failed to start process");
                    return "Error: Failed to start process";
                }

                // When the caller cancels, the whole process tree is killed, stopping the shell
                // and anything it spawned. The catch absorbs a race with a normal exit.
                using var reg = cancellationToken.Register(() =>
                {
                    try
                    {
                        if (!process.HasExited)
                            process.Kill(entireProcessTree: true);
                    }
                    catch { /* process may already be dead */ }
                });

                // Both redirected streams are read from the start, before waiting for exit.
                // Otherwise a child that fills an unread pipe buffer could block and never exit.
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                var timeoutTask = Task.Delay(30000, cancellationToken);
                var waitTask = process.WaitForExitAsync(cancellationToken);

                // Whichever finishes first wins: the process exiting, or the 30000 ms delay, which
                // marks a timeout.
                if (await Task.WhenAny(waitTask, timeoutTask) == timeoutTask)
                {
                    // Kills the whole process tree on timeout. The catch covers a process that
                    // exits just before Kill runs.
                    try
                    {
                        if (!process.HasExited)
                            process.Kill(entireProcessTree: true);
                    }
                    catch { /* process may already be dead */ }

                    log.Warning("ToolSystem", "Shell command timed out", $"Command={command}");
                    return "Error: Command timed out after 30 seconds";
                }

                await waitTask;
                string output = await outputTask;
                string error = await errorTask;
                var elapsed = DateTime.Now - startTime;

                log.Info("ToolSystem", "Shell command completed", 
                    $"ExitCode={process.ExitCode}, Elapsed={elapsed.TotalMilliseconds:F0}ms");

                // For exit code 1, stdout "ok" and stderr "bad", the reply becomes "[Exit code:
                // 1]\nok\n[stderr]: bad".
                string result = output;
                if (!string.IsNullOrEmpty(error))
                {
                    result += $"\n[stderr]: {error}";
                }

                if (process.ExitCode != 0)
                {
                    result = $"[Exit code: {process.ExitCode}]\n{result}";
                }

                // Truncate very large outputs
                if (result.Length > 3000)
                {
                    // Truncation runs after the exit-code prefix is added, so the prefix survives
                    // and the tail, where stderr sits, is cut first.
                    result = result.Substring(0, 3000) + "\n... [truncated]";
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                // Reached when awaiting the exit wait throws because the token was cancelled.
                log.Warning("ToolSystem", "Shell execution cancelled", $"Command={command}");
                return "Error: Command cancelled";
            }
            catch (InvalidOperationException ex)
            {
                // ResolveShellWorkingDirectory reports an out-of-workspace directory with this
                // exception type, and its message is returned to the caller.
                log.Warning("ToolSystem", "ExecuteShell blocked outside workspace", ex.Message);
                return $"Error: {ex.Message}";
            }
            catch (Exception ex)
            {
                log.Error("ToolSystem", "Shell execution failed", ex, $"Command={command}");
                return $"Error executing command: {ex.Message}";
            }
        }

        /// <summary>
        /// A blank workingDir means the workspace root. Rooted values are taken as given, and
        /// relative ones are joined to the root. Both then face the same containment test: with
        /// root "/ws", "sub" gives "/ws/sub", while "/tmp" or "../x" throws.
        /// </summary>
        private static string? ResolveShellWorkingDirectory(string basePath, string? workingDir)
        {
            string workspaceRoot = Path.GetFullPath(basePath);

            if (string.IsNullOrWhiteSpace(workingDir))
                return workspaceRoot;

            string resolvedCandidate = Path.IsPathRooted(workingDir)
                ? Path.GetFullPath(workingDir)
                : Path.GetFullPath(Path.Combine(workspaceRoot, workingDir));

            string rootWithSeparator = Path.EndsInDirectorySeparator(workspaceRoot)
                ? workspaceRoot
                : workspaceRoot + Path.DirectorySeparatorChar;

            if (!resolvedCandidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(Path.TrimEndingDirectorySeparator(resolvedCandidate), Path.TrimEndingDirectorySeparator(workspaceRoot), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Working directory must remain within the current agent workspace");
            }

            return resolvedCandidate;
        }
    }

}
