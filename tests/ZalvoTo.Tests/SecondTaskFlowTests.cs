namespace ZalvoTo.Tests;

public class SecondTaskFlowTests
{
    [Fact]
    public async Task A_second_Task_send_extends_the_first_flow_and_runs_through_business_work()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // Two Task + Sends with nothing selected: the second extends the first flow's business.
            var first = await map.SubmitCanvasTaskFlowAsync("Write a short onboarding email for new bakery customers", [], deadline.Token);
            var second = await map.SubmitCanvasTaskFlowAsync("Write a thank-you note for bakery customers who reorder", [], deadline.Token);
            string Card() => map.ReadCanvasAiLayer(false).Groups.SelectMany(g => g.Items).Single(i => i.Id == second.ProposalId.ToString("D")).Text;

            // Its root's card shows the request, not the planning prompt the root keeps, applied or undone.
            Assert.Equal("Write a thank-you note for bakery customers who reorder", Card());
            Assert.True(map.Undo());
            Assert.Null(map.GetNodeClone(second.NewTasks[0]));
            Assert.Equal("Canvas revision", Card());
            Assert.True(map.Redo());

            // It shares the first flow's request allowance, which the first flow's business run sets.
            await map.StartCanvasBusinessWorkAsync(first.ProposalId, 96, deadline.Token);
            await map.StartCanvasBusinessWorkAsync(second.ProposalId, 96, deadline.Token);
            Assert.All(map.ReadCanvasBusinessWorkPlans(), plan => Assert.Equal("completed", plan.Status));
            Assert.All(map.ReadCanvasPreparedWork(), row => Assert.True(row.Steps > 0 && row.CompletedSteps == row.Steps));
            // "Plan next work from results" offers both flows' completed results.
            Assert.Equal(map.ReadCanvasPreparedWork().Select(r => r.Id).Order(), map.ReadCanvasBusinessResultChoices(second.ProposalId).Select(c => c.RootId).Order());
        });
    }
}
