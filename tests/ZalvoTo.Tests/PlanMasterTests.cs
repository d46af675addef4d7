/*
 * Drives PlanMasterStateService through its public surface. One test builds a plan from canvas
 * nodes and marks a step through the Plan.SetStepStatus tool. The other stores execution notes and
 * reads them back with filters. Both read results only from snapshots and AllNodes, so the step
 * list and the canvas nodes the plan writes must agree.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class PlanMasterTests
{
    [Fact]
    public async Task BoardGoalYieldsStepsAndSetStepStatusRecordsTheStep()
    {
        var plan = new PlanMasterStateService();
        // The Y=300 node sits higher on the up-pointing canvas, so it becomes step 1 and the Y=0
        // node becomes step 2.
        var board = new[]
        {
            new NodeModel { Prompt = "Ship the landing page", Response = "Deploy it", PositionY = 0 },
            new NodeModel { Prompt = "Write the copy", PositionY = 300 }
        };

        await plan.SetGoalAndGeneratePlanFromMindMapAsync("Launch the product", "Launch", board, preserveCanvasMemory: false);
        var setStatus = AgentPlanExecutionTools.CreateForPlanMaster(null!, plan).Single(t => t.Name == "Plan.SetStepStatus");
        // stepNumber is one-based: 2 addresses "Ship the landing page", whose canvas node must
        // then carry the new status.
        await setStatus.ExecuteAsync(new Dictionary<string, object?> { ["stepNumber"] = 2, ["status"] = "Done", ["note"] = "live" });

        var steps = plan.GetPlanStepsSnapshot();
        Assert.Equal(new[] { "Write the copy", "Ship the landing page" }, steps.Select(s => s.Title));
        Assert.Equal(new[] { "Pending", "Done" }, steps.Select(s => s.Status));
        Assert.Equal("live", steps[1].Note);
        Assert.Contains(plan.AllNodes, n => n.Prompt == "Step 2: Ship the landing page" && n.Response.StartsWith("Status: Done"));
        // The canvas's Y axis points up: each step stands below the one before it.
        Assert.True(plan.AllNodes.Single(n => n.Prompt.StartsWith("Step 2")).PositionY < plan.AllNodes.Single(n => n.Prompt.StartsWith("Step 1")).PositionY);
    }

    [Fact]
    public void ExecutionNotesAreScopedByAgentMissionAndKind()
    {
        var plan = new PlanMasterStateService();
        var mission = Guid.NewGuid();
        plan.AddExecutionNote(new AgentExecutionNoteRequest { Kind = "reflection", Content = "a", Metadata = new() { ["agentId"] = "A1", ["missionId"] = mission.ToString("D") } });
        plan.AddExecutionNote(new AgentExecutionNoteRequest { Kind = "blocker", Content = "b", Metadata = new() { ["agentId"] = "A1" } });
        plan.AddExecutionNote(new AgentExecutionNoteRequest { Kind = "reflection", Content = "c", Metadata = new() { ["agentId"] = "B2", ["missionId"] = mission.ToString("D") } });
        plan.AddNodeDirectly(new NodeModel { Prompt = "agent step", Response = "a" });

        // Owner ids match without regard to case, so "a1" finds "A1". The mission filter drops the
        // A1 note that has no missionId, which leaves only "a".
        var scoped = plan.GetExecutionNotesSnapshot(ownerAgentId: "a1", missionId: mission, workItemId: null, kind: null, limit: 10);
        // Kind also matches without regard to case and ignores the agent, so both reflections
        // return. The node added directly is not a note, so it is not returned.
        var reflections = plan.GetExecutionNotesSnapshot(kind: "Reflection");

        Assert.Equal(new[] { "a" }, scoped.Select(n => n.Response));
        // Sorting makes the assertion independent of snapshot order.
        Assert.Equal(new[] { "a", "c" }, reflections.Select(n => n.Response).OrderBy(r => r));
        // Content made only of whitespace stores nothing and returns Guid.Empty.
        Assert.Equal(Guid.Empty, plan.AddExecutionNote(new AgentExecutionNoteRequest { Content = " " }));
    }
}
