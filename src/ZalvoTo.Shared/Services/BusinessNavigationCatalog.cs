/*
 * Holds a fixed catalog of five business navigation sections, each with bilingual descriptions and
 * a source link, plus three bilingual prompt templates per section, and turns them into request
 * drafts. Every language choice goes through IsKorean, which treats only "ko" as Korean, so any
 * other value, including null, yields English text. BuildDraft checks the section id against Items
 * and then against Prompts, picks one prompt by index, adds a fixed boundary paragraph in the same
 * language, and then adds the caller's trimmed notes when there are any. CanInsertDraft lets a
 * caller check that the existing text is blank before placing a draft.
 */
namespace ZalvoTo.Shared.Services;

/// <summary>
/// Id is the key that Find matches and the key Prompts must also hold for BuildDraft to succeed;
/// Description returns DescriptionKo only for "ko", otherwise DescriptionEn.
/// </summary>
public sealed record BusinessNavigationItem(string Id, string Name, string IconClass,
    string DescriptionKo, string DescriptionEn, string SourceName, string SourceUrl)
{
    public string Description(string? language)
        => BusinessNavigationCatalog.IsKorean(language) ? DescriptionKo : DescriptionEn;
}

/// <summary>
/// Request supplies the opening paragraph of a BuildDraft result; Title is not read anywhere in
/// this catalog.
/// </summary>
public sealed record BusinessNavigationPrompt(string TitleKo, string TitleEn, string RequestKo,
    string RequestEn)
{
    public string Title(string? language) => BusinessNavigationCatalog.IsKorean(language) ? TitleKo : TitleEn;
    public string Request(string? language)
        => BusinessNavigationCatalog.IsKorean(language) ? RequestKo : RequestEn;
}

public static class BusinessNavigationCatalog
{
    /// <summary>
    /// Counted as string.Length of the trimmed notes, in UTF-16 units: 1600 characters pass, 1601
    /// make BuildDraft throw.
    /// </summary>
    public const int MaxNotes = 1600;

    /// <summary>
    /// Order follows the array literal; Find scans it front to back, so a repeated Id would only
    /// ever return its first entry.
    /// </summary>
    public static IReadOnlyList<BusinessNavigationItem> Items { get; } = Array.AsReadOnly<BusinessNavigationItem>([
        new("seeker", "Seeker", "fa-solid fa-compass",
            "돈이 움직이는 시장을 발견하세요", "Discover markets where money is moving.",
            "OpportunityEngine", "http://127.0.0.1:8790/opportunity-dashboard/?workspace=1"),
        new("pulse", "Pulse", "fa-solid fa-wave-square",
            "사람들이 관심을 보이고 지갑을 여는 곳", "See where people pay attention — and pay.",
            "PMF", "http://127.0.0.1:8792/?workspace=1"),
        new("playbook", "Playbook", "fa-solid fa-book-open",
            "창업가들의 시작·성장·실패에서 배우세요", "Learn from how founders start, grow and fail.", "Starter",
            "http://127.0.0.1:8790/opportunity-dashboard/?workspace=1&starter=1"),
        new("marketing", "Marketing", "fa-solid fa-bullhorn",
            "고객을 찾고 제품의 가치를 알리세요", "Find your customers and communicate your product's value.", "Marketing",
            "http://127.0.0.1:8790/opportunity-dashboard/?workspace=1&marketing=1"),
        new("ads", "Ads", "fa-solid fa-rectangle-ad",
            "광고 문안과 소재를 만들고 집행을 준비하세요", "Prepare ad copy, creative and a campaign plan.", "Ads",
            "http://127.0.0.1:8790/opportunity-dashboard/?workspace=1&ads=1")]);

