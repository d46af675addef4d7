namespace ZalvoTo.Shared.Services;

/// <summary>
/// The remote fleet monitor of the canvas (nodes keyed by RemoteFleetNodeKeys). The MindMap page
/// injects it; no caller uses a member of it yet, so it holds none.
/// </summary>
public sealed class RemoteFleetCanvasService
{
}
