/*
 * End-to-end tests of Task mode on MindMapStateService. Most run inside WithStandInsAsync, which
 * starts a local LLM server and a bridge server on OS-assigned ports, builds the app's services
 * against the bridge, saves a board, and hands the service and a 240-second deadline to the test.
 * Tests steer model answers with middleware on the LLM server, or wrap the bridge client in
 * HeldCodexBridge to hold or fail Codex runs. Several tests seed a Task directly as nodes with
 * automation metadata and then drive recovery, resume or external-action paths. One test renders
 * the main layout with bUnit instead.
 */
using System.Security.Cryptography;
using System.Text;
using Bridge;
using Bunit;
using Llm;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class TaskModeTests
{
    [Fact]
    public async Task Send_in_Task_mode_adds_no_Chat_note_and_in_Chat_mode_adds_one()
    {
        // Renders the layout at /mindcanvas with the gallery off at startup; the bUnit context is
        // disposed asynchronously when the test ends.
        var (ctx, layout) = MainLayoutTests.RenderAt("/mindcanvas", galleryAtStartup: "false");
        await using var _ = ctx;
        var map = ctx.Services.GetRequiredService<MindMapStateService>();

        // Picks the mode button by its trimmed text, types into the prompt textarea, then presses
        // Send, giving the click at most 30 seconds.
        async Task SendAsync(string mode, string text)
        {
            await layout.FindAll(".canvas-chat-task-mode button").Single(b => b.TextContent.Trim() == mode).ClickAsync(new());
            await layout.Find(".global-ai-input textarea").InputAsync(new() { Value = text });
            await layout.FindAll(".global-ai-input > button").Single(b => b.TextContent.Trim() == "Send").ClickAsync(new()).WaitAsync(TimeSpan.FromSeconds(30));
        }

        // The canvas script runs the Task from the same press; the layout's own Send adds nothing.
        await SendAsync("Task", "Plan a spring menu for a small cafe");
        // After the Task-mode send the board must still have no nodes.
        Assert.Empty(map.AllNodes);

        await SendAsync("Chat", "Why do ferns like morning sunlight?");
        // A Chat-mode send adds exactly one node, whose prompt is the text that was sent.
        Assert.Equal("Why do ferns like morning sunlight?", Assert.Single(map.AllNodes).Prompt);
    }

    [Fact]
    public async Task A_Task_sent_from_the_canvas_runs_every_step_of_its_plan()
    {
        await WithStandInsAsync(async (map, deadline) =>
        {
            // Project memory saved and switched on ("Save for future Tasks"); then, as Task + Send does, Run on Canvas on the prepared Task.
            var memory = await map.OpenProjectMemoryAsync(deadline.Token);
            // The true argument switches the memory on for later Tasks; the first field of the
            // content is read back later as Content.Goal.
            await map.SaveProjectMemoryAsync(memory.Token, new("Win back lapsed regulars", "", ""), true, deadline.Token);
            await map.SubmitCanvasTaskFlowAsync("Write a short onboarding email for new bakery customers", [], deadline.Token);
            var row = Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart);
            // The Task has already run by the time this returns, because every step is asserted
            // completed straight afterwards.
            var root = await map.StartCanvasWorkspaceTaskAsync(row.Id, deadline.Token);

            var steps = map.GetCanvasTaskPanelSnapshot(root)!.Steps;
            Assert.True(steps.Count > 1);
            Assert.All(steps, step => Assert.Equal("completed", step.Status));
            // The output step's review of the original request is kept, bound to the output it judged.
            var output = Assert.Single(steps, step => step.Kind == "output");
            var review = map.GetTaskCompletion(root)!.GoalReview;
            Assert.Equal(output.Id, review?.OutputStepId);
            // The review's OutputHash is the lowercase hex SHA-256 of the UTF-8 bytes of the
            // output node's AutomationLastOutput. Recomputing it here ties the review to that
            // exact text.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(map.GetNodeClone(output.Id)!.Metadata["AutomationLastOutput"]))), review!.OutputHash);
            // The Task's requests carried that memory ("Project memory used").
            Assert.Equal("Win back lapsed regulars", map.GetTaskProjectMemory(root)?.Content.Goal);
            // Request usage → Save usage report to project says where; Project → Check saved files counts the saved documents.
            await map.SaveTaskProductionOutputsAsync(root);
            // Saving the outputs gives the production snapshot a non-empty output folder.
            Assert.NotEmpty(map.GetProductionSpaceSnapshot(root)!.OutputFolder);
            var check = await map.CheckProjectLaunchDocumentsAsync(await map.GetProjectLaunchSnapshotAsync(root, deadline.Token), deadline.Token);
            // More than one saved document must verify; if not, the check's notice becomes the
            // assertion message.
            Assert.True(check.VerifiedDocuments > 1, check.Notice);
        });
    }

    [Fact]
    public async Task A_creative_Task_keeps_its_request_and_reaches_its_planner()
    {
        await WithStandInsAsync(async (map, deadline) =>
        {
            // Record.ExceptionAsync captures a failure instead of failing the test, since the run
            // is allowed to stop at the plan it receives.
            var failure = await Record.ExceptionAsync(() => map.StartCreativeStudioTaskAsync(
                CreativeStudioPurpose.MarketingCopy, "Three launch posts for a bakery app").WaitAsync(deadline.Token));

            // The run may stop at the plan the stand-in gives, never at its own scope check or a null model.
            Assert.IsNotType<NullReferenceException>(failure);
            // A run that did not fail counts as an empty message.
            Assert.DoesNotContain("saved creative request changed", failure?.Message ?? "");
            // The root is found by the creative policy key. Its request is kept word for word, and
            // its instruction equals the prompt the policy builds from the stored creative data.
            var root = Assert.Single(map.AllNodes, n => n.Metadata.ContainsKey(CreativeTaskPolicy.Key));
            Assert.Equal("Three launch posts for a bakery app", root.Metadata["CanvasTaskUserRequest"]);
            Assert.Equal(CreativeTaskPolicy.Prompt(CreativeTaskPolicy.Read(root)!), root.Metadata["AutomationInstruction"]);
        });
    }

    [Fact]
    public async Task An_independent_text_Task_runs_to_completed_under_its_request_allowance()
    {
        await WithStandInsAsync(async (map, deadline) =>
        {
            // As Task mode's Canvas tools → Independent, work kind "Text only", Send does.
            var root = await map.StartIndependentTextTaskAsync("Compare two refillable sunscreen sticks and write a 200-word product description of the better one", [], deadline.Token);
            // An independent Task runs in its own session; its state is read through the session's
            // Runtime, not the board service.
            var session = map.GetIndependentTask(root)!;
            await session.Completion.WaitAsync(deadline.Token);

            Assert.Equal("completed", session.Runtime.GetCanvasTaskPanelSnapshot(root)!.Status);
            // The Task has exactly one request grant, and its limit is 12.
            Assert.Equal(12, Assert.Single(session.Runtime.GetTaskRequestUsage(root)!.Grants).RequestLimit);
        });
    }

    [Fact]
    public async Task A_step_whose_request_times_out_fails_alone_and_the_Task_is_not_stopped()
    {
        // The bridge wrapper fails every Codex run that has a progress id with
        // TaskCanceledException, the way a timed-out request fails, and no one stops the Task.
        await WithStandInsAsync(async (map, deadline) =>
        {
            // Every Codex request times out on its own (no one stops the Task): that step is marked failed.
            var root = await map.StartIndependentTextTaskAsync("Write a product description for a handmade wooden chess set", [], deadline.Token);
            var session = map.GetIndependentTask(root)!;
            // The session's completion task ends when the Task's run loop ends.
            await session.Completion.WaitAsync(deadline.Token);

            var task = session.Runtime.GetCanvasTaskPanelSnapshot(root)!;
            // At least one step must be failed because of the timed-out request.
            Assert.Contains(task.Steps, step => step.Status == "failed");
            // The panel label must not be the stopped label: a timeout fails its step and does not
            // count as a stop.
            Assert.NotEqual("Stopped · saved work is kept", TaskPanelPresentation.Read(task).LabelEn);
        }, wrapBridge: inner => HeldCodexBridge.Create(inner, Task.FromException<BridgeCodexRunResult>(new TaskCanceledException("The request timed out.")), new()));
    }

    [Fact]
    public async Task A_step_waiting_for_its_work_folder_continues_in_the_folder_the_user_chose()
    {
        // Collects every request body the LLM server receives; the queue is concurrent because
        // requests arrive on server threads.
        var requests = new System.Collections.Concurrent.ConcurrentQueue<string>();
        await WithStandInsAsync(async (map, deadline) =>
        {
            var ct = deadline.Token;
            // The request names a project work folder, so its execute step cannot run until a
            // folder is chosen.
            await map.SubmitCanvasTaskFlowAsync("In my project work folder, write a README.md that describes the classes in A.cs and B.cs, and check it", [], ct);
            var root = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, ct);
            var execute = Assert.Single(map.GetCanvasTaskPanelSnapshot(root)!.Steps, s => s.Kind == "execute");
            // Before any folder is chosen, the Task reports that it needs one.
            Assert.True(map.TaskNeedsWorkspace(root));
            // A recovery preview without a folder supplies the Project path. The test creates a
            // project folder inside it holding the two files the request names.
            var folder = Directory.CreateDirectory(Path.Combine((await map.PrepareTaskRecoveryAsync(root, null, ct)).Project, "project")).FullName;
            File.WriteAllText(Path.Combine(folder, "A.cs"), "class A { }");
            File.WriteAllText(Path.Combine(folder, "B.cs"), "class B { }");

            // Choose the work folder to continue → Review retry → Use this folder & continue unfinished work.
            var preview = await map.PrepareTaskRecoveryAsync(root, folder, ct);
            // Applying the second preview's token continues the unfinished steps in the chosen
            // folder.
            Assert.True(await map.ApplyTaskRecoveryAsync(preview.Token, ct));
            Assert.Equal("completed", map.GetCanvasTaskPanelSnapshot(root)!.Steps.Single(s => s.Id == execute.Id).Status);
            // The execute request names the folder as "Workspace: <folder>" followed by "Action:
            // execute". The \\n matches the JSON-escaped newline in the raw body.
            Assert.Contains(requests, r => r.Contains("Workspace: " + folder + "\\nAction: execute"));
        }, async (http, next) =>
        {
            // Buffering lets this middleware read the body and rewind it to position 0, so the LLM
            // server can read it again.
            http.Request.EnableBuffering();
            requests.Enqueue(await new StreamReader(http.Request.Body).ReadToEndAsync());
            http.Request.Body.Position = 0;
            await next(http);
        });
    }

    [Fact]
    public async Task A_check_that_finds_a_draft_error_adds_a_correction_the_output_then_waits_on()
    {
        // Stays 0 until the first check answer has been turned into a failure.
        var failed = 0;
        await WithStandInsAsync(async (map, deadline) =>
        {
            await map.SubmitCanvasTaskFlowAsync("Write a short onboarding email for new bakery customers and check it against the goal", [], deadline.Token);
            var root = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, deadline.Token);

            // The output now waits on the recheck after the correction, and the correction is recorded as applied.
            var steps = map.GetCanvasTaskPanelSnapshot(root)!.Steps;
            // The output's only predecessor is the recheck, and the recheck's only predecessor is
            // the revise step.
            var recheck = steps.Single(s => s.Id == Assert.Single(steps.Single(o => o.Kind == "output").After));
            Assert.Equal("revise", steps.Single(s => s.Id == Assert.Single(recheck.After)).Kind);
            // The correction record is JSON metadata whose status field reads "applied".
            Assert.Equal("applied", System.Text.Json.JsonDocument.Parse(map.GetNodeClone(root)!.Metadata["TaskValidationCorrectionV1"]).RootElement.GetProperty("status").GetString());
        }, async (http, next) =>
        {
            // The first check's answer fails it, as a model that finds a concrete error answers.
            var body = http.Response.Body;
            using var answer = new MemoryStream();
            http.Response.Body = answer;
            await next(http);
            http.Response.Body = body;
            var text = Encoding.UTF8.GetString(answer.ToArray());
            // Only the first answer that contains an escaped "checks" key is changed:
            // Interlocked.Exchange returns 0 once, then 1, so later checks pass. In that answer,
            // "passed":true becomes false; the original body is restored before writing.
            await http.Response.WriteAsync(text.Contains("\\\"checks\\\"") && Interlocked.Exchange(ref failed, 1) == 0 ? text.Replace("\\\"passed\\\":true", "\\\"passed\\\":false") : text);
        });
    }

    [Fact]
    public async Task A_retry_of_a_failed_output_leaves_out_the_check_a_repair_already_answered()
    {
        await WithStandInsAsync(async (map, deadline) =>
        {
            // Draft → check (failed) → repair → recheck (passed) → output, which waits on both checks and then failed.
            var root = new ZalvoTo.Core.Models.NodeModel { Prompt = "Bakery email", Metadata = { ["AutomationNodeKind"] = "ai-task", ["AutomationRunState"] = "failed", ["CanvasTaskUserRequest"] = "Write a bakery email" } };
            // Builds a step with the given kind, run state and last status, and points it at the
            // root as its parent Task.
            ZalvoTo.Core.Models.NodeModel Step(string kind, string state) => new() { Prompt = kind, Metadata = { ["AutomationNodeKind"] = kind, ["AutomationRunState"] = state, ["AutomationLastRunStatus"] = state, ["AutomationParentTaskNodeId"] = root.Id.ToString("D") } };
            var (draft, check, repair, recheck, output) = (Step("create", "completed"), Step("validate", "validation-failed"), Step("revise", "completed"), Step("validate", "completed"), Step("output", "failed"));
            // Each edge is appended to the from-node's existing outgoing edges, from its "result"
            // port to the target's "input" port. The check has two edges, to repair and to output,
            // so appending keeps the first one.
            foreach (var (from, to) in new[] { (draft, check), (check, repair), (repair, recheck), (check, output), (recheck, output) })
                from.Metadata["AutomationOutgoingEdges"] = BusinessAutomationNodeCatalog.SerializeEdges([.. BusinessAutomationNodeCatalog.DeserializeEdges(from.Metadata.GetValueOrDefault("AutomationOutgoingEdges")),
                    new(Guid.NewGuid().ToString("N"), from.Id.ToString("D"), "result", to.Id.ToString("D"), "input", "Text", null, DateTime.UtcNow)]);
            // The six nodes are added together as one undoable paste.
            map.AddNodesSyncWithUndo([root, draft, check, repair, recheck, output], "Paste nodes");

            // Retry Task → Review retry: the output is retried, the repaired check is not run again.
            var preview = await map.PrepareTaskRecoveryAsync(root.Id, null, deadline.Token);
            // The preview retries only the failed output; the failed check is not run again,
            // because the repair and the passed recheck already answered it.
            Assert.Equal(output.Id, Assert.Single(preview.Steps).Id);
        });
    }

    [Fact]
    public async Task A_board_loaded_with_a_Task_left_running_offers_Resume_Task()
    {
        await WithStandInsAsync(async (map, deadline) =>
        {
            // A Task and its step saved mid-step, as a page reloaded during the step's request leaves them.
            var root = new ZalvoTo.Core.Models.NodeModel { Prompt = "Bakery email", Metadata = { ["AutomationNodeKind"] = "ai-task", ["AutomationRunState"] = "running", ["CanvasTaskUserRequest"] = "Write a bakery email" } };
            var step = new ZalvoTo.Core.Models.NodeModel { Prompt = "Draft", Metadata = { ["AutomationNodeKind"] = "create", ["AutomationRunState"] = "running", ["AutomationParentTaskNodeId"] = root.Id.ToString("D") } };
            map.AddNodesSyncWithUndo([root, step], "Paste nodes");
            // Saving and then reloading the board stands for a page reload during the step's
            // request.
            Assert.True(await map.SaveCurrentBoardAsync());

            await map.LoadBoardAsync(map.CurrentBoardId!.Value).WaitAsync(deadline.Token);
            // On load, a step saved as running is labelled interrupted, and the root's retry
            // action becomes Resume Task.
            Assert.Equal("Interrupted — resume when ready", map.GetNodeClone(step.Id)!.Metadata.GetValueOrDefault("AutomationLastRunStatusLabel"));
            Assert.Equal("Resume Task", map.GetTaskRetryAction(root.Id)?.Label);
        });
    }

    [Fact]
    public async Task An_external_action_outcome_refused_before_its_receipt_is_saved_leaves_the_step_waiting()
    {
        await WithStandInsAsync(async (map, deadline) =>
        {
            // A Task whose external-action step waits for its receipt; the Task's saved workflow is not in the open project.
            var root = new ZalvoTo.Core.Models.NodeModel { Prompt = "Bakery order", Metadata = { ["AutomationNodeKind"] = "ai-task", ["AutomationRunState"] = "waiting-action", ["CanvasTaskUserRequest"] = "Order flour" } };
            // The step carries the target, verb, payload, amount and required evidence of the
            // action it waits on.
            var step = new ZalvoTo.Core.Models.NodeModel { Prompt = "Place the order", Metadata = { ["AutomationNodeKind"] = "external-action", ["AutomationParentTaskNodeId"] = root.Id.ToString("D"),
                ["AutomationExternalActionTarget"] = "Mill shop", ["AutomationExternalActionVerb"] = "Order", ["AutomationExternalActionPayload"] = "10 kg flour", ["AutomationExternalActionAmount"] = "12 EUR", ["AutomationExternalActionEvidence"] = "Order number" } };
            map.AddNodesSyncWithUndo([root, step], "Paste nodes");
            // The gate opens as the Task's scheduler opens it.
            await (Task)typeof(MindMapStateService).GetMethod("MarkCanvasTaskExternalActionWaitingAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(map, [step.Id, deadline.Token])!;
            // The view's ScopeHash must be passed back when the outcome is recorded.
            var view = map.GetTaskExternalAction(step.Id)!;
            // Record completed: refused, and the step still waits for the real outcome.
            await Assert.ThrowsAsync<IOException>(() => map.RecordCanvasTaskExternalActionCompletedAsync(step.Id, "Order 4711", view.ScopeHash, deadline.Token));
            Assert.Equal("waiting-action", map.GetTaskExternalAction(step.Id)!.Status);
        });
    }

    [Fact]
    public async Task Stop_this_Task_as_its_Codex_request_starts_ends_the_run_with_its_work_kept()
    {
        // answer holds every progress-bearing Codex run until the test sets it; sent completes
        // when the first such run reaches the bridge.
        var answer = new TaskCompletionSource<BridgeCodexRunResult>();
        var sent = new TaskCompletionSource();
        await WithStandInsAsync(async (map, deadline) =>
        {
            var root = await map.StartIndependentTextTaskAsync("Write a product description for a handmade wooden chess set", [], deadline.Token);
            var session = map.GetIndependentTask(root)!;
            // "Stop this Task" while its step's Codex request is unanswered: the run ends on the stop.
            await sent.Task.WaitAsync(deadline.Token);
            map.StopIndependentTask(root);
            // ended is true only if the session finishes before the 30-second delay does.
            var ended = await Task.WhenAny(session.Completion, Task.Delay(TimeSpan.FromSeconds(30))) == session.Completion;
            // The held call is released with a null result before the assertions, so a failed
            // assertion does not leave it waiting.
            answer.TrySetResult(null!);
            Assert.True(ended, "The stopped Task's request loop did not end.");
            Assert.Equal("Stopped · saved work is kept", TaskPanelPresentation.Read(session.Runtime.GetCanvasTaskPanelSnapshot(root)!).LabelEn);
        }, wrapBridge: inner => HeldCodexBridge.Create(inner, answer.Task, sent));
    }

    /// <summary>A bridge whose Codex runs with progress answer only when the test lets them (ignoring their token) and whose progress answers null; the rest is the stand-in's.</summary>
    public class HeldCodexBridge : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// The fields are set by Create right after the proxy is built; DispatchProxy needs a
        /// parameterless constructor, so they cannot be constructor arguments.
        /// </summary>
        private IBridgeService _inner = null!;
        private Task<BridgeCodexRunResult> _answer = null!;
        private TaskCompletionSource _sent = null!;

        internal static IBridgeService Create(IBridgeService inner, Task<BridgeCodexRunResult> answer, TaskCompletionSource sent)
        {
            // DispatchProxy.Create returns the interface type; the cast through object reaches the
            // proxy instance so its fields can be set.
            var bridge = Create<IBridgeService, HeldCodexBridge>();
            ((HeldCodexBridge)(object)bridge)._inner = inner;
            ((HeldCodexBridge)(object)bridge)._answer = answer;
            ((HeldCodexBridge)(object)bridge)._sent = sent;
            return bridge;
        }

        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args)
        {
            // Only RunCodexThreadAsync calls with a non-empty ProgressId are held. They signal
            // sent and all get the same answer task, whatever their cancellation token says.
            if (method!.Name == nameof(IBridgeService.RunCodexThreadAsync) && !string.IsNullOrEmpty(((BridgeCodexRunRequest)args![0]!).ProgressId)) { _sent.TrySetResult(); return _answer; }
            // Progress queries answer null instead of reaching the bridge.
            if (method.Name == nameof(IBridgeService.GetCodexProgressPageAsync)) return Task.FromResult<BridgeCodexProgress>(null!);
            // Every other call is forwarded. TargetInvocationException is unwrapped so callers see
            // the bridge's own exception type, which tests such as the IOException one depend on.
            try { return method.Invoke(_inner, args); }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException!; }
        }
    }

    /// <summary>The canvas state service as Program registers it in local mode, on an open board, with the bridge and LLM stand-ins (answerer: middleware of the LLM's, if any; wrapBridge: a wrapper of the app's bridge client, if any).</summary>
    internal static async Task WithStandInsAsync(Func<MindMapStateService, CancellationTokenSource, Task> job, Func<HttpContext, RequestDelegate, Task>? answerer = null, Func<IBridgeService, IBridgeService>? wrapBridge = null)
    {
        // Each run gets a fresh temporary workspace for the bridge, which is deleted in the
        // finally block.
        var workspace = Directory.CreateTempSubdirectory("task-mode-").FullName;
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(240));
        // Port 0 lets the OS pick a free port; the answerer middleware is added before start, so
        // it wraps every LLM request.
        await using var llm = LlmServer.Create(["--urls", "http://127.0.0.1:0"]);
        if (answerer is not null) llm.Use(answerer);
        await llm.StartAsync(deadline.Token);
        // The bridge is pointed at the LLM server's first bound URL plus /v1.
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace, "--llm", llm.Urls.First() + "/v1"]);
        await bridge.StartAsync(deadline.Token);
        try
        {
            var services = FleetAndCodeMasterTests.Services(new AiAndBridgeJobTests.OptedInPage(), bridge.Urls.First());
            // The last IBridgeService registration is the one resolution uses. A wrapper
            // registered after it therefore wins, and it builds the inner client with that
            // registration's factory, which must exist for the ! to hold.
            var client = services.Last(s => s.ServiceType == typeof(IBridgeService));
            if (wrapBridge is not null) services.AddScoped(sp => wrapBridge((IBridgeService)client.ImplementationFactory!(sp)));
            await using var provider = services.BuildServiceProvider();
            await using var scope = provider.CreateAsyncScope();
            var map = scope.ServiceProvider.GetRequiredService<MindMapStateService>();
            // An immediate save gives every test an open board with a CurrentBoardId.
            await map.SaveBoardAsync("Task board", forceImmediate: true).WaitAsync(deadline.Token);
            await job(map, deadline);
        }
        finally
        {
            // Stopping with CancellationToken.None lets cleanup finish even after the deadline
            // token has fired.
            await bridge.StopAsync(CancellationToken.None);
            await llm.StopAsync(CancellationToken.None);
            Directory.Delete(workspace, recursive: true);
        }
    }
}
