/*
 * Gives workspace tools file, directory and shell access on the local disk, all confined to one
 * root directory fixed at construction. Every member that takes a path runs it through Resolve.
 * Resolve anchors relative paths at the root, normalises them and throws InvalidOperationException
 * for anything outside. ToDisplayPath turns resolved paths back into root-relative text with
 * forward slashes. ExecuteShellAsync runs a platform shell in a resolved working directory and
 * returns its output, exit code or timeout.
 */
using System.Diagnostics;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.System;

/// <summary>
/// Workspace tool backend on this machine's file system. Every path resolves inside the
/// workspace root; one that leaves it throws InvalidOperationException.
/// </summary>
internal sealed class DirectWorkspaceToolBackend : IWorkspaceToolBackend
{
    public DirectWorkspaceToolBackend(string workspacePath)
    {
        // A null or blank argument makes the current directory the root. GetFullPath makes the
        // root absolute, so the prefix checks in Resolve compare like with like.
        WorkspaceRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(workspacePath) ? "." : workspacePath);
    }

    public string WorkspaceRoot { get; }

    public string ResolveFilePath(string path) => Resolve(path);

    public string ResolveDirectoryPath(string? path) => Resolve(path);

    public string CombinePath(string basePath, string childName) => Resolve(Path.Combine(basePath, childName));

    public string ToDisplayPath(string resolvedPath)
    {
        // Does not go through Resolve, so it accepts any path; one outside the root comes back in
        // a "../" form. Backslashes become '/', so displayed paths look the same on every
        // platform.
        var relative = Path.GetRelativePath(WorkspaceRoot, Path.GetFullPath(resolvedPath)).Replace('\\', '/');
        return string.IsNullOrEmpty(relative) ? "." : relative;
    }

    public async Task<string> ReadTextAsync(string path, CancellationToken cancellationToken)
    {
        var fullPath = Resolve(path);
        // A missing file gives null, not an exception.
        return File.Exists(fullPath) ? await File.ReadAllTextAsync(fullPath, cancellationToken) : null!;
    }

    public async Task<bool> WriteTextAsync(string path, string content, CancellationToken cancellationToken)
    {
        var fullPath = Resolve(path);
        // Missing parent directories are created first, so writing "a/b/c.txt" into an empty
        // workspace works. Null content writes an empty file. The method returns true or throws.
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllTextAsync(fullPath, content ?? string.Empty, cancellationToken);
        return true;
    }

    public Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken) => Task.FromResult(File.Exists(Resolve(path)));

    public Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken) => Task.FromResult(Directory.Exists(Resolve(path)));

    public Task<bool> CreateDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Resolve(path));
        return Task.FromResult(true);
    }

    public Task<IReadOnlyList<WorkspaceToolEntry>> ListDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        var fullPath = Resolve(path);
        // A missing directory lists as empty rather than failing. Only direct children are listed,
        // sorted by name ignoring case, and directories report a size of 0.
        if (!Directory.Exists(fullPath))
        {
            return Task.FromResult<IReadOnlyList<WorkspaceToolEntry>>(Array.Empty<WorkspaceToolEntry>());
        }

        var entries = new DirectoryInfo(fullPath).EnumerateFileSystemInfos()
            .Select(info => new WorkspaceToolEntry
            {
                Name = info.Name,
                IsDirectory = info is DirectoryInfo,
                Size = info is FileInfo file ? file.Length : 0
            })
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return Task.FromResult<IReadOnlyList<WorkspaceToolEntry>>(entries);
    }

    public async Task<BridgeShellResult> ExecuteShellAsync(string command, string? workingDir, int timeoutMs, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/bash",
            WorkingDirectory = string.IsNullOrWhiteSpace(workingDir) ? WorkspaceRoot : Resolve(workingDir),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // On Windows the command goes in as text after /c. Elsewhere it is passed as one argument
        // after -c, so bash receives it unchanged without extra quoting.
        if (OperatingSystem.IsWindows())
        {
            startInfo.Arguments = $"/c {command}";
        }
        else
        {
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(command);
        }

        using var process = Process.Start(startInfo);
        if (process == null)
        {
            return new BridgeShellResult { Success = false, Error = "Failed to start process" };
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked token fires on either the caller's cancellation or the timeout. A timeout of
        // zero or less becomes 1 ms, so the wait always has a deadline.
        timeout.CancelAfter(Math.Max(1, timeoutMs));
        // Both streams start draining before the wait, so a process that writes a lot cannot stall
        // on a full pipe that nothing reads.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            try
            {
                if (!process.HasExited)
                {
                    // Kills the whole tree, so child processes started by the shell do not outlive
                    // the timeout.
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (InvalidOperationException)
            {
                // The process ended on its own meanwhile.
            }

            // If the caller cancelled, the cancellation propagates. Only a pure timeout returns a
            // result, carrying whatever output was captured before the kill.
            cancellationToken.ThrowIfCancellationRequested();
            return new BridgeShellResult
            {
                Success = false,
                Stdout = await outputTask,
                Stderr = await errorTask,
                Error = $"Command timed out after {timeoutMs} ms"
            };
        }

        return new BridgeShellResult
        {
            Success = process.ExitCode == 0,
            ExitCode = process.ExitCode,
            Stdout = await outputTask,
            Stderr = await errorTask
        };
    }

    private string Resolve(string? path)
    {
        // Blank input or "." means the root itself. Otherwise the trimmed path is combined with
        // the root, and an absolute path replaces the root entirely. GetFullPath then folds ".."
        // segments before the containment check.
        var fullPath = string.IsNullOrWhiteSpace(path) || path.Trim() == "."
            ? WorkspaceRoot
            : Path.GetFullPath(Path.Combine(WorkspaceRoot, path.Trim()));
        // Comparing against the root plus a separator keeps a sibling such as "/work2" from
        // passing as inside "/work". The second test admits the root itself, with or without a
        // trailing separator. Both comparisons ignore case on every platform.
        var root = Path.EndsInDirectorySeparator(WorkspaceRoot) ? WorkspaceRoot : WorkspaceRoot + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Path.TrimEndingDirectorySeparator(fullPath), Path.TrimEndingDirectorySeparator(WorkspaceRoot), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Path must be within workspace: " + path);
        }

        return fullPath;
    }
}
