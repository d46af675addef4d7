using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class SharedAgentMindTests
{
    [Fact]
    public void ObjectiveKernelPrefersVerificationAndBlocksDestructiveSteps()
    {
        var kernel = new ObjectiveKernel();
        var mind = new AgentMindState { Mission = "ship the parser", MissionProgress = 0.85 };
        var budget = new AgentFleetBudgetSnapshot { CostBudgetLimitUsd = 5m };

        var verify = kernel.BuildCandidate("RunTests and verify the parser output", mind, budget);
        var delete = kernel.BuildCandidate("delete the old parser tables", mind, budget);

        Assert.Equal("verification", verify.Kind);
        Assert.True(kernel.PassSurvivalGate(verify, mind));
        Assert.False(kernel.PassSurvivalGate(delete, mind));
        Assert.True(kernel.Score(verify, mind) > kernel.Score(kernel.BuildCandidate("write a new parser module", mind, budget), mind));
    }

    [Fact]
    public void CompletionJudgeNeedsProgressAndNoBlockers()
    {
        var judge = new CompletionJudge();
        var done = new AgentMindState { MissionProgress = 0.95, SurvivalScore = 0.9 };
        Assert.True(judge.IsComplete(done));
        var blocked = done.Clone();
        blocked.Blockers.Add("build fails");
        Assert.False(judge.IsComplete(blocked));
        Assert.True(judge.IsComplete(done));
    }
}
