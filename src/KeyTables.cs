/*
 * Fixed lookup tables that translate HID Keyboard page usages and key names into Windows virtual
 * keys and set 1 scan codes, plus the extended-key list and a masked Alt tap sequence. Scans that
 * need an E0 prefix carry it in the high byte, and ShortcutPlanner strips it into the Extended
 * flag. HidToVk and HidToScan return 0 for usages they do not list, and NamedToVk returns null for
 * names it does not know.
 */
namespace PadWin;

public static class KeyTables
{
    /// <summary>
    /// The key tapped between Alt down and Alt up in MaskedAltTap.
    /// </summary>
    public const byte VK_MASK = 0xE8;
    public const ushort VK_BACK = 0x08, VK_TAB = 0x09, VK_RETURN = 0x0D, VK_SHIFT = 0x10,
        VK_CONTROL = 0x11, VK_MENU = 0x12, VK_CAPITAL = 0x14, VK_ESCAPE = 0x1B, VK_SPACE = 0x20,
        VK_PRIOR = 0x21, VK_NEXT = 0x22, VK_END = 0x23, VK_HOME = 0x24, VK_LEFT = 0x25,
        VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28, VK_INSERT = 0x2D, VK_DELETE = 0x2E,
        VK_HELP = 0x2F, VK_LWIN = 0x5B, VK_RWIN = 0x5C, VK_APPS = 0x5D,
        VK_NUMPAD0 = 0x60, VK_NUMPAD1 = 0x61, VK_MULTIPLY = 0x6A, VK_ADD = 0x6B, VK_SUBTRACT = 0x6D,
        VK_DECIMAL = 0x6E, VK_DIVIDE = 0x6F, VK_F1 = 0x70, VK_F4 = 0x73, VK_F13 = 0x7C, VK_F24 = 0x87;

    /// <summary>
    /// The E0 prefix is kept in the high byte of a scan, so E0 | 0x48, the Up arrow, is 0xE048.
    /// </summary>
    private const ushort E0 = 0xE000;

    /// <summary>
    /// Scans for A to Z, indexed by usage minus 0x04, so usage 0x04 gives 0x1E and 0x1D gives 0x2C.
    /// The scans are not in alphabetical order, so they cannot be computed from the usage.
    /// </summary>
    private static readonly ushort[] LetterScans =
    {
        0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32, 0x31, 0x18, 0x19,
        0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C
    };

    /// <summary>
    /// Keypad 1 to 9, for usages 0x59 to 0x61.
    /// </summary>
    private static readonly ushort[] KeypadScans = { 0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49 };

    /// <summary>
    /// F13 to F24, for usages 0x68 to 0x73. The last entry breaks the run, so a table is used
    /// instead of an offset.
    /// </summary>
    private static readonly ushort[] F13To24Scans =
        { 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6A, 0x6B, 0x6C, 0x6D, 0x6E, 0x76 };

