/*
 * Adapts IWorkspaceToolBackend onto IBridgeService. Every incoming path first passes through
 * BridgeWorkspacePath.Resolve against the root fixed at construction, and only the resulting
 * bridge-side absolute path reaches the bridge. BridgeWorkspacePath holds the pure string logic:
 * the root is normalised once, Resolve maps relative or root-prefixed paths onto it and rejects
 * anything else, and ToDisplay turns resolved paths back into root-relative text. Resolve throws
 * InvalidOperationException for escaping paths, and the backend methods let that propagate.
 */
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.System;

/// <summary>
/// Workspace tool backend over the bridge's file and shell API. Paths are bridge-side paths
/// with forward slashes under the workspace root; ".." may not climb above that root.
/// </summary>
internal sealed class BridgeWorkspaceToolBackend : IWorkspaceToolBackend
{
    private readonly IBridgeService _bridge;

    public BridgeWorkspaceToolBackend(IBridgeService bridgeService, string workspacePath)
    {
        _bridge = bridgeService ?? throw new ArgumentNullException(nameof(bridgeService));
        // The root is normalised once, so every later Resolve and ToDisplay call compares against
        // the same slash-trimmed form.
        WorkspaceRoot = BridgeWorkspacePath.NormalizeRoot(workspacePath);
    }

    public string WorkspaceRoot { get; }

    public string ResolveFilePath(string path) => BridgeWorkspacePath.Resolve(WorkspaceRoot, path);

    public string ResolveDirectoryPath(string? path) => BridgeWorkspacePath.Resolve(WorkspaceRoot, path);

    /// <summary>
    /// The joined path is resolved again, so a childName containing .. is still checked against the
    /// root.
    /// </summary>
    public string CombinePath(string basePath, string childName) => BridgeWorkspacePath.Resolve(WorkspaceRoot, basePath.TrimEnd('/') + "/" + childName);

    public string ToDisplayPath(string resolvedPath) => BridgeWorkspacePath.ToDisplay(WorkspaceRoot, resolvedPath);

    public async Task<string> ReadTextAsync(string path, CancellationToken cancellationToken)
    {
        var resolved = ResolveFilePath(path);
        // A missing file yields null rather than an exception. The existence check and the read
        // are two separate bridge calls.
        if (!await _bridge.FileExistsAsync(resolved, cancellationToken))
        {
            return null!;
        }

        return await _bridge.ReadFileAsync(resolved, cancellationToken);
    }

    public Task<bool> WriteTextAsync(string path, string content, CancellationToken cancellationToken)
        => _bridge.WriteFileAsync(ResolveFilePath(path), content ?? string.Empty, cancellationToken);

    public Task<bool> FileExistsAsync(string path, CancellationToken cancellationToken)
        => _bridge.FileExistsAsync(ResolveFilePath(path), cancellationToken);

    public Task<bool> DirectoryExistsAsync(string path, CancellationToken cancellationToken)
        => _bridge.DirectoryExistsAsync(ResolveDirectoryPath(path), cancellationToken);

    public Task<bool> CreateDirectoryAsync(string path, CancellationToken cancellationToken)
        => _bridge.CreateDirectoryAsync(ResolveDirectoryPath(path), cancellationToken);

    public async Task<IReadOnlyList<WorkspaceToolEntry>> ListDirectoryAsync(string path, CancellationToken cancellationToken)
    {
        // A null listing from the bridge counts as empty. Nameless entries are dropped and the
        // rest are sorted case-insensitively by name.
        var items = await _bridge.ListDirectoryAsync(ResolveDirectoryPath(path), cancellationToken) ?? [];
        return items
            .Where(item => !string.IsNullOrWhiteSpace(item.Name))
            .Select(item => new WorkspaceToolEntry { Name = item.Name, IsDirectory = item.IsDirectory, Size = item.Size })
            .OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<BridgeShellResult> ExecuteShellAsync(string command, string? workingDir, int timeoutMs, CancellationToken cancellationToken)
    {
        // A blank working directory runs the command at the workspace root. A null bridge reply is
        // replaced by a failed result, so callers never receive null.
        var directory = string.IsNullOrWhiteSpace(workingDir) ? WorkspaceRoot : ResolveDirectoryPath(workingDir);
        return await _bridge.ExecuteShellAsync(command, directory, timeoutMs, cancellationToken)
            ?? new BridgeShellResult { Success = false, Error = "The bridge returned no shell result" };
    }
}

/// <summary>
/// Path arithmetic for bridge-side workspace paths (forward slashes, kept under one root).
/// </summary>
internal static class BridgeWorkspacePath
{
    public static string NormalizeRoot(string? workspacePath)
    {
        // A null path defaults the root to /workspace. Backslashes become forward slashes and
        // trailing slashes are removed; / itself trims to empty and is restored as /.
        var root = (workspacePath ?? "/workspace").Replace('\\', '/').TrimEnd('/');
        return root.Length == 0 ? "/" : root;
    }

    /// <summary>
    /// Example with root /workspace: /workspace/src/../a.txt keeps src/../a.txt as relative, folds
    /// it to a.txt and returns /workspace/a.txt. By contrast, ../x throws because .. has nothing to
    /// pop, and /workspace2/x and C:/x throw as absolute paths outside the root.
    /// </summary>
    public static string Resolve(string root, string? path)
    {
        var normalizedPath = (path ?? string.Empty).Replace('\\', '/').Trim();
        string relative;
        // Empty input, a lone dot and the root itself all resolve to the root.
        if (normalizedPath.Length == 0 || normalizedPath == ".")
        {
            relative = string.Empty;
        }
        else if (string.Equals(normalizedPath.TrimEnd('/'), root, StringComparison.OrdinalIgnoreCase))
        {
            relative = string.Empty;
        }
        else if (normalizedPath.StartsWith(root.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
        {
            relative = normalizedPath[(root.TrimEnd('/').Length + 1)..];
        }
        else if (normalizedPath.StartsWith('/') || (normalizedPath.Length > 1 && normalizedPath[1] == ':'))
        {
            throw new InvalidOperationException("Path must be within workspace: " + path);
        }
        else
        {
            relative = normalizedPath;
        }

        var segments = new List<string>();
        // Empty segments from doubled slashes are dropped and dot segments are skipped, so a//./b
        // becomes a/b.
        foreach (var segment in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".")
            {
                continue;
            }

            if (segment == "..")
            {
                if (segments.Count == 0)
                {
                    throw new InvalidOperationException("Path must be within workspace: " + path);
                }

                segments.RemoveAt(segments.Count - 1);
                continue;
            }

            segments.Add(segment);
        }

        if (segments.Count == 0)
        {
            return root;
        }

        // With root / the empty prefix avoids a double slash, giving /a/b rather than //a/b.
        return (root == "/" ? string.Empty : root) + "/" + string.Join("/", segments);
    }

    /// <summary>
    /// Works as the inverse of Resolve for display: the root becomes ., a path under it loses the
    /// root prefix, and any other path is returned unchanged. With root / the prefix is just the
    /// leading slash.
    /// </summary>
    public static string ToDisplay(string root, string resolvedPath)
    {
        var normalized = (resolvedPath ?? string.Empty).Replace('\\', '/');
        if (string.Equals(normalized.TrimEnd('/'), root, StringComparison.OrdinalIgnoreCase))
        {
            return ".";
        }

        var prefix = root == "/" ? "/" : root + "/";
        return normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? normalized[prefix.Length..] : normalized;
    }
}
