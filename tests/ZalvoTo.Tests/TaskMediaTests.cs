namespace ZalvoTo.Tests;

public class TaskMediaTests
{
    [Fact]
    public async Task A_Task_asking_for_a_set_of_images_plans_an_image_production_workflow_the_app_accepts()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // As Task + Send does, then Run on Canvas on the prepared Task.
            await map.SubmitCanvasTaskFlowAsync("Make 3 item icons for a fantasy game: a red sword, a blue shield and a green potion", [], deadline.Token);
            var row = Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart);
            var root = await map.StartCanvasWorkspaceTaskAsync(row.Id, deadline.Token);

            var batch = map.GetCanvasImageBatch(root);
            Assert.NotNull(batch);
            Assert.StartsWith("Make 3 item icons", batch.Objective);
            Assert.False(string.IsNullOrWhiteSpace(batch.Workspace));
            // The planned workflow passed the app's own check and waits for review before any image request.
            Assert.Equal(("flow-review", ""), (batch.Stage, batch.Error));
            Assert.NotEmpty(batch.Flow!.Steps);
        });
    }
}
