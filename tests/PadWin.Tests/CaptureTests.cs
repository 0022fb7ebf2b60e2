/*
 * Checks capture recovery against a clock the test controls, the runner that folds repeated
 * requests into passes, and how a locked session is recognised. The runner tests block or fail a
 * pass on purpose and wait with timeouts.
 */
namespace PadWin.Tests;

public class CaptureTests
{
    [Fact]
    public void RetriesAreSpacedButEveryFailureCounts()
    {
        long now = 0;
        var r = new CaptureRecovery(() => now);
        // With these times a retry is granted at 0 and 250 but refused 100 and 249 ms after the
        // last granted one, while all four failures are counted.
        var retries = new[] { 0L, 100, 250, 499 }.Select(t => { now = t; return r.Failed(); }).ToArray();
        Assert.Equal([true, false, true, false], retries);
        Assert.Equal(4, r.Failures);
        r.Succeeded();
        Assert.Equal(0, r.Failures);
    }

    [Fact]
    public void RequestsDuringAPassCollapseIntoOneMorePass()
    {
        var inPass = new SemaphoreSlim(0);
        var release = new SemaphoreSlim(0);
        int passes = 0;
        // The first pass blocks on release until two more requests have arrived.
        var runner = new CoalescingRunner("test", () =>
        {
            if (Interlocked.Increment(ref passes) == 1) { inPass.Release(); release.Wait(); }
        });
        runner.Request();
        Assert.True(inPass.Wait(5000));
        runner.Request();
        runner.Request();
        release.Release();
        var until = DateTime.UtcNow.AddSeconds(5);
        while ((runner.IsRunning || passes < 2) && DateTime.UtcNow < until) Thread.Sleep(10);
        Thread.Sleep(100);
        Assert.Equal(2, passes);
        Assert.False(runner.IsRunning);
    }

    [Fact]
    public void FailingPassStillRunsThePendingOne()
    {
        int passes = 0;
        var done = new ManualResetEventSlim();
        CoalescingRunner runner = null!;
        runner = new CoalescingRunner("test", () =>
        {
            // The first pass requests another and then throws; done is set only if the runner
            // survives the exception and still runs the pending pass.
            if (Interlocked.Increment(ref passes) == 1) { runner.Request(); throw new InvalidOperationException("boom"); }
            done.Set();
        });
        runner.Request();
        Assert.True(done.Wait(5000));
    }

    /// <summary>
    /// Locked when the session flags say lock or the secure desktop is showing; null flags count as
    /// unlocked.
    /// </summary>
    [Theory]
    [InlineData(SessionLock.WtsSessionStateLock, false, true)]
    [InlineData(SessionLock.WtsSessionStateUnlock, false, false)]
    [InlineData(null, false, false)]
    [InlineData(SessionLock.WtsSessionStateUnlock, true, true)]
    public void LockedBySessionFlagsOrSecureDesktop(int? flags, bool secureDesktop, bool locked) =>
        Assert.Equal(locked, SessionLock.IsLocked(flags, secureDesktop));
}