    /// HID Usage Tables, Keyboard/Keypad Page (0x07), to Windows virtual-key codes.
    public static ushort HidToVk(int hid)
    {
        // Letters map straight onto VK codes 'A' to 'Z', so usage 0x04 gives 0x41.
        if (hid >= 0x04 && hid <= 0x1D) return (ushort)('A' + hid - 0x04);
        // HID puts 0 after 9 while VK codes put '0' before '1', so usage 0x27 is handled on its
        // own.
        if (hid >= 0x1E && hid <= 0x26) return (ushort)('1' + hid - 0x1E);
        if (hid == 0x27) return 0x30; // '0'
        // F1 to F12 are contiguous in both, so usage 0x45 gives VK_F1 + 11 = 0x7B.
        if (hid >= 0x3A && hid <= 0x45) return (ushort)(VK_F1 + hid - 0x3A);
        if (hid >= 0x59 && hid <= 0x61) return (ushort)(VK_NUMPAD1 + hid - 0x59);
        if (hid >= 0x68 && hid <= 0x73) return (ushort)(VK_F13 + hid - 0x68);
        // Left and right Control, Shift and Alt share one generic VK each, and keypad Enter shares
        // VK_RETURN; only the scan tells them apart. Usages missing here but scanned, such as
        // 0x32, get their VK from the layout in ShortcutPlanner.Positional.
        return hid switch
        {
            0x28 => VK_RETURN, 0x29 => VK_ESCAPE, 0x2A => VK_BACK, 0x2B => VK_TAB,
            0x2C => VK_SPACE, 0x2D => 0xBD, 0x2E => 0xBB, 0x2F => 0xDB, 0x30 => 0xDD,
            0x31 => 0xDC, 0x33 => 0xBA, 0x34 => 0xDE, 0x35 => 0xC0, 0x36 => 0xBC,
            0x37 => 0xBE, 0x38 => 0xBF, 0x39 => VK_CAPITAL, 0x46 => 0x2C, // printScreen
            0x47 => 0x91, // scrollLock
            0x48 => 0x13, // pause
            0x49 => VK_INSERT, 0x4A => VK_HOME, 0x4B => VK_PRIOR, 0x4C => VK_DELETE,
            0x4D => VK_END, 0x4E => VK_NEXT, 0x4F => VK_RIGHT, 0x50 => VK_LEFT,
            0x51 => VK_DOWN, 0x52 => VK_UP, 0x53 => 0x90, // numLock
            0x54 => VK_DIVIDE, 0x55 => VK_MULTIPLY, 0x56 => VK_SUBTRACT, 0x57 => VK_ADD,
            0x58 => VK_RETURN,
            0x62 => VK_NUMPAD0, 0x63 => VK_DECIMAL,
            0x65 => VK_APPS, 0x67 => 0xBB, // keypadEquals
            0x75 => VK_HELP, 0x76 => VK_APPS,
            0x7F => 0xAD, 0x80 => 0xAF, 0x81 => 0xAE, // mute, volume up/down
            0x8A => 0x1C, 0x8B => 0x1D,
            0x90 => 0x15, 0x91 => 0x19,
            0xE0 => VK_CONTROL, 0xE1 => VK_SHIFT, 0xE2 => VK_MENU, 0xE3 => VK_LWIN,
            0xE4 => VK_CONTROL, 0xE5 => VK_SHIFT, 0xE6 => VK_MENU, 0xE7 => VK_RWIN,
            _ => 0
        };
    }

    /// Scan set 1, Make column. Multimedia and Lang keys have
    /// no position on a US board and return 0; their VK path stands in.
    public static ushort HidToScan(int hid)
    {
        if (hid >= 0x04 && hid <= 0x1D) return LetterScans[hid - 0x04];
        // Digits run 1 to 9 then 0 in both HID and scan order, so usage 0x27 gives 0x02 + 9 =
        // 0x0B.
        if (hid >= 0x1E && hid <= 0x27) return (ushort)(0x02 + hid - 0x1E);
        // Only F1 to F10 are contiguous in scan order; F11 and F12 are listed in the switch.
        if (hid >= 0x3A && hid <= 0x43) return (ushort)(0x3B + hid - 0x3A);
        if (hid >= 0x59 && hid <= 0x61) return KeypadScans[hid - 0x59];
        if (hid >= 0x68 && hid <= 0x73) return F13To24Scans[hid - 0x68];
        // Usages 0x31 and 0x32 share scan 0x2B. The navigation block, right-hand modifiers, keypad
        // Enter and keypad divide carry E0.
        return hid switch
        {
            0x28 => 0x1C, 0x29 => 0x01, 0x2A => 0x0E, 0x2B => 0x0F, 0x2C => 0x39,
            0x2D => 0x0C, 0x2E => 0x0D, 0x2F => 0x1A, 0x30 => 0x1B, 0x31 => 0x2B, 0x32 => 0x2B, 0x33 => 0x27,
            0x34 => 0x28, 0x35 => 0x29, 0x36 => 0x33, 0x37 => 0x34, 0x38 => 0x35, 0x39 => 0x3A,
            0x44 => 0x57, 0x45 => 0x58,
            0x46 => E0 | 0x37, // printScreen
            0x47 => 0x46, // scrollLock
            0x49 => E0 | 0x52, 0x4A => E0 | 0x47, 0x4B => E0 | 0x49, 0x4C => E0 | 0x53,
            0x4D => E0 | 0x4F, 0x4E => E0 | 0x51, 0x4F => E0 | 0x4D, 0x50 => E0 | 0x4B,
            0x51 => E0 | 0x50, 0x52 => E0 | 0x48,
            0x53 => 0x45, 0x54 => E0 | 0x35, 0x55 => 0x37, 0x56 => 0x4A, 0x57 => 0x4E,
            0x58 => E0 | 0x1C,
            0x62 => 0x52, 0x63 => 0x53, 0x64 => 0x56,
            0x65 => E0 | 0x5D, 0x67 => 0x59, // keypadEquals
            0x87 => 0x73, 0x88 => 0x70, 0x89 => 0x7D,
            0x8A => 0x79, 0x8B => 0x7B,
            0xE0 => 0x1D, 0xE1 => 0x2A, 0xE2 => 0x38, 0xE3 => E0 | 0x5B,
            0xE4 => E0 | 0x1D, 0xE5 => 0x36, 0xE6 => E0 | 0x38, 0xE7 => E0 | 0x5C,
            _ => 0
        };
    }

