/*
 * Tests the directory node plugin against a JS runtime that records every call. Node creation must
 * fill filter defaults and register the plugin's scripts, and the toolbar button must raise its
 * content type. A double-click on the canvas page must reach the directory script through the
 * registered plugin manager.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Models;
using ZalvoTo.Plugins.Directory;
using ZalvoTo.Shared.Pages;
using ZalvoTo.Shared.Services;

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

        // A preset Include survives and only the missing Exclude is filled; the sequence
        // comparison requires exactly these three JS calls, in this order.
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

        // GetToolbarItem must return an item here; clicking it raises the button event once, with
        // the content type "directory".
        await new DirectoryNodePlugin(new RecordingJsRuntime(), events).GetToolbarItem()!.OnClicked();

        Assert.Equal(new[] { "directory" }, events.Raised);
    }

    [Fact]
    public async Task DoubleClickOnADirectoryNodeReachesTheDirectoryScriptWithTheNodesFilters()
    {
        var js = new RecordingJsRuntime();
        var config = new ConfigurationBuilder().Build();
        // The full service set from WebAppServices.Add is built with the recording runtime as
        // IJSRuntime, so the double-click goes through the registered plugin manager.
        var services = new ServiceCollection().AddSingleton<IConfiguration>(config).AddSingleton<IJSRuntime>(js)
            .AddSingleton<NavigationManager, Navigation>().AddLogging();
        WebAppServices.Add(services, config, "http://127.0.0.1:5116/");
        await using var provider = services.BuildServiceProvider();
        await using var scope = provider.CreateAsyncScope();
        var state = scope.ServiceProvider.GetRequiredService<MindMapStateService>();
        var node = new NodeModel { ContentType = "directory" };
        node.Metadata["Include"] = ".md";
        state.AddNodesSyncWithUndo([node], "Add directory");
        // The page is not rendered; its state and plugin manager are set directly, and the
        // JS-invoked handler receives the node id as a string.
        var page = new MindMap { StateService = state, PluginManager = scope.ServiceProvider.GetRequiredService<PluginManager>() };

        await page.NodeDoubleClickedFromJs(node.Id.ToString());

        var call = Assert.Single(js.Calls, c => c.Identifier == "MindMapPlugins.Directory.handleDoubleClick");
        Assert.Equal(node.Id, call.Args[0]);
        // The script gets the node id first and the node's metadata as a string dictionary second,
        // so the preset Include reaches it.
        Assert.Equal(".md", ((Dictionary<string, string>)call.Args[1]!)["Include"]);
    }

    private sealed class Navigation : NavigationManager
    {
        /// <summary>
        /// NavigationManager must be initialized before use; base and current URI are the same
        /// root.
        /// </summary>
        public Navigation() => Initialize("http://127.0.0.1:5116/", "http://127.0.0.1:5116/");
    }

    private sealed class ButtonEvents : IPluginEventHandler
    {
        public List<string> Raised { get; } = new();
        public event Func<string, Task>? OnPluginButtonClicked;

        public Task RaisePluginButtonClickedAsync(string contentType)
        {
            Raised.Add(contentType);
            // Records first, then awaits any subscribers, and returns a completed task when none
            // are attached.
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
        // The call is recorded before the failure check, so a failing call still appears in Calls;
        // null args are stored as an empty array.
        Calls.Add((identifier, args ?? Array.Empty<object?>()));
        if (identifier == Failing) throw new JSException($"{identifier} is not defined");
        // Every call that does not fail answers the default of the requested type.
        return ValueTask.FromResult(default(TValue)!);
    }

    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
        => InvokeAsync<TValue>(identifier, args);
}
