/*
 * Keyword heuristics that classify a mission from free-text fields and derive iteration limits and
 * a continue-or-stop decision from that classification. Both classifiers join the supplied strings
 * and look for any term from a fixed bilingual English/Korean list, differing only in which list
 * they check. Callers use the resulting business flag to pick larger minimums and maximums and
 * stricter continuation thresholds. The class holds no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvoTo.Shared.Services;

public static class ResearchMissionHeuristics
{
    /// <summary>
    /// Matched as case-insensitive substrings, so a term also hits inside longer words or phrases.
    /// Repeated entries such as "seo" do not change the result.
    /// </summary>
    private static readonly string[] PersistentResearchTerms =
    [
        "research",
        "investigate",
        "analysis",
        "analyze",
        "market",
        "pricing",
        "competitor",
        "customer",
        "trend",
        "official source",
        "citation",
        "public source",
        "business",
        "startup",
        "opportunity",
        "monetize",
        "monetization",
        "money",
        "revenue",
        "profit",
        "cash",
        "growth",
        "distribution",
        "channel",
        "acquisition",
        "sales",
        "willingness to pay",
        "time-to-cash",
        "micro-saas",
        "saas",
        "playbook",
        "research frontier",
        "marketing",
        "promotion",
        "promote",
        "growth loop",
        "viral",
        "virality",
        "seo",
        "organic",
        "audience",
        "user acquisition",
        "go to market",
        "gtm",
        "launch",
        "distribution wedge",
        "community",
        "partnership",
        "연구",
        "탐구",
        "조사",
        "리서치",
        "분석",
        "시장",
        "가격",
        "경쟁사",
        "고객",
        "출처",
        "근거",
        "사업",
        "창업",
        "기회",
        "수익",
        "매출",
        "돈",
        "현금화",
        "유통",
        "채널",
        "획득",
        "판매",
        "지불 의사",
        "time to cash",
        "1인 개발자",
        "솔로 개발자",
        "마이크로 saas",
        "홍보",
        "마케팅",
        "성장",
        "바이럴",
        "입소문",
        "유저 확보",
        "유입",
        "광고",
        "노출",
        "브랜딩",
        "검색 유입",
        "seo",
        "커뮤니티",
        "파트너십",
        "제휴",
        "런칭",
        "출시",
        "천만 명"
    ];

    /// <summary>
    /// Overlaps heavily with the research list. Any text matching here usually also matches there,
    /// though terms like "mvp" and "landing page" appear only here.
    /// </summary>
    private static readonly string[] BusinessOpportunityTerms =
    [
        "business",
        "startup",
        "opportunity",
        "monetize",
        "monetization",
        "money",
        "revenue",
        "profit",
        "cash",
        "pricing",
        "customer",
        "channel",
        "distribution",
        "acquisition",
        "sales",
        "willingness to pay",
        "time-to-cash",
        "micro-saas",
        "saas",
        "mvp",
        "landing page",
        "playbook",
        "marketing",
        "promotion",
        "growth",
        "viral",
        "seo",
        "audience",
        "go to market",
        "gtm",
        "launch",
        "partnership",
        "community",
        "사업",
        "창업",
        "기회",
        "돈",
        "수익",
        "매출",
        "현금화",
        "가격",
        "고객",
        "채널",
        "유통",
        "획득",
        "판매",
        "지불 의사",
        "mvp",
        "랜딩",
        "실행안",
        "1인 개발자",
        "솔로 개발자",
        "홍보",
        "마케팅",
        "성장",
        "바이럴",
        "유저 확보",
        "유입",
        "검색 유입",
        "브랜딩",
        "커뮤니티",
        "제휴",
        "파트너십",
        "런칭",
        "출시",
        "천만 명"
    ];

    /// <summary>
    /// Example: ("Analyze pricing", null) joins to "Analyze pricing" and matches "analyze",
    /// returning true.
    /// </summary>
    public static bool IsPersistentResearchMission(params string[] values)
    {
        return ContainsAny(values, PersistentResearchTerms);
    }

    public static bool IsBusinessOpportunityMission(params string[] values)
    {
        return ContainsAny(values, BusinessOpportunityTerms);
    }

    /// <summary>
    /// A business mission gets twice the non-business minimum (24 vs 12).
    /// </summary>
    public static int GetMinimumAutoReplans(bool businessOpportunityMission)
    {
        return businessOpportunityMission ? 24 : 12;
    }

    public static int GetMinimumStretchPasses(bool businessOpportunityMission)
    {
        return businessOpportunityMission ? 4 : 2;
    }

    /// <summary>
    /// Unlike the other getters, the business value (24) is not double the non-business one (18).
    /// </summary>
    public static int GetSuggestedMaxIterations(bool businessOpportunityMission)
    {
        return businessOpportunityMission ? 24 : 18;
    }

    /// <summary>
    /// Returns true when another pass is worthwhile, checking in order: any blocker, too little
    /// external evidence, then mission-type thresholds. Arguments must be non-null, since Count and
    /// members are read directly.
    /// </summary>
    public static bool HasContinuationValue(
        AgentMindState mind,
        IReadOnlyList<string> facts,
        IReadOnlyList<string> blockers,
        bool requiresExternalEvidence,
        bool businessOpportunityMission)
    {
        if (blockers.Count > 0)
        {
            return true;
        }

        if (requiresExternalEvidence && facts.Count < 6)
        {
            return true;
        }

        // Example: ReflectionCount 8, ProfitScore 0.9, 6 facts and no NextActions gives false.
        // Lowering ProfitScore to 0.8 gives true. MissionProgress is not consulted on this path.
        if (businessOpportunityMission)
        {
            return mind.ReflectionCount < 8
                || mind.ProfitScore < 0.82
                || facts.Count < 6
                || mind.NextActions.Count > 0;
        }

        // Non-business missions need fewer reflections but a higher profit score and near-complete
        // progress before stopping.
        return mind.ReflectionCount < 6
            || mind.MissionProgress < 0.995
            || mind.ProfitScore < 0.88
            || mind.NextActions.Count > 0;
    }

    /// <summary>
    /// Null or whitespace values are dropped and the rest trimmed, then joined with single spaces.
    /// A multi-word term can therefore match across two adjacent values, e.g. "go to" and "market".
    /// With no usable values the result is false.
    /// </summary>
    private static bool ContainsAny(IEnumerable<string> values, IEnumerable<string> terms)
    {
        var combined = string.Join(
                " ",
                values.Where(item => !string.IsNullOrWhiteSpace(item))
                    .Select(item => item.Trim()));
        if (string.IsNullOrWhiteSpace(combined))
        {
            return false;
        }

        return terms.Any(term => combined.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