    /// <summary>
    /// The ordinal comparer makes keys case-sensitive, so "Seeker" misses while "seeker" hits;
    /// every key maps to exactly three prompts, which bounds the promptIndex BuildDraft accepts to
    /// 0 through 2.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<BusinessNavigationPrompt>> Prompts =
        new Dictionary<string, IReadOnlyList<BusinessNavigationPrompt>>(StringComparer.Ordinal)
        {
            ["seeker"] = Array.AsReadOnly<BusinessNavigationPrompt>(
            [
                new("내게 맞는 사업 찾기", "Find a business that fits",
                    "내가 제공한 기술·기존 제품·시간·예산을 바탕으로 사업 후보 3개를 비교해줘. 누가 왜 돈을 낼지, 첫 고객에게 어떻게 접근할지, 시작하지 말아야 할 이유와 가장 먼저 확인할 가정을 정리하자.",
                    "Compare three business candidates using the skills, existing products, time and budget I have provided. Explain who might pay and why, how to reach a first customer, reasons not to start, and the first assumption to test."),
                new("시장 변화에서 기회 찾기", "Explore a market change",
                    "관심 시장에서 달라진 점을 근거와 날짜로 구분하고, 그 변화가 만든 고객 문제와 작은 사업 기회를 찾아줘. 관찰된 사실과 AI 가설은 나누자.",
                    "Identify changes in my market with dated evidence, the customer problems they create, and small business opportunities. Separate observations from AI hypotheses."),
                new("기회와 내 자산 조합하기", "Combine opportunities with my assets",
                    "제공된 시장 기회, 고객 반응 사례, 창업 경험에서 필요한 요소를 골라 내가 가진 기술·콘텐츠와 조합한 사업 후보를 만들어줘. 조합의 이유와 고객 확보 방법, 검증할 위험을 함께 설명하자.",
                    "Combine relevant supplied market opportunities, customer evidence and founder lessons with my existing technology or content. Explain the fit, how customers could be reached and what risks need testing.")
            ]),
            ["pulse"] = Array.AsReadOnly<BusinessNavigationPrompt>(
            [
                new("관심과 결제 근거 비교", "Compare attention and payment evidence",
                    "관련 제품 사례에서 관심·조회·다운로드와 실제 결제·반복 사용 근거를 구분해줘. 같은 원문을 여러 독립 근거로 세지 말고 출처, 관찰 기간과 미확인 내용을 표시하자.",
                    "Compare relevant product cases. Distinguish attention, views and downloads from payment and repeat-use evidence. Deduplicate common original sources and show dates, provenance and what remains unknown."),
                new("우리 제품에 적용하기", "Apply a lesson to this product",
                    "제공된 고객 반응·결제 사례와 현재 제품을 비교해서 적용해볼 변화 2개를 제안해줘. 다른 제품의 성과를 우리 제품의 수요로 단정하지 말고, 작은 검증 방법을 정리하자.",
                    "Compare supplied customer and payment evidence with this product. Propose two relevant changes and a small test for each; another product's success does not prove demand for ours."),
                new("반응을 확인할 실험 준비", "Prepare a demand test",
                    "사용할 이유와 지불할 이유를 나눠 확인할 작은 실험을 설계해줘. 대상 고객, 보여줄 결과물, 성공·변경·중단 기준을 정리하되 실제 고객 연락이나 공개는 하지 말자.",
                    "Design a small experiment separating reasons to use and reasons to pay. Specify the audience, deliverable and continue/change/stop criteria. Prepare only; do not contact people or publish.")
            ]),
            ["playbook"] = Array.AsReadOnly<BusinessNavigationPrompt>(
            [
                new("첫 고객을 얻은 방법", "Learn how founders found first customers",
                    "관련 창업 사례에서 첫 고객을 얻은 구체적인 방법을 찾아 비교해줘. 기존 구독자·경험·예산 같은 출발 조건도 함께 적고, 지금 우리에게 적용 가능한 부분을 고르자.",
                    "Compare how relevant founders found their first customers, including starting audience, skills and budget. Identify what is actually transferable to our situation."),
                new("성장·실패에서 배우기", "Study growth and failure",
                    "관련 창업 경험에서 성장한 조건과 실패·정체한 이유를 함께 살펴보자. 창업자 자기보고와 확인된 자료를 나누고, 우리가 피할 실수와 시험할 방법을 정리해줘.",
                    "Study both growth conditions and failure or stagnation in relevant founder stories. Separate self-reports from verified evidence, and identify mistakes to avoid and approaches to test."),
                new("사례를 조합해 신사업 만들기", "Combine lessons into a business idea",
                    "제공된 창업 경험과 고객 반응 사례에서 고객 문제·제품 사용 방식·수익 방식·유입 방법을 골라 새 사업 후보로 조합해줘. 기능을 무작정 더하지 말고 서로 어울리는 이유를 설명하자.",
                    "Combine customer problems, product experiences, revenue approaches and acquisition methods from supplied cases into a business candidate. Explain why they fit rather than merely stacking features.")
            ]),
            ["marketing"] = Array.AsReadOnly<BusinessNavigationPrompt>(
            [
                new("첫 고객에게 가는 길", "Plan a path to first customers",
                    "현재 제품의 첫 고객을 찾는 마케팅 계획을 준비해줘. 고객이 모이는 곳, 제품 가치 한 문장, 전달할 자료와 작은 실험을 정리하자. 실제 게시·발송·고객 연락은 별도 확인 전에는 하지 말자.",
                    "Prepare a marketing plan for this product's first customers: where to reach them, one clear value statement, useful materials and a small experiment. Do not post, send messages or contact customers without a separate review."),
                new("제품 소개와 출시 문안", "Draft product and launch copy",
                    "현재 제품의 실제 기능과 검증된 결과만 사용해 제품 소개, 출시 안내와 짧은 홍보 문안을 작성해줘. 과장된 수익·효과·사용자 수를 만들지 말고 초안으로 준비하자.",
                    "Draft product, launch and short promotional copy using only actual features and verified results. Do not invent income, effectiveness or user-count claims. Keep this as unpublished draft material."),
                new("반응을 보고 다음 실험", "Choose the next marketing experiment",
                    "내가 제공한 유입·문의·사용·구매 자료를 구분해 살펴보고 다음 마케팅 실험을 제안해줘. 자료가 없으면 없다고 표시하고, 유입 증가를 판매나 이익 증가로 바꿔 말하지 말자.",
                    "Review the traffic, inquiries, usage and purchases I supplied separately, and propose the next marketing experiment. Mark missing data as missing; traffic is not sales or profit.")
            ]),
            ["ads"] = Array.AsReadOnly<BusinessNavigationPrompt>(
            [
                new("광고 문안·소재 기획", "Prepare ad copy and creative",
                    "제품의 실제 가치와 목표 고객을 바탕으로 다른 접근의 광고 문안 3개와 이미지·영상 소재 기획을 준비해줘. 생성되지 않은 소재를 완성됐다고 하지 말고, 광고 계정 연결·게시·집행은 하지 말자.",
                    "Prepare three distinct ad-copy approaches and image/video creative briefs from this product's actual value and audience. Do not claim ungenerated media exists, connect ad accounts, publish or launch ads."),
                new("작은 광고 실험 설계", "Design a small ad experiment",
                    "광고 실험의 대상·문안·소재·목표 페이지·측정 방법·중단 조건을 정리해줘. 예산은 내가 제시한 경우에만 가정으로 사용하고, 실제 지출·계정 변경·자동 집행은 하지 말자.",
                    "Design an ad experiment with audience, copy, creative, landing page, measurement and stop conditions. Use a budget only if I provided it, labeled as an assumption. Do not spend, change accounts or launch campaigns."),
                new("광고 결과 비교", "Compare supplied ad results",
                    "제공한 광고 결과의 기간·통화·노출·클릭·구매·비용을 확인하고 비교해줘. 없는 값을 0으로 만들지 말고 매출·환불·비용이 불완전하면 순이익을 계산하지 말자. 다음 변경안을 제안만 해줘.",
                    "Compare supplied ad results after checking period, currency, impressions, clicks, purchases and costs. Missing values are not zero; incomplete sales, refunds or costs cannot establish net profit. Propose changes without applying them.")
            ])
        };

