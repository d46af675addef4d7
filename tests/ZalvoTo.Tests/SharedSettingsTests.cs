/*
 * Tests the settings, product profile and billing services without a browser. Task routing and
 * reasoning effort normalization are checked as pure functions. The product profile is built from
 * in-memory configuration that maps one host to a tool variant. Billing uses a JS runtime that
 * only records call names, so a test can prove that no checkout script ran.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class SharedSettingsTests
{
    [Fact]
    public void TaskRoutingOutsideCodexNormalizesTheCodexModelAndEffort()
    {
        // Outside the Codex provider the Codex fields don't carry through. The planner gets the
        // fixed model with low effort and the worker gets the Luna model with high effort, even
        // though the settings ask for MINIMAL.
        var snapshot = TaskAiRouting.Snapshot(new AiSettings
        {
            Provider = AiProvider.BYOK,
            CodexTextModel = " openai/gpt-4o-mini ",
            CodexReasoningEffort = "MINIMAL"
        });

        Assert.Equal(new TaskAiChoice("gpt-5.6-sol", "low"), snapshot.Planner);
        Assert.Equal(new TaskAiChoice(TaskAiRouting.Luna, "high"), snapshot.Worker);
        Assert.False(snapshot.Custom);
    }

    [Theory]
    [InlineData(" High ", "high")]
    [InlineData("extreme", "medium")]
    [InlineData(null, "medium")]
    public void ReasoningEffortFallsBackToMediumForUnknownLevels(string? effort, string expected)
    {
        Assert.Equal(expected, AiReasoningEffort.Normalize(effort));
    }
}

public class SharedProductProfileTests
{
    /// <summary>
    /// One host profile maps notes.example.com to the mini-tool variant titled Notes, with app
    /// chrome hidden for its tool.
    /// </summary>
    private static AppProductProfileService Build(string runtimeHost) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ProductProfile:RuntimeHost"] = runtimeHost,
            ["ProductProfile:HostProfiles:0:Hosts:0"] = "notes.example.com",
            ["ProductProfile:HostProfiles:0:VariantKey"] = "mini-tool",
            ["ProductProfile:HostProfiles:0:AppTitle"] = "Notes",
            ["ProductProfile:HostProfiles:0:MarketingTool:ToolKey"] = "browser-notepad",
            ["ProductProfile:HostProfiles:0:MarketingTool:HideAppChrome"] = "true"
        })
        .Build());

    [Fact]
    public void HostMappingSwitchesToItsVariantAndHidesChromeOnTheToolHome()
    {
        // The runtime host is given as a URL in mixed case and still matches the mapped host.
        var profile = Build("https://Notes.Example.com/");

        Assert.Equal("mini-tool", profile.VariantKey);
        Assert.Equal("Notes", profile.AppTitle);
        // Chrome is hidden only on the tool's home route, and /mindcanvas is disabled in this
        // variant.
        Assert.True(profile.ShouldHideAppChrome("/"));
        Assert.False(profile.ShouldHideAppChrome("/pricing"));
        Assert.False(profile.IsRouteEnabled("/mindcanvas"));
    }

    [Fact]
    public void OtherHostsKeepThePlatformAndTheReleaseHidesThePointBadge()
    {
        // An unmapped host falls back to the platform variant. There /pricing hides chrome,
        // /mindcanvas is enabled and the point badge stays off.
        var profile = Build("app.example.com");

        Assert.Equal("platform", profile.VariantKey);
        Assert.True(profile.ShouldHideAppChrome("/pricing"));
        Assert.True(profile.IsRouteEnabled("/mindcanvas"));
        Assert.False(profile.IsPointBadgeEnabled());
    }
}

public class SharedBillingTests
{
    /// <summary>
    /// Records every identifier. The cancellable overload forwards to the other one, so both kinds
    /// of call are counted.
    /// </summary>
    private sealed class RecordingJs : IJSRuntime
    {
        public List<string> Calls { get; } = [];

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        {
            Calls.Add(identifier);
            return ValueTask.FromResult(default(TValue)!);
        }

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
            => InvokeAsync<TValue>(identifier, args);
    }

    /// <summary>
    /// Supplies a client token and a Supabase URL on the reserved .invalid domain, which never
    /// resolves.
    /// </summary>
    private static IConfiguration Config() => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Paddle:ClientToken"] = "test_token",
            ["Supabase:Url"] = "https://project.invalid"
        })
        .Build();

    [Fact]
    public async Task CheckoutIsRefusedWhilePaidOffersAreOff()
    {
        var js = new RecordingJs();
        var config = Config();
        var pricing = new PricingService(js, config, new AppProductProfileService(config), null!);

        await pricing.InitializeAsync();
        // With paid offers off, both checkout calls must throw before any script runs, which
        // js.Calls staying empty confirms.
        await Assert.ThrowsAsync<NotSupportedException>(() => pricing.OpenCheckoutAsync("a@example.com", "user"));
        await Assert.ThrowsAsync<NotSupportedException>(() => pricing.OpenCreditTopUpCheckoutAsync("dodo_credits_5_v1", "a@example.com", "user"));
        Assert.Empty(js.Calls);
    }

    [Fact]
    public async Task BuyingPointsWithoutAReadyServiceOpensNoCheckout()
    {
        var js = new RecordingJs();
        // Empty configuration leaves the points service not ready. Refreshing therefore gives no
        // balance, and buying only sets the checkout_unavailable notice without calling JS.
        var points = new CalsaVexService(new HttpClient(new HttpClientHandler()), new ConfigurationBuilder().Build(), js);

        await points.RefreshAsync();
        await points.BuyAsync("pack_1");

        Assert.False(points.Status.Ready);
        Assert.Null(points.Status.Balance);
        Assert.Equal("checkout_unavailable", points.Notice);
        Assert.Empty(js.Calls);
    }
}
