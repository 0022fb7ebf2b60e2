/*
 * Checks the OS feature rules derived from build number and architecture, and how a window is
 * moved back inside a work area.
 */
namespace PadWin.Tests;

public class OsTests
{
    /// <summary>
    /// Builds below WindowsBuild.Minimum are unsupported, and ARM64 needs the Windows 11 build.
    /// </summary>
    [Theory]
    [InlineData(19040, false, false)]
    [InlineData(WindowsBuild.Minimum, false, true)]
    [InlineData(WindowsBuild.Minimum, true, false)]
    [InlineData(WindowsBuild.Windows11, true, true)]
    public void SupportedFrom2004AndOnArmFromWindows11(int build, bool arm64, bool expected) =>
        Assert.Equal(expected, new OsFeatures(build, arm64).Supported);

    /// <summary>
    /// The dark title bar attribute is 0 before 1809, 19 from 1809 up to just before 2004, and 20
    /// from 2004 on.
    /// </summary>
    [Theory]
    [InlineData(17762, 0)]
    [InlineData(WindowsBuild.Windows10_1809, 19)]
    [InlineData(19040, 19)]
    [InlineData(WindowsBuild.Windows10_2004, 20)]
    public void DarkTitleBarAttributeByBuild(int build, int attribute) =>
        Assert.Equal(attribute, new OsFeatures(build, false).DarkTitleBarAttribute);

    /// <summary>
    /// The newer app is chosen from 22H2 on x64 and from 24H2 on ARM64, and earlier builds get
    /// iTunes.
    /// </summary>
    [Theory]
    [InlineData(19044, false, AppleUsbApp.ITunes)]
    [InlineData(WindowsBuild.Windows10_22H2, false, AppleUsbApp.AppleDevices)]
    [InlineData(22631, true, AppleUsbApp.ITunes)]
    [InlineData(WindowsBuild.Windows11_24H2, true, AppleUsbApp.AppleDevices)]
    public void AppleUsbAppByBuildAndArch(int build, bool arm64, AppleUsbApp expected) =>
        Assert.Equal(expected, new OsFeatures(build, arm64).AppleUsbApp);

    /// <summary>
    /// The window is 800 by 500 unless w is given, and the work area is 1920 by 1080 at the given
    /// origin. Example: x 1500 becomes 1920 - 800 = 1120 and y 900 becomes 1080 - 500 = 580. A
    /// 3000-wide window is pinned to the work area's left edge.
    /// </summary>
    [Theory]
    [InlineData(-1800, -100, -1920, -200, -1800, -100)] // negative and inside: kept
    [InlineData(1500, 900, 0, 0, 1120, 580)]             // past the right and bottom edges
    [InlineData(-50, -50, 0, 0, 0, 0)]                   // past the left and top edges
    [InlineData(100, 0, 0, 0, 0, 0, 3000)]               // wider than the work area: its left edge
    public void KeepInsideMovesJustEnough(int x, int y, int workX, int workY, int ex, int ey, int w = 800) =>
        Assert.Equal((ex, ey), WindowPlacement.KeepInside((x, y, w, 500), (workX, workY, 1920, 1080)));
}
