/*
 * Keeps a case-insensitive registry of agent tools and runs them by name. Each call must pass a
 * disabled set and, when one is set, an allowlist of names and prefixes. One constructor registers
 * local tools that work on a workspace folder directly; the other registers bridge-backed tools
 * that forward work through a bridge service. Both add the same nine workspace tools over a
 * backend object. Plugins add tools under their own id so they can be switched on and off as a
 * group. ExecuteAsync never throws: it counts every attempt, turns each failure into an "Error:
 * ..." string, and the file also holds the final-answer tool and a workspace-confined file writer.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Diagnostics;

using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.System
{
    public class ToolSystem
    {
        /// <summary>
        /// Registering a name that already exists replaces the earlier tool, so the last
        /// registration wins, whether it comes from the built-in set or from a plugin.
        /// </summary>
        private readonly Dictionary<string, IAgentTool> _tools = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Checked before the allowlist in IsToolEnabled, so a disabled name stays blocked even if
        /// it is allowlisted.
        /// </summary>
        private readonly HashSet<string> _disabledTools = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each plugin-registered tool name to its plugin id; RegisterPlugin writes it.
        /// </summary>
        private readonly Dictionary<string, string> _toolPluginIds = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-plugin name sets that SetPluginToolsEnabled uses to toggle a plugin's tools
        /// together.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _pluginToolsByPluginId = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _allowedToolNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Prefixes are matched case-insensitively in IsToolEnabled, although the list itself is
        /// ordinary.
        /// </summary>
        private readonly List<string> _allowedToolPrefixes = new();
        private readonly string _workspacePath;
        /// <summary>
        /// While false, the allowlist sets are ignored; SetAllowedTools sets it only when at least
        /// one name or prefix was kept.
        /// </summary>
        private bool _restrictToAllowedTools;
        private readonly LogService log = LogService.Instance;
        private readonly IBridgeService? _bridgeService;
        private const string LOG_CAT = "ToolSystem";

        // Usage statistics
        private readonly Dictionary<string, int> _toolUsageCounts = new();
        /// <summary>
        /// Every ExecuteAsync path increments exactly one of SuccessfulExecutions or
        /// FailedExecutions after TotalExecutions, so Total always equals Success plus Failed.
        /// </summary>
        public int TotalExecutions { get; private set; }
        public int SuccessfulExecutions { get; private set; }
        public int FailedExecutions { get; private set; }

        /// <summary>
        /// Tool execution system with workspace-relative path security.
        /// </summary>
        public ToolSystem(string? workspacePath = null)
        {
            // Without an explicit path, the workspace is a ZalvoTo folder under the user
            // profile.
            _workspacePath = workspacePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ZalvoTo");
            // Without a bridge, RegisterBridgeTools returns immediately, so only the direct tools
            // below are registered.
            _bridgeService = null; // Legacy mode
            
            try
            {
                // If the folder cannot be created, the error is logged and construction continues,
                // with all tools still registered.
                Directory.CreateDirectory(_workspacePath);
                log.Info(LOG_CAT, "ToolSystem initialized", $"WorkspacePath={_workspacePath}");
            }
            catch (Exception ex)
            {
                log.Error(LOG_CAT, "Failed to create workspace directory", ex);
            }
            
            RegisterBuiltInTools();
        }

        /// <summary>
        /// Tool execution system using remote MCP Server via Bridge API.
        /// This is the recommended constructor for production use.
        /// </summary>
        public ToolSystem(IBridgeService bridgeService, string? workspacePath = null)
        {
            _bridgeService = bridgeService ?? throw new ArgumentNullException(nameof(bridgeService));
            // The default path is used as given and no directory is created locally, since work is
            // forwarded through the bridge.
            _workspacePath = workspacePath ?? "/workspace";
            
            log.Info(LOG_CAT, "ToolSystem initialized with Bridge", $"WorkspacePath={_workspacePath}");
            RegisterBridgeTools();
        }

        private void RegisterBridgeTools()
        {
            if (_bridgeService == null) return;

            // One backend instance is shared by the nine workspace tools registered below.
            var backend = new BridgeWorkspaceToolBackend(_bridgeService, _workspacePath);

            Register(new FinalAnswerTool());

            // Backward-compatible file tools (now routed through Bridge API)
            Register(new BridgeFileWriterTool(_bridgeService, _workspacePath));
            Register(new BridgeFileReaderTool(_bridgeService, _workspacePath));
            
            // New shell execution via Bridge API
            Register(new BridgeShellExecutionTool(_bridgeService, _workspacePath));
            Register(new BridgeListDirectoryTool(_bridgeService, _workspacePath));
            Register(new BridgeCreateDirectoryTool(_bridgeService, _workspacePath));

            Register(new ReadFileRangeTool(backend));
            Register(new SearchInFilesTool(backend));
            Register(new ApplyPatchTool(backend));
            Register(new RunBuildTool(backend));
            Register(new RunTestsTool(backend));
            Register(new GetDiagnosticsTool(backend));
            Register(new RecordArtifactTool(backend));
            Register(new NodeMemoryUpsertTool(backend));
            Register(new NodeMemoryRecallTool(backend));

            log.Info(LOG_CAT, $"Registered {_tools.Count} bridge-based tools");
        }

        /// <summary>
        /// Checks run in order: a blank name is rejected, a disabled name is rejected, no
        /// restriction allows everything, then an exact name match, then a prefix match. With
        /// prefixes ["Bridge"], "BridgeShell" passes and "WriteFile" fails. Registration is not
        /// checked here.
        /// </summary>
        private bool IsToolEnabled(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (_disabledTools.Contains(name)) return false;
            if (!_restrictToAllowedTools) return true;
            if (_allowedToolNames.Contains(name)) return true;
            foreach (var prefix in _allowedToolPrefixes)
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private void RegisterBuiltInTools()
        {
            var backend = new DirectWorkspaceToolBackend(_workspacePath);

            // Core tools
            Register(new FinalAnswerTool());
            Register(new FileWriterTool(_workspacePath));
            Register(new FileReaderTool(_workspacePath));
            Register(new ShellExecutionTool(_workspacePath));
            
            // New filesystem tools
            Register(new ListDirectoryTool(_workspacePath));
            Register(new CreateDirectoryTool(_workspacePath));

            Register(new ReadFileRangeTool(backend));
            Register(new SearchInFilesTool(backend));
            Register(new ApplyPatchTool(backend));
            Register(new RunBuildTool(backend));
            Register(new RunTestsTool(backend));
            Register(new GetDiagnosticsTool(backend));
            Register(new RecordArtifactTool(backend));
            Register(new NodeMemoryUpsertTool(backend));
            Register(new NodeMemoryRecallTool(backend));
            
            log.Info(LOG_CAT, $"Registered {_tools.Count} built-in tools");
        }

        /// <summary>
        /// Registers plugin tools into the central registry.
        /// </summary>
        public void RegisterPlugin(IAgentPlugin plugin)
        {
            if (plugin == null)
            {
                log.Warning(LOG_CAT, "Attempted to register null plugin");
                return;
            }

            // Plugin tools overwrite any existing tool with the same name, and that name becomes
            // owned by this plugin.
            foreach (var tool in plugin.GetTools())
            {
                _tools[tool.Name] = tool;
                _toolPluginIds[tool.Name] = plugin.PluginId;
                // Creates the plugin's name set on first sight, so repeated registration of a
                // plugin extends one set.
                if (!_pluginToolsByPluginId.TryGetValue(plugin.PluginId, out var names))
                {
                    names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _pluginToolsByPluginId[plugin.PluginId] = names;
                }
                names.Add(tool.Name);
                log.Debug(LOG_CAT, $"Registered plugin tool: {tool.Name} (plugin={plugin.PluginId})");
            }

            log.Info(LOG_CAT, "Registered plugin: " + plugin.PluginId);
        }

        /// <summary>
        /// Applies plugin enabled/disabled state by toggling all plugin tools as a group.
        /// </summary>
        public void SetPluginToolsEnabled(string pluginId, bool enabled)
        {
            // A blank or unknown plugin id is a no-op, not an error.
            if (string.IsNullOrWhiteSpace(pluginId)) return;
            if (!_pluginToolsByPluginId.TryGetValue(pluginId, out var names))
            {
                log.Debug(LOG_CAT, $"Plugin tool toggle skipped: no tools registered for {pluginId}");
                return;
            }

            // Toggling works by name, so a built-in tool that was replaced by a plugin tool of the
            // same name follows the plugin's state.
            foreach (var name in names)
            {
                if (enabled) _disabledTools.Remove(name);
                else _disabledTools.Add(name);
            }

            log.Info(LOG_CAT, $"Plugin tools enabled={enabled}", $"PluginId={pluginId}");
        }

        /// <summary>
        /// Define a strict allowlist of tool names (and optional prefixes) that can be executed.
        /// Any tool not in this allowlist cannot be executed via ExecuteAsync.
        /// </summary>
        public void SetAllowedTools(IEnumerable<string>? exactToolNames, IEnumerable<string>? toolPrefixes = null)
        {
            // Each call replaces the whole previous policy rather than adding to it.
            _allowedToolNames.Clear();
            _allowedToolPrefixes.Clear();
            
            if (exactToolNames != null)
            {
                foreach (var name in exactToolNames.Where(name => !string.IsNullOrWhiteSpace(name)))
                {
                    _allowedToolNames.Add(name);
                }
            }

            if (toolPrefixes != null)
            {
                foreach (var prefix in toolPrefixes.Where(prefix => !string.IsNullOrWhiteSpace(prefix)))
                {
                    _allowedToolPrefixes.Add(prefix);
                }
            }

            // If nothing non-blank was passed, the policy becomes unrestricted. For example, an
            // empty list behaves like ClearAllowedTools.
            _restrictToAllowedTools = _allowedToolNames.Count > 0 || _allowedToolPrefixes.Count > 0;
            log.Info(LOG_CAT, "Allowed tool policy updated", $"Exact={_allowedToolNames.Count}, Prefixes={_allowedToolPrefixes.Count}, Restricted={_restrictToAllowedTools}");
        }

        /// <summary>
        /// Clears the allowlist and allows all registered tools (legacy behavior).
        /// </summary>
        public void ClearAllowedTools()
        {
            _allowedToolNames.Clear();
            _allowedToolPrefixes.Clear();
            _restrictToAllowedTools = false;
            log.Info(LOG_CAT, "Allowed tool policy cleared");
        }

        /// <summary>
        /// Dynamically register a tool
        /// </summary>
        public void Register(IAgentTool tool)
        {
            if (tool == null)
            {
                log.Warning(LOG_CAT, "Attempted to register null tool");
                return;
            }
            
            _tools[tool.Name] = tool;
            log.Debug(LOG_CAT, "Registered tool: " + tool.Name);
        }

        /// <summary>
        /// Execute a tool (legacy string-based API).
        /// </summary>
        public Task<string> ExecuteAsync(string toolName, Dictionary<string, object> arguments)
        {
            return ExecuteAsync(toolName, arguments, CancellationToken.None);
        }

        /// <summary>
        /// Execute a tool with cancellation support.
        /// </summary>
        public async Task<string> ExecuteAsync(string toolName, Dictionary<string, object> arguments, CancellationToken cancellationToken)
        {
            // Counted before any validation, so blank, disabled and unknown names all add to the
            // total.
            TotalExecutions++;
            var startTime = DateTime.Now;

            if (string.IsNullOrWhiteSpace(toolName))
            {
                log.Error(LOG_CAT, "ExecuteAsync called with empty tool name");
                FailedExecutions++;
                return "Error: Tool name is required";
            }

            // Track usage count
            _toolUsageCounts.TryGetValue(toolName, out var currentCount);
            // Usage is recorded even for disabled or unknown names, and this dictionary uses the
            // default case-sensitive comparer, so "writefile" and "WriteFile" are counted
            // separately.
            _toolUsageCounts[toolName] = currentCount + 1;

            // Check if tool is enabled in current mode (Exploration vs Execution)
            if (!IsToolEnabled(toolName))
            {
                // The enabled check runs before the existence check, so an unknown name under a
                // restricting allowlist is reported as disabled; the suggested list contains only
                // enabled tools.
                FailedExecutions++;
                log.Warning(LOG_CAT, "Tool is disabled", "Tool=" + toolName);

                var availableTools = string.Join(", ", this.GetAllTools().Select(t => t.Name));
                return "Error: Tool '" + toolName + "' is disabled in the current mode. Use only available tools: " + availableTools;
            }

            // Check if tool exists
            if (!_tools.TryGetValue(toolName, out var tool))
            {
                log.Error(LOG_CAT, "Tool not found: " + toolName);
                FailedExecutions++;
                // This list shows every registered key, including disabled ones.
                return "Error: Tool '" + toolName + "' not found. Available tools: " + string.Join(", ", this._tools.Keys);
            }

            // Execute the tool
            log.Debug(LOG_CAT, "Executing tool: " + toolName, $"Args={arguments?.Count ?? 0}");
            
            try
            {
                // A token already cancelled is caught below and returned as the cancellation
                // message, without the tool being invoked.
                cancellationToken.ThrowIfCancellationRequested();
                // Null arguments become an empty dictionary, so tools always receive a non-null
                // dictionary.
                var result = await tool.ExecuteAsync(arguments ?? new Dictionary<string, object>(), cancellationToken);
                var elapsed = DateTime.Now - startTime;
                
                SuccessfulExecutions++;
                log.Info(LOG_CAT, "Tool executed successfully", $"Tool={toolName}, Elapsed={elapsed.TotalMilliseconds:F0}ms, ResultLen={result?.Length ?? 0}");

                // A null tool result is returned as an empty string and still counts as a success.
                return result ?? "";
            }
            catch (OperationCanceledException)
            {
                // Cancellation raised inside the tool lands here too and is reported as a failure,
                // not rethrown.
                var elapsed = DateTime.Now - startTime;
                FailedExecutions++;
                log.Warning(LOG_CAT, "Tool execution cancelled", $"Tool={toolName}, Elapsed={elapsed.TotalMilliseconds:F0}ms");
                return "Error: Tool execution cancelled";
            }
            catch (Exception ex)
            {
                var elapsed = DateTime.Now - startTime;
                FailedExecutions++;
                log.Error(LOG_CAT, "Tool execution failed: " + toolName, ex, $"Elapsed={elapsed.TotalMilliseconds:F0}ms");
                // Any other exception is reduced to its message, so callers must check for the
                // "Error:" prefix instead of catching.
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Check if a tool requires user approval before execution
        /// </summary>
        public bool RequiresApproval(string? toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName)) return false;
            // Disabled and unknown tools report false.
            return IsToolEnabled(toolName) && _tools.TryGetValue(toolName, out var tool) && tool.RequiresApproval;
        }

        /// <summary>
        /// Get list of available tools
        /// </summary>
        public IEnumerable<ToolInfo> GetAllTools()
        {
            // Evaluated lazily, so the result reflects the enabled state at the time it is
            // enumerated, not at the time of the call.
            return _tools.Values.Where(t => IsToolEnabled(t.Name)).Select(t => new ToolInfo
            {
                Name = t.Name,
                Description = t.Description,
                RequiresApproval = t.RequiresApproval
            });
        }

        /// <summary>
        /// Check if a tool is registered
        /// </summary>
        public bool HasTool(string? name)
        {
            // True only for a tool that is both registered and currently enabled.
            return !string.IsNullOrWhiteSpace(name) && _tools.ContainsKey(name) && IsToolEnabled(name);
        }

        /// <summary>
        /// Get tool execution statistics.
        /// </summary>
        public string GetStats()
        {
            return $"Total: {TotalExecutions}, Success: {SuccessfulExecutions}, Failed: {FailedExecutions}";
        }

        /// <summary>
        /// Get usage counts for each tool (for Artifacts display).
        /// </summary>
        public Dictionary<string, int> GetUsageCounts()
        {
            // Returns a copy, so callers cannot change the internal counts.
            return new Dictionary<string, int>(_toolUsageCounts);
        }
    }

    /// <summary>
    /// Final answer tool - signals task completion
    /// </summary>
    public class FinalAnswerTool : IAgentTool
    {
        private readonly LogService log = LogService.Instance;

        public string Name => "FinalAnswer";
        public string Description => "Submit the final answer to the user's task. Args: answer (string)";
        public bool RequiresApproval => false;

        public Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            // A missing "answer" key gives "Task completed"; a key whose value is null also ends
            // as "Task completed" through the fallback on return.
            var answer = arguments.TryGetValue("answer", out var ans) ? ans?.ToString() : "Task completed";
            // The log preview takes at most the first 50 characters, and the Min guard keeps
            // shorter answers from throwing.
            log.Debug("ToolSystem", "FinalAnswer", $"Answer={answer?.Substring(0, Math.Min(answer?.Length ?? 0, 50))}...");
            return Task.FromResult(answer ?? "Task completed");
        }
    }

    /// <summary>
    /// File writer tool with path validation for workspace security
    /// </summary>
    public class FileWriterTool : IAgentTool
    {
        private readonly string _basePath;
        private readonly LogService log = LogService.Instance;

        public FileWriterTool(string basePath)
        {
            _basePath = basePath ?? throw new ArgumentNullException(nameof(basePath));
        }
        
        public string Name => "WriteFile";
        public string Description => "Write content to a file. Args: path (string), content (string)";
        public bool RequiresApproval => true;

        public async Task<string> ExecuteAsync(Dictionary<string, object> arguments, CancellationToken cancellationToken = default)
        {
            // The path must be present and non-null, while content only has to be present; a null
            // content value is written as an empty file.
            if (!arguments.TryGetValue("path", out var pathObj) || pathObj == null)
            {
                log.Warning("ToolSystem", "WriteFile: 'path' argument missing");
                return "Error: 'path' argument required";
            }

            if (!arguments.TryGetValue("content", out var contentObj))
            {
                log.Warning("ToolSystem", "WriteFile: 'content' argument missing");
                return "Error: 'content' argument required";
            }

            var path = pathObj.ToString() ?? "";
            var content = contentObj?.ToString() ?? "";

            // SECURITY: Validate and resolve path within workspace
            var fullPath = Path.GetFullPath(Path.Combine(_basePath, path));
            // Normalizes the base the same way as the target so both can be compared as absolute
            // paths.
            var baseFullPath = Path.GetFullPath(Path.Combine(_basePath, "."));
            // The trailing separator stops a sibling directory such as "ZalvoTo2" from
            // matching the prefix "ZalvoTo". The workspace root itself fails the check and
            // cannot be written as a file.
            var basePrefix = baseFullPath.EndsWith(Path.DirectorySeparatorChar) ? baseFullPath : baseFullPath + Path.DirectorySeparatorChar;
            // Path.Combine returns a rooted argument unchanged, so absolute paths are checked too.
            // For a base of /home/u/ZalvoTo, "../x.txt" resolves to /home/u/x.txt and is rejected.
            // The comparison ignores case.
            if (!fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            {
                log.Warning("ToolSystem", "WriteFile: Path outside workspace", "Path=" + path);
                return "Error: Path must be within workspace";
            }

            try
            {
                // Missing parent folders inside the workspace are created before writing.
                var directory = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // An existing file is overwritten; cancellation or I/O errors are caught below and
                // returned as text.
                await File.WriteAllTextAsync(fullPath, content, cancellationToken);
                log.Info("ToolSystem", "File written: " + path, $"Size={content.Length} bytes");
                return $"File written: {path} ({content.Length} bytes)";
            }
            catch (Exception ex)
            {
                log.Error("ToolSystem", "WriteFile failed", ex, "Path=" + path);
                return $"Error writing file: {ex.Message}";
            }
        }
    }
}
