/*
 * A login dialog component that signs the user in with Google through IAuthService and sends them
 * on to "/mindcanvas" once a signed-in user is known. Initialization checks for an existing
 * session and subscribes to AuthStateChanged. The first render loads a JavaScript module and binds
 * a return receiver under a per-instance lease key. Sign-in either opens the provider URL
 * externally and waits, or navigates the whole page to it. A completed external sign-in is picked
 * up by a recheck, started from script or from a button, or by the auth event, while the disposed
 * flag stops late continuations from touching the component after teardown.
 */
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Pages;

[Route("/login")]
public class Login : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// True while a Google sign-in request is in flight; it disables the Google button and the
    /// recheck button, and makes CheckReturnedSignInAsync return at once.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// Adds the slide-out class to the card during the short delay in CloseLogin before navigation.
    /// </summary>
    private bool isLeaving;
    private string? errorMessage;
    /// <summary>
    /// Set after the provider page was opened outside the app; it only changes the note text under
    /// the buttons.
    /// </summary>
    private bool waitingForBrowser;
    /// <summary>
    /// Set first in DisposeAsync and checked after each await so continuations that finish late do
    /// not render or navigate.
    /// </summary>
    private bool disposed;
    private IJSObjectReference? _desktopAuth;
    private DotNetObjectReference<Login>? _returnReceiver;
    /// <summary>
    /// A per-instance key in the 32-hex-digit "N" format, passed to bindReturn and again to
    /// unbindReturn so teardown releases the same binding that this instance created.
    /// </summary>
    private readonly string _returnLease = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Guards against overlapping rechecks and drives the recheck button's label and disabled
    /// state.
    /// </summary>
    private bool _checkingReturn;
    /// <summary>
    /// Holds the result of bindReturn; the recheck button is rendered only when it is true.
    /// </summary>
    private bool _desktopReturnAvailable;

    [Inject]
    private AppProductProfileService ProductProfileService { get; set; } = default!;

    [Inject]
    private IAuthService AuthService { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// The sequence numbers passed to the builder are constants that increase in source order,
    /// which Blazor relies on to diff renders; a new element needs a new number rather than a
    /// renumbering of existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, ProductProfileService.AppTitle);
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "auth-container");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "auth-scrim");
        // A click on the backdrop closes the dialog the same way the close button does.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLogin));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n    ");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "auth-card " + (isLeaving ? "slide-out" : ""));
        // Clicks inside the card stop here and do not bubble up to the container.
        builder.AddEventStopPropagationAttribute(12, "onclick", true);

        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "auth-close");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLogin));
        builder.AddAttribute(17, "aria-label", "Close login dialog");
        builder.AddMarkupContent(18, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M18 6 6 18\"></path>\n                <path d=\"m6 6 12 12\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n\n        ");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "auth-header");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "logo-container");
        builder.AddMarkupContent(24, "<div class=\"logo\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M12 2 2 7l10 5 10-5-10-5z\"></path>\n                        <path d=\"M2 17l10 5 10-5\"></path>\n                        <path d=\"M2 12l10 5 10-5\"></path></svg></div>\n                ");
        builder.OpenElement(25, "h1");
        builder.AddAttribute(26, "class", "app-name");
        builder.AddContent(27, ProductProfileService.BrandName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n            ");
        builder.AddMarkupContent(29, "<h2 class=\"auth-title\">Sign in with Google</h2>\n            ");
        builder.AddMarkupContent(30, "<p class=\"auth-subtitle\">Use your Google account to sync cloud projects. No password to create or remember.</p>");
        builder.CloseElement();

        // The error block appears only when errorMessage holds non-whitespace text, so setting it
        // to null or blank hides it.
        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "error-message");
            builder.AddMarkupContent(33, "<svg viewBox=\"0 0 24 24\" fill=\"currentColor\" class=\"message-icon\"><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"></path></svg>\n                ");
            builder.OpenElement(34, "span");
            builder.AddContent(35, errorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        builder.AddAttribute(38, "class", "google-signin-btn");
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignInWithGoogleAsync));
        // Blazor leaves out the disabled attribute when the value is false and writes it when
        // true.
        builder.AddAttribute(40, "disabled", isLoading);
        if (isLoading)
        {
            builder.AddMarkupContent(41, "<span class=\"spinner\"></span>\n                ");
            builder.AddMarkupContent(42, "<span>Opening Google...</span>");
        }
        else
        {
            builder.AddMarkupContent(43, "<svg viewBox=\"0 0 24 24\" class=\"google-icon\" aria-hidden=\"true\"><path fill=\"#4285F4\" d=\"M22.56 12.25c0-.78-.07-1.53-.2-2.25H12v4.26h5.92c-.26 1.37-1.04 2.53-2.21 3.31v2.77h3.57c2.08-1.92 3.28-4.74 3.28-8.09z\"></path>\n                    <path fill=\"#34A853\" d=\"M12 23c2.97 0 5.46-.98 7.28-2.66l-3.57-2.77c-.98.66-2.23 1.06-3.71 1.06-2.86 0-5.29-1.93-6.16-4.53H2.18v2.84C3.99 20.53 7.7 23 12 23z\"></path>\n                    <path fill=\"#FBBC05\" d=\"M5.84 14.09c-.22-.66-.35-1.36-.35-2.09s.13-1.43.35-2.09V7.07H2.18C1.43 8.55 1 10.22 1 12s.43 3.45 1.18 4.93l2.85-2.22.81-.62z\"></path>\n                    <path fill=\"#EA4335\" d=\"M12 5.38c1.62 0 3.06.56 4.21 1.64l3.15-3.15C17.45 2.09 14.97 1 12 1 7.7 1 3.99 3.47 2.18 7.07l3.66 2.84c.87-2.6 3.3-4.53 6.16-4.53z\"></path></svg>\n                ");
            builder.AddMarkupContent(44, "<span>Continue with Google</span>");
        }
        builder.CloseElement();

        // The recheck button appears only after the first render has bound the return receiver and
        // bindReturn reported it available.
        if (_desktopReturnAvailable)
        {
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "type", "button");
            builder.AddAttribute(47, "data-signin-recheck");
            builder.AddAttribute(48, "class", "signin-recheck");
            builder.AddAttribute(49, "disabled", _checkingReturn || isLoading);
            builder.AddAttribute(50, "title", "Check the account returned by your browser without reopening Google.");
            // The lambda passes true so a check started by the user clears and reports errors,
            // unlike a check started from script with false.
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CheckReturnedSignInAsync(true)));
            builder.AddContent(52, _checkingReturn ? "Checking sign-in…" : "I finished signing in");
            builder.CloseElement();
        }

        builder.OpenElement(53, "p");
        builder.AddAttribute(54, "class", "auth-note");
        // The note switches to the reconnect wording once the provider page has opened outside the
        // app.
        builder.AddContent(55, waitingForBrowser
            ? "Complete sign-in in your browser. VelleLin will reconnect automatically."
            : "Your local Canvas stays on this computer.");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n\n");
        // The html and body rules with :has hide page scrolling only while the auth container is
        // in the page.
        builder.AddMarkupContent(57, "<style>\n    html:has(.auth-container),\n    body:has(.auth-container) {\n        overflow: hidden;\n    }\n\n    .auth-container {\n        position: fixed;\n        inset: 0;\n        z-index: 1400;\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        padding: 28px 20px;\n        overflow: hidden;\n        font-family: 'Segoe UI', 'Noto Sans KR', system-ui, sans-serif;\n        isolation: isolate;\n        box-sizing: border-box;\n    }\n\n    .auth-scrim {\n        position: absolute;\n        inset: 0;\n        background:\n            radial-gradient(circle at 50% 0%, rgba(37, 99, 235, 0.16), transparent 42%),\n            radial-gradient(circle at 82% 72%, rgba(15, 23, 42, 0.08), transparent 36%),\n            rgba(241, 245, 249, 0.68);\n        backdrop-filter: blur(12px);\n    }\n\n    .auth-card {\n        position: relative;\n        z-index: 1;\n        width: min(100%, 440px);\n        padding: 32px;\n        border: 1px solid rgba(226, 232, 240, 0.95);\n        border-radius: 30px;\n        background: rgba(255, 255, 255, 0.97);\n        box-shadow:\n            0 30px 80px rgba(15, 23, 42, 0.18),\n            0 12px 28px rgba(15, 23, 42, 0.1);\n        transition: transform 0.24s ease, opacity 0.24s ease;\n        box-sizing: border-box;\n    }\n\n    .auth-card.slide-out {\n        transform: translateY(8px) scale(0.98);\n        opacity: 0;\n    }\n\n    .auth-close {\n        position: absolute;\n        top: 16px;\n        right: 16px;\n        width: 34px;\n        height: 34px;\n        display: inline-flex;\n        align-items: center;\n        justify-content: center;\n        border: none;\n        border-radius: 999px;\n        background: #f8fafc;\n        color: #64748b;\n        cursor: pointer;\n        transition: all 0.2s ease;\n    }\n\n    .auth-close:hover {\n        background: #e2e8f0;\n        color: #0f172a;\n        transform: scale(1.03);\n    }\n\n    .auth-close svg {\n        width: 16px;\n        height: 16px;\n    }\n\n    .auth-header {\n        text-align: center;\n        margin-bottom: 28px;\n    }\n\n    .logo-container {\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        gap: 12px;\n        margin-bottom: 20px;\n    }\n\n    .logo {\n        width: 48px;\n        height: 48px;\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        border-radius: 14px;\n        color: white;\n        background: linear-gradient(135deg, #0f172a 0%, #2563eb 100%);\n        box-shadow: 0 14px 30px rgba(37, 99, 235, 0.28);\n    }\n\n    .logo svg {\n        width: 28px;\n        height: 28px;\n    }\n\n    .app-name {\n        margin: 0;\n        font-size: 24px;\n        font-weight: 700;\n        color: #0f172a;\n    }\n\n    .auth-title {\n        margin: 0 0 10px;\n        font-size: 28px;\n        font-weight: 760;\n        letter-spacing: -0.03em;\n        color: #0f172a;\n    }\n\n    .auth-subtitle {\n        margin: 0 auto;\n        max-width: 330px;\n        font-size: 15px;\n        line-height: 1.6;\n        color: #64748b;\n    }\n\n    .error-message {\n        display: flex;\n        align-items: center;\n        gap: 10px;\n        margin-bottom: 18px;\n        padding: 14px 16px;\n        border: 1px solid #fecaca;\n        border-radius: 14px;\n        background: #fef2f2;\n        color: #dc2626;\n        font-size: 14px;\n    }\n\n    .message-icon {\n        width: 20px;\n        height: 20px;\n        flex-shrink: 0;\n    }\n\n    .google-signin-btn {\n        width: 100%;\n        min-height: 54px;\n        display: inline-flex;\n        align-items: center;\n        justify-content: center;\n        gap: 12px;\n        padding: 15px 18px;\n        border: 1px solid #dbe3ef;\n        border-radius: 16px;\n        background: #fff;\n        color: #172033;\n        font-size: 16px;\n        font-weight: 700;\n        cursor: pointer;\n        box-shadow: 0 12px 28px rgba(15, 23, 42, 0.08);\n        transition: transform 0.2s ease, border-color 0.2s ease, box-shadow 0.2s ease, background 0.2s ease;\n    }\n\n    .google-signin-btn:hover:not(:disabled) {\n        transform: translateY(-2px);\n        border-color: #b9c6d8;\n        background: #f8fafc;\n        box-shadow: 0 18px 34px rgba(15, 23, 42, 0.12);\n    }\n\n    .google-signin-btn:disabled {\n        cursor: wait;\n        opacity: 0.72;\n    }\n\n    .google-icon {\n        width: 22px;\n        height: 22px;\n        flex-shrink: 0;\n    }\n\n    .spinner {\n        width: 18px;\n        height: 18px;\n        border: 2px solid rgba(37, 99, 235, 0.25);\n        border-top-color: #2563eb;\n        border-radius: 50%;\n        animation: spin 0.8s linear infinite;\n    }\n\n    .signin-recheck {\n        display: block; margin: 16px auto 0; padding: 4px 8px;\n        border: 0; background: transparent; color: #2563eb;\n        font: inherit; font-size: 13px; cursor: pointer;\n    }\n    .signin-recheck:disabled { opacity: .6; cursor: wait; }\n\n    .auth-note {\n        margin: 18px 6px 0;\n        color: #94a3b8;\n        font-size: 12px;\n        line-height: 1.55;\n        text-align: center;\n    }\n\n    @keyframes spin {\n        to { transform: rotate(360deg); }\n    }\n\n    @media (max-width: 480px) {\n        .auth-card {\n            padding: 28px 22px 24px;\n            border-radius: 24px;\n        }\n\n        .auth-title {\n            font-size: 24px;\n        }\n\n        .auth-close {\n            top: 12px;\n            right: 12px;\n        }\n    }\n</style>");
    }

    protected override async Task OnInitializedAsync()
    {
        // The subscription is made before the session lookup is awaited, so a sign-in that
        // completes during that lookup still raises OnAuthChanged; DisposeAsync removes it.
        AuthService.AuthStateChanged += OnAuthChanged;
        try
        {
            var existing = await AuthService.GetCurrentUserAsync();
            if (existing.Success)
            {
                // replace: true keeps the login page out of the back history, so going back does
                // not return to it.
                Navigation.NavigateTo("/mindcanvas", forceLoad: false, replace: true);
            }
        }
        catch
        {
            // 인증 상태 확인 실패 시 로그인 화면을 그대로 유지합니다.
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The module import and binding run once, on the first render, and are skipped if the
        // component was already torn down.
        if (!firstRender || disposed) return;
        try
        {
            // ??= reuses a module reference that SignInWithGoogleAsync may already have imported.
            _desktopAuth ??= await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/ZalvoTo.Shared/js/auth-desktop.mjs");
            // The import can finish after disposal, and creating the receiver or binding then
            // would leave a binding that DisposeAsync already ran past.
            if (disposed) return;
            // The receiver lets the script call the JSInvokable CheckReturnedSignInAsync on this
            // instance.
            _returnReceiver = DotNetObjectReference.Create(this);
            _desktopReturnAvailable = await _desktopAuth.InvokeAsync<bool>(
                "bindReturn", _returnLease, _returnReceiver);
            // OnAfterRenderAsync does not re-render by itself, so this render shows the recheck
            // button that now depends on _desktopReturnAvailable.
            if (!disposed) StateHasChanged();
        }
        catch (JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Reachable from script through _returnReceiver and from the recheck button; only calls with
    /// requestedByUser true clear or set errorMessage, so checks from script stay silent on
    /// failure.
    /// </summary>
    [JSInvokable]
    public async Task CheckReturnedSignInAsync(bool requestedByUser)
    {
        // A call during a Google sign-in or while another check runs returns without doing
        // anything, so at most one recheck is in flight.
        if (disposed || isLoading || _checkingReturn) return;
        _checkingReturn = true;
        if (requestedByUser)
        {
            errorMessage = null;
            // Renders at once so the old error disappears and the button shows its checking label
            // before the await.
            StateHasChanged();
        }
        try
        {
            var recheck = await AuthService.RecheckSavedSignInAsync();
            if (disposed) return;
            // Success alone is not enough; a blank UserId is treated as no completed sign-in.
            if (recheck.Success && !string.IsNullOrWhiteSpace(recheck.UserId))
            {
                waitingForBrowser = false;
                Navigation.NavigateTo("/mindcanvas", forceLoad: false, replace: true);
                return;
            }
            if (requestedByUser)
            {
                // Prefers the service's own message and falls back to a fixed hint when it gives
                // none.
                errorMessage = recheck.ErrorMessage ??
                    "The app has not received a completed sign-in yet. Finish in your browser and try again.";
            }
        }
        catch
        {
            // Any exception from the recheck is caught, and a message is shown only for a user
            // request on a live component.
            if (requestedByUser && !disposed)
                errorMessage = "The account connection is delayed. Your Canvas is unchanged; please retry.";
        }
        finally
        {
            // Reset in finally so a failed or early-returning check never leaves the button stuck
            // in its checking state.
            _checkingReturn = false;
            // InvokeAsync moves the render onto the renderer's context, since this method can be
            // entered from a script callback.
            if (!disposed) await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Runs as an EventCallback, so Blazor renders when the method first yields, showing the
    /// spinner, and again when it completes after finally has reset isLoading.
    /// </summary>
    private async Task SignInWithGoogleAsync()
    {
        // Clears the state left by any earlier attempt before the new request starts.
        errorMessage = null;
        waitingForBrowser = false;
        isLoading = true;

        try
        {
            var result = await AuthService.SignInWithOAuthAsync("Google");
            var redirectUrl = result.OAuthRedirectUrl ??
                (result.Success ? result.ErrorMessage : null);
            // Leaves the provider only when the service reports success and a non-blank URL was
            // found.
            if (result.Success && !string.IsNullOrWhiteSpace(redirectUrl))
            {
                if (_desktopAuth is null)
                    _desktopAuth = await JS.InvokeAsync<IJSObjectReference>(
                        "import", "./_content/ZalvoTo.Shared/js/auth-desktop.mjs");
                // openGoogle reports whether the URL was opened outside the app; if so, the page
                // stays open and waits for the return path.
                var openedExternally = await _desktopAuth.InvokeAsync<bool>(
                    "openGoogle", redirectUrl);
                if (openedExternally)
                {
                    waitingForBrowser = true;
                    return;
                }
                // Otherwise the whole page goes to the provider URL; forceLoad makes the browser
                // load it rather than the Blazor router handling it.
                Navigation.NavigateTo(redirectUrl, forceLoad: true);
                return;
            }

            // Reached when the result failed or gave no usable URL, using the service message when
            // there is one.
            errorMessage = result.ErrorMessage ?? "Google sign-in is not available yet. Please check Supabase Auth provider settings.";
        }
        catch (Exception ex)
        {
            // Any exception, including one from the module import or openGoogle, becomes a message
            // that includes the exception text.
            errorMessage = $"Google sign-in failed: {ex.Message}";
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// May be raised outside the renderer's context, so the navigation is sent through InvokeAsync;
    /// failures and results without a UserId are ignored.
    /// </summary>
    private void OnAuthChanged(object? sender, AuthResult result)
    {
        if (!result.Success || string.IsNullOrWhiteSpace(result.UserId)) return;
        _ = InvokeAsync(() =>
        {
            // Redirects only while the current path is still /login, compared without case, so for
            // example "/LOGIN?x=1" matches but a page the user has already moved to is left alone.
            if (!disposed &&
                new Uri(Navigation.Uri).AbsolutePath.Equals("/login", StringComparison.OrdinalIgnoreCase))
            {
                Navigation.NavigateTo("/mindcanvas", forceLoad: false, replace: true);
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        // Set before any await so OnAuthChanged, the rechecks and OnAfterRenderAsync see it while
        // teardown is still running.
        disposed = true;
        AuthService.AuthStateChanged -= OnAuthChanged;
        if (_desktopAuth is not null)
        {
            try
            {
                // Unbinding with the same lease comes before the module is disposed, and both come
                // before the receiver is disposed, so the script lets go of its callback before
                // the .NET reference goes away.
                await _desktopAuth.InvokeVoidAsync("unbindReturn", _returnLease);
                await _desktopAuth.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }

        _returnReceiver?.Dispose();
    }

    /// <summary>
    /// Sets isLeaving, then yields for 140 ms; the render at that yield applies the slide-out class
    /// so the card fades before the route changes.
    /// </summary>
    private async Task CloseLogin()
    {
        isLeaving = true;
        await Task.Delay(140);
        // replace: false keeps the login page in history, unlike the redirects after a successful
        // sign-in.
        Navigation.NavigateTo("/", forceLoad: false, replace: false);
    }
}
