/*
 * Ranks knowledge-base concepts and, when a function engine is given, its native functions against
 * a free-text query. SearchByText embeds the query once, then embeds every candidate's text again
 * on each call. It scores each pair with Cosine and keeps the best positive scores. Embed maps
 * words and padded trigrams into a fixed vector through Bucket, so texts that share no whole word
 * can still overlap on trigrams. Nothing is cached between calls.
 */
namespace ZalvoTo.Shared.System.ConceptEngine
{
    /// <summary>One hit of a vector search: the concept id, its text and the cosine score.</summary>
    public class VectorSearchResult
    {
        public ulong Id { get; set; }
        public string? Description { get; set; }
        public float Score { get; set; }
    }

    /// <summary>
    /// Semantic search over the knowledge base's concepts and the native functions. Each text is
    /// turned into a hashed bag of word and character-trigram features and compared by cosine
    /// similarity, so related spellings ("adding", "add") still score.
    /// </summary>
    public class VectorSearchService
    {
        /// <summary>
        /// Size of every embedding vector. Bucket reduces each hash modulo this size, so different
        /// features can land in the same slot and add into it.
        /// </summary>
        private const int Dimensions = 256;
        private readonly KnowledgeBase knowledgeBase;
        private readonly NativeFunctionEngine? functionEngine;

        public VectorSearchService(KnowledgeBase knowledgeBase, NativeFunctionEngine? functionEngine = null)
        {
            this.knowledgeBase = knowledgeBase ?? throw new ArgumentNullException(nameof(knowledgeBase));
            this.functionEngine = functionEngine;
        }

        /// <summary>
        /// Returns at most topK hits, best first. A blank query or a topK of zero or less gives an
        /// empty list. A candidate with empty text, such as a function whose name lookup returns
        /// null, embeds to null, scores 0 and is dropped by the Score &gt; 0 filter. The sort is
        /// stable, so at equal scores concepts stay ahead of functions.
        /// </summary>
        public List<VectorSearchResult> SearchByText(string query, int topK)
        {
            var queryVector = Embed(query);
            if (queryVector == null || topK <= 0)
                return new List<VectorSearchResult>();

            // A concept's text is its name and description joined by a space and trimmed, so a
            // concept with only a name still embeds.
            var candidates = knowledgeBase.GetAll()
                .Select(concept => (concept.Id, Text: $"{concept.Name} {concept.Description}".Trim()))
                .Concat((functionEngine?.GetAllActionIds() ?? Enumerable.Empty<ulong>())
                    .Select(id => (Id: id, Text: functionEngine!.GetFunctionName(id) ?? string.Empty)));

            return candidates
                .Select(candidate => new VectorSearchResult
                {
                    Id = candidate.Id,
                    Description = candidate.Text,
                    Score = Cosine(queryVector, Embed(candidate.Text))
                })
                .Where(result => result.Score > 0f)
                .OrderByDescending(result => result.Score)
                .Take(topK)
                .ToList();
        }

        /// <summary>
        /// Each word adds 1 to its own slot and 0.5 to each trigram of the word padded with '#'.
        /// Example: "add" becomes "#add#", giving "#ad", "add" and "dd#". "adding" also yields
        /// "#ad" and "add", so the two texts share weight. Text made only of punctuation returns an
        /// all-zero vector, which Cosine scores as 0.
        /// </summary>
        private static float[]? Embed(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var vector = new float[Dimensions];
            var lower = text.ToLowerInvariant();
            var words = lower
                .Split(lower.Where(c => !char.IsLetterOrDigit(c)).Distinct().ToArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (var word in words)
            {
                vector[Bucket(word)] += 1f;
                var padded = $"#{word}#";
                for (var i = 0; i + 3 <= padded.Length; i++)
                    vector[Bucket(padded.Substring(i, 3))] += 0.5f;
            }

            return vector;
        }

        private static int Bucket(string feature)
        {
            // Mixes each character in by xor and then multiply, with unsigned 32-bit arithmetic
            // wrapping, so equal features always land in the same slot.
            var hash = 2166136261u;
            foreach (var c in feature)
                hash = (hash ^ c) * 16777619u;
            return (int)(hash % Dimensions);
        }

        private static float Cosine(float[] left, float[]? right)
        {
            if (right == null)
                return 0f;
            // Sums in double. A zero norm on either side, such as an all-zero vector, returns 0
            // instead of dividing by zero.
            double dot = 0, leftNorm = 0, rightNorm = 0;
            for (var i = 0; i < Dimensions; i++)
            {
                dot += left[i] * right[i];
                leftNorm += left[i] * left[i];
                rightNorm += right[i] * right[i];
            }

            return leftNorm == 0 || rightNorm == 0 ? 0f : (float)(dot / Math.Sqrt(leftNorm * rightNorm));
        }
    }
}
