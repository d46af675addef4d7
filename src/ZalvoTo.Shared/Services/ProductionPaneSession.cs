namespace ZalvoTo.Shared.Services;

/// <summary>
/// Tracks whether a production space is open beside the canvas, so dialogs can tell that they
/// share the screen with it. Each open view holds the session under its own owner id.
/// </summary>
public sealed class ProductionPaneSession
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, Guid> _rootByOwner = new();

    public event Action? Changed;

    /// <summary>True while at least one production view holds the session.</summary>
    public bool Active
    {
        get { lock (_gate) return _rootByOwner.Count > 0; }
    }

    public void Acquire(Guid owner, Guid rootId)
    {
        bool changed;
        lock (_gate)
        {
            changed = !_rootByOwner.TryGetValue(owner, out var current) || current != rootId;
            _rootByOwner[owner] = rootId;
        }
        if (changed) Changed?.Invoke();
    }

    public void Release(Guid owner)
    {
        bool changed;
        lock (_gate) changed = _rootByOwner.Remove(owner);
        if (changed) Changed?.Invoke();
    }
}
