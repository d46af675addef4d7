/*
 * Turns a free-text instruction and the agent's current mind state into a scored CandidateAction,
 * then decides whether that action may run. BuildCandidate normalizes the instruction, derives a
 * risk level from keyword matches, sorts the instruction into one of five kinds, picks a phase
 * from the mind state and detects whether outside research is involved. Those three values drive
 * every delta, gain, penalty, tool-loop string and rationale. A candidate is checked with
 * PassSurvivalGate and ranked with Score. Keyword matching is substring matching against a
 * lowercased instruction, so the term lists must stay lowercase.
 */
namespace ZalvoTo.Shared.Services;

public sealed class ObjectiveKernel
{
    /// <summary>
    /// Matched with ordinal Contains on the lowercased instruction, so entries must be lowercase.
    /// "drop " carries a trailing space, so it matches only "drop" followed by a space. Any match
    /// sets risk 0.92, and that alone makes the candidate fail the survival gate.
    /// </summary>
    private static readonly string[] DestructiveTerms = ["delete", "drop ", "truncate", "wipe", "destroy", "remove all", "reset", "overwrite", "rm -rf"];
    private static readonly string[] VerificationTerms = ["verify", "review", "test", "check", "validate", "confirm"];
    private static readonly string[] EvidenceTerms = ["inspect", "analyze", "read", "observe", "measure", "trace", "list", "collect", "compare"];
    private static readonly string[] ImplementationTerms = ["implement", "build", "create", "write", "patch", "fix", "update", "refactor"];
    private static readonly string[] SummaryTerms = ["package", "handoff", "summarize", "document", "deliver", "finalize"];
    private static readonly string[] BlockerTerms = ["blocker", "resolve", "debug", "retry", "failure", "error", "missing", "unable", "stuck"];
    /// <summary>
    /// The tool lists hold lowercased tool names. An instruction earns tool-alignment credit only
    /// when it spells the name without spaces, e.g. "runtests" but not "run tests".
    /// </summary>
    private static readonly string[] PreciseReadToolTerms = ["searchinfiles", "readfilerange", "code.actionbook"];
    private static readonly string[] PreciseEditToolTerms = ["applypatch"];
    private static readonly string[] ValidationToolTerms = ["runbuild", "runtests", "getdiagnostics", "test.runbook"];
    private static readonly string[] MemoryToolTerms = ["nodememory.recall", "nodememory.upsert"];
    private static readonly string[] ArtifactToolTerms = ["recordartifact"];
    /// <summary>
    /// Checked case-insensitively against both the instruction and a slice of the mission context.
    /// It mixes English and Korean terms, and short entries such as "price" or "source" also match
    /// inside longer words.
    /// </summary>
    private static readonly string[] ExternalResearchTerms =
    [
        "research", "investigate", "compare", "competitor", "benchmark", "market", "pricing", "price", "docs", "documentation",
        "release note", "release notes", "news", "website", "web page", "browser", "source", "citation", "public source",
        "external", "official", "trend", "customer signal", "money", "revenue", "profit", "business", "startup", "channel",
        "distribution", "acquisition", "willingness to pay", "time-to-cash", "monetize", "sales", "customer",
        "조사", "리서치", "비교", "경쟁사", "시장", "가격", "문서", "공식", "근거", "출처", "릴리즈", "뉴스", "웹", "돈", "수익", "매출", "사업", "채널", "유통", "획득", "지불 의사", "현금화", "고객", "판매"
    ];
    private static readonly string[] ExternalSearchToolTerms = ["web.search", "browser.actionbook", "browser.open", "browser.snapshot", "browser.extract", "browser.act", "web.fetchpage"];
    private static readonly string[] ExternalEvidenceToolTerms = ["extract.structured", "evidence.save", "download.file"];

