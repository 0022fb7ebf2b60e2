/*
 * Produces the display name of a key in a given keyboard layout, starting either from a named key
 * or from a stroke. Named resolves the virtual key and its scan code, then passes them to Of,
 * which asks Windows for the name.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace PadWin;

internal static class KeyNames
{
    private const uint MapVkToVscEx = 4;

    public static Func<string, string?> For(nint hkl) => named => Named(named, hkl);

    public static string? Named(string named, nint hkl)
    {
        if (KeyTables.NamedToVk(named) is not var (vk, extended)) return null;

        // In mode 4 a high byte of 0xE0 marks an extended key, and that is folded into the
        // extended flag.
        uint scan = KeyboardLayouts.MapVirtualKeyEx(vk, MapVkToVscEx, hkl);
        return Of(new(vk, (ushort)(scan & 0xFF), extended || (scan & 0xFF00) == 0xE000 || KeyTables.IsExtendedVk(vk)));
    }

    public static string? Of(KeyStroke key)
    {
        if (key.Scan == 0) return null;

        // GetKeyNameText expects the scan code in bits 16-23 and the extended flag in bit 24.
        int lParam = key.Scan << 16 | (key.Extended ? 1 << 24 : 0);
        StringBuilder name = new(64);
        return GetKeyNameText(lParam, name, name.Capacity) <= 0 ? null : name.ToString();
    }

    [DllImport("user32.dll", EntryPoint = "GetKeyNameText", CharSet = CharSet.Unicode)]
    private static extern int GetKeyNameText(int lParam, StringBuilder name, int size);
}
