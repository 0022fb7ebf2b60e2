namespace PadWin.Tests;

public class DisplayMathTests
{
    static readonly ScreenRect[] Before = [new(1, 0, 0, 1920, 1080, true), new(2, 1920, 0, 1920, 1080, false)];

    static readonly ScreenRect[][] After =
    [
        // 0: the second monitor kept its place under a new id, and the list order changed.
        [new(9, 1920, 0, 2560, 1440, false), new(1, 0, 0, 1920, 1080, true)],
        // 1: the second monitor moved but kept its id.
        [new(1, 0, 0, 1920, 1080, true), new(2, 0, 1080, 1920, 1080, false)],
        // 2: nothing matches; the main one is second.
        [new(5, 0, 100, 1920, 1080, false), new(6, 3840, 0, 1920, 1080, true)],
        // 3: nothing matches and nothing is main.
        [new(5, 0, 100, 1920, 1080, false), new(6, 3840, 0, 1920, 1080, false)],
        // 4: no monitors.
        [],
    ];

    [Theory]
    [InlineData(1, 0, 0)]
    [InlineData(1, 1, 1)]
    [InlineData(1, 2, 1)]
    [InlineData(1, 3, 0)]
    [InlineData(1, 4, 0)]
    [InlineData(2, 1, 0)]
    [InlineData(-1, 2, 1)]
    public void ActiveAfterChangeMatchesPositionThenIdThenPrimary(int activeBefore, int after, int expected) =>
        Assert.Equal(expected, DisplayChanges.ActiveAfterChange(Before, activeBefore, After[after]));

    static readonly ScreenRect[] Monitors =
        [.. Before, new(3, 0, 2000, 50000, 50000, false)];

    [Theory]
    [InlineData(1800, 100, 400, 300, 1920, 100, 280, 300)] // most of it on the second
    [InlineData(1880, 100, 80, 300, 1880, 100, 40, 300)]   // equal halves: the earlier wins
    [InlineData(0, 2000, 50000, 50000, 0, 2000, 50000, 50000)] // area past int
    [InlineData(100, 1060, 500, 100, 0, 0, 0, 0)]          // 500x20 on screen: too small
    [InlineData(5000, 0, 100, 100, 0, 0, 0, 0)]            // off every monitor
    public void ClampRegionFitsToTheMonitorHoldingMost(int x, int y, int w, int h, int ex, int ey, int ew, int eh)
    {
        (int, int, int, int)? expected = ew == 0 ? null : (ex, ey, ew, eh);
        Assert.Equal(expected, DisplayChanges.ClampRegion((x, y, w, h), Monitors));
    }

    [Theory]
    [InlineData(0, 1, false)]
    [InlineData(1, 0, true)]  // same position, other size
    [InlineData(0, 2, true)]  // index past the list
    [InlineData(-1, 0, true)]
    public void StreamedMonitorChangedByGeometry(int activeBefore, int activeAfter, bool expected) =>
        Assert.Equal(expected, DisplayChanges.StreamedMonitorChanged(Before, activeBefore, After[0], activeAfter));
}