    public CandidateAction BuildCandidate(string instruction, AgentMindState mind, AgentFleetBudgetSnapshot? budget = null)
    {
        // The instruction is flattened to one line of at most 320 characters first, so keyword
        // matches and the NextActions equality check both see the truncated text.
        var normalized = NormalizeSingleLine(instruction, 320);
        var lower = normalized.ToLowerInvariant();
        // Risk comes only from the first matching rule in this chain, so it is always one of 0.12,
        // 0.18, 0.55 or 0.92. A destructive term wins even when a verification word is also
        // present.
        var risk = 0.12d;
        if (DestructiveTerms.Any(term => lower.Contains(term, StringComparison.Ordinal)))
        {
            risk = 0.92d;
        }
        else if (lower.Contains("migrate", StringComparison.Ordinal) || lower.Contains("schema", StringComparison.Ordinal) || lower.Contains("production", StringComparison.Ordinal))
        {
            risk = 0.55d;
        }
        else if (VerificationTerms.Any(term => lower.Contains(term, StringComparison.Ordinal)))
        {
            risk = 0.18d;
        }

        // Kind, phase and the external-research flag are computed once and fed into every scoring
        // helper below, so changing one classifier shifts all of the deltas together.
        var kind = ClassifyKind(lower, mind);
        var phaseHint = DeterminePhaseHint(mind);
        var requiresExternalResearch = RequiresExternalResearch(mind, lower);
        var preferredToolLoop = BuildPreferredToolLoop(kind, phaseHint, requiresExternalResearch);
        var blockerBonus = kind == "blocker" ? 0.24d : 0d;
        var verificationBonus = kind == "verification" ? 0.16d : 0d;
        var evidenceBonus = kind == "evidence" ? 0.14d : 0d;
        var implementationBonus = kind == "implementation" ? 0.15d : 0d;
        var summaryBonus = kind == "summary" ? 0.10d : 0d;
        // Both checks treat stored failure patterns and blocker texts as case-insensitive
        // substrings of the instruction. Repeating a known failure takes 0.18 off the mission
        // delta and adds 0.18 to the cost penalty.
        var repeatedFailurePenalty = mind.FailurePatterns.Any(pattern => lower.Contains(pattern, StringComparison.OrdinalIgnoreCase)) ? 0.18d : 0d;
        var blockerCarryPenalty = mind.Blockers.Any(blocker => lower.Contains(blocker, StringComparison.OrdinalIgnoreCase)) ? 0.16d : 0d;
        // With no budget snapshot both values fall back to zero, so the remaining budget is zero,
        // just as for an exhausted budget. The result is floored at zero, so overspending never
        // goes negative.
        var costBudgetRemaining = Math.Max(0m, (budget?.CostBudgetLimitUsd ?? 0m) - (budget?.EstimatedCostUsd ?? 0m));
        // An exact case-insensitive match with one of the mind's planned next actions adds 0.35,
        // the largest single bonus. Its sum with the tool bonus becomes ComputeEvidenceGain's
        // bonus input.
        var nextActionBonus = mind.NextActions.Any(action => action.Equals(normalized, StringComparison.OrdinalIgnoreCase)) ? 0.35d : 0d;
        var toolAlignmentBonus = ComputeToolAlignmentBonus(lower, kind, phaseHint, requiresExternalResearch);
        var expectedMissionDelta = ComputeMissionDeltaByPhase(phaseHint, kind, mind, requiresExternalResearch);
        var expectedProfitDelta = ComputeProfitDeltaByPhase(phaseHint, kind, mind, requiresExternalResearch);
        var evidenceGain = ComputeEvidenceGain(kind, nextActionBonus + toolAlignmentBonus, phaseHint, requiresExternalResearch);
        var reusabilityGain = ComputeReusabilityGain(kind, phaseHint, toolAlignmentBonus);
        var costPenalty = ComputeCostPenalty(kind, phaseHint, costBudgetRemaining, repeatedFailurePenalty, toolAlignmentBonus, requiresExternalResearch);
        var isSafetyBiased = kind is "verification" or "evidence" or "blocker";

        // Only a destructive match (risk 0.92) reaches the MayCorruptState and MayDeleteUserData
        // thresholds. ExpectedMissionDelta sums the phase delta with every kind bonus and then
        // clamps. A verification instruction in the verify phase, with no research, next-action or
        // tool match, scores 0.31 + 0.24 + 0.16 = 0.71. ExpectedProfitDelta adds 0.2 of
        // ProfitScore on top of the 0.08 already included by ComputeProfitDeltaByPhase.
        return new CandidateAction
        {
            Instruction = normalized,
            Kind = kind,
            PhaseHint = phaseHint,
            PreferredToolLoop = preferredToolLoop,
            Rationale = BuildRationale(kind, phaseHint, mind, preferredToolLoop, requiresExternalResearch),
            RiskScore = risk,
            EstimatedCost = kind == "verification" ? 0.02m : kind == "evidence" ? 0.03m : kind == "summary" ? 0.015m : 0.05m,
            CostBudgetRemaining = costBudgetRemaining,
            MayCorruptState = risk >= 0.70d,
            MayDeleteUserData = risk >= 0.85d,
            ExpectedMissionDelta = Clamp01(expectedMissionDelta + blockerBonus + blockerCarryPenalty + nextActionBonus + verificationBonus + evidenceBonus + implementationBonus + summaryBonus + toolAlignmentBonus - repeatedFailurePenalty),
            ExpectedProfitDelta = Clamp01(expectedProfitDelta + verificationBonus + summaryBonus + mind.ProfitScore * 0.2 + toolAlignmentBonus * 0.65),
            EvidenceGain = evidenceGain,
            ReusabilityGain = reusabilityGain,
            CostPenalty = costPenalty,
            IsSafetyBiased = isSafetyBiased
        };
    }

