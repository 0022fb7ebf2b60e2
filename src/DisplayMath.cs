using System;
using System.Collections.Generic;

namespace PadWin;

/// <summary>
/// Pure geometry for display changes: which monitor is streamed after the layout changes,
/// and how a capture region fits onto a monitor. Needs no GUI to test.
/// </summary>
public static class DisplayChanges
{
    /// <summary>
    /// Which monitor should be streamed after a display change, given what was streamed before.
    ///
    /// The monitor is matched first by position, then by its id; if neither matches, or the
    /// previous index is out of range, the primary monitor is chosen.
    /// </summary>
    public static int ActiveAfterChange(IReadOnlyList<ScreenRect> before, int activeBefore,
                                        IReadOnlyList<ScreenRect> after)
    {
        // With no monitors at all, 0 is returned even though it indexes nothing.
        if (after.Count == 0) return 0;
        // If no monitor is marked main, the first one is used instead of -1.
        int primary = Math.Max(0, IndexWhere(after, m => m.IsMain));
        if (activeBefore < 0 || activeBefore >= before.Count) return primary;
        var old = before[activeBefore];
        // Position is tried before id. For example, the monitor at (1920,0) is still streamed even
        // if its id changed.
        int position = IndexWhere(after, m => m.X == old.X && m.Y == old.Y);
        if (position >= 0) return position;
        int id = IndexWhere(after, m => m.Id == old.Id);
        return id >= 0 ? id : primary;
    }

    /// <summary>
    /// Fit a captured region inside the monitor that holds most of it. Returns null when the
    /// region touches no monitor or the fitted part is smaller than 32 pixels on a side.
    /// </summary>
    public static (int X, int Y, int W, int H)? ClampRegion(
        (int X, int Y, int W, int H) region, IReadOnlyList<ScreenRect> monitors)
    {
        // The monitor holding the most of the region, not merely one it overlaps.
        int bestIndex = -1; long bestArea = 0;
        (int X, int Y, int W, int H) best = default;
        for (int i = 0; i < monitors.Count; i++)
        {
            var m = monitors[i];
            int x = Math.Max(region.X, m.X), y = Math.Max(region.Y, m.Y);
            int right = Math.Min(region.X + region.W, m.X + m.W);
            int bottom = Math.Min(region.Y + region.H, m.Y + m.H);
            // The product is computed in long, because two sides of 50000 would overflow int.
            long area = Math.Max(0, right - x) * (long)Math.Max(0, bottom - y);
            // Strictly greater, so on equal overlap the earlier monitor wins, and a zero overlap
            // never selects a monitor.
            if (area <= bestArea) continue;
            bestArea = area; bestIndex = i;
            best = (x, y, right - x, bottom - y);
        }
        // For example, a 100x20 overlap returns null because its height is under 32.
        if (bestIndex < 0 || best.W < 32 || best.H < 32) return null;
        return best;
    }

    private static int IndexWhere(IReadOnlyList<ScreenRect> list, Func<ScreenRect, bool> match)
    {
        for (int i = 0; i < list.Count; i++) if (match(list[i])) return i;
        return -1;
    }

    /// <summary>
    /// Whether the monitor being streamed moved or changed size, by geometry alone.
    /// An index out of range on either side counts as a change.
    /// </summary>
    public static bool StreamedMonitorChanged(IReadOnlyList<ScreenRect> before, int activeBefore,
                                              IReadOnlyList<ScreenRect> after, int activeAfter)
    {
        // Bounds are checked on both lists before indexing, so a bad index means "changed" rather
        // than an exception.
        if (activeBefore < 0 || activeBefore >= before.Count
            || activeAfter < 0 || activeAfter >= after.Count)
            return true;

        var was = before[activeBefore];
        var now = after[activeAfter];
        return was.X != now.X || was.Y != now.Y || was.W != now.W || was.H != now.H;
    }
}

/// <summary>
/// One display's geometry: its id, position, size and whether it is the primary monitor.
/// </summary>
public readonly record struct ScreenRect(
    long Id, int X, int Y, int W, int H, bool IsMain);
