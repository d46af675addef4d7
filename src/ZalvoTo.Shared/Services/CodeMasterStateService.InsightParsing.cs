/*
 * Turns model output and project-graph data into AI annotation snapshots and insight-card lists.
 * AI responses pass through TryExtractAiMessageContent, which pulls out the message text.
 * ParseAiSnapshotFromText then cuts a JSON object out of that text with ExtractJsonObject,
 * deserializes it and fills every blank field with a default. BuildHeuristicAiSnapshot builds a
 * snapshot of the same shape from edge-degree counts alone, using InferDomainFromNode,
 * BuildHeuristicKeywords and IsHeuristicNoiseText for its per-node text. The remaining helpers
 * merge, normalize and compare insight-card lists, and define the fixed bundle specs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Linq;
using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services
{
    public partial class CodeMasterStateService
    {
        /// <summary>
        /// Merge two insight card lists (for Bundled mode).
        /// </summary>
        private static List<ProjectAiInsightCard> MergeInsightCards(
            List<ProjectAiInsightCard> primary, List<ProjectAiInsightCard> bundled)
        {
            // A null list is treated as empty, and primary cards are added before bundled ones. No
            // node-id set is passed to normalization here, unlike NormalizePrimaryInsightCards.
            var merged = new List<ProjectAiInsightCard>();
            foreach (var c in primary ?? new List<ProjectAiInsightCard>())
                merged.Add(CodeMasterInsightCardBuilder.CloneInsightCard(c));
            foreach (var c in bundled ?? new List<ProjectAiInsightCard>())
                merged.Add(CodeMasterInsightCardBuilder.CloneInsightCard(c));
            return CodeMasterInsightCardBuilder.NormalizeInsightCards(merged, null);
        }

        private static List<ProjectAiInsightCard> NormalizePrimaryInsightCards(
            ProjectAiAnnotationSnapshot snapshot,
            ProjectGraphSnapshot graphSnapshot)
        {
            // Collects the non-blank node ids with ordinal, case-sensitive matching. A null graph
            // or node list gives an empty set, which is still passed as a set rather than null.
            var validNodeIds = new HashSet<string>(
                (graphSnapshot?.Nodes ?? new List<ProjectGraphNode>())
                .Where(node => !string.IsNullOrWhiteSpace(node?.Id))
                .Select(node => node.Id),
                StringComparer.Ordinal);

            return CodeMasterInsightCardBuilder.NormalizeInsightCards(snapshot?.InsightCards, validNodeIds);
        }

        private static bool AreInsightCardListsEquivalent(
            List<ProjectAiInsightCard> left,
            List<ProjectAiInsightCard> right)
        {
            // Equivalence means the two lists serialize to the same JSON text, so card order and
            // every serialized property count. A null list and an empty list compare equal because
            // both serialize as an empty array.
            var leftJson = JsonSerializer.Serialize(left ?? new List<ProjectAiInsightCard>());
            var rightJson = JsonSerializer.Serialize(right ?? new List<ProjectAiInsightCard>());
            return string.Equals(leftJson, rightJson, StringComparison.Ordinal);
        }

        private static List<(string BundleKey, string BundleLabel, string[] CardTypes, string Guidance)> BuildInsightBundleSpecs(string level)
        {
            // The level is discarded, so every level gets the same five bundles of three card
            // types each.
            _ = level;
            return new List<(string BundleKey, string BundleLabel, string[] CardTypes, string Guidance)>
            {
                (
                    "architecture",
                    "Architecture",
                    new[]
                    {
                        "architecture-map",
                        "dependency-hub-bridge-leaf",
                        "threading-ownership-story"
                    },
                    "Explain the runtime and code structure of the project: boundaries, hubs, ownership, and how major modules collaborate."
                ),
                (
                    "risk",
                    "Risk",
                    new[]
                    {
                        "error-handling-recovery-map",
                        "security-attack-surface",
                        "blast-radius-map"
                    },
                    "Find change risk, failure surface, recovery weakness, and areas where a small change could spread widely."
                ),
                (
                    "performance",
                    "Performance",
                    new[]
                    {
                        "hotspot-leaderboard",
                        "frame-loop-cost-watchlist",
                        "media-pipeline-health-report"
                    },
                    "Focus on runtime cost, hotspots, loops, copies, decode/render flow, and where latency or frame loss could emerge."
                ),
                (
                    "testing",
                    "Testing",
                    new[]
                    {
                        "test-gap-map",
                        "observability-gap-card",
                        "api-surface-snapshot"
                    },
                    "Identify where tests, instrumentation, assertions, logging, or debug surfaces are thin around critical flows."
                ),
                (
                    "refactor",
                    "Refactor",
                    new[]
                    {
                        "refactor-candidate-pack",
                        "build-deps-health",
                        "change-narrative"
                    },
                    "Suggest refactor slices, dependency cleanup, and concrete restructure opportunities with impact and risk framing."
                )
            };
        }

        private static string TryExtractAiMessageContent(string responseBody)
        {
            // Blank input returns an empty string without any parsing.
            if (string.IsNullOrWhiteSpace(responseBody))
            {
                return string.Empty;
            }

            try
            {
                // The typed pass tolerates property-name casing differences and reads only the
                // first choice's message content.
                var typed = JsonSerializer.Deserialize<OpenRouterResponse>(
                    responseBody,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                var content = typed?.Choices?.FirstOrDefault()?.Message?.Content;
                // Blank typed content does not return here; it falls through to the manual pass so
                // the "text" field still gets a chance.
                if (!string.IsNullOrWhiteSpace(content))
                {
                    return content;
                }
            }
            catch
            {
                // ignore and continue to manual extraction
            }

            // The manual pass covers shapes the typed model may not match. It reads the first
            // choice's message.content when that is a JSON string, otherwise the first choice's
            // "text" string.
            try
            {
                using var doc = JsonDocument.Parse(responseBody);
                // A root that is not an object, such as an array, yields empty, because
                // TryGetProperty cannot be called on it.
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return string.Empty;
                }

                if (doc.RootElement.TryGetProperty("choices", out var choices) &&
                    choices.ValueKind == JsonValueKind.Array &&
                    choices.GetArrayLength() > 0)
                {
                    var first = choices[0];
                    if (first.ValueKind == JsonValueKind.Object)
                    {
                        if (first.TryGetProperty("message", out var message) &&
                            message.ValueKind == JsonValueKind.Object &&
                            message.TryGetProperty("content", out var content))
                        {
                            // Unlike the typed pass, this returns the string even when it is
                            // blank. A non-string content, such as null, falls through to the
                            // "text" check.
                            if (content.ValueKind == JsonValueKind.String)
                            {
                                return content.GetString() ?? string.Empty;
                            }
                        }

                        if (first.TryGetProperty("text", out var text) &&
                            text.ValueKind == JsonValueKind.String)
                        {
                            return text.GetString() ?? string.Empty;
                        }
                    }
                }
            }
            catch
            {
                // ignore and return empty
            }

            // Reached when neither pass finds a string, or when the body is not valid JSON.
            return string.Empty;
        }

        private static ProjectAiAnnotationSnapshot ParseAiSnapshotFromText(
            string content,
            string level,
            string contextHash,
            AiProvider provider,
            string model,
            string fallbackOutputLanguage)
        {
            // The model may wrap the JSON in prose or code fences, so only the brace-delimited
            // span is deserialized.
            string jsonBlob = ExtractJsonObject(content);
            if (string.IsNullOrWhiteSpace(jsonBlob))
            {
                return null;
            }

            try
            {
                var snapshot = JsonSerializer.Deserialize<ProjectAiAnnotationSnapshot>(
                    jsonBlob,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                if (snapshot == null)
                {
                    return null;
                }

                // Each blank field gets a fallback: level from the caller, view, schema and
                // prompt-pack versions from class constants, and the hash from the caller. The
                // level is normalized whether it came from the payload or the caller.
                snapshot.Level = NormalizeAiLevel(string.IsNullOrWhiteSpace(snapshot.Level) ? level : snapshot.Level);
                snapshot.ViewId = string.IsNullOrWhiteSpace(snapshot.ViewId) ? DefaultViewId : snapshot.ViewId;
                snapshot.SchemaVersion = string.IsNullOrWhiteSpace(snapshot.SchemaVersion)
                    ? CodeMapSchemaVersion
                    : snapshot.SchemaVersion;
                snapshot.PromptPackVersion = string.IsNullOrWhiteSpace(snapshot.PromptPackVersion)
                    ? CodeMapPromptPackVersion
                    : snapshot.PromptPackVersion;
                snapshot.ContextHash = string.IsNullOrWhiteSpace(snapshot.ContextHash) ? contextHash : snapshot.ContextHash;
                // The fallback timestamp uses the round-trip "O" format in UTC.
                snapshot.GeneratedAt = string.IsNullOrWhiteSpace(snapshot.GeneratedAt)
                    ? DateTime.UtcNow.ToString("O")
                    : snapshot.GeneratedAt;
                snapshot.OutputLanguage = string.IsNullOrWhiteSpace(snapshot.OutputLanguage)
                    ? fallbackOutputLanguage
                    : snapshot.OutputLanguage;
                snapshot.Model ??= new AiModelMeta();
                if (string.IsNullOrWhiteSpace(snapshot.Model.Provider))
                {
                    // Provider falls back to the enum member name, and the model name falls back
                    // to an empty string when both the payload and the argument are empty.
                    snapshot.Model.Provider = provider.ToString();
                }
                if (string.IsNullOrWhiteSpace(snapshot.Model.Name))
                {
                    snapshot.Model.Name = model ?? "";
                }

                // Every list is made non-null so code reading the snapshot can enumerate it
                // without null checks.
                snapshot.Annotations ??= new List<ProjectAiAnnotation>();
                snapshot.KeyNodeIds ??= new List<string>();
                snapshot.FeatureCards ??= new List<ProjectAiFeatureCard>();
                snapshot.InsightCards ??= new List<ProjectAiInsightCard>();
                return snapshot;
            }
            catch
            {
                // Any deserialization failure is reported as null, the same result as when no JSON
                // object is found.
                return null;
            }
        }

        private static string ExtractJsonObject(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }

            // The result runs from the first '{' to the last '}', dropping prose or fence markers
            // outside them. For example, "```json\n{\"a\":1}\n```" gives {"a":1}.
            var trimmed = input.Trim();
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                var start = trimmed.IndexOf('{');
                var end = trimmed.LastIndexOf('}');
                // The fenced case and the plain case below slice the text the same way, so both
                // return the same span.
                if (start >= 0 && end > start)
                {
                    return trimmed.Substring(start, end - start + 1);
                }
            }

            var jsonStart = trimmed.IndexOf('{');
            var jsonEnd = trimmed.LastIndexOf('}');
            if (jsonStart >= 0 && jsonEnd > jsonStart)
            {
                return trimmed.Substring(jsonStart, jsonEnd - jsonStart + 1);
            }

            // No '{', or no '}' after it, gives an empty string, which callers treat as "no JSON".
            return string.Empty;
        }

        private static string InferDomainFromNode(ProjectGraphNode node)
        {
            // FilePath is preferred over FileId, backslashes become '/', and every "file:"
            // occurrence is removed regardless of case.
            string pathValue = (node.FilePath ?? node.FileId ?? "").Replace('\\', '/').Trim();
            pathValue = pathValue.Replace("file:", "", StringComparison.OrdinalIgnoreCase);

            // A functional scope inferred from the path, group and label wins over anything
            // derived from folder segments.
            var functionalScope = InferFunctionalScopeFromText($"{pathValue} {node.Group} {node.Label}");
            if (!string.IsNullOrWhiteSpace(functionalScope))
            {
                return MapScopeToFeatureTitle(functionalScope);
            }

            if (string.IsNullOrWhiteSpace(pathValue))
            {
                return "Core Runtime";
            }

            var seg = pathValue.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(seg))
            {
                return "Core Runtime";
            }

            var parts = pathValue.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Common root folders are skipped so the next segment names the domain. For example,
            // "src/order_service/Cart.cs" yields "order_service", which becomes "order service".
            if (string.Equals(seg, "src", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(seg, "lib", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(seg, "app", StringComparison.OrdinalIgnoreCase))
            {
                // A bare "src" path has only one part, so the segment stays "src".
                if (parts.Length >= 2)
                {
                    seg = parts[1];
                }
            }

            if (LooksLikeFileSegment(seg))
            {
                return "Core Runtime";
            }

            // Hyphens and underscores become spaces; "data-access" returns "data access".
            return seg.Replace("-", " ").Replace("_", " ");
        }

        private static bool IsHeuristicNoiseText(string text)
        {
            // Null, empty or whitespace text counts as noise.
            var value = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            // Rejects metric-style labels such as "files: 12" or "Lang:C#" at the start of the
            // text, ignoring case.
            if (Regex.IsMatch(value, @"^(files|classes|symbols|changes|lang)\s*:", RegexOptions.IgnoreCase))
            {
                return true;
            }

            // Rejects any text containing the whole word "hotspot", "conf" or "confidence", so
            // "Confidence 0.8" is noise but "configure" is not.
            if (Regex.IsMatch(value, @"\bhotspot\b|\bconf(?:idence)?\b", RegexOptions.IgnoreCase))
            {
                return true;
            }

            return false;
        }

        private static List<string> BuildHeuristicKeywords(
            ProjectGraphNode node,
            string kind)
        {
            var keywords = new List<string>();

            // Push trims each value and skips values under two characters, noise text, and values
            // already present in any casing.
            void Push(string? raw)
            {
                var value = (raw ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(value) || value.Length < 2)
                {
                    return;
                }

                if (IsHeuristicNoiseText(value))
                {
                    return;
                }

                if (keywords.Any(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }

                keywords.Add(value);
            }

            // The kind is pushed first. The count check runs before each member, so the list never
            // exceeds six entries including the kind.
            Push(kind);
            foreach (var member in node.Members ?? new List<string>())
            {
                if (keywords.Count >= 6)
                {
                    break;
                }

                // "()" is stripped from member names. Given kind "file" and members "Run()", "run"
                // and "x", the result is ["file", "Run"].
                Push(member?.Replace("()", "", StringComparison.Ordinal).Trim());
            }

            // If every candidate was rejected, the raw kind is added anyway, even when it is one
            // character or empty.
            if (keywords.Count == 0)
            {
                keywords.Add(kind);
            }

            return keywords;
        }

        private static ProjectAiAnnotationSnapshot BuildHeuristicAiSnapshot(
            ProjectGraphSnapshot graphSnapshot,
            string level,
            string status,
            bool setupRequired,
            string fallbackOutputLanguage)
        {
            // Degree counts each edge end with a non-blank id, so a node gets one point per edge
            // touching it, and a self-loop counts twice.
            var degree = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var edge in graphSnapshot.Edges)
            {
                if (!string.IsNullOrWhiteSpace(edge.From))
                {
                    degree[edge.From] = degree.TryGetValue(edge.From, out var v) ? v + 1 : 1;
                }
                if (!string.IsNullOrWhiteSpace(edge.To))
                {
                    degree[edge.To] = degree.TryGetValue(edge.To, out var v) ? v + 1 : 1;
                }
            }

            var annotations = new List<ProjectAiAnnotation>();
            foreach (var node in graphSnapshot.Nodes)
            {
                var kind = (node.Kind ?? string.Empty).Trim().ToLowerInvariant();
                // Only file, folder and class-like kinds get annotations; other nodes are still
                // ranked below.
                if (kind != "file" && kind != "folder" && !IsClassLikeKind(kind))
                {
                    continue;
                }

                var label = string.IsNullOrWhiteSpace(node.Label) ? node.Id : node.Label;
                var filePath = ResolveGraphNodeFilePath(node);
                // The line is clamped to at least 1 so the evidence span below starts on a real
                // line.
                var line = Math.Max(1, node.Line);
                var baseScore = 0.55;
                var nodeDegree = degree.TryGetValue(node.Id, out var d) ? d : 0;
                // Confidence is 0.55 plus 0.02 per degree, capped at 0.90. Degree 5 gives 0.65,
                // and degree 18 would give 0.91, so it is capped to 0.90.
                baseScore = Math.Min(0.90, baseScore + (nodeDegree * 0.02));

                var symbolCount = node.Members?.Count ?? 0;
                var inDeg = graphSnapshot.Edges.Count(e => string.Equals(e.To, node.Id, StringComparison.Ordinal));
                // In- and out-degree are recounted by scanning all edges for each node. A node
                // with in=3 and out=1 is a Sink, balanced nonzero counts make a Transform, and
                // zero edges make it Isolated.
                var outDeg = graphSnapshot.Edges.Count(e => string.Equals(e.From, node.Id, StringComparison.Ordinal));
                
                // 1. Role/Flow: who consumes whom
                var flowRole = inDeg > outDeg ? "Sink (데이터 수신)" : outDeg > inDeg ? "Source (데이터 발신)" : nodeDegree > 0 ? "Transform (중간 처리)" : "Isolated (독립)";
                
                // 2. Change Risk: impact prediction
                var changeRisk = nodeDegree >= 6 ? "⚠️ 고연결 — 변경 시 영향 범위 넓음" : nodeDegree >= 3 ? "주의 — 다수 의존" : "낮음";
                
                // 3. Dependency Profile
                var depProfile = inDeg >= 5 ? "Hub" : outDeg >= 5 ? "Bridge" : nodeDegree == 0 ? "Isolated" : "Leaf";
                // Hub is tested before Bridge, so in=5 and out=7 is labeled Hub. Change risk uses
                // total degree, with thresholds of 6 and 3.
                var depNote = $"{depProfile}: in={inDeg} out={outDeg}";
                
                // 4. Hotspot justification
                var hotspotReason = symbolCount >= 10 && nodeDegree >= 4
                    ? $"복잡도 높음 (심볼 {symbolCount}개) + 연결 {nodeDegree}개"
                    : "";
                
                // 5. Feature Tag
                var featureTag = kind switch
                {
                    "file" => "📄 " + InferDomainFromNode(node),
                    "folder" => "📁 " + label,
                    _ => "🔧 " + InferDomainFromNode(node)
                };

                // The hotspot reason stays empty unless the node has at least 10 members and
                // degree 4 or more. Summary text is a fixed Korean template chosen by kind.
                annotations.Add(new ProjectAiAnnotation
                {
                    NodeId = node.Id,
                    FeatureTag = featureTag,
                    FlowRole = flowRole,
                    ChangeRisk = changeRisk,
                    DepNote = depNote,
                    HotspotReason = hotspotReason,
                    
                    Summary = kind switch
                    {
                        "file" => $"{label} 파일의 핵심 로직과 의존을 담당합니다.",
                        "folder" => $"{label} 영역의 코드 그룹을 구성합니다.",
                        _ => $"{label} 타입의 핵심 책임을 수행합니다."
                    },
                    Domain = InferDomainFromNode(node),
                    Keywords = BuildHeuristicKeywords(node, kind),
                    Confidence = Math.Round(baseScore, 2),
                    Evidence = string.IsNullOrWhiteSpace(filePath)
                        ? new List<AiEvidence>()
                        : new List<AiEvidence>
                        {
                            CreateNormalizedEvidence(
                                $"evc:heuristic:{HashStringToHex($"{node.Id}:{line}").Substring(0, 8).ToLowerInvariant()}",
                                "symbol",
                                filePath,
                                line,
                                line + 24,
                                "구조/관계 기반 heuristic")
                        }
                });
            }

            // Ranking covers all nodes, including those skipped above. It keeps the seven
            // highest-degree ids, breaking ties by id in ascending order.
            var ranked = graphSnapshot.Nodes
                .Select(node => new
                {
                    Id = node.Id,
                    Score = degree.TryGetValue(node.Id, out var value) ? value : 0
                })
                .OrderByDescending(item => item.Score)
                .ThenBy(item => item.Id)
                .Take(7)
                .Select(item => item.Id)
                .ToList();

            // The context hash depends only on level, node count and edge count, so two graphs
            // with equal counts at the same level hash alike.
            var snapshot = new ProjectAiAnnotationSnapshot
            {
                ViewId = DefaultViewId,
                SchemaVersion = CodeMapSchemaVersion,
                PromptPackVersion = CodeMapPromptPackVersion,
                ContextHash = HashStringToHex($"{level}|heuristic|{graphSnapshot.Nodes.Count}|{graphSnapshot.Edges.Count}"),
                GeneratedAt = DateTime.UtcNow.ToString("O"),
                OutputLanguage = fallbackOutputLanguage,
                Model = new AiModelMeta
                {
                    Provider = "heuristic",
                    Name = "built-in"
                },
                Level = level,
                Narrative = graphSnapshot.Nodes.Count == 0
                    ? "프로젝트 그래프가 비어 있습니다."
                    : $"노드 {graphSnapshot.Nodes.Count}개, 관계 {graphSnapshot.Edges.Count}개 구조를 기준으로 핵심 지점을 추적합니다.",
                KeyNodeIds = ranked,
                Annotations = annotations,
                FeatureCards = BuildHeuristicFeatureCards(graphSnapshot, annotations),
                SetupRequired = setupRequired,
                Status = status,
                IsHeuristic = true
            };

            return snapshot;
        }
    }
}
