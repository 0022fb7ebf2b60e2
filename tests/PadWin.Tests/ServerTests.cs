/*
 * TempData points the app's configuration, data and emulated machine-registry folders at temporary
 * folders for as long as a test instance lives, and ServerTests inherits it. Config is the PadWin
 * folder inside that configuration root. The tests check that ServerController settings survive a
 * new controller, that the Android card follows whether the downloaded adb answers, and that the
 * Apple prerequisite prompt stops once the user declines further prompts.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PadWin.Tests;

/// <summary>
/// Points the app's data folders (ApplicationData, LocalApplicationData and, once per process, the
/// emulated HKLM) at a fresh temporary folder, so the real user's are never touched.
/// </summary>
public class TempData : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "padwin-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Static, so every instance in the process shares one registry folder; it is removed only when
    /// the process exits.
    /// </summary>
    static readonly string Machine = Path.Combine(Path.GetTempPath(), "padwin-registry-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The earlier values are captured when the instance is created, so Dispose can put them back,
    /// including null when they were unset.
    /// </summary>
    readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    static TempData() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Machine, true); } catch { } };

    public TempData()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        // MONO_REGISTRY_PATH is set on every construction but never restored, since the registry
        // folder is shared for the whole process.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Machine);
    }

    public string Config => Path.Combine(Root, "config", "PadWin");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        // A failed delete is ignored, so cleanup can't fail a test that has already passed.
        try { Directory.Delete(Root, true); } catch { }
    }
}

public class ServerTests : TempData
{
    [Fact]
    public void SettingsSurviveARestart()
    {
        var file = Path.Combine(Config, "settings.txt");
        Directory.CreateDirectory(Config);
        // Two paired lines, so the controller starts with two paired devices.
        File.WriteAllLines(file, ["paired=ipad-1", "paired=ipad-2"]);
        var server = new ServerController(file);
        int changes = 0;
        server.OnStateChanged += () => changes++;
        Assert.Equal(2, server.PairedCount);

        server.RequirePairingCode = false;
        server.SetQuality(ServerController.Quality.Performance);
        server.SetQuality(ServerController.Quality.Performance);
        server.ForgetPairedDevices();

        // Three changes, not four: setting the same quality a second time raises no change event.
        Assert.Equal(3, changes);
        // A second controller on the same file reads back the pairing-code choice, the quality and
        // the emptied paired list.
        var again = new ServerController(file);
        Assert.False(again.RequirePairingCode);
        Assert.Equal(ServerController.Quality.Performance, again.CurrentQuality);
        Assert.Equal(0, again.PairedCount);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AndroidCardFollowsTheAdbFound(bool downloaded)
    {
        if (downloaded)
        {
            // Our own adb answers only when started with the pinned port and mDNS off.
            var adb = Path.Combine(AdbLocator.DownloadDir(Path.Combine(Root, "data")), "adb.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(adb)!);
            File.WriteAllText(adb, "#!/bin/sh\necho 'List of devices attached'\n" +
                "[ \"$ANDROID_ADB_SERVER_PORT$ADB_MDNS\" = 150370 ] && echo 'R58M device usb:1-1 model:Galaxy_Tab_S9'\n");
            // Without the execute bit, the script could not be started as a program.
            Process.Start("chmod", $"+x \"{adb}\"")!.WaitForExit();
        }
        var server = new ServerController(Path.Combine(Config, "settings.txt"));

        // RescanAdb reports whether an adb was found, so it is false when nothing was downloaded.
        Assert.Equal(downloaded, server.RescanAdb());
        var (found, devices, usb) = server.AndroidUsb;
        var card = SetupRules.AndroidUsb(found, devices, usb);
        Assert.Equal(downloaded ? SetupMessage.AndroidConnected : SetupMessage.AndroidNoAdb, card.Message);
        // The reported model Galaxy_Tab_S9 reaches the card with its underscores turned into
        // spaces.
        if (downloaded) Assert.Equal("Galaxy Tab S9", card.Args[0]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ApplePrereqAsksUntilToldNotTo(bool installed)
    {
        const string service = @"SYSTEM\CurrentControlSet\Services\Apple Mobile Device Service";
        // The service key is created in the emulated machine registry, so the service counts as
        // installed.
        if (installed) Registry.LocalMachine.CreateSubKey(service)!.Close();
        int asked = 0;
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // Each modal prompt is answered by turning on its one toggle, which asks not to be
            // prompted again, and then closing it.
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                asked++;
                dialog.Controls.OfType<ToggleSwitch>().Single().Checked = true;
                dialog.Close();
            }
        };
        timer.Start();
        try
        {
            Assert.Equal(installed, IosUsbBridge.IsServiceInstalled());
            ApplePrereq.GateOnStartup();
            ApplePrereq.GateOnStartup();
        }
        finally { if (installed) Registry.LocalMachine.DeleteSubKey(service); }

        // When the service is missing, the first gate asks and the toggle stops the second one, so
        // there is one prompt; when it is installed, there is none.
        Assert.Equal(installed ? 0 : 1, asked);
    }
}
