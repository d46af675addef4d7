/*
 * Returns the text of one file under a fixed base path to an agent tool caller. ExecuteAsync
 * resolves the "path" argument against the base and refuses paths that IsWithinBase places outside
 * it. It then checks that the file exists, reads it as text and caps the reply at 5000 characters.
 * Each problem is reported as an "Error: ..." string, not thrown.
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
    /// Read content from a file within the workspace.
    /// </summary>
    public class FileReaderTool : IAgentTool
    {
        private readonly string _basePath;
        private readonly LogService log = LogService.Instance;

        public FileReaderTool(string basePath)
        {
            _basePath = basePath ?? throw new ArgumentNullException(nameof(basePath));
        }

        public string Name => "ReadFile";
        public string Description => "Read content from a file. Args: path (string)";
        public bool RequiresApproval => false;

        public async Task<string> ExecuteAsync(
            Dictionary<string, object> arguments,
            CancellationToken cancellationToken = default)
        {
            if (!arguments.TryGetValue("path", out var pathArg) || pathArg == null)
            {
                log.Warning("ToolSystem", "ReadFile: 'path' argument missing");
                return "Error: 'path' argument required";
            }

            string path = pathArg.ToString() ?? "";
            // A rooted input replaces the base in Path.Combine, and GetFullPath resolves "..", so
            // the containment check sees the final absolute location.
            string fullPath = Path.GetFullPath(Path.Combine(_basePath, path));

            // Security: Prevent path traversal outside workspace
            if (!IsWithinBase(_basePath, fullPath))
            {
                log.Warning("ToolSystem", "ReadFile: Path outside workspace", $"Path={path}");
                return "Error: Path must be within workspace";
            }

            // This check comes before the read, so a missing file gets its own message instead of
            // falling into the catch below.
            if (!File.Exists(fullPath))
            {
                log.Info("ToolSystem", $"ReadFile: File not found", $"Path={path}");
                return $"Error: File not found: {path}";
            }

            try
            {
                // If the token is cancelled, the exception thrown here lands in the general catch
                // and is returned as an error string.
                var content = await File.ReadAllTextAsync(fullPath, cancellationToken);
                log.Info("ToolSystem", $"File read: {path}", $"Size={content.Length} bytes");

                // Truncate very large files
                if (content.Length > 5000)
                {
                    log.Debug("ToolSystem", "ReadFile: Content truncated", null);
                    // The limit counts characters: a 7000-character file returns its first 5000
                    // characters, then a newline and the truncation marker.
                    content = content.Substring(0, 5000) + "\n... [truncated]";
                }

                return content;
            }
            catch (Exception ex)
            {
                log.Error("ToolSystem", "ReadFile failed", ex, $"Path={path}");
                return $"Error reading file: {ex.Message}";
            }
        }

        /// <summary>
        /// The base, with a trailing separator added, must prefix the path, or the path must equal
        /// the base once trailing separators are trimmed. Both tests ignore case. For example, base
        /// "/data" admits "/data/x" and "/data" but not "/data2".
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
