/*
 * Checks how PanDrag turns began, changed and ended pan events into mouse and space-key steps,
 * keeping its own drag state between calls.
 */
namespace PadWin.Tests;

using static PanDragStepKind;

public class PanDragTests
{
    /// <summary>
    /// middle defaults to false, so a left-button or space step needs only its kind.
    /// </summary>
    static PanDragStep S(PanDragStepKind k, int x = 0, int y = 0, bool middle = false) => new(k, x, y, middle);

    [Fact]
    public void SpaceDragHoldsSpaceAroundLeftButtonAndReleasesOnce()
    {
        var p = new PanDrag();
        Assert.Equal([S(MoveTo, 100, 200), S(SpaceDown), S(Press)], p.Plan("began", PanDrag.SpaceDrag, 0, 0, (100, 200)));
        Assert.Equal([S(Release), S(SpaceUp)], p.Plan("ended", PanDrag.SpaceDrag, 0, 0, default));
        // A second ended with no drag open yields nothing, so a release is never sent twice.
        Assert.Empty(p.Plan("ended", PanDrag.SpaceDrag, 0, 0, default));
        Assert.False(p.Active);
    }

    [Fact]
    public void SubPixelDeltasAccumulateBeforeRounding()
    {
        var p = new PanDrag();
        // Fractional deltas are summed before rounding, and began's own delta counts. 10 + 0.4 +
        // 0.3 = 10.7 rounds to 11 and moves; adding 0.2 gives 10.9, which still rounds to 11 and
        // emits nothing.
        Assert.Equal([S(MoveTo, 10, 0), S(Press, middle: true)], p.Plan("began", PanDrag.MiddleDrag, 0.4, 0, (10, 0)));
        Assert.Equal([S(MoveTo, 11, 0)], p.Plan("changed", PanDrag.MiddleDrag, 0.3, 0, default));
        Assert.Empty(p.Plan("changed", PanDrag.MiddleDrag, 0.2, 0, default));
    }

    [Fact]
    public void MoveWithNoDragOpenStartsOne()
    {
        var p = new PanDrag();
        // A move with no open drag first opens one at the start point and then applies the delta:
        // (5,5) moved by (2,-1) lands at (7,4).
        Assert.Equal([S(MoveTo, 5, 5), S(Press, middle: true), S(MoveTo, 7, 4)],
            p.Plan("changed", PanDrag.MiddleDrag, 2, -1, (5, 5)));
    }

    [Fact]
    public void BeganWhileActiveReleasesTheOldDragFirst()
    {
        var p = new PanDrag();
        p.Plan("began", PanDrag.SpaceDrag, 0, 0, (0, 0));
        // A new began while a space drag is open releases the button and then space before
        // starting the middle drag.
        Assert.Equal([S(Release), S(SpaceUp), S(MoveTo, 3, 3), S(Press, middle: true)],
            p.Plan("began", PanDrag.MiddleDrag, 0, 0, (3, 3)));
    }

    [Fact]
    public void UnknownModeOnlyReleases()
    {
        var p = new PanDrag();
        p.Plan("began", PanDrag.MiddleDrag, 0, 0, (0, 0));
        // An unknown mode releases the open middle drag and starts nothing.
        Assert.Equal([S(Release, middle: true)], p.Plan("began", "scroll", 1, 1, (0, 0)));
        Assert.False(p.Active);
    }

    [Fact]
    public void NonFiniteDeltaLeavesPositionUntouched()
    {
        var p = new PanDrag();
        p.Plan("began", PanDrag.MiddleDrag, 0, 0, (10, 10));
        // A NaN delta is dropped without touching the position, so the next delta of 1 moves from
        // 10 to 11.
        Assert.Empty(p.Plan("changed", PanDrag.MiddleDrag, double.NaN, 1, default));
        Assert.Equal([S(MoveTo, 11, 10)], p.Plan("changed", PanDrag.MiddleDrag, 1, 0, default));
    }
}
