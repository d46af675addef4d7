/*
 * Runs a Blazor panel that previews, approves and exports a Task's request allowance through the
 * map state service. A preview is prepared from the chosen request and minute counts and is then
 * approved by its token. Any change to those inputs drops the preview and the acknowledgement.
 * Every action goes through one guard that lets only one run at a time and turns failures into a
 * clipped error message. A shared cancellation source and a disposal flag keep late results from
 * updating the panel.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>A concise, whole-Task report of recorded requests and allowance.</summary>
public partial class TaskRequestUsagePanel : IDisposable
{
    private readonly global::System.Threading.CancellationTokenSource _life = new();
    private TaskRequestExtension _preview;
    private bool _working;
    private bool _disposed;
    private int _requests = 10, _minutes = 20;
    private bool _acknowledge;
    private bool _showAttempts;
    private string _notice = "", _error = "";

    [Inject] private AppLanguageService Language { get; set; }
    [Inject] private MindMapStateService DefaultMapStateService { get; set; }

    [Parameter] public Guid RootId { get; set; }
    [Parameter] public MindMapStateService Runtime { get; set; }
    /// <summary>
    /// Falls back to the injected service when no Runtime parameter is supplied; subscription and
    /// unsubscription both resolve through this property.
    /// </summary>
    private MindMapStateService MapStateService => Runtime ?? DefaultMapStateService;
    [Parameter] public EventCallback OnClose { get; set; }

    private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;
    protected override void OnInitialized() => MapStateService.OnChange += Changed;
    /// <summary>
    /// Re-renders through InvokeAsync so the change is handled on the component's dispatcher; this
    /// is skipped once the panel is disposed.
    /// </summary>
    private void Changed() { if (!_disposed) _ = InvokeAsync(StateHasChanged); }
    /// <summary>
    /// Clearing the preview means an approval cannot use a token that was prepared for older
    /// counts.
    /// </summary>
    private void ChangedInputs() { _preview = null; _acknowledge = false; }
    private async Task Act(Func<Task> action)
    {
        // A second action is ignored while one is running, so a double click cannot prepare or
        // approve twice.
        if (_working) return;
        _working = true; _error = "";
        // Cancellation caused by disposal is swallowed silently; any other error is clipped to 280
        // characters.
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception exc) { if (!_disposed) _error = ProductionSpacePolicy.Clip(exc.Message, 280); }
        finally { _working = false; }
    }
    private async Task PrepareAsync() => await Act(async () =>
    {
        var prepared = await MapStateService.PrepareRequestAllowanceExtensionAsync(RootId, new(_requests, _minutes), _life.Token);
        if (!_disposed) { _preview = prepared; _acknowledge = false; _notice = ""; }
    });
    private async Task ApproveAsync() => await Act(async () =>
    {
        var preview = _preview; if (preview == null) return;
        var approved = await MapStateService.ApproveRequestAllowanceExtensionAsync(preview.Token, _acknowledge, _life.Token);
        // A true result means this call added the allowance; false means the token had already
        // been used.
        if (!_disposed) { _preview = null; _notice = approved ? "Allowance updated. Use the existing unfinished-work/review controls to continue when ready. No AI request was started by this approval." : "This approval was already used. Nothing was added again."; }
    });
    private async Task ExportAsync() => await Act(async () =>
    {
        await MapStateService.SaveTaskProductionOutputsAsync(RootId); if (_disposed) return;
        var snapshot = MapStateService.GetProductionSpaceSnapshot(RootId);
        // The export counts as failed when there is no snapshot, no output folder, or a save
        // notice. When a save notice exists, it is shown as the error.
        if (snapshot == null || snapshot.OutputFolder.Length == 0 || snapshot.SaveNotice.Length > 0) _error = snapshot?.SaveNotice.Length > 0 ? snapshot.SaveNotice : "The usage report could not be verified in the original project folder.";
        else _notice = "Usage report saved to " + snapshot.OutputFolder + ". Request counts are not billing or output-quality proof.";
    });
    public void Dispose()
    {
        // Cancels any pending service calls before disposing the token source.
        _disposed = true; MapStateService.OnChange -= Changed; _life.Cancel(); _life.Dispose();
    }
}
