/*
 * Covers a Task's production space and how the canvas opens it. The first test builds a delegating
 * Task by hand, checks that its snapshot has no duplicate objects, and saves a layout with a null
 * coordinate. The second runs a Task, unfolds its steps on the AI layer, and renders the
 * production section outlet next to the switch so that a detail request can open the production
 * space. A request carrying a wrong epoch must be ignored.
 */
using System.Text.Json;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Components;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class TaskWorkflowDetailTests
{
    [Fact]
    public Task A_Tasks_production_space_shows_each_specialist_once_and_saves_a_layout_with_an_unmeasured_coordinate() =>
        TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // A Task whose step delegated to a specialist that split again, as a delegating run saves it.
            var root = new NodeModel { Prompt = "Bakery email", Metadata = { ["AutomationNodeKind"] = "ai-task", ["CanvasTaskUserRequest"] = "Write a bakery email" } };
            var step = new NodeModel { Prompt = "Draft", Metadata = { ["AutomationNodeKind"] = "create", ["AutomationParentTaskNodeId"] = root.Id.ToString("D") } };
            // "brief-facts" names "brief" as its parent, so the specialist split again, and the
            // snapshot must still list each object once.
            step.Metadata["TaskSubagentsV1"] = JsonSerializer.Serialize(new TaskSubagentState { RootId = root.Id, StepId = step.Id, InputHash = new string('a', 64), Phase = "delegating",
                Agents = [new() { Key = "brief", Title = "Brief" }, new() { Key = "brief-facts", Parent = "brief", Title = "Facts" }] }, ProductionSpacePolicy.Json);
            map.AddNodesSyncWithUndo([root, step], "Paste nodes");
            var objects = map.GetProductionSpaceSnapshot(root.Id)!.Objects;
            Assert.Equal(objects.Count, objects.DistinctBy(o => o.Id).Count());

            // The page sends null for a coordinate it could not measure; the layout is saved with 0 there.
            await map.SaveProductionLayoutAsync(root.Id, map.CurrentBoardId, "{\"positions\":{\"" + step.Id.ToString("D") + "\":{\"x\":null,\"y\":40}}}");
            // The saved layout is indented JSON, hence the space after the colon in the expected
            // text.
            Assert.Contains("\"y\": 40", map.GetNodeClone(root.Id)!.Metadata["ProductionSceneLayoutV1"]);
        });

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
            // The workflow's objects are the Task's steps in the same order, with ids in "D"
            // format.
            Assert.Equal(map.GetCanvasTaskPanelSnapshot(root)!.Steps.Select(s => s.Id.ToString("D")), workflow.Objects.Select(o => o.Id));

            // The canvas script reports the clicked object with the snapshot's board and epoch.
            await using var ctx = new BunitContext();
            ctx.JSInterop.Mode = JSRuntimeMode.Loose;
            // The fallback provider lets the rendered components resolve the services that ran the
            // Task.
            ctx.Services.AddFallbackServiceProvider(services);
            ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/mindcanvas");
            // The switch places the production space in the named section, so the outlet is
            // rendered alongside it.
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
            // An epoch one past the snapshot's is refused, and no production space appears.
            await canvasSwitch.OnCanvasTaskWorkflowDetailRequested(layer.BoardId, layer.Epoch + 1, root.ToString("D"), focus, focus);
            Assert.Empty(cut.FindComponents<CanvasProductionSpace>());
            // With the matching board and epoch, the request opens the space focused on the last
            // step, both as source and as object.
            await canvasSwitch.OnCanvasTaskWorkflowDetailRequested(layer.BoardId, layer.Epoch, root.ToString("D"), focus, focus);

            var space = cut.FindComponent<CanvasProductionSpace>().Instance;
            Assert.Equal((root, focus, focus), (space.RootId, space.FocusSourceId, space.FocusObjectId));
        });
}
