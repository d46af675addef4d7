/*
 * Decides from an AgentMindState whether a mission counts as finished and whether a finished
 * mission still qualifies for another stretch review pass. Each check has a plain default and a
 * stricter persistent-research variant, which the business-opportunity flag tightens further.
 * ShouldReviewAndElevate builds on IsComplete, so raising a completion threshold also narrows
 * elevation.
 */
namespace ZalvoTo.Shared.Services;

public sealed class CompletionJudge
{
    public bool IsComplete(AgentMindState mind)
        => IsComplete(mind, persistentResearchMission: false, businessOpportunityMission: false);

    public bool IsComplete(AgentMindState mind, bool persistentResearchMission, bool businessOpportunityMission)
    {
        if (!persistentResearchMission)
        {
            return mind.SurvivalScore >= 0.85d
                   && mind.Blockers.Count == 0
                   && mind.MissionProgress >= 0.92d;
        }

        // Research missions also demand profit, reflections and learned facts. A
        // business-opportunity mission needs progress 0.995, profit 0.68, six reflections and five
        // facts, while plain research needs 0.985, 0.58, four and four.
        var requiredProgress = businessOpportunityMission ? 0.995d : 0.985d;
        var requiredProfit = businessOpportunityMission ? 0.68d : 0.58d;
        var requiredReflections = businessOpportunityMission ? 6 : 4;
        var requiredFacts = businessOpportunityMission ? 5 : 4;

        return mind.SurvivalScore >= 0.88d
               && mind.Blockers.Count == 0
               && mind.MissionProgress >= requiredProgress
               && mind.ProfitScore >= requiredProfit
               && mind.ReflectionCount >= requiredReflections
               && mind.LearnedFacts.Count >= requiredFacts;
    }

    public bool ShouldReviewAndElevate(AgentMindState mind)
        => ShouldReviewAndElevate(mind, persistentResearchMission: false, businessOpportunityMission: false);

    public bool ShouldReviewAndElevate(AgentMindState mind, bool persistentResearchMission, bool businessOpportunityMission)
    {
        // Elevation requires completion and a stretch pass still left, so once StretchPassCount
        // reaches MaxStretchPasses this always returns false.
        if (IsComplete(mind, persistentResearchMission, businessOpportunityMission) && mind.StretchPassCount < mind.MaxStretchPasses)
        {
            if (mind.SurvivalScore >= 0.88d)
            {
                var targetProfit = businessOpportunityMission ? 0.70d : persistentResearchMission ? 0.55d : 0.42d;
                if (mind.ProfitScore >= targetProfit)
                {
                    return mind.Blockers.Count == 0;
                }
            }
        }

        return false;
    }
}
