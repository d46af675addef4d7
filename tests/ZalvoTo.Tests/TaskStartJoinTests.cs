/*
 * Starts Tasks through the shared test helpers and checks what the start carries: confirmed
 * information ticked for reuse, the failure notice, and an assigned code project folder. The
 * second argument to WithStandInsAsync is a middleware in front of the LLM server. Recording keeps
 * every request body, and the failure test answers some requests with an error. RunFirstTaskAsync
 * does the shared submit-then-start sequence, with an optional hook between the two.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

/// <summary>What a Task's start joins in: reused information, the failure notice and the code project folder.</summary>
public class TaskStartJoinTests
{
    [Fact]
    public async Task A_ticked_confirmed_information_record_reaches_a_new_Tasks_requests()
    {
        var prompts = new ConcurrentBag<string>();
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // Information → Confirm and save, with "Use this confirmed information in new Tasks" ticked or not.
            void Save(string topic, string fact, bool reuse)
            {
                var id = map.CreateCanvasInformationRecord(topic);
                // The record's current revision is read and passed back so the save applies to the
                // record as it is now; the last argument is the reuse tick.
                map.SaveCanvasInformation(map.InformationSelection!, map.ReadCanvasInformation(id).Revision, fact, [], [], reuse);
            }
            Save("Loaf prices", "A sourdough loaf sells for 7 euros", true);
            Save("Flour supplier", "Flour comes from Millbrook farm", false);
            await RunFirstTaskAsync(map, deadline.Token);

            Assert.Contains(prompts, p => p.Contains("sells for 7 euros"));
            // Only the ticked record may reach the requests; the unticked one's fact must appear
            // in none of them.
            Assert.DoesNotContain(prompts, p => p.Contains("Millbrook"));
        }, Recording(prompts));
    }

    [Fact]
    public async Task A_Task_whose_step_fails_raises_its_notice_with_the_steps_reason()
    {
        // The middleware reads this flag on every request: requests pass while it is false, and
        // once it is set only planning requests do.
        var failSteps = false;
        var alerts = new ConcurrentBag<TaskFailureAlert>();
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            map.TaskFailureRaised += alerts.Add;
            // The hook sets the flag after submission, so preparing the Task succeeds and only the
            // run's step requests get the error.
            var root = await RunFirstTaskAsync(map, deadline.Token, () => failSteps = true);

            // "Task needs attention": the Task's notice names the step's own reason, not only that it failed.
            var alert = Assert.Single(alerts);
            Assert.Equal(root, alert.RootId);
            Assert.Contains("refused the run (500)", alert.Detail);
        }, async (context, next) =>
        {
            // Buffering lets the body be read here and rewound to position 0, so the next handler
            // still reads it whole.
            context.Request.EnableBuffering();
            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            context.Request.Body.Position = 0;
            // A request whose body holds TASK_GRAPH_PLAN_V1 always passes; any other gets a 500
            // with an error message once failSteps is set.
            if (!failSteps || body.Contains("TASK_GRAPH_PLAN_V1")) await next(context);
            else
            {
                context.Response.StatusCode = 500;
                await context.Response.WriteAsJsonAsync(new { error = new { message = "The model is overloaded." } });
            }
        });
    }

    [Fact]
    public async Task A_Task_with_a_reviewed_code_project_gets_its_folder_and_names_it_in_its_requests()
    {
        var prompts = new ConcurrentBag<string>();
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // A reviewed proposal whose first work item is assigned a new program, as an applied proposal records it.
            var applied = await map.SubmitCanvasTaskFlowAsync("Write a short onboarding email for new bakery customers", [], deadline.Token);
            var id = Guid.NewGuid();
            // The proposal id fills both id places of the binding, and the folder comes from
            // CanvasCodeProjectPolicy.Folder with the same key and id.
            var project = new CanvasCodeProjectBinding(id, applied.ProposalId, applied.ProposalId, "order-app", "Order app", "Takes bakery orders", "app", CanvasCodeProjectPolicy.Folder("order-app", id));
            var projectJson = JsonSerializer.SerializeToNode(project, CanvasWorkspaceRevisionPolicy.Json)!;
            var proposal = map.GetNodeClone(applied.ProposalId)!;
            // The project is written in three places: the proposal's project list, the Task's
            // follow-up seed and the Task's own project key.
            proposal.Metadata[CanvasCodeProjectPolicy.ProjectsKey] = new JsonArray(new JsonObject { ["key"] = "order-app", ["project"] = projectJson.DeepClone() }).ToJsonString();
            // The edited node replaces the map's copy without adding an undo entry.
            map.ReplaceNodeSnapshotWithoutUndo(proposal);
            var task = map.GetNodeClone(applied.NewTasks[0])!;
            var seed = JsonNode.Parse(task.Metadata["CanvasWorkspaceFollowUpV1"])!;
            seed["codeProject"] = projectJson;
            task.Metadata["CanvasWorkspaceFollowUpV1"] = seed.ToJsonString();
            task.Metadata[CanvasCodeProjectPolicy.TaskKey] = CanvasCodeProjectPolicy.Serialize(project);
            map.ReplaceNodeSnapshotWithoutUndo(task);

            await map.StartCanvasWorkspaceTaskAsync(task.Id, deadline.Token);

            // The folder is searched for under every "task-mode-*" folder in the temp path, since
            // the workspace's exact name is not known here.
            Assert.Contains(Directory.EnumerateDirectories(Path.GetTempPath(), "task-mode-*"), workspace => Directory.Exists(Path.Combine(workspace, project.RelativePath)));
            Assert.Contains(prompts, p => p.Contains("ASSIGNED BUSINESS CODE PROJECT") && p.Contains(project.RelativePath));
        }, Recording(prompts));
    }

    /// <summary>As Task + Send, then Run on Canvas on the prepared Task (after the given step).</summary>
    private static async Task<Guid> RunFirstTaskAsync(MindMapStateService map, CancellationToken ct, Action? beforeRun = null)
    {
        await map.SubmitCanvasTaskFlowAsync("Write a short onboarding email for new bakery customers", [], ct);
        beforeRun?.Invoke();
        return await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, ct);
    }

    /// <summary>Keeps the body of each request the LLM stand-in gets.</summary>
    private static Func<HttpContext, RequestDelegate, Task> Recording(ConcurrentBag<string> prompts) => async (context, next) =>
    {
        context.Request.EnableBuffering();
        prompts.Add(await new StreamReader(context.Request.Body).ReadToEndAsync());
        context.Request.Body.Position = 0;
        await next(context);
    };
}
