using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Bridge;
using Llm;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class TaskCompletionReviewTests
{
    [Fact]
    public async Task A_finished_Task_keeps_its_output_steps_review_of_the_original_request()
    {
        var workspace = Directory.CreateTempSubdirectory("goal-review-").FullName;
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        await using var llm = LlmServer.Create(["--urls", "http://127.0.0.1:0"]);
        await llm.StartAsync(deadline.Token);
        // The LLM stand-in's answer with the review line that GoalReviewRules.Review adds to a text answer.
        await using var model = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        using var http = new HttpClient();
        model.MapPost("/v1/chat/completions", async (HttpContext context) =>
        {
            var request = await JsonNode.ParseAsync(context.Request.Body);
            var reply = (await (await http.PostAsJsonAsync(llm.Urls.First() + "/v1/chat/completions", request)).Content.ReadFromJsonAsync<JsonNode>())!;
            var message = reply["choices"]![0]!["message"]!;
            message["content"] = GoalReviewRules.Review(message["content"]!.ToString(), string.Join("\n", request!["messages"]!.AsArray().Select(m => m!["content"]!.ToString())));
            return Results.Text(reply.ToJsonString(), "application/json");
        });
        await model.StartAsync(deadline.Token);
        await using var bridge = BridgeServer.Create(["--urls", "http://127.0.0.1:0", "--workspace", workspace, "--llm", model.Urls.First() + "/v1"]);
        await bridge.StartAsync(deadline.Token);
        try
        {
            await using var provider = AiAndBridgeJobTests.Services(new AiAndBridgeJobTests.OptedInPage(), bridge.Urls.First());
            var map = provider.GetRequiredService<MindMapStateService>();
            await map.SaveBoardAsync("Task board", forceImmediate: true).WaitAsync(deadline.Token);
            // As Task + Send, then Run on Canvas on the prepared Task.
            await map.SubmitCanvasTaskFlowAsync("Plan a spring poetry evening at the town library with invitations and a reading order", [], deadline.Token);
            var root = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, deadline.Token);

            var output = Assert.Single(map.GetCanvasTaskPanelSnapshot(root)!.Steps, step => step.Kind == "output");
            var completion = map.GetTaskCompletion(root)!;
            var review = completion.GoalReview;
            Assert.Equal(("passed", output.Id), (review.Status, review.OutputStepId));
            // The review is bound to the output text it judged.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(map.GetNodeClone(output.Id)!.Metadata["AutomationLastOutput"]))), review.OutputHash);
            Assert.Contains("## Original goal review\n\npassed: ", TaskCompletion.ReportMarkdown(completion).Replace("\r", ""));
        }
        finally
        {
            await bridge.StopAsync(CancellationToken.None);
            await model.StopAsync(CancellationToken.None);
            await llm.StopAsync(CancellationToken.None);
            Directory.Delete(workspace, recursive: true);
        }
    }
}
