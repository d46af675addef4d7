using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class TaskImageStepTests
{
    [Fact]
    public async Task A_launch_package_site_shows_the_PNGs_its_image_step_made_each_once_the_allowance_is_reviewed()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // A website Task, then Project → Build launch package with repairs and a request limit → Start this Task.
            var ct = deadline.Token;
            await map.SubmitCanvasTaskFlowAsync("Build a one-page website for a neighbourhood bakery with opening hours", [], ct);
            var task = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, ct);
            var draft = await map.PrepareProjectLaunchAsync(task, "launch-kit", ct);
            await map.StartProjectLaunchTaskAsync(draft.Token, draft.Prompt, ct, true, new TaskRequestLimits(40, 60),
                draft.Carryover?.Files.Select(f => f.Source.Path).ToArray());
            var site = map.AllNodes.Single(n => n.Metadata.GetValueOrDefault(TaskProducedFiles.IsolatedKey) == "true").Id;
            var image = Assert.Single(map.GetCanvasTaskPanelSnapshot(site)!.Steps, s => s.Kind == "image-generate");
            string Items() => string.Join(",", map.GetMixedTaskImages(site, image.Id).Items.Select(i => i.Status));

            // The launch asks for 6 images; each settles as unconfirmed, so the next request waits for
            // the user's review: an image then through its own retry, which goes on to the site's code
            // once the last is made, and that code through the Task's retry.
            for (var made = 1; made <= 6; made++)
            {
                while (map.IsCanvasTaskBusy(site) || made == 6 && map.GetCanvasTaskPanelSnapshot(site)!.Steps.Single(s => s.Kind == "execute").Status == "blocked")
                    await Task.Delay(50, ct);
                Assert.Equal(string.Join(",", Enumerable.Range(0, 6).Select(i => i < made ? "ready" : i == made ? "failed" : "pending")), Items());
                Assert.Equal("unconfirmed_request", map.GetTaskRequestUsage(site)!.PauseReason);
                Assert.DoesNotContain(map.GetTaskProducedFiles(site), f => f.Path.EndsWith("/index.html"));
                await ReviewAllowanceAsync(map, site, ct);
                if (made < 6)
                    await map.RetryMixedTaskImageAsync(site, image.Id, map.GetMixedTaskImages(site, image.Id).Items[made].Spec.Key, "", false, ct);
                else
                    Assert.True(await map.ApplyTaskRecoveryAsync((await map.PrepareTaskRecoveryAsync(site, null, ct)).Token, ct));
            }

            var html = (await map.GetTaskSitePreviewAsync(site, ct)).Html;
            Assert.All(map.GetMixedTaskImages(site, image.Id).Items, i => Assert.Contains($"src=\"assets/{i.File!.Sha256}.png\"", html));
            Assert.All(map.GetCanvasTaskPanelSnapshot(site)!.Steps, s => Assert.Equal("completed", s.Status));
        });
    }

    [Fact]
    public async Task The_image_batch_shows_its_saved_image_and_makes_the_next_once_the_allowance_is_reviewed()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            var ct = deadline.Token;
            await map.SubmitCanvasTaskFlowAsync("Make 3 item icons for a fantasy game: a red sword, a blue shield and a green potion", [], ct);
            var root = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, ct);
            string Items() => string.Join(",", map.GetCanvasImageBatch(root)!.Items.Select(i => i.Status));
            Task<bool> RunAsync() => map.RunCanvasImageBatchActionAsync(root, map.GetCanvasImageBatch(root)!.Revision, "flow-run", ct: ct);
            var busyAtLastChange = true;
            map.OnChange += () => busyAtLastChange = map.IsCanvasImageBatchBusy(root);

            Assert.True(await RunAsync());
            Assert.Equal("ready,pending,pending", Items());
            // The flow panel reads its busy state on change events: it hears the run end and offers Run again.
            Assert.False(busyAtLastChange);
            // The panel's thumbnail (and Outputs) load the PNG saved in the project's assets from the bridge.
            using var page = new HttpClient();
            var png = await page.GetByteArrayAsync(map.GetCanvasImageBatchPreview(map.GetCanvasImageBatch(root)!.Items[0].OutputNodeId), ct);
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
            // Without a review the next image stays unsent and pending, not failed; after it, Run makes it.
            Assert.True(await RunAsync());
            Assert.Equal("ready,pending,pending", Items());
            await ReviewAllowanceAsync(map, root, ct);
            Assert.True(await RunAsync());
            Assert.Equal("ready,ready,pending", Items());
            Assert.Equal(2, map.GetTaskRequestUsage(root)!.Attempts.Count(a => a.Mode == "image"));
        });
    }

    [Fact]
    public async Task Stop_Task_during_an_image_request_pauses_the_flow_with_that_image_uncertain()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            var ct = deadline.Token;
            await map.SubmitCanvasTaskFlowAsync("Make 3 item icons for a fantasy game: a red sword, a blue shield and a green potion", [], ct);
            var root = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, ct);
            // "Stop Task" once the sword's request is on its way.
            map.OnChange += () => { if (map.GetCanvasImageBatch(root)?.Items[0].Status == "generating") map.StopCanvasTask(root); };

            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => map.RunCanvasImageBatchActionAsync(root, map.GetCanvasImageBatch(root)!.Revision, "flow-run", ct: ct));
            var batch = map.GetCanvasImageBatch(root)!;
            Assert.Equal(("flow-paused", "uncertain,pending,pending"), (batch.Stage, string.Join(",", batch.Items.Select(i => i.Status))));
        });
    }

    /// <summary>As the request usage panel does: Review allowance, tick the unconfirmed request, Approve.</summary>
    private static async Task ReviewAllowanceAsync(MindMapStateService map, Guid root, CancellationToken ct)
    {
        var extension = await map.PrepareRequestAllowanceExtensionAsync(root, new(10, 20), ct);
        Assert.Equal(1, extension.Unconfirmed);
        Assert.True(await map.ApproveRequestAllowanceExtensionAsync(extension.Token, true, ct));
    }
}