    /// <summary>
    /// Case-insensitive but exact, so "KO" counts as Korean, while "ko-KR", an empty string and
    /// null all fall back to English.
    /// </summary>
    public static bool IsKorean(string? language)
        => string.Equals(language, "ko", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Compares with ordinal, case-sensitive ==, and returns null rather than throwing for an
    /// unknown id.
    /// </summary>
    public static BusinessNavigationItem? Find(string id)
        => Items.FirstOrDefault(item => item.Id == id);

    /// <summary>
    /// An unknown id throws ArgumentException instead of returning an empty list, so callers never
    /// get a section without prompts.
    /// </summary>
    public static IReadOnlyList<BusinessNavigationPrompt> GetPrompts(string id) =>
        Prompts.TryGetValue(id, out var prompts)
            ? prompts
            : throw new ArgumentException("Unknown business section.", nameof(id));

    /// <summary>
    /// Null, empty or whitespace-only text counts as free for a draft; any visible character blocks
    /// insertion so existing input is not overwritten.
    /// </summary>
    public static bool CanInsertDraft(string? existing) => string.IsNullOrWhiteSpace(existing);

    public static string BuildDraft(string id, int promptIndex, string? language, string? notes)
    {
        // Checking Items first means a section must be both listed and have prompts; either gap
        // gives the same "Unknown business section." error.
        if (Find(id) is null) throw new ArgumentException("Unknown business section.", nameof(id));
        var prompts = GetPrompts(id);
        // The uint cast folds the negative check into one comparison: -1 becomes 4294967295, which
        // is at least 3, so it throws just like 3 does.
        if ((uint)promptIndex >= (uint)prompts.Count) throw new ArgumentOutOfRangeException(nameof(promptIndex));
        // Null becomes empty, and the trim happens before the length limit so surrounding
        // whitespace never counts toward MaxNotes.
        notes = (notes ?? "").Trim();
        if (notes.Length > MaxNotes) throw new ArgumentException("The additional request is too long.", nameof(notes));
        var korean = IsKorean(language);
        // The boundary paragraph is added to every draft, in the same language as the chosen
        // request, whatever the notes say.
        var boundary = korean
            ? "Seeker·Pulse·Playbook의 실제 자료를 전달받은 경우에만 그 자료를 참고했다고 말해줘. 연결되거나 제공되지 않은 DB·사례·수치를 읽었다고 하지 말고, 필요한 자료와 미확인 내용을 분명히 밝혀줘. 이번 요청은 검토·준비이며 실행 권한이나 지출 승인이 아니야."
            : "Only claim to use Seeker, Pulse or Playbook data when the actual records were supplied or explicitly connected. Do not pretend to have read unavailable databases, cases or figures. State needed inputs and uncertainty. This request is for review/preparation, not authorization to execute external actions or spend.";
        // For "ads", index 2, language "en" and notes "  keep short ", the result is the English
        // ad-results request, a blank line, the English boundary, a blank line, "Additional
        // request:", a newline and "keep short"; with empty notes the draft ends right after the
        // boundary.
        return prompts[promptIndex].Request(language) + "\n\n" + boundary +
               (notes.Length == 0 ? "" : "\n\n" + (korean ? "추가 요청:\n" : "Additional request:\n") + notes);
    }
}
