namespace PadWin;

/// How a failing capture path recovers. Counts failures only while one is
/// happening, so a single dropped frame followed by success leaves no trace.
public sealed class CaptureRecovery
{
    /// Minimum distance between two honoured retry requests. The consumer of
    /// the result may be a frame producer pushing every few milliseconds, and
    /// the work behind a retry is far too expensive to answer at that rate.
    public const int RetryMs = 250;

    private readonly Func<long> _now;
    /// <summary>
    /// Starts far in the past so the first failure retries at once; dividing by four keeps `now -
    /// _lastRetry` from overflowing.
    /// </summary>
    private long _lastRetry = long.MinValue / 4;

    public CaptureRecovery(Func<long>? now = null) =>
        _now = now ?? (() => Environment.TickCount64);

    public int Failures { get; private set; }

    public void Succeeded() => Failures = 0;

    /// Returns whether to retry now: false while a retry was already
    /// requested moments ago — see RetryMs.
    public bool Failed()
    {
        Failures++;
        var now = _now();
        // Example: failures at 0, 100 and 260 ms retry at 0 and 260; all three are counted.
        if (now - _lastRetry < RetryMs) return false;
        _lastRetry = now;
        return true;
    }
}
