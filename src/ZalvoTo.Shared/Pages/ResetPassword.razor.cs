/*
 * A Blazor page that lets a user choose a new password and shows either the entry form or a
 * success panel, depending on passwordResetComplete. The two inputs write into newPassword and
 * confirmPassword when their change events fire. Each re-render then recomputes the length hint,
 * the match indicator and whether the submit button is enabled. HandleSubmit checks the same rules
 * again and calls IAuthService.UpdatePasswordAsync. It then sets either the completion flag or
 * errorMessage. After success the form is replaced by a Sign In button that navigates to /login.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Pages;

/// <summary>
/// The Route attribute lets the router pick this component for the /reset-password path; no route
/// parameters or query values are read here.
/// </summary>
[Route("/reset-password")]
public class ResetPassword : ComponentBase
{
    /// <summary>
    /// Holds the first input's text, written by the change binder; starts empty, so Length is 0 and
    /// the requirement hint starts unmet.
    /// </summary>
    private string newPassword = "";
    /// <summary>
    /// Written by the second input's binder; while it stays empty, neither the match nor the
    /// mismatch indicator is drawn.
    /// </summary>
    private string confirmPassword = "";
    /// <summary>
    /// True only while UpdatePasswordAsync is awaited; it swaps the button label for a spinner and
    /// disables the button.
    /// </summary>
    private bool isLoading = false;
    private bool showPassword = false;
    /// <summary>
    /// Nothing in this component sets it back to false, so once the update succeeds the page keeps
    /// showing the success header and the Sign In button.
    /// </summary>
    private bool passwordResetComplete = false;
    /// <summary>
    /// A null or empty value hides the whole error block; HandleSubmit sets it on a validation or
    /// service failure and clears it when a request starts.
    /// </summary>
    private string? errorMessage = null;

    /// <summary>
    /// Filled by dependency injection before the first render; the default! initializer only
    /// silences the nullable warning.
    /// </summary>
    [Inject]
    private IAuthService AuthService { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Builds the markup in code; the render tree is rebuilt after every event callback on this
    /// component, so all conditional parts read the current field values.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each sequence number is a fixed constant tied to one source position, and each branch
        // uses its own numbers, so the renderer's diff can match frames between renders.
        // Renumbering or reusing them across branches can break that matching.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-container");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "auth-card");

        // Header
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "auth-header");
        // Only the header icon, title and subtitle depend on this branch; the container div opened
        // above is closed after both branches.
        if (passwordResetComplete)
        {
            builder.AddMarkupContent(6, "<div class=\"icon-container success\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M22 11.08V12a10 10 0 1 1-5.93-9.14\"></path>\n                        <polyline points=\"22 4 12 14.01 9 11.01\"></polyline></svg></div>\n                ");
            builder.AddMarkupContent(7, "<h2 class=\"auth-title\">Password Reset!</h2>\n                ");
            builder.AddMarkupContent(8, "<p class=\"auth-subtitle\">Your password has been successfully updated. You can now sign in with your new password.</p>");
        }
        else
        {
            builder.AddMarkupContent(9, "<div class=\"icon-container\"><svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><rect x=\"3\" y=\"11\" width=\"18\" height=\"11\" rx=\"2\" ry=\"2\"></rect>\n                        <path d=\"M7 11V7a5 5 0 0110 0v4\"></path></svg></div>\n                ");
            builder.AddMarkupContent(10, "<h2 class=\"auth-title\">Reset Password</h2>\n                ");
            builder.AddMarkupContent(11, "<p class=\"auth-subtitle\">Enter your new password below.</p>");
        }
        builder.CloseElement();

        // Error message
        if (!string.IsNullOrEmpty(errorMessage))
        {
            // Drawn between the header and the form, or above the Sign In button, whenever
            // errorMessage has text.
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "error-message");
            builder.AddMarkupContent(14, "<svg viewBox=\"0 0 24 24\" fill=\"currentColor\" class=\"error-icon\"><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"></path></svg>\n                ");
            builder.OpenElement(15, "span");
            // AddContent with a string emits a text node, so a service or exception message is
            // shown as literal text, not parsed as markup.
            builder.AddContent(16, errorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (passwordResetComplete)
        {
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "class", "submit-btn");
            // Creating the callback with this as receiver makes the component re-render after
            // GoToLogin runs.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToLogin));
            builder.AddMarkupContent(20, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M15 3h4a2 2 0 0 1 2 2v14a2 2 0 0 1-2 2h-4M10 17l5-5-5-5M15 12H3\"></path></svg>\n                ");
            builder.AddMarkupContent(21, "<span>Sign In</span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(22, "form");
            // HandleSubmit is async; the event callback re-renders once when the handler first
            // yields at its await and again when the task finishes. This is how the spinner
            // appears and then disappears.
            builder.AddAttribute(23, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, HandleSubmit));
            builder.AddAttribute(24, "class", "auth-form");

            // New password
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "input-group");
            builder.AddMarkupContent(27, "<label for=\"newPassword\">New Password</label>\n                    ");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "input-wrapper");
            builder.AddMarkupContent(30, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" class=\"input-icon\"><rect x=\"3\" y=\"11\" width=\"18\" height=\"11\" rx=\"2\" ry=\"2\"></rect>\n                            <path d=\"M7 11V7a5 5 0 0110 0v4\"></path></svg>\n                        ");
            builder.OpenElement(31, "input");
            // Only this input follows the show/hide toggle; the confirm input stays type password
            // whatever showPassword is.
            builder.AddAttribute(32, "type", showPassword ? "text" : "password");
            builder.AddAttribute(33, "id", "newPassword");
            builder.AddAttribute(34, "placeholder", "Enter new password");
            // The value-less overload adds required as a boolean attribute, so the browser itself
            // can block submitting while this field is empty.
            builder.AddAttribute(35, "required");
            builder.AddAttribute(36, "autofocus");
            // FormatValue, CreateBinder on onchange and SetUpdatesAttributeName together do what
            // @bind does. The field is updated when the change event fires, usually on blur, not
            // on each keystroke. The renderer is told that value is changed by that event, so it
            // keeps the DOM value in sync.
            builder.AddAttribute(37, "value", BindConverter.FormatValue(newPassword));
            builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => newPassword = value, newPassword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n                        ");
            builder.OpenElement(40, "button");
            // Type button keeps a click on the eye icon from submitting the enclosing form.
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "toggle-password");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePasswordVisibility));
            // The icon shows the state the toggle is in: the crossed eye while the text is
            // visible, the plain eye while it is masked.
            if (showPassword)
            {
                builder.AddMarkupContent(44, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M17.94 17.94A10.07 10.07 0 0112 20c-7 0-11-8-11-8a18.45 18.45 0 015.06-5.94M9.9 4.24A9.12 9.12 0 0112 4c7 0 11 8 11 8a18.5 18.5 0 01-2.16 3.19m-6.72-1.07a3 3 0 11-4.24-4.24\"></path>\n                                    <line x1=\"1\" y1=\"1\" x2=\"23\" y2=\"23\"></line></svg>");
            }
            else
            {
                builder.AddMarkupContent(45, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M1 12s4-8 11-8 11 8 11 8-4 8-11 8-11-8-11-8z\"></path>\n                                    <circle cx=\"12\" cy=\"12\" r=\"3\"></circle></svg>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\n                    ");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "password-requirements");
            builder.OpenElement(49, "div");
            // Uses the same six-character threshold as IsFormValid and HandleSubmit. For example,
            // "abcde" (5) gives class "requirement " and the circle icon, while "abcdef" (6) gives
            // "requirement met" and the check icon.
            builder.AddAttribute(50, "class", "requirement " + (newPassword.Length >= 6 ? "met" : ""));
            builder.OpenElement(51, "svg");
            builder.AddAttribute(52, "viewBox", "0 0 24 24");
            builder.AddAttribute(53, "fill", "currentColor");
            if (newPassword.Length >= 6)
            {
                builder.AddMarkupContent(54, "<path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"></path>");
            }
            else
            {
                builder.AddMarkupContent(55, "<circle cx=\"12\" cy=\"12\" r=\"4\"></circle>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n                            ");
            builder.AddMarkupContent(57, "<span>At least 6 characters</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n\n                ");

            // Confirm password
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "input-group");
            builder.AddMarkupContent(61, "<label for=\"confirmPassword\">Confirm Password</label>\n                    ");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "input-wrapper");
            builder.AddMarkupContent(64, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" class=\"input-icon\"><rect x=\"3\" y=\"11\" width=\"18\" height=\"11\" rx=\"2\" ry=\"2\"></rect>\n                            <path d=\"M7 11V7a5 5 0 0110 0v4\"></path></svg>\n                        ");
            builder.OpenElement(65, "input");
            builder.AddAttribute(66, "type", "password");
            builder.AddAttribute(67, "id", "confirmPassword");
            builder.AddAttribute(68, "placeholder", "Confirm new password");
            builder.AddAttribute(69, "required");
            builder.AddAttribute(70, "value", BindConverter.FormatValue(confirmPassword));
            builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, value => confirmPassword = value, confirmPassword));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            // String != is an ordinal, case-sensitive comparison. With newPassword "Secret1", a
            // confirmation of "secret1" shows the mismatch line and "Secret1" shows the match
            // line. An empty confirmation shows neither.
            if (!string.IsNullOrEmpty(confirmPassword) && confirmPassword != newPassword)
            {
                builder.AddMarkupContent(72, "<div class=\"password-mismatch\"><svg viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"></path></svg>\n                            <span>Passwords do not match</span></div>");
            }
            else if (!string.IsNullOrEmpty(confirmPassword) && confirmPassword == newPassword)
            {
                builder.AddMarkupContent(73, "<div class=\"password-match\"><svg viewBox=\"0 0 24 24\" fill=\"currentColor\"><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"></path></svg>\n                            <span>Passwords match</span></div>");
            }
            // Closes the confirm input-group, so the match indicator stays inside that group below
            // the input wrapper.
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n\n                ");

            // Submit button
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "type", "submit");
            builder.AddAttribute(77, "class", "submit-btn");
            // A false boolean attribute value is omitted from the element. With "abc123" in both
            // fields and no request running, the expression is false and the button is enabled.
            // Shortening either field, or starting a request, disables it.
            builder.AddAttribute(78, "disabled", !IsFormValid || isLoading);
            if (isLoading)
            {
                builder.AddMarkupContent(79, "<span class=\"spinner\"></span>\n                        ");
                builder.AddMarkupContent(80, "<span>Updating...</span>");
            }
            else
            {
                builder.AddMarkupContent(81, "<svg viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\"><path d=\"M19 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h11l5 5v11a2 2 0 0 1-2 2z\"></path>\n                            <polyline points=\"17 21 17 13 7 13 7 21\"></polyline>\n                            <polyline points=\"7 3 7 8 15 8\"></polyline></svg>\n                        ");
                builder.AddMarkupContent(82, "<span>Update Password</span>");
            }
            builder.CloseElement();
            // Closes the form; the two closes below end the card and the outer container opened at
            // the top.
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(83, "\n\n");
        // The stylesheet is emitted as a sibling after the container on every render and defines
        // all the classes used above. This includes the .requirement.met and
        // .icon-container.success variants that the conditions switch between.
        builder.AddMarkupContent(84, "<style>\n    .auth-container {\n        min-height: 100vh;\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);\n        padding: 20px;\n        font-family: 'Inter', 'Segoe UI', system-ui, sans-serif;\n    }\n\n    .auth-card {\n        background: white;\n        border-radius: 24px;\n        padding: 48px;\n        width: 100%;\n        max-width: 440px;\n        box-shadow: 0 25px 50px -12px rgba(0, 0, 0, 0.25);\n    }\n\n    .auth-header {\n        text-align: center;\n        margin-bottom: 32px;\n    }\n\n    .icon-container {\n        width: 64px;\n        height: 64px;\n        margin: 0 auto 20px;\n        background: linear-gradient(135deg, #dbeafe 0%, #bfdbfe 100%);\n        border-radius: 16px;\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        color: #2563eb;\n    }\n\n    .icon-container.success {\n        background: linear-gradient(135deg, #d1fae5 0%, #a7f3d0 100%);\n        color: #059669;\n    }\n\n    .icon-container svg {\n        width: 32px;\n        height: 32px;\n    }\n\n    .auth-title {\n        font-size: 24px;\n        font-weight: 700;\n        color: #1a1a2e;\n        margin: 0 0 8px 0;\n    }\n\n    .auth-subtitle {\n        font-size: 15px;\n        color: #6b7280;\n        margin: 0;\n        line-height: 1.5;\n    }\n\n    .error-message {\n        display: flex;\n        align-items: center;\n        gap: 10px;\n        padding: 14px 16px;\n        border-radius: 12px;\n        margin-bottom: 20px;\n        font-size: 14px;\n        background: #fef2f2;\n        color: #dc2626;\n        border: 1px solid #fecaca;\n    }\n\n    .error-icon {\n        width: 20px;\n        height: 20px;\n        flex-shrink: 0;\n    }\n\n    .auth-form {\n        display: flex;\n        flex-direction: column;\n        gap: 20px;\n    }\n\n    .input-group {\n        display: flex;\n        flex-direction: column;\n        gap: 6px;\n    }\n\n    .input-group label {\n        font-size: 14px;\n        font-weight: 500;\n        color: #374151;\n    }\n\n    .input-wrapper {\n        position: relative;\n        display: flex;\n        align-items: center;\n    }\n\n    .input-icon {\n        position: absolute;\n        left: 14px;\n        width: 20px;\n        height: 20px;\n        color: #9ca3af;\n        pointer-events: none;\n    }\n\n    .input-wrapper input {\n        width: 100%;\n        padding: 14px 48px 14px 44px;\n        border: 2px solid #e5e7eb;\n        border-radius: 12px;\n        font-size: 15px;\n        transition: border-color 0.2s, box-shadow 0.2s;\n        background: #fafafa;\n    }\n\n    .input-wrapper input:focus {\n        outline: none;\n        border-color: #667eea;\n        box-shadow: 0 0 0 4px rgba(102, 126, 234, 0.1);\n        background: white;\n    }\n\n    .input-wrapper input::placeholder {\n        color: #9ca3af;\n    }\n\n    .toggle-password {\n        position: absolute;\n        right: 12px;\n        background: none;\n        border: none;\n        cursor: pointer;\n        padding: 4px;\n        color: #9ca3af;\n        transition: color 0.2s;\n    }\n\n    .toggle-password:hover {\n        color: #667eea;\n    }\n\n    .toggle-password svg {\n        width: 20px;\n        height: 20px;\n    }\n\n    .password-requirements {\n        margin-top: 8px;\n    }\n\n    .requirement {\n        display: flex;\n        align-items: center;\n        gap: 6px;\n        font-size: 13px;\n        color: #9ca3af;\n        transition: color 0.2s;\n    }\n\n    .requirement.met {\n        color: #059669;\n    }\n\n    .requirement svg {\n        width: 14px;\n        height: 14px;\n    }\n\n    .password-mismatch, .password-match {\n        display: flex;\n        align-items: center;\n        gap: 6px;\n        font-size: 13px;\n        margin-top: 6px;\n    }\n\n    .password-mismatch {\n        color: #dc2626;\n    }\n\n    .password-match {\n        color: #059669;\n    }\n\n    .password-mismatch svg, .password-match svg {\n        width: 14px;\n        height: 14px;\n    }\n\n    .submit-btn {\n        display: flex;\n        align-items: center;\n        justify-content: center;\n        gap: 10px;\n        width: 100%;\n        padding: 16px;\n        background: linear-gradient(135deg, #667eea 0%, #764ba2 100%);\n        color: white;\n        border: none;\n        border-radius: 12px;\n        font-size: 16px;\n        font-weight: 600;\n        cursor: pointer;\n        transition: transform 0.2s, box-shadow 0.2s;\n        margin-top: 8px;\n    }\n\n    .submit-btn:hover:not(:disabled) {\n        transform: translateY(-2px);\n        box-shadow: 0 10px 20px -5px rgba(102, 126, 234, 0.4);\n    }\n\n    .submit-btn:disabled {\n        opacity: 0.7;\n        cursor: not-allowed;\n    }\n\n    .submit-btn svg {\n        width: 18px;\n        height: 18px;\n    }\n\n    .spinner {\n        width: 18px;\n        height: 18px;\n        border: 2px solid rgba(255, 255, 255, 0.3);\n        border-top-color: white;\n        border-radius: 50%;\n        animation: spin 0.8s linear infinite;\n    }\n\n    @keyframes spin {\n        to { transform: rotate(360deg); }\n    }\n\n    @media (max-width: 480px) {\n        .auth-card {\n            padding: 32px 24px;\n        }\n\n        .auth-title {\n            font-size: 22px;\n        }\n    }\n</style>");
    }

    /// <summary>
    /// Validate the password form
    /// </summary>
    private bool IsFormValid => newPassword.Length >= 6 && confirmPassword == newPassword;

    /// <summary>
    /// Toggle password visibility
    /// </summary>
    private void TogglePasswordVisibility()
    {
        // Only the first input's type and the toggle icon change on the re-render that follows
        // this click; the typed text is kept.
        showPassword = !showPassword;
    }

    /// <summary>
    /// Handle form submission
    /// </summary>
    private async Task HandleSubmit()
    {
        // Validate inputs
        if (newPassword.Length < 6)
        {
            // These checks repeat IsFormValid so that a submit reaching the handler with invalid
            // fields gets a message instead of a service call. Length is tested first, so "abc"
            // against "xyz" reports the length rule, not the mismatch.
            errorMessage = "Password must be at least 6 characters.";
            // Returning here leaves isLoading false and the service uncalled; the re-render after
            // the handler shows the message.
            return;
        }

        // Ordinal comparison, as in the indicator above, so the same pairs that show "Passwords do
        // not match" stop here.
        if (newPassword != confirmPassword)
        {
            errorMessage = "Passwords do not match.";
            return;
        }

        // Both fields are set before the await, so the render triggered when the call yields
        // already shows the spinner and the disabled button. It has also removed any earlier error
        // message.
        isLoading = true;
        errorMessage = null;

        try
        {
            // Only the new password is passed; the returned result is read for its Success flag
            // and its optional ErrorMessage.
            var result = await AuthService.UpdatePasswordAsync(newPassword);

            if (result.Success)
            {
                // The next render drops the form and shows the success header with the Sign In
                // button instead.
                passwordResetComplete = true;
            }
            else
            {
                // A failed result with a null ErrorMessage falls back to the generic retry text,
                // so the error block still appears.
                errorMessage = result.ErrorMessage ?? "Failed to update password. Please try again.";
            }
        }
        catch (Exception ex)
        {
            // Any exception from the call is caught and its Message is shown after a fixed prefix,
            // so the page keeps running and the user can submit again.
            errorMessage = "An error occurred: " + ex.Message;
        }
        finally
        {
            // The finally block runs on success, failure and exception alike, so the button never
            // stays stuck in the Updating state; after success the button is gone anyway.
            isLoading = false;
        }
    }

    /// <summary>
    /// Navigate to login page
    /// </summary>
    private void GoToLogin()
    {
        // NavigateTo with a relative path resolves against the app's base URI and goes to the
        // /login route; this is reached only from the button drawn after a successful update.
        Navigation.NavigateTo("/login");
    }
}
