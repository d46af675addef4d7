/*
 * Renders the per-image part of a mixed task step and lets the user re-request one image at a
 * time. Each render reads the job again from MapStateService using RootId and StepId. The
 * component itself keeps only UI state: the change text typed for each image key, the
 * duplicate-request consent flag, an in-flight flag and the last error. A button click calls
 * RetryAsync, which sends the key, its typed text and the consent flag back to MapStateService and
 * then resets both flags.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public class MixedTaskImages : ComponentBase
{
    [Inject] private MindMapStateService DefaultMapStateService { get; set; } = default!;

    [Parameter] public MindMapStateService? Runtime { get; set; }
    /// <summary>
    /// A Runtime passed in by the parent takes precedence, and the injected service is used only
    /// when Runtime is null. Every service call below goes to whichever one this resolves to at the
    /// time of the call.
    /// </summary>
    private MindMapStateService MapStateService => Runtime ?? DefaultMapStateService;
    [Parameter, EditorRequired] public Guid RootId { get; set; }
    [Parameter, EditorRequired] public Guid StepId { get; set; }
    [Parameter] public string FocusKey { get; set; } = "";
    [Parameter] public bool FileOnly { get; set; }
    /// <summary>
    /// Holds the change text typed for each image, keyed by Spec.Key, for the component's lifetime.
    /// Entries are not cleared after a retry, so retrying after an error sends the same text again.
    /// </summary>
    private readonly Dictionary<string, string> _feedback = new();
    /// <summary>
    /// _allowUncertain is a single flag shared by all items, so ticking the checkbox in one item
    /// shows it ticked in every other uncertain or requesting item too.
    /// </summary>
    private bool _acting, _allowUncertain;
    private string _error = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When no job exists for this root and step, the section is skipped entirely and only the
        // style block at the end is emitted.
        var job = MapStateService.GetMixedTaskImages(RootId, StepId);
        if (job != null)
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "mixed-task-images");
            builder.AddAttribute(2, "data-mixed-images", StepId);

            builder.OpenElement(3, "strong");
            builder.AddMarkupContent(4, "Images · ");
            // The header counts over all items, even when FocusKey narrows the list below. For
            // example, 3 items with 2 ready render as "Images · 2 / 3 saved".
            builder.AddContent(5, job.Items.Count(i => i.Status == "ready"));
            builder.AddContent(6, " / ");
            builder.AddContent(7, job.Items.Count);
            builder.AddContent(8, " saved");
            builder.CloseElement();

            // An empty FocusKey shows every item; otherwise only the item whose key matches is
            // shown. If no key matches, the section holds just the header and any error.
            var visibleItems = job.Items.Where(i => string.IsNullOrEmpty(FocusKey) || i.Spec.Key == FocusKey);
            foreach (var item in visibleItems)
            {
                var key = item.Spec.Key;
                // A focused item, or one that is failed, uncertain or requesting, opens by
                // default, while a ready or pending item stays collapsed unless focused. Blazor
                // omits the open attribute when its value is false.
                var expanded = key == FocusKey || item.Status is "failed" or "uncertain" or "requesting";

                builder.OpenElement(9, "details");
                builder.AddAttribute(10, "data-mixed-image", key);
                builder.AddAttribute(11, "open", expanded);

                builder.OpenElement(12, "summary");
                builder.AddContent(13, item.Spec.Name);
                builder.AddContent(14, " ");
                builder.OpenElement(15, "small");
                builder.AddContent(16, item.Status);
                builder.CloseElement();
                builder.CloseElement();

                if (item.File is { } file)
                {
                    if (!FileOnly)
                    {
                        builder.OpenElement(17, "img");
                        builder.AddAttribute(18, "src", MapStateService.GetCanvasImageBatchPreview(file.NodeId));
                        builder.AddAttribute(19, "alt", item.Spec.Name);
                        builder.AddAttribute(20, "loading", "lazy");
                        builder.CloseElement();
                    }
                    builder.OpenElement(21, "code");
                    builder.AddContent(22, file.Path);
                    builder.CloseElement();
                }

                builder.OpenElement(23, "p");
                builder.AddContent(24, item.Spec.Prompt);
                builder.CloseElement();

                if (item.Error.Length > 0)
                {
                    builder.OpenElement(25, "p");
                    builder.AddAttribute(26, "class", "generic-task-error");
                    builder.AddContent(27, item.Error);
                    builder.CloseElement();
                }

                builder.OpenElement(28, "textarea");
                builder.AddAttribute(29, "aria-label", "Change image " + key);
                builder.AddAttribute(30, "maxlength", "3000");
                builder.AddAttribute(31, "placeholder", "Describe just this image's change…");
                builder.AddAttribute(32, "value", _feedback.GetValueOrDefault(key));
                builder.AddAttribute(33, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    // Each keystroke stores the text under this item's key; the callback is bound
                    // to this component, so it re-renders after every input.
                    _feedback[key] = e.Value?.ToString() ?? string.Empty;
                }));
                builder.CloseElement();

                if (item.Status is "uncertain" or "requesting")
                {
                    builder.OpenElement(34, "label");
                    builder.OpenElement(35, "input");
                    builder.AddAttribute(36, "type", "checkbox");
                    builder.AddAttribute(37, "checked", BindConverter.FormatValue(_allowUncertain));
                    builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, value => _allowUncertain = value, _allowUncertain));
                    // Tells the renderer that onchange writes to checked, so the diff keeps the
                    // DOM checkbox and _allowUncertain in step.
                    builder.SetUpdatesAttributeName("checked");
                    builder.CloseElement();
                    builder.AddContent(39, " I checked the earlier request; a new request may duplicate it.");
                    builder.CloseElement();
                }

                builder.OpenElement(40, "button");
                builder.AddAttribute(41, "type", "button");
                // The button is disabled while a retry from this component is running, while the
                // canvas task for RootId is busy, once Attempts reaches 5, or while the item is
                // pending. For example, a failed item with Attempts 5 can no longer be retried
                // from here.
                builder.AddAttribute(42, "disabled", _acting || MapStateService.IsCanvasTaskBusy(RootId) || item.Attempts >= 5 || item.Status == "pending");
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RetryAsync(key)));
                builder.AddContent(44, item.Status == "ready" ? "Change this image & update dependent work" : "Retry this image & continue");
                builder.CloseElement();

                builder.CloseElement();
            }

            if (_error.Length > 0)
            {
                builder.OpenElement(45, "p");
                builder.AddAttribute(46, "class", "generic-task-error");
                builder.AddAttribute(47, "role", "alert");
                builder.AddContent(48, _error);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The style block sits outside the job check, so it is emitted on every render, even when
        // no section is drawn.
        builder.AddMarkupContent(49, "<style>\n.mixed-task-images{margin-top:12px;border-top:1px solid #7a8fa533;padding-top:12px}.mixed-task-images details{padding:10px 0;border-bottom:1px solid #7a8fa525}.mixed-task-images summary{cursor:pointer;font-size:12px}.mixed-task-images small{font-size:10px;opacity:.6;margin-left:8px}.mixed-task-images img{display:block;max-height:180px;max-width:100%;object-fit:contain;margin:10px auto}.mixed-task-images code{font-size:9px;word-break:break-all;display:block;opacity:.65}.mixed-task-images p{font-size:11px}.mixed-task-images label{display:block;font-size:11px;margin:8px 0}\n</style>");
    }

    private async Task RetryAsync(string key)
    {
        // Ignores a second click that arrives before the first request has finished.
        if (_acting) return;
        _acting = true;
        _error = "";
        try
        {
            // Cancellation ends quietly and leaves no message, while any other failure shows its
            // message clipped to 280 characters. In every case the finally block clears both
            // flags, so the consent tick covers one request only; the typed text stays in
            // _feedback.
            await MapStateService.RetryMixedTaskImageAsync(
                RootId,
                StepId,
                key,
                _feedback.GetValueOrDefault(key) ?? "",
                _allowUncertain);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _error = ProductionSpacePolicy.Clip(ex.Message, 280); }
        finally { _acting = false; _allowUncertain = false; }
    }
}
