/*
 * Creates a directory, along with any missing parents, under a fixed base path for an agent tool
 * caller. ExecuteAsync reads the "path" argument and resolves it against the base. It rejects any
 * result that IsWithinBase places outside the base, then calls Directory.CreateDirectory. Missing
 * arguments, out-of-base paths and IO failures come back as a completed task holding a message
 * string, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.System
{
    /// <summary>
    /// Create a directory within the workspace.
    /// </summary>
    public class CreateDirectoryTool : IAgentTool
    {
        private readonly string _basePath;
        private readonly LogService log = LogService.Instance;

        public CreateDirectoryTool(string basePath)
        {
            _basePath = basePath ?? throw new ArgumentNullException(nameof(basePath));
        }

        public string Name => "CreateDirectory";
        public string Description => "Create a directory. Args: path (string)";
        public bool RequiresApproval => true; // Directory creation requires approval

        public Task<string> ExecuteAsync(
            Dictionary<string, object> arguments,
            CancellationToken cancellationToken = default)
        {
            if (!arguments.TryGetValue("path", out var pathArg) || pathArg == null)
            {
                log.Warning("ToolSystem", "CreateDirectory: 'path' argument missing");
                return Task.FromResult("Error: 'path' argument required");
            }

            string path = pathArg.ToString() ?? string.Empty;
            // Path.Combine returns the argument unchanged when it is rooted, and GetFullPath
            // collapses "..". So inputs such as "../x" or "/etc" become absolute paths outside the
            // base, and the check below catches them.
            string fullPath = Path.GetFullPath(Path.Combine(_basePath, path));

            // Security: Prevent path traversal outside workspace
            if (!IsWithinBase(_basePath, fullPath))
            {
                log.Warning("ToolSystem", "CreateDirectory: Path outside workspace", $"Path={path}");
                return Task.FromResult("Error: Path must be within workspace");
            }

            try
            {
                // Does not fail when the directory already exists, and creates every missing
                // parent along the way.
                Directory.CreateDirectory(fullPath);
                return Task.FromResult($"Directory created: {path}");
            }
            catch (Exception ex)
            {
                log.Error("ToolSystem", "CreateDirectory failed", ex, $"Path={path}");
                return Task.FromResult($"Error creating directory: {ex.Message}");
            }
        }

        /// <summary>
        /// An empty base resolves to the current directory. The appended separator keeps prefix
        /// siblings out: with base "/work", "/work2/a" does not start with "/work/". The equality
        /// branch admits the base itself, for example a path of "." or "". Case is ignored on every
        /// platform.
        /// </summary>
        private static bool IsWithinBase(string basePath, string fullPath)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (!Path.EndsInDirectorySeparator(root))
                root += Path.DirectorySeparatorChar;
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.TrimEndingDirectorySeparator(fullPath), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase);
        }
    }
}
