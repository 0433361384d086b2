using MelviRix.Platform;

namespace MelviRix.Graph.Core
{
    /// <summary>
    /// The window a GraphPane shows on: screen drawing context, cursor and timers.
    /// </summary>
    public interface CanvasContainer
    {
        object GetDC();
        void ReleaseDC(object dc);
        void SetCursor(CursorType type);
        void SetTimer(GraphObj obj, TimerType type, int ms);
        void KillTimer(GraphObj obj, TimerType type);
    }
}
