using System.Runtime.InteropServices;

namespace PadWin;

/// <summary>The tablet's fingers on the host, through a synthetic touch pointer device.</summary>
public static class TouchInjector
{
    private const int PT_TOUCH = 2, POINTER_FEEDBACK_DEFAULT = 1;
    /// <summary>Two contacts: the tablet's two-finger gestures.</summary>
    private const uint Contacts = 2;

    /// <summary>
    /// Whether a touch device can be made here (the Win32 error when not), and the size of our
    /// POINTER_TYPE_INFO.
    /// </summary>
    public static (bool ok, int error, int structSize) Probe()
    {
        var device = CreateSyntheticPointerDevice(PT_TOUCH, Contacts, POINTER_FEEDBACK_DEFAULT);
        var error = device == 0 ? Marshal.GetLastWin32Error() : 0;
        if (device != 0) DestroySyntheticPointerDevice(device);
        return (device != 0, error, Marshal.SizeOf<POINTER_TYPE_INFO>());
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint CreateSyntheticPointerDevice(int pointerType, uint maxCount, int mode);

    [DllImport("user32.dll")]
    private static extern void DestroySyntheticPointerDevice(nint device);
}

/// <summary>One pointer for InjectSyntheticPointerInput: the type, then the touch or pen record.</summary>
[StructLayout(LayoutKind.Explicit)]
internal struct POINTER_TYPE_INFO
{
    [FieldOffset(0)] public int type;
    // The union starts on the 8-byte boundary its 64-bit members need.
    [FieldOffset(8)] public POINTER_TOUCH_INFO touchInfo;
    [FieldOffset(8)] public POINTER_PEN_INFO penInfo;
}

[StructLayout(LayoutKind.Sequential)]
internal struct POINTER_INFO
{
    public int pointerType;
    public uint pointerId, frameId, pointerFlags;
    public nint sourceDevice, hwndTarget;
    public Point ptPixelLocation, ptHimetricLocation, ptPixelLocationRaw, ptHimetricLocationRaw;
    public uint dwTime, historyCount;
    public int inputData;
    public uint dwKeyStates;
    public ulong performanceCount;
    public int buttonChangeType;
}

[StructLayout(LayoutKind.Sequential)]
internal struct POINTER_TOUCH_INFO
{
    public POINTER_INFO pointerInfo;
    public uint touchFlags, touchMask;
    public RECT rcContact, rcContactRaw;
    public uint orientation, pressure;
}

[StructLayout(LayoutKind.Sequential)]
internal struct POINTER_PEN_INFO
{
    public POINTER_INFO pointerInfo;
    public uint penFlags, penMask, pressure, rotation;
    public int tiltX, tiltY;
}

[StructLayout(LayoutKind.Sequential)]
internal struct RECT { public int left, top, right, bottom; }
