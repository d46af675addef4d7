/*
 * Derives feature statistics, insight cards, chat replies and ranked feature clusters from an
 * in-memory code graph of nodes and edges plus per-file symbol rows. ComputeFeatureStats and
 * EnrichGraphWithRealHintsInMemory reach kernel services by reflection, and fall back to an empty
 * result or no change when those services can't be loaded or throw. BuildAiCards turns the stats
 * into display cards with clamped percentages. BuildFeatureClusterAccumulators merges nodes,
 * edges, cards, insight evidence, recent changes and chat activity into per-scope accumulators,
 * and ComputeClusterRankScore orders them. BuildRuleBasedChat answers questions by keyword
 * dispatch, and TryParseCustomChat extracts reply text from several JSON shapes.
 */
using System.Linq;
using System.Text.Encodings.Web;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Globalization;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using ZalvoTo.Core;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Kernel.Services;
using Constants = ZalvoTo.Core.Constants;

namespace ZalvoTo.Shared.Services;

public partial class CodeMasterStateService
{
    /// <summary>
    /// Gets per-feature statistics by calling a static kernel method through reflection. Any
    /// failure gives an empty list instead of an exception, whether the type won't load, the method
    /// is missing, the invoked code throws, or the result can't be cast.
    /// </summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types")]
    private List<ProjectFeatureStats> ComputeFeatureStats(List<ProjectGraphNode> nodes, List<ProjectGraphEdge> edges)
    {
        try
        {
            // With throwOnError false, Type.GetType returns null when the assembly or type can't
            // be resolved, and the null-conditional chain below turns that into a null MethodInfo.
            var t = Type.GetType("ZalvoTo.Kernel.Services.CodeGraphBuilder, ZalvoTo.Kernel", throwOnError: false);
            var mi = t?.GetMethod("ComputeFeatureStatsFromNodes", BindingFlags.Public | BindingFlags.Static);
            if (mi == null) return new List<ProjectFeatureStats>();
            // The reflected method is given arrays, so these are snapshots and the caller's lists
            // are not passed.
            var arr = nodes.ToArray();
            var eds = edges.ToArray();
            // Each node's line count is EndLine - StartLine + 1, floored at 1. Its byte estimate
            // is the larger of Size and lines × 40. For example, StartLine 10 and EndLine 19 give
            // 10 lines and at least 400 bytes. An inverted range gives 1 line and at least 40
            // bytes.
            var locs = arr.Select(n => new KeyValuePair<string, LocMetrics>(n.Id, new LocMetrics() { Lines = Math.Max(1, n.EndLine - n.StartLine + 1), Bytes = Math.Max(n.Size, Math.Max(1, n.EndLine - n.StartLine + 1) * 40) })).ToDictionary(k => k.Key, v => v.Value);
            // The configured thresholds only raise these floors and never lower them. A
            // FunctionMaxLines of 120 is sent as 250, and a HighRiskFunctions of 30 as 100. A null
            // return becomes an empty list.
            return (List<ProjectFeatureStats>)(mi.Invoke(null, new object[] { arr, eds, locs, Math.Max(250, _featureThresholds.FunctionMaxLines), Math.Max(100, _featureThresholds.HighRiskFunctions), Math.Max(1, _featureThresholds.LargeFeatureFunctions), Math.Max(2, _featureThresholds.LargeFeatureUnits) }) ?? new List<ProjectFeatureStats>());
        }
        catch
        {
            // Exceptions thrown inside the invoked method arrive as TargetInvocationException and
            // end here too, so callers never see kernel failures.
            return new List<ProjectFeatureStats>();
        }
    }
    /// <summary>
    /// Enriches the graph in two reflected steps: build an index from nodes and symbol rows, then
    /// pass that index to EnrichGraph. If either method is missing or the index is null, it returns
    /// early and the graph stays as it was. Exceptions are swallowed.
    /// </summary>
    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types")]
    private void EnrichGraphWithRealHintsInMemory(List<ProjectGraphNode> nodes, List<ProjectGraphEdge> edges, List<ProjectFileSymbolInfo> rows)
    {
        try
        {
            var t = Type.GetType("ZalvoTo.Kernel.Services.CodeRelationHintService, ZalvoTo.Kernel", throwOnError: false);
            var buildMi = t?.GetMethod("BuildIndex", BindingFlags.Public | BindingFlags.Static);
            var enrichMi = t?.GetMethod("EnrichGraph", BindingFlags.Public | BindingFlags.Static);
            if (buildMi == null || enrichMi == null)
            {
                return;
            }
            // BuildIndex receives array copies of the node and row lists.
            var index = buildMi.Invoke(null, new object[] { nodes.ToArray(), rows.ToArray() });
            if (index == null)
            {
                return;
            }
            // The live nodes and edges lists are passed, not arrays, so any additions or changes
            // EnrichGraph makes end up in the caller's lists.
            enrichMi.Invoke(null, new object[] { nodes, edges, index, string.Empty, 60, false });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds one insight card per feature stat and orders the cards by ImpactPercent descending,
    /// then by feature name ignoring case. Node ids must be unique under the default comparer, or
    /// the ToDictionary call throws.
    /// </summary>
    private static List<ProjectAiInsightCard> BuildAiCards(List<ProjectFeatureStats> stats, List<ProjectGraphNode> nodes, List<ProjectGraphEdge> edges, List<ProjectFileSymbolInfo> rows)
    {
        var nodeMap = nodes.ToDictionary(n => n.Id, n => n);
        return stats.Select(s =>
        {
            // Related files are found through "contains" edges that point into the feature's
            // nodes. The container's FilePath is used, or FileName when FilePath is null. Blank
            // results are dropped and duplicates are removed ignoring case.
            var relatedFiles = edges.Where(e => e.Type == "contains" && s.NodeIds.Contains(e.To) && nodeMap.ContainsKey(e.From))
                .Select(e => nodeMap[e.From].FilePath ?? nodeMap[e.From].FileName ?? string.Empty)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var relatedFunctions = nodes.Where(n => s.NodeIds.Contains(n.Id) && n.Type == Constants.NodeTypes.Function).Select(n => n.Label).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Only an exact, case-sensitive "Uncategorized" name gets the catch-all wording.
            var responsibility = string.Equals(s.Name, "Uncategorized", StringComparison.Ordinal)
                ? "Collects unclassified code nodes and surfaces areas with low semantic coverage."
                : $"Provides the {s.Name} capability and coordinates related code paths.";
            // A FunctionCount of zero switches the text to the structural-code message, whatever
            // OtherSymbolCount holds.
            var functions = s.FunctionCount > 0 ? $"{s.FunctionCount} functions and {s.OtherSymbolCount} supporting symbols across {s.CodeFiles} files." : "No function-level nodes were identified; mostly structural/data code.";
            var dependencies = $"{s.InternalDependencies} internal links, {s.ExternalDependencies} outgoing dependency links, {s.DownstreamImpact} downstream impacts.";
            var modules = s.HighRiskFunctions > 0
                ? $"{s.HighRiskFunctions} high-risk functions detected with quality score {s.QualityScore:0}."
                : $"Quality score {s.QualityScore:0}. No high-risk hotspots detected from heuristic thresholds.";
            // The propagation count adds InternalDependencies and DownstreamImpact. External links
            // are left out here even though they count toward ImpactPercent.
            var impact = s.InternalDependencies == 0
                ? "Self-contained module with limited internal dependency chain."
                : $"Changes here can propagate through {s.InternalDependencies + s.DownstreamImpact} dependency links.";
            var sampleNames = relatedFunctions.Take(25).ToList();
            // Only calls edges with both ends inside the feature are used. Take(20) is applied
            // before unresolved endpoints are filtered out, so fewer than 20 highlights can come
            // back.
            var sampleCalls = edges.Where(e => e.Type == "calls" && s.NodeIds.Contains(e.From) && s.NodeIds.Contains(e.To)).Take(20).Select(e => nodeMap.TryGetValue(e.From, out var a) && nodeMap.TryGetValue(e.To, out var b) ? $"{a.Label} -> {b.Label}" : string.Empty).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            // Each dependency, downstream impact or high-risk function is worth 9 points. Internal
            // 3, external 2, downstream 4 and high-risk 1 give 10 × 9 = 90. Twelve or more such
            // counts go past 100 and are clamped when the card is built.
            var impactPercent = (int)Math.Round((s.InternalDependencies + s.ExternalDependencies + s.DownstreamImpact + s.HighRiskFunctions) * 9d);
            // A quality score of 45 maps to 0, and each further 45 points adds 100, plus 6 per
            // high-risk function, clamped to 0–100. QualityScore 72 with 2 high-risk functions
            // gives 60 + 12 = 72. QualityScore 30 with none gives about -33, which clamps to 0.
            var riskPercent = Math.Max(0, Math.Min(100, (int)Math.Round(((s.QualityScore - 45) / 45d * 100d) + (s.HighRiskFunctions * 6))));
            // RelatedFiles is capped at 32 entries, RelatedSymbols at the first 64 node ids, and
            // FunctionNames at 25 labels.
            return new ProjectAiInsightCard
            {
                FeatureId = s.FeatureId,
                Feature = s.Name,
                ScopePath = s.ScopePath,
                Responsibility = responsibility,
                Functions = functions,
                Dependencies = dependencies,
                Modules = modules,
                Impact = impact,
                RelatedFiles = relatedFiles.Take(32).ToList(),
                RelatedSymbols = s.NodeIds.Take(64).ToList(),
                FunctionNames = sampleNames,
                DependencyHighlights = sampleCalls,
                ImpactPercent = Math.Max(0, Math.Min(100, impactPercent)),
                RiskPercent = riskPercent
            };
        })
        .OrderByDescending(x => x.ImpactPercent)
        .ThenBy(x => x.Feature, StringComparer.OrdinalIgnoreCase)
        .ToList();
    }

    /// <summary>
    /// The module wording is used only when both inputs are blank, so the quoted values it embeds
    /// are then empty or whitespace. Otherwise the feature wording is used.
    /// </summary>
    private static string TryBuildSemanticPrompt(string classification, string capability)
    {
        var text = $"{classification} {capability}".Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return $"High-level summary for module '{classification}' describing capability '{capability}': Highlights: Responsibility, Functions, Dependency Highlights, Impact, Modules";
        }
        return $"High-level summary for feature '{classification}' with keywords '{capability}'. Highlights: Responsibility, Functions, Dependencies, Impact, Affected Modules";
    }

    /// <summary>
    /// Tries to pull reply text out of a chat payload, returning true with trimmed text on the
    /// first match. The order is: a bare http or https URL as-is, a JSON string literal, the first
    /// non-blank string property among five fixed keys, every non-blank messages[].content joined
    /// by a blank line, then choices[0].message.content and finally choices[0].text. Anything else
    /// gives false and an empty response.
    /// </summary>
    private static bool TryParseCustomChat(string content, out string response)
    {
        response = string.Empty;
        var cleaned = (content ?? string.Empty).Trim();
        if (cleaned.Length == 0)
        {
            return false;
        }

        // URLs are checked before JSON parsing, so a link-only reply passes through unchanged,
        // including any trailing text after it.
        if (cleaned.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || cleaned.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            response = cleaned;
            return true;
        }

        try
        {
            using var doc = JsonDocument.Parse(cleaned);
            var root = doc.RootElement;
            // A root that is a JSON string, as in "\"hello\"", is unwrapped. A blank string falls
            // through and ends in false, because a string root has no properties to check.
            if (root.ValueKind == JsonValueKind.String)
            {
                var nested = root.GetString();
                if (!string.IsNullOrWhiteSpace(nested))
                {
                    response = nested.Trim();
                    return true;
                }
            }

            const string responseKey = "resp" + "onse";
            const string answerKey = "an" + "swer";
            const string textKey = "te" + "xt";
            const string contentKey = "con" + "tent";
            const string outputKey = "out" + "put";
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Keys are checked in array order, so when a payload has both response and text,
                // response wins. A key that is present but holds a non-string value, or a blank
                // string, is skipped.
                foreach (var key in new[] { responseKey, answerKey, textKey, contentKey, outputKey })
                {
                    if (root.TryGetProperty(key, out var prop) && prop.ValueKind == JsonValueKind.String)
                    {
                        var candidate = prop.GetString();
                        if (!string.IsNullOrWhiteSpace(candidate))
                        {
                            response = candidate.Trim();
                            return true;
                        }
                    }
                }

                // Messages without a string content property are skipped. If none of the message
                // contents is usable, the choices shape is still tried.
                if (root.TryGetProperty("messages", out var messages) && messages.ValueKind == JsonValueKind.Array)
                {
                    var list = new List<string>();
                    foreach (var message in messages.EnumerateArray())
                    {
                        if (message.ValueKind == JsonValueKind.Object && message.TryGetProperty(contentKey, out var messageContent) && messageContent.ValueKind == JsonValueKind.String)
                        {
                            if (!string.IsNullOrWhiteSpace(messageContent.GetString()))
                            {
                                list.Add(messageContent.GetString()!.Trim());
                            }
                        }
                    }
                    if (list.Count > 0)
                    {
                        response = string.Join(Environment.NewLine + Environment.NewLine, list);
                        return true;
                    }
                }

                // Only the first choice is examined. An empty choices array, or a first element
                // that isn't an object, ends the search.
                if (root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0 && choices[0].ValueKind == JsonValueKind.Object)
                {
                    var first = choices[0];
                    if (first.TryGetProperty("message", out var message))
                    {
                        if (message.ValueKind == JsonValueKind.Object && message.TryGetProperty(contentKey, out var contentElement) && contentElement.ValueKind == JsonValueKind.String)
                        {
                            var messageText = contentElement.GetString();
                            if (!string.IsNullOrWhiteSpace(messageText))
                            {
                                response = messageText.Trim();
                                return true;
                            }
                        }
                    }
                    if (first.TryGetProperty(textKey, out var textElement) && textElement.ValueKind == JsonValueKind.String)
                    {
                        var choiceText = textElement.GetString();
                        if (!string.IsNullOrWhiteSpace(choiceText))
                        {
                            response = choiceText.Trim();
                            return true;
                        }
                    }
                }
            }
        }
        catch (JsonException)
        {
            // ignore malformed payload
        }

        // Valid JSON of any other shape, such as a number, an array root or an object with none of
        // the keys, also reaches this point.
        return false;
    }

