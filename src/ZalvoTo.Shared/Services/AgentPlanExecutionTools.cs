/*
 * Builds agent tools that let a planning agent read and write two canvases: the MindMap board held
 * by MindMapStateService, and the execution canvas and plan steps held by PlanMasterStateService.
 * CreateForPlanMaster yields four tool instances, each holding the service it acts on. An agent
 * runner calls ExecuteAsync with a loosely typed argument dictionary. The shared TryGet helpers
 * turn those values into strings, ints or doubles with defaults, so a missing or malformed
 * argument falls back instead of throwing. Each tool returns JSON, a confirmation string, or an
 * "Error:" message when a required argument is blank.
 */
using System.Text.Json;
using ZalvoTo.Core.Interfaces;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// PlanMaster plugin tools: MindMap canvas + PlanMaster execution canvas + plan/steps.
/// </summary>
public static class AgentPlanExecutionTools
{
    /// <summary>
    /// This is a lazy iterator, so the tool objects are created only as the caller enumerates. Each
    /// enumeration creates new instances over the same two services.
    /// </summary>
    public static IEnumerable<IAgentTool> CreateForPlanMaster(MindMapStateService mindMap, PlanMasterStateService planMaster)
    {
        yield return new CanvasListMindMapNodesTool(mindMap);
        yield return new PlanListStepsTool(planMaster);
        yield return new PlanSetStepStatusTool(planMaster);
        yield return new PlanCreateNoteTool(planMaster);
    }

    /// <summary>
    /// Gives a read-only view of the current board as indented JSON with the board id, title, count
    /// and short node summaries.
    /// </summary>
    private sealed class CanvasListMindMapNodesTool : IAgentTool
    {
        private readonly MindMapStateService _mindMap;

        public CanvasListMindMapNodesTool(MindMapStateService mindMap) => _mindMap = mindMap;

        public string Name => "Canvas.ListMindMapNodes";
        public string Description => "List nodes from the current MindMap board. Args: max (int, optional).";
        public bool RequiresApproval => false;

