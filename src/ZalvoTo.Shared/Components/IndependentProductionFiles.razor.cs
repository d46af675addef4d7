/*
 * Lists a task's produced files and, when asked, shows an HTML preview in a sandboxed iframe along
 * with whether recorded checks pass. ReadAsync fetches the preview for RootId from the state
 * service. It then passes the HTML and images to a script's previewDocument function to build one
 * document, and stores that document with the check result. The script module is imported on the
 * first read and reused afterwards. One cancellation source tied to the component's lifetime ends
 * pending reads on disposal, and _disposed stops late results from being stored.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Displays an independent Task's produced files and a sandboxed local
/// page preview together with its recorded check result.
/// </summary>
public class IndependentProductionFiles : ComponentBase, IAsyncDisposable
{
    [Parameter, EditorRequired] public MindMapStateService Runtime { get; set; } = default!;
    [Parameter] public Guid RootId { get; set; }
    [Inject] private AppLanguageService Language { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    private IJSObjectReference? _module;
    private string? _html;
    private string _error = "";
    private bool _reading;
    private bool _passed;
    private bool _disposed;
    /// <summary>
    /// Every await in ReadAsync takes this token. Both disposal and cancellation happen in
    /// DisposeAsync.
    /// </summary>
    private readonly CancellationTokenSource _life = new();

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section"); __builder.AddAttribute(1, "class", "independent-production-files"); __builder.AddAttribute(2, "data-independent-files", "true");
        __builder.OpenElement(3, "h3"); __builder.AddContent(4, T("Page preview", "페이지 미리보기")); __builder.CloseElement();
        __builder.AddMarkupContent(5, @"
    ");
        __builder.OpenElement(6, "p"); __builder.AddContent(7, T("Local preview only. Scripts and external requests are disabled.", "공개 사이트가 아닌 로컬 미리보기입니다. 스크립트와 외부 요청은 차단됩니다.")); __builder.CloseElement();
        // The button shows only when the runtime reports a site for this root. It is disabled
        // while a read runs or while the canvas task for the root is busy.
        if (Runtime.HasTaskSite(RootId)) { __builder.OpenElement(8, "button"); __builder.AddAttribute(9, "data-independent-preview", "true"); __builder.AddAttribute(10, "disabled", _reading || Runtime.IsCanvasTaskBusy(RootId)); __builder.AddAttribute(11, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, ReadAsync)); __builder.AddContent(12, T("Verify files and preview", "파일 확인 후 미리보기")); __builder.CloseElement(); }
        // The two-argument AddAttribute renders sandbox with no token list, and an empty sandbox
        // applies every restriction, so scripts in the srcdoc do not run. The check text appears
        // only next to a preview.
        if (_html is not null) { __builder.OpenElement(13, "p"); __builder.AddAttribute(14, "data-independent-checks", _passed); __builder.AddContent(15, _passed ? T("Recorded local checks match these files.", "기록된 로컬 검사가 현재 파일과 일치합니다.") : T("These files do not have matching passed local checks.", "이 파일과 일치하는 검사 통과 기록이 없습니다.")); __builder.CloseElement(); __builder.OpenElement(16, "iframe"); __builder.AddAttribute(17, "title", "Independent local page preview"); __builder.AddAttribute(18, "sandbox"); __builder.AddAttribute(19, "srcdoc", _html); __builder.CloseElement(); }
        if (_error.Length > 0) { __builder.OpenElement(20, "p"); __builder.AddAttribute(21, "role", "alert"); __builder.AddContent(22, _error); __builder.CloseElement(); }
        // GetTaskProducedFiles is called once here for the count and again below for the rows.
        __builder.OpenElement(23, "details"); __builder.AddAttribute(24, "data-independent-file-paths", "true"); __builder.OpenElement(25, "summary"); __builder.AddContent(26, T("File paths and sizes", "파일 경로·크기")); __builder.AddMarkupContent(27, " · "); __builder.AddContent(28, Runtime.GetTaskProducedFiles(RootId).Count); __builder.CloseElement();
        // The size is shown as the raw byte number, so 2048 renders as "2048 bytes".
        foreach (var file in Runtime.GetTaskProducedFiles(RootId)) { __builder.OpenElement(29, "div"); __builder.OpenElement(30, "code"); __builder.AddContent(31, file.Path); __builder.CloseElement(); __builder.OpenElement(32, "small"); __builder.AddMarkupContent(33, " · "); __builder.AddContent(34, file.Bytes); __builder.AddContent(35, " bytes"); __builder.CloseElement(); __builder.CloseElement(); }
        __builder.CloseElement(); __builder.CloseElement();
        __builder.AddMarkupContent(36, "\n");
        __builder.AddMarkupContent(37, "<style>.independent-production-files{margin:16px 0;font-size:13px}.independent-production-files code{overflow-wrap:anywhere}.independent-production-files details{margin-top:12px;font-size:12px}.independent-production-files iframe{width:100%;height:370px;box-sizing:border-box;background:white;border:1px solid #bbc8d8;margin-top:12px}.independent-production-files [role=alert]{color:#9d302a}</style>");
    }

    private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

    private async Task ReadAsync()
    {
        if (_reading) return;
        // Clearing the old preview and error first keeps a failed read from leaving an earlier
        // preview paired with its old check result.
        _reading = true; _error = ""; _html = null;
        // Cancellation caused by disposal is swallowed silently. Any other exception becomes the
        // alert text, clipped to 800 characters.
        try
        {
            TaskSitePreview preview = await Runtime.GetTaskSitePreviewAsync(RootId, _life.Token);
            // The import happens lazily on the first read and is cached in _module for later reads
            // and for disposal.
            if (_module is null) _module = await JS.InvokeAsync<IJSObjectReference>("import", _life.Token, "./_content/ZalvoTo.Shared/js/launch-site-preview.mjs?v=20260920-mixed-v1");
            string doc = await _module.InvokeAsync<string>("previewDocument", _life.Token, preview.Html, preview.Images);
            // _html and _passed are set together, so the check message always describes the
            // document being shown. Nothing is stored once the component is disposed.
            if (!_disposed) { _html = doc; _passed = preview.CommandsPassed; }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!_disposed) _error = ProductionSpacePolicy.Clip(ex.Message, 800); }
        finally { _reading = false; }
    }

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        // Cancelling before disposing ends any awaits still pending on the token.
        _life.Cancel(); _life.Dispose();
        // Only JSDisconnectedException is caught, which is the failure raised when the JS side is
        // already gone.
        if (_module is not null) { try { await _module.DisposeAsync(); } catch (JSDisconnectedException) { } }
    }
}
