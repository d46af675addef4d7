/*
 * Turns the outcome of one agent run into an updated mind state and a reflection result. Reflect
 * pulls facts and blockers from the last result text and the canvas notes, and decides whether the
 * mission needs outside evidence. It scores progress, survival and profit, and builds a short list
 * of next actions. It then asks a CompletionJudge whether the work is complete or deserves a
 * stretch review. The helpers below it are pure, static and stateless, so every call depends only
 * on its arguments.
 */
using System.Text.RegularExpressions;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Services;

public static class ReflectAndReplanService
{
    /// <summary>
    /// Matched as case-insensitive substrings, so "error" also matches inside words like "errors".
    /// Any line containing one of these terms becomes a blocker candidate and is kept out of the
    /// facts.
    /// </summary>
    private static readonly string[] BlockerTerms =
    [
        "blocked", "blocker", "unable", "failed", "failure", "error", "cannot", "can't", "missing"
    ];

    /// <summary>
    /// Also matched as case-insensitive substrings over the combined mission text, so short terms
    /// such as "web" or "price" fire inside longer words. The list mixes English and non-English
    /// terms so that missions written in either language are detected.
    /// </summary>
    private static readonly string[] ExternalEvidenceTerms =
    [
        "research", "investigate", "compare", "competitor", "benchmark", "market", "pricing", "price", "docs",
        "documentation", "release note", "release notes", "news", "website", "web", "browser", "source",
        "citation", "public source", "external", "official", "trend", "money", "revenue", "profit", "business",
        "startup", "channel", "distribution", "acquisition", "willingness to pay", "time-to-cash", "monetize",
        "sales", "customer", "조사", "리서치", "비교", "경쟁사", "시장", "가격", "문서", "공식", "근거", "출처",
        "릴리즈", "뉴스", "웹", "돈", "수익", "매출", "사업", "채널", "유통", "획득", "지불 의사", "현금화", "고객", "판매"
    ];

