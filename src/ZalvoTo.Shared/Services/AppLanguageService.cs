/*
 * Chooses the language for the app's texts and for the language instruction given to AI, remembers
 * the choice in the browser's localStorage, and looks texts up in two built-in tables. The stored
 * preference is always one of the option codes, or auto when nothing valid was stored. CurrentCode
 * is that preference resolved to a concrete table, en or ko. The constructor reads the stored
 * preference when it can call JavaScript synchronously. SetLanguageAsync changes and saves the
 * preference, then raises Changed so views can redraw. T and BuildAiLanguageInstruction read the
 * current state on every call.
 */
using System.Globalization;
using Microsoft.JSInterop;

namespace ZalvoTo.Shared.Services;

/// <summary>A language the app can be shown in; "auto" follows the browser.</summary>
public sealed record AppLanguageOption(string Code, string NativeLabel, string EnglishName)
{
    /// <summary>
    /// True only for the auto option, which is resolved from the current UI culture instead of
    /// naming a language.
    /// </summary>
    public bool IsAuto => Code == AppLanguageService.AutoCode;
}

/// <summary>
/// The language of the app's texts and of AI answers. The choice is kept in local storage; "auto"
/// follows the browser's language when the app has texts for it, and English otherwise.
/// </summary>
public sealed class AppLanguageService
{
    /// <summary>
    /// Serves as the option code, as the default preference and as the stored value when no
    /// specific language is chosen.
    /// </summary>
    public const string AutoCode = "auto";
    /// <summary>
    /// The localStorage key for the preference string. The constructor reads it and
    /// SetLanguageAsync writes it.
    /// </summary>
    private const string StorageKey = "AppLanguage";

    /// <summary>
    /// Kept for the asynchronous localStorage write in SetLanguageAsync.
    /// </summary>
    private readonly IJSRuntime _jsRuntime;
    /// <summary>
    /// The user's choice as stored, which may be auto. It is kept apart from CurrentCode because
    /// BuildAiLanguageInstruction treats auto as "match the user's input language", while the texts
    /// use the resolved language.
    /// </summary>
    private string _preference = AutoCode;

    public AppLanguageService(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
        // In the browser local storage can be read at once, so the first render is already in the
        // chosen language.
        if (jsRuntime is IJSInProcessRuntime inProcess)
        {
            // A synchronous JavaScript call is possible only with an in-process runtime.
            // Otherwise, or when the call throws JSException, the preference stays auto. Options
            // is already filled at this point because property initializers run before the
            // constructor body.
            try { _preference = NormalizePreference(inProcess.Invoke<string?>("localStorage.getItem", StorageKey)); }
            catch (JSException) { _preference = AutoCode; }
        }
        // Runs even when nothing was read, so CurrentCode is always set before its first use.
        CurrentCode = Resolve(_preference);
    }

    /// <summary>
    /// Raised after every SetLanguageAsync, even when the chosen language is the same as before.
    /// </summary>
    public event Action? Changed;

    /// <summary>The language texts are shown in: "en" or "ko".</summary>
    public string CurrentCode { get; private set; }

    /// <summary>
    /// This is both the list shown to the user and the set of codes NormalizePreference accepts. A
    /// code added here becomes selectable, but T uses the Korean table only for ko and the English
    /// table for everything else.
    /// </summary>
    public IReadOnlyList<AppLanguageOption> Options { get; } =
    [
        new(AutoCode, "Auto", "Automatic"),
        new("en", "English", "English"),
        new("ko", "한국어", "Korean")
    ];

    /// <summary>Stores the choice; an unknown or blank code means auto.</summary>
    public async Task SetLanguageAsync(string? code)
    {
        // Normalizes first, so an unknown code such as fr is stored as auto rather than as a value
        // that later reads would reject.
        _preference = NormalizePreference(code);
        CurrentCode = Resolve(_preference);
        // The in-memory state changes before the save, and Changed fires only after the save
        // completes.
        await _jsRuntime.InvokeVoidAsync("localStorage.setItem", StorageKey, _preference);
        Changed?.Invoke();
    }

    /// <summary>The text for the key in the current language, else in English, else the key itself.</summary>
    public string T(string key) =>
        (CurrentCode == "ko" && Korean.TryGetValue(key, out var ko)) ? ko
        : English.TryGetValue(key, out var en) ? en
        : key;

