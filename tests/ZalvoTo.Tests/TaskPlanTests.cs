using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class TaskPlanTests
{
    [Fact]
    public Task A_task_request_puts_its_task_root_and_nodes_on_the_canvas() =>
        AiAndBridgeJobTests.WithStandInsAsync(async (MindMapStateService map, CancellationToken ct) =>
        {
            // As Task mode's Send does with the global input's text.
            var applied = await map.SubmitCanvasTaskFlowAsync("Open a weekend bakery stall selling sourdough to neighbours.", [], ct);

            Assert.NotNull(map.GetNodeClone(applied.ProposalId));
            Assert.NotEmpty(applied.NewTasks);
            var nodes = applied.NewNodes.Select(map.GetNodeClone).ToList();
            Assert.All(nodes, Assert.NotNull);
            Assert.Contains(nodes, n => (n!.Prompt + n.Response).Contains("sourdough", StringComparison.OrdinalIgnoreCase));
        });

    [Fact]
    public Task The_SaaS_generator_answers_the_idea_on_its_note() =>
        AiAndBridgeJobTests.WithStandInsAsync(async (IServiceProvider services, CancellationToken ct) =>
        {
            // As the skills menu runs a generator plug-in on the global input's text.
            var map = services.GetRequiredService<MindMapStateService>();
            var generator = services.GetRequiredService<PluginManager>().GetGeneratorPlugins().Single();
            await generator.ExecuteAsync("Invoices for plumbers", map).WaitAsync(ct);

            // The note is the idea and its answer, drawn from the plug-in's strategy database.
            var note = Assert.Single(map.AllNodes);
            Assert.Equal("Invoices for plumbers", note.Prompt);
            Assert.False(note.IsLoading);
            Assert.Contains("plumbers", note.Response, StringComparison.OrdinalIgnoreCase);
        });
}
