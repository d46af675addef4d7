/*
 * Chooses the model and reasoning effort for each Task role (planner, worker, reviewer) and checks
 * those choices. Snapshot turns AiSettings into one choice per role. It uses fixed defaults unless
 * the provider is OpenAiCodex and the Task settings are marked custom; in that case the custom
 * values are validated first. Role maps a step kind to a role name, and Resolve picks that role's
 * choice from a snapshot. ValidateCatalog checks a snapshot against a verified model list.
 * TaskCodeExecutorPolicy accepts only Codex as the local code executor.
 */
using System.Text.RegularExpressions;

namespace ZalvoTo.Shared.Models;

/// <summary>
/// Custom is true only when the three choices come from custom Task settings rather than defaults.
/// </summary>
public sealed record TaskAiRunModels(
    TaskAiChoice Planner, TaskAiChoice Worker, TaskAiChoice Reviewer,
    bool Custom);
public sealed record TaskAiModelChoice(string Id, string Label, IReadOnlyList<string> ReasoningLevels);
public sealed record TaskAiModelCatalog(IReadOnlyList<TaskAiModelChoice> Models, bool Verified);

public static class TaskAiRouting
{
    public const string Sol = "gpt-6.1-sol";
    public const string Luna = "gpt-5.6-luna";
    public const string Astra = "gpt-6-astra";
    public const string RoleKey = "TaskTextRoleV1";
    /// <summary>
    /// Validate matches efforts with case-sensitive Contains, so "High" is rejected while "high"
    /// passes.
    /// </summary>
    public static IReadOnlyList<string> Efforts { get; } = Array.AsReadOnly(new[] { "low", "medium", "high", "xhigh" });

    public const string PlannerInstructions =
        "Write each agent instruction as a self-contained assignment: exact objective; named supplied inputs; concrete output/file and format; "
        + "acceptance checks; explicit boundaries. Name required preceding results and connect only true prerequisites. Start independent branches "
        + "as soon as inputs exist, and combine only verified actual outputs. Do not grant tools, change permissions or claim actions from planning "
        + "text. Ask the owner only for missing decisions or required approvals. Preserve any supplied exact file contracts and counts.";

    public static bool IsModel(string? model)
    {
        // Rejects null, empty or over-100-character names, names that start with a
        // non-alphanumeric or contain anything other than letters, digits, '.', '_' or '-' (so "my
        // model" fails), and any image model.
        if (model is null || model.Length is 0 or > 100 || !Regex.IsMatch(model, @"^[a-zA-Z0-9][a-zA-Z0-9._-]*$")
            || AiSettings.IsCodexImageModel(model) || model.StartsWith("codex-image", StringComparison.OrdinalIgnoreCase)
            || model.StartsWith("gpt-image", StringComparison.OrdinalIgnoreCase)) return false;
        return !AiSettings.IsManagedOpenRouterTextModel(model);
    }

    public static void Validate(TaskAiSettings? settings)
    {
        // The executor check runs for every non-null settings object, even when Custom is false.
        // Null settings pass without any check.
        if (settings is not null) TaskCodeExecutorPolicy.Validate(settings);
        if (settings is null || !settings.Custom) return;
        foreach (var model in new[] { settings.PlannerModel, settings.WorkerModel, settings.ReviewerModel })
            if (!IsModel(model)) throw new InvalidOperationException("Choose a Codex text model for each Task role.");
        foreach (var effort in new[] { settings.PlannerEffort, settings.WorkerEffort, settings.ReviewerEffort })
            if (!Efforts.Contains(effort)) throw new InvalidOperationException("Choose a supported reasoning level for each Task role.");
    }

    public static TaskAiRunModels Snapshot(AiSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var copy = settings.TaskAi?.Copy();
        var defaultChoice = new TaskAiChoice(
            AiSettings.ResolveCodexExecTextModel(settings.CodexTextModel, "gpt-5.6-sol"),
            AiReasoningEffort.NormalizeCodexCli(settings.CodexReasoningEffort, "medium"));
        // For other providers the Task settings are never read or validated. Planner and reviewer
        // use the resolved default, and the worker is fixed at Luna with high effort.
        if (settings.Provider != AiProvider.OpenAiCodex)
            return new TaskAiRunModels(defaultChoice, new(Luna, "high"), defaultChoice, false);
        // Codex without custom settings: Sol at high effort plans and reviews, and Luna at high
        // effort does the work.
        if (copy is null || !copy.Custom)
        {
            var standard = new TaskAiChoice(Sol, "high");
            return new TaskAiRunModels(standard, new(Luna, "high"), standard, false);
        }
        Validate(copy);
        return new(new(copy.PlannerModel, copy.PlannerEffort), new(copy.WorkerModel, copy.WorkerEffort),
            new(copy.ReviewerModel, copy.ReviewerEffort), true);
    }

