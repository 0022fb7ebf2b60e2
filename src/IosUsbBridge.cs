using Microsoft.Win32;

namespace PadWin;

/// <summary>The iPad's USB path, which runs through Apple's mobile device service.</summary>
public static class IosUsbBridge
{
    /// <summary>Where Windows keeps the service, whichever Apple product installed it.</summary>
    private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\Apple Mobile Device Service";

    public static bool IsServiceInstalled()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ServiceKey);
            return key is not null;
        }
        catch { return false; }
    }
}