    /// <summary>The instruction given to AI about the language to answer in.</summary>
    public string BuildAiLanguageInstruction() => _preference switch
    {
        "ko" => "Language preference: answer in Korean unless the user explicitly asks for a different language.",
        "en" => "Language preference: answer in English unless the user explicitly asks for a different language.",
        _ => "Language preference: match the user's input language unless the user explicitly asks for a different language."
    };

    /// <summary>
    /// Trims and lowercases, then matches option codes exactly. So " KO " becomes ko, while null,
    /// blank or unknown codes become auto.
    /// </summary>
    private string NormalizePreference(string? code)
    {
        var value = code?.Trim().ToLowerInvariant();
        // The null-forgiving operator holds because a null value never equals any option code, so
        // this branch returns only a matched code.
        return Options.Any(option => option.Code == value) ? value! : AutoCode;
    }

    /// <summary>
    /// Only auto looks at the culture: ko-KR gives ko, and any other culture, such as de-DE, gives
    /// en. An explicit preference is returned unchanged.
    /// </summary>
    private static string Resolve(string preference) => preference != AutoCode
        ? preference
        : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ko" ? "ko" : "en";

    /// <summary>
    /// This is T's fallback table. A key missing from Korean is shown in English, and a key missing
    /// here comes back as the key itself. For example, toolbar.skills.created with ko gives the
    /// Korean text, and an unknown key is returned unchanged. Entries with {0} are format strings
    /// that the caller fills in.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        ["settings.tab.general"] = "General",
        ["settings.tab.language"] = "Language",
        ["settings.tab.connection"] = "Connection",
        ["settings.tab.agent"] = "Agent",
        ["settings.tab.system"] = "System",
        ["settings.tab.about"] = "About",
        ["settings.close"] = "Close",
        ["settings.save"] = "Save",
        ["settings.general.gridSnap.label"] = "Snap to grid",
        ["settings.general.gridSnap.desc"] = "Align nodes to the grid when you move them.",
        ["settings.general.gridType.label"] = "Grid style",
        ["settings.general.gridType.desc"] = "How the canvas background grid is drawn.",
        ["settings.general.gridType.option.dot"] = "Dots",
        ["settings.general.gridType.option.line"] = "Lines",
        ["settings.general.cursorPosition.label"] = "New node position",
        ["settings.general.cursorPosition.desc"] = "Where a new node is placed.",
        ["settings.general.cursorPosition.option.screenCenter"] = "Screen center",
        ["settings.general.cursorPosition.option.lastNode"] = "Next to the last node",
        ["settings.general.cursorDirection.label"] = "Placement direction",
        ["settings.general.cursorDirection.desc"] = "The direction in which new nodes follow the last one.",
        ["settings.general.cursorDirection.option.horizontal"] = "Horizontal",
        ["settings.general.cursorDirection.option.vertical"] = "Vertical",
        ["settings.general.cameraTrace.label"] = "Camera follow",
        ["settings.general.cameraTrace.desc"] = "Whether the view follows the placement cursor.",
        ["settings.general.cameraTrace.option.none"] = "Off",
        ["settings.general.cameraTrace.option.cursor"] = "Follow cursor",
        ["settings.general.imageLoadSize.label"] = "Image size",
        ["settings.general.imageLoadSize.desc"] = "The size images are loaded at on the canvas.",
        ["settings.general.imageLoadSize.option.default"] = "Default",
        ["settings.general.imageLoadSize.option.original"] = "Original",
        ["settings.general.aiNodeDefaultWidth.label"] = "AI node width",
        ["settings.general.aiNodeDefaultWidth.desc"] = "Width of a new AI answer node, in pixels.",
        ["settings.general.aiNodeDefaultHeight.label"] = "AI node height",
        ["settings.general.aiNodeDefaultHeight.desc"] = "Height of a new AI answer node, in pixels.",
        ["settings.general.showFullAiResponse.label"] = "Show full AI answers",
        ["settings.general.showFullAiResponse.desc"] = "Grow answer nodes to show the whole answer.",
        ["settings.general.minimap.label"] = "Minimap",
        ["settings.general.minimap.desc"] = "Show an overview of the canvas in the corner.",
        ["settings.general.mouseWheelMode.label"] = "Mouse wheel",
        ["settings.general.mouseWheelMode.desc"] = "Swap zooming and scrolling on the mouse wheel.",
        ["settings.general.trackpad.title"] = "Trackpad",
        ["settings.general.trackpad.desc"] = "Pinch to zoom and swipe with two fingers to move the canvas.",
        ["settings.language.appLanguage.label"] = "App language",
        ["settings.language.appLanguage.desc"] = "The language of menus and messages, and of AI answers.",
        ["settings.language.option.auto.desc"] = "Follow the browser language.",
        ["settings.agent.directInstruction.desc"] = "Instructions you send to a running agent.",
        ["settings.agent.directInstructionQueue.label"] = "Instruction queue",
        ["settings.agent.directInstructionQueue.desc"] = "How a new instruction joins those still waiting.",
        ["settings.agent.directInstructionQueue.option.append"] = "Add to the end",
        ["settings.agent.directInstructionQueue.option.next"] = "Run next",
        ["settings.agent.directInstructionQueue.option.replacePending"] = "Replace waiting ones",
        ["settings.system.execution.desc"] = "How AI work is run.",
        ["settings.system.executionMode.label"] = "Execution mode",
        ["settings.system.executionMode.desc"] = "Concept runs known steps from the concept library; Pure LLM asks the model for each step.",
        ["settings.system.executionMode.option.concept"] = "Concept",
        ["settings.system.executionMode.option.pureLlm"] = "Pure LLM",
        ["settings.about.title"] = "VelleLin",
        ["settings.about.subtitle"] = "A canvas for notes, files and AI work.",
        ["settings.about.version"] = "Version",
        ["templateLauncher.defaultPrompt"] = "Describe what you want to make.",
        ["templateLauncher.eyebrow"] = "Template",
        ["templateLauncher.close"] = "Close",
        ["templateLauncher.createBoard"] = "Create board",
        ["toolbar.skills.noSkills"] = "No skills are available.",
        ["toolbar.skills.noBoard"] = "Open a canvas first.",
        ["toolbar.skills.required"] = "Select a node to run a skill on.",
        ["toolbar.skills.running"] = "Running skill...",
        ["toolbar.skills.failed"] = "The skill failed.",
        ["toolbar.skills.created"] = "Skill created {0} nodes.",
    };

    /// <summary>
    /// Korean texts under the same keys as English. A key added only to English still shows, in
    /// English, when Korean is chosen.
    /// </summary>
    private static readonly Dictionary<string, string> Korean = new()
    {
        ["settings.tab.general"] = "일반",
        ["settings.tab.language"] = "언어",
        ["settings.tab.connection"] = "연결",
        ["settings.tab.agent"] = "에이전트",
        ["settings.tab.system"] = "시스템",
        ["settings.tab.about"] = "정보",
        ["settings.close"] = "닫기",
        ["settings.save"] = "저장",
        ["settings.general.gridSnap.label"] = "그리드에 맞추기",
        ["settings.general.gridSnap.desc"] = "노드를 옮길 때 그리드에 맞춥니다.",
        ["settings.general.gridType.label"] = "그리드 모양",
        ["settings.general.gridType.desc"] = "캔버스 배경 그리드를 그리는 방식입니다.",
        ["settings.general.gridType.option.dot"] = "점",
        ["settings.general.gridType.option.line"] = "선",
        ["settings.general.cursorPosition.label"] = "새 노드 위치",
        ["settings.general.cursorPosition.desc"] = "새 노드를 놓는 곳입니다.",
        ["settings.general.cursorPosition.option.screenCenter"] = "화면 가운데",
        ["settings.general.cursorPosition.option.lastNode"] = "마지막 노드 옆",
        ["settings.general.cursorDirection.label"] = "배치 방향",
        ["settings.general.cursorDirection.desc"] = "새 노드가 마지막 노드 뒤에 이어지는 방향입니다.",
        ["settings.general.cursorDirection.option.horizontal"] = "가로",
        ["settings.general.cursorDirection.option.vertical"] = "세로",
        ["settings.general.cameraTrace.label"] = "카메라 따라가기",
        ["settings.general.cameraTrace.desc"] = "화면이 배치 커서를 따라갈지 정합니다.",
        ["settings.general.cameraTrace.option.none"] = "끄기",
        ["settings.general.cameraTrace.option.cursor"] = "커서 따라가기",
        ["settings.general.imageLoadSize.label"] = "이미지 크기",
        ["settings.general.imageLoadSize.desc"] = "캔버스에 이미지를 불러오는 크기입니다.",
        ["settings.general.imageLoadSize.option.default"] = "기본",
        ["settings.general.imageLoadSize.option.original"] = "원본",
        ["settings.general.aiNodeDefaultWidth.label"] = "AI 노드 너비",
        ["settings.general.aiNodeDefaultWidth.desc"] = "새 AI 답변 노드의 너비(픽셀)입니다.",
        ["settings.general.aiNodeDefaultHeight.label"] = "AI 노드 높이",
        ["settings.general.aiNodeDefaultHeight.desc"] = "새 AI 답변 노드의 높이(픽셀)입니다.",
        ["settings.general.showFullAiResponse.label"] = "AI 답변 전체 보기",
        ["settings.general.showFullAiResponse.desc"] = "답변 노드를 늘려 답변 전체를 보여 줍니다.",
        ["settings.general.minimap.label"] = "미니맵",
        ["settings.general.minimap.desc"] = "구석에 캔버스 전체 모습을 보여 줍니다.",
        ["settings.general.mouseWheelMode.label"] = "마우스 휠",
        ["settings.general.mouseWheelMode.desc"] = "마우스 휠의 확대와 스크롤을 바꿉니다.",
        ["settings.general.trackpad.title"] = "트랙패드",
        ["settings.general.trackpad.desc"] = "두 손가락으로 오므려 확대하고, 밀어서 캔버스를 옮깁니다.",
        ["settings.language.appLanguage.label"] = "앱 언어",
        ["settings.language.appLanguage.desc"] = "메뉴와 메시지, AI 답변의 언어입니다.",
        ["settings.language.option.auto.desc"] = "브라우저 언어를 따릅니다.",
        ["settings.agent.directInstruction.desc"] = "실행 중인 에이전트에 보내는 지시입니다.",
        ["settings.agent.directInstructionQueue.label"] = "지시 대기열",
        ["settings.agent.directInstructionQueue.desc"] = "새 지시가 기다리는 지시들과 합쳐지는 방식입니다.",
        ["settings.agent.directInstructionQueue.option.append"] = "끝에 추가",
        ["settings.agent.directInstructionQueue.option.next"] = "다음에 실행",
        ["settings.agent.directInstructionQueue.option.replacePending"] = "대기 중인 지시 바꾸기",
        ["settings.system.execution.desc"] = "AI 작업을 실행하는 방식입니다.",
        ["settings.system.executionMode.label"] = "실행 모드",
        ["settings.system.executionMode.desc"] = "Concept는 개념 라이브러리의 알려진 단계를 실행하고, Pure LLM은 단계마다 모델에 묻습니다.",
        ["settings.system.executionMode.option.concept"] = "Concept",
        ["settings.system.executionMode.option.pureLlm"] = "Pure LLM",
        ["settings.about.title"] = "VelleLin",
        ["settings.about.subtitle"] = "메모, 파일, AI 작업을 위한 캔버스입니다.",
        ["settings.about.version"] = "버전",
        ["templateLauncher.defaultPrompt"] = "만들고 싶은 것을 설명해 주세요.",
        ["templateLauncher.eyebrow"] = "템플릿",
        ["templateLauncher.close"] = "닫기",
        ["templateLauncher.createBoard"] = "보드 만들기",
        ["toolbar.skills.noSkills"] = "사용할 수 있는 스킬이 없습니다.",
        ["toolbar.skills.noBoard"] = "먼저 캔버스를 여세요.",
        ["toolbar.skills.required"] = "스킬을 실행할 노드를 선택하세요.",
        ["toolbar.skills.running"] = "스킬 실행 중...",
        ["toolbar.skills.failed"] = "스킬을 실행하지 못했습니다.",
        ["toolbar.skills.created"] = "스킬이 노드 {0}개를 만들었습니다.",
    };
}
