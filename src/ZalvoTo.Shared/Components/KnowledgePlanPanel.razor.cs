/*
 * Runs a propose, apply and run sequence against the injected mind map state. Propose requests a
 * preview: a workflow rebuild when ExistingBusinessId is set, otherwise a new business. Apply
 * commits that preview's token, and Run starts work on the applied proposal. Each step first
 * checks that the knowledge context captured at initialization is still current. Apply also
 * compares a selection stamp taken at proposal time, so a plan built on changed cases is refused.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

public partial class KnowledgePlanPanel : ComponentBase, IDisposable
{
    [Inject] private MindMapStateService Map { get; set; } = null!;
    [Inject] private AppLanguageService Language { get; set; } = null!;
    [Parameter] public bool Playbook { get; set; }
    [Parameter] public Guid ExistingBusinessId { get; set; }
    [Parameter] public EventCallback OnSaved { get; set; }
    private readonly CancellationTokenSource _life = new();
    private CancellationTokenSource? _planning;
    private KnowledgeBoardContext _context = new(null, 0L, false);
    private string _direction = "", _error = "", _sourceStamp = "";
    private CanvasWorkspacePreview? _preview;
    private CanvasWorkspaceApplied? _applied;
    private bool _busy, _started, _disposed;
    private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;
    /// <summary>
    /// Fingerprints the selection from each item's identity, card version and raw detail JSON,
    /// joined by "|", so editing any item changes the string.
    /// </summary>
    private string Stamp() => string.Join("|", Map.ReadKnowledgeSelection().Select(i => KnowledgeEvidencePolicy.Identity(i) + ":" + i.Card.Version + ":" + i.Detail.GetRawText()));
    protected override void OnInitialized() => _context = Map.KnowledgeContext();
    private async Task Propose()
    {
        if (_busy) return;
        // The stamp is taken before the await so it records the selection the proposal is built
        // from.
        _busy = true; _error = ""; _sourceStamp = Stamp();
        _planning?.Dispose();
        // The previous planning source is released first, and linking to _life means disposal also
        // cancels planning.
        _planning = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        try
        {
            var preview = ExistingBusinessId != Guid.Empty
                ? await Map.ProposeKnowledgeWorkflowRebuildAsync(_context, ExistingBusinessId, _direction, _planning.Token)
                : await Map.ProposeKnowledgeBusinessAsync(_context, _direction, Playbook, _planning.Token);
            // A result that arrives after disposal, or after the context has moved on, is dropped.
            if (!_disposed && Map.IsKnowledgeContextCurrent(_context)) _preview = preview;
        }
        catch (OperationCanceledException) { if (!_disposed) _error = T("Planning stopped. Existing work is preserved.", "기획을 중지했습니다. 기존 업무는 유지됩니다."); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or KnowledgeReadException) { if (!_disposed) _error = TaskFailureAlertPolicy.SafeDetail(ex.Message); }
        finally { _busy = false; }
    }
    private async Task Apply()
    {
        if (_busy || _preview is null) return;
        _busy = true; _error = "";
        try
        {
            // Refuses a preview whose source cases or Canvas changed since Propose.
            if (!Map.IsKnowledgeContextCurrent(_context) || _sourceStamp != Stamp())
                throw new InvalidOperationException(T("Cases or Canvas changed. Review a new proposal.", "사례나 Canvas가 바뀌었습니다. 새 사업안을 확인해주세요."));
            _applied = Map.ApplyCanvasWorkspaceRevision(_preview.Token);
            // The preview is cleared so its token cannot be applied a second time.
            _preview = null;
            if (ExistingBusinessId != Guid.Empty)
                await Map.RebuildCanvasWorkflowDisplayAsync(ExistingBusinessId, "workflow-playbook");
            await OnSaved.InvokeAsync();
        }
        catch (InvalidOperationException ex) { _error = TaskFailureAlertPolicy.SafeDetail(ex.Message); }
        finally { _busy = false; }
    }
    private async Task Run()
    {
        // _started is never reset, so Run starts work at most once per component.
        if (_started || _busy || _applied is null || !Map.IsKnowledgeContextCurrent(_context)) return;
        _started = true; _error = "";
        try { await Map.StartCanvasBusinessWorkAsync(_applied.ProposalId, 96); }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException) { if (!_disposed) _error = TaskFailureAlertPolicy.SafeDetail(ex.Message); }
    }
    private void OpenOriginal()
    {
        if (_applied is not null && Map.IsKnowledgeContextCurrent(_context))
            Map.OpenCanvasBusinessControls((_context.BoardId?.ToString("D")) ?? "", _context.Epoch,
                _applied.NewTasks.Length == 0 && ExistingBusinessId != Guid.Empty ? ExistingBusinessId : _applied.ProposalId);
    }
    private void Cancel() => _planning?.Cancel();
    /// <summary>
    /// Both sources are cancelled before disposal so pending awaits observe cancellation.
    /// </summary>
    public void Dispose() { _disposed = true; _life.Cancel(); _planning?.Cancel(); _planning?.Dispose(); _life.Dispose(); }
}
