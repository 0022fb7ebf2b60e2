/*
 * Converts a stream of pencil phases into PenFrame records that carry Win32-style pointer and pen
 * flags. Sample, Cancel and Release all build their frames through Frame, which updates the shared
 * contact latch and in-range state. Because of that, each frame's Down, Update or Up flag depends
 * on the frames emitted before it. _down follows the stroke as callers report it, while _downLatch
 * and _inRange follow what has been emitted, and the two can differ between calls.
 */
namespace PadWin;

public readonly record struct PenFrame(
    int X, int Y, float Force, bool InContact, bool InRange, uint PointerFlags, uint PenFlags,
    int TiltX, int TiltY);

public sealed class PenSession
{
    public const uint PointerFlagInRange = 0x0002;
    public const uint PointerFlagInContact = 0x0004;
    public const uint PointerFlagFirstButton = 0x0010;
    public const uint PointerFlagPrimary = 0x2000;
    public const uint PointerFlagConfidence = 0x4000;
    public const uint PointerFlagDown = 0x10000;
    public const uint PointerFlagUpdate = 0x20000;
    public const uint PointerFlagUp = 0x40000;

    public const uint PenFlagBarrel = 0x0001;
    public const uint PenFlagInverted = 0x0002;
    public const uint PenFlagEraser = 0x0004;

    private PointerKind _tool = PointerKind.Pen;
    private bool _barrel;
    private bool _inRange;
    /// <summary>
    /// True while the last emitted frame was in contact; it is set and cleared only in Frame.
    /// </summary>
    private bool _downLatch;
    private bool _down;
    /// <summary>
    /// True when contact began from an in-range hover; Lift then keeps the pen in range instead of
    /// also emitting an out-of-range frame.
    /// </summary>
    private bool _hoveredIntoContact;
    private int _lastX;
    private int _lastY;

    public PointerKind Tool => _tool;
    public bool StrokeDown => _down;
    public bool InContact => _downLatch;
    public bool InRange => _inRange;

    public List<PenFrame> Sample(PencilPhase phase, PointerKind kind, bool barrel,
        int x, int y, float force, int tiltX = 0, int tiltY = 0)
    {
        List<PenFrame> frames = [];

        if (phase == PencilPhase.Cancel)
            return Cancel(out _);

        // Hover reports that arrive during a stroke are dropped, so they cannot end the contact.
        if (_down && (phase is PencilPhase.Hover or PencilPhase.HoverExit))
            return frames;

        // A second Down with no Up in between first lifts the open stroke at its last position.
        if (_down && phase == PencilPhase.Down)
            Lift(frames, _lastX, _lastY);

        PointerKind tool = kind == PointerKind.Eraser ? PointerKind.Eraser : PointerKind.Pen;
        // The tool switches only while out of contact. If the old tool was in range, it first
        // leaves range at the last position, so the new tool enters as a fresh pointer.
        if (tool != _tool && !_down && !_downLatch)
        {
            if (_inRange)
                frames.Add(Frame(_lastX, _lastY, 0, false, false));
            _tool = tool;
        }
        _barrel = barrel;
        _lastX = x;
        _lastY = y;

        switch (phase)
        {
            case PencilPhase.Hover:
                frames.Add(Frame(x, y, 0, false, true, tiltX, tiltY));
                break;
            case PencilPhase.Down:
                // Example: Hover then Down at (10,20) finds _inRange true and no latch, so this is
                // true. The contact frame gets the Down flag, and the later Up emits only the
                // in-range lift frame.
                _hoveredIntoContact = _inRange && !_downLatch;
                if (!_inRange)
                    frames.Add(Frame(x, y, 0, false, true, tiltX, tiltY));
                _down = true;
                frames.Add(Frame(x, y, force, true, true, tiltX, tiltY));
                break;
            case PencilPhase.Moved:
                frames.Add(Frame(x, y, force, _down, true, tiltX, tiltY));
                break;
            case PencilPhase.Up:
                Lift(frames, x, y, tiltX, tiltY);
                break;
            case PencilPhase.HoverExit:
                _down = false;
                if (_inRange || _downLatch)
                    frames.Add(Frame(x, y, 0, false, false, tiltX, tiltY));
                break;
        }
        return frames;
    }

    private void Lift(List<PenFrame> frames, int x, int y, int tiltX = 0, int tiltY = 0)
    {
        _down = false;
        frames.Add(Frame(x, y, 0, false, true, tiltX, tiltY));
        if (!_hoveredIntoContact)
            frames.Add(Frame(x, y, 0, false, false, tiltX, tiltY));
    }

    public List<PenFrame> Cancel(out bool touched)
    {
        List<PenFrame> frames = [];
        // touched reports whether contact was open. The lift frame gets the Up flag and leaves
        // _inRange true, so an out-of-range frame always follows it.
        touched = _downLatch;
        if (_downLatch)
            frames.Add(Frame(_lastX, _lastY, 0, false, true));
        if (_inRange)
            frames.Add(Frame(_lastX, _lastY, 0, false, false));
        _down = false;
        return frames;
    }

    public List<PenFrame> Release() => Cancel(out _);

    private PenFrame Frame(int x, int y, float force, bool inContact, bool inRange,
        int tiltX = 0, int tiltY = 0)
    {
        uint pointer = PointerFlagConfidence | PointerFlagPrimary;
        if (inRange) pointer |= PointerFlagInRange;
        if (inContact)
        {
            pointer |= PointerFlagFirstButton | PointerFlagInContact;
            // Down is set for the first contact frame, or when the previous frame was out of
            // range; otherwise contact continues with Update.
            if (!(_inRange && _downLatch))
            {
                pointer |= PointerFlagDown;
                _downLatch = true;
            }
            else pointer |= PointerFlagUpdate;
        }
        else if (_downLatch)
        {
            pointer |= PointerFlagUp;
            _downLatch = false;
        }
        else pointer |= PointerFlagUpdate;

        _inRange = inRange;

        uint pen = 0;
        // An eraser is marked inverted throughout and is also marked as erasing while in contact.
        // The barrel flag is reported only for the pen.
        if (_tool == PointerKind.Eraser)
            pen |= PenFlagInverted | (inContact ? PenFlagEraser : 0U);
        if (_barrel && _tool == PointerKind.Pen)
            pen |= PenFlagBarrel;

        return new PenFrame(x, y, force, inContact, inRange, pointer, pen, tiltX, tiltY);
    }
}
