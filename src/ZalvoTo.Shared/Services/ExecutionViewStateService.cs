/*
 * Holds selection and view state for agent execution: the set of selected agents and which one is
 * primary, the direct-instruction queue mode, and a visibility flag with the last hidden and shown
 * times. Every read and write goes through one lock, and the getters return values or a copied
 * list, so callers never hold the live set. Only selection and queue-mode changes raise
 * OnSelectionChanged, after the lock is released and only when a value actually differs.
 */
namespace ZalvoTo.Shared.Services;

public sealed class ExecutionViewStateService
{
    private readonly object _lock = new();
    private readonly HashSet<Guid> _selectedAgentIds = new();
    private Guid? _primarySelectedAgentId;
    private bool _isDocumentVisible = true;
    private AgentDirectInstructionQueueMode _directInstructionQueueMode;
    private DateTime? _lastDocumentHiddenAtUtc;
    private DateTime? _lastDocumentVisibleAtUtc;

    public event Action? OnSelectionChanged;

    public Guid? GetPrimarySelectedAgentId()
    {
        lock (_lock)
        {
            return _primarySelectedAgentId;
        }
    }

    /// <summary>
    /// Returns a snapshot copy taken under the lock; its order follows HashSet enumeration and is
    /// not meaningful.
    /// </summary>
    public List<Guid> GetSelectedAgentIds()
    {
        lock (_lock)
        {
            return _selectedAgentIds.ToList();
        }
    }

    public AgentDirectInstructionQueueMode GetDirectInstructionQueueMode()
    {
        lock (_lock)
        {
            return _directInstructionQueueMode;
        }
    }

    public bool IsDocumentVisible()
    {
        lock (_lock)
        {
            return _isDocumentVisible;
        }
    }

    public DateTime? GetLastDocumentHiddenAtUtc()
    {
        lock (_lock)
        {
            return _lastDocumentHiddenAtUtc;
        }
    }

    public DateTime? GetLastDocumentVisibleAtUtc()
    {
        lock (_lock)
        {
            return _lastDocumentVisibleAtUtc;
        }
    }

    /// <summary>
    /// Only the timestamp matching the new state is written, so the other keeps its previous value.
    /// Repeating the same flag still overwrites that timestamp.
    /// </summary>
    public void RecordDocumentVisibility(bool isVisible, DateTime? eventAtUtc = null)
    {
        var resolvedAtUtc = eventAtUtc ?? DateTime.UtcNow;
        lock (_lock)
        {
            _isDocumentVisible = isVisible;
            if (isVisible)
            {
                _lastDocumentVisibleAtUtc = resolvedAtUtc;
            }
            else
            {
                _lastDocumentHiddenAtUtc = resolvedAtUtc;
            }
        }
    }

    public void SetDirectInstructionQueueMode(AgentDirectInstructionQueueMode queueMode)
    {
        var changed = false;
        lock (_lock)
        {
            if (_directInstructionQueueMode != queueMode)
            {
                _directInstructionQueueMode = queueMode;
                changed = true;
            }
        }

        // Raised outside the lock so subscribers run without the lock held.
        if (changed)
        {
            OnSelectionChanged?.Invoke();
        }
    }

    /// <summary>
    /// Empties the set and nulls the primary; the event fires only if something was selected
    /// before.
    /// </summary>
    public void ClearSelection()
    {
        SetSelection(Array.Empty<Guid>(), null);
    }

    public void SetSelection(IEnumerable<Guid> selectedAgentIds, Guid? primarySelectedAgentId)
    {
        var changed = false;

        lock (_lock)
        {
            // Empty GUIDs are dropped and duplicates collapse, so [a, a, Empty] becomes {a}.
            var nextSelected = selectedAgentIds
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToHashSet();

            // Membership is compared, not order, so the same ids in a different order are not a
            // change.
            if (!_selectedAgentIds.SetEquals(nextSelected))
            {
                _selectedAgentIds.Clear();
                foreach (var id in nextSelected)
                {
                    _selectedAgentIds.Add(id);
                }

                changed = true;
            }

            // A requested primary outside the new set is ignored; the first id in set enumeration
            // order is used instead.
            var nextPrimary = primarySelectedAgentId.HasValue && _selectedAgentIds.Contains(primarySelectedAgentId.Value)
                ? primarySelectedAgentId
                : _selectedAgentIds.FirstOrDefault();

            // An empty set makes FirstOrDefault return Guid.Empty, which is stored as no primary.
            if (nextPrimary == Guid.Empty)
            {
                nextPrimary = null;
            }

            // A primary change alone counts as a change, even when the set is unchanged.
            if (_primarySelectedAgentId != nextPrimary)
            {
                _primarySelectedAgentId = nextPrimary;
                changed = true;
            }
        }

        if (changed)
        {
            OnSelectionChanged?.Invoke();
        }
    }
}
