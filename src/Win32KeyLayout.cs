namespace PadWin;

/// <summary>A host keyboard layout, by its handle, answered by user32.</summary>
public sealed class Win32KeyLayout(nint hkl) : IKeyLayout
{
    private const uint MAPVK_VSC_TO_VK_EX = 3, MAPVK_VK_TO_VSC_EX = 4;

    public short VkKeyScan(char ch) => KeyboardLayouts.VkKeyScanExW(ch, hkl);

    /// <summary>The scan code, with 0xE0 in the high byte for an extended key.</summary>
    public ushort ScanFromVk(ushort vk) => (ushort)KeyboardLayouts.MapVirtualKeyExW(vk, MAPVK_VK_TO_VSC_EX, hkl);

    /// <summary>Takes the 0xE0 prefix in the high byte; left and right modifiers stay apart.</summary>
    public ushort VkFromScan(ushort scan) => (ushort)KeyboardLayouts.MapVirtualKeyExW(scan, MAPVK_VSC_TO_VK_EX, hkl);

    public string Translate(ushort vk, ushort scan, bool shift, bool capsLock) =>
        KeyboardLayouts.Chars(vk, scan, shift, capsLock, hkl, keepDead: false);

    public string Name => KeyboardLayouts.NameOf(hkl);
}
