/*
 * Blazor view that resolves a task's project-memory snapshot each time its parameters change and
 * shows either that snapshot or a localized error.
 */
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;

namespace ZalvoTo.Shared.Components;

public partial class TaskProjectMemoryView : ComponentBase
{
    [Inject] private MindMapStateService Map { get; set; } = null!;
    [Inject] private AppLanguageService Language { get; set; } = null!;

    [Parameter] public Guid RootId { get; set; }
    [Parameter] public bool Preview { get; set; }
    [Parameter] public MindMapStateService? Runtime { get; set; }
    [Parameter] public TaskProjectMemorySnapshot? Snapshot { get; set; }

    private string _error = "";
    private TaskProjectMemorySnapshot? _snapshot;

    /// <summary>
    /// Returns Korean when the language code starts with "ko" in any case, such as "ko-KR", and
    /// English otherwise.
    /// </summary>
    private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

    protected override void OnParametersSet()
    {
        // Both fields are reset first, so an old error or snapshot does not outlive a parameter
        // change, and a read failure leaves _snapshot null.
        _error = "";
        _snapshot = null;
        // A passed Snapshot wins; otherwise an empty RootId gives null, and any other id is read
        // from Runtime, or from the injected Map when Runtime is null.
        try { _snapshot = Snapshot ?? (RootId == Guid.Empty ? null : (Runtime ?? Map).GetTaskProjectMemory(RootId)); }
        catch (Exception) { _error = T("This Task's memory copy could not be read. Do not treat it as current project memory.", "이 Task의 기억 사본을 읽지 못했습니다. 현재 프로젝트 기억으로 간주하지 마세요."); }
    }
}