    /// <summary>
    /// The order of steps matters. Facts and blockers must exist before the external-evidence check
    /// and the mission heuristics, which read them. nextState must be fully populated before the
    /// judge runs, because the judge evaluates the new progress and scores rather than the previous
    /// ones.
    /// </summary>
    public static AgentReflectionResult Reflect(
        AgentMindState mind,
        AgentReflectionContext context,
        CompletionJudge? completionJudge = null)
    {
        // ExtractFacts keeps at most 4 lines, so of the 6 facts allowed below, at least 2 slots
        // are left for evidence and artifact notes.
        var rawFacts = ExtractFacts(context.LastResult);
        var facts = rawFacts
            .Concat(context.CanvasNotes.Where(note =>
                string.Equals(note.Kind, "evidence", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(note.Kind, "artifact", StringComparison.OrdinalIgnoreCase))
                .Select(note => NormalizeSingleLine(note.Content, 180)))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToList();

        // Insertion order decides which blockers survive the cap of 6 and which one is blockers[0]
        // in GenerateNextActions. The failure message comes first, then blocker notes, then
        // blocker lines from the result.
        var blockers = new List<string>();
        // The failure message only counts when the run did not succeed; a message left over from a
        // successful run is ignored.
        if (!context.Succeeded && !string.IsNullOrWhiteSpace(context.FailureMessage))
        {
            blockers.Add(NormalizeSingleLine(context.FailureMessage, 180));
        }

        blockers.AddRange(context.CanvasNotes
            .Where(note => string.Equals(note.Kind, "blocker", StringComparison.OrdinalIgnoreCase))
            .Select(note => NormalizeSingleLine(note.Content, 180)));

        blockers.AddRange(ExtractBlockers(context.LastResult));
        blockers = blockers.Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(6)
            .ToList();

        // Computed once here and passed on, so the progress cap, the next actions and the stretch
        // actions all agree on the same evidence mode.
        var requiresExternalEvidence = RequiresExternalEvidence(context, facts, blockers);

        var persistentResearchMission = ResearchMissionHeuristics.IsPersistentResearchMission(
            context.Mission,
            context.ActiveGoal,
            context.LastResult,
            context.FailureMessage,
            string.Join(" ", facts),
            string.Join(" ", blockers));

        var businessOpportunityMission = ResearchMissionHeuristics.IsBusinessOpportunityMission(
            context.Mission,
            context.ActiveGoal,
            context.LastResult,
            context.FailureMessage,
            string.Join(" ", facts));

        var missionProgress = CalculateMissionProgress(
            mind,
            context,
            blockers,
            facts,
            persistentResearchMission,
            businessOpportunityMission,
            requiresExternalEvidence);
        var survivalScore = CalculateSurvivalScore(context, blockers);
        var profitScore = CalculateProfitScore(context, facts);

        // Blockers are listed before next_action notes, so with many blockers the notes are the
        // first to fall past the cap of 8.
        var openLoops = blockers.Concat(context.CanvasNotes
            .Where(note => string.Equals(note.Kind, "next_action", StringComparison.OrdinalIgnoreCase))
            .Select(note => NormalizeSingleLine(note.Content, 180)))
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();

        // Deduplication happens before Take(3), so repeated suggestions do not use up the three
        // slots.
        var nextActions = GenerateNextActions(context, blockers, facts, missionProgress, requiresExternalEvidence, businessOpportunityMission)
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToList();
        // Capped at 8 entries. The Mission and Focus lines take two slots, so with 6 facts there
        // is no room left for any Blocker line.
        var workingMemory = new List<string>();
        AddIfNotBlank(workingMemory, "Mission: " + NormalizeSingleLine(context.Mission, 200));
        AddIfNotBlank(workingMemory, "Focus: " + NormalizeSingleLine(FirstNonEmpty(context.ActiveGoal, mind.CurrentFocus, context.Mission), 200));
        workingMemory.AddRange(facts.Select(item => "Fact: " + item));
        workingMemory.AddRange(blockers.Select(item => "Blocker: " + item));
        workingMemory = workingMemory.Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(8)
            .ToList();

        var nextState = mind.Clone();
        // A blank mission or goal in the context keeps the earlier values, so an empty run never
        // wipes the agent's mission or intent. Focus falls back to the mission when neither goal
        // is set.
        nextState.Mission = string.IsNullOrWhiteSpace(context.Mission) ? nextState.Mission : context.Mission.Trim();
        nextState.CurrentIntent = FirstNonEmpty(context.ActiveGoal, nextState.CurrentIntent);
        nextState.CurrentFocus = FirstNonEmpty(context.ActiveGoal, nextState.CurrentFocus, nextState.Mission);
        nextState.Blockers = blockers;
        nextState.OpenLoops = openLoops;
        nextState.LearnedFacts = facts;
        nextState.NextActions = nextActions;
        nextState.WorkingMemory = workingMemory;
        nextState.MissionProgress = missionProgress;
        nextState.SurvivalScore = survivalScore;
        nextState.ProfitScore = profitScore;
        if (persistentResearchMission)
        {
            // Math.Max only raises these limits to the heuristic minimum and never lowers a limit
            // the state already allows. This happens before shouldAutoReplan reads MaxAutoReplans.
            nextState.MaxAutoReplans = Math.Max(nextState.MaxAutoReplans, ResearchMissionHeuristics.GetMinimumAutoReplans(businessOpportunityMission));
            nextState.MaxStretchPasses = Math.Max(nextState.MaxStretchPasses, ResearchMissionHeuristics.GetMinimumStretchPasses(businessOpportunityMission));
        }
        // A caller can inject a judge; otherwise a default CompletionJudge is created on every
        // call.
        var judge = completionJudge ?? new CompletionJudge();
        var isComplete = judge.IsComplete(nextState, persistentResearchMission, businessOpportunityMission);
        var shouldStretchReview = judge.ShouldReviewAndElevate(nextState, persistentResearchMission, businessOpportunityMission);

        if (shouldStretchReview)
        {
            // The reassignment replaces the local nextActions, so both nextState and the returned
            // result carry the stretch actions. The returned OpenLoops is still the earlier local
            // list; only nextState gets the extra review reminder.
            nextActions = BuildStretchActions(context, facts, nextActions, requiresExternalEvidence)
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(3)
                .ToList();
            nextState.NextActions = nextActions;
            nextState.OpenLoops = nextState.OpenLoops
                .Concat(["Run one extra review-and-improve pass before final handoff."])
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(8)
                .ToList();
        }

        // Replanning needs four things: a reason to continue (the mission is incomplete, or it is
        // a persistent research mission that still has continuation value), at least one action, a
        // survival score of at least 0.55, and remaining replan budget.
        var shouldAutoReplan =
            (!isComplete || (persistentResearchMission && ResearchMissionHeuristics.HasContinuationValue(nextState, facts, blockers, requiresExternalEvidence, businessOpportunityMission))) &&
            nextActions.Count > 0 &&
            survivalScore >= 0.55 &&
            nextState.AutoReplanCount < nextState.MaxAutoReplans;

        // A stretch review forces a replan whenever there is an action to run, even if survival is
        // below 0.55 or AutoReplanCount has reached MaxAutoReplans.
        if (!shouldAutoReplan && shouldStretchReview && nextActions.Count > 0)
        {
            shouldAutoReplan = true;
        }

        var summary = BuildReflectionSummary(
            context,
            missionProgress,
            survivalScore,
            profitScore,
            facts,
            blockers,
            nextActions,
            isComplete,
            shouldStretchReview,
            shouldAutoReplan,
            persistentResearchMission);

        return new AgentReflectionResult
        {
            Summary = summary,
            Facts = facts,
            Blockers = blockers,
            OpenLoops = openLoops,
            WorkingMemory = workingMemory,
            NextActions = nextActions,
            MissionProgress = missionProgress,
            SurvivalScore = survivalScore,
            ProfitScore = profitScore,
            ShouldAutoReplan = shouldAutoReplan,
            IsComplete = isComplete,
            ShouldStretchReview = shouldStretchReview
        };
    }

    /// <summary>
    /// Take(4) runs before normalization, so the limit applies to the first four qualifying lines
    /// in order, not to the best ones.
    /// </summary>
    private static List<string> ExtractFacts(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        return SplitMeaningfulLines(text)
            .Where(line => !ContainsBlockerTerm(line))
            .Take(4)
            .Select(line => NormalizeSingleLine(line, 180))
            .ToList();
    }

    /// <summary>
    /// Uses the same line split as ExtractFacts, so each meaningful line becomes either a fact or a
    /// blocker, never both.
    /// </summary>
    private static List<string> ExtractBlockers(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        return SplitMeaningfulLines(text)
            .Where(ContainsBlockerTerm)
            .Take(3)
            .Select(line => NormalizeSingleLine(line, 180))
            .ToList();
    }

    private static bool ContainsBlockerTerm(string text)
    {
        return BlockerTerms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The regex strips any leading run of bullets, dots, closing parentheses, whitespace and
    /// numbered markers such as "1." or "2)". For example, "  1. Found pricing page" becomes "Found
    /// pricing page". Lines still shorter than 8 characters after stripping are dropped as noise.
    /// </summary>
    private static List<string> SplitMeaningfulLines(string text)
    {
        return (text ?? string.Empty)
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(line => Regex.Replace(line.Trim(), @"^(?:[-*•.)\s]|\d+[.)](?=\s|$))+", string.Empty))
            .Where(line => line.Length >= 8)
            .ToList();
    }

    /// <summary>
    /// Example for a mission that is not persistent research: prior 0.30, success +0.22 gives 0.52,
    /// 3 facts add min(0.18, 0.12) to reach 0.64, and 1 blocker subtracts 0.08 to give 0.56. The
    /// completion bonus is skipped because a blocker exists.
    /// </summary>
    private static double CalculateMissionProgress(
        AgentMindState mind,
        AgentReflectionContext context,
        IReadOnlyCollection<string> blockers,
        IReadOnlyCollection<string> facts,
        bool persistentResearchMission,
        bool businessOpportunityMission,
        bool requiresExternalEvidence)
    {
        // A floor of 0.05 keeps a fresh mind at 0 from starting a failed run deeply negative
        // before clamping.
        var progress = Math.Max(0.05, mind.MissionProgress);
        progress += context.Succeeded
            ? persistentResearchMission ? 0.12 : 0.22
            : persistentResearchMission ? -0.06 : -0.10;
        progress += Math.Min(persistentResearchMission ? 0.14 : 0.18, facts.Count * (persistentResearchMission ? 0.03 : 0.04));
        progress -= Math.Min(0.22, blockers.Count * (persistentResearchMission ? 0.07 : 0.08));

        // The bonus for a clean finish is small for persistent research, and smaller for business
        // missions, so those missions do not reach high progress from a single clean run.
        if (context.PendingGoalCount == 0 && context.Succeeded && blockers.Count == 0)
        {
            progress += persistentResearchMission
                ? businessOpportunityMission ? 0.03 : 0.05
                : 0.12;
        }

        // Research that needs outside evidence cannot pass 0.90 (0.86 for business) until at least
        // 4 facts are gathered. This also keeps it below the 0.92 threshold that
        // GenerateNextActions uses.
        if (persistentResearchMission && requiresExternalEvidence && facts.Count < 4)
        {
            progress = Math.Min(progress, businessOpportunityMission ? 0.86 : 0.90);
        }

        return AgentMindState.Clamp01(progress);
    }

    /// <summary>
    /// Example: a budget warning starts the score at 0.72; a failed run subtracts 0.18 to give
    /// 0.54; 2 blockers subtract 0.10 to give 0.44. That is below the 0.55 replan threshold, so
    /// only a stretch review could still trigger a replan.
    /// </summary>
    private static double CalculateSurvivalScore(AgentReflectionContext context, IReadOnlyCollection<string> blockers)
    {
        var score = context.Budget.LimitExceeded
            ? 0.2
            : context.Budget.WarningRaised
                ? 0.72
                : 0.96;

        if (!context.Succeeded)
        {
            score -= 0.18;
        }

        score -= Math.Min(0.30, blockers.Count * 0.05);
        return AgentMindState.Clamp01(score);
    }

    /// <summary>
    /// Example: a historical score of 0.50 plus 0.12 for success gives 0.62. Four facts add 0.08 to
    /// give 0.70. Twelve artifacts add at most 0.08 to give 0.78. A budget warning subtracts 0.08,
    /// ending at 0.70.
    /// </summary>
    private static double CalculateProfitScore(AgentReflectionContext context, IReadOnlyCollection<string> facts)
    {
        var score = Math.Max(0.18, context.HistoricalEvaluationScore);
        score += context.Succeeded ? 0.12 : -0.08;
        score += Math.Min(0.10, facts.Count * 0.02);
        score += Math.Min(0.08, context.ArtifactCount * 0.01);
        if (context.Budget.WarningRaised)
        {
            score -= 0.08;
        }

        return AgentMindState.Clamp01(score);
    }

    /// <summary>
    /// Business research actions are added first, so after the caller's Take(3) a business mission
    /// keeps its two stage actions plus only the first generic action.
    /// </summary>
    private static IEnumerable<string> GenerateNextActions(
        AgentReflectionContext context,
        IReadOnlyList<string> blockers,
        IReadOnlyList<string> facts,
        double missionProgress,
        bool requiresExternalEvidence,
        bool businessOpportunityMission)
    {
        var actions = new List<string>();

        actions.AddRange(BuildBusinessResearchActions(context, missionProgress, requiresExternalEvidence, businessOpportunityMission));

        // Each branch group is an if/else chain. Evidence-based wording replaces the code-oriented
        // wording when outside evidence is needed, and at most one action is added per group.
        if (requiresExternalEvidence && blockers.Count > 0)
        {
            actions.Add($"Use NodeMemory.Recall, Web.Search, and Web.FetchPage or Browser.Actionbook to re-check public evidence around blocker: {blockers[0]}, then Extract.Structured and Evidence.Save the strongest source before retrying.");
            actions.Add("If the latest conclusion depends on outside facts, gather 2-3 authoritative sources with Web.Search, condense them with Extract.Structured, and persist the strongest citation with Evidence.Save before changing direction.");
        }
        else if (blockers.Count > 0)
        {
            actions.Add($"Use NodeMemory.Recall plus SearchInFiles/ReadFileRange to inspect blocker: {blockers[0]}, then GetDiagnostics or RunTests to confirm the narrowest safe retry.");
            actions.Add("Inspect the latest failure with SearchInFiles/ReadFileRange, reduce the scope, and only ApplyPatch the smallest safe change before re-running RunBuild or RunTests.");
        }
        else if (requiresExternalEvidence && !context.Succeeded)
        {
            actions.Add("Use NodeMemory.Recall, Web.Search, and Web.FetchPage or Browser.Actionbook to gather missing outside facts, then Extract.Structured and Evidence.Save the strongest evidence before another recommendation.");
        }
        else if (!context.Succeeded)
        {
            actions.Add("Use NodeMemory.Recall, inspect the latest failure with SearchInFiles/ReadFileRange, and generate a safe retry plan before another ApplyPatch.");
        }

        if (requiresExternalEvidence && missionProgress < 0.92)
        {
            actions.Add("Use Web.Search to find 2-3 authoritative sources, inspect them with Web.FetchPage or Browser.Actionbook, then Extract.Structured the strongest facts and Evidence.Save the citation-backed gap with NodeMemory.Upsert.");
        }
        else if (missionProgress < 0.92)
        {
            actions.Add("Use RunBuild, RunTests, or GetDiagnostics to verify the latest result against the mission and capture the biggest remaining gap with NodeMemory.Upsert.");
        }

        if (requiresExternalEvidence && facts.Count > 0)
        {
            actions.Add("Use NodeMemory.Recall to pick the strongest learned fact, re-open its source with Web.FetchPage or Browser.Actionbook, then Extract.Structured and Evidence.Save a durable citation before the next summary.");
        }
        else if (facts.Count > 0)
        {
            actions.Add("Use NodeMemory.Recall to pick the strongest learned fact, inspect the target slice with ReadFileRange, then ApplyPatch only the smallest needed change.");
        }

        // Matches the completion bonus condition in CalculateMissionProgress, so a wrap-up action
        // is offered exactly when a clean finish is credited.
        if (requiresExternalEvidence && context.PendingGoalCount == 0 && context.Succeeded && blockers.Count == 0)
        {
            actions.Add("Evidence.Save the final supporting sources, RecordArtifact a concise source-backed brief, and NodeMemory.Upsert the citations plus follow-up monitoring needs.");
        }
        else if (context.PendingGoalCount == 0 && context.Succeeded && blockers.Count == 0)
        {
            actions.Add("RecordArtifact the completed result, summarize what changed, and NodeMemory.Upsert the final decisions plus any follow-up still needed.");
        }

        return actions
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => NormalizeSingleLine(item, 220));
    }

    /// <summary>
    /// Picks a stage from the progress bands below 0.25, 0.5 and 0.75. Above those bands, the
    /// wording depends on whether outside evidence is needed. Non-business missions get no actions
    /// here.
    /// </summary>
    private static IEnumerable<string> BuildBusinessResearchActions(
        AgentReflectionContext context,
        double missionProgress,
        bool requiresExternalEvidence,
        bool businessOpportunityMission)
    {
        if (!businessOpportunityMission)
        {
            return [];
        }

        if (missionProgress < 0.25)
        {
            return
            [
                "Use Web.Search to collect 5-8 solo-founder-friendly markets, then Web.FetchPage current sources and Extract.Structured a ledger of pain severity, buyer urgency, and substitute behavior.",
                "For every surviving market, Evidence.Save one public demand signal and one monetization signal so the next tranche can rank them by time-to-cash."
            ];
        }

        if (missionProgress < 0.5)
        {
            return
            [
                "Reduce the field to the top 3 candidates by comparing willingness to pay, competitor density, and time-to-cash from current public evidence, then Extract.Structured the ranking rationale.",
                "Use Evidence.Save to preserve the strongest pricing, customer pain, and demand citations for each surviving wedge before narrowing the frontier again."
            ];
        }

        if (missionProgress < 0.75)
        {
            return
            [
                "Compare the leading wedges on acquisition channel, distribution confidence, MVP scope, and defensibility, then rank the fastest path to first revenue for a solo developer.",
                "RecordArtifact a short frontier brief that explains why the losing wedges dropped out and what evidence would be needed to revive them."
            ];
        }

        if (!requiresExternalEvidence)
        {
            return
            [
                "Turn the leading wedge into experiments: landing message, pricing hypothesis, first-sale scenario, and a 7-day execution playbook with the smallest MVP that can get to cash quickly.",
                "RecordArtifact the tighter go-to-market playbook and preserve which assumptions still need live validation before shipping."
            ];
        }

        return
        [
            "Turn the leading wedge into experiments: landing message, pricing hypothesis, first-sale scenario, and a 7-day execution playbook, then Web.Search/Web.FetchPage one more benchmark for the riskiest claim.",
            "Extract.Structured and Evidence.Save one additional authority on distribution or pricing, then RecordArtifact the tighter go-to-market playbook for immediate execution."
        ];
    }

    /// <summary>
    /// The result is ordered: two stretch actions, an optional fact-based action, the existing
    /// actions, and then an optional handoff. After the caller's Take(3), the existing actions
    /// rarely survive; when there are facts, none survive.
    /// </summary>
    private static IEnumerable<string> BuildStretchActions(
        AgentReflectionContext context,
        IReadOnlyList<string> facts,
        IReadOnlyList<string> existingActions,
        bool requiresExternalEvidence)
    {
        var actions = requiresExternalEvidence
            ? new List<string>
            {
                "Use NodeMemory.Recall to identify one missing citation or benchmark, then Web.Search and Web.FetchPage or Browser.Actionbook to gather it, Extract.Structured the result, and Evidence.Save the stronger support.",
                "Compare one additional authoritative source against the current conclusion, then RecordArtifact the improved brief and NodeMemory.Upsert what changed beyond the minimum target."
            }
            : new List<string>
            {
                "Use NodeMemory.Recall to review the completed result for one weakness, tighten it with ApplyPatch if needed, then RunTests or RunBuild and confirm the mission still holds.",
                "Look for one low-risk improvement or extra deliverable that exceeds the original target, then RecordArtifact the stronger outcome and NodeMemory.Upsert the new decisions."
            };

        if (requiresExternalEvidence && facts.Count > 0)
        {
            actions.Add("Use NodeMemory.Recall and the strongest learned fact to re-check one higher-value source, then Extract.Structured and Evidence.Save the improved evidence trail before final handoff.");
        }
        else if (facts.Count > 0)
        {
            actions.Add("Use NodeMemory.Recall and the strongest learned fact to inspect one promising slice with ReadFileRange, then raise the quality bar beyond the minimum acceptable result.");
        }

        actions.AddRange(existingActions);

        // Unlike GenerateNextActions, this does not require zero blockers, so a handoff note can
        // be offered even while blockers remain.
        if (requiresExternalEvidence && context.PendingGoalCount == 0 && context.Succeeded)
        {
            actions.Add("Summarize what was delivered beyond the original target, Evidence.Save one more authoritative source if it sharpens the claim, then RecordArtifact a stronger handoff note.");
        }
        else if (context.PendingGoalCount == 0 && context.Succeeded)
        {
            actions.Add("Summarize what was delivered beyond the original target, RecordArtifact a stronger handoff note, and NodeMemory.Upsert the over-delivery decisions.");
        }

        return actions
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => NormalizeSingleLine(item, 220));
    }

