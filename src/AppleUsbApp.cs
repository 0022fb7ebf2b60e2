namespace PadWin;

/// <summary>
/// Which Apple app provides the USB connection.
/// </summary>
public enum AppleUsbApp
{
    /// <summary>Apple Devices.</summary>
    AppleDevices,
    /// <summary>Classic iTunes.</summary>
    ITunes,
}
