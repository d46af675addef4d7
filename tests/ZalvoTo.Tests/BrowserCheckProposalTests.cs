/*
 * Tests that a browser-check plan proposed for a launched website Task is kept as a JSON record
 * under that Task's produced-files root and can be prepared for running once. LaunchSiteAsync
 * builds the site through Task mode and the project launch flow, and its returned root supplies
 * the workspace path and the validate step.
 */
using System.Text.Json;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class BrowserCheckProposalTests
{
    [Fact]
    public async Task Ask_AI_to_suggest_checks_keeps_a_reviewed_proposal_that_has_not_run()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            var site = await LaunchSiteAsync(map, deadline.Token);
            var workspace = await map.ResolveTaskWorkspaceAsync(site.Id, deadline.Token);
            var validate = map.GetCanvasTaskPanelSnapshot(site.Id)!.Steps.First(s => s.Kind == "validate");

            // Checks → Check local app in browser → Ask AI to suggest checks, without the source.
            var plan = await map.ProposeTaskBrowserPlanAsync(site.Id, validate.Id,
                $"{workspace.TrimEnd('/')}/{TaskProducedFiles.RootFolder(site.Id)}/site", "index.html", ["index.html"],
                "The bakery name shows as the page heading and the opening hours are listed.", deadline.Token);

            // The answer passed the app's checks and is kept for review, recorded as not executed.
            var steps = JsonDocument.Parse(plan.Actions).RootElement.GetArrayLength();
            Assert.True(steps > 0);
            // The record is keyed by the plan token, so each proposal gets its own file in the
            // browser-plans folder.
            Assert.Equal(plan.RecordPath, TaskProducedFiles.RootFolder(site.Id) + "/browser-plans/" + plan.Token + ".json");
            var request = await map.PrepareProposedTaskBrowserCheckAsync(plan.Token, deadline.Token);
            // Preparing turns each action in the plan's JSON array into one request step, so the
            // counts match.
            Assert.Equal(steps, request.Steps.Length);
            // A token can be prepared only once; a second call throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => map.PrepareProposedTaskBrowserCheckAsync(plan.Token, deadline.Token));
        });
    }

    /// <summary>A website Task, then Project → Build launch package → Start this Task, repairs allowed: the launch Task's root.</summary>
    internal static async Task<ZalvoTo.Core.Models.NodeModel> LaunchSiteAsync(MindMapStateService map, CancellationToken ct)
    {
        await map.SubmitCanvasTaskFlowAsync("Build a one-page website for a neighbourhood bakery with opening hours", [], ct);
        // Exactly one prepared work item may be startable here, or Assert.Single fails.
        var task = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, ct);
        var draft = await map.PrepareProjectLaunchAsync(task, "launch-kit", ct);
        Assert.True(await map.StartProjectLaunchTaskAsync(draft.Token, draft.Prompt, ct, true, null,
            draft.Carryover?.Files.Select(f => f.Source.Path).ToArray()));
        // The launch Task's root is the only node whose isolated-key metadata is "true".
        return map.AllNodes.Single(n => n.Metadata.GetValueOrDefault(TaskProducedFiles.IsolatedKey) == "true");
    }
}
