/*
 * Round-trips one NodeModel through MessagePack with the contractless resolver and through
 * System.Text.Json, checking that the id, a numeric position, the content type and the string
 * metadata dictionary come back equal.
 */
using MessagePack;
using MessagePack.Resolvers;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Tests;

public class NodeModelSerializationTests
{
    /// <summary>
    /// Metadata is filled through a collection initializer, which adds to the existing instance, so
    /// NodeModel must create the dictionary itself.
    /// </summary>
    private static NodeModel Sample() => new()
    {
        ContentType = "image",
        Prompt = "p",
        Response = "r",
        PositionX = 12.5,
        Width = 300,
        Metadata = { ["taskId"] = "t-1", ["role"] = "root" },
    };

    [Fact]
    public void Node_with_metadata_survives_contractless_MessagePack()
    {
        var node = Sample();
        // Contractless options let MessagePack serialize the type without attribute annotations on
        // its members.
        var options = ContractlessStandardResolver.Options;

        var copy = MessagePackSerializer.Deserialize<NodeModel>(MessagePackSerializer.Serialize(node, options), options);

        Assert.Equal(node.Id, copy.Id);
        Assert.Equal(12.5, copy.PositionX);
        Assert.Equal(node.Metadata, copy.Metadata);
    }

    [Fact]
    public void Node_with_metadata_survives_json()
    {
        var node = Sample();

        var copy = System.Text.Json.JsonSerializer.Deserialize<NodeModel>(System.Text.Json.JsonSerializer.Serialize(node))!;

        Assert.Equal(node.Id, copy.Id);
        Assert.Equal("image", copy.ContentType);
        Assert.Equal(node.Metadata, copy.Metadata);
    }
}
