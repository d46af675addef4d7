/*
 * Renders a popup dialog for choosing an image provider, an optional personal API key and image
 * options, and reports the chosen values to the parent only when Apply passes validation. The
 * button's click handler copies the parameters into a private draft and sets a flag. The render
 * pass that follows then loads a JavaScript module and opens the dialog next to the button. Edits
 * change only the draft, the pending key and the forget flag. Apply sends them as a Change through
 * the Applied callback, while Cancel and closing the dialog discard the pending key, the forget
 * flag and any error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Core.Interfaces;
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Disposal is asynchronous because the dialog is closed and the imported JavaScript module is
/// released through JS interop calls.
/// </summary>
public class ImageGenerationSettings : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The array order sets the order of the quality options. Level turns each entry into a
    /// localized label.
    /// </summary>
    private static readonly string[] Qualities = { "auto", "low", "medium", "high", "xhigh", "max" };
    private static readonly string[] Complexities = { "low", "medium", "high" };
    private ElementReference _anchor;
    private ElementReference _dialog;
    private IJSObjectReference? _js;
    /// <summary>
    /// Working copy of the provider choice ("api" when true, "codex" when false). It is taken from
    /// Personal when the dialog opens, so switching providers inside the dialog leaves the
    /// parameter untouched until Apply.
    /// </summary>
    private bool _personal;
    /// <summary>
    /// Bound to the "Clear session key" checkbox and sent as Change.ForgetKey. ClearDraft resets it
    /// to false.
    /// </summary>
    private bool _forgetKey;
    /// <summary>
    /// Set by OpenAsync and consumed by the next OnAfterRenderAsync, so the dialog is shown only
    /// after a render has captured the element references.
    /// </summary>
    private bool _show;
    /// <summary>
    /// Options being edited. OpenAsync and ChangeProvider replace it with CodexOptions or
    /// PersonalOptions, so this initial value never reaches Applied.
    /// </summary>
    private OpenAiImageOptions _draft = new("", "auto", "high", "png", "auto", 9, 200);
    /// <summary>
    /// Key typed in the password box. It is trimmed and checked only in ApplyAsync, and ClearDraft
    /// empties it on close, cancel or provider change.
    /// </summary>
    private string _pendingKey = "";
    /// <summary>
    /// A non-empty value renders as an alert paragraph. Only ApplyAsync sets it, and ClearDraft
    /// empties it.
    /// </summary>
    private string _error = "";

    /// <summary>
    /// Provider selected when the dialog opens: true starts from PersonalOptions with the "api"
    /// choice.
    /// </summary>
    [Parameter] public bool Personal { get; set; }
    [Parameter] public bool PersonalAvailable { get; set; } = true;
    /// <summary>
    /// When true, the key box shows a placeholder saying a key was entered and the "Clear session
    /// key" checkbox appears.
    /// </summary>
    [Parameter] public bool HasSessionKey { get; set; }
    [Parameter] public bool Korean { get; set; }
    /// <summary>
    /// Receives the provider, options, trimmed key and forget flag after ApplyAsync validation
    /// succeeds.
    /// </summary>
    [Parameter] public EventCallback<Change> Applied { get; set; }
    [Parameter] public EventCallback ResetProvider { get; set; }
    /// <summary>
    /// Starting options for the Codex provider. Its empty first value matches the "Codex default"
    /// option, which has an empty value.
    /// </summary>
    [Parameter] public OpenAiImageOptions CodexOptions { get; set; } = new("", "auto", "high", "png", "auto",
        9, 200);
    [Parameter] public OpenAiImageOptions PersonalOptions { get; set; } = new("gpt-image-2.6-sunburst", "auto", "high", "png", "auto",
        9, 200);
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// GIF output changes the form: it locks Size to "auto", shows the frame inputs and applies the
    /// frame range checks in ApplyAsync.
    /// </summary>
    private bool Gif => _draft.OutputFormat == "gif";

    /// <summary>
    /// Builds the trigger button and the dialog. The dialog body is either a notice with a
    /// reset-provider button, when PersonalAvailable is false, or the full settings form.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "class", "image-settings-trigger");
        __builder.AddAttribute(3, "data-image-settings-open");
        __builder.AddAttribute(4, "aria-haspopup", "dialog");
        // OpenAsync only prepares state. Opening the dialog itself happens in OnAfterRenderAsync
        // after this event's re-render.
        __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
        __builder.AddAttribute(6, "b-owllqoac83");
        // The button and dialog references captured here are what the JS module receives to place
        // and show the popup.
        __builder.AddElementReferenceCapture(7, value => _anchor = value);
        __builder.AddContent(8, L("Image settings", "이미지 설정"));
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n");
        __builder.OpenElement(10, "dialog");
        __builder.AddAttribute(11, "class", "image-settings-popup");
        __builder.AddAttribute(12, "data-image-settings-popup");
        __builder.AddAttribute(13, "aria-label", L("Image settings", "이미지 설정"));
        // Closing the dialog by any route, including keyboard dismissal handled by the browser,
        // drops the pending key, forget flag and error. The draft options are reloaded on the next
        // open.
        __builder.AddAttribute(14, "onclose", EventCallback.Factory.Create<EventArgs>(this, ClearDraft));
        __builder.AddAttribute(15, "b-owllqoac83");
        __builder.AddElementReferenceCapture(16, value => _dialog = value);
        __builder.OpenElement(17, "section");
        __builder.AddAttribute(18, "b-owllqoac83");
        __builder.OpenElement(19, "h3");
        __builder.AddAttribute(20, "b-owllqoac83");
        __builder.AddContent(21, L("Image settings", "이미지 설정"));
        __builder.CloseElement();
        // Without personal access, the dialog offers only Cancel or a switch back to the default
        // provider through ResetProviderAsync.
        if (!PersonalAvailable)
        {
            __builder.OpenElement(22, "p");
            __builder.AddAttribute(23, "b-owllqoac83");
            __builder.AddContent(24, L("Personal OpenAI Images is available in the desktop app. Use the default image provider on this page.", "개인 OpenAI 이미지는 데스크톱 앱에서 사용할 수 있습니다. 이 페이지에서는 기본 이미지 공급자로 바꿀 수 있습니다."));
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\n            ");
            __builder.OpenElement(26, "footer");
            __builder.AddAttribute(27, "b-owllqoac83");
            __builder.OpenElement(28, "button");
            __builder.AddAttribute(29, "type", "button");
            __builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            __builder.AddAttribute(31, "b-owllqoac83");
            __builder.AddContent(32, L("Cancel", "취소"));
            __builder.CloseElement();
            __builder.AddMarkupContent(33, "\n                ");
            __builder.OpenElement(34, "button");
            __builder.AddAttribute(35, "type", "button");
            __builder.AddAttribute(36, "data-image-settings-reset-provider");
            __builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetProviderAsync));
            __builder.AddAttribute(38, "b-owllqoac83");
            __builder.AddContent(39, L("Use default image provider", "기본 이미지 공급자 사용"));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(40, "label");
            __builder.AddAttribute(41, "b-owllqoac83");
            __builder.AddContent(42, L("Image provider", "이미지 공급자"));
            __builder.AddMarkupContent(43, "\n            ");
            __builder.OpenElement(44, "select");
            // Reflects the working copy _personal, not the Personal parameter.
            __builder.AddAttribute(45, "value", _personal ? "api" : "codex");
            __builder.AddAttribute(46, "data-image-provider");
            // Switching provider reloads the draft from that provider's options and clears any
            // typed key, so edits made under the other provider are dropped.
            __builder.AddAttribute(47, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeProvider));
            __builder.AddAttribute(48, "b-owllqoac83");
            __builder.OpenElement(49, "option");
            __builder.AddAttribute(50, "value", "codex");
            __builder.AddAttribute(51, "b-owllqoac83");
            __builder.AddContent(52, L("Codex subscription", "Codex 구독"));
            __builder.CloseElement();
            __builder.AddMarkupContent(53, "\n                ");
            __builder.OpenElement(54, "option");
            __builder.AddAttribute(55, "value", "api");
            __builder.AddAttribute(56, "b-owllqoac83");
            __builder.AddContent(57, L("Personal OpenAI Images API", "개인 OpenAI Images API"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // The key field and billing notice appear only for the personal provider. The Codex
            // provider gets an explanatory note instead.
            if (_personal)
            {
                __builder.OpenElement(58, "label");
                __builder.AddAttribute(59, "b-owllqoac83");
                __builder.AddContent(60, L("Personal API key", "개인 API 키"));
                __builder.AddMarkupContent(61, "\n                ");
                __builder.OpenElement(62, "input");
                __builder.AddAttribute(63, "type", "password");
                // Rebinding the value on each render keeps the box in step with _pendingKey, so
                // clearing it in ClearDraft also empties the visible field.
                __builder.AddAttribute(64, "value", _pendingKey);
                __builder.AddAttribute(65, "autocomplete", "off");
                __builder.AddAttribute(66, "maxlength", "256");
                __builder.AddAttribute(67, "spellcheck", "false");
                __builder.AddAttribute(68, "placeholder", HasSessionKey ? L("Key entered for this session", "이 세션에 입력한 키 있음") : "sk-…");
                // Updates on every keystroke, so Apply sees the latest text without waiting for
                // the input to lose focus.
                __builder.AddAttribute(69, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _pendingKey = e.Value?.ToString() ?? string.Empty; }));
                __builder.AddAttribute(70, "b-owllqoac83");
                __builder.CloseElement();
                __builder.CloseElement();
                // The checkbox is offered only when a key already exists for this session.
                if (HasSessionKey)
                {
                    __builder.OpenElement(71, "label");
                    __builder.AddAttribute(72, "class", "image-settings-check");
                    __builder.AddAttribute(73, "b-owllqoac83");
                    __builder.OpenElement(74, "input");
                    __builder.AddAttribute(75, "type", "checkbox");
                    __builder.AddAttribute(76, "checked", BindConverter.FormatValue(_forgetKey));
                    // Two-way binding: the checkbox change writes _forgetKey, and the checked
                    // attribute above reads it back.
                    __builder.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, value => _forgetKey = value, _forgetKey));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.AddAttribute(78, "b-owllqoac83");
                    __builder.CloseElement();
                    __builder.AddContent(79, L("Clear session key", "이 세션의 키 지우기"));
                    __builder.CloseElement();
                }
                __builder.OpenElement(80, "p");
                __builder.AddAttribute(81, "b-owllqoac83");
                __builder.AddContent(82, L("The key stays in this app session. OpenAI bills your account for each confirmed request.", "키는 이 앱 세션 동안만 사용합니다. 확인한 요청마다 OpenAI가 개인 계정에 청구합니다."));
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(83, "p");
                __builder.AddAttribute(84, "b-owllqoac83");
                __builder.AddContent(85, L("The combo below selects the Codex text model. These image settings are passed as preferences to its image tool.", "아래 콤보에서는 Codex 텍스트 모델을 고릅니다. 이미지 도구에는 여기서 고른 값을 요청 사항으로 전달합니다."));
                __builder.CloseElement();
            }
            __builder.OpenElement(86, "div");
            __builder.AddAttribute(87, "class", "image-settings-fields");
            __builder.AddAttribute(88, "b-owllqoac83");
            __builder.OpenElement(89, "label");
            __builder.AddAttribute(90, "b-owllqoac83");
            __builder.AddContent(91, L("Image model", "이미지 모델"));
            __builder.AddMarkupContent(92, "\n                ");
            __builder.OpenElement(93, "select");
            __builder.AddAttribute(94, "value", _draft.ImageModel);
            // Each select handler replaces _draft with a modified copy rather than mutating it, so
            // the parameter objects it was copied from stay unchanged.
            __builder.AddAttribute(95, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _draft = _draft with { ImageModel = Choice(e) }; }));
            __builder.AddAttribute(96, "b-owllqoac83");
            // The empty "Codex default" choice exists only for Codex. Under the personal provider
            // an empty model cannot be picked from this list.
            if (!_personal)
            {
                __builder.OpenElement(97, "option");
                __builder.AddAttribute(98, "value");
                __builder.AddAttribute(99, "b-owllqoac83");
                __builder.AddContent(100, L("Codex default", "Codex 기본값"));
                __builder.CloseElement();
            }
            __builder.OpenElement(101, "option");
            __builder.AddAttribute(102, "value", "gpt-image-2.6-sunburst");
            __builder.AddAttribute(103, "b-owllqoac83");
            __builder.AddContent(104, "GPT Image 2.6 Sunburst");
            __builder.CloseElement();
            __builder.AddMarkupContent(105, "\n                    ");
            __builder.OpenElement(106, "option");
            __builder.AddAttribute(107, "value", "gpt-image-2.6-flare");
            __builder.AddAttribute(108, "b-owllqoac83");
            __builder.AddContent(109, "GPT Image 2.6 Flare");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(110, "\n            ");
            __builder.OpenElement(111, "label");
            __builder.AddAttribute(112, "b-owllqoac83");
            __builder.AddContent(113, L("Rendering quality", "렌더링 품질"));
            __builder.AddMarkupContent(114, "\n                ");
            __builder.OpenElement(115, "select");
            __builder.AddAttribute(116, "value", _draft.Quality);
            __builder.AddAttribute(117, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _draft = _draft with { Quality = Choice(e) }; }));
            __builder.AddAttribute(118, "b-owllqoac83");
            // Labels come from Level. Any value outside its known cases would be shown as "Max".
            foreach (var value in Qualities)
            {
                __builder.OpenElement(119, "option");
                __builder.AddAttribute(120, "value", value);
                __builder.AddAttribute(121, "b-owllqoac83");
                __builder.AddContent(122, Level(value));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(123, "\n            ");
            __builder.OpenElement(124, "label");
            __builder.AddAttribute(125, "b-owllqoac83");
            __builder.AddContent(126, L("Planning complexity", "이미지 계획 복잡도"));
            __builder.AddMarkupContent(127, "\n                ");
            __builder.OpenElement(128, "select");
            __builder.AddAttribute(129, "value", _draft.Complexity);
            __builder.AddAttribute(130, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _draft = _draft with { Complexity = Choice(e) }; }));
            __builder.AddAttribute(131, "b-owllqoac83");
            foreach (var value in Complexities)
            {
                __builder.OpenElement(132, "option");
                __builder.AddAttribute(133, "value", value);
                __builder.AddAttribute(134, "b-owllqoac83");
                __builder.AddContent(135, Level(value));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(136, "\n            ");
            __builder.OpenElement(137, "label");
            __builder.AddAttribute(138, "b-owllqoac83");
            __builder.AddContent(139, L("File format", "파일 형식"));
            __builder.AddMarkupContent(140, "\n                ");
            __builder.OpenElement(141, "select");
            __builder.AddAttribute(142, "value", _draft.OutputFormat);
            __builder.AddAttribute(143, "data-image-output-format");
            // Uses ChangeFormat rather than an inline setter because choosing GIF also forces Size
            // to "auto".
            __builder.AddAttribute(144, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangeFormat));
            __builder.AddAttribute(145, "b-owllqoac83");
            __builder.OpenElement(146, "option");
            __builder.AddAttribute(147, "value", "png");
            __builder.AddAttribute(148, "b-owllqoac83");
            __builder.AddContent(149, "PNG");
            __builder.CloseElement();
            __builder.OpenElement(150, "option");
            __builder.AddAttribute(151, "value", "jpeg");
            __builder.AddAttribute(152, "b-owllqoac83");
            __builder.AddContent(153, "JPEG");
            __builder.CloseElement();
            __builder.OpenElement(154, "option");
            __builder.AddAttribute(155, "value", "webp");
            __builder.AddAttribute(156, "b-owllqoac83");
            __builder.AddContent(157, "WebP");
            __builder.CloseElement();
            __builder.AddMarkupContent(158, "\n                    ");
            __builder.OpenElement(159, "option");
            __builder.AddAttribute(160, "value", "gif");
            __builder.AddAttribute(161, "b-owllqoac83");
            __builder.AddContent(162, L("Animated GIF", "움직이는 GIF"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(163, "\n            ");
            __builder.OpenElement(164, "label");
            __builder.AddAttribute(165, "b-owllqoac83");
            __builder.AddContent(166, L("Size", "크기"));
            __builder.AddMarkupContent(167, "\n                ");
            __builder.OpenElement(168, "select");
            __builder.AddAttribute(169, "value", _draft.Size);
            // While GIF is selected the size cannot be changed, and only the "auto" option is
            // listed.
            __builder.AddAttribute(170, "disabled", Gif);
            __builder.AddAttribute(171, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { _draft = _draft with { Size = Choice(e) }; }));
            __builder.AddAttribute(172, "b-owllqoac83");
            __builder.OpenElement(173, "option");
            __builder.AddAttribute(174, "value", "auto");
            __builder.AddAttribute(175, "b-owllqoac83");
            __builder.AddContent(176, L("Auto", "자동"));
            __builder.CloseElement();
            // The fixed sizes are left out for GIF, so the select cannot show a size that the
            // draft cannot hold.
            if (!Gif)
            {
                __builder.OpenElement(177, "option");
                __builder.AddAttribute(178, "value", "1024x1024");
                __builder.AddAttribute(179, "b-owllqoac83");
                __builder.AddMarkupContent(180, "1024 × 1024");
                __builder.CloseElement();
                __builder.OpenElement(181, "option");
                __builder.AddAttribute(182, "value", "1536x1024");
                __builder.AddAttribute(183, "b-owllqoac83");
                __builder.AddMarkupContent(184, "1536 × 1024");
                __builder.CloseElement();
                __builder.AddMarkupContent(185, "\n                        ");
                __builder.OpenElement(186, "option");
                __builder.AddAttribute(187, "value", "1024x1536");
                __builder.AddAttribute(188, "b-owllqoac83");
                __builder.AddMarkupContent(189, "1024 × 1536");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            // Frame count and per-frame duration are edited only for GIF. For other formats their
            // values are kept but not validated.
            if (Gif)
            {
                __builder.OpenElement(190, "label");
                __builder.AddAttribute(191, "b-owllqoac83");
                __builder.AddContent(192, L("Frames (2–16)", "프레임 (2~16)"));
                __builder.AddMarkupContent(193, "\n                    ");
                __builder.OpenElement(194, "input");
                __builder.AddAttribute(195, "type", "number");
                __builder.AddAttribute(196, "min", "2");
                __builder.AddAttribute(197, "max", "16");
                __builder.AddAttribute(198, "value", _draft.FrameCount);
                // The bool picks the target field: true writes FrameCount, false writes
                // FrameDurationMs.
                __builder.AddAttribute(199, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { SetNumber(e, true); }));
                __builder.AddAttribute(200, "b-owllqoac83");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(201, "\n                ");
                __builder.OpenElement(202, "label");
                __builder.AddAttribute(203, "b-owllqoac83");
                __builder.AddContent(204, L("Milliseconds per frame (20–2000)", "프레임당 밀리초 (20~2000)"));
                __builder.AddMarkupContent(205, "\n                    ");
                __builder.OpenElement(206, "input");
                __builder.AddAttribute(207, "type", "number");
                __builder.AddAttribute(208, "min", "20");
                __builder.AddAttribute(209, "max", "2000");
                __builder.AddAttribute(210, "step", "10");
                __builder.AddAttribute(211, "value", _draft.FrameDurationMs);
                __builder.AddAttribute(212, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => { SetNumber(e, false); }));
                __builder.AddAttribute(213, "b-owllqoac83");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            if (Gif)
            {
                __builder.OpenElement(214, "p");
                __builder.AddAttribute(215, "b-owllqoac83");
                __builder.AddContent(216, L("Size is automatic to fit the frame budget. GIF availability depends on the selected service and preview access.", "프레임 전체 한도에 맞춰 크기는 자동입니다. GIF 지원은 선택한 서비스와 미리보기 권한에 따라 달라집니다."));
                __builder.CloseElement();
            }
            // Shows the validation message from ApplyAsync. The dialog stays open so the user can
            // correct the input.
            if (_error.Length > 0)
            {
                __builder.OpenElement(217, "p");
                __builder.AddAttribute(218, "role", "alert");
                __builder.AddAttribute(219, "b-owllqoac83");
                __builder.AddContent(220, _error);
                __builder.CloseElement();
            }
            __builder.OpenElement(221, "footer");
            __builder.AddAttribute(222, "b-owllqoac83");
            __builder.OpenElement(223, "button");
            __builder.AddAttribute(224, "type", "button");
            __builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            __builder.AddAttribute(226, "b-owllqoac83");
            __builder.AddContent(227, L("Cancel", "취소"));
            __builder.CloseElement();
            __builder.AddMarkupContent(228, "\n            ");
            __builder.OpenElement(229, "button");
            __builder.AddAttribute(230, "type", "button");
            __builder.AddAttribute(231, "data-image-settings-apply");
            // Apply is the only path that reports settings to the parent.
            __builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAsync));
            __builder.AddAttribute(233, "b-owllqoac83");
            __builder.AddContent(234, L("Apply", "적용"));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Picks the Korean text when Korean is true, otherwise the English text.
    /// </summary>
    private string L(string en, string ko) => Korean ? ko : en;
    /// <summary>
    /// Maps option values to localized labels. The discard arm covers "max" and also any unknown
    /// value.
    /// </summary>
    private string Level(string value) => value switch
    {
        "auto" => L("Auto", "자동"),
        "low" => L("Low", "낮음"),
        "medium" => L("Medium", "중간"),
        "high" => L("High", "높음"),
        "xhigh" => L("Extra high", "매우 높음"),
        _ => L("Max", "최대")
    };
    /// <summary>
    /// A null event value becomes an empty string, which the image model select treats as "Codex
    /// default".
    /// </summary>
    private static string Choice(ChangeEventArgs e) => e.Value?.ToString() ?? "";
    /// <summary>
    /// Resets transient input, then loads the provider and options from the current parameters.
    /// Setting _show makes the next OnAfterRenderAsync open the dialog.
    /// </summary>
    private Task OpenAsync() { ClearDraft(); _personal = Personal; _draft = Personal ? PersonalOptions : CodexOptions;
        _show = true; return Task.CompletedTask; }
    /// <summary>
    /// Runs after every render but acts only once per open request. Element references are valid
    /// only after a render, so the dialog cannot be shown from OpenAsync.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_show) return;
        // The flag is cleared before any await, so a render that happens during the JS calls does
        // not open the dialog a second time.
        _show = false;
        // The module is imported on the first open and reused afterwards. DisposeAsync releases
        // it.
        _js ??= await JS.InvokeAsync<IJSObjectReference>("import",
            "./_content/ZalvoTo.Shared/js/image-generation-settings.mjs");
        await _js.InvokeVoidAsync("showImageSettings", _anchor, _dialog);
    }

    /// <summary>
    /// The options are loaded before ClearDraft runs. ClearDraft does not touch _draft, so the
    /// order only matters for which fields end up reset.
    /// </summary>
    private void ChangeProvider(ChangeEventArgs e)
    {
        _personal = Choice(e) == "api";
        _draft = _personal ? PersonalOptions : CodexOptions;
        ClearDraft();
    }

    /// <summary>
    /// For example, changing from PNG at "1536x1024" to GIF sets Size to "auto". Changing back to
    /// PNG keeps "auto", because the earlier size is not remembered.
    /// </summary>
    private void ChangeFormat(ChangeEventArgs e)
    {
        var format = Choice(e);
        _draft = _draft with { OutputFormat = format, Size = format == "gif" ? "auto" : _draft.Size };
    }

    /// <summary>
    /// The caller's bool selects which number to write.
    /// </summary>
    private void SetNumber(ChangeEventArgs e, bool count)
    {
        // Text that cannot be parsed leaves number at 0. For GIF, ApplyAsync then rejects it
        // because 0 is below both minimums.
        int.TryParse(Choice(e), out var number);
        _draft = count ? _draft with { FrameCount = number } : _draft with { FrameDurationMs = number };
    }

    /// <summary>
    /// Validates the draft and the key, reports the change, then closes. Any failed check sets
    /// _error and returns without invoking Applied.
    /// </summary>
    private async Task ApplyAsync()
    {
        // The range checks apply only to GIF, for example 1 frame or 10 ms fails, while 16 frames
        // at 2000 ms passes. The same limits are stated on the number inputs.
        if (Gif && (_draft.FrameCount is < 2 or > 16
            || _draft.FrameDurationMs is < 20 or > 2000))
        {
            _error = L("Enter 2–16 frames and 20–2000 ms per frame.", "프레임 2~16개와 프레임당 20~2000밀리초를 입력하세요.");
            return;
        }

        // Leading and trailing whitespace is removed before the format check and before the key is
        // passed on.
        var key = _pendingKey.Trim();
        // An empty key is allowed and skips the pattern. A non-empty key must be "sk-" followed by
        // 8 to 250 letters, digits, underscores or hyphens, so a trimmed key of 11 to 253
        // characters can pass.
        if (_personal && key.Length > 0 && !Regex.IsMatch(key, "^sk-[A-Za-z0-9_-]{8,250}$"))
        {
            _error = L("Check the API key format.", "API 키 형식을 확인하세요.");
            return;
        }
        // The key is passed only for the personal provider; Codex always receives an empty string.
        // The parent is notified before CloseAsync clears the pending key.
        await Applied.InvokeAsync(new Change(_personal, _draft, _personal ? key : "", _forgetKey));
        await CloseAsync();
    }

    /// <summary>
    /// Closes first, so the popup and pending input are gone before the parent handles the provider
    /// reset.
    /// </summary>
    private async Task ResetProviderAsync()
    {
        await CloseAsync();
        await ResetProvider.InvokeAsync();
    }

    /// <summary>
    /// Clears only the key, forget flag and error. _draft and _personal are left for OpenAsync or
    /// ChangeProvider to reload.
    /// </summary>
    private void ClearDraft()
    {
        _pendingKey = "";
        _forgetKey = false;
        _error = "";
    }

    /// <summary>
    /// Before the module has been imported there is no dialog to close from script, so only local
    /// state is cleared.
    /// </summary>
    private async Task CloseAsync()
    {
        ClearDraft();
        // The dialog element's onclose event also calls ClearDraft, so clearing may run twice for
        // one close.
        if (_js is not null) await _js.InvokeVoidAsync("closeImageSettings", _dialog);
    }

    /// <summary>
    /// Nothing needs releasing if the dialog was never opened, because the module is imported only
    /// on the first open.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_js is null) return;
        // JS errors while closing are ignored so the module reference is still disposed.
        try { await _js.InvokeVoidAsync("closeImageSettings", _dialog); }
        catch (JSException) { }
        await _js.DisposeAsync();
    }

    /// <summary>
    /// Immutable result passed to Applied, holding the provider choice, options, session key and
    /// forget flag.
    /// </summary>
    public sealed class Change
    {
        /// <summary>
        /// The key is kept out of the public properties and returned only through ReadSessionKey.
        /// </summary>
        private readonly string _sessionKey;
        public Change(bool personal, OpenAiImageOptions options, string sessionKey, bool forgetKey)
        { Personal = personal; Options = options; _sessionKey = sessionKey;
            ForgetKey = forgetKey; }
        public bool Personal { get; }
        public OpenAiImageOptions Options { get; }
        public bool ForgetKey { get; }
        /// <summary>
        /// Returns the trimmed key from ApplyAsync. It is empty for the Codex provider or when no
        /// key was typed.
        /// </summary>
        public string ReadSessionKey() => _sessionKey;
    }
}
