/*
 * Runs a prepared Task to the end through the shared test helpers and checks that each of its
 * steps left exactly one produced file of kind "document" under the Task's handoff folder. The
 * deadline's token bounds every asynchronous call.
 */
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class TaskFileTests
{
    [Fact]
    public async Task A_finished_text_step_keeps_its_document_as_a_Task_file()
    {
        await TaskModeTests.WithStandInsAsync(async (map, deadline) =>
        {
            await map.SubmitCanvasTaskFlowAsync("Write a short product brief for a bakery delivery service", [], deadline.Token);
            var row = Assert.Single(map.ReadCanvasPreparedWork(), r => r.CanStart);
            var root = await map.StartCanvasWorkspaceTaskAsync(row.Id, deadline.Token);

            // Each step's saved document is what the output revision revises.
            Assert.All(map.GetCanvasTaskPanelSnapshot(root)!.Steps, step =>
            {
                var node = map.AllNodes.Single(n => n.Id == step.Id);
                // A step with no files metadata is read as an empty string, so Assert.Single fails
                // rather than a null being passed on.
                var file = Assert.Single(TaskProducedFiles.Read(node.Metadata.GetValueOrDefault(TaskProducedFiles.FilesKey) ?? "", root, step.Id));
                Assert.Equal("document", file.Kind);
                Assert.StartsWith(TaskProducedFiles.RootFolder(root) + "/handoff/", file.Path);
            });
        });
    }
}
