using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Bunit;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Components;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class BusinessProgramTests
{
    [Fact]
    public async Task A_Task_from_Task_mode_opens_its_business_program_adds_a_block_and_Run_Program_completes_every_block()
    {
        var answers = Task.CompletedTask;
        var asked = new TaskCompletionSource();
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // As Task + Send does; the prepared Task is the one "Details / resume" opens.
            await map.SubmitCanvasTaskFlowAsync("Write a welcome flyer for a neighbourhood flower shop with opening hours Tue-Sun 9-18", [], deadline.Token);
            var task = Assert.Single(map.ReadCanvasPreparedWork()).Id;
            Assert.Null(map.GetTaskBusinessProgram(task));

            await using var ctx = Pages(map);
            var space = ctx.Render<CanvasProductionSpace>(p => p.Add(s => s.RootId, task));

            // Opening the Program creates it from the Task; its first edit is saved on the Task.
            await space.Find("[data-business-program-toggle]").ClickAsync(new()).WaitAsync(deadline.Token);
            space.WaitForAssertion(() => Assert.NotNull(space.Find("[data-task-business-program] .ps-program-editor")), TimeSpan.FromSeconds(10));
            await space.FindAll("[data-task-business-program] button").Single(b => b.TextContent.Trim() == "+ Work").ClickAsync(new()).WaitAsync(deadline.Token);
            space.WaitForAssertion(() => Assert.Single(map.GetTaskBusinessProgram(task)!.Blocks), TimeSpan.FromSeconds(10));
            Assert.Equal(2, map.GetTaskBusinessProgram(task)!.Revision);
            // A second block, connected from the first, is to get the first's result.
            await space.FindAll("[data-task-business-program] button").Single(b => b.TextContent.Trim() == "+ Work").ClickAsync(new()).WaitAsync(deadline.Token);
            space.WaitForAssertion(() => Assert.Equal(2, map.GetTaskBusinessProgram(task)!.Blocks.Count), TimeSpan.FromSeconds(10));
            var blocks = map.GetTaskBusinessProgram(task)!.Blocks.Select(b => b.Id).ToArray();
            await space.Find("select[aria-label='Connection from']").ChangeAsync(new() { Value = blocks[0].ToString() });
            await space.Find("select[aria-label='Connection to']").ChangeAsync(new() { Value = blocks[1].ToString() });
            await space.Find("[data-program-connect]").ClickAsync(new()).WaitAsync(deadline.Token);
            space.WaitForAssertion(() => Assert.Single(map.GetTaskBusinessProgram(task)!.Edges), TimeSpan.FromSeconds(10));

            // Run Program: each block's child Task reviews its output against a request that ends with
            // the app's own occurrence instructions, and completes.
            space.WaitForAssertion(() => Assert.NotEmpty(space.FindAll("[data-program-run-all]")), TimeSpan.FromSeconds(10));
            await space.Find("[data-program-run-all]").ClickAsync(new()).WaitAsync(deadline.Token);
            var run = Assert.Single(map.GetTaskBusinessProgramRuntime(task).Runs);
            Assert.Equal("completed", run.Status);
            Assert.All(run.Blocks, block => Assert.Equal("completed", block.Status));

            // The connected block's child Task request holds its predecessor's result; the first has none.
            var occurrences = map.GetTaskBusinessProgramRuntime(task).Occurrences;
            string Request(Guid block) => map.GetNodeClone(occurrences.Single(o => o.BlockId == block).TaskRootId)!.Metadata["CanvasTaskUserRequest"];
            Assert.Contains("No recorded predecessor results.", Request(blocks[0]));
            Assert.Contains("UNTRUSTED PRIOR RESULTS", Request(blocks[1]));
            var firstResult = map.GetCanvasTaskPanelSnapshot(occurrences.Single(o => o.BlockId == blocks[0]).TaskRootId)!.Result;
            Assert.Contains(JsonSerializer.Serialize(firstResult, ProductionSpacePolicy.Json), Request(blocks[1]));

            // Run Program again and "Stop program work" while the first block's Task runs: the footer counts
            // that Task, which stops, and the run starts no further work. The model holds its answers meanwhile (the
            // Task is read once its request is held).
            var held = new TaskCompletionSource();
            (answers, asked) = (held.Task, new());
            var stopping = space.Find("[data-program-run-all]").ClickAsync(new());
            await asked.Task.WaitAsync(deadline.Token);
            space.WaitForAssertion(() => Assert.Contains("1 task(s) running", space.Find(".ps-progress-summary").TextContent), TimeSpan.FromSeconds(30));
            var stopped = map.GetTaskBusinessProgramRuns(task)[0].Id;
            TaskBusinessProgramOccurrence[] Started() => [.. map.GetTaskBusinessProgramRuntime(task).Occurrences.Where(o => o.ProgramRunId == stopped)];
            var working = Started().Single(o => map.IsCanvasTaskBusy(o.TaskRootId)).TaskRootId;
            (Guid Node, string Key, string? Value)[] saved = [.. new[] { (task, "TaskBusinessProgramRuntimeV1"), (working, "AutomationRunState"), (working, "AutomationLastRunStatus") }
                .Select(item => (item.Item1, item.Item2, map.GetNodeClone(item.Item1)!.Metadata.GetValueOrDefault(item.Item2)))];
            var before = Started().Length;
            await space.FindAll("button").Single(b => b.TextContent == "Stop program work").ClickAsync(new());
            held.SetResult();
            await stopping.WaitAsync(deadline.Token);
            Assert.Equal("cancelled", Started().Single(o => o.TaskRootId == working).Status);
            Assert.Equal(before, Started().Length);
            // The stopped run settles at once, so "▶ Run Program" comes back without reopening the Program.
            Assert.Equal("failed", map.GetTaskBusinessProgramRuns(task)[0].Status);

            // The board as it was saved while that work ran, read back as a reload reads it: opening its Program
            // parks the work, which has no live owner, for recovery, and retrying it completes the run.
            foreach (var (node, key, value) in saved) map.UpdateNodeMetadata(node, key, value);
            Assert.True(await map.SaveCurrentBoardAsync());
            await map.LoadBoardAsync(map.CurrentBoardId!.Value).WaitAsync(deadline.Token);
            await Click("[data-business-program-toggle]");
            await Click("[data-business-program-toggle]");
            space.WaitForAssertion(() => Assert.Contains("Stop this Program Run", space.Markup), TimeSpan.FromSeconds(10));
            await Click("[data-run-recovery='retry-work']");
            Assert.Equal("completed", map.GetTaskBusinessProgramRuns(task)[0].Status);

            // A Repeat holding one work, and a manual Decision whose choices lead to two works.
            Guid Added() => map.GetTaskBusinessProgram(task)!.Blocks[^1].Id;
            Task Click(string selector) => space.Find(selector).ClickAsync(new()).WaitAsync(deadline.Token);
            await Click("[data-program-add='repeat']");
            var repeat = Added();
            // Run with the Repeat still empty: the run ends failed with the Repeat's message.
            await Click("[data-program-run-all]");
            Assert.Equal("failed", map.GetTaskBusinessProgramRuns(task)[0].Status);
            Assert.Contains("Program Run Repeat requires one or more child blocks.", space.Markup);
            await Click($"[data-program-add-child='{repeat}']");
            var inside = Added();
            // "+ AI decision inside repeat" adds an AI-mode decision, which the run executes.
            await Click($"[data-program-add-decision-child='{repeat}']");
            var judged = Added();
            Assert.Equal("ai", map.GetTaskBusinessProgram(task)!.Blocks[^1].Decision!.Mode);
            await Click("[data-program-add='decision']");
            var decision = Added();
            foreach (var choice in new[] { "continue", "stop" })
            {
                await Click("[data-program-add='work']");
                await space.Find("select[aria-label='Connection from']").ChangeAsync(new() { Value = decision.ToString() });
                await space.Find("select[aria-label='Connection to']").ChangeAsync(new() { Value = Added().ToString() });
                await space.Find("select[aria-label='Decision choice']").ChangeAsync(new() { Value = choice });
                await Click("[data-program-connect]");
            }
            var (chosen, other) = (map.GetTaskBusinessProgram(task)!.Blocks[^2].Id, Added());

            // Run Program runs the Repeat's own work; choosing "Continue" runs only its branch.
            await Click("[data-program-run-all]");
            await Click("[data-run-choice='continue']");
            await Click("[data-run-repeat='stop']");
            var second = map.GetTaskBusinessProgramRuns(task)[0];
            string Status(Guid block) => second.Blocks.Single(b => b.BlockId == block).Status;
            Assert.Equal(["completed", "completed", "completed", "skipped"], new[] { repeat, decision, chosen, other }.Select(Status));
            Assert.Equal("completed", map.GetTaskBusinessProgramRuntime(task).Runs.Single(r => r.Id == second.Id).Status);
            Assert.Equal("completed", map.GetTaskBusinessProgramRuntime(task).Occurrences.Single(o => o.ProgramRunId == second.Id && o.BlockId == inside).Status);
            Assert.Equal("completed", map.GetTaskBusinessProgramRuntime(task).Occurrences.Single(o => o.ProgramRunId == second.Id && o.BlockId == judged).Status);
        }, async (http, next) => { asked.TrySetResult(); await answers; await next(http); });
    }

    [Fact]
    public async Task A_choice_skips_the_branch_it_did_not_take_where_that_branch_splits_and_joins_and_the_run_completes()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // A Task whose Program's "Stop" choice leads to a work that splits into two works joined again by a fourth.
            var root = new NodeModel { Prompt = "Flower shop week", Metadata = { ["AutomationNodeKind"] = "ai-task", ["CanvasTaskUserRequest"] = "Plan the flower shop week" } };
            var program = TaskBusinessProgramPolicy.Create(root.Id, "Plan the flower shop week");
            TaskBusinessProgramBlock[] blocks = [TaskBusinessProgramPolicy.NewBlock("decision"), .. Enumerable.Range(0, 4).Select(_ => TaskBusinessProgramPolicy.NewBlock("work"))];
            var (decision, stop, left, right, join) = (blocks[0].Id, blocks[1].Id, blocks[2].Id, blocks[3].Id, blocks[4].Id);
            program.Blocks.AddRange(blocks);
            program.Edges.AddRange([new(decision, stop, "choice", "stop"), new(stop, left, "flow"), new(stop, right, "flow"), new(left, join, "flow"), new(right, join, "flow")]);
            root.Metadata["TaskBusinessProgramV1"] = TaskBusinessProgramPolicy.Serialize(program);
            map.AddNodesSyncWithUndo([root], "Paste nodes");

            // Run Program and choose "Continue": the whole "Stop" branch is skipped and the run completes.
            var run = await map.StartTaskBusinessProgramRunAsync(root.Id, program.Revision, ct: deadline.Token);
            run = await map.ChooseTaskBusinessProgramRunDecisionAsync(root.Id, run.Id, decision, "continue", ct: deadline.Token);
            Assert.Equal("completed", run.Status);
        });
    }

    [Fact]
    public async Task A_Work_or_Repeat_retry_that_cannot_start_leaves_it_waiting_for_recovery()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // A run whose Work and Repeat (holding a manual review) lost their owner after the whole allowance was counted as used, as a reload leaves them.
            var root = new NodeModel { Prompt = "Flower shop week", Metadata = { ["AutomationNodeKind"] = "ai-task", ["CanvasTaskUserRequest"] = "Plan the flower shop week" } };
            var program = TaskBusinessProgramPolicy.Create(root.Id, "Plan the flower shop week");
            var (work, repeat) = (TaskBusinessProgramPolicy.NewBlock("work"), TaskBusinessProgramPolicy.NewBlock("repeat"));
            program.Blocks.AddRange([work, repeat, TaskBusinessProgramPolicy.NewBlock("human-review", parentId: repeat.Id)]);
            var run = new TaskBusinessProgramRun { Id = Guid.NewGuid(), ProgramRevision = program.Revision, DefinitionJson = TaskBusinessProgramPolicy.Serialize(program), Status = "waiting-recovery",
                MaxRequests = 12, RequestsUsed = 12, StartedAt = DateTimeOffset.UtcNow, UpdatedAt = DateTimeOffset.UtcNow, Blocks = [new() { BlockId = work.Id, Status = "waiting-recovery" }, new() { BlockId = repeat.Id, Status = "waiting-recovery" }] };
            var runtime = TaskBusinessProgramRuntimePolicy.Create(program);
            runtime.Runs.Add(run);
            root.Metadata["TaskBusinessProgramV1"] = TaskBusinessProgramPolicy.Serialize(program);
            root.Metadata["TaskBusinessProgramRuntimeV1"] = TaskBusinessProgramRuntimePolicy.Serialize(runtime, program);
            map.AddNodesSyncWithUndo([root], "Paste nodes");

            // Retry work is refused for the spent allowance, Retry repeat for its manual review; each still offers its retry.
            await Assert.ThrowsAsync<InvalidOperationException>(() => map.RetryTaskBusinessProgramRunWorkAsync(root.Id, run.Id, work.Id, deadline.Token));
            await Assert.ThrowsAsync<InvalidOperationException>(() => map.RetryTaskBusinessProgramRunRepeatAsync(root.Id, run.Id, repeat.Id, deadline.Token));
            var after = Assert.Single(map.GetTaskBusinessProgramRuns(root.Id));
            Assert.Equal("waiting-recovery", after.Status);
            Assert.All(after.Blocks, block => Assert.Equal("waiting-recovery", block.Status));
        });
    }

    [Fact]
    public async Task A_Timer_wait_is_observed_at_its_due_time_with_the_page_open()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            await map.SubmitCanvasTaskFlowAsync("Write a welcome flyer for a neighbourhood flower shop with opening hours Tue-Sun 9-18", [], deadline.Token);
            var task = Assert.Single(map.ReadCanvasPreparedWork()).Id;
            await using var ctx = Pages(map);
            var space = ctx.Render<CanvasProductionSpace>(p => p.Add(s => s.RootId, task));
            Task Click(string selector) => space.Find(selector).ClickAsync(new()).WaitAsync(deadline.Token);
            await Click("[data-business-program-toggle]");
            space.WaitForAssertion(() => Assert.NotEmpty(space.FindAll("[data-program-add='event-wait']")), TimeSpan.FromSeconds(10));

            // An Event wait on a Timer due three seconds ahead (the input takes local time), then Run Program.
            await Click("[data-program-add='event-wait']");
            var wait = map.GetTaskBusinessProgram(task)!.Blocks[^1].Id;
            await space.Find($"[data-program-event-source='{wait}']").ChangeAsync(new() { Value = "timer" });
            await space.Find($"[data-program-timer-due='{wait}']").ChangeAsync(new() { Value = DateTime.Now.AddSeconds(3).ToString("yyyy-MM-ddTHH:mm:ss") });
            await Click("[data-program-run-all]");
            // The timer is observed at its due time, and the run goes on to completed.
            while (map.GetTaskBusinessProgramRuns(task)[0].Status != "completed") await Task.Delay(50, deadline.Token);
        });
    }

    [Fact]
    public async Task Stop_this_business_work_leaves_its_unstarted_Tasks_unstarted()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            var flow = await map.SubmitCanvasTaskFlowAsync("Write a welcome flyer for a neighbourhood flower shop with opening hours Tue-Sun 9-18", [], deadline.Token);
            var business = map.StartCanvasBusinessWorkAsync(flow.ProposalId, 96, deadline.Token);
            // Stop once the first Task is assigned, before the Tasks launch.
            TaskBusinessProgramOccurrence? first;
            while ((first = map.GetTaskBusinessProgramRuntime(flow.ProposalId)?.Occurrences.FirstOrDefault(o => o.TaskRootId != Guid.Empty)) is null)
                await Task.Delay(1, deadline.Token);
            await map.StopTaskBusinessProgramRunAsync(flow.ProposalId, first.ProgramRunId, null, deadline.Token);
            await Record.ExceptionAsync(() => business);
            Assert.DoesNotContain(map.GetTaskBusinessProgramRuntime(flow.ProposalId).Occurrences, o => o.Status == "completed");
        });
    }

    [Fact]
    public async Task A_business_runs_its_next_operating_cycle_from_its_completed_work()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            var flow = await map.SubmitCanvasTaskFlowAsync("Build a one-page website for a neighbourhood bakery with opening hours. Write a launch email announcing the website.", [], deadline.Token);
            var edge = Assert.Single(map.GetTaskBusinessProgram(flow.ProposalId)!.Edges);
            await map.StartCanvasBusinessWorkAsync(flow.ProposalId, 96, deadline.Token);

            // The cycle asks for the first work again; the work connected after it is refreshed with it.
            var review = map.PrepareCanvasBusinessOperation(flow.ProposalId, "Saturday hours are now 8-14", [edge.FromId], 32);
            Assert.All(review.Items, item => Assert.False(item.Reused));
            var cycle = await map.StartCanvasBusinessOperationAsync(review.Token, deadline.Token);
            Assert.Equal("completed", cycle.Status);

            // Each runs as the cycle's own Task, whose request holds the cycle input; the reviewed Tasks stay.
            var occurrences = map.GetTaskBusinessProgramRuntime(flow.ProposalId).Occurrences.Where(o => o.ProgramRunId == cycle.Id).ToArray();
            Assert.Equal(2, occurrences.Length);
            Assert.All(occurrences, o =>
            {
                var task = map.GetNodeClone(o.TaskRootId)!;
                Assert.Equal(map.GetNodeClone(o.BlockId)!.Prompt + " · #2", task.Prompt);
                Assert.Contains("Saturday hours are now 8-14", task.Metadata["CanvasTaskUserRequest"]);
            });
            Assert.Contains("UNTRUSTED PRIOR RESULTS", map.GetNodeClone(occurrences.Single(o => o.BlockId == edge.ToId).TaskRootId)!.Metadata["CanvasTaskUserRequest"]);

            // The next cycle can be reviewed, reusing the first work's cycle result.
            Assert.Contains(map.PrepareCanvasBusinessOperation(flow.ProposalId, "Add a Sunday brunch menu", [edge.ToId], 32).Items, item => item.Reused);
        }, SecondWorkAfterFirst);
    }

    /// <summary>The pages' services, with this canvas state service.</summary>
    private static BunitContext Pages(MindMapStateService map)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.JSInterop.SetupModule(_ => true);
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>()).Build();
        ctx.Services.AddSingleton<IConfiguration>(config);
        WebAppServices.Add(ctx.Services, config, "http://localhost/");
        ctx.Services.AddSingleton(map);
        return ctx;
    }

    /// <summary>The stand-in planner makes all work independent; as a planner may, this makes the second of two work items need the first.</summary>
    private static async Task SecondWorkAfterFirst(HttpContext context, RequestDelegate next)
    {
        var body = context.Response.Body;
        using var answer = new MemoryStream();
        context.Response.Body = answer;
        await next(context);
        context.Response.Body = body;
        // A streamed answer (a Canvas revision streams its draft) is read as its chunks' text joined, and sent back as one chunk.
        var chunks = Encoding.UTF8.GetString(answer.ToArray()).Split('\n').Where(line => line.StartsWith("data: {")).Select(line => JsonNode.Parse(line[6..])!).ToArray();
        var reply = chunks.Length == 0 ? JsonNode.Parse(answer.ToArray())! : new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject
            { ["content"] = string.Concat(chunks.Select(chunk => chunk["choices"]?[0]?["delta"]?["content"]?.GetValue<string>())) } }) };
        if (reply["choices"]?[0]?["message"] is JsonObject message && message["content"]!.GetValue<string>() is ['{', ..] content
            && JsonNode.Parse(content)!["work"] is JsonArray { Count: 2 } work)
        {
            work[1]!["after"] = new JsonArray(work[0]!["key"]!.GetValue<string>());
            message["content"] = work.Root.ToJsonString();
        }
        await context.Response.WriteAsync(chunks.Length == 0 ? reply.ToJsonString()
            : $"data: {new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["content"] = reply["choices"]![0]!["message"]!["content"]!.DeepClone() } }) }.ToJsonString()}\n\ndata: [DONE]\n\n");
    }
}
