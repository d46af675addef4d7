/*
 * Blazor component for a launch desk tied to one map root. It loads a snapshot from
 * MapStateService, edits one stage record at a time, checks documents, exports a handoff, and
 * prepares and then starts a task from a draft. Loads go through RefreshAsync, guarded by
 * _loading. Each user action goes through ActAsync, guarded by _busy, so only one action runs at a
 * time. Results are applied only while the component is not disposed. StartAsync needs a draft
 * from PrepareAsync, and it clears that draft once the start succeeds.
 */
using System.Globalization;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace ZalvoTo.Shared.Components;

public partial class ProjectLaunchDesk : ComponentBase, IDisposable
{
    [Inject] private MindMapStateService MapStateService { get; set; } = default!;
    private readonly CancellationTokenSource _lifetime = new();
    private ProjectLaunchSnapshot? _snapshot;
    private ProjectLaunchDraft? _draft;
    private string? _editing;
    private string _status = "not-started";
    private string _note = "";
    private string _link = "";
    private string _prompt = "";
    private string _error = "";
    private string _exported = "";
    private bool _loading;
    private bool _busy;
    private bool _disposed;
    private bool _allowLocalRepairs;
    private bool _limitRequests;
    private int _maxRequests = 30;
    private int _maxMinutes = 20;

    [Parameter] public Guid RootId { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Paths of carried-over files chosen for reuse. The comparison is ordinal, so paths that
    /// differ only in case stay distinct.
    /// </summary>
    private readonly HashSet<string> _reusePaths = new(StringComparer.Ordinal);

    private void SetInput(string path, bool selected)
    {
        if (selected) _reusePaths.Add(path);
        else _reusePaths.Remove(path);
    }

    private void SelectAllInputs(TaskCarryPreview p)
    {
        _reusePaths.Clear();
        foreach (var file in p.Files) _reusePaths.Add(file.Source.Path);
    }

    /// <summary>
    /// Adds up the bytes of the selected files and shows them in decimal megabytes with up to two
    /// decimals, so 1,500,000 bytes gives "1.5".
    /// </summary>
    private string SelectedInputSize(TaskCarryPreview p) =>
        (p.Files.Where(f => _reusePaths.Contains(f.Source.Path)).Sum(f => f.Source.Bytes) / 1_000_000d)
        .ToString("0.##", CultureInfo.InvariantCulture);


    protected override Task OnInitializedAsync() => RefreshAsync();

    private async Task RefreshAsync()
    {
        // Skips overlapping refreshes. A successful load also discards any open draft and any
        // stage being edited.
        if (_loading) return;
        _loading = true; _error = "";
        try
        {
            var snapshot = await MapStateService.GetProjectLaunchSnapshotAsync(RootId, _lifetime.Token);
            // A result that arrives after Dispose is dropped.
            if (!_disposed) { _snapshot = snapshot; _draft = null; _editing = null; }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!_disposed) _error = ProductionSpacePolicy.Clip(ex.Message, 220); }
        finally { _loading = false; }
    }

    private void Edit(string stage)
    {
        if (_snapshot is null) return;
        _draft = null;
        _editing = stage; _error = "";
        // Fills the form from the stage's existing record, or from defaults when the stage has no
        // record yet.
        var current = _snapshot.State.Records.FirstOrDefault(r => r.Stage == stage);
        _status = current?.Status ?? "not-started";
        _note = current?.Note ?? ""; _link = current?.Link ?? "";
    }

    private async Task ActAsync(Func<Task> action)
    {
        // Cancellation is swallowed silently, and any other error message is clipped to 240
        // characters for display.
        if (_busy || _disposed) return;
        _busy = true; _error = "";
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!_disposed) _error = ProductionSpacePolicy.Clip(ex.Message, 240); }
        finally { _busy = false; }
    }

    private Task SaveAsync() => ActAsync(async () =>
    {
        if (_snapshot is null || _editing is null) return;
        // Sends the snapshot's revision along with its workspace token. On success the whole
        // snapshot is replaced by the returned one.
        var saved = await MapStateService.SaveProjectLaunchRecordAsync(RootId, _snapshot.WorkspaceToken, _snapshot.State.Revision,
            _editing, _status, _note, _link, _lifetime.Token);
        if (!_disposed) { _snapshot = saved; _editing = null; _draft = null; }
    });

    private Task CheckFilesAsync() => ActAsync(async () =>
    {
        if (_snapshot is not null)
        {
            var saved = await MapStateService.CheckProjectLaunchDocumentsAsync(_snapshot, _lifetime.Token);
            if (!_disposed) _snapshot = saved;
        }
    });

    private Task PreparePackageAsync() => PrepareAsync("launch-kit");

    private Task PrepareAsync(string stage) => ActAsync(async () =>
    {
        // Clears the old draft and selections before the call, so a failed prepare leaves neither
        // behind.
        _draft = null; _reusePaths.Clear();
        var draft = await MapStateService.PrepareProjectLaunchAsync(RootId, stage, _lifetime.Token);
        // A new draft resets the options and selects every carried-over file by default.
        if (!_disposed) { _draft = draft; _prompt = draft.Prompt; _editing = null; _allowLocalRepairs = false; _limitRequests = false; _reusePaths.Clear(); if (draft.Carryover is not null) SelectAllInputs(draft.Carryover); }
    });

    private Task ExportAsync() => ActAsync(async () =>
    {
        if (_snapshot is not null)
        {
            var path = await MapStateService.ExportProjectLaunchHandoffAsync(_snapshot, _lifetime.Token);
            if (!_disposed) _exported = path;
        }
    });

    private Task StartAsync() => ActAsync(async () =>
    {
        if (_draft is null) return;
        // Uses CancellationToken.None, so disposing the component does not cancel the start.
        // Limits are sent only when enabled, and reuse paths only when the draft has a carryover.
        await MapStateService.StartProjectLaunchTaskAsync(_draft.Token, _prompt, CancellationToken.None,
            _allowLocalRepairs, _limitRequests ? new TaskRequestLimits(_maxRequests, _maxMinutes) : null,
            _draft.Carryover is null ? null : _reusePaths.ToArray());
        if (!_disposed) _draft = null;
    });

    public void Dispose()
    {
        _disposed = true;
        // Cancelling first lets pending calls that use the token see the cancellation.
        _lifetime.Cancel(); _lifetime.Dispose();
    }
}
