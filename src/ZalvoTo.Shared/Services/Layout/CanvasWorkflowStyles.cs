/*
 * Defines the three workflow style ids and their display templates with English and Korean labels,
 * plus helpers that classify or normalize a style id.
 */
namespace ZalvoTo.Shared.Services.Layout;

public static class CanvasWorkflowStyles
{
    public const string Free = "workflow-free";
    public const string Company = "workflow-company";
    public const string Playbook = "workflow-playbook";
    public static IReadOnlyList<CanvasLayoutTemplate> All { get; } =
        Array.AsReadOnly(new[]
        {
            new CanvasLayoutTemplate(Free,"Free Workflow","자유형 Workflow",
                "Arrange work freely around its sequence and connections.",
                "업무 순서와 연결 관계를 자유롭게 펼칩니다.","horizontal"),
            new CanvasLayoutTemplate(Company,"Company Workflow","팀별 Workflow",
                "Keep teams in rows and grow their work to the right.",
                "팀은 세로로 유지하고 업무는 오른쪽으로 이어갑니다.","company"),
            new CanvasLayoutTemplate(Playbook,"Playbook Style","Playbook Style",
                "Build work from selected founder methods, alone or combined.",
                "선택한 사례의 사업 방식을 단독 또는 조합해 적용합니다.","company")
        });
    /// <summary>
    /// Playbook is grouped with Company here, matching the shared "company" value in their
    /// templates.
    /// </summary>
    public static bool IsTeamStyle(string id)=>id is Company or Playbook;
    /// <summary>
    /// Any id other than the two team styles, including null, maps to Free.
    /// </summary>
    public static string FromLegacy(string id)=>id==Playbook?Playbook:id==Company?Company:Free;
}
