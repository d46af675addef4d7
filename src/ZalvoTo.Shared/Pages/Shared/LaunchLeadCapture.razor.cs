/*
 * Renders an email sign-up form with an interest selector and forwards each submission to
 * LaunchLeadCaptureService. SubmitAsync packages the email, the selected intent, the product key,
 * the current page path, the UI culture name and a small metadata map into one request. It then
 * shows the service's message as a status line. A single _isSubmitting flag both blocks re-entrant
 * submits and disables the input, select and button while the call is in flight. The parameters
 * only change the visible copy and the labels sent with the request, and the component carries its
 * own styles as an inline style block.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages.Shared;

public class LaunchLeadCapture : ComponentBase
{
    /// <summary>
    /// Generated per instance so that several copies of the form on one page still pair each
    /// label's for attribute with its own input. The N format gives 32 hex digits without hyphens.
    /// </summary>
    private readonly string EmailInputId = $"launch-email-{Guid.NewGuid():N}";

    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private LaunchLeadCaptureService LeadCaptureService { get; set; } = default!;

    [Parameter] public bool Compact { get; set; }
    /// <summary>
    /// Sent unchanged as ProductKey on every request.
    /// </summary>
    [Parameter] public string ProductKey { get; set; } = "vellelin";
    [Parameter] public string Eyebrow { get; set; } = "Launch list";
    [Parameter] public string Headline { get; set; } = "Get the launch notes.";
    [Parameter] public string Body { get; set; } = "Short English updates for the product launch, payment rollout, and practical workflow examples.";
    [Parameter] public string ButtonText { get; set; } = "Join list";
    /// <summary>
    /// Copied into the request metadata under source_tag so submissions from different placements
    /// can be told apart; it stays "unknown" unless the parent sets it.
    /// </summary>
    [Parameter] public string SourceTag { get; set; } = "unknown";

    /// <summary>
    /// True only while CaptureAsync is being awaited. It drives the disabled attribute of all three
    /// controls and the guard at the top of SubmitAsync.
    /// </summary>
    private bool _isSubmitting;
    private string _email = string.Empty;
    /// <summary>
    /// Starts at the first option's value so the select and the field agree before the user picks
    /// anything.
    /// </summary>
    private string _intent = "solo-builder";
    private string _message = string.Empty;
    /// <summary>
    /// Chooses the status colour: the base style after a failure, and the ok modifier only after a
    /// successful result.
    /// </summary>
    private bool _lastSubmitSucceeded;

    private string RootClass => Compact ? "launch-lead launch-lead--compact" : "launch-lead";
    private string StatusClass => _lastSubmitSucceeded ? "launch-lead__status launch-lead__status--ok" : "launch-lead__status";

    private async Task SubmitAsync()
    {
        // Drops a second submit, such as a repeated Enter, while the first request is still
        // pending, because the disabled attributes only take effect after a render.
        if (_isSubmitting)
        {
            return;
        }

        _isSubmitting = true;
        _message = string.Empty;
        // Clearing the previous outcome first makes the status line disappear during the new
        // request, because it is rendered only for non-blank messages.
        _lastSubmitSucceeded = false;

        try
        {
            // Navigation.Uri is absolute, so AbsolutePath gives only the path, without query
            // string or fragment, and Host gives the server name without the port.
            var currentUri = new Uri(Navigation.Uri);
            // Locale is the current UI culture name, for example "en-US", and is empty for the
            // invariant culture. The email is sent exactly as bound, with no checks in this
            // method.
            var result = await LeadCaptureService.CaptureAsync(new LaunchLeadCaptureRequest
            {
                Email = _email,
                ProductKey = ProductKey,
                SourcePath = currentUri.AbsolutePath,
                Intent = _intent,
                Locale = CultureInfo.CurrentUICulture.Name,
                Metadata = new Dictionary<string, object>
                {
                    ["source_tag"] = SourceTag,
                    ["host"] = currentUri.Host
                }
            });

            // Success and message come entirely from the service result. On failure the email is
            // kept so the user can correct it and resubmit.
            _lastSubmitSucceeded = result.Success;
            _message = result.Message;
            if (result.Success)
            {
                _email = string.Empty;
            }
        }
        finally
        {
            // Reset in finally so an exception from the service or from URI parsing still
            // re-enables the form. The exception itself propagates, and _message stays empty.
            _isSubmitting = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", RootClass);

        // Copy block
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "launch-lead__copy");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "launch-lead__eyebrow");
        builder.AddContent(6, Eyebrow);
        builder.CloseElement();
        builder.OpenElement(8, "h2");
        builder.AddContent(9, Headline);
        builder.CloseElement();
        builder.OpenElement(11, "p");
        builder.AddContent(12, Body);
        builder.CloseElement();
        builder.CloseElement();

        // Form
        builder.OpenElement(14, "form");
        builder.AddAttribute(15, "class", "launch-lead__form");
        // Preventing the default keeps the browser from performing a native form post, so
        // submission is handled only by SubmitAsync.
        builder.AddAttribute(16, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
        builder.AddEventPreventDefaultAttribute(17, "onsubmit", true);

        builder.OpenElement(18, "label");
        builder.AddAttribute(19, "class", "launch-lead__label");
        builder.AddAttribute(20, "for", EmailInputId);
        builder.AddContent(21, "Email");
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "launch-lead__controls");

        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "id", EmailInputId);
        builder.AddAttribute(27, "type", "email");
        builder.AddAttribute(28, "autocomplete", "email");
        builder.AddAttribute(29, "placeholder", "you@example.com");
        // Bound to the submitting flag; Blazor omits the disabled attribute entirely when the
        // value is false.
        builder.AddAttribute(30, "disabled", _isSubmitting);
        builder.AddAttribute(31, "value", BindConverter.FormatValue(_email));
        // The change binder updates _email when the field is committed, not on every keystroke.
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => _email = value, _email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(34, "select");
        builder.AddAttribute(35, "aria-label", "Launch interest");
        builder.AddAttribute(36, "disabled", _isSubmitting);
        // Together with the change binder, the value attribute keeps the select in step with
        // _intent. The option values below are what is sent as Intent.
        builder.AddAttribute(37, "value", BindConverter.FormatValue(_intent));
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => _intent = value, _intent));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(39, "option");
        builder.AddAttribute(40, "value", "solo-builder");
        builder.AddContent(41, "Solo builder");
        builder.CloseElement();
        builder.OpenElement(43, "option");
        builder.AddAttribute(44, "value", "researcher");
        builder.AddContent(45, "Researcher");
        builder.CloseElement();
        builder.OpenElement(47, "option");
        builder.AddAttribute(48, "value", "developer");
        builder.AddContent(49, "Developer");
        builder.CloseElement();
        builder.OpenElement(51, "option");
        builder.AddAttribute(52, "value", "creator");
        builder.AddContent(53, "Creator");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "submit");
        builder.AddAttribute(57, "disabled", _isSubmitting);
        builder.AddContent(58, ButtonText);
        builder.CloseElement();

        builder.CloseElement();

        // The status paragraph is rendered only when the service returned non-blank text, and role
        // status lets screen readers announce it.
        if (!string.IsNullOrWhiteSpace(_message))
        {
            builder.OpenElement(59, "p");
            builder.AddAttribute(60, "class", StatusClass);
            builder.AddAttribute(61, "role", "status");
            builder.AddContent(62, _message);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // The styles are emitted as markup inside each instance's output, after the section, so
        // every instance on a page adds its own identical style block.
        builder.AddMarkupContent(64, StyleMarkup);
    }

    /// <summary>
    /// Above 900px wide the card has two columns, copy and form, and the three form controls sit in
    /// one row. At 900px and below both grids collapse to one column, and at 720px and below the
    /// side margin and the padding shrink.
    /// </summary>
    private const string StyleMarkup = """
        <style>
            .launch-lead {
                width: min(1180px, calc(100% - 32px));
                margin: 38px auto 0;
                display: grid;
                grid-template-columns: minmax(0, 0.95fr) minmax(320px, 1.05fr);
                gap: 18px;
                align-items: center;
                border: 1px solid rgba(148, 163, 184, 0.24);
                border-radius: 24px;
                background: rgba(255, 255, 255, 0.9);
                box-shadow: 0 24px 80px rgba(15, 23, 42, 0.08);
                padding: 24px;
            }

            .launch-lead--compact {
                width: min(1140px, calc(100% - 32px));
            }

            .launch-lead__eyebrow {
                display: inline-flex;
                align-items: center;
                min-height: 30px;
                padding: 0 12px;
                border-radius: 999px;
                border: 1px solid rgba(15, 118, 110, 0.18);
                background: rgba(255, 255, 255, 0.86);
                color: #0f766e;
                font-size: 12px;
                font-weight: 800;
                letter-spacing: 0.08em;
                text-transform: uppercase;
            }

            .launch-lead h2 {
                margin: 12px 0 0;
                color: #0f172a;
                font-size: 32px;
                line-height: 1.12;
                font-weight: 900;
            }

            .launch-lead p {
                margin: 12px 0 0;
                color: #334155;
                line-height: 1.7;
            }

            .launch-lead__form {
                display: grid;
                gap: 10px;
            }

            .launch-lead__label {
                color: #475569;
                font-size: 13px;
                font-weight: 800;
            }

            .launch-lead__controls {
                display: grid;
                grid-template-columns: minmax(180px, 1fr) minmax(150px, 0.55fr) auto;
                gap: 10px;
            }

            .launch-lead input,
            .launch-lead select,
            .launch-lead button {
                min-height: 46px;
                border-radius: 12px;
                font-size: 14px;
            }

            .launch-lead input,
            .launch-lead select {
                width: 100%;
                border: 1px solid rgba(148, 163, 184, 0.42);
                background: #fff;
                color: #0f172a;
                padding: 0 12px;
            }

            .launch-lead button {
                border: 0;
                background: #0f172a;
                color: #fff;
                padding: 0 18px;
                font-weight: 850;
                cursor: pointer;
                box-shadow: 0 20px 54px rgba(15, 23, 42, 0.18);
            }

            .launch-lead button:disabled,
            .launch-lead input:disabled,
            .launch-lead select:disabled {
                opacity: 0.7;
                cursor: default;
            }

            .launch-lead__status {
                margin: 0;
                color: #b45309;
                font-size: 13px;
                font-weight: 700;
            }

            .launch-lead__status--ok {
                color: #0f766e;
            }

            @media (max-width: 900px) {
                .launch-lead,
                .launch-lead--compact {
                    grid-template-columns: 1fr;
                }

                .launch-lead__controls {
                    grid-template-columns: 1fr;
                }
            }

            @media (max-width: 720px) {
                .launch-lead,
                .launch-lead--compact {
                    width: min(100%, calc(100% - 20px));
                    padding: 18px;
                }
            }
        </style>
        """;
}
