namespace ZalvoTo.Tests;

public class TaskPlanTests
{
    [Fact]
    public Task A_task_request_puts_its_task_root_and_nodes_on_the_canvas() =>
        AiAndBridgeJobTests.WithStandInsAsync(async (map, ct) =>
        {
            // As Task mode's Send does with the global input's text.
            var applied = await map.SubmitCanvasTaskFlowAsync("Open a weekend bakery stall selling sourdough to neighbours.", [], ct);

            Assert.NotNull(map.GetNodeClone(applied.ProposalId));
            Assert.NotEmpty(applied.NewTasks);
            var nodes = applied.NewNodes.Select(map.GetNodeClone).ToList();
            Assert.All(nodes, Assert.NotNull);
            Assert.Contains(nodes, n => (n!.Prompt + n.Response).Contains("sourdough", StringComparison.OrdinalIgnoreCase));
        });
}
