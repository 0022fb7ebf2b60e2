/*
 * Table-driven checks of SetupRules, which maps plain facts (firewall, architecture, encoder,
 * Apple and Android USB, Windows Ink, OS build) to a SetupStatus with a state, a message, an
 * action and message arguments. Each theory row gives the inputs and the expected outcome, so a
 * rule change shows up as a row failing. Overall and KeepsTabletsOut combine or judge statuses,
 * and Items picks which cards exist for an OS build. The Android cases are built from the shared
 * Android scenario table, indexed by the first argument of each row.
 */
using System.Runtime.InteropServices;
using static PadWin.CheckState;
using static PadWin.SetupAction;
using static PadWin.SetupMessage;

namespace PadWin.Tests;

public class SetupRulesTests
{
    [Fact]
    public void OverallLeavesUnknownOut()
    {
        // Unknown is left out of the overall verdict, so the single Info item decides it.
        var items = new[]
        {
            new SetupStatus(SetupItem.WindowsInk, CheckState.Unknown, SetupMessage.InkUnknown),
            new SetupStatus(SetupItem.AppleUsb, CheckState.Info, SetupMessage.AppleMissing),
        };
        Assert.Equal(CheckState.Info, SetupRules.Overall(items));
    }

    [Fact]
    public void OverallOfNothingKnownIsOk() =>
        Assert.Equal(Ok, SetupRules.Overall([new SetupStatus(SetupItem.Network, CheckState.Unknown, NetworkUnknown)]));

    // allow -1: no facts at all.
    [Theory]
    [InlineData(null, -1, 0, null, Attention, NetworkUnknown, OpenFirewallSettings, false)]
    [InlineData(true, 0, 0, null, Attention, NetworkNone, OpenNetworkSettings, false)]
    [InlineData(false, 0, 2, NetworkCategory.Private, Ok, NetworkFirewallOff, None, true)]
    [InlineData(true, 2, 2, NetworkCategory.Private, Problem, NetworkBlocked, FixFirewall, true)]
    [InlineData(null, 0, 4, NetworkCategory.Public, Problem, NetworkBlockedPublic, FixFirewallAndNetwork, true)]
    [InlineData(null, 2, 0, NetworkCategory.Private, Ok, NetworkAllowed, None, true)]
    [InlineData(true, 1, 0, NetworkCategory.Domain, Ok, NetworkAllowed, None, true)]
    [InlineData(null, 4, 0, NetworkCategory.Private, Attention, NetworkUnknown, OpenFirewallSettings, false)]
    [InlineData(true, 2, 0, NetworkCategory.Public, Problem, NetworkPublic, OpenNetworkSettings, true)]
    [InlineData(true, 0, 0, NetworkCategory.Public, Problem, NetworkBlockedPublic, FixFirewallAndNetwork, true)]
    [InlineData(true, 4, 1, NetworkCategory.Private, Problem, NetworkNoRule, FixFirewall, true)]
    public void NetworkVerdict(bool? on, int allow, int block, NetworkCategory? category,
        CheckState state, SetupMessage message, SetupAction action, bool named)
    {
        // A negative allow stands for no firewall facts at all. Otherwise the facts carry the
        // network name "Home", which, together with the category, forms the arguments whenever a
        // row expects them named. Example: on, 2 allow, 0 block, Public gives Problem,
        // NetworkPublic and OpenNetworkSettings, with arguments "Home" and "Public".
        var s = SetupRules.Network(allow < 0 ? null : new FirewallFacts(on, allow, block, category, "Home"));
        Assert.Equal((SetupItem.Network, state, message, action), (s.Item, s.State, s.Message, s.Action));
        Assert.Equal(named ? ["Home", category.ToString()!] : [], s.Args);
    }

    [Theory]
    [InlineData(SetupItem.Network, Problem, true)]
    [InlineData(SetupItem.Network, Attention, false)]
    [InlineData(SetupItem.Encoder, Problem, false)]
    public void KeepsTabletsOutOnlyForANetworkProblem(SetupItem item, CheckState state, bool expected) =>
        Assert.Equal(expected, SetupRules.KeepsTabletsOut(new SetupStatus(item, state, SetupMessage.Checking)));

    [Theory]
    [InlineData(Architecture.X64, Architecture.Arm64, Attention, DotNetEmulated, OpenDownload)]
    [InlineData(Architecture.Arm64, Architecture.Arm64, Ok, DotNetOk, None)]
    [InlineData(Architecture.X86, Architecture.X64, Ok, DotNetOk, None)]
    public void DotNetFlagsEmulationOnArm(Architecture process, Architecture os, CheckState state, SetupMessage message, SetupAction action)
    {
        // The arguments are the runtime version and the process architecture in lower case, such
        // as "4.8" and "x64". An x64 process on an Arm64 OS is flagged as emulated, while x86 on
        // x64 counts as fine.
        var s = SetupRules.DotNet("4.8", process, os);
        Assert.Equal((state, message, action), (s.State, s.Message, s.Action));
        Assert.Equal(["4.8", process.ToString().ToLowerInvariant()], s.Args);
    }

    [Theory]
    [InlineData(null, false, CheckState.Checking, SetupMessage.Checking, None)]
    [InlineData("libx264", false, Attention, EncoderSoftware, OpenDriverUpdates)]
    [InlineData("h264_nvenc", true, Ok, EncoderHardware, None)]
    public void EncoderVerdict(string? name, bool hardware, CheckState state, SetupMessage message, SetupAction action)
    {
        // With no encoder name yet, the card still shows Checking.
        var s = SetupRules.Encoder(name, hardware);
        Assert.Equal((state, message, action), (s.State, s.Message, s.Action));
    }

