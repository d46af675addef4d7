using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Shared.Components;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class TaskWorkflowDetailTests
{
    [Fact]
    public Task A_run_Tasks_workflow_object_on_the_AI_layer_opens_its_production_space_focused_on_it() =>
        AiAndBridgeJobTests.WithStandInsAsync(async (IServiceProvider services, CancellationToken ct) =>
        {
            // As Task + Send, then Run on Canvas on the prepared Task.
            var map = services.GetRequiredService<MindMapStateService>();
            await map.SaveBoardAsync("Task board", forceImmediate: true).WaitAsync(ct);
            await map.SubmitCanvasTaskFlowAsync("Write a short onboarding email for new bakery customers", [], ct);
            var root = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, ct);

            // A completed Task's steps stay folded until the canvas tools' "All steps".
            Assert.Empty(map.ReadCanvasAiLayer(false).Workflows);
            map.SetCanvasOperationShowAll(true);
            var layer = map.ReadCanvasAiLayer(false);
            var workflow = Assert.Single(layer.Workflows, w => w.RootId == root);
            Assert.Equal(map.GetCanvasTaskPanelSnapshot(root)!.Steps.Select(s => s.Id.ToString("D")), workflow.Objects.Select(o => o.Id));

            // The canvas script reports the clicked object with the snapshot's board and epoch.
            await using var ctx = new BunitContext();
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            ctx.Services.AddFallbackServiceProvider(services);
            ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/mindcanvas");
            var cut = ctx.Render(b =>
            {
                b.OpenComponent<SectionOutlet>(0);
                b.AddComponentParameter(1, nameof(SectionOutlet.SectionName), "vellelin-production");
                b.CloseComponent();
                b.OpenComponent<CanvasChatTaskSwitch>(2);
                b.CloseComponent();
            });
            var canvasSwitch = cut.FindComponent<CanvasChatTaskSwitch>().Instance;
            var focus = workflow.Objects[^1].Id;
            await canvasSwitch.OnCanvasTaskWorkflowDetailRequested(layer.BoardId, layer.Epoch + 1, root.ToString("D"), focus, focus);
            Assert.Empty(cut.FindComponents<CanvasProductionSpace>());
            await canvasSwitch.OnCanvasTaskWorkflowDetailRequested(layer.BoardId, layer.Epoch, root.ToString("D"), focus, focus);

            var space = cut.FindComponent<CanvasProductionSpace>().Instance;
            Assert.Equal((root, focus, focus), (space.RootId, space.FocusSourceId, space.FocusObjectId));
        });
}
