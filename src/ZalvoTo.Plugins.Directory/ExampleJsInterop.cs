using Microsoft.JSInterop;

namespace ZalvoTo.Plugins.Directory;

// This class provides an example of how JavaScript functionality can be wrapped
// in a .NET class for easy consumption. The associated JavaScript module is
// loaded on demand when first needed.
//
// This class can be registered as scoped DI service and then injected into Blazor
// components for use.

public class ExampleJsInterop : IAsyncDisposable
{
    /// <summary>
    /// Lazy defers the import until first use, and all callers share one module task.
    /// </summary>
    private readonly Lazy<Task<IJSObjectReference>> moduleTask;

    public ExampleJsInterop(IJSRuntime jsRuntime)
    {
        moduleTask = new(() => jsRuntime.InvokeAsync<IJSObjectReference>(
            "import", "./_content/ZalvoTo.Plugins.Directory/exampleJsInterop.js").AsTask());
    }

    public async ValueTask<string> Prompt(string message)
    {
        var module = await moduleTask.Value;
        return await module.InvokeAsync<string>("showPrompt", message);
    }

    public async ValueTask DisposeAsync()
    {
        // Skips disposal when the module was never requested, so no import is started just to
        // dispose it.
        if (moduleTask.IsValueCreated)
        {
            // If the import failed, awaiting here rethrows that failure.
            var module = await moduleTask.Value;
            await module.DisposeAsync();
        }
    }
}
