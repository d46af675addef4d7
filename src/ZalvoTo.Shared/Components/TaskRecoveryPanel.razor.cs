/*
 * Renders a recovery panel for one Task and runs a three-step flow: optionally pick a local work
 * folder, ask the service for a preview of the retry scope, then confirm that preview to start the
 * retry. All state lives in the component's fields. After each await, the folder draft's revision
 * is checked so that a late result is dropped if the folder was changed in the meantime. Every
 * button action goes through ActAsync, which allows one action at a time and turns exceptions into
 * an on-screen message. Dispose cancels the token used for suggest, browse and review, but the
 * confirmed retry is started with CancellationToken.None.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>Reviewed, explicit continuation for one Task's unfinished work.</summary>
public class TaskRecoveryPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Passed to the suggest, browse and review calls, and cancelled in Dispose. ContinueAsync does
    /// not use it, which is why the status text says closing the panel does not stop a running
    /// retry.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Holds the typed folder text and a revision number. Async callers capture the revision before
    /// awaiting and check it with IsCurrent afterwards, so a result that arrives after the folder
    /// changed is not applied.
    /// </summary>
    private readonly TaskRecoveryFolderDraft _folder = new();
    /// <summary>
    /// The last reviewed scope. The confirm button is rendered only while this is non-null. It is
    /// cleared whenever the folder changes, so a folder can never be confirmed without being
    /// reviewed first.
    /// </summary>
    private TaskRecoveryPreview? _preview;
    private string _error = "";
    /// <summary>
    /// _busy disables every input and shows the status line. _running is set only during the apply
    /// step, to choose the status wording. _disposed stops writes to fields after the component is
    /// torn down mid-await.
    /// </summary>
    private bool _busy, _running, _disposed;

    /// <summary>
    /// Identifies the Task in every service call made by this panel.
    /// </summary>
    [Parameter] public Guid RootId { get; set; }
    /// <summary>Runtime owning the currently open Task; left empty to use the global fallback.</summary>
    [Parameter] public MindMapStateService? Runtime { get; set; }
    /// <summary>
    /// A supplied Runtime takes precedence; otherwise the injected service is used.
    /// </summary>
    private MindMapStateService MapStateService => Runtime ?? DefaultMapStateService;
    /// <summary>When true, automatically evaluate every Task-scoped retry scope after the panel opens.</summary>
    [Parameter] public bool AutoReview { get; set; }
    [Inject] private MindMapStateService DefaultMapStateService { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The whole section appears only when the service reports recovery for this Task. The
        // style block at the end is emitted either way.
        if (MapStateService.HasTaskRecovery(RootId))
        {
            var planning = MapStateService.CanRetryTaskPlanning(RootId);
            var changesFiles = MapStateService.TaskRetryChangesLocalFiles(RootId);
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "ps-recovery");
            builder.AddAttribute(2, "data-task-recovery", "true");
            // bool.ToString yields "True" or "False", so it is lowercased to give "true" or
            // "false" in the attribute.
            builder.AddAttribute(3, "data-retry-planning", planning.ToString().ToLowerInvariant());
            builder.AddAttribute(4, "aria-label", "Continue unfinished work");

            builder.OpenElement(5, "strong");
            // The cases are checked in order: a planning retry wins over a missing workspace, and
            // the generic wording is used only when neither applies.
            builder.AddContent(6, planning
                ? "Retry planning for this Task"
                : MapStateService.TaskNeedsWorkspace(RootId) ? "Choose the work folder to continue" : "Retry unfinished work");
            builder.CloseElement();
            builder.AddMarkupContent(7, "\n        ");
            builder.OpenElement(8, "p");
            builder.AddContent(9, planning
                ? "The workflow was not created. Keep this Task and its original request; review before planning and running it again."
                : MapStateService.TaskNeedsWorkspace(RootId)
                    ? "The code step did not start because no work folder was selected. Completed planning and files are kept."
                    : "Completed steps and their records stay saved. Review the unfinished work and any proposed correction before continuing.");
            builder.CloseElement();

            if (changesFiles)
            {
                builder.OpenElement(10, "label");
                builder.AddContent(11, "Local work folder");
                builder.OpenElement(12, "input");
                builder.AddAttribute(13, "aria-label", "Task work folder");
                builder.AddAttribute(14, "value", _folder.Value);
                // Each keystroke replaces the draft text and discards any preview, so the user
                // must review again before the continue button reappears.
                builder.AddAttribute(15, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _folder.Set(e.Value?.ToString());
                    _preview = null;
                }));
                builder.AddAttribute(16, "disabled", _busy);
                builder.AddAttribute(17, "placeholder", "Choose an existing project folder");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "ps-recovery-actions");
            if (changesFiles)
            {
                builder.OpenElement(20, "button");
                builder.AddAttribute(21, "type", "button");
                builder.AddAttribute(22, "disabled", _busy);
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseAsync));
                builder.AddMarkupContent(24, "Browse…");
                builder.CloseElement();
            }
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "disabled", _busy);
            builder.AddAttribute(28, "data-review-task-recovery", "true");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReviewAsync));
            builder.AddContent(30, "Review retry");
            builder.CloseElement();
            builder.CloseElement();

            // Copied to a local variable so the rest of the render reads a single preview object.
            var preview = _preview;
            if (preview is not null)
            {
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "data-task-recovery-preview", "true");
                if (preview.Planning)
                {
                    builder.AddMarkupContent(33, "<p><strong>Retry the same request in this Task.</strong> A fresh workflow will be planned and run under the existing file, media, cost and approval rules. No other Task is created or cleared.</p>\n                    ");
                    builder.OpenElement(34, "p");
                    builder.AddAttribute(35, "class", "ps-retry-request");
                    // The original request is clipped to 650 characters before display.
                    builder.AddContent(36, ProductionSpacePolicy.Clip(MapStateService.GetCanvasTaskPanelSnapshot(RootId)?.Request, 650));
                    builder.CloseElement();
                }
                else
                {
                    IReadOnlyCollection<TaskOutputRevisionStep> steps = preview.Steps;
                    // A validation correction replaces the preserved and unfinished counts with a
                    // fixed description, but the steps are still listed below it.
                    if (preview.CorrectsValidation)
                    {
                        builder.AddMarkupContent(37, "<p data-reviewed-code-correction=\"true\"><strong>Correct the failed check in this Task.</strong> Add one local correction and an independent recheck, then continue delivery. The completed work record and original failed check stay saved. Files in the reviewed work folder may change. No new request allowance is added and no repeated correction loop is enabled.</p>");
                    }
                    else
                    {
                        builder.OpenElement(38, "p");
                        builder.OpenElement(39, "strong");
                        // Preserved is the count of saved steps, and the unfinished count comes
                        // from steps.Count. For example, 3 and 2 render as "3 saved step(s) stay
                        // unchanged… 2 unfinished step(s) will continue."
                        builder.AddContent(40, preview.Preserved);
                        builder.AddContent(41, " saved step(s) stay unchanged, including any resolved check history.");
                        builder.CloseElement();
                        builder.AddContent(42, " ");
                        builder.AddContent(43, steps.Count);
                        builder.AddContent(44, " unfinished step(s) will continue.");
                        builder.CloseElement();
                    }
                    builder.OpenElement(45, "ol");
                    foreach (var step in steps)
                    {
                        builder.OpenElement(46, "li");
                        builder.AddContent(47, step.Title);
                        builder.AddContent(48, " ");
                        builder.OpenElement(49, "small");
                        builder.AddContent(50, step.Kind);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                // The reviewed folder and the note about command access are shown only when the
                // preview itself changes files, not merely when the Task did.
                if (preview.ChangesFiles)
                {
                    builder.OpenElement(51, "code");
                    builder.AddContent(52, preview.Directory);
                    builder.CloseElement();
                    builder.AddMarkupContent(53, "<p>This is the starting folder for the listed code changes and build/tests. Ordinary Codex commands run with your local account access and can reach files outside this folder. Commands may run again. This does not authorize deployment, purchases or account changes.</p>");
                }
                builder.AddMarkupContent(54, "<p>New requests may use your AI quota or points. Existing request limits stay in place; no automatic repeat or provider switch is enabled.</p>\n                ");
                builder.OpenElement(55, "button");
                builder.AddAttribute(56, "type", "button");
                builder.AddAttribute(57, "disabled", _busy);
                builder.AddAttribute(58, "data-confirm-task-recovery", "true");
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ContinueAsync));
                // The label follows the same priority as the headline: planning, then file
                // changes, then a plain step retry.
                builder.AddContent(60, preview.Planning
                    ? "Retry planning & continue"
                    : preview.ChangesFiles ? "Use this folder & continue unfinished work" : "Retry unfinished steps");
                builder.CloseElement();
                builder.CloseElement();
            }

            if (_busy)
            {
                builder.OpenElement(61, "p");
                builder.AddAttribute(62, "role", "status");
                // While _busy is set, _running tells a started retry apart from a review or browse
                // still in progress.
                builder.AddContent(63, _running ? "Retrying this Task… Closing this panel does not stop it." : "Checking the saved work and retry scope…");
                builder.CloseElement();
            }
            if (_error.Length > 0)
            {
                builder.OpenElement(64, "p");
                builder.AddAttribute(65, "class", "ps-recovery-error");
                builder.AddAttribute(66, "role", "alert");
                builder.AddContent(67, _error);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Emitted outside the recovery check, so the styles are present even when the section is
        // not rendered.
        builder.AddMarkupContent(68, "<style>\n.ps-retry-summary{margin:10px 0;padding:11px 12px;border:1px solid color-mix(in srgb,var(--ps-attention,#bd8d42) 45%,transparent);border-radius:7px;background:color-mix(in srgb,var(--ps-attention,#bd8d42) 7%,var(--ps-panel,#ffffff));color:var(--ps-text,#253040)}.ps-retry-summary>strong{font-size:13px}.ps-retry-summary p,.ps-retry-summary details{font-size:11px;line-height:1.65;margin:5px 0;overflow-wrap:anywhere}.ps-retry-request{white-space:pre-wrap;overflow-wrap:anywhere;padding:8px;background:var(--ps-panel,#fff);border-radius:5px}.ps-root .ps-footer-actions .ps-retry-task{min-height:38px;padding:9px 15px;font-size:12px;border-width:1px;font-weight:650}.ps-recovery-actions [data-review-task-recovery]{min-height:35px}\n</style>");
    }

    /// <summary>
    /// Asks for a suggested folder only when the retry changes local files. The draft receives the
    /// revision captured before the await. Any failure is ignored, leaving manual entry available.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (MapStateService.TaskRetryChangesLocalFiles(RootId))
        {
            var revision = _folder.Revision;
            try { var suggested = await MapStateService.SuggestTaskRecoveryDirectoryAsync(RootId, _life.Token); if (!_disposed) _folder.AcceptSuggestion(revision, suggested); }
            catch (OperationCanceledException) { }
            catch { }
        }
        // Auto-review runs only while the draft revision is still 0, and not after disposal.
        if (AutoReview && !_disposed && _folder.Revision == 0) await ReviewAsync();
    }

    /// <summary>
    /// Returns at once if an action is already running, so repeated clicks are ignored.
    /// Cancellation gets a fixed message, and any other exception shows its message clipped to 360
    /// characters. Both flags are reset in finally, whatever the outcome.
    /// </summary>
    private async Task ActAsync(Func<Task> action)
    {
        if (_busy) return;
        _busy = true; _error = "";
        try { await action(); }
        catch (OperationCanceledException) { if (!_disposed) _error = "The review was cancelled or its Task changed. Open retry again."; }
        catch (Exception ex) { if (!_disposed) _error = ProductionSpacePolicy.Clip(ex.Message, 360); }
        finally { _busy = false; _running = false; }
    }
    /// <summary>
    /// The current folder text is passed as the starting point. A null result, a disposed panel or
    /// a changed revision leaves the draft untouched.
    /// </summary>
    private Task BrowseAsync() => ActAsync(async () =>
    {
        var revision = _folder.Revision;
        var path = await MapStateService.BrowseTaskRecoveryDirectoryAsync(RootId, _folder.Value, _life.Token);
        if (!_disposed && path is not null && _folder.IsCurrent(revision)) { _folder.Set(path); _preview = null; }
    });
    private Task ReviewAsync() => ActAsync(async () =>
    {
        var revision = _folder.Revision;
        var submitted = _folder.Value;
        // Blank or whitespace-only text is sent as null rather than as an empty path.
        var preview = await MapStateService.PrepareTaskRecoveryAsync(RootId, string.IsNullOrWhiteSpace(submitted) ? null : submitted, _life.Token);
        // The preview is kept only if the folder has not changed since the request was sent, so it
        // always describes the folder now shown.
        if (!_disposed && _folder.IsCurrent(revision)) _preview = preview;
    });
    private Task ContinueAsync() => ActAsync(async () =>
    {
        // The preview is cleared before applying, so a second click cannot submit the same
        // reviewed scope again. Only its token is sent to the service.
        if (_preview is null) return;
        var confirmed = _preview;
        _preview = null;
        _running = true;
        // A false result means the retry did not start. The user is told to review again, because
        // the old preview has already been cleared.
        if (!await MapStateService.ApplyTaskRecoveryAsync(confirmed.Token, CancellationToken.None) && !_disposed)
            _error = "This retry did not start: the Task is busy or the review expired. Review it again.";
    });
    /// <summary>
    /// The flag is set before cancelling, so continuations that resume because of the cancellation
    /// see _disposed and skip their writes.
    /// </summary>
    public void Dispose() { _disposed = true; _life.Cancel(); _life.Dispose(); }
}
