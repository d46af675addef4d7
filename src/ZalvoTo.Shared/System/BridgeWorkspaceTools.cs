/*
 * Implements five agent tools that carry out file and shell work through an IBridgeService inside
 * one workspace root. The shared base fixes the root once, reads string arguments, and maps paths
 * through BridgeWorkspacePath.Resolve, logging and returning null when a path would leave the
 * root. Each tool checks its required arguments, resolves paths, calls the bridge and turns every
 * outcome into a plain reply string, failures included. In most tools only cancellation escapes as
 * an exception; the shell tool turns that into a reply too. Replies and logs name the caller's
 * original path text, not the resolved one.
 */
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.System;

/// <summary>
/// The file and shell tools of bridge mode: the same names, arguments and replies as the local
/// WriteFile/ReadFile/ExecuteShell/ListDirectory/CreateDirectory tools, with the work done by the
/// bridge under its workspace path.
/// </summary>
public abstract class BridgeWorkspaceToolBase : IAgentTool
{
    protected BridgeWorkspaceToolBase(IBridgeService bridgeService, string workspacePath)
    {
        // Bridge and root are fixed per tool instance, so each tool stays bound to one workspace
        // for its whole lifetime.
        Bridge = bridgeService ?? throw new ArgumentNullException(nameof(bridgeService));
        WorkspaceRoot = BridgeWorkspacePath.NormalizeRoot(workspacePath);
    }

    protected IBridgeService Bridge { get; }
    protected string WorkspaceRoot { get; }
    protected LogService Log { get; } = LogService.Instance;

    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract bool RequiresApproval { get; }

    public abstract Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null both for a missing key and for a key whose value is null. Other values are
    /// converted with ToString.
    /// </summary>
    protected static string? ReadArgument(Dictionary<string, object> arguments, string name)
        => arguments.TryGetValue(name, out var value) ? value?.ToString() : null;

    /// <summary>Resolves a path under the workspace, or returns null when it leaves it.</summary>
    protected string? TryResolve(string? path)
    {
        try
        {
            return BridgeWorkspacePath.Resolve(WorkspaceRoot, path);
        }
        catch (InvalidOperationException)
        {
            // This warning is the only record of the rejected path; callers turn the null into an
            // error reply.
            Log.Warning("ToolSystem", Name + ": Path outside workspace", "Path=" + path);
            return null;
        }
    }
}

public sealed class BridgeFileWriterTool(IBridgeService bridgeService, string workspacePath) : BridgeWorkspaceToolBase(bridgeService, workspacePath)
{
    public override string Name => "WriteFile";
    public override string Description => "Write content to a file. Args: path (string), content (string)";
    public override bool RequiresApproval => true;

    public override async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        var path = ReadArgument(arguments, "path");
        if (path == null)
        {
            return "Error: 'path' argument required";
        }

        // Content is checked by key, not by value, so a present but null content writes an empty
        // file.
        if (!arguments.ContainsKey("content"))
        {
            return "Error: 'content' argument required";
        }

        var content = ReadArgument(arguments, "content") ?? string.Empty;
        var resolved = TryResolve(path);
        // A path that resolves to the root itself, such as an empty string or ., is rejected
        // because it names the directory, not a file.
        if (resolved == null || string.Equals(resolved, WorkspaceRoot, StringComparison.OrdinalIgnoreCase))
        {
            return "Error: Path must be within workspace";
        }

        try
        {
            // The parent directory is created first, and its result is not checked, so a failure
            // there surfaces through the write. With root / a file directly under it has slash 0
            // and needs no parent.
            var slash = resolved.LastIndexOf('/');
            if (slash > 0)
            {
                await Bridge.CreateDirectoryAsync(resolved[..slash], cancellationToken);
            }

            if (!await Bridge.WriteFileAsync(resolved, content, cancellationToken))
            {
                return "Error writing file: the bridge refused the write";
            }

            Log.Info("ToolSystem", "File written: " + path, $"Size={content.Length} bytes");
            return $"File written: {path} ({content.Length} bytes)";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter above excludes OperationCanceledException, so cancellation propagates to
            // the caller; any other exception is logged and becomes an error reply.
            Log.Error("ToolSystem", "WriteFile failed", ex, "Path=" + path);
            return $"Error writing file: {ex.Message}";
        }
    }
}

public sealed class BridgeFileReaderTool(IBridgeService bridgeService, string workspacePath) : BridgeWorkspaceToolBase(bridgeService, workspacePath)
{
    public override string Name => "ReadFile";
    public override string Description => "Read content from a file. Args: path (string)";
    public override bool RequiresApproval => false;

    public override async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        var path = ReadArgument(arguments, "path");
        if (path == null)
        {
            return "Error: 'path' argument required";
        }

        var resolved = TryResolve(path);
        if (resolved == null)
        {
            return "Error: Path must be within workspace";
        }

        try
        {
            // Existence is checked first, so a missing file gets a not-found reply instead of
            // whatever the read would return.
            if (!await Bridge.FileExistsAsync(resolved, cancellationToken))
            {
                return $"Error: File not found: {path}";
            }

            var content = await Bridge.ReadFileAsync(resolved, cancellationToken) ?? string.Empty;
            // Replies are capped at 5000 characters plus a truncation marker, so the agent only
            // sees the start of long files.
            if (content.Length > 5000)
            {
                content = content.Substring(0, 5000) + "\n... [truncated]";
            }

            return content;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error("ToolSystem", "ReadFile failed", ex, "Path=" + path);
            return $"Error reading file: {ex.Message}";
        }
    }
}

