/*
 * Renders a floating panel for one business-navigation section, where the user searches knowledge
 * cases, pages through results, opens a case's detail and builds a selection held by the mind-map
 * state service. A change of the section Id makes OnParametersSetAsync reset all view state,
 * resolve the current user and call LoadPage, which fetches pages through Map.KnowledgeReader and
 * keeps a small cache per section and query. A generation counter, bumped by CancelReads, and an
 * auth revision counter let late async results be dropped after a reset, a newer request, a
 * sign-in change or disposal. After each render a JS module is told whether it may call LoadNext
 * when the list's sentinel scrolls into view. Event subscriptions added in OnInitialized are
 * removed again in DisposeAsync.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Implements IAsyncDisposable so DisposeAsync can unsubscribe from the service's events and tear
/// down the JS module; the _disposed flag it sets is checked after nearly every await in this
/// class.
/// </summary>
public class BusinessNavigationPanel : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Shared state service: source of the knowledge reader, the current selection, the board
    /// context and the events this panel subscribes to.
    /// </summary>
    [Inject] private ZalvoTo.Shared.Services.MindMapStateService Map { get; set; } = null!;
    /// <summary>
    /// Section being browsed; when null, nothing but the style block is rendered and
    /// OnParametersSetAsync disconnects the JS observer.
    /// </summary>
    [Parameter] public BusinessNavigationItem? Item { get; set; }
    [Parameter] public string LanguageCode { get; set; } = "en";
    /// <summary>
    /// When true the heading reads as research and a row of buttons lets the user switch between
    /// every catalog section.
    /// </summary>
    [Parameter] public bool MarketingResearch { get; set; }
    /// <summary>
    /// Clicking the source that is already shown does nothing; otherwise the parent is asked to
    /// open the other section, which returns here as a new Item and triggers a reset.
    /// </summary>
    private Task ChangeSource(string id) => Item?.Id == id ? Task.CompletedTask : OnOpenSection.InvokeAsync(id);
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnSignIn { get; set; }
    [Parameter] public EventCallback<string> OnPrepareDraft { get; set; }
    [Parameter] public EventCallback<string> OnOpenSection { get; set; }
    [Parameter] public string Error { get; set; } = "";
    private ElementReference _panel;
    private IJSObjectReference? _module;
    private DotNetObjectReference<BusinessNavigationPanel>? _self;
    // Preserve already-retrieved cases per Knowledge section and search phrase.
    private readonly Dictionary<string, (KnowledgePage Page, List<KnowledgeCard> Items, int Pages)> _cache = new();
    /// <summary>
    /// Token source of the page request in flight; replaced by each LoadPage, cancelled and
    /// disposed by CancelReads. OpenDetail links its own token to it, so a new search also cancels
    /// a detail fetch.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Cards shown in the list; LoadPage keeps their Ids unique while appending pages.
    /// </summary>
    private List<KnowledgeCard> _items = new();
    /// <summary>
    /// Case whose detail view is open; when non-null and the plan view is not active, the body
    /// shows this case instead of the list.
    /// </summary>
    private KnowledgeCase? _detail;
    /// <summary>
    /// Board context captured when a section opens; selections and saves are recorded against it,
    /// and BoardChanged closes the panel once the service's context no longer equals it.
    /// </summary>
    private KnowledgeBoardContext _context = new(null, 0, false);
    /// <summary>
    /// User id resolved on open or last reported by AuthChanged; an empty string stands for signed
    /// out or unknown.
    /// </summary>
    private string _authUser = "";
    private string _errorCode = "";
    /// <summary>
    /// Short state key from KnowledgeCollectionPresentation.State, emitted as a data attribute and
    /// used to pick the empty-state label; reset to "unknown" on every new search.
    /// </summary>
    private string _sourceState = "unknown";
    /// <summary>
    /// Live text of the search box; only read when a search is started, so typing alone loads
    /// nothing.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Trimmed query the current list was loaded with; appended pages reuse it, so text typed but
    /// not yet searched does not leak into later pages.
    /// </summary>
    private string _shownQuery = "";
    /// <summary>
    /// Id of the section last handled by OnParametersSetAsync; parameter updates carrying the same
    /// Id skip the reset and reload.
    /// </summary>
    private string? _previousId;
    /// <summary>
    /// Cursor for the next page; null when the source reports no more pages or after a 409 revision
    /// error.
    /// </summary>
    private string? _next;
    /// <summary>
    /// Revision of the loaded list; an appended page with another revision is refused so pages of
    /// different revisions are not mixed.
    /// </summary>
    private string _revision = "";
    private string _error = "";
    private string _stateLabel = "";
    private string _stateDetail = "";
    /// <summary>
    /// Raw source-state JSON of the last applied page; default (ValueKind Undefined) until a page
    /// or cached page is applied, which lets LoadCatalog set the label only while nothing more
    /// specific is known.
    /// </summary>
    private JsonElement _pageSource;
    /// <summary>
    /// Bumped by each accepted AuthChanged; OnParametersSetAsync and the AuthChanged callback
    /// compare it to drop work begun before a newer sign-in change.
    /// </summary>
    private long _authRevision;
    /// <summary>
    /// Incremented by CancelReads; each async read captures it and discards its result when it has
    /// moved on.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Pages fetched for the current list; paging, the More button and infinite scroll all stop at
    /// six.
    /// </summary>
    private int _pages;
    private bool _loading;
    private bool _selecting;
    private bool _disposed;
    /// <summary>
    /// True while cached or source-flagged stale results are shown; hides the confirmed-empty
    /// notice and blocks infinite scrolling and LoadNext.
    /// </summary>
    private bool _stale;
    private bool _planning;
    private bool _showSelected;
    private bool _hasLoaded;
    private bool _saved;
    /// <summary>
    /// Set when the opened detail's version differs from the listed card's or from a selected copy;
    /// the select button then updates the choice instead of removing it.
    /// </summary>
    private bool _detailVersionChanged;
    /// <summary>
    /// Returns the Korean text when BusinessNavigationCatalog.IsKorean accepts LanguageCode, else
    /// the English one; e.g. T("Cases", "사례") gives the second argument for a Korean code.
    /// </summary>
    private string T(string en, string ko) => BusinessNavigationCatalog.IsKorean(LanguageCode) ? ko : en;
    /// <summary>
    /// Matches on Id and Section only; versions are not compared, so a selected older version of a
    /// case still counts as selected.
    /// </summary>
    private bool Selected(KnowledgeCard card) => Map.ReadKnowledgeSelection().Any(c => c.Card.Id == card.Id && c.Card.Section == card.Section);

    /// <summary>
    /// Builds markup by hand; each sequence number must stay fixed at its call site for Blazor's
    /// diffing. The body shows one view, chosen in this order: the plan panel when planning, the
    /// detail of _detail, or the search list; notices, errors and the sign-in button follow in any
    /// view.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no section the panel is not rendered at all, but the style block at the end still
        // is.
        if (Item is { } item)
        {
            builder.OpenElement(0, "aside");
            builder.AddAttribute(1, "id", "business-navigation-panel"); builder.AddAttribute(2, "class", "business-navigation-panel");
            builder.AddAttribute(3, "data-business-navigation-panel", item.Id); builder.AddAttribute(4, "role", "region");
            builder.AddAttribute(5, "aria-labelledby", "business-navigation-heading"); builder.AddAttribute(6, "tabindex", "-1");
            builder.AddAttribute(7, "data-disable-mindcanvas-hotkeys", "true");
            builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKey));
            // Keydown, wheel and click stop propagating at the panel, so handlers outside it do
            // not also receive input meant for the panel.
            builder.AddEventStopPropagationAttribute(9, "onkeydown", true);
            builder.AddEventStopPropagationAttribute(10, "onwheel", true);
            builder.AddEventStopPropagationAttribute(11, "onclick", true);
            // Captures the aside element; OnAfterRenderAsync hands it to the JS module, which
            // looks for the sentinel inside it.
            builder.AddElementReferenceCapture(12, value => { _panel = value; });

            builder.OpenElement(13, "header");
            builder.OpenElement(14, "div"); builder.AddAttribute(15, "class", "business-navigation-brand");
            builder.OpenElement(16, "i"); builder.AddAttribute(17, "class", item.IconClass); builder.AddAttribute(18, "aria-hidden", "true"); builder.CloseElement();
            builder.OpenElement(19, "h2"); builder.AddAttribute(20, "id", "business-navigation-heading");
            builder.AddContent(21, MarketingResearch ? T("Research", "자료 조사") : item.Name); builder.CloseElement();
            builder.OpenElement(22, "span"); builder.AddAttribute(23, "class", "knowledge-info"); builder.AddAttribute(24, "tabindex", "0");
            builder.AddAttribute(25, "title", item.Description(LanguageCode)); builder.AddAttribute(26, "aria-label", item.Description(LanguageCode));
            builder.AddMarkupContent(27, "ⓘ"); builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(28, "button"); builder.AddAttribute(29, "type", "button"); builder.AddAttribute(30, "class", "knowledge-icon");
            builder.AddAttribute(31, "aria-label", T("Close business section", "사업 메뉴 닫기"));
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.AddMarkupContent(33, "×"); builder.CloseElement();
            builder.CloseElement();

            if (MarketingResearch)
            {
                builder.OpenElement(34, "nav"); builder.AddAttribute(35, "class", "marketing-research-sources");
                builder.AddAttribute(36, "data-marketing-research-sources", "true"); builder.AddAttribute(37, "aria-label", T("Research sources", "조사 자료 종류"));
                // One toggle per catalog item; aria-pressed marks the section currently shown,
                // labelled through MarketingNavigationCatalog.ResearchLabel.
                foreach (var source in BusinessNavigationCatalog.Items)
                {
                    builder.OpenElement(38, "button"); builder.AddAttribute(39, "type", "button");
                    builder.AddAttribute(40, "data-business-navigation", source.Id);
                    builder.AddAttribute(41, "aria-pressed", item.Id == source.Id ? "true" : "false");
                    builder.AddAttribute(42, "title", source.Description(LanguageCode));
                    // foreach gives each iteration its own source variable, so each button's
                    // lambda opens its own section.
                    builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeSource(source.Id)));
                    builder.AddContent(44, MarketingNavigationCatalog.ResearchLabel(source.Id, LanguageCode));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(45, "small"); builder.AddAttribute(46, "class", "knowledge-provenance");
                builder.AddContent(47, T("Search supplied case sources. An unavailable connection is not an empty result.", "연결된 사례 자료를 검색합니다. 자료 연결이 안 된 상태를 사례 없음으로 표시하지 않습니다."));
                builder.CloseElement();
            }

            // Plan view takes priority over detail and list; its back button only clears the flag,
            // so the list and selection are still there on return.
            if (_planning)
            {
                builder.OpenElement(48, "button"); builder.AddAttribute(49, "type", "button"); builder.AddAttribute(50, "class", "knowledge-back");
                builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _planning = false; }));
                builder.AddMarkupContent(52, "← "); builder.AddContent(53, T("Cases", "사례")); builder.CloseElement();
                builder.OpenElement(54, "div"); builder.AddAttribute(55, "class", "knowledge-scroll");
                builder.OpenComponent<KnowledgePlanPanel>(56);
                // The plan panel is only told whether any selected case comes from the playbook
                // section.
                builder.AddComponentParameter(57, "Playbook", Map.ReadKnowledgeSelection().Any(c => c.Card.Section == "playbook"));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (_detail is { } detail)
            {
                builder.OpenElement(58, "button"); builder.AddAttribute(59, "type", "button"); builder.AddAttribute(60, "class", "knowledge-back");
                // Going back only clears _detail; the list was not changed while the detail was
                // open, so no reload is needed.
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _detail = null; }));
                builder.AddMarkupContent(62, "← "); builder.AddContent(63, T("Cases", "사례")); builder.CloseElement();
                builder.OpenElement(64, "div"); builder.AddAttribute(65, "class", "knowledge-scroll"); builder.AddAttribute(66, "data-knowledge-detail", detail.Card.Id);
                builder.OpenElement(67, "h3"); builder.AddContent(68, detail.Card.Title); builder.CloseElement();
                builder.OpenElement(69, "p"); builder.AddAttribute(70, "class", "knowledge-summary"); builder.AddContent(71, detail.Card.Summary); builder.CloseElement();
                builder.OpenElement(72, "small"); builder.AddAttribute(73, "class", "knowledge-provenance");
                builder.AddAttribute(74, "title", T("Reported in a source. Not independently verified PMF, sales or profit.", "출처에서 보고된 사례입니다. 검증된 PMF·매출·이익을 뜻하지 않습니다."));
                builder.AddContent(75, detail.Card.SourceLabel); builder.AddMarkupContent(76, " · "); builder.AddContent(77, T("Source report", "사례 보고"));
                builder.CloseElement();
                // Shown when OpenDetail or a saved copy found a version mismatch; the select
                // button below then replaces the stored case with this one.
                if (_detailVersionChanged)
                {
                    builder.OpenElement(78, "p"); builder.AddAttribute(79, "class", "knowledge-notice");
                    builder.AddContent(80, T("A newer version is available. Select it to update your choice.", "새 버전입니다. 선택하면 조합할 자료를 갱신합니다."));
                    builder.CloseElement();
                }
                // Only known string fields that are present and non-empty in the detail JSON
                // become highlights, in the fixed order set by Highlights.
                foreach (var highlight in Highlights(detail.Detail))
                {
                    builder.OpenElement(81, "div"); builder.AddAttribute(82, "class", "knowledge-highlight");
                    builder.OpenElement(83, "small"); builder.AddContent(84, highlight.Label); builder.CloseElement();
                    builder.OpenElement(85, "p"); builder.AddContent(86, highlight.Value); builder.CloseElement();
                    builder.CloseElement();
                }
                builder.OpenElement(87, "details"); builder.AddAttribute(88, "class", "knowledge-evidence");
                builder.OpenElement(89, "summary"); builder.AddContent(90, T("Sources & details", "출처와 상세")); builder.CloseElement();
                // Links come from EvidenceLinks, so only absolute https addresses without user
                // info are rendered, each opening in a new tab without opener or referrer.
                foreach (var link in EvidenceLinks(detail.Evidence))
                {
                    builder.OpenElement(91, "a"); builder.AddAttribute(92, "href", link); builder.AddAttribute(93, "target", "_blank");
                    builder.AddAttribute(94, "rel", "noopener noreferrer"); builder.AddContent(95, link); builder.CloseElement();
                }
                // The whole detail object is also shown as indented JSON inside the collapsible
                // block.
                builder.OpenElement(96, "pre"); builder.AddContent(97, JsonSerializer.Serialize(detail.Detail, new JsonSerializerOptions { WriteIndented = true })); builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(98, "footer");
                builder.OpenElement(99, "button"); builder.AddAttribute(100, "type", "button"); builder.AddAttribute(101, "class", "knowledge-primary");
                builder.AddAttribute(102, "data-knowledge-select-detail", "true");
                builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SelectDetail(detail); }));
                // The label says remove only for a selected, unchanged case; a selected case with
                // a newer version offers to use it instead.
                builder.AddContent(104, Selected(detail.Card) && !_detailVersionChanged ? T("Remove from selection", "선택에서 제외") : T("Use this case", "이 사례 선택"));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(105, "div"); builder.AddAttribute(106, "class", "knowledge-search");
                builder.OpenElement(107, "input"); builder.AddAttribute(108, "type", "search"); builder.AddAttribute(109, "maxlength", "200");
                builder.AddAttribute(110, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchKey));
                builder.AddAttribute(111, "placeholder", T("Search cases", "사례 검색")); builder.AddAttribute(112, "aria-label", "Search cases");
                builder.AddAttribute(113, "data-knowledge-search", "true");
                // Manual two-way binding: value shows _query and oninput writes it back, so typing
                // updates the field only; Enter or the search button starts a search.
                builder.AddAttribute(114, "value", BindConverter.FormatValue(_query));
                builder.AddAttribute(115, "oninput", EventCallback.Factory.CreateBinder(this, value => { _query = value; }, _query));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.OpenElement(116, "button"); builder.AddAttribute(117, "type", "button"); builder.AddAttribute(118, "class", "knowledge-icon");
                builder.AddAttribute(119, "title", T("Search within phrases", "문구 포함 검색")); builder.AddAttribute(120, "aria-label", "Search");
                builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Search));
                builder.AddMarkupContent(122, "⌕"); builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(123, "div"); builder.AddAttribute(124, "class", "knowledge-toolbar");
                // The selected-only filter appears only while something is selected;
                // SelectionChanged switches the filter off when the selection becomes empty.
                if (Map.ReadKnowledgeSelection().Length != 0)
                {
                    builder.OpenElement(125, "button"); builder.AddAttribute(126, "type", "button"); builder.AddAttribute(127, "class", "knowledge-filter");
                    builder.AddAttribute(128, "data-knowledge-selected-count", "true"); builder.AddAttribute(129, "aria-pressed", _showSelected ? "true" : "false");
                    builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showSelected = !_showSelected; }));
                    builder.AddContent(131, T("Selected", "선택")); builder.AddContent(132, " "); builder.AddContent(133, Map.ReadKnowledgeSelection().Length);
                    builder.CloseElement();
                }
                // Counts the cards in _items, which grows by appended pages, not the selection.
                if (_items.Count > 0)
                {
                    builder.OpenElement(134, "span"); builder.AddAttribute(135, "class", "knowledge-status"); builder.AddAttribute(136, "data-knowledge-loaded-count", "true");
                    builder.AddContent(137, _items.Count); builder.AddContent(138, " "); builder.AddContent(139, T("cases loaded", "개 표시"));
                    builder.CloseElement();
                }
                // State label and its tooltip come from LoadPage or LoadCatalog; the data
                // attribute carries the short state key.
                builder.OpenElement(140, "span"); builder.AddAttribute(141, "class", "knowledge-status"); builder.AddAttribute(142, "data-knowledge-source-state", _sourceState);
                builder.AddAttribute(143, "title", _stateDetail); builder.AddContent(144, _stateLabel); builder.CloseElement();
                builder.OpenElement(145, "button"); builder.AddAttribute(146, "type", "button"); builder.AddAttribute(147, "class", "knowledge-icon");
                builder.AddAttribute(148, "title", T("Refresh without changing saved cases", "저장된 사례는 그대로 두고 목록만 새로 읽기"));
                // Refresh reruns the search from the first page with the current input; the
                // selection held by the map service is untouched. Disabled while a page is
                // loading.
                builder.AddAttribute(149, "aria-label", "Refresh cases"); builder.AddAttribute(150, "disabled", _loading);
                builder.AddAttribute(151, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Search));
                builder.AddMarkupContent(152, "↻"); builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(153, "div"); builder.AddAttribute(154, "class", "knowledge-scroll"); builder.AddAttribute(155, "data-knowledge-list", "true");
                builder.AddAttribute(156, "aria-busy", _loading ? "true" : "false");
                // The selected view reads cases from the map service rather than _items, so it
                // lists choices from any section or earlier search.
                if (_showSelected)
                {
                    foreach (var choice in Map.ReadKnowledgeSelection())
                    {
                        builder.OpenElement(157, "article"); builder.AddAttribute(158, "class", "knowledge-card");
                        builder.OpenElement(159, "button"); builder.AddAttribute(160, "type", "button"); builder.AddAttribute(161, "class", "knowledge-card-title");
                        // Shows the stored copy without a fetch, and clears the version flag
                        // because the shown copy is the selected one.
                        builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowSavedDetail(choice); }));
                        builder.AddContent(163, choice.Card.Title); builder.CloseElement();
                        builder.OpenElement(164, "small"); builder.AddContent(165, choice.Card.Section); builder.CloseElement();
                        builder.OpenElement(166, "button"); builder.AddAttribute(167, "type", "button"); builder.AddAttribute(168, "class", "knowledge-remove");
                        builder.AddAttribute(169, "aria-label", "Remove case");
                        // Removal uses the identity KnowledgeEvidencePolicy derives from the
                        // stored case.
                        builder.AddAttribute(170, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Map.RemoveKnowledgeCase(KnowledgeEvidencePolicy.Identity(choice)); }));
                        builder.AddMarkupContent(171, "×"); builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                else
                {
                    foreach (var card in _items)
                    {
                        builder.OpenElement(172, "article"); builder.AddAttribute(173, "class", "knowledge-card"); builder.AddAttribute(174, "data-knowledge-card", card.Id);
                        // Keys each card by Id so Blazor keeps elements stable as pages append;
                        // Ids are unique in _items because LoadPage deduplicates them.
                        builder.SetKey(card.Id);
                        builder.OpenElement(175, "button"); builder.AddAttribute(176, "type", "button"); builder.AddAttribute(177, "class", "knowledge-card-title");
                        builder.AddAttribute(178, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDetail(card)));
                        builder.AddContent(179, card.Title); builder.CloseElement();
                        builder.OpenElement(180, "p"); builder.AddContent(181, card.Summary); builder.CloseElement();
                        builder.OpenElement(182, "small");
                        builder.AddAttribute(183, "title", T("Case claims are not independently verified income or PMF.", "사례의 주장은 검증된 수익이나 PMF를 뜻하지 않습니다."));
                        builder.AddContent(184, card.SourceLabel); builder.AddMarkupContent(185, " · "); builder.AddContent(186, T("Source report", "사례 보고"));
                        builder.CloseElement();
                        builder.OpenElement(187, "button"); builder.AddAttribute(188, "type", "button"); builder.AddAttribute(189, "class", "knowledge-select");
                        builder.AddAttribute(190, "aria-label", T("Select case: ", "사례 선택: ") + card.Title);
                        // Select buttons are disabled while a detail fetch runs, because selecting
                        // a card goes through OpenDetail.
                        builder.AddAttribute(191, "aria-pressed", Selected(card) ? "true" : "false"); builder.AddAttribute(192, "disabled", _selecting);
                        builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleCard(card)));
                        builder.AddContent(194, Selected(card) ? "✓" : "+"); builder.CloseElement();
                        builder.CloseElement();
                    }
                    if (_loading)
                    {
                        builder.OpenElement(195, "div"); builder.AddAttribute(196, "class", "knowledge-loading"); builder.AddAttribute(197, "role", "status");
                        builder.AddContent(198, T("Loading…", "불러오는 중…")); builder.CloseElement();
                    }
                    // Whether the result is confirmed empty is decided by
                    // KnowledgeCollectionPresentation from the source state and flags; otherwise a
                    // finished, error-free, fresh load with no cards shows the source-state label,
                    // so an unavailable source is not presented as having no cases.
                    if (KnowledgeCollectionPresentation.IsConfirmedEmpty(_pageSource, _items.Count, _hasLoaded, _loading, _stale, _error.Length > 0))
                    {
                        builder.OpenElement(199, "p"); builder.AddAttribute(200, "class", "knowledge-empty"); builder.AddAttribute(201, "data-knowledge-empty", "true");
                        builder.AddContent(202, T("No cases in this result.", "이 조건으로 제공된 사례가 없습니다.")); builder.CloseElement();
                    }
                    else if (_hasLoaded && _items.Count == 0 && !_loading && _error.Length == 0 && !_stale)
                    {
                        builder.OpenElement(203, "p"); builder.AddAttribute(204, "class", "knowledge-empty"); builder.AddAttribute(205, "data-knowledge-preparing", "true");
                        builder.AddContent(206, KnowledgeCollectionPresentation.Label(_sourceState, BusinessNavigationCatalog.IsKorean(LanguageCode))); builder.CloseElement();
                    }
                    // More button and sentinel appear while a cursor exists and fewer than six
                    // pages are loaded; with six pages and a cursor only the hint below is shown,
                    // e.g. _pages 6 with _next set.
                    if (_next != null && _pages < 6)
                    {
                        builder.OpenElement(207, "div"); builder.AddAttribute(208, "data-knowledge-next-sentinel", "true");
                        builder.OpenElement(209, "button"); builder.AddAttribute(210, "type", "button"); builder.AddAttribute(211, "class", "knowledge-more");
                        builder.AddAttribute(212, "disabled", _loading);
                        builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadNext));
                        builder.AddContent(214, T("More cases", "더 보기")); builder.CloseElement();
                        builder.CloseElement();
                    }
                    if (_pages >= 6 && _next != null)
                    {
                        builder.OpenElement(215, "p"); builder.AddAttribute(216, "class", "knowledge-empty");
                        builder.AddContent(217, T("Narrow the search to explore more.", "검색어를 좁혀 더 찾아보세요.")); builder.CloseElement();
                    }
                }
                builder.CloseElement();

                // The footer actions need a non-empty selection, matching the filter button above.
                if (Map.ReadKnowledgeSelection().Length != 0)
                {
                    builder.OpenElement(218, "footer");
                    builder.OpenElement(219, "button"); builder.AddAttribute(220, "type", "button"); builder.AddAttribute(221, "class", "knowledge-primary");
                    builder.AddAttribute(222, "data-knowledge-combine", "true");
                    // Combine only switches to the plan view; the plan panel does the rest.
                    builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _planning = true; }));
                    builder.AddContent(224, T("Combine with my business", "내 사업과 조합")); builder.AddContent(225, " "); builder.AddMarkupContent(226, "<span>→</span>");
                    builder.CloseElement();
                    builder.OpenElement(227, "button"); builder.AddAttribute(228, "type", "button"); builder.AddAttribute(229, "class", "knowledge-quiet");
                    builder.AddAttribute(230, "title", T("Save the complete selected version and evidence without calling AI.", "AI를 실행하지 않고 선택한 버전·상세·출처를 저장합니다."));
                    builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSources));
                    builder.AddContent(232, T("Save cases only", "사례만 저장")); builder.CloseElement();
                    builder.CloseElement();
                }
            }

            if (_stale)
            {
                builder.OpenElement(233, "p"); builder.AddAttribute(234, "class", "knowledge-notice"); builder.AddAttribute(235, "role", "status");
                builder.AddContent(236, T("Connection delayed · showing saved results", "연결 지연 · 마지막 자료 표시 중")); builder.CloseElement();
            }
            if (_error.Length > 0)
            {
                builder.OpenElement(237, "p"); builder.AddAttribute(238, "class", "knowledge-error"); builder.AddAttribute(239, "role", "alert");
                builder.AddAttribute(240, "data-knowledge-error", _errorCode); builder.AddContent(241, _error); builder.CloseElement();
            }
            // The sign-in button depends on the error code, which AuthChanged or a failed read
            // sets.
            if (_errorCode == "sign-in-required")
            {
                builder.OpenElement(242, "button"); builder.AddAttribute(243, "type", "button"); builder.AddAttribute(244, "class", "knowledge-primary");
                builder.AddAttribute(245, "data-knowledge-sign-in", "true");
                builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSignIn));
                builder.AddContent(247, T("Sign in", "로그인")); builder.CloseElement();
            }
            if (_saved)
            {
                builder.OpenElement(248, "p"); builder.AddAttribute(249, "class", "knowledge-notice"); builder.AddAttribute(250, "role", "status");
                builder.AddContent(251, T("Sources saved to this Canvas", "이 Canvas에 출처를 저장했습니다")); builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Styles are emitted on every render, including when Item is null.
        builder.AddMarkupContent(252, "<style>\n.marketing-research-sources{display:flex;gap:5px;flex-wrap:wrap}.marketing-research-sources button{border:0;border-radius:7px;padding:6px 9px;font:11px/1.4 system-ui;background:#eef3f8;color:#657c94;cursor:pointer}.marketing-research-sources button[aria-pressed=true]{background:#dce9f5;color:#264e76;font-weight:600}\n.business-navigation-panel{position:fixed;left:68px;top:56px;width:min(420px,calc(100vw - 84px));max-height:calc(100dvh - 220px);z-index:145;display:flex;flex-direction:column;gap:12px;padding:18px;background:rgba(250,252,254,.98);border:1px solid #dce3e9;border-radius:18px;box-shadow:0 16px 50px #24344920;color:#243145;outline:none;box-sizing:border-box;font:13px/1.5 system-ui}.business-navigation-panel header{display:flex;justify-content:space-between;align-items:center;gap:12px}.business-navigation-brand{display:flex;align-items:center;gap:9px}.business-navigation-brand>i{color:#526884;font-size:17px}.business-navigation-brand h2{font:650 19px/1.3 system-ui;letter-spacing:-.3px;margin:0}.knowledge-info{color:#9aa6b3;font-size:13px;cursor:help}.knowledge-icon{background:transparent;border:0;color:#748497;width:28px;height:28px;font:19px/1 system-ui;cursor:pointer;border-radius:7px}.knowledge-icon:hover{background:#edf1f6}.knowledge-search{display:flex;border:1px solid #dce2e9;background:white;border-radius:10px;padding:5px 7px;align-items:center}.knowledge-search input{border:0;outline:0;min-width:0;width:100%;padding:4px;font:13px system-ui;background:transparent;color:inherit}.knowledge-toolbar{display:flex;gap:8px;align-items:center}.knowledge-status{font-size:11px;color:#8994a1;margin-left:auto}.knowledge-filter{border:0;background:#eef2f7;border-radius:7px;color:#53677e;font:11px system-ui;padding:5px 8px;cursor:pointer}.knowledge-filter[aria-pressed=true]{background:#dde8f5;color:#30537f}.knowledge-scroll{overflow:auto;min-height:0;max-height:58vh;scrollbar-width:thin;overscroll-behavior:contain;padding-right:3px}.knowledge-card{position:relative;border-bottom:1px solid #e6ebf0;padding:13px 29px 13px 0}.knowledge-card:first-child{padding-top:3px}.knowledge-card-title{display:block;text-align:left;border:0;background:transparent;padding:0;color:#25384e;font:600 13px/1.5 system-ui;cursor:pointer;overflow-wrap:anywhere}.knowledge-card p{margin:5px 0;color:#68788d;font:12px/1.6 system-ui;display:-webkit-box;-webkit-line-clamp:2;-webkit-box-orient:vertical;overflow:hidden}.knowledge-card small,.knowledge-provenance{font:10px/1.6 system-ui;color:#97a2b0}.knowledge-select,.knowledge-remove{position:absolute;right:0;top:12px;border:1px solid #d3dce5;background:white;color:#7a8ca2;border-radius:50%;width:23px;height:23px;cursor:pointer;padding:0}.knowledge-select[aria-pressed=true]{background:#284768;color:white;border-color:#284768}.knowledge-remove{border:0}.knowledge-loading,.knowledge-empty{font:12px system-ui;color:#8593a4;text-align:center;padding:18px 0}.business-navigation-panel .knowledge-primary{width:100%;border:0;border-radius:10px;padding:11px 14px;background:#263c5b;color:#fff;cursor:pointer;font:600 13px/1.5 system-ui}.business-navigation-panel .knowledge-quiet{border:0;background:transparent;color:#50637b;font:12px system-ui;cursor:pointer;padding:5px}.business-navigation-panel footer{display:grid;gap:6px;padding-top:5px}.business-navigation-panel .knowledge-notice{font:11px/1.6 system-ui;color:#7c6c46;margin:0}.business-navigation-panel .knowledge-error{font:12px/1.6 system-ui;color:#975441;margin:0}.knowledge-more{width:100%;background:transparent;border:0;padding:14px;color:#647890;cursor:pointer;font:12px system-ui}.knowledge-back{align-self:flex-start;background:transparent;border:0;padding:0;color:#647890;cursor:pointer;font:12px system-ui}.knowledge-scroll h3{font:600 17px/1.5 system-ui;margin:0 0 9px}.knowledge-summary{font:13px/1.7 system-ui;color:#586c83}.knowledge-highlight{margin-top:14px}.knowledge-highlight>small{font-size:10px;color:#94a0ae}.knowledge-highlight>p{margin:4px 0;font:12px/1.7 system-ui;color:#54667e}.knowledge-evidence{margin-top:16px;font-size:11px;color:#74849a}.knowledge-evidence summary{cursor:pointer}.knowledge-evidence>a{display:block;margin:8px 0;color:#476b91;overflow-wrap:anywhere}.knowledge-evidence pre{white-space:pre-wrap;overflow-wrap:anywhere;font:11px/1.6 system-ui;max-height:260px;overflow:auto;background:#eff3f7;border-radius:9px;padding:12px}.business-navigation-panel :focus-visible{outline:2px solid #719bc3;outline-offset:2px}.business-navigation-panel .knowledge-primary{margin:0}.business-navigation-panel button:disabled{opacity:.5;cursor:default}@media(max-height:720px){.business-navigation-panel{top:12px;max-height:calc(100dvh - 178px);padding:15px}.knowledge-scroll{max-height:45vh}}\n</style>");
    }

    /// <summary>
    /// Subscribes to four service events; DisposeAsync removes the same four handlers.
    /// </summary>
    protected override void OnInitialized()
    {
        Map.KnowledgeSelectionChanged += SelectionChanged;
        Map.KnowledgeBrowserRequested += Requested;
        Map.OnChange += BoardChanged;
        Map.KnowledgeReader.AuthStateChanged += AuthChanged;
    }

    /// <summary>
    /// Resets and reloads only when the section Id changes, then loads the first page once the user
    /// id is known.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // A parent re-render passing the same section keeps the list, query, detail and plan view;
        // null to null also returns here.
        if (_previousId == Item?.Id) return;
        _previousId = Item?.Id;
        // Cancels reads of the previous section and bumps the generation before any state is
        // cleared.
        CancelReads();
        _planning = _showSelected = _saved = false;
        _detail = null;
        _query = _shownQuery = _error = _errorCode = _stateLabel = _stateDetail = "";
        _items = new();
        _next = null;
        _pages = 0;
        _hasLoaded = _stale = false;
        _sourceState = "unknown";
        _pageSource = default;
        if (Item is null)
        {
            // With no section the JS observer is disconnected, while the module itself is kept for
            // reuse.
            if (_module is not null) await _module.InvokeVoidAsync("disconnect");
            return;
        }
        // Context is captured on every open, so selections are tied to the board shown at that
        // moment.
        _context = Map.KnowledgeContext();
        // Counters are snapshotted before awaiting the user id; if AuthChanged, another parameter
        // change or disposal intervenes, the result is dropped.
        var generation = _generation; var authRevision = _authRevision;
        // Marks the panel busy during the user lookup; LoadPage(true) ignores this flag because a
        // reset always proceeds.
        _loading = true;
        try
        {
            var user = await Map.KnowledgeReader.UserIdAsync();
            if (_disposed || generation != _generation || authRevision != _authRevision) return;
            _authUser = user;
        }
        catch { if (generation == _generation && authRevision == _authRevision) _authUser = ""; }
        // Loads only if nothing moved the counters meanwhile; LoadPage then bumps the generation
        // itself.
        if (!_disposed && generation == _generation && authRevision == _authRevision && Item is not null) await LoadPage(true);
    }

    /// <summary>
    /// Imports the module and creates the .NET reference only once, then on every render tells the
    /// module whether infinite scrolling may call LoadNext: only in the plain list view with a
    /// cursor, fewer than six pages, and no loading, error or stale state.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (_disposed || Item is null) return;
        _module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/knowledge-browser.mjs");
        // Checked again because disposal can happen while the import is awaited.
        if (_disposed) return;
        _self ??= DotNetObjectReference.Create(this);
        await _module.InvokeVoidAsync("observeNext", _panel, _self, !_loading && _error.Length == 0 && !_stale && !_showSelected && !_planning && _detail == null && _next != null && _pages < 6);
    }

    /// <summary>
    /// Invalidates every read in flight by bumping the generation, cancels and disposes the request
    /// token and clears both busy flags; a caller starting a read captures the new generation after
    /// this.
    /// </summary>
    private void CancelReads()
    {
        _generation++;
        _request?.Cancel(); _request?.Dispose(); _request = null;
        _loading = _selecting = false;
    }

    /// <summary>
    /// reset=true starts a fresh search from _query; reset=false appends the next page of
    /// _shownQuery using _next. Appending is refused while loading, without a cursor or at six
    /// pages; a reset always proceeds and cancels whatever read is in progress.
    /// </summary>
    private async Task LoadPage(bool reset)
    {
        if (Item is null || _disposed || (_loading && !reset) || (!reset && (_next is null || _pages >= 6))) return;
        var section = Item.Id;
        // Both values are read before CancelReads, which clears the loading flag but leaves them
        // intact.
        var query = reset ? _query.Trim() : _shownQuery;
        var cursor = reset ? null : _next;
        CancelReads();
        // Generation is captured after CancelReads, so this request's later checks pass until
        // something newer starts.
        var generation = _generation; _request = new CancellationTokenSource(); var ct = _request.Token;
        _loading = true; _error = _errorCode = ""; _saved = false;
        if (reset)
        {
            // A reset also starts a catalog read without awaiting it; its result can only set the
            // state label.
            _sourceState = "unknown"; _pageSource = default; _ = LoadCatalog(generation, ct);
            // Cache key joins section and query with a bar, e.g. section playbook with query tea
            // gives playbook|tea. A hit is shown at once, marked stale, until the fresh first page
            // replaces it.
            if (_cache.TryGetValue(section + "|" + query, out var old))
            {
                _items = old.Items.ToList(); _next = old.Page.NextCursor; _revision = old.Page.Revision; _pages = old.Pages;
                _shownQuery = query; _hasLoaded = true; _stale = true; _pageSource = old.Page.SourceState;
                _sourceState = KnowledgeCollectionPresentation.State(_pageSource);
            }
        }
        try
        {
            KnowledgePage page;
            try
            {
                page = await Map.KnowledgeReader.ItemsAsync(section, query, cursor, ct);
                // Drops the result if disposed, superseded or the section changed during the
                // await.
                if (_disposed || generation != _generation || Item?.Id != section) return;
                // A next page from another revision would mix two lists; the 409 raised here
                // clears the cursor in the catch below.
                if (!reset && _revision != page.Revision) throw new KnowledgeReadException("revision-changed", 409, false);
                // For a reset the fresh first page replaces any cached items shown meanwhile.
                if (reset) { _items = new(); _pages = 0; }
                var present = _items.Select(c => c.Id).ToHashSet();
                // HashSet.Add returns false for Ids already present, so duplicates across or
                // within pages are skipped; e.g. existing A, B plus page B, C, C appends only C.
                _items.AddRange(page.Items.Where(c => present.Add(c.Id)));
                _pages++; _next = page.NextCursor; _revision = page.Revision; _shownQuery = query;
                // Tooltip is the raw source-state JSON clipped to 300 characters by
                // ProductionSpacePolicy.Clip.
                _stale = page.Stale; _hasLoaded = true; _stateDetail = ProductionSpacePolicy.Clip(page.SourceState.ToString(), 300);
                _pageSource = page.SourceState; _sourceState = KnowledgeCollectionPresentation.State(_pageSource);
                _stateLabel = KnowledgeCollectionPresentation.Label(_sourceState, BusinessNavigationCatalog.IsKorean(LanguageCode));
                // Stores a copy of the items so later appends do not change the entry; while more
                // than eight entries exist, the first key in enumeration order is removed.
                _cache[section + "|" + query] = (page, _items.ToList(), _pages);
                while (_cache.Count > 8) _cache.Remove(_cache.Keys.First());
            }
            catch (OperationCanceledException) { return; }
            catch (KnowledgeReadException error)
            {
                // Only the newest request reports its error, as a message localized by
                // BusinessKnowledgeReader; a 409 status also ends paging for this list.
                if (generation == _generation) { _errorCode = error.Code; _error = BusinessKnowledgeReader.Message(error.Code, BusinessNavigationCatalog.IsKorean(LanguageCode)); if (error.Status == 409) _next = null; }
                return;
            }
        }
        finally { if (!_disposed && generation == _generation) _loading = false; }
    }

    /// <summary>
    /// Fetches the catalog during a reset and labels the state from its data if no page source has
    /// arrived yet. Read and cancellation errors are swallowed, leaving error reporting to the page
    /// request.
    /// </summary>
    private async Task LoadCatalog(int generation, CancellationToken ct)
    {
        try
        {
            var catalog = await Map.KnowledgeReader.CatalogAsync(ct);
            if (_disposed || generation != _generation) return;
            // Once a page or cached page set _pageSource, its more specific label is kept.
            if (_pageSource.ValueKind == JsonValueKind.Undefined)
                _stateLabel = KnowledgeCollectionPresentation.Label(KnowledgeCollectionPresentation.State(catalog.Data), BusinessNavigationCatalog.IsKorean(LanguageCode));
            // Runs as a detached task, so it requests a render through InvokeAsync itself.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception error) when (error is KnowledgeReadException or OperationCanceledException) { }
    }

    /// <summary>
    /// Switches back from the selected-only view so the new results are visible.
    /// </summary>
    private Task Search() { _showSelected=false; return LoadPage(true); }
    private Task SearchKey(KeyboardEventArgs e) => e.Key == "Enter" ? Search() : Task.CompletedTask;
    /// <summary>
    /// Called by the JS observer when the sentinel is visible and by the More button. Declines
    /// while an error or stale results are shown, otherwise loads the next page on the renderer's
    /// dispatcher and re-renders, since JS calls come from outside Blazor's event handling.
    /// </summary>
    [JSInvokable] public Task LoadNext() => _disposed || _error.Length > 0 || _stale ? Task.CompletedTask : InvokeAsync(async () => { await LoadPage(false); StateHasChanged(); });

    /// <summary>
    /// Fetches the full case for a card into _detail; _selecting allows one detail fetch at a time.
    /// Its token is linked to the current page request, so a new search or CancelReads cancels it,
    /// and a generation change discards its result.
    /// </summary>
    private async Task OpenDetail(KnowledgeCard card)
    {
        if (_selecting || _disposed) return;
        _selecting = true;
        _detail = null;
        _error = "";
        var generation = _generation;
        // The linked source is disposed when the method ends; without a page request it links to
        // CancellationToken.None.
        using var ct = CancellationTokenSource.CreateLinkedTokenSource(_request?.Token ?? CancellationToken.None);
        try
        {
            var detail = await Map.KnowledgeReader.DetailAsync(card, ct.Token);
            if (_disposed || generation != _generation) return;
            _detail = detail;
            // True when the fetched version differs from the listed card's, or from a selected
            // copy with the same Id; e.g. listed v2 and fetched v3 sets it.
            _detailVersionChanged = detail.Card.Version != card.Version || Map.ReadKnowledgeSelection().Any(c => c.Card.Id == card.Id && c.Card.Version != detail.Card.Version);
            // A stale detail sets the panel-wide stale flag, which also pauses infinite scrolling.
            _stale = detail.Stale;
        }
        catch (OperationCanceledException) { }
        catch (KnowledgeReadException error) { if (generation == _generation) { _errorCode = error.Code; _error = BusinessKnowledgeReader.Message(error.Code, BusinessNavigationCatalog.IsKorean(LanguageCode)); } }
        finally { if (!_disposed && generation == _generation) _selecting = false; }
    }

    /// <summary>
    /// Removes an already selected card directly; otherwise fetches its detail and, when that
    /// detail is this card with an unchanged version, selects it and returns to the list. A changed
    /// version leaves the detail open so the notice is seen.
    /// </summary>
    private async Task ToggleCard(KnowledgeCard card)
    {
        if (Selected(card)) { Map.RemoveKnowledgeCase(card.Section + ":" + card.Id); return; }
        await OpenDetail(card);
        if (_detail is { } detail && detail.Card.Id == card.Id && !_detailVersionChanged) { SelectDetail(detail); _detail = null; }
    }

    /// <summary>
    /// Toggles a case: a selected case with an unchanged version is removed, anything else, new or
    /// a newer version, is selected against the captured context. InvalidOperationException and
    /// OperationCanceledException become an error message through
    /// TaskFailureAlertPolicy.SafeDetail; other exceptions propagate.
    /// </summary>
    private void SelectDetail(KnowledgeCase item)
    {
        try
        {
            if (Selected(item.Card) && !_detailVersionChanged) Map.RemoveKnowledgeCase(KnowledgeEvidencePolicy.Identity(item));
            else Map.SelectKnowledgeCase(_context, item);
            _detailVersionChanged = false; _error = "";
        }
        catch (Exception error) when (error is InvalidOperationException or OperationCanceledException) { _error = TaskFailureAlertPolicy.SafeDetail(error.Message); }
    }

    // Reopening a saved source must not ask the backend for another copy. Detail
    // requests exist to expose rich content for results that are only metadata.
    private void ShowSavedDetail(KnowledgeCase item) { _detail = item; _detailVersionChanged = false; }
    /// <summary>
    /// Saves the current selection to the canvas under the captured context and shows the saved
    /// notice; the same two exception types as in SelectDetail become an error message.
    /// </summary>
    private void SaveSources()
    {
        try { Map.SaveSelectedKnowledgeCases(_context); _saved = true; _error = ""; }
        catch (Exception error) when (error is InvalidOperationException or OperationCanceledException) { _error = TaskFailureAlertPolicy.SafeDetail(error.Message); }
    }

    /// <summary>
    /// Looks up eight fixed field names in the detail object and yields a localized label with each
    /// value that is a non-empty string; missing, empty or non-string fields are skipped.
    /// </summary>
    private IEnumerable<(string Label, string Value)> Highlights(JsonElement detail)
    {
        foreach (var pair in new[] { ("customer", T("Customer", "고객")), ("problem", T("Problem", "문제")), ("opportunityReason", T("Why now", "기회")), ("revenueModel", T("Revenue method", "수익 방식")), ("monetization", T("Monetization", "수익화")), ("acquisition", T("Acquisition", "고객 확보")), ("firstAction", T("First action", "첫 행동")), ("limitations", T("Limits", "한계")) })
            if (detail.TryGetProperty(pair.Item1, out var value) && value.ValueKind == JsonValueKind.String && (value.GetString()?.Length ?? 0) > 0) yield return (pair.Item2, value.GetString()!);
    }

    /// <summary>
    /// Walks the evidence JSON recursively, collecting distinct absolute https URLs without user
    /// info. Values nested more than six levels deep are ignored, collecting stops at twelve links,
    /// and only the first 40 elements of each array are read; object properties have no count
    /// limit.
    /// </summary>
    private static IEnumerable<string> EvidenceLinks(JsonElement evidence)
    {
        HashSet<string> links = new();
        void Read(JsonElement value, int depth)
        {
            if (depth > 6 || links.Count >= 12) return;
            if (value.ValueKind == JsonValueKind.Array) foreach (var child in value.EnumerateArray().Take(40)) Read(child, depth + 1);
            else if (value.ValueKind == JsonValueKind.Object) foreach (var child in value.EnumerateObject()) Read(child.Value, depth + 1);
            else if (value.ValueKind == JsonValueKind.String && Uri.TryCreate(value.GetString(), UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.UserInfo.Length == 0) links.Add(uri.AbsoluteUri);
        }
        Read(evidence, 0);
        return links;
    }

    /// <summary>
    /// Reacts to sign-in changes reported by the reader. Ignored when the user is unchanged and no
    /// sign-in error is showing; otherwise bumps the auth revision and resets on the renderer's
    /// dispatcher.
    /// </summary>
    private void AuthChanged(object? sender, AuthResult state)
    {
        // A failed result or a missing id counts as signed out.
        var user = state.Success ? state.UserId ?? "" : "";
        if (_disposed || (_authUser == user && _errorCode != "sign-in-required")) return;
        var revision = ++_authRevision;
        _ = InvokeAsync(async () =>
        {
            // A later auth event supersedes this one.
            if (_disposed || revision != _authRevision) return;
            var changed = _authUser != user; _authUser = user;
            CancelReads();
            // A different user clears the cache, list, detail and the map's selection, so results
            // and choices of the previous user are not shown.
            if (changed) { _cache.Clear(); _items.Clear(); _detail = null; _planning=_showSelected=false; _next = null; _hasLoaded = _stale = false; _pages = 0; _pageSource = default; _sourceState="unknown"; Map.ClearKnowledgeSelection(); }
            _error=_errorCode=_stateLabel=_stateDetail="";
            if (Item is null) return;
            // With no user the panel shows the sign-in error and button instead of loading.
            if (user.Length == 0) { _errorCode = "sign-in-required"; _error = BusinessKnowledgeReader.Message(_errorCode, BusinessNavigationCatalog.IsKorean(LanguageCode)); StateHasChanged(); return; }
            StateHasChanged();
            await LoadPage(true);
            if (!_disposed && revision == _authRevision) StateHasChanged();
        });
    }
    /// <summary>
    /// Leaves the selected-only view when the selection becomes empty, then re-renders on the
    /// dispatcher because the event may come from outside it.
    /// </summary>
    private void SelectionChanged() { if (Map.ReadKnowledgeSelection().Length == 0) _showSelected = false; if (!_disposed) InvokeAsync(StateHasChanged); }
    /// <summary>
    /// Forwards a request to browse a section to the parent, which answers with a new Item.
    /// </summary>
    private void Requested(string section) { if (!_disposed) InvokeAsync(() => OnOpenSection.InvokeAsync(section)); }
    /// <summary>
    /// Any map change that leaves the knowledge context unequal to the one captured on open cancels
    /// reads and asks the parent to close the panel, so no selection is made against the earlier
    /// context.
    /// </summary>
    private void BoardChanged() { if (!_disposed && Item is not null && _context != Map.KnowledgeContext()) { CancelReads(); InvokeAsync(() => OnClose.InvokeAsync()); } }
    /// <summary>
    /// Escape closes the panel; other keys do nothing here, and propagation is stopped on the
    /// aside.
    /// </summary>
    private Task HandleKey(KeyboardEventArgs e) => e.Key == "Escape" ? OnClose.InvokeAsync() : Task.CompletedTask;

    /// <summary>
    /// Sets _disposed first so awaits in progress stop touching state, cancels reads, removes the
    /// four handlers, then disconnects and disposes the JS module, ignoring JS errors such as a
    /// lost connection, and releases the .NET reference.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        CancelReads();
        Map.KnowledgeSelectionChanged -= SelectionChanged;
        Map.KnowledgeBrowserRequested -= Requested;
        Map.OnChange -= BoardChanged;
        Map.KnowledgeReader.AuthStateChanged -= AuthChanged;
        if (_module is not null) { try { await _module.InvokeVoidAsync("disconnect"); await _module.DisposeAsync(); } catch (JSException) { } catch (JSDisconnectedException) { } }
        _self?.Dispose();
    }
}
