namespace ZalvoTo.Core.Skills;

/// <summary>
/// What a skill is and what it needs: its id and display name, the plan, tools and permissions it
/// requires, the JSON schema of its input fields and the points one run costs.
/// </summary>
public sealed class SkillManifest
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>Skills are listed in ascending Priority.</summary>
    public int Priority { get; set; }
    public string RequiredPlan { get; set; } = string.Empty;
    public List<string> RequiredTools { get; } = new();
    public List<string> Permissions { get; } = new();
    public string InputSchemaJson { get; set; } = string.Empty;
    public string PromptPackPath { get; set; } = string.Empty;
    public string CanvasTemplatePath { get; set; } = string.Empty;
    public string DefaultModelPolicy { get; set; } = string.Empty;
    public int BasePointCost { get; set; }
    public bool RequiresApprovalForPublish { get; set; }
}

/// <summary>The input of one run: the user's field values and the text of the selected node.</summary>
public sealed class SkillInput
{
    public string? SourceNodeId { get; set; }
    public string? SourceText { get; set; }
    public string? Locale { get; set; }
    public Dictionary<string, string> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The trimmed value of a field, or the fallback when it is missing or blank.</summary>
    public string? GetString(string key, string? fallback = null)
    {
        if (Fields is null || !Fields.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
            return fallback;
        return value.Trim();
    }
}

/// <summary>Where and for whom a skill runs.</summary>
public sealed class SkillContext
{
    public string? BoardId { get; set; }
    public string? Locale { get; set; }
    public string? Plan { get; set; }
    public string? ModelPolicy { get; set; }
    /// <summary>False keeps every result a draft: nothing may be published outside the canvas.</summary>
    public bool AllowExternalPublish { get; set; }
}

public sealed class SkillEstimate
{
    public int EstimatedPoints { get; set; }
    public int EstimatedNodeCount { get; set; }
    /// <summary>True when the run must not start before the user approves it.</summary>
    public bool RequiresApproval { get; set; }
    public List<string> Notes { get; } = new();
}

/// <summary>A node a skill asks to place on the canvas.</summary>
public sealed class SkillCanvasNodeDraft
{
    public string Title { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string ContentType { get; set; } = "markdown";
    public List<string> Tags { get; } = new();
}

/// <summary>
/// Outcome of one run: the drafted nodes, what to do next and string metadata. CreatedNodeIds is
/// filled by the caller with the ids of the nodes it actually placed.
/// </summary>
public sealed class SkillRunResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int PointsSpent { get; set; }
    public List<SkillCanvasNodeDraft> CanvasNodes { get; set; } = new();
    public List<string> NextActions { get; set; } = new();
    public Dictionary<string, string> Metadata { get; } = new(StringComparer.Ordinal);
    public List<string> CreatedNodeIds { get; } = new();
}
