using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class TaskImageStepTests
{
    [Fact]
    public async Task A_launch_package_site_shows_the_PNGs_its_image_step_made_within_its_request_allowance()
    {
        var alerts = new System.Collections.Concurrent.ConcurrentQueue<TaskFailureAlert>();
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            // A website Task, then Project → Build launch package with repairs and a request limit → Start this Task.
            var ct = deadline.Token;
            map.TaskFailureRaised += alerts.Enqueue;
            await map.SubmitCanvasTaskFlowAsync("Build a one-page website for a neighbourhood bakery with opening hours", [], ct);
            var task = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, ct);
            var draft = await map.PrepareProjectLaunchAsync(task, "launch-kit", ct);
            await map.StartProjectLaunchTaskAsync(draft.Token, draft.Prompt, ct, true, new TaskRequestLimits(4, 60),
                draft.Carryover?.Files.Select(f => f.Source.Path).ToArray());
            var site = map.AllNodes.Single(n => n.Metadata.GetValueOrDefault(TaskProducedFiles.IsolatedKey) == "true").Id;
            var image = Assert.Single(map.GetCanvasTaskPanelSnapshot(site)!.Steps, s => s.Kind == "image-generate");
            async Task RetryAsync(string feedback = "")
            {
                alerts.Clear();
                // The retry (or change) runs the image step again with the steps that depend on it.
                await map.RetryMixedTaskImageAsync(site, image.Id, map.GetMixedTaskImages(site, image.Id).Items.First(i => i.Status != "ready" || feedback != "").Spec.Key, feedback, false, ct);
            }

            // The launch asks for 6 images; each settles as made and counts against the limit, so the
            // Task pauses at its image step once the 4 attempts are used.
            while (map.IsCanvasTaskBusy(site))
                await Task.Delay(50, ct);
            Assert.Equal("ready,failed,pending,pending,pending,pending", string.Join(",", map.GetMixedTaskImages(site, image.Id).Items.Select(i => i.Status)));
            // "Retry this image & continue" with the allowance unreviewed is refused again, and its notice says why.
            await RetryAsync();
            Assert.Contains("An image needs review", Assert.Single(alerts).Detail);
            // Review allowance → Approve, then the retry makes the images and the woken steps finish the Task: no notice.
            Assert.True(await map.ApproveRequestAllowanceExtensionAsync((await map.PrepareRequestAllowanceExtensionAsync(site, new(30, 20), ct)).Token, true, ct));
            await RetryAsync();
            Assert.Empty(alerts);
            Assert.Equal("ready,ready,ready,ready,ready,ready", string.Join(",", map.GetMixedTaskImages(site, image.Id).Items.Select(i => i.Status)));

            // "Change this image & update dependent work" with no change described is refused, and the
            // finished Task keeps its status.
            var key = map.GetMixedTaskImages(site, image.Id).Items[0].Spec.Key;
            Assert.Equal("Describe what should change in this image.", (await Assert.ThrowsAsync<InvalidOperationException>(() => map.RetryMixedTaskImageAsync(site, image.Id, key, " ", false, ct))).Message);
            Assert.Equal("completed", map.GetCanvasTaskPanelSnapshot(site)!.Status);
            // Described, the change on the finished Task makes one new image and the site shows it: the
            // Task ends completed.
            var used = map.GetMixedTaskImages(site, image.Id).UsedRequests;
            await RetryAsync("make the background dark blue");
            Assert.Empty(alerts);
            Assert.Equal(used + 1, map.GetMixedTaskImages(site, image.Id).UsedRequests);
            Assert.Equal("completed", map.GetCanvasTaskPanelSnapshot(site)!.Status);

            var html = (await map.GetTaskSitePreviewAsync(site, ct)).Html;
            Assert.All(map.GetMixedTaskImages(site, image.Id).Items, i => Assert.Contains($"src=\"assets/{i.File!.Sha256}.png\"", html));
            Assert.All(map.GetCanvasTaskPanelSnapshot(site)!.Steps, s => Assert.Equal("completed", s.Status));
        });
    }

    [Fact]
    public async Task The_image_batch_shows_its_saved_image_and_makes_all_its_images_in_one_run()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            var ct = deadline.Token;
            await map.SubmitCanvasTaskFlowAsync("Make 3 item icons for a fantasy game: a red sword, a blue shield and a green potion", [], ct);
            var root = await map.StartCanvasWorkspaceTaskAsync(Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart).Id, ct);
            var busyAtLastChange = true;
            map.OnChange += () => busyAtLastChange = map.IsCanvasImageBatchBusy(root);

            Assert.True(await map.RunCanvasImageBatchActionAsync(root, map.GetCanvasImageBatch(root)!.Revision, "flow-run", ct: ct));
            Assert.Equal(("flow-completed", "ready,ready,ready"), (map.GetCanvasImageBatch(root)!.Stage, string.Join(",", map.GetCanvasImageBatch(root)!.Items.Select(i => i.Status))));
            // The flow panel reads its busy state on change events: it hears the run end.
            Assert.False(busyAtLastChange);
            // The panel's thumbnail (and Outputs) load the PNG saved in the project's assets from the bridge.
            using var page = new HttpClient();
            var png = await page.GetByteArrayAsync(map.GetCanvasImageBatchPreview(map.GetCanvasImageBatch(root)!.Items[0].OutputNodeId), ct);
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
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
}
