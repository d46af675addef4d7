using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class LaunchStepDispatchTests
{
    [Fact]
    public async Task A_launch_Task_runs_only_its_site_steps_as_site_runs()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // A website Task, then Project → Build launch package → Start this Task.
            await map.SubmitCanvasTaskFlowAsync("Build a one-page website for a neighbourhood bakery with opening hours", [], deadline.Token);
            var task = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, deadline.Token);
            var draft = await map.PrepareProjectLaunchAsync(task, "launch-kit", deadline.Token);
            await map.StartProjectLaunchTaskAsync(draft.Token, draft.Prompt, deadline.Token, true, null,
                draft.Carryover?.Files.Select(f => f.Source.Path).ToArray());
            var site = map.AllNodes.Single(n => n.Metadata.GetValueOrDefault(TaskProducedFiles.IsolatedKey) == "true").Id;

            // Execute and validate write and check the isolated site; the writing steps stay text work.
            var modes = map.GetCanvasTaskPanelSnapshot(site)!.Steps.ToLookup(s => s.Kind,
                s => map.AllNodes.Single(n => n.Id == s.Id).Metadata.GetValueOrDefault("AutomationLastRunSourceMode"));
            Assert.All(modes["execute"].Concat(modes["validate"]), mode => Assert.Equal("isolated-local-site", mode));
            Assert.All(modes["create"].Concat(modes["output"]), mode => Assert.Equal("content-revision", mode));
            Assert.True(map.HasTaskSite(site));
        });
    }
}
