namespace PadWin;

/// <summary>
/// What one step of a pan gesture turns into on the host; the driver's injection loop executes
/// these in order.
/// </summary>
/// <param name="Kind">Which input this step is.</param>
/// <param name="X"><see cref="PanDragStepKind.MoveTo"/> only: where to move the pointer.</param>
/// <param name="Y"><see cref="PanDragStepKind.MoveTo"/> only.</param>
/// <param name="Middle">The mouse button a <see cref="PanDragStepKind.Press"/>/<see cref="PanDragStepKind.Release"/> holds: middle for a middle drag, left for space drag.</param>
public readonly record struct PanDragStep(PanDragStepKind Kind, int X = 0, int Y = 0, bool Middle = false);

/// <summary>
/// One step of a pan gesture's host input for <see cref="PanDrag"/>.
/// </summary>
public enum PanDragStepKind
{
    /// <summary>Move the host pointer to the given screen position.</summary>
    MoveTo,
    /// <summary>Hold Space, so a left-button drag pans the way a middle drag would.</summary>
    SpaceDown,
    /// <summary>Press and hold the mouse button the gesture's pan mode calls for.</summary>
    Press,
    /// <summary>Release the held mouse button.</summary>
    Release,
    /// <summary>Stop holding Space.</summary>
    SpaceUp,
}

/// <summary>
/// Drives a pointer device's pan deltas (the <c>touch:panStart</c>/<c>panMove</c>/<c>panEnd</c>
/// event path) into host middle-drag or space-drag input: one drag for the whole gesture rather
/// than one per pan sample.
/// </summary>
/// <remarks>Deltas accumulate against a rounded running position rather than being rounded one at a time, so a steady sub-pixel pan still travels the pixels it adds up to.</remarks>
public sealed class PanDrag
{
    public const string MiddleDrag = "middleDrag";
    public const string SpaceDrag = "spaceDrag";
    private string? _via;
    private double _x, _y;

    public bool Active => _via is not null;

    /// <summary>
    /// Plans one <c>touch:panStart</c>/<c>panMove</c>/<c>panEnd</c> phase.
    /// </summary>
    /// <param name="via"><see cref="MiddleDrag"/> or <see cref="SpaceDrag"/>, from the event payload.</param>
    /// <param name="dx">The delta, in the tablet's units.</param>
    /// <param name="start"><paramref name="phase"/> <c>"began"</c> only: the host pointer position the drag starts from.</param>
    public IReadOnlyList<PanDragStep> Plan(string phase, string via, double dx, double dy, (int x, int y) start)
    {
        // An end or cancel only releases; a second end releases nothing because the drag is no
        // longer active.
        if (phase is "ended" or "cancelled") return Release();

        var steps = new List<PanDragStep>();
        // A pan move arriving with no drag open starts one, so a lost "began" still yields a drag.
        if (phase == "began" || _via is null)
        {
            // Any drag still held is released first, so two drags never overlap.
            steps.AddRange(Release());
            // An unknown mode releases and stops; no drag is opened and later moves keep retrying.
            if (via is not MiddleDrag and not SpaceDrag) return steps;
            _via = via;
            _x = start.x; _y = start.y;
            steps.Add(new PanDragStep(PanDragStepKind.MoveTo, start.x, start.y));
            // Space goes down before the button, since a left drag only pans while Space is held.
            if (via is SpaceDrag) steps.Add(new PanDragStep(PanDragStepKind.SpaceDown));
            steps.Add(new PanDragStep(PanDragStepKind.Press, Middle: via is MiddleDrag));
        }
        // NaN or infinite deltas are ignored so the running position stays finite.
        if (!double.IsFinite(dx) || !double.IsFinite(dy)) return steps;
        if (dx == 0 && dy == 0) return steps;
        // Example: at 10.4, a 0.3 delta gives 10.7; rounding 10 to 11 moves one pixel, not zero
        // twice.
        var fromX = (int)Math.Round(_x);
        var fromY = (int)Math.Round(_y);
        _x += dx;
        _y += dy;
        var toX = (int)Math.Round(_x);
        var toY = (int)Math.Round(_y);
        // Sub-pixel moves that round to the same pixel send nothing.
        if (toX != fromX || toY != fromY)
            steps.Add(new PanDragStep(PanDragStepKind.MoveTo, toX, toY));
        return steps;
    }

    /// <summary>What to send when an active drag shouldn't be anything: the panel went away, or two drags opened on top of each other.</summary>
    public IReadOnlyList<PanDragStep> Release()
    {
        if (_via is null) return [];
        // The button is released before Space, reversing the order they went down.
        List<PanDragStep> steps = [new PanDragStep(PanDragStepKind.Release, Middle: _via is MiddleDrag)];
        if (_via is SpaceDrag) steps.Add(new PanDragStep(PanDragStepKind.SpaceUp));
        // Cleared so Active turns false and a repeat Release sends nothing.
        _via = null;
        return steps;
    }
}
