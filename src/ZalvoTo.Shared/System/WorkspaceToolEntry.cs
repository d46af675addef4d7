namespace ZalvoTo.Shared.System;

/// <summary>
/// One entry of a workspace directory listing, as the workspace tool backends report it.
/// </summary>
internal sealed class WorkspaceToolEntry
{
    public string Name { get; init; } = string.Empty;
    public bool IsDirectory { get; init; }
    public long Size { get; init; }
}

/// <summary>
/// What a look at a working directory found: the project kind ("dotnet", "pnpm", "yarn", "npm",
/// "cargo", "go", "python" or "unknown") and, for Node projects, the package.json scripts.
/// </summary>
internal sealed class ProjectProbeResult
{
    public string ProjectKind { get; init; } = "unknown";
    public IReadOnlyDictionary<string, string> PackageScripts { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
}
