using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class CanvasAiLayerTests
{
    [Fact]
    public Task A_business_groups_frame_on_the_AI_layer_encloses_its_cards_on_the_Y_up_plane() =>
        AiAndBridgeJobTests.WithStandInsAsync(async (IServiceProvider services, CancellationToken ct) =>
        {
            // As Task + Send: the flow root, its record and its Task stand at different heights.
            var map = services.GetRequiredService<MindMapStateService>();
            await map.SaveBoardAsync("Task board", forceImmediate: true).WaitAsync(ct);
            await map.SubmitCanvasTaskFlowAsync("Build a one-page website for a neighbourhood bakery with opening hours", [], ct);

            var group = Assert.Single(map.ReadCanvasAiLayer(false).Groups, g => g.BusinessLayer);
            Assert.True(group.Items.Select(i => i.Y).Distinct().Count() > 1);
            // Y is an item's top edge and the plane's Y points up: the frame's top is its highest Y.
            Assert.All(group.Items, i => Assert.True(
                i.X >= group.X && i.X + i.Width <= group.X + group.Width && i.Y <= group.Y && i.Y - i.Height >= group.Y - group.Height,
                $"{i.Title} at ({i.X}, {i.Y}) lies outside the frame"));
        });
}
