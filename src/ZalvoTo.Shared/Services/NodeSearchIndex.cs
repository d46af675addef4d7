/*
 * Keeps an in-memory text index of NodeModel objects and ranks them against a free-text query.
 * Upsert normalizes a node's fields and stores the result. It then posts the node's whole-word
 * tokens, word prefixes and three-character grams into three inverted maps. Remove uses the stored
 * sets to take those postings back out, so _documents and the three maps must always change
 * together. Search first adds up weighted posting hits to pick candidates, then rescores each
 * candidate with ScoreDocument and sorts by score, breaking ties by node id.
 */
using System.Text;
using System.Text.RegularExpressions;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

internal sealed class NodeSearchIndex
{
    /// <summary>
    /// These caps are counted in UTF-16 chars and applied through Limit before normalization, so
    /// they bound the work Upsert does per node.
    /// </summary>
    private const int MaxPromptChars = 2048;
    private const int MaxResponseChars = 16000;
    private const int MaxMetadataValueChars = 1024;
    private const int MaxMetadataEntries = 64;
    private const int MaxSourcePathChars = 2048;
    private const int NGramSize = 3;

    /// <summary>
    /// A token is a run of two or more letters, combining marks or digits, so "foo_bar-2x" yields
    /// "foo", "bar" and "2x".
    /// </summary>
    private static readonly Regex TokenRegex = new(
        pattern: @"[\p{L}\p{M}\p{N}]{2,}",
        options: RegexOptions.Compiled);

    /// <summary>
    /// Shared by all instances: null until the first normalization attempt, then it records whether
    /// FormKC works on this platform.
    /// </summary>
    private static bool? _supportsUnicodeNormalization;

    private readonly Dictionary<Guid, IndexedNodeDocument> _documents = new();
    /// <summary>
    /// Each map goes from a key to the ids of the nodes that contain it; RemovePosting deletes a
    /// key once its set is empty.
    /// </summary>
    private readonly Dictionary<string, HashSet<Guid>> _tokenIndex = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<Guid>> _prefixIndex = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<Guid>> _ngramIndex = new(StringComparer.Ordinal);

    public void Clear()
    {
        _documents.Clear();
        _tokenIndex.Clear();
        _prefixIndex.Clear();
        _ngramIndex.Clear();
    }

    /// <summary>
    /// A null node is ignored.
    /// </summary>
    public void Upsert(NodeModel node)
    {
        if (node is null)
        {
            return;
        }

        // Drops the postings of any earlier version of the same id first; otherwise keys the node
        // no longer contains would still point at it.
        Remove(node.Id);

        var document = BuildDocument(node);
        _documents[node.Id] = document;

        foreach (var token in document.Tokens)
        {
            AddPosting(_tokenIndex, token, node.Id);
        }

        foreach (var prefix in document.Prefixes)
        {
            AddPosting(_prefixIndex, prefix, node.Id);
        }

        foreach (var ngram in document.NGrams)
        {
            AddPosting(_ngramIndex, ngram, node.Id);
        }
    }

    /// <summary>
    /// An unknown id is a no-op.
    /// </summary>
    public void Remove(Guid nodeId)
    {
        if (!_documents.TryGetValue(nodeId, out var document))
        {
            return;
        }

        foreach (var token in document.Tokens)
        {
            RemovePosting(_tokenIndex, token, nodeId);
        }

        foreach (var prefix in document.Prefixes)
        {
            RemovePosting(_prefixIndex, prefix, nodeId);
        }

        foreach (var ngram in document.NGrams)
        {
            RemovePosting(_ngramIndex, ngram, nodeId);
        }

        _documents.Remove(nodeId);
    }

