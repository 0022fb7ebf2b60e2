using System.Diagnostics;

namespace PadWin;

/// <summary>
/// The server's state as the windows see it: the pairing preference, the paired tablets and the
/// stream quality, kept in a small settings file of <c>name=value</c> lines, plus what the USB
/// checks ask of the host.
/// </summary>
public sealed class ServerController
{
    public enum Quality { Retina, Balanced, Performance }

    private readonly string? _file;
    private readonly object _gate = new();
    private bool _requirePairingCode = true;
    private Quality _quality = Quality.Balanced;
    private readonly List<string> _paired = new();
    private (bool, IReadOnlyList<AdbDevice>, IReadOnlyList<UsbDeviceFacts>?)? _usb;
    private DateTime _usbAt;

    /// <summary>Raised after a setting changes, on the thread that changed it.</summary>
    public event Action? OnStateChanged;

    /// <summary>A null file keeps the settings in memory only, as ProfileStore does.</summary>
    public ServerController(string? file = null)
    {
        _file = file;
        try
        {
            // A missing or unreadable file leaves the defaults; unknown lines are passed over.
            if (file is not null && File.Exists(file))
                foreach (var line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string name = line[..eq].Trim(), value = line[(eq + 1)..].Trim();
                    if (name == "requirePairingCode" && bool.TryParse(value, out var on)) _requirePairingCode = on;
                    else if (name == "quality" && Enum.TryParse(value, out Quality q)) _quality = q;
                    else if (name == "paired" && value.Length > 0) _paired.Add(value);
                }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[server] {file} is unreadable ({e.Message}); using defaults");
        }
    }

    public bool RequirePairingCode
    {
        get { lock (_gate) return _requirePairingCode; }
        set { Change(() => { bool changed = _requirePairingCode != value; _requirePairingCode = value; return changed; }); }
    }

    public int PairedCount { get { lock (_gate) return _paired.Count; } }

    /// <summary>Every tablet has to pair again, with a code when one is required.</summary>
    public void ForgetPairedDevices() => Change(() => { bool changed = _paired.Count > 0; _paired.Clear(); return changed; });

    public Quality CurrentQuality { get { lock (_gate) return _quality; } }

    public void SetQuality(Quality q) => Change(() => { bool changed = _quality != q; _quality = q; return changed; });

    public bool AppleUsbServiceReady => IosUsbBridge.IsServiceInstalled();

    /// <summary>The round trip to the connected tablet; no tablet is connected in this build.</summary>
    public int? RttMillis => null;

    public IReadOnlyList<string> DisplayNames => Screen.AllScreens.Select(s => s.DeviceName).ToList();

    /// <summary>Looks for adb again, in the locator's order; true when one is found.</summary>
    public bool RescanAdb()
    {
        lock (_gate) _usb = null;
        return LocateAdb() is not null;
    }

    private static string? LocateAdb() => AdbLocator.Resolve(AdbLocator.Candidates(AppContext.BaseDirectory,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetEnvironmentVariable("PATH") ?? ""), File.Exists);

    /// <summary>
    /// Whether an adb is found, the devices it lists and the host's USB devices. SetupProbes reads
    /// the three parts one after another, so one answer is kept for a second rather than asking
    /// adb three times.
    /// </summary>
    public (bool, IReadOnlyList<AdbDevice>, IReadOnlyList<UsbDeviceFacts>?) AndroidUsb
    {
        get
        {
            lock (_gate)
                if (_usb is { } kept && DateTime.UtcNow - _usbAt < TimeSpan.FromSeconds(1)) return kept;
            var adb = LocateAdb();
            var answer = adb is null
                ? (false, (IReadOnlyList<AdbDevice>)[], (IReadOnlyList<UsbDeviceFacts>?)null)
                : (true, Devices(adb), SetupProbes.UsbDevices());
            lock (_gate)
            {
                _usb = answer;
                _usbAt = DateTime.UtcNow;
            }
            return answer;
        }
    }

    /// <summary>`adb devices -l`; our own adb runs with its pinned server port and no mDNS.</summary>
    private static IReadOnlyList<AdbDevice> Devices(string adb)
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var info = new ProcessStartInfo(adb, "devices -l")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
        };
        foreach (var pair in AdbPin.AdbEnvironment(AdbLocator.IsOwn(adb, AppContext.BaseDirectory, local)))
            info.EnvironmentVariables[pair.Key] = pair.Value;
        try
        {
            using var p = Process.Start(info)!;
            var output = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // Starting the adb server can take a few seconds; a hung adb is not waited on.
            if (!p.WaitForExit(15_000) || !output.Wait(2_000))
            {
                try { p.Kill(); } catch { }
                Console.WriteLine($"[usb] {adb} devices timed out");
                return [];
            }
            return AdbDevice.Parse(output.Result);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[usb] {adb} devices failed: {e.Message}");
            return [];
        }
    }

    /// <summary>Applies a change under the lock; when it changed anything, saves and tells the windows.</summary>
    private void Change(Func<bool> apply)
    {
        lock (_gate)
        {
            if (!apply()) return;
            if (_file is not null) Save(_file);
        }
        OnStateChanged?.Invoke();
    }

    private void Save(string file)
    {
        var lines = new List<string> { $"requirePairingCode={_requirePairingCode}", $"quality={_quality}" };
        lines.AddRange(_paired.Select(p => "paired=" + p));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllLines(file, lines);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[server] can't save {file}: {e.Message}");
        }
    }
}
