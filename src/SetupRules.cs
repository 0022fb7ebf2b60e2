/*
 * Turns gathered facts about the firewall, network, runtime, encoder, Apple and Android USB and
 * pen settings into one SetupStatus card each, with no I/O of its own. Each method checks its
 * cases in a fixed order and returns at the first that matches, so moving a check changes which
 * message wins. Network and AndroidUsb have the deepest decision chains, and Overall folds the
 * cards into one summary state by taking the highest known CheckState.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace PadWin;

/// <summary>The pure decisions behind the setup screen, kept where they can be tested.</summary>
public static class SetupRules
{
    /// <summary>
    /// The three values are distinct bits, so profile sets are combined with | and tested with
    /// &amp;, as Network does with BlockProfiles and AllowProfiles.
    /// </summary>
    public const int ProfileDomain = 1;     //NET_FW_PROFILE2_DOMAIN
    public const int ProfilePrivate = 2;    //NET_FW_PROFILE2_PRIVATE
    public const int ProfilePublic = 4;     //NET_FW_PROFILE2_PUBLIC

    /// <summary>
    /// Any category other than Private or Domain, Public included, maps to the Public bit.
    /// </summary>
    public static int ProfileBit(NetworkCategory category) => category switch
    {
        NetworkCategory.Private => ProfilePrivate,
        NetworkCategory.Domain => ProfileDomain,
        _ => ProfilePublic,
    };

    /// <summary>
    /// Null facts mean nothing could be read, and a missing category means no connected network;
    /// both stop before any name or profile is attached to the card.
    /// </summary>
    public static SetupStatus Network(FirewallFacts? f)
    {
        if (f is null) return new(SetupItem.Network, CheckState.Attention, SetupMessage.NetworkUnknown, SetupAction.OpenFirewallSettings);
        if (f.Category is not { } category) return new(SetupItem.Network, CheckState.Attention, SetupMessage.NetworkNone, SetupAction.OpenNetworkSettings);

        var name = f.NetworkName ?? "";
        var profile = category.ToString();
        var bit = ProfileBit(category);
        bool isPublic = category == NetworkCategory.Public;

        // A firewall known to be off is Ok before any rule is looked at; a null FirewallOn falls
        // through so explicit rules can still decide.
        if (f.FirewallOn == false) return new(SetupItem.Network, CheckState.Ok, SetupMessage.NetworkFirewallOff, SetupAction.None, name, profile);

        // Blocking is tested before allowing, so a profile with both bits set reports Blocked; on
        // Public the action also offers to change the network.
        if ((f.BlockProfiles & bit) != 0)
        {
            return isPublic
                ? new(SetupItem.Network, CheckState.Problem, SetupMessage.NetworkBlockedPublic, SetupAction.FixFirewallAndNetwork, name, profile)
                : new(SetupItem.Network, CheckState.Problem, SetupMessage.NetworkBlocked, SetupAction.FixFirewall, name, profile);
        }
        if ((f.AllowProfiles & bit) != 0) return new(SetupItem.Network, CheckState.Ok, SetupMessage.NetworkAllowed, SetupAction.None, name, profile);
        // An unknown firewall state only turns into Attention here, after neither rule matched the
        // current profile.
        if (f.FirewallOn is null) return new(SetupItem.Network, CheckState.Attention, SetupMessage.NetworkUnknown, SetupAction.OpenFirewallSettings);

        if (isPublic)
        {
            // For example, Public (bit 4) with AllowProfiles = 2 gives 2 & 4 = 0, but 2 & (2 | 1)
            // is not 0, so the rule exists for other profiles and the card points to network
            // settings instead of the firewall.
            if ((f.AllowProfiles & (ProfilePrivate | ProfileDomain)) != 0)
                return new(SetupItem.Network, CheckState.Problem, SetupMessage.NetworkPublic, SetupAction.OpenNetworkSettings, name, profile);
            return new(SetupItem.Network, CheckState.Problem, SetupMessage.NetworkBlockedPublic, SetupAction.FixFirewallAndNetwork, name, profile);
        }
        // A Private or Domain network with no matching rule and the firewall on or
        // unknown-but-not-null lands here.
        return new(SetupItem.Network, CheckState.Problem, SetupMessage.NetworkNoRule, SetupAction.FixFirewall, name, profile);
    }

    /// <summary>True when the network still rules the tablets out.</summary>
    public static bool KeepsTabletsOut(SetupStatus? network) => network is { Item: SetupItem.Network, State: CheckState.Problem };

    /// <summary>
    /// Only an x86 or x64 process on an Arm64 OS counts as emulated; every other pairing is Ok, and
    /// the process name is lowercased, for example "x64".
    /// </summary>
    public static SetupStatus DotNet(string runtime, Architecture process, Architecture os)
    {
        var p = process.ToString().ToLowerInvariant();
        if (os == Architecture.Arm64 && process is Architecture.X86 or Architecture.X64)
            return new(SetupItem.DotNet, CheckState.Attention, SetupMessage.DotNetEmulated, SetupAction.OpenDownload, runtime, p);
        return new(SetupItem.DotNet, CheckState.Ok, SetupMessage.DotNetOk, SetupAction.None, runtime, p);
    }

    /// <summary>
    /// The ABI number is formatted with the invariant culture so the card text does not vary with
    /// locale.
    /// </summary>
    public static SetupStatus InputCore(uint abi, string crateVersion, string inputModel) =>
        new(SetupItem.InputCore, CheckState.Ok, SetupMessage.InputCoreOk, SetupAction.None,
            abi.ToString(CultureInfo.InvariantCulture), crateVersion, inputModel);

    /// <summary>
    /// A null name means detection has not finished, so the card stays Checking with no action and
    /// no name.
    /// </summary>
    public static SetupStatus Encoder(string? name, bool hardware)
    {
        if (name is null) return new(SetupItem.Encoder, CheckState.Checking, SetupMessage.Checking);
        if (!hardware) return new(SetupItem.Encoder, CheckState.Attention, SetupMessage.EncoderSoftware, SetupAction.OpenDriverUpdates, name);
        return new(SetupItem.Encoder, CheckState.Ok, SetupMessage.EncoderHardware, SetupAction.None, name);
    }


    /// <summary>Never Attention at rest, so the summary above this card cannot count it.</summary>
    public static SetupStatus AppleUsb(bool serviceReady, AppleUsbApp app = AppleUsbApp.AppleDevices) => serviceReady
            ? new(SetupItem.AppleUsb, CheckState.Ok, SetupMessage.AppleReady)
            : app == AppleUsbApp.ITunes
            ? new(SetupItem.AppleUsb, CheckState.Info, SetupMessage.AppleMissingITunes, SetupAction.GetITunes)
            : new(SetupItem.AppleUsb, CheckState.Info, SetupMessage.AppleMissing, SetupAction.GetAppleDevices);

    /// <summary>The cards that apply on this computer.</summary>
    public static IReadOnlyList<SetupItem> Items(OsFeatures os) =>
        Enum.GetValues<SetupItem>().Where(i => i != SetupItem.WindowsInk || os.ShellHandwriting).ToList();

    /// <summary>
    /// Handwriting in text fields being on is the case that needs attention; an unreadable setting
    /// is only Info, not Attention.
    /// </summary>
    public static SetupStatus WindowsInk(bool? handwritingInTextFields) => handwritingInTextFields switch
    {
        true => new(SetupItem.WindowsInk, CheckState.Attention, SetupMessage.InkHandwritingOn, SetupAction.OpenPenSettings),
        false => new(SetupItem.WindowsInk, CheckState.Ok, SetupMessage.InkHandwritingOff),
        null => new(SetupItem.WindowsInk, CheckState.Info, SetupMessage.InkUnknown, SetupAction.OpenPenSettings),
    };

    /// <summary>
    /// Priority runs: no adb, a ready device, one awaiting authorization, any other listed device,
    /// then raw USB facts, then nothing found.
    /// </summary>
    public static SetupStatus AndroidUsb(bool adbFound, IReadOnlyList<AdbDevice> devices, IReadOnlyList<UsbDeviceFacts>? usb = null)
    {
        if (!adbFound) return new(SetupItem.AndroidUsb, CheckState.Attention, SetupMessage.AndroidNoAdb, SetupAction.DownloadAdb);

        // Matches the exact state strings adb reports; the first ready device wins even if others
        // are listed before it.
        var ready = devices.FirstOrDefault(d => d.State == "device");
        if (ready is not null) return new(SetupItem.AndroidUsb, CheckState.Ok, SetupMessage.AndroidConnected, SetupAction.None, ready.DisplayName);

        var waiting = devices.FirstOrDefault(d => d.State is "unauthorized" or "authorizing");
        if (waiting is not null) return new(SetupItem.AndroidUsb, CheckState.Attention, SetupMessage.AndroidUnauthorized, SetupAction.OpenAndroidHelp, waiting.DisplayName);

        var other = devices.FirstOrDefault();
        if (other is not null) return new(SetupItem.AndroidUsb, CheckState.Attention, SetupMessage.AndroidOffline, SetupAction.OpenAndroidHelp, other.DisplayName);

        // A null USB list is treated as empty.
        var android = (usb ?? []).Where(u => u.LooksLikeAndroid).ToList();
        if (android.Count > 0)
        {
            // Uses the first non-blank name among Android-looking devices, falling back to the
            // first device's id.
            var name = android.Select(u => u.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? android[0].DeviceId;
            // A missing driver on an adb interface is reported before debugging being off, since
            // an interface present means debugging is already on.
            if (android.FirstOrDefault(u => u.IsAdbInterface && !u.HasDriver) is not null)
                return new(SetupItem.AndroidUsb, CheckState.Attention, SetupMessage.AndroidNoDriver, SetupAction.OpenAndroidHelp, name);
            if (!android.Any(u => u.IsAdbInterface))
                return new(SetupItem.AndroidUsb, CheckState.Attention, SetupMessage.AndroidDebuggingOff, SetupAction.OpenAndroidHelp, name);
            return new(SetupItem.AndroidUsb, CheckState.Attention, SetupMessage.AndroidOffline, SetupAction.OpenAndroidHelp, name);
        }
        // Nothing Android-like at all is Info, not Attention.
        return new(SetupItem.AndroidUsb, CheckState.Info, SetupMessage.AndroidNone, SetupAction.OpenAndroidHelp);
    }

    /// <summary>The summary at the top. Unknown items are not counted.</summary>
    public static CheckState Overall(IEnumerable<SetupStatus> items) =>
        items.Select(i => i.State).Where(s => s != CheckState.Unknown).DefaultIfEmpty(CheckState.Ok).Max();
}
