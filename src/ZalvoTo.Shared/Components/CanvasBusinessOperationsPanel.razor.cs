/*
 * Renders one proposal's business-operation controls and keeps them in step with a shared map
 * state service. Per-row rules, history and run requests are read from that service and written
 * back to it. A new cycle has two steps: Review asks the service to prepare an operation and keeps
 * the returned review, then Start hands that review's token back to launch it. Any change to
 * input, limit, requests or rules cancels the pending review first, so a launch always matches
 * what was last reviewed. Every handler checks that the captured view is still current, and most
 * of them also check that nothing is busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Governs the business outputs prepared inside exactly one canvas proposal.
/// Every visible operation remains bound to its owning proposal identity.
/// </summary>
public class CanvasBusinessOperationsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// When this differs from the value seen last time, OnParametersSet resets all proposal-bound
    /// state.
    /// </summary>
    [Parameter] public Guid ProposalId { get; set; }
    /// <summary>
    /// Read only as part of the history version key, together with Status.
    /// </summary>
    [Parameter] public Guid? CurrentRunId { get; set; }
    [Parameter] public CanvasPreparedWorkRow[] Rows { get; set; } = Array.Empty<CanvasPreparedWorkRow>();
    /// <summary>
    /// The running and waiting values listed in Busy disable the controls, and "completed" shows
    /// the cycle input.
    /// </summary>
    [Parameter] public string Status { get; set; } = "not-run";
    /// <summary>
    /// Raised with a row's execution id from its "Current work" button.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnTaskSelected { get; set; }
    [Inject] private AppLanguageService Language { get; set; } = null!;
    [Inject] private MindMapStateService Map { get; set; } = null!;

    /// <summary>
    /// Emitted after the root div on every render, as a sibling of it rather than inside it.
    /// </summary>
    private const string Styles = "<style>\n.business-operations{margin:10px 0;font:12px/1.6 system-ui}.operation-settings{color:#4e637b}.operation-row{display:flex;align-items:center;flex-wrap:wrap;gap:7px;padding:10px 0;border-bottom:1px solid #e3e9ee}.operation-row strong{width:100%;font-weight:550}.operation-row select{font:inherit;border:1px solid #d1dbe5;border-radius:7px;padding:4px;background:#fff}.operation-row label{font-size:11px;display:flex;gap:4px;align-items:center}.operation-row small,.operation-preview small{font-size:11px;color:#7b8da0}.operation-history{display:flex;flex-wrap:wrap;gap:6px;width:100%;font-size:11px}.business-operations textarea{width:100%;min-height:62px;box-sizing:border-box;resize:vertical;margin:10px 0 5px;padding:9px;border:1px solid #d1dbe5;border-radius:9px;background:#fff;font:inherit}.operation-actions{display:flex;align-items:center;flex-wrap:wrap;gap:8px}.operation-actions input{width:56px}.operation-preview{margin:8px 0;padding:10px;border:1px solid #d1dbe5;border-radius:9px}.operation-preview p{margin:4px 0}.operation-preview small{display:block}.business-operations .error{color:#964738}.operation-view{margin-top:8px}\n</style>";

    /// <summary>
    /// Rebuilt on each parameter set. A row whose lifecycle could not be read has no entry, so it
    /// is not rendered and its handlers return early.
    /// </summary>
    private Dictionary<Guid, CanvasWorkLifecycle> _rules = new();
    /// <summary>
    /// A key being present means that row's history panel is open. The value holds the entries read
    /// when it was opened.
    /// </summary>
    private readonly Dictionary<Guid, CanvasOperationHistoryEntry[]> _history = new();
    /// <summary>
    /// Number of history entries shown per row. It starts at 12 and grows by 12 with each "More
    /// records".
    /// </summary>
    private readonly Dictionary<Guid, int> _historyLimits = new();
    /// <summary>
    /// Rows ticked to run this cycle, passed as-is to PrepareCanvasBusinessOperation.
    /// </summary>
    private readonly HashSet<Guid> _requested = new();
    /// <summary>
    /// Pending prepared operation. Its Token is either cancelled by Invalidate or consumed by
    /// Start.
    /// </summary>
    private CanvasOperationReview? _review;
    /// <summary>
    /// View captured on each parameter set. Start compares a saved copy against it to see whether
    /// the view moved on during its await.
    /// </summary>
    private CanvasBusinessControlsSelection _scope;
    private Guid _previous;
    private string _input = "";
    /// <summary>
    /// Kept as raw text so any typed value can be shown. ValidLimit decides whether it is usable.
    /// </summary>
    private string _limitText = "32";
    private string _error = "";
    /// <summary>
    /// Last "run:status" key, used to decide when open history must be read again.
    /// </summary>
    private string _historyVersion = "";
    /// <summary>
    /// Holds Busy true while StartCanvasBusinessOperationAsync is awaited.
    /// </summary>
    private bool _launching;
    private bool _settingsOpen;
    /// <summary>
    /// Set by Dispose so Current turns false and late callbacks do nothing.
    /// </summary>
    private bool _disposed;

    private bool Current => !_disposed && Map.IsCanvasOperationViewCurrent(_scope);
    /// <summary>
    /// Not current counts as busy, so every control guarded by Busy is disabled once the view is
    /// stale or disposed.
    /// </summary>
    private bool Busy => !Current || _launching || Rows.Any(r => r.Busy) || Status is "running" or "stopping" or "waiting-event" or "waiting-decision" or "waiting-recovery";
    /// <summary>
    /// Accepts whole numbers from 4 to 128 inclusive: "3" and "abc" fail, "128" passes.
    /// </summary>
    private bool ValidLimit => int.TryParse(_limitText, out var v) && v is >= 4 and <= 128;
    /// <summary>
    /// Picks Korean when the language code starts with "ko" in any case, e.g. "ko-KR", and English
    /// otherwise.
    /// </summary>
    private string T(string en, string ko) => Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;
    private CanvasWorkLifecycle Lifecycle(CanvasPreparedWorkRow r) => Map.ReadCanvasWorkLifecycle(r.Id);

    /// <summary>
    /// Each time the parent passes parameters, the view is captured and every row's rule read. Another
    /// proposal drops the previous one's review, input, requests and history; open history is read
    /// again when the run or its status changes.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Invalidate runs before the old id is replaced, so the old proposal's pending review is
        // cancelled with the service.
        if (_previous != ProposalId)
        {
            Invalidate();
            // History is cleared here, so the reload loop below has nothing from the old proposal
            // to reopen.
            _previous = ProposalId; _input = ""; _requested.Clear(); _history.Clear();
        }
        _scope = Map.CaptureCanvasOperationView(ProposalId)!;
        // A fresh dictionary drops rules for rows no longer passed in.
        _rules = new();
        foreach (var row in Rows)
        {
            // A failed read leaves that row without a rule and shows the error. A successful read
            // does not clear an earlier error.
            try { _rules[row.Id] = Lifecycle(row); }
            catch (Exception ex) when (ex is InvalidOperationException or global::System.Text.Json.JsonException) { _error = TaskFailureAlertPolicy.SafeDetail(ex.Message); }
        }
        // For example, when Status moves from "running" to "completed" under the same run id, the
        // key changes and open history is refreshed.
        var version = $"{CurrentRunId}:{Status}";
        if (_historyVersion == version) return;
        _historyVersion = version;
        // ToArray is needed because the loop changes the dictionary. Removing the key first makes
        // ToggleHistory re-read instead of close. A row that is no longer current or has lost its
        // rule stays closed.
        foreach (var id in _history.Keys.ToArray()) { _history.Remove(id); ToggleHistory(id); }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "business-operations");
        builder.AddAttribute(2, "data-business-operations", ProposalId);
        // The settings button only flips _settingsOpen. Row controls appear only while it is open
        // and the view is current.
        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "operation-settings");
        builder.AddAttribute(6, "aria-expanded", _settingsOpen);
        builder.AddAttribute(7, "data-operation-settings", "true");
        builder.AddAttribute(8, "disabled", !Current);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _settingsOpen = !_settingsOpen; }));
        builder.AddContent(10, T("Preparation & operations", "준비와 운영"));
        builder.CloseElement();

        if (_settingsOpen && Current)
        {
            BuildViewToggle(builder);
            foreach (var row in Rows)
            {
                // Rows missing from _rules are skipped rather than shown with a default rule.
                if (_rules.TryGetValue(row.Id, out var rule)) BuildRow(builder, row, rule);
            }
        }

        // The cycle input is offered only once the last run reports "completed".
        if (Current && Status == "completed") BuildCycleInput(builder);

        // Copied to a local so the null check and the render use the same review.
        var review = _review;
        if (review is not null && Current) BuildPreview(builder, review);

        // Errors show whenever set, even when the view is no longer current.
        if (_error.Length > 0)
        {
            builder.OpenElement(144, "p");
            builder.AddAttribute(145, "class", "error");
            builder.AddAttribute(146, "role", "alert");
            builder.AddContent(147, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(148, "\n\n");
        builder.AddMarkupContent(149, Styles);
    }

    private void BuildViewToggle(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "operation-view");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "data-business-operation-view", "true");
        // Pressed means completed preparation is folded, i.e. show-all is off.
        builder.AddAttribute(16, "aria-pressed", !Map.CanvasOperationShowAll);
        builder.AddAttribute(17, "title", T("Fold completed preparation without deleting its history or running anything.", "완료된 준비 과정만 접습니다. 기록을 지우거나 업무를 실행하지 않습니다."));
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleView));
        // The label names the view a click switches to: while everything is shown it reads
        // "Operations".
        builder.AddContent(19, Map.CanvasOperationShowAll ? T("Operations", "운영 보기") : T("All steps", "전체 과정"));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildRow(RenderTreeBuilder builder, CanvasPreparedWorkRow row, CanvasWorkLifecycle rule)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "operation-row");
        builder.AddAttribute(22, "data-operation-work", row.Id);
        // Keying by Id lets the diff match each row's element to its work item when rows are
        // reordered.
        builder.SetKey(row.Id);
        builder.OpenElement(23, "strong");
        builder.AddContent(24, row.Title);
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n");

        builder.OpenElement(26, "select");
        builder.AddAttribute(27, "aria-label", T("Run policy: ", "실행 방식: ") + row.Title);
        // Selects the option matching the stored Kind: once, repeat or on-demand.
        builder.AddAttribute(28, "value", rule.Kind);
        builder.AddAttribute(29, "disabled", Busy);
        builder.AddAttribute(30, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ChangePolicy(row.Id, e)));
        builder.OpenElement(31, "option");
        builder.AddAttribute(32, "value", "once");
        builder.AddContent(33, T("Prepare once", "한 번 준비"));
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n");
        builder.OpenElement(35, "option");
        builder.AddAttribute(36, "value", "repeat");
        builder.AddContent(37, T("Each cycle", "매 회차"));
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n");
        builder.OpenElement(39, "option");
        builder.AddAttribute(40, "value", "on-demand");
        builder.AddContent(41, T("When requested", "필요할 때"));
        builder.CloseElement();
        builder.CloseElement();

        // Repeat rows run every cycle, so the request and recheck boxes are offered only for the
        // other kinds.
        if (rule.Kind != "repeat")
        {
            builder.OpenElement(42, "label");
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "type", "checkbox");
            builder.AddAttribute(45, "checked", _requested.Contains(row.Id));
            builder.AddAttribute(46, "disabled", Busy);
            // A checkbox change delivers a bool, so anything that is not true counts as unticked.
            builder.AddAttribute(47, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => Request(row.Id, e.Value is true)));
            builder.CloseElement();
            builder.AddContent(48, T("Run this cycle", "이번 회차에 실행"));
            builder.CloseElement();
            builder.AddMarkupContent(49, "\n");
            builder.OpenElement(50, "label");
            builder.AddAttribute(51, "title", T("Do not reuse this result until the changed preparation has been refreshed.", "준비 조건이 달라졌다면 켜세요. 다시 확인하기 전에는 재사용하지 않습니다."));
            builder.OpenElement(52, "input");
            builder.AddAttribute(53, "type", "checkbox");
            // Shows the stored NeedsReview, re-read after each change, not a local copy.
            builder.AddAttribute(54, "checked", rule.NeedsReview);
            builder.AddAttribute(55, "disabled", Busy);
            builder.AddAttribute(56, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => RequireReview(row.Id, e.Value is true)));
            builder.CloseElement();
            builder.AddContent(57, T("Needs recheck", "재확인 필요"));
            builder.CloseElement();
        }

        if (Map.IsCanvasPreparationFolded(row.Id))
        {
            builder.OpenElement(58, "small");
            builder.AddContent(59, T("Ready · steps folded", "준비 완료 · 과정 접힘"));
            builder.CloseElement();
        }

        builder.OpenElement(60, "button");
        builder.AddAttribute(61, "type", "button");
        // Disabled when the row has no execution yet, i.e. its ExecutionId is Guid.Empty.
        builder.AddAttribute(62, "disabled", row.ExecutionId == Guid.Empty);
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenCurrent(row.ExecutionId)));
        builder.AddContent(64, T("Current work", "현재 업무"));
        builder.AddMarkupContent(65, " ↗");
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n");

        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "type", "button");
        builder.AddAttribute(69, "data-operation-history-open", row.Id);
        builder.AddAttribute(70, "aria-expanded", _history.ContainsKey(row.Id));
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ToggleHistory(row.Id); }));
        builder.AddContent(72, T("History", "실행 기록"));
        builder.CloseElement();

        if (_history.TryGetValue(row.Id, out var entries))
        {
            // Falls back to 12 if the row has no stored limit.
            var limit = _historyLimits.GetValueOrDefault(row.Id, 12);
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "operation-history");
            foreach (var entry in entries.Take(limit))
            {
                builder.OpenElement(75, "button");
                builder.AddAttribute(76, "type", "button");
                builder.AddAttribute(77, "data-operation-history", entry.Id);
                builder.AddAttribute(78, "disabled", entry.ExecutionId == Guid.Empty);
                // Each closure captures its own entry, so every button opens its own occurrence.
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OpenHistory(row.Id, entry.Id); }));
                builder.AddContent(80, "#");
                builder.AddContent(81, entry.Sequence);
                builder.AddMarkupContent(82, " · ");
                builder.AddContent(83, entry.Reused ? T("Reused", "결과 재사용") : State(entry.Status));
                builder.CloseElement();
            }
            // For example, with 30 entries and a limit of 12 the button shows. After two clicks
            // the limit is 36 and it disappears.
            if (entries.Length > limit)
            {
                builder.OpenElement(84, "button");
                builder.AddAttribute(85, "type", "button");
                builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MoreHistory(row.Id); }));
                builder.AddContent(87, T("More records", "이전 기록 더 보기"));
                builder.CloseElement();
            }
            if (entries.Length == 0)
            {
                builder.OpenElement(88, "small");
                builder.AddContent(89, T("Not run yet", "아직 실행하지 않음"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildCycleInput(RenderTreeBuilder builder)
    {
        builder.OpenElement(90, "textarea");
        // The 6000-character cap is applied by the browser. The handler stores whatever value
        // arrives.
        builder.AddAttribute(91, "maxlength", "6000");
        builder.AddAttribute(92, "data-operation-input", "true");
        builder.AddAttribute(93, "aria-label", T("New cycle input", "새 회차 입력"));
        builder.AddAttribute(94, "placeholder", T("New information or goal for this cycle", "이번 회차의 새 자료나 목표"));
        builder.AddAttribute(95, "value", _input);
        // Fires on every keystroke, and each change cancels any pending review.
        builder.AddAttribute(96, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, InputChanged));
        builder.AddAttribute(97, "disabled", Busy);
        builder.CloseElement();
        builder.AddMarkupContent(98, "\n");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "operation-actions");
        builder.OpenElement(101, "label");
        // The tooltip says the limit draws on the original business allowance and that a new cycle
        // does not reset it.
        builder.AddAttribute(102, "title", T("Uses the original business allowance. Starting another cycle does not reset it.", "원래 사업의 남은 요청 한도 안에서 사용합니다. 새 회차가 한도를 초기화하지 않습니다."));
        builder.AddContent(103, T("Requests", "요청 한도"));
        builder.AddContent(104, " ");
        builder.OpenElement(105, "input");
        builder.AddAttribute(106, "type", "number");
        // The browser's min and max mirror ValidLimit's 4–128 range, but typed text is checked
        // only by ValidLimit.
        builder.AddAttribute(107, "min", "4");
        builder.AddAttribute(108, "max", "128");
        builder.AddAttribute(109, "value", _limitText);
        builder.AddAttribute(110, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, LimitChanged));
        builder.AddAttribute(111, "disabled", Busy);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(112, "\n");
        builder.OpenElement(113, "button");
        builder.AddAttribute(114, "type", "button");
        builder.AddAttribute(115, "data-operation-review", "true");
        // Blank input is blocked only here, because Review itself checks just Busy and ValidLimit.
        builder.AddAttribute(116, "disabled", Busy || !ValidLimit || string.IsNullOrWhiteSpace(_input));
        builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Review));
        builder.AddContent(118, T("Review next cycle", "다음 운영 검토"));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildPreview(RenderTreeBuilder builder, CanvasOperationReview review)
    {
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "operation-preview");
        builder.AddAttribute(121, "data-operation-preview", "true");
        foreach (CanvasOperationItem item in review.Items)
        {
            builder.OpenElement(122, "p");
            builder.AddContent(123, item.Reused ? T("Reuse", "재사용") : T("Run", "실행"));
            builder.AddMarkupContent(124, " · ");
            builder.AddContent(125, item.Title);
            builder.AddContent(126, " ");
            builder.OpenElement(127, "small");
            // Reason maps known service phrases to short labels.
            builder.AddContent(128, Reason(item.Reason));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(129, "small");
        builder.AddContent(130, T("Remaining requests", "남은 요청"));
        builder.AddContent(131, " ");
        // Shows the remaining allowance next to the limit chosen for this cycle.
        builder.AddContent(132, review.RequestsAvailable);
        builder.AddMarkupContent(133, " · ");
        builder.AddContent(134, T("This cycle", "이번 회차"));
        builder.AddContent(135, " ");
        builder.AddContent(136, review.RequestLimit);
        builder.CloseElement();
        builder.AddMarkupContent(137, "\n");
        builder.OpenElement(138, "button");
        builder.AddAttribute(139, "type", "button");
        builder.AddAttribute(140, "data-operation-start", "true");
        // Start appears only while a review exists, which enforces review-then-start order.
        builder.AddAttribute(141, "disabled", Busy);
        builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Start));
        builder.AddContent(143, T("Start this cycle", "이번 운영 시작"));
        builder.CloseElement();
        builder.CloseElement();
    }

    private void Invalidate()
    {
        // Cancels the token with the service so a stale prepared review can no longer be started.
        if (_review is not null) Map.CancelCanvasBusinessOperationReview(_review.Token);
        _review = null;
    }

    private void InputChanged(ChangeEventArgs e)
    {
        // Input arriving while busy is dropped, leaving both the text and the pending review
        // unchanged.
        if (Busy) return;
        Invalidate(); _input = e.Value?.ToString() ?? "";
    }

    private void LimitChanged(ChangeEventArgs e)
    {
        if (Busy) return;
        Invalidate(); _limitText = e.Value?.ToString() ?? "";
    }

    private void Request(Guid id, bool selected)
    {
        // Ignores rows without a rule, so requests only hold rows that are shown.
        if (Busy || !_rules.ContainsKey(id)) return;
        Invalidate();
        if (selected) _requested.Add(id);
        else _requested.Remove(id);
    }


    private void ToggleView()
    {
        if (Current) Map.SetCanvasOperationShowAll(!Map.CanvasOperationShowAll);
    }

    /// <summary>
    /// Changes the kind while keeping the row's current NeedsReview flag.
    /// </summary>
    private void ChangePolicy(Guid id, ChangeEventArgs e)
    {
        if (Busy || !_rules.TryGetValue(id, out var current)) return;
        Invalidate();
        try
        {
            Map.SetCanvasWorkLifecycle(id, e.Value?.ToString() ?? "", current.NeedsReview);
            // Re-reads so the row shows what the service stored rather than the raw select value.
            _rules[id] = Map.ReadCanvasWorkLifecycle(id);
            _error = "";
        }
        catch (Exception ex) when (ex is InvalidOperationException or global::System.Text.Json.JsonException or OperationCanceledException)
        {
            _error = TaskFailureAlertPolicy.SafeDetail(ex.Message);
        }
    }

    private void RequireReview(Guid id, bool required)
    {
        if (Busy || !_rules.TryGetValue(id, out var current)) return;
        Invalidate();
        try
        {
            // Changes only the recheck flag and keeps the row's current Kind.
            Map.SetCanvasWorkLifecycle(id, current.Kind, required);
            _rules[id] = Map.ReadCanvasWorkLifecycle(id);
            _error = "";
        }
        catch (Exception ex) when (ex is InvalidOperationException or global::System.Text.Json.JsonException or OperationCanceledException)
        {
            _error = TaskFailureAlertPolicy.SafeDetail(ex.Message);
        }
    }

    private void Review()
    {
        // The ValidLimit guard ensures int.Parse below gets a number from 4 to 128.
        if (Busy || !ValidLimit) return;
        // Any earlier review is cancelled before a new one is prepared, so at most one token is
        // pending.
        Invalidate();
        try
        {
            _review = Map.PrepareCanvasBusinessOperation(ProposalId, _input, _requested, int.Parse(_limitText));
            _error = "";
        }
        catch (Exception ex) when (ex is InvalidOperationException or global::System.Text.Json.JsonException or OperationCanceledException)
        {
            _error = TaskFailureAlertPolicy.SafeDetail(ex.Message);
        }
    }

    private async Task Start()
    {
        if (Busy || _review is null) return;
        // Scope and token are copied before the await, because parameters and state may change
        // while the launch runs.
        var scope = _scope; var token = _review.Token;
        // Clearing the review hides the Start button, and _launching keeps Busy true, so a second
        // click cannot reuse the token.
        _review = null; _launching = true; _error = "";
        try { await Map.StartCanvasBusinessOperationAsync(token); }
        catch (Exception ex)
        {
            // The error is shown only if the same view is still current after the await.
            if (Current && _scope == scope) _error = TaskFailureAlertPolicy.SafeDetail(ex.Message);
        }
        finally { if (Current && _scope == scope) _launching = false; }
    }

    /// <summary>
    /// Does nothing for a stale view or for a row without an execution.
    /// </summary>
    private Task OpenCurrent(Guid id) => Current && id != Guid.Empty ? OnTaskSelected.InvokeAsync(id) : Task.CompletedTask;
    private void ToggleHistory(Guid id)
    {
        // Opening reads fresh history and resets that row's limit to 12. Closing just drops the
        // entries.
        if (!Current || !_rules.ContainsKey(id)) return;
        if (_history.Remove(id)) return;
        try { _history[id] = Map.ReadCanvasOperationHistory(ProposalId, id); _historyLimits[id] = 12; }
        catch (Exception ex) when (ex is InvalidOperationException or global::System.Text.Json.JsonException) { _error = TaskFailureAlertPolicy.SafeDetail(ex.Message); }
    }
    /// <summary>
    /// For example, a limit of 12 becomes 24.
    /// </summary>
    private void MoreHistory(Guid id) { if (Current) _historyLimits[id] = _historyLimits.GetValueOrDefault(id, 12) + 12; }
    /// <summary>
    /// Passes the captured scope so the service can tie the opened occurrence to this view.
    /// </summary>
    private void OpenHistory(Guid id, Guid occurrence) { if (Current) Map.OpenCanvasOperationHistory(_scope, id, occurrence); }

    /// <summary>
    /// Any phrase not listed falls through to "Changed input".
    /// </summary>
    private string Reason(string value) => value switch
    {
        "Reuse the recorded result" => T("Recorded result", "저장된 결과"),
        "Requested for this cycle" => T("Requested", "이번에 선택"),
        "Runs each cycle" => T("Recurring", "반복 업무"),
        _ => T("Changed input", "선행 결과 갱신"),
    };

    /// <summary>
    /// Statuses not listed, including waiting states, display as "Waiting / review".
    /// </summary>
    private string State(string value) => value switch
    {
        "completed" => T("Completed", "완료"),
        "failed" => T("Failed", "실패"),
        "running" => T("Working", "진행 중"),
        "partial" => T("Partial", "일부 완료"),
        "cancelled" => T("Stopped", "중지"),
        _ => T("Waiting / review", "대기·확인 필요"),
    };

    public void Dispose()
    {
        // Cancels any pending review before the flag turns Current false.
        Invalidate();
        _disposed = true;
    }
}
