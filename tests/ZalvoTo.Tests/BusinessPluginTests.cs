using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Skills;
using ZalvoTo.Plugins.Business;

namespace ZalvoTo.Tests;

public class BusinessPluginTests
{
    [Fact]
    public async Task EverySkillRunsThroughSkillRunnerAndYieldsItsEstimatedCards()
    {
        var skills = typeof(BusinessExecutionSkillBase).Assembly.GetTypes()
            .Where(type => typeof(ISkillPlugin).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => (ISkillPlugin)Activator.CreateInstance(type)!)
            .ToList();
        var registry = new SkillRegistry(skills);
        var input = new SkillInput { Locale = "ko-KR", Fields = new Dictionary<string, string> { ["productName"] = "Acme" } };
        var context = new SkillContext { Locale = "en" };

        // One manifest per skill: no two skills share an id.
        Assert.Equal(skills.Count, registry.ListManifests().Count);
        foreach (var skill in skills)
        {
            var estimate = await skill.EstimateAsync(input, context);
            var result = await new SkillRunner(registry).RunAsync(skill.Manifest.Id, input, context);

            Assert.True(result.Success, skill.Manifest.Id);
            Assert.Equal(estimate.EstimatedNodeCount, result.CanvasNodes.Count);
            Assert.Equal("ko", result.Metadata["locale"]);
            Assert.All(result.CanvasNodes, node => Assert.Contains("Acme", node.Body));
        }
    }

    [Fact]
    public async Task SaaSBlueprintHandsTheEmbeddedStrategiesToTheStateService()
    {
        var state = new GeneratorState();

        await new SaaSBlueprintPlugin().ExecuteAsync("Invoices for plumbers", state);

        Assert.Equal("Invoices for plumbers", state.Prompt);
        using var strategies = JsonDocument.Parse(state.Data!);
        Assert.NotEmpty(strategies.RootElement.GetProperty("strategies").EnumerateArray());
    }

    public sealed class GeneratorState
    {
        public string? Prompt, Data, SystemPrompt;

        public Task AddNodeWithGeneratorAsync(string prompt, string data, string systemPrompt)
        {
            (Prompt, Data, SystemPrompt) = (prompt, data, systemPrompt);
            return Task.CompletedTask;
        }
    }
}
