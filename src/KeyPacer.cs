namespace PadWin;

/// <summary>
/// Spaces out key presses on one thread: each key is held for a moment, and the next one waits
/// for a gap after the previous release, so fast repeats are not lost.
/// </summary>
public sealed class KeyPacer(Func<long>? now = null, Action<int>? sleep = null)
{
    /// <summary>How long a key stays down.</summary>
    public const int HoldMs = 10;

    /// <summary>Time between one key going up and the next going down.</summary>
    public const int GapMs = 10;

    private readonly Func<long> _now = now ?? (() => Environment.TickCount64);
    private readonly Action<int> _sleep = sleep ?? Thread.Sleep;
    /// <summary>
    /// Starts far in the past so the first press never waits, and halved so adding GapMs cannot
    /// overflow.
    /// </summary>
    private long _lastUp = long.MinValue / 2;

    /// <summary>A complete keystroke: press, hold, release, and the gap the next one needs.</summary>
    public void Tap(Action down, Action up)
    {
        // Press waits out the gap, so Tap never needs its own delay before the key goes down.
        Press(down);
        _sleep(HoldMs);
        Release(up);
    }

    public void Press(Action down)
    {
        // Example: released at 1000, now 1004, gap 10, so wait 6 ms before the next press.
        var wait = _lastUp + GapMs - _now();
        if (wait > 0) _sleep((int)wait);
        down();
    }

    public void Release(Action up)
    {
        up();
        // Timed after the release call returns, so the gap counts from when the key actually went
        // up.
        _lastUp = _now();
    }
}
