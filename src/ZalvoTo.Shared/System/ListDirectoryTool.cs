/*
 * Lists the entries of one directory under a fixed base path for an agent tool caller.
 * ExecuteAsync takes an optional "path" argument that defaults to the base itself, and rejects
 * locations that IsWithinBase places outside the base. It returns the entry names one per line,
 * with folders marked by a "[DIR] " prefix and the whole list sorted. Errors and an empty folder
 * are reported as plain strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.System
{
    /// <summary>
    /// List files and directories within the workspace.
    /// </summary>
    public class ListDirectoryTool : IAgentTool
    {
        private readonly string _basePath;
        private readonly LogService log = LogService.Instance;

        public ListDirectoryTool(string basePath)
        {
            _basePath = basePath ?? throw new ArgumentNullException(nameof(basePath));
        }

        public string Name => "ListDirectory";
        public string Description => "List files and folders in a directory. Args: path (string, optional)";
        public bool RequiresApproval => false;

        public Task<string> ExecuteAsync(
            Dictionary<string, object> arguments,
            CancellationToken cancellationToken = default)
        {
            // A missing or null "path" becomes "", which combines to the base itself. The equality
            // branch of IsWithinBase is what lets that case through.
            string path = arguments.TryGetValue("path", out var pathArg) ? pathArg?.ToString() ?? string.Empty : string.Empty;
            string fullPath = Path.GetFullPath(Path.Combine(_basePath, path));

            // Security: Prevent path traversal outside workspace
            if (!IsWithinBase(_basePath, fullPath))
            {
                log.Warning("ToolSystem", "ListDirectory: Path outside workspace", $"Path={path}");
                return Task.FromResult("Error: Path must be within workspace");
            }

            if (!Directory.Exists(fullPath))
            {
                log.Info("ToolSystem", $"ListDirectory: Directory not found", $"Path={path}");
                return Task.FromResult($"Error: Directory not found: {path}");
            }

            try
            {
                // Only immediate children are listed. Each entry is tested with Directory.Exists
                // to choose its prefix, and only the name is kept. Sorting runs on the display
                // string, so the prefix decides where folders fall: "notes.txt" sorts before
                // "[DIR] src" because uppercased letters come before "[".
                var entries = Directory.GetFileSystemEntries(fullPath)
                    .Select(entry =>
                    {
                        string name = Path.GetFileName(entry);
                        return Directory.Exists(entry) ? $"[DIR] {name}" : name;
                    })
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // An existing directory with no children returns a marker string instead of an
                // empty reply.
                if (entries.Count == 0)
                    return Task.FromResult("(empty directory)");

                return Task.FromResult(string.Join("\n", entries));
            }
            catch (Exception ex)
            {
                log.Error("ToolSystem", "ListDirectory failed", ex, $"Path={path}");
                return Task.FromResult($"Error listing directory: {ex.Message}");
            }
        }

        /// <summary>
        /// The appended separator stops a base of "/data" from admitting "/data2". The trimmed
        /// equality test admits the base itself, and case is ignored.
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
