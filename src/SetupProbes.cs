using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.UI.Input.Inking;

namespace PadWin;

/// Runs the system probes and assembles SetupRules' verdicts. Every probe degrades to
/// Unknown on failure: a COM exception, a denied query, an unfamiliar OS.
static class SetupProbes
{
    public const string NetworkSettings = "ms-settings:network-status";
    public const string FirewallSettings = "windowsdefender://network/";
    public const string PenSettings = "ms-settings:pen";
    public const string AndroidHelp = "https://garmerix.dev/apps/pad/setup#android-usb";
    public const string Download = "https://garmerix.dev/pad";
    public const string SetupGuide = "https://garmerix.dev/apps/pad/setup";

    public static IReadOnlyList<SetupStatus> All(ServerController server)
    {
        var os = OsFeatures.Current;
        // Items decides which checks this OS shows and in what order; each check is probed only
        // when it is listed.
        return SetupRules.Items(os).Select(item => item switch
        {
            SetupItem.Network => SetupRules.Network(Firewall()),
            SetupItem.DotNet => SetupRules.DotNet(RuntimeInformation.FrameworkDescription,
                RuntimeInformation.ProcessArchitecture, RuntimeInformation.OSArchitecture),
            SetupItem.InputCore => InputCore(),
            SetupItem.Encoder => Encoder(),
            SetupItem.AppleUsb => SetupRules.AppleUsb(server.AppleUsbServiceReady, os.AppleUsbApp),
            SetupItem.WindowsInk => SetupRules.WindowsInk(HandwritingInTextFields()),
            _ => SetupRules.AndroidUsb(server.AndroidUsb.Item1, server.AndroidUsb.Item2,
                server.AndroidUsb.Item3),
        }).ToList();
    }

    /// The core's own words, so a renamed string can't drift. A missing core
    /// (the crate will not even load) is the specific promise we must not make.
    static SetupStatus InputCore()
    {
        string crate = "";
        string model = "";
        try
        {
            // A failing call leaves crate and model empty, and the rules report that as a missing
            // core rather than a version mismatch.
            var version = ObviNixInput.Call("version", null);
            crate = version.TryGetProperty("crate", out var crateEl) ? crateEl.ToString() : "";
            model = version.TryGetProperty("inputModel", out var modelEl) ? modelEl.ToString() : "";
        }
        catch (ObviNixInputException)
        {
            // unchanged: crate "" never matches the expected name
        }
        return SetupRules.InputCore(ObviNixInput.LoadedAbiVersion(), crate, model);
    }

    static SetupStatus Encoder()
    {
        var probed = H264Encoders.Probed;
        // No probed encoder passes a null name and hardware false.
        return SetupRules.Encoder(probed?.Name, probed?.Hardware ?? false);
    }

    /// Null when the preference does not exist, or the query itself failed.
    public static bool? HandwritingInTextFields()
    {
        // Any failure, such as an OS without the pen settings API, turns into null instead of a
        // guess.
        try { return PenAndInkSettings.GetDefault().IsHandwritingDirectlyIntoTextFieldEnabled; }
        catch { return null; }
    }

    /// Null when the firewall policy cannot be queried, which is a finding about
    /// the question, not a firewall the probe reached: the rules below decide
    /// between "unknown" and "blocked", and both differ from "off".
    public static FirewallFacts? Firewall()
    {
        try
        {
            // HNetCfg.FwPolicy2 is a Windows Firewall COM class: the only place the
            // per-profile state, the blocks on this executable, and whether PadWin's own rule
            // allows the executable all meet.
            string ourProgram = Environment.ProcessPath ?? Application.ExecutablePath;
            Type? policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            // Without the firewall COM class there is nothing to ask, so the result is null, which
            // differs from a firewall that is off.
            if (policyType is null) return null;

            dynamic policy = Activator.CreateInstance(policyType)!;
            // CurrentProfileTypes is a bitmask: 1 domain, 2 private, 4 public. Public is checked
            // first, so a mask of 6 counts as public.
            int profileTypes = (int)policy.CurrentProfileTypes;

            // The profile the active network actually sits in. Empty means no
            // network profile bit is set: a hard NOT_CONNECTED, which is the one
            // state the probe is allowed to say "unknown" about.
            NetworkCategory? active =
                (profileTypes & SetupRules.ProfilePublic) != 0 ? NetworkCategory.Public
                : (profileTypes & SetupRules.ProfilePrivate) != 0 ? NetworkCategory.Private
                : (profileTypes & SetupRules.ProfileDomain) != 0 ? NetworkCategory.Domain : null;

            bool? onForActive = null;
            try
            {
                // With no active profile, onForActive stays null and the rules can only report
                // unknown.
                if (active is { } category)
                    onForActive = (bool)policy.FirewallEnabled[SetupRules.ProfileBit(category)];
            }
            catch { /* FirewallEnabled is indexed by the bit; an odd value throws. */ }

            int allowed = 0, blocked = 0;
            foreach (dynamic rule in policy.Rules)
            {
                try
                {
                    // Only enabled inbound rules bear on whether a phone can reach this program;
                    // outbound and disabled rules are passed over.
                    if (!(bool)rule.Enabled || (int)rule.Direction != NET_FW_RULE_DIR_IN) continue;
                    // Rule paths may hold environment variables or relative parts, so they are
                    // expanded and made full before an ordinal, case-blind compare with this
                    // executable's path.
                    if (rule.ApplicationName is not string program
                        || !string.Equals(Path.GetFullPath(Environment.ExpandEnvironmentVariables(program)),
                            ourProgram, StringComparison.OrdinalIgnoreCase)) continue;
                    int profiles = (int)rule.Profiles;
                    // Allow and block profile masks are kept apart, since a block on a profile
                    // overrides an allow on that same profile.
                    if ((int)rule.Action == NET_FW_ACTION_ALLOW) allowed |= profiles;
                    else if ((int)rule.Action == NET_FW_ACTION_BLOCK) blocked |= profiles;
                }
                catch { /* a rule without these properties is skipped, never fatal */ }
            }

            // The network name is looked up only when some profile is active; a NOT_CONNECTED host
            // has no network worth naming.
            return new FirewallFacts(onForActive, allowed, blocked, active,
                active is null ? null : ConnectedNetworkName());
        }
        catch (Exception e)
        {
            Console.WriteLine($"[setup] firewall probe failed: {e.Message}");
            return null;
        }
    }

