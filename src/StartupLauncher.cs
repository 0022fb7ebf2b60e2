/*
 * Turns launch at sign-in on or off by writing or removing one named value under the current
 * user's Run registry key. It reports on when that value exists as a string. Registry errors are
 * swallowed, and a failed read reports off.
 */
namespace PadWin;

using Microsoft.Win32;
using System.Windows.Forms;

internal static class StartupLauncher {
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "PadWin";

    public static bool IsEnabled {
        get {
            try {
                using RegistryKey? k = Registry.CurrentUser.OpenSubKey(RunKey);
                // Any string value counts, whatever path it holds.
                return k?.GetValue(Name) is string;
            } catch { return false; }
        }
    }

    public static void SetEnabled(bool on) {
        try {
            using RegistryKey? k = Registry.CurrentUser.CreateSubKey(RunKey);
            if (k is null) { return; }
            if (on) {
                string exe = Environment.ProcessPath ?? Application.ExecutablePath;
                // The path is quoted so that spaces in it survive.
                k.SetValue(Name, $"\"{exe}\"");
            } else {
                // Removing a value that is already absent is not an error.
                k.DeleteValue(Name, throwOnMissingValue: false);
            }
        } catch { }
    }
}
