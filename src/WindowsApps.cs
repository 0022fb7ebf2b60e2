using System.ComponentModel;
using System.Diagnostics;

namespace PadWin;

/// <summary>
/// Windows apps as profiles name them: the app key an exe answers to, and the apps running
/// now that a profile can be aimed at.
/// </summary>
public static class WindowsApps
{
    /// <summary>
    /// A running app: its short display name and its exe's file name, which stands where a
    /// tablet app has its bundle id.
    /// </summary>
    public sealed record AppInfo(string Name, string BundleId);

    /// <summary>
    /// A Windows app's key is its exe's file name, lower-cased, with the ".exe" that marks it as
    /// a Windows key (ProfileNames.WindowsKeysFirst): "C:\Apps\GIMP-3.0.exe" and "gimp-3.0" both
    /// give "gimp-3.0.exe".
    /// </summary>
    public static string AppKeyFor(string exe)
    {
        string name = Path.GetFileName(exe.Trim()).ToLowerInvariant();
        return name.EndsWith(".exe", StringComparison.Ordinal) ? name : name + ".exe";
    }

    /// <summary>
    /// The processes that show a main window, this one left out, one row per app key, by name.
    /// </summary>
    public static IReadOnlyList<AppInfo> Running()
    {
        int self = Process.GetCurrentProcess().Id;
        List<AppInfo> apps = [];
        foreach (Process p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    if (p.Id == self || p.MainWindowHandle == IntPtr.Zero) continue;
                    string path = p.MainModule!.FileName;
                    var info = FileVersionInfo.GetVersionInfo(path);
                    string exe = Path.GetFileName(path);
                    apps.Add(new(AppNames.ShortName(info.ProductName ?? "", info.FileDescription ?? "", exe), exe));
                }
                // Another user's or an elevated process can't be read, and one can exit meanwhile.
                catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
            }
        }
        return apps.DistinctBy(a => AppKeyFor(a.BundleId))
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }
}
