/*
 * Turns an AI-produced insight card snapshot into the card list the UI shows, and backs it with
 * rule-based cards built from the project graph, its annotations and the recent change feed.
 * NormalizeOrBuildInsightCards is the entry point. It cleans the AI cards with
 * NormalizeInsightCard, builds the heuristic set with BuildHeuristicCards, then merges the two so
 * AI cards claim each card type first and built-in cards fill the types that remain. The heuristic
 * path computes NodeStats once per node through BuildNodeStats and derives every themed item list
 * from that score-ordered list. When a keyword filter finds nothing, a list falls back to hotspot,
 * dependency or architecture items. Both sources pass through the same text, path, type and
 * severity normalizers, and the class holds no fields, so each call depends only on its arguments,
 * the clock and fresh guids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services
{
    /// <summary>
    /// Every member is static and the class has no fields, so concurrent calls share no mutable
    /// state of their own; the only outside inputs are the arguments, DateTime.UtcNow and
    /// Guid.NewGuid.
    /// </summary>
    internal static class CodeMasterInsightCardBuilder
    {
        /// <summary>
        /// 안정화 포인트: AI 원본 카드가 비었거나 형식이 어긋나도 UI 계약을 깨지 않도록 휴리스틱 카드로 항상 채운다.
        /// </summary>
        public static List<ProjectAiInsightCard> NormalizeOrBuildInsightCards(
            ProjectAiAnnotationSnapshot snapshot,
            ProjectGraphSnapshot graphSnapshot,
            List<BridgeEvent> changeFeed)
        {
            // Null inputs are replaced by empty objects, so a call with all three arguments null
            // still produces the heuristic card set, built from empty data with only placeholder
            // or fallback content.
            var safeSnapshot = snapshot ?? new ProjectAiAnnotationSnapshot();
            var safeGraph = graphSnapshot ?? new ProjectGraphSnapshot();
            var safeChanges = changeFeed ?? new List<BridgeEvent>();
            // Collects ids that item and action node references are checked against; blank ids are
            // skipped and matching is case-sensitive.
            var validNodeIds = new HashSet<string>(safeGraph.Nodes?
                .Where(node => !string.IsNullOrWhiteSpace(node?.Id))
                .Select(node => node.Id) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);

            // AI cards are cleaned first against the graph's node ids, so node references the
            // graph does not contain are blanked before any merging happens.
            var normalizedCards = NormalizeInsightCards(safeSnapshot.InsightCards, validNodeIds);
            // The heuristic set is built even when AI cards exist, because it supplies every card
            // type the AI output leaves out.
            var heuristicCards = BuildHeuristicCards(safeSnapshot, safeGraph, safeChanges);
            // With no usable AI cards the heuristic set is returned as-is, so the UI always
            // receives cards even when the AI output is empty or malformed.
            if (normalizedCards.Count == 0)
            {
                // The heuristic list is returned directly; it is already normalized, sorted by
                // priority then title, and capped by BuildHeuristicCards.
                return heuristicCards;
            }

            // mergedCards, usedTypes and riskUsed are captured by the local PushCard and carry the
            // merge state across both loops below, so the AI loop must run before the heuristic
            // loop for AI cards to win their types.
            var mergedCards = new List<ProjectAiInsightCard>();
            var usedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var riskUsed = false;

            // Each check in this function keeps the first card that reaches it, so the order in
            // which cards are pushed decides which card survives for a type and which single risk
            // card is kept.
            void PushCard(ProjectAiInsightCard card)
            {
                // The cap is checked before type de-duplication, so once 15 cards are taken, later
                // cards are ignored even if their type is new.
                if (mergedCards.Count >= 15)
                {
                    return;
                }

                // The type is normalized again here, so PushCard builds the same de-duplication
                // key for any card it receives, whatever its spelling or casing.
                var cardType = NormalizeInsightType(card.CardType);
                if (string.IsNullOrWhiteSpace(cardType))
                {
                    cardType = "narrative";
                }

                // Only the first card of each normalized type survives, and AI cards are pushed
                // before heuristic ones, so an AI card of the same type always wins over the
                // built-in card regardless of priority.
                if (!usedTypes.Add(cardType))
                {
                    return;
                }

                // At most one risk-type card is kept across both sources; the first one pushed,
                // ordered by priority, is the one shown.
                if (IsRiskType(cardType))
                {
                    if (riskUsed)
                    {
                        return;
                    }

                    riskUsed = true;
                }

                // A copy is stored, so later edits to the merged list cannot reach the normalized
                // AI cards or the heuristic cards.
                mergedCards.Add(CloneInsightCard(card));
            }

            // OrderByDescending is a stable sort, so AI cards of equal priority keep their input
            // order when they compete for the same type.
            foreach (var card in normalizedCards.OrderByDescending(card => card.Priority))
            {
                PushCard(card);
            }

            // Heuristic cards fill only types the AI set did not take. Because the built-in set
            // has exactly fifteen types and the cap is also fifteen, three AI cards of distinct
            // new types leave room for only the twelve highest-priority heuristic cards.
            foreach (var card in heuristicCards.OrderByDescending(card => card.Priority))
            {
                PushCard(card);
            }

            // Final order is by priority, then title, so AI and heuristic cards interleave; the
            // Take(15) repeats the cap already enforced by PushCard.
            return mergedCards
                .OrderByDescending(card => card.Priority)
                .ThenBy(card => card.Title, StringComparer.OrdinalIgnoreCase)
                .Take(15)
                .ToList();
        }

        /// <summary>
        /// Runs each card through NormalizeInsightCard and keeps input order. A null list, or a
        /// list holding only nulls, yields an empty result, and the caller then falls back to the
        /// heuristic cards alone. The same method also normalizes the built-in cards, so both
        /// sources end up with identical rules.
        /// </summary>
        public static List<ProjectAiInsightCard> NormalizeInsightCards(List<ProjectAiInsightCard>? cards, HashSet<string>? validNodeIds)
        {
            var normalized = new List<ProjectAiInsightCard>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var card in cards ?? new List<ProjectAiInsightCard>())
            {
                if (card is null)
                {
                    continue;
                }

                // Normalization runs before the duplicate check. Cards whose types differ only in
                // case or separators, such as "Hotspot Leaderboard" and "hotspot_leaderboard",
                // therefore collide whenever their cleaned titles also match.
                var nextCard = NormalizeInsightCard(card, validNodeIds);
                // Duplicate detection uses normalized type and title, ignoring case; the first
                // occurrence wins and the rest are skipped.
                var key = $"{nextCard.CardType}:{nextCard.Title}";
                if (!seen.Add(key))
                {
                    continue;
                }

                normalized.Add(nextCard);
                // Stops after 20 cards so very large AI payloads are bounded before merging.
                if (normalized.Count >= 20)
                {
                    break;
                }
            }

            return normalized;
        }

        /// <summary>
        /// Produces a fresh card so merged output never shares list instances with the inputs; null
        /// fields become empty strings, severity defaults to "info".
        /// </summary>
        public static ProjectAiInsightCard CloneInsightCard(ProjectAiInsightCard? card)
        {
            if (card is null)
            {
                return new ProjectAiInsightCard();
            }

            // Unlike NormalizeInsightCard, the clone keeps text lengths, card type and priority as
            // given. It only fills nulls, drops blank lines, and copies items and actions through
            // their own clone helpers.
            return new ProjectAiInsightCard
            {
                Id = card.Id ?? string.Empty,
                CardType = card.CardType ?? string.Empty,
                Title = card.Title ?? string.Empty,
                Severity = card.Severity ?? "info",
                Priority = card.Priority,
                Confidence = card.Confidence,
                UpdatedAt = card.UpdatedAt ?? string.Empty,
                Summary = card.Summary ?? string.Empty,
                Query = card.Query ?? string.Empty,
                Lines = (card.Lines ?? new List<string>()).Where(line => !string.IsNullOrWhiteSpace(line)).ToList(),
                Items = (card.Items ?? new List<ProjectAiInsightItem>()).Select(CloneInsightItem).ToList(),
                Actions = (card.Actions ?? new List<ProjectAiInsightCardAction>()).Select(CloneInsightAction).ToList()
            };
        }

        /// <summary>
        /// Rebuilds one card field by field. The type and title get defaults, items and actions are
        /// filtered, linked to the graph and capped, lines are cleaned, numbers are clamped, and a
        /// card with nothing to show gets a placeholder summary.
        /// </summary>
        private static ProjectAiInsightCard NormalizeInsightCard(ProjectAiInsightCard card, HashSet<string>? validNodeIds)
        {
            var cardType = NormalizeInsightType(card.CardType);
            if (string.IsNullOrWhiteSpace(cardType))
            {
                // The "narrative" fallback also covers types that lose every character in
                // NormalizeInsightType, such as a type made only of punctuation.
                cardType = "narrative";
            }

            // The title is normalized before the blank test, so a title made only of spaces or
            // line breaks also gets a default: type "project-glossary" gets "Project Glossary",
            // and an unrecognised type gets "Insight".
            var title = NormalizeInsightText(card.Title, 120);
            if (string.IsNullOrWhiteSpace(title))
            {
                title = GetDefaultTitle(cardType);
            }

            var items = new List<ProjectAiInsightItem>();
            foreach (var rawItem in card.Items ?? new List<ProjectAiInsightItem>())
            {
                if (rawItem is null)
                {
                    continue;
                }

                // The id is trimmed before the lookup, and the lookup is ordinal, so "Node1" and
                // "node1" count as different nodes.
                var nodeId = (rawItem.NodeId ?? string.Empty).Trim();
                // A node reference is cleared only when a non-empty valid set exists and lacks it;
                // with no graph nodes every AI-supplied id is kept unchecked.
                if (!string.IsNullOrWhiteSpace(nodeId) && validNodeIds is not null && validNodeIds.Count > 0 && !validNodeIds.Contains(nodeId))
                {
                    // The item is kept but loses its node link, so it can still show text or jump
                    // by file path.
                    nodeId = string.Empty;
                }

                // The path is normalized before the emptiness test below, so a path of only
                // "file:" counts as empty.
                var filePath = NormalizePath(rawItem.FilePath);
                var label = NormalizeInsightText(rawItem.Label, 120);
                var value = NormalizeInsightText(rawItem.Value, 120);
                var note = NormalizeInsightText(rawItem.Note, 360);
                // An item with no label, value, note, node or path carries nothing to show or jump
                // to, so it is dropped rather than kept as an empty row.
                if (string.IsNullOrWhiteSpace(label) && string.IsNullOrWhiteSpace(value) && string.IsNullOrWhiteSpace(note) &&
                    string.IsNullOrWhiteSpace(nodeId) && string.IsNullOrWhiteSpace(filePath))
                {
                    continue;
                }

                // Line ranges are forced to start at 1 and never end before they start: StartLine
                // 0, EndLine -5 becomes 1..1.
                var startLine = Math.Max(1, rawItem.StartLine);
                var endLine = Math.Max(startLine, rawItem.EndLine);
                // A missing item id becomes "item:" plus the item's position among the items kept
                // so far, so the third kept item without an id becomes "item:3". Scores below zero
                // are raised to 0. Kind goes through the type normalizer. Tags are cut to 40
                // characters, de-duplicated ignoring case and limited to six.
                items.Add(new ProjectAiInsightItem
                {
                    Id = string.IsNullOrWhiteSpace(rawItem.Id) ? $"item:{items.Count + 1}" : rawItem.Id,
                    Label = label,
                    Value = value,
                    Note = note,
                    NodeId = nodeId,
                    FilePath = filePath,
                    StartLine = startLine,
                    EndLine = endLine,
                    Score = Math.Max(0.0, rawItem.Score),
                    Kind = NormalizeInsightType(rawItem.Kind),
                    Level = NormalizeInsightText(rawItem.Level, 40),
                    ChangeType = NormalizeInsightText(rawItem.ChangeType, 60),
                    Timestamp = NormalizeInsightText(rawItem.Timestamp, 80),
                    Tags = (rawItem.Tags ?? new List<string>())
                        .Where(tag => !string.IsNullOrWhiteSpace(tag))
                        .Select(tag => NormalizeInsightText(tag, 40))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(6)
                        .ToList()
                });

                // Items are capped at 12 and actions at 6 per card; later entries are ignored.
                if (items.Count >= 12)
                {
                    break;
                }
            }

            var actions = new List<ProjectAiInsightCardAction>();
            // Actions follow the same null, node-id and line-range rules as items, but they get
            // their own separate cap.
            foreach (var rawAction in card.Actions ?? new List<ProjectAiInsightCardAction>())
            {
                if (rawAction is null)
                {
                    continue;
                }

                // Actions without a kind are dropped since nothing can dispatch them.
                var kind = NormalizeInsightType(rawAction.Kind);
                if (string.IsNullOrWhiteSpace(kind))
                {
                    continue;
                }

                var nodeId = (rawAction.NodeId ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(nodeId) && validNodeIds is not null && validNodeIds.Count > 0 && !validNodeIds.Contains(nodeId))
                {
                    // As with items, a node id missing from a non-empty graph is blanked, and the
                    // action is left with only its path, lens or query.
                    nodeId = string.Empty;
                }

                var startLine = Math.Max(1, rawAction.StartLine);
                var endLine = Math.Max(startLine, rawAction.EndLine);
                // Action text limits are shorter than item limits: label 60, lens 40 and query
                // 120. Level collapses to lite, deep or standard through NormalizeLevel, and a
                // missing id becomes "action:" plus its position, for example "action:2".
                actions.Add(new ProjectAiInsightCardAction
                {
                    Id = string.IsNullOrWhiteSpace(rawAction.Id) ? $"action:{actions.Count + 1}" : rawAction.Id,
                    Label = NormalizeInsightText(rawAction.Label, 60),
                    Kind = kind,
                    NodeId = nodeId,
                    Lens = NormalizeInsightText(rawAction.Lens, 40),
                    FilePath = NormalizePath(rawAction.FilePath),
                    StartLine = startLine,
                    EndLine = endLine,
                    Query = NormalizeInsightText(rawAction.Query, 120),
                    Force = rawAction.Force,
                    Level = NormalizeLevel(rawAction.Level)
                });

                if (actions.Count >= 6)
                {
                    break;
                }
            }

            // Lines are trimmed of breaks, limited to 320 characters, de-duplicated
            // case-insensitively and capped at 12.
            var lines = (card.Lines ?? new List<string>())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => NormalizeInsightText(line, 320))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(12)
                .ToList();

            // A missing id becomes "card:", the type, ":" and a fresh 32-digit guid, cut to 24
            // characters. Type "risk" therefore gives "card:risk:" followed by 14 hex digits, and
            // because the joined string is at least 38 characters, Substring cannot throw.
            // Priority is clamped to 0..100 and confidence to 0..1, so 150 becomes 100 and -0.2
            // becomes 0. A missing UpdatedAt is set to the current UTC time.
            var normalizedCard = new ProjectAiInsightCard
            {
                Id = string.IsNullOrWhiteSpace(card.Id) ? $"card:{cardType}:{Guid.NewGuid():N}".Substring(0, 24) : card.Id,
                CardType = cardType,
                Title = title,
                Severity = NormalizeSeverity(card.Severity),
                Priority = Math.Max(0, Math.Min(100, card.Priority)),
                Confidence = Math.Max(0.0, Math.Min(1.0, card.Confidence)),
                UpdatedAt = string.IsNullOrWhiteSpace(card.UpdatedAt) ? DateTime.UtcNow.ToString("O") : card.UpdatedAt,
                Summary = NormalizeInsightText(card.Summary, 900),
                Query = NormalizeInsightText(card.Query, 120),
                Lines = lines,
                Items = items,
                Actions = actions
            };

            // A card with no summary, items or lines would render blank, so a placeholder summary
            // built from the title is added.
            if (string.IsNullOrWhiteSpace(normalizedCard.Summary) && normalizedCard.Items.Count == 0 && normalizedCard.Lines.Count == 0)
            {
                normalizedCard.Summary = $"{normalizedCard.Title} 정보를 요약합니다.";
            }

            return normalizedCard;
        }

        /// <summary>
        /// Copies an item without any length or score limits, but it repeats the line-range rule:
        /// StartLine 0 with EndLine 0 becomes 1..1. Because BuildCard clones through this method,
        /// heuristic items get the same line clamp.
        /// </summary>
        private static ProjectAiInsightItem CloneInsightItem(ProjectAiInsightItem? item)
        {
            if (item is null)
            {
                return new ProjectAiInsightItem();
            }

            return new ProjectAiInsightItem
            {
                Id = item.Id ?? string.Empty,
                Label = item.Label ?? string.Empty,
                Value = item.Value ?? string.Empty,
                Note = item.Note ?? string.Empty,
                NodeId = item.NodeId ?? string.Empty,
                FilePath = item.FilePath ?? string.Empty,
                StartLine = Math.Max(1, item.StartLine),
                EndLine = Math.Max(Math.Max(1, item.StartLine), item.EndLine),
                Score = item.Score,
                Kind = item.Kind ?? string.Empty,
                Level = item.Level ?? string.Empty,
                ChangeType = item.ChangeType ?? string.Empty,
                Timestamp = item.Timestamp ?? string.Empty,
                Tags = (item.Tags ?? new List<string>()).Where(tag => !string.IsNullOrWhiteSpace(tag)).ToList()
            };
        }

        /// <summary>
        /// Works like CloneInsightItem but for actions. Level is copied as given rather than passed
        /// through NormalizeLevel, which only NormalizeInsightCard applies.
        /// </summary>
        private static ProjectAiInsightCardAction CloneInsightAction(ProjectAiInsightCardAction? action)
        {
            if (action is null)
            {
                return new ProjectAiInsightCardAction();
            }

            return new ProjectAiInsightCardAction
            {
                Id = action.Id ?? string.Empty,
                Label = action.Label ?? string.Empty,
                Kind = action.Kind ?? string.Empty,
                NodeId = action.NodeId ?? string.Empty,
                Lens = action.Lens ?? string.Empty,
                FilePath = action.FilePath ?? string.Empty,
                StartLine = Math.Max(1, action.StartLine),
                EndLine = Math.Max(Math.Max(1, action.StartLine), action.EndLine),
                Query = action.Query ?? string.Empty,
                Force = action.Force,
                Level = action.Level ?? string.Empty
            };
        }

        /// <summary>
        /// Builds the rule-based card set from graph metrics, annotations and recent changes; each
        /// themed list falls back to hotspot, dependency or architecture items when no node matches
        /// its keywords, so cards are rarely empty.
        /// </summary>
        private static List<ProjectAiInsightCard> BuildHeuristicCards(
            ProjectAiAnnotationSnapshot snapshot,
            ProjectGraphSnapshot graph,
            List<BridgeEvent> changeFeed)
        {
            // One timestamp is taken for the whole call, so every card stamped with it shows the
            // same time.
            var nowUtc = DateTime.UtcNow;
            // The "O" round-trip format writes a UTC value as an ISO 8601 string ending in "Z".
            var updatedAt = nowUtc.ToString("O");
            // Cards derived from annotations carry the snapshot's generation time; the
            // change-narrative card uses the current time instead because it reflects the live
            // change feed.
            var sourceUpdatedAt = string.IsNullOrWhiteSpace(snapshot.GeneratedAt) ? updatedAt : snapshot.GeneratedAt;
            // Nodes without an id are dropped here, so they never receive stats, items or scores
            // in any list.
            var nodes = (graph.Nodes ?? new List<ProjectGraphNode>())
                .Where(node => node is not null && !string.IsNullOrWhiteSpace(node.Id))
                .ToList();
            // When node ids repeat, the first node wins; the dictionary only supplies the valid-id
            // set used at the end.
            var nodeById = nodes
                .GroupBy(node => node.Id, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
            // Only the first annotation per node id is used; later duplicates are ignored.
            var annotationsByNodeId = (snapshot.Annotations ?? new List<ProjectAiAnnotation>())
                .Where(annotation => annotation is not null && !string.IsNullOrWhiteSpace(annotation.NodeId))
                .GroupBy(annotation => annotation.NodeId, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group => group.First(),
                    StringComparer.Ordinal);
            // Stats are computed once, and every themed list below filters or re-sorts this same
            // list, so all cards agree on degree counts and scores.
            var nodeStats = BuildNodeStats(nodes, graph.Edges ?? new List<ProjectGraphEdge>(), changeFeed, annotationsByNodeId);

            // nodeStats is already sorted by score, so the first six are the top hotspots.
            var hotspotItems = nodeStats
                .Take(6)
                .Select(stat => ToNodeInsightItem(stat, "hotspot", stat.Annotation?.HotspotReason))
                .ToList();

            // Re-sorting by total degree picks the most connected nodes. Because the sort is
            // stable, nodes with equal degree keep the score-then-label order from nodeStats.
            var dependencyItems = nodeStats
                .OrderByDescending(stat => stat.Inbound + stat.Outbound)
                .Take(6)
                .Select(stat => ToNodeInsightItem(stat, "dependency", $"in={stat.Inbound}, out={stat.Outbound}"))
                .ToList();

            // These four lists are built from change events, annotation keywords, layout groups or
            // domains, and node kinds rather than from nodeStats, so they can be non-empty even
            // when the graph has no edges.
            var changeItems = BuildRecentChangeItems(changeFeed);
            var glossaryItems = BuildGlossaryItems(annotationsByNodeId.Values);
            var architectureItems = BuildArchitectureItems(graph, annotationsByNodeId.Values);
            var apiItems = BuildApiItems(nodes);

            // Uses the same degree ordering as dependencyItems but takes only five nodes, and the
            // note spells out the combined degree together with the score.
            var blastItems = nodeStats
                .OrderByDescending(stat => stat.Inbound + stat.Outbound)
                .Take(5)
                .Select(stat => new ProjectAiInsightItem
                {
                    Id = stat.Node.Id,
                    Label = ResolveNodeLabel(stat.Node),
                    Value = $"in={stat.Inbound} / out={stat.Outbound}",
                    Note = $"예상 영향 범위: 연결도 {stat.Inbound + stat.Outbound} (score {stat.Score:0.0})",
                    NodeId = stat.Node.Id,
                    FilePath = ResolveNodePath(stat.Node),
                    StartLine = Math.Max(1, stat.Node.Line),
                    EndLine = Math.Max(1, stat.Node.Line),
                    Kind = "blast",
                    Score = stat.Score
                })
                .ToList();

            // Keyword matching is plain substring search, so short tokens like "io" or "try" also
            // match inside longer words such as "ratio" or "registry".
            var frameLoopItems = nodeStats
                .Where(stat => InsightTextMatches(BuildNodeHaystack(stat), "frame", "loop", "alloc", "copy", "transform", "render", "update", "tick", "decode"))
                .Take(6)
                .Select(stat => new ProjectAiInsightItem
                {
                    Id = stat.Node.Id,
                    Label = ResolveNodeLabel(stat.Node),
                    Value = $"score {stat.Score:0.0}",
                    Note = "루프/할당/변환 부담 가능성 점검 필요",
                    NodeId = stat.Node.Id,
                    FilePath = ResolveNodePath(stat.Node),
                    StartLine = Math.Max(1, stat.Node.Line),
                    EndLine = Math.Max(1, stat.Node.Line),
                    Kind = "performance",
                    Score = stat.Score
                })
                .ToList();

            // When no node matches a performance keyword, the top five hotspots stand in. They are
            // copied into new items with a performance kind and note, so the hotspot list itself
            // stays unchanged for the leaderboard card.
            if (frameLoopItems.Count == 0)
            {
                frameLoopItems = hotspotItems
                    .Take(5)
                    .Select(item => new ProjectAiInsightItem
                    {
                        Id = item.Id,
                        Label = item.Label,
                        Value = item.Value,
                        Note = "핫스팟 우선 성능 점검 대상",
                        NodeId = item.NodeId,
                        FilePath = item.FilePath,
                        StartLine = item.StartLine,
                        EndLine = item.EndLine,
                        Kind = "performance",
                        Score = item.Score
                    })
                    .ToList();
            }

            // Each line joins the change type, file name and note with dots, for example "Modified
            // · Foo.cs · saved"; notes longer than 80 characters are cut and end with "...".
            var changeNarrativeLines = changeItems
                .Take(5)
                .Select(item =>
                {
                    // A change with no type text shows as "change", and one with no message uses a
                    // fixed fallback label, so every line has three parts.
                    var changeType = string.IsNullOrWhiteSpace(item.Value) ? "change" : item.Value;
                    var label = string.IsNullOrWhiteSpace(item.Note) ? "변경 감지" : item.Note;
                    return $"{changeType} · {item.Label} · {NormalizeInsightText(label, 80)}";
                })
                .ToList();

            // A single fallback line keeps the change card from being empty when the feed holds no
            // file events.
            if (changeNarrativeLines.Count == 0)
            {
                changeNarrativeLines.Add("최근 변경 이벤트가 없습니다.");
            }

            var threadingItems = nodeStats
                .Where(stat => InsightTextMatches(BuildNodeHaystack(stat), "thread", "lock", "mutex", "semaphore", "queue", "async", "await", "io", "channel"))
                .Take(6)
                .Select(stat => new ProjectAiInsightItem
                {
                    Id = stat.Node.Id,
                    Label = ResolveNodeLabel(stat.Node),
                    Value = $"in={stat.Inbound} out={stat.Outbound}",
                    Note = "스레드/동기화/큐 연계 후보",
                    NodeId = stat.Node.Id,
                    FilePath = ResolveNodePath(stat.Node),
                    StartLine = Math.Max(1, stat.Node.Line),
                    EndLine = Math.Max(1, stat.Node.Line),
                    Kind = "threading",
                    Score = stat.Score
                })
                .ToList();

            // This falls back to the four most connected nodes. CloneInsightItem makes copies, so
            // rewriting Kind and Note here leaves dependencyItems unchanged for the dependency
            // card.
            if (threadingItems.Count == 0)
            {
                threadingItems = dependencyItems.Take(4).Select(CloneInsightItem).ToList();
                foreach (var item in threadingItems)
                {
                    item.Kind = "threading";
                    item.Note = "데이터 흐름/소유권 점검 후보";
                }
            }

            // The token "decode" appears in this list and in the performance list, and a node
            // enters every list whose keywords it matches, so one node can show on several cards.
            var mediaItems = nodeStats
                .Where(stat => InsightTextMatches(BuildNodeHaystack(stat), "media", "audio", "video", "decode", "codec", "buffer", "sync", "pipeline"))
                .Take(6)
                .Select(stat => new ProjectAiInsightItem
                {
                    Id = stat.Node.Id,
                    Label = ResolveNodeLabel(stat.Node),
                    Value = $"score {stat.Score:0.0}",
                    Note = "미디어 입력/디코드/출력 경로 후보",
                    NodeId = stat.Node.Id,
                    FilePath = ResolveNodePath(stat.Node),
                    StartLine = Math.Max(1, stat.Node.Line),
                    EndLine = Math.Max(1, stat.Node.Line),
                    Kind = "media",
                    Score = stat.Score
                })
                .ToList();

            // Only three hotspots stand in for the media card, fewer than the four used by the
            // error, observability and refactor fallbacks.
            if (mediaItems.Count == 0)
            {
                mediaItems = hotspotItems.Take(3).Select(CloneInsightItem).ToList();
                foreach (var item in mediaItems)
                {
                    item.Kind = "media";
                    item.Note = "렌더/데이터 파이프라인 경계 점검";
                }
            }

            // The haystack includes the node's file path and its members, so a member or folder
            // name containing "retry" or "catch" is enough to put a node on this list.
            var errorItems = nodeStats
                .Where(stat => InsightTextMatches(BuildNodeHaystack(stat), "error", "exception", "try", "catch", "recover", "fallback", "retry", "fail"))
                .Take(6)
                .Select(stat => new ProjectAiInsightItem
                {
                    Id = stat.Node.Id,
                    Label = ResolveNodeLabel(stat.Node),
                    Value = $"score {stat.Score:0.0}",
                    Note = "예외 처리/복구 전략 점검 필요",
                    NodeId = stat.Node.Id,
                    FilePath = ResolveNodePath(stat.Node),
                    StartLine = Math.Max(1, stat.Node.Line),
                    EndLine = Math.Max(1, stat.Node.Line),
                    Kind = "error",
                    Score = stat.Score
                })
                .ToList();

            if (errorItems.Count == 0)
            {
                errorItems = hotspotItems.Take(4).Select(CloneInsightItem).ToList();
                foreach (var item in errorItems)
                {
                    item.Kind = "error";
                    item.Note = "실패 케이스/복구 경로 점검";
                }
            }

            // The tokens "file" and "path" also match the file path inside the haystack, so a node
            // in a file such as "FileLoader.cs" qualifies whatever its content.
            var securityItems = nodeStats
                .Where(stat => InsightTextMatches(BuildNodeHaystack(stat), "auth", "token", "input", "network", "http", "file", "path", "validate", "sanitize", "permission"))
                .Take(6)
                .Select(stat => new ProjectAiInsightItem
                {
                    Id = stat.Node.Id,
                    Label = ResolveNodeLabel(stat.Node),
                    Value = $"in={stat.Inbound}/out={stat.Outbound}",
                    Note = "외부 입력/경계 검증 확인 필요",
                    NodeId = stat.Node.Id,
                    FilePath = ResolveNodePath(stat.Node),
                    StartLine = Math.Max(1, stat.Node.Line),
                    EndLine = Math.Max(1, stat.Node.Line),
                    Kind = "security",
                    Score = stat.Score
                })
                .ToList();

            // The security fallback starts from the most connected nodes rather than the hotspots,
            // on the basis that edges mark boundaries.
            if (securityItems.Count == 0)
            {
                securityItems = dependencyItems.Take(4).Select(CloneInsightItem).ToList();
                foreach (var item in securityItems)
                {
                    item.Kind = "security";
                    item.Note = "의존 경계 기반 공격면 점검";
                }
            }

            // This list is inverted: it picks nodes whose text mentions none of the logging or
            // tracing terms.
            var observabilityItems = nodeStats
                .Where(stat => !InsightTextMatches(BuildNodeHaystack(stat), "log", "metric", "trace", "telemetry", "debug", "instrument"))
                .Take(6)
                .Select(stat => new ProjectAiInsightItem
                {
                    Id = stat.Node.Id,
                    Label = ResolveNodeLabel(stat.Node),
                    Value = $"score {stat.Score:0.0}",
                    Note = "관측 포인트 보강 후보",
                    NodeId = stat.Node.Id,
                    FilePath = ResolveNodePath(stat.Node),
                    StartLine = Math.Max(1, stat.Node.Line),
                    EndLine = Math.Max(1, stat.Node.Line),
                    Kind = "observability",
                    Score = stat.Score
                })
                .ToList();

            // This fallback runs only when every node mentions a logging term. With an empty graph
            // the hotspot list is empty too, so the card ends up with no items.
            if (observabilityItems.Count == 0)
            {
                observabilityItems = hotspotItems.Take(4).Select(CloneInsightItem).ToList();
                foreach (var item in observabilityItems)
                {
                    item.Kind = "observability";
                    item.Note = "핵심 경로 로그/메트릭 확인";
                }
            }

            // Nodes qualify by a score of at least 20 or at least 10 members, still in score
            // order.
            var refactorItems = nodeStats
                .Where(stat => stat.Score >= 20 || stat.Members >= 10)
                .Take(6)
                .Select(stat => new ProjectAiInsightItem
                {
                    Id = stat.Node.Id,
                    Label = ResolveNodeLabel(stat.Node),
                    Value = $"members={stat.Members}",
                    Note = "책임 분리/중복 제거 리팩터링 후보",
                    NodeId = stat.Node.Id,
                    FilePath = ResolveNodePath(stat.Node),
                    StartLine = Math.Max(1, stat.Node.Line),
                    EndLine = Math.Max(1, stat.Node.Line),
                    Kind = "refactor",
                    Score = stat.Score
                })
                .ToList();

            // This is reached when no node scores 20 or more and none has ten members, so small
            // graphs still show their top four hotspots.
            if (refactorItems.Count == 0)
            {
                refactorItems = hotspotItems.Take(4).Select(CloneInsightItem).ToList();
                foreach (var item in refactorItems)
                {
                    item.Kind = "refactor";
                    item.Note = "핫스팟 기반 리팩터링 후보";
                }
            }

            // Matches raw node fields rather than the haystack, so annotations do not pull nodes
            // into the build list; every match gets a flat score of 1.0.
            var buildHealthItems = nodes
                .Where(node => InsightTextMatches($"{node.FilePath} {node.Label} {node.Group}", "vcpkg", "nuget", "npm", "pnpm", "yarn", "package", "build", "deps", "dependency", "csproj", "sln", "cmake", "docker"))
                .Take(6)
                .Select((node, index) =>
                {
                    // The label prefers the file name, so a node at "build/app.csproj" shows as
                    // "app.csproj", and Value falls back to "config" when the node has no kind.
                    var filePath = ResolveNodePath(node);
                    return new ProjectAiInsightItem
                    {
                        Id = string.IsNullOrWhiteSpace(node.Id) ? $"build:{index + 1}" : node.Id,
                        Label = string.IsNullOrWhiteSpace(filePath) ? ResolveNodeLabel(node) : Path.GetFileName(filePath),
                        Value = string.IsNullOrWhiteSpace(node.Kind) ? "config" : node.Kind,
                        Note = "빌드/의존성 안정성 점검 항목",
                        NodeId = node.Id,
                        FilePath = filePath,
                        StartLine = Math.Max(1, node.Line),
                        EndLine = Math.Max(1, node.Line),
                        Kind = "build",
                        Score = 1.0
                    };
                })
                .ToList();

            // Without any build-related nodes, the first four architecture items become build
            // entries, so this card depends on layout groups or annotation domains being present.
            if (buildHealthItems.Count == 0)
            {
                buildHealthItems = architectureItems.Take(4).Select(CloneInsightItem).ToList();
                foreach (var item in buildHealthItems)
                {
                    item.Kind = "build";
                    item.Note = "레이어 경계 기준 의존성 점검";
                }
            }

            // Fifteen cards are listed, with fixed priorities running from 96 down to 48. Priority
            // decides both the merge order and the final sort, so changing one number also moves
            // that card relative to AI cards.
            var cards = new List<ProjectAiInsightCard>
            {
                BuildCard(
                    id: "insight-hotspot-leaderboard",
                    cardType: "hotspot-leaderboard",
                    title: "Hotspot Leaderboard",
                    severity: hotspotItems.Count > 0 ? "warning" : "info",
                    priority: 96,
                    confidence: 0.78,
                    updatedAt: sourceUpdatedAt,
                    summary: "변경 빈도 × 연결도 × 복잡도 기준 상위 후보입니다.",
                    items: hotspotItems,
                    actions: hotspotItems.Count > 0
                        ? new List<ProjectAiInsightCardAction>
                        {
                            new()
                            {
                                // The action targets the top hotspot; it is only built when the
                                // list is non-empty so indexing [0] cannot fail.
                                Id = "action-focus-hotspot",
                                Label = "1위 이동",
                                Kind = "focusNode",
                                NodeId = hotspotItems[0].NodeId
                            }
                        }
                        : null
                ),
                BuildCard(
                    id: "insight-blast-radius",
                    cardType: "blast-radius-map",
                    title: "Blast Radius",
                    severity: "warning",
                    priority: 92,
                    confidence: 0.74,
                    updatedAt: sourceUpdatedAt,
                    summary: "핵심 노드 변경 시 연쇄 영향이 큰 영역입니다.",
                    items: blastItems
                ),
                BuildCard(
                    id: "insight-dependency-hub-bridge-leaf",
                    cardType: "dependency-hub-bridge-leaf",
                    title: "Dependency Hub/Bridge/Leaf",
                    severity: "info",
                    priority: 90,
                    confidence: 0.72,
                    updatedAt: sourceUpdatedAt,
                    summary: "의존 관계 분류표입니다.",
                    items: dependencyItems
                ),
                BuildCard(
                    id: "insight-frame-loop-watchlist",
                    cardType: "frame-loop-cost-watchlist",
                    title: "Frame/Loop Cost Watchlist",
                    severity: "warning",
                    priority: 86,
                    confidence: 0.70,
                    updatedAt: sourceUpdatedAt,
                    summary: "프레임 비용 유발 가능성이 있는 후보입니다.",
                    items: frameLoopItems
                ),
                BuildCard(
                    id: "insight-change-narrative",
                    cardType: "change-narrative",
                    title: "최근 변경 스토리",
                    severity: changeItems.Count >= 5 ? "warning" : "info",
                    priority: 82,
                    confidence: 0.69,
                    updatedAt: updatedAt,
                    summary: "최근 변경 흐름과 방향성을 요약합니다.",
                    lines: changeNarrativeLines,
                    items: changeItems
                ),
                BuildCard(
                    id: "insight-threading-ownership",
                    cardType: "threading-ownership-story",
                    title: "Threading & Ownership Story",
                    severity: "info",
                    priority: 78,
                    confidence: 0.66,
                    updatedAt: sourceUpdatedAt,
                    summary: "스레드/큐/동기화 관점 흐름입니다.",
                    items: threadingItems,
                    actions: new List<ProjectAiInsightCardAction>
                    {
                        new()
                        {
                            // A setLens action carries only a lens name; its node and path stay
                            // unset, and NormalizeInsightCard later clamps its line range to 1..1.
                            Id = "action-open-flow-lens",
                            Label = "Flow 렌즈",
                            Kind = "setLens",
                            Lens = "annotated-code-flow"
                        }
                    }
                ),
                BuildCard(
                    id: "insight-media-pipeline",
                    cardType: "media-pipeline-health-report",
                    title: "Media Pipeline Health Report",
                    severity: "info",
                    priority: 76,
                    confidence: 0.64,
                    updatedAt: sourceUpdatedAt,
                    summary: "입력→디코드→출력 경로 위험 포인트입니다.",
                    items: mediaItems
                ),
                BuildCard(
                    id: "insight-error-recovery",
                    cardType: "error-handling-recovery-map",
                    title: "Error Handling & Recovery Map",
                    severity: "warning",
                    priority: 72,
                    confidence: 0.66,
                    updatedAt: sourceUpdatedAt,
                    summary: "예외 처리/복구 패턴 점검 카드입니다.",
                    items: errorItems
                ),
                BuildCard(
                    id: "insight-security-surface",
                    cardType: "security-attack-surface",
                    title: "Security / Attack Surface",
                    severity: "warning",
                    priority: 68,
                    confidence: 0.62,
                    updatedAt: sourceUpdatedAt,
                    summary: "외부 입력 경계와 검증 포인트 점검 카드입니다.",
                    items: securityItems
                ),
                BuildCard(
                    id: "insight-observability-gap",
                    cardType: "observability-gap-card",
                    title: "테스트/관측성 빈틈",
                    severity: "info",
                    priority: 64,
                    confidence: 0.63,
                    updatedAt: sourceUpdatedAt,
                    summary: "로그/메트릭/테스트 보강 후보입니다.",
                    items: observabilityItems
                ),
                BuildCard(
                    id: "insight-project-glossary",
                    cardType: "project-glossary",
                    title: "Project Glossary",
                    severity: "info",
                    priority: 60,
                    confidence: 0.65,
                    updatedAt: sourceUpdatedAt,
                    summary: "핵심 용어 자동 사전입니다.",
                    items: glossaryItems,
                    actions: glossaryItems.Count > 0
                        ? new List<ProjectAiInsightCardAction>
                        {
                            new()
                            {
                                // This searches for the most frequent glossary term. The action is
                                // only built when the glossary is non-empty, so index 0 always
                                // exists.
                                Id = "action-search-term",
                                Label = "용어 검색",
                                Kind = "search",
                                Query = glossaryItems[0].Label
                            }
                        }
                        : null
                ),
                BuildCard(
                    id: "insight-architecture-map",
                    cardType: "architecture-map",
                    title: "Architecture Map",
                    severity: "info",
                    priority: 56,
                    confidence: 0.64,
                    updatedAt: sourceUpdatedAt,
                    summary: "레이어/책임 경계를 요약합니다.",
                    items: architectureItems,
                    actions: new List<ProjectAiInsightCardAction>
                    {
                        new()
                        {
                            Id = "action-class-lens",
                            Label = "Class Map",
                            Kind = "setLens",
                            Lens = "all-class-map"
                        }
                    }
                ),
                BuildCard(
                    id: "insight-api-surface",
                    cardType: "api-surface-snapshot",
                    title: "API Surface Snapshot",
                    severity: "info",
                    priority: 52,
                    confidence: 0.62,
                    updatedAt: sourceUpdatedAt,
                    summary: "진입점/확장점/API 표면 분포입니다.",
                    items: apiItems
                ),
                BuildCard(
                    id: "insight-refactor-candidates",
                    cardType: "refactor-candidate-pack",
                    title: "Refactor Candidate Pack",
                    severity: "info",
                    priority: 50,
                    confidence: 0.66,
                    updatedAt: sourceUpdatedAt,
                    summary: "쪼개기/합치기 우선 후보입니다.",
                    items: refactorItems,
                    actions: refactorItems.Count > 0
                        ? new List<ProjectAiInsightCardAction>
                        {
                            new()
                            {
                                // This targets the first refactor candidate, which after a
                                // fallback is the top hotspot.
                                Id = "action-focus-refactor",
                                Label = "첫 후보 이동",
                                Kind = "focusNode",
                                NodeId = refactorItems[0].NodeId
                            }
                        }
                        : null
                ),
                BuildCard(
                    id: "insight-build-deps-health",
                    cardType: "build-deps-health",
                    title: "Build/Deps Health",
                    severity: "info",
                    priority: 48,
                    confidence: 0.61,
                    updatedAt: sourceUpdatedAt,
                    summary: "빌드/외부의존 안정성 점검 카드입니다.",
                    items: buildHealthItems
                )
            };

            // Running the heuristic cards through the same normalization as AI cards applies
            // identical caps, defaults and node-id checks to both.
            var nodeIds = new HashSet<string>(nodeById.Keys, StringComparer.Ordinal);
            // Take(15) keeps all fifteen built-in cards. Sorting by priority then title puts the
            // hotspot leaderboard first and the build health card last.
            return NormalizeInsightCards(cards, nodeIds)
                .OrderByDescending(card => card.Priority)
                .ThenBy(card => card.Title, StringComparer.OrdinalIgnoreCase)
                .Take(15)
                .ToList();
        }

        /// <summary>
        /// Counts inbound and outbound edges per node, marks nodes whose file appears in recent
        /// changes, and returns them sorted by score, then label.
        /// </summary>
        private static List<NodeStats> BuildNodeStats(
            List<ProjectGraphNode> nodes,
            List<ProjectGraphEdge> edges,
            List<BridgeEvent> changes,
            Dictionary<string, ProjectAiAnnotation> annotations)
        {
            // Edge counts are keyed by raw id with ordinal comparison, which matches how node ids
            // are looked up further down.
            var inbound = new Dictionary<string, int>(StringComparer.Ordinal);
            var outbound = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var edge in edges)
            {
                // Edges with a blank endpoint still count for the other endpoint; edges pointing
                // to ids not in the node list are counted but never read.
                if (!string.IsNullOrWhiteSpace(edge?.From))
                {
                    // A repeated edge between the same pair is counted every time, so parallel
                    // edges raise both degree counts and the score.
                    outbound[edge.From] = outbound.TryGetValue(edge.From, out var current) ? current + 1 : 1;
                }

                if (!string.IsNullOrWhiteSpace(edge?.To))
                {
                    inbound[edge.To] = inbound.TryGetValue(edge.To, out var current) ? current + 1 : 1;
                }
            }

            // GraphDelta events describe graph updates, not file edits, so they are excluded from
            // the change signal.
            var changedPaths = changes
                .Where(change => !string.Equals(change.Type, "GraphDelta", StringComparison.OrdinalIgnoreCase))
                .Select(change => NormalizePath(change.Path))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            return nodes
                .Select(node =>
                {
                    // A node with no edges gets zero counts rather than being skipped, so every
                    // node with an id appears in the result.
                    var inboundCount = inbound.TryGetValue(node.Id, out var inValue) ? inValue : 0;
                    var outboundCount = outbound.TryGetValue(node.Id, out var outValue) ? outValue : 0;
                    var memberCount = node.Members?.Count ?? 0;
                    var filePath = ResolveNodePath(node);
                    // Each node is compared against every changed path, so cost grows with nodes
                    // times changes.
                    var isChanged = changedPaths.Any(path => GraphPathMatches(filePath, path));
                    // Weights favour callers over callees: a node with 3 inbound, 2 outbound, 4
                    // members and a changed file scores 3*2.2 + 2*1.8 + 4*0.7 + 8 = 21.0, which
                    // also clears the refactor threshold of 20.
                    var score = (inboundCount * 2.2) + (outboundCount * 1.8) + (memberCount * 0.7) + (isChanged ? 8 : 0);
                    // The score is rounded to one decimal before sorting, so 12.34 and 12.26 both
                    // become 12.3 and tie, and the tie is then broken by label.
                    return new NodeStats
                    {
                        Node = node,
                        Annotation = annotations.TryGetValue(node.Id, out var annotation) ? annotation : null,
                        Inbound = inboundCount,
                        Outbound = outboundCount,
                        Members = memberCount,
                        IsChanged = isChanged,
                        Score = Math.Round(score, 1)
                    };
                })
                .OrderByDescending(stat => stat.Score)
                .ThenBy(stat => stat.Node.Label, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Take(8) is applied after numbering, so ids and fallback labels follow feed order with
        /// GraphDelta events skipped.
        /// </summary>
        private static List<ProjectAiInsightItem> BuildRecentChangeItems(List<BridgeEvent>? changes)
        {
            // The first eight file events in feed order are kept; nothing here sorts by timestamp,
            // so the order of the feed decides which changes appear.
            return (changes ?? new List<BridgeEvent>())
                .Where(change => !string.Equals(change.Type, "GraphDelta", StringComparison.OrdinalIgnoreCase))
                .Select((change, index) =>
                {
                    var path = NormalizePath(change.Path);
                    // Without a path the label uses the event's position among non-GraphDelta
                    // events, so the third such event without a path becomes "change-3".
                    var label = string.IsNullOrWhiteSpace(path) ? $"change-{index + 1}" : Path.GetFileName(path);
                    return new ProjectAiInsightItem
                    {
                        Id = $"change:{index + 1}",
                        Label = label,
                        Value = NormalizeInsightText(string.IsNullOrWhiteSpace(change.ChangeType) ? change.Type : change.ChangeType, 48),
                        Note = NormalizeInsightText(change.Message, 220),
                        FilePath = path,
                        StartLine = 1,
                        EndLine = 1,
                        Kind = "change",
                        Timestamp = NormalizeInsightText(change.Timestamp, 80)
                    };
                })
                .Take(8)
                .ToList();
        }

        /// <summary>
        /// Only the Keywords of annotations already reduced to one per node are read, so repeated
        /// annotations for the same node add nothing to the counts.
        /// </summary>
        private static List<ProjectAiInsightItem> BuildGlossaryItems(IEnumerable<ProjectAiAnnotation>? annotations)
        {
            // Keywords are counted across all annotations case-insensitively; the most frequent 12
            // become terms, ties broken alphabetically, and each group keeps the spelling seen
            // first.
            return (annotations ?? Enumerable.Empty<ProjectAiAnnotation>())
                .SelectMany(annotation => annotation?.Keywords ?? new List<string>())
                .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                .Select(keyword => keyword.Trim())
                .GroupBy(keyword => keyword, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Take(12)
                .Select((group, index) => new ProjectAiInsightItem
                {
                    Id = $"term:{index + 1}",
                    Label = group.Key,
                    Value = $"{group.Count()} refs",
                    Note = "핵심 코드 용어",
                    Kind = "glossary",
                    Score = group.Count()
                })
                .ToList();
        }

        private static List<ProjectAiInsightItem> BuildArchitectureItems(ProjectGraphSnapshot graph, IEnumerable<ProjectAiAnnotation>? annotations)
        {
            // At most eight distinct layout groups, compared ignoring case, become layer items in
            // their listed order, and the first spelling of each group is kept.
            var byGroup = (graph.LayoutHint?.Groups ?? new List<string>())
                .Where(group => !string.IsNullOrWhiteSpace(group))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(8)
                .Select((group, index) => new ProjectAiInsightItem
                {
                    Id = $"layer:{index + 1}",
                    Label = group,
                    Value = "Layer",
                    Note = "책임 경계 후보",
                    Kind = "architecture"
                })
                .ToList();

            // Layout groups take precedence; annotation domains are used only when no groups
            // exist.
            if (byGroup.Count > 0)
            {
                return byGroup;
            }

            // The domain fallback uses the same rules: annotations with domains "UI", "ui" and
            // "Data" give two items, "UI" and "Data".
            var byDomain = (annotations ?? Enumerable.Empty<ProjectAiAnnotation>())
                .Select(annotation => annotation?.Domain ?? string.Empty)
                .Where(domain => !string.IsNullOrWhiteSpace(domain))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(8)
                .Select((domain, index) => new ProjectAiInsightItem
                {
                    Id = $"domain:{index + 1}",
                    Label = domain,
                    Value = "Domain",
                    Note = "도메인 레이어",
                    Kind = "architecture"
                })
                .ToList();
            return byDomain;
        }

        private static List<ProjectAiInsightItem> BuildApiItems(List<ProjectGraphNode>? nodes)
        {
            // Kinds are trimmed and lower-cased before grouping, so "Class" and " class " count
            // together. A null kind joins the "unknown" group, and groups of equal size keep the
            // order in which they were first seen.
            return (nodes ?? new List<ProjectGraphNode>())
                .GroupBy(node => (node.Kind ?? "unknown").Trim().ToLowerInvariant(), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .Take(8)
                .Select((group, index) => new ProjectAiInsightItem
                {
                    Id = $"api:{index + 1}",
                    Label = group.Key,
                    Value = $"{group.Count()}",
                    Note = "심볼 분포",
                    Kind = "api",
                    Score = group.Count()
                })
                .ToList();
        }

        /// <summary>
        /// Shared by the hotspot and dependency lists. The kind argument goes through
        /// NormalizeInsightType, so callers may pass any casing.
        /// </summary>
        private static ProjectAiInsightItem ToNodeInsightItem(NodeStats stat, string kind, string? note)
        {
            // Used when no hotspot reason is given, so the note is never empty.
            var fallback = $"in={stat.Inbound}, out={stat.Outbound}, members={stat.Members}";
            var normalized = string.IsNullOrWhiteSpace(note) ? fallback : note;
            return new ProjectAiInsightItem
            {
                Id = stat.Node.Id,
                Label = ResolveNodeLabel(stat.Node),
                Value = $"in={stat.Inbound} / out={stat.Outbound}",
                Note = NormalizeInsightText(normalized, 220),
                NodeId = stat.Node.Id,
                FilePath = ResolveNodePath(stat.Node),
                StartLine = Math.Max(1, stat.Node.Line),
                EndLine = Math.Max(1, stat.Node.Line),
                Kind = NormalizeInsightType(kind),
                Score = stat.Score
            };
        }

        /// <summary>
        /// Builds a heuristic card with the same clamps and defaults as normalized AI cards; the
        /// title limit is 80 here versus 120 for AI cards.
        /// </summary>
        private static ProjectAiInsightCard BuildCard(
            string id,
            string cardType,
            string title,
            string severity,
            int priority,
            double confidence,
            string updatedAt,
            string summary,
            List<string>? lines = null,
            List<ProjectAiInsightItem>? items = null,
            List<ProjectAiInsightCardAction>? actions = null)
        {
            var resolvedCardType = NormalizeInsightType(cardType);
            if (string.IsNullOrWhiteSpace(resolvedCardType))
            {
                resolvedCardType = "narrative";
            }

            // Items and actions are cloned, so a list passed to more than one card, or reused as a
            // fallback source, never shares instances between cards.
            return new ProjectAiInsightCard
            {
                Id = id,
                CardType = resolvedCardType,
                Title = NormalizeInsightText(title, 80),
                Severity = NormalizeSeverity(severity),
                Priority = Math.Max(0, Math.Min(100, priority)),
                Confidence = Math.Max(0.0, Math.Min(1.0, confidence)),
                UpdatedAt = string.IsNullOrWhiteSpace(updatedAt) ? DateTime.UtcNow.ToString("O") : updatedAt,
                Summary = NormalizeInsightText(summary, 420),
                Lines = (lines ?? new List<string>()).Where(line => !string.IsNullOrWhiteSpace(line)).ToList(),
                Items = (items ?? new List<ProjectAiInsightItem>()).Select(CloneInsightItem).ToList(),
                Actions = (actions ?? new List<ProjectAiInsightCardAction>()).Select(CloneInsightAction).ToList()
            };
        }

        /// <summary>
        /// Falls back from label to file name to raw id so every item has something to show.
        /// </summary>
        private static string ResolveNodeLabel(ProjectGraphNode node)
        {
            // The label is cut at 120 characters with "...", the same limit NormalizeInsightCard
            // later applies to item labels.
            var label = NormalizeInsightText(node.Label, 120);
            if (!string.IsNullOrWhiteSpace(label))
            {
                return label;
            }

            var filePath = ResolveNodePath(node);
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                return Path.GetFileName(filePath);
            }

            return node.Id;
        }

        /// <summary>
        /// Path comes from FilePath first, then a "file:"-prefixed FileId, then a "file:"-prefixed
        /// node id; otherwise empty.
        /// </summary>
        private static string ResolveNodePath(ProjectGraphNode node)
        {
            // An explicit FilePath wins even when the FileId or the id also carries a "file:"
            // path.
            if (!string.IsNullOrWhiteSpace(node.FilePath))
            {
                return NormalizePath(node.FilePath);
            }

            // FileId is used only when it has the "file:" prefix; a FileId without the prefix is
            // ignored, and the node id is tried next.
            if (!string.IsNullOrWhiteSpace(node.FileId) && node.FileId.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizePath(node.FileId["file:".Length..]);
            }

            if (!string.IsNullOrWhiteSpace(node.Id) && node.Id.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizePath(node.Id["file:".Length..]);
            }

            // An empty result means the node has no file, which makes GraphPathMatches return
            // false and leaves the node out of change scoring.
            return string.Empty;
        }

        /// <summary>
        /// Produces the single path form used for display, matching and de-duplication; null or
        /// blank input yields an empty string.
        /// </summary>
        private static string NormalizePath(string? rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return string.Empty;
            }

            var normalized = rawPath.Trim().Replace('\\', '/');
            // Only one "file:" prefix is stripped.
            if (normalized.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized["file:".Length..];
            }

            // Repeats until no doubled slash remains, so "a////b" ends as "a/b".
            while (normalized.Contains("//", StringComparison.Ordinal))
            {
                normalized = normalized.Replace("//", "/");
            }

            return normalized.Trim();
        }

        private static bool GraphPathMatches(string? left, string? right)
        {
            // Both sides are normalized here, so callers may pass raw paths with prefixes or
            // backslashes.
            var normalizedLeft = NormalizePath(left);
            var normalizedRight = NormalizePath(right);
            // Blank paths never match anything, so a node without a resolvable path is never
            // marked as changed.
            if (string.IsNullOrWhiteSpace(normalizedLeft) || string.IsNullOrWhiteSpace(normalizedRight))
            {
                return false;
            }

            // An exact match ignores case, so "Src/A.cs" and "src/a.cs" count as the same file.
            if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Suffix match only on a whole path segment: "src/a/Foo.cs" matches "a/Foo.cs" but not
            // "Foo.cs" inside "src/MyFoo.cs", because the separator is prepended before comparing.
            return normalizedLeft.EndsWith("/" + normalizedRight, StringComparison.OrdinalIgnoreCase) ||
                   normalizedRight.EndsWith("/" + normalizedLeft, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeInsightType(string? value)
        {
            // Lower-casing uses the invariant culture, so the result does not depend on the
            // machine's current culture.
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            // Runs of any character outside a-z0-9 collapse to one hyphen and edge hyphens are
            // dropped, so "Blast Radius Map" and "blast_radius__map" both become
            // "blast-radius-map"; non-ASCII letters are replaced too, so an all-Korean type
            // becomes empty and callers fall back to "narrative".
            normalized = global::System.Text.RegularExpressions.Regex.Replace(normalized, "[^a-z0-9]+", "-").Trim('-');
            return normalized;
        }

        private static string NormalizeSeverity(string? value)
        {
            // Examples: "High" and "ERROR" both become "critical", "warn" becomes "warning", and
            // "ok" becomes "success".
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            // Unknown or missing severities become "info", so the UI only sees four values.
            return normalized switch
            {
                "warn" or "warning" => "warning",
                "high" or "critical" or "error" => "critical",
                "success" or "ok" => "success",
                _ => "info"
            };
        }

        private static string NormalizeLevel(string? value)
        {
            // Anything other than "lite" or "deep", including null or blank input, becomes
            // "standard".
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            return normalized switch
            {
                "lite" => "lite",
                "deep" => "deep",
                _ => "standard"
            };
        }

        /// <summary>
        /// PushCard passes types that are already normalized, so an AI type written as "Risk Radar"
        /// arrives as "risk-radar" and matches.
        /// </summary>
        private static bool IsRiskType(string cardType)
        {
            // Any type containing "risk-radar", or exactly "risk", counts as a risk card for the
            // one-per-set rule.
            return cardType.Contains("risk-radar", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(cardType, "risk", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Titles for the built-in card types; "architecture-map" maps to "Architecture" here,
        /// while the heuristic card itself uses "Architecture Map".
        /// </summary>
        private static string GetDefaultTitle(string cardType)
        {
            // The keys are normalized types, so the lookup is exact; any type outside these
            // fifteen gets "Insight".
            return cardType switch
            {
                "hotspot-leaderboard" => "Hotspot Leaderboard",
                "blast-radius-map" => "Blast Radius",
                "dependency-hub-bridge-leaf" => "Dependency Hub/Bridge/Leaf",
                "frame-loop-cost-watchlist" => "Frame/Loop Cost Watchlist",
                "change-narrative" => "최근 변경 스토리",
                "threading-ownership-story" => "Threading & Ownership Story",
                "media-pipeline-health-report" => "Media Pipeline Health Report",
                "error-handling-recovery-map" => "Error Handling & Recovery Map",
                "security-attack-surface" => "Security / Attack Surface",
                "observability-gap-card" => "테스트/관측성 빈틈",
                "project-glossary" => "Project Glossary",
                "architecture-map" => "Architecture",
                "api-surface-snapshot" => "API Surface Snapshot",
                "refactor-candidate-pack" => "Refactor Candidate Pack",
                "build-deps-health" => "Build/Deps Health",
                _ => "Insight"
            };
        }

        private static string NormalizeInsightText(string? value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // Line breaks become spaces so text stays on one line; text over the limit is cut and
            // gets "...", so results can exceed maxLength by up to three characters.
            var normalized = value.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (normalized.Length <= maxLength)
            {
                return normalized;
            }

            // With maxLength 5, "abc  defg" is cut to "abc  ", trimmed to "abc", and returned as
            // "abc...".
            return normalized[..maxLength].TrimEnd() + "...";
        }
        /// <summary>
        /// Case-insensitive substring test that returns true on the first token found; empty text
        /// or no tokens give false.
        /// </summary>
        internal static bool InsightTextMatches(string? text, params string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(text) || tokens is null || tokens.Length == 0)
            {
                return false;
            }

            // Only the text is lower-cased once; each token is trimmed and lower-cased inside the
            // loop before the ordinal Contains.
            var normalized = text.ToLowerInvariant();
            foreach (var token in tokens)
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    continue;
                }

                // Because both sides are lower-cased, "FrameLoop" matches the token "Loop", and a
                // token with surrounding spaces still matches once trimmed.
                if (normalized.Contains(token.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Joins node fields, annotation text, keywords and members into one string so each keyword
        /// filter searches all of them at once.
        /// </summary>
        private static string BuildNodeHaystack(NodeStats stat)
        {
            var annotation = stat.Annotation;
            var keywords = annotation?.Keywords ?? new List<string>();
            var members = stat.Node.Members ?? new List<string>();
            // Missing parts join as empty strings and leave runs of spaces, which no token can
            // match. The node's Group is not included; only the build list reads it.
            return string.Join(" ", new[]
            {
                stat.Node.Label ?? string.Empty,
                stat.Node.Kind ?? string.Empty,
                stat.Node.SymbolName ?? string.Empty,
                stat.Node.FilePath ?? string.Empty,
                annotation?.Summary ?? string.Empty,
                annotation?.DepNote ?? string.Empty,
                annotation?.FlowRole ?? string.Empty,
                annotation?.ChangeRisk ?? string.Empty,
                annotation?.HotspotReason ?? string.Empty,
                string.Join(" ", keywords),
                string.Join(" ", members)
            });
        }
        /// <summary>
        /// Per-node metrics computed once and shared by all heuristic lists.
        /// </summary>
        private sealed class NodeStats
        {
            /// <summary>
            /// The node is held by reference, so items built from a stat read the same node object
            /// that was passed to BuildNodeStats.
            /// </summary>
            public required ProjectGraphNode Node { get; init; }
            /// <summary>
            /// The annotation is marked required yet may be null, so every construction has to set
            /// it explicitly, as BuildNodeStats does with its lookup.
            /// </summary>
            public required ProjectAiAnnotation? Annotation { get; init; }
            public int Inbound { get; init; }
            public int Outbound { get; init; }
            public int Members { get; init; }
            public bool IsChanged { get; init; }
            /// <summary>
            /// Holds the weighted sum rounded to one decimal; the refactor filter compares it
            /// against 20, and item values print it with one decimal.
            /// </summary>
            public double Score { get; init; }
        }
    }
}
