/*
 * Shows the completion record for one mind-map root, read from
 * `MapStateService.GetTaskCompletion(RootId)`. When that returns null, only the style block is
 * rendered. The component subscribes to the service's `OnChange` on init and unsubscribes in
 * `Dispose`, so each change re-reads the record. For each planned criterion it matches a report by
 * step id and lists its checks. It then embeds `TaskBrowserCheckPanel`, the repair allowance and
 * the repair history. A save button calls `SaveTaskProductionOutputsAsync`, and `_saving` blocks
 * overlapping saves.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public class TaskCompletionPanel : ComponentBase, IDisposable
{
    [Parameter] public Guid RootId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Inject] private MindMapStateService MapStateService { get; set; } = default!;
    /// <summary>
    /// Set in `Dispose` so that a change notification arriving after disposal does not schedule a
    /// render on a component that is gone.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// True while a save is awaited; it disables the save button and makes `SaveAsync` return
    /// early.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Paired with the unsubscribe in `Dispose`; without that, the service would keep this
    /// component alive and keep calling it.
    /// </summary>
    protected override void OnInitialized() => MapStateService.OnChange += Changed;
    /// <summary>
    /// `OnChange` can be raised outside the renderer's context, so `InvokeAsync` moves
    /// `StateHasChanged` onto the dispatcher. The returned task is not awaited.
    /// </summary>
    private void Changed() { if (!_disposed) InvokeAsync(StateHasChanged); }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Fetched again on every render, so a re-render triggered by `Changed` always shows the
        // service's current record.
        var state = MapStateService.GetTaskCompletion(RootId);
        if (state is not null)
        {
            __builder.OpenElement(0, "section");
            __builder.AddAttribute(1, "class", "ps-guides task-completion-panel");
            __builder.AddAttribute(2, "data-task-completion", "true");
            __builder.AddAttribute(3, "aria-label", "Completion checks");
            __builder.OpenElement(4, "header");
            __builder.AddMarkupContent(5, "<div><strong>Completion checks</strong><div class=\"ps-guide-meta\">What was planned, what was actually checked, and what still needs attention.</div></div>");
            __builder.OpenElement(6, "button");
            __builder.AddAttribute(7, "type", "button");
            __builder.AddAttribute(8, "aria-label", "Close completion checks");
            __builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            __builder.AddMarkupContent(10, "×");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(11, "\n        ");
            __builder.OpenElement(12, "p");
            __builder.AddContent(13, state.Goal);
            __builder.CloseElement();
            // With no criteria, the loop below renders nothing, and this notice explains that no
            // validation step exists.
            if (state.Criteria.Count == 0)
                __builder.AddMarkupContent(14, "<p class=\"tc-notice\">No separate validation step was planned. Finished production is not proof that the result was tested.</p>");
            foreach (var criterion in state.Criteria)
            {
                // Yields null when no report exists for the criterion's `StepId`; that null drives
                // the "unchecked" state and hides the report section.
                var report = state.Reports.GetValueOrDefault(criterion.StepId);
                __builder.OpenElement(15, "details");
                __builder.AddAttribute(16, "class", "tc-criterion");
                __builder.AddAttribute(17, "open");
                __builder.AddAttribute(18, "data-check-step", criterion.StepId);
                __builder.OpenElement(19, "summary");
                __builder.OpenElement(20, "strong"); __builder.AddContent(21, criterion.Title); __builder.CloseElement();
                __builder.OpenElement(22, "small");
                // Three outcomes: no report gives "unchecked", a passed report gives "passed",
                // anything else gives "needs-attention". The stylesheet only restyles the "passed"
                // value.
                __builder.AddAttribute(23, "data-check-result", report is null ? "unchecked" : report.Passed ? "passed" : "needs-attention");
                __builder.AddContent(24, report is null ? "No recorded local check yet" : report.Passed ? "Recorded checks passed" : "Needs attention");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(25, "\n                ");
                __builder.OpenElement(26, "p"); __builder.AddContent(27, criterion.Instruction); __builder.CloseElement();
                if (report is not null)
                {
                    __builder.OpenElement(28, "p"); __builder.AddContent(29, report.Summary); __builder.CloseElement();
                    foreach (var check in report.Checks)
                    {
                        __builder.OpenElement(30, "div");
                        __builder.AddAttribute(31, "class", "tc-check");
                        // `bool.ToString()` gives "True" or "False". Lowercasing it makes the CSS
                        // selector `[data-check-passed=true]` match.
                        __builder.AddAttribute(32, "data-check-passed", check.Passed.ToString().ToLowerInvariant());
                        __builder.OpenElement(33, "strong"); __builder.AddContent(34, check.Passed ? "✓" : "!"); __builder.AddContent(35, " "); __builder.AddContent(36, check.Criterion); __builder.CloseElement();
                        __builder.AddMarkupContent(37, "\n                            ");
                        __builder.OpenElement(38, "p"); __builder.AddContent(39, check.Evidence); __builder.CloseElement();
                        __builder.AddMarkupContent(40, "\n                            ");
                        __builder.OpenElement(41, "code"); __builder.AddContent(42, check.Command); __builder.CloseElement();
                        __builder.AddMarkupContent(43, "\n                            ");
                        // An unobserved check prints "not confirmed". An observed check with a
                        // null `ExitCode` yields null through `?.`, which renders as empty text.
                        __builder.OpenElement(44, "small"); __builder.AddContent(45, "Observed exit: "); __builder.AddContent(46, check.Observed ? check.ExitCode?.ToString() : "not confirmed"); __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // `CheckedAt` is converted to local time and shown as month-day and
                    // hour:minute:second, with no year.
                    __builder.OpenElement(47, "p"); __builder.AddAttribute(48, "class", "ps-guide-meta"); __builder.AddContent(49, "Checked "); __builder.AddContent(50, report.CheckedAt.ToLocalTime().ToString("MM-dd HH:mm:ss")); __builder.AddMarkupContent(51, " · this record is tied to the checked file hashes, not a new live inspection."); __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.OpenComponent<TaskBrowserCheckPanel>(52);
            __builder.AddComponentParameter(53, "RootId", RootId);
            // Keying on `RootId` makes Blazor dispose and recreate the child panel when the root
            // changes, instead of reusing the old instance with a new parameter.
            __builder.SetKey(RootId);
            __builder.CloseComponent();
            __builder.AddMarkupContent(54, "\n        ");
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", "tc-budget");
            __builder.AddAttribute(57, "data-repair-budget", state.UsedCalls);
            __builder.AddMarkupContent(58, "<strong>Local repair allowance</strong>\n            ");
            __builder.OpenElement(59, "p"); __builder.AddContent(60, state.RepairAllowed ? "Selected for the original launch run only." : "Automatic repairs were not selected."); __builder.CloseElement();
            __builder.AddMarkupContent(61, "\n            ");
            // The limits of 2 repair rounds and 4 extra requests are fixed literals, not read from
            // `state`. With one repair and three calls, the line reads "1 / 2 repair rounds · 3 /
            // 4 extra Codex requests".
            __builder.OpenElement(62, "p"); __builder.AddContent(63, state.Repairs.Count); __builder.AddContent(64, " / "); __builder.AddContent(65, 2); __builder.AddMarkupContent(66, " repair rounds · "); __builder.AddContent(67, state.UsedCalls); __builder.AddContent(68, " / "); __builder.AddContent(69, 4); __builder.AddContent(70, " extra Codex requests"); __builder.CloseElement();
            __builder.AddMarkupContent(71, "\n            ");
            __builder.OpenElement(72, "p");
            __builder.AddAttribute(73, "class", "ps-guide-meta");
            __builder.AddContent(74, "Only index.html can be changed. Images and check scripts stay protected. Maximum ");
            // The 10-minute figure is also a literal, independent of `state`.
            __builder.AddContent(75, 10);
            __builder.AddContent(76, " minutes from the first repair, not a dollar price quote.");
            __builder.CloseElement();
            __builder.CloseElement();
            foreach (var repair in state.Repairs)
            {
                __builder.OpenElement(77, "details");
                __builder.AddAttribute(78, "class", "tc-repair");
                __builder.AddAttribute(79, "data-repair-id", repair.Id);
                // Each repair is numbered from 1 by its position in the list, so the second entry
                // reads "Repair 2". `IndexOf` searches the list again on every iteration.
                __builder.OpenElement(80, "summary"); __builder.AddContent(81, "Repair "); __builder.AddContent(82, state.Repairs.IndexOf(repair) + 1); __builder.AddMarkupContent(83, " · "); __builder.AddContent(84, repair.FixStatus); __builder.AddContent(85, " / "); __builder.AddContent(86, repair.CheckStatus); __builder.CloseElement();
                __builder.AddMarkupContent(87, "\n                ");
                __builder.OpenElement(88, "p"); __builder.AddMarkupContent(89, "<strong>Created because:</strong> "); __builder.AddContent(90, repair.Reason); __builder.CloseElement();
                __builder.AddMarkupContent(91, "\n                ");
                __builder.OpenElement(92, "p"); __builder.AddContent(93, repair.Notice); __builder.CloseElement();
                // Empty file values skip their code line, so a repair with neither a before nor an
                // after file shows only its reason and notice.
                if (repair.BeforeFile.Length > 0) { __builder.OpenElement(94, "code"); __builder.AddContent(95, "Before: "); __builder.AddContent(96, repair.BeforeFile); __builder.CloseElement(); }
                if (repair.AfterFile.Length > 0) { __builder.OpenElement(97, "code"); __builder.AddContent(98, "After: "); __builder.AddContent(99, repair.AfterFile); __builder.CloseElement(); }
                __builder.CloseElement();
            }
            // An empty notice renders nothing, which avoids an empty status region for screen
            // readers.
            if (state.Notice.Length > 0)
            {
                __builder.OpenElement(100, "p");
                __builder.AddAttribute(101, "class", "tc-notice");
                __builder.AddAttribute(102, "role", "status");
                __builder.AddContent(103, state.Notice);
                __builder.CloseElement();
            }
            __builder.AddMarkupContent(104, "<p class=\"ps-guide-meta\">Only recorded checks are shown. Untested requirements, visual quality, business suitability and legal review are not automatically approved. No website is published here.</p>\n        ");
            __builder.OpenElement(105, "button");
            __builder.AddAttribute(106, "type", "button");
            __builder.AddAttribute(107, "class", "ps-guide-refresh");
            // Blazor emits the `disabled` attribute only when `_saving` is true and omits it when
            // false.
            __builder.AddAttribute(108, "disabled", _saving);
            __builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            __builder.AddContent(110, _saving ? "Saving…" : "Save check report to project");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(111, "<style>\n.task-completion-panel{width:min(650px,86vw);scrollbar-width:thin}.tc-criterion summary{display:flex;gap:16px;align-items:center;justify-content:space-between}.tc-criterion summary>small{font-size:10px;color:#c7b898;white-space:nowrap}.tc-criterion [data-check-result=passed]{color:#adcabb}.tc-criterion>p{white-space:pre-wrap}.tc-check{margin:9px 0;padding:10px 12px;border-left:2px solid #b7a17a;background:#090f191e}.tc-check[data-check-passed=true]{border-color:#879f92}.tc-check>strong{font-size:12px;color:var(--ps-accent,#cad8e9)}.tc-check>p{font-size:11px;margin:5px 0}.tc-check>small{display:block;margin-top:6px;color:#8b9fb8;font-size:10px}.tc-check code,.tc-repair code{display:block;font:10px/1.7 ui-monospace,monospace;overflow-wrap:anywhere;color:#91a5bf;white-space:pre-wrap}.tc-budget{padding:12px 14px;border:1px solid #9cb0c934;border-radius:7px;background:#09142122;margin:15px 0}.tc-budget>strong{font-size:12px}.tc-budget>p{margin:5px 0}.tc-notice{padding:10px 12px;border-left:2px solid #9fae91;background:#b0b9950a;font-size:11px!important}.tc-repair>p{white-space:pre-wrap;overflow-wrap:anywhere}.pl-repair-choice{display:block;margin:12px 0;padding:10px;border:1px solid #9cadc348;border-radius:6px;font-size:12px;color:#cbd9ed}.pl-repair-choice input{margin-right:8px}.pl-repair-choice small{display:block;margin-top:6px;color:#97abc5;font-size:10px;line-height:1.65}\n</style>");
    }
    private async Task SaveAsync()
    {
        // Covers a second click that lands before the re-render that disables the button.
        if (_saving) return;
        _saving = true;
        // `finally` clears `_saving` even when the save throws; the exception still reaches the
        // event dispatcher. Blazor re-renders after the handler completes, which re-enables the
        // button.
        try { await MapStateService.SaveTaskProductionOutputsAsync(RootId); }
        finally { _saving = false; }
    }
    /// <summary>
    /// Setting `_disposed` before unsubscribing means a notification already in flight is dropped
    /// by `Changed`.
    /// </summary>
    public void Dispose() { _disposed = true; MapStateService.OnChange -= Changed; }
}
