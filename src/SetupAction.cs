namespace PadWin;

/// <summary>What clicking the row's action button does.</summary>
public enum SetupAction
{
    /// <summary>Nothing to do: the condition is satisfied.</summary>
    None,
    /// <summary>Re-add the inbound firewall rule for this program.</summary>
    FixFirewall,
    /// <summary>Re-add the firewall rule <b>and</b> switch this network to private.</summary>
    FixFirewallAndNetwork,
    /// <summary>Open the Windows network settings page.</summary>
    OpenNetworkSettings,
    /// <summary>Open the firewall settings.</summary>
    OpenFirewallSettings,
    /// <summary>Open the driver updates page.</summary>
    OpenDriverUpdates,
    /// <summary>Get Apple Devices.</summary>
    GetAppleDevices,
    /// <summary>Get iTunes.</summary>
    GetITunes,
    /// <summary>Open the pen settings.</summary>
    OpenPenSettings,
    /// <summary>Open the Android help page that covers USB debugging.</summary>
    OpenAndroidHelp,
    /// <summary>Download and install the adb tools.</summary>
    DownloadAdb,
    /// <summary>Open a download page.</summary>
    OpenDownload,
}
