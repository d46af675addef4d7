/*
 * Renders pages with bUnit against hand-built services: the login page's Google button, the tools
 * directory built from product profile configuration, the root redirect to a profile home route,
 * and the execution mode page running an IR program through a Concept agent. Each test drives the
 * page as a user would, then reads the markup or the navigation URI, waiting wherever the page
 * updates asynchronously.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Agents;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Core.Services.ConceptRuntime;
using ZalvoTo.Kernel.Registry;
using ZalvoTo.Shared.Pages;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Tests;

public class SharedPagesTests
{
    /// <summary>
    /// Builds an in-memory configuration; with no values, every setting is absent.
    /// </summary>
    private static IConfiguration Config(Dictionary<string, string?>? values = null) =>
        new ConfigurationBuilder().AddInMemoryCollection(values ?? new()).Build();

    [Fact]
    public void LoginSignInButtonAsksTheAuthServiceForGoogleAndShowsItsError()
    {
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var auth = new RecordingAuthService();
        ctx.Services.AddSingleton<IAuthService>(auth);
        ctx.Services.AddSingleton(new AppProductProfileService(Config()));

        var cut = ctx.Render<Login>();
        var button = cut.Find("button.google-signin-btn");
        Assert.Contains("Continue with Google", button.TextContent);

        // The click must reach SignInWithOAuthAsync with "Google" and then render the error
        // message returned by the stub.
        button.Click();

        Assert.Equal(new[] { "Google" }, auth.OAuthProviders);
        cut.WaitForAssertion(() => Assert.Contains("Google provider is off", cut.Markup));
    }

    [Fact]
    public void ToolsListsTheProfileDirectoryEntriesItGroupsAndDropsOthers()
    {
        using var ctx = new BunitContext();
        // Three host profiles enable a marketing tool. The third has the key unlisted-tool and no
        // PublicUrl, and it must not appear as a card.
        ctx.Services.AddSingleton(new AppProductProfileService(Config(new()
        {
            ["ProductProfile:HostProfiles:0:MarketingTool:Enabled"] = "true",
            ["ProductProfile:HostProfiles:0:MarketingTool:ToolKey"] = "markdown-viewer",
            ["ProductProfile:HostProfiles:0:MarketingTool:HeroTitle"] = "Markdown Viewer",
            ["ProductProfile:HostProfiles:0:MarketingTool:PublicUrl"] = "https://md.example/",
            ["ProductProfile:HostProfiles:1:MarketingTool:Enabled"] = "true",
            ["ProductProfile:HostProfiles:1:MarketingTool:ToolKey"] = "browser-notepad",
            ["ProductProfile:HostProfiles:1:MarketingTool:HeroTitle"] = "Browser Notepad",
            ["ProductProfile:HostProfiles:1:MarketingTool:PublicUrl"] = "https://notes.example/",
            ["ProductProfile:HostProfiles:2:MarketingTool:Enabled"] = "true",
            ["ProductProfile:HostProfiles:2:MarketingTool:ToolKey"] = "unlisted-tool",
            ["ProductProfile:HostProfiles:2:MarketingTool:HeroTitle"] = "Unlisted Tool"
        })));

        var cut = ctx.Render<Tools>();

        var cards = cut.FindAll("article.tools-directory-card");
        Assert.Equal(2, cards.Count);
        // Each card links its h3 title to that profile's PublicUrl.
        Assert.Contains(cards, card => card.QuerySelector("h3")!.TextContent == "Markdown Viewer"
            && card.QuerySelector("a")!.GetAttribute("href") == "https://md.example/");
        Assert.Contains(cards, card => card.QuerySelector("h3")!.TextContent == "Browser Notepad");
        Assert.DoesNotContain("Unlisted Tool", cut.Markup);
    }

    [Fact]
    public void RootReachedFromAnotherCanvasRouteRedirectsToTheProfileHome()
    {
        using var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddSingleton(new AppProductProfileService(Config(new()
        {
            ["ProductProfile:MarketingTool:Enabled"] = "true",
            ["ProductProfile:MarketingTool:HomeRoute"] = "/mindcanvas"
        })));
        var navigation = ctx.Services.GetRequiredService<NavigationManager>();
        // The test starts on another canvas route and then navigates to the root, which must send
        // the placeholder page on to the configured HomeRoute.
        navigation.NavigateTo("/mindmap");
        var cut = ctx.Render<MindCanvasPlaceholder>();

        navigation.NavigateTo("/");

        cut.WaitForAssertion(() => Assert.Equal("/mindcanvas", new Uri(navigation.Uri).AbsolutePath));
    }

    [Fact]
    public void ExecutionModeTestRunsAnIrProgramThroughTheAgentAndShowsTheResult()
    {
        // Registers the kernel operations in the registry that the Concept agent is created from.
        KernelRegistry.RegisterAll(ConceptKernel.Registry);
        // Ids are the 64-bit hex form of small integers: 1 and 2 for the literals and 8 for the
        // destination slot.
        static string S(int n) => ConceptId.ToHex64((ulong)n);
        // The $$ raw string keeps single braces as literal JSON and interpolates only double
        // braces. The program adds the literals 2 and 3 into slot 8 and returns.
        var ir = $$"""
        {"literals":[{"id":"{{S(1)}}","type":"int","value":2},{"id":"{{S(2)}}","type":"int","value":3}],
         "instructions":[
          {"op":"CALL","target":"$ZalvoTo.Kernel.Add(System.Int64,System.Int64)","args":["{{S(1)}}","{{S(2)}}"],"dstSlot":"{{S(8)}}"},
          {"op":"RETURN"}]}
        """;

        using var ctx = new BunitContext();
        ctx.Services.AddSingleton(Config());
        ctx.Services.AddSingleton(AgentFactory.Create("Concept", ConceptKernel.Registry));

        var cut = ctx.Render<ExecutionModeTest>();
        cut.Find("textarea").Change(ir);
        // The first button runs the program, and the pre element must end up showing 5.
        cut.FindAll("button")[0].Click();

        cut.WaitForAssertion(() => Assert.Equal("5", cut.Find("pre").TextContent.Trim()));
    }

    /// <summary>
    /// Records each OAuth provider and always fails with a fixed message. Members the tests must
    /// not reach throw NotSupportedException, so an unexpected call fails the test.
    /// </summary>
    private sealed class RecordingAuthService : IAuthService
    {
        public List<string> OAuthProviders { get; } = new();

        /// <summary>
        /// The empty accessors drop every subscription, so the page never receives an auth change.
        /// </summary>
        public event EventHandler<AuthResult>? AuthStateChanged { add { } remove { } }

        public Task<AuthResult> SignInWithOAuthAsync(string provider)
        {
            OAuthProviders.Add(provider);
            return Task.FromResult(new AuthResult { Success = false, ErrorMessage = "Google provider is off" });
        }

        public Task<AuthResult> GetCurrentUserAsync() => Task.FromResult(new AuthResult { Success = false });
        public Task<AuthResult> SignUpAsync(string email, string password) => throw new NotSupportedException();
        public Task<AuthResult> SignInWithPasswordAsync(string email, string password) => throw new NotSupportedException();
        public Task<AuthResult> SignOutAsync() => throw new NotSupportedException();
        public Task<AuthResult> ResetPasswordForEmailAsync(string email, string redirectTo = null!) => throw new NotSupportedException();
        public Task<AuthResult> UpdatePasswordAsync(string newPassword) => throw new NotSupportedException();
        public Task<bool> IsAuthenticatedAsync() => Task.FromResult(false);
        public Task<string> GetAccessTokenAsync() => Task.FromResult(string.Empty);
    }
}