    public IReadOnlyList<NodeSearchHit> Search(
        string query,
        int limit = 30,
        ISet<string>? allowedContentTypes = null)
    {
        // A zero or negative limit still returns up to one hit.
        var take = Math.Max(1, limit);
        var normalizedQuery = NormalizeText(query);
        if (string.IsNullOrWhiteSpace(normalizedQuery))
        {
            return Array.Empty<NodeSearchHit>();
        }

        // Query tokens are not de-duplicated, so "foo foo" adds the token and prefix weights twice
        // in both stages.
        var queryTokens = ExtractTokens(normalizedQuery).ToArray();
        var queryPrefixes = BuildPrefixes(queryTokens).ToArray();
        // Grams are cut from the whitespace-stripped query, so they can span word boundaries, in
        // the same way BuildDocument cuts them.
        var queryNGrams = BuildNGrams(RemoveWhitespace(normalizedQuery)).ToArray();

        // Stage 1: Sparse candidate retrieval via postings (no dense vectors involved)
        var candidateScores = new Dictionary<Guid, double>();

        foreach (var token in queryTokens)
        {
            AddPostingMatches(_tokenIndex, token, candidateScores, 8d);
        }

        foreach (var prefix in queryPrefixes)
        {
            // For the query token "search", the prefixes se and sea weigh 4 each and sear, searc
            // and search weigh 2 each, so a document containing that word gets 14 here plus 8 for
            // the whole token.
            AddPostingMatches(_prefixIndex, prefix, candidateScores, prefix.Length <= 3 ? 4d : 2d);
        }

        foreach (var ngram in queryNGrams)
        {
            AddPostingMatches(_ngramIndex, ngram, candidateScores, 1.15d);
        }

        IEnumerable<Guid> candidateIds;
        if (candidateScores.Count > 0)
        {
            // With the default limit of 30, up to max(480, 256) = 480 top candidates are kept, and
            // ties are ordered by Guid so results are repeatable.
            candidateIds = candidateScores
                .OrderByDescending(pair => pair.Value)
                .ThenBy(pair => pair.Key)
                .Take(Math.Max(take * 16, 256))
                .Select(pair => pair.Key);
        }
        else
        {
            // When no posting matches, for example the query "a", every stored document is scored,
            // and the substring checks in ScoreDocument can still find hits.
            candidateIds = _documents.Keys;
        }

        // Stage 2: Deterministic lexical reranking (no dense vectors)
        var hits = new List<NodeSearchHit>();

        foreach (var nodeId in candidateIds)
        {
            if (!_documents.TryGetValue(nodeId, out var document))
            {
                continue;
            }

            // A null or empty filter allows every type; the raw ContentType is checked, using the
            // set's own comparer.
            if (allowedContentTypes is not null &&
                allowedContentTypes.Count > 0 &&
                !allowedContentTypes.Contains(document.ContentType))
            {
                continue;
            }

            var score = ScoreDocument(document, normalizedQuery, queryTokens, queryNGrams);
            // Documents that match nothing are dropped, which matters most after the full-scan
            // fallback.
            if (score <= 0)
            {
                continue;
            }

            hits.Add(new NodeSearchHit(nodeId, score));
        }

        if (hits.Count == 0)
        {
            return Array.Empty<NodeSearchHit>();
        }

        return hits
            .OrderByDescending(hit => hit.Score)
            .ThenBy(hit => hit.NodeId)
            .Take(take)
            .ToList();
    }

    /// <summary>
    /// Each field is normalized on its own so ScoreDocument can weight matches per field. The
    /// fields are then joined into one text that feeds the token, prefix and gram sets. The raw
    /// content type, with null turned into empty, is kept for the filter in Search.
    /// </summary>
    private static IndexedNodeDocument BuildDocument(NodeModel node)
    {
        var prompt = Limit(node.Prompt, MaxPromptChars);
        var response = ShouldIndexResponse(node) ? Limit(node.Response, MaxResponseChars) : string.Empty;
        var metadataText = BuildMetadataText(node.Metadata);
        var sourcePath = Limit(node.SourceFilePath, MaxSourcePathChars);

        var normalizedPrompt = NormalizeText(prompt);
        var normalizedResponse = NormalizeText(response);
        var normalizedMetadata = NormalizeText(metadataText);
        var normalizedSourcePath = NormalizeText(sourcePath);
        var normalizedContentType = NormalizeText(node.ContentType);

        // The join order sets which grams form across field boundaries once whitespace is removed,
        // for example the end of the prompt joined to the start of the metadata.
        var searchableText = JoinNonEmpty(
            normalizedPrompt,
            normalizedMetadata,
            normalizedSourcePath,
            normalizedResponse,
            normalizedContentType);

        var tokens = ExtractTokens(searchableText).ToHashSet(StringComparer.Ordinal);
        var prefixes = BuildPrefixes(tokens).ToHashSet(StringComparer.Ordinal);
        var ngrams = BuildNGrams(RemoveWhitespace(searchableText)).ToHashSet(StringComparer.Ordinal);

        return new IndexedNodeDocument(
            node.Id,
            node.ContentType ?? string.Empty,
            normalizedPrompt,
            normalizedResponse,
            normalizedMetadata,
            normalizedSourcePath,
            normalizedContentType,
            tokens,
            prefixes,
            ngrams);
    }

