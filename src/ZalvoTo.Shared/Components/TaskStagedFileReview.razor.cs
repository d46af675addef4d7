/*
 * Turns a saved staged-file review into a read-only display model and supplies the text helpers
 * its markup uses. Whenever parameters are set, the review, expected root, content request and
 * complete files are passed together to TaskStagedFilePresentation.Read, and the summary it
 * returns replaces _view. The remaining members are pure formatting: the English or Korean choice,
 * byte sizes, and a label and message for each preview state.
 */
using Microsoft.AspNetCore.Components;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// A read-only explanation of a saved staged-file review.
/// It displays the before/after comparison (or a safe preview state);
/// it never reads another file, chooses an action, or applies content.
/// </summary>
public partial class TaskStagedFileReview
{
    [Parameter] public TaskStagedNodePending? Review { get; set; }
    [Parameter] public Guid ExpectedRootId { get; set; }
    [Parameter] public bool Korean { get; set; }
    [Parameter] public TaskStagedNodeRequest? ContentRequest { get; set; }
    [Parameter] public TaskStagedReviewedTextFile[]? CompleteFiles { get; set; }
    /// <summary>
    /// Placeholder summary with an empty array and zero counts, so the markup has a non-null value
    /// to render before OnParametersSet first runs.
    /// </summary>
    TaskStagedFileSummary _view = new(false, "", false, Array.Empty<TaskStagedFileView>(), 0, 0, 0L);
    /// <summary>
    /// Recomputed on every parameter update, so the displayed summary always reflects the latest
    /// parameters.
    /// </summary>
    protected override void OnParametersSet() => _view = TaskStagedFilePresentation.Read(
        Review, ExpectedRootId, ContentRequest, CompleteFiles);
    /// <summary>
    /// Returns the Korean text when Korean is true; otherwise returns the English text.
    /// </summary>
    string T(string en, string ko) => Korean ? ko : en;
    /// <summary>
    /// Below 1024 the byte count is shown unchanged; the "0.#" format keeps at most one decimal, so
    /// 1536 becomes "1.5 KB", 2048 becomes "2 KB" and 1048576 becomes "1 MB".
    /// </summary>
    static string Size(long bytes) => bytes < 1024 ? $"{bytes} B"
        : bytes < 1024 * 1024 ? $"{bytes / 1024d:0.#} KB"
        : $"{bytes / (1024d * 1024d):0.#} MB";
    /// <summary>
    /// An unrecognised or null state falls through to the generic "No text preview" label.
    /// </summary>
    string PreviewLabel(string state) => state switch
    {
        "complete" => T("Complete saved text", "전체 텍스트"),
        "partial" => T("Partial preview", "일부 미리보기"),
        "empty" => T("Empty file", "빈 파일"),
        "absent" => T("Did not exist", "기존 파일 없음"),
        "too-large" => T("Exceeds complete-text limit", "전체 텍스트 표시 한도 초과"),
        _ => T("No text preview", "텍스트 미리보기 없음"),
    };
    /// <summary>
    /// Only "too-large", "empty" and "absent" get specific wording; every other state shares the
    /// final generic message.
    /// </summary>
    string PreviewMessage(string state) => state switch
    {
        "too-large" => T("This file exceeds the 128 KiB complete-text limit. Its contents have not been fully displayed or approved here.", "전체 텍스트 표시 한도인 128 KiB를 넘는 파일입니다. 이 화면에서 전체 내용을 표시하거나 승인한 것은 아닙니다."),
        "empty" => T("This is an empty file, not missing content.", "내용이 없는 빈 파일입니다. 미리보기가 누락된 것은 아닙니다."),
        "absent" => T("A new file will be created at this relative path only after separate approval.", "별도 승인 후 이 경로에 새 파일을 만들 예정입니다."),
        _ => T("The saved record has no readable text preview. This does not mean the file is empty or unchanged.", "저장된 기록에 읽을 수 있는 텍스트가 없습니다. 빈 파일이거나 변경이 없다는 뜻은 아닙니다."),
    };
}