    [Theory]
    [InlineData(true, AppleUsbApp.ITunes, Ok, AppleReady, None)]
    [InlineData(false, AppleUsbApp.ITunes, Info, AppleMissingITunes, GetITunes)]
    [InlineData(false, AppleUsbApp.AppleDevices, Info, AppleMissing, GetAppleDevices)]
    public void AppleUsbOffersTheAppThisWindowsTakes(bool ready, AppleUsbApp app, CheckState state, SetupMessage message, SetupAction action)
    {
        // When the USB support is not ready, the card offers whichever Apple app is given for this
        // Windows: iTunes or Apple Devices.
        var s = SetupRules.AppleUsb(ready, app);
        Assert.Equal((state, message, action), (s.State, s.Message, s.Action));
    }

    [Theory]
    [InlineData(true, Attention, InkHandwritingOn, OpenPenSettings)]
    [InlineData(false, Ok, InkHandwritingOff, None)]
    [InlineData(null, Info, InkUnknown, OpenPenSettings)]
    public void WindowsInkVerdict(bool? on, CheckState state, SetupMessage message, SetupAction action)
    {
        // Handwriting being on needs attention; an unknown setting is only informational, but both
        // offer the pen settings.
        var s = SetupRules.WindowsInk(on);
        Assert.Equal((state, message, action), (s.State, s.Message, s.Action));
    }

    [Theory]
    [InlineData(22000, true)]
    [InlineData(19045, false)]
    public void InkCardOnlyWhereShellHandwritingExists(int build, bool ink)
    {
        // Build 22000 includes the Windows Ink card and 19045 does not. Every other SetupItem
        // value is always present, so the count is all values, less one when Ink is left out.
        var items = SetupRules.Items(new OsFeatures(build, false));
        Assert.Equal(ink, items.Contains(SetupItem.WindowsInk));
        Assert.Equal(Enum.GetValues(typeof(SetupItem)).Length - (ink ? 0 : 1), items.Count);
    }

    static AdbDevice Dev(string serial, string state, string? model = null) => new(serial, state, model);
    /// <summary>
    /// Every USB fact shares one instance id; only the name, the compatible ids and whether a
    /// driver is installed differ.
    /// </summary>
    static UsbDeviceFacts Usb(string? name, bool driver, params string[] ids) => new(@"USB\VID_18D1&PID_4EE7\1", name, ids, driver);
    /// <summary>
    /// The compatible id of an MTP interface and that of an adb interface.
    /// </summary>
    const string Mtp = @"USB\MS_COMP_MTP", Adb = @"USB\Class_ff&SubClass_42&Prot_01";

    /// <summary>
    /// Scenarios in row order. 0: a ready device wins over offline and unauthorized ones. 1:
    /// unauthorized is reported over offline. 2: a recovery device reads as offline. 3-5: adb sees
    /// nothing, so the USB facts decide. 6: no Android hardware at all.
    /// </summary>
    static readonly (AdbDevice[] Devices, UsbDeviceFacts[] Usb)[] Android =
    [
        ([Dev("a", "offline"), Dev("b", "unauthorized"), Dev("c", "device", "Tab_S7")], []),
        ([Dev("a", "offline"), Dev("b", "authorizing")], []),
        ([Dev("a", "recovery")], [Usb("Pixel", false, Adb)]),
        ([], [Usb("", true, "other"), Usb("Pixel", true, Mtp), Usb("Pixel ADB", false, Adb)]),
        ([], [Usb(" ", true, Mtp)]),
        ([], [Usb("Pixel", true, Mtp), Usb("Pixel ADB", true, Adb)]),
        ([], [Usb("Printer", true, @"USB\Class_07")]),
    ];

    [Theory]
    [InlineData(0, Ok, AndroidConnected, None, "Tab S7")]
    [InlineData(1, Attention, AndroidUnauthorized, OpenAndroidHelp, "b")]
    [InlineData(2, Attention, AndroidOffline, OpenAndroidHelp, "a")]
    [InlineData(3, Attention, AndroidNoDriver, OpenAndroidHelp, "Pixel")]
    [InlineData(4, Attention, AndroidDebuggingOff, OpenAndroidHelp, @"USB\VID_18D1&PID_4EE7\1")]
    [InlineData(5, Attention, AndroidOffline, OpenAndroidHelp, "Pixel")]
    [InlineData(6, Info, AndroidNone, OpenAndroidHelp, null)]
    public void AndroidUsbPrefersAdbDevicesThenUsbFacts(int scenario, CheckState state, SetupMessage message, SetupAction action, string? name)
    {
        // adb is reported as found, so the verdict comes from the devices and USB facts. Scenario
        // 0's model Tab_S7 becomes "Tab S7". Scenario 4 has a blank name, so the instance id
        // stands in as the argument.
        var s = SetupRules.AndroidUsb(true, Android[scenario].Devices, Android[scenario].Usb);
        Assert.Equal((state, message, action), (s.State, s.Message, s.Action));
        Assert.Equal(name is null ? [] : [name], s.Args);
    }

    [Fact]
    public void AndroidUsbWithoutAdbOffersTheDownload()
    {
        // Without adb, the download is offered even when a ready device is listed.
        var s = SetupRules.AndroidUsb(false, [Dev("c", "device")]);
        Assert.Equal((Attention, AndroidNoAdb, DownloadAdb), (s.State, s.Message, s.Action));
    }
}
