/*
 * Ranks concept IDs for a text query by merging three sources into one result per ID: vector
 * matches, keyword hits in knowledge base names and descriptions, and keyword hits in function
 * names. The graph score is the fraction of query words that were found. The final score is a
 * weighted sum of the vector and graph scores. FindRelated does a separate breadth-first walk over
 * the definition sequences of composite concepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvoTo.Shared.System.ConceptEngine;

/// <summary>
/// Combined search service that uses both Vector similarity (ONNX/MiniLM)
/// and Graph traversal (NativeFunctionEngine signatures).
/// </summary>
public class HybridSearchService
{
    private readonly VectorSearchService vectorService;
    private readonly KnowledgeBase knowledgeBase;
    private readonly NativeFunctionEngine functionEngine;

    /// <summary>
    /// The weights are not normalized. The defaults sum to 1, so a result with both scores at 1
    /// gets a FinalScore of 1.0.
    /// </summary>
    public float VectorWeight { get; set; } = 0.6f;
    public float GraphWeight { get; set; } = 0.4f;

    public HybridSearchService(
        VectorSearchService vectorService,
        KnowledgeBase knowledgeBase,
        NativeFunctionEngine functionEngine)
    {
        this.vectorService = vectorService;
        this.knowledgeBase = knowledgeBase;
        this.functionEngine = functionEngine;
    }

    /// <summary>
    /// Search for concepts using a hybrid score of semantic similarity and domain/function relevance.
    /// </summary>
    public List<HybridSearchResult> Search(string query, int topK = 5)
    {
        var results = new Dictionary<ulong, HybridSearchResult>();

        // 1. Semantic Search (Vector)
        var vectorResults = vectorService.SearchByText(query, topK * 2);
        // The vector search is asked for twice topK, which leaves more candidates for merging
        // before the final trim.
        foreach (var vr in vectorResults)
        {
            if (!results.ContainsKey(vr.Id))
            {
                results[vr.Id] = new HybridSearchResult { Id = vr.Id, Description = vr.Description };
            }
            // If the same ID appears twice in the vector results, the later score overwrites the
            // earlier one.
            results[vr.Id].VectorScore = vr.Score;
        }

        // 2. Graph/Signature Search (Non-vector, "hardwired" nature)
        // Search by keyword match on concept names/functions
        var words = query.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        
        foreach (var concept in knowledgeBase.GetAll())
        {
            string nameLower = concept.Name?.ToLowerInvariant() ?? "";
            string descLower = concept.Description?.ToLowerInvariant() ?? "";
            
            // Matching is by substring, so "add" also matches "address". Each query word counts
            // once, but a repeated query word is counted each time it appears.
            int matches = words.Count(w => nameLower.Contains(w) || descLower.Contains(w));
            if (matches > 0)
            {
                // For the query "add two numbers" against the name "add", 1 of 3 words match,
                // giving about 0.333. Division is safe because matches > 0 implies that words is
                // non-empty.
                float graphMatch = (float)matches / words.Length;
                if (!results.ContainsKey(concept.Id))
                {
                    results[concept.Id] = new HybridSearchResult { Id = concept.Id, Description = concept.Name };
                }
                // Here the score is assigned outright; only the function pass below keeps the
                // larger of two graph scores.
                results[concept.Id].GraphScore = graphMatch;
                results[concept.Id].IsComposite = true;
            }
        }

        // 3. Function Signature Search (Type-based discovery)
        foreach (var funcId in functionEngine.GetAllActionIds())
        {
            string funcName = functionEngine.GetFunctionName(funcId)?.ToLowerInvariant() ?? "";
            int matches = words.Count(w => funcName.Contains(w));
            if (matches > 0)
            {
                float graphMatch = (float)matches / words.Length;
                if (!results.ContainsKey(funcId))
                {
                    results[funcId] = new HybridSearchResult { Id = funcId, Description = functionEngine.GetFunctionName(funcId) };
                }
                // For an ID found both in the knowledge base and by function name, the higher of
                // the two graph scores is kept.
                results[funcId].GraphScore = Math.Max(results[funcId].GraphScore, graphMatch);
                // An ID can end up with both IsHardWired and IsComposite set.
                results[funcId].IsHardWired = true;
            }
        }

        // 4. Hybrid Scoring
        foreach (var res in results.Values)
        {
            // For example, vector 0.5 and graph 0.333 give 0.3 + 0.133 = 0.433. A result found
            // only by keyword has VectorScore 0, so with the default weights it can reach at most
            // 0.4.
            res.FinalScore = (res.VectorScore * VectorWeight) + (res.GraphScore * GraphWeight);
        }

        return results.Values.OrderByDescending(r => r.FinalScore).Take(topK).ToList();
    }

    /// <summary>
    /// Find related concepts by traversing the relationship graph from a start ID.
    /// </summary>
    public List<ulong> FindRelated(ulong conceptId, int depth = 2)
    {
        // The start ID is marked visited so that a cycle leading back to it is not queued; it is
        // removed before returning.
        var visited = new HashSet<ulong> { conceptId };
        var queue = new Queue<(ulong id, int d)>();
        queue.Enqueue((conceptId, 0));

        while (queue.Count > 0)
        {
            var (currentId, currentDepth) = queue.Dequeue();
            // Nodes at the depth limit are included but not expanded: depth 2 returns children and
            // grandchildren, and depth 0 or less returns nothing.
            if (currentDepth >= depth) continue;

            // IDs missing from the knowledge base are kept as leaves.
            var concept = knowledgeBase.Get(currentId);
            if (concept != null)
            {
                foreach (var child in concept.DefinitionSequence)
                {
                    if (!visited.Contains(child))
                    {
                        visited.Add(child);
                        queue.Enqueue((child, currentDepth + 1));
                    }
                }
            }
        }

        visited.Remove(conceptId);
        return visited.ToList();
    }
}

public class HybridSearchResult
{
    public ulong Id { get; set; }
    public string? Description { get; set; }
    public float VectorScore { get; set; }
    public float GraphScore { get; set; }
    public float FinalScore { get; set; }
    public bool IsHardWired { get; set; }
    public bool IsComposite { get; set; }
}
