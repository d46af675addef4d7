/*
 * Holds a fixed catalog of business work areas, each with English and Korean titles and match
 * terms, and profiles that list which areas a kind of business map may use. Classify takes an
 * item's explicit area hint when one is given; otherwise it matches the item's kind and title
 * against the areas the chosen profile allows, in a fixed priority order. Anything unmatched falls
 * back to the production area. ValidateHints checks a proposed layout style and its anchors
 * against a set of area ids, and throws before any position is applied.
 */
namespace ZalvoTo.Shared.Services.Layout;

// Versioned semantic catalog for business canvases. These areas are not user data;
// they only tell the planner what a corporate map may contain.
public static class BusinessSpatialCatalog
{
    public const string DefaultId = "business-auto";
    public const string AreaKey = "CanvasBusinessAreaV1";
    public const string SubgroupKey = "CanvasBusinessSubgroupV1";
    public const string SpaceKey = "CanvasBusinessSpaceV1";
    public static readonly string[] Styles = ["open", "river", "constellation"];

    /// <summary>
    /// Each area has an id, English and Korean titles and substring terms; production comes last
    /// with no real terms because it only serves as the fallback.
    /// </summary>
    public static IReadOnlyList<BusinessArea> Areas { get; } = Array.AsReadOnly(new BusinessArea[]
    {
        A("planning", "Direction & planning", "목표·기획", "goal|vision|brief|world|strategy|roadmap|기획|세계관|목표|전략"),
        A("research", "Research & validation", "조사·수요 확인", "research|interview|competitor|시장|조사|인터뷰|경쟁|수요"),
        A("code", "Code & systems", "코딩·시스템", "code|coding|backend|frontend|database|api|코딩|소스|개발|서버|데이터베이스"),
        A("design", "Experience & design", "경험·디자인", "design|interface|ux|ui |wireframe|디자인|화면|사용성"),
        A("images", "Illustrations & images", "원화·이미지", "image|illustrat|sprite|texture|photo|이미지|그림|원화|사진|텍스처"),
        A("video", "Video production", "영상 제작", "video|trailer|animation|영상|동영상|트레일러|애니메이션"),
        A("3d", "3D assets & worlds", "3D 에셋·월드", "3d|mesh|modeling|rigging|metahuman|메시|모델링|리깅"),
        A("resources", "Audio & resources", "음성·기타 리소스", "audio|sound|tts|resource|font|localiz|음성|효과음|리소스|번역|현지화"),
        A("testing", "Testing & quality", "시험·품질 확인", "test|quality|bug|qa |테스트|시험|검수|오류|품질"),
        A("marketing", "Marketing strategy & copy", "마케팅 기획·문구", "marketing|copy|positioning|마케팅|문구|홍보|포지셔닝"),
        A("acquisition", "Campaigns & discovery", "광고·검색·유입", "campaign|ads |advert|seo|aso|landing|광고|검색|랜딩|유입"),
        A("partners", "Partners & distribution channels", "제휴·판매 채널", "affiliate|partner|influencer|outreach|제휴|인플루언서|파트너"),
        A("payments", "Pricing & payments", "가격·결제·구독", "payment|checkout|billing|subscription|pricing|가격|결제|구독|청구|정산"),
        A("distribution", "Release & delivery", "배포·전달", "deploy|release|store review|publish|배포|출시|심사|업로드"),
        A("customers", "Customers & support", "고객관리·문의", "customer|support|crm|onboarding|고객|문의|응대|온보딩"),
        A("analytics", "Results & improvement", "성과·분석·개선", "metric|analytic|retention|feedback|성과|지표|피드백|재방문|재구매"),
        A("automation", "Events & recurring work", "이벤트·반복 운영", "event|repeat|timer|automation|schedule|이벤트|반복|대기|예약|자동화"),
        A("sourcing", "Suppliers & sourcing", "상품 소싱·공급처", "supplier|sourcing|wholesale|소싱|공급|도매|매입"),
        A("catalog", "Products & product pages", "상품 구성·상세페이지", "catalog|sku|product page|listing|상품|상세페이지|제품군"),
        A("inventory", "Inventory & procurement", "재고·발주", "inventory|stock|procurement|재고|발주|입고"),
        A("shipping", "Shipping & fulfillment", "배송·물류", "shipping|fulfillment|logistics|배송|물류|포장|택배"),
        A("returns", "Returns & refunds", "반품·환불", "return|refund|반품|환불|교환"),
        A("editorial", "Editorial & scripts", "주제·대본·편집", "editorial|script|story|episode|대본|주제|편집|에피소드"),
        A("delivery", "Service delivery", "서비스 수행", "delivery|appointment|booking|서비스 수행|예약 상담|납품"),
        A("production", "Production & other work", "제작·기타 업무", "")
    });

    /// <summary>
    /// Splitting an empty string yields a single empty term, which is what production gets.
    /// </summary>
    static BusinessArea A(string id, string en, string ko, string terms) => new(
        id, en, ko, terms.Split('|'));
    /// <summary>
    /// Static fields initialise in textual order, so Common must stay above Profiles; otherwise
    /// With would read a null array while Profiles is being built.
    /// </summary>
    static string[] Common = ["planning", "research", "marketing", "acquisition", "partners", "payments", "distribution", "customers", "analytics", "automation", "production"];
    /// <summary>
    /// Distinct keeps the first occurrence, so Common's order leads and duplicate extras are
    /// dropped.
    /// </summary>
    static string[] With(params string[] extra) => [.. Common.Concat(extra).Distinct()];