        /// <summary>
        /// Nulls are filtered before Take, so they do not use up the max count. Nodes come in
        /// AllNodes order, and count is the number returned, not the board total. Prompt is cut to
        /// 200 characters and response to 500.
        /// </summary>
        public Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
        {
            // A missing or unparsable max gives 60, and zero or a negative value is also turned
            // into 60, so the caller cannot ask for an empty list.
            var max = TryGetInt(arguments, "max", 60);
            if (max <= 0) max = 60;

            var nodes = _mindMap.AllNodes
                .Where(n => n != null)
                .Take(max)
                .Select(n => new
                {
                    id = n.Id,
                    kind = n.ContentType,
                    prompt = Truncate(n.Prompt, 200),
                    response = Truncate(n.Response, 500),
                    aiEnabled = n.IsAiEnabled
                })
                .ToList();

            var payload = new
            {
                boardId = _mindMap.CurrentBoardId,
                boardTitle = _mindMap.CurrentBoardTitle,
                count = nodes.Count,
                nodes
            };

            return Task.FromResult(JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private sealed class CanvasCreateMindMapNoteTool : IAgentTool
    {
        private readonly MindMapStateService _mindMap;

        public CanvasCreateMindMapNoteTool(MindMapStateService mindMap) => _mindMap = mindMap;

        public string Name => "Canvas.CreateMindMapNote";
        public string Description => "Create a note node on the current MindMap board. Args: content (string, required), title (string, optional), x (number, optional), y (number, optional).";
        /// <summary>
        /// This tool is marked as requiring approval, unlike the other tools in this class.
        /// </summary>
        public bool RequiresApproval => true;

        public async Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
        {
            var content = TryGetString(arguments, "content");
            if (string.IsNullOrWhiteSpace(content)) return "Error: 'content' is required.";

            var title = TryGetString(arguments, "title");
            var x = TryGetDouble(arguments, "x", 0);
            var y = TryGetDouble(arguments, "y", 0);

            // The title falls back to "Note", and position defaults to the origin when x or y is
            // absent. The size is fixed at 420 by 260.
            var node = new ZalvoTo.Core.Models.NodeModel
            {
                ContentType = "note",
                Prompt = string.IsNullOrWhiteSpace(title) ? "Note" : title,
                Response = content,
                IsLoading = false,
                PositionX = x,
                PositionY = y,
                PositionZ = 0,
                Width = 420,
                Height = 260
            };

            await _mindMap.AddNodeAsync(node);
            // node.Id is read after AddNodeAsync has completed, so the message carries whatever id
            // the node holds once added.
            return $"Created MindMap note node: {node.Id}";
        }
    }

    private sealed class PlanListStepsTool : IAgentTool
    {
        private readonly PlanMasterStateService _plan;

        public PlanListStepsTool(PlanMasterStateService plan) => _plan = plan;

        public string Name => "Plan.ListSteps";
        public string Description => "List the current plan steps from PlanMaster. Args: none.";
        public bool RequiresApproval => false;

        /// <summary>
        /// Takes no arguments; the snapshot from GetPlanStepsSnapshot is serialized as indented
        /// JSON as it is.
        /// </summary>
        public Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
        {
            var steps = _plan.GetPlanStepsSnapshot();
            return Task.FromResult(JsonSerializer.Serialize(steps, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    private sealed class PlanSetStepStatusTool : IAgentTool
    {
        private readonly PlanMasterStateService _plan;

        public PlanSetStepStatusTool(PlanMasterStateService plan) => _plan = plan;

        public string Name => "Plan.SetStepStatus";
        public string Description => "Update a plan step status in PlanMaster. Args: stepNumber (int, required), status (string, required: Pending|Running|Done|Failed), note (string, optional).";
        public bool RequiresApproval => false;

        public Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
        {
            // The -1 default makes a missing or unparsable stepNumber fail the positive check
            // below. A double such as 2.7 is truncated to 2 by TryGetInt.
            var stepNumber = TryGetInt(arguments, "stepNumber", -1);
            var status = TryGetString(arguments, "status");
            var note = TryGetString(arguments, "note");

            if (stepNumber <= 0) return Task.FromResult("Error: 'stepNumber' must be a positive integer.");
            if (string.IsNullOrWhiteSpace(status)) return Task.FromResult("Error: 'status' is required.");

            // The status text is passed on as given, since only blank values are rejected here,
            // and the confirmation echoes it back.
            _plan.UpdatePlanStepStatus(stepNumber, status, note);
            return Task.FromResult($"Updated step {stepNumber} status to '{status}'.");
        }
    }

    private sealed class PlanCreateNoteTool : IAgentTool
    {
        private readonly PlanMasterStateService _plan;

        public PlanCreateNoteTool(PlanMasterStateService plan) => _plan = plan;

        public string Name => "Plan.CreateNote";
        public string Description => "Create a note node on the PlanMaster (Agent Execution) canvas. Use this to record execution results, insights, or artifacts. Args: content (string, required), title (string, optional), kind (string, optional), agentId/missionId/workItemId (string, optional), goalProgress/survivalScore/profitScore (string, optional), x (number, optional), y (number, optional).";
        public bool RequiresApproval => false;

        public Task<string> ExecuteAsync(Dictionary<string, object?> arguments, CancellationToken cancellationToken = default)
        {
            var content = TryGetString(arguments, "content");
            if (string.IsNullOrWhiteSpace(content)) return Task.FromResult("Error: 'content' is required.");

            var title = TryGetString(arguments, "title");
            var kind = TryGetString(arguments, "kind");
            var agentId = TryGetString(arguments, "agentId");
            var missionId = TryGetString(arguments, "missionId");
            var workItemId = TryGetString(arguments, "workItemId");
            var goalProgress = TryGetString(arguments, "goalProgress");
            var survivalScore = TryGetString(arguments, "survivalScore");
            var profitScore = TryGetString(arguments, "profitScore");
            var x = TryGetDouble(arguments, "x", 0);
            var y = TryGetDouble(arguments, "y", 0);

            // Only non-blank identifier and score arguments become metadata entries, each trimmed,
            // so the dictionary may be empty but never holds blank values.
            var metadata = new Dictionary<string, string>();
            if (!string.IsNullOrWhiteSpace(agentId)) metadata["agentId"] = agentId.Trim();
            if (!string.IsNullOrWhiteSpace(missionId)) metadata["missionId"] = missionId.Trim();
            if (!string.IsNullOrWhiteSpace(workItemId)) metadata["workItemId"] = workItemId.Trim();
            if (!string.IsNullOrWhiteSpace(goalProgress)) metadata["goalProgress"] = goalProgress.Trim();
            if (!string.IsNullOrWhiteSpace(survivalScore)) metadata["survivalScore"] = survivalScore.Trim();
            if (!string.IsNullOrWhiteSpace(profitScore)) metadata["profitScore"] = profitScore.Trim();

            // Kind defaults to "artifact" and the title to a fixed default label, and both are
            // trimmed, while content is stored untrimmed.
            var nodeId = _plan.AddExecutionNote(new AgentExecutionNoteRequest
            {
                Kind = string.IsNullOrWhiteSpace(kind) ? "artifact" : kind.Trim(),
                Title = string.IsNullOrWhiteSpace(title) ? "에이전트 메모" : title.Trim(),
                Content = content,
                Metadata = metadata,
                X = x,
                Y = y
            });

            return Task.FromResult($"Created PlanMaster note node: {nodeId}");
        }
    }

    /// <summary>
    /// Any non-null value becomes its ToString text, so a number or another object passed in is
    /// accepted as a string.
    /// </summary>
    private static string? TryGetString(Dictionary<string, object?> args, string key)
    {
        if (args is null) return null;
        if (!args.TryGetValue(key, out var v) || v is null) return null;
        return v.ToString();
    }

    /// <summary>
    /// Accepts a boxed int, long or double directly, and other types go through their text with
    /// int.TryParse. A double is truncated toward zero, so 3.9 gives 3 and -0.5 gives 0.
    /// </summary>
    private static int TryGetInt(Dictionary<string, object?> args, string key, int defaultValue)
    {
        if (args is null) return defaultValue;
        if (!args.TryGetValue(key, out var v) || v is null) return defaultValue;

        if (v is int i) return i;
        if (v is long l) return (int)l;
        if (v is double d) return (int)d;
        if (int.TryParse(v.ToString(), out var p)) return p;
        return defaultValue;
    }

    /// <summary>
    /// Numeric boxes widen to double directly. Anything else is parsed from its text with
    /// double.TryParse under the current culture, falling back to the default if that fails.
    /// </summary>
    private static double TryGetDouble(Dictionary<string, object?> args, string key, double defaultValue)
    {
        if (args is null) return defaultValue;
        if (!args.TryGetValue(key, out var v) || v is null) return defaultValue;

        if (v is double d) return d;
        if (v is float f) return f;
        if (v is int i) return i;
        if (v is long l) return l;
        if (double.TryParse(v.ToString(), out var p)) return p;
        return defaultValue;
    }

    /// <summary>
    /// Null and empty strings come back unchanged. A longer string keeps its first max characters
    /// plus an ellipsis, so at max 500 a 205-character response is untouched while a 600-character
    /// one becomes 501 characters.
    /// </summary>
    private static string? Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return s;
        if (max <= 0) return string.Empty;
        if (s.Length <= max) return s;
        return s.Substring(0, max) + "…";
    }
}