    /// <summary>
    /// The match is case-insensitive on these six types; for any other type the Response is neither
    /// indexed nor scored.
    /// </summary>
    private static bool ShouldIndexResponse(NodeModel node)
    {
        return string.Equals(node.ContentType, "text", StringComparison.OrdinalIgnoreCase)
            || string.Equals(node.ContentType, "note", StringComparison.OrdinalIgnoreCase)
            || string.Equals(node.ContentType, "memo", StringComparison.OrdinalIgnoreCase)
            || string.Equals(node.ContentType, "markdown", StringComparison.OrdinalIgnoreCase)
            || string.Equals(node.ContentType, "code", StringComparison.OrdinalIgnoreCase)
            || string.Equals(node.ContentType, "directory", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Entries whose key and value are both blank are skipped and do not count toward the 64-entry
    /// cap. Keys are cut to 128 chars and values to 1024. The dictionary's enumeration order
    /// decides which entries survive the cap.
    /// </summary>
    private static string BuildMetadataText(Dictionary<string, string>? metadata)
    {
        if (metadata is null || metadata.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        var entryCount = 0;
        foreach (var pair in metadata)
        {
            if (entryCount >= MaxMetadataEntries)
            {
                break;
            }

            if (string.IsNullOrWhiteSpace(pair.Key) && string.IsNullOrWhiteSpace(pair.Value))
            {
                continue;
            }

            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append(Limit(pair.Key, 128));
            if (!string.IsNullOrWhiteSpace(pair.Value))
            {
                sb.Append(' ');
                sb.Append(Limit(pair.Value, MaxMetadataValueChars));
            }

            entryCount++;
        }

        return sb.ToString();
    }

    /// <summary>
    /// For the query "alpha beta" against the prompt "alpha beta", the score is 120 for the exact
    /// prompt match. Each token in the document adds 7, giving 14. The prompt starts with "alpha",
    /// adding 10. All 7 grams of "alphabeta" add 0.85 each, giving 5.95. The total is 149.95 before
    /// any metadata, path, response or type matches.
    /// </summary>
    private static double ScoreDocument(
        IndexedNodeDocument document,
        string normalizedQuery,
        IReadOnlyList<string> queryTokens,
        IReadOnlyList<string> queryNGrams)
    {
        double score = 0;

        if (string.Equals(document.NormalizedPrompt, normalizedQuery, StringComparison.Ordinal))
        {
            score += 120;
        }
        else if (Contains(document.NormalizedPrompt, normalizedQuery))
        {
            score += 54;
        }

        if (Contains(document.NormalizedMetadata, normalizedQuery))
        {
            score += 26;
        }

        if (Contains(document.NormalizedSourcePath, normalizedQuery))
        {
            score += 18;
        }

        if (Contains(document.NormalizedResponse, normalizedQuery))
        {
            score += 14;
        }

        if (Contains(document.NormalizedContentType, normalizedQuery))
        {
            score += 8;
        }

        foreach (var token in queryTokens)
        {
            if (document.Tokens.Contains(token))
            {
                score += 7;
            }

            // This is a plain character prefix test, so the token "al" also earns 10 for the
            // prompt "alpha".
            if (document.NormalizedPrompt.StartsWith(token, StringComparison.Ordinal))
            {
                score += 10;
            }
        }

        foreach (var ngram in queryNGrams)
        {
            if (document.NGrams.Contains(ngram))
            {
                score += 0.85;
            }
        }

        return score;
    }

    /// <summary>
    /// An empty field or an empty query never counts as a match.
    /// </summary>
    private static bool Contains(string haystack, string needle)
    {
        return !string.IsNullOrEmpty(haystack)
            && !string.IsNullOrEmpty(needle)
            && haystack.Contains(needle, StringComparison.Ordinal);
    }

    private static IEnumerable<string> ExtractTokens(string normalizedText)
    {
        if (string.IsNullOrWhiteSpace(normalizedText))
        {
            yield break;
        }

        foreach (Match match in TokenRegex.Matches(normalizedText))
        {
            var token = match.Value;
            if (token.Length < 2)
            {
                continue;
            }

            yield return token;
        }
    }

    private static IEnumerable<string> BuildPrefixes(IEnumerable<string> tokens)
    {
        foreach (var token in tokens)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                continue;
            }

            // Prefixes run from length 2 up to 8, so "ab" yields only "ab" and "searching" yields
            // 7 prefixes ending at "searchin".
            var maxLength = Math.Min(8, token.Length);
            for (var length = 2; length <= maxLength; length++)
            {
                yield return token[..length];
            }
        }
    }

    private static IEnumerable<string> BuildNGrams(string normalizedCompactText)
    {
        if (string.IsNullOrWhiteSpace(normalizedCompactText))
        {
            yield break;
        }

        // Text of three chars or fewer becomes a single gram, so "ab" yields just "ab".
        if (normalizedCompactText.Length <= NGramSize)
        {
            yield return normalizedCompactText;
            yield break;
        }

        for (var i = 0; i <= normalizedCompactText.Length - NGramSize; i++)
        {
            yield return normalizedCompactText.Substring(i, NGramSize);
        }
    }

    private static string NormalizeText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = NormalizeForSearch(value).ToLowerInvariant();
        var sb = new StringBuilder(normalized.Length);
        var previousWasWhitespace = false;

        foreach (var c in normalized)
        {
            // Whitespace is tested before control chars, so a tab becomes a space instead of being
            // dropped.
            if (char.IsWhiteSpace(c))
            {
                if (!previousWasWhitespace)
                {
                    sb.Append(' ');
                    previousWasWhitespace = true;
                }

                continue;
            }

            if (char.IsControl(c))
            {
                continue;
            }

            sb.Append(c);
            previousWasWhitespace = false;
        }

        return sb.ToString().Trim();
    }

