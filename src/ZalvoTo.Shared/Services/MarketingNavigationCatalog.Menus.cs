/*
 * Holds a fixed, bilingual catalog for marketing navigation: a read-only list of top-level menu
 * items, and read-only lists of prepared prompt actions keyed by menu id. Every item and action
 * carries Korean and English text side by side, and Korean() turns a language tag into the choice
 * between them, as ResearchLabel uses it. Callers look up a menu through Items or Find, then its
 * actions through GetActions or FindAction. The "research" menu has no action list, and
 * ResearchLabel supplies labels for its five sources. CanPrepare is a separate guard over a draft
 * string and two board contexts.
 */
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// Nothing here is changed after type initialization, so no member needs a setup call before use.
/// </summary>
public static class MarketingNavigationCatalog
{
    /// <summary>
    /// The null-conditional call plus ?? turns a null language into false instead of throwing. The
    /// prefix test is ordinal and ignores case, so "ko", "KO" and "ko-KR" all give true and "en-US"
    /// gives false. Any string that begins with those two letters counts.
    /// </summary>
    public static bool Korean(string language) => language?.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Seven menus, in the order this list yields them. Each is built positionally: id, Korean
    /// label, English label, a Font Awesome icon class, then two Korean/English text pairs.
    /// Array.AsReadOnly wraps the array so callers cannot replace entries through the list. These
    /// ids are what Find matches, and six of them are also keys of Actions; "research" has none.
    /// </summary>
    public static IReadOnlyList<MarketingMenuItem> Items { get; } = Array.AsReadOnly(new MarketingMenuItem[]
    {
        new("research","자료 조사","Research","fa-solid fa-magnifying-glass","고객 관심, 성장 사례, 홍보·광고 사례를 찾아 기획의 근거로 모읍니다.","Explore customer interest, growth stories and marketing examples to inform your plan.","기존 사례 검색을 엽니다. 로그인이나 자료 연결이 필요할 수 있습니다.","Opens the existing case browser. Sign-in or a connected source may be required."),
        new("strategy","기획","Plan","fa-solid fa-compass-drafting","누구에게 무엇을 강조할지 정하고, 콘텐츠 방향과 작은 홍보 실험을 설계합니다.","Choose your audience and message, then plan content and a small marketing experiment.","방향 비교·주간 콘텐츠·랜딩 기획 중 선택해 요청을 준비합니다.","Choose a strategy, weekly content plan or landing-page brief to prepare a request."),
        new("copy","홍보글","Copy","fa-solid fa-pen-nib","제품 소개, SNS 게시물과 랜딩페이지 문구를 바로 수정해 쓸 초안으로 만듭니다.","Draft product introductions, social posts and landing-page copy you can revise and use.","선택한 요청을 입력창에 넣습니다. 보내기를 눌러야 AI가 실행됩니다.","Adds your chosen request to the input. AI runs only when you send it."),
        new("images","이미지","Images","fa-regular fa-image","광고 이미지, SNS 카드와 썸네일을 기존 이미지 생성기로 제작합니다.","Prepare ad images, social cards and thumbnails with the existing image generator.","이미지 요청을 준비합니다. 생성 전에 제품 설명과 모델을 확인하세요.","Prepares an image request. Review the product details and model before generating."),
        new("video","영상","Video","fa-solid fa-film","짧은 영상의 대본·장면을 기획하거나, 기존 영상 생성기로 이동합니다.","Write a short-video script and scenes, or prepare a request for the video generator.","대본 작성과 영상 파일 생성은 별도입니다. 생성량과 비용을 확인하세요.","A script is not a rendered video. Review generation limits and costs before sending."),
        new("ads","광고","Ads","fa-solid fa-bullhorn","광고 문안과 소재 방향을 비교하고, 고객 반응을 확인할 작은 실험을 준비합니다.","Compare ad messages and creative directions, then design a small customer-response test.","광고 기획과 초안만 준비합니다. 자동 게시·광고비 집행은 하지 않습니다.","Prepares plans and drafts only. It does not publish ads or spend an ad budget."),
        new("insights","반응 분석","Review","fa-solid fa-chart-line","제공한 조회·클릭·신청·구매 자료를 비교해 다음 콘텐츠의 개선점을 찾습니다.","Compare supplied views, clicks, sign-ups and purchases to improve your next content.","실제 자료를 넣어 주세요. 계정 실적을 자동으로 수집하거나 추정하지 않습니다.","Supply your actual data. This does not automatically collect or invent account results."),
    });
    /// <summary>
    /// Keys are compared ordinally, so they are case-sensitive. Each action is built through Text
    /// or Media with an id, Korean and English titles, Korean and English one-line summaries, then
    /// the full Korean and English prompts. Media prompts contain bracketed fields for the user to
    /// fill in. Only "kit" is copied with a with-expression to set StartsInTaskMode to true; the
    /// other eighteen keep the type's default. Copy actions use MarketingCopy, "script" and
    /// "scenes" use ShortVideoScript, and "kit" uses MarketingKit. A menu added to Items without a
    /// key here makes GetActions throw for it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<MarketingMenuAction>> Actions = new Dictionary<string, IReadOnlyList<MarketingMenuAction>>(StringComparer.Ordinal)
    {
        ["strategy"]=Array.AsReadOnly(new[]{
            Text("kit","마케팅 콘텐츠 묶음 제작","Create a content kit","방향 선택 → 홍보글·이미지·대본 → 결과 파일","Direction choice → posts, images and script → saved results","선택한 실제 제품 자료를 바탕으로 마케팅 콘텐츠 묶음을 만들어줘. 대상 고객과 홍보 방향 3개를 먼저 제안하고 내 선택을 기다려줘. 선택한 방향으로 서로 다른 홍보글 7개, 광고 이미지 2장, 쇼츠 대본 1개를 제작해줘. 각 결과를 따로 수정하고 파일로 쓸 수 있게 남겨줘. 자료가 없거나 핵심 사실이 부족하면 먼저 물어봐. 이미지의 기존 생성량·비용 확인을 유지하고, 게시·광고 집행·제품 코드 수정은 하지 마. 영상 파일을 만든 것처럼 말하지 마.","Create a marketing content kit from the actual product materials I selected. First propose three audience/message directions and wait for my choice. Then create seven distinct posts, two promotional images and one short-video script in that direction. Keep separate revisable results and usable files. Ask for missing product facts first. Preserve the existing image allowance and cost approval. Do not publish, spend an ad budget or modify product code. Do not call the script a rendered video.", CreativeStudioPurpose.MarketingKit)with{StartsInTaskMode=true},
            Text("directions","홍보 방향 3개 비교","Compare three directions","고객·메시지·접근 채널과 선택 이유","Audience, message, channels and trade-offs","내가 제공한 제품 자료를 바탕으로 홍보 방향 3개를 비교해줘. 각 방향의 대상 고객, 고객 문제, 강조할 실제 가치, 알릴 채널, 첫 콘텐츠와 다음 행동을 제안해줘. 추천은 가설로 표시하고 내가 선택하지 않은 방향을 확정하지 마.","Compare three marketing directions using the product materials I supplied. For each, explain the audience, problem, supported value, channel, first content and next action. Label recommendations as hypotheses; do not pretend I selected a direction."),
            Text("week","한 주 콘텐츠 기획","Plan a week of content","관심 유입·구매 고민 해결·실험을 나눠 기획","Balance discovery, purchase questions and experiments","제품과 고객 자료를 바탕으로 한 주에 사용할 콘텐츠 7편을 기획해줘. 관련 고객의 관심 유입 2편, 구매 고민 해결 4편, 새 가설 실험 1편을 출발안으로 하되 필요하면 비율을 바꿀 이유를 설명해줘. 각 편의 주제·훅·전달 가치·행동 유도·확인할 반응을 적어줘. 이 비율을 검증된 공식이라고 하지 마.","Plan seven pieces of content from my product and customer materials. Use two relevant discovery pieces, four purchase-question pieces and one experiment as an editable starting point. Explain any changes. Give a topic, hook, value, call to action and measurement for each. Do not call the mix a proven formula."),
            Text("landing","랜딩페이지 구성","Outline a landing page","첫 화면·근거·기능 설명·행동 유도","Hero, evidence, benefits and next action","실제 제품 자료로 랜딩페이지의 문구와 구성을 기획해줘. 첫 문장, 대상 고객, 핵심 가치, 확인된 근거, 기능 설명, 자주 묻는 질문과 행동 유도를 포함해줘. 부족한 근거는 미확인으로 남기고 코드 개발·배포는 하지 마.","Draft a landing-page structure and copy using actual product materials: opening line, audience, value, supported evidence, benefits, FAQ and call to action. Mark missing evidence; do not implement or deploy code.")}),
        ["copy"]=Array.AsReadOnly(new[]{
            Text("posts","SNS 게시물 7개","Seven social posts","첫 문장·본문·행동 유도가 있는 완성 초안","Finished hooks, bodies and calls to action","선택한 제품 자료를 바탕으로 대상 고객에게 맞는 SNS 홍보글 7개를 작성해줘. 각 글에 목적·첫 문장·완성 본문·행동 유도를 넣고, 같은 내용을 말만 바꾸지 말아줘. 채널이 정해지지 않았다면 채널 중립 초안으로 표시해줘.","Write seven distinct social posts for the audience in my supplied product materials. Include purpose, hook, complete body and call to action. Do not merely paraphrase the same idea. If no channel is specified, label them channel-neutral drafts.", CreativeStudioPurpose.MarketingCopy),
            Text("launch","제품 출시 소개","Product launch copy","짧은 소개와 자세한 소개 두 가지","A short announcement and a fuller introduction","제품의 실제 기능과 고객 문제를 바탕으로 출시 소개 초안 두 가지를 작성해줘. 하나는 짧은 소개, 하나는 사용 상황과 장점을 설명하는 글로 만들어줘. 미확인 가격·효능·사용자 수는 만들지 마.","Write two launch drafts from actual product features and customer problems: a short announcement and a fuller introduction with usage context. Do not invent prices, effectiveness or user counts.", CreativeStudioPurpose.MarketingCopy),
            Text("rewrite","기존 홍보글 다듬기","Improve existing copy","원문의 사실은 유지하고 세 가지 표현 비교","Preserve facts and compare three rewrites","내가 제공한 홍보글의 사실과 브랜드 말투를 보존하면서 표현을 세 가지로 다듬어줘. 무엇을 바꿨고 어떤 고객에게 더 적합한지 설명해줘. 원문이 없으면 원문을 요청하고 게시하지 마.","Give three revisions of my supplied marketing copy, preserving facts and brand voice. Explain the changes and audience fit. Ask for the original if missing, and do not publish.", CreativeStudioPurpose.MarketingCopy)}),
        ["images"]=Array.AsReadOnly(new[]{
            Media("ad-image","광고 이미지","Ad image","한 가지 메시지가 선명한 광고 소재","One clear message and visual focus",GlobalAiInputMode.Image,"제품/서비스: [설명을 입력하세요]\n대상 고객: [입력]\n강조할 메시지: [입력]\n참고 스타일: [입력]\n위 내용을 광고 이미지 한 장으로 표현해줘. 제공하지 않은 로고·가격·실적은 넣지 말고, 읽기 쉬운 여백과 한 가지 시각적 중심을 사용해줘.","Product/service: [describe it]\nAudience: [fill in]\nKey message: [fill in]\nReference style: [fill in]\nCreate one ad image from these details. Do not invent a logo, price or results. Use readable space and one clear visual focus."),
            Media("social-card","SNS 카드","Social card","피드에서 한눈에 읽히는 콘텐츠 카드","A simple, readable card for a social feed",GlobalAiInputMode.Image,"제품/주제: [입력]\n카드에 넣을 짧은 문구: [입력]\n브랜드 색과 스타일: [입력]\n이 내용을 SNS 카드 한 장으로 만들어줘. 제공된 문구를 정확하게 사용하고, 작은 화면에서도 읽히는 구성을 사용해줘.","Product/topic: [fill in]\nExact short text: [fill in]\nBrand colors and style: [fill in]\nCreate one social card. Preserve the supplied wording and use a layout readable on a small screen."),
            Media("thumbnail","썸네일","Thumbnail","주제를 명확히 보여주는 대표 이미지","An honest, clear visual for the topic",GlobalAiInputMode.Image,"영상/콘텐츠 주제: [입력]\n보여줄 핵심 장면: [입력]\n짧은 제목: [선택 입력]\n주제를 정확히 전달하는 썸네일을 만들어줘. 콘텐츠에 없는 장면·성과를 암시하지 말고 작은 크기에서도 알아보기 쉽게 해줘.","Content topic: [fill in]\nMain scene: [fill in]\nShort title: [optional]\nCreate a clear thumbnail faithful to this content. Do not imply scenes or results not present. Keep it legible at a small size.")}),
        ["video"]=Array.AsReadOnly(new[]{
            Text("script","쇼츠 대본","Short-video script","말할 내용·장면·화면 자막","Spoken text, scenes and captions","제공한 제품 자료로 짧은 홍보 영상 대본 한 편을 작성해줘. 첫 장면의 훅, 말할 내용, 장면별 화면, 자막과 마지막 행동 유도를 포함해줘. 영상 파일을 생성한 것처럼 말하지 마.","Write one short promotional video script from my product materials. Include an opening hook, spoken text, scene visuals, captions and a final call to action. Do not describe a script as a rendered video.", CreativeStudioPurpose.ShortVideoScript),
            Text("scenes","장면 구성 비교","Compare storyboards","같은 메시지를 보여주는 세 가지 방식","Three ways to visualize the same message","제품 가치를 짧은 영상으로 보여줄 장면 구성 세 가지를 제안해줘. 각각 고객의 상황, 제품을 사용하는 순간, 보여줄 근거와 마지막 행동을 정리해줘. 필요한 사진·화면 녹화와 아직 없는 자료를 구분해줘.","Suggest three short-video storyboards for the product's value: customer situation, moment of use, supporting evidence and next action. Separate available assets from photos or recordings still needed.", CreativeStudioPurpose.ShortVideoScript),
            Media("generate","영상 생성 입력","Video generation","기존 영상 생성기에 요청 준비","Prepare a request in the existing video generator",GlobalAiInputMode.Video,"제품/주제: [입력]\n원하는 장면과 움직임: [입력]\n참고 이미지/스타일: [입력]\n위 내용을 바탕으로 짧은 영상 한 편을 만들어줘. 생성 전에 입력창에서 모델·길이·비용을 확인하겠습니다. 제공하지 않은 제품 성과나 실제 사용 장면을 지어내지 마.","Product/topic: [fill in]\nScene and motion: [fill in]\nReference image/style: [fill in]\nCreate one short video from these details. I will review the model, duration and cost in the input before sending. Do not fabricate product results or authentic usage footage.")}),
        ["ads"]=Array.AsReadOnly(new[]{
            Text("angles","광고 문안 3종","Three ad angles","서로 다른 고객 문제와 메시지 비교","Compare different customer problems and messages","제품의 실제 가치로 광고 문안 세 가지를 만들어줘. 서로 다른 고객 문제를 다루고 제목·본문·행동 유도와 사용할 근거를 적어줘. 확인되지 않은 효과·할인·추천사를 만들지 말고 광고를 집행하지 마.","Create three ad-copy angles using supported product value. Address distinct customer problems; include headline, body, CTA and evidence. Do not invent results, discounts or testimonials, and do not launch ads."),
            Text("creative","광고 소재 구성","Creative brief","이미지·영상 제작에 넘길 구체적 지시","Clear directions for image or video production","선택한 광고 메시지를 이미지·영상 제작에 넘길 수 있는 소재 기획으로 정리해줘. 화면 구성, 필요한 제품 자료, 문구, 피할 표현을 포함하고 실제 파일 생성 전에는 완성됐다고 하지 마.","Turn the chosen ad message into an image/video creative brief with layout, required product assets, exact copy and wording to avoid. Do not claim assets are finished before actual generation."),
            Text("test","작은 광고 실험","Small ad experiment","대상·비교 항목·측정·중단 조건","Audience, comparison, measurement and stop rules","광고로 확인할 고객 가설 하나와 작은 비교 실험을 설계해줘. 바꿀 요소는 최소화하고 대상·목표 페이지·확인할 반응·중단 기준을 적어줘. 예산이 없으면 물어보고 실제 지출·계정 변경·게시를 하지 마.","Design a small ad experiment around one customer hypothesis. Minimize changed variables and state the audience, landing page, response metric and stop rule. Ask if a budget is missing; do not spend, change accounts or publish.")}),
        ["insights"]=Array.AsReadOnly(new[]{
            Text("compare","콘텐츠 반응 비교","Compare content results","자료가 있는 글·영상의 패턴 찾기","Find patterns in posts or videos with actual data","내가 제공한 콘텐츠와 조회·클릭·신청·구매 자료를 비교해줘. 같은 관찰 기간과 유료/자연 유입을 구분하고, 좋은 반응과 나쁜 반응의 차이를 가설 세 가지로 정리해줘. 자료가 없으면 자료를 요청하고 없는 값을 0으로 만들지 마.","Compare my supplied content and view, click, sign-up and purchase data. Account for observation windows and paid versus organic reach. Give three hypotheses for performance differences. Ask for missing data; missing values are not zero."),
            Text("next","다음 콘텐츠 결정","Choose the next content","관찰 결과에서 바꿀 요소 하나 정하기","Turn observations into one clear next test","제공한 마케팅 결과에서 유지할 것과 바꿀 것을 나누고 다음 콘텐츠 세 편을 제안해줘. 어떤 관찰을 근거로 했는지, 무엇을 바꿔 확인할지 적어줘. 조회 증가를 구매나 이익 증가로 단정하지 마.","Use my supplied marketing results to separate what to keep and change, then propose three next pieces of content. State the observation and variable to test. Do not treat more views as verified sales or profit."),
            Text("measure","측정 항목 정하기","Plan measurement","자료가 없을 때 모을 숫자와 기록 방법","Decide what to collect when data is missing","현재 제품의 홍보 목적에 맞춰 콘텐츠별로 기록할 숫자와 기간을 정해줘. 조회·클릭·문의·체험·구매를 분리하고, 실제 연결되지 않은 계정 자료를 자동 수집한다고 하지 마. 작은 기록표의 항목과 다음 판단 기준을 제안해줘.","Choose per-content metrics and observation periods for my product's marketing goal. Separate views, clicks, inquiries, trials and purchases. Do not claim automatic access to unconnected accounts. Suggest a small tracking table and decision criteria.")})
    };
    /// <summary>
    /// Scans the items linearly with ordinal, case-sensitive string ==. An unknown or null id
    /// returns the type's default value instead of throwing, so callers must handle a miss.
    /// </summary>
    public static MarketingMenuItem Find(string id) => Items.FirstOrDefault(i => i.Id == id);
    /// <summary>
    /// Unlike Find and FindAction, an unknown id throws ArgumentException naming id. "research" is
    /// such an id, because Actions has no entry for it. A null id makes the dictionary lookup throw
    /// ArgumentNullException.
    /// </summary>
    public static IReadOnlyList<MarketingMenuAction> GetActions(string id)
        => Actions.TryGetValue(id, out var value) ? value : throw new ArgumentException("Unknown creative menu.", nameof(id));
    /// <summary>
    /// Two-step lookup: the menu by MenuId, then the action by ActionId within that menu's list.
    /// Either miss returns null rather than throwing. For example, "copy"/"posts" finds the
    /// seven-posts action, while "copy"/"kit" gives null because "kit" is filed under "strategy".
    /// </summary>
    public static MarketingMenuAction FindAction(MarketingMenuChoice choice)
        => Actions.TryGetValue(choice.MenuId, out var actions)
            ? actions.FirstOrDefault(a => a.Id == choice.ActionId)
            : null;
    /// <summary>
    /// All four conditions must hold. They are evaluated left to right with short-circuiting, so a
    /// draft with text returns false before captured is read. That means captured may be null only
    /// when the draft is non-blank. The last test uses KnowledgeBoardContext's == operator, so a
    /// current context unequal to the captured one fails. Example: draft "" with captured settled,
    /// BoardId set and equal to current gives true; draft "hi" gives false whatever the contexts
    /// are.
    /// </summary>
    public static bool CanPrepare(string draft, KnowledgeBoardContext captured, KnowledgeBoardContext current)
        => string.IsNullOrWhiteSpace(draft) && captured.Settled && captured.BoardId is not null && captured == current;
    /// <summary>
    /// Maps five source ids to short labels, using Korean when Korean(language) is true. For
    /// example, ("pulse", "ko-KR") gives 고객 관심 and ("pulse", "en") gives Demand. These ids are
    /// separate from the menu ids in Items. Any other id, including null, which only the discard
    /// matches, throws ArgumentException without a parameter name.
    /// </summary>
    public static string ResearchLabel(string id, string language) => id switch {
        "seeker" => Korean(language) ? "시장 변화" : "Markets",
        "pulse" => Korean(language) ? "고객 관심" : "Demand",
        "playbook" => Korean(language) ? "성장 사례" : "Growth",
        "marketing" => Korean(language) ? "홍보 사례" : "Marketing",
        "ads" => Korean(language) ? "광고 사례" : "Ads",
        _ => throw new ArgumentException("Unknown source.")
    };
    /// <summary>
    /// Builds a text-mode action. This helper takes the prompt pair before purpose so that purpose
    /// can default to General. It then reorders its arguments into the constructor's order: id,
    /// titles, summaries, mode, purpose, prompts. Swapping pk and pe here would swap the Korean and
    /// English prompt slots.
    /// </summary>
    private static MarketingMenuAction Text(string id,string ko,string en,string dk,string de,string pk,string pe, CreativeStudioPurpose purpose=CreativeStudioPurpose.General)
        => new(id,ko,en,dk,de,GlobalAiInputMode.Text,purpose,pk,pe);
    /// <summary>
    /// Builds an action in the caller's input mode with purpose fixed at General, so actions made
    /// here never carry MarketingCopy, ShortVideoScript or MarketingKit.
    /// </summary>
    private static MarketingMenuAction Media(string id,string ko,string en,string dk,string de,GlobalAiInputMode mode,string pk,string pe)
        => new(id,ko,en,dk,de,mode,CreativeStudioPurpose.General,pk,pe);
}