    /// Names are PWKeyName's vocabulary.
    public static (ushort Vk, bool Extended)? NamedToVk(string named)
    {
        // Handles names of the form f1 to f24, so 'f13' gives VK_F1 + 12 = 0x7C. Other names
        // starting with f go on to the switch.
        if (named.Length >= 2 && named[0] == 'f' && int.TryParse(named.AsSpan(1), out int f) && f is >= 1 and <= 24)
            return ((ushort)(VK_F1 + f - 1), false);
        // Handles 'keypad' plus one digit, so 'keypad7' gives VK_NUMPAD0 + 7 = 0x67. Longer keypad
        // names reach the switch.
        if (named.StartsWith("keypad", StringComparison.Ordinal) && named.Length == 7 && char.IsAsciiDigit(named[6]))
            return ((ushort)(VK_NUMPAD0 + named[6] - '0'), false);
        // The remaining names need an exact, case-sensitive match, and anything else yields 0.
        ushort vk = named switch
        {
            "escape" => VK_ESCAPE,
            "tab" => VK_TAB,
            "return" => VK_RETURN,
            "backspace" => VK_BACK,
            "delete" => VK_DELETE,
            "space" => VK_SPACE,
            "left" => VK_LEFT,
            "right" => VK_RIGHT,
            "up" => VK_UP,
            "down" => VK_DOWN,
            "home" => VK_HOME,
            "end" => VK_END,
            "pageUp" => VK_PRIOR,
            "pageDown" => VK_NEXT,
            "insert" => VK_INSERT,
            "capsLock" => VK_CAPITAL,
            "keypadPlus" => VK_ADD,
            "keypadMinus" => VK_SUBTRACT,
            "keypadMultiply" => VK_MULTIPLY,
            "keypadDivide" => VK_DIVIDE,
            "keypadDecimal" => VK_DECIMAL,
            "keypadEnter" => VK_RETURN,
            "help" => VK_HELP,
            "menu" => VK_APPS,
            _ => 0,
        };
        // A 0 becomes null. Extended is set only for keypadEnter, because it shares VK_RETURN with
        // the main Return key.
        return vk == 0 ? null : (vk, named == "keypadEnter");
    }

    /// Navigation block, print screen, the Windows keys, divide, num lock and
    /// the volume keys; scan path needs E0 here.
    public static bool IsExtendedVk(ushort vk) => vk is
        VK_PRIOR or VK_NEXT or VK_END or VK_HOME or VK_LEFT or VK_UP or VK_RIGHT or VK_DOWN or
        0x2C or VK_INSERT or VK_DELETE or VK_LWIN or VK_RWIN or VK_APPS or VK_DIVIDE or 0x90 or
        >= 0xAD and <= 0xAF;

    /// Alt tapped around an unassigned key, so releasing it does not
    /// activate the menu bar.
    public static readonly (byte Vk, bool KeyUp)[] MaskedAltTap =
    {
        ((byte)VK_MENU, false), (VK_MASK, false), (VK_MASK, true), ((byte)VK_MENU, true),
    };

    /// Every HID usage that types a character: letters, digits, punctuation,
    /// plus the non-US backslash and two international keys.
    public static readonly int[] CharacterHids = Enumerable
        .Concat(Enumerable.Concat(Enumerable.Range(0x04, 0x24), Enumerable.Range(0x2D, 0x0C)),
                new[] { 0x64, 0x87, 0x89 })
        .ToArray();
}
