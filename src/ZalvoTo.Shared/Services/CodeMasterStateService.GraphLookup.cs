/*
 * Holds the Code Master canvas's node list and the project-graph lookup tables behind one `_lock`,
 * plus helpers that normalize paths, symbol keys and member names so graph nodes, changed files
 * and canvas nodes can be matched. Each mutating method changes `_allNodes` or `_selectedNode`
 * inside the lock, re-points `_selectedNode` when the edited node is selected, and then raises
 * `OnChange` through `NotifyStateChanged` after the lock is released. `RebuildGraphLookupLocked`
 * fills three tables from a `ProjectSymbolIndex`: file path to node id, composite symbol key to
 * node id, and file path to class-like nodes. Path helpers strip a `file:` prefix, turn
 * backslashes into slashes and collapse doubled slashes, so matching compares like with like. JS
 * interop is used for console logging and for the canvas selection highlight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ZalvoTo.Core.Models;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services
{
    /// <summary>
    /// Manages the state of the Code Master feature, interacting with JS only when necessary.
    /// </summary>
    public partial class CodeMasterStateService
    {
        private static readonly TimeSpan SymbolRefreshDebounceWindow = TimeSpan.FromMilliseconds(350);
        private static readonly TimeSpan DuplicateAiRefreshCooldown = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Case-insensitive property matching lets graph JSON bind to the model properties whether
        /// its names are camelCase or PascalCase.
        /// </summary>
        private static readonly JsonSerializerOptions _graphJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Builds evidence with the path copied into both `FilePath` and `File`, and the reason
        /// into both `Reason` and `Note`, then runs it through `NormalizeAiEvidence`.
        /// </summary>
        private static AiEvidence CreateNormalizedEvidence(
            string id,
            string kind,
            string? filePath,
            int startLine,
            int endLine,
            string? reason)
        {
            return NormalizeAiEvidence(new AiEvidence
            {
                Id = id,
                Kind = kind,
                FilePath = filePath,
                File = filePath,
                StartLine = startLine,
                EndLine = endLine,
                Reason = reason,
                Note = reason,
                Range = BuildSourceRange(startLine, 1, endLine, 1)
            });
        }

        /// <summary>
        /// Returns an empty string when there is no event or no path, so callers can treat empty as
        /// "no summary".
        /// </summary>
        private static string BuildHeuristicChangeSummary(BridgeEvent? bridgeEvent)
        {
            if (bridgeEvent == null || string.IsNullOrWhiteSpace(bridgeEvent.Path))
                return string.Empty;

            var change = string.IsNullOrWhiteSpace(bridgeEvent.ChangeType) ? "change" : bridgeEvent.ChangeType;
            var normalizedPath = bridgeEvent.Path.Replace('\\', '/').Trim();
            // For example, `src\App\Foo.cs` becomes `src/App/Foo.cs` with first segment `src`. The
            // `core` fallback applies only when the path splits into no segments, such as `///`.
            var firstSegment = normalizedPath.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "core";

            // Builds a one-line Korean summary that names the area, the path and the change type,
            // and recommends checking related types and dependencies.
            return $"{firstSegment} 영역 파일 `{normalizedPath}`에서 `{change}` 발생. 관련 타입/의존 영향 점검 권장.";
        }

        /// <summary>
        /// Clears graph lookup tables. Caller must hold _lock.
        /// </summary>
        private void ClearGraphLookupLocked()
        {
            // All three tables are cleared together so they never mix entries from different
            // indexes.
            _fileGraphNodeIds.Clear();
            _symbolGraphNodeIds.Clear();
            _classGraphNodesByFile.Clear();
        }

        /// <summary>
        /// Rebuilds exact-match lookup tables for file and symbol graph nodes.
        /// Caller must hold _lock.
        /// </summary>
        private void RebuildGraphLookupLocked(ProjectSymbolIndex? index)
        {
            // Clearing first means a null or empty index leaves the tables empty rather than
            // holding stale entries.
            ClearGraphLookupLocked();

            if (index?.Nodes == null || index.Nodes.Count == 0)
                return;

            foreach (var graphNode in index.Nodes)
            {
                // The `?.` also skips null nodes, so nodes without an id never reach the tables.
                if (string.IsNullOrWhiteSpace(graphNode?.Id))
                    continue;

                // The kind is trimmed and lowercased so `File` and ` CLASS ` compare equal to the
                // lowercase literals below.
                var kind = (graphNode.Kind ?? string.Empty).Trim().ToLowerInvariant();
                var normalizedPath = NormalizeGraphPath(ResolveGraphNodeFilePath(graphNode));

                if (kind == "file" && !string.IsNullOrWhiteSpace(normalizedPath))
                {
                    // When several file nodes share a path, the last one in the index wins.
                    _fileGraphNodeIds[normalizedPath] = graphNode.Id;
                }

                if (!string.IsNullOrWhiteSpace(normalizedPath)
                    && !string.IsNullOrWhiteSpace(graphNode.SymbolName)
                    && !string.IsNullOrWhiteSpace(graphNode.SymbolKind))
                {
                    // The key uses `SymbolKind`, while the class bucket below uses `Kind`. Example
                    // key: `src/A.cs|class|Foo|12`. A line of 0 or below is clamped to 1.
                    var key = BuildGraphSymbolKey(normalizedPath, graphNode.SymbolKind, graphNode.SymbolName, Math.Max(1, graphNode.Line));
                    _symbolGraphNodeIds[key] = graphNode.Id;
                }

                // Class-like nodes are grouped per file so all types declared in one file can be
                // fetched with a single lookup.
                if (IsClassLikeKind(kind) && !string.IsNullOrWhiteSpace(normalizedPath))
                {
                    if (!_classGraphNodesByFile.TryGetValue(normalizedPath, out var bucket))
                    {
                        bucket = new List<ProjectGraphNode>();
                        _classGraphNodesByFile[normalizedPath] = bucket;
                    }

                    bucket.Add(graphNode);
                }
            }
        }

        private static string NormalizeGraphPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            var normalized = path.Trim().Replace('\\', '/');
            // The prefix check ignores case, so `FILE:src/a.cs` becomes `src/a.cs`.
            if (normalized.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("file:".Length);
            }

            // This repeats until no `//` remains, because one pass over `a////b` gives `a//b` and
            // the next gives `a/b`.
            while (normalized.Contains("//", StringComparison.Ordinal))
            {
                normalized = normalized.Replace("//", "/");
            }

            // A second trim removes spaces that were exposed once the prefix was stripped, as in
            // `file: x`.
            return normalized.Trim();
        }

        /// <summary>
        /// On failure the output is `DateTime.MinValue` and the result is false. Parsing uses the
        /// current culture, and any non-UTC kind, Unspecified included, is converted as if it were
        /// local time.
        /// </summary>
        private static bool TryParseBridgeTimestampUtc(string? timestamp, out DateTime utcTimestamp)
        {
            utcTimestamp = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(timestamp))
                return false;

            if (!DateTime.TryParse(timestamp, out var parsed))
                return false;

            utcTimestamp = parsed.Kind == DateTimeKind.Utc
                ? parsed
                : parsed.ToUniversalTime();
            return true;
        }

        /// <summary>
        /// Produces every spelling under which a changed path might appear in the graph, in a
        /// case-insensitive set so spellings that differ only in case collapse. A blank path gives
        /// an empty set.
        /// </summary>
        private static IEnumerable<string> ExpandChangePathCandidates(string? rawPath, string? projectRootPath)
        {
            var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var normalized = NormalizeGraphPath(rawPath);
            if (string.IsNullOrWhiteSpace(normalized))
                return candidates;

            candidates.Add(normalized);

            // This removes every leading `.` and `/`, so both `./x` and `../x` give `x`.
            var relative = normalized.TrimStart('.', '/');
            if (!string.IsNullOrWhiteSpace(relative))
                candidates.Add(relative);

            var normalizedRoot = NormalizeGraphPath(projectRootPath);
            if (!string.IsNullOrWhiteSpace(normalizedRoot))
            {
                // With root `C:/proj`, the path `C:/proj/src/A.cs` adds `src/A.cs`. A relative
                // `./src/A.cs` instead adds `src/A.cs` and `C:/proj/src/A.cs`.
                if (normalized.StartsWith(normalizedRoot + "/", StringComparison.OrdinalIgnoreCase))
                {
                    var strippedRoot = normalized.Substring(normalizedRoot.Length + 1);
                    candidates.Add(strippedRoot);
                }
                else if (!Path.IsPathRooted(normalized))
                {
                    candidates.Add(normalizedRoot + "/" + relative);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Matches when the paths are equal ignoring case, or when one is a whole-segment suffix of
        /// the other. `C:/proj/src/A.cs` matches `src/A.cs`, but `src/BA.cs` does not match `A.cs`
        /// because the slash is required. A blank side never matches.
        /// </summary>
        private static bool GraphPathMatches(string? graphPath, string? changedPath)
        {
            var left = NormalizeGraphPath(graphPath);
            var right = NormalizeGraphPath(changedPath);

            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
                return false;

            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                return true;

            return left.EndsWith("/" + right, StringComparison.OrdinalIgnoreCase)
                || right.EndsWith("/" + left, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The kind is lowercased but the name keeps its case, and the line is clamped to 1, so a
        /// lookup gives the same key as the table built above only when it passes the same file,
        /// kind, name and line.
        /// </summary>
        private static string BuildGraphSymbolKey(string filePath, string kind, string name, int line)
        {
            return $"{NormalizeGraphPath(filePath)}|{kind.Trim().ToLowerInvariant()}|{name.Trim()}|{Math.Max(1, line)}";
        }

        /// <summary>
        /// Expects a kind that is already lowercased; `Class` returns false.
        /// </summary>
        private static bool IsClassLikeKind(string kind)
        {
            return kind == "class"
                || kind == "interface"
                || kind == "struct"
                || kind == "enum"
                || kind == "trait";
        }

        /// <summary>
        /// Properties count as method-like alongside methods, functions and constructors.
        /// </summary>
        private static bool IsMethodLikeKind(string kind)
        {
            return kind == "method"
                || kind == "function"
                || kind == "constructor"
                || kind == "property";
        }

        private static string NormalizeMemberName(string? raw)
        {
            var value = (raw ?? string.Empty).Trim();
            // Only a single empty `()` suffix is removed: `Run()` becomes `Run`, while `Run(int)`
            // stays as it is.
            if (value.EndsWith("()", StringComparison.Ordinal))
                value = value.Substring(0, value.Length - 2);
            return value;
        }

        private static bool MemberNameMatches(string? memberDisplay, string? symbolName)
        {
            var left = NormalizeMemberName(memberDisplay);
            var right = NormalizeMemberName(symbolName);
            // After normalization the comparison is ordinal and case-sensitive, so `run` does not
            // match `Run`.
            return string.Equals(left, right, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tries `FilePath` first, then a `file:`-prefixed `FileId`, then a `file:`-prefixed `Id`.
        /// It returns an empty string when none applies, and the table builder treats that as "no
        /// file".
        /// </summary>
        private static string ResolveGraphNodeFilePath(ProjectGraphNode node)
        {
            if (!string.IsNullOrWhiteSpace(node.FilePath))
                return node.FilePath;

            if (!string.IsNullOrWhiteSpace(node.FileId) && node.FileId.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                return node.FileId.Substring("file:".Length);

            if (!string.IsNullOrWhiteSpace(node.Id) && node.Id.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                return node.Id.Substring("file:".Length);

            return string.Empty;
        }

        /// <summary>
        /// Counts nested children recursively; two top-level symbols with one child each give 4.
        /// </summary>
        private static int CountSymbols(List<SymbolInfo>? symbols)
        {
            if (symbols == null || symbols.Count == 0)
                return 0;

            var total = 0;
            foreach (var symbol in symbols)
            {
                total++;
                total += CountSymbols(symbol.Children);
            }

            return total;
        }

        internal static string BuildScopeGlob(string scope)
        {
            var normalized = NormalizeGraphPath(scope).Trim('/');
            if (string.IsNullOrWhiteSpace(normalized))
                return "src/*";
            return normalized + "/*";
        }

        /// <summary>
        /// Skips blank and noise tokens. Duplicates are found by a case-insensitive linear scan,
        /// and the first casing seen is kept.
        /// </summary>
        private static void AddHeuristicKeyword(string token, ref HeuristicContext context)
        {
            var normalized = (token ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            if (IsHeuristicNoiseText(normalized))
                return;

            if (!context.keywords.Contains(normalized, StringComparer.OrdinalIgnoreCase))
                context.keywords.Add(normalized);
        }

        /// <summary>
        /// Finds or creates a canvas note for a project symbol, identified by four metadata
        /// entries. File and kind compare ignoring case; name and line compare exactly. The path is
        /// only slash-converted and trimmed here, not passed through `NormalizeGraphPath`.
        /// </summary>
        public Guid EnsureProjectSymbolNode(string filePath, string symbolName, string kind, int line)
        {
            var normalizedPath = string.IsNullOrWhiteSpace(filePath) ? "(unknown)" : filePath.Replace('\\', '/').Trim();
            var normalizedName = string.IsNullOrWhiteSpace(symbolName) ? "(anonymous)" : symbolName.Trim();
            var normalizedKind = string.IsNullOrWhiteSpace(kind) ? "symbol" : kind.Trim().ToLowerInvariant();
            var normalizedLine = Math.Max(1, line);
            var lineText = normalizedLine.ToString();
            Guid nodeId;
            var shouldNotify = false;

            lock (_lock)
            {
                var existing = _allNodes.FirstOrDefault(n =>
                    n.Metadata.TryGetValue("ProjectSymbolFile", out var existingFile) &&
                    n.Metadata.TryGetValue("ProjectSymbolName", out var existingName) &&
                    n.Metadata.TryGetValue("ProjectSymbolKind", out var existingKind) &&
                    n.Metadata.TryGetValue("ProjectSymbolLine", out var existingLine) &&
                    string.Equals(existingFile, normalizedPath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existingName, normalizedName, StringComparison.Ordinal) &&
                    string.Equals(existingKind, normalizedKind, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existingLine, lineText, StringComparison.Ordinal));

                if (existing != null)
                {
                    nodeId = existing.Id;
                }
                else
                {
                    // New symbol notes are laid out in a 4-column grid that grows upward. Ordinal
                    // 5 gives column 1, row 1, which places the note at X 680, Y -300.
                    var ordinal = _allNodes.Count(n => n.Metadata.ContainsKey("ProjectSymbolFile"));
                    var cols = 4;
                    var col = ordinal % cols;
                    var row = ordinal / cols;
                    var node = new NodeModel
                    {
                        ContentType = "note",
                        Prompt = normalizedKind + " · " + normalizedName,
                        Response = normalizedPath + "\nline " + normalizedLine,
                        IsLoading = false,
                        PositionX = 240 + (col * 440),
                        PositionY = -80 - (row * 220),
                        PositionZ = 0,
                        Width = 360,
                        Height = 180
                    };
                    node.Metadata["ProjectSymbolFile"] = normalizedPath;
                    node.Metadata["ProjectSymbolName"] = normalizedName;
                    node.Metadata["ProjectSymbolKind"] = normalizedKind;
                    node.Metadata["ProjectSymbolLine"] = lineText;
                    _allNodes.Add(node);
                    nodeId = node.Id;
                    shouldNotify = true;
                }
            }

            // Listeners are notified only when a note was created, and the call happens outside
            // the lock.
            if (shouldNotify)
                NotifyStateChanged();
            return nodeId;
        }

        /// <summary>
        /// Carries the provider, endpoint, key and model resolved for an AI request, with optional
        /// error text and reasoning-effort values.
        /// </summary>
        private sealed record ResolvedAiConfig(
            AiProvider Provider,
            string ApiUrl,
            string ApiKey,
            string? Model,
            string? Error = null,
            string? ReasoningEffort = null);

        /// <summary>
        /// Places the new note 150–350 to the right of and 50–150 above the last node, or at the
        /// origin on an empty canvas. It is added with `IsLoading` set and shown before the AI
        /// request starts.
        /// </summary>
        public async Task AddNodeFromPrompt(string prompt)
        {
            await LogToConsole($"Adding new prompt node: '{prompt}'");
            var random = new Random();

            double newPositionX = 0;
            double newPositionY = 0;

            lock (_lock)
            {
                if (_allNodes.Any())
                {
                    var lastNode = _allNodes.Last();
                    newPositionX = lastNode.PositionX + (random.NextDouble() * 200 + 150);
                    newPositionY = lastNode.PositionY - (random.NextDouble() * 100 + 50);
                }
            }

            var newNode = new NodeModel
            {
                ContentType = "note",
                Prompt = prompt,
                IsLoading = true,
                PositionX = newPositionX,
                PositionY = newPositionY
            };

            lock (_lock)
            {
                _allNodes.Add(newNode);
            }
            NotifyStateChanged();

            // --- Backend API Call ---
            await SendPromptToAiAsync(newNode.Id, prompt);
        }

        /// <summary>
        /// Every message is prefixed with the service name to tell it apart in the browser console.
        /// </summary>
        private async Task LogToConsole(string message)
        {
            await _jsRuntime.InvokeVoidAsync("console.log", $"[CodeMasterStateService] {message}");
        }

        /// <summary>
        /// An id that is not in `_allNodes` leaves the selection null. The clone is taken inside
        /// the lock, so the JS call works on a snapshot, and JS receives both the old and the new
        /// id.
        /// </summary>
        public void SelectNode(Guid? nodeId)
        {
            Guid? oldNodeId;
            NodeModel? selected;
            string message;
            
            lock (_lock)
            {
                oldNodeId = _selectedNode?.Id;
                
                if (nodeId == null)
                {
                    _selectedNode = null;
                    message = "Node selection cleared.";
                }
                else
                {
                    _selectedNode = _allNodes.FirstOrDefault(n => n.Id == nodeId);
                    message = $"Node selected: {_selectedNode?.Id}";
                }

                selected = _selectedNode?.Clone();
            }

            // The log call is not awaited, so the method continues before the message is written.
            LogToConsole(message);

            // Fire and forget JS call
            _ = _jsRuntime.InvokeVoidAsync("codeMaster.updateNodeSelection", oldNodeId?.ToString(), selected != null ? selected.Id.ToString() : null);
            NotifyStateChanged();
        }

        private void NotifyStateChanged()
        {
            OnChange?.Invoke();
        }

        /// <summary>
        /// An unknown id returns without notifying anyone.
        /// </summary>
        public void DeleteNode(Guid nodeId)
        {
            NodeModel node;
            bool shouldClearSelection = false;

            lock (_lock)
            {
                node = _allNodes.FirstOrDefault(n => n.Id == nodeId);
                if (node is null)
                {
                    return;
                }

                _allNodes.Remove(node);

                if (_selectedNode?.Id == nodeId)
                {
                    _selectedNode = null;
                    shouldClearSelection = true;
                }
            }

            LogToConsole($"Node removed from state: {nodeId}");

            // When the removed node was selected, `SelectNode(null)` sends the JS selection update
            // and notifies listeners; otherwise only listeners are notified.
            if (shouldClearSelection)
            {
                SelectNode(null);
            }
            else
            {
                NotifyStateChanged();
            }
        }

        /// <summary>
        /// Incoming nodes are cloned so callers cannot mutate stored state. A null sequence and
        /// null items are ignored, and ids already present are skipped, including repeats within
        /// the same batch.
        /// </summary>
        public void AddNodes(IEnumerable<NodeModel> nodes)
        {
            var incomingNodes = (nodes ?? Array.Empty<NodeModel>())
                .Where(node => node != null)
                .Select(node => node.Clone())
                .ToList();

            if (incomingNodes.Count == 0)
                return;

            lock (_lock)
            {
                foreach (var node in incomingNodes)
                {
                    if (_allNodes.All(existing => existing.Id != node.Id))
                        _allNodes.Add(node);
                }
            }

            NotifyStateChanged();
        }

        /// <summary>
        /// Stores a clone at the same list position. Returns false for null input or an unknown id.
        /// </summary>
        public bool ReplaceNode(NodeModel? updatedNode)
        {
            if (updatedNode == null)
                return false;

            var replacement = updatedNode.Clone();
            var notify = false;

            lock (_lock)
            {
                var index = _allNodes.FindIndex(node => node.Id == replacement.Id);
                if (index < 0)
                    return false;

                _allNodes[index] = replacement;

                if (_selectedNode?.Id == replacement.Id)
                    _selectedNode = replacement;

                notify = true;
            }

            if (notify)
                NotifyStateChanged();

            return notify;
        }

        /// <summary>
        /// Applies only to memo nodes. A null title or content counts as empty. When nothing
        /// changes it returns false and skips notification. The node is edited in place, and the
        /// selection gets a clone.
        /// </summary>
        public bool UpdateMemoNodeFields(Guid nodeId, string? title, string? content)
        {
            NodeModel? updated = null;

            lock (_lock)
            {
                var node = _allNodes.FirstOrDefault(n => n.Id == nodeId);
                if (node == null || !string.Equals(node.ContentType, "memo", StringComparison.OrdinalIgnoreCase))
                    return false;

                var nextPrompt = title ?? string.Empty;
                var nextContent = content ?? string.Empty;

                if (string.Equals(node.Prompt ?? string.Empty, nextPrompt, StringComparison.Ordinal)
                    && string.Equals(node.Response ?? string.Empty, nextContent, StringComparison.Ordinal))
                {
                    return false;
                }

                node.Prompt = nextPrompt;
                node.Response = nextContent;
                node.UpdatedAt = DateTime.UtcNow;
                node.IsLoading = false;
                updated = node.Clone();

                if (_selectedNode?.Id == node.Id)
                    _selectedNode = updated;
            }

            if (updated == null)
                return false;

            NotifyStateChanged();
            return true;
        }

        public bool UpdateNodeSize(Guid nodeId, double width, double height)
        {
            NodeModel? updated = null;
            lock (_lock)
            {
                var node = _allNodes.FirstOrDefault(n => n.Id == nodeId);
                if (node == null)
                    return false;

                // Sizes are clamped to a minimum of 120, so a width of 80 becomes 120. Changes
                // smaller than 0.01 count as no change.
                var nextWidth = Math.Max(120, width);
                var nextHeight = Math.Max(120, height);
                if (Math.Abs(node.Width - nextWidth) < 0.01 && Math.Abs(node.Height - nextHeight) < 0.01)
                    return false;

                // Stored sizes are rounded to whole numbers, so 300.4 becomes 300.
                node.Width = (int)Math.Round(nextWidth);
                node.Height = (int)Math.Round(nextHeight);
                node.UpdatedAt = DateTime.UtcNow;
                updated = node.Clone();

                if (_selectedNode?.Id == node.Id)
                    _selectedNode = updated;
            }

            if (updated == null)
                return false;

            NotifyStateChanged();
            return true;
        }

        /// <summary>
        /// A blank key is rejected. A null value removes the key, and an identical value returns
        /// false without notifying. A null `Metadata` dictionary is created on demand.
        /// </summary>
        public bool UpdateNodeMetadata(Guid nodeId, string key, string? value)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            var changed = false;

            lock (_lock)
            {
                var node = _allNodes.FirstOrDefault(n => n.Id == nodeId);
                if (node == null)
                    return false;

                node.Metadata ??= new Dictionary<string, string>();

                var existing = node.Metadata.TryGetValue(key, out var current) ? current : null;
                if (string.Equals(existing, value, StringComparison.Ordinal))
                    return false;

                if (value == null)
                    node.Metadata.Remove(key);
                else
                    node.Metadata[key] = value;

                node.UpdatedAt = DateTime.UtcNow;
                if (_selectedNode?.Id == node.Id)
                    _selectedNode = node.Clone();

                changed = true;
            }

            if (changed)
                NotifyStateChanged();

            return changed;
        }
    }
}
