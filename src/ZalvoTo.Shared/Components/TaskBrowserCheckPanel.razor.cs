/*
 * Gathers a local folder, entry file, file list and intent for a Task's browser check, asks the
 * Map service for a proposed action plan, and runs the check through JavaScript interop. The load,
 * propose, run, repair and evidence actions all go through ActAsync, which runs one operation at a
 * time and ties its cancellation to the component's lifetime. Map holds the matching state behind
 * tokens: the draft plan, the repair preview, the auto-repair preview and the active check id.
 * Each token is discarded through Map when inputs change, when it is consumed, or when the
 * component is disposed. A failed run with a reviewed auto-repair scope starts a repair and
 * reports the new root through OnAutoRepairCompleted.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;
namespace ZalvoTo.Shared.Components;

/// <summary>Collects explicit local-file inputs and requests a powerless browser check. No URL.</summary>
public partial class TaskBrowserCheckPanel : ComponentBase, IAsyncDisposable
{
    [Parameter] public Guid RootId { get; set; }
    [Parameter] public Guid? PrototypeCandidateId { get; set; }
    [Parameter] public EventCallback<Guid> OnAutoRepairCompleted { get; set; }
    /// <summary>
    /// Chooses Korean when the current language code starts with "ko" in any letter case, such as
    /// "ko-KR" or "KO". Any other code, for example "en-US", gets English.
    /// </summary>
    private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;
    private Task LoadPrototypeAsync() =>
        ActAsync("prototype-inputs", async ct =>
        {
            // Runs first so tokens from earlier inputs are released before the new inputs replace
            // them. Without a candidate, this clearing is all that happens.
            InputChanged();
            if (PrototypeCandidateId is not { } candidateId) return;
            var inputs = await Map.PrepareTaskPrototypeBrowserAsync(RootId, candidateId, ct);
            // If the component was disposed during the await, the prepared inputs are not applied.
            if (_disposed) return;
            _prototype = inputs; _step = inputs.StepId;
            _folder = inputs.Directory; _entry = inputs.Entry; _files = string.Join('\n', inputs.Files);
            _intent = inputs.Intent; _includeSources = true;
            _notice = T("Inputs prepared. Asking AI requires source disclosure approval; the browser run is separately approved.", "검사 자료를 준비했습니다. AI 제안 전 소스 전달을 확인하고, 브라우저 실행은 따로 승인합니다.");
        });
    protected override void OnInitialized()
    {
        Map.OnChange += TaskChanged; Map.CanvasTaskRunsChanged += TaskChanged;
        // Picks the first validate step whose status is validation-failed, then the first validate
        // step of any status, then Guid.Empty if there is no snapshot or no validate step.
        _step = Map.GetCanvasTaskPanelSnapshot(RootId)?.Steps
            .FirstOrDefault(s => s.Kind == "validate" && s.Status == "validation-failed")?.Id
            ?? Map.GetCanvasTaskPanelSnapshot(RootId)?.Steps.FirstOrDefault(s => s.Kind == "validate")?.Id
            ?? Guid.Empty;
        // A saved repair, if there is one, overrides the step chosen above with its recheck id.
        LoadRepairCheck();
    }
    /// <summary>
    /// Map events can fire outside the renderer, so re-rendering goes through InvokeAsync, and
    /// _disposed is checked both before and inside the callback.
    /// </summary>
    private void TaskChanged() { if (!_disposed) _ = InvokeAsync(() => { if (!_disposed) StateHasChanged(); }); }
    /// <summary>
    /// Normalises line endings and drops blank and padded lines, so "a.js\r\n b.css \n\n" gives
    /// ["a.js", "b.css"].
    /// </summary>
    private string[] Files() => _files.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    private void AutoRepairChanged()
    {
        // One reviewed source snapshot services this scan; enabling repair makes it mandatory.
        if (_autoRepair && PrototypeCandidateId != null) _includeSources = true;
        InputChanged();
    }
    private void InputChanged()
    {
        if (_draft != null) Map.DiscardTaskBrowserPlan(_draft.Token);
        // Any change to the inputs invalidates the draft plan and both repair previews, because
        // each was prepared against the old inputs.
        _draft = null; DiscardRepair(); DiscardAutoRepair();
    }
    private void DiscardAutoRepair()
    {
        if (_autoRepairPreview != null) Map.DiscardTaskPrototypeAutoRepair(_autoRepairPreview.Token);
        _autoRepairPreview = null;
    }
    private void DiscardRepair()
    {
        if (_repairPreview != null) Map.DiscardTaskBrowserRepair(_repairPreview.Token);
        _repairPreview = null;
    }
    private Task ReviewRepairAsync(string id) => ActAsync("repair-review", async ct =>
    {
        InputChanged();
        _repairPreview = await Map.PrepareTaskBrowserRepairAsync(RootId, id, ct);
        // If the component was disposed while the repair was being prepared, the new preview token
        // is released at once.
        if (_disposed) DiscardRepair();
    });
    private Task AddRepairAsync() => ActAsync("repair-add", async ct =>
    {
        if (_repairPreview == null) return;
        // The preview is cleared before applying, so the token is used once even if applying fails
        // or the action is triggered again.
        var token = _repairPreview.Token; _repairPreview = null;
        if (await Map.ApplyTaskBrowserRepairAsync(token, ct))
        {
            // After a successful apply, the saved repair is reloaded so the recheck step, files
            // and assertions fill the inputs.
            LoadRepairCheck();
            _notice = "Repair steps and original file backups are saved. Use Continue unfinished work to approve the one repair request. Browser recheck remains separate.";
        }
    });
    private void LoadRepairCheck()
    {
        var repair = Map.GetTaskBrowserRepair(RootId);
        if (repair == null) return;
        // Outstanding tokens are released before the inputs are overwritten with the repair's
        // recorded scope.
        InputChanged();
        _step = repair.RecheckId; _folder = repair.Directory; _entry = repair.Entry;
        _files = string.Join('\n', repair.Files); _actions = repair.Actions;
        _notice = "The original file list and assertions are loaded. Complete the repair, run these same checks, then select the fresh report.";
    }
    private async Task ActAsync(string operation, Func<CancellationToken, Task> action)
    {
        // A second action started while one is running is dropped, not queued.
        if (_busy) return;
        _busy = true; _operation = operation; _error = _notice = "";
        // Linked to _life, so disposal cancels the running action, while CancelAsync cancels only
        // this action.
        _actionLife = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        try { await action(_actionLife.Token); }
        catch (OperationCanceledException) { if (!_disposed) _notice = "Cancelled. No automatic retry was started."; }
        catch (Exception ex) { if (!_disposed) _error = ProductionSpacePolicy.Clip(ex.Message, 400); }
        finally { _actionLife.Dispose(); _actionLife = null; _busy = false; _operation = ""; }
    }
    private Task ProposeAsync() => ActAsync("proposal", async ct =>
    {
        InputChanged();
        // Validate the live source before disclosure; validate again below before atomic binding.
        if (_prototype != null) await Map.VerifyTaskPrototypeBrowserInputsAsync(_prototype, _entry, ct);
        // A loaded source snapshot and its bound file/scan scope must travel together.
        if (_prototype != null && _autoRepair && !_includeSources)
            throw new InvalidOperationException("Automatic repair requires the reviewed source-aware proposal.");
        // The result may be null; that case is reported in the final else branch.
        var draft = await Map.ProposeTaskBrowserPlanAsync(RootId, _step, _folder, _entry, Files(), _intent, ct, _includeSources);
        // The component was disposed while the proposal ran, so the new draft token is released
        // rather than kept.
        if (_disposed)
        {
            if (draft != null) Map.DiscardTaskBrowserPlan(draft.Token);
            return;
        }
        if (_prototype != null)
        {
            // Checks the source again after the proposal; if that check fails, the draft is
            // discarded and the error reaches ActAsync.
            try { await Map.VerifyTaskPrototypeBrowserInputsAsync(_prototype, _entry, ct); }
            catch { if (draft != null) Map.DiscardTaskBrowserPlan(draft.Token); throw; }
        }
        _draft = draft;
        if (_draft != null)
        {
            _actions = draft.Actions;
            try
            {
                if (_prototype != null && _autoRepair)
                    _autoRepairPreview = await Map.PrepareTaskPrototypeAutoRepairAsync(_prototype, _actions, ct);
            }
            catch
            {
                // All-or-nothing: never leave an unrepairable proposal where "review" could start.
                Map.DiscardTaskBrowserPlan(draft.Token); _draft = null; DiscardAutoRepair(); throw;
            }
            _notice = _autoRepairPreview == null
                ? "Review the proposed actions. Nothing has been executed."
                : "Review the proposed actions and the one automatic-repair scope. Nothing has been executed.";
        }
        else _notice = "No proposal was sent. Source approval may have been cancelled, or the Task is already busy.";
    });
    private Task RunAsync() => ActAsync("browser", async ct =>
    {
        // Holds the auto-repair token that this run still owns. It is blanked whenever the token
        // is used or released, so the finally block releases only a leftover token, for example
        // after an exception.
        var autoToken = _autoRepairPreview?.Token ?? "";
        try
        {
            if (_prototype != null) await Map.VerifyTaskPrototypeBrowserInputsAsync(_prototype, _entry, ct);
            // For a prototype with auto-repair on, a preview from ProposeAsync must exist before
            // running.
            if (_prototype != null && _autoRepair && _autoRepairPreview == null)
                throw new InvalidOperationException("Review the automatic-repair scope before running this prototype check.");
            // A reviewed draft is prepared by its token; without one, the request is built
            // directly from the current inputs and _actions.
            var requestSeed = _draft != null
                ? await Map.PrepareProposedTaskBrowserCheckAsync(_draft.Token, ct)
                : await Map.PrepareTaskBrowserCheckAsync(RootId, _step, _folder, _entry, Files(), _actions, ct);
            var request = _autoRepairPreview != null ? await Map.BindTaskPrototypeAutoRepairRequestAsync(_autoRepairPreview.Token, requestSeed, ct) : requestSeed;
            // The draft is cleared here, so its token is not discarded again by a later
            // InputChanged.
            _draft = null;
            // Records the request id so CancelAsync can stop the browser run and the finally block
            // can discard an unsaved check.
            _active = request.Id;
            var result = await JS.InvokeAsync<TaskBrowserResult>("velleLinDesktop.production.checkLocalApp", request);
            if (_disposed) return;
            if (result.Status == "declined")
            {
                if (autoToken.Length > 0) Map.DiscardTaskPrototypeAutoRepair(autoToken);
                _autoRepairPreview = null; autoToken = "";
                _notice = "Browser check was not approved. No source was executed."; return;
            }
            var saved = await Map.SaveTaskBrowserCheckAsync(request.Id, result, ct);
            // Clearing _active after the save keeps the finally block from discarding a saved
            // check.
            _active = ""; _notice = "Browser check: " + saved.Status + ". Snapshot report saved. Original Task status is unchanged.";
            // Auto-repair starts only when the check failed, a scope was reviewed, and the browser
            // returned a non-empty recheck token.
            if (saved.Status == "failed" && _autoRepairPreview != null && result.AutoRecheckToken.Length > 0)
            {
                _operation = "auto-repair";
                var repair = await Map.ExecuteTaskPrototypeAutoRepairAsync(
                    _autoRepairPreview.Token, saved.Id, result.AutoRecheckToken, CancellationToken.None);
                _autoRepairPreview = null;
                autoToken = "";
                if (!_disposed)
                {
                    _notice = repair.Notice;
                    if (repair.RepairRootId != Guid.Empty)
                        await OnAutoRepairCompleted.InvokeAsync(repair.RepairRootId);
                }
            }
            else
            {
                // The run passed or no recheck token was returned, so the unused auto-repair scope
                // is released.
                if (autoToken.Length > 0) Map.DiscardTaskPrototypeAutoRepair(autoToken);
                _autoRepairPreview = null; autoToken = "";
                if (PrototypeCandidateId != null)
                    _notice += T(" Review next move from results includes these verified observations, including failures, without claiming market success.", " 결과로 다음 행동 검토에서 이 관찰과 실패 내용을 사용합니다. 시장 성공으로 처리하지 않습니다.");
            }
        }
        finally
        {
            // Reached after exceptions as well, so a token or check that is still held is released
            // on every exit path.
            if (autoToken.Length > 0) { Map.DiscardTaskPrototypeAutoRepair(autoToken); _autoRepairPreview = null; }
            if (_active.Length > 0) Map.DiscardTaskBrowserCheck(_active);
            _active = "";
        }
    });

    private Task SelectEvidenceAsync(string id, bool selected) => ActAsync("evidence", async ct =>
    {
        await Map.SelectTaskBrowserEvidenceAsync(RootId, id, selected, ct);
        // The notice is skipped if the component was disposed while the selection was saved.
        if (!_disposed) _notice = selected
            ? "Current source verified. This report is selected for the next separately approved validation; no AI request was sent."
            : "Report is no longer selected. The saved evidence file is kept.";
    });
    private async Task CancelAsync()
    {
        _actionLife?.Cancel();
        // Also asks the browser side to stop the active check; errors from that call are ignored.
        if (_active.Length > 0) { try { await JS.InvokeVoidAsync("velleLinDesktop.production.cancelBrowserCheck", _active); } catch { } }
    }
    public async ValueTask DisposeAsync()
    {
        // _disposed is set first so that awaiting actions stop writing state, and the event
        // handlers are removed so Map no longer calls into this component.
        _disposed = true; Map.OnChange -= TaskChanged; Map.CanvasTaskRunsChanged -= TaskChanged;
        // Cancelling _life cancels any linked action token; InputChanged then releases the draft
        // and preview tokens.
        _life.Cancel(); await CancelAsync(); InputChanged();
        if (_active.Length > 0) Map.DiscardTaskBrowserCheck(_active);
        _life.Dispose();
    }
}
