/*
 * Two Blazor components for scheduling a one-time text task against MindMapStateService.
 * ScheduledTaskStart loads a JavaScript clock module to learn whether scheduling is supported, the
 * current local time and the zone. It turns the typed wall time into UTC candidates, asks the
 * service for a preview, and after a consent checkbox confirms that preview's token and raises
 * OnStarted with the returned Guid. Editing the time or offset retires the preview and cancels its
 * token on the service, so consent only ever covers the preview on screen. ScheduledTaskWakeBridge
 * probes the same module once and, if supported, loops every five seconds, ticking scheduled tasks
 * only while it holds the watcher slot under its own Guid.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;
using System.Globalization;

namespace ZalvoTo.Shared.Components;

// 작업창의 독립 팝업.  버튼 클릭 순간에는 아무 AI도 호출하지 않고, 사용자가 고른
// 지역 시간과 현재 목표·참고 글을 보여준다.  확인 체크 뒤에만 예약을 저장한다.
public class ScheduledTaskStart : ComponentBase, IAsyncDisposable
{
    [Inject] private AppLanguageService Language { get; set; } = null!;
    /// <summary>
    /// Picks the Korean text when the current language code starts with "ko" in any case, so
    /// "ko-KR" gives Korean and "en-US" or any other code gives English.
    /// </summary>
    private string T(string en, string ko) =>
        Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;
    [Parameter] public string Goal { get; set; } = "";
    [Parameter] public IReadOnlyList<Guid> References { get; set; } = Array.Empty<Guid>();
    [Parameter] public EventCallback<Guid> OnStarted { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private MindMapStateService Map { get; set; } = null!;
    /// <summary>
    /// Cancelled in DisposeAsync so an in-flight preview preparation stops; ConfirmAsync does not
    /// use it and passes CancellationToken.None instead.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private IJSObjectReference? _module;
    /// <summary>
    /// Set only by a successful ReviewAsync; its Token must be handed to CancelScheduledPreview
    /// whenever the preview is replaced or discarded.
    /// </summary>
    private ScheduledTaskPreview? _preview;
    /// <summary>
    /// UTC candidates the module returned for the typed local time; more than one means the
    /// wall-clock time repeats and the user must pick an offset.
    /// </summary>
    private List<ScheduleTimeChoice> _choices = new();
    /// <summary>
    /// Holds the Utc string of the chosen candidate, or an empty string when none is chosen.
    /// </summary>
    private string _local = "", _zone = "", _selectedUtc = "", _error = "";
    private bool _supported, _reading, _starting, _approved, _disposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "task-schedule-start");
        builder.AddAttribute(2, "data-schedule-review", "true");
        builder.AddAttribute(3, "data-disable-mindcanvas-hotkeys", "true");
        // Stopping propagation keeps pointer, wheel and key events inside the popup from reaching
        // handlers on ancestor elements.
        builder.AddEventStopPropagationAttribute(4, "onpointerdown", true);
        builder.AddEventStopPropagationAttribute(5, "onwheel", true);
        builder.AddEventStopPropagationAttribute(6, "onkeydown", true);

        builder.OpenElement(7, "header");
        builder.OpenElement(8, "strong");
        builder.AddContent(9, T("Schedule a one-time text Task", "텍스트 Task 한 번 예약하기"));
        builder.CloseElement();
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "data-schedule-close", "true");
        // Cancel is disabled while a save is in flight, so the popup can't be closed
        // mid-confirmation from this button.
        builder.AddAttribute(12, "disabled", _starting);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(14, T("Cancel", "취소"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n    ");

        builder.OpenElement(16, "h3");
        builder.AddContent(17, T("Your request", "요청 내용"));
        builder.CloseElement();
        builder.OpenElement(18, "pre");
        builder.AddAttribute(19, "data-schedule-goal", "true");
        builder.AddContent(20, Goal);
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n    ");
        builder.OpenElement(22, "p");
        builder.AddContent(23, T("Analysis, writing and review of supplied text only. Waiting sends no AI requests. Keep one VelleLin desktop instance and this project open; close-to-tray can keep it running. This is not PC-off execution or a recurring schedule.", "제공한 글의 분석·작성·검토를 한 번 예약합니다. 기다리는 동안 AI 요청은 보내지 않습니다. VelleLin 데스크톱 앱 한 개와 이 프로젝트를 열어두세요. 창 닫기 후 실행 유지 설정을 사용할 수 있습니다. PC가 꺼진 동안의 실행이나 반복 예약은 아닙니다."));
        builder.CloseElement();

        if (_supported)
        {
            builder.OpenElement(24, "label");
            builder.AddContent(25, T("Local date and time", "현재 지역의 날짜와 시간"));
            builder.OpenElement(26, "input");
            builder.AddAttribute(27, "type", "datetime-local");
            // A step of one second lets the picker carry seconds, not just minutes.
            builder.AddAttribute(28, "step", "1");
            builder.AddAttribute(29, "data-schedule-time", "true");
            builder.AddAttribute(30, "aria-label", "Scheduled local time");
            builder.AddAttribute(31, "value", _local);
            builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _local = e.Value?.ToString() ?? string.Empty;
                // Every keystroke drops the preview, its consent and the offset candidates, so an
                // offset chosen for one time can never be applied to another.
                Invalidate();
            }));
            builder.AddAttribute(33, "disabled", _reading || _starting);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n        ");
            builder.OpenElement(35, "small");
            builder.AddAttribute(36, "data-schedule-zone", "true");
            builder.AddContent(37, _zone);
            builder.CloseElement();

            // The offset picker only appears for an ambiguous time; with a single candidate
            // ReviewAsync selects it automatically.
            if (_choices.Count > 1)
            {
                builder.OpenElement(38, "p");
                builder.AddContent(39, T("The clock repeats this time. Choose its UTC offset explicitly.", "시계가 되돌아가며 같은 시간이 두 번 생기는 날입니다. 아래 시간대를 직접 선택하세요."));
                builder.CloseElement();
                builder.AddMarkupContent(40, "\n            ");
                builder.OpenElement(41, "select");
                builder.AddAttribute(42, "aria-label", "Repeated time offset");
                builder.AddAttribute(43, "data-schedule-offset", "true");
                builder.AddAttribute(44, "value", BindConverter.FormatValue(_selectedUtc));
                builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(this, value =>
                {
                    // Choosing an offset retires the preview but keeps the candidate list; the
                    // blank first option yields an empty string, which matches no candidate.
                    _selectedUtc = value!;
                    RetirePreview();
                }, _selectedUtc));
                // Tells the renderer this binder updates "value", so the element's value is kept
                // in step with _selectedUtc.
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(46, "option");
                builder.AddAttribute(47, "value");
                builder.AddContent(48, T("Choose the intended time", "원하는 시간 선택"));
                builder.CloseElement();
                foreach (var choice in _choices)
                {
                    builder.OpenElement(49, "option");
                    builder.AddAttribute(50, "value", choice.Utc);
                    builder.AddContent(51, choice.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(52, "p");
            builder.AddAttribute(53, "class", "schedule-help");
            builder.AddContent(54, T("Choose 10 seconds to 7 days ahead. The actual start can be a few seconds later. A missed time after restart or a long interruption needs your review instead of blindly catching up.", "현재부터 10초~7일 이내로 선택하세요. 실제 시작에는 수 초의 차이가 있을 수 있습니다. 앱 재시작이나 긴 중단으로 시간을 놓치면 무작정 실행하지 않고 확인을 기다립니다."));
            builder.CloseElement();
            builder.AddMarkupContent(55, "\n        ");
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "data-schedule-prepare", "true");
            builder.AddAttribute(58, "disabled", _reading || _starting);
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReviewAsync));
            builder.AddContent(60, T("Review time and work", "시간과 작업 확인"));
            builder.CloseElement();

            if (_preview is { } preview)
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "schedule-summary");
                builder.OpenElement(63, "strong");
                builder.AddAttribute(64, "data-schedule-confirmed-time", "true");
                builder.AddContent(65, preview.TimeZoneLabel);
                builder.CloseElement();
                builder.OpenElement(66, "small");
                // DueAt is converted to UTC and formatted with the invariant culture, so the line
                // reads the same in every UI language.
                builder.AddContent(67, preview.DueAt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));
                builder.CloseElement();
                builder.OpenElement(68, "code");
                builder.AddAttribute(69, "data-schedule-project", "true");
                builder.AddContent(70, preview.Workspace);
                builder.CloseElement();
                builder.AddMarkupContent(71, "\n                ");
                builder.OpenElement(72, "p");
                builder.AddContent(73, T("Selected text references", "선택한 참고 글"));
                builder.AddContent(74, ": ");
                builder.AddContent(75, preview.ReferenceCount);
                builder.CloseElement();
                builder.OpenElement(76, "p");
                builder.AddContent(77, preview.Models.Planner.Model);
                builder.AddContent(78, " / ");
                builder.AddContent(79, preview.Models.Worker.Model);
                builder.AddContent(80, " / ");
                builder.AddContent(81, preview.Models.Reviewer.Model);
                builder.CloseElement();
                builder.AddMarkupContent(82, "\n                ");
                builder.OpenComponent<TaskProjectMemoryView>(83);
                builder.AddComponentParameter(84, "Snapshot", preview.Memory);
                builder.AddComponentParameter(85, "Preview", true);
                builder.CloseComponent();
                builder.AddMarkupContent(86, "\n                ");
                builder.OpenElement(87, "p");
                builder.AddContent(88, T("The request, references, project memory and models shown here are frozen on confirmation. At the actual start, up to 12 Codex requests may start within 20 minutes. Those limits are not a price or completion-time guarantee. Waiting for an execution slot expires after 10 minutes.", "확인하면 요청·참고 글·프로젝트 기억·모델을 고정합니다. 실제 시작부터 20분 안에 최대 12회 Codex 요청을 시작할 수 있습니다. 금액이나 완료 시간 보장은 아닙니다. 실행 자리를 기다리는 시간은 최대 10분입니다."));
                builder.CloseElement();
                builder.AddMarkupContent(89, "\n                ");
                builder.OpenElement(90, "label");
                builder.OpenElement(91, "input");
                builder.AddAttribute(92, "type", "checkbox");
                builder.AddAttribute(93, "data-schedule-consent", "true");
                builder.AddAttribute(94, "disabled", _starting);
                builder.AddAttribute(95, "checked", BindConverter.FormatValue(_approved));
                // The binder writes the checkbox state straight into _approved; RetirePreview
                // resets it to false.
                builder.AddAttribute(96, "onchange", EventCallback.Factory.CreateBinder(this, value => { _approved = value; }, _approved));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(97, T("Allow this one-time Task to start at the confirmed time in this project.", "이 프로젝트에서 확인한 시간에 이 작업을 한 번 시작하도록 허용합니다."));
                builder.CloseElement();
                builder.AddMarkupContent(98, "\n                ");
                builder.OpenElement(99, "button");
                builder.AddAttribute(100, "data-schedule-confirm", "true");
                // Saving needs consent and no pending review or save.
                builder.AddAttribute(101, "disabled", !_approved || _reading || _starting);
                builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
                builder.AddContent(103, T("Save this schedule", "이 예약 저장"));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else if (!_reading)
        {
            builder.OpenElement(104, "p");
            builder.AddAttribute(105, "role", "status");
            builder.AddContent(106, T("Scheduling requires the connected VelleLin desktop app. No automatic work is enabled in this browser.", "예약은 연결된 VelleLin 데스크톱 앱에서 사용할 수 있습니다. 이 브라우저에서는 자동 작업을 켜지 않습니다."));
            builder.CloseElement();
        }

        if (_reading || _starting)
        {
            builder.OpenElement(107, "p");
            builder.AddAttribute(108, "role", "status");
            builder.AddContent(109, T("Checking and saving the reviewed work…", "확인한 작업을 확인하거나 저장하고 있습니다…"));
            builder.CloseElement();
        }
        if (_error.Length > 0)
        {
            builder.OpenElement(110, "p");
            builder.AddAttribute(111, "role", "alert");
            builder.AddAttribute(112, "data-schedule-error", "true");
            builder.AddContent(113, _error);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n");
        builder.AddMarkupContent(115, "<style>\n.task-schedule-start{position:fixed;top:65px;right:22px;bottom:136px;width:min(850px,calc(100vw - 100px));z-index:1100;background:#f8fafc;color:#263449;border:1px solid #cbd5e1;border-radius:16px;overflow:auto;padding:22px;box-sizing:border-box;font:13px/1.7 system-ui;pointer-events:auto}.task-schedule-start header{display:flex;justify-content:space-between;gap:12px}.task-schedule-start h3{font-size:13px;margin:16px 0 6px}.task-schedule-start pre{white-space:pre-wrap;overflow-wrap:anywhere;font:inherit;background:white;padding:12px;max-height:180px;overflow:auto}.task-schedule-start code{display:block;overflow-wrap:anywhere}.task-schedule-start label{display:block;margin:12px 0}.task-schedule-start button,.task-schedule-start select,.task-schedule-start input[type=datetime-local]{padding:7px 10px;border:1px solid #bbc8d8;border-radius:7px;background:white;color:inherit;max-width:100%;box-sizing:border-box}.task-schedule-start button:disabled{opacity:.5}.task-schedule-start [role=alert]{color:#9d302a}.schedule-summary{margin-top:15px;border-top:1px solid #ccd5df;padding-top:12px}.schedule-summary>small{display:block}.schedule-help{font-size:12px;color:#59697c}\n</style>");
    }

    /// <summary>
    /// Holding _reading true during the probe keeps the time input and review button disabled until
    /// the environment is known.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _reading = true;
        try
        {
            _module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/task-schedule-clock.mjs?v=20260923-schedule-v1");
            var environment = await _module.InvokeAsync<ScheduleClockEnvironment>("environment");
            // Results are written only if the component was not disposed during the awaits.
            if (!_disposed) { _supported = environment.Supported; _local = environment.Local; _zone = environment.Zone; }
        }
        catch (Exception exception) { if (!_disposed) _error = ProductionSpacePolicy.Clip(exception.Message, 400); }
        finally { _reading = false; }
    }

    /// <summary>
    /// CancelScheduledPreview is called even when there is no preview, passing a null token;
    /// consent is cleared so every new preview needs a fresh check.
    /// </summary>
    private void RetirePreview()
    {
        Map.CancelScheduledPreview(_preview?.Token);
        _preview = null;
        _approved = false;
    }
    /// <summary>
    /// Used when the local time text changes: besides the preview, the candidates and any chosen
    /// offset belong to the old time and are dropped.
    /// </summary>
    private void Invalidate()
    {
        RetirePreview();
        _choices = new(); _selectedUtc = "";
    }
    /// <summary>
    /// The guard makes review a no-op while another review or a save is running, when unsupported,
    /// or before the module loaded.
    /// </summary>
    private async Task ReviewAsync()
    {
        if (_reading || _starting || !_supported || _module is null) return;
        _reading = true; _error = ""; RetirePreview();
        try
        {
            // The environment is queried again because the desktop host may have gone away since
            // initialization; losing it ends the review with an error.
            var environment = await _module.InvokeAsync<ScheduleClockEnvironment>("environment");
            if (!environment.Supported) throw new InvalidOperationException("The desktop execution host is no longer available.");
            _zone = environment.Zone;
            _choices = await _module.InvokeAsync<List<ScheduleTimeChoice>>("resolveWallTime", _local, _zone);
            // On the first review of a repeated time _selectedUtc is empty, so nothing matches;
            // the method returns with _choices filled, which shows the offset picker, and a second
            // review uses the chosen Utc.
            var selected = _choices.Count == 1 ? _choices[0] : _choices.SingleOrDefault(c => c.Utc == _selectedUtc);
            // Because ReviewAsync does not reset _selectedUtc, a choice survives re-resolution as
            // long as the module returns the same Utc string.
            if (selected is null) return; // an ambiguous time requires an explicit choice
            // AssumeUniversal makes a Utc string that carries no offset be read as UTC instead of
            // local time.
            var due = DateTimeOffset.Parse(selected.Utc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            var preview = await Map.PrepareScheduledTextAsync(Goal, due, selected.Label, References, _life.Token);
            // If the component was disposed while the service prepared the preview, that new
            // preview is cancelled at once instead of being kept.
            if (_disposed) Map.CancelScheduledPreview(preview.Token);
            else _preview = preview;
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!_disposed) _error = ProductionSpacePolicy.Clip(exception.Message, 500); }
        finally { _reading = false; }
    }

    /// <summary>
    /// Runs only with consent and a current preview; _starting blocks a second click from
    /// confirming twice.
    /// </summary>
    private async Task ConfirmAsync()
    {
        if (!_approved || _preview is null || _starting) return;
        _starting = true; _error = "";
        try
        {
            // CancellationToken.None means disposing the popup does not abort a save already sent
            // to the service.
            var job = await Map.ConfirmScheduledTextAsync(_preview.Token, CancellationToken.None);
            if (!_disposed) await OnStarted.InvokeAsync(job);
        }
        catch (Exception exception)
        {
            if (!_disposed) _error = ProductionSpacePolicy.Clip(exception.Message, 500);
            // After a failed save the preview is retired even if the component is disposed, so the
            // user has to review and consent again.
            RetirePreview();
        }
        finally { _starting = false; }
    }

    public async ValueTask DisposeAsync()
    {
        // _disposed is set before cancelling so continuations of pending awaits skip their state
        // writes.
        _disposed = true; _life.Cancel();
        Map.CancelScheduledPreview(_preview?.Token);
        // Errors while disposing the JavaScript module are ignored, so the token source below is
        // still disposed.
        if (_module is not null) { try { await _module.DisposeAsync(); } catch { } }
        _life.Dispose();
    }
}

// 데스크톱 앱에서만 5초마다 예약된 작업을 확인한다.  한 번에 하나의 감시자만 작업을 진행한다.
public class ScheduledTaskWakeBridge : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private MindMapStateService Map { get; set; } = null!;
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Identifies this instance when acquiring and releasing the service's single watcher slot.
    /// </summary>
    private readonly Guid _owner = Guid.NewGuid();
    private Task? _loop;
    private bool _disposed;
    /// <summary>
    /// Runs once after the first render; the module is imported only to probe support and is
    /// disposed right after, and any failure leaves no loop running.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _disposed) return;
        try
        {
            var module = await JS.InvokeAsync<IJSObjectReference>("import", "./_content/ZalvoTo.Shared/js/task-schedule-clock.mjs?v=20260923-schedule-v1");
            try
            {
                var environment = await module.InvokeAsync<ScheduleClockEnvironment>("environment");
                // The loop task is kept so DisposeAsync can wait for it.
                if (!_disposed && environment.Supported) _loop = WatchAsync();
            }
            finally { await module.DisposeAsync(); }
        }
        catch { }
    }
    /// <summary>
    /// Once AcquireScheduledWatcher returns true, owns stays true and acquisition is not retried;
    /// while it returns false this instance only waits and tries again five seconds later.
    /// Cancelling _life ends the delay with OperationCanceledException, and the finally block
    /// releases the slot.
    /// </summary>
    private async Task WatchAsync()
    {
        var owns = false;
        try
        {
            while (!_life.IsCancellationRequested)
            {
                if (!owns) owns = Map.AcquireScheduledWatcher(_owner);
                if (owns) await Map.TickScheduledTasksAsync(_life.Token);
                await Task.Delay(TimeSpan.FromSeconds(5), _life.Token);
            }
        }
        catch (OperationCanceledException) { }
        finally { Map.ReleaseScheduledWatcher(_owner); }
    }
    public async ValueTask DisposeAsync()
    {
        _disposed = true; _life.Cancel();
        // Awaiting the loop lets a running tick finish or cancel before the slot is released; the
        // release below also runs when no loop was ever started.
        if (_loop is not null) { try { await _loop; } catch (OperationCanceledException) { } }
        Map.ReleaseScheduledWatcher(_owner);
        _life.Dispose();
    }
}
