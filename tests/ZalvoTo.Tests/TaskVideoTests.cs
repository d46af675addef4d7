using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class TaskVideoTests
{
    [Fact]
    public async Task A_Task_video_step_saves_its_brief_for_review_and_its_quote_needs_a_signed_in_account()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            await map.SubmitCanvasTaskFlowAsync("Make a short video clip of a red fox running through fresh snow at dawn", [], deadline.Token);
            var root = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, deadline.Token);

            // The stand-in plans no video step, so its first step is made one, as a planner listing
            // video-generate would, and the Task runs again.
            var steps = map.GetCanvasTaskPanelSnapshot(root)!.Steps;
            foreach (var step in steps)
            {
                var node = map.AllNodes.Single(n => n.Id == step.Id).Clone();
                node.Metadata["AutomationRunState"] = node.Metadata["AutomationLastRunStatus"] = "";
                if (step == steps[0]) node.Metadata["AutomationInferredKind"] = "video-generate";
                map.ReplaceNodeSnapshotWithoutUndo(node);
            }
            await map.ResumeCanvasTaskAsync(root, deadline.Token);

            // The video panel reads this record; no video request has been sent.
            var video = map.GetTaskVideo(root, steps[0].Id);
            Assert.Equal("review", video?.Status);
            Assert.Contains("red fox", video!.Prompt);
            // Its first action, the quote, is refused without a VelleLin account (local mode).
            var refusal = await Assert.ThrowsAsync<CalsaVexException>(() => map.PrepareTaskVideoAsync(root, steps[0].Id, "", deadline.Token));
            Assert.Equal("sign_in_required", refusal.Code);
        });
    }
}