    private static string NormalizeForSearch(string value)
    {
        // After one PlatformNotSupportedException, later calls skip normalization without trying
        // again.
        if (_supportsUnicodeNormalization == false)
        {
            return value;
        }

        try
        {
            var normalized = value.Normalize(NormalizationForm.FormKC);
            _supportsUnicodeNormalization = true;
            return normalized;
        }
        catch (PlatformNotSupportedException)
        {
            _supportsUnicodeNormalization = false;
            return value;
        }
    }

    private static string JoinNonEmpty(params string[] values)
    {
        return string.Join(" ", values.Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    private static string RemoveWhitespace(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (!char.IsWhiteSpace(c))
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Cuts by UTF-16 length, stepping back one char so a surrogate pair at the boundary is not split.
    /// </summary>
    private static string Limit(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // For example, with maxLength 4 and a high surrogate at index 3, the first 3 chars are
        // returned.
        return value.Length <= maxLength
            ? value
            : value[..(maxLength > 0 && char.IsHighSurrogate(value[maxLength - 1]) ? maxLength - 1 : maxLength)];
    }

    private static void AddPosting(
        Dictionary<string, HashSet<Guid>> index,
        string key,
        Guid nodeId)
    {
        if (!index.TryGetValue(key, out var postings))
        {
            postings = new HashSet<Guid>();
            index[key] = postings;
        }

        // The set ignores a repeated id, so posting the same key twice for a node has no effect.
        postings.Add(nodeId);
    }

    private static void RemovePosting(
        Dictionary<string, HashSet<Guid>> index,
        string key,
        Guid nodeId)
    {
        if (!index.TryGetValue(key, out var postings))
        {
            return;
        }

        postings.Remove(nodeId);

        // Removing emptied keys keeps the maps from gaining dead keys, so a later lookup misses
        // instead of finding an empty set.
        if (postings.Count == 0)
        {
            index.Remove(key);
        }
    }

    private static void AddPostingMatches(
        Dictionary<string, HashSet<Guid>> index,
        string key,
        Dictionary<Guid, double> candidateScores,
        double weight)
    {
        if (!index.TryGetValue(key, out var postings))
        {
            return;
        }

        foreach (var nodeId in postings)
        {
            // Each matching query key adds its weight to every node in its posting set.
            candidateScores[nodeId] = candidateScores.TryGetValue(nodeId, out var existing)
                ? existing + weight
                : weight;
        }
    }

    /// <summary>
    /// Holds a node's normalized fields and the exact token, prefix and gram sets that were posted
    /// for it; Remove depends on these sets to undo the postings.
    /// </summary>
    private sealed record IndexedNodeDocument(
        Guid NodeId,
        string ContentType,
        string NormalizedPrompt,
        string NormalizedResponse,
        string NormalizedMetadata,
        string NormalizedSourcePath,
        string NormalizedContentType,
        HashSet<string> Tokens,
        HashSet<string> Prefixes,
        HashSet<string> NGrams);
}
