/*
 * A scope failure for creative tasks whose message shown to the user can be given in Korean.
 */
namespace ZalvoTo.Shared.Services;

internal sealed class CreativeTaskScopeException(string message, bool approval = false) : InvalidOperationException(message)
{
    public bool ReviewRequired { get; } = approval;

    /// <summary>
    /// For Korean, ReviewRequired chooses one of two fixed texts; otherwise the constructor's
    /// message is used.
    /// </summary>
    public string Visible(bool korean) => korean
        ? (ReviewRequired
            ? "콘텐츠 묶음의 방향 선택 단계에서 먼저 확인해 주세요. 선택 없이 제작하지 않았습니다."
            : "기획·콘텐츠 제작에서는 코드 실행이나 외부 게시를 하지 않습니다. 작업 구성을 확인해 주세요.")
        : Message;
}
