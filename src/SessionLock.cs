namespace PadWin;

/// <summary>
/// Whether the console session is locked. Kept apart from the live session watcher so the
/// decision can be tested on its own.
/// </summary>
public static class SessionLock
{
    /// <summary>WTS_SESSIONSTATE_LOCK.</summary>
    public const int WtsSessionStateLock = 0;

    /// <summary>WTS_SESSIONSTATE_UNLOCK.</summary>
    public const int WtsSessionStateUnlock = 1;

    /// <summary>
    /// The secure input desktop alone is enough to count as locked, whatever the flags say.
    /// </summary>
    public static bool IsLocked(int? sessionFlags, bool secureInputDesktop)
    {
        // A null flag means the state is unknown, which is not taken as locked.
        return secureInputDesktop || sessionFlags == WtsSessionStateLock;
    }
}
