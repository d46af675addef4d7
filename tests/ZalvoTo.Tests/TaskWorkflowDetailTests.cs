using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class TaskWorkflowDetailTests
{
    [Fact]
    public async Task All_steps_lists_a_run_Tasks_workflow_objects_on_the_AI_layer_and_each_opens_its_Task()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // As Task + Send, then Run on Canvas on the prepared Task.
            await map.SubmitCanvasTaskFlowAsync("Write a short onboarding email for new bakery customers", [], deadline.Token);
            var root = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, deadline.Token);

            // A completed Task's steps stay folded until the canvas tools' "All steps".
            Assert.Empty(map.ReadCanvasAiLayer(false).Workflows);
            map.SetCanvasOperationShowAll(true);
            var layer = map.ReadCanvasAiLayer(false);
            var workflow = Assert.Single(layer.Workflows, w => w.RootId == root);
            Assert.Equal(map.GetCanvasTaskPanelSnapshot(root)!.Steps.Select(s => s.Id.ToString("D")), workflow.Objects.Select(o => o.Id));
            // The canvas sends back the snapshot's board and epoch with the object the user opened.
            Assert.Equal(root, map.ResolveExpandedCanvasTaskExecution(layer.BoardId, layer.Epoch, root, workflow.Objects[0].Id));
            Assert.Equal(Guid.Empty, map.ResolveExpandedCanvasTaskExecution(layer.BoardId, layer.Epoch + 1, root, workflow.Objects[0].Id));
        });
    }
}