    /// <summary>
    /// The default profile allows every catalog area, in catalog order.
    /// </summary>
    public static IReadOnlyList<BusinessSpatialProfile> Profiles { get; } = Array.AsReadOnly(new[]
    {
        new BusinessSpatialProfile(DefaultId, "Adapt to my business", "내 사업에 맞추기",
            "Only the work your business needs.", "실제로 필요한 영역만 펼칩니다.",
            Areas.Select(a => a.Id).ToArray()),
        new BusinessSpatialProfile("business-software", "Software & games", "앱·소프트웨어·게임",
            "Code, design, media, payments, release and customers.",
            "코딩·디자인·에셋·결제·배포·고객을 연결합니다.",
            With("code", "design", "images", "video", "3d", "resources", "testing")),
        new BusinessSpatialProfile("business-commerce", "Product sales", "상품 판매",
            "Sourcing, catalog, stock, payments, shipping and returns.",
            "소싱·상품·재고·결제·배송·반품을 연결합니다.",
            With("sourcing", "catalog", "images", "video", "inventory", "shipping", "returns")),
        new BusinessSpatialProfile("business-content", "Content & education", "콘텐츠·교육",
            "Research, scripts, media, channels and audience.",
            "조사·대본·미디어·채널·고객 반응을 연결합니다.",
            With("editorial", "images", "video", "resources", "design")),
        new BusinessSpatialProfile("business-service", "Services & client work", "서비스·대행",
            "Offers, client acquisition, delivery, billing and follow-up.",
            "제안·고객 확보·수행·결제·후속 관리를 연결합니다.",
            With("delivery", "design", "testing")),
        new BusinessSpatialProfile("business-research", "Research & experiments", "조사·실험",
            "Evidence, experiments, analysis and useful outcomes.",
            "근거·실험·분석·활용할 결과를 연결합니다.",
            With("code", "testing", "editorial", "resources"))
    });

    public static bool IsBusiness(string id) => Profiles.Any(p => p.Id == id);
    /// <summary>
    /// Throws for an unknown id.
    /// </summary>
    public static BusinessSpatialProfile Get(string id) =>
        Profiles.SingleOrDefault(p => p.Id == id) ??
        throw new InvalidOperationException("Unknown business map.");

    /// <summary>
    /// Null fails and an empty string passes, meaning "no hint". For example, "3d" and "web_app"
    /// pass, but "ux design" fails because of the space.
    /// </summary>
    public static bool ValidHint(string value) => value is { Length: <= 48 } &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    public static BusinessArea Classify(string profile, CanvasLayoutItem item)
    {
        // Subgroup is only checked here and is not used further in this method.
        if (!ValidHint(item.Area) || !ValidHint(item.Subgroup))
            throw new InvalidOperationException("Invalid business area hint.");
        // A non-empty area hint wins outright, even if the profile does not list that area. An id
        // outside the catalog becomes an ad hoc area with no terms; for example, "pop-up" gets the
        // title "pop up".
        if (item.Area.Length > 0)
            return Areas.FirstOrDefault(a => a.Id == item.Area) ??
                new BusinessArea(item.Area, item.Area.Replace('-', ' '), item.Area.Replace('-', ' '), []);
        // Get is reached only when there is no hint, so an unknown profile throws only in that
        // case.
        var allowed = Get(profile).Areas.ToHashSet();
        // Kind and title are joined with a space, so a term with a trailing space such as "ui "
        // matches only when a space follows it in this text.
        var text = $"{item.Kind} {item.Title}".ToLowerInvariant();
        // Processing belongs with the production it supports: video edit -> video, not editorial.
        foreach (var id in new[] { "returns", "shipping", "inventory", "sourcing", "3d", "video", "images", "resources", "payments", "acquisition", "partners", "customers", "automation", "analytics", "marketing", "testing", "research", "code", "design", "editorial", "planning", "catalog", "distribution", "delivery" })
        {
            // Every id in the list exists in Areas, so First finds a match.
            var area = Areas.First(a => a.Id == id);
            // The empty-term guard matters because Contains("") is always true.
            if (allowed.Contains(id) && area.Terms.Any(t => t.Length > 0 && text.Contains(t, StringComparison.OrdinalIgnoreCase)))
                return area;
        }
        // Production is also the result when a matching area is not in the profile;
        // business-service has no video, so a video item lands here.
        return Areas.First(a => a.Id == "production");
    }

    public static void ValidateHints(CanvasSpatialHints? hints, IEnumerable<string> areaIds)
    {
        // Null hints mean there is nothing to validate, not an error.
        if (hints is null) return;
        var known = areaIds.ToHashSet(StringComparer.Ordinal);
        // A null style fails the Contains check. The distinct check uses a?.AreaId so that null
        // anchors do not throw before the Any test rejects them. Coordinates must be finite and
        // lie in [0, 1], with at most 64 uniquely keyed anchors.
        if (!Styles.Contains(hints.Style) || hints.Anchors is null || hints.Anchors.Length > 64 ||
            hints.Anchors.Select(a => a?.AreaId).Distinct().Count() != hints.Anchors.Length ||
            hints.Anchors.Any(a => a is null || !known.Contains(a.AreaId) ||
                !double.IsFinite(a.X) || !double.IsFinite(a.Y) ||
                a.X < 0 || a.X > 1 || a.Y < 0 || a.Y > 1))
            throw new InvalidOperationException("The composition contains unknown areas or invalid anchors. No Canvas positions changed.");
    }
}