    /// <summary>
    /// Answers a chat question without a model. Branches are tried in a fixed order and the first
    /// one that applies returns: open-files questions, summary questions, cluster or status
    /// questions when clusters exist, keyword-ranked evidence, and finally a generic help text.
    /// Matching is by lowercase substring, so "give me a summary of open files" is handled by the
    /// open-files branch.
    /// </summary>
    [SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity")]
    private string BuildRuleBasedChat(string question, string scopePath, IReadOnlyList<AiEvidence> evidence)
    {
        var cleaned = (question ?? string.Empty).Trim();
        var scope = NormalizeScopeOrRoot(scopePath);
        var lower = cleaned.ToLowerInvariant();
        var sb = new StringBuilder();

        if (lower.Contains("current files") || lower.Contains("files open") || lower.Contains("open files"))
        {
            // When no file is open, the reply asks the user to open one instead of falling through
            // to the other branches.
            var openFiles = GetCurrentOpenFiles();
            if (openFiles.Count == 0)
            {
                return "I can't see an actively open file from the CodeMaster context yet. Open a file tab and ask again, and I will answer from that file.";
            }

            // At most six files are listed, but the header count reports every open file. The
            // first open file is treated as the lead and is described in more detail.
            var lines = openFiles.Take(6)
                .Select(file =>
                {
                    var language = string.IsNullOrWhiteSpace(file.Language) ? "unknown" : file.Language;
                    var pathHint = string.IsNullOrWhiteSpace(file.FileId) ? file.FileName : file.FileId;
                    return $"- {file.FileName} ({language}) [{pathHint}] score={file.ActivityScore}";
                });
            var lead = openFiles[0];
            var leadLanguage = string.IsNullOrWhiteSpace(lead.Language) ? "unknown" : lead.Language;
            var leadSymbols = GetFilteredFileSymbols(lead.FileId).Count;
            var openLines = string.Join(Environment.NewLine, lines);
            var openSummary = $"Open files ({openFiles.Count}) and workspace context:{Environment.NewLine}{openLines}";
            var openDetail = $"Lead file: {lead.FileName} type={lead.FileKind}, language={leadLanguage}, symbols={leadSymbols}" +
                $"{Environment.NewLine}Scope: {scope} | state: {GetCurrentOpenFilesLabel()}.";
            return openSummary + Environment.NewLine + openDetail;
        }

        if (lower.Contains("summary") || lower.Contains("overview") || lower.Contains("what is this") || lower.Contains("what does this do"))
        {
            // A blank summary, or the fixed unavailable message, gets the scope prefixed so the
            // reply still says which scope was asked about. A real summary is returned unchanged.
            var summary = BuildFeatureSummaryReport();
            return (string.IsNullOrWhiteSpace(summary) || summary.Equals("AI analysis is unavailable for this project.", StringComparison.OrdinalIgnoreCase))
                ? $"Scope: {scope}. {summary}"
                : summary;
        }

        if (lower.Contains("cluster") || lower.Contains("status") || lower.Contains("improvement") || lower.Contains("roadmap"))
        {
            // When no clusters are built for the scope, this branch returns nothing and control
            // moves on to evidence ranking.
            var clusters = TryBuildStructuredClusters(scope);
            if (clusters.Count > 0)
            {
                var lines = string.Join(Environment.NewLine, clusters.Take(6).Select(cluster => $"- {cluster.Title}: {cluster.Status} ({cluster.RiskLevel})"));
                return sb
                    .Append("Feature clusters for scope ")
                    .Append(scope)
                    .AppendLine(":")
                    .Append(lines)
                    .Append(Environment.NewLine)
                    .Append("Open a cluster card for structured cause, fix, and risk details.")
                    .ToString();
            }
        }

        var questionTerms = ExtractKeywordsForActivation(cleaned);
        // fallbackTerms decide both whether evidence ranking runs and how each item scores. With
        // no terms, the generic reply at the end is used.
        var fallbackTerms = GetQuestionKeywords(cleaned);
        if (fallbackTerms.Count > 0)
        {
            // Evidence with neither an excerpt nor a note can never score, so it is dropped up
            // front.
            var candidateEvidence = evidence
                .Where(item => !string.IsNullOrWhiteSpace(item.Excerpt) || !string.IsNullOrWhiteSpace(item.Note))
                .ToList();
            var ranked = candidateEvidence
                .Select(item =>
                {
                    // An excerpt match is worth 4 and a note match 1 for each term. For terms
                    // {cache, retry}, an excerpt containing both plus a note containing cache
                    // scores 4 + 4 + 1 = 9. Items with zero score are removed, and the top three
                    // are kept. The sort is stable, so ties keep their original evidence order.
                    var score = 0;
                    foreach (var term in fallbackTerms)
                    {
                        // A null Excerpt or Note is treated as empty for these Contains
                        // calls.
                        if ((item.Excerpt ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase))
                        {
                            score += 4;
                        }
                        if ((item.Note ?? string.Empty).Contains(term, StringComparison.OrdinalIgnoreCase))
                        {
                            score += 1;
                        }
                    }

                    return new { Item = item, Score = score };
                })
                .Where(entry => entry.Score > 0)
                .OrderByDescending(entry => entry.Score)
                .Select(entry => entry.Item)
                .Take(3)
                .ToList();

            if (ranked.Count > 0)
            {
                var reasons = new List<string>();
                if (fallbackTerms.Count > 0)
                {
                    reasons.Add($"Matched terms: {string.Join(", ", questionTerms.Concat(fallbackTerms).Distinct(StringComparer.OrdinalIgnoreCase).Take(4))}.");
                }
                if (ranked.Any(item => string.Equals(item.Kind, "diff", StringComparison.OrdinalIgnoreCase)))
                {
                    reasons.Add("Evidence includes recent edits signal.");
                }
                if (!string.IsNullOrWhiteSpace(scopePath))
                {
                    reasons.Add($"Scope: {scope}");
                }
                if (reasons.Count == 0)
                {
                    reasons.Add("Signal strength by cluster score and confidence is above threshold.");
                }

                // The highest-scoring evidence item supplies the lead target from its Note, the
                // topic from its Reason, and the suggested file. When File is null, generic
                // wording is used instead.
                var topCluster = ranked[0];
                var topClusterReason = ranked[0].Reason;
                sb.Append("There are likely root-cause findings in this scope, and I can answer with the selected cluster context.");
                sb.Append(Environment.NewLine);
                sb.Append($"Lead target: {topCluster.Note}");
                sb.Append(Environment.NewLine);
                sb.Append($"Impact: low confidence-to-risk indicators observed from cluster heuristic; topic: {topClusterReason}.");
                sb.Append(Environment.NewLine);
                sb.Append($"Suggested first check: {(topCluster.File ?? "most impacted file")} and confirm the featured symbol before running the downstream propagation chain.");
                return sb.ToString();
            }
        }

        // This is reached when no earlier branch returned. Clusters are built again here only to
        // report how many there are.
        var clustersCount = TryBuildStructuredClusters(scope).Count;
        return sb
            .Append("Scope: ")
            .Append(scope)
            .AppendLine(".")
            .AppendLine("I can summarize Feature Clusters, causes, suggested fixes, risk levels, and next validation steps.")
            .AppendLine("Ask a focused prompt and include a keyword, function, or file name to get an evidence-backed answer.")
            .Append($"Visible clusters in scope: {(clustersCount == 0 ? "none yet" : clustersCount.ToString())}.")
            .ToString();
    }

    /// <summary>
    /// Picks up to six cached file rows relevant to the given tokens. Tokens are trimmed,
    /// lowercased and de-duplicated, and a null sequence counts as empty. A match in the file name
    /// scores 5, in the path 3 and in the language 1, so token "auth" against AuthService.cs under
    /// src/auth gives 8. Ties go to files with more symbols. When nothing scores, the six files
    /// with the most symbols are returned. The result is empty only when the cache is empty.
    /// </summary>
    private List<ProjectFileSymbolInfo> GetLikelyRelevantFiles(IEnumerable<string> tokens)
    {
        var tokenCount = (tokens ?? Array.Empty<string>()).Where(token => !string.IsNullOrWhiteSpace(token)).Distinct(StringComparer.OrdinalIgnoreCase).Select(token => token.Trim().ToLowerInvariant()).ToArray();
        var cache = _fileRowCache.Values.Where(item => item != null).ToList();
        var candidates = cache
            .Select(file =>
            {
                var name = (file.FileName ?? string.Empty).Trim();
                // Backslashes are turned into forward slashes, so a token written with forward
                // slashes also matches Windows-style file ids.
                var path = (file.FileId ?? string.Empty).Replace('\\', '/').Trim().ToLowerInvariant();
                var language = (file.Language ?? string.Empty).Trim().ToLowerInvariant();
                var score = 0;
                foreach (var token in tokenCount)
                {
                    if (name.Contains(token, StringComparison.OrdinalIgnoreCase))
                        score += 5;
                    if (path.Contains(token, StringComparison.OrdinalIgnoreCase))
                        score += 3;
                    if (language.Contains(token, StringComparison.OrdinalIgnoreCase))
                        score += 1;
                }
                return new { File = file, Score = score };
            })
            .OrderByDescending(item => item.Score)
            .ThenByDescending(item => item.File.Symbols?.Count ?? 0)
            .ToList();

        if (candidates.Count > 0 && candidates[0].Score > 0)
            return candidates.Where(item => item.Score > 0).Select(item => item.File).Take(6).ToList();

        if (cache.Count == 0)
            return new List<ProjectFileSymbolInfo>();
        return cache.OrderByDescending(file => file.Symbols?.Count ?? 0).Take(6).ToList();
    }

    /// <summary>
    /// Merges several sources into per-scope cluster accumulators keyed case-insensitively by
    /// normalized path. The order is graph nodes, then edges, cards, insight evidence, recent
    /// changes and chats, and last a file-relevance pass. The result is sorted by rank score
    /// descending, then by title. Null items in any input are skipped.
    /// </summary>
    private List<FeatureClusterAccumulator> BuildFeatureClusterAccumulators(
        IEnumerable<ProjectGraphNode> nodes,
        IEnumerable<ProjectGraphEdge> edges,
        IEnumerable<ProjectAiFeatureCard> cards,
        IEnumerable<ProjectAiInsightCard> insights,
        IEnumerable<BridgeEvent> recentChanges,
        IEnumerable<ActivityEventItem> chatActivities)
    {
        var localNodes = nodes.Where(node => node != null).ToList();
        var localEdges = edges.Where(edge => edge != null).ToList();
        var localCards = cards.Where(card => card != null).ToList();
        var localInsights = insights.Where(card => card != null).ToList();
        var localRecentChanges = recentChanges.Where(item => item != null).ToList();
        var localChats = chatActivities.Where(item => item != null).ToList();

        // Insights are keyed by their resolved cluster key. GroupBy keeps only the first insight
        // for each key, so duplicate keys don't throw.
        var insightLookup = localInsights
            .Where(item => !string.IsNullOrWhiteSpace(item.Feature) || !string.IsNullOrWhiteSpace(item.FeatureId))
            .GroupBy(
                item => ResolveFeatureClusterKey(item.ScopePath, item.Feature, item.FeatureId, item.ScopeKindLabel),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        var accumulators = new Dictionary<string, FeatureClusterAccumulator>(StringComparer.OrdinalIgnoreCase);

        // Finds or creates the accumulator for a normalized path. Title and kind are set only when
        // the accumulator is created, so the first source to touch a scope fixes its title. Later
        // touches with other titles change nothing.
        void Touch(string? path, string? title, string? kind, out FeatureClusterAccumulator cluster)
        {
            var scope = NormalizeSourcePath(path);
            if (string.IsNullOrWhiteSpace(scope))
            {
                cluster = default!;
                return;
            }

            if (!accumulators.TryGetValue(scope!, out var clusterResult))
            {
                var inferredKind = ResolveClusterScopeKindLabel(kind, scope!);
                var normalizedTitle = string.IsNullOrWhiteSpace(title)
                    ? BuildClusterTitle(scope, inferredKind)
                    : title.Trim();
                clusterResult = new FeatureClusterAccumulator
                {
                    Scope = scope,
                    Title = normalizedTitle,
                    Kind = inferredKind,
                };
                accumulators[scope] = clusterResult;
            }

            cluster = clusterResult;
        }

        void TouchFromRaw(string? path, string? title, string? kind, out FeatureClusterAccumulator cluster)
        {
            Touch(path, title, kind, out cluster);
        }

        // Primary source: full graph nodes/edges/nodes map. This ensures graph rendering
        // uses the same truth-source clusters for both Auto-fetch and selected-file generation.
        foreach (var node in localNodes)
        {
            // The node's path is FilePath, then FileName, then its id, so nodes without file
            // information still form a cluster named by their id.
            var rawPath = node.FilePath ?? node.FileName ?? node.Id;
            var scopePath = NormalizeSourcePath(rawPath);
            if (string.IsNullOrWhiteSpace(scopePath))
            {
                continue;
            }

            var nodeKind = ResolveClusterScopeKindLabel(node.Type, scopePath!);
            // The title comes from the node label, or is built from the scope and kind when the
            // label is blank. It only takes effect for the first node seen in that scope.
            var title = string.IsNullOrWhiteSpace(node.Label)
                ? BuildClusterTitle(scopePath, nodeKind)
                : node.Label!.Trim();

            TouchFromRaw(scopePath, title, ResolveClusterScopeKindLabel(node.Type, scopePath!), out var cluster);
            cluster.NodeIds.Add(node.Id);
            cluster.Symbols.Add(node.Label ?? node.Id);

            if (!string.IsNullOrWhiteSpace(node.FilePath))
            {
                AddFile(cluster, node.FilePath!);
            }

            if (!string.IsNullOrWhiteSpace(node.FileName))
            {
                AddFile(cluster, NormalizeSourcePath(node.FileName ?? string.Empty) ?? node.FileName!);
            }

            // Every node adds its file name, label and type as keywords. These keywords later
            // drive the GetLikelyRelevantFiles pass.
            AddKeyword(cluster, node.FileName ?? string.Empty);
            AddKeyword(cluster, node.Label ?? string.Empty);
            AddKeyword(cluster, node.Type ?? string.Empty);
            // Graph Engine: classify cluster by node type
            if (string.Equals(node.Type, "function", StringComparison.OrdinalIgnoreCase))
                cluster.FunctionCount++;
            // HotspotScore and CyclomaticComplexity are summed over all nodes in the cluster and
            // feed ComputeClusterRankScore.
            if (node.Metadata != null)
            {
                if (node.Metadata != null)
                    cluster.HotspotScore += GetNodeInt(node.Metadata, "HotspotScore");
                if (node.Metadata != null)
                    cluster.CyclomaticComplexity += GetNodeInt(node.Metadata, "CyclomaticComplexity");
            }
        }

        if (localNodes.Count > 0)
        {
            // Node ids must be unique ignoring case, or ToDictionary throws. Nodes with blank ids
            // are left out of the lookup.
            var nodeById = localNodes
                .Where(node => !string.IsNullOrWhiteSpace(node.Id))
                .ToDictionary(node => node.Id!, StringComparer.OrdinalIgnoreCase);

            foreach (var edge in localEdges)
            {
                var from = (edge.From ?? string.Empty).Trim();
                var to = (edge.To ?? string.Empty).Trim();
                // The edge type is normalized so the Imports comparison below doesn't depend on
                // how the raw type was spelled.
                var ttype = ZalvoTo.Core.Constants.NodeTypes.Normalize(edge.Type);

                // Each edge is counted against every cluster. The check is a substring match of
                // the cluster's own scope in the raw edge endpoint ids, not an exact lookup. An
                // edge whose source matches the scope but whose target does not counts as
                // external, and one where both match counts as internal.
                foreach (var cluster in accumulators.Values)
                {
                    var fromMatched = !string.IsNullOrWhiteSpace(cluster.Scope) && from.Contains(cluster.Scope!, StringComparison.OrdinalIgnoreCase);
                    var toMatched = !string.IsNullOrWhiteSpace(cluster.Scope) && to.Contains(cluster.Scope!, StringComparison.OrdinalIgnoreCase);

                    if (fromMatched && !toMatched)
                    {
                        cluster.ExternalDependencies += 1;
                    }
                    else if (fromMatched)
                    {
                        cluster.InternalDependencies += 1;
                    }
                }

                // An edge endpoint that resolves to a node with a file path attaches the node to
                // that file's cluster, and records the other endpoint id as a related cluster key.
                // These touches use the FilePath as the title, which matters only if the cluster
                // didn't exist yet.
                if (nodeById.TryGetValue(from, out var fromNode)
                    && !string.IsNullOrWhiteSpace(fromNode.FilePath))
                {
                    TouchFromRaw(fromNode.FilePath, fromNode.FilePath ?? fromNode.Label ?? from, ResolveClusterScopeKindLabel(fromNode.Type, fromNode.FilePath!), out var cluster);
                    cluster.NodeIds.Add(from);
                    cluster.Symbols.Add(fromNode.Label ?? from);
                    AddFile(cluster, fromNode.FilePath!);
                    AddKeyword(cluster, fromNode.FileName ?? fromNode.FilePath!);
                    AddKeyword(cluster, fromNode.Label ?? from);

                    // For imports edges only, the target id is recorded as an import and also
                    // becomes a keyword of the source cluster.
                    if (ttype == Constants.NodeTypes.Imports)
                    {
                        cluster.Imports.Add(to);
                        AddKeyword(cluster, to);
                    }
                    cluster.RelatedClusterKeys.Add(to);
                }

                if (nodeById.TryGetValue(to, out var toNode)
                    && !string.IsNullOrWhiteSpace(toNode.FilePath))
                {
                    TouchFromRaw(toNode.FilePath, toNode.FilePath ?? toNode.Label ?? to, ResolveClusterScopeKindLabel(toNode.Type, toNode.FilePath!), out var cluster);
                    cluster.NodeIds.Add(to);
                    cluster.Symbols.Add(toNode.Label ?? to);
                    AddFile(cluster, toNode.FilePath!);
                    AddKeyword(cluster, toNode.FileName ?? toNode.FilePath!);
                    AddKeyword(cluster, toNode.Label ?? to);
                    cluster.RelatedClusterKeys.Add(from);
                }
            }
        }

        // Secondary source: explicit cards from UI card generation still enrich clusters.
        foreach (var card in localCards)
        {
            // The cluster key for a card comes from its scope, title and feature id, falling back
            // to the raw ScopePath when no key resolves.
            var scopePath = ResolveFeatureClusterKey(card.ScopePath, card.Title, card.FeatureId, string.Empty);
            Touch(scopePath ?? card.ScopePath, card.Title, card.ScopeKindLabel, out var cluster);

            if (card.NodeIds != null)
            {
                // Card node ids are added both as node ids and as symbol entries.
                foreach (var nodeId in card.NodeIds.Where(value => !string.IsNullOrWhiteSpace(value)))
                {
                    cluster.NodeIds.Add(nodeId);
                    cluster.Symbols.Add(nodeId);
                }
            }

            if (!string.IsNullOrWhiteSpace(card.Feature))
            {
                AddKeyword(cluster, card.Feature!);
                cluster.Symbols.Add(card.Feature!);
            }

            foreach (var item in card.Highlights.Where(value => !string.IsNullOrWhiteSpace(value)))
            {
                AddKeyword(cluster, item);
            }

            foreach (var item in card.DetailItems.Where(value => !string.IsNullOrWhiteSpace(value)))
            {
                AddKeyword(cluster, item);
            }

            // The insight is looked up by the resolved key, then FeatureId, then Title. Only when
            // an insight matches does the card raise the cluster's confidence, add the insight's
            // files and symbols, and attach the card's evidence.
            if (insightLookup.TryGetValue(ResolveFeatureClusterKey(card.ScopePath, card.Title, card.FeatureId, string.Empty) ?? card.FeatureId ?? card.Title ?? string.Empty, out var insight)
                || insightLookup.TryGetValue(ResolveFeatureClusterKey(card.ScopePath, card.Title, card.FeatureId, string.Empty) ?? string.Empty, out insight))
            {
                cluster.Confidence = Math.Max(cluster.Confidence, card.Confidence);
                foreach (var file in insight.RelatedFiles.Where(item => !string.IsNullOrWhiteSpace(item)))
                {
                    AddFile(cluster, file);
                }

                foreach (var symbol in insight.RelatedSymbols.Where(item => !string.IsNullOrWhiteSpace(item)))
                {
                    cluster.Symbols.Add(symbol);
                }

                if (card.Evidence != null)
                {
                    foreach (var ev in card.Evidence)
                    {
                        cluster.Evidences.Add(ev);
                    }
                }
            }
        }

        // Evidence from every insight is routed to clusters by its file fields, or by its excerpt
        // when those give no key. Evidence with no key is dropped.
        foreach (var evidence in localInsights.SelectMany(item => item.Evidence ?? new List<AiEvidence>()))
        {
            var scopeKey = ResolveFeatureClusterKey(evidence.File, evidence.FilePath, evidence.Note);
            if (string.IsNullOrWhiteSpace(scopeKey))
            {
                scopeKey = ResolveFeatureClusterKey(evidence.Excerpt);
            }

            if (string.IsNullOrWhiteSpace(scopeKey))
            {
                continue;
            }

            // A cluster is looked up and registered under the normalized scope.
            if (!accumulators.TryGetValue(NormalizeGraphPath(scopeKey) ?? scopeKey, out var cluster))
            {
                var normalizedScope = NormalizeGraphPath(scopeKey) ?? scopeKey;
                var inferredKind = ResolveClusterScopeKindLabel(string.Empty, normalizedScope);
                cluster = new FeatureClusterAccumulator
                {
                    Scope = normalizedScope,
                    Title = BuildClusterTitle(normalizedScope, inferredKind),
                    Kind = inferredKind
                };
                accumulators[normalizedScope] = cluster;
            }

            if (!string.IsNullOrWhiteSpace(evidence.NodeId))
            {
                cluster.NodeIds.Add(evidence.NodeId!);
                cluster.Symbols.Add(evidence.NodeId!);
            }

            if (!string.IsNullOrWhiteSpace(evidence.FileId))
            {
                cluster.Files.Add(evidence.FileId!);
            }

            if (!string.IsNullOrWhiteSpace(evidence.FilePath))
            {
                cluster.Files.Add(evidence.FilePath!);
            }

            if (!string.IsNullOrWhiteSpace(evidence.File))
            {
                cluster.Files.Add(evidence.File!);
            }

            if (!string.IsNullOrWhiteSpace(evidence.Excerpt))
            {
                cluster.Snippets.Add(new ClusterSnippetContext
                {
                    File = evidence.FilePath ?? evidence.File ?? cluster.Scope ?? string.Empty,
                    StartLine = evidence.StartLine,
                    EndLine = evidence.EndLine >= evidence.StartLine ? evidence.EndLine : evidence.StartLine,
                    Snippet = evidence.Excerpt!
                });
            }

            if (!string.IsNullOrWhiteSpace(evidence.Note))
            {
                // At most 16 keywords are taken from each note.
                foreach (var keyword in ExtractKeywordsForActivation(evidence.Note, 16))
                {
                    AddKeyword(cluster, keyword);
                }
            }

            // Any attached insight evidence lifts confidence to at least 0.45. It never lowers a
            // higher value set by a card.
            cluster.Confidence = Math.Max(cluster.Confidence, 0.45);
            cluster.Evidences.Add(evidence);
        }

        foreach (var change in localRecentChanges)
        {
            var changePath = NormalizeSourcePath(change.FilePath) ?? CodeMasterStateService.NormalizeSourcePath(change.FilePath);
            if (string.IsNullOrWhiteSpace(changePath))
            {
                continue;
            }

            var scopePath = ResolveFeatureClusterKey(changePath, null, null);
            TouchFromRaw(scopePath ?? changePath, null, null, out var cluster);
            var fileLabel = changePath ?? change.FilePath;
            if (!string.IsNullOrWhiteSpace(fileLabel))
            {
                AddFile(cluster, fileLabel!);
            }

            // An unparseable or missing timestamp comes back as the default value, which is stored
            // as an empty string. Other values are written in round-trip "O" format with the
            // invariant culture.
            var timestamp = ParseBridgeTimestamp(change.Timestamp);
            cluster.RecentChanges.Add(new ClusterRecentChangeContext
            {
                File = fileLabel ?? string.Empty,
                ChangeType = change.ChangeType ?? string.Empty,
                Message = change.Message ?? string.Empty,
                Timestamp = timestamp == default ? string.Empty : timestamp.ToString("O", CultureInfo.InvariantCulture)
            });
        }

        // Chats are placed by FilePath, then FileName. Chats with neither are skipped.
        foreach (var chat in localChats)
        {
            var chatPath = chat.FilePath ?? chat.FileName;
            if (string.IsNullOrWhiteSpace(chatPath))
            {
                continue;
            }

            var scopePath = ResolveFeatureClusterKey(chatPath, null, null);
            Touch(scopePath ?? chatPath, null, null, out var cluster);
            var fileLabel = NormalizePath(chat.FileId ?? chat.FilePath ?? NormalizeSourcePath(chatPath));
            if (!string.IsNullOrWhiteSpace(fileLabel))
            {
                AddFile(cluster, fileLabel!);
            }

            // Every chat adds its text to LinkedChats, with an empty string when the text is null.
            // Only non-blank questions are also recorded as prompts.
            cluster.LinkedChats.Add(chat.Text ?? string.Empty);
            if (chat.Kind == ActivityKind.Question && !string.IsNullOrWhiteSpace(chat.Text))
            {
                cluster.Prompts.Add(chat.Text!);
            }
        }

        var clusters = accumulators.Values.ToList();
        foreach (var accumulator in clusters)
        {
            // GetLikelyRelevantFiles returns at most six rows, falling back to the largest files
            // when no keyword matches. So whenever the file cache is not empty, every cluster gets
            // files and languages here and a confidence of at least 0.55.
            var relatedRows = GetLikelyRelevantFiles(accumulator.Keywords).Take(12).ToList();
            var relatedFiles = relatedRows
                .Select(file => !string.IsNullOrWhiteSpace(file.FileId) ? file.FileId : file.FileName)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList();

            foreach (var file in relatedRows)
            {
                accumulator.Languages.Add(file.Language ?? string.Empty);
                AddKeyword(accumulator, file.Language ?? string.Empty);
                accumulator.Confidence = Math.Max(accumulator.Confidence, 0.55);
            }

            foreach (var file in relatedFiles)
            {
                accumulator.Files.Add(file!);
            }
        }

        return clusters
            .OrderByDescending(item => ComputeClusterRankScore(item))
            .ThenBy(item => item.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // Computes a composite rank score for graph cluster sorting.
    // Higher = more architecturally significant (shown first).
    private static double ComputeClusterRankScore(FeatureClusterAccumulator item)
    {
        var weakTokenCount = item.Keywords.Count(keyword => IsWeakClusterToken(keyword));
        // FunctionCount 30, HotspotScore 20, ExternalDependencies 10 and InternalDependencies 10
        // give 90 + 40 + 20 + 10 = 160, and 160 / 5 = 32, which is capped at 20. The cap only
        // limits large values, so penalties that push graphScore below zero lower the rank with no
        // floor.
        var graphScore = item.FunctionCount * 3
                       + item.HotspotScore * 2
                       + item.ChatEvidences.Count * 4
                       + item.CodeEvidences.Count * 2
                       + item.FileEvidences.Count
                       + item.ExternalDependencies * 2
                       + item.InternalDependencies
                       - item.PlaceholderPenalty * 3
                       - item.CommonTermPenalty * 2;
        return (item.ChatEvidences.Count * 7)
               + (item.Prompts.Count * 6)
               + (item.LinkedChats.Count * 5)
               + (item.CodeEvidences.Count * 5)
               + (item.Snippets.Count * 5)
               + (item.RecentChanges.Count * 4)
               + (item.FileEvidences.Count * 2)
               + (item.ChangedFileCount * 2)
               + item.ExternalDependencies
               + item.InternalDependencies
               + (item.Files.Count * 2)
               + item.Keywords.Count
               + (int)(item.Confidence * 50)
               + Math.Min(weakTokenCount, 3)
               - item.PlaceholderPenalty
               - item.CommonTermPenalty
               + Math.Min(graphScore / 5, 20); // graph score contributes up to 20 points
    }

    /// <summary>
    /// Scores every non-null node and keeps those scoring above zero. They are sorted by priority
    /// descending, then by id ignoring case, which makes the order repeatable when priorities tie.
    /// A null sequence gives an empty list.
    /// </summary>
    private static List<(ProjectGraphNode Node, int Priority)> PrioritizeMissingRelationHighlights(IEnumerable<ProjectGraphNode> nodes)
    {
        var result = new List<(ProjectGraphNode Node, int Priority)>();
        foreach (var node in nodes ?? Enumerable.Empty<ProjectGraphNode>())
        {
            if (node == null)
            {
                continue;
            }

            var score = BuildMissingRelationScore(node);
            if (score <= 0)
            {
                continue;
            }

            result.Add((node, score));
        }

        return result
            .OrderByDescending(item => item.Priority)
            .ThenBy(item => item.Node.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Adds a type weight, scope hints from the label and file name, a language weight, summed
    /// metadata hotspot and complexity, and one point per 8 units of size. A node of type Class
    /// labelled Program.Main, in C# with size 80 and metadata 2 and 3, scores at least 18 + 6 + 3 +
    /// 10 + 2 + 3 = 42, before any ContainsAnyToken bonuses.
    /// </summary>
    private static int BuildMissingRelationScore(ProjectGraphNode node)
    {
        var label = (node.Label ?? string.Empty).Trim();
        var file = (node.FileName ?? node.FilePath ?? string.Empty).Trim();
        var type = Constants.NodeTypes.Normalize(node.Type);
        if (string.IsNullOrWhiteSpace(type))
        {
            // When the type normalizes to blank, the language is normalized instead. If that is
            // blank too, the type becomes "unknown" and gets no type weight.
            type = Constants.NodeTypes.Normalize(node.Language);
        }

        if (string.IsNullOrWhiteSpace(type))
        {
            type = "unknown";
        }

        var riskScore = node.Metadata != null ? GetNodeInt(node.Metadata, "HotspotScore") : 0;
        var complexityScore = node.Metadata != null ? GetNodeInt(node.Metadata, "CyclomaticComplexity") : 0;

        // Negative sizes count as zero.
        var sizeScore = Math.Max(0, node.Size) / 8;
        var scopeScore = 0;
        // Dots and colons in a label each add 6, so a label containing both gets 12.
        if (label.Contains(".", StringComparison.Ordinal))
        {
            scopeScore += 6;
        }

        if (label.Contains(":", StringComparison.Ordinal))
        {
            scopeScore += 6;
        }

        if (ContainsAnyToken(label, new[] { "start", "init", "main", "bootstrap", "route", "handler", "controller" }))
        {
            scopeScore += 8;
        }

        if (ContainsAnyToken(file, new[] { "program", "index", "main", "startup", "router", "controller", "appbuilder" }))
        {
            scopeScore += 4;
        }

        var typeScore = type switch
        {
            Constants.NodeTypes.Class => 18,
            Constants.NodeTypes.Interface => 17,
            Constants.NodeTypes.Struct => 15,
            Constants.NodeTypes.Module => 13,
            Constants.NodeTypes.Namespace => 12,
            Constants.NodeTypes.Function => 11,
            _ => 0
        };

        // Unlisted or null languages get 1, so a node with nothing else scores 1 and is kept. Text
        // and markdown get -6, so such a node with no other score ends at -6 and
        // PrioritizeMissingRelationHighlights drops it.
        var languageBoost = (node.Language ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "javascript" => 4,
            "typescript" => 4,
            "python" => 3,
            "java" => 3,
            "cpp" => 3,
            "c_sharp" => 3,
            "rust" => 3,
            "go" => 3,
            "kotlin" => 3,
            "swift" => 3,
            "ruby" => 2,
            "php" => 2,
            "csharp" => 3,
            "c" => 2,
            "shell" => 2,
            "text" or "markdown" => -6,
            _ => 1
        };

        return typeScore + scopeScore + languageBoost + riskScore + complexityScore + sizeScore;
    }
}
