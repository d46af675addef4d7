/*
 * Decides whether a prompt asks for source links or web evidence. English and Korean phrases that
 * refuse such sources, or forbid inventing them, are blanked out first. Any listed term found in
 * the remaining text counts as a request.
 */
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Services;

/// <summary>Semantic ownership of whether a prompt requires current source locators. Negations may name excluded
/// source vocabulary; every other word remains eligible.</summary>
public static class TaskExternalEvidenceIntent
{
    /// <summary>
    /// Each pattern has a 100 ms match timeout, so Replace throws RegexMatchTimeoutException rather
    /// than running unbounded.
    /// </summary>
    private static readonly Regex EnglishExclusion = new(
        @"\b(?:no|without|avoid|never(?:\s+use)?|do\s+not(?:\s+(?:use|perform|conduct|include|add))?|don['’]t(?:\s+(?:use|perform|conduct|include|add))?)\s+(?:(?:any|additional|new)\s+)?(?:web\s+(?:search(?:es)?|research)|(?:external|online)\s+(?:sources?|links?)(?:\s+(?:urls?|links?))?|source\s+links?|web\s+links?|citations?|urls?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex FabricationExclusion = new(
        @"\b(?:without\s+(?:inventing|fabricating|making\s+up)|(?:do\s+not|don['’]t|never|avoid)\s+(?:invent(?:ing)?|fabricat(?:e|ing)|make\s+up|making\s+up))\s+(?:(?:a|an|any|new|fake)\s+)?(?:(?:source|external)\s+)?(?:urls?|links?|citations?)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex KoreanFabricationExclusion = new(
        @"(?:출처\s*(?:url|링크)|url|링크)\s*(?:을|를)?\s*(?:지어내|날조하|조작하)지\s*(?:마(?:세요|라)?|말(?:고|아(?:주세요|요)?))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex KoreanExclusion = new(
        @"(?:웹\s+(?:검색|출처)|출처\s+(?:url|링크))\s*(?:을|를|은|는|이|가|도)?\s*(?:하지\s*(?:마(?:세요|라)?|말(?:고|아(?:주세요|요)?))|없이|금지|불필요|필요\s*없(?:음|다|습니다))",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Korean terms are matched literally, and the singular English terms also match their plurals
    /// as substrings.
    /// </summary>
    private static readonly string[] Terms = ["url", "source link", "web link", "external link", "citation",
        "cite sources", "web search", "web research", "online source", "external source", "source-backed", "출처 url", "출처 링크", "웹 출처", "웹 검색"];
    public static bool RequiresLinks(string requested)
    {
        ArgumentNullException.ThrowIfNull(requested);
        // Each removed phrase becomes a single space so neighbouring words stay apart. Example:
        // "Cite sources but don't invent URLs" loses "don't invent URLs", still contains "cite
        // sources", and returns true, while "Summarize without web search" returns false.
        var relevant = KoreanExclusion.Replace(EnglishExclusion.Replace(KoreanFabricationExclusion.Replace(
            FabricationExclusion.Replace(requested, " "), " "), " "), " ");
        // Matching is an ordinal, case-insensitive substring search with no word boundaries.
        return Terms.Any(term => relevant.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
