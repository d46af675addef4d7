/*
 * Supplies localized display labels for a Work progress preview whose Canvas/Task data and
 * task-selection callback come from the parent. Each label is chosen between English and Korean
 * text from the current language code. Known kind and source strings get fixed labels, and
 * unrecognized ones fall back.
 */
using Microsoft.AspNetCore.Components;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Product-owned Work preview. Consumes already-hydrated Canvas/Task read
/// models; it never opens files, networks, provider processes, or ledgers.
/// </summary>
public partial class CanvasBusinessProgressView : ComponentBase
{
	[Inject] private AppLanguageService Language { get; set; } = default!;
	[Parameter] public CanvasBusinessProgress? Progress { get; set; }
	[Parameter] public EventCallback<Guid> OnTaskSelected { get; set; }

	/// <summary>
	/// The check ignores case and matches a prefix, so "ko-KR" picks Korean and any other code
	/// picks English.
	/// </summary>
	private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;

	/// <summary>
	/// Any kind not listed, such as "invoice", gets the uncertain-outcome label.
	/// </summary>
	private string Kind(string kind) => kind switch
	{
		"artifact" => T("Produced file", "생성 파일"),
		"external-action" => T("External action", "외부 실행"),
		"sale" => T("Sale observation", "판매 관찰"),
		"refund" => T("Refund observation", "환불 관찰"),
		"cost" => T("Cost observation", "비용 관찰"),
		"lead" => T("Customer interest", "고객 관심 관찰"),
		_ => T("Uncertain outcome", "결과 확인 필요"),
	};

	/// <summary>
	/// An unknown source is shown as-is after a prefix, so "import" becomes "Recorded source:
	/// import".
	/// </summary>
	private string Provenance(string source) => source switch
	{
		"user-reported" => T("User reported · not independently verified", "사용자 입력 · 독립 검증 아님"),
		"task-produced-file" => T("Task file index · not a sales receipt", "Task 파일 기록 · 매출 근거 아님"),
		_ => T("Recorded source: ", "기록된 출처: ") + source,
	};
}
