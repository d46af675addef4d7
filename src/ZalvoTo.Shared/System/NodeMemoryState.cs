namespace ZalvoTo.Shared.System;

/// <summary>
/// The JSON document of one agent node's workspace memory (notes/node-memory.json by default).
/// The NodeMemory tools edit it, and the mind loop merges it into an agent's mind state.
/// </summary>
public sealed class NodeMemoryState
{
    public string Mission { get; set; } = string.Empty;
    public string CurrentIntent { get; set; } = string.Empty;
    public List<string> Facts { get; set; } = [];
    public List<string> OpenLoops { get; set; } = [];
    public List<string> Blockers { get; set; } = [];
    public List<string> TouchedFiles { get; set; } = [];
    public List<string> ArtifactRefs { get; set; } = [];
    public List<string> FailurePatterns { get; set; } = [];
    public List<string> Decisions { get; set; } = [];
    public List<string> WorkingMemory { get; set; } = [];
    public string? UpdatedAtUtc { get; set; }
}
