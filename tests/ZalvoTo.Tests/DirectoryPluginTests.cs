using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Plugins.Directory;

namespace ZalvoTo.Tests;

public class DirectoryPluginTests
{
    [Fact]
    public async Task NewDirectoryNodeGetsFilterDefaultsAndKeepsItsOwnInclude()
    {
        var js = new RecordingJsRuntime();
        var node = new NodeModel { ContentType = "directory" };
        node.Metadata["Include"] = ".md";

        await new DirectoryNodePlugin(js, new ButtonEvents()).OnNodeCreatedAsync(node);

        Assert.Equal(".md", node.Metadata["Include"]);
        Assert.Equal("bin,obj,.git,node_modules,.vs", node.Metadata["Exclude"]);
        Assert.Equal(
            new[] { "import", "MindMapPlugins.Directory.registerRenderer", "MindMapPlugins.Directory.registerDnDHandler" },
            js.Calls.Select(call => call.Identifier));
    }

    [Fact]
    public async Task ToolbarButtonRaisesTheDirectoryButtonEvent()
    {
        var events = new ButtonEvents();

        await new DirectoryNodePlugin(new RecordingJsRuntime(), events).GetToolbarItem()!.OnClicked();

        Assert.Equal(new[] { "directory" }, events.Raised);
    }

    private sealed class ButtonEvents : IPluginEventHandler
    {
        public List<string> Raised { get; } = new();
        public event Func<string, Task>? OnPluginButtonClicked;

        public Task RaisePluginButtonClickedAsync(string contentType)
        {
            Raised.Add(contentType);
            return OnPluginButtonClicked?.Invoke(contentType) ?? Task.CompletedTask;
        }
    }
}

/// <summary>Records each JS call; the identifier named in Failing throws like a missing function.</summary>
public sealed class RecordingJsRuntime : IJSRuntime
{
    public string? Failing { get; init; }
    public List<(string Identifier, object?[] Args)> Calls { get; } = new();

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
    {
        Calls.Add((identifier, args ?? Array.Empty<object?>()));
        if (identifier == Failing) throw new JSException($"{identifier} is not defined");
        return ValueTask.FromResult(default(TValue)!);
    }

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
        => InvokeAsync<TValue>(identifier, args);
}
