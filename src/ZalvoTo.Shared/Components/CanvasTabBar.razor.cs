/*
 * Renders a row of canvas tabs from the parent-supplied `Tabs` list, plus a button that requests a
 * new tab. Selecting, closing (by close button or middle click) and new-tab requests are passed to
 * the parent's callbacks. Drag and drop reorders `Tabs` in place, with `_dragSourceId` and
 * `_dragOverId` tracking the drag between the browser's drag events.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalvoTo.Shared.Models;
using ZalvoTo.Shared.Services;

namespace ZalvoTo.Shared.Components;

/// <summary>Single responsibility: render the Canvas tab row and surface tab events.</summary>
public class CanvasTabBar : ComponentBase
{
    /// <summary>
    /// `OnDrop` mutates this list instance directly, so the parent's own list is reordered as well.
    /// </summary>
    [Parameter] public List<TabItem> Tabs { get; set; } = new();
    [Parameter] public Guid? ActiveTabId { get; set; }
    [Parameter] public EventCallback<Guid> OnTabSelected { get; set; }
    [Parameter] public EventCallback<Guid> OnTabClosed { get; set; }
    [Parameter] public EventCallback OnNewTabRequested { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "canvas-tab-bar");

        foreach (var tab in Tabs)
        {
            // When `ActiveTabId` is null, no tab is active.
            var isActive = tab.BoardId == ActiveTabId;
            var dragOverClass = _dragOverId == tab.BoardId ? "drag-over" : "";

            builder.OpenElement(2, "div");
            // Produces, for example, "canvas-tab active drag-over" for the active tab under a
            // drag, or "canvas-tab  " with extra spaces for a plain tab.
            builder.AddAttribute(3, "class", "canvas-tab " + (isActive ? "active" : "") + " " + dragOverClass);
            builder.AddAttribute(4, "draggable", "true");
            builder.AddAttribute(5, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDragStart(tab.BoardId)));
            builder.AddAttribute(6, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, e => OnDragOver(e, tab.BoardId)));
            // The browser permits a drop only when `dragover` has its default prevented; without
            // this, `ondrop` would not fire.
            builder.AddEventPreventDefaultAttribute(7, "ondragover", true);
            builder.AddAttribute(8, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDragLeave()));
            builder.AddAttribute(9, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDrop(tab.BoardId)));
            builder.AddAttribute(10, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, () => OnDragEnd()));
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTabSelected.InvokeAsync(tab.BoardId)));
            builder.AddAttribute(12, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleMouseDown(e, tab.BoardId)));
            builder.AddAttribute(13, "title", tab.Title);

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "tab-title");
            builder.AddContent(16, tab.Title);
            builder.CloseElement();

            // An inactive tab with unsaved changes shows only the dot, with no close button, so
            // middle click is its only way to close from this bar.
            if (tab.IsDirty && !isActive)
                builder.AddMarkupContent(17, "<span class=\"dirty-dot\">●</span>");

            if (!tab.IsDirty || isActive)
            {
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "close-btn");
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTabClosed.InvokeAsync(tab.BoardId)));
                // Stops the click from reaching the tab's own `onclick`, so closing does not also
                // select the tab.
                builder.AddEventStopPropagationAttribute(21, "onclick", true);
                builder.AddAttribute(22, "title", "Close tab");
                builder.AddMarkupContent(23, "<i class=\"fa-solid fa-xmark\"></i>");
                builder.CloseElement();
            }

            if (tab.IsDirty && isActive)
            {
                builder.OpenElement(24, "button");
                builder.AddAttribute(25, "class", "close-btn");
                builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnTabClosed.InvokeAsync(tab.BoardId)));
                builder.AddEventStopPropagationAttribute(27, "onclick", true);
                builder.AddAttribute(28, "title", "Close tab (unsaved changes)");
                builder.AddMarkupContent(29, "<span class=\"dirty-dot-inline\">●</span>");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(30, "button");
        builder.AddAttribute(31, "class", "canvas-tab-new");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnNewTabRequested));
        builder.AddAttribute(33, "title", "New Canvas");
        builder.AddMarkupContent(34, "<i class=\"fa-solid fa-plus\"></i>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private async Task HandleMouseDown(MouseEventArgs e, Guid boardId)
    {
        if (e.Button == 1) // middle mouse button
            await OnTabClosed.InvokeAsync(boardId);
    }

    // ── drag & drop ──────────────────────────────────────────────────────
    private Guid? _dragSourceId;
    private Guid? _dragOverId;

    private void OnDragStart(Guid boardId) => _dragSourceId = boardId;

    /// <summary>
    /// Highlights the target only when the drag started in this bar and the target is a different
    /// tab.
    /// </summary>
    private void OnDragOver(DragEventArgs e, Guid boardId)
    {
        if (_dragSourceId.HasValue && _dragSourceId != boardId)
            _dragOverId = boardId;
    }

    private void OnDragLeave() => _dragOverId = null;

    /// <summary>
    /// Both indices are found before removal. Example with [A,B,C]: dragging A onto C gives from 0,
    /// to 2, then [B,C] and insert at 2 gives [B,C,A]. Dragging C onto A gives from 2, to 0, which
    /// yields [C,A,B]. A tab moved right lands after the target, and one moved left lands before
    /// it.
    /// </summary>
    private void OnDrop(Guid targetId)
    {
        _dragOverId = null;
        // A null source means the drag did not start on one of these tabs.
        if (_dragSourceId is null || _dragSourceId == targetId) return;

        var fromIdx = Tabs.FindIndex(t => t.BoardId == _dragSourceId.Value);
        var toIdx   = Tabs.FindIndex(t => t.BoardId == targetId);
        if (fromIdx < 0 || toIdx < 0) return;

        var moved = Tabs[fromIdx];
        Tabs.RemoveAt(fromIdx);
        Tabs.Insert(toIdx, moved);
        _dragSourceId = null;
        StateHasChanged();
    }

    /// <summary>
    /// Clears both ids when the drag ends, including drops outside any tab, so no highlight is left
    /// behind.
    /// </summary>
    private void OnDragEnd()
    {
        _dragSourceId = null;
        _dragOverId   = null;
    }
}