    private static bool RequiresExternalEvidence(
        AgentReflectionContext context,
        IReadOnlyList<string> facts,
        IReadOnlyList<string> blockers)
    {
        // Any evidence note settles the question immediately, without the term scan.
        if (context.CanvasNotes.Any(note => string.Equals(note.Kind, "evidence", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Only the first 4 canvas notes are scanned, so evidence terms that appear only in later
        // notes are not seen here.
        var combined = string.Join(" ", new[]
        {
            context.Mission,
            context.ActiveGoal,
            context.LastResult,
            context.FailureMessage
        }
        .Concat(facts)
        .Concat(blockers)
        .Concat(context.CanvasNotes.Take(4).Select(note => $"{note.Kind} {note.Title} {note.Content}"))
        .Where(item => !string.IsNullOrWhiteSpace(item)));

        return ExternalEvidenceTerms.Any(term => combined.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The four score and outcome lines are always present. The fact, blocker and action sections
    /// appear only when their lists are non-empty.
    /// </summary>
    private static string BuildReflectionSummary(
        AgentReflectionContext context,
        double missionProgress,
        double survivalScore,
        double profitScore,
        IReadOnlyList<string> facts,
        IReadOnlyList<string> blockers,
        IReadOnlyList<string> nextActions,
        bool isComplete,
        bool shouldStretchReview,
        bool shouldAutoReplan,
        bool persistentResearchMission)
    {
        var lines = new List<string>
        {
            $"Mission progress: {missionProgress:0.00}",
            $"Survival score: {survivalScore:0.00}",
            $"Profit score: {profitScore:0.00}",
            $"Outcome: {(context.Succeeded ? "latest run succeeded" : "latest run failed")}"
        };

        if (facts.Count > 0)
        {
            lines.Add("Learned facts:");
            lines.AddRange(facts.Select(item => $"- {item}"));
        }

        if (blockers.Count > 0)
        {
            lines.Add("Blockers:");
            lines.AddRange(blockers.Select(item => $"- {item}"));
        }

        if (nextActions.Count > 0)
        {
            lines.Add("Next actions:");
            lines.AddRange(nextActions.Select(item => $"- {item}"));
        }

        // Both incomplete cases print "continue". Only a replan on a complete tranche gets the
        // wording about the frontier still being open.
        lines.Add(shouldAutoReplan
            ? (isComplete ? "Completion judge: current tranche is strong, but the frontier still warrants another round" : "Completion judge: continue")
            : (isComplete ? "Completion judge: complete" : "Completion judge: continue"));

        // The stretch review line takes precedence, so "Research frontier: still open" appears
        // only when no stretch review is running.
        if (shouldStretchReview)
        {
            lines.Add("Stretch review: enabled");
        }
        else if (persistentResearchMission && shouldAutoReplan)
        {
            lines.Add("Research frontier: still open");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Whitespace-only values are skipped like null. When every value is blank, the result is an
    /// empty string rather than null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Line breaks become spaces so each item fits on one line. An overlong value keeps maxLength−1
    /// characters, trims trailing spaces and appends "…". For example, 200 characters with a limit
    /// of 180 becomes 179 characters plus the ellipsis.
    /// </summary>
    private static string NormalizeSingleLine(string? value, int maxLength)
    {
        var normalized = (value ?? string.Empty)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();

        if (normalized.Length <= maxLength)
        {
            return normalized;
        }

        return normalized[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
    }

    private static void AddIfNotBlank(this List<string> list, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            list.Add(value);
        }
    }
}
