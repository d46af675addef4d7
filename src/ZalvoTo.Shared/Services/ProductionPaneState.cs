namespace ZalvoTo.Shared.Services;

/// <summary>
/// Which single side pane of the production space is open. Opening a pane replaces the current
/// one; closing a pane that is not the open one changes nothing.
/// </summary>
public sealed class ProductionPaneState
{
    public ProductionPane Current { get; private set; }

    public bool Is(ProductionPane pane) => Current == pane;

    public void Show(ProductionPane pane) => Current = pane;

    public void Set(ProductionPane pane, bool open)
    {
        if (open) Current = pane;
        else if (Current == pane) Current = ProductionPane.None;
    }
}
