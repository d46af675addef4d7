/*
 * Checks sign-up, sign-in and the desktop OAuth callback of the web app's auth service. Each test
 * uses a Supabase host name made unique by a new GUID, so no two tests share one. TestNavigation
 * records a navigation by setting Uri instead of leaving the page, so a redirect can be read back.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Web;
using ZalvoTo.Web.Services;

namespace ZalvoTo.Tests;

public class SupabaseAuthTests
{
    private sealed class TestNavigation : NavigationManager
    {
        public TestNavigation() => Initialize("http://127.0.0.1:5116/", "http://127.0.0.1:5116/login");
        /// <summary>
        /// The target is made absolute and stored as the current Uri, which is all a navigation
        /// does here.
        /// </summary>
        protected override void NavigateToCore(string uri, bool forceLoad) => Uri = ToAbsoluteUri(uri).ToString();
    }

    private static SupabaseAuthService Service() =>
        new(new Supabase.Client($"http://supabase-{Guid.NewGuid():N}.test", "anon-key"), new TestNavigation());

    [Fact]
    public async Task Sign_up_then_sign_in_yields_the_same_user()
    {
        var auth = Service();

        var signUp = await auth.SignUpAsync("ada@example.com", "correct horse");
        // Signing out between the two calls makes the sign-in use the password rather than the
        // session from sign-up.
        await auth.SignOutAsync();
        var signIn = await auth.SignInWithPasswordAsync("ada@example.com", "correct horse");

        Assert.True(signUp.Success, signUp.ErrorMessage);
        Assert.True(signIn.Success, signIn.ErrorMessage);
        Assert.Equal(signUp.UserId, signIn.UserId);
        Assert.Equal("ada@example.com", signIn.Email);
    }

    [Fact]
    public async Task A_wrong_password_is_refused()
    {
        var auth = Service();
        await auth.SignUpAsync("ada@example.com", "correct horse");
        await auth.SignOutAsync();

        var signIn = await auth.SignInWithPasswordAsync("ada@example.com", "wrong");

        Assert.False(signIn.Success);
    }
}

public class DesktopSignInCallbackTests
{
    [Fact]
    public async Task A_Google_sign_in_returning_to_the_loopback_canvas_signs_in_against_a_plain_http_backend()
    {
        using var ctx = new BunitContext();
        // Loose mode answers with default values any JS call that the test has not set up.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Supabase:Url"] = $"http://supabase-{Guid.NewGuid():N}.test" })
            .Build();
        WebAppServices.Add(ctx.Services, config, "http://localhost/");
        var auth = ctx.Services.GetRequiredService<IAuthService>();

        var start = await auth.SignInWithOAuthAsync("Google");
        // Navigating to the OAuth redirect URL puts that address where the callback page reads it
        // when it renders.
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(start.OAuthRedirectUrl!);
        var page = ctx.Render<DesktopSignInCallback>();

        page.WaitForAssertion(() => Assert.Contains("Signed in to VelleLin", page.Markup));
        // Once the callback page reports success, the service itself must also see a signed-in
        // user.
        Assert.True((await auth.GetCurrentUserAsync()).Success);
    }
}