    /// <summary>
    /// A coordinator is always a reviewer. Otherwise the kind is trimmed and lowercased, so "
    /// Review " maps to reviewer, and null or unknown kinds map to worker.
    /// </summary>
    public static string Role(string? kind, bool coordinator = false) => coordinator ? "reviewer" : kind?.Trim().ToLowerInvariant() switch
    {
        "graph-planner" or "task-flow-plan" or "image-batch-plan" or "task-mixed-image-plan" or "browser-check-proposal" => "planner",
        "completion-check" or "validate" or "output" or "review" or "completion-recheck" or "site-text-proposal" => "reviewer",
        _ => "worker"
    };

    /// <summary>
    /// Matching is exact, so any other string, including "Planner", gets the worker choice.
    /// </summary>
    public static TaskAiChoice Resolve(TaskAiRunModels snapshot, string role) => role switch
    {
        "planner" => snapshot.Planner,
        "reviewer" => snapshot.Reviewer,
        _ => snapshot.Worker
    };

    public static void ValidateCatalog(TaskAiRunModels snapshot, TaskAiModelCatalog catalog)
    {
        // Checks are skipped when the list is unverified or empty. Ids match case-insensitively,
        // and effort is checked only when the model lists reasoning levels.
        if (!catalog.Verified || catalog.Models.Count == 0) return;
        var chosen = new[] { ("Planning", snapshot.Planner), ("Agents", snapshot.Worker), ("Final checks", snapshot.Reviewer) };
        foreach (var (purpose, choice) in chosen)
        {
            var model = catalog.Models.FirstOrDefault(m => string.Equals(m.Id, choice.Model, StringComparison.OrdinalIgnoreCase));
            if (model is null) throw new InvalidOperationException(
                $"{purpose}: {choice.Model} is not in the connected Codex model list. Choose an available model in Settings > Task. No substitute model was requested.");
            if (model.ReasoningLevels.Count > 0 && !model.ReasoningLevels.Contains(choice.Effort, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException($"{purpose}: {choice.Model} does not list {choice.Effort} reasoning. Choose a supported level in Settings > Task. No substitute model was requested.");
        }
    }

    /// <summary>
    /// Calls both Snapshot methods, so it throws on the same invalid settings.
    /// </summary>
    public static string Stamp(AiSettings settings) => global::System.Text.Json.JsonSerializer.Serialize(
        new { provider = settings.Provider, models = Snapshot(settings), executor = TaskCodeExecutorPolicy.Snapshot(settings) });
}

public sealed record TaskCodeExecutorChoice(string Backend, string Model, decimal MaxUsd, int MaxTurns)
{
    public bool IsClaude => Backend == TaskCodeExecutorPolicy.Claude;
}

public static class TaskCodeExecutorPolicy
{
    public const string Codex = "codex";
    public const string Claude = "claude-agent-sdk";
    public const string UnsupportedMessage =
        "Claude support has ended. Select Codex for new local code work. Existing work and execution records are preserved.";

    /// <summary>
    /// Both branches return Codex with an empty model, zero budget and zero turns. Validation runs
    /// only when the provider is Codex and TaskAi is set.
    /// </summary>
    public static TaskCodeExecutorChoice Snapshot(AiSettings settings)
    {
        var copy = settings.TaskAi;
        if (settings.Provider != AiProvider.OpenAiCodex || copy is null)
            return new(Codex, "", 0m, 0);
        Validate(copy);
        return new(Codex, "", 0m, 0);
    }

    public static void Validate(TaskAiSettings settings)
    {
        // The Claude value gets its own message, and any other value besides exactly "codex" gets
        // the generic one.
        if (settings.CodeExecutor == Claude)
            throw new InvalidOperationException(UnsupportedMessage);
        if (settings.CodeExecutor != Codex)
            throw new InvalidOperationException("Choose Codex for local code work.");
    }

    /// <summary>
    /// Choices built by Snapshot carry the Codex backend, so they never match here.
    /// </summary>
    public static bool Applies(TaskCodeExecutorChoice choice, string kind) =>
        choice.IsClaude && (kind == "execute" || kind == "revise");
}
