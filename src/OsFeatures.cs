using System.Runtime.InteropServices;

namespace PadWin;

/// <summary>
/// The Windows capabilities PadWin relies on, by build rather than SKU.
/// </summary>
public sealed record OsFeatures(int Build, bool Arm64)
{
    private static OsFeatures? _current;

    /// <summary>
    /// Off Windows the build defaults to 26100, so the feature checks report a current Windows.
    /// </summary>
    public static OsFeatures Current => _current ??=
        new(OperatingSystem.IsWindows() ? Environment.OSVersion.Version.Build : 26100,
            RuntimeInformation.OSArchitecture == Architecture.Arm64);

    /// <summary>Test-only: stands the process in for another Windows version.</summary>
    internal static void Override(OsFeatures os) => _current = os;

    /// <summary>
    /// Windows 11 began at build 22000; both share major version 10.
    /// </summary>
    public bool IsWindows11 => Build >= 22000;

    /// <summary>Windows 10 2004 is the first build this runs on; on ARM64, Windows 11.</summary>
    public bool Supported => Build >= 19041 && !(Arm64 && !IsWindows11);

    /// <summary>Whether the Windows.Graphics.Capture interop is available.</summary>
    public bool WgcInterop => Build >= 18362; // 1903

    /// <summary>
    /// The capture cursor toggle needs build 19041.
    /// </summary>
    public bool WgcCursorToggle => Build >= 19041;

    /// <summary>
    /// The capture border toggle needs build 20348.
    /// </summary>
    public bool WgcBorderToggle => Build >= 20348;

    /// <summary>
    /// Synthetic pointer injection needs build 17763.
    /// </summary>
    public bool SyntheticPointer => Build >= 17763;

    /// <summary>The DWM attribute number for a dark title bar on this build, or 0 where there is none.</summary>
    public int DarkTitleBarAttribute => Build >= 19041 ? 20 : Build >= 17763 ? 19 : 0;

    public bool RoundedCorners => IsWindows11;

    public bool ShellHandwriting => IsWindows11;

    /// <summary>What to install for iPad support on this machine.</summary>
    public AppleUsbApp AppleUsbApp => Build >= (Arm64 ? 26100 : 19045)
        ? AppleUsbApp.AppleDevices : AppleUsbApp.ITunes;

    /// <summary>
    /// Windows Update's optional updates page, which is where driver updates are offered, or the
    /// general Windows Update page on older builds.
    /// </summary>
    public string DriverUpdatesUri => Build >= 19041
        ? "ms-settings:windowsupdate-optionalupdates"
        : "ms-settings:windowsupdate";

    public string Describe() =>
        $"build {Build}{(Arm64 ? " arm64" : "")} ({(IsWindows11 ? "Windows 11" : "Windows 10")}, " +
        $"{(Supported ? "supported" : "below PadWin's minimum")}); " +
        $"WGC {(WgcInterop ? "yes" : "no")}, cursor toggle {(WgcCursorToggle ? "yes" : "no")}, " +
        $"border toggle {(WgcBorderToggle ? "yes" : "no")}, synthetic pointer {(SyntheticPointer ? "yes" : "no")}, " +
        $"rounded corners {(RoundedCorners ? "yes" : "no")}, shell handwriting {(ShellHandwriting ? "yes" : "no")}, " +
        $"iPad USB via {AppleUsbApp}";
}
