/*
 * Renders the forgot-password page by building its render tree by hand, and asks the injected auth
 * service to send a password reset link to the entered address. Four private fields decide what is
 * shown. BuildRenderTree reads email, isLoading, emailSent and errorMessage, and HandleSubmit
 * writes them; it runs from either the form submit or the resend button. A successful send swaps
 * the email form for a confirmation view, and a failure fills an error banner above whichever view
 * is active. Both back actions lead to the login route, and the page's CSS is emitted as inline
 * markup at the end of every render.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Pages
{
    /// <summary>
    /// Registers the component as the routable page for the forgot-password path.
    /// </summary>
    [Route("/forgot-password")]
    public class ForgotPassword : ComponentBase
    {
        /// <summary>
        /// Filled by dependency injection before the first render; HandleSubmit calls it for the
        /// reset request.
        /// </summary>
        [Inject] private IAuthService AuthService { get; set; }
        /// <summary>
        /// Used both to build the reset redirect address from the app's base URI and to navigate to
        /// the login route.
        /// </summary>
        [Inject] private NavigationManager Navigation { get; set; }

        /// <summary>
        /// Bound to the email input through onchange, so it holds the last committed value rather
        /// than each keystroke; it starts empty, so the blank-input check in HandleSubmit trips
        /// until the user types something.
        /// </summary>
        private string email = "";
        /// <summary>
        /// True only while the reset request is awaited; it disables the submit and resend buttons
        /// and swaps the submit label for a spinner.
        /// </summary>
        private bool isLoading;
        /// <summary>
        /// Selects the confirmation view over the form; nothing in this class sets it back to
        /// false, so after one successful send the form stays hidden for the component's lifetime.
        /// </summary>
        private bool emailSent;
        /// <summary>
        /// Null or empty hides the error banner; any other text is shown inside it.
        /// </summary>
        private string errorMessage = null;

        /// <summary>
        /// Each numeric first argument is a sequence number that Blazor's diffing uses to match
        /// frames between renders, so each call site keeps its own fixed literal; reusing or
        /// reordering them makes the diff misidentify elements. Every OpenElement must be matched
        /// by a CloseElement within the same branch, or the nesting of later elements shifts.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "auth-container");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "auth-card");

            // Header with back button, icon and titles
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "auth-header");
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "back-btn");
            // GoBack sends the user to the login route.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
            builder.AddMarkupContent(9, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M19 12H5M12 19l-7-7 7-7\"></path></svg>");
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n            ");
            builder.AddMarkupContent(11, "<div class=\"icon-container\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><circle cx=\"12\" cy=\"12\" r=\"4\"></circle>\n                    <path d=\"M12 2v2M12 20v2M4.93 4.93l1.41 1.41M17.66 17.66l1.41 1.41M2 12h2M20 12h2M6.34 17.66l-1.41 1.41M19.07 4.93l-1.41 1.41\"></path></svg></div>\n            ");
            builder.AddMarkupContent(12, "<h2 class=\"auth-title\">Forgot Password?</h2>\n            ");
            builder.AddMarkupContent(13, "<p class=\"auth-subtitle\">No worries! Enter your email and we'll send you a reset link.</p>");
            builder.CloseElement();

            // Checked before the view choice, so a message appears above either the form or the
            // confirmation, for example when a resend from the confirmation view fails.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "error-message");
                builder.AddMarkupContent(16, "<svg viewBox=\"0 0 24 24\" fill=\"currentColor\" class=\"error-icon\"><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"></path></svg>\n                ");
                builder.OpenElement(17, "span");
                builder.AddContent(18, errorMessage);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (emailSent)
            {
                // Confirmation after the reset link was sent
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "success-container");
                builder.AddMarkupContent(21, "<div class=\"success-icon-large\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M22 11.08V12a10 10 0 1 1-5.93-9.14\"></path>\n                        <polyline points=\"22 4 12 14.01 9 11.01\"></polyline></svg></div>\n                ");
                builder.AddMarkupContent(22, "<h3 class=\"success-title\">Check your email</h3>\n                ");

                builder.OpenElement(23, "p");
                builder.AddAttribute(24, "class", "success-text");
                builder.AddMarkupContent(25, "\n                    We've sent a password reset link to<br>\n                    ");
                builder.OpenElement(26, "strong");
                // Echoes the stored address the request was made for; AddContent writes it as
                // text, so its characters are not parsed as markup.
                builder.AddContent(27, email);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(28, "\n                ");

                builder.OpenElement(29, "p");
                builder.AddAttribute(30, "class", "success-note");
                builder.AddMarkupContent(31, "\n                    Didn't receive the email? Check your spam folder or \n                    ");
                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "type", "button");
                builder.AddAttribute(34, "class", "resend-link");
                // Resend reruns HandleSubmit with the stored email, since no input is rendered in
                // this view; emailSent is already true, so a failed resend leaves the confirmation
                // in place and only adds the error banner above it.
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSubmit));
                // When false, Blazor omits the disabled attribute entirely; when true it renders
                // it, blocking a second request while one is in flight.
                builder.AddAttribute(36, "disabled", isLoading);
                builder.AddContent(37, "try again");
                builder.CloseElement();
                builder.AddMarkupContent(38, ".\n                ");
                builder.CloseElement();
                builder.AddMarkupContent(39, "\n                ");

                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "class", "submit-btn secondary");
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
                builder.AddMarkupContent(43, "\n                    Back to Sign In\n                ");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Email entry form
                builder.OpenElement(44, "form");
                // Submitting the form, by the button or by Enter in the field, runs HandleSubmit.
                builder.AddAttribute(45, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSubmit));
                builder.AddAttribute(46, "class", "auth-form");

                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "input-group");
                builder.AddMarkupContent(49, "<label for=\"email\">Email Address</label>\n                    ");
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "input-wrapper");
                builder.AddMarkupContent(52, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" class=\"input-icon\"><path d=\"M4 4h16c1.1 0 2 .9 2 2v12c0 1.1-.9 2-2 2H4c-1.1 0-2-.9-2-2V6c0-1.1.9-2 2-2z\"></path>\n                            <polyline points=\"22,6 12,13 2,6\"></polyline></svg>\n                        ");
                builder.OpenElement(53, "input");
                builder.AddAttribute(54, "type", "email");
                builder.AddAttribute(55, "id", "email");
                builder.AddAttribute(56, "placeholder", "Enter your email");
                // This overload adds the attribute with no value, so the browser's required and
                // email-type checks run before the submit event reaches HandleSubmit.
                builder.AddAttribute(57, "required");
                builder.AddAttribute(58, "autofocus");
                // FormatValue turns the field into the attribute string; together with the binder
                // and SetUpdatesAttributeName below, this is the expanded form of two-way binding
                // on value.
                builder.AddAttribute(59, "value", BindConverter.FormatValue(email));
                // On the change event the binder writes the input's committed text back into
                // email, which the next render then formats into value again.
                builder.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, value => email = value, email));
                // Tells the renderer that this onchange handler updates value, so it keeps its
                // record of the attribute in step with what the browser already shows instead of
                // treating the DOM value as stale.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(61, "\n\n                ");

                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "type", "submit");
                builder.AddAttribute(64, "class", "submit-btn");
                builder.AddAttribute(65, "disabled", isLoading);
                // The label is chosen per render; the spinner appears during the request because
                // ComponentBase re-renders once the handler's synchronous part, which sets
                // isLoading, yields at its first await.
                if (isLoading)
                {
                    builder.AddMarkupContent(66, "<span class=\"spinner\"></span>\n                        ");
                    builder.AddMarkupContent(67, "<span>Sending...</span>");
                }
                else
                {
                    builder.AddMarkupContent(68, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M22 2L11 13M22 2l-7 20-4-9-9-4 20-7z\"></path></svg>\n                        ");
                    builder.AddMarkupContent(69, "<span>Send Reset Link</span>");
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddMarkupContent(70, "<div class=\"auth-footer\"><span>Remember your password?</span>\n            <a href=\"/login\">Sign In</a></div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(71, "\n\n");
            // Emitted as raw markup after the card on every render, so the style block is part of
            // this component's own output.
            builder.AddMarkupContent(72, Styles);
        }

        /// <summary>
        /// A blank or whitespace-only email sets the prompt and returns with isLoading untouched.
        /// Otherwise the banner is cleared, isLoading is set, the call is awaited, and the outcome
        /// sets either emailSent or errorMessage. ComponentBase re-renders after the synchronous
        /// part and again when the task completes, so the user sees the spinner first and the
        /// result second.
        /// </summary>
        private async Task HandleSubmit()
        {
            // Guards both entry points; the resend button sits outside any form, so no browser
            // validation runs before it.
            if (string.IsNullOrWhiteSpace(email))
            {
                errorMessage = "Please enter your email address.";
                return;
            }

            isLoading = true;
            // Clearing here hides a banner left from an earlier attempt while the new request
            // runs.
            errorMessage = null;

            try
            {
                // BaseUri ends with a slash, so appending the bare segment lands under the app's
                // base path; a base of /app/ gives /app/reset-password. The result is passed as
                // the second argument of the reset call.
                var redirectUrl = Navigation.BaseUri + "reset-password";
                var result = await AuthService.ResetPasswordForEmailAsync(email, redirectUrl);

                if (result.Success)
                {
                    emailSent = true;
                }
                else
                {
                    // A null message from the service falls back to the generic text.
                    errorMessage = result.ErrorMessage ?? "Failed to send reset email. Please try again.";
                }
            }
            catch (Exception ex)
            {
                // Any exception from building the address or from the call becomes a banner
                // message instead of escaping the handler, with the exception's own message shown
                // to the user.
                errorMessage = "An error occurred: " + ex.Message;
            }
            finally
            {
                // Runs after success, failure and exception alike, so the buttons are re-enabled
                // once each attempt ends.
                isLoading = false;
            }
        }

        private void GoBack()
        {
            // Same destination as the footer's Sign In link, reached here through the navigation
            // manager instead of an anchor.
            Navigation.NavigateTo("/login");
        }

        /// <summary>
        /// A constant raw string emitted by BuildRenderTree as markup; its class names must match
        /// those set in the render tree, such as auth-card, submit-btn, resend-link and spinner, or
        /// the elements lose their styling.
        /// </summary>
        private const string Styles = @"<style>
    .auth-container {
        min-height: 100vh;
        display: flex;
        align-items: center;
        justify-content: center;
        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
        padding: 20px;
        font-family: 'Inter', 'Segoe UI', system-ui, sans-serif;
    }

    .auth-card {
        background: white;
        border-radius: 24px;
        padding: 48px;
        width: 100%;
        max-width: 440px;
        box-shadow: 0 25px 50px -12px rgba(0, 0, 0, 0.25);
        position: relative;
    }

    .back-btn {
        position: absolute;
        top: 24px;
        left: 24px;
        background: none;
        border: none;
        cursor: pointer;
        color: #6b7280;
        padding: 8px;
        border-radius: 8px;
        transition: all 0.2s;
    }

    .back-btn:hover {
        background: #f3f4f6;
        color: #374151;
    }

    .back-btn svg {
        width: 20px;
        height: 20px;
    }

    .auth-header {
        text-align: center;
        margin-bottom: 32px;
    }

    .icon-container {
        width: 64px;
        height: 64px;
        margin: 0 auto 20px;
        background: linear-gradient(135deg, #fef3c7 0%, #fde68a 100%);
        border-radius: 16px;
        display: flex;
        align-items: center;
        justify-content: center;
        color: #d97706;
    }

    .icon-container svg {
        width: 32px;
        height: 32px;
    }

    .auth-title {
        font-size: 24px;
        font-weight: 700;
        color: #1a1a2e;
        margin: 0 0 8px 0;
    }

    .auth-subtitle {
        font-size: 15px;
        color: #6b7280;
        margin: 0;
        line-height: 1.5;
    }

    .error-message {
        display: flex;
        align-items: center;
        gap: 10px;
        padding: 14px 16px;
        border-radius: 12px;
        margin-bottom: 20px;
        font-size: 14px;
        background: #fef2f2;
        color: #dc2626;
        border: 1px solid #fecaca;
    }

    .error-icon {
        width: 20px;
        height: 20px;
        flex-shrink: 0;
    }

    .success-container {
        text-align: center;
        padding: 20px 0;
    }

    .success-icon-large {
        width: 80px;
        height: 80px;
        margin: 0 auto 24px;
        background: linear-gradient(135deg, #d1fae5 0%, #a7f3d0 100%);
        border-radius: 50%;
        display: flex;
        align-items: center;
        justify-content: center;
        color: #059669;
    }

    .success-icon-large svg {
        width: 40px;
        height: 40px;
    }

    .success-title {
        font-size: 20px;
        font-weight: 700;
        color: #1a1a2e;
        margin: 0 0 12px 0;
    }

    .success-text {
        font-size: 15px;
        color: #6b7280;
        margin: 0 0 16px 0;
        line-height: 1.6;
    }

    .success-text strong {
        color: #374151;
    }

    .success-note {
        font-size: 14px;
        color: #9ca3af;
        margin: 0 0 24px 0;
    }

    .resend-link {
        background: none;
        border: none;
        color: #667eea;
        cursor: pointer;
        font-size: 14px;
        text-decoration: underline;
    }

    .resend-link:hover {
        color: #764ba2;
    }

    .resend-link:disabled {
        opacity: 0.5;
        cursor: not-allowed;
    }

    .auth-form {
        display: flex;
        flex-direction: column;
        gap: 20px;
    }

    .input-group {
        display: flex;
        flex-direction: column;
        gap: 6px;
    }

    .input-group label {
        font-size: 14px;
        font-weight: 500;
        color: #374151;
    }

    .input-wrapper {
        position: relative;
        display: flex;
        align-items: center;
    }

    .input-icon {
        position: absolute;
        left: 14px;
        width: 20px;
        height: 20px;
        color: #9ca3af;
        pointer-events: none;
    }

    .input-wrapper input {
        width: 100%;
        padding: 14px 16px 14px 44px;
        border: 2px solid #e5e7eb;
        border-radius: 12px;
        font-size: 15px;
        transition: border-color 0.2s, box-shadow 0.2s;
        background: #fafafa;
    }

    .input-wrapper input:focus {
        outline: none;
        border-color: #667eea;
        box-shadow: 0 0 0 4px rgba(102, 126, 234, 0.1);
        background: white;
    }

    .input-wrapper input::placeholder {
        color: #9ca3af;
    }

    .submit-btn {
        display: flex;
        align-items: center;
        justify-content: center;
        gap: 10px;
        width: 100%;
        padding: 16px;
        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);
        color: white;
        border: none;
        border-radius: 12px;
        font-size: 16px;
        font-weight: 600;
        cursor: pointer;
        transition: transform 0.2s, box-shadow 0.2s;
        margin-top: 8px;
    }

    .submit-btn:hover:not(:disabled) {
        transform: translateY(-2px);
        box-shadow: 0 10px 20px -5px rgba(102, 126, 234, 0.4);
    }

    .submit-btn:disabled {
        opacity: 0.7;
        cursor: not-allowed;
    }

    .submit-btn.secondary {
        background: white;
        color: #667eea;
        border: 2px solid #667eea;
    }

    .submit-btn.secondary:hover:not(:disabled) {
        background: #f5f3ff;
    }

    .submit-btn svg {
        width: 18px;
        height: 18px;
    }

    .spinner {
        width: 18px;
        height: 18px;
        border: 2px solid rgba(255, 255, 255, 0.3);
        border-top-color: white;
        border-radius: 50%;
        animation: spin 0.8s linear infinite;
    }

    @keyframes spin {
        to { transform: rotate(360deg); }
    }

    .auth-footer {
        display: flex;
        align-items: center;
        justify-content: center;
        gap: 6px;
        margin-top: 28px;
        font-size: 14px;
        color: #6b7280;
    }

    .auth-footer a {
        color: #667eea;
        font-weight: 600;
        text-decoration: none;
        transition: color 0.2s;
    }

    .auth-footer a:hover {
        color: #764ba2;
        text-decoration: underline;
    }

    @media (max-width: 480px) {
        .auth-card {
            padding: 32px 24px;
        }

        .auth-title {
            font-size: 22px;
        }
    }
</style>";
    }
}
