using System.Collections.Generic;
using System.Globalization;

namespace PadWin;

/// Our own platform-tools, pinned.
public static class AdbPin
{
    /// <summary>
    /// Version, Url, Size and Sha256 describe one archive and change together; a new Url with the
    /// old hash makes every download report ChecksumMismatch.
    /// </summary>
    public const string Version = "37.0.1";
    public const string Url = "https://dl.google.com/android/repository/platform-tools_r37.0.1-win.zip";
    /// <summary>
    /// Informational beside the hash; the download itself only caps bodies at 64 MB and trusts the
    /// hash to reject anything else.
    /// </summary>
    public const long Size = 8_044_989;
    public const string Sha256 = "45f4d63113e895ebde0c90f194099a4676b6ac653bd28d54314a9e022bbc1a99";
    public const string LicenseUrl = "https://developer.android.com/studio/terms";

    /// Picked from the registered range. 5037 is the system-wide default;
    /// sharing that port would mean quietly talking to someone else's instance.
    public const int ServerPort = 15037;

    /// Only applies to a process that starts our server — one left running keeps
    /// whatever port and mDNS setting it was started with.
    public static IReadOnlyDictionary<string, string> AdbEnvironment(bool own) =>
        own
            ? new Dictionary<string, string>
            {
                ["ADB_MDNS"] = "0",
                ["ANDROID_ADB_SERVER_PORT"] = ServerPort.ToString(CultureInfo.InvariantCulture),
            }
            : new Dictionary<string, string>();

    /// Exactly these names, from the pinned archive.
    public static readonly IReadOnlyList<string> Files =
    [
        "adb.exe", "AdbWinApi.dll", "AdbWinUsbApi.dll", "NOTICE.txt", "source.properties",
    ];
}
