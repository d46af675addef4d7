/*
 * Renders the settings tab that chooses which model and reasoning level each Task role uses,
 * writing choices straight into the bound AiSettings. A checkbox switches between an automatic
 * view, which shows what TaskAiRouting.Snapshot resolves from the settings, and three editable
 * role blocks for planner, worker and reviewer. The model catalog starts empty and unverified and
 * is loaded once in OnInitializedAsync. Until it arrives, the dropdowns list only saved and
 * default model ids. Each render checks the current selection against the catalog and shows a
 * warning when it no longer fits. Dispose cancels the load so a late result is never stored.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>
/// Editable model/reasoning routing used as input for the next Task run. These preferences are
/// deliberately separate from AI Chat and source-image/video models, so a Video Agent or image-only
/// route can never inherit a text planner by accident.
/// </summary>
public partial class TaskAiSettingsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Set by Dispose before cancelling, so a catalog load that finishes afterwards is discarded
    /// rather than stored.
    /// </summary>
    private bool _disposed;
    [Inject] private AppLanguageService Language { get; set; } = null!;
    [Inject] private MindMapStateService Map { get; set; } = null!;
    /// <summary>
    /// The panel edits this object in place. Role dropdowns and the checkbox assign into it, and
    /// nothing here copies it back or saves it.
    /// </summary>
    [Parameter, EditorRequired] public AiSettings Settings { get; set; } = new();

    /// <summary>
    /// Owned by this component for its whole lifetime. Its token is passed to the catalog load, and
    /// Dispose cancels it and then disposes it.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Empty and unverified until OnInitializedAsync replaces it. In the meantime Models holds only
    /// saved and default ids, and ModelLabel adds no "not listed" suffix.
    /// </summary>
    private TaskAiModelCatalog _catalog = new(Array.Empty<TaskAiModelChoice>(), false);

    /// <summary>
    /// Added as raw markup after the closing section, so these rules reach the nested settings
    /// components as well as this panel.
    /// </summary>
    private const string Styles =
        "<style>\n.task-ai-settings{font-size:13px;color:#334155;line-height:1.65}.task-ai-settings>p{margin:0 0 12px}.task-ai-custom{display:flex;gap:9px;align-items:center;font-weight:600;margin:14px 0}.task-ai-custom input{accent-color:#334155}.task-ai-automatic,.task-ai-role{padding:13px 14px;border:1px solid #d7dee8;border-radius:9px;background:#f8fafc;margin-bottom:12px}.task-ai-automatic strong,.task-ai-role strong{font-size:13px;color:#1e293b}.task-ai-automatic p,.task-ai-role p{font-size:12px;color:#526173;margin:5px 0 10px}.task-ai-automatic div{font-size:12px;margin-top:7px;overflow-wrap:anywhere}.task-ai-automatic b{font-weight:500}.task-ai-role select{max-width:100%;min-width:0;padding:7px 9px;border:1px solid #cbd5e1;border-radius:6px;background:#fff;color:#243447;font-size:12px;margin:0 8px 5px 0}.task-ai-role select:first-of-type{width:61%}.task-ai-role select:last-of-type{width:31%}.task-ai-note{font-size:11px!important;color:#526173;margin:10px 0!important}.task-ai-warning{padding:10px;border:1px solid #d6ae62;border-radius:6px;background:#fff7e7;color:#71551f;font-size:12px}\n</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers here are fixed per source position. The three role blocks take 41–63,
        // 65–87 and 89–111, because 41 plus 22 is 63. That leaves 64 and 88 for the spacers and
        // 112 upward for everything after.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "data-task-ai-settings", "true");
        builder.AddAttribute(2, "class", "task-ai-settings");
        builder.OpenComponent<DesktopTaskWindowSettings>(3);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n    ");
        builder.OpenElement(5, "p");
        builder.AddContent(6, Text("Choose the models that plan, execute and check your Task.",
            "Task를 설계하고, 실행하고, 검토할 AI를 정합니다."));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n    ");

        builder.OpenElement(8, "label");
        builder.AddAttribute(9, "class", "task-ai-custom");
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "type", "checkbox");
        builder.AddAttribute(12, "data-task-ai-custom", "true");
        // A null TaskAi counts as not custom, so settings that have never been opened render the
        // automatic view.
        builder.AddAttribute(13, "checked", Settings.TaskAi?.Custom ?? false);
        builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleCustom));
        builder.CloseElement();
        builder.AddContent(15, " ");
        builder.AddContent(16, Text("Choose models myself", "모델 직접 지정"));
        builder.CloseElement();

        var taskAi = Settings.TaskAi;
        if (taskAi == null || !taskAi.Custom)
        {
            // Resolved from the whole settings object on every render, so the names and levels
            // shown always follow the current CodexTextModel and effort.
            var automatic = TaskAiRouting.Snapshot(Settings);
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "task-ai-automatic");
            builder.AddAttribute(19, "data-task-ai-automatic", "true");
            builder.OpenElement(20, "strong");
            builder.AddContent(21, Text("Automatic", "자동 설정"));
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n            ");
            builder.OpenElement(23, "p");
            builder.AddContent(24, Text("Codex planning and final checks use GPT-6.1 Sol High; execution agents use GPT-5.6 Luna High. Saved custom choices are preserved.",
                "Codex 설계·최종 검토는 GPT-6.1 Sol High, 실행 에이전트는 GPT-5.6 Luna High를 사용합니다. 직접 지정한 역할별 모델은 유지합니다."));
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n            ");
            builder.OpenElement(26, "div");
            builder.AddContent(27, Text("Planning / final checks", "설계 / 최종 검토"));
            builder.AddContent(28, ": ");
            builder.OpenElement(29, "b");
            builder.AddContent(30, automatic.Planner.Model);
            builder.AddMarkupContent(31, " · ");
            builder.AddContent(32, Effort(automatic.Planner.Effort));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(33, "\n            ");
            builder.OpenElement(34, "div");
            builder.AddContent(35, Text("Agents", "에이전트"));
            builder.AddContent(36, ": ");
            builder.OpenElement(37, "b");
            builder.AddContent(38, automatic.Worker.Model);
            builder.AddMarkupContent(39, " · ");
            builder.AddContent(40, Effort(automatic.Worker.Effort));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // The setter lambdas capture this instance, so a dropdown change writes into the
            // TaskAiSettings that Settings.TaskAi referred to at render time.
            var saved = taskAi;
            RenderRole(builder, 41, "planner",
                Text("Planning & direction", "설계·업무 지시"),
                Text("Defines each agent's inputs, outputs, checks and necessary preceding work.",
                    "각 에이전트의 입력자료·산출물·완료 기준과 먼저 끝나야 할 작업을 정합니다."),
                "Task planner model", saved.PlannerModel, value => saved.PlannerModel = value,
                "Task planner reasoning", saved.PlannerEffort, value => saved.PlannerEffort = value);
            builder.AddMarkupContent(64, "\n        ");
            RenderRole(builder, 65, "worker",
                Text("Agents & production", "에이전트·실제 작업"),
                Text("Analysis, writing, code changes and independent subagents.",
                    "분석·문서 작성·코드 제작과 병렬 서브에이전트입니다."),
                "Task worker model", saved.WorkerModel, value => saved.WorkerModel = value,
                "Task worker reasoning", saved.WorkerEffort, value => saved.WorkerEffort = value);
            builder.AddMarkupContent(88, "\n        ");
            RenderRole(builder, 89, "reviewer",
                Text("Checks & final result", "검사·최종 정리"),
                Text("Validation, team coordination and final delivery.",
                    "결과 검사, 담당자 결과 취합과 최종 결과 정리입니다."),
                "Task reviewer model", saved.ReviewerModel, value => saved.ReviewerModel = value,
                "Task reviewer reasoning", saved.ReviewerEffort, value => saved.ReviewerEffort = value);
        }

        // Read once per render into a local, because the property runs catalog validation each
        // time it is read.
        var warning = CatalogWarning;
        if (warning != null)
        {
            builder.OpenElement(112, "p");
            builder.AddAttribute(113, "class", "task-ai-warning");
            builder.AddAttribute(114, "data-task-ai-warning", "true");
            builder.AddAttribute(115, "role", "status");
            builder.AddContent(116, warning);
            builder.CloseElement();
        }

        builder.OpenElement(117, "p");
        builder.AddAttribute(118, "class", "task-ai-note");
        builder.AddContent(119, Text("Applied on the next Task start or approved retry. Running work keeps its starting models. Chat and image/video models are unchanged.",
            "다음 Task 시작이나 승인한 재시도부터 적용합니다. 실행 중인 작업은 시작 당시 모델을 유지합니다. 채팅·이미지·영상 모델은 바뀌지 않습니다."));
        builder.CloseElement();

        // This note appears only when the active provider is not OpenAiCodex, which is the case in
        // which these choices do not take effect for the current provider.
        if (Settings.Provider != AiProvider.OpenAiCodex)
        {
            builder.OpenElement(120, "p");
            builder.AddAttribute(121, "class", "task-ai-note");
            builder.AddContent(122, Text("These preferences apply only to Codex text. They do not switch VelleLin AI to Codex or change its quote.",
                "이 설정은 Codex 텍스트에만 적용합니다. VelleLin AI를 Codex로 전환하거나 견적을 바꾸지 않습니다."));
            builder.CloseElement();
        }

        builder.OpenElement(123, "p");
        builder.AddAttribute(124, "class", "task-ai-note");
        // Chooses between the two notes based on whether the loaded catalog reported itself
        // verified. The initial empty catalog always shows the second text.
        builder.AddContent(125, _catalog.Verified
            ? Text("Models and supported reasoning levels come from the connected runtime. Access still depends on your account. An unavailable selection is reported; it is never silently replaced with another model.",
                "연결된 실행부의 모델과 지원하는 생각 깊이를 표시합니다. 실제 사용 가능 여부는 계정에 따릅니다. 사용할 수 없으면 알리며, 다른 모델로 몰래 바꾸지 않습니다.")
            : Text("The current model list could not be confirmed. Saved/default names remain available without changing your selection. Opening this tab sends no AI test request.",
                "현재 모델 목록을 확인하지 못했습니다. 저장된 모델과 기본 후보를 표시하며 선택값은 바꾸지 않습니다. 이 탭을 열어도 AI 시험 요청을 보내지 않습니다."));
        builder.CloseElement();

        // The executor settings are added only for OpenAiCodex and receive the same Settings
        // instance, so both panels edit one object.
        if (Settings.Provider == AiProvider.OpenAiCodex)
        {
            builder.OpenComponent<TaskCodeExecutorSettings>(126);
            builder.AddComponentParameter(127, "Settings", Settings);
            builder.CloseComponent();
        }

        // The memory panel is rendered in every state and takes no parameters from here.
        builder.OpenComponent<ProjectTaskMemoryPanel>(128);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(129, "\n\n");
        builder.AddMarkupContent(130, Styles);
    }

    /// <summary>One role block: description, model choice and reasoning choice. Uses 23 sequence numbers from <paramref name="seq"/>.</summary>
    private void RenderRole(RenderTreeBuilder builder, int seq, string role, string title, string description,
        string modelLabel, string model, Action<string> setModel,
        string effortLabel, string effort, Action<string> setEffort)
    {
        // Sequence numbers are offsets from seq so that repeated calls never collide. Any new
        // element must stay within seq+0..seq+22, or it will overlap the next block's range.
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "task-ai-role");
        builder.AddAttribute(seq + 2, "data-task-ai-role", role);
        builder.OpenElement(seq + 3, "strong");
        builder.AddContent(seq + 4, title);
        builder.CloseElement();
        builder.OpenElement(seq + 5, "p");
        builder.AddContent(seq + 6, description);
        builder.CloseElement();
        builder.AddMarkupContent(seq + 7, "\n            ");

        builder.OpenElement(seq + 8, "select");
        builder.AddAttribute(seq + 9, "aria-label", modelLabel);
        // FormatValue and CreateBinder together act as a hand-written two-way binding. The current
        // value is written out, and onchange converts the posted string and passes it to the
        // setter.
        builder.AddAttribute(seq + 10, "value", BindConverter.FormatValue(model));
        builder.AddAttribute(seq + 11, "onchange", EventCallback.Factory.CreateBinder(this, setModel, model));
        // Tells the renderer that onchange changes the value attribute, so a later diff does not
        // treat the browser's selection as stale and overwrite it.
        builder.SetUpdatesAttributeName("value");
        // A change in the option list changes this key, which makes Blazor rebuild the whole
        // select instead of patching it in place.
        builder.SetKey(ModelOptionsKey);
        foreach (var option in Models)
        {
            builder.OpenElement(seq + 12, "option");
            builder.AddAttribute(seq + 13, "value", option);
            // Keys each option by its id, so reordering the list moves elements instead of
            // relabelling them.
            builder.SetKey(option);
            builder.AddContent(seq + 14, ModelLabel(option));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(seq + 15, "\n            ");

        builder.OpenElement(seq + 16, "select");
        builder.AddAttribute(seq + 17, "aria-label", effortLabel);
        builder.AddAttribute(seq + 18, "value", BindConverter.FormatValue(effort));
        builder.AddAttribute(seq + 19, "onchange", EventCallback.Factory.CreateBinder(this, setEffort, effort));
        builder.SetUpdatesAttributeName("value");
        // The key includes the model and the saved effort, so picking another model rebuilds the
        // effort select with that model's levels.
        builder.SetKey(EffortOptionsKey(model, effort));
        // The saved effort is passed along with the model, and the option list comes from
        // EffortsFor.
        foreach (var option in EffortsFor(model, effort))
        {
            builder.OpenElement(seq + 20, "option");
            builder.AddAttribute(seq + 21, "value", option);
            builder.SetKey(option);
            builder.AddContent(seq + 22, Effort(option));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Catalog ids come first, followed by the configured text model, two built-in defaults and the
    /// three saved role models. Null or invalid entries are removed by TaskAiRouting.IsModel. The
    /// case-insensitive Distinct means a saved id that differs from a catalog id only in case
    /// appears once, under the catalog's form.
    /// </summary>
    private IEnumerable<string> Models =>
        _catalog.Models.Select(m => m.Id)
            .Concat(new[]
            {
                Settings.CodexTextModel, "gpt-6.1-sol", "gpt-5.6-luna",
                Settings.TaskAi?.PlannerModel, Settings.TaskAi?.WorkerModel, Settings.TaskAi?.ReviewerModel
            })
            .Where(TaskAiRouting.IsModel)
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>Prevents Blazor from reusing same-order &lt;option&gt; elements after a catalog reload.</summary>
    private string ModelOptionsKey => "models:" + string.Join("|", Models);
    /// <summary>
    /// Built from the same EffortsFor call used for the options, so the key changes exactly when
    /// the effort list does.
    /// </summary>
    private string EffortOptionsKey(string model, string? saved) =>
        "efforts:" + model + ":" + string.Join("|", EffortsFor(model, saved));

    /// <summary>
    /// Any language code starting with "ko", such as "ko-KR", selects the Korean text. Every other
    /// code, including an empty one, gets English.
    /// </summary>
    private string Text(string en, string ko) =>
        Language.CurrentCode.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? ko : en;
    /// <summary>
    /// Only the four known levels are translated. An unknown level is shown as it was stored, so an
    /// unusual saved value stays visible rather than disappearing.
    /// </summary>
    private string Effort(string value) => value switch
    {
        "low" => Text("Low", "가볍게 (Low)"),
        "medium" => Text("Medium", "보통 (Medium)"),
        "high" => Text("High", "깊게 (High)"),
        "xhigh" => Text("Extra high", "아주 깊게 (Extra high)"),
        _ => value
    };

    /// <summary>
    /// Prefers the catalog's label, matched without regard to case. An id missing from a verified
    /// catalog gets a "not listed" suffix. With an unverified catalog the bare id is shown, because
    /// absence then means nothing.
    /// </summary>
    private string ModelLabel(string id)
    {
        var label = _catalog.Models.FirstOrDefault(m =>
            m.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.Label;
        return label ?? id + (_catalog.Verified ? Text(" (not listed)", " (목록에 없음)") : "");
    }

    /// <summary>Shows a saved selection that no longer fits the actually supported catalog/effort before a Task starts.</summary>
    private string? CatalogWarning
    {
        get
        {
            // No warning is shown for other providers, because these settings do not drive them.
            if (Settings.Provider != AiProvider.OpenAiCodex)
                return null;
            var models = TaskAiRouting.Snapshot(Settings);
            try
            {
                // ValidateCatalog reports a mismatch by throwing InvalidOperationException. Only
                // that exception is turned into the warning, and any other exception propagates
                // out of the render.
                TaskAiRouting.ValidateCatalog(models, _catalog);
                return null;
            }
            catch (InvalidOperationException)
            {
                return Text("A saved model or reasoning level is not supported by the current list. Change that selection before running a Task; it will not be replaced automatically.",
                                "저장된 모델이나 생각 깊이가 현재 지원 목록에 없습니다. Task 실행 전에 선택을 바꿔주세요. 다른 모델로 자동 교체하지 않습니다.");
            }
        }
    }

    /// <summary>
    /// Blazor renders once before this await completes and again after it. The panel therefore
    /// appears straight away with the empty catalog and refreshes when the list arrives.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Model discovery itself makes no AI request. Cancellation prevents a closed tab from
            // assigning a stale model list to disposed UI.
            var catalog = await Map.GetTaskModelCatalogAsync(_life.Token);
            if (!_disposed)
                _catalog = catalog;
        }
        catch (OperationCanceledException)
        {
            // Dispose was called while a reusable settings tab was closing.
        }
    }

    private void ToggleCustom(ChangeEventArgs e)
    {
        // Only an actual true value enables custom mode. Any other value, including null, takes
        // the disabling branch.
        if (e.Value is bool enabled && enabled)
        {
            // Before the first explicit confirmation, expose the exact models used for the new Task.
            var current = Settings.TaskAi;
            // Resolved from a fresh AiSettings that carries only the text model and effort, with
            // no TaskAi set. The seed values are therefore the automatic defaults, not whatever
            // role models are already saved.
            var model = TaskAiRouting.Snapshot(new AiSettings
            {
                CodexTextModel = Settings.CodexTextModel,
                CodexReasoningEffort = Settings.CodexReasoningEffort
            });
            // An existing TaskAiSettings is copied so its saved roles are kept. Only a missing one
            // is created from the automatic defaults.
            Settings.TaskAi = current?.Copy() ?? new TaskAiSettings
            {
                PlannerModel = model.Planner.Model, PlannerEffort = model.Planner.Effort,
                WorkerModel = model.Worker.Model, WorkerEffort = model.Worker.Effort,
                ReviewerModel = model.Reviewer.Model, ReviewerEffort = model.Reviewer.Effort
            };
            // A copy can still lack a planner or reviewer model. Each missing role is filled from
            // the defaults together with its effort, so a model is never paired with an empty
            // level. The worker role is not refilled here.
            if (string.IsNullOrWhiteSpace(Settings.TaskAi.PlannerModel))
            {
                Settings.TaskAi.PlannerModel = model.Planner.Model;
                Settings.TaskAi.PlannerEffort = model.Planner.Effort;
            }
            if (string.IsNullOrWhiteSpace(Settings.TaskAi.ReviewerModel))
            {
                Settings.TaskAi.ReviewerModel = model.Reviewer.Model;
                Settings.TaskAi.ReviewerEffort = model.Reviewer.Effort;
            }
            Settings.TaskAi.Custom = true;
        }
        else
        {
            // Switching back to automatic keeps the saved role models in a copy and only clears
            // Custom, so turning custom mode on again restores them.
            Settings.TaskAi = Settings.TaskAi?.Copy() ?? new();
            Settings.TaskAi.Custom = false;
        }
    }

    public void Dispose()
    {
        // The flag is set before cancelling so that a load that completes between these steps
        // still sees the component as disposed.
        _disposed = true;
        _life.Cancel();
        _life.Dispose();
    }
}
