using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZalvoTo.Core.Models;

namespace ZalvoTo.Shared.Services;

/// <summary>
/// State of the PlanMaster (Agent Execution) canvas: its nodes, the plan steps generated from the
/// goal and the MindMap board, and the execution notes that agents record.
/// </summary>
public sealed class PlanMasterStateService
{
    private const string ExecutionNoteKey = "IsExecutionNote";
    private const string PlanNodeKey = "PlanMasterPlanNode";
    private const int MaxPlanSteps = 12;

    private readonly object _gate = new();
    private readonly List<NodeModel> _nodes = new();
    private readonly List<PlanMasterStep> _steps = new();
    private readonly Dictionary<int, Guid> _stepNodeIds = new();
    private Guid? _selectedNodeId;

    public event Action? OnChange;

    /// <summary>
    /// A copy of the node list; the nodes themselves are the live canvas nodes.
    /// </summary>
    public IReadOnlyList<NodeModel> AllNodes
    {
        get { lock (_gate) return _nodes.ToList(); }
    }

    public NodeModel? SelectedNode
    {
        get { lock (_gate) return _selectedNodeId is { } id ? _nodes.FirstOrDefault(n => n.Id == id) : null; }
    }

    public void SelectNode(Guid? nodeId)
    {
        lock (_gate) _selectedNodeId = nodeId;
        NotifyStateChanged();
    }

    /// <summary>
    /// Adds a node as it is, with no AI run; a node with the same id is replaced.
    /// </summary>
    public void AddNodeDirectly(NodeModel node)
    {
        lock (_gate)
        {
            _nodes.RemoveAll(n => n.Id == node.Id);
            _nodes.Add(node);
        }
        NotifyStateChanged();
    }

    public void DeleteNode(Guid nodeId)
    {
        lock (_gate)
        {
            _nodes.RemoveAll(n => n.Id == nodeId);
            if (_selectedNodeId == nodeId) _selectedNodeId = null;
        }
        NotifyStateChanged();
    }

