using ZalvoTo.Core.Models;
using ZalvoTo.Web.Services;

namespace ZalvoTo.Tests;

public class CloudBoardTests
{
    [Fact]
    public async Task A_board_saved_to_the_cloud_store_loads_back()
    {
        var client = new Supabase.Client($"http://supabase-{Guid.NewGuid():N}.test", "anon-key");
        await client.Auth.SignUp("ada@example.com", "correct horse");
        var cloud = new CloudDatabaseService(client);
        var board = new BoardModel { Title = "Launch plan" };
        board.Nodes.Add(new NodeModel { Prompt = "Find ten customers", Metadata = { ["role"] = "goal" } });

        await cloud.SaveBoardAsync(board, includeJsonMirror: true);
        var loaded = await cloud.LoadBoardAsync(board.Id);

        Assert.NotNull(loaded);
        Assert.Equal("Launch plan", loaded!.Title);
        var node = Assert.Single(loaded.Nodes);
        Assert.Equal("Find ten customers", node.Prompt);
        Assert.Equal("goal", node.Metadata["role"]);
    }
}
