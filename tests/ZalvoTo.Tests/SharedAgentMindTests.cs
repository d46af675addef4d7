/*
 * Exercises the agent reasoning helpers as pure calls. ObjectiveKernel classifies, gates and
 * scores candidate steps, and CompletionJudge decides completion from progress and blockers. The
 * step digest and reflection services extract facts from tool output.
 */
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

        // A step naming RunTests and verify is classified as verification and must outscore a
        // plain writing step. A delete step must fail the survival gate.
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
        // Clone must copy the blocker list: adding a blocker to the clone leaves the original
        // complete.
        var blocked = done.Clone();
        blocked.Blockers.Add("build fails");
        Assert.False(judge.IsComplete(blocked));
        Assert.True(judge.IsComplete(done));
    }

    [Fact]
    public void ReportedFactsKeepTheirLeadingNumbers()
    {
        // The first line starts with a count, and the second starts with the list marker "2. "
        // before its count. The reflection must drop the marker yet keep both 10 and 12.
        var observation = "10 tests passed in the parser suite\n2. 12 files were written";

        var digest = StepDigestService.BuildStepProgressReport(new AgentStepDigestInput { Step = new ZalvoTo.Shared.System.AgentStep { ToolName = "RunTests", Observation = observation } });
        var reflection = ReflectAndReplanService.Reflect(new AgentMindState(), new AgentReflectionContext { LastResult = observation, Succeeded = true });

        Assert.Contains("10 tests passed in the parser suite", digest.Content);
        Assert.Contains("12 files were written", digest.Content);
        Assert.Equal(["10 tests passed in the parser suite", "12 files were written"], reflection.Facts);
    }
}
