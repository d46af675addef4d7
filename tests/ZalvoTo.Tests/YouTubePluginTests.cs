/*
 * Checks that a video node's double-click falls back to opening the watch URL in a new tab when
 * the authenticated opener call fails.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Plugins.YouTube;

namespace ZalvoTo.Tests;

public class YouTubePluginTests
{
    [Fact]
    public async Task DoubleClickOpensTheVideoInANewTabWhenTheAuthenticatedOpenerFails()
    {
        var js = new RecordingJsRuntime { Failing = "mindMap.openUrlWithAuth" };
        var node = new NodeModel { ContentType = "youtube.video" };
        node.Metadata["videoId"] = "abc123";

        await new YouTubeNodePlugin(js).OnNodeDoubleClickedAsync(node);

        // Exactly two calls are made, in order: the failing opener, then "open" with the watch
        // URL, "_blank" and "noopener".
        Assert.Equal(new[] { "mindMap.openUrlWithAuth", "open" }, js.Calls.Select(call => call.Identifier));
        Assert.Equal(new object?[] { "https://www.youtube.com/watch?v=abc123", "_blank", "noopener" }, js.Calls[1].Args);
    }
}
