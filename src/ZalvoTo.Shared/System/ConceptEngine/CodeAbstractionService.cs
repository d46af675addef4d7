using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalvoTo.Shared.System.ConceptEngine;

/// <summary>
/// The "Compiler" that bridges the gap between Natural Language and Native Execution.
/// Converts "Think" (Meaning) into "Do" (Executable Concept Sequences).
/// </summary>
public class CodeAbstractionService
{
    private readonly KnowledgeBase knowledgeBase;
    private readonly NativeFunctionEngine functionEngine;
    private readonly HybridSearchService searchService;
    
    // Cache for recently used patterns (optimization)
    private readonly Dictionary<string, ulong> patternCache = new();

    public CodeAbstractionService(
        KnowledgeBase knowledgeBase,
        NativeFunctionEngine functionEngine,
        HybridSearchService searchService)
    {
        this.knowledgeBase = knowledgeBase;
        this.functionEngine = functionEngine;
        this.searchService = searchService;
    }

    /// <summary>
    /// Translate a natural language description into a native Concept Sequence.
    /// This is the "Top-Down" pass: Intent -> Plan.
    /// </summary>
    public List<ulong> TranslateToSequence(string description)
    {
        var sequence = new List<ulong>();
        
        // Split description into parts (very naive splitting for prototype)
        var parts = description.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        
        foreach (var part in parts)
        {
            // Try to find concepts matching these words
            var results = searchService.Search(part, 1);
            // A word is kept only if its best hit scores above 0.3; words below that are dropped,
            // so the sequence can be shorter than the input or empty.
            if (results.Count > 0 && results[0].FinalScore > 0.3f)
            {
                // Found a concept (function or data) matching this part of the intent
                sequence.Add(results[0].Id);
            }
        }

        return sequence;
    }

    /// <summary>
    /// Create a new "Virtual Function" (Composite Concept) from a successful sequence.
    /// This is the "Promotion" logic.
    /// </summary>
    public ulong RegisterPattern(string name, List<ulong> sequence, string description = null)
    {
        // Create a signature string for caching
        string signature = string.Join("-", sequence.Select(id => id.ToString("X")));
        
        if (patternCache.TryGetValue(signature, out ulong existingId))
        {
            return existingId;
        }

        var domain = (byte)255; // Composite/Idea Domain
        // Generate the ID from the name and a count based on the knowledge base size
        ushort count = (ushort)(1 + (knowledgeBase.Count / 100));
        ulong id = ConceptIdBuilder.CreateIdFromSignature(name, domain, 16, count);
        while (knowledgeBase.Contains(id) || sequence.Contains(id))
        {
            count++;
            id = ConceptIdBuilder.CreateIdFromSignature(name, domain, 16, count);
        }

        var composite = new CompositeConcept
        {
            Id = id,
            Name = name,
            Description = description ?? $"Pattern: {name}",
            DefinitionSequence = new List<ulong>(sequence)
        };

        knowledgeBase.Register(composite);
        patternCache[signature] = id;
        
        Console.WriteLine($"[CodeAbstraction] Registered new pattern '{name}' -> {ConceptIdBuilder.ToHexString(id)}");
        return id;
    }

    /// <summary>
    /// Convert a sequence back into a human-readable pseudo-code string.
    /// </summary>
    public string SequenceToPseudoCode(List<ulong> sequence, int indent = 0)
    {
        var sb = new StringBuilder();
        string pad = new string(' ', indent * 2);

        foreach (var id in sequence)
        {
            // The domain byte decides how each id is printed; 255 expands recursively into its
            // definition, and a cycle among composites would recurse without end.
            byte domain = ConceptIdBuilder.GetDomain(id);
            
            switch (domain)
            {
                case 3: // Action
                    sb.AppendLine($"{pad}CALL {functionEngine.GetFunctionName(id)}");
                    break;
                case 2: // Object
                    sb.AppendLine($"{pad}DATA {ConceptIdBuilder.ToHexString(id)}");
                    break;
                case 1: // Logic
                    sb.AppendLine($"{pad}LOGIC {ConceptIdBuilder.ToHexString(id)}");
                    break;
                case 255: // Composite
                    var composite = knowledgeBase.Get(id);
                    // A composite id that is not registered prints nothing at all.
                    if (composite != null)
                    {
                        sb.AppendLine($"{pad}CONCEPT {composite.Name} {{"); 
                        sb.Append(SequenceToPseudoCode(composite.DefinitionSequence, indent + 1));
                        sb.AppendLine($"{pad}}}");
                    }
                    break;
                default:
                    sb.AppendLine($"{pad}UNKNOWN {ConceptIdBuilder.ToHexString(id)}");
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// The "Bottom-Up" refinement pass.
    /// Walks the sub-sequences of an execution trace and checks them against known patterns.
    /// </summary>
    public void LearnFromExecution(List<ulong> executedSequence, string resultDescription)
    {
        if (executedSequence.Count < 3) return;

        for (int len = 3; len <= Math.Min(10, executedSequence.Count); len++)
        {
            for (int i = 0; i <= executedSequence.Count - len; i++)
            {
                var subSeq = executedSequence.GetRange(i, len);
                string sig = string.Join("-", subSeq.Select(id => id.ToString("X")));
                
                // The result of this lookup is discarded, so this method changes no state.
                patternCache.ContainsKey(sig);
            }
        }
    }

    /// <summary>
    /// Discovery: Find the atomic concepts used to achieve a goal.
    /// If we can trace back to Domain 3 (Actions)and Domain 2 (Objects), 
    /// the concept is "Grounded" and safe.
    /// </summary>
    public List<ulong> Differentiate(ulong goalId)
    {
        var path = new List<ulong>();
        
        // Composites are flattened depth-first into their leaf ids; a non-composite id, or a
        // composite id that is not registered, is returned as a single element.
        if (ConceptIdBuilder.GetDomain(goalId) == 255)
        {
            var comp = knowledgeBase.Get(goalId);
            if (comp != null)
            {
                foreach (var child in comp.DefinitionSequence)
                {
                    path.AddRange(Differentiate(child));
                }
                return path;
            }
        }

        path.Add(goalId);
        return path;
    }
}
