/*
 * Finds every concrete ISkillPlugin type in the assembly that holds BusinessExecutionSkillBase and
 * creates each with Activator.CreateInstance, so every such type needs a parameterless
 * constructor. Each skill is then run by its manifest id through SkillRunner and must succeed,
 * yield as many canvas nodes as its own estimate, and put the product name in every node body.
 */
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
        // The input locale is ko-KR and the context locale is en, and the metadata must report ko.
        // The language part of the input's locale therefore wins over the context's.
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
}