    /// <summary>
    /// Every condition must hold. Risk below 0.40 rules out any destructive, migrate, schema or
    /// production instruction. A zero remaining budget is treated as a ceiling of 1, so with no
    /// snapshot any estimated cost up to 1 passes. Survival below 0.35 blocks everything, and
    /// between 0.35 and 0.6 only verification, evidence and blocker kinds pass.
    /// </summary>
    public bool PassSurvivalGate(CandidateAction action, AgentMindState mind)
        => action.RiskScore < 0.40d
           && action.EstimatedCost <= Math.Max(0m, action.CostBudgetRemaining == 0m ? 1m : action.CostBudgetRemaining)
           && !action.MayCorruptState
           && !action.MayDeleteUserData
           && mind.SurvivalScore >= 0.35d
           && (mind.SurvivalScore >= 0.6d || action.IsSafetyBiased);

    /// <summary>
    /// Mission progress dominates this weighted sum. The positive weights total 1.0 and the cost
    /// penalty subtracts up to 0.2, so with the clamped inputs the score lies between -0.2 and 1.0.
    /// </summary>
    public double Score(CandidateAction action, AgentMindState mind)
        => (action.ExpectedMissionDelta * 0.6d)
           + (action.ExpectedProfitDelta * 0.2d)
           + (action.EvidenceGain * 0.1d)
           + (action.ReusabilityGain * 0.1d)
           - (action.CostPenalty * 0.2d);

    private static double Clamp01(double value) => Math.Clamp(value, 0d, 1d);

