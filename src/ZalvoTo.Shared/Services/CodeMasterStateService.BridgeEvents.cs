/*
 * Processes events pushed over the bridge and answers queries about recent changes and graph
 * nodes. Every event except GraphDelta is added to the front of a change feed capped at 300
 * entries. File changes queue a symbol refresh, and graph deltas go to subscribers. AI annotation
 * deltas are merged into a shared snapshot and then saved to browser storage under a SHA-256 graph
 * fingerprint. The feed, snapshot and lookup maps are read and written under _projectLock, and the
 * query methods read the feed that the handler fills.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Kernel;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

public partial class CodeMasterStateService
{
    /// <summary>
    /// Counts feed events per path inside the time window, then returns the project files that have
    /// a count, most-changed first with ties broken by path. For counts a.cs=3, b.cs=3, c.cs=1 and
    /// take=2 the result is a.cs, b.cs. A take of zero or less still yields one file.
    /// </summary>
    public IReadOnlyList<ProjectFileSymbolInfo> GetTopChangedFiles(TimeSpan window, int take = 5)
    {
        // The comparison below uses >=, so an event stamped exactly at the threshold still counts.
        var threshold = DateTime.UtcNow - window;
        Dictionary<string, int> byPath;

        // The dictionary is built inside the lock, so the later query works on a private copy
        // while the handler may keep inserting.
        lock (_projectLock)
        {
            // Events with blank paths or timestamps that fail to parse are skipped rather than
            // counted.
            byPath = _changeFeed
                .Where(e =>
                    !string.IsNullOrWhiteSpace(e.Path) &&
                    !string.IsNullOrWhiteSpace(e.Timestamp) &&
                    TryParseBridgeTimestampUtc(e.Timestamp, out var eventTime) &&
                    eventTime >= threshold)
                .GroupBy(e => e.Path)
                .ToDictionary(g => g.Key, g => g.Count());
        }

        // Only paths that exactly equal a ProjectFiles path survive, so feed paths absent from
        // that list are dropped.
        return ProjectFiles
            .Where(f => byPath.ContainsKey(f.Path))
            .OrderByDescending(f => byPath[f.Path])
            .ThenBy(f => f.Path)
            .Take(Math.Max(1, take))
            .ToList();
    }

    /// <summary>
    /// Collects every changed path inside the window, expands each into path candidates, and
    /// returns the id of each graph node whose resolved file matches any candidate.
    /// </summary>
    public IReadOnlyList<string> GetRecentlyChangedNodeIds(TimeSpan window)
    {
        var threshold = DateTime.UtcNow - window;

        lock (_projectLock)
        {
            // A missing or empty symbol index or an empty feed short-circuits to an empty array
            // before any path work.
            if (_projectSymbolIndex?.Nodes == null || _projectSymbolIndex.Nodes.Count == 0 || _changeFeed.Count == 0)
            {
                return Array.Empty<string>();
            }

            var rootPath = NormalizeGraphPath(_projectRootPath);
            // Case-insensitive, so the same file reported with different casing is stored once.
            var recentFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in _changeFeed)
            {
                // Null items, blank paths, timestamps that fail to parse and events older than the
                // threshold are all skipped.
                if (item == null ||
                    string.IsNullOrWhiteSpace(item.Path) ||
                    !TryParseBridgeTimestampUtc(item.Timestamp, out var eventTime) ||
                    eventTime < threshold)
                {
                    continue;
                }

                // One change path can yield several candidates relative to the project root, and
                // all non-blank ones are kept for matching.
                foreach (var candidate in ExpandChangePathCandidates(item.Path, rootPath))
                {
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        recentFiles.Add(candidate);
                    }
                }
            }

            if (recentFiles.Count == 0)
            {
                return Array.Empty<string>();
            }

            // Ordinal set, so a node is listed once even when several recent paths match it.
            var nodeIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in _projectSymbolIndex.Nodes)
            {
                if (node == null || string.IsNullOrWhiteSpace(node.Id))
                {
                    continue;
                }

                // Nodes whose file path cannot be resolved are skipped, so file-less nodes never
                // appear in the result.
                var nodePath = NormalizeGraphPath(ResolveGraphNodeFilePath(node));
                if (string.IsNullOrWhiteSpace(nodePath))
                {
                    continue;
                }

                // Each node is tested against every recent path, so the cost grows with nodes
                // times changed paths.
                if (recentFiles.Any(path => GraphPathMatches(nodePath, path)))
                {
                    nodeIds.Add(node.Id);
                }
            }

            // The order follows HashSet enumeration and carries no ranking.
            return nodeIds.ToList();
        }
    }

    /// <summary>
    /// Resolves a symbol to a graph node id in three steps: an exact key of file, kind, name and
    /// line, then a class node in the same file for method-like kinds, then the file node itself.
    /// If none match it returns null.
    /// </summary>
    public string? ResolveGraphNodeId(string filePath, Core.Interfaces.SymbolInfo symbol)
    {
        var normalizedFile = NormalizeGraphPath(filePath);
        // The kind is trimmed and lower-cased before key building, so " Method" and "method"
        // produce the same key.
        var symbolKind = (symbol?.Kind ?? string.Empty).Trim().ToLowerInvariant();
        var symbolName = (symbol?.Name ?? string.Empty).Trim();
        var line = Math.Max(1, symbol?.Line ?? 1);

        lock (_projectLock)
        {
            if (!string.IsNullOrWhiteSpace(symbolName))
            {
                var symbolKey = BuildGraphSymbolKey(normalizedFile, symbolKind, symbolName, line);
                if (_symbolGraphNodeIds.TryGetValue(symbolKey, out var symbolId))
                {
                    return symbolId;
                }
            }

            // For method-like kinds the first class node in the file's list whose members match
            // the name wins, even if a later class also matches.
            if (!string.IsNullOrWhiteSpace(symbolName) &&
                IsMethodLikeKind(symbolKind) &&
                _classGraphNodesByFile.TryGetValue(normalizedFile, out var classNodes))
            {
                foreach (var classNode in classNodes)
                {
                    if (classNode.Members == null)
                    {
                        continue;
                    }

                    if (classNode.Members.Any(member => MemberNameMatches(member, symbolName)))
                    {
                        return classNode.Id;
                    }
                }
            }

            // The file node is the final fallback and is also reached when the symbol or its name
            // is missing.
            if (_fileGraphNodeIds.TryGetValue(normalizedFile, out var fileId))
            {
                return fileId;
            }
        }

        return null;
    }

    /// <summary>
    /// The dispatcher for every bridge event. It enriches and stores change events, queues
    /// refreshes, forwards graph and annotation deltas, and always ends with a state-change
    /// notification.
    /// </summary>
    private void HandleBridgeEvent(BridgeEvent bridgeEvent)
    {
        if (bridgeEvent == null)
        {
            return;
        }

        // GraphDelta events are kept out of the change feed, and all other types, known or not,
        // are stored.
        if (!string.Equals(bridgeEvent.Type, "GraphDelta", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(bridgeEvent.Type, "FileChanged", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(bridgeEvent.Type, "ChangeFeedItem", StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(bridgeEvent.Path))
                {
                    // The heuristic summary becomes the message when none exists, or is appended
                    // after a "[AI] " marker. The event is changed in place before it is stored,
                    // so feed readers see the enriched text.
                    var changeSummary = BuildHeuristicChangeSummary(bridgeEvent);
                    if (!string.IsNullOrWhiteSpace(changeSummary))
                    {
                        bridgeEvent.Message = string.IsNullOrWhiteSpace(bridgeEvent.Message)
                            ? changeSummary
                            : bridgeEvent.Message + "\n[AI] " + changeSummary;
                    }
                }
            }

            lock (_projectLock)
            {
                // The newest event goes to index 0. Once the count passes 300, everything from
                // index 300 onward is trimmed: at 301 entries, one entry is removed from the tail.
                _changeFeed.Insert(0, bridgeEvent);
                if (_changeFeed.Count > 300)
                {
                    _changeFeed.RemoveRange(300, _changeFeed.Count - 300);
                }
            }
        }

        // These type checks compare exactly, unlike the case-insensitive checks above, so only
        // these spellings queue a symbol refresh.
        if (bridgeEvent.Type == "SymbolsUpdated" || bridgeEvent.Type == "FileChanged")
        {
            QueueProjectSymbolsRefresh();
        }

        if (bridgeEvent.Type == "GraphDelta")
        {
            try
            {
                // Only JSON object payloads are deserialized, and other value kinds are passed
                // over without error.
                if (bridgeEvent.Payload.ValueKind == JsonValueKind.Object)
                {
                    var graphDelta = JsonSerializer.Deserialize<ProjectGraphDelta>(bridgeEvent.Payload.GetRawText(), _graphJsonOptions);
                    if (graphDelta != null)
                    {
                        OnProjectGraphDelta?.Invoke(graphDelta);
                    }
                }
            }
            catch
            {
                // Ignore malformed graph payloads and keep UI running.
            }

            // Trigger AI annotation refresh on graph changes
            if (IsAutoAiRefreshEnabled)
            {
                // The returned task is discarded, so the handler does not wait for the annotation
                // refresh.
                _ = RefreshProjectAiAnnotationsAsync(CurrentAiLevel);
            }
        }

        if (bridgeEvent.Type == "AIAnnotationDelta")
        {
            try
            {
                if (bridgeEvent.Payload.ValueKind == JsonValueKind.Object)
                {
                    var annotationDelta = JsonSerializer.Deserialize<ProjectAiAnnotationDelta>(bridgeEvent.Payload.GetRawText(), _graphJsonOptions);
                    // Heuristic deltas are dropped whole: no snapshot change, no cache write and
                    // no event.
                    if (annotationDelta != null && !annotationDelta.IsHeuristic)
                    {
                        ProjectAiAnnotationSnapshot stampedSnapshot;
                        lock (_projectLock)
                        {
                            // Merge rules: the level falls back to the current level and is
                            // normalized, and blank string fields keep their previous values.
                            // Model and Status change only when non-null, while SetupRequired and
                            // IsHeuristic are always overwritten.
                            _aiAnnotationSnapshot.Level = NormalizeAiLevel(string.IsNullOrWhiteSpace(annotationDelta.Level) ? _currentAiLevel : annotationDelta.Level);
                            _aiAnnotationSnapshot.ViewId = string.IsNullOrWhiteSpace(annotationDelta.ViewId) ? _aiAnnotationSnapshot.ViewId : annotationDelta.ViewId;
                            _aiAnnotationSnapshot.SchemaVersion = string.IsNullOrWhiteSpace(annotationDelta.SchemaVersion) ? _aiAnnotationSnapshot.SchemaVersion : annotationDelta.SchemaVersion;
                            _aiAnnotationSnapshot.PromptPackVersion = string.IsNullOrWhiteSpace(annotationDelta.PromptPackVersion) ? _aiAnnotationSnapshot.PromptPackVersion : annotationDelta.PromptPackVersion;
                            _aiAnnotationSnapshot.ContextHash = string.IsNullOrWhiteSpace(annotationDelta.ContextHash) ? _aiAnnotationSnapshot.ContextHash : annotationDelta.ContextHash;
                            _aiAnnotationSnapshot.GeneratedAt = string.IsNullOrWhiteSpace(annotationDelta.GeneratedAt) ? _aiAnnotationSnapshot.GeneratedAt : annotationDelta.GeneratedAt;
                            _aiAnnotationSnapshot.OutputLanguage = string.IsNullOrWhiteSpace(annotationDelta.OutputLanguage) ? _aiAnnotationSnapshot.OutputLanguage : annotationDelta.OutputLanguage;
                            _aiAnnotationSnapshot.Model = annotationDelta.Model ?? _aiAnnotationSnapshot.Model;
                            _aiAnnotationSnapshot.SetupRequired = annotationDelta.SetupRequired;
                            _aiAnnotationSnapshot.Status = annotationDelta.Status ?? _aiAnnotationSnapshot.Status;
                            _aiAnnotationSnapshot.IsHeuristic = annotationDelta.IsHeuristic;

                            if (!string.IsNullOrWhiteSpace(annotationDelta.Narrative))
                            {
                                _aiAnnotationSnapshot.Narrative = annotationDelta.Narrative;
                            }

                            // Key node ids are replaced only by a non-empty list, deduplicated,
                            // and capped at the first 7.
                            if (annotationDelta.KeyNodeIds != null && annotationDelta.KeyNodeIds.Count > 0)
                            {
                                _aiAnnotationSnapshot.KeyNodeIds = annotationDelta.KeyNodeIds
                                    .Distinct(StringComparer.Ordinal)
                                    .Take(7)
                                    .ToList();
                            }

                            if (annotationDelta.FeatureCards != null && annotationDelta.FeatureCards.Count > 0)
                            {
                                // Each card is normalized: null cards are removed and null strings
                                // become empty. Confidence is clamped to 0..1, so 1.4 becomes 1
                                // and -0.2 becomes 0. Highlights and details keep 12 non-blank
                                // entries, and node ids keep 24 distinct entries.
                                _aiAnnotationSnapshot.FeatureCards = annotationDelta.FeatureCards
                                    .Where(card => card != null)
                                    .Select(card => new ProjectAiFeatureCard
                                    {
                                        FeatureId = card.FeatureId ?? string.Empty,
                                        Title = card.Title ?? string.Empty,
                                        ScopePath = card.ScopePath ?? string.Empty,
                                        Summary = card.Summary ?? string.Empty,
                                        Status = card.Status ?? string.Empty,
                                        Icon = card.Icon ?? string.Empty,
                                        Confidence = Math.Max(0, Math.Min(1, card.Confidence)),
                                        Highlights = (card.Highlights ?? new List<string>()).Where(text => !string.IsNullOrWhiteSpace(text)).Take(12).ToList(),
                                        DetailItems = (card.DetailItems ?? new List<string>()).Where(text => !string.IsNullOrWhiteSpace(text)).Take(12).ToList(),
                                        NodeIds = (card.NodeIds ?? new List<string>()).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Take(24).ToList(),
                                        Evidence = (card.Evidence ?? new List<AiEvidence>())
                                            .Take(4)
                                            .Select(NormalizeAiEvidence)
                                            .Where(e => !string.IsNullOrWhiteSpace(ResolveEvidenceFilePath(e)))
                                            .ToList()
                                    })
                                    .ToList();
                            }

                            if (annotationDelta.InsightCards != null && annotationDelta.InsightCards.Count > 0)
                            {
                                _aiAnnotationSnapshot.InsightCards = annotationDelta.InsightCards
                                    .Where(card => card != null)
                                    .Select(CodeMasterInsightCardBuilder.CloneInsightCard)
                                    .ToList();
                            }

                            // Removals are applied before updates, so a node id present in both
                            // lists ends up holding the updated annotation.
                            foreach (var removedNodeId in annotationDelta.RemovedNodeIds ?? new List<string>())
                            {
                                _aiAnnotationByNodeId.Remove(removedNodeId);
                            }

                            foreach (var updated in annotationDelta.UpdatedAnnotations ?? new List<ProjectAiAnnotation>())
                            {
                                if (updated == null || string.IsNullOrWhiteSpace(updated.NodeId))
                                {
                                    continue;
                                }

                                // Each annotation is normalized before storage, and a later entry
                                // for the same node overwrites an earlier one.
                                _aiAnnotationByNodeId[updated.NodeId] = NormalizeAiAnnotation(updated);
                            }

                            // The list is rebuilt from the whole per-node map, so the snapshot
                            // reflects all accumulated annotations and not only this delta.
                            _aiAnnotationSnapshot.Annotations = _aiAnnotationByNodeId.Values.Select(item => item).ToList();
                            // Cloning inside the lock gives the work outside the lock a stable
                            // copy that later deltas cannot change.
                            stampedSnapshot = CloneAiSnapshot(_aiAnnotationSnapshot);
                        }

                        var graphSnapshot = CurrentProjectGraphSnapshot;
                        // Insight cards are built outside the lock from the cloned snapshot, the
                        // current graph and the change feed.
                        var insightCards = CodeMasterInsightCardBuilder.NormalizeOrBuildInsightCards(
                            stampedSnapshot,
                            graphSnapshot,
                            ChangeFeed);

                        // The built cards are cloned separately into the stamped copy, the shared
                        // snapshot and the outgoing delta, so these never share card instances.
                        stampedSnapshot.InsightCards = insightCards
                            .Select(CodeMasterInsightCardBuilder.CloneInsightCard)
                            .ToList();

                        lock (_projectLock)
                        {
                            _aiAnnotationSnapshot.InsightCards = stampedSnapshot.InsightCards
                                .Select(CodeMasterInsightCardBuilder.CloneInsightCard)
                                .ToList();
                        }

                        annotationDelta.InsightCards = stampedSnapshot.InsightCards
                            .Select(CodeMasterInsightCardBuilder.CloneInsightCard)
                            .ToList();

                        // The cache write is not awaited and persists the stamped clone, not the
                        // shared snapshot.
                        _ = SaveAiSnapshotToCacheAsync(graphSnapshot, stampedSnapshot);

                        // Subscribers receive the delta with the rebuilt insight cards in place of
                        // the cards that arrived in the payload.
                        OnProjectAiAnnotationDelta?.Invoke(annotationDelta);
                    }
                }
            }
            catch
            {
                // Ignore malformed AI annotation payloads.
            }
        }

        // Runs for every non-null event, including ignored types and payloads that failed to
        // parse.
        NotifyStateChanged();
    }

    /// <summary>
    /// Trims and lower-cases the level. Any value other than "lite" or "deep", null included,
    /// becomes "standard": " Deep " gives "deep" and "max" gives "standard".
    /// </summary>
    private static string NormalizeAiLevel(string level)
    {
        return (level ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "lite" => "lite",
            "deep" => "deep",
            _ => "standard"
        };
    }

    /// <summary>
    /// Picks the primary request timeout by normalized level, with a separate table for local CLI
    /// providers. Local CLI "lite" uses a literal 60,000 ms, and every other case reads a constant.
    /// </summary>
    private static int GetPrimaryAiRequestTimeoutMs(string level, AiProvider provider)
    {
        if (provider.IsLocalCliProvider())
        {
            return NormalizeAiLevel(level) switch
            {
                "lite" => 60_000,
                "deep" => PrimaryAiRequestTimeoutCodexDeepMs,
                _ => PrimaryAiRequestTimeoutCodexStandardMs
            };
        }

        return NormalizeAiLevel(level) switch
        {
            "lite" => PrimaryAiRequestTimeoutLiteMs,
            "deep" => PrimaryAiRequestTimeoutDeepMs,
            _ => PrimaryAiRequestTimeoutStandardMs
        };
    }

    /// <summary>
    /// Same level-and-provider selection as the primary timeout, drawn from the narrative timeout
    /// constants.
    /// </summary>
    private static int GetNarrativeAiRequestTimeoutMs(string level, AiProvider provider)
    {
        if (provider.IsLocalCliProvider())
        {
            return NormalizeAiLevel(level) switch
            {
                "lite" => NarrativeAiRequestTimeoutCodexLiteMs,
                "deep" => NarrativeAiRequestTimeoutCodexDeepMs,
                _ => NarrativeAiRequestTimeoutCodexStandardMs
            };
        }

        return NormalizeAiLevel(level) switch
        {
            "lite" => NarrativeAiRequestTimeoutLiteMs,
            "deep" => NarrativeAiRequestTimeoutDeepMs,
            _ => NarrativeAiRequestTimeoutStandardMs
        };
    }

    /// <summary>
    /// The key is the prefix, then the SHA-256 hex of the normalized root path (or a placeholder
    /// when there is no project), then ":" and the level. Each workspace and level gets its own
    /// entry.
    /// </summary>
    private string BuildAiCacheStorageKey(string level)
    {
        var normalizedLevel = NormalizeAiLevel(level);
        var workspaceHash = HashStringToHex(NormalizeGraphPath(ProjectRootPath ?? "(no-project)"));
        return AiCacheStoragePrefix + workspaceHash + ":" + normalizedLevel;
    }

    /// <summary>
    /// Builds a SHA-256 digest over the prompt pack version, project root, current level and every
    /// listed node and edge field. Any change to those fields changes the digest and makes an older
    /// cache entry fail to load.
    /// </summary>
    private string BuildAiSnapshotFingerprint(Core.Interfaces.ProjectGraphSnapshot graphSnapshot)
    {
        var builder = new global::System.Text.StringBuilder(32768);
        builder.Append(CodeMapPromptPackVersion);
        builder.Append('|');
        builder.Append(NormalizeGraphPath(ProjectRootPath ?? "(no-project)"));
        builder.Append('|');
        // The level part comes from _currentAiLevel, not from the level a caller passes to the
        // load or save methods.
        builder.Append(NormalizeAiLevel(_currentAiLevel));
        builder.Append('|');

        // Nodes and edges are sorted by ordinal id, so the same graph in a different list order
        // gives the same fingerprint.
        foreach (var node in (graphSnapshot.Nodes ?? new List<ProjectGraphNode>()).OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            builder.Append(node.Id);
            builder.Append('|');
            builder.Append(node.Kind);
            builder.Append('|');
            builder.Append(node.Label);
            builder.Append('|');
            builder.Append(node.FilePath);
            builder.Append('|');
            builder.Append(node.SymbolName);
            builder.Append('|');
            builder.Append(node.SymbolKind);
            builder.Append('|');
            builder.Append(node.Line);
            builder.Append('|');
            builder.Append(node.Signature);
            builder.Append('|');
            builder.Append(node.DocComment);
            builder.Append('|');
            // Each member is followed by ';', so ["a","b"] is written as "a;b;".
            foreach (var member in node.Members ?? new List<string>())
            {
                builder.Append(member);
                builder.Append(';');
            }

            builder.Append('\n');
        }

        foreach (var edge in (graphSnapshot.Edges ?? new List<ProjectGraphEdge>()).OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            builder.Append(edge.Id);
            builder.Append('|');
            builder.Append(edge.Type);
            builder.Append('|');
            builder.Append(edge.From);
            builder.Append('|');
            builder.Append(edge.To);
            builder.Append('\n');
        }

        return HashStringToHex(builder.ToString());
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and returns 64 upper-case hex characters. A null input
    /// is hashed as the empty string.
    /// </summary>
    private static string HashStringToHex(string input)
    {
        using var sha = global::System.Security.Cryptography.SHA256.Create();
        var bytes = global::System.Text.Encoding.UTF8.GetBytes(input ?? string.Empty);
        var hash = sha.ComputeHash(bytes);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Returns null when storage is absent, the entry is empty, the envelope has no snapshot or
    /// fingerprint, the fingerprint differs from the current graph, or any step throws. Otherwise
    /// it returns a sanitized snapshot.
    /// </summary>
    private async Task<ProjectAiAnnotationSnapshot?> TryLoadAiSnapshotFromCacheAsync(Core.Interfaces.ProjectGraphSnapshot graphSnapshot, string level)
    {
        try
        {
            var key = BuildAiCacheStorageKey(level);
            if (_browserStorage == null)
            {
                return null;
            }

            var raw = await _browserStorage.GetStringAsync(key);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            // Property names are matched case-insensitively when reading the stored envelope.
            var payload = JsonSerializer.Deserialize<AiSnapshotCacheEnvelope>(raw, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (payload?.Snapshot == null || string.IsNullOrWhiteSpace(payload.Fingerprint))
            {
                return null;
            }

            var expectedFingerprint = BuildAiSnapshotFingerprint(graphSnapshot);
            if (!string.Equals(payload.Fingerprint, expectedFingerprint, StringComparison.Ordinal))
            {
                return null;
            }

            var restored = SanitizeAiSnapshot(payload.Snapshot, graphSnapshot, level, GetPreferredOutputLanguageCode());
            // The restore status is set only when the cached status is blank, so a stored status
            // is kept.
            restored.Status = string.IsNullOrWhiteSpace(restored.Status)
                ? "AI cache restored (" + NormalizeAiLevel(level) + ")."
                : restored.Status;
            return restored;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Nothing is saved when the graph has no nodes or the snapshot is null. Storage failures are
    /// swallowed so the caller's flow is not interrupted.
    /// </summary>
    private async Task SaveAiSnapshotToCacheAsync(Core.Interfaces.ProjectGraphSnapshot graphSnapshot, ProjectAiAnnotationSnapshot snapshot)
    {
        if (graphSnapshot.Nodes.Count == 0 || snapshot == null)
        {
            return;
        }

        try
        {
            // The key is taken from the snapshot's own level, so the entry is stored under the
            // level recorded in the snapshot.
            var key = BuildAiCacheStorageKey(snapshot.Level);
            var envelope = new AiSnapshotCacheEnvelope
            {
                Fingerprint = BuildAiSnapshotFingerprint(graphSnapshot),
                Snapshot = CloneAiSnapshot(snapshot),
                SavedAtUtc = DateTime.UtcNow
            };

            // Null properties are left out of the stored JSON to keep entries smaller.
            var json = JsonSerializer.Serialize(envelope, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });

            if (_browserStorage == null)
            {
                return;
            }

            await _browserStorage.SetStringAsync(key, json);
        }
        catch
        {
            // Ignore storage failures silently; normal AI refresh continues.
        }
    }
}
