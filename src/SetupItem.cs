namespace PadWin;

/// <summary>A row in the setup check panel or the tray warning dialog.</summary>
public enum SetupItem
{
    /// <summary>The network connection and its firewall rules.</summary>
    Network,
    /// <summary>The .NET runtime.</summary>
    DotNet,
    /// <summary>The input core.</summary>
    InputCore,
    /// <summary>The H.264 encoder.</summary>
    Encoder,
    /// <summary>Apple Devices (or iTunes).</summary>
    AppleUsb,
    /// <summary>Windows Ink handwriting.</summary>
    WindowsInk,
    /// <summary>USB debugging on the Android device, and the host's ADB tools.</summary>
    AndroidUsb,
}
