/*
 * Checks that the web app's service registration can build every routable component across three
 * assemblies, whether or not a Supabase URL is set, by resolving each `[Inject]` property from a
 * scope built by `WebAppServices.Add`. The second test checks that a private asset link built
 * through the storage proxy carries no token when the client's sign-up could not succeed.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

// The program's state that is process-wide (the concept kernel's registry, which WebAppServices.Add
// fills, and an agent run's working folder) is shared by every test, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalvoTo.Tests;

public class WebAppServicesTests
{
    /// <summary>
    /// Every JS call completes at once with the type's default value, so services that call into JS
    /// during resolution get a default instead of failing.
    /// </summary>
    private sealed class NoJs : IJSRuntime
    {
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) => ValueTask.FromResult(default(TValue)!);
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) => ValueTask.FromResult(default(TValue)!);
    }

    private sealed class TestNavigation : NavigationManager
    {
        /// <summary>
        /// The base and current URI must be set before `Uri` or `BaseUri` is read, or the manager
        /// throws.
        /// </summary>
        public TestNavigation() => Initialize("http://127.0.0.1:5116/", "http://127.0.0.1:5116/");
    }

    /// <summary>
    /// The empty URL and the set URL both run, so the registration must satisfy every page in both
    /// configurations.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("http://supabase.local")]
    public async Task Every_routable_page_gets_its_injected_services(string supabaseUrl)
    {
        var services = new ServiceCollection();
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Supabase:Url"] = supabaseUrl, ["Supabase:Key"] = "anon" })
            .Build();
        services.AddSingleton<IConfiguration>(config);
        services.AddSingleton<IJSRuntime, NoJs>();
        services.AddSingleton<NavigationManager, TestNavigation>();
        services.AddLogging();
        WebAppServices.Add(services, config, "http://127.0.0.1:5116/");
        // An async scope lets scoped services resolve and disposes any async-disposable ones.
        await using var scope = services.BuildServiceProvider().CreateAsyncScope();

        var pages = new[] { typeof(WebAppServices).Assembly, typeof(ZalvoTo.Shared.Services.PluginManager).Assembly, typeof(ZalvoTo.Plugins.Admin.Pages.Dashboard).Assembly }
            .SelectMany(a => a.GetTypes())
            .Where(t => typeof(ComponentBase).IsAssignableFrom(t) && t.GetCustomAttributes<RouteAttribute>().Any())
            .ToList();
        // Without this, a reflection query that finds no pages would let the test pass with
        // nothing checked.
        Assert.NotEmpty(pages);
        foreach (var page in pages)
        {
            // Non-public properties are included so injected properties of any accessibility are
            // checked.
            foreach (var property in page.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                         .Where(p => p.GetCustomAttribute<InjectAttribute>() != null))
            {
                // The message names the page, the property and its type, so a failure shows which
                // registration is missing.
                Assert.True(scope.ServiceProvider.GetService(property.PropertyType) != null, $"{page.Name}.{property.Name}: {property.PropertyType.Name}");
            }
        }
    }

    [Fact]
    public async Task A_private_link_that_could_not_be_signed_carries_no_session_token()
    {
        // The host sits under the reserved .test domain and is unique per run.
        var client = new Supabase.Client($"http://supabase-{Guid.NewGuid():N}.test", "anon-key");
        await client.Auth.SignUp("ada@example.com", "correct horse");
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["CloudflareR2:ProxyUrl"] = "https://assets.example.test" })
            .Build();
        var storage = new ZalvoTo.Web.Services.CloudStorageService(client, new HttpClient(), config);
        var project = Guid.NewGuid();

        var url = await storage.GetFileUrlAsync($"assets/{project}/a.png");

        // For `assets/{project}/a.png`, the `assets/` prefix is dropped and the rest is joined to
        // the proxy base, with no query string.
        Assert.Equal($"https://assets.example.test/{project}/a.png", url);
    }
}
