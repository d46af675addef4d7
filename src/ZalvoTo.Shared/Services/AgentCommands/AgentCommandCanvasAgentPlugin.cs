/*
 * Exposes five canvas tools that let an agent list, create, update, plan and set the status of
 * Agent Command memo nodes, along with a prompt fragment telling the model how to use them. Every
 * tool derives from one shared base class. That base opens a fresh DI scope per call and converts
 * the loosely typed argument dictionary through lenient parsing helpers. Each tool then resolves
 * AgentCommandService, or AgentCommandPlannerService for planning. Tools return indented JSON, or
 * a plain "Error:" string when a required nodeId or objective is missing or unparseable.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTo.Core.Interfaces;

namespace ZalvoTo.Shared.Services.AgentCommands;

public sealed class AgentCommandCanvasAgentPlugin : IAgentPlugin
{
    /// <summary>
    /// Built once in the constructor and handed out unchanged by GetTools, so every caller receives
    /// the same tool instances, all sharing one scope factory.
    /// </summary>
    private readonly IReadOnlyList<IAgentTool> _tools;

    /// <summary>
    /// The order of this array is the order in which GetTools yields the tools.
    /// </summary>
    public AgentCommandCanvasAgentPlugin(IServiceScopeFactory scopeFactory)
    {
        _tools = new IAgentTool[]
        {
            new CanvasListAgentCommandsTool(scopeFactory),
            new CanvasCreateAgentCommandTool(scopeFactory),
            new CanvasUpdateAgentCommandTool(scopeFactory),
            new CanvasPlanAgentCommandTool(scopeFactory),
            new CanvasSetAgentCommandStateTool(scopeFactory)
        };
    }

    public string PluginId => "AgentCommandCanvas";
    public string DisplayName => "Agent Canvas";
    public int PromptPriority => 145;

    /// <summary>
    /// Nothing needs preparing, so this returns an already completed task.
    /// </summary>
    public Task InitializeAsync()
    {
        return Task.CompletedTask;
    }

    public IEnumerable<IAgentTool> GetTools()
    {
        return _tools;
    }

    /// <summary>
    /// The tool names in this text must match the Name properties below; renaming a tool without
    /// editing this fragment would point the model at a tool that no longer exists.
    /// </summary>
    public string GetPromptFragment()
    {
        return
            """
            Agent Commands are natural-language memo nodes on the canvas.
            Use them to keep the user-visible command layer aligned with execution:
            1. Canvas.ListAgentCommands to inspect existing command notes.
            2. Canvas.CreateAgentCommand or Canvas.UpdateAgentCommand to capture the goal, constraints, requested role, and planned tools/skills.
            3. Canvas.PlanAgentCommand to expand a coding command into Code Notes before implementation.
            4. Canvas.SetAgentCommandState to reflect whether the command is planned, running, completed, or failed.

            Keep Agent Commands short and operational:
            - goal
            - constraints
            - requested role
            - planner summary
            - planned skills / tools / concepts
            """;
    }

    /// <summary>
    /// Comparison ignores case, so "purellm" disables the plugin, while null, an empty string or
    /// any other mode enables it.
    /// </summary>
    public bool IsActiveForMode(string executionMode)
    {
        return !string.Equals(executionMode, "PureLLM", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shared base for the tools: owns scope creation, the JSON output options and the argument
    /// parsers that turn raw values into typed, nullable results.
    /// </summary>
    private abstract class ScopedAgentCommandTool(IServiceScopeFactory scopeFactory) : IAgentTool
    {
        private readonly IServiceScopeFactory _scopeFactory = scopeFactory;
        /// <summary>
        /// Static, so a single options instance serves every derived tool; output is indented JSON
        /// with no naming policy.
        /// </summary>
        private protected static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true
        };

        public abstract string Name { get; }
        public abstract string Description { get; }
        /// <summary>
        /// No tool in this plugin overrides this, so none of them ask for approval.
        /// </summary>
        public virtual bool RequiresApproval => false;

        /// <summary>
        /// The awaited call sits inside the using block, so scoped services stay alive until the
        /// tool finishes and are disposed right after; each call gets its own scope.
        /// </summary>
        public async Task<string> ExecuteAsync(
            Dictionary<string, object> arguments,
            CancellationToken cancellationToken = default)
        {
            using var scope = _scopeFactory.CreateScope();
            return await ExecuteScopedAsync(scope.ServiceProvider, arguments, cancellationToken);
        }

        protected abstract Task<string> ExecuteScopedAsync(
            IServiceProvider services,
            Dictionary<string, object> arguments,
            CancellationToken cancellationToken);

        /// <summary>
        /// Missing keys and null values give null. JSON string elements are unwrapped without
        /// quotes, other JSON kinds return their text (a JSON number 42 becomes "42"), and any
        /// other object uses its ToString.
        /// </summary>
        protected static string? TryGetString(Dictionary<string, object> args, string key)
        {
            if (!args.TryGetValue(key, out var val) || val == null)
            {
                return null;
            }

            return val is JsonElement je
                ? je.ValueKind == JsonValueKind.String ? je.GetString() : je.ToString()
                : val.ToString();
        }

        /// <summary>
        /// CLR numeric types convert directly and JSON numbers are read with TryGetDouble. Anything
        /// else falls back to double.TryParse on its string form, which uses the current culture.
        /// For example, a JSON string "12.5" reaches that fallback. Values that fail every case
        /// give null.
        /// </summary>
        protected static double? TryGetDouble(Dictionary<string, object> args, string key)
        {
            if (!args.TryGetValue(key, out var val) || val == null)
            {
                return null;
            }

            return val switch
            {
                double d => d,
                float f => f,
                int i => i,
                long l => l,
                JsonElement je when je.ValueKind == JsonValueKind.Number && je.TryGetDouble(out var parsed) => parsed,
                _ when double.TryParse(val.ToString(), out var parsed) => parsed,
                _ => null
            };
        }

        /// <summary>
        /// A missing or malformed value gives null, because Guid.TryParse rejects null and bad text
        /// alike.
        /// </summary>
        protected static Guid? TryGetGuid(Dictionary<string, object> args, string key)
        {
            var str = TryGetString(args, key);
            return Guid.TryParse(str, out var parsed) ? parsed : null;
        }

        /// <summary>
        /// Parsing ignores case, so "running" matches a member named Running. Enum.TryParse also
        /// accepts numeric text, and unparseable or missing text gives null.
        /// </summary>
        protected static TEnum? TryGetEnum<TEnum>(Dictionary<string, object> args, string key) where TEnum : struct, Enum
        {
            var str = TryGetString(args, key);
            return Enum.TryParse<TEnum>(str, ignoreCase: true, out var parsed) ? parsed : null;
        }

        /// <summary>
        /// Returns null only when the key is absent or null, so callers can tell "not given" from
        /// an empty list; whitespace-only input yields an empty list instead.
        /// </summary>
        protected static IReadOnlyList<string>? TryGetOptionalStringList(Dictionary<string, object> args, string key)
        {
            if (!args.TryGetValue(key, out var val) || val == null)
            {
                return null;
            }

            if (val is JsonElement je)
            {
                // For JSON arrays, each element's text is kept and blank elements are dropped.
                if (je.ValueKind == JsonValueKind.Array)
                {
                    return je.EnumerateArray()
                        .Select(item => item.ToString())
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .ToList();
                }

                // Any other JSON value is treated as newline-separated text. For example, "a\n b
                // \n\n" becomes ["a", "b"] after trimming and removing empty entries.
                var raw = je.ToString();
                return string.IsNullOrWhiteSpace(raw)
                    ? Array.Empty<string>()
                    : raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }

            // A plain string is not an IEnumerable<object>, so strings skip this branch and are
            // split by the code below.
            if (val is IEnumerable<object> enumerable)
            {
                return enumerable
                    .Select(item => item?.ToString() ?? string.Empty)
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .ToList();
            }

            var str = val.ToString();
            return string.IsNullOrWhiteSpace(str)
                ? Array.Empty<string>()
                : str.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        /// <summary>
        /// Entries that fail to parse are removed and duplicates are collapsed in first-seen order.
        /// For example, ["x", g1, g1] becomes [g1].
        /// </summary>
        protected static IReadOnlyList<Guid>? TryGetOptionalGuidList(Dictionary<string, object> args, string key)
        {
            var values = TryGetOptionalStringList(args, key);
            return values?
                .Select(value => Guid.TryParse(value, out var parsed) ? parsed : Guid.Empty)
                .Where(value => value != Guid.Empty)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Blank or unparseable text gives null. Parsing uses the current culture, and
        /// ToUniversalTime treats values without an offset as local time before converting.
        /// </summary>
        protected static DateTime? TryGetDateTime(Dictionary<string, object> args, string key)
        {
            var raw = TryGetString(args, key);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            return DateTime.TryParse(raw, out var parsed)
                ? parsed.ToUniversalTime()
                : null;
        }
    }

    /// <summary>
    /// Lists commands in the order GetAgentCommands yields them, up to a limit, with status, mode
    /// and role rendered as enum names.
    /// </summary>
    private sealed class CanvasListAgentCommandsTool(IServiceScopeFactory scopeFactory) : ScopedAgentCommandTool(scopeFactory)
    {
        public override string Name => "Canvas.ListAgentCommands";
        public override string Description => "List Agent Command memo nodes from the current canvas. Args: max (int, optional).";

        protected override Task<string> ExecuteScopedAsync(
            IServiceProvider services,
            Dictionary<string, object> arguments,
            CancellationToken cancellationToken)
        {
            var service = services.GetRequiredService<AgentCommandService>();
            // The limit defaults to 50. A parsed value is clamped to 1..200, so "0" becomes 1 and
            // "500" becomes 200. Non-integer text like "10.5" fails int.TryParse and keeps 50.
            var max = 50;
            if (int.TryParse(TryGetString(arguments, "max"), out var parsedMax))
            {
                max = Math.Clamp(parsedMax, 1, 200);
            }

            var result = service.GetAgentCommands()
                .Take(max)
                .Select(command => new
                {
                    nodeId = command.Id,
                    objective = command.Prompt,
                    status = service.GetStatus(command).ToString(),
                    mode = service.GetMode(command).ToString(),
                    requestedRole = service.GetRequestedRole(command).ToString(),
                    linkedMissionId = service.GetLinkedMissionId(command),
                    linkedCodeNoteNodeIds = service.GetLinkedCodeNoteNodeIds(command)
                })
                .ToList();

            // The count is taken after Take, so it reflects the returned items, not the total
            // number of commands on the canvas.
            return Task.FromResult(JsonSerializer.Serialize(new { count = result.Count, commands = result }, JsonOptions));
        }
    }

    /// <summary>
    /// Creates a memo from an objective. The title, mode, role, constraints and position are
    /// optional.
    /// </summary>
    private sealed class CanvasCreateAgentCommandTool(IServiceScopeFactory scopeFactory) : ScopedAgentCommandTool(scopeFactory)
    {
        public override string Name => "Canvas.CreateAgentCommand";
        public override string Description => "Create an Agent Command memo on the current canvas. Args: objective (string, required), title (string, optional), constraints (string, optional), mode (Task|Coding, optional), requestedRole (optional), x (number, optional), y (number, optional).";

        protected override Task<string> ExecuteScopedAsync(
            IServiceProvider services,
            Dictionary<string, object> arguments,
            CancellationToken cancellationToken)
        {
            var objective = TryGetString(arguments, "objective");
            if (string.IsNullOrWhiteSpace(objective))
            {
                return Task.FromResult("Error: 'objective' is required.");
            }

            var title = TryGetString(arguments, "title");
            // A missing or unparseable mode falls back to the enum's default value, while
            // requestedRole stays null when absent.
            var mode = TryGetEnum<AgentCommandMode>(arguments, "mode").GetValueOrDefault();
            var requestedRole = TryGetEnum<AgentRole>(arguments, "requestedRole");
            var constraints = TryGetString(arguments, "constraints");
            var x = TryGetDouble(arguments, "x");
            var y = TryGetDouble(arguments, "y");

            var service = services.GetRequiredService<AgentCommandService>();
            // A blank title becomes "Agent". Title and objective are trimmed, but constraints are
            // passed through as given; null x or y is forwarded unchanged.
            var nodeId = service.AddAgentCommand(new AgentCommandDraft(
                string.IsNullOrWhiteSpace(title) ? "Agent" : title.Trim(),
                objective.Trim(),
                constraints,
                mode,
                requestedRole), x, y);

            return Task.FromResult(JsonSerializer.Serialize(new
            {
                success = true,
                nodeId
            }, JsonOptions));
        }
    }

    /// <summary>
    /// Builds a patch in which each field is parsed independently; an unparseable value, such as an
    /// unknown status, yields null exactly as if it were omitted.
    /// </summary>
    private sealed class CanvasUpdateAgentCommandTool(IServiceScopeFactory scopeFactory) : ScopedAgentCommandTool(scopeFactory)
    {
        public override string Name => "Canvas.UpdateAgentCommand";
        public override string Description => "Update an existing Agent Command memo. Args: nodeId (guid, required), title/objective/constraints/mode/requestedRole/status/plannerSummary/plannedSkills/plannedTools/plannedConcepts/linkedCodeNoteNodeIds/linkedMissionId/linkedWorkItemIds/lastExecutedAtUtc (all optional).";

        protected override Task<string> ExecuteScopedAsync(
            IServiceProvider services,
            Dictionary<string, object> arguments,
            CancellationToken cancellationToken)
        {
            var nodeId = TryGetGuid(arguments, "nodeId");
            if (!nodeId.HasValue)
            {
                return Task.FromResult("Error: 'nodeId' is required.");
            }

            var service = services.GetRequiredService<AgentCommandService>();
            var patch = new AgentCommandPatch(
                Title: TryGetString(arguments, "title"),
                Objective: TryGetString(arguments, "objective"),
                Constraints: TryGetString(arguments, "constraints"),
                Mode: TryGetEnum<AgentCommandMode>(arguments, "mode"),
                RequestedRole: TryGetEnum<AgentRole>(arguments, "requestedRole"),
                Status: TryGetEnum<AgentCommandStatus>(arguments, "status"),
                PlannerSummary: TryGetString(arguments, "plannerSummary"),
                PlannedSkills: TryGetOptionalStringList(arguments, "plannedSkills"),
                PlannedTools: TryGetOptionalStringList(arguments, "plannedTools"),
                PlannedConcepts: TryGetOptionalStringList(arguments, "plannedConcepts"),
                LinkedCodeNoteNodeIds: TryGetOptionalGuidList(arguments, "linkedCodeNoteNodeIds"),
                LinkedMissionId: TryGetGuid(arguments, "linkedMissionId"),
                LinkedWorkItemIds: TryGetOptionalGuidList(arguments, "linkedWorkItemIds"),
                LastExecutedAtUtc: TryGetDateTime(arguments, "lastExecutedAtUtc"));

            // The success flag in the reply is the service's boolean result, passed through
            // unchanged.
            var updated = service.UpdateAgentCommand(nodeId.Value, patch, "Update agent command from agent");
            return Task.FromResult(JsonSerializer.Serialize(new { success = updated, nodeId }, JsonOptions));
        }
    }

    /// <summary>
    /// The only asynchronous tool here: it awaits the planner and passes the cancellation token
    /// through.
    /// </summary>
    private sealed class CanvasPlanAgentCommandTool(IServiceScopeFactory scopeFactory) : ScopedAgentCommandTool(scopeFactory)
    {
        public override string Name => "Canvas.PlanAgentCommand";
        public override string Description => "Plan an Agent Command memo into requested role, tools, skills, concepts, and linked Code Notes. Args: nodeId (guid, required).";

        protected override async Task<string> ExecuteScopedAsync(
            IServiceProvider services,
            Dictionary<string, object> arguments,
            CancellationToken cancellationToken)
        {
            var nodeId = TryGetGuid(arguments, "nodeId");
            if (!nodeId.HasValue)
            {
                return "Error: 'nodeId' is required.";
            }

            var service = services.GetRequiredService<AgentCommandPlannerService>();
            var plan = await service.PlanAsync(nodeId.Value, cancellationToken);
            // A null plan produces a JSON reply with success false rather than an "Error:" string,
            // so callers must check both shapes.
            if (plan is null)
            {
                return JsonSerializer.Serialize(new { success = false, nodeId, error = "Planning failed or objective was empty." }, JsonOptions);
            }

            // The plan members listed without explicit names serialize under their own names, such
            // as "PlannedSkills", because the options set no naming policy; the explicitly named
            // fields stay camelCase.
            return JsonSerializer.Serialize(new
            {
                success = true,
                nodeId,
                mode = plan.Mode.ToString(),
                requestedRole = plan.RequestedRole.ToString(),
                plan.PlannedSkills,
                plan.PlannedTools,
                plan.PlannedConcepts,
                plan.LinkedCodeNoteNodeIds,
                plan.Summary
            }, JsonOptions);
        }
    }

    /// <summary>
    /// Changes only the status, reusing the same update path as the general update tool.
    /// </summary>
    private sealed class CanvasSetAgentCommandStateTool(IServiceScopeFactory scopeFactory) : ScopedAgentCommandTool(scopeFactory)
    {
        public override string Name => "Canvas.SetAgentCommandState";
        public override string Description => "Set Agent Command status. Args: nodeId (guid, required), status (Draft|Planned|Ready|Running|Completed|Failed|Cancelled, optional).";

        protected override Task<string> ExecuteScopedAsync(
            IServiceProvider services,
            Dictionary<string, object> arguments,
            CancellationToken cancellationToken)
        {
            var nodeId = TryGetGuid(arguments, "nodeId");
            if (!nodeId.HasValue)
            {
                return Task.FromResult("Error: 'nodeId' is required.");
            }

            var service = services.GetRequiredService<AgentCommandService>();
            // Only Status is named, so every other patch member takes its declared default. A
            // missing or unparseable status still reaches the service as a null Status.
            var updated = service.UpdateAgentCommand(
                nodeId.Value,
                new AgentCommandPatch(Status: TryGetEnum<AgentCommandStatus>(arguments, "status")),
                "Set agent command state from agent");

            return Task.FromResult(JsonSerializer.Serialize(new { success = updated, nodeId }, JsonOptions));
        }
    }
}