public sealed class BridgeListDirectoryTool(IBridgeService bridgeService, string workspacePath) : BridgeWorkspaceToolBase(bridgeService, workspacePath)
{
    public override string Name => "ListDirectory";
    public override string Description => "List files and folders in a directory. Args: path (string, optional)";
    public override bool RequiresApproval => false;

    public override async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        // A missing path argument lists the workspace root, because an empty path resolves to the
        // root.
        var path = ReadArgument(arguments, "path") ?? string.Empty;
        var resolved = TryResolve(path);
        if (resolved == null)
        {
            return "Error: Path must be within workspace";
        }

        try
        {
            if (!await Bridge.DirectoryExistsAsync(resolved, cancellationToken))
            {
                return $"Error: Directory not found: {path}";
            }

            // The [DIR] prefix is added before sorting, so ordering is case-insensitive on the
            // displayed text rather than on the bare name.
            var entries = (await Bridge.ListDirectoryAsync(resolved, cancellationToken) ?? [])
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
                .Select(entry => entry.IsDirectory ? $"[DIR] {entry.Name}" : entry.Name)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An empty or null listing is reported as (empty directory) rather than as an empty
            // string.
            return entries.Count == 0 ? "(empty directory)" : string.Join("\n", entries);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error("ToolSystem", "ListDirectory failed", ex, "Path=" + path);
            return $"Error listing directory: {ex.Message}";
        }
    }
}

public sealed class BridgeCreateDirectoryTool(IBridgeService bridgeService, string workspacePath) : BridgeWorkspaceToolBase(bridgeService, workspacePath)
{
    public override string Name => "CreateDirectory";
    public override string Description => "Create a directory. Args: path (string)";
    public override bool RequiresApproval => true;

    public override async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        var path = ReadArgument(arguments, "path");
        if (path == null)
        {
            return "Error: 'path' argument required";
        }

        var resolved = TryResolve(path);
        if (resolved == null)
        {
            return "Error: Path must be within workspace";
        }

        try
        {
            // A false return from the bridge is reported as a refusal. The tool does not check
            // beforehand whether the directory already exists.
            return await Bridge.CreateDirectoryAsync(resolved, cancellationToken)
                ? $"Directory created: {path}"
                : "Error creating directory: the bridge refused the request";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error("ToolSystem", "CreateDirectory failed", ex, "Path=" + path);
            return $"Error creating directory: {ex.Message}";
        }
    }
}

public sealed class BridgeShellExecutionTool(IBridgeService bridgeService, string workspacePath) : BridgeWorkspaceToolBase(bridgeService, workspacePath)
{
    public override string Name => "ExecuteShell";
    public override string Description => "Execute a shell command. Args: command (string), workingDir (string, optional, relative to current agent workspace)";
    public override bool RequiresApproval => true;

    public override async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
    {
        var command = ReadArgument(arguments, "command");
        if (command == null)
        {
            return "Error: 'command' argument required";
        }

        // The lowercased copy is used only for the pattern check; the command sent to the bridge
        // keeps its original casing.
        var lowerCommand = command.ToLowerInvariant();
        if (AdvancedWorkspaceToolHelpers.ContainsDangerousCommandPattern(lowerCommand))
        {
            Log.Warning("ToolSystem", "Dangerous command blocked", $"Command={command}");
            return "Error: Dangerous command pattern detected";
        }

        // Without a workingDir argument the value is null, which resolves to the workspace root.
        // Only a path outside the root yields null here.
        var workingDir = TryResolve(ReadArgument(arguments, "workingDir"));
        if (workingDir == null)
        {
            return "Error: Working directory must remain within the current agent workspace";
        }

        try
        {
            // Each command gets a fixed timeout of 30,000 milliseconds, which is 30 seconds.
            var result = await Bridge.ExecuteShellAsync(command, workingDir, 30_000, cancellationToken);
            if (result == null)
            {
                return "Error executing command: the bridge returned no result";
            }

            // Reply layout: stdout first, then stderr and any bridge error, each on its own tagged
            // line.
            var output = result.Stdout ?? string.Empty;
            if (!string.IsNullOrEmpty(result.Stderr))
            {
                output += $"\n[stderr]: {result.Stderr}";
            }

            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                output += $"\n[error]: {result.Error}";
            }

            // A non-zero exit code is prefixed on the first line; exit 2, for example, gives [Exit
            // code: 2]. A null exit code adds nothing.
            if (result.ExitCode is int exitCode && exitCode != 0)
            {
                output = $"[Exit code: {exitCode}]\n{output}";
            }

            // Truncation runs after the prefix is added, so the exit code always survives, while
            // trailing stderr or error text may be cut at 3000 characters.
            if (output.Length > 3000)
            {
                output = output.Substring(0, 3000) + "\n... [truncated]";
            }

            return output;
        }
        catch (OperationCanceledException)
        {
            // Unlike the other tools, this one turns cancellation into a reply instead of letting
            // it propagate.
            return "Error: Command cancelled";
        }
        catch (Exception ex)
        {
            Log.Error("ToolSystem", "Shell execution failed", ex, $"Command={command}");
            return $"Error executing command: {ex.Message}";
        }
    }
}
