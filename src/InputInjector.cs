using System.Runtime.InteropServices;

namespace PadWin;

/// <summary>The tablet's pen on the host, through a synthetic pen pointer device.</summary>
public static class InputInjector
{
    private const int PT_PEN = 3, POINTER_FEEDBACK_DEFAULT = 1;

    /// <summary>Whether a pen device (one pointer, as Windows allows) can be made here, and the Win32 error when not.</summary>
    public static (bool ok, int error) ProbePen()
    {
        var device = CreateSyntheticPointerDevice(PT_PEN, 1, POINTER_FEEDBACK_DEFAULT);
        var error = device == 0 ? Marshal.GetLastWin32Error() : 0;
        if (device != 0) DestroySyntheticPointerDevice(device);
        return (device != 0, error);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint CreateSyntheticPointerDevice(int pointerType, uint maxCount, int mode);

    [DllImport("user32.dll")]
    private static extern void DestroySyntheticPointerDevice(nint device);
}
