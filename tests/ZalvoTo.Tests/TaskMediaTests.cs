namespace ZalvoTo.Tests;

public class TaskMediaTests
{
    [Fact]
    public async Task A_Task_asking_for_a_set_of_images_plans_an_image_production_in_the_project_folder()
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
        });
    }
}
