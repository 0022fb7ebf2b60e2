namespace PadWin;

/// <summary>
/// A setup row's message, one entry per status a row can have.
/// </summary>
public enum SetupMessage
{
    /// <summary>
    /// Checking has no item prefix; the rest are grouped by the SetupItem row they describe.
    /// </summary>
    Checking,
    NetworkAllowed, NetworkFirewallOff, NetworkBlocked, NetworkNoRule, NetworkPublic, NetworkBlockedPublic, NetworkNone, NetworkUnknown,
    DotNetOk, DotNetEmulated,
    InputCoreOk,
    EncoderHardware, EncoderSoftware,
    AppleReady, AppleMissing, AppleMissingITunes,
    InkHandwritingOn, InkHandwritingOff, InkUnknown,
    AndroidConnected, AndroidUnauthorized, AndroidOffline, AndroidNone, AndroidNoAdb, AndroidDebuggingOff, AndroidNoDriver,
}
