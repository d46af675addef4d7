/*
 * Renders the settings dialog as a hand-built render tree: a side list of tabs plus one content
 * pane for general, language, connection, task, agent, system or about settings. Edits go into
 * private working copies of the general, agent, AI and system settings. These copies are re-read
 * from MindMapStateService each time the dialog goes from closed to open. Save validates the Task
 * routing, persists each settings group through the state service, pushes the values into the
 * JavaScript canvases, hands a copy to the parent and closes. While the dialog is open it
 * registers a JavaScript outside-click handler holding a DotNetObjectReference to itself, so a
 * pointer press outside the surface calls back into CloseFromOutsidePointer. Every close path, and
 * disposal, removes that handler again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZalvoTo.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Components
{
    /// <summary>
    /// Implements IAsyncDisposable because disposal has to unhook the language event, remove the
    /// JavaScript outside-click handler and release the object reference that JavaScript calls back
    /// through.
    /// </summary>
    public class AiSettingsDialog : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// When false, BuildRenderTree emits nothing. A change from false to true makes
        /// OnParametersSet reload the working copies.
        /// </summary>
        [Parameter] public bool IsOpen { get; set; }
        /// <summary>
        /// The dialog never sets IsOpen itself; every close path ends by raising this callback
        /// after the outside-click handler is removed.
        /// </summary>
        [Parameter] public EventCallback OnClose { get; set; }
        /// <summary>
        /// Receives a fresh clone each time, so whatever the parent does with it cannot alter the
        /// dialog's working copy.
        /// </summary>
        [Parameter] public EventCallback<ZalvoTo.Shared.Models.GeneralSettings> OnGeneralSettingsChanged { get; set; }
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private AppLanguageService LanguageService { get; set; } = null!;
        [Inject] private ExecutionViewStateService ExecutionViewState { get; set; } = null!;
        [Inject] private MindMapStateService StateService { get; set; } = null!;

        /// <summary>
        /// Key of the visible tab. A value that matches none of the known keys falls through to the
        /// About content and the About title.
        /// </summary>
        private string _activeTab = "general";
        /// <summary>
        /// IsOpen as seen on the previous parameter set, used to detect the closed-to-open edge.
        /// </summary>
        private bool _wasOpen;
        /// <summary>
        /// True while a JavaScript outside-click handler is registered. It stops double
        /// registration and makes unregistering a no-op when nothing is registered.
        /// </summary>
        private bool _outsideCloseRegistered;
        /// <summary>
        /// Captured during a render with IsOpen true and handed to JavaScript as the key for both
        /// registering and unregistering the outside-click handler.
        /// </summary>
        private Microsoft.AspNetCore.Components.ElementReference _rootElement;
        /// <summary>
        /// Created on the first render and disposed in DisposeAsync; registration waits until it
        /// exists.
        /// </summary>
        private DotNetObjectReference<AiSettingsDialog>? _selfRef;
        /// <summary>
        /// Working copy of the AI settings, rebuilt by SyncEditableSettingsFromState and persisted
        /// only by SaveAndClose.
        /// </summary>
        private ZalvoTo.Shared.Models.AiSettings _aiSettings = new ZalvoTo.Shared.Models.AiSettings();
        /// <summary>
        /// Working copy the general-tab controls write into directly. Nothing reaches the state
        /// service until save, except the wheel/zoom toggle.
        /// </summary>
        private ZalvoTo.Shared.Models.GeneralSettings _generalSettings = new ZalvoTo.Shared.Models.GeneralSettings();
        private ZalvoTo.Shared.Models.AgentSettings _agentSettings = new ZalvoTo.Shared.Models.AgentSettings();
        private ZalvoTo.Shared.Models.SystemSettings _systemSettings = new ZalvoTo.Shared.Models.SystemSettings();
        /// <summary>
        /// Message shown at the top of the Task tab. It is cleared at the start of every save
        /// attempt and set when validation or AI-settings persistence fails.
        /// </summary>
        private string? _taskSettingsError;

        /// <summary>
        /// Each option list is rebuilt on every read so its labels follow the current language. The
        /// first tuple item is the stored value and the second is the shown label; here the stored
        /// "default" is labelled as the line grid.
        /// </summary>
        private List<(string value, string label)> GridTypeOptions => new()
        {
            ("dot", T("settings.general.gridType.option.dot")),
            ("default", T("settings.general.gridType.option.line")),
        };
        private List<(string value, string label)> CursorModeOptions => new()
        {
            ("center", T("settings.general.cursorPosition.option.screenCenter")),
            ("lastNode", T("settings.general.cursorPosition.option.lastNode")),
        };
        private List<(string value, string label)> CursorDirectionOptions => new()
        {
            ("horizontal", T("settings.general.cursorDirection.option.horizontal")),
            ("vertical", T("settings.general.cursorDirection.option.vertical")),
        };
        private List<(string value, string label)> CameraTraceModeOptions => new()
        {
            ("none", T("settings.general.cameraTrace.option.none")),
            ("cursor", T("settings.general.cameraTrace.option.cursor")),
        };
        private List<(string value, string label)> ImageSizeOptions => new()
        {
            ("default", T("settings.general.imageLoadSize.option.default")),
            ("original", T("settings.general.imageLoadSize.option.original")),
        };
        /// <summary>
        /// Stored value strings are case-sensitive as written here and are copied into
        /// SystemSettings.ExecutionMode unchanged.
        /// </summary>
        private List<(string value, string label)> ExecutionModeOptions => new()
        {
            ("Concept", T("settings.system.executionMode.option.concept")),
            ("PureLLM", T("settings.system.executionMode.option.pureLlm")),
        };
        /// <summary>
        /// These strings are turned into the queue-mode enum by ParseQueueMode on save,
        /// case-insensitively; a string that fails to parse becomes Append.
        /// </summary>
        private List<(string value, string label)> DirectInstructionQueueModeOptions => new()
        {
            ("Append", T("settings.agent.directInstructionQueue.option.append")),
            ("Next", T("settings.agent.directInstructionQueue.option.next")),
            ("ReplacePending", T("settings.agent.directInstructionQueue.option.replacePending")),
        };

        /// <summary>
        /// Uses fixed sequence numbers so the renderer can diff across renders. The tab buttons and
        /// the single content branch are chosen from _activeTab on each render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Rendering nothing while closed also means _rootElement is not recaptured until the
            // dialog opens again.
            if (!IsOpen)
            {
                return;
            }

            // Highlights the active tab with a dark left border and white background; the others
            // get a transparent border so their width stays the same.
            string TabClass(string tab) =>
                "w-full flex items-center gap-2.5 px-4 py-2.5 text-[13px] transition-colors text-left "
                + (_activeTab == tab
                    ? "text-gray-900 font-medium bg-white border-l-2 border-gray-900"
                    : "text-gray-500 hover:text-gray-700 hover:bg-gray-100/50 border-l-2 border-transparent");

            // The full-screen layer ignores pointer events so the canvas underneath stays usable;
            // only the panel opened below switches them back on.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "fixed inset-0 z-[2001] pointer-events-none");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "fixed left-[56px] right-0 flex justify-center px-4 pointer-events-none");
            builder.AddAttribute(4, "style", "bottom: 140px;");
            builder.OpenElement(5, "div");
            // Marks the panel so canvas hotkeys are disabled while focus or events are inside it.
            builder.AddAttribute(6, "data-disable-mindcanvas-hotkeys", "true");
            // This attribute is matched by the surfaceSelector passed to
            // registerSurfaceOutsideClickClose, so presses on this element do not count as outside
            // clicks.
            builder.AddAttribute(7, "data-ai-settings-dialog-surface", "true");
            builder.AddAttribute(8, "class", "bg-white w-full max-w-3xl rounded-xl flex overflow-hidden pointer-events-auto border border-gray-200 shadow-xl");
            // Stops click, mousedown and pointerdown from bubbling past the panel, so interaction
            // inside the dialog does not reach handlers on elements behind it.
            builder.AddEventStopPropagationAttribute(9, "onclick", true);
            builder.AddEventStopPropagationAttribute(10, "onmousedown", true);
            builder.AddEventStopPropagationAttribute(11, "onpointerdown", true);
            builder.AddAttribute(12, "style", "height: 520px;");
            // Keeps _rootElement pointing at the live panel element for the JavaScript register
            // and unregister calls.
            builder.AddElementReferenceCapture(13, element => _rootElement = element);

            builder.OpenElement(14, "aside");
            builder.AddAttribute(15, "class", "w-44 border-r border-gray-100 flex flex-col shrink-0 bg-gray-50/50");
            builder.OpenElement(16, "nav");
            builder.AddAttribute(17, "class", "flex-1 py-2");

            builder.OpenElement(18, "button");
            // Tab buttons only change _activeTab. The EventCallback created against this component
            // triggers the re-render that swaps the content pane.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeTab = "general"));
            builder.AddAttribute(20, "class", TabClass("general"));
            builder.AddMarkupContent(21, "<i class=\"fa-solid fa-gear w-4 text-center text-sm\"></i> ");
            builder.AddContent(22, T("settings.tab.general"));
            builder.CloseElement();

            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeTab = "language"));
            builder.AddAttribute(26, "class", TabClass("language"));
            builder.AddMarkupContent(27, "<i class=\"fa-solid fa-globe w-4 text-center text-sm\"></i> ");
            builder.AddContent(28, T("settings.tab.language"));
            builder.CloseElement();

            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeTab = "connection"));
            builder.AddAttribute(32, "class", TabClass("connection"));
            builder.AddMarkupContent(33, "<i class=\"fa-solid fa-plug w-4 text-center text-sm\"></i> ");
            builder.AddContent(34, T("settings.tab.connection"));
            builder.CloseElement();

            // The Task tab uses the literal label "Task" rather than a translation key, matching
            // the "task" arm of GetSettingsTabLabel.
            builder.OpenElement(36, "button");
            builder.AddAttribute(37, "type", "button");
            builder.AddAttribute(38, "data-settings-task-tab", "true");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeTab = "task"));
            builder.AddAttribute(40, "class", TabClass("task"));
            builder.AddMarkupContent(41, "<i class=\"fa-solid fa-diagram-project w-4 text-center text-sm\"></i> Task");
            builder.CloseElement();

            // The agent and system tab buttons are left out when CodexOnly is set.
            if (!ZalvoTo.Shared.Models.VelleLinReleasePolicy.CodexOnly)
            {
                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeTab = "agent"));
                builder.AddAttribute(44, "class", TabClass("agent"));
                builder.AddMarkupContent(45, "<i class=\"fa-solid fa-users-gear w-4 text-center text-sm\"></i> ");
                builder.AddContent(46, T("settings.tab.agent"));
                builder.CloseElement();

                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeTab = "system"));
                builder.AddAttribute(49, "class", TabClass("system"));
                builder.AddMarkupContent(50, "<i class=\"fa-solid fa-server w-4 text-center text-sm\"></i> ");
                builder.AddContent(51, T("settings.tab.system"));
                builder.CloseElement();
            }

            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _activeTab = "about"));
            builder.AddAttribute(54, "class", TabClass("about"));
            builder.AddMarkupContent(55, "<i class=\"fa-solid fa-circle-info w-4 text-center text-sm\"></i> ");
            builder.AddContent(56, T("settings.tab.about"));
            builder.CloseElement();

            // Closes the nav and then the aside opened at sequence 14 and 16.
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(58, "main");
            builder.AddAttribute(59, "class", "flex-1 flex flex-col bg-white min-w-0");

            builder.OpenElement(60, "header");
            builder.AddAttribute(61, "class", "h-12 border-b border-gray-100 flex items-center justify-between px-6 shrink-0");
            builder.OpenElement(62, "h3");
            builder.AddAttribute(63, "class", "text-[15px] font-semibold text-gray-900");
            // The header title follows the active tab through the same key-to-label mapping as the
            // side buttons.
            builder.AddContent(64, GetSettingsTabLabel(_activeTab));
            builder.CloseElement();
            builder.OpenElement(66, "button");
            // The X button closes without saving, so edits in the working copies are dropped and
            // reloaded from state on the next open.
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(68, "aria-label", T("settings.close"));
            builder.AddAttribute(69, "class", "w-7 h-7 rounded-md flex items-center justify-center text-gray-400 hover:bg-gray-100 hover:text-gray-600 transition-colors");
            builder.AddMarkupContent(70, "<i class=\"fa-solid fa-xmark\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "flex-1 overflow-y-auto px-6 py-5 custom-scrollbar");
            // Each general setting is a SettingRow whose ChildContent fragment reads the working
            // copy when it renders, so it always shows the current in-dialog value.
            if (_activeTab == "general")
            {
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "space-y-1");

                builder.OpenComponent<SettingRow>(76);
                builder.AddComponentParameter(77, "Label", T("settings.general.gridSnap.label"));
                builder.AddComponentParameter(78, "Description", T("settings.general.gridSnap.desc"));
                builder.AddAttribute(79, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<SettingToggle>(80);
                    child.AddComponentParameter(81, "Value", _generalSettings.GridSnapEnabled);
                    // ValueChanged writes straight into _generalSettings; the value is only
                    // persisted and applied to the canvas when Save is pressed.
                    child.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _generalSettings.GridSnapEnabled = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<SettingRow>(84);
                builder.AddComponentParameter(85, "Label", T("settings.general.gridType.label"));
                builder.AddComponentParameter(86, "Description", T("settings.general.gridType.desc"));
                builder.AddAttribute(87, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<SettingSelect>(88);
                    child.AddComponentParameter(89, "Options", GridTypeOptions);
                    child.AddComponentParameter(90, "Value", _generalSettings.GridType);
                    child.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _generalSettings.GridType = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();

                builder.AddMarkupContent(92, "<div class=\"border-t border-gray-100 my-1\"></div>");

                builder.OpenComponent<SettingRow>(93);
                builder.AddComponentParameter(94, "Label", T("settings.general.cursorPosition.label"));
                builder.AddComponentParameter(95, "Description", T("settings.general.cursorPosition.desc"));
                builder.AddAttribute(96, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<SettingSelect>(97);
                    child.AddComponentParameter(98, "Options", CursorModeOptions);
                    child.AddComponentParameter(99, "Value", _generalSettings.CursorMode);
                    child.AddComponentParameter(100, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _generalSettings.CursorMode = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<SettingRow>(102);
                builder.AddComponentParameter(103, "Label", T("settings.general.cursorDirection.label"));
                builder.AddComponentParameter(104, "Description", T("settings.general.cursorDirection.desc"));
                builder.AddAttribute(105, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<SettingSelect>(106);
                    child.AddComponentParameter(107, "Options", CursorDirectionOptions);
                    child.AddComponentParameter(108, "Value", _generalSettings.CursorDirection);
                    child.AddComponentParameter(109, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _generalSettings.CursorDirection = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<SettingRow>(111);
                builder.AddComponentParameter(112, "Label", T("settings.general.cameraTrace.label"));
                builder.AddComponentParameter(113, "Description", T("settings.general.cameraTrace.desc"));
                builder.AddAttribute(114, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<SettingSelect>(115);
                    child.AddComponentParameter(116, "Options", CameraTraceModeOptions);
                    child.AddComponentParameter(117, "Value", _generalSettings.CameraTraceMode);
                    child.AddComponentParameter(118, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _generalSettings.CameraTraceMode = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();

                builder.AddMarkupContent(119, "<div class=\"border-t border-gray-100 my-1\"></div>");

                builder.OpenComponent<SettingRow>(120);
                builder.AddComponentParameter(121, "Label", T("settings.general.imageLoadSize.label"));
                builder.AddComponentParameter(122, "Description", T("settings.general.imageLoadSize.desc"));
                builder.AddAttribute(123, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<SettingSelect>(124);
                    child.AddComponentParameter(125, "Options", ImageSizeOptions);
                    child.AddComponentParameter(126, "Value", _generalSettings.ImageLoadSize);
                    child.AddComponentParameter(127, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _generalSettings.ImageLoadSize = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<SettingRow>(129);
                builder.AddComponentParameter(130, "Label", T("settings.general.aiNodeDefaultWidth.label"));
                builder.AddComponentParameter(131, "Description", T("settings.general.aiNodeDefaultWidth.desc"));
                builder.AddAttribute(132, "ChildContent", (RenderFragment)(child =>
                {
                    // The 200 to 1200 range and the placeholder are passed to SettingNumber; the
                    // placeholder 400 matches the width CloneGeneralSettings uses when no settings
                    // exist.
                    child.OpenComponent<SettingNumber>(133);
                    child.AddComponentParameter(134, "Min", 200);
                    child.AddComponentParameter(135, "Max", 1200);
                    child.AddComponentParameter(136, "Placeholder", "400");
                    child.AddComponentParameter(137, "Value", _generalSettings.AiNodeDefaultWidth);
                    child.AddComponentParameter(138, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _generalSettings.AiNodeDefaultWidth = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<SettingRow>(140);
                builder.AddComponentParameter(141, "Label", T("settings.general.aiNodeDefaultHeight.label"));
                builder.AddComponentParameter(142, "Description", T("settings.general.aiNodeDefaultHeight.desc"));
                builder.AddAttribute(143, "ChildContent", (RenderFragment)(child =>
                {
                    // The placeholder 200 matches the default height in CloneGeneralSettings; the
                    // range passed here is 100 to 2000.
                    child.OpenComponent<SettingNumber>(144);
                    child.AddComponentParameter(145, "Min", 100);
                    child.AddComponentParameter(146, "Max", 2000);
                    child.AddComponentParameter(147, "Placeholder", "200");
                    child.AddComponentParameter(148, "Value", _generalSettings.AiNodeDefaultHeight);
                    child.AddComponentParameter(149, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _generalSettings.AiNodeDefaultHeight = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<SettingRow>(151);
                builder.AddComponentParameter(152, "Label", T("settings.general.showFullAiResponse.label"));
                builder.AddComponentParameter(153, "Description", T("settings.general.showFullAiResponse.desc"));
                builder.AddAttribute(154, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<SettingToggle>(155);
                    child.AddComponentParameter(156, "Value", _generalSettings.ShowFullAiResponse);
                    child.AddComponentParameter(157, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _generalSettings.ShowFullAiResponse = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();

                builder.AddMarkupContent(158, "<div class=\"border-t border-gray-100 my-1\"></div>");

                builder.OpenComponent<SettingRow>(159);
                builder.AddComponentParameter(160, "Label", T("settings.general.minimap.label"));
                builder.AddComponentParameter(161, "Description", T("settings.general.minimap.desc"));
                builder.AddAttribute(162, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<SettingToggle>(163);
                    child.AddComponentParameter(164, "Value", _generalSettings.MinimapEnabled);
                    child.AddComponentParameter(165, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _generalSettings.MinimapEnabled = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<SettingRow>(167);
                builder.AddComponentParameter(168, "Label", T("settings.general.mouseWheelMode.label"));
                builder.AddComponentParameter(169, "Description", T("settings.general.mouseWheelMode.desc"));
                builder.AddAttribute(170, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<SettingToggle>(171);
                    child.AddComponentParameter(172, "Value", _generalSettings.SwapWheelZoomControls);
                    // Unlike the other rows, this toggle goes through
                    // OnSwapWheelZoomControlsChangedAsync, which persists and applies the change
                    // immediately instead of waiting for Save.
                    child.AddComponentParameter(173, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnSwapWheelZoomControlsChangedAsync));
                    child.CloseComponent();
                }));
                builder.CloseComponent();

                // Static note below the wheel toggle with a translated title and description; it
                // holds no setting.
                builder.OpenElement(175, "div");
                builder.AddAttribute(176, "class", "rounded-lg border border-slate-200 bg-slate-50 px-3 py-2 text-[11px] leading-relaxed text-slate-500");
                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "class", "font-medium text-slate-700");
                builder.AddContent(179, T("settings.general.trackpad.title"));
                builder.CloseElement();
                builder.OpenElement(181, "div");
                builder.AddContent(182, T("settings.general.trackpad.desc"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            else if (_activeTab == "language")
            {
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "space-y-4");
                builder.OpenElement(185, "div");
                builder.OpenElement(186, "div");
                builder.AddAttribute(187, "class", "text-[13px] font-medium text-gray-700");
                builder.AddContent(188, T("settings.language.appLanguage.label"));
                builder.CloseElement();
                builder.OpenElement(190, "div");
                builder.AddAttribute(191, "class", "mt-1 text-[12px] text-gray-500");
                builder.AddContent(192, T("settings.language.appLanguage.desc"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(194, "div");
                builder.AddAttribute(195, "class", "grid grid-cols-1 gap-2 sm:grid-cols-3");
                // One button per language option. All iterations share the same sequence numbers,
                // so SetKey on the option code lets the diff match buttons by language rather than
                // by position.
                foreach (var option in LanguageService.Options)
                {
                    // Compares codes case-insensitively, so an option code and the current code in
                    // different cases still mark the button as selected.
                    var isSelected = string.Equals(option.Code, LanguageService.CurrentCode, StringComparison.OrdinalIgnoreCase);
                    builder.OpenElement(196, "button");
                    builder.AddAttribute(197, "type", "button");
                    // The lambda captures this iteration's option, since a foreach variable is
                    // scoped per iteration. Clicking changes the language at once, without waiting
                    // for Save.
                    builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLanguageFromSettingsAsync(option.Code)));
                    builder.AddAttribute(199, "class", "rounded-lg border px-3 py-3 text-left transition "
                        + (isSelected
                            ? "border-blue-500 bg-blue-50 text-blue-700 shadow-sm"
                            : "border-slate-200 bg-white text-slate-600 hover:border-blue-200 hover:bg-blue-50"));
                    // aria-pressed mirrors the selected state for assistive technology, alongside
                    // the blue styling and the check icon.
                    builder.AddAttribute(200, "aria-pressed", isSelected ? "true" : "false");
                    builder.SetKey(option.Code);
                    builder.OpenElement(201, "span");
                    builder.AddAttribute(202, "class", "flex items-center justify-between gap-2");
                    builder.OpenElement(203, "span");
                    builder.AddAttribute(204, "class", "text-[13px] font-semibold");
                    builder.AddContent(205, option.NativeLabel);
                    builder.CloseElement();
                    if (isSelected)
                    {
                        builder.AddMarkupContent(206, "<i class=\"fa-solid fa-check text-[11px]\"></i>");
                    }
                    builder.CloseElement();
                    builder.OpenElement(208, "span");
                    builder.AddAttribute(209, "class", "mt-1 block text-[11px] text-slate-500");
                    builder.AddContent(210, GetLanguageOptionDescription(option));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_activeTab == "connection")
            {
                // When provider selection is disabled, the tab shows CodexLaunchConnection with no
                // parameters. Otherwise it shows VelleLinConnection bound to the working AI
                // settings.
                if (!ZalvoTo.Shared.Models.VelleLinReleasePolicy.ConnectionProviderSelectionEnabled)
                {
                    builder.OpenComponent<CodexLaunchConnection>(211);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<VelleLinConnection>(212);
                    builder.AddComponentParameter(213, "Settings", _aiSettings);
                    builder.CloseComponent();
                }
            }
            else if (_activeTab == "task")
            {
                // The error from the last failed save is shown above the Task panel with role
                // alert; SaveAndClose switches to this tab so the message is visible.
                if (_taskSettingsError != null)
                {
                    builder.OpenElement(214, "p");
                    builder.AddAttribute(215, "role", "alert");
                    builder.AddAttribute(216, "data-task-settings-error", "true");
                    builder.AddAttribute(217, "class", "mb-3 text-sm text-red-700");
                    builder.AddContent(218, _taskSettingsError);
                    builder.CloseElement();
                }
                // The panel receives the working AI settings, whose TaskAi is what SaveAndClose
                // validates before persisting.
                builder.OpenComponent<TaskAiSettingsPanel>(219);
                builder.AddComponentParameter(220, "Settings", _aiSettings);
                builder.CloseComponent();
            }
            else if (_activeTab == "system")
            {
                builder.OpenElement(221, "div");
                builder.AddAttribute(222, "class", "space-y-5");
                builder.OpenElement(223, "div");
                builder.AddAttribute(224, "class", "text-[12px] text-gray-500");
                builder.AddContent(225, T("settings.system.execution.desc"));
                builder.CloseElement();

                builder.OpenComponent<SettingRow>(227);
                builder.AddComponentParameter(228, "Label", T("settings.system.executionMode.label"));
                builder.AddComponentParameter(229, "Description", T("settings.system.executionMode.desc"));
                builder.AddAttribute(230, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<SettingSelect>(231);
                    child.AddComponentParameter(232, "Options", ExecutionModeOptions);
                    // Only ExecutionMode is edited here; SyncEditableSettingsFromState copies just
                    // that field into _systemSettings.
                    child.AddComponentParameter(233, "Value", _systemSettings.ExecutionMode);
                    child.AddComponentParameter(234, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _systemSettings.ExecutionMode = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (_activeTab == "agent")
            {
                builder.OpenElement(235, "div");
                builder.AddAttribute(236, "class", "space-y-5");
                builder.OpenElement(237, "div");
                builder.AddAttribute(238, "class", "text-[12px] text-gray-500");
                builder.AddContent(239, T("settings.agent.directInstruction.desc"));
                builder.CloseElement();

                builder.OpenComponent<SettingRow>(241);
                builder.AddComponentParameter(242, "Label", T("settings.agent.directInstructionQueue.label"));
                builder.AddComponentParameter(243, "Description", T("settings.agent.directInstructionQueue.desc"));
                builder.AddAttribute(244, "ChildContent", (RenderFragment)(child =>
                {
                    child.OpenComponent<SettingSelect>(245);
                    child.AddComponentParameter(246, "Options", DirectInstructionQueueModeOptions);
                    // Holds the raw string; ParseQueueMode converts it when saving.
                    child.AddComponentParameter(247, "Value", _agentSettings.DirectInstructionQueueMode);
                    child.AddComponentParameter(248, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _agentSettings.DirectInstructionQueueMode = value));
                    child.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                // About content, also shown for any _activeTab value not matched above.
                builder.OpenElement(249, "div");
                builder.AddAttribute(250, "class", "text-center py-8");
                builder.AddMarkupContent(251, "<div class=\"w-14 h-14 bg-gray-900 rounded-xl mx-auto flex items-center justify-center text-white text-xl mb-4\"><i class=\"fa-solid fa-brain\"></i></div>");
                builder.OpenElement(252, "h4");
                builder.AddAttribute(253, "class", "text-gray-900 font-semibold text-base");
                builder.AddContent(254, T("settings.about.title"));
                builder.CloseElement();
                builder.OpenElement(256, "p");
                builder.AddAttribute(257, "class", "text-gray-500 text-[13px] mt-1");
                builder.AddContent(258, T("settings.about.subtitle"));
                builder.CloseElement();
                builder.OpenElement(260, "p");
                builder.AddAttribute(261, "class", "text-gray-400 text-[12px] mt-6");
                builder.AddContent(262, T("settings.about.version"));
                builder.CloseElement();
                builder.CloseElement();
            }
            // Closes the scrolling content container opened at sequence 72.
            builder.CloseElement();

            builder.OpenElement(264, "footer");
            builder.AddAttribute(265, "class", "h-14 border-t border-gray-100 flex items-center justify-end px-6 shrink-0 bg-gray-50/50");
            builder.OpenElement(266, "button");
            // Save is the only path that persists the full set of working copies.
            builder.AddAttribute(267, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAndClose));
            builder.AddAttribute(268, "class", "px-4 py-2 text-[13px] font-medium text-white bg-gray-900 rounded-lg hover:bg-gray-800 transition-colors");
            builder.AddContent(269, T("settings.save"));
            builder.CloseElement();
            builder.CloseElement();

            // Closes, in order, main, the panel, the positioning wrapper and the full-screen
            // layer.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Subscribes to language changes so open or closed instances re-render with new labels,
        /// and fills the working copies once before the first render.
        /// </summary>
        protected override Task OnInitializedAsync()
        {
            LanguageService.Changed += OnLanguageChanged;
            SyncEditableSettingsFromState();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reloads only on the closed-to-open edge. For example false then true reloads, while true
        /// then true keeps the user's unsaved edits through parent re-renders.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (IsOpen && !_wasOpen)
            {
                SyncEditableSettingsFromState();
            }

            _wasOpen = IsOpen;
        }

        /// <summary>
        /// Registration waits for after-render because the JavaScript call needs the captured
        /// _rootElement and a live object reference.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // Created on the first render whether or not the dialog is open, so a dialog that
                // opens later can still register.
                _selfRef = DotNetObjectReference.Create(this);
            }

            // Because this render ran with IsOpen true, the panel element was rendered and
            // _rootElement holds it.
            if (IsOpen && !_outsideCloseRegistered && _selfRef != null)
            {
                await JS.InvokeVoidAsync(
                    "registerSurfaceOutsideClickClose",
                    _rootElement,
                    _selfRef,
                    new
                    {
                        toggleSelector = "[data-ai-settings-toggle='true']",
                        surfaceSelector = "[data-ai-settings-dialog-surface='true']"
                    });
                // Set only after the JavaScript call returns. If the call throws, the flag stays
                // false and the next render with IsOpen true tries again.
                _outsideCloseRegistered = true;
            }
            else if (!IsOpen && _outsideCloseRegistered)
            {
                // Covers the parent setting IsOpen to false directly, without going through Close
                // or SaveAndClose.
                await UnregisterOutsideCloseAsync();
            }
        }

        /// <summary>
        /// Lets the language service apply and store the new code, then re-renders so the selected
        /// button and all labels update.
        /// </summary>
        private async Task SetLanguageFromSettingsAsync(string? code)
        {
            await LanguageService.SetLanguageAsync(code);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Every visible string goes through the language service, so its current language decides
        /// the text.
        /// </summary>
        private string T(string key) => LanguageService.T(key);

        /// <summary>
        /// Maps a tab key to its header title; "task" is a literal and any unknown key gets the
        /// About title.
        /// </summary>
        private string GetSettingsTabLabel(string tab) => tab switch
        {
            "general" => T("settings.tab.general"),
            "language" => T("settings.tab.language"),
            "connection" => T("settings.tab.connection"),
            "task" => "Task",
            "agent" => T("settings.tab.agent"),
            "system" => T("settings.tab.system"),
            _ => T("settings.tab.about"),
        };

        /// <summary>
        /// Builds the per-language description key and falls back to the option's EnglishName when
        /// no translation exists.
        /// </summary>
        private string GetLanguageOptionDescription(AppLanguageOption option)
        {
            if (option.IsAuto)
            {
                return T("settings.language.option.auto.desc");
            }

            var key = "settings.language.option." + option.Code + ".desc";
            var translated = T(key);
            // A lookup that returns the key text unchanged is treated as missing. For a code "xx",
            // if T returns "settings.language.option.xx.desc" itself, EnglishName is shown
            // instead.
            return string.Equals(translated, key, StringComparison.Ordinal)
                ? option.EnglishName
                : translated;
        }

        /// <summary>
        /// The Changed event may fire outside the renderer's synchronization context, so the
        /// re-render is marshalled through InvokeAsync. The returned task is discarded.
        /// </summary>
        private void OnLanguageChanged()
        {
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Order matters: validate Task routing, persist AI settings, then system, general and
        /// agent settings. After that it updates the live queue mode, pushes to JavaScript,
        /// notifies the parent and finally closes. A failure in the first two steps keeps the
        /// dialog open.
        /// </summary>
        private async Task SaveAndClose()
        {
            _taskSettingsError = null;
            try
            {
                // Task routing is validated only when the provider is OpenAiCodex; other providers
                // skip straight to persisting.
                if (_aiSettings.Provider == ZalvoTo.Shared.Models.AiProvider.OpenAiCodex)
                    ZalvoTo.Shared.Models.TaskAiRouting.Validate(_aiSettings.TaskAi);
            }
            catch (InvalidOperationException)
            {
                // A validation failure switches to the Task tab and shows a Korean or English
                // message depending on the current language code. It returns before anything is
                // persisted.
                _activeTab = "task";
                _taskSettingsError = LanguageService.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase)
                    ? "각 Task 역할의 모델과 생각 깊이를 선택해주세요. 설정은 아직 저장하지 않았습니다."
                    : "Choose a model and reasoning level for each Task role. Settings have not been saved.";
                return;
            }
            // Only InvalidOperationException and JSException are caught here. Any other exception
            // propagates out of the click handler, and the dialog stays open.
            try { await StateService.PersistAiSettingsAsync(_aiSettings); }
            catch (Exception exception) when (
                exception is InvalidOperationException or JSException)
            {
                // On a persistence failure the dialog also switches to the Task tab and returns
                // without closing, so the user can press Save again.
                _activeTab = "task";
                _taskSettingsError = LanguageService.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase)
                    ? "현재 창에는 설정이 적용됐지만 다음 실행을 위한 보관에 실패했습니다. 창을 닫지 않았으니 다시 저장해주세요."
                    : "Settings are applied in this window, but could not be retained for the next launch. This window remains open; please save again.";
                return;
            }
            // These three persists are not wrapped. If one throws, the AI settings are already
            // stored, the later steps are skipped and the dialog stays open.
            await StateService.PersistSystemSettingsAsync(_systemSettings);
            await StateService.PersistGeneralSettingsAsync(_generalSettings);
            await StateService.PersistAgentSettingsAsync(_agentSettings);
            // Pushes the agent queue mode into the live execution view state so it takes effect
            // without a reload; an unparseable string becomes Append.
            ExecutionViewState.SetDirectInstructionQueueMode(ParseQueueMode(_agentSettings.DirectInstructionQueueMode));
            // All three JavaScript calls share one try block. If mindCanvas.applySettings throws,
            // the plan and code agent calls are skipped, and the exception is ignored so saving
            // still finishes.
            try
            {
                await JS.InvokeVoidAsync("mindCanvas.applySettings", new
                {
                    gridSnap = _generalSettings.GridSnapEnabled,
                    gridType = _generalSettings.GridType,
                    cameraTraceMode = _generalSettings.CameraTraceMode,
                    aiNodeDefaultWidth = _generalSettings.AiNodeDefaultWidth,
                    aiNodeDefaultHeight = _generalSettings.AiNodeDefaultHeight,
                    showFullAiResponse = _generalSettings.ShowFullAiResponse,
                    cursorDirection = _generalSettings.CursorDirection,
                    swapWheelZoomControls = _generalSettings.SwapWheelZoomControls
                });
                await JS.InvokeVoidAsync("planAgent.applySettings", new
                {
                    gridType = _generalSettings.GridType
                });
                await JS.InvokeVoidAsync("codeAgent.applySettings", new
                {
                    gridType = _generalSettings.GridType
                });
            }
            catch
            {
            }
            // The parent receives a clone, so later edits in a reopened dialog cannot change the
            // object it holds.
            await OnGeneralSettingsChanged.InvokeAsync(CloneGeneralSettings(_generalSettings));
            // Removes the outside-click handler before raising OnClose so JavaScript stops calling
            // back into a dialog that is closing.
            await UnregisterOutsideCloseAsync();
            await OnClose.InvokeAsync();
        }

        /// <summary>
        /// Applies the wheel/zoom swap at once: updates the working copy, stores it through the
        /// state service, pushes it to the canvas and notifies the parent. The change therefore
        /// survives closing without Save.
        /// </summary>
        private async Task OnSwapWheelZoomControlsChangedAsync(bool enabled)
        {
            _generalSettings.SwapWheelZoomControls = enabled;
            await StateService.SetSwapWheelZoomControlsAsync(enabled);
            try
            {
                // Sends only the swap flag to the canvas; a JavaScript failure is ignored so the
                // parent is still notified.
                await JS.InvokeVoidAsync("mindCanvas.applySettings", new { swapWheelZoomControls = enabled });
            }
            catch
            {
            }
            await OnGeneralSettingsChanged.InvokeAsync(CloneGeneralSettings(_generalSettings));
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Closes without persisting. The working copies keep their edits until the next
        /// closed-to-open edge reloads them from state.
        /// </summary>
        private async Task Close()
        {
            await UnregisterOutsideCloseAsync();
            await OnClose.InvokeAsync();
        }

        /// <summary>
        /// Called from JavaScript through _selfRef when a pointer press lands outside the surface
        /// and outside any element matching the toggle selector.
        /// </summary>
        [JSInvokable]
        public async Task CloseFromOutsidePointer()
        {
            // A callback that arrives after the dialog has already closed is ignored, so OnClose
            // is not raised twice.
            if (!IsOpen)
            {
                return;
            }

            await Close();
        }

        /// <summary>
        /// Does nothing when no handler is registered. A JavaScript failure is ignored, and the
        /// flag is cleared either way so a later open can register again.
        /// </summary>
        private async Task UnregisterOutsideCloseAsync()
        {
            if (!_outsideCloseRegistered)
            {
                return;
            }

            try
            {
                await JS.InvokeVoidAsync("unregisterSurfaceOutsideClickClose", _rootElement);
            }
            catch
            {
            }

            _outsideCloseRegistered = false;
        }

        /// <summary>
        /// Rebuilds every working copy from the state service's current values, so edits made
        /// before a close without Save are discarded.
        /// </summary>
        private void SyncEditableSettingsFromState()
        {
            _generalSettings = CloneGeneralSettings(StateService.CurrentGeneralSettings);
            _agentSettings = CloneAgentSettings(StateService.CurrentAgentSettings);
            var source = StateService.CurrentAiSettings;
            // The AI settings are copied field by field into a new object. ForceCodexProvider
            // overrides the stored provider with OpenAiCodex, and TaskAi goes through its own Copy
            // method, with null staying null.
            _aiSettings = new ZalvoTo.Shared.Models.AiSettings
            {
                Provider = ZalvoTo.Shared.Models.VelleLinReleasePolicy.ForceCodexProvider
                    ? ZalvoTo.Shared.Models.AiProvider.OpenAiCodex
                    : source.Provider,
                OllamaEndpoint = source.OllamaEndpoint,
                OllamaModel = source.OllamaModel,
                UserApiKey = source.UserApiKey,
                ManagedCloudTextModel = source.ManagedCloudTextModel,
                ManagedCloudReasoningEffort = source.ManagedCloudReasoningEffort,
                ByokTextModel = source.ByokTextModel,
                ByokReasoningEffort = source.ByokReasoningEffort,
                CodexTextModel = source.CodexTextModel,
                CodexReasoningEffort = source.CodexReasoningEffort,
                TaskAi = source.TaskAi?.Copy(),
                GeminiTextModel = source.GeminiTextModel,
                ImageRouterApiKey = source.ImageRouterApiKey,
                ImageRouterImageModel = source.ImageRouterImageModel,
                ImageRouterVideoModel = source.ImageRouterVideoModel,
                ImageRouterImageAspectPresetId = source.ImageRouterImageAspectPresetId,
                ImageRouterVideoAspectPresetId = source.ImageRouterVideoAspectPresetId,
                CodeMasterInsightBundlesEnabled = source.CodeMasterInsightBundlesEnabled,
                CodeMasterInsightBundleTimeoutMs = source.CodeMasterInsightBundleTimeoutMs,
                CodeMasterInsightBundleRetryCount = source.CodeMasterInsightBundleRetryCount,
                CodeMasterInsightBundleRetryCountDeep = source.CodeMasterInsightBundleRetryCountDeep
            };
            // Only ExecutionMode is carried over; any other SystemSettings members take their
            // defaults.
            _systemSettings = new ZalvoTo.Shared.Models.SystemSettings
            {
                ExecutionMode = StateService.CurrentSystemSettings.ExecutionMode
            };
        }

        /// <summary>
        /// Builds a new GeneralSettings and fills gaps with defaults. A null input gives grid snap
        /// on, "dot" grid, "lastNode" cursor, "horizontal" direction, "cursor" camera trace, width
        /// 400 and height 200; a non-null object with a null string member gets that member's
        /// default.
        /// </summary>
        private static ZalvoTo.Shared.Models.GeneralSettings CloneGeneralSettings(ZalvoTo.Shared.Models.GeneralSettings? settings)
        {
            return new ZalvoTo.Shared.Models.GeneralSettings
            {
                GridSnapEnabled = settings?.GridSnapEnabled ?? true,
                GridType = settings?.GridType ?? "dot",
                CursorMode = settings?.CursorMode ?? "lastNode",
                CursorDirection = settings?.CursorDirection ?? "horizontal",
                CameraTraceMode = settings?.CameraTraceMode ?? "cursor",
                ImageLoadSize = settings?.ImageLoadSize ?? "default",
                AiNodeDefaultWidth = settings?.AiNodeDefaultWidth ?? 400,
                AiNodeDefaultHeight = settings?.AiNodeDefaultHeight ?? 200,
                ShowFullAiResponse = settings?.ShowFullAiResponse ?? false,
                MinimapEnabled = settings?.MinimapEnabled ?? false,
                SwapWheelZoomControls = settings?.SwapWheelZoomControls ?? false
            };
        }

        /// <summary>
        /// A missing, empty or whitespace-only queue mode becomes the name of the Append enum
        /// member.
        /// </summary>
        private static ZalvoTo.Shared.Models.AgentSettings CloneAgentSettings(ZalvoTo.Shared.Models.AgentSettings? settings)
        {
            return new ZalvoTo.Shared.Models.AgentSettings
            {
                DirectInstructionQueueMode = string.IsNullOrWhiteSpace(settings?.DirectInstructionQueueMode)
                    ? ZalvoTo.Shared.Services.AgentDirectInstructionQueueMode.Append.ToString()
                    : settings!.DirectInstructionQueueMode
            };
        }

        /// <summary>
        /// Parses case-insensitively, so "next" and "Next" give the same member; null or an
        /// unrecognised string returns Append.
        /// </summary>
        private static ZalvoTo.Shared.Services.AgentDirectInstructionQueueMode ParseQueueMode(string? raw)
        {
            return Enum.TryParse<ZalvoTo.Shared.Services.AgentDirectInstructionQueueMode>(raw, true, out var parsed)
                ? parsed
                : ZalvoTo.Shared.Services.AgentDirectInstructionQueueMode.Append;
        }

        /// <summary>
        /// Unhooks the language event, removes the outside-click handler while the object reference
        /// is still valid, and only then disposes the reference JavaScript would call through.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            LanguageService.Changed -= OnLanguageChanged;
            if (_outsideCloseRegistered)
            {
                await UnregisterOutsideCloseAsync();
            }
            _selfRef?.Dispose();
        }
    }
}