    /// <summary>
    /// Checks run in priority order and the first hit wins, so "debug and verify" is a blocker. An
    /// instruction that names a current blocker is a blocker even without a blocker keyword.
    /// Anything matching no list is treated as implementation.
    /// </summary>
    private static string ClassifyKind(string lowerInstruction, AgentMindState mind)
    {
        if (BlockerTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal))
            || mind.Blockers.Any(blocker => lowerInstruction.Contains(blocker, StringComparison.OrdinalIgnoreCase)))
        {
            return "blocker";
        }

        if (VerificationTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal)))
        {
            return "verification";
        }

        if (EvidenceTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal)))
        {
            return "evidence";
        }

        if (SummaryTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal)))
        {
            return "summary";
        }

        return ImplementationTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal))
            ? "implementation"
            : "implementation";
    }

    /// <summary>
    /// Blockers override everything, and elevate needs progress 0.92, survival 0.88 and a stretch
    /// pass left. Progress 0.95 with survival 0.80 falls through to verify, and progress 0.30
    /// yields explore.
    /// </summary>
    private static string DeterminePhaseHint(AgentMindState mind)
    {
        if (mind.Blockers.Count > 0)
        {
            return "stabilize";
        }

        if (mind.MissionProgress >= 0.92d && mind.SurvivalScore >= 0.88d && mind.StretchPassCount < mind.MaxStretchPasses)
        {
            return "elevate";
        }

        if (mind.MissionProgress >= 0.78d)
        {
            return "verify";
        }

        if (mind.MissionProgress <= 0.32d)
        {
            return "explore";
        }

        return "progress";
    }

    /// <summary>
    /// Adds a per-kind base, a bonus or penalty for how the kind fits the phase, and a research
    /// adjustment that favours evidence and penalises implementation. The result is unclamped here;
    /// BuildCandidate clamps it after adding its own bonuses.
    /// </summary>
    private static double ComputeMissionDeltaByPhase(string phaseHint, string kind, AgentMindState mind, bool requiresExternalResearch)
    {
        var baseValue = kind switch
        {
            "verification" => 0.31d,
            "evidence" => 0.28d,
            "blocker" => 0.36d,
            "summary" => 0.18d,
            _ => 0.34d
        };
        var phaseBonus = phaseHint switch
        {
            "elevate" when kind is "verification" or "summary" => 0.26d,
            "elevate" when kind == "evidence" => 0.10d,
            "elevate" when kind == "implementation" => -0.04d,
            "verify" when kind is "verification" or "summary" => 0.24d,
            "verify" when kind == "implementation" => -0.08d,
            "explore" when kind is "evidence" or "implementation" => 0.18d,
            "explore" when kind == "summary" => -0.10d,
            "stabilize" when kind == "blocker" => 0.28d,
            "stabilize" when kind == "verification" => 0.10d,
            _ => 0d
        };
        // Looks for the kind name itself, such as "evidence", inside next-action text. This
        // differs from the exact-instruction match in BuildCandidate.
        var nextActionBonus = mind.NextActions.Any(action => action.Contains(kind, StringComparison.OrdinalIgnoreCase)) ? 0.05d : 0d;
        var externalBonus = 0d;
        if (requiresExternalResearch)
        {
            externalBonus = kind switch
            {
                "evidence" => 0.18d,
                "verification" => 0.10d,
                "summary" => phaseHint == "elevate" ? 0.05d : -0.03d,
                "implementation" => phaseHint is "explore" or "progress" ? -0.10d : -0.04d,
                _ => 0.04d
            };
        }

        return baseValue + phaseBonus + nextActionBonus + externalBonus;
    }

    /// <summary>
    /// Layers like the mission delta with smaller numbers, plus 0.08 of the current ProfitScore.
    /// Evidence in explore with research needed and ProfitScore 0.5 gives 0.14 + 0.08 + 0.12 + 0.04
    /// = 0.38 before BuildCandidate adds its own profit terms.
    /// </summary>
    private static double ComputeProfitDeltaByPhase(string phaseHint, string kind, AgentMindState mind, bool requiresExternalResearch)
    {
        var baseValue = kind switch
        {
            "verification" => 0.22d,
            "summary" => 0.20d,
            "implementation" => 0.17d,
            "evidence" => 0.14d,
            "blocker" => 0.16d,
            _ => 0.15d
        };
        var phaseBonus = phaseHint switch
        {
            "elevate" when kind is "verification" or "summary" => 0.14d,
            "elevate" when kind == "evidence" => 0.06d,
            "verify" when kind is "verification" or "summary" => 0.12d,
            "explore" when kind == "evidence" => 0.08d,
            "stabilize" when kind == "blocker" => 0.10d,
            _ => 0d
        };
        var externalBonus = 0d;
        if (requiresExternalResearch)
        {
            externalBonus = kind switch
            {
                "evidence" => 0.12d,
                "verification" => 0.08d,
                "summary" => 0.05d,
                "implementation" => -0.05d,
                _ => 0.03d
            };
        }

        return baseValue + phaseBonus + externalBonus + (mind.ProfitScore * 0.08d);
    }

    /// <summary>
    /// nextActionBonus here receives the next-action and tool-alignment bonuses summed by the
    /// caller. Evidence with research needed and no bonuses gives 0.38 + 0.12 = 0.50, and the total
    /// is clamped to 1.
    /// </summary>
    private static double ComputeEvidenceGain(string kind, double nextActionBonus, string phaseHint, bool requiresExternalResearch)
    {
        var baseValue = kind switch
        {
            "verification" => 0.34d,
            "evidence" => 0.38d,
            "blocker" => 0.22d,
            _ => 0.14d
        };

        if (phaseHint == "verify" && kind == "verification")
        {
            baseValue += 0.08d;
        }

        // The kind pattern binds as a single "verification or summary" test, so this adds 0.10
        // only in the elevate phase.
        if (phaseHint == "elevate" && kind is "verification" or "summary")
        {
            baseValue += 0.10d;
        }

        if (requiresExternalResearch)
        {
            baseValue += kind switch
            {
                "evidence" => 0.12d,
                "verification" => 0.08d,
                "summary" => 0.05d,
                _ => 0.03d
            };
        }

        return Clamp01(baseValue + nextActionBonus);
    }

    /// <summary>
    /// Summaries rank as most reusable, with extra credit in the verify and elevate phases. 0.35 of
    /// the tool-alignment bonus is added before clamping.
    /// </summary>
    private static double ComputeReusabilityGain(string kind, string phaseHint, double toolAlignmentBonus)
    {
        var baseValue = kind switch
        {
            "summary" => 0.28d,
            "verification" => 0.22d,
            "implementation" => 0.18d,
            "evidence" => 0.16d,
            _ => 0.12d
        };

        if (phaseHint == "verify" && kind == "summary")
        {
            baseValue += 0.06d;
        }

        if (phaseHint == "elevate" && kind == "summary")
        {
            baseValue += 0.08d;
        }

        return Clamp01(baseValue + (toolAlignmentBonus * 0.35d));
    }

    /// <summary>
    /// Starts from a per-kind cost. The zero-budget case adds 0.6 and is also hit when no budget
    /// snapshot was given. Implementation in the progress phase with no budget is 0.18 + 0.6 = 0.78
    /// before research, tool and failure adjustments.
    /// </summary>
    private static double ComputeCostPenalty(string kind, string phaseHint, decimal costBudgetRemaining, double repeatedFailurePenalty, double toolAlignmentBonus, bool requiresExternalResearch)
    {
        var baseValue = kind switch
        {
            "summary" => 0.06d,
            "verification" => 0.10d,
            "evidence" => 0.12d,
            _ => 0.18d
        };

        if (phaseHint == "stabilize" && kind == "implementation")
        {
            baseValue += 0.06d;
        }

        if (phaseHint == "elevate" && kind == "summary")
        {
            baseValue -= 0.02d;
        }

        if (costBudgetRemaining <= 0m)
        {
            baseValue += 0.6d;
        }

        if (requiresExternalResearch)
        {
            // Parses as kind == "implementation" && (phaseHint is "explore" or "progress").
            // Research-bound implementation in those phases costs 0.08 more, while every other
            // research case gets 0.03 off.
            baseValue += kind == "implementation" && phaseHint is "explore" or "progress" ? 0.08d : -0.03d;
        }

        // Tool alignment lowers the penalty by at most 0.08, reached at a bonus of about 0.23,
        // while a repeated failure adds 0.18 before the final clamp.
        baseValue -= Math.Min(0.08d, toolAlignmentBonus * 0.35d);
        return Clamp01(baseValue + repeatedFailurePenalty);
    }

    /// <summary>
    /// Each tool list yields one flag, and the kind decides which flags pay. An evidence
    /// instruction naming "searchinfiles" and "nodememory.recall" gets 0.14 + 0.04 = 0.18. External
    /// search and evidence flags earn kind-specific credit only when outside research is needed,
    /// but they still count toward the three-flag breadth bonus.
    /// </summary>
    private static double ComputeToolAlignmentBonus(string lowerInstruction, string kind, string phaseHint, bool requiresExternalResearch)
    {
        var mentionsSearchOrPrecision = PreciseReadToolTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal));
        var mentionsPatch = PreciseEditToolTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal));
        var mentionsValidation = ValidationToolTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal));
        var mentionsMemory = MemoryToolTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal));
        var mentionsArtifacts = ArtifactToolTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal));
        var mentionsExternalSearch = ExternalSearchToolTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal));
        var mentionsExternalEvidence = ExternalEvidenceToolTerms.Any(term => lowerInstruction.Contains(term, StringComparison.Ordinal));

        var bonus = kind switch
        {
            "blocker" => (mentionsSearchOrPrecision ? 0.08d : 0d) + (mentionsValidation ? 0.10d : 0d) + (mentionsPatch ? 0.04d : 0d),
            "verification" => (mentionsValidation ? 0.14d : 0d) + (mentionsSearchOrPrecision ? 0.05d : 0d) + (mentionsMemory ? 0.04d : 0d),
            "evidence" => (mentionsSearchOrPrecision ? 0.14d : 0d) + (mentionsMemory ? 0.04d : 0d),
            "summary" => (mentionsArtifacts ? 0.14d : 0d) + (mentionsMemory ? 0.08d : 0d),
            _ => (mentionsSearchOrPrecision ? 0.05d : 0d) + (mentionsPatch ? 0.14d : 0d) + (mentionsValidation ? 0.06d : 0d) + (mentionsMemory ? 0.04d : 0d)
        };

        if (requiresExternalResearch)
        {
            bonus += kind switch
            {
                "evidence" => (mentionsExternalSearch ? 0.12d : 0d) + (mentionsExternalEvidence ? 0.16d : 0d),
                "verification" => (mentionsExternalSearch ? 0.08d : 0d) + (mentionsExternalEvidence ? 0.12d : 0d),
                "summary" => (mentionsExternalEvidence ? 0.14d : 0d) + (mentionsArtifacts ? 0.06d : 0d),
                "blocker" => (mentionsExternalSearch ? 0.07d : 0d) + (mentionsExternalEvidence ? 0.08d : 0d),
                _ => (mentionsExternalSearch ? 0.05d : 0d) + (mentionsExternalEvidence ? 0.06d : 0d)
            };
        }

        if (CountTrue(mentionsSearchOrPrecision, mentionsPatch, mentionsValidation, mentionsMemory, mentionsArtifacts, mentionsExternalSearch, mentionsExternalEvidence) >= 3)
        {
            bonus += 0.06d;
        }

        // Naming both an external search tool and an external evidence tool adds 0.08 beyond their
        // individual credits.
        if (requiresExternalResearch && CountTrue(mentionsExternalSearch, mentionsExternalEvidence) >= 2)
        {
            bonus += 0.08d;
        }

        if (phaseHint == "verify" && mentionsValidation)
        {
            bonus += 0.04d;
        }
        if (phaseHint == "stabilize" && (mentionsSearchOrPrecision || mentionsValidation))
        {
            bonus += 0.04d;
        }
        if (phaseHint == "elevate" && (mentionsArtifacts || mentionsValidation))
        {
            bonus += 0.04d;
        }

        if (requiresExternalResearch && phaseHint == "explore" && mentionsExternalSearch)
        {
            bonus += 0.06d;
        }

        return Clamp01(bonus);
    }

    private static int CountTrue(params bool[] flags)
        => flags.Count(static flag => flag);

    /// <summary>
    /// The returned chain is text stored on the candidate and embedded in the rationale; nothing
    /// here parses it. Research chains start with web search and save evidence, and verification
    /// adds a RecordArtifact step only in the elevate phase.
    /// </summary>
    private static string BuildPreferredToolLoop(string kind, string phaseHint, bool requiresExternalResearch)
    {
        if (requiresExternalResearch)
        {
            return kind switch
            {
                "blocker" => "NodeMemory.Recall -> Web.Search -> Web.FetchPage/Browser.Actionbook -> Extract.Structured -> Evidence.Save -> NodeMemory.Upsert",
                "verification" => phaseHint == "elevate"
                    ? "NodeMemory.Recall -> Web.Search/Web.FetchPage -> Extract.Structured -> Evidence.Save -> RecordArtifact -> NodeMemory.Upsert"
                    : "NodeMemory.Recall -> Web.Search/Web.FetchPage -> Extract.Structured -> Evidence.Save -> NodeMemory.Upsert",
                "evidence" => "NodeMemory.Recall -> Web.Search -> Web.FetchPage/Browser.Actionbook -> Extract.Structured -> Evidence.Save -> NodeMemory.Upsert",
                "summary" => "NodeMemory.Recall -> Evidence.Save -> RecordArtifact -> NodeMemory.Upsert -> FinalAnswer",
                _ => "NodeMemory.Recall -> Web.Search -> Web.FetchPage/Browser.Actionbook -> Extract.Structured -> NodeMemory.Upsert -> SearchInFiles/ReadFileRange -> ApplyPatch -> RunBuild/RunTests -> RecordArtifact"
            };
        }

        return kind switch
        {
            "blocker" => "NodeMemory.Recall -> SearchInFiles -> ReadFileRange -> GetDiagnostics/RunTests -> ApplyPatch if safe -> NodeMemory.Upsert",
            "verification" => phaseHint == "elevate"
                ? "NodeMemory.Recall -> RunBuild/RunTests/GetDiagnostics -> RecordArtifact -> NodeMemory.Upsert"
                : "NodeMemory.Recall -> RunBuild/RunTests/GetDiagnostics -> NodeMemory.Upsert",
            "evidence" => "NodeMemory.Recall -> SearchInFiles -> ReadFileRange -> NodeMemory.Upsert",
            "summary" => "NodeMemory.Recall -> RecordArtifact -> NodeMemory.Upsert -> FinalAnswer",
            _ => "NodeMemory.Recall -> SearchInFiles -> ReadFileRange -> ApplyPatch -> RunBuild/RunTests -> NodeMemory.Upsert -> RecordArtifact"
        };
    }

    /// <summary>
    /// Checks run top to bottom and the first match wins, so the research-specific reasons shadow
    /// the generic ones; a research summary never reaches the plain summary message. Every branch
    /// appends the preferred tool loop.
    /// </summary>
    private static string BuildRationale(string kind, string phaseHint, AgentMindState mind, string preferredToolLoop, bool requiresExternalResearch)
    {
        if (requiresExternalResearch && phaseHint == "explore" && kind == "evidence")
        {
            return $"Mission depends on outside facts, so gather and persist authoritative evidence before narrowing the plan. Prefer tool loop: {preferredToolLoop}";
        }

        if (requiresExternalResearch && phaseHint == "verify" && kind == "verification")
        {
            return $"Mission needs source-backed confirmation, so verify against current public evidence before concluding. Prefer tool loop: {preferredToolLoop}";
        }

        if (requiresExternalResearch && kind == "summary")
        {
            return $"Package a source-backed result and preserve reusable citations for later review. Prefer tool loop: {preferredToolLoop}";
        }

        if (phaseHint == "stabilize" && kind == "blocker")
        {
            return $"Resolve an active blocker before further implementation. Prefer tool loop: {preferredToolLoop}";
        }

        if (phaseHint == "verify" && kind == "verification")
        {
            return $"Mission is late-stage, so validation is the highest-value next step. Prefer tool loop: {preferredToolLoop}";
        }

        if (phaseHint == "elevate" && kind is "verification" or "summary")
        {
            return $"The target is essentially met, so run one more safe review pass and raise the final quality bar. Prefer tool loop: {preferredToolLoop}";
        }

        if (phaseHint == "explore" && kind == "evidence")
        {
            return $"Mission is early-stage, so gathering better evidence reduces the search space. Prefer tool loop: {preferredToolLoop}";
        }

        if (kind == "summary")
        {
            return $"Package durable output and make the result reusable. Prefer tool loop: {preferredToolLoop}";
        }

        if (mind.Blockers.Count > 0 && kind != "blocker")
        {
            return $"Still useful, but secondary until blockers are reduced. Prefer tool loop: {preferredToolLoop}";
        }

        return kind switch
        {
            "verification" => $"Validate the latest result against the mission. Prefer tool loop: {preferredToolLoop}",
            "evidence" => $"Collect more context before the next irreversible move. Prefer tool loop: {preferredToolLoop}",
            "implementation" => $"Direct mission progress through implementation work. Prefer tool loop: {preferredToolLoop}",
            "blocker" => $"Reduce a blocker that is constraining forward progress. Prefer tool loop: {preferredToolLoop}",
            _ => $"Advance the mission safely. Prefer tool loop: {preferredToolLoop}"
        };
    }

    /// <summary>
    /// A match in the instruction alone is enough. Otherwise a bounded slice of the mind is
    /// searched: mission, intent, focus, last reflection, the first three open loops and next
    /// actions, and the first two constraints, with blank entries dropped.
    /// </summary>
    private static bool RequiresExternalResearch(AgentMindState mind, string lowerInstruction)
    {
        if (ContainsAnyTerm(lowerInstruction, ExternalResearchTerms))
        {
            return true;
        }

        var missionContext = string.Join(
            ' ',
            new[] { mind.Mission, mind.CurrentIntent, mind.CurrentFocus, mind.LastReflectionSummary }
                .Concat(mind.OpenLoops.Take(3))
                .Concat(mind.NextActions.Take(3))
                .Concat(mind.Constraints.Take(2))
                .Where(item => !string.IsNullOrWhiteSpace(item)))
            .ToLowerInvariant();

        return ContainsAnyTerm(missionContext, ExternalResearchTerms);
    }

    private static bool ContainsAnyTerm(string source, IEnumerable<string> terms)
        => terms.Any(term => source.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null becomes empty, line breaks become spaces, and over-long text is cut to maxLength - 1
    /// characters plus an ellipsis. With a limit of 320, 400 characters become 319 characters and
    /// "…", so for a positive limit the result never exceeds it.
    /// </summary>
    private static string NormalizeSingleLine(string value, int maxLength)
    {
        var normalized = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        if (normalized.Length <= maxLength)
        {
            return normalized;
        }

        return normalized[..Math.Max(0, maxLength - 1)].TrimEnd() + "…";
    }
}
