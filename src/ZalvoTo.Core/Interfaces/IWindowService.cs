/*
 * Controls the host window: dragging through start, move and end calls, minimize, maximize toggle
 * and query, restoring from a maximized drag, and close.
 */
namespace ZalvoTo.Core.Interfaces
{
    public interface IWindowService
    {
        void StartDrag(int mouseX, int mouseY);
        void DragMove(int mouseX, int mouseY, int messageId = 0);
        void EndDrag();
        void Minimize();
        void ToggleMaximize();
        bool IsMaximized();
        void RestoreFromMaximizedDrag(int mouseX, int mouseY, double mouseXRatio);
        void Close();
    }
}
