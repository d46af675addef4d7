/*
 * Runs whole Task-mode flows through TaskModeTests.WithStandInsAsync, which supplies the map
 * service and a deadline token. A short-video script task must finish without a video-generation
 * step, and the goal-review marker must never leak into goals or results. A review that finds
 * parts missing must add steps and rerun the output once.
 */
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

            // The launch counts every step as completed, and the plan has no video-generation
            // step, so a script request ends at its output step.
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
            // The review is linked to the site's output step by id, while the marker text appears
            // in neither the stored goal nor the result.
            Assert.Equal(output.Id, completion.GoalReview?.OutputStepId);
        });
    }

    [Fact]
    public async Task A_goal_review_that_finds_a_part_missing_gets_one_automatic_plan_change_then_review()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // The stand-in's deliverable carries at most ten requested parts, so the last ones of this request are really absent.
            await map.SubmitCanvasTaskFlowAsync("Write a short onboarding email for new bakery customers that welcomes them to the Sunrise Bakery loyalty club, explains how stamps are collected on each visit, lists the opening hours for weekdays and weekends, mentions the gluten-free shelf near the entrance, invites them to the Saturday bread tasting at ten, and closes with a note about the allergy information card kept at the counter, plus a Portuguese translation of the whole email, a subject line, an inbox preview text, a signature from the head baker and a postscript about the summer cake menu", [], deadline.Token);
            // Submitting with no attachments leaves exactly one prepared item that can start; its
            // root id drives every check below.
            var root = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, deadline.Token);
            var steps = map.GetCanvasTaskPanelSnapshot(root)!.Steps;
            // Steps added by the plan change carry this metadata flag set to "true".
            var added = steps.Where(step => map.GetNodeClone(step.Id)!.Metadata.GetValueOrDefault("TaskPlanAdditionalTextOnlyV1") == "true").ToList();
            var output = Assert.Single(steps, step => step.Kind == "output");
            Assert.InRange(added.Count, 1, 3);
            Assert.Contains(output.After, id => added.Any(step => step.Id == id));
            // A run count of "2" means the output ran again after the plan change, now depending
            // on an added step; the root's last run error holds the review's finding.
            Assert.Equal("2", map.GetNodeClone(output.Id)!.Metadata["AutomationRunCount"]);
            Assert.StartsWith("The original goal", map.GetNodeClone(root)!.Metadata["AutomationLastRunError"]);
        });
    }
}
