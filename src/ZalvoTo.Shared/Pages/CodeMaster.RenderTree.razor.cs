/*
 * Builds every frame of the CodeMaster page by hand with a RenderTreeBuilder: a tab title, a
 * hidden viewport container, and then one of two layouts chosen by the isExecutionRoute field. Off
 * the execution route it emits three fixed panels. They cover the project overview with AI lens
 * controls, natural-language agent commands, and Code Notes. Their inputs write back into
 * component fields, and their buttons call the component's async handlers. On the execution route
 * it emits a quick-create bar and, when an agent is selected, an inspector covering budget,
 * approvals, mission, work item, activity, artifacts and evaluations. Both layouts end with a
 * hidden host of MapNode components and one large style block. Every value is read from fields,
 * StateService and the note and command services during the render, so a change only shows once
 * the component renders again.
 */
using System;
using System.Text.Json;
using System.Linq;
using ZalvoTo.Core.Models;
using ZalvoTo.Shared.Services.AgentCommands;
using ZalvoTo.Shared.Services.CodeNotes;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Pages;

public partial class CodeMaster
{
    /// <summary>
    /// Rendering override for the page. Blazor diffs the frames it writes by sequence number, so
    /// each call site below keeps one fixed integer, and those integers rise in source order even
    /// through branches and loops. Reusing a number for a different element, or renumbering one
    /// branch, makes the diff pair unrelated frames. It then rebuilds DOM nodes and can lose focus,
    /// caret position or typed text. The numbers need not be contiguous: the hidden host ends at
    /// 962 and the style block uses 972.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // PageTitle is a component rather than an element, so its text goes in through a
        // ChildContent RenderFragment parameter. The fragment runs against its own builder
        // (__builder2), and its sequence number continues the outer series so the numbers stay
        // unique.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            // Re-evaluated on every render from NavManager.Uri. When IsCodeAgentRoute returns true
            // for the current address the browser tab reads "Agent", otherwise "Code". Navigating
            // between routes changes the title only when the page renders again.
            __builder2.AddContent(2, IsCodeAgentRoute(NavManager.Uri) ? "Agent" : "Code");
        }
        ));
        // OpenComponent and CloseComponent must pair exactly like elements. An unclosed component
        // would nest every later frame inside PageTitle's parameters and break the tree.
        __builder.CloseComponent();
        // Emitted as one markup frame: a fixed full-screen container with id code-master-viewport
        // that starts with display: none. Blazor compares markup frames by their whole string and
        // does not diff inside them. Code that finds this div by id and changes its style or
        // children is not overwritten here unless this string itself changes.
        __builder.AddMarkupContent(3, "\n\n<div id=\"code-master-viewport\" class=\"w-full h-full\" style=\"position: fixed; top: 0; left: 0; overflow: hidden; background-color: #f0f2f5; display: none;\"></div>");
        // Quick bar shown only on the execution route. It holds one button that creates an agent
        // command note, plus an optional status hint. The style block pins
        // .execution-role-quickbar at top 18px, centred with translateX(-50%), at z-index 1295.
        // That is above the 1200 of the side panels and the 1290 of the status hint.
        if (isExecutionRoute)
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "execution-role-quickbar");
            __builder.OpenElement(6, "button");
            __builder.AddAttribute(7, "type", "button");
            __builder.AddAttribute(8, "class", "execution-role-quick-btn role-specialist");
            // Korean tooltip text shown on hover. Changing it alters only the hint and has no
            // effect on the handler.
            __builder.AddAttribute(9, "title", "메모형 Agent를 생성합니다. 워커는 실행 시 자동 생성됩니다.");
            // Wired to the same CreateAgentCommandNoteAsync as the New Agent button in the agent
            // panel, so both entry points create notes the same way. EventCallback.Factory.Create
            // with this as receiver makes the component render again after the handler's task
            // completes, so new state appears without an explicit refresh call.
            __builder.AddAttribute(10, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CreateAgentCommandNoteAsync));
            // The plus sign is marked aria-hidden, so assistive tools read only the label span
            // that follows.
            __builder.AddMarkupContent(11, "<span class=\"execution-role-quick-icon\" aria-hidden=\"true\">+</span>\n            ");
            __builder.AddMarkupContent(12, "<span class=\"execution-role-quick-label\">에이전트 커맨드</span>");
            __builder.CloseElement();
            __builder.CloseElement();
            // A null, empty or whitespace-only executionStatusMessage renders nothing. To hide the
            // hint, a handler only sets the field to empty or null and lets the page render again.
            // The hint is pointer-events: none in the style block, so it never blocks clicks on
            // the canvas under it.
            if (!string.IsNullOrWhiteSpace(executionStatusMessage))
            {
                __builder.OpenElement(13, "div");
                __builder.AddAttribute(14, "class", "execution-status-hint");
                __builder.AddContent(15, executionStatusMessage);
                __builder.CloseElement();
            }
        }

        // Negated test of the same field as the quick bar. On any one render exactly one of the
        // two appears: either the quick bar or these three panels.
        if (!isExecutionRoute)
        {
            // Overview panel: .code-overview-panel is fixed at top 24px and right 24px, 360px
            // wide, with a max-height of calc(100vh - 48px), which is the 24px gap at top plus
            // 24px at bottom. At 1200px and narrower it shrinks to 300px. At 900px and narrower it
            // spans from the left safe offset to 16px from the right edge.
            __builder.OpenElement(16, "section");
            __builder.AddAttribute(17, "class", "code-panel code-overview-panel");
            __builder.AddMarkupContent(18, "<div class=\"code-panel-title\">Overview</div>\n        ");
            __builder.AddMarkupContent(19, "<div class=\"overview-section-label\">Project Folder</div>\n        ");
            __builder.OpenElement(20, "div");
            __builder.AddAttribute(21, "class", "overview-line overview-path-line");
            // Falls back to "(not opened)" when ProjectRootPath is null. An empty string is not
            // null and would show an empty line. AddContent writes the value as a text node, so a
            // path containing < or & shows literally instead of being parsed as HTML.
            __builder.AddContent(22, StateService.ProjectRootPath ?? "(not opened)");
            __builder.CloseElement();
            // Whitespace markup frames like this one recreate the text nodes between elements.
            // They only matter where the neighbours are inline, and removing them can shift
            // spacing slightly.
            __builder.AddMarkupContent(23, "\n        ");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "overview-project-controls");
            // Project path box. Its value attribute, change event and update hint are added right
            // after OpenElement and before CloseElement, because attributes must precede any child
            // frame of the element.
            __builder.OpenElement(26, "input");
            __builder.AddAttribute(27, "placeholder", "Open project folder (e.g. C:\\repo\\project)");
            // The list attribute ties this input to the datalist with id code-project-path-history
            // further down. The browser then offers each remembered path as a suggestion while the
            // user types.
            __builder.AddAttribute(28, "list", "code-project-path-history");
            __builder.AddAttribute(29, "class", "code-path-input");
            // BindConverter.FormatValue turns projectPathInput into the attribute string. A null
            // field yields no value text, so the placeholder shows.
            __builder.AddAttribute(30, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(projectPathInput));
            // The oninput binder writes the text back into projectPathInput on every keystroke,
            // not only on blur. The disabled state of the Open button below therefore updates as
            // the user types. For example, typing the first character enables Open and deleting it
            // disables it again.
            __builder.AddAttribute(31, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => projectPathInput = __value, projectPathInput));
            // Tells the renderer that the event just bound updates the "value" attribute. The diff
            // then treats the browser's current text as the known value and does not push a stale
            // value over what the user is typing. It must directly follow the binder it belongs
            // to.
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(32, "\n            ");
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "overview-project-actions");
            __builder.OpenElement(35, "button");
            __builder.AddAttribute(36, "class", "code-btn");
            // Open calls OpenProjectAsync. The path it works with is whatever is in
            // projectPathInput when the click is handled, not a copy taken here.
            __builder.AddAttribute(37, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenProjectAsync));
            // Open is disabled while a project operation is busy, or while the path box is null,
            // empty or whitespace. For example, "   " keeps it disabled. When the boolean is
            // false, Blazor leaves the disabled attribute out entirely instead of writing
            // disabled="false".
            __builder.AddAttribute(38, "disabled", isProjectBusy || string.IsNullOrWhiteSpace(projectPathInput));
            __builder.AddContent(39, "Open");
            __builder.CloseElement();
            __builder.AddMarkupContent(40, "\n                ");
            __builder.OpenElement(41, "button");
            __builder.AddAttribute(42, "class", "code-btn secondary");
            __builder.AddAttribute(43, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshProjectAsync));
            // Refresh and Close test only isProjectBusy, so they stay clickable with an empty path
            // box. Handling a missing project is left to RefreshProjectAsync and
            // CloseProjectSessionAsync.
            __builder.AddAttribute(44, "disabled", isProjectBusy);
            __builder.AddContent(45, "Refresh");
            __builder.CloseElement();
            __builder.AddMarkupContent(46, "\n                ");
            __builder.OpenElement(47, "button");
            __builder.AddAttribute(48, "class", "code-btn secondary");
            __builder.AddAttribute(49, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloseProjectSessionAsync));
            __builder.AddAttribute(50, "disabled", isProjectBusy);
            __builder.AddContent(51, "Close");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(52, "\n\n            ");
            // The datalist has no visible rendering of its own. The input above uses it for
            // suggestions through the matching id, so the id string must stay identical in both
            // places.
            __builder.OpenElement(53, "datalist");
            __builder.AddAttribute(54, "id", "code-project-path-history");
            // One option per entry in projectPathHistory, in its enumeration order. Every option
            // reuses sequences 55 and 56, as Blazor expects for a loop body. With no key, the diff
            // pairs options by position, so inserting a path at the front rewrites each existing
            // option's value rather than inserting one node. Duplicate paths produce duplicate
            // suggestions.
            foreach (var path in projectPathHistory)
            {
                __builder.OpenElement(55, "option");
                __builder.AddAttribute(56, "value", path);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            // Project status line under the controls. It appears only while projectStatusMessage
            // has visible text and disappears on the next render after a handler clears it.
            if (!string.IsNullOrWhiteSpace(projectStatusMessage))
            {
                __builder.OpenElement(57, "div");
                __builder.AddAttribute(58, "class", "code-status-msg");
                __builder.AddContent(59, projectStatusMessage);
                __builder.CloseElement();
            }
            __builder.OpenElement(60, "div");
            __builder.AddAttribute(61, "class", "code-ai-controls");
            // Korean label markup for the AI analysis level selector. It is a static markup frame
            // and is never diffed.
            __builder.AddMarkupContent(62, "<label class=\"code-ai-label\">AI 분석</label>\n            ");
            __builder.OpenElement(63, "select");
            __builder.AddAttribute(64, "class", "code-ai-select");
            // The select displays selectedAiLevel. If the field holds a string that matches none
            // of the three options, no option matches its value.
            __builder.AddAttribute(65, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(selectedAiLevel));
            // On change, the inferred bind setter first assigns the new string to selectedAiLevel
            // and only then starts OnAiLevelChangedAsync. That handler therefore already sees the
            // new level. For example, picking Deep sets selectedAiLevel to "deep" before the async
            // call begins, and the component renders again once the returned task finishes.
            __builder.AddAttribute(66, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter(callback: __value => { selectedAiLevel = __value; return Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.InvokeAsynchronousDelegate(callback: OnAiLevelChangedAsync); }, value: selectedAiLevel), selectedAiLevel));
            // Marks "value" as updated by the change event just bound, so the renderer does not
            // reset the select to the old level while OnAiLevelChangedAsync is still running.
            __builder.SetUpdatesAttributeName("value");
            // Option values lite, standard and deep are the only strings this select can write
            // into selectedAiLevel. Their visible labels are capitalised separately, so a new
            // level needs both a value and a label here.
            __builder.OpenElement(67, "option");
            __builder.AddAttribute(68, "value", "lite");
            __builder.AddContent(69, "Lite");
            __builder.CloseElement();
            __builder.AddMarkupContent(70, "\n                ");
            __builder.OpenElement(71, "option");
            __builder.AddAttribute(72, "value", "standard");
            __builder.AddContent(73, "Standard");
            __builder.CloseElement();
            __builder.AddMarkupContent(74, "\n                ");
            __builder.OpenElement(75, "option");
            __builder.AddAttribute(76, "value", "deep");
            __builder.AddContent(77, "Deep");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(78, "\n        ");
            // Three lens tabs laid out by .code-lens-tabs as a three-column grid. A fourth button
            // would wrap onto a second row unless the grid template changes.
            __builder.OpenElement(79, "div");
            __builder.AddAttribute(80, "class", "code-lens-tabs");
            __builder.OpenElement(81, "button");
            __builder.AddAttribute(82, "type", "button");
            // The whole class attribute comes from GetLensClass for the given key. The style block
            // defines .code-lens-btn and .code-lens-btn.active with a blue border and tint for
            // these buttons.
            __builder.AddAttribute(83, "class", GetLensClass("feature-map"));
            // Each button's lambda passes one fixed key to SetLensAsync: feature-map,
            // all-class-map or annotated-code-flow. The buttons differ only in that key and their
            // label. The same key string is handed to GetLensClass, so both uses must spell it
            // alike.
            __builder.AddAttribute(84, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetLensAsync("feature-map")));
            __builder.AddContent(85, "Feature Map");
            __builder.CloseElement();
            __builder.AddMarkupContent(86, "\n            ");
            __builder.OpenElement(87, "button");
            __builder.AddAttribute(88, "type", "button");
            __builder.AddAttribute(89, "class", GetLensClass("all-class-map"));
            __builder.AddAttribute(90, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetLensAsync("all-class-map")));
            __builder.AddContent(91, "All Class Map");
            __builder.CloseElement();
            __builder.AddMarkupContent(92, "\n            ");
            __builder.OpenElement(93, "button");
            __builder.AddAttribute(94, "type", "button");
            __builder.AddAttribute(95, "class", GetLensClass("annotated-code-flow"));
            __builder.AddAttribute(96, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetLensAsync("annotated-code-flow")));
            __builder.AddContent(97, "Annotated Code Flow");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(98, "\n        ");
            __builder.OpenElement(99, "div");
            __builder.AddAttribute(100, "class", "code-view-hint");
            // GetCurrentViewHint is called during every render. The hint therefore follows
            // whatever state that method reads, such as a lens changed by the buttons above,
            // without a separate update step.
            __builder.AddContent(101, GetCurrentViewHint());
            __builder.CloseElement();
            // AI status appears only when aiStatusMessage has visible text. Setup-required styling
            // is chosen independently by isAiSetupRequired.
            if (!string.IsNullOrWhiteSpace(aiStatusMessage))
            {
                __builder.OpenElement(102, "div");
                // The class is built by concatenation. With isAiSetupRequired false it is
                // "code-ai-status " with a trailing space. With true it is "code-ai-status
                // setup-required", which the style block draws in amber and bold.
                __builder.AddAttribute(103, "class", "code-ai-status " + (isAiSetupRequired ? "setup-required" : ""));
                __builder.AddContent(104, aiStatusMessage);
                __builder.CloseElement();
            }
            // Narrative box shown only when aiNarrative has visible text. Its CSS uses
            // white-space: pre-line, so line breaks inside the text show as breaks while runs of
            // spaces collapse.
            if (!string.IsNullOrWhiteSpace(aiNarrative))
            {
                __builder.OpenElement(105, "div");
                __builder.AddAttribute(106, "class", "code-ai-narrative");
                __builder.AddContent(107, aiNarrative);
                __builder.CloseElement();
            }
            // Files and Symbols show the counts StateService holds at render time. They are
            // written with AddContent, so the numbers become text through their default
            // formatting.
            __builder.OpenElement(108, "div");
            __builder.AddAttribute(109, "class", "overview-line");
            __builder.AddContent(110, "Files: ");
            __builder.AddContent(111, StateService.ProjectFileCount);
            __builder.CloseElement();
            __builder.AddMarkupContent(112, "\n        ");
            __builder.OpenElement(113, "div");
            __builder.AddAttribute(114, "class", "overview-line");
            __builder.AddContent(115, "Symbols: ");
            __builder.AddContent(116, StateService.ProjectSymbolCount);
            __builder.CloseElement();
            __builder.AddMarkupContent(117, "\n        ");
            __builder.OpenElement(118, "div");
            __builder.AddAttribute(119, "class", "overview-line");
            __builder.AddContent(120, "AI Key Nodes: ");
            // aiKeyNodeCount is a component field, so this counter changes only when code in the
            // component assigns it and the page renders again.
            __builder.AddContent(121, aiKeyNodeCount);
            __builder.CloseElement();
            __builder.AddMarkupContent(122, "\n        ");
            __builder.OpenElement(123, "div");
            __builder.AddAttribute(124, "class", "overview-line");
            __builder.AddContent(125, "Changes (5m): ");
            // GetRecentChangeCount is called with a 5-minute window here and a 30-minute window
            // below, once each per render. Because nothing here re-renders on a timer, the counts
            // move only when some other event causes a render. A change 6 minutes old counts in
            // the 30-minute line but not in the 5-minute one.
            __builder.AddContent(126, StateService.GetRecentChangeCount(TimeSpan.FromMinutes(5)));
            __builder.CloseElement();
            __builder.AddMarkupContent(127, "\n        ");
            __builder.OpenElement(128, "div");
            __builder.AddAttribute(129, "class", "overview-line");
            __builder.AddContent(130, "Changes (30m): ");
            __builder.AddContent(131, StateService.GetRecentChangeCount(TimeSpan.FromMinutes(30)));
            __builder.CloseElement();
            // Closes the overview section opened at sequence 16. Every OpenElement since then has
            // been matched, which keeps the later sections as siblings rather than children.
            __builder.CloseElement();

            // Agent command panel. It uses .code-panel and .code-note-panel, which fix it at top
            // 388px and right 24px, 360px wide, with max-height calc(100vh - 412px). The 412 is
            // the 388px top plus a 24px bottom gap. At 900px and narrower the top moves to 410px
            // and the max-height to 240px.
            __builder.OpenElement(132, "section");
            __builder.AddAttribute(133, "class", "code-panel code-note-panel");
            // The tab and newline characters inside this markup string are literal whitespace text
            // and have no effect on layout inside the block-level panel.
            __builder.AddMarkupContent(134, "<div class=\"code-panel-title\">Natural Language Agents</div>\n\t\t\t\t\t");
            __builder.AddMarkupContent(135, "<div class=\"overview-section-label\">Agent</div>\n        ");
            __builder.OpenElement(136, "div");
            __builder.AddAttribute(137, "class", "overview-project-controls");
            __builder.OpenElement(138, "input");
            // Korean example goal shown as placeholder text only. It is never written into
            // agentCommandGoalInput.
            __builder.AddAttribute(139, "placeholder", "예: 시장 조사해서 실행 계획까지 정리해줘");
            __builder.AddAttribute(140, "class", "code-path-input");
            __builder.AddAttribute(141, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(agentCommandGoalInput));
            // Writes every keystroke into agentCommandGoalInput, using the same pattern as the
            // path box. Unlike Open, the New Agent button below does not check this field, so it
            // stays enabled with an empty goal.
            __builder.AddAttribute(142, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => agentCommandGoalInput = __value, agentCommandGoalInput));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(143, "\n            ");
            __builder.OpenElement(144, "div");
            __builder.AddAttribute(145, "class", "code-note-actions");
            __builder.OpenElement(146, "button");
            __builder.AddAttribute(147, "class", "code-btn");
            // New Agent and the quick bar button share CreateAgentCommandNoteAsync. Here the
            // button is disabled only while isAgentCommandBusy is true, which keeps a second click
            // from starting another creation while one is in flight.
            __builder.AddAttribute(148, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CreateAgentCommandNoteAsync));
            __builder.AddAttribute(149, "disabled", isAgentCommandBusy);
            __builder.AddContent(150, "New Agent");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(151, "\n            ");
            __builder.OpenElement(152, "div");
            __builder.AddAttribute(153, "class", "code-note-actions");
            __builder.OpenElement(154, "button");
            __builder.AddAttribute(155, "class", "code-btn secondary");
            // Execute Command and the Run button in the selected-agent editor both call
            // ExecuteSelectedAgentCommandAsync, so they act on whatever agent the handler treats
            // as selected at click time.
            __builder.AddAttribute(156, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExecuteSelectedAgentCommandAsync));
            __builder.AddAttribute(157, "disabled", isAgentCommandBusy);
            __builder.AddContent(158, "Execute Command");
            __builder.CloseElement();
            __builder.AddMarkupContent(159, "\n                ");
            __builder.OpenElement(160, "button");
            __builder.AddAttribute(161, "class", "code-btn secondary");
            // Reload calls ReloadSelectedAgentCommandDetailsAsync. All three agent buttons share
            // the isAgentCommandBusy flag, so any running agent action disables the whole row.
            __builder.AddAttribute(162, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ReloadSelectedAgentCommandDetailsAsync));
            __builder.AddAttribute(163, "disabled", isAgentCommandBusy);
            __builder.AddContent(164, "Reload");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // Agent status line, shown only while agentCommandStatusMessage has visible text.
            if (!string.IsNullOrWhiteSpace(agentCommandStatusMessage))
            {
                __builder.OpenElement(165, "div");
                __builder.AddAttribute(166, "class", "code-status-msg");
                __builder.AddContent(167, agentCommandStatusMessage);
                __builder.CloseElement();
            }
            __builder.OpenElement(168, "div");
            __builder.AddAttribute(169, "class", "overview-line");
            __builder.AddContent(170, "Total: ");
            // Total, Planned and Running come from three separate helper calls on each render.
            // Nothing in this markup requires Planned plus Running to equal Total, so other states
            // may account for the difference.
            __builder.AddContent(171, GetAgentCommandCount());
            __builder.CloseElement();
            __builder.AddMarkupContent(172, "\n        ");
            __builder.OpenElement(173, "div");
            __builder.AddAttribute(174, "class", "overview-line");
            __builder.AddContent(175, "Planned: ");
            __builder.AddContent(176, GetPlannedAgentCommandCount());
            __builder.CloseElement();
            __builder.AddMarkupContent(177, "\n        ");
            __builder.OpenElement(178, "div");
            __builder.AddAttribute(179, "class", "overview-line");
            __builder.AddContent(180, "Running: ");
            __builder.AddContent(181, GetRunningAgentCommandCount());
            __builder.CloseElement();
            // The graph selection is read into a local once, so its Label, Kind, FilePath and
            // StartLine all come from the same object during this render. When nothing is selected
            // in the graph the whole context block is skipped.
            var planningSelection = StateService.CurrentProjectGraphSelection;
            if (planningSelection is not null)
            {
                // Divider and heading are static markup frames. They are only emitted when a
                // selection exists, so they appear and disappear together with the chip.
                __builder.AddMarkupContent(182, "<div class=\"code-note-detail-divider\"></div>\n            ");
                __builder.AddMarkupContent(183, "<div class=\"overview-section-label\">Planner Graph Context</div>\n            ");
                __builder.OpenElement(184, "div");
                __builder.AddAttribute(185, "class", "code-note-context-chip");
                __builder.OpenElement(186, "strong");
                __builder.AddContent(187, planningSelection.Label);
                __builder.CloseElement();
                __builder.AddMarkupContent(188, "\n                ");
                __builder.OpenElement(189, "span");
                __builder.AddContent(190, planningSelection.Kind);
                __builder.CloseElement();
                __builder.AddMarkupContent(191, "\n                ");
                __builder.OpenElement(192, "span");
                __builder.AddContent(193, planningSelection.FilePath);
                __builder.CloseElement();
                if (planningSelection.StartLine.HasValue)
                {
                    __builder.OpenElement(194, "span");
                    __builder.AddContent(195, "line ");
                    __builder.AddContent(196, planningSelection.StartLine.Value);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // The selected agent command node decides between the full editor and the Korean hint
            // in the else branch. The helper is called once and the result is reused throughout.
            var selectedAgentCommand = GetSelectedAgentCommandNode();
            if (selectedAgentCommand is not null)
            {
                // Linked code notes are fetched once here and reused for both the count cell and
                // the list further down, so the two always agree within a render.
                var linkedCodeNotes = GetLinkedCodeNotesForCommand(selectedAgentCommand);
                // Divider and "Selected Agent" heading open the detail area. Like the graph
                // context heading, they render only in this branch.
                __builder.AddMarkupContent(197, "<div class=\"code-note-detail-divider\"></div>\n\t\t\t\t\t");
                __builder.AddMarkupContent(198, "<div class=\"overview-section-label\">Selected Agent</div>\n            ");
                __builder.OpenElement(199, "div");
                __builder.AddAttribute(200, "class", "code-note-meta-grid");
                __builder.OpenElement(201, "div");
                __builder.AddAttribute(202, "class", "code-note-meta-item");
                __builder.AddMarkupContent(203, "<span>Status</span>\n                    ");
                __builder.OpenElement(204, "strong");
                // Status, Mode and Role cells read the stored node through AgentCommandService.
                // They can differ from the editor fields below, which hold the agentCommandEditor*
                // values until Save Details runs.
                __builder.AddContent(205, AgentCommandService.GetStatus(selectedAgentCommand));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(206, "\n                ");
                __builder.OpenElement(207, "div");
                __builder.AddAttribute(208, "class", "code-note-meta-item");
                __builder.AddMarkupContent(209, "<span>Mode</span>\n                    ");
                __builder.OpenElement(210, "strong");
                __builder.AddContent(211, AgentCommandService.GetMode(selectedAgentCommand));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(212, "\n                ");
                __builder.OpenElement(213, "div");
                __builder.AddAttribute(214, "class", "code-note-meta-item");
                __builder.AddMarkupContent(215, "<span>Role</span>\n                    ");
                __builder.OpenElement(216, "strong");
                __builder.AddContent(217, AgentCommandService.GetRequestedRole(selectedAgentCommand));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(218, "\n                ");
                __builder.OpenElement(219, "div");
                __builder.AddAttribute(220, "class", "code-note-meta-item");
                __builder.AddMarkupContent(221, "<span>Mission</span>\n                    ");
                __builder.OpenElement(222, "strong");
                __builder.AddAttribute(223, "class", "code-note-meta-value");
                // A missing mission id makes ?.ToString("D") produce null, and ?? then shows "-".
                // The code-note-meta-value class sets word-break: break-all, so a long id wraps
                // inside the cell instead of widening the grid.
                __builder.AddContent(224, AgentCommandService.GetLinkedMissionId(selectedAgentCommand)?.ToString("D") ?? "-");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(225, "\n                ");
                __builder.OpenElement(226, "div");
                __builder.AddAttribute(227, "class", "code-note-meta-item");
                __builder.AddMarkupContent(228, "<span>Code Notes</span>\n                    ");
                __builder.OpenElement(229, "strong");
                // Count of the linked notes list fetched above. An empty list shows 0 here and the
                // Korean empty message further down.
                __builder.AddContent(230, linkedCodeNotes.Count);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(231, "\n                ");
                __builder.OpenElement(232, "div");
                __builder.AddAttribute(233, "class", "code-note-meta-item code-note-meta-item-wide");
                __builder.AddMarkupContent(234, "<span>Last Executed</span>\n                    ");
                __builder.OpenElement(235, "strong");
                __builder.AddAttribute(236, "class", "code-note-meta-value");
                // Timestamps for agents reuse FormatCodeNoteTimestamp, so agents and code notes
                // show execution and apply times in one format. This cell spans both grid columns
                // through code-note-meta-item-wide.
                __builder.AddContent(237, FormatCodeNoteTimestamp(AgentCommandService.GetLastExecutedAtUtc(selectedAgentCommand)));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(238, "\n            ");
                __builder.OpenElement(239, "div");
                __builder.AddAttribute(240, "class", "code-note-editor-actions");
                __builder.OpenElement(241, "button");
                __builder.AddAttribute(242, "class", "code-btn");
                // Save Details calls SaveSelectedAgentCommandDetailsAsync. The values it can
                // persist are the agentCommandEditor* fields bound below, which hold whatever the
                // user last typed.
                __builder.AddAttribute(243, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveSelectedAgentCommandDetailsAsync));
                __builder.AddAttribute(244, "disabled", isAgentCommandBusy);
                __builder.AddContent(245, "Save Details");
                __builder.CloseElement();
                __builder.AddMarkupContent(246, "\n                ");
                __builder.OpenElement(247, "button");
                __builder.AddAttribute(248, "class", "code-btn secondary");
                // Run is the same handler as Execute Command in the panel header. It runs without
                // saving first, so unsaved editor text is not part of the node at that moment
                // unless the handler reads the editor fields.
                __builder.AddAttribute(249, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ExecuteSelectedAgentCommandAsync));
                __builder.AddAttribute(250, "disabled", isAgentCommandBusy);
                __builder.AddContent(251, "Run");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(252, "\n            ");
                __builder.OpenElement(253, "div");
                __builder.AddAttribute(254, "class", "code-note-editor-grid");
                __builder.OpenElement(255, "label");
                __builder.AddAttribute(256, "class", "code-note-field");
                __builder.AddMarkupContent(257, "<span>Title</span>\n                    ");
                __builder.OpenElement(258, "input");
                __builder.AddAttribute(259, "class", "code-path-input");
                // Title input mirrors agentCommandEditorTitle on each keystroke. The value lives
                // only in the field until Save Details.
                __builder.AddAttribute(260, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(agentCommandEditorTitle));
                __builder.AddAttribute(261, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => agentCommandEditorTitle = __value, agentCommandEditorTitle));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(262, "\n                ");
                __builder.OpenElement(263, "label");
                __builder.AddAttribute(264, "class", "code-note-field");
                __builder.AddMarkupContent(265, "<span>Mode</span>\n                    ");
                __builder.OpenElement(266, "select");
                __builder.AddAttribute(267, "class", "code-note-select");
                // Mode select shows agentCommandEditorMode formatted by BindConverter, which
                // writes an enum as its member name.
                __builder.AddAttribute(268, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(agentCommandEditorMode));
                // The typed CreateBinder<AgentCommandMode> converts the chosen option's string
                // back into the enum before assigning agentCommandEditorMode. This is why each
                // option's value must be a member name.
                __builder.AddAttribute(269, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<ZalvoTo.Shared.Services.AgentCommands.AgentCommandMode>(this, __value => agentCommandEditorMode = __value, agentCommandEditorMode));
                __builder.SetUpdatesAttributeName("value");
                // Options come from Enum.GetValues, so every AgentCommandMode member appears in
                // declaration order. Adding a member to the enum adds an option here with no
                // change to this code.
                foreach (AgentCommandMode mode in Enum.GetValues<AgentCommandMode>())
                {
                    __builder.OpenElement(270, "option");
                    // The enum value serves as both the option's value and its visible text, so
                    // users see the raw member name. Renaming a member changes both the label and
                    // what the binder parses.
                    __builder.AddAttribute(271, "value", mode);
                    __builder.AddContent(272, mode);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(273, "\n                ");
                __builder.OpenElement(274, "label");
                __builder.AddAttribute(275, "class", "code-note-field");
                __builder.AddMarkupContent(276, "<span>Requested Role</span>\n                    ");
                __builder.OpenElement(277, "select");
                __builder.AddAttribute(278, "class", "code-note-select");
                __builder.AddAttribute(279, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(agentCommandEditorRequestedRole));
                // Same scheme for the requested role: the binder parses the option string into
                // AgentRole before storing agentCommandEditorRequestedRole.
                __builder.AddAttribute(280, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<ZalvoTo.Shared.Services.AgentRole>(this, __value => agentCommandEditorRequestedRole = __value, agentCommandEditorRequestedRole));
                __builder.SetUpdatesAttributeName("value");
                // Lists every AgentRole member in declaration order.
                foreach (AgentRole role in Enum.GetValues<AgentRole>())
                {
                    __builder.OpenElement(281, "option");
                    __builder.AddAttribute(282, "value", role);
                    __builder.AddContent(283, role);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(284, "\n                ");
                __builder.OpenElement(285, "label");
                __builder.AddAttribute(286, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(287, "<span>Objective</span>\n                    ");
                __builder.OpenElement(288, "textarea");
                __builder.AddAttribute(289, "class", "code-note-textarea");
                // Row counts set only the initial height. The style block gives
                // .code-note-textarea min-height 74px and vertical resize, so 3 and 4 rows may
                // both start at that minimum.
                __builder.AddAttribute(290, "rows", "4");
                __builder.AddAttribute(291, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(agentCommandEditorObjective));
                // Objective text binds on input like the title. Textarea content is carried
                // through the value attribute here rather than as child content.
                __builder.AddAttribute(292, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => agentCommandEditorObjective = __value, agentCommandEditorObjective));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(293, "\n                ");
                __builder.OpenElement(294, "label");
                __builder.AddAttribute(295, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(296, "<span>Constraints</span>\n                    ");
                __builder.OpenElement(297, "textarea");
                __builder.AddAttribute(298, "class", "code-note-textarea");
                __builder.AddAttribute(299, "rows", "3");
                __builder.AddAttribute(300, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(agentCommandEditorConstraints));
                __builder.AddAttribute(301, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => agentCommandEditorConstraints = __value, agentCommandEditorConstraints));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(302, "\n                ");
                __builder.OpenElement(303, "label");
                __builder.AddAttribute(304, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(305, "<span>Planner Summary</span>\n                    ");
                __builder.OpenElement(306, "textarea");
                __builder.AddAttribute(307, "class", "code-note-textarea");
                __builder.AddAttribute(308, "rows", "3");
                __builder.AddAttribute(309, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(agentCommandEditorPlannerSummary));
                // Planner Summary is editable plain text bound to
                // agentCommandEditorPlannerSummary. It is kept with the other editor fields until
                // Save Details.
                __builder.AddAttribute(310, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => agentCommandEditorPlannerSummary = __value, agentCommandEditorPlannerSummary));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(311, "\n                ");
                __builder.OpenElement(312, "label");
                __builder.AddAttribute(313, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(314, "<span>Planned Skills</span>\n                    ");
                __builder.OpenElement(315, "textarea");
                // Skills, Tools and Concepts use the mono textarea style, Consolas at 11px, so
                // line-based lists line up. Any splitting of their text happens outside this
                // markup, since they are bound as whole strings.
                __builder.AddAttribute(316, "class", "code-note-textarea code-note-textarea-mono");
                __builder.AddAttribute(317, "rows", "3");
                __builder.AddAttribute(318, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(agentCommandEditorPlannedSkills));
                __builder.AddAttribute(319, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => agentCommandEditorPlannedSkills = __value, agentCommandEditorPlannedSkills));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(320, "\n                ");
                __builder.OpenElement(321, "label");
                __builder.AddAttribute(322, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(323, "<span>Planned Tools</span>\n                    ");
                __builder.OpenElement(324, "textarea");
                __builder.AddAttribute(325, "class", "code-note-textarea code-note-textarea-mono");
                __builder.AddAttribute(326, "rows", "3");
                __builder.AddAttribute(327, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(agentCommandEditorPlannedTools));
                __builder.AddAttribute(328, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => agentCommandEditorPlannedTools = __value, agentCommandEditorPlannedTools));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(329, "\n                ");
                __builder.OpenElement(330, "label");
                __builder.AddAttribute(331, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(332, "<span>Planned Concepts</span>\n                    ");
                __builder.OpenElement(333, "textarea");
                __builder.AddAttribute(334, "class", "code-note-textarea code-note-textarea-mono");
                __builder.AddAttribute(335, "rows", "3");
                __builder.AddAttribute(336, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(agentCommandEditorPlannedConcepts));
                __builder.AddAttribute(337, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => agentCommandEditorPlannedConcepts = __value, agentCommandEditorPlannedConcepts));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(338, "\n            ");
                __builder.OpenElement(339, "div");
                __builder.AddAttribute(340, "class", "code-note-artifact-section");
                __builder.AddMarkupContent(341, "<div class=\"overview-section-label\">Linked Code Notes</div>");
                // With no linked notes a Korean empty message replaces the list. The section
                // heading above stays, so the area keeps its title.
                if (linkedCodeNotes.Count == 0)
                {
                    __builder.AddMarkupContent(342, "<div class=\"code-note-empty-msg\">아직 연결된 Code Note가 없습니다.</div>");
                }
                else
                {
                    __builder.OpenElement(343, "div");
                    __builder.AddAttribute(344, "class", "code-note-artifact-list");
                    // One card per linked note, in the order the helper returned. All cards share
                    // sequences 345–363, and without a key the diff reuses card nodes by position
                    // when the list changes.
                    foreach (var linkedCodeNote in linkedCodeNotes)
                    {
                        __builder.OpenElement(345, "div");
                        __builder.AddAttribute(346, "class", "code-note-artifact-item");
                        __builder.OpenElement(347, "div");
                        __builder.AddAttribute(348, "class", "code-note-artifact-copy");
                        __builder.OpenElement(349, "strong");
                        // A note with a null Prompt is labelled "Code Note". An empty but non-null
                        // Prompt shows an empty heading.
                        __builder.AddContent(350, linkedCodeNote.Prompt ?? "Code Note");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(351, "\n                                    ");
                        __builder.OpenElement(352, "span");
                        // Status and sync state come from CodeNoteService, joined by a middle dot.
                        // For example: "Approved · OutOfSync" if those are the returned texts.
                        __builder.AddContent(353, CodeNoteService.GetStatus(linkedCodeNote));
                        // The separator is a markup frame, so the dot with its spaces is inserted
                        // as literal HTML between the two text values.
                        __builder.AddMarkupContent(354, " · ");
                        __builder.AddContent(355, CodeNoteService.GetSyncState(linkedCodeNote));
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(356, "\n                                ");
                        __builder.OpenElement(357, "div");
                        __builder.AddAttribute(358, "class", "code-note-artifact-actions");
                        __builder.OpenElement(359, "button");
                        __builder.AddAttribute(360, "class", "code-btn secondary");
                        // The lambda captures linkedCodeNote. A foreach variable is fresh on each
                        // pass, so every Focus Note button selects its own note's Id on the canvas
                        // rather than the last one's.
                        __builder.AddAttribute(361, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectCanvasNode(linkedCodeNote.Id)));
                        __builder.AddAttribute(362, "disabled", isAgentCommandBusy);
                        __builder.AddMarkupContent(363, "\n                                        Focus Note\n                                    ");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else
            {
                // Korean hint shown when no agent command is selected. It replaces the whole meta
                // and editor area.
                __builder.AddMarkupContent(364, "<div class=\"code-note-empty-msg\">Agent를 선택하면 여기서 실행 상태와 메타데이터를 검토하고 수정할 수 있습니다.</div>");
            }
            // Closes the agent section opened at sequence 132.
            __builder.CloseElement();

            // The Code Notes panel uses the same .code-note-panel class as the agent panel, so it
            // gets the same fixed top, right and width. At equal z-index, the later element in the
            // DOM paints over the earlier one where the two boxes overlap.
            __builder.OpenElement(365, "section");
            __builder.AddAttribute(366, "class", "code-panel code-note-panel");
            __builder.AddMarkupContent(367, "<div class=\"code-panel-title\">Code Notes</div>\n        ");
            __builder.AddMarkupContent(368, "<div class=\"overview-section-label\">Goal / Draft</div>\n        ");
            __builder.OpenElement(369, "div");
            __builder.AddAttribute(370, "class", "overview-project-controls");
            __builder.OpenElement(371, "input");
            __builder.AddAttribute(372, "placeholder", "예: 로그인 토큰 자동 갱신 구조 정리");
            __builder.AddAttribute(373, "class", "code-path-input");
            // The goal text feeds two buttons: New Code Note ignores it, while Plan From Goal is
            // disabled until it has visible text.
            __builder.AddAttribute(374, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(codeNoteGoalInput));
            __builder.AddAttribute(375, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => codeNoteGoalInput = __value, codeNoteGoalInput));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.AddMarkupContent(376, "\n            ");
            __builder.OpenElement(377, "div");
            __builder.AddAttribute(378, "class", "code-note-actions");
            __builder.OpenElement(379, "button");
            __builder.AddAttribute(380, "class", "code-btn");
            // New Code Note calls CreateCodeNoteAsync and is blocked only by isCodeNoteBusy. All
            // code-note buttons share that single flag.
            __builder.AddAttribute(381, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CreateCodeNoteAsync));
            __builder.AddAttribute(382, "disabled", isCodeNoteBusy);
            __builder.AddContent(383, "New Code Note");
            __builder.CloseElement();
            __builder.AddMarkupContent(384, "\n                ");
            __builder.OpenElement(385, "button");
            __builder.AddAttribute(386, "class", "code-btn secondary");
            __builder.AddAttribute(387, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, PlanCodeNotesFromGoalAsync));
            // Plan From Goal needs both a free panel and a non-blank goal. A goal of only spaces
            // keeps it disabled, the same rule as the Open project button.
            __builder.AddAttribute(388, "disabled", isCodeNoteBusy || string.IsNullOrWhiteSpace(codeNoteGoalInput));
            __builder.AddContent(389, "Plan From Goal");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(390, "\n            ");
            __builder.OpenElement(391, "div");
            __builder.AddAttribute(392, "class", "code-note-actions");
            __builder.OpenElement(393, "button");
            __builder.AddAttribute(394, "class", "code-btn secondary");
            // Approve Selected and the buttons beside it act on the multi-selection, whose size is
            // shown by the "Selected:" counter below. With zero selected, what happens is up to
            // each handler.
            __builder.AddAttribute(395, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ApproveSelectedCodeNotesAsync));
            __builder.AddAttribute(396, "disabled", isCodeNoteBusy);
            __builder.AddContent(397, "Approve Selected");
            __builder.CloseElement();
            __builder.AddMarkupContent(398, "\n                ");
            __builder.OpenElement(399, "button");
            __builder.AddAttribute(400, "class", "code-btn secondary");
            // Implement Approved calls ImplementApprovedCodeNotesAsync. The label suggests it
            // works on approved notes rather than the current selection.
            __builder.AddAttribute(401, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ImplementApprovedCodeNotesAsync));
            __builder.AddAttribute(402, "disabled", isCodeNoteBusy);
            __builder.AddContent(403, "Implement Approved");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(404, "\n            ");
            __builder.OpenElement(405, "div");
            __builder.AddAttribute(406, "class", "code-note-actions");
            __builder.OpenElement(407, "button");
            __builder.AddAttribute(408, "class", "code-btn secondary");
            // Mark Reviewed and Mark Out Of Sync call separate handlers, each disabled by
            // isCodeNoteBusy. .code-note-actions lays them out as a two-column grid.
            __builder.AddAttribute(409, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, MarkSelectedCodeNotesReviewedAsync));
            __builder.AddAttribute(410, "disabled", isCodeNoteBusy);
            __builder.AddContent(411, "Mark Reviewed");
            __builder.CloseElement();
            __builder.AddMarkupContent(412, "\n                ");
            __builder.OpenElement(413, "button");
            __builder.AddAttribute(414, "class", "code-btn secondary");
            __builder.AddAttribute(415, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, MarkSelectedCodeNotesOutOfSyncAsync));
            __builder.AddAttribute(416, "disabled", isCodeNoteBusy);
            __builder.AddContent(417, "Mark Out Of Sync");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // Status line for code-note actions, shown only while codeNoteStatusMessage has
            // visible text.
            if (!string.IsNullOrWhiteSpace(codeNoteStatusMessage))
            {
                __builder.OpenElement(418, "div");
                __builder.AddAttribute(419, "class", "code-status-msg");
                __builder.AddContent(420, codeNoteStatusMessage);
                __builder.CloseElement();
            }
            __builder.OpenElement(421, "div");
            __builder.AddAttribute(422, "class", "overview-line");
            __builder.AddContent(423, "Total: ");
            __builder.AddContent(424, GetCodeNoteCount());
            __builder.CloseElement();
            __builder.AddMarkupContent(425, "\n        ");
            __builder.OpenElement(426, "div");
            __builder.AddAttribute(427, "class", "overview-line");
            __builder.AddContent(428, "Approved: ");
            __builder.AddContent(429, GetApprovedCodeNoteCount());
            __builder.CloseElement();
            __builder.AddMarkupContent(430, "\n        ");
            __builder.OpenElement(431, "div");
            __builder.AddAttribute(432, "class", "overview-line");
            __builder.AddContent(433, "Out Of Sync: ");
            __builder.AddContent(434, GetOutOfSyncCodeNoteCount());
            __builder.CloseElement();
            __builder.AddMarkupContent(435, "\n        ");
            __builder.OpenElement(436, "div");
            __builder.AddAttribute(437, "class", "overview-line");
            __builder.AddContent(438, "Selected: ");
            // Counts the ids returned by GetSelectedCodeNoteNodeIds. This is the multi-selection,
            // while the detail editor below uses GetSelectedCodeNoteNode, so a count of 3 can
            // appear alongside a single note in the editor.
            __builder.AddContent(439, StateService.GetSelectedCodeNoteNodeIds().Count);
            __builder.CloseElement();
            // Reads the same CurrentProjectGraphSelection as the agent panel did. Both chips show
            // the same context, but each section reads it separately.
            var notePlanningSelection = StateService.CurrentProjectGraphSelection;
            if (notePlanningSelection is not null)
            {
                __builder.AddMarkupContent(440, "<div class=\"code-note-detail-divider\"></div>\n            ");
                __builder.AddMarkupContent(441, "<div class=\"overview-section-label\">Graph Context</div>\n            ");
                __builder.OpenElement(442, "div");
                __builder.AddAttribute(443, "class", "code-note-context-chip");
                __builder.OpenElement(444, "strong");
                __builder.AddContent(445, notePlanningSelection.Label);
                __builder.CloseElement();
                __builder.AddMarkupContent(446, "\n                ");
                __builder.OpenElement(447, "span");
                __builder.AddContent(448, notePlanningSelection.Kind);
                __builder.CloseElement();
                __builder.AddMarkupContent(449, "\n                ");
                __builder.OpenElement(450, "span");
                __builder.AddContent(451, notePlanningSelection.FilePath);
                __builder.CloseElement();
                if (notePlanningSelection.StartLine.HasValue)
                {
                    __builder.OpenElement(452, "span");
                    __builder.AddContent(453, "line ");
                    __builder.AddContent(454, notePlanningSelection.StartLine.Value);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                // The graph-context buttons appear only when there is both a graph selection and a
                // selected code note. Without a note there is nothing to copy the context into.
                if (GetSelectedCodeNoteNode() is not null)
                {
                    __builder.OpenElement(455, "div");
                    __builder.AddAttribute(456, "class", "code-note-editor-actions");
                    __builder.OpenElement(457, "button");
                    __builder.AddAttribute(458, "class", "code-btn secondary");
                    // Use Graph Context passes false and Merge Graph Context passes true to the
                    // same handler. That boolean is the only thing separating the two actions in
                    // this markup.
                    __builder.AddAttribute(459, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ApplyGraphContextToSelectedCodeNoteAsync(false)));
                    __builder.AddAttribute(460, "disabled", isCodeNoteBusy);
                    __builder.AddContent(461, "Use Graph Context");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(462, "\n                    ");
                    __builder.OpenElement(463, "button");
                    __builder.AddAttribute(464, "class", "code-btn secondary");
                    __builder.AddAttribute(465, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ApplyGraphContextToSelectedCodeNoteAsync(true)));
                    __builder.AddAttribute(466, "disabled", isCodeNoteBusy);
                    __builder.AddContent(467, "Merge Graph Context");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            // The type pattern binds selectedCodeNote only when the helper returns a non-null
            // NodeModel. Anything else falls to the Korean hint in the else branch.
            if (GetSelectedCodeNoteNode() is ZalvoTo.Core.Models.NodeModel selectedCodeNote)
            {
                // Output artifact paths are fetched once here for the list further down.
                var artifacts = CodeNoteService.GetOutputArtifacts(selectedCodeNote);
                __builder.AddMarkupContent(468, "<div class=\"code-note-detail-divider\"></div>\n            ");
                __builder.AddMarkupContent(469, "<div class=\"overview-section-label\">Selected Code Note</div>\n            ");
                __builder.OpenElement(470, "div");
                __builder.AddAttribute(471, "class", "code-note-meta-grid");
                __builder.OpenElement(472, "div");
                __builder.AddAttribute(473, "class", "code-note-meta-item");
                __builder.AddMarkupContent(474, "<span>Status</span>\n                    ");
                __builder.OpenElement(475, "strong");
                // Status and Sync cells read the stored node through CodeNoteService. The Kind
                // select and text fields below are editor copies that may differ until Save
                // Details.
                __builder.AddContent(476, CodeNoteService.GetStatus(selectedCodeNote));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(477, "\n                ");
                __builder.OpenElement(478, "div");
                __builder.AddAttribute(479, "class", "code-note-meta-item");
                __builder.AddMarkupContent(480, "<span>Sync</span>\n                    ");
                __builder.OpenElement(481, "strong");
                __builder.AddContent(482, CodeNoteService.GetSyncState(selectedCodeNote));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(483, "\n                ");
                __builder.OpenElement(484, "div");
                __builder.AddAttribute(485, "class", "code-note-meta-item");
                __builder.AddMarkupContent(486, "<span>Mission</span>\n                    ");
                __builder.OpenElement(487, "strong");
                __builder.AddAttribute(488, "class", "code-note-meta-value");
                // Mission and Work Item ids use the same ?.ToString("D") ?? "-" rule as the agent
                // grid, so a missing link shows "-".
                __builder.AddContent(489, CodeNoteService.GetLinkedMissionId(selectedCodeNote)?.ToString("D") ?? "-");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(490, "\n                ");
                __builder.OpenElement(491, "div");
                __builder.AddAttribute(492, "class", "code-note-meta-item");
                __builder.AddMarkupContent(493, "<span>Work Item</span>\n                    ");
                __builder.OpenElement(494, "strong");
                __builder.AddAttribute(495, "class", "code-note-meta-value");
                __builder.AddContent(496, CodeNoteService.GetLinkedWorkItemId(selectedCodeNote)?.ToString("D") ?? "-");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(497, "\n                ");
                __builder.OpenElement(498, "div");
                __builder.AddAttribute(499, "class", "code-note-meta-item code-note-meta-item-wide");
                __builder.AddMarkupContent(500, "<span>Last Applied</span>\n                    ");
                __builder.OpenElement(501, "strong");
                __builder.AddAttribute(502, "class", "code-note-meta-value");
                // Last Applied spans both grid columns and uses FormatCodeNoteTimestamp, the same
                // formatter as the agent's Last Executed cell.
                __builder.AddContent(503, FormatCodeNoteTimestamp(CodeNoteService.GetLastAppliedAtUtc(selectedCodeNote)));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(504, "\n                ");
                __builder.OpenElement(505, "div");
                __builder.AddAttribute(506, "class", "code-note-meta-item");
                __builder.AddMarkupContent(507, "<span>Outputs</span>\n                    ");
                __builder.OpenElement(508, "strong");
                // The Outputs cell counts the result of a separate GetOutputArtifacts call,
                // independent of the artifacts local used by the list below.
                __builder.AddContent(509, CodeNoteService.GetOutputArtifacts(selectedCodeNote).Count);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(510, "\n            ");
                __builder.OpenElement(511, "div");
                __builder.AddAttribute(512, "class", "code-note-editor-actions");
                __builder.OpenElement(513, "button");
                __builder.AddAttribute(514, "class", "code-btn");
                // Save Details calls SaveSelectedCodeNoteDetailsAsync. Reload, next to it, calls
                // ReloadSelectedCodeNoteDetailsAsync, whose name indicates it refreshes the
                // codeNoteEditor* fields from the stored note.
                __builder.AddAttribute(515, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveSelectedCodeNoteDetailsAsync));
                __builder.AddAttribute(516, "disabled", isCodeNoteBusy);
                __builder.AddContent(517, "Save Details");
                __builder.CloseElement();
                __builder.AddMarkupContent(518, "\n                ");
                __builder.OpenElement(519, "button");
                __builder.AddAttribute(520, "class", "code-btn secondary");
                // Reload shares isCodeNoteBusy with Save, so neither can start while the other, or
                // any other code-note action, is running.
                __builder.AddAttribute(521, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ReloadSelectedCodeNoteDetailsAsync));
                __builder.AddAttribute(522, "disabled", isCodeNoteBusy);
                __builder.AddContent(523, "Reload");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(524, "\n            ");
                __builder.OpenElement(525, "div");
                __builder.AddAttribute(526, "class", "code-note-editor-grid");
                __builder.OpenElement(527, "label");
                __builder.AddAttribute(528, "class", "code-note-field");
                __builder.AddMarkupContent(529, "<span>Title</span>\n                    ");
                __builder.OpenElement(530, "input");
                __builder.AddAttribute(531, "class", "code-path-input");
                __builder.AddAttribute(532, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(codeNoteEditorTitle));
                __builder.AddAttribute(533, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => codeNoteEditorTitle = __value, codeNoteEditorTitle));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(534, "\n                ");
                __builder.OpenElement(535, "label");
                __builder.AddAttribute(536, "class", "code-note-field");
                __builder.AddMarkupContent(537, "<span>Kind</span>\n                    ");
                __builder.OpenElement(538, "select");
                __builder.AddAttribute(539, "class", "code-note-select");
                __builder.AddAttribute(540, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(codeNoteEditorKind));
                // The typed binder parses the selected option back into CodeNoteKind before it
                // assigns codeNoteEditorKind.
                __builder.AddAttribute(541, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<ZalvoTo.Shared.Services.CodeNotes.CodeNoteKind>(this, __value => codeNoteEditorKind = __value, codeNoteEditorKind));
                __builder.SetUpdatesAttributeName("value");
                // Every CodeNoteKind member becomes an option in declaration order, with its name
                // as both value and label.
                foreach (CodeNoteKind kind in Enum.GetValues<CodeNoteKind>())
                {
                    __builder.OpenElement(542, "option");
                    __builder.AddAttribute(543, "value", kind);
                    __builder.AddContent(544, kind);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(545, "\n                ");
                __builder.OpenElement(546, "label");
                __builder.AddAttribute(547, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(548, "<span>Description</span>\n                    ");
                __builder.OpenElement(549, "textarea");
                __builder.AddAttribute(550, "class", "code-note-textarea");
                __builder.AddAttribute(551, "rows", "4");
                // The field labelled Description edits codeNoteEditorBody. When tracing where the
                // text goes, search by the field name, not the label.
                __builder.AddAttribute(552, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(codeNoteEditorBody));
                __builder.AddAttribute(553, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => codeNoteEditorBody = __value, codeNoteEditorBody));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(554, "\n                ");
                __builder.OpenElement(555, "label");
                __builder.AddAttribute(556, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(557, "<span>Why</span>\n                    ");
                __builder.OpenElement(558, "textarea");
                __builder.AddAttribute(559, "class", "code-note-textarea");
                __builder.AddAttribute(560, "rows", "3");
                __builder.AddAttribute(561, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(codeNoteEditorWhy));
                __builder.AddAttribute(562, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => codeNoteEditorWhy = __value, codeNoteEditorWhy));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(563, "\n                ");
                __builder.OpenElement(564, "label");
                __builder.AddAttribute(565, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(566, "<span>Related Files</span>\n                    ");
                __builder.OpenElement(567, "textarea");
                __builder.AddAttribute(568, "class", "code-note-textarea code-note-textarea-mono");
                __builder.AddAttribute(569, "rows", "4");
                // Related Files, Namespaces and Symbols are free-text textareas in monospace. Each
                // is bound as one whole string, and any line splitting is left to the code that
                // saves them.
                __builder.AddAttribute(570, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(codeNoteEditorRelatedFiles));
                __builder.AddAttribute(571, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => codeNoteEditorRelatedFiles = __value, codeNoteEditorRelatedFiles));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(572, "\n                ");
                __builder.OpenElement(573, "label");
                __builder.AddAttribute(574, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(575, "<span>Related Namespaces</span>\n                    ");
                __builder.OpenElement(576, "textarea");
                __builder.AddAttribute(577, "class", "code-note-textarea code-note-textarea-mono");
                __builder.AddAttribute(578, "rows", "3");
                __builder.AddAttribute(579, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(codeNoteEditorRelatedNamespaces));
                __builder.AddAttribute(580, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => codeNoteEditorRelatedNamespaces = __value, codeNoteEditorRelatedNamespaces));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(581, "\n                ");
                __builder.OpenElement(582, "label");
                __builder.AddAttribute(583, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(584, "<span>Related Symbols</span>\n                    ");
                __builder.OpenElement(585, "textarea");
                __builder.AddAttribute(586, "class", "code-note-textarea code-note-textarea-mono");
                __builder.AddAttribute(587, "rows", "3");
                __builder.AddAttribute(588, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(codeNoteEditorRelatedSymbols));
                __builder.AddAttribute(589, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => codeNoteEditorRelatedSymbols = __value, codeNoteEditorRelatedSymbols));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(590, "\n                ");
                __builder.OpenElement(591, "label");
                __builder.AddAttribute(592, "class", "code-note-field code-note-field-wide");
                __builder.AddMarkupContent(593, "<span>Done Criteria</span>\n                    ");
                __builder.OpenElement(594, "textarea");
                __builder.AddAttribute(595, "class", "code-note-textarea");
                __builder.AddAttribute(596, "rows", "4");
                // The field labelled Done Criteria edits codeNoteEditorAcceptanceCriteria. This is
                // the second place where label and field name differ.
                __builder.AddAttribute(597, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(codeNoteEditorAcceptanceCriteria));
                __builder.AddAttribute(598, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => codeNoteEditorAcceptanceCriteria = __value, codeNoteEditorAcceptanceCriteria));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(599, "\n            ");
                __builder.OpenElement(600, "div");
                __builder.AddAttribute(601, "class", "code-note-artifact-section");
                __builder.AddMarkupContent(602, "<div class=\"overview-section-label\">Output Artifacts</div>");
                // With no output artifacts a Korean empty message replaces the list.
                if (artifacts.Count == 0)
                {
                    __builder.AddMarkupContent(603, "<div class=\"code-note-empty-msg\">아직 연결된 결과 문서가 없습니다.</div>");
                }
                else
                {
                    __builder.OpenElement(604, "div");
                    __builder.AddAttribute(605, "class", "code-note-artifact-list");
                    // One card per artifact path, in the order GetOutputArtifacts returned them.
                    foreach (var artifactPath in artifacts)
                    {
                        // The preview node is looked up for every path on every render. Its
                        // presence only decides the button label further down, not which handler
                        // runs.
                        var artifactPreviewNode = FindCodeNoteArtifactPreviewNode(artifactPath);
                        // The short file name is shown in bold, and the full path in the mono span
                        // beneath it. The style block's word-break: break-all lets a long path
                        // wrap at any character.
                        var artifactFileName = GetArtifactFileName(artifactPath);
                        __builder.OpenElement(606, "div");
                        __builder.AddAttribute(607, "class", "code-note-artifact-item");
                        __builder.OpenElement(608, "div");
                        __builder.AddAttribute(609, "class", "code-note-artifact-copy");
                        __builder.OpenElement(610, "strong");
                        __builder.AddContent(611, artifactFileName);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(612, "\n                                    ");
                        __builder.OpenElement(613, "span");
                        // The full artifact path is written as text, so odd characters in a path
                        // show literally.
                        __builder.AddContent(614, artifactPath);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(615, "\n                                ");
                        __builder.OpenElement(616, "div");
                        __builder.AddAttribute(617, "class", "code-note-artifact-actions");
                        __builder.OpenElement(618, "button");
                        __builder.AddAttribute(619, "class", "code-btn secondary");
                        // Builds a CodeNoteArtifactOpenRequest from the selected note's Id and
                        // this artifact's path. Both values are captured per iteration. The same
                        // handler is handed to each hidden MapNode as OnCodeNoteArtifactOpen, so
                        // clicks here and clicks on nodes both arrive at
                        // OpenCodeNoteArtifactPreviewAsync.
                        __builder.AddAttribute(620, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenCodeNoteArtifactPreviewAsync(new CodeNoteArtifactOpenRequest(selectedCodeNote.Id, artifactPath))));
                        __builder.AddAttribute(621, "disabled", isCodeNoteBusy);
                        // The label reads "Open Note" when no preview node was found for the path,
                        // and "Focus Note" when one exists. The click handler is the same either
                        // way.
                        __builder.AddContent(622, artifactPreviewNode == null ? "Open Note" : "Focus Note");
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else
            {
                // Korean hint shown when no code note is selected. The editor grid and artifacts
                // list are absent in that case.
                __builder.AddMarkupContent(623, "<div class=\"code-note-empty-msg\">Code Note를 선택하면 여기서 구조화된 필드를 바로 편집할 수 있습니다.</div>");
            }
            // Closes the Code Notes section opened at sequence 365. It ends the non-execution
            // layout.
            __builder.CloseElement();
        }

        // && short-circuits, so TryGetSelectedExecutionAgent is never called off the execution
        // route. When it returns false, no part of the inspector renders and only the quick bar
        // shows.
        if (isExecutionRoute && TryGetSelectedExecutionAgent(out var selectedExecutionAgent))
        {
            // The timeline is materialized once per render, so the Activity section can test Count
            // and then loop over the same items without enumerating the source twice.
            var executionTimelineItems = GetExecutionTimelineForRender(selectedExecutionAgent).ToList();
            // Copies executionInspectorActivities into a list for this render. The Activity
            // fallbacks below read this copy, not the field.
            var executionActivityItems = executionInspectorActivities.ToList();
            // Approvals are looked up by the agent's Id. The same list drives both the "Approvals:
            // N pending" line and the Approval Queue, so the two always match.
            var executionApprovalItems = GetExecutionApprovalQueueForRender(selectedExecutionAgent!.Id).ToList();
            // .execution-inspector-panel is fixed from 24px at the top to 24px at the bottom, at
            // right 24px, 320px wide, and scrolls inside. At 1200px and narrower it is 300px wide.
            // At 900px and narrower it runs from 72px to 72px and stretches from the left safe
            // offset to 16px from the right edge.
            __builder.OpenElement(624, "section");
            __builder.AddAttribute(625, "class", "code-panel execution-inspector-panel");
            __builder.AddMarkupContent(626, "<div class=\"code-panel-title\">Agent Inspector</div>\n        ");
            __builder.OpenElement(627, "div");
            __builder.AddAttribute(628, "class", "overview-line");
            __builder.OpenElement(629, "strong");
            // Agent name and StateText are written as text. The name is wrapped in strong so it
            // reads as the inspector's heading.
            __builder.AddContent(630, selectedExecutionAgent.Name);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(631, "\n        ");
            __builder.OpenElement(632, "div");
            __builder.AddAttribute(633, "class", "overview-line");
            __builder.AddContent(634, "State: ");
            __builder.AddContent(635, selectedExecutionAgent.StateText);
            __builder.CloseElement();
            // The Model line is shown only when GetExecutionModelSummary returns visible text. The
            // method is called once for the test and again for the content.
            if (!string.IsNullOrWhiteSpace(GetExecutionModelSummary(selectedExecutionAgent)))
            {
                __builder.OpenElement(636, "div");
                __builder.AddAttribute(637, "class", "overview-line");
                __builder.AddContent(638, "Model: ");
                __builder.AddContent(639, GetExecutionModelSummary(selectedExecutionAgent));
                __builder.CloseElement();
            }
            __builder.OpenElement(640, "div");
            __builder.AddAttribute(641, "class", "overview-line");
            __builder.AddContent(642, "Budget: ");
            // Budget status is always shown. Usage and Limits below are each gated by their own
            // Has… check, so an agent without limits shows only this line.
            __builder.AddContent(643, GetExecutionBudgetStatus(selectedExecutionAgent));
            __builder.CloseElement();
            // HasExecutionBudgetUsage decides whether the Usage line exists at all. It and
            // GetExecutionBudgetUsage are separate calls and are expected to agree.
            if (HasExecutionBudgetUsage(selectedExecutionAgent))
            {
                __builder.OpenElement(644, "div");
                __builder.AddAttribute(645, "class", "overview-line");
                __builder.AddContent(646, "Usage: ");
                __builder.AddContent(647, GetExecutionBudgetUsage(selectedExecutionAgent));
                __builder.CloseElement();
            }
            // Limits appear only when HasExecutionBudgetLimits is true.
            if (HasExecutionBudgetLimits(selectedExecutionAgent))
            {
                __builder.OpenElement(648, "div");
                __builder.AddAttribute(649, "class", "overview-line");
                __builder.AddContent(650, "Limits: ");
                __builder.AddContent(651, GetExecutionBudgetLimits(selectedExecutionAgent));
                __builder.CloseElement();
            }
            // Budget Policy editor: three limit inputs, an auto-pause toggle, and Apply and Reset
            // buttons. It edits draft fields, not the agent directly.
            __builder.AddMarkupContent(652, "<div class=\"execution-timeline-title\">Budget Policy</div>\n        ");
            __builder.OpenElement(653, "div");
            __builder.AddAttribute(654, "class", "execution-record-item execution-budget-editor");
            __builder.OpenElement(655, "div");
            __builder.AddAttribute(656, "class", "execution-record-body execution-record-body-muted");
            __builder.AddMarkupContent(657, "\n                Apply to ");
            // GetExecutionBudgetTargetCount is called twice in this sentence, once for the number
            // and once to choose singular or plural.
            __builder.AddContent(658, GetExecutionBudgetTargetCount());
            __builder.AddContent(659, " selected ");
            // Exactly 1 reads "Apply to 1 selected agent."; any other count, including 0, reads
            // "agents". For example: "Apply to 3 selected agents."
            __builder.AddContent(660, GetExecutionBudgetTargetCount() == 1 ? "agent" : "agents");
            // The blank-clears-limit rule is stated only in this text. The three limit inputs hold
            // raw strings, so converting them to numbers happens wherever
            // ApplyExecutionBudgetPolicyAsync reads them, not in this markup.
            __builder.AddMarkupContent(661, ". Leave a field blank to clear that limit.\n            ");
            __builder.CloseElement();
            __builder.AddMarkupContent(662, "\n            ");
            __builder.OpenElement(663, "div");
            __builder.AddAttribute(664, "class", "code-note-editor-grid execution-budget-grid");
            __builder.OpenElement(665, "label");
            __builder.AddAttribute(666, "class", "code-note-field");
            __builder.AddMarkupContent(667, "<span>Token Limit</span>\n                    ");
            __builder.OpenElement(668, "input");
            __builder.AddAttribute(669, "class", "code-path-input");
            // inputmode="numeric" only chooses an on-screen keyboard layout. It does not stop
            // letters being typed, so executionBudgetTokenLimitInput can hold any text.
            __builder.AddAttribute(670, "inputmode", "numeric");
            __builder.AddAttribute(671, "placeholder", "No limit");
            __builder.AddAttribute(672, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(executionBudgetTokenLimitInput));
            __builder.AddAttribute(673, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => executionBudgetTokenLimitInput = __value, executionBudgetTokenLimitInput));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(674, "\n                ");
            __builder.OpenElement(675, "label");
            __builder.AddAttribute(676, "class", "code-note-field");
            __builder.AddMarkupContent(677, "<span>Point Limit</span>\n                    ");
            __builder.OpenElement(678, "input");
            __builder.AddAttribute(679, "class", "code-path-input");
            __builder.AddAttribute(680, "inputmode", "numeric");
            __builder.AddAttribute(681, "placeholder", "No limit");
            __builder.AddAttribute(682, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(executionBudgetPointLimitInput));
            __builder.AddAttribute(683, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => executionBudgetPointLimitInput = __value, executionBudgetPointLimitInput));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(684, "\n                ");
            __builder.OpenElement(685, "label");
            __builder.AddAttribute(686, "class", "code-note-field code-note-field-wide");
            __builder.AddMarkupContent(687, "<span>Cost Limit (USD)</span>\n                    ");
            __builder.OpenElement(688, "input");
            __builder.AddAttribute(689, "class", "code-path-input");
            // Cost Limit uses inputmode="decimal" for a keyboard with a decimal point. Like the
            // other two limit fields it is stored as text in executionBudgetCostLimitInput and
            // spans both grid columns.
            __builder.AddAttribute(690, "inputmode", "decimal");
            __builder.AddAttribute(691, "placeholder", "No limit");
            __builder.AddAttribute(692, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(executionBudgetCostLimitInput));
            __builder.AddAttribute(693, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => executionBudgetCostLimitInput = __value, executionBudgetCostLimitInput));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(694, "\n            ");
            __builder.OpenElement(695, "label");
            __builder.AddAttribute(696, "class", "execution-budget-toggle");
            __builder.OpenElement(697, "input");
            __builder.AddAttribute(698, "type", "checkbox");
            // The checkbox's checked attribute is driven by executionBudgetAutoPause through
            // BindConverter. On change, the binder parses the checkbox state back into a bool.
            __builder.AddAttribute(699, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(executionBudgetAutoPause));
            __builder.AddAttribute(700, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => executionBudgetAutoPause = __value, executionBudgetAutoPause));
            // Marks "checked", not "value", as updated by the change event, so the diff does not
            // flip the box back while the field catches up.
            __builder.SetUpdatesAttributeName("checked");
            __builder.CloseElement();
            __builder.AddMarkupContent(701, "\n                ");
            __builder.AddMarkupContent(702, "<span>Auto-pause when a limit is exceeded</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(703, "\n            ");
            __builder.OpenElement(704, "div");
            __builder.AddAttribute(705, "class", "execution-record-actions");
            __builder.OpenElement(706, "button");
            __builder.AddAttribute(707, "class", "code-btn");
            // Apply Budget calls ApplyExecutionBudgetPolicyAsync. It is disabled by
            // executionBudgetActionBusy, which is separate from executionApprovalActionBusy, so
            // approvals stay clickable while a budget is being applied.
            __builder.AddAttribute(708, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ApplyExecutionBudgetPolicyAsync));
            __builder.AddAttribute(709, "disabled", executionBudgetActionBusy);
            __builder.AddMarkupContent(710, "\n                    Apply Budget\n                ");
            __builder.CloseElement();
            __builder.AddMarkupContent(711, "\n                ");
            __builder.OpenElement(712, "button");
            __builder.AddAttribute(713, "class", "code-btn secondary");
            // Reset Draft passes a method named without Async. EventCallback.Factory.Create
            // accepts synchronous handlers too, and the component still renders again afterwards.
            __builder.AddAttribute(714, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetExecutionBudgetDraft));
            __builder.AddAttribute(715, "disabled", executionBudgetActionBusy);
            __builder.AddMarkupContent(716, "\n                    Reset Draft\n                ");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(717, "\n        ");
            __builder.OpenElement(718, "div");
            __builder.AddAttribute(719, "class", "overview-line");
            __builder.AddContent(720, "Goals: ");
            // Renders, for example, "Goals: 2 pending · Runs: 5 done / 1 failed", using
            // PendingGoals.Count, CompletedRunCount and FailedRunCount.
            __builder.AddContent(721, selectedExecutionAgent.PendingGoals.Count);
            __builder.AddMarkupContent(722, " pending · Runs: ");
            __builder.AddContent(723, selectedExecutionAgent.CompletedRunCount);
            __builder.AddContent(724, " done / ");
            __builder.AddContent(725, selectedExecutionAgent.FailedRunCount);
            __builder.AddContent(726, " failed");
            __builder.CloseElement();
            // The pending-approval count line is shown only when at least one approval exists.
            // With zero approvals neither this line nor the queue appears.
            if (executionApprovalItems.Count > 0)
            {
                __builder.OpenElement(727, "div");
                __builder.AddAttribute(728, "class", "overview-line");
                __builder.AddContent(729, "Approvals: ");
                __builder.AddContent(730, executionApprovalItems.Count);
                __builder.AddContent(731, " pending");
                __builder.CloseElement();
            }
            // Looks for the latest timeline entry in the "review-wait" category. The warning box
            // is shown only when the lookup returns true, and the out variable is used only inside
            // that branch.
            if (TryGetLatestExecutionTimelineEntry(selectedExecutionAgent, "review-wait", out var latestReviewWaitEntry))
            {
                __builder.OpenElement(732, "div");
                __builder.AddAttribute(733, "class", "execution-record-body execution-record-body-warning");
                // The title attribute keeps the untruncated message, so hovering shows the full
                // text while the body shows the shortened one.
                __builder.AddAttribute(734, "title", latestReviewWaitEntry.Message);
                __builder.AddContent(735, "Review Wait: ");
                // Passes 280 to NormalizeSingleLine and 200 to TruncateForUi. The decision-loop
                // rows below follow the same pattern with their own pairs, such as 320/220 and
                // 360/240.
                __builder.AddContent(736, TruncateForUi(NormalizeSingleLine(latestReviewWaitEntry.Message, 280), 200));
                __builder.CloseElement();
            }
            // The Decision Loop article appears only when HasExecutionDecisionSummary is true.
            // Each of the up to five rows inside is then gated again by its own non-blank check,
            // so an article can be empty if all getters return blank text.
            if (HasExecutionDecisionSummary(selectedExecutionAgent))
            {
                __builder.AddMarkupContent(737, "<div class=\"execution-timeline-title\">Decision Loop</div>\n            ");
                __builder.OpenElement(738, "article");
                __builder.AddAttribute(739, "class", "execution-record-item execution-decision-summary");
                // Each decision getter is called up to three times per row: for the test, for the
                // title tooltip, and for the shortened body.
                if (!string.IsNullOrWhiteSpace(GetExecutionDecisionFocus(selectedExecutionAgent)))
                {
                    __builder.OpenElement(740, "div");
                    __builder.AddAttribute(741, "class", "execution-record-body");
                    __builder.AddAttribute(742, "title", GetExecutionDecisionFocus(selectedExecutionAgent));
                    __builder.AddMarkupContent(743, "<strong>Focus:</strong> ");
                    __builder.AddContent(744, TruncateForUi(NormalizeSingleLine(GetExecutionDecisionFocus(selectedExecutionAgent), 320), 220));
                    __builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(GetExecutionDecisionRationale(selectedExecutionAgent)))
                {
                    __builder.OpenElement(745, "div");
                    __builder.AddAttribute(746, "class", "execution-record-body");
                    __builder.AddAttribute(747, "title", GetExecutionDecisionRationale(selectedExecutionAgent));
                    __builder.AddMarkupContent(748, "<strong>Why this next:</strong> ");
                    __builder.AddContent(749, TruncateForUi(NormalizeSingleLine(GetExecutionDecisionRationale(selectedExecutionAgent), 360), 240));
                    __builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(GetExecutionToolLoopSummary(selectedExecutionAgent)))
                {
                    __builder.OpenElement(750, "div");
                    __builder.AddAttribute(751, "class", "execution-record-body execution-record-body-muted");
                    // The tool-loop row's tooltip comes from GetExecutionPreferredToolLoop, while
                    // its visible text comes from GetExecutionToolLoopSummary. Hovering therefore
                    // shows a different string from the one displayed.
                    __builder.AddAttribute(752, "title", GetExecutionPreferredToolLoop(selectedExecutionAgent));
                    __builder.AddMarkupContent(753, "<strong>Tool loop:</strong> ");
                    __builder.AddContent(754, GetExecutionToolLoopSummary(selectedExecutionAgent));
                    __builder.CloseElement();
                }
                // Blocker and Next rows each show only the first item returned by their getters,
                // styled as a warning and as muted text respectively.
                if (!string.IsNullOrWhiteSpace(GetExecutionFirstBlocker(selectedExecutionAgent)))
                {
                    __builder.OpenElement(755, "div");
                    __builder.AddAttribute(756, "class", "execution-record-body execution-record-body-warning");
                    __builder.AddAttribute(757, "title", GetExecutionFirstBlocker(selectedExecutionAgent));
                    __builder.AddMarkupContent(758, "<strong>Blocker:</strong> ");
                    __builder.AddContent(759, TruncateForUi(NormalizeSingleLine(GetExecutionFirstBlocker(selectedExecutionAgent), 320), 220));
                    __builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(GetExecutionFirstNextAction(selectedExecutionAgent)))
                {
                    __builder.OpenElement(760, "div");
                    __builder.AddAttribute(761, "class", "execution-record-body execution-record-body-muted");
                    __builder.AddAttribute(762, "title", GetExecutionFirstNextAction(selectedExecutionAgent));
                    __builder.AddMarkupContent(763, "<strong>Next:</strong> ");
                    __builder.AddContent(764, TruncateForUi(NormalizeSingleLine(GetExecutionFirstNextAction(selectedExecutionAgent), 320), 220));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // The Approval Queue heading is static markup and is emitted only when the list is
            // non-empty. It is followed by one article per pending approval.
            if (executionApprovalItems.Count > 0)
            {
                __builder.AddMarkupContent(765, "<div class=\"execution-timeline-title\">Approval Queue</div>");
                // Approvals are listed in the order GetExecutionApprovalQueueForRender returned
                // them. Without keys, the diff pairs articles by position as items are resolved
                // and drop out.
                foreach (var approval in executionApprovalItems)
                {
                    __builder.OpenElement(766, "article");
                    __builder.AddAttribute(767, "class", "execution-record-item");
                    __builder.OpenElement(768, "div");
                    __builder.AddAttribute(769, "class", "execution-record-title");
                    // The action's display name is cut to 84 through TruncateForUi, the same width
                    // used for the mission objective and work item titles.
                    __builder.AddContent(770, TruncateForUi(approval.ActionDisplayName, 84));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(771, "\n                    ");
                    __builder.OpenElement(772, "div");
                    __builder.AddAttribute(773, "class", "execution-record-body execution-record-body-muted");
                    __builder.AddContent(774, "Tool: ");
                    // A blank or null ToolName shows "Unknown", so the Tool line is always present
                    // even when its data is missing.
                    __builder.AddContent(775, string.IsNullOrWhiteSpace(approval.ToolName) ? "Unknown" : approval.ToolName);
                    __builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(approval.Thought))
                    {
                        __builder.OpenElement(776, "div");
                        __builder.AddAttribute(777, "class", "execution-record-body");
                        __builder.AddContent(778, TruncateForUi(NormalizeSingleLine(approval.Thought, 320), 220));
                        __builder.CloseElement();
                    }
                    // Raw tool arguments JSON is flattened and shortened (320/220) into a
                    // monospace code box. The original JSON is not kept in a tooltip here.
                    if (!string.IsNullOrWhiteSpace(approval.ToolArgumentsJson))
                    {
                        __builder.OpenElement(779, "div");
                        __builder.AddAttribute(780, "class", "execution-record-body execution-record-body-code");
                        __builder.AddContent(781, TruncateForUi(NormalizeSingleLine(approval.ToolArgumentsJson, 320), 220));
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(782, "div");
                    __builder.AddAttribute(783, "class", "execution-record-actions");
                    __builder.OpenElement(784, "button");
                    __builder.AddAttribute(785, "class", "code-btn secondary");
                    // Approve and Reject pass the captured approval.Id with true or false to the
                    // same resolver. Both buttons are disabled together by
                    // executionApprovalActionBusy while one resolution runs.
                    __builder.AddAttribute(786, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ResolveExecutionApprovalAsync(approval.Id, true)));
                    __builder.AddAttribute(787, "disabled", executionApprovalActionBusy);
                    __builder.AddMarkupContent(788, "\n                            Approve\n                        ");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(789, "\n                        ");
                    __builder.OpenElement(790, "button");
                    __builder.AddAttribute(791, "class", "code-btn secondary");
                    __builder.AddAttribute(792, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => ResolveExecutionApprovalAsync(approval.Id, false)));
                    __builder.AddAttribute(793, "disabled", executionApprovalActionBusy);
                    __builder.AddMarkupContent(794, "\n                            Reject\n                        ");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            // The property pattern requires executionInspectorMissionReport to be non-null and its
            // Mission to be non-null. It binds the mission to executionMission, and when either is
            // null the section is skipped.
            if (executionInspectorMissionReport?.Mission is { } executionMission)
            {
                __builder.AddMarkupContent(795, "<div class=\"execution-timeline-title\">Mission</div>\n            ");
                __builder.OpenElement(796, "article");
                __builder.AddAttribute(797, "class", "execution-record-item");
                __builder.OpenElement(798, "div");
                __builder.AddAttribute(799, "class", "execution-record-title");
                // Objective is cut to 84 for the title. State, routing text and work-item count
                // follow on one line separated by middle dots.
                __builder.AddContent(800, TruncateForUi(executionMission.Objective, 84));
                __builder.CloseElement();
                __builder.AddMarkupContent(801, "\n                ");
                __builder.OpenElement(802, "div");
                __builder.AddAttribute(803, "class", "execution-record-body");
                __builder.AddContent(804, executionMission.StateText);
                __builder.AddMarkupContent(805, " · ");
                // GetMissionRoutingText receives the mission itself. Work items are counted from
                // WorkItemIds, not from the report's own lists.
                __builder.AddContent(806, GetMissionRoutingText(executionMission));
                __builder.AddMarkupContent(807, " · ");
                __builder.AddContent(808, executionMission.WorkItemIds.Count);
                __builder.AddContent(809, " work items");
                __builder.CloseElement();
                __builder.AddMarkupContent(810, "\n                ");
                __builder.OpenElement(811, "div");
                __builder.AddAttribute(812, "class", "execution-record-body execution-record-body-muted");
                // The report's Activity, Artifacts and Evaluations counts render as, for example,
                // "3 activity · 1 artifacts · 2 evals". The nouns stay fixed regardless of count.
                __builder.AddContent(813, executionInspectorMissionReport.Activity.Count);
                __builder.AddMarkupContent(814, " activity · ");
                __builder.AddContent(815, executionInspectorMissionReport.Artifacts.Count);
                __builder.AddMarkupContent(816, " artifacts · ");
                __builder.AddContent(817, executionInspectorMissionReport.Evaluations.Count);
                __builder.AddContent(818, " evals");
                __builder.CloseElement();
                // Browser Plan appears only when the report has an ActionbookHint. The summary is
                // shown and the hint's Tooltip goes into the title attribute.
                if (executionInspectorMissionReport.ActionbookHint is { } missionActionbookHint)
                {
                    __builder.OpenElement(819, "div");
                    __builder.AddAttribute(820, "class", "execution-record-body execution-record-body-muted");
                    __builder.AddAttribute(821, "title", missionActionbookHint.Tooltip);
                    __builder.AddContent(822, "Browser Plan: ");
                    __builder.AddContent(823, missionActionbookHint.SummaryText);
                    __builder.CloseElement();
                }
                // The last outcome is flattened and cut to 320/220 and is shown only when it has
                // visible text.
                if (!string.IsNullOrWhiteSpace(executionMission.LastOutcome))
                {
                    __builder.OpenElement(824, "div");
                    __builder.AddAttribute(825, "class", "execution-record-body");
                    __builder.AddContent(826, TruncateForUi(NormalizeSingleLine(executionMission.LastOutcome, 320), 220));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // The Work Item block mirrors the Mission block, using
            // executionInspectorWorkItemReport. It shows only when both the report and its
            // WorkItem are non-null, and it has no routing text.
            if (executionInspectorWorkItemReport?.WorkItem is { } executionWorkItem)
            {
                __builder.AddMarkupContent(827, "<div class=\"execution-timeline-title\">Work Item</div>\n            ");
                __builder.OpenElement(828, "article");
                __builder.AddAttribute(829, "class", "execution-record-item");
                __builder.OpenElement(830, "div");
                __builder.AddAttribute(831, "class", "execution-record-title");
                __builder.AddContent(832, TruncateForUi(executionWorkItem.Title, 84));
                __builder.CloseElement();
                __builder.AddMarkupContent(833, "\n                ");
                __builder.OpenElement(834, "div");
                __builder.AddAttribute(835, "class", "execution-record-body");
                __builder.AddContent(836, executionWorkItem.StateText);
                __builder.CloseElement();
                __builder.AddMarkupContent(837, "\n                ");
                __builder.OpenElement(838, "div");
                __builder.AddAttribute(839, "class", "execution-record-body execution-record-body-muted");
                __builder.AddContent(840, executionInspectorWorkItemReport.Activity.Count);
                __builder.AddMarkupContent(841, " activity · ");
                __builder.AddContent(842, executionInspectorWorkItemReport.Artifacts.Count);
                __builder.AddMarkupContent(843, " artifacts · ");
                __builder.AddContent(844, executionInspectorWorkItemReport.Evaluations.Count);
                __builder.AddContent(845, " evals");
                __builder.CloseElement();
                // A work item's Browser Plan hint works like the mission's: summary as text,
                // tooltip on hover.
                if (executionInspectorWorkItemReport.ActionbookHint is { } workItemActionbookHint)
                {
                    __builder.OpenElement(846, "div");
                    __builder.AddAttribute(847, "class", "execution-record-body execution-record-body-muted");
                    __builder.AddAttribute(848, "title", workItemActionbookHint.Tooltip);
                    __builder.AddContent(849, "Browser Plan: ");
                    __builder.AddContent(850, workItemActionbookHint.SummaryText);
                    __builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(executionWorkItem.LastOutcome))
                {
                    __builder.OpenElement(851, "div");
                    __builder.AddAttribute(852, "class", "execution-record-body");
                    __builder.AddContent(853, TruncateForUi(NormalizeSingleLine(executionWorkItem.LastOutcome, 320), 220));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            // The Result heading is always shown. The body below is either the Korean empty
            // message or the full LastResult.
            __builder.AddMarkupContent(854, "<div class=\"execution-result-title\">Result</div>");
            // A null, empty or whitespace LastResult shows the Korean empty-state box instead of
            // the result box.
            if (string.IsNullOrWhiteSpace(selectedExecutionAgent.LastResult))
            {
                __builder.AddMarkupContent(855, "<div class=\"execution-result-empty\">아직 결과가 없습니다.</div>");
            }
            else
            {
                __builder.OpenElement(856, "div");
                __builder.AddAttribute(857, "class", "execution-result-box");
                // LastResult is written in full with no truncation. The style block's pre-wrap
                // keeps its line breaks, and max-height 168px scrolls anything longer.
                __builder.AddContent(858, selectedExecutionAgent.LastResult);
                __builder.CloseElement();
            }
            // Activity uses the first matching case: in-memory timeline entries, then loading,
            // then an error, then an empty message, then the stored activity list. For example,
            // with two timeline entries and loading still true, the two entries show and "Loading
            // activity..." does not.
            __builder.AddMarkupContent(859, "<div class=\"execution-timeline-title\">Activity</div>");
            // When the timeline has entries they always win, even over an error message. The
            // stored inspector activities are only used once the timeline is empty.
            if (executionTimelineItems.Count > 0)
            {
                foreach (var timelineEntry in executionTimelineItems)
                {
                    __builder.OpenElement(860, "article");
                    __builder.AddAttribute(861, "class", "execution-timeline-item");
                    __builder.OpenElement(862, "div");
                    __builder.AddAttribute(863, "class", "execution-timeline-top");
                    __builder.OpenElement(864, "span");
                    __builder.AddAttribute(865, "class", "feed-type");
                    __builder.AddContent(866, timelineEntry.Category);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(867, "\n                        ");
                    __builder.OpenElement(868, "span");
                    __builder.AddAttribute(869, "class", "feed-time");
                    // The timestamp is converted to local time and formatted with HH:mm:ss, a
                    // 24-hour clock with no date. For example, 13:05:09. Entries from different
                    // days can therefore look alike.
                    __builder.AddContent(870, timelineEntry.Timestamp.ToLocalTime().ToString("HH:mm:ss"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(871, "\n                    ");
                    __builder.OpenElement(872, "div");
                    __builder.AddAttribute(873, "class", "feed-message");
                    __builder.AddContent(874, timelineEntry.Message);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            else if (executionInspectorLoading)
            {
                // Reached only with an empty timeline. Loading is checked before the error
                // message, so an error set during a load stays hidden until
                // executionInspectorLoading is false.
                __builder.AddMarkupContent(875, "<div class=\"code-empty-msg\">Loading activity...</div>");
            }
            else if (!string.IsNullOrWhiteSpace(executionInspectorErrorMessage))
            {
                // The error text is shown as is, in the same muted style as the empty messages.
                __builder.OpenElement(876, "div");
                __builder.AddAttribute(877, "class", "code-empty-msg");
                __builder.AddContent(878, executionInspectorErrorMessage);
                __builder.CloseElement();
            }
            else if (executionActivityItems.Count == 0)
            {
                // Neither loading nor error and no stored activity: GetPersistedActivityEmptyText
                // chooses the wording for this agent.
                __builder.OpenElement(879, "div");
                __builder.AddAttribute(880, "class", "code-empty-msg");
                __builder.AddContent(881, GetPersistedActivityEmptyText(selectedExecutionAgent));
                __builder.CloseElement();
            }
            else
            {
                // Stored activity uses the execution-record-item card, while timeline entries
                // above use execution-timeline-item. The two sources therefore look slightly
                // different.
                foreach (var inspectorEvent in executionActivityItems)
                {
                    __builder.OpenElement(882, "article");
                    __builder.AddAttribute(883, "class", "execution-record-item");
                    __builder.OpenElement(884, "div");
                    __builder.AddAttribute(885, "class", "execution-timeline-top");
                    __builder.OpenElement(886, "span");
                    __builder.AddAttribute(887, "class", "feed-type");
                    __builder.AddContent(888, inspectorEvent.Category);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(889, "\n                        ");
                    __builder.OpenElement(890, "span");
                    __builder.AddAttribute(891, "class", "feed-time");
                    // The same local 24-hour HH:mm:ss formatting as timeline entries.
                    __builder.AddContent(892, inspectorEvent.Timestamp.ToLocalTime().ToString("HH:mm:ss"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(893, "\n                    ");
                    __builder.OpenElement(894, "div");
                    __builder.AddAttribute(895, "class", "execution-record-title");
                    __builder.AddContent(896, inspectorEvent.Message);
                    __builder.CloseElement();
                    // The Tool line is added only when the event names a tool.
                    if (!string.IsNullOrWhiteSpace(inspectorEvent.ToolName))
                    {
                        __builder.OpenElement(897, "div");
                        __builder.AddAttribute(898, "class", "execution-record-body");
                        __builder.AddContent(899, "Tool: ");
                        __builder.AddContent(900, inspectorEvent.ToolName);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
            __builder.AddMarkupContent(901, "<div class=\"execution-timeline-title\">Artifacts</div>");
            // Artifacts have no in-memory fallback. The order is loading, then error, then empty,
            // then list, so while loading no stale artifacts are shown.
            if (executionInspectorLoading)
            {
                __builder.AddMarkupContent(902, "<div class=\"code-empty-msg\">Loading artifacts...</div>");
            }
            else if (!string.IsNullOrWhiteSpace(executionInspectorErrorMessage))
            {
                __builder.OpenElement(903, "div");
                __builder.AddAttribute(904, "class", "code-empty-msg");
                __builder.AddContent(905, executionInspectorErrorMessage);
                __builder.CloseElement();
            }
            else if (executionInspectorArtifacts.Count == 0)
            {
                // Fixed English empty message. Unlike Activity, it does not depend on the agent.
                __builder.AddMarkupContent(906, "<div class=\"code-empty-msg\">No artifacts recorded yet.</div>");
            }
            else
            {
                // One card per recorded artifact, in the field's order.
                foreach (var artifact in executionInspectorArtifacts)
                {
                    __builder.OpenElement(907, "article");
                    __builder.AddAttribute(908, "class", "execution-record-item");
                    __builder.OpenElement(909, "div");
                    __builder.AddAttribute(910, "class", "execution-timeline-top");
                    __builder.OpenElement(911, "span");
                    __builder.AddAttribute(912, "class", "feed-type");
                    __builder.AddContent(913, artifact.Kind);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(914, "\n                        ");
                    __builder.OpenElement(915, "span");
                    __builder.AddAttribute(916, "class", "feed-time");
                    // Artifact times use FormatTimestamp on CreatedAtUtc rather than the
                    // ToLocalTime pattern used for activity, so the two sections may format times
                    // differently.
                    __builder.AddContent(917, FormatTimestamp(artifact.CreatedAtUtc));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(918, "\n                    ");
                    __builder.OpenElement(919, "div");
                    __builder.AddAttribute(920, "class", "execution-record-title");
                    __builder.AddContent(921, artifact.Title);
                    __builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(artifact.Summary))
                    {
                        __builder.OpenElement(922, "div");
                        __builder.AddAttribute(923, "class", "feed-message");
                        __builder.AddContent(924, artifact.Summary);
                        __builder.CloseElement();
                    }
                    if (!string.IsNullOrWhiteSpace(artifact.Content))
                    {
                        __builder.OpenElement(925, "div");
                        __builder.AddAttribute(926, "class", "execution-record-body");
                        // Content is flattened and cut to 400/280, the widest limits in the
                        // inspector. The summary above it is shown uncut.
                        __builder.AddContent(927, TruncateForUi(NormalizeSingleLine(artifact.Content, 400), 280));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
            __builder.AddMarkupContent(928, "<div class=\"execution-timeline-title\">Evaluations</div>");
            // Evaluations follow the same loading, error, empty, list order as artifacts, with
            // their own empty message.
            if (executionInspectorLoading)
            {
                __builder.AddMarkupContent(929, "<div class=\"code-empty-msg\">Loading evaluations...</div>");
            }
            else if (!string.IsNullOrWhiteSpace(executionInspectorErrorMessage))
            {
                __builder.OpenElement(930, "div");
                __builder.AddAttribute(931, "class", "code-empty-msg");
                __builder.AddContent(932, executionInspectorErrorMessage);
                __builder.CloseElement();
            }
            else if (executionInspectorEvaluations.Count == 0)
            {
                __builder.AddMarkupContent(933, "<div class=\"code-empty-msg\">No evaluations recorded yet.</div>");
            }
            else
            {
                foreach (var evaluation in executionInspectorEvaluations)
                {
                    __builder.OpenElement(934, "article");
                    __builder.AddAttribute(935, "class", "execution-record-item");
                    __builder.OpenElement(936, "div");
                    __builder.AddAttribute(937, "class", "execution-timeline-top");
                    __builder.OpenElement(938, "span");
                    __builder.AddAttribute(939, "class", "feed-type");
                    // Verdict takes the category slot in the card header, styled like an activity
                    // type.
                    __builder.AddContent(940, evaluation.Verdict);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(941, "\n                        ");
                    __builder.OpenElement(942, "span");
                    __builder.AddAttribute(943, "class", "feed-time");
                    __builder.AddContent(944, FormatTimestamp(evaluation.CreatedAtUtc));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(945, "\n                    ");
                    __builder.OpenElement(946, "div");
                    __builder.AddAttribute(947, "class", "execution-record-title");
                    __builder.AddContent(948, evaluation.SubjectKind);
                    __builder.AddMarkupContent(949, " · ");
                    // The title line joins SubjectKind and the score as formatted by
                    // FormatEvaluationScore, for example "workitem · " followed by that score
                    // text.
                    __builder.AddContent(950, FormatEvaluationScore(evaluation.Score));
                    __builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(evaluation.Notes))
                    {
                        __builder.OpenElement(951, "div");
                        __builder.AddAttribute(952, "class", "execution-record-body");
                        // Evaluation notes are flattened and cut to 320/240 and omitted when
                        // blank.
                        __builder.AddContent(953, TruncateForUi(NormalizeSingleLine(evaluation.Notes, 320), 240));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
            // Closes the inspector section opened at sequence 624.
            __builder.CloseElement();
        }

        // Host block with display: none that renders one MapNode per visible canvas memo node. It
        // is emitted on both routes, so these node elements exist in the DOM whatever panel layout
        // is shown.
        __builder.OpenElement(954, "div");
        __builder.AddAttribute(955, "style", "display: none;");
        // GetVisibleCanvasMemoNodes decides which nodes get markup. A node missing from its result
        // has no element here and cannot be found by id.
        foreach (var memoNode in GetVisibleCanvasMemoNodes())
        {
            __builder.OpenElement(956, "div");
            // Each wrapper's id is "node-" followed by the node's Id, for example "node-42". Code
            // that locates a node's markup by id relies on this prefix.
            __builder.AddAttribute(957, "id", "node-" + memoNode.Id);
            // The MapNode component receives the node and callbacks as parameters. It renders
            // again when those parameters change, independently of this page's markup.
            __builder.OpenComponent<ZalvoTo.Shared.Pages.Shared.MapNode>(958);
            __builder.AddComponentParameter(959, "Node", memoNode);
            // Passes OpenCodeNoteArtifactPreviewAsync as the node's artifact-open callback, the
            // same handler the Output Artifacts buttons use. An artifact opened from a node takes
            // the same path as one opened from the panel.
            __builder.AddComponentParameter(960, "OnCodeNoteArtifactOpen", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<ZalvoTo.Shared.Services.CodeNotes.CodeNoteArtifactOpenRequest>(this, OpenCodeNoteArtifactPreviewAsync));
            // Turns on inline agent-command actions inside every MapNode rendered here. No node is
            // exempt.
            __builder.AddComponentParameter(961, "RenderAgentCommandInlineActions", true);
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        // An empty div after the loop keeps the host with at least one child even when there are
        // no visible memo nodes.
        __builder.AddMarkupContent(962, "<div></div>");
        __builder.CloseElement();
        // One markup frame holds all the page's CSS; doubled quotes become single quotes in the
        // output. The --app-left-safe-offset variable is 56px plus 14px, which is 70px. Panels
        // share z-index 1200. Agent nodes are 200px circles, or 160px at 900px and narrower.
        // Breakpoints at 1200px and 900px narrow or restack the fixed panels. Rotation keyframes
        // are applied only to spinner and ring elements.
        __builder.AddMarkupContent(972, @"<style>
    :root {
        --app-sidebar-width: 56px;
        --app-sidebar-gap: 14px;
        --app-left-safe-offset: calc(var(--app-sidebar-width) + var(--app-sidebar-gap));
        --app-panel-edge-gap: 24px;
    }

    .code-panel {
        position: fixed;
        z-index: 1200;
        backdrop-filter: blur(8px);
        background: rgba(255, 255, 255, 0.92);
        border: 1px solid rgba(0, 0, 0, 0.1);
        border-radius: 12px;
        box-shadow: 0 10px 30px rgba(0, 0, 0, 0.08);
        color: #1f2937;
        font-family: 'Segoe UI', sans-serif;
    }

    .execution-role-quickbar {
        position: fixed;
        top: 18px;
        left: 50%;
        transform: translateX(-50%);
        display: flex;
        gap: 8px;
        flex-wrap: wrap;
        justify-content: center;
        max-width: min(88vw, 860px);
        z-index: 1295;
    }

    .execution-role-quick-btn {
        height: 32px;
        border-radius: 999px;
        border: 1px solid rgba(15, 23, 42, 0.18);
        background: #ffffff;
        color: #0f172a;
        padding: 0 10px;
        display: inline-flex;
        align-items: center;
        gap: 6px;
        font-size: 11px;
        font-weight: 700;
        box-shadow: 0 8px 16px rgba(15, 23, 42, 0.08);
        cursor: pointer;
    }

    .execution-role-quick-btn:hover {
        background: #fff;
        box-shadow: 0 10px 20px rgba(15, 23, 42, 0.12);
    }

    .execution-role-quick-icon {
        font-size: 12px;
        line-height: 1;
    }

    .execution-role-quick-label {
        white-space: nowrap;
    }

    .execution-agent-layer {
        position: absolute;
        inset: 0;
        z-index: 2;
        pointer-events: none;
        overflow: hidden;
    }

    .execution-selection-rect {
        position: absolute;
        z-index: 1279;
        border: 1px solid rgba(59, 130, 246, 0.86);
        background: rgba(59, 130, 246, 0.15);
        box-shadow: 0 0 0 1px rgba(96, 165, 250, 0.2) inset;
        border-radius: 6px;
        pointer-events: none;
    }

    .map-node-bubble.selected,
    .map-node-note.selected,
    .map-node-code-note.selected {
        border-color: rgba(59, 130, 246, 0.96) !important;
        box-shadow:
            inset 0 0 0 3px rgba(59, 130, 246, 0.96),
            0 0 0 4px rgba(96, 165, 250, 0.22),
            0 14px 28px rgba(59, 130, 246, 0.20) !important;
    }

    .execution-agent-node {
        position: relative;
        z-index: 1;
        width: 200px;
        height: 200px;
        appearance: none;
        -webkit-appearance: none;
        border-radius: 999px;
        border: 2px solid rgba(55, 65, 81, 0.42);
        background: radial-gradient(circle at 30% 30%, #ffffff 0%, #f8fafc 64%, #eef2f6 100%);
        color: #0f172a;
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        gap: 5px;
        cursor: pointer;
        pointer-events: auto;
        box-shadow: 0 18px 34px rgba(15, 23, 42, 0.18);
        padding: 14px 12px;
        text-align: center;
        overflow: visible;
        user-select: none;
        -webkit-backdrop-filter: none;
        backdrop-filter: none;
        -webkit-font-smoothing: antialiased;
        -moz-osx-font-smoothing: grayscale;
        text-rendering: optimizeLegibility;
        backface-visibility: hidden;
        -webkit-backface-visibility: hidden;
    }

    .execution-agent-node,
    .execution-agent-node *,
    .execution-cluster-label,
    .execution-cluster-label *,
    .execution-agent-toolbar,
    .execution-agent-toolbar * {
        -webkit-font-smoothing: antialiased;
        -moz-osx-font-smoothing: grayscale;
        text-rendering: optimizeLegibility;
        backface-visibility: hidden;
        -webkit-backface-visibility: hidden;
    }

    .execution-agent-node:focus,
    .execution-agent-node:focus-visible {
        outline: none;
    }

    .execution-agent-node:active {
        box-shadow: 0 18px 34px rgba(15, 23, 42, 0.18);
    }

    .execution-agent-node:hover {
        border-color: rgba(17, 24, 39, 0.58);
        box-shadow: 0 22px 40px rgba(15, 23, 42, 0.24);
    }

    .execution-agent-node.running {
        border-color: rgba(17, 24, 39, 0.78);
        color: #111827;
        background: radial-gradient(circle at 30% 30%, #ffffff 0%, #f2f5f8 62%, #e2e8f0 100%);
    }

    .execution-agent-node.queued,
    .execution-agent-node.planning,
    .execution-agent-node.waiting {
        border-color: rgba(75, 85, 99, 0.65);
        color: #1f2937;
        background: radial-gradient(circle at 30% 30%, #ffffff 0%, #f8fafc 62%, #edf1f5 100%);
    }

    .execution-agent-node.paused {
        border-color: rgba(107, 114, 128, 0.75);
        color: #374151;
        background: radial-gradient(circle at 30% 30%, #ffffff 0%, #f5f5f5 62%, #e5e7eb 100%);
    }

    .execution-agent-node.stopped,
    .execution-agent-node.failed {
        border-color: rgba(55, 65, 81, 0.9);
        color: #111827;
        background: radial-gradient(circle at 30% 30%, #ffffff 0%, #f2f4f6 62%, #e2e8ee 100%);
    }

    .execution-agent-node.completed {
        border-color: rgba(31, 41, 55, 0.82);
        color: #111827;
        background: radial-gradient(circle at 30% 30%, #ffffff 0%, #f4f5f7 62%, #e5e7eb 100%);
    }

    .execution-agent-activity-ring {
        position: absolute;
        inset: 11px;
        border-radius: 999px;
        pointer-events: none;
        opacity: 0;
        transition: opacity 0.18s ease;
        z-index: 0;
    }

    .execution-agent-activity-ring::before,
    .execution-agent-activity-ring::after {
        content: """";
        position: absolute;
        inset: 0;
        border-radius: inherit;
        pointer-events: none;
    }

    .execution-agent-activity-ring::before {
        border: 1px solid rgba(148, 163, 184, 0.18);
    }

    .execution-agent-activity-ring::after {
        inset: -1px;
        border-radius: inherit;
        border: 3px solid transparent;
        border-top-color: rgba(59, 130, 246, 0.88);
        border-right-color: rgba(96, 165, 250, 0.46);
        filter: drop-shadow(0 0 8px rgba(96, 165, 250, 0.26));
        animation: execution-agent-ring-rotate 1s linear infinite;
    }

    .execution-agent-node.running .execution-agent-activity-ring,
    .execution-agent-node.queued .execution-agent-activity-ring,
    .execution-agent-node.planning .execution-agent-activity-ring,
    .execution-agent-node.waiting .execution-agent-activity-ring {
        opacity: 1;
    }

    .execution-agent-node.running .execution-agent-activity-ring::after {
        border-top-color: rgba(14, 165, 233, 0.9);
        border-right-color: rgba(56, 189, 248, 0.52);
        filter: drop-shadow(0 0 10px rgba(56, 189, 248, 0.28));
    }

    .execution-agent-node.queued .execution-agent-activity-ring::after,
    .execution-agent-node.planning .execution-agent-activity-ring::after {
        border-top-color: rgba(245, 158, 11, 0.9);
        border-right-color: rgba(251, 191, 36, 0.5);
        filter: drop-shadow(0 0 9px rgba(245, 158, 11, 0.24));
    }

    .execution-agent-node.waiting .execution-agent-activity-ring::after {
        border-top-color: rgba(239, 68, 68, 0.86);
        border-right-color: rgba(248, 113, 113, 0.48);
        filter: drop-shadow(0 0 9px rgba(239, 68, 68, 0.22));
    }

    .execution-agent-node.selected {
        z-index: 40;
        border-color: rgba(59, 130, 246, 0.84);
        box-shadow: 0 0 0 2px rgba(59, 130, 246, 0.34), 0 22px 40px rgba(15, 23, 42, 0.24), 0 12px 28px rgba(37, 99, 235, 0.24);
    }

    .execution-agent-node.selected:hover {
        border-color: rgba(59, 130, 246, 0.9);
        box-shadow: 0 0 0 2px rgba(59, 130, 246, 0.4), 0 24px 44px rgba(15, 23, 42, 0.26), 0 14px 30px rgba(37, 99, 235, 0.28);
    }

    .execution-agent-node.selected:active,
    .execution-agent-node.selected:focus,
    .execution-agent-node.selected:focus-visible {
        border-color: rgba(59, 130, 246, 0.9);
        box-shadow: 0 0 0 2px rgba(59, 130, 246, 0.4), 0 24px 44px rgba(15, 23, 42, 0.26), 0 14px 30px rgba(37, 99, 235, 0.28);
    }

    .execution-agent-core-text {
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        gap: 5px;
        width: 100%;
        min-width: 0;
    }

    .execution-agent-node.overlay-text-active .execution-agent-core-text {
        visibility: hidden;
    }

    .execution-agent-node.detail-text-overlay-active .execution-goal-chip,
    .execution-agent-node.detail-text-overlay-active .execution-agent-scope-kind,
    .execution-agent-node.detail-text-overlay-active .execution-agent-scope-text,
    .execution-agent-node.detail-text-overlay-active .execution-agent-next-step-btn,
    .execution-agent-node.detail-text-overlay-active .execution-agent-next-step-summary,
    .execution-agent-node.detail-text-overlay-active .execution-agent-next-step-auto-text {
        color: transparent;
        -webkit-text-fill-color: transparent;
        text-shadow: none;
    }

    .execution-agent-text-overlay {
        position: absolute;
        display: none;
        pointer-events: none;
        color: #0f172a;
        user-select: none;
        -webkit-font-smoothing: antialiased;
        -moz-osx-font-smoothing: grayscale;
        text-rendering: optimizeLegibility;
        overflow: visible;
        transform-origin: 0 0;
    }

    .execution-agent-text-overlay .execution-agent-core-text {
        width: 100%;
    }

    .execution-agent-overlay-fragment {
        pointer-events: none !important;
    }

    .execution-agent-text-overlay .execution-agent-role {
        background: transparent !important;
        border-color: transparent !important;
        box-shadow: none !important;
    }

    .execution-agent-detail-text-overlay {
        position: absolute;
        inset: 0;
        pointer-events: none;
        overflow: visible;
    }

    .execution-agent-detail-text-fragment {
        position: absolute;
        -webkit-font-smoothing: antialiased;
        -moz-osx-font-smoothing: grayscale;
        text-rendering: optimizeLegibility;
        user-select: none;
        pointer-events: none;
        transform-origin: 0 0;
    }

    .execution-agent-detail-text-fragment > * {
        width: 100%;
        height: 100%;
    }

    .execution-agent-detail-text-fragment .execution-goal-chip,
    .execution-agent-detail-text-fragment .execution-agent-scope-card,
    .execution-agent-detail-text-fragment .execution-agent-scope-chip,
    .execution-agent-detail-text-fragment .execution-agent-result-card,
    .execution-agent-detail-text-fragment .execution-agent-next-step {
        background: transparent !important;
        border-color: transparent !important;
        box-shadow: none !important;
    }

    .execution-agent-detail-text-fragment .execution-goal-chip,
    .execution-agent-detail-text-fragment .execution-agent-scope-card,
    .execution-agent-detail-text-fragment .execution-agent-scope-chip,
    .execution-agent-detail-text-fragment .execution-agent-result-card,
    .execution-agent-detail-text-fragment .execution-agent-next-step {
        position: static !important;
        left: auto !important;
        top: auto !important;
        transform: none !important;
        width: 100% !important;
        max-width: 100% !important;
    }

    .execution-agent-detail-text-fragment .execution-goal-chip {
        display: block;
        text-align: left;
        min-height: 100%;
        line-height: inherit;
    }

    .execution-agent-detail-text-fragment .execution-agent-scope-card,
    .execution-agent-detail-text-fragment .execution-agent-scope-chip,
    .execution-agent-detail-text-fragment .execution-agent-result-card {
        min-height: 100%;
    }

    .execution-agent-detail-text-fragment .execution-agent-next-step {
        min-height: 100%;
    }

    .execution-agent-detail-text-fragment .execution-agent-next-step-btn {
        background: transparent !important;
        border: none !important;
        box-shadow: none !important;
        color: #ffffff !important;
        -webkit-text-fill-color: #ffffff !important;
        text-shadow: 0 1px 2px rgba(15, 23, 42, 0.28);
        width: 100%;
    }

    .execution-agent-detail-text-fragment .execution-agent-next-step-auto-input {
        opacity: 0 !important;
    }

    .execution-agent-title {
        font-size: 15px;
        font-weight: 700;
        letter-spacing: 0.02em;
        max-width: 100%;
        overflow: hidden;
        text-overflow: ellipsis;
        white-space: nowrap;
    }

    .execution-agent-role {
        display: inline-flex;
        align-items: center;
        gap: 5px;
        padding: 2px 8px;
        border-radius: 999px;
        border: 1px solid rgba(15, 23, 42, 0.12);
        background: rgba(255, 255, 255, 0.9);
        color: #1f2937;
        font-size: 10px;
        font-weight: 800;
        letter-spacing: 0.03em;
        text-transform: uppercase;
        max-width: 146px;
        overflow: hidden;
        white-space: nowrap;
        text-overflow: ellipsis;
    }

    .execution-agent-role-icon {
        font-size: 11px;
        line-height: 1;
    }

    .execution-agent-node.role-ceo {
        border-color: rgba(217, 119, 6, 0.36);
        background: linear-gradient(180deg, rgba(255, 251, 235, 0.98) 0%, rgba(255, 247, 237, 0.94) 100%);
    }

    .execution-agent-node.role-planner {
        border-color: rgba(37, 99, 235, 0.24);
        background: linear-gradient(180deg, rgba(239, 246, 255, 0.98) 0%, rgba(238, 242, 255, 0.94) 100%);
    }

    .execution-agent-node.role-researcher {
        border-color: rgba(8, 145, 178, 0.26);
        background: linear-gradient(180deg, rgba(236, 254, 255, 0.98) 0%, rgba(240, 249, 255, 0.94) 100%);
    }

    .execution-agent-node.role-programmer {
        border-color: rgba(22, 163, 74, 0.24);
        background: linear-gradient(180deg, rgba(240, 253, 244, 0.98) 0%, rgba(236, 253, 245, 0.94) 100%);
    }

    .execution-agent-node.role-reviewer {
        border-color: rgba(124, 58, 237, 0.22);
        background: linear-gradient(180deg, rgba(245, 243, 255, 0.98) 0%, rgba(250, 245, 255, 0.94) 100%);
    }

    .execution-agent-node.role-marketer {
        border-color: rgba(190, 24, 93, 0.2);
        background: linear-gradient(180deg, rgba(253, 242, 248, 0.98) 0%, rgba(255, 241, 242, 0.94) 100%);
    }

    .execution-agent-node.role-ops {
        border-color: rgba(71, 85, 105, 0.28);
        background: linear-gradient(180deg, rgba(248, 250, 252, 0.98) 0%, rgba(241, 245, 249, 0.94) 100%);
    }

    .execution-agent-node.role-specialist {
        border-color: rgba(100, 116, 139, 0.24);
    }

    .execution-agent-state {
        font-size: 12px;
        font-weight: 700;
        opacity: 0.88;
    }

    .execution-agent-console {
        width: 100%;
        max-width: 164px;
        display: flex;
        flex-direction: column;
        gap: 6px;
        margin-top: 4px;
        padding: 8px 10px;
        border-radius: 16px;
        background: linear-gradient(180deg, rgba(15, 23, 42, 0.90) 0%, rgba(30, 41, 59, 0.88) 100%);
        border: 1px solid rgba(148, 163, 184, 0.18);
        box-shadow:
            inset 0 1px 0 rgba(255, 255, 255, 0.05),
            0 10px 18px rgba(15, 23, 42, 0.16);
        color: #e2e8f0;
        text-align: left;
        pointer-events: none;
    }

    .execution-agent-console-progress {
        display: grid;
        grid-template-columns: minmax(0, 1fr) auto;
        align-items: center;
        gap: 8px;
    }

    .execution-agent-console-progress-track {
        position: relative;
        height: 6px;
        border-radius: 999px;
        overflow: hidden;
        background: rgba(148, 163, 184, 0.22);
    }

    .execution-agent-console-progress-fill {
        display: block;
        height: 100%;
        width: 0;
        border-radius: inherit;
        background: linear-gradient(90deg, rgba(56, 189, 248, 0.95) 0%, rgba(96, 165, 250, 0.98) 100%);
        box-shadow: 0 0 10px rgba(56, 189, 248, 0.28);
        transition: width 0.18s ease;
    }

    .execution-agent-console-progress-label {
        font-size: 10px;
        font-weight: 800;
        letter-spacing: 0.03em;
        color: #f8fafc;
        white-space: nowrap;
    }

    .execution-agent-console-metrics {
        display: flex;
        flex-wrap: wrap;
        gap: 4px;
    }

    .execution-agent-console-metric {
        display: inline-flex;
        align-items: center;
        min-height: 18px;
        padding: 0 7px;
        border-radius: 999px;
        background: rgba(148, 163, 184, 0.16);
        color: #cbd5e1;
        font-size: 9px;
        font-weight: 700;
        letter-spacing: 0.02em;
    }

    .execution-agent-console-body {
        display: flex;
        flex-direction: column;
        gap: 3px;
    }

    .execution-agent-console-line {
        font-family: ""Consolas"", ""SFMono-Regular"", ""Courier New"", monospace;
        font-size: 9.5px;
        line-height: 1.35;
        color: #e2e8f0;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .execution-goal-chip {
        position: absolute;
        left: 50%;
        top: -33px;
        transform: translateX(-50%);
        max-width: 180px;
        border: 1px solid rgba(75, 85, 99, 0.45);
        border-radius: 999px;
        background: rgba(255, 255, 255, 0.97);
        color: #1f2937;
        padding: 3px 10px;
        font-size: 10px;
        font-weight: 700;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
        box-shadow: 0 6px 12px rgba(15, 23, 42, 0.12);
        pointer-events: auto;
    }

    .execution-agent-next-step {
        position: absolute;
        left: 50%;
        top: calc(100% + 12px);
        transform: translateX(-50%);
        width: 236px;
        display: flex;
        flex-direction: column;
        gap: 6px;
        padding: 10px 12px;
        border-radius: 18px;
        border: 1px solid rgba(59, 130, 246, 0.22);
        background: rgba(255, 255, 255, 0.96);
        box-shadow: 0 14px 28px rgba(15, 23, 42, 0.16);
        pointer-events: auto;
        text-align: left;
    }

    .execution-agent-next-step[hidden] {
        display: none;
    }

    .execution-agent-next-step-btn {
        appearance: none;
        -webkit-appearance: none;
        border: 0;
        border-radius: 999px;
        min-height: 34px;
        padding: 0 14px;
        background: linear-gradient(180deg, #2563eb 0%, #1d4ed8 100%);
        color: #fff;
        font-size: 12px;
        font-weight: 800;
        letter-spacing: 0.01em;
        cursor: pointer;
        box-shadow: 0 10px 18px rgba(37, 99, 235, 0.24);
    }

    .execution-agent-next-step-btn:hover {
        background: linear-gradient(180deg, #1d4ed8 0%, #1e40af 100%);
    }

    .execution-agent-next-step-pending {
        display: inline-flex;
        align-items: center;
        gap: 8px;
        min-height: 34px;
        padding: 0 4px;
        color: #1d4ed8;
        font-size: 11px;
        font-weight: 800;
    }

    .execution-agent-next-step-pending[hidden] {
        display: none;
    }

    .execution-agent-next-step-spinner {
        width: 14px;
        height: 14px;
        border-radius: 999px;
        border: 2px solid rgba(37, 99, 235, 0.18);
        border-top-color: rgba(37, 99, 235, 0.94);
        animation: execution-agent-ring-rotate 0.72s linear infinite;
        flex: 0 0 auto;
    }

    .execution-agent-next-step-pending-text {
        white-space: nowrap;
    }

    .execution-agent-next-step-summary {
        font-size: 11px;
        line-height: 1.45;
        color: #334155;
        display: -webkit-box;
        -webkit-line-clamp: 2;
        -webkit-box-orient: vertical;
        overflow: hidden;
        word-break: keep-all;
        overflow-wrap: anywhere;
    }

    .execution-agent-next-step-auto {
        display: inline-flex;
        align-items: center;
        gap: 7px;
        color: #475569;
        font-size: 11px;
        font-weight: 700;
        cursor: pointer;
        user-select: none;
    }

    .execution-agent-next-step-auto-input {
        margin: 0;
        accent-color: #2563eb;
    }

    .execution-agent-next-step-auto-text {
        white-space: nowrap;
    }

    .execution-agent-sidecars {
        position: absolute;
        left: calc(100% + 28px);
        top: 0;
        display: grid;
        grid-auto-flow: column;
        grid-auto-columns: max-content;
        align-items: start;
        gap: 16px;
        min-height: 200px;
        pointer-events: none;
    }

    .execution-agent-sidecars[hidden] {
        display: none;
    }

    .execution-agent-result-rail,
    .execution-agent-doc-rail {
        position: relative;
        display: flex;
        flex-direction: column;
        gap: 10px;
        justify-content: flex-start;
        pointer-events: auto;
    }

    .execution-agent-scope-rail {
        position: absolute;
        left: 50%;
        top: calc(100% + 120px);
        transform: translateX(-50%);
        display: flex;
        flex-direction: row;
        flex-wrap: wrap;
        gap: 6px;
        justify-content: center;
        align-items: center;
        width: 260px;
        pointer-events: auto;
    }


    .execution-agent-result-rail {
        width: 236px;
        min-height: 120px;
    }

    .execution-agent-doc-rail {
        width: 324px;
        min-height: 120px;
    }

    .execution-agent-scope-rail[hidden] {
        display: none;
    }

    .execution-agent-result-rail[hidden],
    .execution-agent-doc-rail[hidden] {
        display: none;
    }

    .execution-agent-scope-card,
    .execution-agent-scope-chip {
        display: flex;
        flex-direction: row;
        align-items: center;
        gap: 6px;
        min-height: 28px;
        padding: 5px 10px;
        border-radius: 999px;
        border: 1px solid rgba(148, 163, 184, 0.34);
        background: rgba(255, 255, 255, 0.96);
        color: #334155;
        box-shadow: 0 4px 12px rgba(15, 23, 42, 0.06);
        text-align: left;
        white-space: nowrap;
        overflow: hidden;
    }

    .execution-agent-scope-kind {
        display: inline-flex;
        align-items: center;
        min-height: 18px;
        padding: 2px 8px;
        border-radius: 999px;
        background: rgba(255, 255, 255, 0.82);
        border: 1px solid rgba(148, 163, 184, 0.24);
        color: rgba(51, 65, 85, 0.82);
        font-size: 9px;
        font-weight: 800;
        letter-spacing: 0.12em;
        text-transform: uppercase;
        white-space: nowrap;
    }

    .execution-agent-scope-text {
        display: block;
        flex: 1 1 auto;
        min-width: 0;
        font-size: 11px;
        font-weight: 700;
        line-height: 1.3;
        color: inherit;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .execution-agent-result-card {
        position: relative;
        display: flex;
        flex-direction: column;
        align-items: flex-start;
        gap: 6px;
        min-height: 52px;
        padding: 10px 12px;
        border-radius: 16px;
        border: 1px solid rgba(148, 163, 184, 0.34);
        background: rgba(255, 255, 255, 0.97);
        color: #334155;
        box-shadow: 0 12px 20px rgba(15, 23, 42, 0.1);
        text-align: left;
        overflow: visible;
    }

    .execution-agent-scope-card.has-hover-preview,
    .execution-agent-result-card.has-hover-preview {
        cursor: help;
    }

    .execution-agent-result-kind {
        display: inline-flex;
        align-items: center;
        min-height: 18px;
        padding: 2px 8px;
        border-radius: 999px;
        background: rgba(255, 255, 255, 0.84);
        border: 1px solid rgba(148, 163, 184, 0.24);
        color: rgba(51, 65, 85, 0.82);
        font-size: 9px;
        font-weight: 800;
        letter-spacing: 0.12em;
        text-transform: uppercase;
        white-space: nowrap;
    }

    .execution-agent-result-title {
        display: block;
        width: 100%;
        font-size: 12px;
        font-weight: 800;
        line-height: 1.45;
        color: inherit;
        white-space: normal;
        overflow: hidden;
        text-overflow: clip;
        word-break: keep-all;
        overflow-wrap: anywhere;
    }

    .execution-agent-result-meta {
        display: block;
        width: 100%;
        font-size: 10px;
        font-weight: 700;
        line-height: 1.4;
        color: rgba(71, 85, 105, 0.92);
        white-space: normal;
        overflow: hidden;
        text-overflow: clip;
        word-break: keep-all;
        overflow-wrap: anywhere;
    }

    .execution-agent-scope-preview {
        position: absolute;
        left: calc(100% + 12px);
        top: -4px;
        width: 280px;
        max-height: 220px;
        padding: 12px 14px;
        border-radius: 16px;
        border: 1px solid rgba(148, 163, 184, 0.28);
        background: rgba(255, 255, 255, 0.98);
        box-shadow: 0 18px 34px rgba(15, 23, 42, 0.16);
        color: #0f172a;
        opacity: 0;
        pointer-events: none;
        transform: translate3d(-6px, 8px, 0);
        transition: opacity 140ms ease, transform 140ms ease;
        z-index: 8;
        overflow: hidden;
    }

    .execution-agent-result-card:hover .execution-agent-scope-preview,
    .execution-agent-result-card:focus-within .execution-agent-scope-preview {
        opacity: 1;
        transform: translate3d(0, 0, 0);
    }

    .execution-agent-scope-preview-kind {
        display: inline-flex;
        align-items: center;
        margin-bottom: 8px;
        padding: 2px 8px;
        border-radius: 999px;
        background: rgba(241, 245, 249, 0.92);
        border: 1px solid rgba(148, 163, 184, 0.2);
        color: #475569;
        font-size: 9px;
        font-weight: 800;
        letter-spacing: 0.12em;
        text-transform: uppercase;
    }

    .execution-agent-scope-preview-body {
        max-height: 160px;
        overflow-y: auto;
        font-size: 12px;
        line-height: 1.5;
        color: #1f2937;
        white-space: pre-wrap;
        word-break: keep-all;
        overflow-wrap: anywhere;
    }

    .execution-agent-scope-card.kind-mission,
    .execution-agent-scope-chip.kind-mission {
        border-color: rgba(217, 119, 6, 0.28);
        background: linear-gradient(180deg, rgba(255, 251, 235, 0.98) 0%, rgba(255, 247, 237, 0.94) 100%);
        color: #92400e;
    }

    .execution-agent-scope-card.kind-workitem,
    .execution-agent-scope-chip.kind-workitem {
        border-color: rgba(37, 99, 235, 0.22);
        background: linear-gradient(180deg, rgba(239, 246, 255, 0.98) 0%, rgba(238, 242, 255, 0.94) 100%);
        color: #1d4ed8;
    }

    .execution-agent-scope-card.kind-plan,
    .execution-agent-scope-card.kind-planning,
    .execution-agent-scope-chip.kind-plan,
    .execution-agent-scope-chip.kind-planning {
        border-color: rgba(59, 130, 246, 0.24);
        color: #1e40af;
    }

    .execution-agent-scope-card.kind-thinking,
    .execution-agent-scope-chip.kind-thinking {
        border-color: rgba(99, 102, 241, 0.22);
        background: linear-gradient(180deg, rgba(238, 242, 255, 0.96) 0%, rgba(248, 250, 252, 0.92) 100%);
        color: #4338ca;
    }

    .execution-agent-scope-card.kind-web,
    .execution-agent-scope-card.kind-research,
    .execution-agent-scope-chip.kind-web,
    .execution-agent-scope-chip.kind-research {
        border-color: rgba(8, 145, 178, 0.24);
        background: linear-gradient(180deg, rgba(236, 254, 255, 0.98) 0%, rgba(240, 249, 255, 0.94) 100%);
        color: #0f766e;
    }

    .execution-agent-scope-card.kind-actionbook,
    .execution-agent-scope-card.kind-browser,
    .execution-agent-scope-chip.kind-actionbook,
    .execution-agent-scope-chip.kind-browser {
        border-color: rgba(168, 85, 247, 0.28);
        background: linear-gradient(180deg, rgba(250, 245, 255, 0.98) 0%, rgba(245, 243, 255, 0.94) 100%);
        color: #7c3aed;
    }

    .execution-agent-scope-card.kind-editing,
    .execution-agent-scope-card.kind-shell,
    .execution-agent-scope-card.kind-code,
    .execution-agent-scope-chip.kind-editing,
    .execution-agent-scope-chip.kind-shell,
    .execution-agent-scope-chip.kind-code {
        border-color: rgba(22, 163, 74, 0.24);
        background: linear-gradient(180deg, rgba(240, 253, 244, 0.98) 0%, rgba(236, 253, 245, 0.94) 100%);
        color: #166534;
    }

    .execution-agent-scope-card.kind-document,
    .execution-agent-scope-card.kind-doc,
    .execution-agent-scope-chip.kind-document,
    .execution-agent-scope-chip.kind-doc,
    .execution-agent-result-card.kind-document,
    .execution-agent-result-card.kind-doc {
        border-color: rgba(124, 58, 237, 0.22);
        background: linear-gradient(180deg, rgba(245, 243, 255, 0.98) 0%, rgba(250, 245, 255, 0.94) 100%);
        color: #6d28d9;
    }

    .execution-agent-scope-card.kind-result,
    .execution-agent-scope-card.kind-complete,
    .execution-agent-scope-chip.kind-result,
    .execution-agent-scope-chip.kind-complete,
    .execution-agent-result-card.kind-result,
    .execution-agent-result-card.kind-complete {
        border-color: rgba(75, 85, 99, 0.28);
        background: linear-gradient(180deg, rgba(248, 250, 252, 0.98) 0%, rgba(241, 245, 249, 0.94) 100%);
        color: #1f2937;
    }

    .execution-agent-scope-card.kind-error,
    .execution-agent-scope-card.kind-failed,
    .execution-agent-scope-chip.kind-error,
    .execution-agent-scope-chip.kind-failed,
    .execution-agent-result-card.kind-error,
    .execution-agent-result-card.kind-failed {
        border-color: rgba(220, 38, 38, 0.24);
        background: linear-gradient(180deg, rgba(254, 242, 242, 0.98) 0%, rgba(254, 226, 226, 0.94) 100%);
        color: #b91c1c;
    }

    .execution-agent-result-card.kind-data {
        border-color: rgba(8, 145, 178, 0.24);
        background: linear-gradient(180deg, rgba(236, 254, 255, 0.98) 0%, rgba(240, 249, 255, 0.94) 100%);
        color: #0f766e;
    }

    .execution-agent-result-card.kind-code {
        border-color: rgba(22, 163, 74, 0.24);
        background: linear-gradient(180deg, rgba(240, 253, 244, 0.98) 0%, rgba(236, 253, 245, 0.94) 100%);
        color: #166534;
    }

    .execution-agent-result-card.kind-image {
        border-color: rgba(217, 119, 6, 0.28);
        background: linear-gradient(180deg, rgba(255, 251, 235, 0.98) 0%, rgba(255, 247, 237, 0.94) 100%);
        color: #b45309;
    }

    .execution-agent-doc-card {
        display: flex;
        flex-direction: column;
        gap: 8px;
        min-height: 48px;
        max-height: 240px;
        padding: 10px 12px;
        border-radius: 14px;
        border: 1px solid rgba(124, 58, 237, 0.18);
        background: rgba(255, 255, 255, 0.98);
        box-shadow: 0 8px 20px rgba(15, 23, 42, 0.08);
        color: #1f2937;
        overflow: hidden;
        pointer-events: auto;
    }

    .execution-agent-doc-card.kind-trace {
        min-height: 32px;
        max-height: none;
        border-color: rgba(14, 116, 144, 0.22);
        background: linear-gradient(180deg, rgba(240, 249, 255, 0.98) 0%, rgba(248, 250, 252, 0.94) 100%);
    }

    .execution-agent-doc-card.kind-trace .execution-agent-doc-kind {
        background: rgba(224, 242, 254, 0.94);
        border-color: rgba(125, 211, 252, 0.58);
        color: #0f766e;
    }

    .execution-agent-doc-card.kind-trace .execution-agent-doc-title {
        color: #0f172a;
    }

    .execution-agent-doc-head {
        display: flex;
        flex-direction: column;
        gap: 4px;
    }

    .execution-agent-doc-kind {
        display: inline-flex;
        align-items: center;
        align-self: flex-start;
        min-height: 18px;
        padding: 2px 8px;
        border-radius: 999px;
        background: rgba(245, 243, 255, 0.9);
        border: 1px solid rgba(196, 181, 253, 0.48);
        color: #6d28d9;
        font-size: 9px;
        font-weight: 800;
        letter-spacing: 0.12em;
        text-transform: uppercase;
    }

    .execution-agent-doc-title {
        font-size: 13px;
        font-weight: 800;
        line-height: 1.4;
        color: #312e81;
        word-break: keep-all;
        overflow-wrap: anywhere;
    }

    .execution-agent-doc-meta {
        font-size: 10px;
        font-weight: 700;
        line-height: 1.4;
        color: rgba(71, 85, 105, 0.92);
        word-break: keep-all;
        overflow-wrap: anywhere;
    }

    .execution-agent-doc-body {
        flex: 1 1 auto;
        min-height: 0;
        overflow: auto;
        padding-right: 2px;
        font-size: 12px;
        line-height: 1.55;
        color: #1f2937;
    }

    .execution-agent-doc-body.is-loading,
    .execution-agent-doc-body.is-error {
        display: flex;
        align-items: center;
        gap: 8px;
        color: #475569;
        font-weight: 700;
    }

    .execution-agent-doc-body.is-error {
        color: #b91c1c;
    }

    .execution-agent-doc-spinner {
        width: 14px;
        height: 14px;
        border-radius: 999px;
        border: 2px solid rgba(124, 58, 237, 0.16);
        border-top-color: rgba(124, 58, 237, 0.9);
        animation: execution-agent-ring-rotate 0.72s linear infinite;
        flex: 0 0 auto;
    }

    .execution-agent-doc-pre {
        margin: 0;
        white-space: pre-wrap;
        word-break: keep-all;
        overflow-wrap: anywhere;
        font-family: Consolas, Monaco, 'Courier New', monospace;
        font-size: 11px;
        line-height: 1.55;
        color: #1f2937;
    }

    .execution-agent-doc-pre.is-trace {
        color: #0f172a;
    }

    .execution-agent-doc-markdown > :first-child {
        margin-top: 0;
    }

    .execution-agent-doc-markdown > :last-child {
        margin-bottom: 0;
    }

    .execution-agent-doc-markdown pre {
        margin: 10px 0 0;
        padding: 10px 12px;
        border-radius: 12px;
        background: rgba(15, 23, 42, 0.04);
        overflow: auto;
        font-size: 11px;
    }

    .execution-agent-doc-markdown code {
        font-family: Consolas, Monaco, 'Courier New', monospace;
        font-size: 11px;
    }

    .execution-agent-doc-truncated {
        margin-top: 8px;
        padding-top: 8px;
        border-top: 1px solid rgba(148, 163, 184, 0.18);
        font-size: 10px;
        font-weight: 700;
        color: #64748b;
    }

    .execution-agent-scope-card.kind-review-wait,
    .execution-agent-scope-chip.kind-review-wait {
        border-color: rgba(217, 119, 6, 0.32);
        background: linear-gradient(180deg, rgba(255, 251, 235, 0.98) 0%, rgba(255, 247, 237, 0.94) 100%);
        color: #b45309;
    }

    .execution-agent-scope-card.kind-decision,
    .execution-agent-scope-chip.kind-decision {
        border-color: rgba(190, 24, 93, 0.24);
        background: linear-gradient(180deg, rgba(253, 242, 248, 0.98) 0%, rgba(255, 241, 242, 0.94) 100%);
        color: #be185d;
    }

    .execution-agent-scope-card.kind-toolloop,
    .execution-agent-scope-card.kind-strategy,
    .execution-agent-scope-chip.kind-toolloop,
    .execution-agent-scope-chip.kind-strategy {
        border-color: rgba(2, 132, 199, 0.24);
        background: linear-gradient(180deg, rgba(240, 249, 255, 0.98) 0%, rgba(239, 246, 255, 0.94) 100%);
        color: #0369a1;
    }

    .execution-record-body-warning {
        margin-top: 6px;
        padding: 8px 10px;
        border-radius: 10px;
        border: 1px solid rgba(217, 119, 6, 0.24);
        background: linear-gradient(180deg, rgba(255, 251, 235, 0.92) 0%, rgba(255, 247, 237, 0.88) 100%);
        color: #92400e;
        font-size: 11px;
        line-height: 1.4;
    }

    .execution-cluster-label {
        position: relative;
        display: flex;
        flex-direction: column;
        gap: 3px;
        min-height: 44px;
        padding: 10px 14px;
        border-radius: 16px;
        border: 1px solid rgba(148, 163, 184, 0.3);
        background: rgba(255, 255, 255, 0.95);
        box-shadow: 0 14px 24px rgba(15, 23, 42, 0.14);
        color: #0f172a;
        pointer-events: auto;
        user-select: none;
        text-align: left;
    }

    .execution-cluster-label.kind-mission {
        border-color: rgba(217, 119, 6, 0.28);
        background: linear-gradient(180deg, rgba(255, 251, 235, 0.98) 0%, rgba(255, 247, 237, 0.95) 100%);
        box-shadow: 0 16px 28px rgba(146, 64, 14, 0.12);
    }

    .execution-cluster-label.kind-workitem {
        border-color: rgba(37, 99, 235, 0.24);
        background: linear-gradient(180deg, rgba(239, 246, 255, 0.98) 0%, rgba(238, 242, 255, 0.95) 100%);
        box-shadow: 0 14px 24px rgba(37, 99, 235, 0.1);
    }

    .execution-cluster-label-kind {
        font-size: 9px;
        font-weight: 800;
        letter-spacing: 0.12em;
        text-transform: uppercase;
        color: rgba(51, 65, 85, 0.78);
    }

    .execution-cluster-label-title {
        font-size: 13px;
        font-weight: 800;
        line-height: 1.2;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .execution-cluster-label-subtitle {
        font-size: 10px;
        font-weight: 700;
        line-height: 1.2;
        color: rgba(51, 65, 85, 0.84);
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .execution-agent-toolbar {
        display: flex;
        gap: 6px;
        pointer-events: auto;
        background: rgba(255, 255, 255, 0.96);
        border: 1px solid rgba(30, 41, 59, 0.16);
        border-radius: 999px;
        padding: 6px;
        box-shadow: 0 12px 30px rgba(15, 23, 42, 0.18);
    }

    .execution-agent-toolbar-world {
        position: relative;
        transform: none;
        pointer-events: auto;
    }

    .exec-tool-btn {
        border: 0;
        border-radius: 999px;
        height: 32px;
        min-width: 32px;
        padding: 0 10px;
        font-size: 11px;
        font-weight: 700;
        color: #0f172a;
        background: #e2e8f0;
        cursor: pointer;
    }

    .exec-tool-btn:hover {
        background: #cbd5e1;
    }

    .exec-tool-btn.icon-only {
        width: 32px;
        min-width: 32px;
        padding: 0;
        display: inline-flex;
        align-items: center;
        justify-content: center;
        font-size: 14px;
        font-weight: 800;
    }

    .exec-tool-btn.danger {
        background: #dc2626;
        color: #fff;
    }

    .exec-tool-btn.danger:hover {
        background: #b91c1c;
    }

    .execution-status-hint {
        position: fixed;
        left: 50%;
        bottom: 96px;
        transform: translateX(-50%);
        z-index: 1290;
        pointer-events: none;
        font-size: 12px;
        font-weight: 600;
        color: #334155;
        background: rgba(255, 255, 255, 0.94);
        border: 1px solid rgba(148, 163, 184, 0.5);
        border-radius: 999px;
        padding: 8px 14px;
        box-shadow: 0 8px 18px rgba(15, 23, 42, 0.12);
    }

    .code-overview-panel {
        top: var(--app-panel-edge-gap);
        right: 24px;
        width: 360px;
        max-height: calc(100vh - 48px);
        overflow: auto;
        padding: 12px;
    }

    .code-note-panel {
        top: 388px;
        right: 24px;
        width: 360px;
        max-height: calc(100vh - 412px);
        overflow: auto;
        padding: 12px;
    }

    .insight-rail {
        left: var(--app-left-safe-offset);
        right: 24px;
        bottom: var(--app-panel-edge-gap);
        height: 268px;
        display: flex;
        flex-direction: column;
        overflow: hidden;
    }

    .insight-rail-header {
        display: grid;
        gap: 8px;
        padding: 0 12px 10px 12px;
        border-bottom: 1px solid rgba(0, 0, 0, 0.08);
        margin: 0 -12px 10px -12px;
    }

    .insight-search {
        width: 100%;
        height: 34px;
        border: 1px solid #d1d5db;
        border-radius: 8px;
        background: rgba(255, 255, 255, 0.97);
        padding: 0 10px;
        font-size: 12px;
        color: #0f172a;
    }

    .insight-rail-sub {
        display: flex;
        justify-content: space-between;
        align-items: center;
        font-size: 10px;
        color: #64748b;
        letter-spacing: 0.02em;
    }

    .insight-rail-body {
        display: grid;
        gap: 10px;
        grid-auto-flow: column;
        grid-auto-columns: minmax(280px, 320px);
        align-items: stretch;
        overflow-x: auto;
        overflow-y: hidden;
        padding-right: 2px;
        padding-bottom: 2px;
    }

    .insight-card {
        border: 1px solid rgba(148, 163, 184, 0.35);
        border-radius: 10px;
        background: rgba(255, 255, 255, 0.95);
        padding: 10px;
        display: grid;
        gap: 8px;
        max-height: 100%;
        overflow: auto;
    }

    .insight-card.warning {
        border-color: rgba(245, 158, 11, 0.48);
        box-shadow: 0 0 0 1px rgba(245, 158, 11, 0.15) inset;
    }

    .insight-card.critical {
        border-color: rgba(239, 68, 68, 0.5);
        box-shadow: 0 0 0 1px rgba(239, 68, 68, 0.14) inset;
    }

    .insight-card.success {
        border-color: rgba(16, 185, 129, 0.45);
        box-shadow: 0 0 0 1px rgba(16, 185, 129, 0.14) inset;
    }

    .insight-card-head {
        display: flex;
        justify-content: space-between;
        gap: 8px;
        align-items: flex-start;
    }

    .insight-card-title-wrap {
        min-width: 0;
        display: grid;
        gap: 2px;
    }

    .insight-card-type {
        display: inline-flex;
        width: fit-content;
        font-size: 10px;
        color: #1d4ed8;
        background: #eff6ff;
        border: 1px solid #bfdbfe;
        border-radius: 999px;
        padding: 1px 7px;
        text-transform: uppercase;
        letter-spacing: 0.03em;
        font-weight: 700;
    }

    .insight-card-title {
        font-size: 13px;
        font-weight: 700;
        color: #0f172a;
        line-height: 1.24;
    }

    .insight-priority {
        font-size: 10px;
        color: #475569;
        background: #f1f5f9;
        border-radius: 999px;
        padding: 2px 7px;
        white-space: nowrap;
    }

    .insight-card-summary {
        font-size: 11px;
        color: #334155;
        line-height: 1.35;
        white-space: pre-line;
    }

    .insight-lines {
        margin: 0;
        padding-left: 16px;
        display: grid;
        gap: 2px;
    }

    .insight-lines li {
        font-size: 11px;
        color: #334155;
        line-height: 1.25;
    }

    .insight-items {
        display: grid;
        gap: 6px;
    }

    .insight-ranking-list {
        margin: 0;
        padding: 0;
        list-style: none;
        display: grid;
        gap: 6px;
    }

    .insight-ranking-row {
        display: grid;
        grid-template-columns: auto minmax(0, 1fr);
        gap: 6px;
        align-items: stretch;
    }

    .insight-rank-no {
        min-width: 30px;
        font-size: 10px;
        font-weight: 800;
        color: #1d4ed8;
        background: #eff6ff;
        border: 1px solid #bfdbfe;
        border-radius: 8px;
        display: inline-flex;
        align-items: center;
        justify-content: center;
        padding: 0 6px;
    }

    .insight-timeline-list {
        display: grid;
        gap: 6px;
        position: relative;
    }

    .insight-timeline-item {
        position: relative;
        border-left: 2px solid #cbd5e1;
        border-radius: 0 8px 8px 0;
        padding-left: 10px;
    }

    .insight-timeline-item::before {
        content: """";
        position: absolute;
        left: -5px;
        top: 11px;
        width: 8px;
        height: 8px;
        border-radius: 999px;
        background: #3b82f6;
        box-shadow: 0 0 0 2px rgba(59, 130, 246, 0.18);
    }

    .insight-glossary-list {
        display: grid;
        gap: 6px;
    }

    .insight-glossary-item .insight-item-label {
        font-weight: 700;
        color: #0f172a;
    }

    .insight-checklist {
        margin: 0;
        padding: 0;
        list-style: none;
        display: grid;
        gap: 6px;
    }

    .insight-check-item {
        position: relative;
        padding-left: 24px;
    }

    .insight-check-item::before {
        content: """";
        position: absolute;
        left: 8px;
        top: 10px;
        width: 8px;
        height: 8px;
        border-radius: 2px;
        background: #0ea5e9;
        box-shadow: 0 0 0 2px rgba(14, 165, 233, 0.16);
    }

    .insight-items.metric,
    .insight-items.flow,
    .insight-items.api {
        grid-template-columns: repeat(2, minmax(0, 1fr));
    }

    .insight-item {
        width: 100%;
        border-radius: 8px;
        border: 1px solid #e2e8f0;
        background: rgba(248, 250, 252, 0.9);
        text-align: left;
        padding: 7px 8px;
        display: grid;
        gap: 4px;
    }

    .insight-item.interactive {
        cursor: pointer;
    }

    .insight-item.interactive:hover {
        border-color: #93c5fd;
        background: #eff6ff;
    }

    .insight-item.passive {
        cursor: default;
    }

    .insight-item:disabled {
        opacity: 1;
        color: inherit;
    }

    .insight-item-top {
        display: flex;
        justify-content: space-between;
        align-items: baseline;
        gap: 8px;
    }

    .insight-item-label {
        font-size: 11px;
        color: #0f172a;
        font-weight: 600;
        line-height: 1.25;
    }

    .insight-item-value {
        font-size: 10px;
        color: #334155;
        white-space: nowrap;
    }

    .insight-item-note {
        font-size: 10px;
        color: #475569;
        line-height: 1.3;
    }

    .insight-actions {
        display: flex;
        flex-wrap: wrap;
        gap: 6px;
    }

    .insight-action-btn {
        border: 1px solid #cbd5e1;
        border-radius: 999px;
        height: 26px;
        background: #f8fafc;
        color: #0f172a;
        font-size: 10px;
        font-weight: 700;
        padding: 0 10px;
        cursor: pointer;
    }

    .insight-action-btn:hover {
        border-color: #93c5fd;
        background: #eff6ff;
    }

    .execution-inspector-panel {
        top: var(--app-panel-edge-gap);
        bottom: var(--app-panel-edge-gap);
        right: 24px;
        width: 320px;
        overflow: auto;
        padding: 12px;
    }

    .code-structure-panel {
        left: calc(var(--app-left-safe-offset) + 376px);
        right: 320px;
        top: var(--app-panel-edge-gap);
        max-height: 250px;
        overflow: auto;
        padding: 12px;
    }

    .code-panel-title {
        font-size: 13px;
        font-weight: 700;
        margin-bottom: 10px;
        letter-spacing: 0.03em;
        text-transform: uppercase;
        color: #374151;
    }

    .code-project-form {
        display: flex;
        gap: 6px;
        margin-bottom: 10px;
    }

    .overview-section-label {
        font-size: 10px;
        font-weight: 700;
        letter-spacing: 0.08em;
        text-transform: uppercase;
        color: #64748b;
        margin-bottom: 6px;
    }

    .overview-path-line {
        margin-bottom: 10px;
        padding: 8px 10px;
        border: 1px solid rgba(148, 163, 184, 0.28);
        border-radius: 8px;
        background: rgba(255, 255, 255, 0.94);
    }

    .overview-project-controls {
        display: grid;
        gap: 8px;
        margin-bottom: 10px;
    }

    .overview-project-actions {
        display: grid;
        grid-template-columns: repeat(3, minmax(0, 1fr));
        gap: 6px;
    }

    .code-note-actions {
        display: grid;
        grid-template-columns: repeat(2, minmax(0, 1fr));
        gap: 6px;
    }

    .overview-project-actions .code-btn {
        width: 100%;
    }

    .code-path-input {
        flex: 1;
        min-width: 0;
        border: 1px solid #d1d5db;
        border-radius: 8px;
        font-size: 12px;
        padding: 7px 8px;
        background: rgba(255, 255, 255, 0.95);
        color: #111827;
    }

    .code-btn {
        border: 0;
        background: #111827;
        color: white;
        border-radius: 8px;
        padding: 0 10px;
        font-size: 12px;
        height: 32px;
        cursor: pointer;
    }

    .code-btn.secondary {
        background: #4b5563;
    }

    .code-btn:disabled {
        cursor: not-allowed;
        opacity: 0.5;
    }

    .code-status-msg {
        font-size: 12px;
        margin-bottom: 8px;
        color: #374151;
    }

    .code-note-detail-divider {
        border-top: 1px solid rgba(148, 163, 184, 0.24);
        margin: 12px 0 10px;
    }

    .code-note-empty-msg {
        margin-top: 10px;
        font-size: 12px;
        line-height: 1.5;
        color: #6b7280;
    }

    .code-note-context-chip {
        display: flex;
        flex-wrap: wrap;
        gap: 6px;
        margin-top: 10px;
        padding: 10px 12px;
        border-radius: 12px;
        background: rgba(239, 246, 255, 0.92);
        border: 1px solid rgba(147, 197, 253, 0.85);
        color: #1e3a8a;
        font-size: 11px;
        line-height: 1.45;
    }

    .code-note-context-chip strong {
        font-size: 12px;
        font-weight: 700;
        color: #1d4ed8;
    }

    .code-note-editor-actions {
        display: grid;
        grid-template-columns: repeat(2, minmax(0, 1fr));
        gap: 6px;
        margin-top: 10px;
        margin-bottom: 10px;
    }

    .code-note-meta-grid {
        display: grid;
        grid-template-columns: repeat(2, minmax(0, 1fr));
        gap: 8px;
        margin-top: 10px;
    }

    .code-note-meta-item {
        display: grid;
        gap: 2px;
        padding: 8px;
        border-radius: 10px;
        background: rgba(248, 250, 252, 0.92);
        border: 1px solid rgba(226, 232, 240, 0.9);
    }

    .code-note-meta-item-wide {
        grid-column: 1 / -1;
    }

    .code-note-meta-item span {
        font-size: 10px;
        font-weight: 700;
        letter-spacing: 0.04em;
        text-transform: uppercase;
        color: #64748b;
    }

    .code-note-meta-item strong {
        font-size: 12px;
        color: #0f172a;
    }

    .code-note-meta-value {
        word-break: break-all;
    }

    .code-note-editor-grid {
        display: grid;
        grid-template-columns: repeat(2, minmax(0, 1fr));
        gap: 8px;
    }

    .code-note-field {
        display: grid;
        gap: 4px;
    }

    .code-note-field-wide {
        grid-column: 1 / -1;
    }

    .code-note-field span {
        font-size: 10px;
        font-weight: 700;
        letter-spacing: 0.04em;
        text-transform: uppercase;
        color: #64748b;
    }

    .code-note-select,
    .code-note-textarea {
        width: 100%;
        border: 1px solid #d1d5db;
        border-radius: 8px;
        font-size: 12px;
        padding: 8px 9px;
        background: rgba(255, 255, 255, 0.96);
        color: #111827;
    }

    .code-note-textarea-readonly {
        background: rgba(248, 250, 252, 0.98);
        color: #475569;
    }

    .code-note-artifact-section {
        display: grid;
        gap: 8px;
        margin-top: 12px;
    }

    .code-note-artifact-list {
        display: grid;
        gap: 8px;
    }

    .code-note-artifact-item {
        display: flex;
        align-items: flex-start;
        justify-content: space-between;
        gap: 10px;
        padding: 10px 12px;
        border-radius: 12px;
        border: 1px solid rgba(196, 181, 253, 0.48);
        background: linear-gradient(180deg, rgba(250, 245, 255, 0.98) 0%, rgba(255, 255, 255, 0.96) 100%);
    }

    .code-note-artifact-copy {
        display: grid;
        gap: 3px;
        min-width: 0;
        flex: 1 1 auto;
    }

    .code-note-artifact-copy strong {
        font-size: 12px;
        color: #4c1d95;
        word-break: break-word;
    }

    .code-note-artifact-copy span {
        font-family: Consolas, 'Courier New', monospace;
        font-size: 10px;
        line-height: 1.45;
        color: #6b7280;
        word-break: break-all;
    }

    .code-note-artifact-actions {
        display: flex;
        align-items: center;
        justify-content: flex-end;
        flex: 0 0 auto;
    }

    .code-note-textarea {
        resize: vertical;
        min-height: 74px;
        line-height: 1.5;
    }

    .code-note-textarea-mono {
        font-family: Consolas, 'Courier New', monospace;
        font-size: 11px;
    }

    .code-feed-item {
        border: 1px solid #e5e7eb;
        border-radius: 8px;
        background: rgba(255, 255, 255, 0.95);
        padding: 8px;
        margin-bottom: 8px;
    }

    .execution-timeline-title {
        margin-top: 10px;
        margin-bottom: 6px;
        font-size: 11px;
        font-weight: 700;
        letter-spacing: 0.03em;
        text-transform: uppercase;
        color: #475569;
    }

    .execution-result-title {
        margin-top: 10px;
        margin-bottom: 6px;
        font-size: 11px;
        font-weight: 700;
        letter-spacing: 0.03em;
        text-transform: uppercase;
        color: #475569;
    }

    .execution-result-box {
        border: 1px solid #dbe2ea;
        border-radius: 8px;
        background: rgba(255, 255, 255, 0.96);
        padding: 8px 10px;
        font-size: 12px;
        color: #1f2937;
        white-space: pre-wrap;
        word-break: break-word;
        max-height: 168px;
        overflow: auto;
        margin-bottom: 8px;
    }

    .execution-result-empty {
        border: 1px dashed #d1d5db;
        border-radius: 8px;
        background: rgba(255, 255, 255, 0.8);
        padding: 7px 9px;
        font-size: 11px;
        color: #6b7280;
        margin-bottom: 8px;
    }

    .execution-timeline-item {
        border: 1px solid #e5e7eb;
        border-radius: 8px;
        background: rgba(255, 255, 255, 0.95);
        padding: 6px 8px;
        margin-bottom: 6px;
    }

    .execution-record-item {
        border: 1px solid #e5e7eb;
        border-radius: 8px;
        background: rgba(248, 250, 252, 0.96);
        padding: 8px 9px;
        margin-bottom: 6px;
    }

    .execution-record-item.execution-decision-summary {
        border-color: rgba(190, 24, 93, 0.16);
        background: linear-gradient(180deg, rgba(255, 255, 255, 0.98) 0%, rgba(253, 242, 248, 0.9) 100%);
    }

    .execution-timeline-top {
        display: flex;
        justify-content: space-between;
        align-items: center;
        margin-bottom: 4px;
    }

    .execution-record-title {
        font-size: 12px;
        font-weight: 700;
        color: #0f172a;
        margin-bottom: 4px;
        line-height: 1.4;
    }

    .execution-record-body {
        font-size: 11px;
        line-height: 1.45;
        color: #475569;
        white-space: pre-wrap;
        word-break: break-word;
    }

    .execution-record-body-code {
        margin-top: 6px;
        padding: 6px 8px;
        border-radius: 6px;
        background: rgba(15, 23, 42, 0.06);
        font-family: Consolas, 'Courier New', monospace;
    }

    .execution-record-actions {
        display: flex;
        gap: 8px;
        margin-top: 8px;
    }

    .execution-budget-editor {
        display: grid;
        gap: 10px;
    }

    .execution-budget-grid {
        grid-template-columns: repeat(2, minmax(0, 1fr));
    }

    .execution-budget-toggle {
        display: flex;
        align-items: center;
        gap: 8px;
        font-size: 11px;
        color: #475569;
    }

    .execution-budget-toggle input {
        margin: 0;
    }

    .code-feed-top {
        display: flex;
        justify-content: space-between;
        align-items: center;
        margin-bottom: 4px;
    }

    .feed-type {
        font-size: 11px;
        font-weight: 700;
        color: #2563eb;
    }

    .feed-time {
        font-size: 11px;
        color: #6b7280;
    }

    .feed-message {
        font-size: 12px;
        color: #1f2937;
        word-break: break-word;
    }

    .overview-line {
        font-size: 12px;
        margin-bottom: 6px;
        color: #1f2937;
        word-break: break-word;
    }

    .code-ai-controls {
        display: flex;
        align-items: center;
        gap: 8px;
        margin-bottom: 8px;
    }

    .code-ai-label {
        font-size: 11px;
        font-weight: 700;
        color: #1f2937;
        letter-spacing: 0.02em;
    }

    .code-ai-select {
        flex: 1;
        height: 30px;
        border: 1px solid #d1d5db;
        border-radius: 8px;
        background: #fff;
        font-size: 12px;
        color: #111827;
        padding: 0 8px;
    }

    .code-lens-tabs {
        display: grid;
        grid-template-columns: repeat(3, minmax(0, 1fr));
        gap: 6px;
        margin-bottom: 8px;
    }

    .code-lens-btn {
        border: 1px solid #d1d5db;
        border-radius: 8px;
        background: rgba(255, 255, 255, 0.95);
        color: #1f2937;
        font-size: 10px;
        height: 34px;
        cursor: pointer;
        font-weight: 600;
        line-height: 1.2;
        padding: 0 8px;
    }

    .code-lens-btn.active {
        border-color: #2563eb;
        background: #eff6ff;
        color: #1d4ed8;
        font-weight: 700;
        box-shadow: 0 0 0 1px rgba(37, 99, 235, 0.18);
    }

    .code-view-hint {
        font-size: 11px;
        color: #475569;
        margin-bottom: 8px;
        padding: 6px 8px;
        border-radius: 8px;
        background: rgba(241, 245, 249, 0.85);
        border: 1px solid rgba(148, 163, 184, 0.22);
    }

    .code-ai-status {
        font-size: 11px;
        color: #374151;
        margin-bottom: 6px;
    }

    .code-ai-status.setup-required {
        color: #b45309;
        font-weight: 700;
    }

    .code-ai-narrative {
        border: 1px solid #e5e7eb;
        border-radius: 8px;
        background: rgba(255, 255, 255, 0.95);
        font-size: 11px;
        color: #374151;
        line-height: 1.35;
        padding: 6px 8px;
        margin-bottom: 8px;
        white-space: pre-line;
    }

    .code-file-item {
        border: 1px solid #e5e7eb;
        border-radius: 8px;
        padding: 8px;
        margin-bottom: 8px;
        background: rgba(255, 255, 255, 0.96);
    }

    .file-path {
        font-size: 12px;
        font-weight: 600;
        color: #111827;
        word-break: break-all;
        margin-bottom: 2px;
    }

    .file-meta {
        font-size: 11px;
        color: #6b7280;
        margin-bottom: 6px;
    }

    .symbol-row {
        display: flex;
        align-items: center;
        gap: 8px;
        margin-bottom: 4px;
        font-size: 12px;
        color: #1f2937;
    }

    .symbol-row-btn {
        width: 100%;
        text-align: left;
        border: 1px solid #e5e7eb;
        border-radius: 7px;
        background: rgba(255, 255, 255, 0.95);
        padding: 6px 8px;
        padding-left: calc(8px + (var(--symbol-depth, 0) * 14px));
        cursor: pointer;
        transition: border-color 0.15s ease, background 0.15s ease;
    }

    .symbol-row-btn:hover {
        border-color: #93c5fd;
        background: #eff6ff;
    }

    .symbol-kind {
        min-width: 72px;
        font-size: 10px;
        font-weight: 700;
        text-transform: uppercase;
        color: #1d4ed8;
    }

    .symbol-name {
        flex: 1;
        word-break: break-word;
    }

    .symbol-line {
        font-size: 10px;
        color: #6b7280;
        white-space: nowrap;
    }

    .map-node-bubble.symbol-focus-pulse {
        animation: code-symbol-pulse 1.1s ease-out;
    }

    /* IMPORTANT: Never use transform in CSS3D node keyframes — it overwrites CSS3DRenderer's matrix3d */
    @keyframes code-symbol-pulse {
        0% {
            box-shadow: inset 0 0 0 3px #2563eb, 0 0 0 0 rgba(37, 99, 235, 0.55), 0 10px 15px -3px rgba(0, 0, 0, 0.2);
        }
        45% {
            box-shadow: inset 0 0 0 3px #1d4ed8, 0 0 0 10px rgba(37, 99, 235, 0.15), 0 16px 24px -10px rgba(37, 99, 235, 0.45);
        }
        100% {
            box-shadow: inset 0 0 0 3px #2563eb, 0 0 0 0 rgba(37, 99, 235, 0), 0 10px 15px -3px rgba(0, 0, 0, 0.2);
        }
    }

    @keyframes execution-agent-ring-rotate {
        from {
            transform: rotate(0deg);
        }
        to {
            transform: rotate(360deg);
        }
    }

    .code-empty-msg,
    .code-empty-inline {
        font-size: 12px;
        color: #6b7280;
    }

    .graph-toggle-wrap {
        display: grid;
        gap: 4px;
        margin-bottom: 10px;
        padding: 6px 8px;
        border: 1px solid #e5e7eb;
        border-radius: 8px;
        background: rgba(255, 255, 255, 0.92);
    }

    .graph-toggle-item {
        display: flex;
        align-items: center;
        gap: 6px;
        font-size: 11px;
        color: #374151;
        user-select: none;
    }

    .graph-symbol-node {
        --graph-kind-accent: #64748b;
        --graph-kind-icon-bg: rgba(100, 116, 139, 0.18);
        --graph-kind-node-bg: linear-gradient(145deg, rgba(255, 255, 255, 0.98), rgba(248, 250, 252, 0.95));
        width: 250px;
        min-height: 74px;
        border: 1px solid rgba(17, 24, 39, 0.15);
        border-radius: 10px;
        background: var(--graph-kind-node-bg);
        box-shadow: 0 6px 18px rgba(0, 0, 0, 0.08);
        padding: 8px 10px;
        font-family: 'Segoe UI', sans-serif;
        color: #111827;
        /* IMPORTANT: Never transition 'transform' on CSS3D elements — CSS3DRenderer manages it */
        transition: opacity 0.18s ease, border-color 0.18s ease;
        pointer-events: auto;
    }

    .graph-symbol-node.is-hidden-by-zoom {
        opacity: 0.05;
        pointer-events: none;
    }

    /* Hotspot visual emphasis — NEVER use transform on CSS3D root elements */
    .graph-symbol-node.graph-hotspot {
        border-color: #f59e0b;
        box-shadow: 0 0 8px 2px rgba(245, 158, 11, 0.25), 0 6px 18px rgba(0, 0, 0, 0.08);
    }

    .graph-symbol-node.graph-hotspot-high {
        border-color: #ef4444;
        box-shadow: 0 0 12px 4px rgba(239, 68, 68, 0.35), 0 6px 18px rgba(0, 0, 0, 0.12);
    }

    .graph-symbol-node.graph-focus-pulse {
        animation: graph-node-pulse 1.1s ease-out;
    }

    .graph-node-header {
        display: flex;
        align-items: center;
        gap: 6px;
        margin-bottom: 4px;
    }

    .graph-node-kind {
        font-size: 10px;
        font-weight: 700;
        text-transform: uppercase;
        letter-spacing: 0.04em;
        color: var(--graph-kind-accent);
        white-space: nowrap;
    }

    .graph-node-icon {
        width: 18px;
        height: 18px;
        border-radius: 6px;
        display: inline-flex;
        align-items: center;
        justify-content: center;
        font-size: 12px;
        background: var(--graph-kind-icon-bg);
        color: var(--graph-kind-accent);
        line-height: 1;
        flex: 0 0 auto;
    }

    .graph-node-label {
        font-size: 12px;
        font-weight: 700;
        color: #111827;
        word-break: break-word;
    }

    .graph-node-origin {
        font-size: 10px;
        font-weight: 600;
        color: #64748b;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
        max-width: 140px;
    }

    .graph-ai-domain {
        margin-left: auto;
        font-size: 10px;
        color: #1d4ed8;
        background: #dbeafe;
        border-radius: 999px;
        padding: 1px 6px;
        white-space: nowrap;
    }

    .graph-ai-summary {
        font-size: 11px;
        color: #1f2937;
        line-height: 1.35;
        margin: 2px 0 4px 0;
    }

    /* View-specific summary styles */
    .graph-lens-feature-map {
        display: flex;
        flex-direction: column;
        gap: 6px;
    }

    .graph-lens-feature-head {
        display: flex;
        flex-wrap: wrap;
        align-items: center;
        gap: 6px;
    }

    .graph-lens-feature-role {
        display: inline-flex;
        align-items: center;
        gap: 4px;
        border-radius: 999px;
        padding: 2px 8px;
        font-size: 10px;
        font-weight: 700;
        background: #ecfeff;
        color: #0f766e;
        border: 1px solid #99f6e4;
    }

    .graph-lens-feature-tag {
        border-radius: 999px;
        padding: 2px 8px;
        font-size: 10px;
        font-weight: 600;
        background: #fff7ed;
        color: #b45309;
        border: 1px solid #fed7aa;
    }

    .graph-lens-feature-summary {
        font-size: 11px;
        color: #334155;
        line-height: 1.35;
    }

    .graph-lens-feature-bullet {
        font-size: 11px;
        color: #1e293b;
        line-height: 1.25;
    }

    .graph-lens-class-map {
        display: grid;
        gap: 4px;
    }

    .graph-lens-class-role {
        font-size: 10px;
        font-weight: 700;
        color: #0f172a;
        letter-spacing: 0.04em;
        text-transform: uppercase;
    }

    .graph-lens-class-summary {
        font-size: 11px;
        color: #334155;
        line-height: 1.3;
    }

    .graph-lens-class-dep {
        font-size: 10px;
        color: #0c4a6e;
        border: 1px solid #bfdbfe;
        border-radius: 8px;
        padding: 3px 6px;
        background: #eff6ff;
    }

    .graph-lens-code-flow {
        display: grid;
        gap: 5px;
    }

    .graph-lens-flow-role {
        font-size: 10px;
        font-weight: 700;
        color: #1d4ed8;
        letter-spacing: 0.03em;
        text-transform: uppercase;
    }

    .graph-lens-flow-note {
        font-size: 11px;
        color: #1e293b;
        line-height: 1.35;
    }

    .graph-ai-evidence {
        font-size: 10px;
        color: #6b7280;
        margin-bottom: 4px;
    }

    .graph-ai-evidence-link {
        width: 100%;
        text-align: left;
        border: 0;
        padding: 0;
        background: transparent;
        cursor: pointer;
        text-decoration: underline dotted;
        text-underline-offset: 2px;
    }

    .graph-ai-evidence-link:hover {
        color: #374151;
    }

    .graph-ai-confidence {
        font-size: 10px;
        border-radius: 999px;
        padding: 1px 6px;
        margin-left: 4px;
    }

    .graph-ai-confidence.mid {
        color: #6b7280;
        background: #f3f4f6;
    }

    .graph-ai-confidence.low {
        color: #b45309;
        background: #fef3c7;
    }

    .graph-key-node {
        box-shadow: 0 0 0 2px rgba(37, 99, 235, 0.45), 0 10px 20px rgba(37, 99, 235, 0.18);
    }

    .graph-hotspot {
        border-color: rgba(239, 68, 68, 0.65) !important;
        box-shadow: 0 0 0 2px rgba(239, 68, 68, 0.35), 0 12px 24px rgba(220, 38, 38, 0.2);
    }

    .graph-domain-cluster-label {
        font-size: 10px;
        font-weight: 700;
        letter-spacing: 0.02em;
        color: #1f2937;
        border: 1px solid #cbd5e1;
        border-radius: 999px;
        padding: 2px 8px;
        background: rgba(255, 255, 255, 0.9);
        box-shadow: 0 3px 10px rgba(15, 23, 42, 0.12);
        pointer-events: none;
        white-space: nowrap;
    }

    .graph-class-members {
        margin-top: 6px;
        border-top: 1px solid #e5e7eb;
        padding-top: 5px;
    }

    .graph-member-row {
        font-size: 11px;
        color: #4b5563;
        line-height: 1.3;
        white-space: nowrap;
        text-overflow: ellipsis;
        overflow: hidden;
    }

    .graph-view-feature-map {
        border-radius: 12px;
        border-width: 1px;
        box-shadow: 0 10px 24px rgba(15, 23, 42, 0.1);
    }

    .graph-view-feature-map .graph-node-label {
        font-size: 12px;
        font-weight: 800;
        color: #0f172a;
    }

    .graph-view-all-class-map {
        border-radius: 10px;
        border-width: 1px;
        box-shadow: 0 8px 18px rgba(15, 23, 42, 0.09);
    }

    .graph-view-annotated-code-flow {
        border-radius: 12px;
        border-width: 1px;
        box-shadow: 0 12px 28px rgba(37, 99, 235, 0.12);
    }

    .graph-flow-snippet {
        margin-top: 6px;
        border-radius: 8px;
        border: 1px solid #1e293b;
        background: #0f172a;
        padding: 6px;
        display: grid;
        gap: 3px;
    }

    .graph-flow-snippet .graph-member-row {
        color: #cbd5e1;
        font-family: ""Consolas"", ""Courier New"", monospace;
        font-size: 10px;
    }

    .graph-class-key {
        box-shadow: 0 0 0 2px rgba(16, 185, 129, 0.3), 0 12px 24px rgba(16, 185, 129, 0.2);
    }

    .graph-flow-focus {
        border-color: rgba(37, 99, 235, 0.7);
        box-shadow: 0 0 0 2px rgba(37, 99, 235, 0.28), 0 16px 30px rgba(30, 64, 175, 0.22);
    }

    .codemaster-container {
        position: relative;
    }

    .feature-map-overlay {
        position: absolute;
        inset: 0;
        z-index: 4;
        pointer-events: none;
    }

    .feature-map-stage {
        position: absolute;
        inset: 0;
    }

    .feature-map-links {
        position: absolute;
        inset: 0;
        width: 100%;
        height: 100%;
    }

    .feature-map-connector {
        fill: none;
        stroke: #cbd5e1;
        stroke-width: 2;
        stroke-dasharray: 6 5;
        opacity: 0.95;
    }

    .feature-map-hub {
        position: absolute;
        left: 50%;
        top: 50%;
        width: 110px;
        height: 110px;
        margin-left: -55px;
        margin-top: -55px;
        border-radius: 999px;
        background: rgba(255, 255, 255, 0.92);
        border: 2px solid rgba(37, 99, 235, 0.45);
        box-shadow: 0 16px 28px rgba(37, 99, 235, 0.16);
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        gap: 6px;
        pointer-events: none;
        backdrop-filter: blur(3px);
    }

    .feature-map-hub-icon {
        font-size: 30px;
        color: #2563eb;
        line-height: 1;
    }

    .feature-map-hub-spinner {
        display: none;
        width: 22px;
        height: 22px;
        border-radius: 999px;
        border: 3px solid rgba(37, 99, 235, 0.2);
        border-top-color: #2563eb;
        animation: hub-spinner-rotate 0.9s linear infinite;
    }

    .feature-map-hub.is-loading .feature-map-hub-icon {
        display: none;
    }

    .feature-map-hub.is-loading .feature-map-hub-spinner {
        display: block;
    }

    .feature-map-hub-label {
        font-size: 10px;
        font-weight: 700;
        color: #334155;
        letter-spacing: 0.04em;
        text-transform: uppercase;
        text-align: center;
    }

    .feature-map-cards {
        position: absolute;
        inset: 0;
        pointer-events: none;
    }

    .feature-map-card {
        position: absolute;
        width: 280px;
        border: 1px solid rgba(148, 163, 184, 0.45);
        border-radius: 14px;
        background: rgba(255, 255, 255, 0.96);
        box-shadow: 0 14px 30px rgba(15, 23, 42, 0.12);
        padding: 14px 14px 10px 14px;
        text-align: left;
        color: #0f172a;
        pointer-events: auto;
        cursor: pointer;
        transition: border-color 0.18s ease, box-shadow 0.18s ease;
        appearance: none;
        -webkit-appearance: none;
        overflow: hidden;
    }

    .feature-map-card:hover {
        border-color: rgba(37, 99, 235, 0.55);
        box-shadow: 0 18px 34px rgba(37, 99, 235, 0.2);
    }

    .feature-map-card-accent {
        position: absolute;
        top: 4px;
        left: 10px;
        right: 10px;
        height: 4px;
        border-radius: 999px;
    }

    .feature-map-card-accent.accent-1 {
        background: linear-gradient(90deg, #60a5fa, #3b82f6);
    }

    .feature-map-card-accent.accent-2 {
        background: linear-gradient(90deg, #34d399, #10b981);
    }

    .feature-map-card-accent.accent-3 {
        background: linear-gradient(90deg, #a78bfa, #8b5cf6);
    }

    .feature-map-card-accent.accent-4 {
        background: linear-gradient(90deg, #fbbf24, #f59e0b);
    }

    .feature-map-card-head {
        display: flex;
        align-items: flex-start;
        justify-content: space-between;
        gap: 10px;
        margin-bottom: 6px;
    }

    .feature-map-title-wrap {
        display: flex;
        align-items: center;
        gap: 6px;
        min-width: 0;
    }

    .feature-map-icon {
        font-size: 15px;
        line-height: 1;
    }

    .feature-map-title {
        font-size: 15px;
        font-weight: 800;
        color: #0f172a;
        line-height: 1.2;
    }

    .feature-map-scope {
        font-size: 10px;
        color: #64748b;
        background: #f1f5f9;
        border-radius: 999px;
        padding: 2px 8px;
        white-space: nowrap;
    }

    .feature-map-summary {
        font-size: 12px;
        color: #334155;
        margin: 0 0 10px 0;
        line-height: 1.5;
        white-space: pre-line;
    }

    .feature-map-highlights {
        list-style: none;
        margin: 0;
        padding: 0;
        display: grid;
        gap: 5px;
    }

    .feature-map-highlights li {
        font-size: 11px;
        color: #1e293b;
        line-height: 1.42;
    }

    .feature-map-meta {
        margin-top: 8px;
        font-size: 10px;
        color: #64748b;
        font-weight: 600;
    }

    .feature-map-subscope {
        margin-top: 4px;
        font-size: 10px;
        color: rgba(100, 116, 139, 0.68);
        font-weight: 500;
        letter-spacing: 0.01em;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .feature-map-search {
        position: absolute;
        left: 50%;
        bottom: 16px;
        transform: translateX(-50%);
        width: min(520px, calc(100% - 120px));
        height: 46px;
        border: 1px solid rgba(148, 163, 184, 0.35);
        border-radius: 999px;
        background: rgba(255, 255, 255, 0.95);
        box-shadow: 0 12px 28px rgba(15, 23, 42, 0.14);
        display: flex;
        align-items: center;
        gap: 8px;
        padding: 0 14px;
        pointer-events: auto;
    }

    .feature-map-search-icon {
        font-size: 15px;
        color: #64748b;
    }

    .feature-map-search input {
        border: 0;
        outline: none;
        background: transparent;
        width: 100%;
        font-size: 12px;
        color: #0f172a;
    }

    .graph-feature-hub-node {
        width: 170px;
        height: 170px;
        border-radius: 999px;
        border: 2px solid rgba(37, 99, 235, 0.5);
        background: rgba(255, 255, 255, 0.95);
        box-shadow: 0 18px 36px rgba(37, 99, 235, 0.2);
        display: flex;
        flex-direction: column;
        align-items: center;
        justify-content: center;
        gap: 8px;
        backdrop-filter: blur(4px);
        color: #1e3a8a;
        pointer-events: none;
        user-select: none;
        font-family: 'Segoe UI', sans-serif;
    }

    .graph-feature-hub-icon {
        font-size: 34px;
        line-height: 1;
    }

    .graph-feature-hub-spinner {
        display: none;
        width: 24px;
        height: 24px;
        border-radius: 999px;
        border: 3px solid rgba(37, 99, 235, 0.2);
        border-top-color: #2563eb;
        animation: hub-spinner-rotate 0.9s linear infinite;
    }

    .graph-feature-hub-node.is-loading .graph-feature-hub-icon {
        display: none;
    }

    .graph-feature-hub-node.is-loading .graph-feature-hub-spinner {
        display: block;
    }

    .graph-feature-hub-label {
        font-size: 11px;
        font-weight: 800;
        letter-spacing: 0.08em;
        text-align: center;
        color: #334155;
    }

    .graph-feature-card-node {
        position: relative;
        width: 320px;
        min-height: 220px;
        border: 1px solid rgba(148, 163, 184, 0.48);
        border-radius: 14px;
        background: rgba(255, 255, 255, 0.97);
        box-shadow: 0 16px 32px rgba(15, 23, 42, 0.14);
        padding: 14px 14px 11px 14px;
        text-align: left;
        color: #0f172a;
        cursor: pointer;
        transition: opacity 0.18s ease, border-color 0.18s ease, box-shadow 0.18s ease;
        font-family: 'Segoe UI', sans-serif;
        appearance: none;
        -webkit-appearance: none;
        overflow: hidden;
    }

    .graph-feature-card-node:hover {
        border-color: rgba(37, 99, 235, 0.58);
        box-shadow: 0 22px 38px rgba(37, 99, 235, 0.22);
    }

    .graph-feature-card-accent {
        position: absolute;
        top: 4px;
        left: 10px;
        right: 10px;
        height: 4px;
        border-radius: 999px;
    }

    .graph-feature-card-accent.accent-1 {
        background: linear-gradient(90deg, #60a5fa, #3b82f6);
    }

    .graph-feature-card-accent.accent-2 {
        background: linear-gradient(90deg, #34d399, #10b981);
    }

    .graph-feature-card-accent.accent-3 {
        background: linear-gradient(90deg, #a78bfa, #8b5cf6);
    }

    .graph-feature-card-accent.accent-4 {
        background: linear-gradient(90deg, #fbbf24, #f59e0b);
    }

    .graph-feature-card-head {
        display: flex;
        align-items: flex-start;
        justify-content: space-between;
        gap: 10px;
        margin-bottom: 6px;
    }

    .graph-feature-title-wrap {
        display: flex;
        align-items: center;
        gap: 7px;
        min-width: 0;
    }

    .graph-feature-icon {
        font-size: 15px;
        line-height: 1;
    }

    .graph-feature-title {
        font-size: 16px;
        font-weight: 800;
        color: #0f172a;
        line-height: 1.2;
    }

    .graph-feature-scope {
        font-size: 10px;
        color: #64748b;
        background: #f1f5f9;
        border-radius: 999px;
        padding: 2px 8px;
        white-space: nowrap;
    }

    .graph-feature-summary {
        font-size: 12px;
        color: #475569;
        margin: 0 0 8px 0;
        line-height: 1.35;
    }

    .graph-feature-highlights {
        list-style: none;
        margin: 0;
        padding: 0;
        display: grid;
        gap: 3px;
    }

    .graph-feature-highlights li {
        font-size: 11px;
        color: #1e293b;
        line-height: 1.32;
    }

    .graph-feature-meta {
        margin-top: 8px;
        font-size: 10px;
        color: #64748b;
        font-weight: 600;
    }

    .graph-feature-subscope {
        margin-top: 4px;
        font-size: 10px;
        color: rgba(100, 116, 139, 0.66);
        font-weight: 500;
        letter-spacing: 0.01em;
        white-space: nowrap;
        overflow: hidden;
        text-overflow: ellipsis;
    }

    .graph-feature-detail-modal {
        position: absolute;
        inset: 0;
        display: none;
        align-items: center;
        justify-content: center;
        padding: 24px;
        background: rgba(15, 23, 42, 0.28);
        backdrop-filter: blur(2px);
        z-index: 80;
        pointer-events: auto;
    }

    .graph-feature-detail-modal.is-open {
        display: flex;
    }

    .graph-feature-detail-panel {
        width: min(760px, calc(100% - 24px));
        max-height: calc(100vh - 140px);
        overflow-y: auto;
        border-radius: 16px;
        border: 1px solid rgba(148, 163, 184, 0.42);
        background: rgba(255, 255, 255, 0.98);
        box-shadow: 0 24px 52px rgba(15, 23, 42, 0.28);
        padding: 18px 18px 16px 18px;
        position: relative;
        font-family: 'Segoe UI', sans-serif;
    }

    .graph-feature-detail-close {
        position: absolute;
        top: 10px;
        right: 10px;
        width: 30px;
        height: 30px;
        border: 0;
        border-radius: 999px;
        background: #e2e8f0;
        color: #334155;
        cursor: pointer;
        font-size: 14px;
    }

    .graph-feature-detail-close:hover {
        background: #cbd5e1;
    }

    .graph-feature-detail-head {
        display: flex;
        align-items: flex-start;
        justify-content: space-between;
        gap: 10px;
        margin-bottom: 8px;
        padding-right: 34px;
    }

    .graph-feature-detail-title-wrap {
        display: flex;
        align-items: center;
        gap: 8px;
        min-width: 0;
    }

    .graph-feature-detail-icon {
        font-size: 18px;
        line-height: 1;
    }

    .graph-feature-detail-title {
        margin: 0;
        font-size: 20px;
        line-height: 1.2;
        color: #0f172a;
    }

    .graph-feature-detail-scope {
        font-size: 11px;
        color: #64748b;
        background: #f1f5f9;
        border-radius: 999px;
        padding: 3px 9px;
        white-space: nowrap;
    }

    .graph-feature-detail-summary {
        margin: 0 0 12px 0;
        font-size: 13px;
        line-height: 1.5;
        color: #334155;
    }

    .graph-feature-detail-section {
        margin-bottom: 12px;
        border: 1px solid rgba(226, 232, 240, 0.9);
        border-radius: 10px;
        padding: 10px 11px;
        background: rgba(248, 250, 252, 0.7);
    }

    .graph-feature-detail-section-title {
        font-size: 11px;
        font-weight: 800;
        letter-spacing: 0.05em;
        text-transform: uppercase;
        color: #475569;
        margin-bottom: 7px;
    }

    .graph-feature-detail-list,
    .graph-feature-detail-node-list {
        margin: 0;
        padding-left: 16px;
        display: grid;
        gap: 5px;
    }

    .graph-feature-detail-list li {
        font-size: 12px;
        line-height: 1.45;
        color: #0f172a;
    }

    .graph-feature-detail-node-list li {
        list-style: none;
        display: flex;
        align-items: center;
        gap: 8px;
        font-size: 12px;
        color: #0f172a;
    }

    .graph-feature-detail-node-list .kind {
        min-width: 64px;
        font-size: 10px;
        text-transform: uppercase;
        letter-spacing: 0.04em;
        font-weight: 700;
        color: #2563eb;
        background: #dbeafe;
        border-radius: 999px;
        padding: 2px 7px;
        text-align: center;
    }

    .graph-feature-detail-node-list .label {
        word-break: break-word;
    }

    .graph-feature-detail-meta {
        margin: 4px 0 12px 0;
        font-size: 12px;
        color: #64748b;
        font-weight: 600;
    }

    .graph-feature-detail-actions {
        display: flex;
        justify-content: flex-end;
        gap: 8px;
    }

    .graph-feature-detail-action {
        border: 1px solid rgba(148, 163, 184, 0.52);
        border-radius: 9px;
        background: #ffffff;
        color: #0f172a;
        font-size: 12px;
        font-weight: 700;
        padding: 8px 12px;
        cursor: pointer;
    }

    .graph-feature-detail-action:hover {
        background: #f8fafc;
    }

    .graph-feature-detail-focus {
        background: #2563eb;
        border-color: #2563eb;
        color: #ffffff;
    }

    .graph-feature-detail-focus:hover {
        background: #1d4ed8;
        border-color: #1d4ed8;
    }

    .graph-feature-detail-focus:disabled {
        background: #cbd5e1;
        border-color: #cbd5e1;
        color: #ffffff;
        cursor: not-allowed;
    }

    .graph-feature-measure-host {
        position: absolute;
        left: -12000px;
        top: -12000px;
        width: 0;
        height: 0;
        overflow: hidden;
        visibility: hidden;
        pointer-events: none;
        z-index: -1;
    }

    .graph-insight-card-node {
        position: relative;
        width: 360px;
        min-height: 320px;
        border: 1px solid rgba(14, 116, 144, 0.24);
        border-radius: 14px;
        background: rgba(248, 250, 252, 0.98);
        box-shadow: 0 18px 36px rgba(15, 23, 42, 0.14);
        padding: 16px 18px 16px 18px;
        text-align: left;
        color: #0f172a;
        cursor: pointer;
        transition: border-color 0.18s ease, box-shadow 0.18s ease, transform 0.18s ease;
        font-family: 'Segoe UI', sans-serif;
        appearance: none;
        -webkit-appearance: none;
        overflow: visible;
    }

    .graph-insight-card-node.is-project-analysis {
        border-color: rgba(59, 130, 246, 0.28);
        background: rgba(239, 246, 255, 0.99);
    }

    .graph-insight-card-node:hover {
        border-color: rgba(14, 116, 144, 0.42);
        box-shadow: 0 24px 42px rgba(14, 116, 144, 0.2);
        transform: translateY(-2px);
    }

    .graph-insight-card-node.severity-warning {
        border-color: rgba(245, 158, 11, 0.4);
        background: rgba(255, 251, 235, 0.98);
    }

    .graph-insight-card-node.severity-critical {
        border-color: rgba(239, 68, 68, 0.38);
        background: rgba(254, 242, 242, 0.98);
    }

    .graph-insight-card-node.severity-success {
        border-color: rgba(16, 185, 129, 0.38);
        background: rgba(236, 253, 245, 0.98);
    }

    .graph-insight-card-accent {
        position: absolute;
        top: 4px;
        left: 10px;
        right: 10px;
        height: 4px;
        border-radius: 999px;
    }

    .graph-insight-card-accent.accent-1 {
        background: linear-gradient(90deg, #0ea5e9, #0284c7);
    }

    .graph-insight-card-accent.accent-2 {
        background: linear-gradient(90deg, #14b8a6, #0f766e);
    }

    .graph-insight-card-accent.accent-3 {
        background: linear-gradient(90deg, #f59e0b, #ea580c);
    }

    .graph-insight-card-accent.accent-4 {
        background: linear-gradient(90deg, #ef4444, #dc2626);
    }

    .graph-insight-card-head {
        display: flex;
        align-items: flex-start;
        justify-content: space-between;
        gap: 10px;
        margin-bottom: 10px;
    }

    .graph-insight-card-type {
        display: inline-flex;
        width: fit-content;
        font-size: 10px;
        font-weight: 800;
        letter-spacing: 0.03em;
        text-transform: uppercase;
        color: #0f766e;
        background: rgba(204, 251, 241, 0.95);
        border: 1px solid rgba(20, 184, 166, 0.28);
        border-radius: 999px;
        padding: 2px 8px;
    }

    .graph-insight-card-priority {
        font-size: 10px;
        color: #334155;
        background: rgba(226, 232, 240, 0.95);
        border-radius: 999px;
        padding: 2px 8px;
        white-space: nowrap;
        font-weight: 700;
    }

    .graph-insight-card-title {
        font-size: 15px;
        line-height: 1.25;
        font-weight: 800;
        color: #0f172a;
        margin-bottom: 7px;
    }

    .graph-insight-card-node.is-project-analysis .graph-insight-card-title {
        font-size: 16px;
    }

    .graph-insight-card-summary {
        margin: 0 0 12px 0;
        font-size: 12px;
        color: #334155;
        line-height: 1.54;
        white-space: pre-line;
    }

    .graph-insight-card-node.is-project-analysis .graph-insight-card-summary {
        font-size: 13px;
        line-height: 1.62;
    }

    .graph-insight-card-section-title {
        margin: 0 0 6px 0;
        font-size: 10px;
        font-weight: 800;
        letter-spacing: 0.05em;
        text-transform: uppercase;
        color: #64748b;
    }

    .graph-insight-card-lines {
        margin: 0 0 12px 0;
        padding-left: 16px;
        display: grid;
        gap: 6px;
    }

    .graph-insight-card-lines li {
        font-size: 11px;
        color: #0f172a;
        line-height: 1.44;
    }

    .graph-insight-card-items {
        margin-top: 0;
        display: grid;
        gap: 8px;
    }

    .graph-insight-card-item {
        border-top: 1px solid rgba(203, 213, 225, 0.82);
        padding-top: 8px;
        display: grid;
        gap: 5px;
    }

    .graph-insight-card-item-top {
        display: flex;
        justify-content: space-between;
        align-items: flex-start;
        gap: 8px;
    }

    .graph-insight-card-item .label {
        font-size: 11px;
        font-weight: 700;
        color: #0f172a;
        line-height: 1.35;
        flex: 1 1 auto;
        min-width: 0;
    }

    .graph-insight-card-item .value {
        font-size: 10px;
        color: #475569;
        white-space: normal;
        max-width: 44%;
        text-align: right;
        line-height: 1.35;
    }

    .graph-insight-card-item .meta {
        font-size: 10px;
        font-weight: 700;
        letter-spacing: 0.02em;
        color: #64748b;
    }

    .graph-insight-card-item .note {
        font-size: 10px;
        color: #475569;
        line-height: 1.42;
    }

    .graph-insight-card-actions {
        margin-top: 2px;
        display: flex;
        flex-wrap: wrap;
        gap: 6px;
    }

    .graph-insight-card-action-chip {
        display: inline-flex;
        align-items: center;
        border-radius: 999px;
        border: 1px solid rgba(14, 116, 144, 0.2);
        background: rgba(240, 249, 255, 0.96);
        color: #0f172a;
        font-size: 10px;
        font-weight: 800;
        padding: 4px 8px;
    }

    .graph-insight-card-meta {
        margin-top: 14px;
        font-size: 10px;
        color: #64748b;
        font-weight: 700;
        letter-spacing: 0.02em;
    }

    .graph-insight-detail-modal {
        position: absolute;
        inset: 0;
        display: none;
        align-items: center;
        justify-content: center;
        padding: 24px;
        background: rgba(15, 23, 42, 0.3);
        backdrop-filter: blur(2px);
        z-index: 82;
        pointer-events: auto;
    }

    .graph-insight-detail-modal.is-open {
        display: flex;
    }

    .graph-insight-detail-panel {
        width: min(760px, calc(100% - 24px));
        max-height: calc(100vh - 140px);
        overflow-y: auto;
        border-radius: 16px;
        border: 1px solid rgba(125, 211, 252, 0.5);
        background: rgba(248, 250, 252, 0.99);
        box-shadow: 0 24px 52px rgba(15, 23, 42, 0.3);
        padding: 18px 18px 16px 18px;
        position: relative;
        font-family: 'Segoe UI', sans-serif;
    }

    .graph-insight-detail-close {
        position: absolute;
        top: 10px;
        right: 10px;
        width: 30px;
        height: 30px;
        border: 0;
        border-radius: 999px;
        background: #e2e8f0;
        color: #334155;
        cursor: pointer;
        font-size: 14px;
    }

    .graph-insight-detail-close:hover {
        background: #cbd5e1;
    }

    .graph-insight-detail-head {
        display: flex;
        align-items: center;
        justify-content: space-between;
        gap: 10px;
        margin-bottom: 10px;
        padding-right: 34px;
    }

    .graph-insight-detail-title-wrap {
        display: flex;
        align-items: center;
        gap: 10px;
        min-width: 0;
    }

    .graph-insight-detail-type {
        display: inline-flex;
        width: fit-content;
        font-size: 10px;
        font-weight: 800;
        letter-spacing: 0.04em;
        text-transform: uppercase;
        color: #0f766e;
        background: rgba(204, 251, 241, 0.95);
        border: 1px solid rgba(20, 184, 166, 0.28);
        border-radius: 999px;
        padding: 3px 9px;
        white-space: nowrap;
    }

    .graph-insight-detail-title {
        margin: 0;
        font-size: 20px;
        line-height: 1.2;
        color: #0f172a;
    }

    .graph-insight-detail-priority {
        font-size: 11px;
        font-weight: 800;
        color: #334155;
        background: rgba(226, 232, 240, 0.95);
        border-radius: 999px;
        padding: 4px 10px;
        white-space: nowrap;
    }

    .graph-insight-detail-summary {
        margin: 0 0 10px 0;
        font-size: 13px;
        line-height: 1.55;
        color: #334155;
        white-space: pre-line;
    }

    .graph-insight-detail-meta {
        margin: 0 0 12px 0;
        font-size: 12px;
        color: #64748b;
        font-weight: 600;
    }

    .graph-insight-detail-section {
        margin-bottom: 12px;
        border: 1px solid rgba(226, 232, 240, 0.92);
        border-radius: 10px;
        padding: 10px 11px;
        background: rgba(255, 255, 255, 0.74);
    }

    .graph-insight-detail-section-title {
        font-size: 11px;
        font-weight: 800;
        letter-spacing: 0.05em;
        text-transform: uppercase;
        color: #475569;
        margin-bottom: 8px;
    }

    .graph-insight-detail-lines {
        margin: 0;
        padding-left: 16px;
        display: grid;
        gap: 5px;
    }

    .graph-insight-detail-lines li {
        font-size: 12px;
        line-height: 1.45;
        color: #0f172a;
    }

    .graph-insight-detail-items {
        display: grid;
        gap: 8px;
    }

    .graph-insight-detail-item {
        width: 100%;
        border: 1px solid rgba(203, 213, 225, 0.92);
        border-radius: 10px;
        background: rgba(248, 250, 252, 0.96);
        text-align: left;
        padding: 9px 10px;
        display: grid;
        gap: 4px;
        cursor: pointer;
    }

    .graph-insight-detail-item:hover {
        border-color: rgba(14, 116, 144, 0.28);
        background: rgba(240, 249, 255, 0.96);
    }

    .graph-insight-detail-item.passive,
    .graph-insight-detail-item:disabled {
        cursor: default;
        opacity: 0.74;
    }

    .graph-insight-detail-item-top {
        display: flex;
        justify-content: space-between;
        align-items: baseline;
        gap: 8px;
    }

    .graph-insight-detail-item .label {
        font-size: 12px;
        font-weight: 700;
        color: #0f172a;
        line-height: 1.35;
    }

    .graph-insight-detail-item .value {
        font-size: 11px;
        color: #475569;
        white-space: nowrap;
    }

    .graph-insight-detail-item .note {
        font-size: 11px;
        color: #475569;
        line-height: 1.4;
    }

    .graph-insight-detail-empty {
        font-size: 12px;
        color: #64748b;
    }

    .graph-insight-detail-actions {
        display: flex;
        flex-wrap: wrap;
        justify-content: flex-end;
        gap: 8px;
    }

    .graph-insight-detail-action {
        border: 1px solid rgba(14, 116, 144, 0.24);
        border-radius: 999px;
        background: rgba(240, 249, 255, 0.95);
        color: #0f172a;
        font-size: 12px;
        font-weight: 800;
        padding: 8px 12px;
        cursor: pointer;
    }

    .graph-insight-detail-action:hover {
        background: rgba(224, 242, 254, 0.98);
        border-color: rgba(14, 116, 144, 0.36);
    }

    .graph-kind-folder {
        --graph-kind-accent: #ffc107;
        --graph-kind-icon-bg: rgba(255, 193, 7, 0.2);
        --graph-kind-node-bg: linear-gradient(145deg, rgba(255, 249, 224, 0.96), rgba(255, 242, 197, 0.92));
        border-color: rgba(255, 193, 7, 0.6);
    }

    .graph-kind-file {
        --graph-kind-accent: #64748b;
        --graph-kind-icon-bg: rgba(100, 116, 139, 0.2);
        --graph-kind-node-bg: linear-gradient(145deg, rgba(248, 250, 252, 0.98), rgba(241, 245, 249, 0.93));
        border-color: rgba(100, 116, 139, 0.55);
    }

    .graph-kind-class {
        --graph-kind-accent: #10b981;
        --graph-kind-icon-bg: rgba(16, 185, 129, 0.18);
        --graph-kind-node-bg: linear-gradient(145deg, rgba(236, 253, 245, 0.98), rgba(209, 250, 229, 0.93));
        border-color: rgba(16, 185, 129, 0.6);
    }

    .graph-kind-interface {
        --graph-kind-accent: #06b6d4;
        --graph-kind-icon-bg: rgba(6, 182, 212, 0.18);
        --graph-kind-node-bg: linear-gradient(145deg, rgba(236, 254, 255, 0.98), rgba(207, 250, 254, 0.93));
        border-color: rgba(6, 182, 212, 0.58);
    }

    .graph-kind-struct,
    .graph-kind-enum {
        --graph-kind-accent: #8b5cf6;
        --graph-kind-icon-bg: rgba(139, 92, 246, 0.18);
        --graph-kind-node-bg: linear-gradient(145deg, rgba(245, 243, 255, 0.98), rgba(233, 213, 255, 0.9));
        border-color: rgba(139, 92, 246, 0.58);
    }

    .graph-kind-method,
    .graph-kind-function,
    .graph-kind-constructor,
    .graph-kind-property {
        --graph-kind-accent: #f59e0b;
        --graph-kind-icon-bg: rgba(245, 158, 11, 0.2);
        --graph-kind-node-bg: linear-gradient(145deg, rgba(255, 251, 235, 0.98), rgba(254, 243, 199, 0.9));
        border-color: rgba(245, 158, 11, 0.58);
    }

    .graph-kind-trait {
        --graph-kind-accent: #ec4899;
        --graph-kind-icon-bg: rgba(236, 72, 153, 0.2);
        --graph-kind-node-bg: linear-gradient(145deg, rgba(253, 242, 248, 0.98), rgba(252, 231, 243, 0.92));
        border-color: rgba(236, 72, 153, 0.58);
    }

    .graph-kind-symbol,
    .graph-kind-unknown {
        --graph-kind-accent: #94a3b8;
        --graph-kind-icon-bg: rgba(148, 163, 184, 0.18);
        --graph-kind-node-bg: linear-gradient(145deg, rgba(248, 250, 252, 0.96), rgba(226, 232, 240, 0.9));
        border-color: rgba(148, 163, 184, 0.52);
    }

    .graph-recently-changed {
        animation: recent-change-glow 2s ease-in-out infinite;
        z-index: 2;
    }

    @keyframes recent-change-glow {
        0%, 100% {
            box-shadow: 0 0 0 0 rgba(236, 72, 153, 0);
        }

        50% {
            box-shadow: 0 0 12px 4px rgba(236, 72, 153, 0.5);
        }
    }

    @keyframes graph-node-pulse {
        0% {
            box-shadow: 0 0 0 0 rgba(37, 99, 235, 0.45);
        }

        100% {
            box-shadow: 0 0 0 14px rgba(37, 99, 235, 0);
        }
    }

    @keyframes hub-spinner-rotate {
        from {
            transform: rotate(0deg);
        }

        to {
            transform: rotate(360deg);
        }
    }

    @media (max-width: 1200px) {
        .code-structure-panel {
            left: calc(var(--app-left-safe-offset) + 308px);
            right: 24px;
            top: 360px;
            max-height: calc(100vh - 390px);
        }

        .code-overview-panel {
            top: var(--app-panel-edge-gap);
            right: 24px;
            width: 300px;
            max-height: calc(100vh - 48px);
        }

        .code-note-panel {
            top: 388px;
            right: 24px;
            width: 300px;
            max-height: calc(100vh - 412px);
        }

        .insight-rail {
            left: var(--app-left-safe-offset);
            right: 24px;
            bottom: 24px;
            height: 232px;
        }

        .execution-inspector-panel {
            top: var(--app-panel-edge-gap);
            bottom: var(--app-panel-edge-gap);
            right: 24px;
            width: 300px;
        }
    }

    @media (max-width: 900px) {
        .code-overview-panel,
        .code-note-panel,
        .code-structure-panel,
        .insight-rail,
        .execution-inspector-panel {
            left: var(--app-left-safe-offset);
            right: 16px;
            width: auto;
        }

        .code-overview-panel {
            top: 70px;
            max-height: 320px;
        }

        .code-note-panel {
            top: 410px;
            max-height: 240px;
        }

        .code-note-editor-grid,
        .code-note-meta-grid {
            grid-template-columns: minmax(0, 1fr);
        }

        .code-structure-panel {
            top: 500px;
            max-height: calc(100vh - 530px);
        }

        .insight-rail {
            top: auto;
            bottom: 16px;
            height: 220px;
        }

        .execution-inspector-panel {
            top: 72px;
            bottom: 72px;
        }

        .insight-rail-body {
            grid-auto-columns: minmax(240px, 82vw);
        }

        .execution-role-quickbar {
            top: 14px;
            gap: 6px;
            max-width: calc(100vw - 32px);
        }

        .execution-role-quick-btn {
            height: 28px;
            padding: 0 8px;
            font-size: 10px;
        }

        .execution-agent-node {
            width: 160px;
            height: 160px;
        }

        .execution-goal-chip {
            max-width: 152px;
            font-size: 9px;
            top: -31px;
        }

        .execution-agent-next-step {
            width: 196px;
            top: calc(100% + 10px);
            padding: 8px 10px;
            border-radius: 16px;
        }

        .execution-agent-next-step-btn {
            min-height: 30px;
            font-size: 11px;
            padding: 0 12px;
        }

        .execution-agent-next-step-pending {
            min-height: 30px;
            font-size: 10px;
        }

        .execution-agent-next-step-summary,
        .execution-agent-next-step-auto {
            font-size: 10px;
        }

        .execution-agent-title {
            font-size: 12px;
        }

        .execution-agent-role {
            font-size: 8.5px;
            max-width: 132px;
        }

        .execution-agent-state {
            font-size: 10px;
        }

        .execution-agent-console {
            max-width: 136px;
            gap: 5px;
            margin-top: 3px;
            padding: 7px 8px;
            border-radius: 14px;
        }

        .execution-agent-console-progress-label {
            font-size: 8.5px;
        }

        .execution-agent-console-metric {
            min-height: 16px;
            padding: 0 6px;
            font-size: 8px;
        }

        .execution-agent-console-line {
            font-size: 8px;
        }

        .execution-agent-scope-rail {
            width: 200px;
        }

        .execution-agent-scope-card,
        .execution-agent-scope-chip {
            padding: 4px 8px;
        }

        .execution-agent-scope-text {
            font-size: 10px;
            line-height: 1.3;
        }

        .execution-agent-doc-rail {
            width: 272px;
        }

        .execution-agent-doc-card {
            max-height: 200px;
            padding: 8px 10px;
        }

        .exec-tool-btn {
            min-width: 62px;
            font-size: 10px;
            height: 26px;
        }
    }
</style>");
    }
}
