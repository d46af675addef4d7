/*
 * Puts the path handling, text file access, directory operations and shell execution that
 * workspace tools need behind one internal interface, so callers resolve and display paths through
 * the backend.
 */
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.System;

internal interface IWorkspaceToolBackend
{
    string WorkspaceRoot { get; }
    string ResolveFilePath(string path);
    string ResolveDirectoryPath(string path);
    string CombinePath(string basePath, string childName);
    string ToDisplayPath(string resolvedPath);
    Task<string> ReadTextAsync(string path, CancellationToken cancellationToken);
    Task<bool> WriteTextAsync(string path, string content, CancellationToken cancellationToken);
    Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken);
    Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken);
    Task<bool> CreateDirectoryAsync(string path, CancellationToken cancellationToken);
    Task<IReadOnlyList<WorkspaceToolEntry>> ListDirectoryAsync(string path, CancellationToken cancellationToken);
    /// <summary>
    /// Takes a timeout in milliseconds and an optional working directory, which may be null.
    /// </summary>
    Task<BridgeShellResult> ExecuteShellAsync(string command, string? workingDir, int timeoutMs, CancellationToken cancellationToken);
}