    /// <summary>
    /// Empties the canvas; the plan steps stay until the next plan replaces them.
    /// </summary>
    public Task ClearAllNodesAsync()
    {
        lock (_gate)
        {
            _nodes.Clear();
            _stepNodeIds.Clear();
            _selectedNodeId = null;
        }
        NotifyStateChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Makes a new plan for the goal: one step per text node of the board, in reading order (top to
    /// bottom, then left to right; both canvases' Y axis points up); with no such node, one step per
    /// sentence of the goal. The goal and its steps are laid out as a column of nodes on the canvas;
    /// without canvas memory the earlier plan's nodes are removed first. The plan column stands left
    /// of the agent's steps.
    /// </summary>
    public Task SetGoalAndGeneratePlanFromMindMapAsync(string goal, string? boardTitle, IEnumerable<NodeModel>? boardNodes, bool preserveCanvasMemory)
    {
        goal = (goal ?? string.Empty).Trim();
        var steps = (boardNodes ?? Enumerable.Empty<NodeModel>())
            .Where(n => n != null && (!string.IsNullOrWhiteSpace(n.Prompt) || !string.IsNullOrWhiteSpace(n.Response)))
            .OrderByDescending(n => n.PositionY).ThenBy(n => n.PositionX)
            .Take(MaxPlanSteps)
            .Select(n => new PlanMasterStep
            {
                Title = Truncate(FirstLine(string.IsNullOrWhiteSpace(n.Prompt) ? n.Response : n.Prompt), 80),
                Description = Truncate(string.IsNullOrWhiteSpace(n.Prompt) ? string.Empty : n.Response?.Trim(), 300),
                SourceNodeId = n.Id
            })
            .ToList();

        if (steps.Count == 0)
        {
            steps = goal.Split(new[] { '\n', '.', '!', '?', '。' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Take(MaxPlanSteps)
                .Select(s => new PlanMasterStep { Title = Truncate(s, 80), Description = s.Length > 80 ? s : "" })
                .ToList();
        }

        for (var i = 0; i < steps.Count; i++) steps[i].StepNumber = i + 1;

        lock (_gate)
        {
            if (!preserveCanvasMemory)
            {
                _nodes.RemoveAll(n => n.Metadata.ContainsKey(PlanNodeKey));
            }

            // A new plan goes below every plan node still on the canvas (the canvas's Y axis points up).
            var planNodes = _nodes.Where(n => n.Metadata.ContainsKey(PlanNodeKey)).ToList();
            var y = planNodes.Count == 0 ? 0 : planNodes.Min(n => n.PositionY - n.Height) - 60;

            var goalNode = CreatePlanNode(string.IsNullOrWhiteSpace(boardTitle) ? "Goal" : $"Goal · {boardTitle.Trim()}", goal, "goal", y);
            _nodes.Add(goalNode);

            _steps.Clear();
            _steps.AddRange(steps);
            _stepNodeIds.Clear();
            foreach (var step in steps)
            {
                y -= 220;
                var stepNode = CreatePlanNode($"Step {step.StepNumber}: {step.Title}", BuildStepResponse(step), "step", y);
                stepNode.Metadata["PlanStepNumber"] = step.StepNumber.ToString();
                _nodes.Add(stepNode);
                _stepNodeIds[step.StepNumber] = stepNode.Id;
            }
        }

        NotifyStateChanged();
        return Task.CompletedTask;
    }

    public List<PlanMasterStep> GetPlanStepsSnapshot()
    {
        lock (_gate) return _steps.Select(s => s.Copy()).ToList();
    }

    /// <summary>
    /// Sets the status of the numbered step of the current plan, keeps a non-blank note with it and
    /// shows both on the step's node; a number outside the plan changes nothing.
    /// </summary>
    public void UpdatePlanStepStatus(int stepNumber, string status, string? note)
    {
        lock (_gate)
        {
            var step = _steps.FirstOrDefault(s => s.StepNumber == stepNumber);
            if (step == null) return;

            step.Status = status.Trim();
            if (!string.IsNullOrWhiteSpace(note)) step.Note = note.Trim();
            step.UpdatedAt = DateTime.UtcNow;

            if (_stepNodeIds.TryGetValue(stepNumber, out var nodeId) && _nodes.FirstOrDefault(n => n.Id == nodeId) is { } node)
            {
                node.Response = BuildStepResponse(step);
                node.Metadata["PlanStepStatus"] = step.Status;
                node.UpdatedAt = step.UpdatedAt;
            }
        }
        NotifyStateChanged();
    }

    /// <summary>
    /// Puts a note on the canvas and returns its id, or Guid.Empty for blank content. The kind and
    /// the request's metadata go into the node's metadata; a note without a position goes below the
    /// earlier notes in the notes column.
    /// </summary>
    public Guid AddExecutionNote(AgentExecutionNoteRequest request)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.Content)) return Guid.Empty;

        var node = new NodeModel
        {
            ContentType = "note",
            Prompt = request.Title ?? string.Empty,
            Response = request.Content,
            IsLoading = false,
            IsAiEnabled = false,
            Width = request.Width ?? 320,
            Height = request.Height ?? 180,
            Metadata = new Dictionary<string, string>(request.Metadata ?? new Dictionary<string, string>())
        };
        node.Metadata["kind"] = string.IsNullOrWhiteSpace(request.Kind) ? "artifact" : request.Kind.Trim();
        node.Metadata[ExecutionNoteKey] = "true";

        lock (_gate)
        {
            var notes = _nodes.Where(IsExecutionNote).ToList();
            node.PositionX = request.X ?? 560;
            node.PositionY = request.Y ?? (notes.Count == 0 ? 0 : notes.Max(n => n.PositionY + n.Height) + 40);
            _nodes.Add(node);
        }

        NotifyStateChanged();
        return node.Id;
    }

    public List<NodeModel> GetExecutionNotesSnapshot(string? kind = null, int take = 64)
    {
        return GetExecutionNotesSnapshot(ownerAgentId: null, missionId: null, workItemId: null, kind: kind, limit: take);
    }

    /// <summary>
    /// Copies of the execution notes, newest first; each filter given must match the note's
    /// metadata (agentId, missionId, workItemId, kind), ignoring case.
    /// </summary>
    public List<NodeModel> GetExecutionNotesSnapshot(string? ownerAgentId, Guid? missionId, Guid? workItemId, string? kind, int limit)
    {
        return QueryExecutionNotes(n =>
            MetadataMatches(n, "agentId", ownerAgentId) &&
            MetadataMatches(n, "missionId", missionId?.ToString("D")) &&
            MetadataMatches(n, "workItemId", workItemId?.ToString("D")) &&
            MetadataMatches(n, "kind", kind), limit);
    }

    /// <summary>
    /// Like GetExecutionNotesSnapshot, keeping the notes whose title, content or metadata values
    /// hold every word of the query.
    /// </summary>
    public List<NodeModel> SearchExecutionNotesSnapshot(string query, string? kind = null, int take = 64)
    {
        var terms = (query ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return QueryExecutionNotes(n =>
            MetadataMatches(n, "kind", kind) &&
            terms.All(t =>
                (n.Prompt?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (n.Response?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false) ||
                n.Metadata.Values.Any(v => v?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false)), take);
    }

    private List<NodeModel> QueryExecutionNotes(Func<NodeModel, bool> predicate, int limit)
    {
        lock (_gate)
        {
            return _nodes
                .Where(n => IsExecutionNote(n) && predicate(n))
                .OrderByDescending(n => n.UpdatedAt)
                .Take(Math.Max(0, limit))
                .Select(n => n.Clone())
                .ToList();
        }
    }

    private static bool IsExecutionNote(NodeModel node) =>
        node.Metadata.TryGetValue(ExecutionNoteKey, out var flag) && flag == "true";

    private static bool MetadataMatches(NodeModel node, string key, string? expected) =>
        string.IsNullOrWhiteSpace(expected) ||
        (node.Metadata.TryGetValue(key, out var value) && string.Equals(value?.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase));

    private static NodeModel CreatePlanNode(string title, string content, string role, double y)
    {
        var node = new NodeModel
        {
            ContentType = "note",
            Prompt = title,
            Response = content,
            IsLoading = false,
            IsAiEnabled = false,
            PositionX = -1100,
            PositionY = y,
            PositionZ = 0,
            Width = 400,
            Height = 180
        };
        node.Metadata[PlanNodeKey] = role;
        return node;
    }

    private static string BuildStepResponse(PlanMasterStep step)
    {
        var text = $"Status: {step.Status}";
        if (!string.IsNullOrWhiteSpace(step.Description)) text += "\n\n" + step.Description;
        if (!string.IsNullOrWhiteSpace(step.Note)) text += "\n\nNote: " + step.Note;
        return text;
    }

    private static string FirstLine(string? text) =>
        (text ?? string.Empty).Trim().Split('\n')[0].Trim();

    private static string Truncate(string? text, int max)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= max) return text ?? string.Empty;
        return text[..(max - 1)].TrimEnd() + "…";
    }

    private void NotifyStateChanged() => OnChange?.Invoke();
}

/// <summary>
/// One step of the PlanMaster plan; the agent moves it through Pending, Running, Done or Failed.
/// </summary>
public sealed class PlanMasterStep
{
    public int StepNumber { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Status { get; set; } = "Pending";
    public string? Note { get; set; }
    public Guid? SourceNodeId { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    internal PlanMasterStep Copy() => (PlanMasterStep)MemberwiseClone();
}
