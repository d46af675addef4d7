/*
 * Renders a collapsible list of launch guides from ProductionLaunchGuideCatalog.VisibleGuides,
 * each with its steps, completion evidence, source link and the status of its matching source
 * check. On initialization it asks MindMapStateService.CheckProductionGuidesAsync for results
 * without forcing, and the refresh button asks again with force set. A single _checking flag keeps
 * checks from overlapping and also drives the button's disabled state and label. _lifetime's token
 * goes to every check and is cancelled on Dispose, so a check still running when the component is
 * removed is abandoned.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public class ProductionLaunchGuides : ComponentBase, IDisposable
{
    /// <summary>
    /// Cancelled in Dispose, which stops any check still awaiting the service after the component
    /// is gone.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Starts empty, so until the first check returns every guide shows "No recent source
    /// verification." Each successful check replaces the whole list.
    /// </summary>
    private IReadOnlyList<ProductionGuideCheck> _checks = Array.Empty<ProductionGuideCheck>();
    /// <summary>
    /// True only while CheckAsync awaits the service; a second call made in that time returns at
    /// once instead of starting a parallel check.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Empty means no error; only the general catch in CheckAsync assigns it, and a later
    /// successful check leaves it as it is.
    /// </summary>
    private string _error = "";

    [Inject] private MindMapStateService MapStateService { get; set; } = default!;
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Only the refresh button passes force as true.
    /// </summary>
    protected override Task OnInitializedAsync() => CheckAsync(false);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section"); __builder.AddAttribute(1, "class", "ps-guides"); __builder.AddAttribute(2, "aria-label", "Launch guides");
        __builder.OpenElement(3, "header"); __builder.OpenElement(4, "div"); __builder.AddMarkupContent(5, "<strong>From plan to marketing launch</strong>"); __builder.OpenElement(6, "div"); __builder.AddAttribute(7, "class", "ps-guide-meta"); __builder.AddContent(8, "Guide version "); __builder.AddContent(9, "2026-09-20.1"); __builder.CloseElement(); __builder.CloseElement();
        // OnClose is forwarded unchanged, so the parent alone decides what closing does.
        __builder.OpenElement(10, "button"); __builder.AddAttribute(11, "type", "button"); __builder.AddAttribute(12, "aria-label", "Close launch guides"); __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnClose)); __builder.AddMarkupContent(14, "×"); __builder.CloseElement(); __builder.CloseElement();
        __builder.AddMarkupContent(15, "\n    "); __builder.AddMarkupContent(16, "<p>AI can prepare the work. You stay in charge of accounts, contracts, spending and public releases.</p>\n    "); __builder.OpenElement(17, "button"); __builder.AddAttribute(18, "type", "button"); __builder.AddAttribute(19, "class", "ps-guide-refresh"); __builder.AddAttribute(20, "disabled", _checking); __builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CheckAsync(true))); __builder.AddContent(22, _checking ? "Checking official sources…" : "Check official sources"); __builder.CloseElement();
        __builder.AddMarkupContent(23, "\n    "); __builder.AddMarkupContent(24, "<p class=\"ps-guide-meta\">Sources are checked on the first use each day. Changes are flagged, not applied to an active Task. A failed check keeps the last known version.</p>");
        // Each guide finds its check by Id with a linear scan; with no match, check is null and
        // every status text below falls back to its default.
        foreach (var guide in ProductionLaunchGuideCatalog.VisibleGuides) { var check = _checks.FirstOrDefault(c => c.Id == guide.Id); __builder.OpenElement(25, "details"); __builder.OpenElement(26, "summary"); __builder.AddContent(27, guide.Title); __builder.CloseElement(); __builder.OpenElement(28, "ol"); foreach (var item in guide.Steps) { __builder.OpenElement(29, "li"); __builder.AddContent(30, item); __builder.CloseElement(); } __builder.CloseElement();
            __builder.AddMarkupContent(31, "\n            "); __builder.OpenElement(32, "p"); __builder.AddMarkupContent(33, "<strong>Completion evidence:</strong> "); __builder.AddContent(34, guide.Evidence); __builder.CloseElement();
            __builder.AddMarkupContent(35, "\n            "); __builder.OpenElement(36, "p"); __builder.OpenElement(37, "a"); __builder.AddAttribute(38, "href", guide.Source); __builder.AddAttribute(39, "target", "_blank"); __builder.AddAttribute(40, "rel", "noopener noreferrer"); __builder.AddMarkupContent(41, "Official guide ↗"); __builder.CloseElement(); __builder.CloseElement();
            // Example: a check with CheckedAt set, Changed true and another status renders "Source
            // last checked: … UTC The source changed. Review it before updating your workflow."
            // and a blank third part. The time is formatted as stored, with UTC appended as
            // literal text.
            __builder.AddMarkupContent(42, "\n            "); __builder.OpenElement(43, "p"); __builder.AddAttribute(44, "class", "ps-guide-meta"); __builder.AddContent(45, check?.CheckedAt is { } checkedAt ? "Source last checked: " + checkedAt.ToString("yyyy-MM-dd HH:mm 'UTC'") : "No recent source verification."); __builder.AddContent(46, " "); __builder.AddContent(47, check?.Changed == true ? "The source changed. Review it before updating your workflow." : ""); __builder.AddContent(48, " "); __builder.AddContent(49, check?.Status == "check-unavailable" ? "Latest check unavailable." : ""); __builder.CloseElement(); __builder.CloseElement(); }
        if (_error.Length > 0) { __builder.OpenElement(50, "p"); __builder.AddAttribute(51, "role", "status"); __builder.AddContent(52, _error); __builder.CloseElement(); }
        __builder.CloseElement(); }
    /// <summary>
    /// Cancellation is swallowed without an error message and keeps the previous _checks; any other
    /// failure also keeps them and sets _error. The finally block clears _checking, so the button
    /// re-enables even after a failure.
    /// </summary>
    private async Task CheckAsync(bool force) { if (_checking) return; _checking = true; try { _checks = await MapStateService.CheckProductionGuidesAsync(force, _lifetime.Token); } catch (OperationCanceledException) { } catch { _error = "Sources could not be checked. Open an official guide directly; no active work was changed."; } finally { _checking = false; } }
    /// <summary>
    /// Cancel runs before Dispose so pending awaits see the cancellation instead of a disposed
    /// source.
    /// </summary>
    public void Dispose() { _lifetime.Cancel(); _lifetime.Dispose(); }
}
