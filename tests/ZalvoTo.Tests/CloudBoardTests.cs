/*
 * Round-trips boards through CloudDatabaseService on a Supabase client whose URL includes a new
 * Guid, so each test gets its own address, and signs up before use. The first test saves with the
 * JSON mirror and expects the title, the node prompt and the node metadata back. The second test
 * inserts two rows for the same node directly and expects the load to pick the newer row.
 */
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Models.Supabase;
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

    [Fact]
    public async Task A_node_with_two_stored_rows_loads_from_the_newer_one()
    {
        var client = new Supabase.Client($"http://supabase-{Guid.NewGuid():N}.test", "anon-key");
        await client.Auth.SignUp("ada@example.com", "correct horse");
        var cloud = new CloudDatabaseService(client);
        var board = new BoardModel { Title = "Launch plan" };
        await cloud.SaveBoardAsync(board);
        var nodeId = Guid.NewGuid();
        var older = DateTime.UtcNow.AddMinutes(-5);
        // The two rows have their own ids but share the same NodeId. "Final text" is one minute
        // newer in both CreatedAt and UpdatedAt.
        foreach (var (prompt, at) in new[] { ("First draft", older), ("Final text", older.AddMinutes(1)) })
        {
            var json = System.Text.Json.JsonSerializer.Serialize(new NodeModel { Id = nodeId, Prompt = prompt });
            await client.From<BoardNodeDto>().Insert(new BoardNodeDto { Id = Guid.NewGuid(), BoardId = board.Id, NodeId = nodeId, NodeJson = json, CreatedAt = at, UpdatedAt = at });
        }

        var loaded = await cloud.LoadBoardAsync(board.Id);

        Assert.Equal("Final text", Assert.Single(loaded!.Nodes).Prompt);
    }
}
