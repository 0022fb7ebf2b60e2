namespace PadWin;

/// Collapses a burst of requests into one pass per completion. A request that
/// arrives during a running pass runs once more, afterwards; requests that
/// arrive while nothing runs start exactly one pass. Used where a pass is
/// expensive and the answers are interchangeable.
public sealed class CoalescingRunner
{
    private readonly string _name;
    private readonly Action _work;
    private int _running;
    private int _pending;

    public CoalescingRunner(string name, Action work)
    {
        _name = name;
        _work = work;
    }

    public bool IsRunning => Volatile.Read(ref _running) == 1;

    public void Request()
    {
        // Set before claiming the run flag, so a running loop that clears it later still sees this
        // request on its next check.
        Interlocked.Exchange(ref _pending, 1);
        // Only the caller that flips _running from 0 to 1 starts a loop; the others leave just the
        // pending flag.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        Task.Run(Loop);
    }

    private void Loop()
    {
        do
        {
            // Cleared before the work, so a request arriving during the work causes one more pass.
            Interlocked.Exchange(ref _pending, 0);
            try { _work(); }
            catch (Exception e) { Console.WriteLine($"[{_name}] failed: {e.Message}"); }
            // Released before the pending check, so a Request in between either starts its own
            // loop or is picked up here, never both.
            Interlocked.Exchange(ref _running, 0);

            // A request that landed after the loop last looked: take the flag
            // back and go again rather than leaving it for an event that may
            // never come.
        }
        while (Volatile.Read(ref _pending) != 0 && Interlocked.Exchange(ref _running, 1) != 1);
    }
}
