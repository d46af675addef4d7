/*
 * Compares, copies and cleans up AI annotation snapshots for a code map, and links their evidence
 * back to graph nodes. BuildAiDelta diffs two snapshots by node id, and CloneAiSnapshot makes a
 * detached copy with defaults filled in. Both pass feature-card evidence through
 * NormalizeAiEvidence, while the clone also passes each annotation through NormalizeAiAnnotation.
 * ResolveEvidenceFilePath supplies evidence paths to InferNodeIdsFromEvidence, which matches them
 * against the path-to-node-id maps built by BuildGraphNodeLookupByFile, via TryAppendNodeIds. All
 * methods are static and share no state.
 */
using ZalvoTo.Core.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZalvoTo.Shared.Services
{
    public partial class CodeMasterStateService
    {
        #region ai annotation normalization
        /// <summary>
        /// Reports annotations in next that are new or differ from previous, plus previous node ids
        /// missing from next; all other fields come from next, with defaults when next is null.
        /// Example: previous {A, B} and next {B changed, C} give updated [B, C] and removed [A].
        /// </summary>
        private static ProjectAiAnnotationDelta BuildAiDelta(
            ProjectAiAnnotationSnapshot? previous,
            ProjectAiAnnotationSnapshot? next)
        {
            // If two annotations share a NodeId under ordinal comparison, the last one is kept.
            // Blank ids are dropped first, so they are never compared or reported as removed.
            var previousAnnotations = (previous?.Annotations ?? [])
                .Where(a => !string.IsNullOrWhiteSpace(a.NodeId))
                .GroupBy(a => a.NodeId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

            // Ids are keyed ordinally, so "Node" and "node" count as two different annotations.
            var nextAnnotations = (next?.Annotations ?? [])
                .Where(a => !string.IsNullOrWhiteSpace(a.NodeId))
                .GroupBy(a => a.NodeId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);

            var updatedAnnotations = new List<ProjectAiAnnotation>();
            foreach (var pair in nextAnnotations)
            {
                // An id with no previous entry is new, and new annotations are reported in the
                // same updated list as changed ones.
                if (!previousAnnotations.TryGetValue(pair.Key, out var existing))
                {
                    updatedAnnotations.Add(pair.Value);
                    continue;
                }

                // Change detection compares whole serialized annotations, so a difference in any
                // serialized property, including nested evidence, marks the annotation as updated.
                var left = JsonSerializer.Serialize(existing);
                var right = JsonSerializer.Serialize(pair.Value);
                if (!string.Equals(left, right, StringComparison.Ordinal))
                    updatedAnnotations.Add(pair.Value);
            }

            // Only previous ids that survived the blank-id filter can be reported here.
            var removedNodeIds = previousAnnotations.Keys
                .Where(nodeId => !nextAnnotations.ContainsKey(nodeId))
                .ToList();

            // Unlike CloneAiSnapshot, Status passes through as null here and annotations are not
            // normalized. When next is null, GeneratedAt is the current UTC time in round-trip
            // format, so two such deltas differ in that field.
            return new ProjectAiAnnotationDelta
            {
                ViewId = next?.ViewId ?? DefaultViewId,
                SchemaVersion = next?.SchemaVersion ?? CodeMapSchemaVersion,
                PromptPackVersion = next?.PromptPackVersion ?? CodeMapPromptPackVersion,
                ContextHash = next?.ContextHash ?? string.Empty,
                GeneratedAt = next?.GeneratedAt ?? DateTime.UtcNow.ToString("O"),
                OutputLanguage = next?.OutputLanguage ?? DefaultOutputLanguage,
                Model = next?.Model is { } model
                    ? new AiModelMeta
                    {
                        Provider = model.Provider ?? string.Empty,
                        Name = model.Name ?? string.Empty
                    }
                    : null,
                Level = next?.Level ?? "standard",
                UpdatedAnnotations = updatedAnnotations,
                RemovedNodeIds = removedNodeIds,
                KeyNodeIds = next?.KeyNodeIds?.ToList() ?? [],
                FeatureCards = next?.FeatureCards?.Select(card => new ProjectAiFeatureCard
                {
                    FeatureId = card.FeatureId,
                    Title = card.Title,
                    ScopePath = card.ScopePath,
                    Summary = card.Summary,
                    Highlights = card.Highlights?.ToList() ?? [],
                    DetailItems = card.DetailItems?.ToList() ?? [],
                    NodeIds = card.NodeIds?.ToList() ?? [],
                    Evidence = card.Evidence?.Select(NormalizeAiEvidence).ToList() ?? [],
                    Status = card.Status,
                    Icon = card.Icon,
                    Confidence = card.Confidence
                }).ToList() ?? [],
                InsightCards = next?.InsightCards?.Select(CodeMasterInsightCardBuilder.CloneInsightCard).ToList() ?? [],
                Narrative = next?.Narrative ?? string.Empty,
                SetupRequired = next?.SetupRequired ?? false,
                Status = next?.Status,
                IsHeuristic = next?.IsHeuristic ?? false
            };
        }

        /// <summary>
        /// Every list is rebuilt with ToList, so edits to the returned lists do not touch the
        /// source lists. A null source yields a default snapshot with empty lists. Annotations are
        /// normalized, which can drop evidence and lower confidence in the copy.
        /// </summary>
        private static ProjectAiAnnotationSnapshot CloneAiSnapshot(ProjectAiAnnotationSnapshot? source)
        {
            return new ProjectAiAnnotationSnapshot
            {
                ViewId = source?.ViewId ?? DefaultViewId,
                SchemaVersion = source?.SchemaVersion ?? CodeMapSchemaVersion,
                PromptPackVersion = source?.PromptPackVersion ?? CodeMapPromptPackVersion,
                ContextHash = source?.ContextHash ?? string.Empty,
                GeneratedAt = source?.GeneratedAt ?? DateTime.UtcNow.ToString("O"),
                OutputLanguage = source?.OutputLanguage ?? DefaultOutputLanguage,
                Model = source?.Model is { } model
                    ? new AiModelMeta
                    {
                        Provider = model.Provider ?? string.Empty,
                        Name = model.Name ?? string.Empty
                    }
                    : null,
                Level = source?.Level ?? "standard",
                Narrative = source?.Narrative ?? string.Empty,
                SetupRequired = source?.SetupRequired ?? false,
                Status = source?.Status ?? string.Empty,
                IsHeuristic = source?.IsHeuristic ?? false,
                KeyNodeIds = source?.KeyNodeIds?.ToList() ?? [],
                FeatureCards = source?.FeatureCards?.Select(card => new ProjectAiFeatureCard
                {
                    FeatureId = card.FeatureId,
                    Title = card.Title,
                    ScopePath = card.ScopePath,
                    Summary = card.Summary,
                    Highlights = card.Highlights?.ToList() ?? [],
                    DetailItems = card.DetailItems?.ToList() ?? [],
                    NodeIds = card.NodeIds?.ToList() ?? [],
                    Evidence = card.Evidence?.Select(NormalizeAiEvidence).ToList() ?? [],
                    Status = card.Status,
                    Icon = card.Icon,
                    Confidence = card.Confidence
                }).ToList() ?? [],
                InsightCards = source?.InsightCards?.Select(CodeMasterInsightCardBuilder.CloneInsightCard).ToList() ?? [],
                Annotations = source?.Annotations?.Select(NormalizeAiAnnotation).ToList() ?? []
            };
        }

        /// <summary>
        /// Null-valued properties are left out of the JSON, so adding a property that is null does
        /// not change the hash. Prefixing the prompt pack version changes the hash for an identical
        /// payload whenever that version changes.
        /// </summary>
        private static string BuildAiContextHash(object payload)
        {
            var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });
            return HashStringToHex($"{CodeMapPromptPackVersion}|{json}");
        }

        /// <summary>
        /// A snapshot counts only if it carries at least one annotation, feature card or insight
        /// card; a snapshot with only a narrative or metadata is rejected.
        /// </summary>
        private static bool IsSnapshotContractValid(ProjectAiAnnotationSnapshot? snapshot)
        {
            if (snapshot is null)
                return false;

            return (snapshot.Annotations?.Count ?? 0) > 0
                || (snapshot.FeatureCards?.Count ?? 0) > 0
                || (snapshot.InsightCards?.Count ?? 0) > 0;
        }

        private static ProjectAiAnnotation NormalizeAiAnnotation(ProjectAiAnnotation? annotation)
        {
            // Take(4) runs before the path filter, so at most the first four raw items are
            // considered, and dropped items are not replaced by later ones. Example: with five
            // items where the second has no path, three are kept.
            var evidence = (annotation?.Evidence ?? [])
                .Take(4)
                .Select(NormalizeAiEvidence)
                .Where(item => !string.IsNullOrWhiteSpace(ResolveEvidenceFilePath(item)))
                .ToList();

            // Confidence is clamped to 0..1, and a missing value becomes 0. Without any surviving
            // evidence it is capped, so 0.9 becomes 0.35.
            var confidence = Math.Max(0d, Math.Min(1d, annotation?.Confidence ?? 0));
            if (evidence.Count == 0)
                confidence = Math.Min(0.35d, confidence);

            // Keywords drop blanks before taking eight, so up to eight non-blank keywords survive.
            return new ProjectAiAnnotation
            {
                NodeId = annotation?.NodeId ?? string.Empty,
                Summary = annotation?.Summary ?? string.Empty,
                Domain = annotation?.Domain ?? string.Empty,
                FeatureTag = annotation?.FeatureTag ?? string.Empty,
                FlowRole = annotation?.FlowRole ?? string.Empty,
                ChangeRisk = annotation?.ChangeRisk ?? string.Empty,
                DepNote = annotation?.DepNote ?? string.Empty,
                HotspotReason = annotation?.HotspotReason ?? string.Empty,
                Keywords = (annotation?.Keywords ?? [])
                    .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
                    .Take(8)
                    .ToList(),
                Confidence = confidence,
                Evidence = evidence
            };
        }

        private static AiEvidence NormalizeAiEvidence(AiEvidence? evidence)
        {
            // Path precedence is FilePath, then File, then FileId as a last resort.
            var filePath = NormalizeGraphPath(
                !string.IsNullOrWhiteSpace(evidence?.FilePath)
                    ? evidence!.FilePath
                    : string.IsNullOrWhiteSpace(evidence?.File)
                        ? evidence?.FileId ?? string.Empty
                        : evidence!.File);

            // A "file:" prefix is removed case-insensitively and the rest normalized again, so a
            // FileId of "file:src/a.cs" yields the path "src/a.cs".
            if (filePath.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                filePath = NormalizeGraphPath(filePath["file:".Length..]);
            }

            // A supplied FileId is kept as given; only a blank one is rebuilt from the resolved
            // path.
            var fileId = string.IsNullOrWhiteSpace(evidence?.FileId)
                ? BuildFileId(filePath)
                : evidence!.FileId;

            // Range lines win over the flat StartLine and EndLine fields. The start line is at
            // least 1 and the end line at least the start line, so start 10 with end 4 becomes
            // 10..10. Columns are only raised to 1, and endCol is not tied to startCol.
            var startLine = Math.Max(1, evidence?.Range?.Start?.Line ?? evidence?.StartLine ?? 1);
            var endLine = Math.Max(startLine, evidence?.Range?.End?.Line ?? evidence?.EndLine ?? startLine);
            var startCol = Math.Max(1, evidence?.Range?.Start?.Col ?? 1);
            var endCol = Math.Max(1, evidence?.Range?.End?.Col ?? 1);
            // The default kind is "code"; any other kind is trimmed and lowercased so it compares
            // the same way.
            var kind = string.IsNullOrWhiteSpace(evidence?.Kind) ? "code" : evidence!.Kind.Trim().ToLowerInvariant();
            var note = !string.IsNullOrWhiteSpace(evidence?.Note)
                ? evidence!.Note
                : evidence?.Reason ?? string.Empty;
            // The excerpt is passed to TrimExcerpt with a limit of 200.
            var excerpt = TrimExcerpt(evidence?.Excerpt, 200);
            // A missing id is derived from the file id, kind, lines and note, so the same evidence
            // gets the same "evc:" id on each run; excerpt and columns do not affect it.
            var id = string.IsNullOrWhiteSpace(evidence?.Id)
                ? $"evc:{HashStringToHex($"{fileId}|{kind}|{startLine}|{endLine}|{note}").Substring(0, 12).ToLowerInvariant()}"
                : evidence!.Id;

            // Legacy fields mirror the new ones: File copies FilePath, Reason copies Note, and
            // StartLine and EndLine copy the range lines.
            return new AiEvidence
            {
                Id = id,
                Kind = kind,
                FileId = fileId,
                FilePath = filePath,
                Range = BuildSourceRange(startLine, startCol, endLine, endCol),
                SymbolId = evidence?.SymbolId ?? string.Empty,
                QualifiedName = evidence?.QualifiedName ?? string.Empty,
                Excerpt = excerpt,
                Note = note,
                File = filePath,
                StartLine = startLine,
                EndLine = endLine,
                Reason = note
            };
        }

        /// <summary>
        /// FileId is used only when it carries a "file:" prefix, so evidence with just a plain id
        /// resolves to empty and counts as pathless.
        /// </summary>
        private static string ResolveEvidenceFilePath(AiEvidence? evidence)
        {
            if (evidence is null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(evidence.FilePath))
            {
                return NormalizeGraphPath(evidence.FilePath);
            }

            if (!string.IsNullOrWhiteSpace(evidence.File))
            {
                return NormalizeGraphPath(evidence.File);
            }

            if (!string.IsNullOrWhiteSpace(evidence.FileId) &&
                evidence.FileId.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeGraphPath(evidence.FileId["file:".Length..]);
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps each normalized file path, matched case-insensitively, to its distinct node ids in
        /// the order met; fileOnly keeps only nodes whose kind is "file". Null nodes, blank ids and
        /// nodes without a path are skipped.
        /// </summary>
        private static Dictionary<string, List<string>> BuildGraphNodeLookupByFile(IEnumerable<ProjectGraphNode>? nodes, bool fileOnly)
        {
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var node in nodes ?? [])
            {
                if (node is null || string.IsNullOrWhiteSpace(node.Id))
                    continue;

                if (fileOnly && !string.Equals(node.Kind, "file", StringComparison.OrdinalIgnoreCase))
                    continue;

                var filePath = NormalizeGraphPath(ResolveGraphNodeFilePath(node));
                if (string.IsNullOrWhiteSpace(filePath))
                    continue;

                if (!result.TryGetValue(filePath, out var ids))
                {
                    ids = [];
                    result[filePath] = ids;
                }

                // The duplicate check is ordinal and linear over the list.
                if (!ids.Contains(node.Id, StringComparer.Ordinal))
                    ids.Add(node.Id);
            }

            return result;
        }

        /// <summary>
        /// Collects distinct node ids for evidence paths in evidence order. For each path,
        /// file-kind nodes are preferred, and the all-nodes map is used only when the file map has
        /// no entry for that path.
        /// </summary>
        private static List<string> InferNodeIdsFromEvidence(
            IEnumerable<AiEvidence> evidence,
            Dictionary<string, List<string>> fileNodeIds,
            Dictionary<string, List<string>> allNodeIdsByFile,
            int maxCount)
        {
            var result = new List<string>();
            foreach (var item in evidence ?? [])
            {
                var filePath = NormalizeGraphPath(ResolveEvidenceFilePath(item));
                if (string.IsNullOrWhiteSpace(filePath))
                    continue;

                // True means the file map had entries for this path, even if every id was already
                // collected, so the fallback map is skipped.
                if (TryAppendNodeIds(fileNodeIds, filePath, result, maxCount))
                    continue;

                TryAppendNodeIds(allNodeIdsByFile, filePath, result, maxCount);
                // This count check runs only after the fallback lookup; a full result from the
                // file map continues to the next item instead.
                if (result.Count >= maxCount)
                    break;
            }

            return result;
        }

        /// <summary>
        /// Returns true whenever the lookup holds a non-empty list for the path, however many ids
        /// were actually added. It returns false for a null lookup, a blank path or a missing
        /// entry, which is what sends the caller to its fallback map.
        /// </summary>
        private static bool TryAppendNodeIds(
            Dictionary<string, List<string>>? lookup,
            string filePath,
            List<string> results,
            int maxCount)
        {
            if (lookup is null || string.IsNullOrWhiteSpace(filePath))
                return false;

            if (!lookup.TryGetValue(filePath, out var nodeIds) || nodeIds is null || nodeIds.Count == 0)
                return false;

            foreach (var nodeId in nodeIds)
            {
                if (string.IsNullOrWhiteSpace(nodeId))
                    continue;

                if (!results.Contains(nodeId, StringComparer.Ordinal))
                {
                    results.Add(nodeId);
                    // Appending stops as soon as the count reaches maxCount, leaving the rest of
                    // this file's ids out.
                    if (results.Count >= maxCount)
                        return true;
                }
            }

            return true;
        }
        #endregion
    }
}
