using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class GoalReviewPlanChangeTests
{
    [Fact]
    public async Task The_sidebar_short_video_script_Task_runs_to_its_last_step()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // Video → "Short-video script" in Task mode, with a product line added, then Send.
            var script = MarketingNavigationCatalog.FindAction(new("video", "script"));
            var launch = await map.StartCreativeStudioTaskAsync(script.Purpose, script.Request("en") + "\nProduct: Brightleaf, a reusable beeswax food wrap for home kitchens").WaitAsync(deadline.Token);

            var steps = map.GetCanvasTaskPanelSnapshot(launch.RootNodeId)!.Steps;
            Assert.DoesNotContain(steps, step => step.Kind == "video-generate");
            Assert.Equal(steps.Count, launch.CompletedNodeCount);
            Assert.Equal("completed", Assert.Single(steps, step => step.Kind == "output").Status);
        });
    }

    [Fact]
    public async Task The_review_marker_stays_out_of_results_so_a_launch_quoting_one_is_reviewed()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // A website Task, then its launch package, whose request quotes the website's result.
            var site = (await BrowserCheckProposalTests.LaunchSiteAsync(map, deadline.Token)).Id;
            var output = Assert.Single(map.GetCanvasTaskPanelSnapshot(site)!.Steps, step => step.Kind == "output");
            var completion = map.GetTaskCompletion(site)!;
            Assert.DoesNotContain(TaskGoalReview.Marker, completion.Goal);
            Assert.DoesNotContain(TaskGoalReview.Marker, output.Result);
            Assert.Equal(output.Id, completion.GoalReview?.OutputStepId);
        });
    }
}
