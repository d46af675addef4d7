/*
 * Turns AI-produced or cached annotation snapshots into snapshots that only reference nodes
 * present in the current graph, and builds fallback feature cards when none survive.
 * SanitizeAiSnapshot fills blank metadata with defaults and filters key nodes, annotations and
 * feature cards against the graph's node IDs. When no feature card remains but annotations do, it
 * calls BuildHeuristicFeatureCards, and when no key node remains it takes key nodes from the
 * cards. BuildHeuristicFeatureCards groups member-level nodes by annotated or inferred domain and
 * turns the largest groups into cards. ShouldRetainPreviousAiSnapshot decides whether a snapshot
 * carries non-heuristic content worth keeping, and all three methods are static with no shared
 * state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using Supabase.Postgrest.Exceptions;

namespace ZalvoTo.Shared.Services;

public partial class CodeMasterStateService
{
    /// <summary>
    /// Clusters graph nodes by domain and turns the eight largest clusters into feature cards with
    /// a scope, highlights, task items, sampled evidence and a fixed confidence of 0.58.
    /// </summary>
    private static List<ProjectAiFeatureCard> BuildHeuristicFeatureCards(
        ProjectGraphSnapshot graphSnapshot,
        List<ProjectAiAnnotation> annotations)
    {
        // Annotations are grouped by NodeId and the first one is kept, so a repeated NodeId
        // does not throw here.
        var byNodeId = (annotations ?? new List<ProjectAiAnnotation>())
            .Where(item => item != null && !string.IsNullOrWhiteSpace(item.NodeId))
            .GroupBy(item => item.NodeId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);

        // Keys are case-insensitive, so domains "Render" and "render" land in one bucket under
        // whichever spelling arrives first.
        var clusterBuckets = new Dictionary<string, List<ProjectGraphNode>>(StringComparer.OrdinalIgnoreCase);

        foreach (var node in graphSnapshot.Nodes)
        {
            // Kind is trimmed and lowercased before the check, so " File " is skipped too; file
            // and class-like nodes never enter a cluster.
            var kind = (node.Kind ?? string.Empty).Trim().ToLowerInvariant();
            if (kind == "file" || IsClassLikeKind(kind))
            {
                continue;
            }

            // A node with no annotation leaves ann null, so its domain comes from
            // InferDomainFromNode, and "General" is used if that is blank as well.
            byNodeId.TryGetValue(node.Id, out var ann);
            var semanticDomain = ann?.Domain;
            if (string.IsNullOrWhiteSpace(semanticDomain))
            {
                semanticDomain = InferDomainFromNode(node);
            }
            semanticDomain = string.IsNullOrWhiteSpace(semanticDomain) ? "General" : semanticDomain;

            if (!clusterBuckets.TryGetValue(semanticDomain, out var bucket))
            {
                bucket = new List<ProjectGraphNode>();
                clusterBuckets[semanticDomain] = bucket;
            }

            bucket.Add(node);
        }

        var cards = new List<ProjectAiFeatureCard>();
        const int maxClusters = 8;

        // Largest clusters come first, with ties ordered by domain name. For example, sizes 10, 10
        // and 3 give the two ten-node clusters by name and then the small one, and a ninth cluster
        // is never carded.
        foreach (var pair in clusterBuckets
                     .OrderByDescending(item => item.Value.Count)
                     .ThenBy(item => item.Key)
                     .Take(maxClusters))
        {
            var clusterName = pair.Key;
            var cluster = pair.Value;
            // The first node added to the cluster decides the card's scope.
            var rep = cluster.FirstOrDefault();
            if (rep == null)
            {
                continue;
            }

            var scope = ResolveGraphNodeFilePath(rep);
            if (!string.IsNullOrWhiteSpace(scope))
            {
                var folder = NormalizeGraphPath(DeriveClusterScope(scope)).Trim('/');
                scope = string.IsNullOrWhiteSpace(folder) ? "src/core/*" : folder + "/*";
            }
            else
            {
                var folder = NormalizeGraphPath(DeriveClusterScope(clusterName)).Trim('/');
                scope = string.IsNullOrWhiteSpace(folder) ? "src/core/*" : folder + "/*";
            }

            // Only the first six annotated nodes of the cluster feed the highlights, the evidence
            // and the summary.
            var sampleAnnotations = cluster
                .Select(node => byNodeId.TryGetValue(node.Id, out var ann) ? ann : null)
                .Where(ann => ann != null)
                .Take(6)
                .ToList();

            // The set ignores case, so the same text from two annotations yields one highlight.
            var heuristicHighlights = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ann in sampleAnnotations)
            {
                var summary = (ann?.Summary ?? string.Empty).Trim();
                if (!IsHeuristicNoiseText(summary))
                {
                    heuristicHighlights.Add(summary);
                }

                var role = (ann?.FlowRole ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(role) && !IsHeuristicNoiseText(role))
                {
                    heuristicHighlights.Add($"{role} 역할의 흐름 연결");
                }

                var risk = (ann?.ChangeRisk ?? string.Empty).Trim();
                // Risks that say low, in either of the two accepted spellings, are skipped so only
                // higher risks become highlights.
                if (!string.IsNullOrWhiteSpace(risk) && !string.Equals(risk, "낮음", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(risk, "low", StringComparison.OrdinalIgnoreCase) && !IsHeuristicNoiseText(risk))
                {
                    heuristicHighlights.Add(risk);
                }

                var depNote = (ann?.DepNote ?? string.Empty).Trim();
                if (!IsHeuristicNoiseText(depNote))
                {
                    // The first keyword found wins, checking Hub, then Bridge, then Leaf or
                    // Isolated. A note containing both Hub and Bridge adds only the hub phrase.
                    if (depNote.Contains("Hub", StringComparison.OrdinalIgnoreCase))
                    {
                        heuristicHighlights.Add("여러 모듈을 연결하는 허브 역할을 수행");
                    }
                    else if (depNote.Contains("Bridge", StringComparison.OrdinalIgnoreCase))
                    {
                        heuristicHighlights.Add("모듈 간 연결 지점(브리지) 역할을 수행");
                    }
                    else if (depNote.Contains("Leaf", StringComparison.OrdinalIgnoreCase) || depNote.Contains("Isolated", StringComparison.OrdinalIgnoreCase))
                    {
                        heuristicHighlights.Add("의존성이 낮은 단일 책임 영역으로 동작");
                    }
                }
            }

            // Blank entries are removed here because an empty summary can reach the set if the
            // noise check does not reject it.
            var highlights = heuristicHighlights
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .Take(8)
                .ToList();

            // Guarantees each card has at least one highlight naming the cluster.
            if (highlights.Count == 0)
            {
                highlights.Add($"{clusterName} 영역 핵심 로직 분석");
            }

            var clusterNameLower = clusterName.ToLowerInvariant();
            List<string> taskList;

            // The branches test substrings in order and the first match picks the list. A name
            // like "Build" contains "ui", so it takes the UI list before the depend/build branch
            // is reached.
            if (clusterNameLower.Contains("render") || clusterNameLower.Contains("canvas"))
            {
                taskList = new List<string> { "렌더링 흐름 안정화", "화면 상태 동기화", "그래픽 리소스 갱신 제어", "출력 품질 일관성 유지", "렌더 단계 책임 분리" };
            }
            else if (clusterNameLower.Contains("interaction") || clusterNameLower.Contains("input"))
            {
                taskList = new List<string> { "입력 이벤트 수집/정규화", "사용자 상호작용 상태 전이", "포인터/키보드 처리", "드래그/선택 흐름 연결", "입력 지연 최소화" };
            }
            else if (clusterNameLower.Contains("media"))
            {
                taskList = new List<string> { "미디어 로딩/해제 제어", "디코딩/재생 파이프라인 구성", "버퍼/스트림 관리", "재생 상태 동기화", "오류 시 복구 흐름 관리" };
            }
            else if (clusterNameLower.Contains("ui"))
            {
                taskList = new List<string> { "UI 레이어 상태 관리", "패널/위젯 표시 제어", "사용자 피드백 반영", "뷰 상태 동기화", "화면 구성요소 책임 분리" };
            }
            else if (clusterNameLower.Contains("depend") || clusterNameLower.Contains("build"))
            {
                taskList = new List<string> { "외부 의존성 정합성 유지", "빌드 환경 구성 관리", "패키지 버전 호환성 확인", "배포 전 의존성 검증", "변경 영향 범위 추적" };
            }
            else
            {
                taskList = new List<string> { "핵심 실행 흐름 구성", "모듈 간 연결 안정화", "공통 상태 일관성 유지", "주요 책임 경계 명확화", "변경 영향 관리" };
            }

            // The five fixed tasks come before the highlights, so after case-insensitive
            // deduplication and the cap of 12, at most seven highlight texts follow them.
            var detailTaskItems = taskList
                .Concat(highlights)
                .Where(text => !string.IsNullOrWhiteSpace(text) && !IsHeuristicNoiseText(text))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(12)
                .ToList();

            // Three raw evidence items are taken before normalization and the file-path filter, so
            // a card can end up with fewer than three.
            var evidenceRaw = sampleAnnotations
                .SelectMany(ann => ann?.Evidence ?? new List<AiEvidence>())
                .Take(3)
                .Select(NormalizeAiEvidence)
                .Where(item => !string.IsNullOrWhiteSpace(ResolveEvidenceFilePath(item)))
                .ToList();

            // The summary is the longest non-noise annotation summary, and Status becomes
            // "hotspot" at eight or more nodes. NodeIds lists at most 24 IDs even for larger
            // clusters.
            cards.Add(new ProjectAiFeatureCard
            {
                FeatureId = $"feature:{NormalizeGraphPath(clusterName)}",
                Title = clusterName,
                ScopePath = scope ?? "src/*",
                Summary = sampleAnnotations.Select(item => (item?.Summary ?? string.Empty).Trim()).Where(text => !string.IsNullOrWhiteSpace(text) && !IsHeuristicNoiseText(text)).OrderByDescending(text => text.Length).FirstOrDefault() ?? $"{clusterName} 기능 관련 코드 묶음",
                Highlights = highlights,
                DetailItems = detailTaskItems,
                NodeIds = cluster.Select(node => node.Id).Take(24).ToList(),
                Evidence = evidenceRaw,
                Status = cluster.Count >= 8 ? "hotspot" : "stable",
                Icon = "◇",
                Confidence = 0.58
            });
        }

        return cards;
    }

    /// <summary>
    /// AI 생성값 + 그래프 ID를 결합해 UI/실행 엔진이 바로 쓸 수 있는 스냅샷을 만든다.
    /// - 그래프에 없는 노드 ID 제거
    /// - 기본 레벨/시간/해시 보정
    /// - 요약/주석 필수 필드 정리
    /// </summary>
    private static ProjectAiAnnotationSnapshot SanitizeAiSnapshot(
        ProjectAiAnnotationSnapshot raw,
        ProjectGraphSnapshot graph,
        string level,
        string fallbackOutputLanguage)
    {
        // 역할:
        // - raw(AI 응답/캐시)를 현재 그래프 기준으로 정제해 UI에서 안전하게 소비할 수 있게 형식을 크게 흔들지 않고 검증한다.
        // 인자 의미:
        // - raw: AI 응답이나 캐시 원본 스냅샷이다.
        // - graph: 스냅샷이 배치될 현재 그래프이다.
        // - level: 빠른 개요, 흐름 분석, 정밀 분석 중 선택된 분석 강도이다.
        // - fallbackOutputLanguage: raw에 언어가 없을 때 사용할 기본 응답 언어이다.
        // 반환값:
        // - 반환된 ProjectAiAnnotationSnapshot은 실제 그래프에 존재하는 node id와 evidence 경계를 따르는 표시/병합용 snapshot이다.
        var validNodeIds = new HashSet<string>(graph.Nodes.Select(node => node.Id), StringComparer.Ordinal);
        // For duplicate IDs the first node is kept, so a repeated ID does not throw when building
        // the dictionary.
        var graphNodesById = graph.Nodes
            .Where(node => !string.IsNullOrWhiteSpace(node.Id))
            .GroupBy(node => node.Id, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        // Both lookups are used only to recover node IDs for a feature card whose own IDs all fail
        // validation.
        var graphNodeIdsByFile = BuildGraphNodeLookupByFile(graph.Nodes, fileOnly: true);
        var graphNodeIdsByComparableFile = BuildGraphNodeLookupByFile(graph.Nodes, fileOnly: false);
        var outputLanguage = string.IsNullOrWhiteSpace(raw.OutputLanguage) ? fallbackOutputLanguage : raw.OutputLanguage;
        var sanitized = new ProjectAiAnnotationSnapshot
        {
            ViewId = string.IsNullOrWhiteSpace(raw.ViewId) ? DefaultViewId : raw.ViewId,
            SchemaVersion = string.IsNullOrWhiteSpace(raw.SchemaVersion) ? CodeMapSchemaVersion : raw.SchemaVersion,
            PromptPackVersion = string.IsNullOrWhiteSpace(raw.PromptPackVersion) ? CodeMapPromptPackVersion : raw.PromptPackVersion,
            ContextHash = string.IsNullOrWhiteSpace(raw.ContextHash)
                ? HashStringToHex($"{NormalizeAiLevel(raw.Level)}|{graph.Nodes.Count}|{graph.Edges.Count}")
                : raw.ContextHash,
            GeneratedAt = string.IsNullOrWhiteSpace(raw.GeneratedAt) ? DateTime.UtcNow.ToString("O") : raw.GeneratedAt,
            OutputLanguage = outputLanguage,
            Model = raw.Model == null ? null : new AiModelMeta { Provider = raw.Model.Provider ?? "", Name = raw.Model.Name ?? "" },
            Level = NormalizeAiLevel(raw.Level),
            Narrative = raw.Narrative ?? "",
            SetupRequired = raw.SetupRequired,
            Status = raw.Status ?? "",
            IsHeuristic = raw.IsHeuristic,
            InsightCards = CodeMasterInsightCardBuilder.NormalizeInsightCards(raw.InsightCards, validNodeIds)
        };

        // Key node order is kept while unknown IDs and repeats are dropped, and the loop stops
        // once seven are collected.
        foreach (var nodeId in raw.KeyNodeIds ?? new List<string>())
        {
            if (validNodeIds.Contains(nodeId) && !sanitized.KeyNodeIds.Contains(nodeId))
            {
                sanitized.KeyNodeIds.Add(nodeId);
                if (sanitized.KeyNodeIds.Count >= 7)
                {
                    break;
                }
            }
        }

        // Annotations are kept only when their node exists in the graph; repeated node IDs are not
        // merged here.
        foreach (var ann in raw.Annotations ?? new List<ProjectAiAnnotation>())
        {
            if (ann != null && !string.IsNullOrWhiteSpace(ann.NodeId) && validNodeIds.Contains(ann.NodeId))
            {
                sanitized.Annotations.Add(NormalizeAiAnnotation(ann));
            }
        }

        foreach (var feature in raw.FeatureCards ?? new List<ProjectAiFeatureCard>())
        {
            if (feature == null)
            {
                continue;
            }

            // Card node IDs are validated, deduplicated with case-sensitive comparison and capped
            // at 24.
            var nodeIds = (feature.NodeIds ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id) && validNodeIds.Contains(id))
                .Distinct(StringComparer.Ordinal)
                .Take(24)
                .ToList();

            // The first four raw evidence items are taken before normalization, and items whose
            // file path resolves to blank are dropped.
            var evidenceItems = (feature.Evidence ?? new List<AiEvidence>())
                .Take(4)
                .Select(NormalizeAiEvidence)
                .Where(e => !string.IsNullOrWhiteSpace(ResolveEvidenceFilePath(e)))
                .ToList();

            // When none of the card's IDs exist in the graph, IDs are recovered from the evidence
            // file paths, up to 24.
            if (nodeIds.Count == 0)
            {
                nodeIds = InferNodeIdsFromEvidence(
                    evidenceItems,
                    graphNodeIdsByFile,
                    graphNodeIdsByComparableFile,
                    maxCount: 24);
            }

            var scopeFromNodes = string.Empty;
            // The scope comes from the first node that yields a non-empty cluster scope, trying
            // the node's file path before its group. Node IDs missing from the graph are skipped.
            foreach (var nodeId in nodeIds)
            {
                if (!graphNodesById.TryGetValue(nodeId, out var node))
                {
                    continue;
                }

                var filePath = ResolveGraphNodeFilePath(node);
                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    scopeFromNodes = DeriveClusterScope(filePath);
                    if (!string.IsNullOrWhiteSpace(scopeFromNodes))
                    {
                        break;
                    }
                }

                if (!string.IsNullOrWhiteSpace(node.Group))
                {
                    scopeFromNodes = DeriveClusterScope(node.Group);
                    if (!string.IsNullOrWhiteSpace(scopeFromNodes))
                    {
                        break;
                    }
                }
            }

            // The card's own ScopePath is the last source of a scope.
            if (string.IsNullOrWhiteSpace(scopeFromNodes))
            {
                scopeFromNodes = DeriveClusterScope(feature.ScopePath);
            }

            var title = string.IsNullOrWhiteSpace(feature.Title) ? string.Empty : feature.Title.Trim();
            // Blank titles and the generic titles feature, general and core are replaced by a
            // title mapped from the scope.
            if (string.IsNullOrWhiteSpace(title) || string.Equals(title, "feature", StringComparison.OrdinalIgnoreCase) || string.Equals(title, "general", StringComparison.OrdinalIgnoreCase) || string.Equals(title, "core", StringComparison.OrdinalIgnoreCase))
            {
                title = MapScopeToFeatureTitle(scopeFromNodes);
            }

            var scopePath = string.IsNullOrWhiteSpace(feature.ScopePath) ? string.Empty : feature.ScopePath.Trim();
            if (string.IsNullOrWhiteSpace(scopePath))
            {
                var folderClean = NormalizeGraphPath(scopeFromNodes).Trim('/');
                if (string.IsNullOrWhiteSpace(folderClean))
                {
                    folderClean = "src/core";
                }
                scopePath = folderClean + "/*";
            }

            // The drop test reads the card's original title, not the mapped one, so a card is
            // discarded only when it had no title and no node IDs were found.
            if (string.IsNullOrWhiteSpace(feature.Title) && nodeIds.Count == 0)
            {
                continue;
            }

            sanitized.FeatureCards.Add(new ProjectAiFeatureCard
            {
                FeatureId = string.IsNullOrWhiteSpace(feature.FeatureId) ? $"feature:{sanitized.FeatureCards.Count + 1}" : feature.FeatureId,
                Title = string.IsNullOrWhiteSpace(title) ? "Core Runtime" : title,
                ScopePath = string.IsNullOrWhiteSpace(scopePath) ? "src/core/*" : scopePath,
                Summary = feature.Summary ?? "",
                Highlights = (feature.Highlights ?? new List<string>())
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .Take(12)
                    .ToList(),
                DetailItems = (feature.DetailItems ?? new List<string>())
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .Take(12)
                    .ToList(),
                NodeIds = nodeIds,
                Evidence = evidenceItems,
                Status = feature.Status ?? "",
                Icon = feature.Icon ?? "",
                Confidence = evidenceItems.Count == 0 ? Math.Min(0.35, Math.Max(0, Math.Min(1, feature.Confidence))) : Math.Max(0, Math.Min(1, feature.Confidence))
            });
        }

        // The heuristic cards are built from the sanitized annotations, so they only use node IDs
        // that are present in the graph.
        if (sanitized.FeatureCards.Count == 0 && sanitized.Annotations.Count > 0)
        {
            sanitized.FeatureCards = BuildHeuristicFeatureCards(graph, sanitized.Annotations);
        }

        if (sanitized.KeyNodeIds.Count == 0)
        {
            // Key nodes fall back to card node IDs in card order, deduplicated and capped at
            // seven.
            sanitized.KeyNodeIds = sanitized.FeatureCards
                .SelectMany(card => card?.NodeIds ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                .Take(7)
                .ToList();
        }

        // The caller's level is used only when normalizing the raw level produced a blank.
        if (string.IsNullOrWhiteSpace(sanitized.Level))
        {
            sanitized.Level = level;
        }

        return sanitized;
    }

    /// <summary>
    /// Heuristic or null snapshots are never retained. Any other snapshot is retained when it has
    /// at least one annotation, feature card or insight card.
    /// </summary>
    private static bool ShouldRetainPreviousAiSnapshot(ProjectAiAnnotationSnapshot snapshot)
    {
        if (snapshot == null || snapshot.IsHeuristic)
        {
            return false;
        }

        return (snapshot.Annotations?.Count ?? 0) > 0 ||
               (snapshot.FeatureCards?.Count ?? 0) > 0 ||
               (snapshot.InsightCards?.Count ?? 0) > 0;
    }
}
