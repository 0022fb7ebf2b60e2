using System.Globalization;
using System.Runtime.InteropServices;

namespace PadWin;

/// <summary>
/// The host's keyboard layouts through user32: loading one by its KLID, its key mappings, and the
/// description of its keys that a tablet shows.
/// </summary>
public static class KeyboardLayouts
{
    /// <summary>Loads without telling the shell, so a probe doesn't change the user's layout list.</summary>
    private const uint KLF_NOTELLSHELL = 0x80;
    private const uint MAPVK_VK_TO_VSC = 0, MAPVK_VSC_TO_VK_EX = 3;
    /// <summary>ToUnicodeEx flag: leave the keyboard state (a pending dead key) as it was.</summary>
    private const uint KeepKeyboardState = 4;
    private const int VK_SHIFT = 0x10, VK_CAPITAL = 0x14;

    public static uint MapVirtualKeyEx(uint code, uint mapType, nint hkl) => MapVirtualKeyExW(code, mapType, hkl);

    /// <summary>The layout's handle, or 0 when it can't be loaded (the reason in GetLastWin32Error).</summary>
    public static nint Load(string klid) => LoadKeyboardLayoutW(klid, KLF_NOTELLSHELL);

    public static void Unload(nint hkl) => UnloadKeyboardLayout(hkl);

    /// <summary>
    /// The layout as a tablet shows it: the character each key types plain and shifted, keyed by
    /// the key's HID usage. Dead keys show their accent; keys that type nothing are left out.
    /// </summary>
    public static LayoutInfoMessage Describe(nint hkl)
    {
        var labels = new Dictionary<string, string[]>();
        foreach (var hid in KeyTables.CharacterHids)
        {
            var scan = KeyTables.HidToScan(hid);
            var vk = (ushort)MapVirtualKeyExW(scan, MAPVK_VSC_TO_VK_EX, hkl);
            if (vk == 0) continue;
            string plain = Chars(vk, scan, false, false, hkl, keepDead: true), shifted = Chars(vk, scan, true, false, hkl, keepDead: true);
            if (plain.Length > 0 || shifted.Length > 0)
                labels[hid.ToString(CultureInfo.InvariantCulture)] = [plain, shifted];
        }
        var culture = Culture(hkl);
        return new LayoutInfoMessage
        {
            // The handle's high word is the layout's id; for a layout loaded by its KLID it is the
            // KLID's low word.
            Id = ((long)hkl >> 16 & 0xFFFF).ToString("X8", CultureInfo.InvariantCulture),
            Name = NameOf(hkl),
            Short = LayoutShortForm.Classify(ch => ScanOf(ch, hkl)),
            Locale = culture?.Name,
            Labels = labels,
        };
    }

    /// <summary>The plain scan code of the key that types <paramref name="ch"/>, 0 when none does.</summary>
    private static ushort ScanOf(char ch, nint hkl)
    {
        var r = VkKeyScanExW(ch, hkl);
        return r == -1 ? (ushort)0 : (ushort)MapVirtualKeyExW((uint)(r & 0xFF), MAPVK_VK_TO_VSC, hkl);
    }

    /// <summary>The layout's language as Windows names it (the handle's low word), or its id when unknown.</summary>
    internal static string NameOf(nint hkl) => Culture(hkl)?.DisplayName ?? $"0x{(long)hkl & 0xFFFF:X4}";

    private static CultureInfo? Culture(nint hkl)
    {
        try { return CultureInfo.GetCultureInfo((int)((long)hkl & 0xFFFF)); }
        catch (CultureNotFoundException) { return null; }
    }

    /// <summary>
    /// What the key types with Shift and Caps Lock as given: "" when nothing, or when it is a dead
    /// key and <paramref name="keepDead"/> is false (a dead key types nothing by itself).
    /// </summary>
    internal static string Chars(ushort vk, ushort scan, bool shift, bool capsLock, nint hkl, bool keepDead)
    {
        var state = new byte[256];
        if (shift) state[VK_SHIFT] = 0x80;
        if (capsLock) state[VK_CAPITAL] = 1;
        var buffer = new char[8];
        // Only the scan's low byte: bit 15 would mean the key is going up.
        var n = ToUnicodeEx(vk, (uint)(scan & 0xFF), state, buffer, buffer.Length, KeepKeyboardState, hkl);
        return n > 0 ? new string(buffer, 0, n) : n < 0 && keepDead ? buffer[0].ToString() : "";
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadKeyboardLayoutW(string klid, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnloadKeyboardLayout(nint hkl);

    [DllImport("user32.dll")]
    internal static extern uint MapVirtualKeyExW(uint code, uint mapType, nint hkl);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern short VkKeyScanExW(char ch, nint hkl);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint vk, uint scan, byte[] keyState, [Out] char[] buffer, int size, uint flags, nint hkl);
}