    /// The profile says what the host decided; the adapter says what it is.
    static string? ConnectedNetworkName()
    {
        try
        {
            // NetworkListManager; GetNetworks(1) enumerates the connected networks
            Type? managerType = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            if (managerType is null) return null;
            dynamic manager = Activator.CreateInstance(managerType)!;
            // The argument 1 limits the list to connected networks; the first one with a non-blank
            // name is used.
            foreach (dynamic network in manager.GetNetworks(1))
            {
                string? name = network.GetName() as string;
                if (!string.IsNullOrWhiteSpace(name)) return name;
            }
        }
        catch { /* no service without Network Location Awareness */ }
        return null;
    }

    const int NET_FW_RULE_DIR_IN = 1;
    const int NET_FW_ACTION_BLOCK = 0;
    const int NET_FW_ACTION_ALLOW = 1;

    /// Shows UAC and runs two netsh commands elevated: delete every inbound rule for
    /// this executable (whatever it allows or names), then add one that means
    /// "inbound allowed for this program on private and domain networks". Returns
    /// whether the helper ran - the user may have refused UAC.
    public static bool FixFirewall()
    {
        string ourProgram = Environment.ProcessPath ?? Application.ExecutablePath;
        // Deletes every inbound rule whose program is this executable before adding one, so
        // earlier allow or block rules cannot outlive the fix; "&" runs the add even when no rule
        // existed to delete.
        string command = $"/c netsh advfirewall firewall delete rule name=all dir=in program=\"{ourProgram}\" & " +
            $"netsh advfirewall firewall add rule name=\"PadWin\" dir=in action=allow program=\"{ourProgram}\" " +
            "profile=private,domain enable=yes";
        try
        {
            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), command)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(info);
            // After fifteen seconds the wait gives up and the method still returns true, because
            // the helper did start.
            process?.WaitForExit(15_000);  // WaitForExit() alone blocks without bound
            // ExitCode is read only once the process has exited; it throws before that.
            Console.WriteLine($"[setup] firewall rule added (exit {(process?.HasExited == true ? process.ExitCode : null)})");
            return true;
        }
        catch (Win32Exception e) { Console.WriteLine($"[setup] firewall fix not run: {e.Message}"); return false; }
    }

    /// What the host can see about its own USB devices, for telling "you haven't
    /// plugged it in" apart from "Windows has no driver".
    /// CompatibleID is read too, because an iPhone reports both paths in it.
    public static IReadOnlyList<UsbDeviceFacts> UsbDevices()
    {
        var devices = new List<UsbDeviceFacts>();
        try
        {
            // WMI, because Code 28 ("no driver installed") is a PnP state Device
            // Manager shows and SetupAPI only reports once a driver exists.
            Type? locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
            // Without WMI an empty list comes back, which looks the same as a host with no USB
            // devices.
            if (locatorType is null) return devices;
            dynamic locator = Activator.CreateInstance(locatorType)!;
            dynamic service = locator.ConnectServer(".", @"root\cimv2");
            dynamic results = service.ExecQuery(
                @"SELECT DeviceID, Name, CompatibleID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\%'");
            foreach (dynamic device in results)
            {
                try
                {
                    string id = device.DeviceID as string ?? "";
                    string? name = device.Name as string;
                    var compatible = new List<string>();
                    object? ids = device.CompatibleID;
                    // CompatibleID comes back as an object array or as null; non-string entries
                    // are dropped.
                    if (ids is object?[] array) foreach (var x in array.OfType<string>()) compatible.Add(x);
                    // WMI may hand the error code back as another numeric type or as null; null
                    // counts as 0, which means the device has a working driver.
                    int code = (object)device.ConfigManagerErrorCode is int i32
                        ? i32
                        : Convert.ToInt32(device.ConfigManagerErrorCode ?? 0);
                    devices.Add(new UsbDeviceFacts(id, name, compatible, code == 0));
                }
                catch { /* a device node that won't describe itself is skipped */ }
            }
        }
        catch (Exception e) { Console.WriteLine($"[setup] USB device probe failed: {e.Message}"); }
        return devices;
    }

    public static string DriverUpdates => OsFeatures.Current.DriverUpdatesUri;

    /// <summary>
    /// Passes the URI to the shell, which picks the handler for ms-settings:, windowsdefender: or
    /// https links, and returns false if nothing could open it.
    /// </summary>
    public static bool Open(string uri)
    {
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); return true; }
        catch (Exception e) { Console.WriteLine($"[setup] can't open {uri}: {e.Message}"); return false; }
    }
}
