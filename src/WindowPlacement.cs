using System;

namespace PadWin;

/// <summary>
/// Keep a window on a monitor that still exists.
/// </summary>
public static class WindowPlacement
{
    /// <summary>
    /// The remembered position, moved just far enough that the window fits inside the
    /// given work area. Negative coordinates are ordinary and kept when they fit.
    /// </summary>
    public static (int X, int Y) KeepInside(
        (int X, int Y, int W, int H) window, (int X, int Y, int W, int H) work)
    {
        // Min is applied before Max, so a window wider than the work area lands on its left edge.
        // For example, a width of 800 in a work area at X=0 of width 1920 limits x to at most
        // 1120.
        int x = Math.Max(work.X, Math.Min(window.X, work.X + work.W - window.W));
        int y = Math.Max(work.Y, Math.Min(window.Y, work.Y + work.H - window.H));
        return (x, y);
    }
}
