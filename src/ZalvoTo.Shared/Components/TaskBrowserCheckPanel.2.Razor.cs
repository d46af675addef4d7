/*
 * Renders the browser-check panel for one task. It builds a form with step, folder, entry file,
 * file list, goal, and source and auto-repair choices, followed by the AI proposal, the readable
 * checklist, the run and cancel buttons, the saved reports and the repair review. Every render
 * reads the can-check rule, steps, reports and repair state from Map for RootId afresh. Everything
 * else comes from private fields that the event handlers change. _busy disables every control
 * except Cancel while an action runs. The draft, auto-repair preview and repair preview are
 * tickets held between review and use, and _life is the parent of each action's cancellation.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components
{
    public partial class TaskBrowserCheckPanel : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Sequence numbers are fixed per source position and drive Blazor's diffing. Each one must
        /// stay unique and constant even inside loops.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The panel stays rendered while an action is busy, even if Map no longer allows a
            // check, so a running action keeps its Cancel button and status.
            if (_busy || Map.CanCheckTaskInBrowser(RootId))
            {
                // A details element, so the user can fold the whole form away.
                __builder.OpenElement(0, "details");
                __builder.AddAttribute(1, "class", "tc-browser");
                // Marker attributes like this one expose state as data; later elements carry the
                // draft token, report ids or repair status in the same way.
                __builder.AddAttribute(2, "data-task-browser-panel", "true");
                // For a prototype the panel opens expanded. For any other task it starts
                // collapsed.
                __builder.AddAttribute(3, "open", PrototypeCandidateId.HasValue);
                // AddMarkupContent inserts raw HTML, so only constant text goes through it. Values
                // from Map or from the user go through AddContent, which Blazor encodes.
                __builder.AddMarkupContent(4, "<summary><strong>Check local app in browser</strong></summary>\n        ");
                __builder.AddMarkupContent(5, "<p>Choose the local files, describe what should work, then review the checks. A separate native approval is still required before any browser execution.</p>");
                if (PrototypeCandidateId.HasValue)
                {
                    // Prototype-only block: the intro text, the load button and, once inputs are
                    // loaded, the ready note.
                    __builder.OpenElement(6, "p");
                    __builder.AddContent(7, T("Load this prototype's recorded files and original acceptance. AI can suggest synthetic input, clicks and observable checks; you review them before the separate native run approval.", "이 시제품의 기록된 파일과 원래 요구를 불러옵니다. AI가 시험용 입력·클릭·결과 확인 순서를 제안하고, 확인 후 별도로 브라우저 실행을 승인합니다."));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(8, "\n            ");
                    __builder.OpenElement(9, "button");
                    __builder.AddAttribute(10, "type", "button");
                    __builder.AddAttribute(11, "data-prototype-browser-load", "true");
                    // Disabled while any action is busy, so a load cannot overlap another action.
                    __builder.AddAttribute(12, "disabled", _busy);
                    // Creating the callback with this as receiver makes Blazor re-render the
                    // component when the handler finishes, including after an awaited task.
                    __builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadPrototypeAsync));
                    __builder.AddContent(14, T("Load verified prototype files", "이 시제품의 검사 준비"));
                    __builder.CloseElement();
                    // The ready note appears only after _prototype has been set.
                    if (_prototype != null)
                    {
                        __builder.OpenElement(15, "p");
                        // The marker carries RootId, which ties the ready state to this task.
                        __builder.AddAttribute(16, "data-prototype-browser-ready", RootId);
                        __builder.AddContent(17, T("Only recorded static files are selected. Existing source/tests are unchanged. Test values are saved; never use real secrets or customer data.", "기록된 정적 파일만 선택했습니다. 기존 소스·검사는 변경하지 않습니다. 입력값은 기록되므로 비밀번호나 실제 고객 자료를 쓰지 마세요."));
                        __builder.CloseElement();
                    }
                }
                // Read again on every render, so the repair block appears as soon as Map records a
                // repair.
                var repair = Map.GetTaskBrowserRepair(RootId);
                if (repair != null)
                {
                    // The repair block appears only while Map reports a repair for RootId.
                    __builder.OpenElement(18, "div");
                    // The status goes into both a data attribute and the visible heading.
                    __builder.AddAttribute(19, "data-browser-repair-state", repair.Status);
                    __builder.OpenElement(20, "strong");
                    __builder.AddMarkupContent(21, "Reviewed browser repair · ");
                    __builder.AddContent(22, repair.Status);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(23, "\n                ");
                    __builder.AddMarkupContent(24, "<p>The original failure and source backups are kept. After the one repair request, rerun the recorded checks and select the new report. No old browser pass can finish the repair.</p>\n                ");
                    __builder.OpenElement(25, "button");
                    __builder.AddAttribute(26, "type", "button");
                    __builder.AddAttribute(27, "data-browser-repair-load-check", "true");
                    __builder.AddAttribute(28, "disabled", _busy);
                    // LoadRepairCheck is a synchronous handler, so the re-render follows as soon
                    // as it returns.
                    __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadRepairCheck));
                    __builder.AddContent(30, "Use recorded recheck");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(31, "label");
                __builder.AddContent(32, "Validation step");
                __builder.OpenElement(33, "select");
                __builder.AddAttribute(34, "aria-label", "Browser check step");
                // A prototype's step comes from its prepared inputs, so the selector is locked for
                // prototypes.
                __builder.AddAttribute(35, "disabled", _busy || PrototypeCandidateId.HasValue);
                // FormatValue writes the Guid in string form for the select's value, and the
                // binder below parses the chosen option back into _step.
                __builder.AddAttribute(36, "value", BindConverter.FormatValue(_step));
                // Changing the step releases every ticket through InputChanged, as every other
                // input does.
                __builder.AddAttribute(37, "onchange", global::Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(EventCallback.Factory, this, __value => { _step = __value; InputChanged(); }, _step));
                // Marks value as updated by the browser itself, so the renderer diffs against what
                // the user picked rather than against the last rendered value.
                __builder.SetUpdatesAttributeName("value");
                // Only steps of kind "validate" are offered. If there are none, the select is
                // empty and _step keeps its value, because no change event fires. The snapshot is
                // taken again on every render.
                foreach (var step in Map.GetCanvasTaskPanelSnapshot(RootId).Steps.Where(s => s.Kind == "validate"))
                {
                    __builder.OpenElement(38, "option");
                    // Each option's value is the step Id, which is what the Guid binder reads
                    // back.
                    __builder.AddAttribute(39, "value", step.Id);
                    __builder.AddContent(40, step.Title);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(41, "\n        ");
                __builder.OpenElement(42, "label");
                __builder.AddContent(43, "Local app folder");
                __builder.OpenElement(44, "input");
                __builder.AddAttribute(45, "aria-label", "Browser app folder");
                // A prototype's folder and file list come from its recorded inputs. They are
                // read-only but still visible.
                __builder.AddAttribute(46, "readonly", PrototypeCandidateId.HasValue);
                // readonly keeps prototype paths visible and focusable, while disabled applies
                // only when busy.
                __builder.AddAttribute(47, "disabled", _busy);
                __builder.AddAttribute(48, "placeholder", "Absolute folder containing the local app");
                __builder.AddAttribute(49, "value", BindConverter.FormatValue(_folder));
                // Bound on change rather than on input, so _folder updates when the field commits
                // its value, not on each keystroke.
                __builder.AddAttribute(50, "onchange", global::Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(EventCallback.Factory, this, __value => { _folder = __value; InputChanged(); }, _folder));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                // Once prototype inputs are loaded, the entry file is limited to the recorded
                // entries. Otherwise it is free text.
                if (_prototype is { } prototype)
                {
                    __builder.OpenElement(51, "label");
                    __builder.AddContent(52, "Entry HTML");
                    __builder.OpenElement(53, "select");
                    __builder.AddAttribute(54, "aria-label", "Browser entry file");
                    __builder.AddAttribute(55, "disabled", _busy);
                    __builder.AddAttribute(56, "value", BindConverter.FormatValue(_entry));
                    __builder.AddAttribute(57, "onchange", global::Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(EventCallback.Factory, this, __value => { _entry = __value; InputChanged(); }, _entry));
                    __builder.SetUpdatesAttributeName("value");
                    // Options come only from the recorded entries, so the entry can be switched
                    // among them but not typed.
                    foreach (var entry in prototype.Entries)
                    {
                        __builder.OpenElement(58, "option");
                        __builder.AddAttribute(59, "value", entry);
                        __builder.AddContent(60, entry);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else
                {
                    // Free-text entry for other tasks, starting from the "index.html" default.
                    __builder.OpenElement(61, "label");
                    __builder.AddContent(62, "Entry HTML");
                    __builder.OpenElement(63, "input");
                    __builder.AddAttribute(64, "aria-label", "Browser entry file");
                    __builder.AddAttribute(65, "disabled", _busy);
                    __builder.AddAttribute(66, "value", BindConverter.FormatValue(_entry));
                    __builder.AddAttribute(67, "onchange", global::Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(EventCallback.Factory, this, __value => { _entry = __value; InputChanged(); }, _entry));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(68, "label");
                __builder.AddContent(69, "Files to read (one per line)");
                __builder.OpenElement(70, "textarea");
                __builder.AddAttribute(71, "aria-label", "Browser check files");
                // readonly rather than disabled for prototypes, so the recorded list stays
                // focusable and can be copied.
                __builder.AddAttribute(72, "readonly", PrototypeCandidateId.HasValue);
                __builder.AddAttribute(73, "disabled", _busy);
                __builder.AddAttribute(74, "rows", "3");
                __builder.AddAttribute(75, "value", BindConverter.FormatValue(_files));
                // One path per line, as the label asks. The text is stored as typed, and every
                // committed edit goes through InputChanged.
                __builder.AddAttribute(76, "onchange", global::Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(EventCallback.Factory, this, __value => { _files = __value; InputChanged(); }, _files));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(77, "\n        ");
                __builder.OpenElement(78, "label");
                __builder.AddContent(79, "What should work?");
                __builder.OpenElement(80, "textarea");
                __builder.AddAttribute(81, "aria-label", "Browser check goal");
                // The goal stays editable for prototypes too; only a busy action disables it.
                __builder.AddAttribute(82, "disabled", _busy);
                __builder.AddAttribute(83, "rows", "3");
                __builder.AddAttribute(84, "placeholder", "For example: [data-count] starts at 0; ArrowRight changes it to 1; Restart resets it to 0.");
                __builder.AddAttribute(85, "value", BindConverter.FormatValue(_intent));
                __builder.AddAttribute(86, "onchange", global::Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(EventCallback.Factory, this, __value => { _intent = __value; InputChanged(); }, _intent));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(87, "\n        ");
                __builder.OpenElement(88, "label");
                __builder.AddAttribute(89, "class", "tc-source-choice");
                __builder.OpenElement(90, "input");
                __builder.AddAttribute(91, "type", "checkbox");
                __builder.AddAttribute(92, "data-browser-plan-source", "true");
                // For a prototype with auto-repair on, AutoRepairChanged has already forced source
                // inspection on, so the box is locked to keep it that way.
                __builder.AddAttribute(93, "disabled", _busy || (PrototypeCandidateId.HasValue && _autoRepair));
                __builder.AddAttribute(94, "checked", BindConverter.FormatValue(_includeSources));
                // The bool binder feeds the checkbox state into _includeSources, and the notice
                // under the propose button switches with it on the next render.
                __builder.AddAttribute(95, "onchange", global::Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(EventCallback.Factory, this, __value => { _includeSources = __value; InputChanged(); }, _includeSources));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddContent(96, " Inspect selected source for this AI proposal (optional)");
                __builder.CloseElement();
                // The auto-repair option exists only for prototypes. For other tasks _autoRepair
                // keeps its value, but the run button's enable rule does not look at it.
                if (PrototypeCandidateId.HasValue)
                {
                    __builder.OpenElement(97, "label");
                    __builder.AddAttribute(98, "class", "tc-source-choice");
                    __builder.OpenElement(99, "input");
                    __builder.AddAttribute(100, "type", "checkbox");
                    __builder.AddAttribute(101, "data-prototype-auto-repair", "true");
                    __builder.AddAttribute(102, "disabled", _busy);
                    __builder.AddAttribute(103, "checked", BindConverter.FormatValue(_autoRepair));
                    // Toggling auto-repair goes through AutoRepairChanged, which may force source
                    // inspection on before the tickets are released.
                    __builder.AddAttribute(104, "onchange", global::Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(EventCallback.Factory, this, __value => { _autoRepair = __value; AutoRepairChanged(); }, _autoRepair));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.CloseElement();
                    __builder.AddContent(105, " ");
                    __builder.AddContent(106, T("If this check finds a concrete local UI failure, make one copied repair Task and rerun the exact same browser checks once.", "이 검사에서 구체적인 로컬 UI 오류가 나오면 이전 버전을 보존한 채 한 번 수정하고 같은 브라우저 검사를 자동으로 다시 실행합니다."));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(107, "\n            ");
                    __builder.OpenElement(108, "p");
                    // These limits are fixed text shown before any preview exists. The numbers
                    // actually applied come from the preview further down.
                    __builder.AddContent(109, T("One repair Task · up to 6 AI requests · 20-minute start window · no web, publishing, accounts, customer messages or spending. The initial native browser approval also covers only the one exact post-repair rerun.", "수정 Task 1회 · AI 요청 최대 6회 · 20분 실행 시작 한도 · 웹·공개·계정·고객 발송·지출 없음. 처음 브라우저 승인에는 수정 후 동일 검사 1회 재실행만 함께 포함됩니다."));
                    __builder.CloseElement();
                }
                __builder.OpenElement(110, "button");
                __builder.AddAttribute(111, "type", "button");
                __builder.AddAttribute(112, "data-browser-plan-propose", "true");
                // For a prototype, a proposal needs the loaded prototype inputs first.
                __builder.AddAttribute(113, "disabled", _busy || (PrototypeCandidateId.HasValue && _prototype == null));
                // ProposeAsync handles this button, and the receiver-bound callback re-renders the
                // panel when it finishes.
                __builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ProposeAsync));
                // The label changes only while _operation holds "proposal"; any other operation
                // leaves the default text.
                __builder.AddContent(115, _operation == "proposal" ? "Preparing suggested checks…" : "Ask AI to suggest checks");
                __builder.CloseElement();
                __builder.AddMarkupContent(116, "\n        ");
                __builder.OpenElement(117, "p");
                __builder.AddContent(118, "Uses one request with your Task planning model and existing allowance. ");
                // The notice changes with the source choice, so the user sees what leaves the
                // machine before asking.
                __builder.AddContent(119, _includeSources ? "A separate approval lists the files before reading and sending their complete text to that model. Up to 48 KiB of selected text; image contents are not sent. Do not select credentials or unrelated personal data. This does not run the app." : "Only the original goal, saved findings and this description are sent. Source files are not inspected by the proposal; review selectors and expected values before running.");
                __builder.CloseElement();
                // The pattern copies the field into a local, so this block renders one consistent
                // draft.
                if (_draft is { } draft)
                {
                    __builder.OpenElement(120, "div");
                    // The draft token is exposed on the section, which identifies the ticket under
                    // review.
                    __builder.AddAttribute(121, "data-browser-plan-draft", draft.Token);
                    __builder.OpenElement(122, "strong");
                    __builder.AddContent(123, draft.Summary);
                    __builder.CloseElement();
                    // An empty Unverified array hides both the heading and the list.
                    if (draft.Unverified.Length != 0)
                    {
                        __builder.AddMarkupContent(124, "<p><strong>Not verified by this plan:</strong></p>");
                        __builder.OpenElement(125, "ul");
                        foreach (var item in draft.Unverified)
                        {
                            __builder.OpenElement(126, "li");
                            __builder.AddContent(127, item);
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    // A non-empty hash means the draft was bound to a source snapshot.
                    if (draft.SourceHash.Length > 0)
                    {
                        __builder.OpenElement(128, "p");
                        __builder.AddAttribute(129, "data-browser-source-hash", draft.SourceHash);
                        __builder.AddContent(130, "Prepared from the approved source snapshot. Changed files require a fresh proposal before this checklist runs.");
                        __builder.CloseElement();
                    }
                    __builder.AddMarkupContent(131, "<p>No browser has run. Changing the scope discards this proposal's review ticket.</p>");
                    __builder.CloseElement();
                }
                // Rendered only once an auto-repair scope has been reviewed; its token marks which
                // ticket is shown.
                if (_autoRepairPreview is { } autoRepair)
                {
                    __builder.OpenElement(132, "section");
                    __builder.AddAttribute(133, "data-prototype-auto-repair-review", autoRepair.Token);
                    __builder.OpenElement(134, "strong");
                    __builder.AddContent(135, T("One failure-completion attempt is ready", "오류 발견 시 한 번 끝까지 수정하도록 준비됐습니다"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(136, "\n                ");
                    __builder.OpenElement(137, "p");
                    __builder.AddContent(138, T("The old prototype remains unchanged. A failed concrete visible/text assertion may create exactly one copied repair Task here:", "기존 시제품은 그대로 보존합니다. 구체적인 화면/텍스트 실패가 나오면 아래 새 폴더에서 수정 Task를 딱 한 번 실행할 수 있습니다."));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(139, "\n                ");
                    __builder.OpenElement(140, "code");
                    __builder.AddAttribute(141, "data-prototype-auto-repair-directory", "true");
                    // Shown in a code element, which the styles below allow to wrap anywhere, so
                    // long paths do not widen the panel.
                    __builder.AddContent(142, autoRepair.TargetDirectory);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(143, "\n                ");
                    __builder.OpenElement(144, "p");
                    // MaxRequests and Minutes are shown exactly as the preview reports them.
                    __builder.AddContent(145, T($"Maximum {autoRepair.MaxRequests} AI requests · {autoRepair.Minutes}-minute start window. The repaired version must keep inherited tests and pass the same browser file list and actions. A failed recheck stops; it does not repair again.", $"AI 요청 최대 {autoRepair.MaxRequests}회 · {autoRepair.Minutes}분 실행 시작 한도. 기존 검사를 유지하고 같은 브라우저 파일·동작을 그대로 통과해야 합니다. 재검사도 실패하면 다시 자동 수정하지 않고 멈춥니다."));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The checklist is rebuilt from the current action JSON. A null or empty result
                // shows no list.
                var checklist = global::ZalvoTo.Shared.Services.TaskBrowserPlanPolicy.Describe(_actions);
                if (checklist != null && checklist.Count > 0)
                {
                    __builder.OpenElement(146, "ol");
                    __builder.AddAttribute(147, "class", "tc-browser-checklist");
                    __builder.AddAttribute(148, "data-browser-plan-readable", "true");
                    // Each line becomes one item, numbered by the decimal list style of
                    // tc-browser-checklist.
                    foreach (var line in checklist)
                    {
                        __builder.OpenElement(149, "li");
                        __builder.AddContent(150, line);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.OpenElement(151, "details");
                __builder.AddAttribute(152, "class", "tc-browser-advanced");
                // The JSON editor sits in its own collapsed details, so the readable checklist
                // above is what shows by default.
                __builder.AddMarkupContent(153, "<summary>Edit actions (advanced JSON)</summary>\n            ");
                __builder.OpenElement(154, "label");
                __builder.AddContent(155, "Actions and assertions (JSON)");
                __builder.OpenElement(156, "textarea");
                __builder.AddAttribute(157, "aria-label", "Browser check actions");
                // For prototypes the JSON can be read and copied but not typed into. The run then
                // depends on the reviewed draft, as the run button's rule requires.
                __builder.AddAttribute(158, "readonly", PrototypeCandidateId.HasValue);
                __builder.AddAttribute(159, "disabled", _busy);
                __builder.AddAttribute(160, "rows", "6");
                __builder.AddAttribute(161, "value", BindConverter.FormatValue(_actions));
                // Uses oninput rather than onchange, so every keystroke in the JSON releases the
                // reviewed draft and previews.
                __builder.AddAttribute(162, "oninput", global::Microsoft.AspNetCore.Components.EventCallbackFactoryBinderExtensions.CreateBinder(EventCallback.Factory, this, __value => { _actions = __value; InputChanged(); }, _actions));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(163, "\n        ");
                __builder.AddMarkupContent(164, "<p>Checks support visible elements, text, test inputs, clicks, navigation keys and short waits. Password/file/hidden fields are excluded; use synthetic input values only. Scripts, external URLs and commands are not accepted.</p>\n        ");
                __builder.OpenElement(165, "button");
                __builder.AddAttribute(166, "type", "button");
                __builder.AddAttribute(167, "data-browser-check-run", "true");
                // A prototype run needs a reviewed draft, plus a repair scope when auto-repair is
                // on. Any other task can run its typed actions directly, without a draft.
                __builder.AddAttribute(168, "disabled", _busy || (PrototypeCandidateId.HasValue && (_draft == null || (_autoRepair && _autoRepairPreview == null))));
                // RunAsync handles the run; while it works, the label below follows _operation.
                __builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
                // The auto-repair label wins over the browser label, because RunAsync switches the
                // operation midway through a failed run.
                __builder.AddContent(170, _operation == "auto-repair" ? T("Repairing and rechecking the observed failure…", "관찰된 오류를 수정하고 같은 검사를 다시 확인 중…") : _operation == "browser" ? "Checking approved local snapshot…" : "Review & run browser check");
                __builder.CloseElement();
                // Cancel is offered only while an action is in flight.
                if (_busy)
                {
                    __builder.OpenElement(171, "button");
                    __builder.AddAttribute(172, "type", "button");
                    __builder.AddAttribute(173, "data-browser-check-cancel", "true");
                    // Cancel is never disabled, so it stays usable while _busy disables everything
                    // else.
                    __builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
                    __builder.AddContent(175, "Cancel");
                    __builder.CloseElement();
                }
                // Notices and errors are separate paragraphs. Role status and role alert let
                // assistive technology announce them, and the alert is announced more urgently.
                if (_notice.Length > 0)
                {
                    __builder.OpenElement(176, "p");
                    __builder.AddAttribute(177, "role", "status");
                    __builder.AddContent(178, _notice);
                    __builder.CloseElement();
                }
                if (_error.Length > 0)
                {
                    __builder.OpenElement(179, "p");
                    __builder.AddAttribute(180, "role", "alert");
                    __builder.AddContent(181, _error);
                    __builder.CloseElement();
                }
                // Shows the reports in the reverse of the order Map returns them.
                foreach (var report in Enumerable.Reverse(Map.GetTaskBrowserReports(RootId)))
                {
                    // Read once per report. The click handler then toggles from the value shown on
                    // screen.
                    var selected = Map.IsTaskBrowserReportSelected(RootId, report.Id);
                    __builder.OpenElement(182, "details");
                    // Each report is its own collapsed details element, keyed by the report id.
                    __builder.AddAttribute(183, "data-browser-check-report", report.Id);
                    __builder.OpenElement(184, "summary");
                    __builder.AddContent(185, report.Status);
                    __builder.AddMarkupContent(186, " · ");
                    // Local time without the year, for example "03-07 14:05:09".
                    __builder.AddContent(187, report.SavedAt.ToLocalTime().ToString("MM-dd HH:mm:ss"));
                    __builder.CloseElement();
                    __builder.OpenElement(188, "pre");
                    // pre keeps the summary's line breaks, and the styles make it wrap.
                    __builder.AddContent(189, report.Summary);
                    __builder.CloseElement();
                    __builder.OpenElement(190, "code");
                    // The report path is shown as text only; nothing here opens it.
                    __builder.AddContent(191, report.ReportPath);
                    __builder.CloseElement();
                    // Only passed reports can be chosen as evidence for the next validation.
                    if (report.Status == "passed")
                    {
                        __builder.OpenElement(192, "button");
                        __builder.AddAttribute(193, "type", "button");
                        __builder.AddAttribute(194, "data-browser-evidence-select", report.Id);
                        // bool.ToString gives "True" or "False", so it is lowercased to the "true"
                        // or "false" that aria-pressed and the pressed-button style selector
                        // expect.
                        __builder.AddAttribute(195, "aria-pressed", selected.ToString().ToLowerInvariant());
                        __builder.AddAttribute(196, "disabled", _busy);
                        // The lambda captures this iteration's report and selection state.
                        __builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectEvidenceAsync(report.Id, !selected)));
                        __builder.AddContent(198, selected ? "Stop using this report" : "Use in next validation");
                        __builder.CloseElement();
                    }
                    // Whether the repair-review button shows depends only on Map's answer for this
                    // report, whatever the report's status.
                    if (Map.CanReviewTaskBrowserRepair(RootId, report.Id))
                    {
                        __builder.OpenElement(199, "button");
                        __builder.AddAttribute(200, "type", "button");
                        __builder.AddAttribute(201, "data-browser-repair-review", report.Id);
                        __builder.AddAttribute(202, "disabled", _busy);
                        // Each pass of foreach has its own report variable, so each button reviews
                        // its own report.
                        __builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReviewRepairAsync(report.Id)));
                        __builder.AddContent(204, "Review repair steps");
                        __builder.CloseElement();
                    }
                    __builder.AddMarkupContent(205, "<p>Choosing evidence does not run or complete the Task. Use its separate retry controls when ready. The next validator verifies these same files again; changed source requires a fresh browser check.</p>");
                    __builder.CloseElement();
                }
                // Rendered only while a repair preview ticket is held; its token is exposed on the
                // section.
                if (_repairPreview is { } repairPreview)
                {
                    __builder.OpenElement(206, "section");
                    __builder.AddAttribute(207, "data-browser-repair-preview", repairPreview.Token);
                    __builder.AddMarkupContent(208, "<strong>Add one repair and one fresh recheck</strong>");
                    __builder.OpenElement(209, "p");
                    __builder.AddContent(210, "Work folder: ");
                    __builder.AddContent(211, repairPreview.Directory);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(212, "\n                ");
                    __builder.OpenElement(213, "p");
                    // The count comes before the fixed text, for example "3 completed steps stay
                    // unchanged".
                    __builder.AddContent(214, repairPreview.PreservedSteps);
                    __builder.AddContent(215, " completed steps stay unchanged. Copies of these checked files are saved before any repair:");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(216, "\n                ");
                    __builder.OpenElement(217, "ul");
                    // One item per file; an empty list renders an empty ul.
                    foreach (var file in repairPreview.Files)
                    {
                        __builder.OpenElement(218, "li");
                        __builder.AddContent(219, file);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(220, "\n                ");
                    __builder.AddMarkupContent(221, "<p>This adds steps only. The separate Continue action authorizes one Codex repair attempt in this folder using existing workspace permissions. This is not a per-file sandbox. No automatic repeat, publishing or network is added. The unchanged browser checks must pass again before delivery.</p>\n                ");
                    __builder.OpenElement(222, "button");
                    __builder.AddAttribute(223, "type", "button");
                    __builder.AddAttribute(224, "data-browser-repair-confirm", "true");
                    __builder.AddAttribute(225, "disabled", _busy);
                    // Confirming and discarding are the two ways out of this review, and both are
                    // disabled while busy.
                    __builder.AddAttribute(226, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRepairAsync));
                    __builder.AddContent(227, "Add repair steps");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(228, "\n                ");
                    __builder.OpenElement(229, "button");
                    __builder.AddAttribute(230, "type", "button");
                    __builder.AddAttribute(231, "disabled", _busy);
                    // Cancelling the review only releases the preview ticket. No steps are added.
                    __builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DiscardRepair));
                    __builder.AddContent(233, "Cancel repair review");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Closes the outer details element opened at the top of the panel.
                __builder.CloseElement();
            }
            // The styles are emitted even when the panel body is hidden.
            __builder.AddMarkupContent(234, "<style>\n.tc-browser{margin:14px 0;padding:12px;border:1px solid #9cadc348;border-radius:7px}.tc-browser label{display:block;font-size:12px;margin:10px 0}.tc-browser input,.tc-browser textarea,.tc-browser select{display:block;width:100%;box-sizing:border-box;margin-top:5px;background:var(--ps-panel,#16202d);color:var(--ps-text,#dae3ee);border:1px solid #8093ad66;border-radius:5px;padding:8px}.tc-browser textarea,.tc-browser pre{font:11px/1.6 ui-monospace,monospace;white-space:pre-wrap;overflow-wrap:anywhere}.tc-browser button{padding:8px;margin:5px 5px 5px 0;border:1px solid #8093ad66;border-radius:5px}.tc-browser p,.tc-browser code{font-size:11px;line-height:1.6;overflow-wrap:anywhere}.tc-browser-checklist{padding-left:23px;font-size:12px;line-height:1.8;list-style:decimal}.tc-browser li{overflow-wrap:anywhere}.tc-browser ul{padding-left:20px;list-style:disc;font-size:11px;line-height:1.6}.tc-browser-advanced{margin:10px 0}.tc-browser button[aria-pressed=true]{border-color:var(--ps-accent,#cad8e9)}\n.tc-browser .tc-source-choice{display:flex;align-items:flex-start;gap:8px;line-height:1.6}.tc-browser .tc-source-choice input{display:inline-block;width:auto;margin-top:3px;flex:none}\n</style>");
        }

        /// <summary>
        /// Injected properties are set by the framework before the first render, so BuildRenderTree
        /// uses Map without null checks.
        /// </summary>
        [Inject]
        private AppLanguageService Language { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        /// <summary>
        /// Every render reads steps, reports, repair state and the can-check rule from Map for
        /// RootId.
        /// </summary>
        [Inject]
        private MindMapStateService Map { get; set; }

        /// <summary>
        /// Non-null once prototype inputs are loaded. Proposals verify against it, and auto-repair
        /// applies only while it is set.
        /// </summary>
        private TaskPrototypeBrowserInputs _prototype;
        /// <summary>
        /// The reviewed repair scope, owned through its token. It is released through
        /// DiscardAutoRepair or in RunAsync.
        /// </summary>
        private TaskPrototypeAutoRepairPreview _autoRepairPreview;
        /// <summary>
        /// Bound to the step select through a Guid binder; option values are step ids.
        /// </summary>
        private Guid _step;
        /// <summary>
        /// True while an action runs. It disables every input and button except Cancel, and it
        /// keeps the panel rendered.
        /// </summary>
        private bool _busy;
        private bool _disposed;
        /// <summary>
        /// Drives both the source checkbox and which data-sharing notice is shown under the propose
        /// button.
        /// </summary>
        private bool _includeSources;
        /// <summary>
        /// The pending proposal ticket. It is null when nothing awaits review or after a run
        /// consumes it.
        /// </summary>
        private TaskBrowserPlanDraft _draft;
        /// <summary>
        /// The repair review ticket. While it is set, the preview section with its confirm and
        /// cancel buttons is rendered.
        /// </summary>
        private TaskBrowserRepairPreview _repairPreview;
        private CancellationTokenSource _actionLife;

        /// <summary>
        /// Empty by default, so a check for a task that is not a prototype starts with no folder.
        /// </summary>
        private string _folder = "";
        /// <summary>
        /// The entry file and the file list both default to "index.html", so a plain folder can be
        /// checked with no other edits.
        /// </summary>
        private string _entry = "index.html";
        private string _files = "index.html";
        private string _intent = "";
        /// <summary>
        /// The default check only asserts that the body is visible.
        /// </summary>
        private string _actions = "[{\"kind\":\"visible\",\"selector\":\"body\"}]";
        /// <summary>
        /// Shown as a status paragraph when not empty; an empty string means no notice.
        /// </summary>
        private string _notice = "";
        /// <summary>
        /// Shown as an alert paragraph when not empty, separate from _notice.
        /// </summary>
        private string _error = "";
        /// <summary>
        /// The id of the browser check in flight. An empty string means none.
        /// </summary>
        private string _active = "";
        /// <summary>
        /// The name of the running action, which drives the button labels. It is empty when idle.
        /// </summary>
        private string _operation = "";
        /// <summary>
        /// Auto-repair starts enabled. It only takes effect for prototypes.
        /// </summary>
        private bool _autoRepair = true;

        /// <summary>
        /// Cancelled and disposed only in DisposeAsync. It is the parent of every per-action token.
        /// </summary>
        private readonly CancellationTokenSource _life = new CancellationTokenSource();
    }
}
